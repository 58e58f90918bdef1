/*
 * Asks the user for a digits-only PIN in a modal dialog that stays on top, and hands the PIN back
 * to the caller. The static Abfragen builds the form with a hint from the caller and shows it
 * against the owner window. It returns the entered text on OK and null otherwise. Only digits can
 * be typed, and pressing OK checks for a length of 4 or 6; a wrong length keeps the dialog open.
 */
using System.Drawing;
using System.Windows.Forms;

namespace TalnoTor.Oberflaeche
{
    /// <summary>PIN-Abfrage für die Signaturkarte; bleibt im Vordergrund.</summary>
    public sealed class PinDialog : Form
    {
        private readonly TextBox feld;

        /// <summary>
        /// Pin reads the text box directly, so it must be read before the form is disposed;
        /// Abfragen does this inside its using block.
        /// </summary>
        public string Pin { get { return feld.Text; } }

        private PinDialog(string hinweis)
        {
            Text = "TalnoTor – Signaturkarte";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            MaximizeBox = MinimizeBox = false;
            TopMost = true;
            Font = new Font("Segoe UI", 10F);
            ClientSize = new Size(380, 190);

            Label hinweisLabel = new Label { Text = hinweis, Location = new Point(16, 14), Size = new Size(348, 62) };
            Label pinLabel = new Label { Text = "PIN der Signaturkarte:", Location = new Point(16, 82), AutoSize = true };
            feld = new TextBox { Location = new Point(16, 106), Width = 160, UseSystemPasswordChar = true, MaxLength = 6, Font = new Font("Segoe UI", 14F) };
            // Printable keys other than digits are swallowed, while control characters such as
            // Backspace still pass so editing keeps working.
            feld.KeyPress += delegate(object s, KeyPressEventArgs e) { if (!char.IsDigit(e.KeyChar) && !char.IsControl(e.KeyChar)) e.Handled = true; };
            Button ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Location = new Point(188, 148), Size = new Size(84, 30) };
            Button abbrechen = new Button { Text = "Abbrechen", DialogResult = DialogResult.Cancel, Location = new Point(280, 148), Size = new Size(84, 30) };
            ok.Click += delegate
            {
                if (feld.Text.Length != 4 && feld.Text.Length != 6)
                {
                    MessageBox.Show(this, "Der PIN hat 4 oder 6 Ziffern.", Text, MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                    // The button has already set DialogResult to OK, and resetting it to None
                    // keeps the modal loop running so the user can correct the entry. For example,
                    // 5 digits shows the warning and the dialog stays.
                    DialogResult = DialogResult.None;
                }
            };
            Controls.AddRange(new Control[] { hinweisLabel, pinLabel, feld, ok, abbrechen });
            // Enter runs OK, including its length check, and Escape runs Abbrechen.
            AcceptButton = ok; CancelButton = abbrechen;
            // Activating on Shown brings the window forward and places the cursor in the PIN
            // field.
            Shown += delegate { Activate(); feld.Focus(); };
        }

        /// <summary>
        /// Returns the PIN only for DialogResult.OK; cancelling, pressing Escape or closing the
        /// window yields null.
        /// </summary>
        public static string Abfragen(IWin32Window owner, string hinweis)
        {
            using (PinDialog d = new PinDialog(hinweis))
                return d.ShowDialog(owner) == DialogResult.OK ? d.Pin : null;
        }
    }
}
