/*
 * Provides the checks for a self-update. Sha256Hex hashes a file, and Signiertext builds the bytes
 * a signature covers from a version and that hash. SignaturGueltig verifies an RSA-SHA256 PKCS#1
 * signature over those bytes with an XML public key, and Neuer accepts only a higher version.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace TalnoTor.Gemeinsam {
    // Prüfungen für die Selbstaktualisierung der Kasse: SHA-256-Prüfsumme der
    // Datei, RSA-SHA256-Signatur (PKCS#1 v1.5) über Version und Prüfsumme gegen
    // einen öffentlichen Schlüssel und Versionsvergleich (nur neuere Versionen).
    public static class Aktualisierung {
        /// <summary>
        /// Returns 64 lowercase hex characters without separators, the form Signiertext also
        /// produces.
        /// </summary>
        public static string Sha256Hex(string datei) {
            using (var s = File.OpenRead(datei))
            using (var h = SHA256.Create())
                return BitConverter.ToString(h.ComputeHash(s)).Replace("-", "").ToLowerInvariant();
        }

        public static byte[] Signiertext(string version, string sha256Hex) {
            // Lowercasing makes an uppercase hash from the caller produce the same signed bytes.
            return Encoding.UTF8.GetBytes(version + "\n" + sha256Hex.ToLowerInvariant());
        }

        /// <summary>
        /// Any exception, such as a malformed XML key or invalid Base64, yields false instead of
        /// propagating.
        /// </summary>
        public static bool SignaturGueltig(string version, string sha256Hex, string signaturB64, string oeffentlich) {
            try {
                using (var rsa = new RSACng()) {
                    rsa.FromXmlString(oeffentlich);
                    return rsa.VerifyData(Signiertext(version, sha256Hex), Convert.FromBase64String(signaturB64),
                        HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                }
            }
            catch { return false; }
        }

        public static bool Neuer(string kandidat, string aktuell) {
            Version a, b;
            // Compares numerically, so 1.10 is newer than 1.9; if either string fails to parse,
            // the result is false.
            return Version.TryParse(kandidat, out a) && Version.TryParse(aktuell, out b) && a > b;
        }
    }
}
