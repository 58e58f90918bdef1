/*
 * Unit tests of the RKSV text encoding alone, with no card or server: amount formatting and
 * parsing, counter encryption round trips, payload validation, and QR text built from a JWS. A
 * fixed 32-byte key keeps the encryption calls repeatable.
 */
using System;
using System.Text;
using TalnoTor.Rksv;
using Xunit;

namespace TalnoTor.Tests
{
    public class RksvCodecTests
    {
        static readonly byte[] Schluessel = new byte[32];

        [Fact]
        public void Betrag_und_Cent_in_beide_Richtungen()
        {
            // Cents are written with a comma and exactly two decimals, with the sign in front: -5
            // becomes -0,05.
            Assert.Equal("4,70", RksvCodec.Betrag(470));
            Assert.Equal("-0,05", RksvCodec.Betrag(-5));
            Assert.Equal(470, RksvCodec.Cent("4,70"));
            Assert.Equal(-5, RksvCodec.Cent("-0,05"));
            // Cent accepts only that exact form; one decimal, no decimals, three decimals or a dot
            // all throw FormatException.
            foreach (string falsch in new[] { "4,7", "4", "4,700", "4.70" })
                Assert.Throws<FormatException>(() => RksvCodec.Cent(falsch));
        }

        [Fact]
        public void Zaehler_verschluesselt_und_entschluesselt_auch_negativ()
        {
            foreach (long cent in new long[] { 470, -1234 })
            {
                string feld = RksvCodec.ZaehlerVerschluesseln(cent, "K1", "7", Schluessel);
                Assert.Equal(cent, RksvCodec.ZaehlerEntschluesseln(feld, "K1", "7", Schluessel));
                // The receipt number enters the encryption, so the same amount with number "8"
                // gives a different field.
                Assert.NotEqual(feld, RksvCodec.ZaehlerVerschluesseln(cent, "K1", "8", Schluessel));
            }
        }

        [Fact]
        public void Payload_lehnt_Unterstrich_ab()
        {
            // Underscores separate the QR fields, so a register id or receipt number that contains
            // one is rejected.
            Assert.Throws<ArgumentException>(() => RksvCodec.Payload("K_1", "1", DateTime.Now, new long[5], "x", "1", "v"));
            Assert.Throws<ArgumentException>(() => RksvCodec.Payload("K1", "1_2", DateTime.Now, new long[5], "x", "1", "v"));
        }

        [Fact]
        public void QrCode_signiert_und_ausgefallen()
        {
            string payload = RksvCodec.Payload("K1", "1", new DateTime(2026, 1, 2, 3, 4, 5), new long[] { 470, 0, 0, 0, 0 }, "Zm9v", "ABC", "dmVy");
            Assert.Equal("_R1-AT1_K1_1_2026-01-02T03:04:05_4,70_0,00_0,00_0,00_0,00_Zm9v_ABC_dmVy", payload);
            byte[] sig = { 1, 2, 250, 251 };
            // The QR text is the payload, an underscore and the standard Base64 of the signature.
            // Bytes 250 and 251 yield a '+', which base64url would write differently.
            Assert.Equal(payload + "_" + Convert.ToBase64String(sig), RksvCodec.QrCode(RksvCodec.Jws(payload, sig)));
            Assert.Equal(payload + "_" + Convert.ToBase64String(Encoding.UTF8.GetBytes(RksvCodec.Ausgefallen)),
                RksvCodec.QrCode(RksvCodec.JwsAusgefallen(payload)));
        }
    }
}
