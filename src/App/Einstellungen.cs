/*
 * Holds the till's settings and persists them as UTF-8 JSON in Kassenstand.Ordner, alongside a
 * small log file. Laden falls back to defaults when the file is missing or unreadable, while
 * Speichern overwrites the file and lets write errors through.
 */
using System;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;
using TalnoTor.Rksv;

namespace TalnoTor.App
{
    public class Einstellungen
    {
        public string Server { get; set; }

        public string Drucker { get; set; }

        public bool Vorschau { get; set; }

        public string Geraetename { get; set; }

        /// <summary>
        /// JavaScriptSerializer builds objects through this constructor and then sets the stored
        /// properties, so keys missing from the file keep these defaults.
        /// </summary>
        public Einstellungen()
        {
            Server = "https://server.example";
            Geraetename = Environment.MachineName;
        }

        private static string Datei
        {
            get { return Path.Combine(Kassenstand.Ordner, "einstellungen.json"); }
        }

        public static Einstellungen Laden()
        {
            try
            {
                if (File.Exists(Datei))
                    return new JavaScriptSerializer().Deserialize<Einstellungen>(File.ReadAllText(Datei, Encoding.UTF8)) ?? new Einstellungen();
            }
            catch { /* eine beschädigte Datei wirft niemanden raus */ }
            return new Einstellungen();
        }

        public void Speichern()
        {
            File.WriteAllText(Datei, new JavaScriptSerializer().Serialize(this), Encoding.UTF8);
        }

        public static void Protokoll(string text)
        {
            try
            {
                string datei = Path.Combine(Kassenstand.Ordner, "protokoll.txt");
                // The log is deleted once it exceeds 2 × 1024 × 1024 = 2,097,152 bytes, so it
                // restarts empty instead of growing without limit.
                if (File.Exists(datei) && new FileInfo(datei).Length > 2 * 1024 * 1024)
                    File.Delete(datei);
                File.AppendAllText(datei, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + text + Environment.NewLine, Encoding.UTF8);
            }
            catch { /* Protokoll darf nicht stoeren */ }
        }
    }
}
