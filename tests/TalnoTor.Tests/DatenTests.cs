using System;
using System.IO;
using System.Linq;
using TalnoTor.App;
using TalnoTor.Gemeinsam;
using TalnoTor.Rksv;
using Xunit;

namespace TalnoTor.Tests
{
    public class DatenTests
    {
        [Fact]
        public void Kassenstand_Speichern_und_Laden()
        {
            string ordner = Hilfe.NeuerDatenordner();
            var stand = new Kassenstand { KassenId = "K1", Nummer = 3, Umsatz = 470, LetzterJws = "a.b.c" };
            stand.Offen.Add(new OffenerBeleg { Uuid = "u1", Nummer = 3, AuftragId = 9 });
            stand.Speichern();
            stand.Nummer = 4;
            stand.Speichern();
            Assert.DoesNotContain("K1", File.ReadAllText(Path.Combine(ordner, "kasse.dat")));
            var geladen = Kassenstand.Laden();
            Assert.Equal(4, geladen.Nummer);
            Assert.Equal(470, geladen.Umsatz);
            Assert.Equal(9, geladen.Offen.Single().AuftragId);
            Assert.True(File.Exists(Path.Combine(ordner, "kasse.dat.bak")));
        }

        [Fact]
        public void Archivieren_verschiebt_Stand_und_Dep()
        {
            Hilfe.NeuerDatenordner();
            new Kassenstand { KassenId = "K1", Nummer = 1 }.Speichern();
            Kassenstand.DepAnhaengen("a.b.c");
            string archiv = Kassenstand.Archivieren("K1");
            Assert.False(File.Exists(Kassenstand.DepDatei));
            Assert.Equal(0, Kassenstand.Laden().Nummer);
            Assert.Equal("a.b.c", File.ReadAllLines(Path.Combine(archiv, "dep.txt")).Single());
            Assert.Equal("K1", Kassenstand.Laden(Path.Combine(archiv, "kasse.dat")).KassenId);
        }

        [Fact]
        public void Beschaedigte_Einstellungen_geben_Vorgaben()
        {
            string ordner = Hilfe.NeuerDatenordner();
            File.WriteAllText(Path.Combine(ordner, "einstellungen.json"), "{kaputt");
            Assert.Equal("https://server.example", Einstellungen.Laden().Server);
            new Einstellungen { Server = "http://localhost:1", Vorschau = true }.Speichern();
            Assert.True(Einstellungen.Laden().Vorschau);
        }

        [Fact]
        public void Aktualisierung_nur_neuere_Versionen()
        {
            Assert.True(Aktualisierung.Neuer("1.10.0", "1.9.3"));
            Assert.False(Aktualisierung.Neuer("1.9.3", "1.9.3"));
            Assert.False(Aktualisierung.Neuer("1.2", "1.10"));
            Assert.False(Aktualisierung.Neuer("neu", "1.0"));
        }

        [Fact]
        public void Sicherung_einmal_am_Tag_und_90_bleiben()
        {
            string ordner = Hilfe.NeuerDatenordner();
            File.WriteAllText(Path.Combine(ordner, "dep.txt"), "a.b.c");
            for (int i = 0; i < 95; i++)
                Directory.CreateDirectory(Path.Combine(Sicherung.Ordner, new DateTime(2000, 1, 1).AddDays(i).ToString("yyyy-MM-dd")));
            Sicherung.Taeglich();
            string heute = Path.Combine(Sicherung.Ordner, DateTime.Now.ToString("yyyy-MM-dd"));
            Assert.Equal("a.b.c", File.ReadAllText(Path.Combine(heute, "dep.txt")));
            var alle = Directory.GetDirectories(Sicherung.Ordner).Select(Path.GetFileName).OrderBy(d => d).ToList();
            Assert.Equal(90, alle.Count);
            Assert.Equal("2000-01-07", alle[0]);
            File.WriteAllText(Path.Combine(ordner, "dep.txt"), "x.y.z");
            Sicherung.Taeglich();
            Assert.Equal("a.b.c", File.ReadAllText(Path.Combine(heute, "dep.txt")));
        }
    }
}
