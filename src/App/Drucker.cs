/*
 * Prints receipt HTML through a hidden WebView2, one job at a time. Starten must finish first,
 * because every job uses the environment and CoreWebView2 it sets up. Drucken queues the HTML and,
 * if no loop is running, drains the queue by calling Einer for each item. Einer reads the current
 * settings and either opens a modal Bonvorschau or loads the HTML into the hidden view and prints
 * it through Ausgeben. Failures are not thrown to callers but are reported through the Fehler
 * event.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Web.WebView2.Core;

namespace TalnoTor.App
{
    public class Drucker
    {
        /// <summary>
        /// Starts with an empty handler so raising Fehler needs no null check.
        /// </summary>
        public event Action<string> Fehler = delegate { };

        private readonly WebView2 unsichtbar;
        private readonly Form besitzer;
        private readonly Func<Einstellungen> einstellungen;
        private readonly Queue<string> warteschlange = new Queue<string>();
        private CoreWebView2Environment umgebung;
        /// <summary>
        /// True while a Drucken call is draining the queue; later calls only enqueue.
        /// </summary>
        private bool laeuft;

        public Drucker(Form besitzer, WebView2 unsichtbar, Func<Einstellungen> einstellungen)
        {
            this.besitzer = besitzer;
            this.unsichtbar = unsichtbar;
            this.einstellungen = einstellungen;
        }

        public async Task Starten(CoreWebView2Environment umgebung)
        {
            this.umgebung = umgebung;
            await this.unsichtbar.EnsureCoreWebView2Async(umgebung);
            this.unsichtbar.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;
            // Scripts are off in the hidden view, so the receipt HTML is rendered as markup only.
            this.unsichtbar.CoreWebView2.Settings.IsScriptEnabled = false;
        }

        public async void Drucken(string html)
        {
            warteschlange.Enqueue(html);
            if (laeuft) return;
            laeuft = true;
            try
            {
                // Yields before the first job, so the caller continues and further Drucken calls
                // made meanwhile just enqueue and are printed by this loop.
                await Task.Delay(1);
                while (warteschlange.Count > 0)
                    await Einer(warteschlange.Dequeue());
            }
            finally { laeuft = false; }
        }

        private async Task Einer(string html)
        {
            try
            {
                // Settings are read per job, so a changed preview flag or printer applies to the
                // next receipt.
                var s = einstellungen();

                if (s.Vorschau)
                {
                    // ShowDialog is modal, so the queue waits until the preview is closed;
                    // Ausgeben is passed into the dialog.
                    using (var v = new Bonvorschau(umgebung, html, s.Drucker, Ausgeben))
                        v.ShowDialog(besitzer);
                    return;
                }

                var fertig = new TaskCompletionSource<bool>();
                EventHandler<CoreWebView2NavigationCompletedEventArgs> nachher = (x, a) => fertig.TrySetResult(a.IsSuccess);
                // The handler is attached before navigating so the completion cannot be missed,
                // and it is removed afterwards so handlers do not pile up over jobs.
                unsichtbar.CoreWebView2.NavigationCompleted += nachher;
                unsichtbar.CoreWebView2.NavigateToString(html);
                // Waits at most 10000 ms for the page to load. If loading failed or timed out,
                // nothing is printed and the error is reported.
                bool geladen = await Task.WhenAny(fertig.Task, Task.Delay(10000)) == fertig.Task && fertig.Task.Result;
                unsichtbar.CoreWebView2.NavigationCompleted -= nachher;
                if (!geladen) { Fehler("Drucken fehlgeschlagen: Der Bon konnte nicht geladen werden."); return; }

                var fehler = await Ausgeben(unsichtbar.CoreWebView2);
                if (fehler != null) Fehler(fehler);
            }
            catch (Exception e) { Fehler("Drucken fehlgeschlagen: " + e.Message); }
        }

        // Gibt den Bon auf dem Drucker aus. null, wenn es geklappt hat.
        private async Task<string> Ausgeben(CoreWebView2 cw)
        {
            var s = einstellungen();
            try
            {
                var p = cw.Environment.CreatePrintSettings();
                p.ShouldPrintHeaderAndFooter = false;
                p.ShouldPrintBackgrounds = true;
                p.MarginTop = p.MarginBottom = p.MarginLeft = p.MarginRight = 0;

                // Ohne Namen wird der eingestellte Drucker benutzt.
                if (!string.IsNullOrEmpty(s.Drucker)) p.PrinterName = s.Drucker;

                var status = await cw.PrintAsync(p);
                switch (status)
                {
                    // Any other status, and any exception, becomes a message, so Einer raises
                    // Fehler at most once per job.
                    case CoreWebView2PrintStatus.Succeeded:
                        return null;
                    case CoreWebView2PrintStatus.PrinterUnavailable:
                        return "Drucker „" + (s.Drucker ?? "Standard") + "“ ist nicht erreichbar.";
                    default:
                        return "Drucken fehlgeschlagen.";
                }
            }
            catch (Exception e) { return "Drucken fehlgeschlagen: " + e.Message; }
        }
    }
}
