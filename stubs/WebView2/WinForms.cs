// Stand-in für das WebView2-Steuerelement (Microsoft Edge WebView2 für WinForms): zeigt das Dokument
// als Text und holt die Nachrichten der Seite aus dem Ordner von-der-seite im Profil.
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        private readonly TextBox anzeige = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Dock = DockStyle.Fill };
        private Timer briefkasten;

        public WebView2() { Controls.Add(anzeige); }

        public CoreWebView2 CoreWebView2 { get; private set; }

        public async Task EnsureCoreWebView2Async(CoreWebView2Environment environment = null)
        {
            if (CoreWebView2 != null) return;
            var umgebung = environment ?? await CoreWebView2Environment.CreateAsync();
            CoreWebView2 = new CoreWebView2(umgebung, text => anzeige.Text = text);
            CoreWebView2.Navigiert += Briefkasten;
        }

        // Eine Ansicht, die zu einer Seite geschickt wurde, nimmt deren Nachrichten an: die ältesten zuerst.
        private void Briefkasten()
        {
            if (briefkasten != null) return;
            Directory.CreateDirectory(CoreWebView2.VonDerSeite);
            briefkasten = new Timer { Interval = 200 };
            briefkasten.Tick += (s, e) =>
            {
                // Ein Dialog im Empfänger pumpt Nachrichten; bis er zurückkehrt, ruht der Briefkasten.
                briefkasten.Stop();
                try
                {
                    foreach (var datei in new DirectoryInfo(CoreWebView2.VonDerSeite).GetFiles("*.json")
                                 .OrderBy(f => f.LastWriteTimeUtc).ThenBy(f => f.Name))
                    {
                        string json = File.ReadAllText(datei.FullName);
                        datei.Delete();
                        CoreWebView2.NachrichtMelden(json);
                    }
                }
                finally { if (!IsDisposed) briefkasten.Start(); }
            };
            briefkasten.Start();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && briefkasten != null) briefkasten.Dispose();
            base.Dispose(disposing);
        }
    }
}
