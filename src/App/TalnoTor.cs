/*
 * Runs the till as a single instance, guarded by a named global mutex. Before the main window
 * opens, it applies a waiting update or rolls back a failed one, and it also offers daily data
 * backups, autostart registration and background update downloads. Main calls Updater.BeimStart
 * and then BereitesInstallieren; if either returns true, it releases the mutex and relaunches with
 * --neustart so the new process waits for that mutex. Update state lives in files beside the
 * executable. Suchen writes update-bereit.zip, BereitesInstallieren swaps files keeping .alt
 * copies and sets the start counter update-probe.txt, and Bestaetigen or a rollback in BeimStart
 * ends that state.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace TalnoTor.App
{
    static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            // --neustart marks a process this program launched itself; only such a process waits
            // for the mutex instead of giving up at once.
            bool neustart = args.Contains("--neustart");
            bool neu;
            // initiallyOwned is true, so neu tells whether this process created and now owns the
            // mutex; a second instance gets false.
            using (var mutex = new Mutex(true, "Global\\TalnoTor", out neu))
            {
                // Waits up to 20 seconds for the relaunching process to release the mutex or exit;
                // an AbandonedMutexException means the holder ended without releasing it, and
                // ownership passes to this thread anyway.
                if (!neu && neustart)
                    try { neu = mutex.WaitOne(20000); }
                    catch (AbandonedMutexException) { neu = true; }
                if (!neu)
                {
                    MessageBox.Show("Die TalnoTor läuft bereits.", "TalnoTor",
                        MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                // Rollback and installation both replace program files, so this process must not
                // go on; because of short-circuiting, BereitesInstallieren runs only when
                // BeimStart did not roll back.
                if (Updater.BeimStart() || Updater.BereitesInstallieren())
                {
                    // Released before the relaunch so the new process, waiting up to 20 seconds,
                    // can take the mutex once this one returns.
                    mutex.ReleaseMutex();
                    Process.Start(Application.ExecutablePath, "--neustart");
                    return;
                }
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                Application.ThreadException += (s, e) => Fehler(e.Exception);
                // ExceptionObject need not be an Exception; Fehler then receives null and shows a
                // question mark as the message.
                AppDomain.CurrentDomain.UnhandledException += (s, e) => Fehler(e.ExceptionObject as Exception);
                Application.Run(new Hauptfenster());
                mutex.ReleaseMutex();
            }
        }

        // Kasse schließen und neu starten.
        public static void NeuStarten(Form fenster)
        {
            // The new process starts before the window closes; its --neustart wait covers the time
            // until Main reaches ReleaseMutex after Application.Run returns.
            Process.Start(Application.ExecutablePath, "--neustart");
            fenster.Close();
        }

        private static void Fehler(Exception e)
        {
            // The log gets the full exception text including stack trace, while the dialog shows
            // only the message.
            Einstellungen.Protokoll("FEHLER " + e);
            MessageBox.Show("Unerwarteter Fehler: " + (e == null ? "?" : e.Message),
                "TalnoTor", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    // Automatisches Backup der Kassendaten. Eine Kopie je Kalendertag im Ordner
    // Sicherung, die letzten 90 bleiben.
    public static class Sicherung
    {
        public static string Ordner
        { get { return Path.Combine(Rksv.Kassenstand.Ordner, "Sicherung"); } }

        public static void Taeglich()
        {
            // One folder per day named yyyy-MM-dd; a second call on the same day finds it and
            // neither copies nor prunes.
            string ziel = Path.Combine(Ordner, DateTime.Now.ToString("yyyy-MM-dd"));
            if (Directory.Exists(ziel)) return;
            Jetzt(ziel);

            // These names sort lexically in date order, so descending order keeps the 90 newest
            // folders and deletes the rest; with 92 folders, for example, the two oldest are
            // removed.
            foreach (var alt in Directory.GetDirectories(Ordner)
                       .OrderByDescending(d => d).Skip(90))
            {
                try { Directory.Delete(alt, true); } catch { /* möglicherweise noch geöffnet */ }
            }
        }

        public static string Jetzt(string ziel)
        {
            // CreateDirectory also creates the Sicherung folder on first use; each listed file
            // that exists is copied, overwriting an earlier copy in the same target, and missing
            // files are skipped.
            Directory.CreateDirectory(ziel);
            foreach (var d in new[] { "kasse.dat", "dep.txt", "einstellungen.json", "offline-fehler.txt" })
            {
                string quelle = Path.Combine(Rksv.Kassenstand.Ordner, d);
                if (File.Exists(quelle)) File.Copy(quelle, Path.Combine(ziel, d), true);
            }
            return ziel;
        }
    }

    // Starten mit Windows (HKCU, ohne Administratorrechte).
    public static class Autostart
    {
        const string Schluessel = @"Software\Microsoft\Windows\CurrentVersion\Run";
        const string Name = "TalnoTor";

        public static bool Aktiv
        {
            get
            {
                // OpenSubKey returns null when the Run key is missing, which counts as not active.
                using (var r = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(Schluessel))
                    return r != null && r.GetValue(Name) != null;
            }
            set
            {
                using (var r = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(Schluessel))
                {
                    // The path is quoted so a location with spaces still starts; removal checks
                    // first because DeleteValue throws for a missing name.
                    if (value) r.SetValue(Name, "\"" + Application.ExecutablePath + "\"");
                    else if (r.GetValue(Name) != null) r.DeleteValue(Name);
                }
            }
        }
    }

    // Auto-Update ohne Administratorrechte: Ein neues Paket wird im Hintergrund
    // heruntergeladen und beim nächsten Start eingesetzt - der Kassenbetrieb ist
    // nicht betroffen. Bleibt die neue Version beim Start hängen, stellt die
    // Software die frühere wieder her.
    public static class Updater
    {
        /// <summary>
        /// Update files sit next to the executable, so every update path below lies in the program
        /// folder.
        /// </summary>
        static string Ordner
        { get { return AppDomain.CurrentDomain.BaseDirectory; } }

        // Zählt die Starts der neuen Version, bis sie bestätigt ist.
        // Nach zwei Starts ohne Bestätigung stellt die Software die frühere Version wieder her.
        static string Probe
        { get { return Path.Combine(Ordner, "update-probe.txt"); } }

        static string Bereit
        { get { return Path.Combine(Ordner, "update-bereit.zip"); } }

        /// <summary>
        /// Holds the version that was rolled back; Suchen refuses to fetch that exact version
        /// again.
        /// </summary>
        static string Gesperrt
        { get { return Path.Combine(Ordner, "update-gesperrt.txt"); } }

        // Version ohne Revision.
        public static string Version
        {
            // ToString(3) yields major.minor.build, e.g. 1.4.2 for assembly version 1.4.2.7.
            get { return System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString(3); }
        }

        /// <summary>
        /// Remembers for the life of this process which version Suchen last stored as
        /// update-bereit.zip, so a repeated search does not download it again.
        /// </summary>
        public static string BereitVersion { get; private set; }

        // Beim Start: Wenn ein bereits eingesetztes Update seinen Start nicht geschafft
        // hat, die letzte funktionierende Version wiederherstellen. true = Neustart nötig.
        public static bool BeimStart()
        {
            try
            {
                // Without a probe no update is on trial, so leftover .alt and .kaputt files are
                // removed.
                if (!File.Exists(Probe)) { Aufraeumen(); return false; }
                // An empty or unparsable counter is read as 0.
                int stufe; int.TryParse(File.ReadAllText(Probe).Trim(), out stufe);
                // Counter values 0 and 1 are raised and the start proceeds, while reading 2 means
                // rollback. After an install writes 0, the relaunch sets 1, the next unconfirmed
                // start sets 2 and the one after restores.
                if (stufe + 1 <= 2) { File.WriteAllText(Probe, (stufe + 1).ToString()); return false; }
                // Written before restoring, so Suchen blocks the rolled-back version.
                File.WriteAllText(Gesperrt, Version);

                // Each foo.alt goes back to foo, and the current foo is kept as foo.kaputt after
                // any older one is deleted, because File.Move does not overwrite.
                foreach (string alt in Directory.GetFiles(Ordner, "*.alt"))
                {
                    string ziel = alt.Substring(0, alt.Length - 4);
                    if (File.Exists(ziel))
                    {
                        string kaputt = ziel + ".kaputt";
                        if (File.Exists(kaputt)) File.Delete(kaputt);
                        File.Move(ziel, kaputt);
                    }
                    File.Move(alt, ziel);
                }
                File.Delete(Probe);
                Einstellungen.Protokoll("Update " + Version + " startete nicht – vorherige Version wiederhergestellt.");
                return true;
            }
            catch (Exception e) { Einstellungen.Protokoll("Update-Probe: " + e.Message); return false; }
        }

        // Liegt ein fertiges Update bereit, wird es jetzt eingesetzt (vor dem Hauptfenster).
        public static bool BereitesInstallieren()
        {
            if (!File.Exists(Bereit)) return false;
            try
            {
                string tmp = Path.Combine(Ordner, "update-neu");
                // Remnants of an earlier extraction are removed first, since ExtractToDirectory
                // fails on files that already exist.
                if (Directory.Exists(tmp)) Directory.Delete(tmp, true);
                ZipFile.ExtractToDirectory(Bereit, tmp);
                // A package without the main executable is rejected before any program file is
                // touched.
                if (!File.Exists(Path.Combine(tmp, "TalnoTor.exe")))
                    throw new InvalidDataException("Paket ohne TalnoTor.exe");
                // Until every file is in place the probe stands at 2, so if a move fails partway the
                // next start restores the replaced files from their .alt copies.
                File.WriteAllText(Probe, "2");

                // Only files directly inside the extracted folder are moved; each replaced file is
                // kept as .alt, deleting an older .alt first because File.Move does not overwrite.
                foreach (string quelle in Directory.GetFiles(tmp))
                {
                    string ziel = Path.Combine(Ordner, Path.GetFileName(quelle));
                    if (File.Exists(ziel))
                    {
                        string alt = ziel + ".alt";
                        if (File.Exists(alt)) File.Delete(alt);
                        File.Move(ziel, alt);
                    }
                    File.Move(quelle, ziel);
                }
                Directory.Delete(tmp, true);
                File.Delete(Bereit);
                // Counter 0 starts the trial: the relaunched version must reach Bestaetigen before
                // the counter climbs to 2 and a later start rolls back.
                File.WriteAllText(Probe, "0");
                Einstellungen.Protokoll("Update installiert (vorher " + Version + ").");
                return true;
            }
            catch (Exception e)
            {
                Einstellungen.Protokoll("Update konnte nicht installiert werden: " + e.Message);
                // Deleting the package stops the same package from being retried on every start; a
                // probe already at 2 stays and restores any files moved so far.
                try { File.Delete(Bereit); } catch { }
                return false;
            }
        }

        // Bestätigung, dass die neue Version im Kassenbetrieb hält.
        // Erst danach werden die alten Updatedateien entfernt.
        public static void Bestaetigen()
        {
            try
            {
                // Without a probe there is nothing to confirm, so repeated calls do nothing.
                if (!File.Exists(Probe)) return;
                File.Delete(Probe);
                Aufraeumen();
                Einstellungen.Protokoll("Version " + Version + " läuft stabil.");
            }
            catch { }
        }

        static void Aufraeumen()
        {
            // Deletion errors are ignored so one locked file does not stop the rest.
            foreach (string datei in Directory.GetFiles(Ordner, "*.alt").Concat(Directory.GetFiles(Ordner, "*.kaputt")))
                try { File.Delete(datei); } catch { }
        }

        public static void NeuStarten()
        {
            Process.Start(Path.Combine(Ordner, "TalnoTor.exe"), "--neustart");
        }

        // Sucht im Hintergrund nach einem neuen Paket und lädt es. Gibt die neue Version zurück.
        public static async Task<string> Suchen(string server)
        {
            using (var http = new HttpClient())
            {
                http.Timeout = TimeSpan.FromMinutes(5);
                // All update files sit under downloads/kasse/ on the server; a trailing slash on
                // the server address is dropped so the path has no double slash.
                string basis = server.TrimEnd('/') + "/downloads/kasse/";
                var ser = new System.Web.Script.Serialization.JavaScriptSerializer();
                var info = ser.Deserialize<Dictionary<string, object>>(
                    await http.GetStringAsync(basis + "version.json"));
                string version = (string)info["version"];
                string sha256 = (string)info["sha256"];
                // null means nothing to install: the offered version is not newer, or it is the
                // one that was rolled back.
                if (!Gemeinsam.Aktualisierung.Neuer(version, Version)) return null;
                if (File.Exists(Gesperrt) && File.ReadAllText(Gesperrt).Trim() == version) return null;
                // The signature covers version and hash and is checked against the embedded public
                // key before anything is downloaded; a failing check throws.
                if (!Gemeinsam.Aktualisierung.SignaturGueltig(version, sha256,
                        (string)info["signatur"], Gemeinsam.Schluessel.Oeffentlich))
                    throw new InvalidDataException("Update " + version + " ist nicht von Zalmeza signiert und wird nicht installiert.");
                // The same version is already downloaded in this process and the file is still
                // present, so no second download.
                if (BereitVersion == version && File.Exists(Bereit)) return version;

                // Downloaded under a separate .laden name so a broken or partial transfer never
                // stands as update-bereit.zip.
                string zuLaden = Bereit + ".laden";
                string datei = (string)info["datei"];
                using (var netz = await http.GetStreamAsync(basis + Uri.EscapeDataString(datei)))
                using (var aus = File.Create(zuLaden))
                    await netz.CopyToAsync(aus);
                // The expected hash is lowercased before comparison; on mismatch the downloaded
                // file is deleted and the call throws.
                if (Gemeinsam.Aktualisierung.Sha256Hex(zuLaden) != sha256.ToLowerInvariant())
                {
                    File.Delete(zuLaden);
                    throw new InvalidDataException("Update " + version + " wurde fehlerhaft übertragen.");
                }
                if (File.Exists(Bereit)) File.Delete(Bereit);
                // Only after the hash matches does the file get the name BereitesInstallieren
                // looks for at the next start.
                File.Move(zuLaden, Bereit);
                BereitVersion = version;
                Einstellungen.Protokoll("Update " + version + " geladen – wird beim nächsten Start installiert.");
                return version;
            }
        }
    }
}
