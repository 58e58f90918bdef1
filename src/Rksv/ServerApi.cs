/*
 * Wraps the server's POS endpoints under /api/v1/pos/ as blocking JSON calls that return the
 * parsed response as nested dictionaries. Every public method goes through Senden, which adds the
 * device secret or a bearer token, serializes the body and waits with a per-call timeout. A 2xx
 * reply with parseable JSON is returned as is. Timeouts, 5xx and 429 become HttpRequestException,
 * and every other status becomes ServerFehler with the status and the parsed body. Koppeln works
 * without a secret and uses a pairing token instead, while instance calls send the secret from the
 * constructor.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Web.Script.Serialization;

namespace TalnoTor.Rksv
{
    /// <summary>Fehlerantwort des Servers (HTTP 4xx).</summary>
    public class ServerFehler : Exception
    {
        /// <summary>
        /// Status is the HTTP status code; Antwort is the parsed JSON body, or null if the body
        /// could not be parsed.
        /// </summary>
        public int Status { get; private set; }
        public Dictionary<string, object> Antwort { get; private set; }
        public ServerFehler(int status, string text, Dictionary<string, object> antwort) : base(text) { Status = status; Antwort = antwort; }
    }

    /// <summary>
    /// Die POS-Schnittstelle des Servers: Kopplung, Stand, Zertifikat, DEP, Aufträge und Belege.
    /// </summary>
    public class ServerApi
    {
        private static readonly HttpClient http;
        /// <summary>
        /// A single serializer is shared by all instances, and MaxJsonLength is raised to 64 MiB so
        /// large replies such as the DEP can still be deserialized.
        /// </summary>
        private static readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = 64 * 1024 * 1024 };
        static ServerApi()
        {
            // TLS 1.2 zusätzlich erlauben.
            System.Net.ServicePointManager.SecurityProtocol |= System.Net.SecurityProtocolType.Tls12;
            // The client-wide timeout is disabled because each request in Senden is cancelled by
            // its own CancellationTokenSource instead.
            http = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };
            http.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            // The User-Agent carries the assembly version.
            http.DefaultRequestHeaders.UserAgent.ParseAdd("TalnoTor/" + typeof(ServerApi).Assembly.GetName().Version);
        }

        private readonly string basis, geheimnis;
        public ServerApi(string server, string geheimnis) { this.basis = server.TrimEnd('/') + "/api/v1/pos/"; this.geheimnis = geheimnis; }

        /// <summary>Das Gerät mit dem Kopplungs-Token beim Server anmelden.</summary>
        public static Dictionary<string, object> Koppeln(string server, string token, string geraet)
        {
            // A null secret means no X-Rksv-Secret header is sent, and the pairing token goes out
            // as a Bearer header. The whole response is returned, not just its "data" part.
            return new ServerApi(server, null).Senden(HttpMethod.Post, "rksv/pair", new Dictionary<string, object> { { "device_name", geraet } }, token, 20);
        }

        /// <summary>Stand der Registrierkasse beim Server holen.</summary>
        public Dictionary<string, object> Stand() { return Daten(Senden(HttpMethod.Get, "rksv/register", null, null, 20)); }

        public Dictionary<string, object> ZertifikatMelden(string certB64, bool tausch = false)
        {
            Dictionary<string, object> b = new Dictionary<string, object> { { "cert", certB64 } };
            // The "swap" key is only sent when tausch is true.
            if (tausch) b["swap"] = true;
            return Daten(Senden(HttpMethod.Post, "rksv/certificate", b, null, 20));
        }

        /// <summary>Das DEP dieses Gerätes in der Datenform des Servers.</summary>
        public Dictionary<string, object> Dep()
        {
            // The DEP call gets a 180-second timeout and reads the top-level "dep" key rather than
            // "data"; the cast throws if that key holds something else.
            return (Dictionary<string, object>)Senden(HttpMethod.Get, "rksv/register/dep", null, null, 180)["dep"];
        }

        /// <summary>Ausstehende Signaturaufträge holen.</summary>
        public List<Dictionary<string, object>> Auftraege()
        {
            Dictionary<string, object> r = Senden(HttpMethod.Get, "rksv/jobs", null, null, 20);
            List<Dictionary<string, object>> l = new List<Dictionary<string, object>>();
            // JavaScriptSerializer turns a JSON array into an ArrayList, and each element is
            // expected to be an object, which arrives as a dictionary.
            foreach (object o in (System.Collections.ArrayList)r["data"]) l.Add((Dictionary<string, object>)o);
            return l;
        }

        /// <summary>Eine Charge offener Belege hochladen.</summary>
        public Dictionary<string, object> Hochladen(IList<OffenerBeleg> belege)
        {
            List<object> liste = new List<object>();
            foreach (OffenerBeleg b in belege)
            {
                Dictionary<string, object> d = new Dictionary<string, object> {
                    { "device_uuid", b.Uuid }, { "receipt_id", b.AuftragId }, { "type", b.Art }, { "jws", b.Jws } };
                // The order, stored as JSON text, is parsed back so it is embedded as nested JSON
                // and not as a quoted string.
                if (b.Auftrag != null) d["order"] = json.DeserializeObject(b.Auftrag);
                liste.Add(d);
            }
            return Senden(HttpMethod.Post, "rksv/receipts", new Dictionary<string, object> { { "receipts", liste } }, null, 20);
        }

        /// <summary>
        /// Unwraps the "data" envelope and throws KeyNotFoundException if it is absent.
        /// </summary>
        private static Dictionary<string, object> Daten(Dictionary<string, object> r) { return (Dictionary<string, object>)r["data"]; }

        private Dictionary<string, object> Senden(HttpMethod methode, string pfad, object body, string token, int sekunden = 20)
        {
            using (HttpRequestMessage req = new HttpRequestMessage(methode, basis + pfad))
            using (CancellationTokenSource to = new CancellationTokenSource(TimeSpan.FromSeconds(sekunden)))
            {
                if (geheimnis != null) req.Headers.Add("X-Rksv-Secret", geheimnis);
                if (token != null) req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                if (body != null) req.Content = new StringContent(json.Serialize(body), System.Text.Encoding.UTF8, "application/json");
                HttpResponseMessage resp;
                // Blocks the calling thread; a cancellation caused by the per-call timeout becomes
                // HttpRequestException, so callers treat it like a network failure.
                try { resp = http.SendAsync(req, to.Token).GetAwaiter().GetResult(); }
                catch (OperationCanceledException) { throw new HttpRequestException("Zeitüberschreitung bei der Verbindung zu Selvoto."); }
                using (resp)
                {
                    string text = resp.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                    Dictionary<string, object> daten = null;
                    // A body that cannot be parsed leaves daten null, so even a 2xx reply without
                    // a JSON object falls through to ServerFehler.
                    try { daten = json.Deserialize<Dictionary<string, object>>(text); } catch { }
                    int status = (int)resp.StatusCode;
                    if (status >= 200 && status < 300 && daten != null) return daten;
                    // 5xx and 429 are reported as HttpRequestException and not as ServerFehler.
                    if (status >= 500 || status == 429)
                        throw new HttpRequestException("Server antwortet mit " + status + ".");
                    // For example, 422 with {"error":{"message":"x"}} gives ServerFehler(422, "x",
                    // body); without any message the text names the status.
                    throw new ServerFehler(status, Meldung(daten) ?? ("Server antwortet mit " + status + "."), daten);
                }
            }
        }

        /// <summary>
        /// Prefers error.message, then a top-level message; values that are not strings give null.
        /// </summary>
        private static string Meldung(Dictionary<string, object> daten)
        {
            if (daten == null) return null;
            object fehler, text;
            if (daten.TryGetValue("error", out fehler) && fehler is Dictionary<string, object>
                && ((Dictionary<string, object>)fehler).TryGetValue("message", out text))
                return text as string;
            object meldung;
            if (!daten.TryGetValue("message", out meldung)) return null;
            return meldung as string;
        }
    }
}
