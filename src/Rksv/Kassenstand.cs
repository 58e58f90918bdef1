using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

namespace TalnoTor.Rksv
{
    // Der Zustand dieser Kasse und ihrer Karte – verschlüsselt auf der Festplatte (DPAPI).
    public class Kassenstand
    {
        public string Server { get; set; }
        public string Geheimnis { get; set; }
        public string KassenId { get; set; }
        public string AesSchluessel { get; set; }   // Base64 des Zählerverschlüsselungsschlüssels
        public string Geraetename { get; set; }
        public string ZertSerie { get; set; }       // Serie des Signaturzertifikats der Karte
        public string Zertifikat { get; set; }      // Base64 des Signaturzertifikats
        public string Leser { get; set; }           // zuletzt gewählter Kartenleser
        public Dictionary<string, string> Zertifikate { get; set; }   // Serie -> Zertifikat-Base64, alle je benutzten Karten
        public long Nummer { get; set; }            // zuletzt vergebene Belegnummer
        public long Umsatz { get; set; }            // Zählerstand in Cent
        public string LetzterJws { get; set; }      // JWS des letzten Belegs, Grundlage der Verkettung
        public string LetzteZeit { get; set; }      // lokale Ortszeit des letzten Belegs, yyyy-MM-ddTHH:mm:ss
        public string AusfallSeit { get; set; }     // null wenn die Karte signiert; sonst Zeitpunkt des Ausfalls
        public bool Geschlossen { get; set; }       // Kasse dauerhaft außer Betrieb (Schlussbeleg)
        public string Monatsbeleg { get; set; }     // Monat (yyyy-MM) des zuletzt erstellten Monats- bzw. Jahresbelegs
        public List<OffenerBeleg> Offen { get; set; }

        public Kassenstand() { Offen = new List<OffenerBeleg>(); }

        // Mit dem Server gekoppelt, sobald ein Geheimnis vorliegt.
        [ScriptIgnore]
        public bool Gekoppelt { get { return !string.IsNullOrEmpty(Geheimnis); } }
        [ScriptIgnore]
        public bool Gestartet { get { return Nummer > 0; } }
        // Zertifikat zu einer Serie – auch von früher benutzten Karten.
        public string ZertifikatZu(string serie)
        {
            // Serials are compared without case, as in Dep.Erstellen.
            if (string.Equals(serie, ZertSerie, StringComparison.OrdinalIgnoreCase)) return Zertifikat;
            if (Zertifikate != null)
                foreach (KeyValuePair<string, string> e in Zertifikate)
                    if (string.Equals(e.Key, serie, StringComparison.OrdinalIgnoreCase)) return e.Value;
            return null;
        }

        // Datenordner: aus der Umgebungsvariablen, sonst unter ProgramData.
        // Die Datei ist per DPAPI an diesen Rechner gebunden.
        public static string Ordner
        {
            get
            {
                string basis = Environment.GetEnvironmentVariable("TALNOTOR_DATEN")
                    ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "TalnoTor");
                // Every access creates the folder if needed, so callers can write into it at once.
                Directory.CreateDirectory(basis);
                return basis;
            }
        }
        private static string Datei { get { return Path.Combine(Ordner, "kasse.dat"); } }
        // Das Datenerfassungsprotokoll (DEP, dica.pdf 11): jeder Beleg in Signaturreihenfolge
        public static string DepDatei { get { return Path.Combine(Ordner, "dep.txt"); } }

        // Stand laden; fehlt die Datei, beginnt ein leerer Stand.
        public static Kassenstand Laden() { return Laden(Datei); }
        public static Kassenstand Laden(string datei)
        {
            if (!File.Exists(datei)) return new Kassenstand();
            // With LocalMachine scope and fixed entropy, any account on this machine can decrypt
            // the file, but another machine cannot.
            byte[] klar = ProtectedData.Unprotect(File.ReadAllBytes(datei), Entropie, DataProtectionScope.LocalMachine);
            JavaScriptSerializer js = new JavaScriptSerializer();
            Kassenstand stand = js.Deserialize<Kassenstand>(Encoding.UTF8.GetString(klar));
            if (stand.Offen == null) stand.Offen = new List<OffenerBeleg>();
            return stand;
        }

        // Sicher speichern: in eine Datei schreiben und die vorhandene ersetzen.
        // WriteThrough erzwingt, dass der Stand physisch auf dem Datenträger landet.
        public void Speichern()
        {
            JavaScriptSerializer js = new JavaScriptSerializer();
            byte[] klar = Encoding.UTF8.GetBytes(js.Serialize(this));
            byte[] verschluesselt = ProtectedData.Protect(klar, Entropie, DataProtectionScope.LocalMachine);
            // The temp file is written first, so a crash never leaves kasse.dat half written;
            // File.Replace keeps the old version as .bak.
            string neu = Datei + ".neu";
            using (FileStream f = new FileStream(neu, FileMode.Create, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
                f.Write(verschluesselt, 0, verschluesselt.Length);
            if (File.Exists(Datei))
                File.Replace(neu, Datei, Datei + ".bak", true);
            else
                File.Move(neu, Datei);
        }

        // Das DEP hängt jeden signierten Beleg an – append-only, damit es bei jeder Meldung und jedem Export
        // frisch abgeleitet werden kann.
        public static void DepAnhaengen(string jws)
        {
            using (FileStream f = new FileStream(DepDatei, FileMode.Append, FileAccess.Write, FileShare.Read, 4096, FileOptions.WriteThrough))
            {
                // JWS text is ASCII only, being Base64url and dots, so ASCII encoding loses
                // nothing.
                byte[] b = Encoding.ASCII.GetBytes(jws + "\r\n");
                f.Write(b, 0, b.Length);
            }
        }

        // Stand, Sicherung und DEP in einen Archivordner verschieben; danach beginnt ein neuer Stand.
        public static string Archivieren(string kassenId)
        {
            // The timestamp in the folder name keeps repeated archives of one till apart.
            string archiv = Path.Combine(Ordner, "Archiv", kassenId + "-" + DateTime.Now.ToString("yyyy-MM-dd-HHmmss"));
            Directory.CreateDirectory(archiv);
            foreach (string f in new string[] { Datei, Datei + ".bak", DepDatei })
                if (File.Exists(f)) File.Move(f, Path.Combine(archiv, Path.GetFileName(f)));
            return archiv;
        }

        /// <summary>
        /// Changing these bytes makes every existing kasse.dat unreadable.
        /// </summary>
        private static readonly byte[] Entropie = Encoding.ASCII.GetBytes("TalnoTor.RKSV.v1");

        /// <summary>
        /// This throws if AesSchluessel is null or not valid Base64.
        /// </summary>
        public byte[] Schluessel() { return Convert.FromBase64String(AesSchluessel); }
    }
}
