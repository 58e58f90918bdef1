/*
 * Tests card signing and the rules of the receipt chain against a card folder created per test,
 * with no server. Kasse builds a register state straight from the card's serial and certificate,
 * unlocks the card and writes a start receipt at T0. The tests then create receipts through
 * Belegkette.Erstellen and inspect them by splitting the QR text at underscores with Felder. They
 * cover PIN retry counting, rejection of a foreign card, signatures and chaining, failure receipts
 * while the card is unreadable, training and cancellation counters, monthly and yearly receipts
 * including missed ones, and the end of the chain after the closing receipt.
 */
using System;
using System.IO;
using System.Linq;
using TalnoTor.Karte;
using TalnoTor.Rksv;
using Xunit;

namespace TalnoTor.Tests
{
    public class KarteTests
    {
        /// <summary>
        /// T0 is the last day of November at noon, so the monthly-receipt checks at 23:49 and 23:50
        /// fall on that same day.
        /// </summary>
        static readonly DateTime T0 = new DateTime(2026, 11, 30, 12, 0, 0);

        // Eine Kasse mit Stand-in-Karte, wie Einrichten und RksvStarten sie zusammensetzen.
        static Belegkette Kasse(out Kartensignierer karte, out string kartenordner)
        {
            Hilfe.NeuerDatenordner();
            kartenordner = Hilfe.NeueKarte();
            // Two 16-byte GUIDs concatenated give a 32-byte AES key, stored as Base64; no server
            // is involved.
            var stand = new Kassenstand { KassenId = "K1", AesSchluessel = Convert.ToBase64String(Guid.NewGuid().ToByteArray().Concat(Guid.NewGuid().ToByteArray()).ToArray()) };
            using (var k = Signaturkarte.Oeffnen(null))
            {
                // The serial is taken from the card itself, so the signer's serial check passes.
                stand.ZertSerie = k.Seriennummer();
                stand.Zertifikat = Convert.ToBase64String(k.Zertifikat());
            }
            karte = new Kartensignierer(stand.ZertSerie);
            Assert.Null(karte.PinSetzen("123456"));
            var kette = new Belegkette(stand);
            kette.Erstellen("start", null, null, karte, T0);
            return kette;
        }

        /// <summary>
        /// As the QrCode test shows, the text starts with an underscore. The fields are therefore:
        /// [0] empty, [1] R1-AT1, [2] register id, [3] receipt number, [4] time, [5] to [9] the
        /// five amounts, [10] encrypted counter, [12] chain value, [13] signature.
        /// </summary>
        static string[] Felder(OffenerBeleg b) { return RksvCodec.QrCode(b.Jws).Split('_'); }

        [Fact]
        public void Oeffnen_gibt_die_Serie_des_Zertifikats()
        {
            // The card is created with this serial, and Oeffnen(null) opens whichever card
            // TALNOTOR_KARTE points at.
            Hilfe.NeueKarte("A1B2C3D4");
            using (var k = Signaturkarte.Oeffnen(null))
            {
                Assert.Equal("A1B2C3D4", k.Seriennummer());
                Assert.Equal("ACOS-ID", k.Kartentyp);
                Assert.False(k.Veraltet);
            }
        }

        [Fact]
        public void Falscher_Pin_meldet_Restversuche_und_der_dritte_sperrt()
        {
            Hilfe.NeueKarte("", "4711");
            using (var karte = new Kartensignierer(null))
            {
                Assert.Equal("Falscher PIN – noch 2 Versuch(e) bis zur Sperre.", karte.PinSetzen("1234"));
                // The correct PIN resets the count, so the next wrong PIN again reports 2 attempts
                // left.
                Assert.Null(karte.PinSetzen("4711"));
                Assert.Equal("Falscher PIN – noch 2 Versuch(e) bis zur Sperre.", karte.PinSetzen("1234"));
                Assert.Equal("Falscher PIN – noch 1 Versuch(e) bis zur Sperre.", karte.PinSetzen("1234"));
                Assert.Equal("Falscher PIN – noch 0 Versuch(e) bis zur Sperre.", karte.PinSetzen("1234"));
                // After three wrong PINs in a row, even the right PIN is refused.
                Assert.Contains("gesperrt", karte.PinSetzen("4711"));
            }
        }

        [Fact]
        public void Fremde_Karte_wird_abgelehnt()
        {
            Hilfe.NeueKarte("ABC");
            // The card carries ABC while the signer expects DEF, so PinSetzen reports the
            // mismatch.
            using (var karte = new Kartensignierer("DEF"))
                Assert.Contains("andere Signaturkarte (ABC) als die gemeldete (DEF)", karte.PinSetzen("123456"));
        }

        [Fact]
        public void Startbeleg_und_Verkauf_sind_signiert_und_verkettet()
        {
            Kartensignierer karte; string kartenordner;
            var kette = Kasse(out karte, out kartenordner);
            var start = kette.Stand.Offen.Single();
            // This becomes receipt 2, after the start receipt at 1, with 470 in the first amount
            // slot and 230 in the fifth.
            var verkauf = kette.Erstellen("normal", new long[] { 470, 0, 0, 0, 230 }, 7, karte, T0.AddMinutes(1));
            Assert.True(Hilfe.SignaturGueltig(start.Jws, kartenordner));
            Assert.True(Hilfe.SignaturGueltig(verkauf.Jws, kartenordner));
            // The start receipt chains to the Verkettung of the register id; each later receipt
            // chains to the previous JWS.
            Assert.Equal(RksvCodec.Verkettung("K1"), Felder(start)[12]);
            Assert.Equal(RksvCodec.Verkettung(start.Jws), Felder(verkauf)[12]);
            // The counter is 0 + 470 + 230 = 700, decrypted with register id K1 and receipt number
            // "2".
            Assert.Equal(700, RksvCodec.ZaehlerEntschluesseln(Felder(verkauf)[10], "K1", "2", kette.Stand.Schluessel()));
            // The DEP file holds one JWS per line, in creation order.
            Assert.Equal(new[] { start.Jws, verkauf.Jws }, File.ReadAllLines(Kassenstand.DepDatei));
        }

        [Fact]
        public void Gezogene_Karte_gibt_Ausfallbeleg_dann_Sammelbeleg()
        {
            Kartensignierer karte; string kartenordner;
            var kette = Kasse(out karte, out kartenordner);
            string zert = Path.Combine(kartenordner, "zertifikat.der");
            // Renaming the certificate makes the card unusable until it is moved back.
            File.Move(zert, zert + ".weg");
            var ausfall = kette.Erstellen("normal", new long[] { 100, 0, 0, 0, 0 }, null, karte, T0.AddMinutes(1));
            // In a failure receipt, the signature field holds the Base64 of Ausgefallen instead of
            // a signature, and AusfallSeit records that a failure is running.
            Assert.EndsWith(Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(RksvCodec.Ausgefallen)), RksvCodec.QrCode(ausfall.Jws));
            Assert.NotNull(kette.Stand.AusfallSeit);
            // While the card is still missing, AusfallBeenden returns null and the failure
            // continues.
            Assert.Null(kette.AusfallBeenden(karte, T0.AddMinutes(2)));
            File.Move(zert + ".weg", zert);
            // With the card back, a normally signed collective receipt ends the failure.
            var sammel = kette.AusfallBeenden(karte, T0.AddMinutes(3));
            Assert.Equal("collective", sammel.Art);
            Assert.True(Hilfe.SignaturGueltig(sammel.Jws, kartenordner));
            Assert.Null(kette.Stand.AusfallSeit);
        }

        [Fact]
        public void Training_und_Storno_tragen_ihr_Codewort()
        {
            Kartensignierer karte; string kartenordner;
            var kette = Kasse(out karte, out kartenordner);
            // A training receipt stores the training codeword as its counter and leaves Umsatz at
            // 0; a cancellation stores its codeword and still counts its -500.
            Assert.Equal(RksvCodec.ZaehlerTraining, Felder(kette.Erstellen("training", new long[] { 500, 0, 0, 0, 0 }, null, karte, T0))[10]);
            Assert.Equal(0, kette.Stand.Umsatz);
            Assert.Equal(RksvCodec.ZaehlerStorno, Felder(kette.Erstellen("cancellation", new long[] { -500, 0, 0, 0, 0 }, null, karte, T0))[10]);
            Assert.Equal(-500, kette.Stand.Umsatz);
        }

        [Fact]
        public void Monats_und_Jahresbeleg_und_der_versaeumte()
        {
            Kartensignierer karte; string kartenordner;
            var kette = Kasse(out karte, out kartenordner);
            // The monthly receipt is due from 23:50 on the last day of the month, so 23:49 returns
            // null.
            Assert.Null(kette.MonatsbelegFaellig(karte, new DateTime(2026, 11, 30, 23, 49, 0)));
            Assert.Equal("month", kette.MonatsbelegFaellig(karte, new DateTime(2026, 11, 30, 23, 50, 0)).Art);
            // This returns null because that month's receipt was already written.
            Assert.Null(kette.MonatsbelegFaellig(karte, new DateTime(2026, 11, 30, 23, 55, 0)));
            // On 31 December the receipt due is the yearly one.
            Assert.Equal("year", kette.MonatsbelegFaellig(karte, new DateTime(2026, 12, 31, 23, 50, 0)).Art);
            kette.Erstellen("normal", new long[] { 100, 0, 0, 0, 0 }, null, karte, new DateTime(2027, 1, 15, 12, 0, 0));
            // The first sale in February makes up the missed January monthly receipt first,
            // numbered one below the sale.
            var verkauf = kette.Erstellen("normal", new long[] { 100, 0, 0, 0, 0 }, null, karte, new DateTime(2027, 2, 1, 12, 0, 0));
            // offen is reused below and is expected to include receipts added later.
            var offen = kette.Stand.Offen;
            Assert.Equal(new[] { "month", "normal" }, offen.Skip(offen.Count - 2).Select(b => b.Art));
            Assert.Equal(verkauf.Nummer - 1, offen[offen.Count - 2].Nummer);
            // Ohne Dezemberbeleg über den Jahreswechsel: Monatsbeleg November und Jahresbeleg 2027.
            kette.Erstellen("normal", new long[] { 100, 0, 0, 0, 0 }, null, karte, new DateTime(2027, 11, 10, 12, 0, 0));
            kette.Erstellen("normal", new long[] { 100, 0, 0, 0, 0 }, null, karte, new DateTime(2028, 1, 5, 12, 0, 0));
            Assert.Equal(new[] { "month", "year", "normal" }, offen.Skip(offen.Count - 3).Select(b => b.Art));
            // Der versäumte Monatsbeleg Januar kommt auch vor dem Monatsbeleg des Timers.
            Assert.Equal("month", kette.MonatsbelegFaellig(karte, new DateTime(2028, 2, 29, 23, 50, 0)).Art);
            // The January sale is followed by two monthly receipts, the missed January one and
            // then February's, and Monatsbeleg records 2028-02.
            Assert.Equal(new[] { "normal", "month", "month" }, offen.Skip(offen.Count - 3).Select(b => b.Art));
            Assert.Equal("2028-02", kette.Stand.Monatsbeleg);
        }

        [Fact]
        public void Nach_dem_Schlussbeleg_kein_Beleg_mehr()
        {
            Kartensignierer karte; string kartenordner;
            var kette = Kasse(out karte, out kartenordner);
            // After the closing receipt, Erstellen throws, and no monthly receipt is due even at
            // 23:55 on the due day.
            Assert.Equal("close", kette.Erstellen("close", null, null, karte, T0).Art);
            Assert.Throws<InvalidOperationException>(() => kette.Erstellen("normal", new long[] { 100, 0, 0, 0, 0 }, null, karte, T0));
            Assert.Null(kette.MonatsbelegFaellig(karte, new DateTime(2026, 11, 30, 23, 55, 0)));
        }
    }
}
