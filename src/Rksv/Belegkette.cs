using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace TalnoTor.Rksv
{
    // Die Belegkette: erstellt die Belege, hängt sie an den Stand,
    // schreibt sie auf die Festplatte und reicht sie zum Server durch.
    // Der Stand wird nur hinter einer Sperre verändert.
    public class Belegkette
    {
        public static readonly string[] NullArten = new string[] { "start", "null", "month", "year", "close", "collective" };
        private const string Zeitformat = "yyyy-MM-dd'T'HH:mm:ss";

        private readonly Kassenstand stand;
        private readonly object sperre = new object();
        public event Action<string> Hinweis = delegate(string m) { };

        public Belegkette(Kassenstand stand)
        {
            this.stand = stand;
        }
        public Kassenstand Stand { get { return stand; } }

        // Einen Beleg anlegen, z. B. "start", "null", "cancellation", "training" oder "close", und zurückgeben.
        public OffenerBeleg Erstellen(string art, long[] betraege, long? auftragId,
            ISignierer karte, DateTime jetzt, string auftrag = null)
        {
            lock (sperre)
            {
                // The five-minute grace lets a slightly slow clock pass; a clock more than five
                // minutes behind the last receipt is refused, so receipt times never run clearly
                // backwards.
                if (stand.LetzteZeit != null)
                {
                    DateTime letzte = DateTime.ParseExact(stand.LetzteZeit, Zeitformat, CultureInfo.InvariantCulture);
                    if (jetzt < letzte.AddMinutes(-5))
                        throw new InvalidOperationException(
                            "Die Uhrzeit dieses PCs liegt vor dem letzten Beleg (" +
                            stand.LetzteZeit.Replace('T', ' ') +
                            "). Bitte Datum und Uhrzeit in Windows prüfen.");
                }
                if (stand.Geschlossen)
                    throw new InvalidOperationException("Die Kasse wurde mit dem Schlussbeleg außer Betrieb genommen.");
                if (string.IsNullOrEmpty(stand.ZertSerie))
                    throw new InvalidOperationException("Die Signaturkarte ist noch nicht eingerichtet.");
                // "start" is allowed only while no receipt exists (Nummer is 0), and every other
                // kind only after it.
                if (art == "start" ? stand.Gestartet : !stand.Gestartet)
                    throw new InvalidOperationException(art == "start" ? "Der Startbeleg wurde bereits erstellt." :
                        "Zuerst muss der Startbeleg erstellt werden.");
                // A missing or wrongly sized amount array is read as five zero amounts rather than
                // rejected.
                if (betraege == null || betraege.Length != 5) betraege = new long[] { 0, 0, 0, 0, 0 };
                // Nullbelege bewegen den Zähler nicht – jeder andere Betrag wäre eine gefälschte Verkehrsschlüsselzahl.
                if (NullArten.Contains(art) && betraege.Any(delegate(long b) { return b != 0; }))
                    throw new ArgumentException("Dieser Beleg muss den Betrag 0 haben.");

                // Fehlt der Monats- bzw. Jahresbeleg des letzten Belegmonats, wird er jetzt nachgeholt.
                if (art != "start")
                {
                    // LetzteZeit cannot be null here, because Gestartet was checked above and
                    // every created receipt sets it.
                    DateTime letzte = DateTime.ParseExact(stand.LetzteZeit, Zeitformat, CultureInfo.InvariantCulture);
                    string letzterMonat = letzte.ToString("yyyy-MM", CultureInfo.InvariantCulture);
                    // The month arithmetic compares whole months across years, for example
                    // 2023*12+12 against 2024*12+1 for a December receipt followed by one in
                    // January.
                    if (letzte.Year * 12 + letzte.Month < jetzt.Year * 12 + jetzt.Month
                        && stand.Monatsbeleg != letzterMonat)
                    {
                        // The missed receipt is labelled with the last receipt's month and becomes
                        // a year receipt only if that month was December, yet it is signed with
                        // the current time. If the year has changed since another month, the year
                        // receipt for December of that year follows it.
                        bool jahr = letzte.Month == 12;
                        Anlegen(jahr ? "year" : "month", new long[5], null, karte, jetzt, false, null, letzterMonat);
                        if (!jahr && letzte.Year < jetzt.Year) { jahr = true; Anlegen("year", new long[5], null, karte, jetzt, false, null, letzte.Year + "-12"); }
                        if (jahr) Hinweis("Der Jahresbeleg " + letzte.Year + " wurde erstellt. Bitte ausdrucken, mit der BMF Belegcheck-App prüfen und 7 Jahre aufbewahren.");
                    }

                    // Nach einem Ausfall zuerst der Sammelbeleg – er entsteht nur, wenn die Karte wieder signiert.
                    if (stand.AusfallSeit != null && art == "close")
                    {
                        if (Anlegen("collective", new long[5], null, karte, jetzt, true) == null)
                            throw new InvalidOperationException("Die Signaturkarte signiert nicht – der Schlussbeleg ist nur mit funktionierender Karte möglich.");
                    }
                    else if (stand.AusfallSeit != null && art != "collective")
                    {
                        // For other kinds the collective receipt is only attempted; if the card
                        // still fails it returns null and the receipt below is marked as an outage
                        // receipt.
                        Anlegen("collective", new long[5], null, karte, jetzt, true);
                    }
                }

                // Only month and year receipts record their month, and this stops
                // MonatsbelegFaellig from creating them a second time.
                return Anlegen(art, betraege, auftragId, karte, jetzt, false, auftrag,
                    art == "month" || art == "year" ? jetzt.ToString("yyyy-MM", CultureInfo.InvariantCulture) : null);
            }
        }

        // Monatsbeleg am letzten Tag des Monats ab 23:50 Uhr, im Dezember als Jahresbeleg.
        public OffenerBeleg MonatsbelegFaellig(ISignierer karte, DateTime jetzt)
        {
            lock (sperre)
            {
                string monat = jetzt.ToString("yyyy-MM", CultureInfo.InvariantCulture);
                // Adding one day moves into the next month only on the last day, so for 31 January
                // the result is February and the check is true.
                bool letzterTag = jetzt.AddDays(1).Month != jetzt.Month;
                // The check opens at 23:50 and lasts to midnight, so a timer has to call this
                // method within those ten minutes.
                if (!stand.Gestartet || stand.Geschlossen || !letzterTag || jetzt.Hour < 23 || jetzt.Minute < 50 || stand.Monatsbeleg == monat)
                    return null;
                bool jahr = jetzt.Month == 12;
                OffenerBeleg beleg = Erstellen(jahr ? "year" : "month", null, null, karte, jetzt);
                if (jahr) Hinweis("Der Jahresbeleg " + jetzt.Year + " wurde erstellt. Bitte ausdrucken, mit der BMF Belegcheck-App prüfen und 7 Jahre aufbewahren.");
                return beleg;
            }
        }

        // Neue Signaturkarte übernehmen; das Zertifikat der alten Karte bleibt für das DEP erhalten.
        public void KarteTauschen(string serie, string zertifikat)
        {
            lock (sperre)
            {
                // Open receipts must be uploaded before a card change, so no unsent receipt
                // carries a serial that is replaced here.
                if (stand.Offen.Count > 0)
                    throw new InvalidOperationException("Es sind noch Belege der alten Karte nicht übertragen.");
                if (stand.Zertifikate == null) stand.Zertifikate = new Dictionary<string, string>();
                if (!string.IsNullOrEmpty(stand.ZertSerie))
                    stand.Zertifikate[stand.ZertSerie] = stand.Zertifikat;
                stand.ZertSerie = serie;
                stand.Zertifikat = zertifikat;
                stand.Speichern();
            }
        }

        // Nach einem Ausfall: sobald die Karte wieder signiert, den Sammelbeleg nachholen (dica.pdf 10.7).
        public OffenerBeleg AusfallBeenden(ISignierer karte, DateTime jetzt)
        {
            lock (sperre)
            {
                // Before the start receipt there is nothing to collect, and after closing no
                // receipt may follow.
                if (stand.AusfallSeit == null || stand.Geschlossen || !stand.Gestartet) return null;
                return Anlegen("collective", new long[5], null, karte, jetzt, true);
            }
        }

        // Legt den Beleg an, signiert ihn und führt ihn als offen, bis der Server ihn bestätigt hat.
        private OffenerBeleg Anlegen(string art, long[] betraege, long? auftragId, ISignierer karte,
            DateTime jetzt, bool nurMitKarte, string auftrag = null, string monat = null)
        {
            // Number, counter and chain value are computed only; the state is changed further
            // down, after signing, so a thrown error leaves it untouched.
            long nummer = stand.Nummer + 1;
            string belegnummer = nummer.ToString(CultureInfo.InvariantCulture);
            // Training receipts leave the turnover counter unchanged, while every other kind,
            // cancellations included, adds the sum of its five amounts.
            long neuerStand = art == "training" ? stand.Umsatz : stand.Umsatz + betraege.Sum();

            // Umsatzzähler: Trainings- und Stornobelege tragen ihr Kennwort,
            // alle anderen den verschlüsselten Zählerstand.
            string schluesselzahl = art == "training" ? RksvCodec.ZaehlerTraining
                : art == "cancellation" ? RksvCodec.ZaehlerStorno : RksvCodec.ZaehlerVerschluesseln(neuerStand, stand.KassenId, belegnummer, stand.Schluessel());

            // Each payload chains to the previous JWS, and the first receipt chains to the till
            // ID.
            string payload = RksvCodec.Payload(stand.KassenId, belegnummer, jetzt, betraege,
                schluesselzahl, stand.ZertSerie, RksvCodec.Verkettung(stand.LetzterJws ?? stand.KassenId));

            string jws;
            bool ausgefallen = false;
            try
            {
                if (karte == null) throw new InvalidOperationException("Keine Signaturkarte verfügbar.");
                jws = RksvCodec.Jws(payload, karte.Signieren(RksvCodec.Hash(payload)));
            }
            catch (Exception ausfall)
            {
                // nurMitKarte returns null without changing any state, so the caller decides
                // whether that is an error.
                if (nurMitKarte) return null;   // Sammelbeleg erst, wenn die Karte wieder da ist
                // Start and closing receipts are never stored as outage receipts.
                if (art == "start" || art == "close")
                    throw new InvalidOperationException("Der " + (art == "start" ? "Start" : "Schluss") + "beleg muss mit der Signaturkarte signiert werden: " + ausfall.Message, ausfall);
                // Sonst: Ausfallbeleg (dica.pdf 10.7) – ein neuer, verketteter Beleg mit der Hilfszeichenfolge,
                // der Beleg ist trotzdem gültig und kann übergeben, gedruckt oder hochgeladen werden.
                jws = RksvCodec.JwsAusgefallen(payload);
                ausgefallen = true;
                // The notice appears only on the first failed receipt of an outage, because
                // AusfallSeit is still null then.
                if (stand.AusfallSeit == null)
                    Hinweis("Signaturkarte ausgefallen (" + ausfall.Message + "). Belege werden als „Sicherheitseinrichtung ausgefallen“ gekennzeichnet. Dauert der Ausfall länger als 48 Stunden, muss er in FinanzOnline gemeldet werden.");
            }
            var beleg = new OffenerBeleg { Uuid = Guid.NewGuid().ToString(), AuftragId = auftragId, Art = art, Jws = jws, Nummer = nummer, Auftrag = auftrag };
            if (monat != null) stand.Monatsbeleg = monat;
            stand.Nummer = nummer;
            stand.Umsatz = neuerStand;
            stand.LetzterJws = jws;
            stand.LetzteZeit = jetzt.ToString(Zeitformat, CultureInfo.InvariantCulture);
            // An outage keeps its first time across further failed receipts, and any signed
            // receipt clears it.
            stand.AusfallSeit = ausgefallen ? (stand.AusfallSeit ?? stand.LetzteZeit) : null;
            if (art == "close") stand.Geschlossen = true;
            // The state is saved before the DEP line is appended, so a crash between the two
            // leaves the receipt in the state but missing from dep.txt.
            stand.Offen.Add(beleg);
            stand.Speichern();
            Kassenstand.DepAnhaengen(jws);
            if (art == "collective")
                Hinweis("Die Signaturkarte arbeitet wieder. Der Sammelbeleg wurde erstellt.");

            return beleg;
        }

        // Offene Belege in Paketen zu 100 an den Server schicken und bestätigte entfernen.
        public int Hochladen(ServerApi api)
        {
            int geschickt = 0;
            while (true)
            {
                List<OffenerBeleg> liste;
                // Only the copy is taken under the lock; the network call runs outside it so new
                // receipts are not blocked during the upload.
                lock (sperre) liste = stand.Offen.OrderBy(delegate(OffenerBeleg b) { return b.Nummer; }).Take(100).ToList();
                if (liste.Count == 0) return geschickt;
                try
                {
                    Dictionary<string, object> antwort = api.Hochladen(liste);
                    geschickt += Entfernen(antwort);
                }
                catch (ServerFehler fehler)
                {
                    // Bestätigte Teile entfernen; ist ein abgelehnter Offline-Verkauf die Ursache,
                    // die Bestellung abtrennen und weitersenden.
                    if (fehler.Antwort != null) geschickt += Entfernen(fehler.Antwort);
                    // A detached order changes the next batch, so the loop sends again; any other
                    // server error ends the upload with the confirmed part already removed.
                    if (BestellungAbtrennen(fehler)) continue;
                    throw;
                }
            }
        }

        // Lehnt der Server den Offline-Verkauf zu einem Beleg ab, wird die Bestellung vom Beleg
        // abgetrennt – sonst blockiert sie die Übertragung. Sie bleibt in offline-fehler.txt erhalten.
        private bool BestellungAbtrennen(ServerFehler f)
        {
            // Only a 422 whose message names an offline sale and whose error names a device_uuid
            // leads to detaching.
            if (f.Status != 422 || !f.Message.Contains("Offline-Verkauf")) return false;
            object a;
            if (f.Antwort == null || !f.Antwort.TryGetValue("error", out a)
                || !(a is Dictionary<string, object>) || !((Dictionary<string, object>)a).ContainsKey("device_uuid"))
                return false;
            lock (sperre)
            {
                // Only a receipt that still carries an order qualifies, so the same receipt cannot
                // be detached twice and the loop in Hochladen cannot repeat forever.
                OffenerBeleg b = stand.Offen.FirstOrDefault(delegate(OffenerBeleg x) { return x.Uuid == (string)((Dictionary<string, object>)a)["device_uuid"] && x.Auftrag != null; });
                if (b == null) return false;

                // Die abgetrennte Bestellung darf nicht verloren gehen: sie landet im Protokoll.
                System.IO.File.AppendAllText(System.IO.Path.Combine(Kassenstand.Ordner, "offline-fehler.txt"),
                    DateTime.Now.ToString("s") + "  Beleg " + b.Nummer + ": " + f.Message + "\r\n" + b.Auftrag + "\r\n\r\n");
                // The receipt itself stays open and is sent again in the next batch without its
                // order.
                b.Auftrag = null;
                stand.Speichern();
                Hinweis("Offline-Verkauf zu Beleg Nr. " + b.Nummer + " wurde vom Server abgelehnt (" + f.Message +
                    "). Der Beleg ist übertragen, die Bestellung bitte im Restaurant-Panel nacherfassen.");
                return true;
            }
        }

        // Entfernt die vom Server bestätigten Belege anhand ihrer Geräte-UUID.
        private int Entfernen(Dictionary<string, object> antwort)
        {
            object angenommen;
            if (!antwort.TryGetValue("accepted", out angenommen) || !(angenommen is System.Collections.ArrayList)) return 0;
            HashSet<string> uuids = new HashSet<string>();
            // Each accepted entry must be a dictionary with a device_uuid, otherwise the cast or
            // lookup throws.
            foreach (Dictionary<string, object> b in (System.Collections.ArrayList)angenommen)
                uuids.Add((string)b["device_uuid"]);
            if (uuids.Count == 0) return 0;
            lock (sperre)
            {
                stand.Offen.RemoveAll(delegate(OffenerBeleg b) { return uuids.Contains(b.Uuid); });
                stand.Speichern();
            }
            // The count is of the UUIDs the server confirmed, which can differ from how many open
            // receipts were actually removed.
            return uuids.Count;
        }

        public bool InArbeit(long auftragId)
        {
            lock (sperre)
                return stand.Offen.Any(delegate(OffenerBeleg b) { return b.AuftragId == auftragId && b.AuftragId.HasValue; });
        }

        // Vergleicht den Endstand mit dem Server und liefert bei Abweichung eine Meldung.
        public string Abgleichen(Dictionary<string, object> server)
        {
            lock (sperre)
            {
                long srvNr = Convert.ToInt64(server["last_sequence"]);
                if (srvNr == stand.Nummer) return null;
                if (srvNr > stand.Nummer)
                {
                    // Taking over the server's state while receipts are open would give their
                    // numbers twice, so it is refused.
                    if (stand.Offen.Count > 0)
                        return "Der Server hat mehr Belege (" + srvNr + ") als diese Kasse (" + stand.Nummer + "), es sind aber noch Belege offen. Bitte Zalmeza kontaktieren.";
                    // Der Server ist weiter und hier ist nichts offen: Endstand des Servers übernehmen.
                    stand.Nummer = srvNr;
                    stand.Umsatz = Convert.ToInt64(server["turnover_cents"]);
                    stand.LetzterJws = (string)server["last_jws"];
                    stand.LetzteZeit = (string)server["last_signed_at"];
                    stand.Geschlossen = ((string)server["status"]) == "closed";
                    stand.AusfallSeit = ((string)server["status"]) == "outage" ? stand.LetzteZeit : null;
                    stand.Speichern();
                    return null;
                }
                // A till ahead of the server is fine only if its lowest open receipt directly
                // follows the server's last number, for example server 41 with open receipts from
                // 42.
                bool nurNachholen = stand.Offen.Count > 0 && stand.Offen.Min(delegate(OffenerBeleg b) { return b.Nummer; }) == srvNr + 1;
                return nurNachholen ? null :
                    "Belegnummern von Kasse (" + stand.Nummer + ") und Server (" + srvNr + ") passen nicht zusammen. Bitte Zalmeza kontaktieren.";
            }
        }
    }
}
