/*
 * Builds the receipt-log export structure from stored JWS receipts. Erstellen groups consecutive
 * receipts by the certificate serial that Serie reads from each payload, and fetches each group's
 * certificate through the supplied lookup. AusDatei feeds it the trimmed, non-empty lines of the
 * log file and the state's ZertifikatZu lookup. Belege and Karten read a built structure back as a
 * flat receipt list and as one serial per group.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace TalnoTor.Rksv
{
    // Das Datenerfassungsprotokoll (DEP, dica.pdf 11): alle Belege einer Signaturerstellungseinheit
    // in der Reihenfolge der Signaturerstellung.
    public static class Dep
    {
        // Die Zertifikatsserie steht im maschinenlesbaren Inhalt jedes Belegs – so ordnen wir die
        // Belege den Karten zu, die sie signiert haben.
        public static string Serie(string jws)
        {
            // A compact JWS has exactly three dot-separated parts, and the middle one is the
            // payload.
            string[] glieder = jws.Split(new char[]{'.'});
            if (glieder.Length != 3) return "";
            // The payload is Base64url text with underscore-separated fields; only a 13-field
            // payload yields a serial, from the twelfth field, and anything else gives an empty
            // string.
            string[] teile = Encoding.UTF8.GetString(RksvCodec.B64UrlDecode(glieder[1])).Split(new char[]{'_'});
            return teile.Length == 13 ? teile[11] : "";
        }

        // Aufeinanderfolgende Belege derselben Karte zu je einer "Belege-Gruppe" mit ihrem Zertifikat zusammenfassen.
        public static Dictionary<string, object> Erstellen(IEnumerable<string> belege, Func<string, string> zertifikat)
        {
            List<object> gruppen = new List<object>();
            string gruppenSerie = null;
            List<string> gruppe = null;
            foreach (string jws in belege)
            {
                string serie = Serie(jws);
                // Serials A, A, B, A give three groups, so a card used again later opens a new
                // group instead of rejoining its old one.
                if (gruppe == null || !string.Equals(serie, gruppenSerie, StringComparison.OrdinalIgnoreCase))
                {
                    gruppenSerie = serie;
                    gruppe = new List<string>();
                    // The dictionary holds the same list object as gruppe, so receipts added
                    // afterwards land in it.
                    gruppen.Add(new Dictionary<string, object>
                    {
                        { "Signaturzertifikat", zertifikat(serie) ?? "" },
                        { "Zertifizierungsstellen", new object[0] },
                        { "Belege-kompakt", gruppe }
                    });
                }
                gruppe.Add(jws);
            }
            return new Dictionary<string, object> { { "Belege-Gruppe", gruppen } };
        }

        public static Dictionary<string, object> AusDatei(string depDatei, Kassenstand stand)
        {
            // A missing file gives an empty group list rather than an error.
            IEnumerable<string> zeilen = File.Exists(depDatei)
                ? File.ReadAllLines(depDatei).Select(delegate(string l) { return l.Trim(); }).Where(delegate(string l) { return l.Length > 0; })
                : new string[0];
            return Erstellen(zeilen, stand.ZertifikatZu);
        }

        // Alle Belege des DEP in ihrer Reihenfolge.
        public static List<string> Belege(Dictionary<string, object> dep)
        {
            List<string> belege = new List<string>();
            foreach (IDictionary<string, object> gruppe in (System.Collections.IEnumerable)dep["Belege-Gruppe"])
                foreach (object jws in (System.Collections.IEnumerable)gruppe["Belege-kompakt"])
                    belege.Add((string)jws);
            return belege;
        }
        public static List<string> Karten(Dictionary<string, object> dep)
        {
            List<string> karten = new List<string>();
            foreach (IDictionary<string, object> gruppe in (System.Collections.IEnumerable)dep["Belege-Gruppe"])
            {
                // A group with no receipts adds no serial.
                string beleg = ((System.Collections.IEnumerable)gruppe["Belege-kompakt"]).Cast<object>().FirstOrDefault() as string;
                if (beleg != null) karten.Add(Serie(beleg));
            }
            return karten;
        }
    }
}
