/*
 * Runs a background thread that keeps working for a Belegkette against the server. Before anything
 * else, it reconciles the chain with the register state the server reports, and repeats this every
 * round until it succeeds. After that, each round uploads pending receipts and, when the register
 * is started, not closed and Bereit agrees, turns signing jobs into receipts signed by the card.
 * Every round updates Online, LetzterKontakt and Fehler and raises Geaendert, then waits until
 * stopped, woken by Jetzt, or a delay passes. Starten must be called once after construction, and
 * Dispose ends the loop.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace TalnoTor.Rksv
{
    /// <summary>
    /// Hält im Hintergrund den Kontakt zum Server: gleicht die Belegkette ab, lädt offene Belege hoch
    /// und arbeitet ausstehende Signaturaufträge ab.
    /// </summary>
    public class Signaturdienst : IDisposable
    {
        private readonly Belegkette kette;
        private readonly ISignierer karte;
        private readonly ServerApi api;
        private readonly Thread faden;
        private readonly ManualResetEvent stop = new ManualResetEvent(false);
        private readonly AutoResetEvent wecken = new AutoResetEvent(false);
        /// <summary>
        /// Set only after Abgleichen succeeds; until then each round retries the reconciliation and
        /// does nothing else.
        /// </summary>
        private bool abgeglichen;

        /// <summary>Wird abgefragt, bevor Signaturaufträge vom Server angenommen werden.</summary>
        public Func<bool> Bereit = () => true;

        public bool Online { get; private set; }
        public DateTime? LetzterKontakt { get; private set; }
        public string Fehler { get; private set; }
        /// <summary>
        /// Geaendert is raised on the worker thread after every round, whether it succeeded or
        /// failed.
        /// </summary>
        public event Action Geaendert = delegate { };

        public Signaturdienst(Belegkette kette, ISignierer karte)
        {
            this.kette = kette;
            this.karte = karte;
            api = new ServerApi(kette.Stand.Server, kette.Stand.Geheimnis);
            // IsBackground keeps this thread from holding the process open.
            faden = new Thread(Schleife) { IsBackground = true, Name = "Signaturdienst" };
        }

        public ServerApi Api { get { return api; } }

        public void Starten() { faden.Start(); }
        /// <summary>
        /// Sets the auto-reset event, which ends the current wait early; one Set wakes one wait.
        /// </summary>
        public void Jetzt() { wecken.Set(); }

        private void Schleife()
        {
            while (!stop.WaitOne(0))
            {
                bool arbeit = false;
                // LetzterKontakt only moves on a successful round. A 401 marks the service offline
                // with a re-pairing message, other ServerFehler keep Online true, and unexpected
                // exceptions leave Online unchanged.
                try { arbeit = Runde(); Online = true; LetzterKontakt = DateTime.Now; }
                catch (System.Net.Http.HttpRequestException) { Online = false; }
                catch (System.Threading.Tasks.TaskCanceledException) { Online = false; }
                catch (AggregateException) { Online = false; }
                catch (ServerFehler e) { Online = e.Status != 401; Fehler = e.Status == 401 ? "Die Kopplung mit Selvoto wurde aufgehoben. Bitte die Signaturkarte neu einrichten." : e.Message; }
                catch (Exception e) { Fehler = e.Message; }
                Geaendert();
                WaitHandle[] warten = { stop, wecken };
                // The delay is 0 after a full page of jobs, 2 s when online and 15 s when offline;
                // stop or wecken end it early.
                WaitHandle.WaitAny(warten, arbeit ? 0 : (Online ? 2000 : 15000));
            }
        }

        private bool Runde()
        {
            if (!abgeglichen)
            {
                // Abgleichen returns null on success, otherwise the message that is kept as
                // Fehler.
                Fehler = kette.Abgleichen(api.Stand());
                if (Fehler != null) return false;
                abgeglichen = true;
            }
            kette.Hochladen(api);
            // Uploads still happen when the register is closed or not started; only new jobs are
            // skipped.
            if (kette.Stand.Geschlossen || !kette.Stand.Gestartet) { Fehler = null; return false; }
            if (!Bereit()) { Fehler = null; return false; }
            List<Dictionary<string, object>> liste = api.Auftraege();
            foreach (Dictionary<string, object> a in liste)
            {
                long id = Convert.ToInt64(a["id"]);
                // A job whose id is already being worked on is skipped, so it is not signed twice.
                if (kette.InArbeit(id)) continue; // bereits in Arbeit
                kette.Erstellen((string)a["type"], Betraege(a["amounts"]), id, karte, DateTime.Now, null);
            }
            // Uploads the receipts just signed without waiting for the next round.
            if (liste.Count > 0) kette.Hochladen(api); // frisch signierte Belege gleich hochladen
            Fehler = null;
            // Exactly 50 or more jobs counts as a full page, so the next round starts immediately.
            return liste.Count >= 50; // volle Seite: es kommt noch mehr
        }

        public static long[] Betraege(object amounts)
        {
            // Slots follow RksvCodec.Felder; missing or null entries stay 0. For example,
            // {"normal":470,"zero":null} gives [470,0,0,0,0], and input that is not a dictionary
            // gives all zeros.
            long[] r = new long[5];
            Dictionary<string, object> am = amounts as Dictionary<string, object>;
            if (am == null) return r;
            for (int i = 0; i < RksvCodec.Felder.Length; i++)
            {
                object o;
                if (am.TryGetValue(RksvCodec.Felder[i], out o) && o != null) r[i] = Convert.ToInt64(o);
            }
            return r;
        }

        /// <summary>
        /// Setting stop ends both the current wait and the loop; the join waits at most 5 seconds.
        /// </summary>
        public void Dispose() { stop.Set(); if (faden.IsAlive) faden.Join(5000); }
    }
}
