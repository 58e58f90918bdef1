/*
 * Hosts the web register page in a WebView2 window and adds the local signature-card part of an
 * RKSV cash register around it. Starten loads the saved Kassenstand, starts the browser and a
 * hidden print view, and, when the register is coupled, has RksvStarten build the Belegkette, the
 * card signer and the Signaturdienst that works in the background. The page posts messages (print,
 * rksv, offline-sale) and gets replies and a status message every second. A one-second UI timer
 * redraws the status bar, and a thread-pool timer runs maintenance. The menu actions for setup,
 * card swap, closing receipt, DEP export and settings replace stand, kette, karte and dienst,
 * mostly through StopDienst and RksvStarten, and every part reads these four fields.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using TalnoTor.Karte;
using TalnoTor.Oberflaeche;
using TalnoTor.Rksv;

namespace TalnoTor.App
{
    /// <summary>
    /// Most members run on the UI thread. Wartung runs on a thread-pool timer, long card and server
    /// work runs inside Task.Run, and events from Belegkette and Signaturdienst are sent back to
    /// the UI thread with BeginInvoke.
    /// </summary>
    public class Hauptfenster : Form
    {
        /// <summary>
        /// Shared serializer for web messages and their replies. Its MaxJsonLength of 16 * 1024 *
        /// 1024 characters caps one message; DepAbschnitt uses its own serializer without that cap.
        /// </summary>
        private static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = 16 * 1024 * 1024 };
        /// <summary>
        /// Tax rates in percent that OfflineVerkauf accepts. A rate's position here is its slot in
        /// the five-element amount array passed to Belegkette.Erstellen, so the order must stay as
        /// it is. Example: rate 13 is at index 2, so its gross amount goes to betraege[2].
        /// </summary>
        private static readonly int[] Saetze = { 20, 10, 13, 0, 19 };

        private readonly WebView2 web;
        /// <summary>
        /// Hidden view in which Drucker renders the receipt HTML.
        /// </summary>
        private readonly WebView2 druckAnsicht;
        private readonly StatusStrip leiste;
        private readonly ToolStripDropDownButton menue;
        private readonly ToolStripStatusLabel karteLabel;
        private readonly ToolStripStatusLabel serverLabel;
        /// <summary>
        /// Ticks every second on the UI thread and calls Anzeigen, which also drives the update
        /// check and the page reload.
        /// </summary>
        private readonly System.Windows.Forms.Timer anzeigeTimer;
        private readonly ToolStripMenuItem updateMenue;
        /// <summary>
        /// The first silent update check happens about 20 seconds after the window is built. After
        /// that, Anzeigen moves this mark six hours ahead on each check.
        /// </summary>
        private DateTime naechsteUpdatePruefung = DateTime.Now.AddSeconds(20);
        private int wartungLaeuft; // Interlocked; hindert mehrere gleichzeitige Wartungsläufe
        /// <summary>
        /// Thread-pool timer created in Starten. It calls Wartung 5 s after start and then every 30
        /// s, and Beenden disposes it.
        /// </summary>
        private System.Threading.Timer wartung;

        private Einstellungen einstellungen;
        private Kassenstand stand;
        private Belegkette kette;
        private Kartensignierer karte;          // die Karte der aktuellen Kasse (eine pro Kasse)
        private Signaturdienst dienst;
        private Drucker drucker;
        /// <summary>
        /// Kept only in memory. A successful PIN entry, a completed card swap or a second Ausfall
        /// call clears it. dienst.Bereit reads it, so the service counts as ready without a PIN
        /// while it is set.
        /// </summary>
        private bool ausfallBetrieb;            // vom Betreiber bewusst gestartet
        private string hinweis;                 // z. B. Druckerfehler, 15 s in der Statusleiste
        /// <summary>
        /// Text from Kartensignierer.Pruefen, set in Wartung. Null means the last check found
        /// nothing; any other value turns the status red.
        /// </summary>
        private string kartenProblem;
        /// <summary>
        /// Set when the last navigation of the main view failed. Anzeigen reloads the page once the
        /// service reports online again.
        /// </summary>
        private bool seiteFehlt;

        /// <summary>
        /// Builds the controls and the menu only. Starten runs from the Shown event, so card,
        /// browser and server work begins after the window is on screen.
        /// </summary>
        public Hauptfenster()
        {
            Text = "TalnoTor";
            WindowState = FormWindowState.Maximized;
            MinimumSize = new Size(900, 600);
            BackColor = Color.White;

            web = new WebView2 { Dock = DockStyle.Fill };
            // Keeps the print view inside the form but outside its visible area.
            druckAnsicht = new WebView2 { Size = new Size(1, 1), Location = new Point(-10, -10) };

            leiste = new StatusStrip { SizingGrip = false, Font = new Font("Segoe UI", 10) };
            menue = new ToolStripDropDownButton("☰ Registrierkasse");
            menue.DropDownItems.Add("PIN der Signaturkarte eingeben …", null, (s, e) => PinAbfragen());
            menue.DropDownItems.Add("Signaturkarte einrichten …", null, (s, e) => Einrichten());
            menue.DropDownItems.Add("Signaturkarte tauschen (neue Karte) …", null, (s, e) => KarteTauschen());
            menue.DropDownItems.Add("Daten für FinanzOnline …", null, (s, e) => FinanzOnline());
            menue.DropDownItems.Add("Datenerfassungsprotokoll (DEP) exportieren / USB-Stick …", null, (s, e) => DepExport());
            menue.DropDownItems.Add(new ToolStripSeparator());
            menue.DropDownItems.Add("Ausfallbetrieb (Karte defekt) …", null, (s, e) => Ausfall());
            menue.DropDownItems.Add("Kasse außer Betrieb nehmen (Schlussbeleg) …", null, (s, e) => AusserBetrieb());
            menue.DropDownItems.Add(new ToolStripSeparator());
            var vorschau = new ToolStripMenuItem("Vorschau vor dem Drucken") { CheckOnClick = true };
            // Ticking the entry stores the preview choice at once. The settings dialog writes the
            // same flag.
            vorschau.CheckedChanged += (s, e) => { einstellungen.Vorschau = vorschau.Checked; einstellungen.Speichern(); };
            // Re-reads the flag before each opening, so the tick mirrors changes made in the
            // settings dialog. Setting Checked here raises CheckedChanged, which saves the
            // settings again.
            menue.DropDownOpening += (s, e) => vorschau.Checked = einstellungen.Vorschau;
            menue.DropDownItems.Add(vorschau);
            menue.DropDownItems.Add("Einstellungen …", null, (s, e) => EinstellungenDialog());
            // Does nothing while the browser core does not exist, for example after a failed
            // Starten.
            menue.DropDownItems.Add("Kasse neu laden", null, (s, e) => { if (web.CoreWebView2 != null) web.CoreWebView2.Reload(); });
            menue.DropDownItems.Add(new ToolStripSeparator());
            // Stays hidden until UpdateSuchen finds a version and sets its text.
            updateMenue = new ToolStripMenuItem();
            updateMenue.Click += (s, e) => UpdateInstallieren();
            menue.DropDownItems.Add(updateMenue);
            menue.DropDownItems.Add("Nach Updates suchen", null, async (s, e) => await UpdateSuchen(true));
            menue.DropDownItems.Add("Über TalnoTor …", null, (s, e) =>
                MessageBox.Show(this, "TalnoTor " + Updater.Version + "\nZalmeza IT-Dienstleistungen\n\n"
                    + "Daten: " + Kassenstand.Ordner + "\nSignaturkarte: A-Trust a.sign RK CHIP (APDU-Beispiele von A-Trust, MIT-Lizenz)",
                    Text));

            karteLabel = new ToolStripStatusLabel { Spring = true, TextAlign = ContentAlignment.MiddleLeft };
            // Clicking the status text opens the PIN prompt only when a card object exists without
            // a PIN, which matches the "click here" text Anzeigen shows in that state.
            karteLabel.Click += (s, e) => { if (karte != null && !karte.HatPin) PinAbfragen(); };
            serverLabel = new ToolStripStatusLabel();
            leiste.Items.AddRange(new ToolStripItem[] { menue, karteLabel, serverLabel });

            Controls.Add(web);
            Controls.Add(druckAnsicht);
            Controls.Add(leiste);

            anzeigeTimer = new System.Windows.Forms.Timer { Interval = 1000 };
            anzeigeTimer.Tick += (s, e) => Anzeigen();

            // Settings are loaded before Shown, so menu handlers and Starten can read
            // einstellungen right away.
            einstellungen = Einstellungen.Laden();
            // If the icon cannot be extracted, the form keeps its default icon.
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
            updateMenue.Visible = false;
            // Starten is awaited inside an async event handler, so the constructor returns before
            // any startup work is done.
            Shown += async (s, e) => await Starten();
            FormClosing += (s, e) => Beenden();
        }

        /// <summary>
        /// Startup order: load state, start WebView2 and the printer view, wire up the page,
        /// navigate, start RKSV when coupled, then start the timers. If the browser cannot start,
        /// the method returns early, so neither the timers nor the RKSV objects are started.
        /// </summary>
        private async Task Starten()
        {
            // A damaged state file is reported but does not stop startup. stand stays null,
            // Anzeigen shows the register as not set up, and Einrichten treats it as new.
            try { stand = Kassenstand.Laden(); }
            catch (Exception e)
            {
                MessageBox.Show(this, "Der Kassenstand konnte nicht gelesen werden: " + e.Message + "\nBitte Zalmeza kontaktieren.", Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
                stand = null;
            }

            try
            {
                // Browser data lives in a fixed folder under the user's local application data, so
                // the page's localStorage, including the token WebToken reads, survives restarts.
                var umgebung = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TalnoTor", "WebView2");
                var env = await CoreWebView2Environment.CreateAsync(null, umgebung);
                await web.EnsureCoreWebView2Async(env);

                // Bondrucker-Ansicht beim selben WebView2-Start anlegen (startet kein zweites WebView2)
                drucker = new Drucker(this, druckAnsicht, () => einstellungen);
                // Printer errors go to Melden as errors and show in the status bar for 15 s.
                drucker.Fehler += m => Melden(m, true);
                // Awaited, so a failure to start the print view also lands in the catch below and
                // ends startup.
                await drucker.Starten(env);
            }
            catch (Exception e)
            {
                MessageBox.Show(this, "Die Anzeige (Microsoft Edge WebView2) konnte nicht gestartet werden: " + e.Message
                    + "\n\nBitte die „WebView2 Runtime“ von Microsoft installieren.", Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            var core = web.CoreWebView2;
            core.Settings.IsStatusBarEnabled = false;
            core.Settings.AreDevToolsEnabled = false;
            core.Settings.IsZoomControlEnabled = false;
            // Every request for a new window is cancelled. Absolute http and https links open in
            // the system's default browser through Process.Start; all other schemes are dropped.
            core.NewWindowRequested += (s, e) =>
            {
                e.Handled = true;
                Uri ziel;
                if (Uri.TryCreate(e.Uri, UriKind.Absolute, out ziel)
                    && (ziel.Scheme == Uri.UriSchemeHttp || ziel.Scheme == Uri.UriSchemeHttps))
                    Process.Start(ziel.AbsoluteUri);
            };

            // Sets window.talnoTor before the page's own scripts run, so the web register can see
            // that it runs inside this shell and which version it is.
            await core.AddScriptToExecuteOnDocumentCreatedAsync("window.talnoTor = { version: '" + Application.ProductVersion + "' };");
            // Page messages are handled from here on. The script above is registered first, so it
            // is in place for the first navigation below.
            core.WebMessageReceived += Nachricht;
            // A failed load is only logged and flagged. Anzeigen retries with Reload once dienst
            // reports online.
            core.NavigationCompleted += (s, e) => { seiteFehlt = !e.IsSuccess; if (!e.IsSuccess) Einstellungen.Protokoll("Kasse nicht geladen: " + e.WebErrorStatus); };

            // A server setting that ends in '/' still gives exactly one slash before "pos".
            core.Navigate(einstellungen.Server.TrimEnd('/') + "/pos");

            // Without a coupled state, no Belegkette, card or Signaturdienst exists, and the menu
            // actions that need them refuse with a message.
            if (stand != null && stand.Gekoppelt)
                RksvStarten();

            anzeigeTimer.Start();
            // dueTime is 5000 ms and the period is 30000 ms. The callback runs on thread-pool
            // threads, not on the UI thread.
            wartung = new System.Threading.Timer(s => Wartung(), null, 5000, 30000);

            // One-shot timer: after 90 s of running, it disposes itself in its first tick and
            // calls Updater.Bestaetigen once.
            var updateProbe = new System.Windows.Forms.Timer { Interval = 90000 };
            updateProbe.Tick += (s, e) => { updateProbe.Dispose(); Updater.Bestaetigen(); };
            updateProbe.Start();
            // Draws the status bar at once instead of waiting for the first tick.
            Anzeigen();
        }

        /// <summary>
        /// Maintenance pass that checks the card, wakes the service when a monthly receipt is due,
        /// and calls the daily backup. Interlocked.Exchange returns the old flag, so a tick that
        /// finds 1 returns at once while a slow run is still going. The finally block resets the
        /// flag to 0 even after an exception.
        /// </summary>
        private void Wartung()
        {
            if (Interlocked.Exchange(ref wartungLaeuft, 1) == 1) return;
            try
            {
                // Reads the field once into a local, because the UI thread may replace or dispose
                // karte while this runs.
                var k = karte;
                if (k != null && stand != null && stand.Gestartet && !stand.Geschlossen)
                {
                    // A null result means no problem; Anzeigen shows the text on its next tick.
                    kartenProblem = k.Pruefen();
                    // The monthly-receipt check runs only when the card can sign or failure mode
                    // allows unsigned receipts. A non-null result from MonatsbelegFaellig wakes
                    // the service with Jetzt.
                    if (kette != null && (k.HatPin || ausfallBetrieb))
                        if (kette.MonatsbelegFaellig(k, DateTime.Now) != null && dienst != null)
                            dienst.Jetzt();
                }
                // Called on every 30-second pass, also when no register is active.
                Sicherung.Taeglich();
            }
            catch (Exception e) { Einstellungen.Protokoll("Wartung: " + e.Message); }
            finally { Interlocked.Exchange(ref wartungLaeuft, 0); }
        }

        /// <summary>
        /// Rebuilds the RKSV objects from the current stand. neueKarte is passed only after a card
        /// swap, where the new signer already has its PIN. Otherwise a signer for stand.ZertSerie
        /// is created, and for a running register a PIN prompt is queued.
        /// </summary>
        private void RksvStarten(Kartensignierer neueKarte = null)
        {
            // Disposes the previous service and card first, so the old objects do not keep running
            // beside the new ones.
            StopDienst();
            kette = new Belegkette(stand);
            // Belegkette may raise Hinweis from a worker thread, so the message is posted to the
            // UI thread.
            kette.Hinweis += m => BeginInvoke(new Action(() => Melden(m, false)));

            // Without a certificate serial, no card object is made. karte stays null, and
            // dienst.Bereit returns false.
            if (!string.IsNullOrEmpty(stand.ZertSerie))
            {
                karte = neueKarte ?? new Kartensignierer(stand.ZertSerie);
                // BeginInvoke runs the prompt after the current message is finished, for example
                // after Starten has handed control back to the message loop.
                if (neueKarte == null && stand.Gestartet && !stand.Geschlossen)
                    BeginInvoke(new Action(PinAbfragen));      // nach dem Laden des Fensters
            }
            // Bereit reads karte and ausfallBetrieb each time it is called, so a PIN entry or a
            // change of failure mode takes effect without rebuilding the service.
            dienst = new Signaturdienst(kette, karte);
            dienst.Bereit = () => karte != null && (karte.HatPin || ausfallBetrieb);
            // BeginInvoke throws once the window handle is gone, for example while closing; that
            // exception is dropped.
            dienst.Geaendert += () => { try { BeginInvoke(new Action(Anzeigen)); } catch { } };
            dienst.Starten();
        }

        /// <summary>
        /// The service, which was given the card, is disposed before the card itself. Both fields
        /// are nulled so later checks see no card.
        /// </summary>
        private void StopDienst()
        {
            if (dienst != null) { dienst.Dispose(); dienst = null; }
            if (karte != null) { karte.Dispose(); karte = null; }
        }

        /// <summary>
        /// Runs on FormClosing. It stops the maintenance timer, the status timer, and the service
        /// and card.
        /// </summary>
        private void Beenden()
        {
            if (wartung != null) wartung.Dispose();
            anzeigeTimer.Stop();
            StopDienst();
        }

        #region Browser-Kasse

        /// <summary>
        /// Parses a message posted by the page. Input that is not JSON, is null or has no type is
        /// ignored, and unknown types pass through the switch without effect.
        /// </summary>
        private void Nachricht(object sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            Dictionary<string, object> m;
            try { m = Json.Deserialize<Dictionary<string, object>>(e.WebMessageAsJson); }
            catch { return; }
            if (m == null || !m.TryGetValue("type", out var typ)) return;

            switch (typ as string)
            {
                case "print":
                    // A missing or non-string html value is ignored.
                    if (m.TryGetValue("html", out var h) && h is string)
                        drucker.Drucken((string)h);
                    break;

                case "rksv":     // nach jeder Bestellung: Signatur anstoßen
                    // dienst is null when the register is not coupled; the request is then
                    // dropped.
                    if (dienst != null) dienst.Jetzt();
                    break;

                case "offline-sale":
                    // OfflineVerkauf is async void, so this returns before its reply is posted.
                    OfflineVerkauf(m);
                    break;
            }
        }

        /// <summary>
        /// meldung is true from the menu and false from the six-hourly check in Anzeigen. Only the
        /// menu call shows message boxes; both log failures. A non-null version from Updater.Suchen
        /// reveals the install entry.
        /// </summary>
        private async Task UpdateSuchen(bool meldung)
        {
            try
            {
                string v = await Updater.Suchen(einstellungen.Server);
                if (v != null)
                {
                    updateMenue.Text = "Update " + v + " jetzt installieren (Neustart)";
                    updateMenue.Visible = true;
                    Melden("Update " + v + " ist bereit und wird beim nächsten Start installiert (oder ☰ → Update installieren).", false);
                }
                else if (meldung)
                    MessageBox.Show(this, "Sie verwenden die aktuelle Version (" + Updater.Version + ").", Text);
            }
            catch (Exception e)
            {
                Einstellungen.Protokoll("Update-Suche: " + e.Message);
                if (meldung)
                    MessageBox.Show(this, "Nach Updates suchen fehlgeschlagen: " + e.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Restarts only after a Yes answer; Program.NeuStarten does the restart itself.
        /// </summary>
        private void UpdateInstallieren()
        {
            if (MessageBox.Show(this, "Die Kasse wird jetzt neu gestartet und aktualisiert. Danach muss der PIN der Signaturkarte erneut eingegeben werden.\n\nJetzt aktualisieren?",
                Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                Program.NeuStarten(this);
        }

        // Antwort an die Kasse (Bestätigung oder Ablehnung mit Grund)
        private void Antworten(Dictionary<string, object> m)
        {
            // Nothing is posted while the core is missing. Any exception from serializing or
            // posting is logged and never reaches the caller.
            try { if (web.CoreWebView2 != null) web.CoreWebView2.PostWebMessageAsJson(Json.Serialize(m)); }
            catch (Exception e) { Einstellungen.Protokoll("Antwort an Kasse: " + e.Message); }
        }

        // Verkauf der Browser-Kasse ohne Internet: Beleg an dieser Kasse signieren
        private async void OfflineVerkauf(Dictionary<string, object> m)
        {
            // The reply carries the request's id back, or null when there is none, so the page can
            // match it to its sale.
            var antwort = new Dictionary<string, object> { { "type", "antwort" }, { "id", m.ContainsKey("id") ? m["id"] : null } };
            try
            {
                // Validation comes first: the register must be set up, started and open, then a
                // card must have a PIN or failure mode must be on. Each failure becomes an
                // ok=false reply carrying its message.
                if (kette == null || stand == null || !stand.Gestartet || stand.Geschlossen)
                    throw new InvalidOperationException("Die Signaturkarte ist an dieser Kasse nicht eingerichtet – ohne Internet kann nicht kassiert werden.");
                if (karte == null || (!karte.HatPin && !ausfallBetrieb))
                    throw new InvalidOperationException("Bitte zuerst den PIN der Signaturkarte eingeben (unten links in der Statusleiste).");

                // Missing keys or wrong types throw here and end in the same ok=false reply.
                var order = (Dictionary<string, object>)m["order"];
                var betraege = new long[5];
                long summe = 0;
                foreach (var a in (Dictionary<string, object>)order["tax_breakdown"])
                {
                    // Keys are rate strings, parsed with the invariant culture and rounded.
                    // Example: key "10.0" gives 10 and index 1, so its gross of 550 cents is added
                    // to betraege[1] and to summe.
                    int satz = (int)Math.Round(double.Parse(a.Key, System.Globalization.CultureInfo.InvariantCulture));
                    int idx = Array.IndexOf(Saetze, satz);
                    // A rate not in Saetze rejects the whole sale before anything is signed.
                    if (idx < 0) throw new InvalidOperationException("Steuersatz " + a.Key + " % ist in der RKSV nicht vorgesehen.");
                    long b = Convert.ToInt64(((Dictionary<string, object>)a.Value)["gross"]);
                    betraege[idx] += b;
                    summe += b;
                }
                // The gross amounts per rate must add up exactly to total_cents and be positive.
                // Example: 550 + 1200 against a total of 1750 passes; a total of 1749 is rejected.
                if (summe != Convert.ToInt64(order["total_cents"]) || summe <= 0)
                    throw new InvalidOperationException("Die Summe des Verkaufs ist ungültig.");

                // The whole order is stored with the receipt as JSON.
                string json = Json.Serialize(order);
                // Signing uses the card, so it runs on a worker thread. The rest of the method
                // continues on the UI thread, where the message arrived.
                var beleg = await Task.Run(() => kette.Erstellen("normal", betraege, null, karte, DateTime.Now, json));
                Einstellungen.Protokoll("Offline-Verkauf: Beleg " + beleg.Nummer + ", " + RksvCodec.Betrag(summe) + " EUR");
                // Wakes the background service right after the new receipt is created.
                if (dienst != null) dienst.Jetzt();

                antwort["ok"] = true;
                antwort["number"] = beleg.Nummer;
                // The offline number is the receipt number with the prefix "O-". Example: receipt
                // 4711 gives "O-4711".
                antwort["offline_no"] = "O-" + beleg.Nummer;
                antwort["register_id"] = stand.KassenId;
                antwort["qr"] = RksvCodec.QrCode(beleg.Jws);
                // failed is true when the QR string ends with the Base64 of the UTF-8 bytes of
                // RksvCodec.Ausgefallen.
                antwort["failed"] = RksvCodec.QrCode(beleg.Jws).EndsWith(Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(RksvCodec.Ausgefallen)));
            }
            catch (Exception e)
            {
                antwort["ok"] = false;
                antwort["error"] = e.Message;
                Einstellungen.Protokoll("Offline-Verkauf abgelehnt: " + e.Message);
            }
            // A reply is posted in every case, whether the sale succeeded or was rejected.
            Antworten(antwort);
            // Redraws at once, so the count of receipts kept only on this PC is up to date.
            Anzeigen();
        }

        #endregion

        #region Anzeige

        /// <summary>
        /// Builds the status text and colour, where the first matching branch of the chain wins.
        /// Example: a register with a stored failure time shows that text even when the PIN is also
        /// missing. Notes for pending uploads, service errors and the current hint are added
        /// afterwards.
        /// </summary>
        private void Anzeigen()
        {
            string text;
            // Dark green means all is fine. Later steps compare against it to decide whether to
            // switch to orange.
            var farbe = Color.FromArgb(22, 101, 52);

            if (stand == null || !stand.Gekoppelt)
            {
                text = "Signaturkarte: nicht eingerichtet (fiskaly oder ohne RKSV)";
                farbe = Color.DimGray;
            }
            else if (stand.Geschlossen)
            {
                text = "Registrierkasse " + stand.KassenId + " außer Betrieb (Schlussbeleg Nr. " + stand.Nummer + ") – neue Kasse: ☰ Registrierkasse → Signaturkarte einrichten";
                farbe = Color.DimGray;
            }
            else if (string.IsNullOrEmpty(stand.ZertSerie) || !stand.Gestartet)
            {
                text = "Signaturkarte: Einrichtung nicht abgeschlossen – ☰ Registrierkasse → Signaturkarte einrichten";
                farbe = Color.DarkOrange;
            }
            else if (stand.AusfallSeit != null)
            {
                // AusfallSeit is stored as text, and 'T' is replaced with a space for display.
                text = "⚠ Signaturkarte ausgefallen seit " + stand.AusfallSeit.Replace('T', ' ') + " – Belege „Sicherheitseinrichtung ausgefallen“";
                farbe = Color.Firebrick;
            }
            else if (karte == null || !karte.HatPin)
            {
                // Reached only for a started register with no stored failure time. The text
                // depends on whether the operator switched on failure mode.
                text = ausfallBetrieb ? "⚠ Ausfallbetrieb – Belege ohne Signatur" : "⚠ PIN der Signaturkarte fehlt – hier klicken (Belege werden nicht signiert)";
                farbe = Color.Firebrick;
            }
            else if (kartenProblem != null)
            {
                text = "⚠ " + kartenProblem;
                farbe = Color.Firebrick;
            }
            else
            {
                text = "✔ Signaturkarte bereit · Kasse " + stand.KassenId + " · Beleg Nr. " + stand.Nummer;
            }

            // Pending receipts turn only a green status orange; red or grey stays as it is.
            if (stand != null && stand.Offen.Count > 0)
            {
                text += " · ⚠ " + stand.Offen.Count + " Beleg(e) nur auf diesem PC – warten auf Upload";
                if (farbe == Color.FromArgb(22, 101, 52)) farbe = Color.DarkOrange;
            }
            // A service error forces red, whatever the colour was before.
            if (dienst != null && dienst.Fehler != null)
            {
                text += " · " + dienst.Fehler;
                farbe = Color.Firebrick;
            }
            // The hint from Melden goes in front so it is read first.
            if (hinweis != null)
                text = hinweis + "   |   " + text;

            karteLabel.Text = text;
            karteLabel.ForeColor = farbe;
            // Empty while there is no service; a green dot when dienst.Online is true, red
            // otherwise.
            serverLabel.Text = dienst == null ? "" : (dienst.Online ? "● online" : "● offline");
            serverLabel.ForeColor = dienst != null && dienst.Online ? Color.FromArgb(22, 101, 52) : Color.Firebrick;
            // Fire-and-forget update check. UpdateSuchen catches its own exceptions, so the
            // discarded task does not fault.
            if (DateTime.Now >= naechsteUpdatePruefung)
            {
                naechsteUpdatePruefung = DateTime.Now.AddHours(6);
                _ = UpdateSuchen(false);
            }

            // die Seite konnte früher nicht geladen werden (kein/schlechtes Internet): nachladen, sobald erreichbar
            if (seiteFehlt && dienst != null && dienst.Online && web.CoreWebView2 != null)
            {
                // The flag is cleared before Reload; a new failure sets it again in
                // NavigationCompleted.
                seiteFehlt = false;
                web.CoreWebView2.Reload();
            }
            // Sent to the page as "kasse-status" on every redraw while the register is coupled.
            // "karte" is true only with a card that has its PIN and no problem from the last
            // check. "ausfall" is true when a failure time is stored or failure mode is on.
            if (web.CoreWebView2 != null && stand != null && stand.Gekoppelt)
                Antworten(new Dictionary<string, object>
                {
                    { "type", "kasse-status" }, { "online", dienst != null && dienst.Online },
                    { "offen", stand.Offen.Count }, { "karte", karte != null && karte.HatPin && kartenProblem == null },
                    { "ausfall", stand.AusfallSeit != null || ausfallBetrieb }
                });
        }

        /// <summary>
        /// Logs a message and shows it at the front of the status bar for 15 s. Texts containing
        /// "Jahresbeleg" or "ausgefallen" also open a message box: a warning icon for errors or
        /// failures, an info icon otherwise.
        /// </summary>
        private void Melden(string text, bool fehler)
        {
            Einstellungen.Protokoll(text);
            hinweis = text;
            Anzeigen();
            if (text.Contains("Jahresbeleg") || text.Contains("ausgefallen"))
                MessageBox.Show(this, text, Text, MessageBoxButtons.OK, fehler || text.Contains("ausgefallen") ? MessageBoxIcon.Warning : MessageBoxIcon.Information);   
            // Each call starts its own one-shot timer, which disposes itself on its first tick and
            // then clears hinweis.
            var t = new System.Windows.Forms.Timer { Interval = 15000 };   // hinweis nach 15 s wieder ausblenden
            t.Tick += (s, e) => { t.Dispose(); hinweis = null; Anzeigen(); };
            t.Start();
        }

        /// <summary>
        /// Loops until the PIN is accepted, the dialog is cancelled (null) or the card's answer
        /// contains "gesperrt". The previous error text is shown above the prompt on the next try.
        /// </summary>
        private void PinAbfragen()
        {
            if (karte == null)
            { MessageBox.Show(this, "Die Signaturkarte ist noch nicht eingerichtet.", Text); return; }

            string fehler = null;
            while (true)
            {
                string pin = PinDialog.Abfragen(this, (fehler != null ? fehler + "\n" : "") + "Bitte den PIN der A-Trust-Signaturkarte eingeben. Er bleibt nur bis zum Beenden des Programms gespeichert.");
                if (pin == null) break;
                Cursor = Cursors.WaitCursor;
                // PinSetzen returns null on success and an error text otherwise. The wait cursor
                // covers the card access.
                fehler = karte.PinSetzen(pin);
                Cursor = Cursors.Default;
                if (fehler == null)
                {
                    ausfallBetrieb = false;      // die Karte signiert wieder
                    if (dienst != null) dienst.Jetzt();
                    break;
                }
                if (fehler.Contains("gesperrt"))
                { MessageBox.Show(this, fehler, Text, MessageBoxButtons.OK, MessageBoxIcon.Error); break; }
                // sonst neuer Versuch
            }
            Anzeigen();
        }

        #endregion

        #region Signaturkarte einrichten oder tauschen (neue Karte)

        /// <summary>
        /// Toggles failure mode. Switching off needs no confirmation. Switching on asks first, then
        /// wakes the service, whose Bereit check is now true even without a PIN. Does nothing
        /// without a card object or a started register.
        /// </summary>
        private void Ausfall()
        {
            if (karte == null || stand == null || !stand.Gestartet) return;
            if (ausfallBetrieb)
            {
                ausfallBetrieb = false;   // der nächste Beleg wird mit Signatur erstellt
                Anzeigen();
                return;
            }
            var r = MessageBox.Show(this, "Nur wenn die Signaturkarte oder der Kartenleser defekt ist:\n\n"
                + "Alle Belege werden ab jetzt mit „Sicherheitseinrichtung ausgefallen“ gekennzeichnet. "
                + "Sobald die Karte wieder signiert, wird automatisch ein Sammelbeleg erstellt.\n\n"
                + "Dauert der Ausfall länger als 48 Stunden, muss er in FinanzOnline gemeldet werden.\n\n"
                + "Ausfallbetrieb starten?", Text, MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
            if (r != DialogResult.Yes) return;
            ausfallBetrieb = true;
            if (dienst != null) dienst.Jetzt();
            Anzeigen();
        }

        // Außerbetriebnahme: eigener Beleg (Schlussbeleg)
        private async void AusserBetrieb()
        {
            if (stand == null || !stand.Gestartet || kette == null || karte == null)
            { MessageBox.Show(this, "An diesem PC ist keine Registrierkasse mit Signaturkarte in Betrieb.", Text); return; }
            if (stand.Geschlossen)
            { MessageBox.Show(this, "Die Registrierkasse " + stand.KassenId + " ist bereits außer Betrieb.", Text); return; }

            string kasse = stand.KassenId;
            if (!KassenIdBestaetigen(kasse)) return;
            // A cancelled PIN dialog leaves HatPin false, and the second check ends the method.
            if (!karte.HatPin) PinAbfragen();
            if (!karte.HatPin) return;

            Cursor = Cursors.WaitCursor;
            try
            {
                var api = new ServerApi(stand.Server, stand.Geheimnis);
                var beleg = await Task.Run(() =>
                {
                    kette.Hochladen(api);                    // alle von der Signaturkarte signierten Belege zuerst am Server
                    var auftraege = api.Auftraege();         // Belege von Tablets/anderen Kassen, die noch signiert werden
                    // Pending jobs from other devices stop the closing. The service is woken to
                    // sign them, so a later try can pass.
                    if (auftraege.Count > 0)
                    {
                        if (dienst != null) dienst.Jetzt();
                        throw new InvalidOperationException("Es warten noch " + auftraege.Count + " Beleg(e) anderer Kassen auf die Signatur. Bitte einen Moment warten und dann erneut versuchen.");
                    }
                    // The closing receipt is made only once no receipt on this PC is still waiting
                    // for upload.
                    if (stand.Offen.Count > 0)
                        throw new InvalidOperationException("Es konnten nicht alle Belege übertragen werden. Bitte erneut versuchen.");
                    var b = kette.Erstellen("close", null, null, karte, DateTime.Now, null);
                    // Network errors on this last upload are ignored. Whatever stays in
                    // stand.Offen keeps Einrichten from starting a new register until it is sent.
                    try { kette.Hochladen(api); } catch (System.Net.Http.HttpRequestException) { }
                    return b;
                });
                Cursor = Cursors.Default;
                Einstellungen.Protokoll("Schlussbeleg Nr. " + beleg.Nummer + " erstellt – Kasse " + kasse + " außer Betrieb.");
                if (dienst != null) dienst.Jetzt();
                Anzeigen();
                MessageBox.Show(this, "Der Schlussbeleg (Nr. " + beleg.Nummer + ") wurde erstellt. Die Registrierkasse " + kasse + " ist außer Betrieb.\n\n"
                    + "Nächste Schritte:\n"
                    + "1. Schlussbeleg drucken (Kasse → Kassenbuch → RKSV) und aufbewahren.\n"
                    + "2. War die Kasse in FinanzOnline gemeldet: Außerbetriebnahme innerhalb einer Woche dort melden.\n"
                    + "3. Belege (DEP) 7 Jahre aufbewahren – jetzt wird der Export angeboten.\n\n"
                    + "Die Signaturkarte kann danach für eine neue Kasse verwendet werden (☰ → Signaturkarte einrichten).",
                    Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
                // DepExport opens its own dialog, which the user may cancel.
                DepExport();
            }
            catch (Exception e)
            {
                Cursor = Cursors.Default;
                // Connection problems (HttpRequestException, TaskCanceledException, or an
                // AggregateException wrapping an HttpRequestException) get a short offline
                // message; any other error shows its own text.
                bool online = e is System.Net.Http.HttpRequestException
                    || e is TaskCanceledException
                    || (e is AggregateException && e.InnerException is System.Net.Http.HttpRequestException);
                Einstellungen.Protokoll("Schlussbeleg: " + e);
                MessageBox.Show(this, online
                    ? "Keine Verbindung zu Selvoto. Die Kasse kann nur online außer Betrieb genommen werden."
                    : "Schlussbeleg nicht erstellt: " + e.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                Anzeigen();
            }
        }

        // Sicherheitsabfrage: die Kassen-ID muss eingetippt werden
        private bool KassenIdBestaetigen(string id)
        {
            using (var f = new Form
            {
                Text = "Kasse außer Betrieb nehmen", Size = new Size(560, 330),
                StartPosition = FormStartPosition.CenterParent, FormBorderStyle = FormBorderStyle.FixedDialog,
                MaximizeBox = false, MinimizeBox = false, Font = new Font("Segoe UI", 10)
            })
            {
                f.Controls.Add(new Label
                {
                    Text = "Achtung – dieser Schritt ist endgültig!\n\nMit dem Schlussbeleg wird die Registrierkasse "
                        + id + " außer Betrieb genommen. Danach kann mit dieser Kassen-ID nie wieder kassiert werden; "
                        + "alle Tablets und Browser-Kassen des Betriebs signieren nicht mehr.\n\nZur Bestätigung bitte die Kassen-ID eingeben:",
                    Location = new Point(14, 12), Size = new Size(520, 150)
                });
                var eingabe = new TextBox { Location = new Point(14, 168), Width = 200, Font = new Font("Consolas", 11) };
                var ok = new Button { Text = "Schlussbeleg erstellen", Location = new Point(250, 236), Size = new Size(180, 32), Enabled = false, DialogResult = DialogResult.OK, ForeColor = Color.Firebrick };
                var abb = new Button { Text = "Abbrechen", Location = new Point(436, 236), Size = new Size(96, 32), DialogResult = DialogResult.Cancel };
                eingabe.TextChanged += (s, e) => ok.Enabled = string.Equals(eingabe.Text.Trim(), id, StringComparison.OrdinalIgnoreCase);
                f.Controls.AddRange(new Control[] { eingabe, ok, abb });
                f.AcceptButton = ok; f.CancelButton = abb;
                return f.ShowDialog(this) == DialogResult.OK && ok.Enabled;
            }
        }

        // Defekte Signaturkarte ersetzen. Die Registrierkasse bleibt
        // dieselbe (Kassen-ID, Belegnummern, Umsatzzähler laufen weiter); nur das Zertifikat wechselt.
        // Ablauf: alle Belege der alten Karte hochladen → Zertifikat am Server wechseln → ab dem
        // nächsten Beleg mit der neuen Karte signieren.
        private async void KarteTauschen()
        {
            if (stand == null || !stand.Gestartet || stand.Geschlossen || kette == null)
            { MessageBox.Show(this, "An diesem PC ist keine Registrierkasse in Betrieb. Für die erste Einrichtung: ☰ Registrierkasse → Signaturkarte einrichten.", Text); return; }

            Cursor = Cursors.WaitCursor;
            string serie; string certB64;
            Kartensignierer neu = null;
            try
            {
                // The card is opened only to read serial and certificate; the using block releases
                // it before the PIN step.
                using (var k = Signaturkarte.Oeffnen(null))
                {
                    if (k.Veraltet)
                        throw new InvalidOperationException("Diese Karte (" + k.Kartentyp + ") ist seit 07.06.2025 nicht mehr zugelassen. Bitte eine aktuelle Karte von A-Trust verwenden.");
                    serie = k.Seriennummer();
                    certB64 = Convert.ToBase64String(k.Zertifikat());
                }
            }
            catch (Exception e)
            {
                Cursor = Cursors.Default;
                MessageBox.Show(this, "Die neue Signaturkarte konnte nicht gelesen werden: " + e.Message
                    + "\n\nBitte die NEUE Karte in den Kartenleser stecken und erneut versuchen.",
                    Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            Cursor = Cursors.Default;

            // Serial "0" is treated as a card that is not yet activated.
            if (serie == "0")
            { MessageBox.Show(this, "Die neue Signaturkarte ist noch nicht aktiviert. Bitte zuerst mit dem a.sign Client von A-Trust aktivieren.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
            if (string.Equals(serie, stand.ZertSerie, StringComparison.OrdinalIgnoreCase))
            { MessageBox.Show(this, "Im Kartenleser steckt noch die bisherige Karte (" + serie + "). Bitte die neue Karte einstecken.", Text); return; }
            // ZertifikatZu returns a value for serials already recorded at this register, so an
            // earlier card cannot come back.
            if (stand.ZertifikatZu(serie) != null)
            { MessageBox.Show(this, "Diese Karte (" + serie + ") wurde an dieser Kasse bereits ersetzt und kann nicht wieder verwendet werden.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }

            string kasse = stand.KassenId, alteSerie = stand.ZertSerie;
            var r = MessageBox.Show(this, "Signaturkarte tauschen?\n\n"
                + "Bisherige Karte:  " + alteSerie + "\n"
                + "Neue Karte:  " + serie + "\n\n"
                + "Die Registrierkasse " + kasse + " bleibt dieselbe – Belegnummern und Umsatzzähler laufen weiter. "
                + "Ab dem nächsten Beleg wird mit der neuen Karte signiert, die alte kann danach nicht mehr verwendet werden.\n\nJetzt tauschen?",
                Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            if (r != DialogResult.Yes) return;

            neu = new Kartensignierer(serie);    // noch nicht als Karte der Kasse gesetzt
            bool getauscht = false;
            string hinweisText = null;
            // PIN für die neue Karte (Abbrechen beendet den Tausch)
            while (true)
            {
                string pin = PinDialog.Abfragen(this, (hinweisText != null ? hinweisText + "\n" : "") + "Bitte den PIN der NEUEN Signaturkarte (" + serie + ") eingeben.");
                // Cancel disposes the new signer and leaves the old card in use; nothing has
                // changed at this point.
                if (pin == null) { neu.Dispose(); return; }
                Cursor = Cursors.WaitCursor;
                hinweisText = neu.PinSetzen(pin);
                Cursor = Cursors.Default;
                if (hinweisText == null) break;
                if (hinweisText.Contains("gesperrt"))
                { MessageBox.Show(this, hinweisText, Text, MessageBoxButtons.OK, MessageBoxIcon.Error); neu.Dispose(); return; }
                // sonst neuer Versuch
            }

            StopDienst();            // alte Karte nicht mehr verwenden
            Cursor = Cursors.WaitCursor;
            try
            {
                var api = new ServerApi(stand.Server, stand.Geheimnis);
                await Task.Run(() =>
                {
                    kette.Hochladen(api);
                    // The swap is refused while receipts of the old card are still only on this
                    // PC.
                    if (stand.Offen.Count > 0) throw new InvalidOperationException("Es konnten nicht alle Belege der bisherigen Karte übertragen werden. Bitte erneut versuchen.");
                    // Asks the server which certificate it holds, and registers the certificate
                    // (flag true) only when it is not the new one. The chain stores the serial the
                    // server returns.
                    var st = api.Stand();
                    if (!string.Equals(st["cert_serial"] as string, serie, StringComparison.OrdinalIgnoreCase))
                        st = api.ZertifikatMelden(certB64, true);    // noch nicht registriert: am Server melden
                    kette.KarteTauschen((string)st["cert_serial"], certB64);
                    // Set before the failure period is ended, so an error after this point still
                    // counts as a swap and the finally block keeps the new card.
                    getauscht = true;
                    // A non-null result means a collective receipt was made. Its upload may fail
                    // offline and is then left pending.
                    if (kette.AusfallBeenden(neu, DateTime.Now) != null)   // Ausfall vorbei → Sammelbeleg
                        try { kette.Hochladen(api); } catch (System.Net.Http.HttpRequestException) { }
                });
                Einstellungen.Protokoll("Kartentausch Kasse " + kasse + ": " + alteSerie + " → " + serie + ", weiter ab Beleg " + (stand.Nummer + 1));
            }
            catch (Exception e)
            {
                Einstellungen.Protokoll("Kartentausch: " + e);
                // Unlike AusserBetrieb, a TaskCanceledException is not counted as a connection
                // problem here.
                bool online = e is System.Net.Http.HttpRequestException || (e is AggregateException && e.InnerException is System.Net.Http.HttpRequestException);
                MessageBox.Show(this, online
                    ? "Keine Verbindung zu Selvoto. Die Karte kann nur online getauscht werden – bis dahin weiter im Ausfallbetrieb kassieren."
                    : "Kartentausch nicht durchgeführt: " + e.Message,
                    Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            finally
            {
                Cursor = Cursors.Default;
                // After a swap, failure mode is turned off and the new signer, which already has
                // its PIN, becomes the card. Otherwise the new signer is disposed and RKSV
                // restarts from stand.
                if (getauscht) { ausfallBetrieb = false; RksvStarten(neu); }
                else { neu.Dispose(); RksvStarten(); }
                if (dienst != null) dienst.Jetzt();
                Anzeigen();
            }
            if (!getauscht) return;

            // die Kasse muss selbst mit der neuen Karte signieren/melden → Seite neu laden
            WebNeuLaden();
            MessageBox.Show(this, "Die neue Signaturkarte (" + serie + ") signiert ab jetzt für die Registrierkasse " + kasse + ".\n\n"
                + "Bitte innerhalb einer Woche in FinanzOnline (Eingaben → Registrierkassen):\n"
                + "1. Die neue Signaturkarte als Signaturerstellungseinheit melden.\n"
                + "2. Die alte Karte (" + alteSerie + ") außer Betrieb nehmen (Grund: Ausfall/Tausch).\nDie Registrierkasse selbst bleibt unverändert gemeldet.\n\nDie Daten zum Kopieren werden gleich angezeigt.",
                Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
            FinanzOnline();
        }

        /// <summary>
        /// Sets up a register on this PC. An active register is refused, and a closed one is
        /// archived once its close receipt is uploaded. Then the card is read, an uncoupled PC is
        /// coupled with the page's login token, and the certificate is registered. Finally, an
        /// existing start receipt is taken over, or a new one is created after PIN entry.
        /// </summary>
        private async void Einrichten()
        {
            // Nicht eingerichtet oder außer Betrieb: neue Kasse (außer Betrieb → Archiv, Startbeleg mit neuer Karte).
            try
            {
                if (stand != null && stand.Gestartet && !stand.Geschlossen)
                { MessageBox.Show(this, "Die Signaturkarte ist bereits eingerichtet (Kasse " + stand.KassenId + ", Zertifikat " + stand.ZertSerie + ").\n\nNeue Karte (defekt, verloren, abgelaufen)? ☰ Registrierkasse → Signaturkarte tauschen.", Text); return; }
                if (stand != null && stand.Geschlossen)
                {
                    // The close receipt must be on the server before the old register's files are
                    // archived.
                    if (stand.Offen.Count > 0) { MessageBox.Show(this, "Der Schlussbeleg der Kasse " + stand.KassenId + " ist noch nicht an Selvoto übertragen. Bitte warten, bis die Kasse online ist.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
                    if (MessageBox.Show(this, "Die Registrierkasse " + stand.KassenId + " ist außer Betrieb.\n\nEine NEUE Registrierkasse mit dieser Signaturkarte einrichten? Die Daten der alten Kasse (inkl. DEP) bleiben im Ordner „Archiv“ erhalten.",
                            Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
                    // The service and card are stopped before archiving, and kette and stand are
                    // cleared so nothing refers to the archived register.
                    StopDienst();
                    kette = null;
                    string archiv = Kassenstand.Archivieren(stand.KassenId);
                    Einstellungen.Protokoll("Kasse " + stand.KassenId + " archiviert: " + archiv);
                    stand = null;
                    Anzeigen();
                }

                Cursor = Cursors.WaitCursor;
                string serie;
                string certB64;
                try
                {
                    using (var k = Signaturkarte.Oeffnen(null))
                    {
                        serie = k.Seriennummer();
                        certB64 = Convert.ToBase64String(k.Zertifikat());
                        // Unlike KarteTauschen, an outdated card only triggers a warning here, and
                        // setup goes on.
                        if (k.Veraltet) MessageBox.Show(this, "Achtung: Diese Karte (" + k.Kartentyp + ") ist seit 07.06.2025 nicht mehr zugelassen. Bitte bei A-Trust eine neue Karte bestellen.",
                            Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    }
                }
                finally { Cursor = Cursors.Default; }

                if (serie == "0")
                {
                    MessageBox.Show(this, "Die Signaturkarte ist noch nicht aktiviert. Bitte zuerst mit dem a.sign Client von A-Trust aktivieren.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                // Coupling needs a login token from the page. With stand null after archiving,
                // this path runs again for the new register.
                if (stand == null || !stand.Gekoppelt)
                {
                    // Anmeldung am Restaurant-Panel (Inhaber oder Filialleitung)
                    string token = await WebToken();
                    if (token == null)
                    { MessageBox.Show(this, "Bitte zuerst in der Kasse als Inhaber oder Filialleitung anmelden und dann die Einrichtung erneut starten.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information); return; }

                    if (MessageBox.Show(this, "Signaturkarte gefunden (Zertifikat " + serie + ").\n\nDiesen PC als Windows-Kasse mit Signaturkarte für Ihren Betrieb einrichten?",
                        Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;

                    // Coupling runs on a worker thread. The reply gives the secret at top level
                    // and the register ID and AES key under "data".
                    var r = await Task.Run(() => ServerApi.Koppeln(einstellungen.Server, token, einstellungen.Geraetename));
                    var data = (Dictionary<string, object>)r["data"];
                    stand = new Kassenstand
                    {
                        Server = einstellungen.Server,
                        Geheimnis = (string)r["secret"],
                        KassenId = (string)data["register_id"],
                        AesSchluessel = (string)data["aes_key"],
                        Geraetename = einstellungen.Geraetename
                    };
                    // The state is saved before Abgleichen, so the coupling stays on disk even if
                    // Abgleichen fails below.
                    stand.Speichern();

                    string fehler = new Belegkette(stand).Abgleichen(data);   // übernimmt auch einen bereits erstellten Startbeleg
                    if (fehler != null) throw new InvalidOperationException(fehler);
                }

                // Karte (neu) am Server registrieren
                var api = new ServerApi(stand.Server, stand.Geheimnis);
                // The flag is false here, unlike in KarteTauschen. The serial the server returns
                // is stored, not the one read from the card.
                var r2 = await Task.Run(() => api.ZertifikatMelden(certB64, false));
                stand.ZertSerie = (string)r2["cert_serial"];
                stand.Zertifikat = certB64;
                stand.Speichern();

                // Builds the chain, signer and service from the now complete state. Its automatic
                // PIN prompt fires only when the register is already started.
                RksvStarten();

                // Signiert die Karte schon (neue Kasse oder Startbeleg im Tablet-Panel erstellt)? → Seite neu laden
                if (stand.Gestartet)
                {
                    // A start receipt already exists, for example taken over by Abgleichen, so
                    // none is created here.
                    WebNeuLaden();
                    MessageBox.Show(this, "Die Windows-Kasse ist mit der bestehenden Registrierkasse " + stand.KassenId + " verbunden und signiert ab jetzt.",
                        Text);
                    return;
                }

                // A cancelled PIN dialog leaves HatPin false, and setup stops before the start
                // receipt.
                if (!karte.HatPin) PinAbfragen();
                if (!karte.HatPin) return;
                if (MessageBox.Show(this, "Jetzt den Startbeleg erstellen?\n\nDanach ist die Registrierkasse " + stand.KassenId + " in Betrieb und muss in FinanzOnline gemeldet werden.",
                    Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;

                Cursor = Cursors.WaitCursor;
                try
                {
                    await Task.Run(() =>
                    {
                        // The start receipt is signed on a worker thread. A failed upload is
                        // ignored and the receipt is left pending.
                        kette.Erstellen("start", null, null, karte, DateTime.Now, null);
                        try { kette.Hochladen(api); } catch (System.Net.Http.HttpRequestException) { }
                    });
                }
                finally { Cursor = Cursors.Default; }
                // dienst exists here because RksvStarten ran above.
                dienst.Jetzt();
                Anzeigen();
                WebNeuLaden();

                MessageBox.Show(this, "Der Startbeleg wurde erstellt.\n\nNächste Schritte:\n"
                    + "1. Signaturkarte und Registrierkasse in FinanzOnline melden (Daten: ☰ Registrierkasse → Daten für FinanzOnline).\n"
                    + "2. Startbeleg drucken (Kasse → Kassenbuch → RKSV) und mit der BMF Belegcheck-App prüfen.\n"
                    + "3. Im Restaurant-Panel unter Registrierkasse „Belege signieren“ einschalten.",
                    Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
                // Opens the dialog with the values to report for card and register.
                FinanzOnline();
            }
            catch (Exception e)
            {
                Cursor = Cursors.Default;
                Einstellungen.Protokoll("Einrichtung: " + e);
                MessageBox.Show(this, "Einrichtung fehlgeschlagen: " + e.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Reload errors are swallowed, and without a core nothing happens.
        /// </summary>
        private void WebNeuLaden()
        {
            try { if (web.CoreWebView2 != null) web.CoreWebView2.Reload(); } catch { }
        }

        /// <summary>
        /// Reads the login token from the page's localStorage. ExecuteScriptAsync returns its
        /// result JSON-encoded, so the first decode gives the stored text or null. The stored text
        /// may itself be a JSON string and is decoded once more; otherwise it is returned as is.
        /// Example: a stored "abc" in quotes comes out as abc; a stored abc fails the second decode
        /// and is returned unchanged.
        /// </summary>
        private async Task<string> WebToken()
        {
            if (web.CoreWebView2 == null) return null;
            var json = await web.CoreWebView2.ExecuteScriptAsync("localStorage.getItem('sf_pos_token')");
            var text = Json.Deserialize<string>(json);
            if (string.IsNullOrEmpty(text)) return null;
            try { return Json.Deserialize<string>(text); }   // manchmal als JSON-String abgelegt
            catch { return text; }
        }

        #endregion

        #region DEP / FinanzOnline

        /// <summary>
        /// Shows the values needed to report the card and the register, each in a read-only box
        /// with a copy button. Rows whose value is null are bold section headings.
        /// </summary>
        private void FinanzOnline()
        {
            if (stand == null || !stand.Gekoppelt || string.IsNullOrEmpty(stand.ZertSerie))
            { MessageBox.Show(this, "Die Signaturkarte ist noch nicht eingerichtet.", Text); return; }

            string[][] felder =
            {
                new[] { "1. Signaturerstellungseinheit", null },
                new[] { "Art", "Signaturkarte" },
                new[] { "Vertrauensdiensteanbieter", "A-Trust (AT1)" },
                new[] { "Seriennummer des Zertifikats (hex)", stand.ZertSerie },
                new[] { "2. Registrierkasse", null },
                new[] { "Kassenidentifikationsnummer", stand.KassenId },
                new[] { "AES-Schlüssel", stand.AesSchluessel },
                new[] { "Prüfwert", RksvCodec.Pruefwert(stand.AesSchluessel) }
            };

            using (var f = new Form
            {
                Text = "Registrierkasse in FinanzOnline melden", Size = new Size(720, 430),
                StartPosition = FormStartPosition.CenterParent, FormBorderStyle = FormBorderStyle.FixedDialog,
                MaximizeBox = false, MinimizeBox = false, Font = new Font("Segoe UI", 10)
            })
            {
                // y is the running top position: 46 px after the intro text, then 32 px per row.
                int y = 12;
                f.Controls.Add(new Label { Text = "FinanzOnline → Eingaben → Registrierkassen. Zuerst die Signaturerstellungseinheit, danach die Registrierkasse melden.",
                    Location = new Point(14, y), Size = new Size(680, 40) });
                y += 46;
                foreach (var z in felder)
                {
                    if (z[1] == null)
                    {
                        f.Controls.Add(new Label { Text = z[0], Location = new Point(14, y + 6), AutoSize = true, Font = new Font("Segoe UI", 10, FontStyle.Bold) });
                        y += 32;
                        continue;
                    }
                    f.Controls.Add(new Label { Text = z[0], Location = new Point(14, y + 4), Size = new Size(250, 24) });
                    // Copied into a local per iteration, so each button's click copies its own
                    // row's value.
                    string wert = z[1];
                    f.Controls.Add(new TextBox { Text = wert, ReadOnly = true, Location = new Point(268, y), Width = 340, Font = new Font("Consolas", 10) });
                    var kopieren = new Button { Text = "Kopieren", Location = new Point(614, y - 1), Size = new Size(80, 27) };
                    kopieren.Click += (s, e) => {
                        // With copy=true the text stays on the clipboard after the program exits,
                        // and a busy clipboard is retried 10 times, 100 ms apart. The button text
                        // then confirms the copy.
                        try { Clipboard.SetDataObject(wert, true, 10, 100); kopieren.Text = "Kopiert ✓"; }
                        catch { MessageBox.Show(f, "Die Zwischenablage ist gerade belegt. Bitte noch einmal versuchen.", Text); }
                    };
                    f.Controls.Add(kopieren);
                    y += 32;
                }
                f.Controls.Add(new Label { Text = "Den AES-Schlüssel vertraulich behandeln. Danach den Startbeleg mit der BMF Belegcheck-App prüfen.",
                    Location = new Point(14, y + 8), Size = new Size(680, 40), ForeColor = Color.DimGray });
                f.ShowDialog(this);
            }
        }

        // Vorhandene (außer Betrieb genommene) Registrierkassen am PC – jede hat ihren eigenen Ordner im Archiv.
        private static List<string> ArchivierteKassen()
        {
            // Only subfolders of Archiv that contain dep.txt count. The list is sorted by path and
            // is empty when Archiv does not exist.
            string archiv = Path.Combine(Kassenstand.Ordner, "Archiv");
            return Directory.Exists(archiv) ? Directory.GetDirectories(archiv).Where(d => File.Exists(Path.Combine(d, "dep.txt"))).OrderBy(d => d).ToList() : new List<string>();
        }

        // eingesteckte USB-Sticks (Wechseldatenträger, bereit)
        private static List<DriveInfo> UsbSticks()
        {
            // Keeps removable drives that are ready; a drive that throws while being queried is
            // skipped.
            return DriveInfo.GetDrives()
                .Where(d => { try { return d.DriveType == DriveType.Removable && d.IsReady; } catch { return false; } })
                .ToList();
        }

        /// <summary>
        /// Decides what can be exported, lets the user pick a USB stick or a folder, then hands off
        /// to DepSchreiben. The current register counts when coupled and either started or with a
        /// local DEP file. With nothing to export, the method ends with a message.
        /// </summary>
        private void DepExport()
        {
            bool aktuell = stand != null && stand.Gekoppelt && (stand.Gestartet || File.Exists(Kassenstand.DepDatei));
            var archive = ArchivierteKassen();
            if (!aktuell && archive.Count == 0)
            {
                MessageBox.Show(this, "Auf diesem PC sind noch keine Belege vorhanden.", Text);
                return;
            }

            string ziel = null;
            using (var f = new Form
            {
                Text = "Datenerfassungsprotokoll (DEP) exportieren", Size = new Size(580, 420),
                StartPosition = FormStartPosition.CenterParent, FormBorderStyle = FormBorderStyle.FixedDialog,
                MaximizeBox = false, MinimizeBox = false, Font = new Font("Segoe UI", 10)
            })
            {
                f.Controls.Add(new Label
                {
                    Text = "Das DEP enthält alle Belege der Registrierkasse (" + (aktuell ? stand.KassenId : "")
                        + (archive.Count > 0 ? (aktuell ? " und " : "") + archive.Count + " archivierte Kasse(n)" : "")
                        + ") und muss 7 Jahre aufbewahrt werden. Bei einer Prüfung verlangt es das Finanzamt.\n\n"
                        + "Wohin exportieren?",
                    Location = new Point(14, 12), Size = new Size(540, 70)
                });

                // sobald ein USB-Stick eingesteckt wird, erscheint er hier
                var liste = new FlowLayoutPanel
                {
                    Location = new Point(14, 88), Size = new Size(540, 220),
                    FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true
                };
                f.Controls.Add(liste);

                string bisher = null;
                // Rebuilds the buttons only when the joined drive names differ from the last call,
                // so the 1.5 s timer does not redraw an unchanged list.
                Action fuellen = () =>
                {
                    var sticks = UsbSticks();
                    string sig = string.Join("|", sticks.Select(d => d.Name));
                    if (sig == bisher) return;                       // nur neu zeichnen, wenn sich etwas geändert hat
                    bisher = sig;
                    liste.Controls.Clear();
                    foreach (var d in sticks)
                    {
                        string bezeichnung;
                        // A volume label that cannot be read is left out.
                        try { bezeichnung = d.VolumeLabel; } catch { bezeichnung = ""; }
                        // Free space is shown as bytes divided by 1048576 with integer division.
                        // Example: 3221225472 bytes shows as 3072 MB.
                        var knopf = new Button
                        {
                            Text = "💾  USB-Stick " + d.Name.TrimEnd('\\') + (bezeichnung.Length > 0 ? "  „" + bezeichnung + "“" : "")
                                + "   ·   " + (d.AvailableFreeSpace / 1048576) + " MB frei",
                            Size = new Size(515, 48), TextAlign = ContentAlignment.MiddleLeft, Font = new Font("Segoe UI", 11, FontStyle.Bold)
                        };
                        string pfad = d.RootDirectory.FullName;
                        // Picking a stick stores its root folder and closes the dialog with OK.
                        knopf.Click += (s, e) => { ziel = pfad; f.DialogResult = DialogResult.OK; };
                        liste.Controls.Add(knopf);
                    }
                    if (sticks.Count == 0)
                        liste.Controls.Add(new Label
                        {
                            Text = "Kein USB-Stick gefunden – bitte einstecken, er erscheint dann automatisch hier.",
                            AutoSize = true, ForeColor = Color.DimGray, Margin = new Padding(3, 12, 3, 3)
                        });
                };
                // Filled once before the dialog is shown.
                fuellen();
                // The timer lives only while the dialog is open and is disposed when ShowDialog
                // returns.
                using (var takt = new System.Windows.Forms.Timer { Interval = 1500 })
                {
                    takt.Tick += (s, e) => fuellen();
                    takt.Start();

                    var ordner = new Button { Text = "Anderer Ordner …", Location = new Point(14, 326), Size = new Size(150, 34) };
                    ordner.Click += (s, e) =>
                    {
                        using (var dlg = new FolderBrowserDialog { Description = "Ordner für den DEP-Export wählen" })
                            if (dlg.ShowDialog(f) == DialogResult.OK)
                            {
                                ziel = dlg.SelectedPath;
                                f.DialogResult = DialogResult.OK;
                            }
                    };
                    var abb = new Button { Text = "Abbrechen", DialogResult = DialogResult.Cancel, Location = new Point(458, 326), Size = new Size(96, 34) };
                    f.Controls.Add(ordner); f.Controls.Add(abb);
                    f.CancelButton = abb;

                    // The export goes on only after OK with a chosen target.
                    if (f.ShowDialog(this) != DialogResult.OK || ziel == null) return;
                }
            }
            DepSchreiben(ziel, aktuell, archive);
        }

        /// <summary>
        /// Writes the export on a worker thread into a new folder named with the time to the
        /// minute, so two exports in the same minute use the same folder. The current register's
        /// DEP comes from the server when every local receipt could be uploaded first. Otherwise
        /// the local file is used and the result is marked incomplete. Archived registers always
        /// use their local files.
        /// </summary>
        private async void DepSchreiben(string ziel, bool aktuell, List<string> archive)
        {
            Cursor = Cursors.WaitCursor;
            try
            {
                var ergebnis = await Task.Run(() =>
                {
                    string ordner = Path.Combine(ziel, "Selvoto-DEP-" + DateTime.Now.ToString("yyyy-MM-dd-HHmm"));
                    Directory.CreateDirectory(ordner);
                    var info = new System.Text.StringBuilder();
                    info.AppendLine("Datenerfassungsprotokoll (DEP) der Registrierkasse(n)");
                    info.AppendLine("Erstellt am " + DateTime.Now.ToString("dd.MM.yyyy HH:mm") + " mit TalnoTor " + Updater.Version + " auf " + Environment.MachineName);
                    info.AppendLine("Format: Exportformat nach § 7 der Anlage zur RKSV (JSON) – je Signaturkarte eine Belegegruppe.");
                    info.AppendLine();

                    int anzahl = 0;
                    bool vollstaendig = true;

                    // die Kasse dieses PCs: am Server alle Belege (alle Tablets/PCs), sonst die lokale Datei
                    if (aktuell)
                    {
                        Dictionary<string, object> dep = null;
                        try
                        {
                            var api = new ServerApi(stand.Server, stand.Geheimnis);
                            if (kette != null) kette.Hochladen(api);
                            // The server DEP is fetched only when no receipt is pending here.
                            if (stand.Offen.Count == 0) dep = api.Dep();
                        }
                        catch (Exception e) { Einstellungen.Protokoll("DEP vom Server: " + e.Message); }

                        string quelle;
                        if (dep != null) quelle = "Selvoto-Server (alle Belege der Kasse)";
                        else
                        {
                            dep = Dep.AusDatei(Kassenstand.DepDatei, stand);
                            quelle = "dieser PC – ohne Verbindung zum Server, enthält nur die hier signierten Belege";
                            vollstaendig = false;
                        }
                        anzahl += DepAbschnitt(ordner, info, stand.KassenId, dep, quelle, stand.Geschlossen ? "außer Betrieb" : "in Betrieb");
                    }

                    // archivierte Kassen sind rein lokal (außer Betrieb, also nichts mehr anzuhängen)
                    foreach (var a in archive)
                    {
                        // When st.KassenId is null, the folder name is used as the register name.
                        var st = Kassenstand.Laden(Path.Combine(a, "kasse.dat"));
                        var dep = Dep.AusDatei(Path.Combine(a, "dep.txt"), st);
                        anzahl += DepAbschnitt(ordner, info, st.KassenId ?? Path.GetFileName(a), dep, "Archiv dieses PCs", "außer Betrieb");
                    }

                    info.AppendLine("Der AES-Schlüssel ist aus Sicherheitsgründen nicht enthalten; er wurde bei der Registrierung in FinanzOnline gemeldet.");
                    info.AppendLine("Aufbewahrungspflicht: 7 Jahre.");
                    // LIESMICH is written with a UTF-8 byte order mark; the DEP JSON files are
                    // written without one.
                    File.WriteAllText(Path.Combine(ordner, "LIESMICH.txt"), info.ToString(), new System.Text.UTF8Encoding(true));
                    return Tuple.Create(ordner, anzahl, vollstaendig);
                });

                Cursor = Cursors.Default;
                Einstellungen.Protokoll("DEP exportiert: " + ergebnis.Item2 + " Belege → " + ergebnis.Item1);
                // The eject reminder appears only when the target folder lies on a removable drive
                // that is ready.
                bool stickDrin = UsbSticks().Any(d => ergebnis.Item1.StartsWith(d.RootDirectory.FullName, StringComparison.OrdinalIgnoreCase));
                MessageBox.Show(this, ergebnis.Item2 + " Belege exportiert nach:\n" + ergebnis.Item1
                    + (ergebnis.Item3 ? "" : "\n\nAchtung: Keine Verbindung zu Selvoto – exportiert wurden nur die Belege dieses PCs. Das vollständige DEP später erneut exportieren oder im Restaurant-Panel unter Registrierkasse herunterladen.")
                    + (stickDrin ? "\n\nDen USB-Stick vor dem Abziehen über „Hardware sicher entfernen“ auswerfen." : ""),
                    Text, MessageBoxButtons.OK, ergebnis.Item3 ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
            }
            catch (Exception e)
            {
                Cursor = Cursors.Default;
                Einstellungen.Protokoll("DEP-Export: " + e);
                MessageBox.Show(this, "Export fehlgeschlagen: " + e.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        // einen Kassen-Teil des DEP schreiben; liefert die Anzahl der Belege
        private static int DepAbschnitt(string ordner, System.Text.StringBuilder info, string kassenId,
            Dictionary<string, object> dep, string quelle, string status)
        {
            var belege = Dep.Belege(dep);
            string datei = "DEP-" + kassenId + ".json";
            // A separate serializer with MaxJsonLength int.MaxValue is used, so a full DEP is not
            // held to the 16 MiB limit of Json. The file is named after the register ID, so a
            // later section with the same ID overwrites it.
            File.WriteAllText(Path.Combine(ordner, datei), new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.Serialize(dep), new System.Text.UTF8Encoding(false));
            // Takes the field at index 4 of the '_'-separated QR string and replaces 'T' with a
            // space; the result is shown as the receipt's time.
            Func<string, string> zeit = jws => RksvCodec.QrCode(jws).Split('_')[4].Replace('T', ' ');
            info.AppendLine("Registrierkasse " + kassenId + " (" + status + ")");
            // The time range uses the first and last receipt in list order. With no receipts, only
            // the count 0 is written.
            info.AppendLine("  Datei: " + datei + " – " + belege.Count + " Belege" + (belege.Count > 0 ? ", " + zeit(belege[0]) + " bis " + zeit(belege[belege.Count - 1]) : ""));
            info.AppendLine("  Signaturkarten (Zertifikat-Seriennummer): " + string.Join(", ", Dep.Karten(dep)));
            info.AppendLine("  Quelle: " + quelle);
            info.AppendLine();
            return belege.Count;
        }

        #endregion

        #region Einstellungen

        /// <summary>
        /// Edits the server, printer, preview, device name and autostart; changes apply only after
        /// Speichern.
        /// </summary>
        private void EinstellungenDialog()
        {
            using (var f = new Form
            {
                Text = "Einstellungen", Size = new Size(520, 330),
                StartPosition = FormStartPosition.CenterParent, FormBorderStyle = FormBorderStyle.FixedDialog,
                MaximizeBox = false, MinimizeBox = false, Font = new Font("Segoe UI", 10)
            })
            {
                f.Controls.Add(new Label { Text = "Selvoto-Adresse", Location = new Point(14, 18), AutoSize = true });
                var server = new TextBox { Text = einstellungen.Server, Location = new Point(170, 14), Width = 320,
                    Enabled = stand == null || !stand.Gekoppelt };
                f.Controls.Add(server);

                f.Controls.Add(new Label { Text = "Bondrucker", Location = new Point(14, 58), AutoSize = true });
                var drucker = new ComboBox { Location = new Point(170, 54), Width = 320, DropDownStyle = ComboBoxStyle.DropDownList };
                drucker.Items.Add("(Windows-Standarddrucker)");
                foreach (string d in System.Drawing.Printing.PrinterSettings.InstalledPrinters) drucker.Items.Add(d);
                // Falls back to the default entry when the saved printer is no longer installed
                // and SelectedItem finds no match.
                drucker.SelectedItem = string.IsNullOrEmpty(einstellungen.Drucker) ? "(Windows-Standarddrucker)" : einstellungen.Drucker;
                if (drucker.SelectedIndex < 0) drucker.SelectedIndex = 0;
                f.Controls.Add(drucker);

                var vorschau = new CheckBox { Text = "Vor dem Drucken eine Vorschau zeigen", Checked = einstellungen.Vorschau,
                    Location = new Point(170, 90), AutoSize = true };
                f.Controls.Add(vorschau);

                f.Controls.Add(new Label { Text = "Name dieses PCs", Location = new Point(14, 130), AutoSize = true });
                var geraet = new TextBox { Text = einstellungen.Geraetename, Location = new Point(170, 126), Width = 320 };
                f.Controls.Add(geraet);

                var autostart = new CheckBox { Text = "Beim Anmelden an Windows automatisch starten", Checked = Autostart.Aktiv,
                    Location = new Point(170, 164), AutoSize = true };
                f.Controls.Add(autostart);

                var ok = new Button { Text = "Speichern", DialogResult = DialogResult.OK, Location = new Point(300, 240), Size = new Size(95, 32) };
                var abb = new Button { Text = "Abbrechen", DialogResult = DialogResult.Cancel, Location = new Point(400, 240), Size = new Size(95, 32) };
                f.Controls.Add(ok); f.Controls.Add(abb);
                f.AcceptButton = ok; f.CancelButton = abb;

                if (f.ShowDialog(this) != DialogResult.OK) return;

                string neuerServer = server.Text.Trim().TrimEnd('/');
                if (!neuerServer.StartsWith("https://") && !neuerServer.StartsWith("http://localhost"))
                    neuerServer = "https://" + neuerServer.Replace("http://", "");
                bool serverGeaendert = neuerServer != einstellungen.Server;
                einstellungen.Server = neuerServer;
                // Index 0, the default-printer entry, is stored as null.
                einstellungen.Drucker = drucker.SelectedIndex <= 0 ? null : (string)drucker.SelectedItem;
                einstellungen.Vorschau = vorschau.Checked;
                // An empty device name falls back to the Windows machine name.
                einstellungen.Geraetename = geraet.Text.Trim().Length > 0 ? geraet.Text.Trim() : Environment.MachineName;
                Autostart.Aktiv = autostart.Checked;
                einstellungen.Speichern();

                // The page navigates to the new address only when it actually changed.
                if (serverGeaendert && web.CoreWebView2 != null)
                    web.CoreWebView2.Navigate(einstellungen.Server + "/pos");
            }
        }

        #endregion
    }
}
