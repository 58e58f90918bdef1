/*
 * End-to-end tests, each against its own freshly started Selvoto server. Most tests set up a
 * register through Hilfe.KasseEinrichten, drive Belegkette, Signaturdienst, ServerApi or Updater,
 * then check the server's view through Stand, Auftraege and Dep. They cover pairing a second PC,
 * background signing of server orders, an upload in which one offline sale is reported, DEP
 * grouping after a card swap, 401 for wrong credentials, and the updater's version checks and
 * restore after a failed install.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using TalnoTor.App;
using TalnoTor.Karte;
using TalnoTor.Rksv;
using Xunit;

namespace TalnoTor.Tests
{
    public class ServerTests
    {
        static void AuftragAnlegen(SelvotoServer server, string json)
        {
            using (var http = new HttpClient())
            {
                http.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", SelvotoServer.Token);
                // Result blocks until the request finishes, and EnsureSuccessStatusCode throws on
                // a non-success status, so a failed order setup stops the test here.
                http.PostAsync(server.Adresse + "/api/v1/pos/orders", new StringContent(json, Encoding.UTF8, "application/json")).Result.EnsureSuccessStatusCode();
            }
        }

        [Fact]
        public void Einrichten_koppelt_meldet_die_Karte_und_ein_zweiter_PC_uebernimmt_den_Stand()
        {
            using (var server = new SelvotoServer())
            {
                Kartensignierer karte; ServerApi api;
                var kette = Hilfe.KasseEinrichten(server, out karte, out api);
                var st = api.Stand();
                // The uploaded start receipt is sequence 1.
                Assert.Equal(1, Convert.ToInt64(st["last_sequence"]));
                Assert.Equal("active", st["status"]);
                Assert.Equal(kette.Stand.ZertSerie, st["cert_serial"]);

                // A second pairing on the same server: the new state holds only the register id,
                // and Abgleichen takes the receipt number and last JWS from the server data.
                var data = (Dictionary<string, object>)ServerApi.Koppeln(server.Adresse, SelvotoServer.Token, "Zweiter PC")["data"];
                var zweiter = new Kassenstand { KassenId = (string)data["register_id"] };
                Assert.Null(new Belegkette(zweiter).Abgleichen(data));
                Assert.Equal(1, zweiter.Nummer);
                Assert.Equal(kette.Stand.LetzterJws, zweiter.LetzterJws);
            }
        }

        [Fact]
        public void Signaturdienst_laedt_hoch_und_signiert_einen_Auftrag()
        {
            using (var server = new SelvotoServer())
            {
                Kartensignierer karte; ServerApi api;
                var kette = Hilfe.KasseEinrichten(server, out karte, out api);
                // Local sale number 2 is still open; the order for 470 + 230 below is then signed
                // as number 3 by the service.
                kette.Erstellen("normal", new long[] { 1000, 0, 0, 0, 0 }, null, karte, DateTime.Now);
                AuftragAnlegen(server, "{\"type\":\"normal\",\"amounts\":{\"normal\":470,\"reduced1\":230}}");
                using (var dienst = new Signaturdienst(kette, karte))
                {
                    dienst.Starten();
                    // The test waits until receipt 3 exists and nothing is left open; the using
                    // block ends the service before the server is checked.
                    Assert.True(Hilfe.Warten(() => kette.Stand.Nummer == 3 && kette.Stand.Offen.Count == 0));
                }
                var st = api.Stand();
                Assert.Equal(3, Convert.ToInt64(st["last_sequence"]));
                // Turnover is 1000 + 470 + 230 = 1700, and no order is left once it is signed.
                Assert.Equal(1700, Convert.ToInt64(st["turnover_cents"]));
                Assert.Empty(api.Auftraege());
            }
        }

        [Fact]
        public void Abgelehnter_Offline_Verkauf_wird_abgetrennt_und_der_Beleg_angenommen()
        {
            using (var server = new SelvotoServer())
            {
                Kartensignierer karte; ServerApi api;
                var kette = Hilfe.KasseEinrichten(server, out karte, out api);
                // Both sales carry the same order JSON with id 5 as the extra last argument.
                kette.Erstellen("normal", new long[] { 100, 0, 0, 0, 0 }, null, karte, DateTime.Now, "{\"id\":5,\"total_cents\":100}");
                kette.Erstellen("normal", new long[] { 100, 0, 0, 0, 0 }, null, karte, DateTime.Now, "{\"id\":5,\"total_cents\":100}");
                // Both receipts count as uploaded and the server stands at sequence 3, yet receipt
                // 3, the second use of order 5, is written to offline-fehler.txt together with its
                // order JSON.
                Assert.Equal(2, kette.Hochladen(api));
                Assert.Empty(kette.Stand.Offen);
                Assert.Equal(3, Convert.ToInt64(api.Stand()["last_sequence"]));
                string fehler = File.ReadAllText(Path.Combine(Kassenstand.Ordner, "offline-fehler.txt"));
                Assert.Contains("Beleg 3: Offline-Verkauf", fehler);
                Assert.Contains("{\"id\":5,\"total_cents\":100}", fehler);
            }
        }

        [Fact]
        public void Nach_dem_Kartentausch_gibt_das_Dep_zwei_Gruppen()
        {
            using (var server = new SelvotoServer())
            {
                Kartensignierer karte; ServerApi api;
                var kette = Hilfe.KasseEinrichten(server, out karte, out api);
                string alteSerie = kette.Stand.ZertSerie;
                // The new card replaces TALNOTOR_KARTE; true is passed when reporting the
                // certificate for the swap.
                Hilfe.NeueKarte();
                string cert;
                using (var k = Signaturkarte.Oeffnen(null)) cert = Convert.ToBase64String(k.Zertifikat());
                kette.KarteTauschen((string)api.ZertifikatMelden(cert, true)["cert_serial"], cert);
                var neu = new Kartensignierer(kette.Stand.ZertSerie);
                Assert.Null(neu.PinSetzen("123456"));
                kette.Erstellen("normal", new long[] { 100, 0, 0, 0, 0 }, null, neu, DateTime.Now);
                kette.Hochladen(api);
                var dep = api.Dep();
                // The DEP has one group per card, old serial first, and its receipts equal the
                // local DEP file line by line.
                Assert.Equal(new[] { alteSerie, kette.Stand.ZertSerie }, Dep.Karten(dep));
                Assert.Equal(File.ReadAllLines(Kassenstand.DepDatei), Dep.Belege(dep));
            }
        }

        [Fact]
        public void Falsches_Geheimnis_gibt_401()
        {
            using (var server = new SelvotoServer())
            {
                // Pairing comes first so a register exists; a wrong secret for the API and a wrong
                // token for pairing each raise ServerFehler with status 401.
                ServerApi.Koppeln(server.Adresse, SelvotoServer.Token, "Test-PC");
                Assert.Equal(401, Assert.Throws<ServerFehler>(() => new ServerApi(server.Adresse, "falsch").Stand()).Status);
                Assert.Equal(401, Assert.Throws<ServerFehler>(() => ServerApi.Koppeln(server.Adresse, "falsch", "Test-PC")).Status);
            }
        }

        [Fact]
        public async Task Updater_lehnt_unsignierte_Version_ab_und_uebergeht_aeltere()
        {
            // The fresh folder serves as the server's downloads folder and also sets
            // TALNOTOR_DATEN.
            string downloads = Hilfe.NeuerDatenordner();
            using (var server = new SelvotoServer(downloads))
            {
                string info = Path.Combine(downloads, "version.json");
                File.WriteAllText(info, "{\"version\":\"99.0.0\",\"sha256\":\"00\",\"signatur\":\"AAAA\",\"datei\":\"kasse.zip\"}");
                // Version 99.0.0 is newer but its signature does not verify, so Suchen throws
                // InvalidDataException; the older 0.0.1 gives null.
                await Assert.ThrowsAsync<InvalidDataException>(() => Updater.Suchen(server.Adresse));
                File.WriteAllText(info, "{\"version\":\"0.0.1\",\"sha256\":\"00\",\"signatur\":\"AAAA\",\"datei\":\"kasse.zip\"}");
                Assert.Null(await Updater.Suchen(server.Adresse));
            }

            // Scheitert das Einsetzen mittendrin, stellt der nächste Start die ersetzten Dateien
            // wieder her: Die Datei, die als letzte an die Reihe kommt, trifft auf einen Ordner.
            string bin = AppDomain.CurrentDomain.BaseDirectory, paket = Path.Combine(downloads, "paket");
            var namen = new[] { "a.txt", "b.txt", "c.txt" };
            Directory.CreateDirectory(paket);
            foreach (string name in namen)
            {
                // The test files sit next to the test assemblies with "alt", and the package
                // copies carry "neu".
                File.WriteAllText(Path.Combine(bin, name), "alt");
                File.WriteAllText(Path.Combine(paket, name), "neu");
            }
            File.Copy(Path.Combine(bin, "TalnoTor.exe"), Path.Combine(paket, "TalnoTor.exe"));
            string belegt = Path.GetFileName(Directory.GetFiles(paket).Last(d => d.EndsWith(".txt")));
            File.Delete(Path.Combine(bin, belegt));
            // A directory with the same name as the file makes writing that file fail during the
            // install.
            Directory.CreateDirectory(Path.Combine(bin, belegt));
            // The package is zipped as update-bereit.zip in the output folder, where
            // BereitesInstallieren picks it up.
            ZipFile.CreateFromDirectory(paket, Path.Combine(bin, "update-bereit.zip"));
            try
            {
                // The install reports failure, and the next BeimStart reports that it restored the
                // others to "alt".
                Assert.False(Updater.BereitesInstallieren());
                Assert.True(Updater.BeimStart());
                foreach (string name in namen.Where(n => n != belegt))
                    Assert.Equal("alt", File.ReadAllText(Path.Combine(bin, name)));
            }
            finally
            {
                // Cleanup runs BeimStart again and removes the test files, the blocking directory,
                // update-neu and update-gesperrt.txt from the output folder.
                Updater.BeimStart();
                foreach (string name in namen.Where(n => n != belegt)) File.Delete(Path.Combine(bin, name));
                Directory.Delete(Path.Combine(bin, belegt));
                Directory.Delete(Path.Combine(bin, "update-neu"), true);
                File.Delete(Path.Combine(bin, "update-gesperrt.txt"));
            }
        }
    }
}
