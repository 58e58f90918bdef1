// Stand-in für die WebView2-Laufzeit (Microsoft Edge WebView2): Sie läuft nur unter Windows. Diese
// Typen tragen die Namen und Signaturen des Pakets, soweit TalnoTor sie ruft, und arbeiten schlicht:
// das Dokument als Text, kein Skript, die Nachrichten der Seite als Dateien im Profil, der Druck als
// HTML-Datei im Ordner Druck.
using System;
using System.Collections.Generic;
using System.Drawing.Printing;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace Microsoft.Web.WebView2.Core
{
    public class CoreWebView2Environment
    {
        internal string Profil { get; private set; }

        // Legt den Profilordner an.
        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder = null, string userDataFolder = null)
        {
            var umgebung = new CoreWebView2Environment { Profil = userDataFolder ?? AppDomain.CurrentDomain.BaseDirectory };
            Directory.CreateDirectory(umgebung.Profil);
            return Task.FromResult(umgebung);
        }

        public CoreWebView2PrintSettings CreatePrintSettings() { return new CoreWebView2PrintSettings(); }
    }

    public class CoreWebView2PrintSettings
    {
        public bool ShouldPrintHeaderAndFooter { get; set; }
        public bool ShouldPrintBackgrounds { get; set; }
        public double MarginTop { get; set; }
        public double MarginBottom { get; set; }
        public double MarginLeft { get; set; }
        public double MarginRight { get; set; }
        public string PrinterName { get; set; }
    }

    public enum CoreWebView2PrintStatus { Succeeded, PrinterUnavailable, OtherError }

    public enum CoreWebView2WebErrorStatus { Unknown = 0, CannotConnect = 12 }

    public class CoreWebView2Settings
    {
        public bool IsScriptEnabled { get; set; } = true;
        public bool AreDefaultContextMenusEnabled { get; set; } = true;
        public bool IsStatusBarEnabled { get; set; } = true;
        public bool AreDevToolsEnabled { get; set; } = true;
        public bool IsZoomControlEnabled { get; set; } = true;
    }

    public class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        internal CoreWebView2NavigationCompletedEventArgs(bool erfolg, CoreWebView2WebErrorStatus status) { IsSuccess = erfolg; WebErrorStatus = status; }
        public bool IsSuccess { get; private set; }
        public CoreWebView2WebErrorStatus WebErrorStatus { get; private set; }
    }

    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        internal CoreWebView2WebMessageReceivedEventArgs(string json) { WebMessageAsJson = json; }
        public string WebMessageAsJson { get; private set; }
    }

    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        public string Uri { get; internal set; }
        public bool Handled { get; set; }
    }

    public class CoreWebView2
    {
        private static readonly HttpClient Http = new HttpClient();
        private readonly Action<string> zeigen;
        private readonly List<string> skripte = new List<string>();
        private Action letzte;
        private string dokument = "";

        internal CoreWebView2(CoreWebView2Environment umgebung, Action<string> zeigen)
        {
            Environment = umgebung;
            Settings = new CoreWebView2Settings();
            this.zeigen = zeigen;
        }

        public CoreWebView2Environment Environment { get; private set; }
        public CoreWebView2Settings Settings { get; private set; }

        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;
        // Nichts löst es aus: die Seite öffnet hier keine Fenster.
#pragma warning disable 67
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
#pragma warning restore 67

        // Seite → Shell: jede *.json-Datei in diesem Ordner ist eine postMessage der Seite.
        internal string VonDerSeite { get { return Path.Combine(Environment.Profil, "von-der-seite"); } }
        internal event Action Navigiert = delegate { };

        public async void Navigate(string uri)
        {
            letzte = () => Navigate(uri);
            Navigiert();
            string text;
            bool erfolg = false;
            var status = CoreWebView2WebErrorStatus.CannotConnect;
            try
            {
                using (var antwort = await Http.GetAsync(uri))
                {
                    text = await antwort.Content.ReadAsStringAsync();
                    erfolg = antwort.IsSuccessStatusCode;
                    status = CoreWebView2WebErrorStatus.Unknown;
                }
            }
            catch (Exception e) { text = e.Message; }
            Fertig(text, erfolg, status);
        }

        public async void NavigateToString(string htmlContent)
        {
            letzte = () => NavigateToString(htmlContent);
            // Wie bei WebView2 kommt NavigationCompleted erst nach dem Aufruf.
            await Task.Yield();
            Fertig(htmlContent, true, CoreWebView2WebErrorStatus.Unknown);
        }

        public void Reload() { if (letzte != null) letzte(); }

        private void Fertig(string text, bool erfolg, CoreWebView2WebErrorStatus status)
        {
            dokument = text;
            zeigen(text);
            var nachher = NavigationCompleted;
            if (nachher != null) nachher(this, new CoreWebView2NavigationCompletedEventArgs(erfolg, status));
        }

        // Das Skript wird aufbewahrt, aber nie ausgeführt.
        public Task<string> AddScriptToExecuteOnDocumentCreatedAsync(string javaScript)
        {
            skripte.Add(javaScript);
            return Task.FromResult(skripte.Count.ToString());
        }

        // Beantwortet nur localStorage.getItem('KEY') aus localStorage.json im Profil, sonst null.
        public Task<string> ExecuteScriptAsync(string javaScript)
        {
            var treffer = Regex.Match(javaScript.Trim(), @"^localStorage\.getItem\('([^']*)'\);?$");
            string datei = Path.Combine(Environment.Profil, "localStorage.json");
            if (!treffer.Success || !File.Exists(datei)) return Task.FromResult("null");
            var json = new JavaScriptSerializer();
            var speicher = json.Deserialize<Dictionary<string, string>>(File.ReadAllText(datei));
            string wert;
            return Task.FromResult(speicher != null && speicher.TryGetValue(treffer.Groups[1].Value, out wert) && wert != null ? json.Serialize(wert) : "null");
        }

        // Shell → Seite: jede Nachricht eine Zeile in an-die-seite.txt.
        public void PostWebMessageAsJson(string webMessageAsJson)
        {
            File.AppendAllText(Path.Combine(Environment.Profil, "an-die-seite.txt"), webMessageAsJson + "\n");
        }

        internal void NachrichtMelden(string json)
        {
            var empfaenger = WebMessageReceived;
            if (empfaenger != null) empfaenger(this, new CoreWebView2WebMessageReceivedEventArgs(json));
        }

        // Der Drucker: das HTML des Dokuments als Datei unter Druck/<Drucker oder Standard>/.
        public Task<CoreWebView2PrintStatus> PrintAsync(CoreWebView2PrintSettings printSettings)
        {
            string drucker = printSettings == null ? null : printSettings.PrinterName;
            if (!string.IsNullOrEmpty(drucker) && !PrinterSettings.InstalledPrinters.Cast<string>().Contains(drucker))
                return Task.FromResult(CoreWebView2PrintStatus.PrinterUnavailable);
            string ordner = Path.Combine(Environment.Profil, "Druck", string.IsNullOrEmpty(drucker) ? "Standard" : drucker);
            Directory.CreateDirectory(ordner);
            File.WriteAllText(Path.Combine(ordner, DateTime.Now.ToString("yyyy-MM-dd-HHmmss-fff") + ".html"), dokument);
            return Task.FromResult(CoreWebView2PrintStatus.Succeeded);
        }
    }
}
