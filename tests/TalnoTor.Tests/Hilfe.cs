/*
 * Shared helpers for the tests. Each helper builds per-test state in fresh temp folders and points
 * the program at it through the environment variables TALNOTOR_DATEN and TALNOTOR_KARTE. Those
 * variables are process-wide, which is why the assembly attribute above runs tests one after
 * another. External tools (bash to create a card, openssl to check signatures) run through
 * Ausfuehren, which reports only the exit code. KasseEinrichten chains server pairing, card and
 * receipt calls into a register with an uploaded start receipt. A background STA thread with a
 * message loop runs UI work through AufUi and Nebenbei, and Warten polls for the results of
 * asynchronous work.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using TalnoTor.Karte;
using TalnoTor.Rksv;
using Xunit;

// Kassenstand.Ordner folgt TALNOTOR_DATEN – Tests, die ihn umstellen, laufen nacheinander.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TalnoTor.Tests
{
    static class Hilfe
    {
        // Ein frischer Datenordner für einen Test.
        public static string NeuerDatenordner()
        {
            // The GUID in "N" format (32 hex digits, no hyphens) gives each test its own folder,
            // so no state carries over between tests.
            string ordner = Path.Combine(Path.GetTempPath(), "talnotor-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(ordner);
            // This is set for the whole process, so every later read of the variable sees this
            // folder until the next call replaces it.
            Environment.SetEnvironmentVariable("TALNOTOR_DATEN", ordner);
            return ordner;
        }

        /// <summary>
        /// This goes five levels up from the test output folder to the repository root; script and
        /// server paths are resolved against it.
        /// </summary>
        public static readonly string Repo = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../.."));

        public static int Ausfuehren(string programm, params string[] argumente)
        {
            // Each argument is wrapped in double quotes and the results are joined by spaces, so
            // an empty string still arrives as its own empty argument. For example, NeueKarte()
            // passes "" "" for series and PIN.
            var start = new ProcessStartInfo(programm, string.Join(" ", argumente.Select(a => "\"" + a + "\"")))
                { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            using (var p = Process.Start(start))
            {
                // Both streams are read to the end and discarded before WaitForExit, so a
                // redirected child is not left writing into an unread pipe. Only the exit code is
                // returned.
                p.StandardOutput.ReadToEnd();
                p.StandardError.ReadToEnd();
                p.WaitForExit();
                return p.ExitCode;
            }
        }

        // Eine Stand-in-Signaturkarte (stubs/Signaturkarte/neue-karte), auf die TALNOTOR_KARTE zeigt.
        public static string NeueKarte(string serie = "", string pin = "")
        {
            string ordner = Path.Combine(Path.GetTempPath(), "talnotor-karte-" + Guid.NewGuid().ToString("N"));
            // The script must exit with 0, otherwise the test fails here.
            Assert.Equal(0, Ausfuehren("bash", Path.Combine(Repo, "stubs/Signaturkarte/neue-karte"), ordner, serie, pin));
            // This replaces any card set up earlier in the same test; the card-swap test relies on
            // that.
            Environment.SetEnvironmentVariable("TALNOTOR_KARTE", ordner);
            return ordner;
        }

        // ES256 über header.payload, geprüft von openssl gegen das Zertifikat der Karte.
        public static bool SignaturGueltig(string jws, string kartenordner)
        {
            string ordner = Path.Combine(Path.GetTempPath(), "talnotor-sig-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(ordner);
            // A compact JWS is header.payload.signature, so everything before the last dot is the
            // signed input, written unchanged.
            int punkt = jws.LastIndexOf('.');
            File.WriteAllText(Path.Combine(ordner, "daten"), jws.Substring(0, punkt));
            // An ES256 JWS signature is raw r followed by s, 32 bytes each, while openssl expects
            // a DER structure.
            byte[] rs = Rksv.RksvCodec.B64UrlDecode(jws.Substring(punkt + 1));
            var der = new List<byte>();
            // The loop builds two DER INTEGERs (tag 2), one for r and one for s. If the decoded
            // signature is not exactly 64 bytes, the loop adds nothing.
            for (int i = 0; i < 2 && rs.Length == 64; i++)
            {
                var zahl = rs.Skip(32 * i).Take(32).SkipWhile(b => b == 0).ToList();
                // Leading zero bytes are stripped. A 0x00 is prepended when nothing is left or the
                // top bit is set, so the integer stays positive. For example, an r that starts
                // with 0x9A becomes a 33-byte integer 00 9A ….
                if (zahl.Count == 0 || zahl[0] >= 0x80) zahl.Insert(0, 0);
                der.Add(2); der.Add((byte)zahl.Count); der.AddRange(zahl);
            }
            // This adds the SEQUENCE tag 0x30 and a one-byte length. The largest body is 2 × (2 +
            // 33) = 70 bytes, which fits the short length form.
            der.InsertRange(0, new byte[] { 0x30, (byte)der.Count });
            File.WriteAllBytes(Path.Combine(ordner, "sig"), der.ToArray());
            // Extracts the public key from the card's DER certificate. The exit code is ignored; a
            // failure here shows up as a failed verify below.
            Ausfuehren("openssl", "x509", "-inform", "DER", "-in", Path.Combine(kartenordner, "zertifikat.der"), "-pubkey", "-noout", "-out", Path.Combine(ordner, "pub"));
            // Returns true only when openssl dgst exits with 0.
            return Ausfuehren("openssl", "dgst", "-sha256", "-verify", Path.Combine(ordner, "pub"), "-signature", Path.Combine(ordner, "sig"), Path.Combine(ordner, "daten")) == 0;
        }

        // Wie Einrichten: koppeln, abgleichen, Karte melden, Startbeleg erstellen und hochladen.
        public static Belegkette KasseEinrichten(SelvotoServer server, out Kartensignierer karte, out ServerApi api)
        {
            Hilfe.NeuerDatenordner();
            Hilfe.NeueKarte();
            string cert;
            // The certificate is read once from the card and kept as Base64 for reporting to the
            // server.
            using (var k = Signaturkarte.Oeffnen(null)) cert = Convert.ToBase64String(k.Zertifikat());
            var r = ServerApi.Koppeln(server.Adresse, SelvotoServer.Token, "Test-PC");
            var data = (Dictionary<string, object>)r["data"];
            // In the pairing answer, the secret is top-level, while the register id and AES key
            // sit under data.
            var stand = new Kassenstand { Server = server.Adresse, Geheimnis = (string)r["secret"], KassenId = (string)data["register_id"],
                AesSchluessel = (string)data["aes_key"], Geraetename = "Test-PC" };
            stand.Speichern();
            // A freshly paired register is reconciled with the server data; the test expects null
            // here.
            Assert.Null(new Belegkette(stand).Abgleichen(data));
            api = new ServerApi(stand.Server, stand.Geheimnis);
            // The server assigns the certificate serial, which is stored before the signer is
            // built, because Kartensignierer takes that serial.
            stand.ZertSerie = (string)api.ZertifikatMelden(cert, false)["cert_serial"];
            stand.Zertifikat = cert;
            stand.Speichern();
            karte = new Kartensignierer(stand.ZertSerie);
            // "123456" is the PIN the tests use for cards created without a PIN argument.
            Assert.Null(karte.PinSetzen("123456"));
            var kette = new Belegkette(stand);
            kette.Erstellen("start", null, null, karte, DateTime.Now);
            // Only the start receipt is open, so exactly one receipt is uploaded.
            Assert.Equal(1, kette.Hochladen(api));
            return kette;
        }

        // Ein STA-Thread mit Nachrichtenschleife, wie ihn das Programm für seine Fenster hat.
        private static readonly Control Bote = UiThreadStarten();

        /// <summary>
        /// The control is created on the new thread and its handle is forced, so Invoke and
        /// BeginInvoke marshal to that thread. The caller waits on the event until the handle
        /// exists. Application.Run without a form keeps the loop going, and IsBackground lets the
        /// test host exit anyway.
        /// </summary>
        private static Control UiThreadStarten()
        {
            Control bote = null;
            var bereit = new ManualResetEvent(false);
            var faden = new Thread(() =>
            {
                bote = new Control();
                bote.CreateControl();
                bereit.Set();
                Application.Run();
            }) { IsBackground = true };
            faden.SetApartmentState(ApartmentState.STA);
            faden.Start();
            bereit.WaitOne();
            return bote;
        }

        /// <summary>
        /// Invoke blocks until the delegate has run on the UI thread and returns its value as
        /// object, hence the cast.
        /// </summary>
        public static T AufUi<T>(Func<T> f) { return (T)Bote.Invoke(f); }
        public static void AufUi(Action a) { Bote.Invoke(a); }
        // Ohne zu warten: was dort einen Dialog öffnet, kehrt erst zurück, wenn er beantwortet ist.
        public static void Nebenbei(Action a) { Bote.BeginInvoke(a); }

        // Wartet bis zu zehn Sekunden, bis die Bedingung gilt.
        public static bool Warten(Func<bool> bedingung)
        {
            // There are 100 checks 100 ms apart plus one final check, about ten seconds in all;
            // the method returns true as soon as the condition holds.
            for (int i = 0; i < 100; i++) { if (bedingung()) return true; Thread.Sleep(100); }
            return bedingung();
        }
    }
}
