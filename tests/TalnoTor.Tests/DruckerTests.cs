using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using TalnoTor.App;
using Xunit;

namespace TalnoTor.Tests
{
    public class DruckerTests
    {
        static string Drucken(string druckerName, out string profil)
        {
            profil = Hilfe.NeuerDatenordner();
            var einstellungen = new Einstellungen { Drucker = druckerName, Vorschau = false };
            var umgebung = CoreWebView2Environment.CreateAsync(null, profil).Result;
            Drucker drucker = null;
            string fehler = null;
            Hilfe.AufUi(() =>
            {
                drucker = new Drucker(new Form(), new WebView2(), () => einstellungen);
                drucker.Fehler += m => fehler = m;
                return drucker.Starten(umgebung);
            }).Wait();
            Hilfe.AufUi(() => drucker.Drucken("<html><head></head><body>Bon</body></html>"));
            string ordner = Path.Combine(profil, "Druck", "Standard");
            Hilfe.Warten(() => fehler != null || Directory.Exists(ordner) && Directory.GetFiles(ordner, "*.html").Any(d => new FileInfo(d).Length > 0));
            return fehler;
        }

        [Fact]
        public void Bon_ohne_Vorschau_landet_beim_Standarddrucker()
        {
            string profil;
            Assert.Null(Drucken(null, out profil));
            string datei = Assert.Single(Directory.GetFiles(Path.Combine(profil, "Druck", "Standard")));
            Assert.Contains("<body>Bon</body>", File.ReadAllText(datei));
        }

        [Fact]
        public void Fehlender_Drucker_wird_gemeldet()
        {
            string profil;
            Assert.Equal("Drucker „Kuechendrucker“ ist nicht erreichbar.", Drucken("Kuechendrucker", out profil));
        }
    }
}
