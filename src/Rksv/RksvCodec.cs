using System;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace TalnoTor.Rksv
{
    /// <summary>
    /// Verschlüsselung und Signierung der Belegdaten nach RKSV.
    /// Zwei Krypto-Bausteine:
    ///   Zähler:    AES-256-CTR, der Startwert IV = die ersten 16 Bytes von SHA-256(Kassen-ID + Belegnummer).
    ///   Signatur:  ES256 über header.payload; die Signatur selbst kommt von außen.
    /// </summary>
    public static class RksvCodec
    {
        /// <summary>
        /// Each constant goes verbatim into every payload or JWS, so any change here changes what
        /// is signed and what a verifier has to accept.
        /// </summary>
        public const string Zda = "AT1";
        public const string JwsHeader = "eyJhbGciOiJFUzI1NiJ9";
        public const string Ausgefallen = "Sicherheitseinrichtung ausgefallen";
        public const string ZaehlerTraining = "VFJB";   // "TRA"
        public const string ZaehlerStorno = "U1RP";     // "STO"

        /// <summary>470 → "4,70".</summary>
        public static string Betrag(long cent)
        {
            // Math.Abs throws OverflowException for long.MinValue; every other value works.
            // Example: -470 gives "-4,70" and 5 gives "0,05".
            long a = Math.Abs(cent);
            return (cent < 0 ? "-" : "") + (a / 100) + "," + (a % 100).ToString("00", CultureInfo.InvariantCulture);
        }

        /// <summary>"4,70" (auch negativ) → Cent.</summary>
        public static long Cent(string betrag)
        {
            // The sign is stripped before splitting, so "-0,05" still comes back as -5 even though
            // its whole part parses as 0.
            bool neg = betrag.StartsWith("-");
            string[] t = (neg ? betrag.Substring(1) : betrag).Split(',');
            // There must be exactly two decimal places: "4,7" and "4" are rejected rather than
            // read as 470 or 400.
            if (t.Length != 2 || t[1].Length != 2) throw new FormatException("Ungültiger Betrag " + betrag);
            long c = long.Parse(t[0], CultureInfo.InvariantCulture) * 100 + long.Parse(t[1], CultureInfo.InvariantCulture);
            return neg ? -c : c;
        }

        private static byte[] Sha256(byte[] b)
        {
            using (SHA256 s = SHA256.Create()) return s.ComputeHash(b);
        }
        private static byte[] Sha256(string s) { return Sha256(Encoding.UTF8.GetBytes(s)); }
        private static byte[] Teil(byte[] b, int n) { byte[] r = new byte[n]; Array.Copy(b, r, n); return r; }

        /// <summary>
        /// Symmetrisch: verschlüsselt und entschlüsselt durch dasselbe XOR mit dem AES-Keystream.
        /// </summary>
        private static byte[] Ctr(byte[] daten, byte[] schluessel, string kassenId, string belegNr)
        {
            // The counter block depends only on Kassen-ID and Belegnummer, so a receipt number
            // must never repeat within one register, or two counters share a keystream.
            byte[] zaehlerblock = Teil(Sha256(kassenId + belegNr), 16);
            byte[] keystream;
            using (Aes aes = Aes.Create())
            {
                // Encrypting the single counter block in ECB without padding gives the first CTR
                // keystream block. Only this one block is produced, so data longer than 16 bytes
                // would run past the keystream.
                aes.Mode = CipherMode.ECB;
                aes.Padding = PaddingMode.None;
                // The key length must be valid for AES (16, 24 or 32 bytes), or this setter
                // throws.
                aes.Key = schluessel;
                using (ICryptoTransform t = aes.CreateEncryptor())
                    keystream = t.TransformFinalBlock(zaehlerblock, 0, 16);
            }
            byte[] aus = new byte[daten.Length];
            for (int i = 0; i < daten.Length; i++) aus[i] = (byte)(daten[i] ^ keystream[i]);
            return aus;
        }

        /// <summary>Zählerstand → verschlüsseltes Zählerfeld (Base64 von 8 Bytes).</summary>
        public static string ZaehlerVerschluesseln(long cent, string kassenId, string belegNr, byte[] schluessel)
        {
            byte[] d = new byte[8];
            // Big-endian two's complement. Example: 470 cents becomes 00 00 00 00 00 00 01 D6.
            for (int i = 0; i < 8; i++) d[i] = (byte)(cent >> (56 - 8 * i));
            return Convert.ToBase64String(Ctr(d, schluessel, kassenId, belegNr));
        }

        public static long ZaehlerEntschluesseln(string feld, string kassenId, string belegNr, byte[] schluessel)
        {
            byte[] d = Ctr(Convert.FromBase64String(feld), schluessel, kassenId, belegNr);
            // This starts at -1 when the top bit is set, so a negative counter comes back
            // negative. It also sign-extends a field shorter than 8 bytes.
            long l = (d[0] & 0x80) != 0 ? -1 : 0;
            foreach (byte b in d) l = (l << 8) | b;
            return l;
        }

        /// <summary>Verkettungswert: 8 Bytes von SHA-256 über den Vorbeleg-JWS bzw. die Kassen-ID.</summary>
        public static string Verkettung(string vorbelegJwsOderKassenId)
        {
            // The first receipt of a chain has no predecessor, so it is chained to the Kassen-ID
            // instead.
            return Convert.ToBase64String(Teil(Sha256(vorbelegJwsOderKassenId), 8));
        }

        /// <summary>Prüfwert: 3 Bytes SHA-256 über den Base64-Text des Schlüssels, ohne Padding.</summary>
        public static string Pruefwert(string schluesselBase64)
        {
            // Three bytes always encode to exactly four Base64 characters, so the trim never
            // removes anything here.
            return Convert.ToBase64String(Teil(Sha256(Encoding.ASCII.GetBytes(schluesselBase64)), 3)).TrimEnd('=');
        }

        /// <summary>Der Beleg-Payload (deterministisch, die Signatur läuft über seinen SHA-256).</summary>
        public static string Payload(string kassenId, string belegNr, DateTime zeit, long[] betraege,
                                     string zaehlerFeld, string zertSerie, string verkettung)
        {
            // "_" is the field separator of the payload, so it must not appear inside a field, or
            // the fields can no longer be split apart.
            if (kassenId.Length == 0 || kassenId.Contains("_") || belegNr.Length == 0 || belegNr.Contains("_")) throw new ArgumentException("Kassen-ID und Belegnummer dürfen nicht leer sein und kein \"_\" enthalten.");
            StringBuilder sb = new StringBuilder("_R1-" + Zda + "_" + kassenId + "_" + belegNr
                + "_" + zeit.ToString("yyyy-MM-dd'T'HH:mm:ss", CultureInfo.InvariantCulture));
            // The amounts must be in the order of Felder (normal, reduced1, reduced2, zero,
            // special).
            foreach (long b in betraege) sb.Append('_').Append(Betrag(b));
            sb.Append('_').Append(zaehlerFeld).Append('_').Append(zertSerie).Append('_').Append(verkettung);
            return sb.ToString();
        }

        /// <summary>Was tatsächlich signiert wird: header.payload.</summary>
        public static string SignierEingabe(string payload)
        {
            return JwsHeader + "." + B64Url(Encoding.UTF8.GetBytes(payload));
        }

        /// <summary>Die Bytes, die signiert werden.</summary>
        public static byte[] Hash(string payload)
        {
            // ASCII is enough here because the signing input consists only of Base64url characters
            // and a dot.
            return Sha256(Encoding.ASCII.GetBytes(SignierEingabe(payload)));
        }

        /// <summary>Fertiger JWS mit der Signatur.</summary>
        public static string Jws(string payload, byte[] signatur)
        {
            return SignierEingabe(payload) + "." + B64Url(signatur);
        }

        /// <summary>JWS für den Ausfall der Sicherheitseinrichtung: statt einer Signatur steht der Hinweis im Klartext dort.</summary>
        public static string JwsAusgefallen(string payload)
        {
            // On failure the third JWS part holds the UTF-8 notice in place of a signature; QrCode
            // recognises it by exact text comparison.
            return SignierEingabe(payload) + "." + B64Url(Encoding.UTF8.GetBytes(Ausgefallen));
        }

        /// <summary>
        /// QR-Code-Text: der Payload, dann die Signatur in Standard-Base64;
        /// bei Ausfall steht dort der Hinweis im Klartext.
        /// </summary>
        public static string QrCode(string jws)
        {
            // The JWS must have three parts, or indexing t[2] throws.
            string[] t = jws.Split('.');
            byte[] sig = B64UrlDecode(t[2]);
            string payload = Encoding.UTF8.GetString(B64UrlDecode(t[1]));
            bool ausgefallen = Encoding.UTF8.GetString(sig) == Ausgefallen;
            return payload + "_" + Convert.ToBase64String(ausgefallen ? Encoding.UTF8.GetBytes(Ausgefallen) : sig);
        }

        public static string B64Url(byte[] b) { return Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_'); }
        public static byte[] B64UrlDecode(string s)
        {
            s = s.Replace('-', '+').Replace('_', '/');
            // Padding is restored to a multiple of four. Example: a 6-character input gets two
            // "=".
            return Convert.FromBase64String(s + new string('=', (4 - s.Length % 4) % 4));
        }

        /// <summary>
        /// The order matters: Payload and Betraege both rely on this index order.
        /// </summary>
        public static readonly string[] Felder = { "normal", "reduced1", "reduced2", "zero", "special" };
    }
}
