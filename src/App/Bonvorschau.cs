/*
 * Shows receipt HTML in a WebView2 window and hands that view's CoreWebView2 to a caller-supplied
 * print delegate. The constructor builds the layout and wires the events. On Load, the view is
 * initialized with the shared environment, screen-only styling is injected, and only then is
 * printing enabled. If the delegate returns null, the form closes with OK; any other string is
 * shown as an error and printing is re-enabled.
 */
using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace TalnoTor.App
{
    /// <summary>
    /// Bonvorschau: zeigt den Bon-HTML-Text an und druckt ihn über den übergebenen Druckvorgang.
    /// </summary>
    public class Bonvorschau : Form
    {
        private readonly WebView2 ansicht;
        private readonly Button drucken;
        private readonly Button schliessen;
        private readonly Label status;
        private readonly CoreWebView2Environment umgebung;
        private readonly string html;
        /// <summary>
        /// Print callback: receives the initialized CoreWebView2 and returns null on success, or an
        /// error message to display.
        /// </summary>
        private readonly Func<CoreWebView2, Task<string>> druck;

        public Bonvorschau(CoreWebView2Environment umgebung, string html, string druckerName,
            Func<CoreWebView2, Task<string>> druck)
        {
            this.umgebung = umgebung;
            this.html = html;
            this.druck = druck;
            Text = "Bon – Vorschau";
            Font = new Font("Segoe UI", 11F);
            StartPosition = FormStartPosition.CenterScreen;
            // Height is capped at 860 and kept 80 pixels below the primary screen's working area;
            // a 768-pixel working area gives 688.
            ClientSize = new Size(460, Math.Min(860, Screen.PrimaryScreen.WorkingArea.Height - 80));
            MinimizeBox = false;
            ShowInTaskbar = false;
            TopMost = true;
            KeyPreview = true;

            ansicht = new WebView2 {Dock = DockStyle.Fill};

            var leiste = new TableLayoutPanel
            {
                Dock = DockStyle.Bottom,
                Height = 104,
                ColumnCount = 2,
                RowCount = 2,
                Padding = new Padding(12, 6, 12, 10),
                BackColor = Color.WhiteSmoke
            };
            leiste.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            leiste.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            // The two fixed rows (30 for status, 54 for buttons) plus 16 of vertical padding fill
            // 100 of the panel's 104 pixels.
            leiste.RowStyles.Add(new RowStyle(SizeType.Absolute, 30F));
            leiste.RowStyles.Add(new RowStyle(SizeType.Absolute, 54F));

            status = new Label
            {
                AutoSize = false,
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleLeft,
                ForeColor = Color.DimGray,
                Text = "Drucker: " + (string.IsNullOrEmpty(druckerName) ? "Windows-Standarddrucker" : druckerName)
            };
            leiste.Controls.Add(status, 0, 0);
            leiste.SetColumnSpan(status, 2);

            var knoepfe = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.RightToLeft,
                WrapContents = false,
                Margin = Padding.Empty
            };
            // Starts disabled so printing is only offered once Laden has finished initializing the
            // view.
            drucken = new Button
            {
                Text = "Drucken",
                Size = new Size(150, 46),
                BackColor = Color.FromArgb(234, 88, 12),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Segoe UI", 12F, FontStyle.Bold),
                Enabled = false
            };
            schliessen = new Button {Text = "Schließen", Size = new Size(130, 46), DialogResult = DialogResult.Cancel};
            // With right-to-left flow, the first control added, Drucken, sits at the right edge
            // and Schließen to its left.
            knoepfe.Controls.Add(drucken);
            knoepfe.Controls.Add(schliessen);
            leiste.Controls.Add(knoepfe, 0, 1);
            leiste.SetColumnSpan(knoepfe, 2);

            // The bottom bar, added later, is docked first, so the fill view only takes the space
            // left above it.
            Controls.Add(ansicht);
            Controls.Add(leiste);
            // Enter maps to Drucken and Escape to Schließen, whose DialogResult.Cancel becomes the
            // form's result.
            AcceptButton = drucken;
            CancelButton = schliessen;
            drucken.Click += async (s, e) => await Drucken();
            Load += async (s, e) => await Laden();
        }

        private async Task Laden()
        {
            try
            {
                await ansicht.EnsureCoreWebView2Async(umgebung);
                ansicht.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;
                ansicht.CoreWebView2.Settings.IsScriptEnabled = false;
                // A failed navigation only changes the status text; the print button is still
                // enabled after this.
                ansicht.CoreWebView2.NavigationCompleted += (s, e) =>
                {
                    if (!e.IsSuccess)
                    {
                        status.Text = "Vorschau nicht möglich (" + e.WebErrorStatus + ").";
                        status.ForeColor = Color.Firebrick;
                    }
                };
                // Auf dem Bildschirm als Blatt vor grauem Hintergrund zeichnen; beim Druck gilt der Stil nicht.
                ansicht.CoreWebView2.NavigateToString(html.Replace("</head>",
                    "<style>@media screen { html { background:#e5e7eb; } body { background:#fff; margin:16px auto !important; box-shadow:0 2px 10px rgba(0,0,0,.18); } }</style></head>"));
                drucken.Enabled = true;
                drucken.Focus();
            }
            catch (Exception ex)
            {
                status.Text = "Vorschau nicht möglich: " + ex.Message;
            }
        }

        private async Task Drucken()
        {
            // Disabled while the delegate runs so a repeated click or Enter cannot start a second
            // print.
            drucken.Enabled = false;
            status.Text = "Wird gedruckt …";
            // The await resumes on the form's UI context, so the control updates below are made
            // from the UI thread.
            string fehler = await druck(ansicht.CoreWebView2);
            if (fehler == null)
            {
                DialogResult = DialogResult.OK;
                Close();
            }
            else
            {
                status.Text = fehler;
                status.ForeColor = Color.Firebrick;
                drucken.Enabled = true;
            }
        }
    }
}
