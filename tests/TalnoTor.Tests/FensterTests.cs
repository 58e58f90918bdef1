using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using TalnoTor.App;
using TalnoTor.Karte;
using TalnoTor.Oberflaeche;
using TalnoTor.Rksv;
using Xunit;

namespace TalnoTor.Tests
{
    // Das echte Hauptfenster auf dem UI-Thread der Tests, mit dem Selvoto-Stand-in, einer Karte aus
    // neue-karte und dem WebView2-Profil in Temp-Ordnern. Seine Dialoge werden über Application.OpenForms beantwortet.
    sealed class Fenster : IDisposable
    {
        public readonly SelvotoServer Server = new SelvotoServer();
        public readonly string Profil;
        public Belegkette Kette;
        private readonly Hauptfenster haupt;

        public Fenster(bool eingerichtet)
        {
            string heim = Path.Combine(Path.GetTempPath(), "talnotor-heim-" + Guid.NewGuid().ToString("N"));
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", heim);
            Profil = Path.Combine(heim, "TalnoTor", "WebView2");
            Directory.CreateDirectory(Profil);
            File.WriteAllText(Path.Combine(Profil, "localStorage.json"), "{\"sf_pos_token\":\"" + SelvotoServer.Token + "\"}");
            if (eingerichtet)
            {
                Kartensignierer karte; ServerApi api;
                Kette = Hilfe.KasseEinrichten(Server, out karte, out api);
                karte.Dispose();
            }
            else { Hilfe.NeuerDatenordner(); Hilfe.NeueKarte(); }
            new Einstellungen { Server = Server.Adresse }.Speichern();
            haupt = Hilfe.AufUi(() => { var f = new Hauptfenster(); f.Show(); return f; });
            // Eine laufende Kasse fragt beim Start nach dem PIN; weiter erst, wenn die Statusleiste die Karte bereit meldet.
            if (!eingerichtet) return;
            PinEingeben();
            Assert.True(Hilfe.Warten(() => Hilfe.AufUi(() => Leiste.Items[1].Text.StartsWith("✔ Signaturkarte bereit"))));
        }

        public ServerApi Api { get { return new ServerApi(Server.Adresse, Kette.Stand.Geheimnis); } }

        StatusStrip Leiste { get { return haupt.Controls.OfType<StatusStrip>().Single(); } }

        public void Menue(string eintrag)
        {
            Hilfe.Nebenbei(() => Leiste.Items.OfType<ToolStripDropDownButton>().Single()
                .DropDownItems.Cast<ToolStripItem>().Single(i => i.Text != null && i.Text.StartsWith(eintrag)).PerformClick());
        }

        public void Aufrufen(string methode, params object[] argumente)
        {
            Hilfe.Nebenbei(() => typeof(Hauptfenster).GetMethod(methode, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(haupt, argumente));
        }

        // Der Text eines Dialogs: bei einer MessageBox von Mono ihre Meldung, sonst der Text aller Elemente.
        static string Text(Form f)
        {
            var meldung = f.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
            return f.Text + "\n" + (meldung != null ? (string)meldung.GetValue(f) : string.Join("\n", Elemente(f).Select(c => c.Text)));
        }

        static IEnumerable<Control> Elemente(Control c) { return c.Controls.Cast<Control>().SelectMany(k => new[] { k }.Concat(Elemente(k))); }

        // Wartet auf den offenen Dialog mit diesem Text.
        public Form Dialog(string enthaelt)
        {
            Form gefunden = null;
            string offen = "";
            Hilfe.Warten(() => Hilfe.AufUi(() =>
            {
                var dialoge = Application.OpenForms.Cast<Form>().Where(f => f != haupt && f.Visible).ToList();
                offen = string.Join(" | ", dialoge.Select(Text));
                gefunden = dialoge.FirstOrDefault(f => Text(f).Contains(enthaelt));
                return gefunden != null;
            }));
            Assert.True(gefunden != null, "Kein Dialog „" + enthaelt + "“, offen: " + offen);
            return gefunden;
        }

        public void Klicken(Form dialog, string knopf)
        {
            Hilfe.Nebenbei(() => Elemente(dialog).OfType<Button>().First(b => b.Text == knopf).PerformClick());
        }

        public void Antworten(string enthaelt, string knopf) { Klicken(Dialog(enthaelt), knopf); }

        public void Eintippen(Form dialog, string text) { Hilfe.AufUi(() => Elemente(dialog).OfType<TextBox>().First().Text = text); }

        public void PinEingeben()
        {
            var pin = Dialog("PIN der Signaturkarte:");
            Assert.IsType<PinDialog>(pin);
            Eintippen(pin, "123456");
            Klicken(pin, "OK");
        }

        // Legt eine Nachricht der Seite in von-der-seite/ und wartet auf die Antwort in an-die-seite.txt.
        public Dictionary<string, object> Nachricht(string json, string id)
        {
            string datei = Path.Combine(Profil, "von-der-seite", id + ".tmp");
            File.WriteAllText(datei, json);
            File.Move(datei, Path.ChangeExtension(datei, ".json"));
            string antworten = Path.Combine(Profil, "an-die-seite.txt");
            Dictionary<string, object> antwort = null;
            var leser = new JavaScriptSerializer();
            Hilfe.Warten(() => (antwort = File.Exists(antworten) ? File.ReadAllLines(antworten).Select(l => leser.Deserialize<Dictionary<string, object>>(l))
                .FirstOrDefault(m => (string)m["type"] == "antwort" && (string)m["id"] == id) : null) != null);
            Assert.NotNull(antwort);
            return antwort;
        }

        public void Dispose()
        {
            Hilfe.AufUi(() => { foreach (var f in Application.OpenForms.Cast<Form>().Where(f => f != haupt).ToList()) f.Close(); });
            Hilfe.AufUi(() => haupt.Close());
            Assert.True(Hilfe.Warten(() => Hilfe.AufUi(() => haupt.IsDisposed)));
            Server.Dispose();
        }
    }

    public class FensterTests
    {
        // Die letzte Belegnummer beim Selvoto-Stand-in.
        static long Nummer(ServerApi api) { return Convert.ToInt64(api.Stand()["last_sequence"]); }

        [Fact]
        public void Offline_Verkauf_wird_signiert_beantwortet_und_hochgeladen()
        {
            using (var fenster = new Fenster(true))
            {
                var antwort = fenster.Nachricht("{\"type\":\"offline-sale\",\"id\":\"v1\",\"order\":{\"total_cents\":730,\"tax_breakdown\":{\"20\":{\"gross\":500},\"10\":{\"gross\":230}}}}", "v1");
                Assert.Equal(true, antwort["ok"]);
                Assert.Equal(2, antwort["number"]);
                Assert.StartsWith("_R1-AT1_" + fenster.Kette.Stand.KassenId + "_2_", (string)antwort["qr"]);
                Assert.True(Hilfe.Warten(() => Nummer(fenster.Api) == 2));

                antwort = fenster.Nachricht("{\"type\":\"offline-sale\",\"id\":\"v2\",\"order\":{\"total_cents\":500,\"tax_breakdown\":{\"7\":{\"gross\":500}}}}", "v2");
                Assert.Equal(false, antwort["ok"]);
                Assert.Equal("Steuersatz 7 % ist in der RKSV nicht vorgesehen.", antwort["error"]);
            }
        }

        [Fact]
        public void Signaturkarte_einrichten_macht_den_Startbeleg()
        {
            using (var fenster = new Fenster(false))
            {
                fenster.Menue("Signaturkarte einrichten");
                fenster.Antworten("Diesen PC als Windows-Kasse", "Yes");
                fenster.PinEingeben();
                fenster.Antworten("Jetzt den Startbeleg erstellen?", "Yes");
                fenster.Antworten("Der Startbeleg wurde erstellt.", "OK");
                var stand = Kassenstand.Laden();
                string serie;
                using (var k = Signaturkarte.Oeffnen(null)) serie = k.Seriennummer();
                var finanzOnline = fenster.Dialog("Registrierkasse in FinanzOnline melden");
                string werte = Hilfe.AufUi(() => string.Join(" ", finanzOnline.Controls.OfType<TextBox>().Select(t => t.Text)));
                Assert.Contains(serie, werte);
                Assert.Contains(stand.KassenId, werte);
                Assert.Equal(serie, stand.ZertSerie);
                Assert.Equal(1, Nummer(new ServerApi(stand.Server, stand.Geheimnis)));
            }
        }

        [Fact]
        public void Ausserbetriebnahme_macht_den_Schlussbeleg_und_bietet_den_Export_an()
        {
            using (var fenster = new Fenster(true))
            {
                fenster.Menue("Kasse außer Betrieb nehmen");
                var bestaetigen = fenster.Dialog("Zur Bestätigung bitte die Kassen-ID eingeben");
                fenster.Eintippen(bestaetigen, fenster.Kette.Stand.KassenId);
                fenster.Klicken(bestaetigen, "Schlussbeleg erstellen");
                fenster.Antworten("Der Schlussbeleg (Nr. 2) wurde erstellt.", "OK");
                var export = fenster.Dialog("Datenerfassungsprotokoll (DEP) exportieren");
                Assert.Equal("closed", fenster.Api.Stand()["status"]);
                Assert.True(Kassenstand.Laden().Geschlossen);

                // Danach eine neue Registrierkasse mit derselben Karte; die alte kommt ins Archiv.
                fenster.Klicken(export, "Abbrechen");
                fenster.Menue("Signaturkarte einrichten");
                fenster.Antworten("Eine NEUE Registrierkasse mit dieser Signaturkarte einrichten?", "Yes");
                fenster.Antworten("Diesen PC als Windows-Kasse", "Yes");
                fenster.PinEingeben();
                fenster.Antworten("Jetzt den Startbeleg erstellen?", "Yes");
                fenster.Antworten("Der Startbeleg wurde erstellt.", "OK");
                var neu = Kassenstand.Laden();
                string alt = fenster.Kette.Stand.KassenId;
                Assert.NotEqual(alt, neu.KassenId);
                Assert.Equal(1, Nummer(new ServerApi(neu.Server, neu.Geheimnis)));
                Assert.Single(Directory.GetDirectories(Path.Combine(Kassenstand.Ordner, "Archiv"), alt + "-*"));
            }
        }

        [Fact]
        public void Dep_Export_schreibt_Dep_und_Liesmich()
        {
            using (var fenster = new Fenster(true))
            {
                string ziel = Path.Combine(Path.GetTempPath(), "talnotor-export-" + Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(ziel);
                fenster.Aufrufen("DepSchreiben", ziel, true, new List<string>());
                fenster.Antworten("1 Belege exportiert nach:", "OK");
                string ordner = Directory.GetDirectories(ziel, "Selvoto-DEP-*").Single();
                string kasse = fenster.Kette.Stand.KassenId;
                var dep = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(Path.Combine(ordner, "DEP-" + kasse + ".json")));
                Assert.Equal(File.ReadAllLines(Kassenstand.DepDatei), Dep.Belege(dep));
                Assert.Contains("Registrierkasse " + kasse + " (in Betrieb)", File.ReadAllText(Path.Combine(ordner, "LIESMICH.txt")));
            }
        }
    }
}
