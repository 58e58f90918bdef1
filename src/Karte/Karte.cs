/*
 * Signs transaction hashes with a smart card through the Windows PC/SC API. Kartensignierer keeps
 * one open Signaturkarte and the accepted PIN behind a lock. On connect it compares the card's
 * certificate serial with the expected one, and it reconnects once when a card error occurs.
 * Signaturkarte finds the first reader whose card ATR it recognizes and selects the signature
 * application. It then reads the certificate and verifies the PIN before each signature, and all
 * of this goes as APDUs through Senden and Roh. Failures surface as KartenFehler or PinFehler,
 * whose messages are shown to the user.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using TalnoTor.Rksv;

namespace TalnoTor.Karte {
    // Signierer über eine A-Trust-Registrierkassenkarte, angesprochen über den
    // Windows-Smartcard-Dienst (PC/SC-API winscard.dll).
    public sealed class Kartensignierer : ISignierer, IDisposable {
        /// <summary>
        /// When null, any recognized card is accepted; otherwise Verbinden compares it
        /// case-insensitively with the certificate serial.
        /// </summary>
        private readonly string erwarteteSerie;
        /// <summary>
        /// Open connection reused across calls until Trennen disposes it after an error or in
        /// Dispose.
        /// </summary>
        private Signaturkarte karte;
        /// <summary>
        /// Stored only after the card accepted it; cleared on a PinFehler, so Signieren refuses
        /// until PinSetzen succeeds again.
        /// </summary>
        private string pin;
        /// <summary>
        /// Serializes all card access, since PinSetzen, Signieren, Pruefen and Dispose share one
        /// card handle.
        /// </summary>
        private readonly object sperre = new object();

        public Kartensignierer(string erwarteteSerie) { this.erwarteteSerie = erwarteteSerie; }

        /// <summary>
        /// Set by the last failed signing step and cleared on success; Signieren uses it as its
        /// message while no PIN is stored.
        /// </summary>
        public string LetzterFehler { get; private set; }
        public bool HatPin { get { return pin != null; } }

        // Gibt den genauen Fehlertext zurück (falscher PIN mit Restversuchen,
        // Karte gesperrt, kein Leser) – der Aufrufer zeigt ihn statt Raten.
        public string PinSetzen(string neuerPin) {
            // Returns null on success. A wrong PIN leaves the previously stored PIN unchanged, and
            // any exception also drops the connection so the next call reconnects.
            lock (sperre) {
                try {
                    var k = Verbinden();
                    int rest;
                    if (!k.PinPruefen(neuerPin, out rest))
                        return rest >= 0 ? "Falscher PIN – noch " + rest + " Versuch(e) bis zur Sperre." : "Falscher PIN.";
                    pin = neuerPin; LetzterFehler = null; return null;
                } catch (Exception e) { Trennen(); return e.Message; }
            }
        }

        // Eine Transaktion signieren. Bei Kartenfehlern einmal neu verbinden –
        // der PIN überlebt die Sitzung (er wird je Aufruf nachgewiesen).
        public byte[] Signieren(byte[] sha256) {
            lock (sperre) {
                // LetzterFehler is preferred so the caller learns why the PIN was cleared, for
                // example after a wrong PIN.
                if (pin == null) throw new KartenFehler(LetzterFehler ?? "Der PIN der Signaturkarte wurde noch nicht eingegeben.");
                // At most two attempts: if attempt 0 fails with a card error, the connection is
                // dropped and attempt 1 reconnects; a second failure is rethrown.
                for (int versuch = 0; ; versuch++) {
                    try {
                        var s = Verbinden().Signieren(pin, sha256);
                        LetzterFehler = null;
                        return s;
                    }
                    catch (PinFehler e) { pin = null; LetzterFehler = e.Message; throw; }
                    catch (KartenFehler e) {
                        Trennen();
                        LetzterFehler = e.Message;
                        if (versuch >= 1) throw;
                    }
                }
            }
        }

        // Liefert, ohne den PIN anzurühren, eine Fehlermeldung wenn keine passende
        // Karte erreichbar ist – für die Kassen-Statusanzeige.
        public string Pruefen() {
            lock (sperre) {
                // With an open connection, only the ATR is re-read; otherwise a full Verbinden
                // runs, which also reads the certificate and checks the serial.
                try { if (karte != null) karte.Anwesend(); else Verbinden(); return null; }
                catch (Exception e) { Trennen(); return e.Message; }
            }
        }

        private Signaturkarte Verbinden() {
            if (karte != null) return karte;
            // Jede Karte gehört fest zu ihrer registrierten Seriennummer. Steckt
            // eine andere im Leser, wird das hier erklärt.
            var k = Signaturkarte.Oeffnen(null);
            // A foreign card or a serial that cannot be read releases the opened card before the
            // error is passed on.
            try {
                if (erwarteteSerie != null
                    && !string.Equals(k.Seriennummer(), erwarteteSerie, StringComparison.OrdinalIgnoreCase)) {
                    // This second call reuses the certificate already cached in the card object.
                    var gesteckt = k.Seriennummer();
                    throw new KartenFehler("Im Leser steckt eine andere Signaturkarte (" + gesteckt
                        + ") als die gemeldete (" + erwarteteSerie + "). Neue Karte? ☰ Registrierkasse → Signaturkarte tauschen");
                }
            } catch { k.Dispose(); throw; }
            // Kept only after the serial matched, so a card with another serial is never held
            // open.
            return karte = k;
        }
        /// <summary>
        /// Disposing releases both the card handle and the PC/SC context of that Signaturkarte.
        /// </summary>
        private void Trennen() { if (karte != null) { karte.Dispose(); karte = null; } }

        public void Dispose() {
            // Also clears the PIN, so signing needs a new PinSetzen afterwards.
            lock (sperre) { Trennen(); pin = null; }
        }
    }

    // Zugriff auf die Signaturkarte über den Windows-Smartcard-Dienst (PC/SC).
    // Erkannt werden drei Kartenfamilien: ACOS-ID, CardOS 5.3 und die alte ACOS.
    public sealed class Signaturkarte : IDisposable {
        /// <summary>
        /// Each PC/SC function returns 0 on success and an error code otherwise, which Pruefe and
        /// Text turn into messages.
        /// </summary>
        [DllImport("winscard.dll")] static extern int SCardEstablishContext(int scope, IntPtr r1, IntPtr r2, out IntPtr ctx);
        [DllImport("winscard.dll")] static extern int SCardReleaseContext(IntPtr ctx);
        /// <summary>
        /// Leserliste calls this twice: first with a null buffer to get the length in characters,
        /// then to fill the buffer.
        /// </summary>
        [DllImport("winscard.dll", CharSet = CharSet.Unicode)] static extern int SCardListReaders(IntPtr ctx, string groups, char[] readers, ref int len);
        [DllImport("winscard.dll", CharSet = CharSet.Unicode)] static extern int SCardConnect(IntPtr ctx, string reader, int share, int protocols, out IntPtr card, out int protocol);
        [DllImport("winscard.dll")] static extern int SCardDisconnect(IntPtr card, int disposition);
        [DllImport("winscard.dll", CharSet = CharSet.Unicode)] static extern int SCardStatus(IntPtr card, char[] name, ref int nameLen, out int state, out int protocol, byte[] atr, ref int atrLen);
        /// <summary>
        /// recv is passed as IntPtr.Zero, so no receive protocol header is requested.
        /// </summary>
        [DllImport("winscard.dll")] static extern int SCardTransmit(IntPtr card, ref SCARD_IO_REQUEST send, byte[] apdu, int apduLen, IntPtr recv, byte[] resp, ref int respLen);

        /// <summary>
        /// Shared mode leaves the reader usable for other programs; either T=0 or T=1 is accepted.
        /// </summary>
        const int SCARD_SHARE_SHARED = 2, SCARD_PROTOCOL_T0 = 1, SCARD_PROTOCOL_T1 = 2, SCARD_LEAVE_CARD = 0;
        const int SCARD_E_NO_READERS_AVAILABLE = unchecked((int)0x8010002E), SCARD_E_NO_SMARTCARD = unchecked((int)0x8010000C), SCARD_W_REMOVED_CARD = unchecked((int)0x80100069);

        /// <summary>
        /// Both handles are IntPtr.Zero when not held; Dispose releases whichever is set.
        /// </summary>
        private IntPtr kontext;
        private IntPtr karte;
        private int protokoll;
        /// <summary>
        /// Certificate bytes cached by Zertifikat after the first successful read.
        /// </summary>
        private byte[] zertifikat;

        public string Leser { get; private set; }
        public string Atr { get; private set; }
        /// <summary>
        /// Set by Erkennen when the ATR equals one listed in ATR_VERALTET; such a card is still
        /// recognized and used.
        /// </summary>
        public bool Veraltet { get; private set; }

        public string Kartentyp {
            // Any type other than AcosId and CardOs53 is reported as the old ACOS.
            get { return typ == Typ.AcosId ? "ACOS-ID" : typ == Typ.CardOs53 ? "CardOS 5.3" : "ACOS (alt)"; }
        }

        public static List<string> LeserListe() {
            IntPtr ctx;
            // The context serves only this listing and is released in every case.
            Pruefe(SCardEstablishContext(0, IntPtr.Zero, IntPtr.Zero, out ctx), "Smartcard-Dienst nicht verfügbar");
            try { return Leserliste(ctx); } finally { SCardReleaseContext(ctx); }
        }

        private static List<string> Leserliste(IntPtr ctx) {
            var liste = new List<string>();
            int len = 0;
            int rc = SCardListReaders(ctx, null, null, ref len);
            // No readers is not an error here: an empty list comes back, and Oeffnen reports it.
            if (rc == SCARD_E_NO_READERS_AVAILABLE) return liste;
            Pruefe(rc, "Kartenleser konnten nicht gelesen werden");
            var puffer = new char[len];
            Pruefe(SCardListReaders(ctx, null, puffer, ref len), "Kartenleser konnten nicht gelesen werden");
            // The buffer holds NUL-separated names ending in an extra NUL, so empty parts are
            // skipped.
            foreach (var n in new string(puffer, 0, len).Split(new char[] { '\0' }))
                if (n.Length > 0) liste.Add(n);
            return liste;
        }

        // Öffnet den ersten Leser mit passender Karte – oder den gewünschten.
        public static Signaturkarte Oeffnen(string leser) {
            // k is disposed on any exception, which releases the context and any connected handle.
            var k = new Signaturkarte();
            try {
                Pruefe(SCardEstablishContext(0, IntPtr.Zero, IntPtr.Zero, out k.kontext), "Smartcard-Dienst nicht verfügbar");
                var alleLeser = Leserliste(k.kontext);
                if (alleLeser.Count == 0) throw new KartenFehler("Kein Kartenleser angeschlossen.");
                string fehlgrund = null;
                foreach (var n in alleLeser) {
                    // A null leser tries every reader in list order; otherwise only the named one
                    // is tried.
                    if (leser != null && n != leser) continue;
                    IntPtr h; int prot;
                    int rc = SCardConnect(k.kontext, n, SCARD_SHARE_SHARED, SCARD_PROTOCOL_T0 | SCARD_PROTOCOL_T1, out h, out prot);
                    // A failure only records its reason and moves on, so a card in a later reader
                    // can still be found; the last reason is the one reported.
                    if (rc != 0) { fehlgrund = rc == SCARD_E_NO_SMARTCARD || rc == SCARD_W_REMOVED_CARD ? "Keine Karte im Leser „" + n + "“." : Text(rc); continue; }
                    k.karte = h; k.protokoll = prot; k.Leser = n;
                    k.Atr = k.LeseAtr();
                    // Returns the first card whose ATR is recognized and whose application
                    // selection succeeds.
                    if (k.Erkennen()) return k;
                    fehlgrund = "Die Karte im Leser „" + n + "“ ist keine A-Trust-Registrierkassenkarte (ATR " + k.Atr + ").";
                    // The rejected card is disconnected and the handle reset, so Dispose does not
                    // disconnect it again.
                    SCardDisconnect(h, SCARD_LEAVE_CARD); k.karte = IntPtr.Zero;
                }
                // If leser matched no listed reader, fehlgrund stays null and the not-found
                // message is used.
                throw new KartenFehler(fehlgrund ?? "Kartenleser „" + leser + "“ nicht gefunden.");
            } catch { k.Dispose(); throw; }
        }

        // Kartenfamilie aus dem ATR bestimmen und die Signatur-Anwendung auswählen.
        private bool Erkennen() {
            // Hex produces uppercase, so these strings and the prefixes below must be uppercase
            // too.
            Veraltet = Array.IndexOf(ATR_VERALTET, Atr) >= 0;
            // Je Kartenfamilie: AID ausgewählt und Selektion geglückt.
            if (Atr.StartsWith("3BBF11008131FE45455041") || Atr.StartsWith("3BBF11008131FE454D4341")) {
                // typ must be set here because DfSig, EfZert, PinReferenz, PinBlock and Signieren
                // branch on it.
                typ = Typ.Acos;               // alte ACOS
                // Selection counts as successful only with status 9000; response data is ignored.
                return Senden(Apdu(0x00, 0xA4, 0x04, 0x0C, AID_SIG_ALT)).Sw == 0x9000;
            }
            // Checked in order, so the CardOS prefixes win before the broader check for ACOS-ID.
            if (Atr.StartsWith("3BDF18008131FE58803190") || Atr.StartsWith("3BDF18008131FE588031B05202046405C903AC73B7B1D422")) typ = Typ.CardOs53;
            else if (Atr.StartsWith("3BDF") && Atr.Contains("AC73D622C0")) typ = Typ.AcosId;
            else return false;
            // CardOS 5.3 and ACOS-ID select the same application.
            return Senden(Apdu(0x00, 0xA4, 0x04, 0x0C, AID_SIG_NEU)).Sw == 0x9000;
        }

        public void Anwesend() { LeseAtr(); }   // Fehler = Karte weg/gestört

        private string LeseAtr() {
            // SCardStatus replaces atrLen with the ATR's actual length, which is then used to trim
            // the buffer.
            int nameLen = 0, state, proto, atrLen = 36;
            byte[] atr = new byte[36];
            Pruefe(SCardStatus(karte, null, ref nameLen, out state, out proto, atr, ref atrLen), "Karte nicht lesbar");
            var r = new byte[atrLen];
            Array.Copy(atr, r, atrLen);
            return Hex(r);
        }

        // ---------------- Zertifikat ----------------

        private static readonly byte[] MF = { 0x3F, 0x00 }, AID_SIG_NEU = { 0xD0, 0x40, 0x00, 0x00, 0x22, 0x00, 0x01 };
        private static readonly byte[] AID_SIG_ALT = { 0xA0, 0x00, 0x00, 0x01, 0x18, 0x45, 0x43 };
        private static readonly string[] ATR_VERALTET = {
            "3BDF96FF910131FE4680319052410264050200AC73D622C017",
            "3BDF18FF910131FE4680319052410264050200AC73D622C099",
            "3BDF97008131FE4680319052410364050201AC73D622C0F8"
        };

        enum Typ { AcosId, CardOs53, Acos }
        Typ typ;
        /// <summary>
        /// Both file IDs depend on typ, so they are only meaningful after Erkennen has run.
        /// </summary>
        byte[] DfSig { get { return typ == Typ.Acos ? new byte[] { 0xDF, 0x70 } : new byte[] { 0xDF, 0x01 }; } }
        byte[] EfZert { get { return typ == Typ.Acos ? new byte[] { 0xC0, 0x02 } : new byte[] { 0xC0, 0x00 }; } }
        /// <summary>
        /// Sent by Vorbereiten, only for the old ACOS.
        /// </summary>
        static readonly byte[] MSE_ALT = { 0x84, 0x01, 0x88, 0x80, 0x01, 0x44 };    // MSE:Set alt

        // Das Signaturzertifikat gestückelt lesen, die Länge steht im DER-Kopf.
        public byte[] Zertifikat() {
            // Read once per card object; Seriennummer and Kartensignierer.Verbinden rely on this
            // cache.
            if (zertifikat != null) return zertifikat;
            Waehle(MF); Waehle(DfSig); Waehle(EfZert);
            using (var ms = new MemoryStream()) {
                int laenge = -1;
                // Reads 256-byte blocks, with the offset split into P1 and P2 and Le 0x00 for a
                // full block, up to offset 0x8000.
                for (int i = 0; i < 0x8000; i += 0x100) {
                    var an = Senden(Apdu(0x00, 0xB0, (byte)(i >> 8), (byte)i, null, 0x00));
                    if (an.Sw != 0x9000 && an.Sw != 0x6282) break;   // 6282 = Dateiende
                    ms.Write(an.Daten, 0, an.Daten.Length);
                    // Once four bytes are in, the total length is taken from the DER header and
                    // kept for the remaining blocks.
                    if (laenge < 0 && ms.Length >= 4) laenge = DerLaenge(ms.ToArray());
                    // Stops when the declared length is reached, at end of file, or on a block
                    // shorter than 256 bytes.
                    if ((laenge > 0 && ms.Length >= laenge) || an.Sw == 0x6282 || an.Daten.Length < 0x100) break;
                }
                var alles = ms.ToArray();
                // A header that is not a SEQUENCE gives laenge 0 and also ends here with an error.
                if (laenge <= 0 || alles.Length < laenge) throw new KartenFehler("Das Zertifikat der Karte konnte nicht gelesen werden.");
                // Bytes after the DER structure are cut off.
                zertifikat = new byte[laenge];
                Array.Copy(alles, zertifikat, laenge);
                return zertifikat;
            }
        }

        // Die Seriennummer des Kartenzertifikats als Hex-Folge ohne führende Nullen.
        public string Seriennummer() {
            // Leading zeros are removed, so a serial of 00A1B2 becomes A1B2, and an all-zero
            // serial becomes 0.
            var s = new X509Certificate2(Zertifikat()).SerialNumber.TrimStart('0');
            return s.Length == 0 ? "0" : s;
        }

        /// <summary>
        /// Total size of a DER SEQUENCE: short form 30 45 gives 2 + 0x45 = 71; long form 30 82 05
        /// 1A gives 2 + 2 + 0x051A = 1310; any other first byte gives 0.
        /// </summary>
        private static int DerLaenge(byte[] b) {
            if (b[0] != 0x30) return 0;
            if (b[1] < 0x80) return 2 + b[1];
            int n = b[1] & 0x7F, l = 0;
            for (int i = 0; i < n; i++) l = (l << 8) | b[2 + i];
            return 2 + n + l;
        }

        // ---------------- PIN ----------------

        public bool PinPruefen(string pin, out int restVersuche) {
            // Reselects MF and the signature DF before every verification, so callers need no
            // prior selection.
            Vorbereiten();
            var an = Senden(Apdu(0x00, 0x20, 0x00, PinReferenz, PinBlock(pin)));
            // A 63Cx status carries the remaining attempts in the low nibble, so 63C2 gives 2; any
            // other status gives -1.
            restVersuche = (an.Sw & 0xFFF0) == 0x63C0 ? an.Sw & 0x0F : -1;
            if (an.Sw == 0x9000) return true;
            // This is a plain KartenFehler, not a PinFehler, so Kartensignierer.Signieren keeps
            // the stored PIN and reconnects once.
            if (an.Sw == 0x6983) throw new KartenFehler("Der PIN der Signaturkarte ist gesperrt. Bitte mit dem a.sign Client entsperren (PUK).");
            if ((an.Sw & 0xFFF0) == 0x63C0) return false;
            throw new KartenFehler("PIN-Prüfung fehlgeschlagen (" + an.Sw.ToString("X4") + ").");
        }

        // Transaktions-Signatur über den SHA-256-Hash: PIN prüfen, dann
        // PSO: Compute Digital Signature; die Karte liefert 64 Byte.
        // Alte ACOS: Hash zuerst übergeben, dann die Signatur anfordern.
        public byte[] Signieren(string pin, byte[] sha256) {
            // Only a 32-byte hash is accepted.
            if (sha256 == null || sha256.Length != 32) throw new ArgumentException("SHA-256-Hash erwartet");
            int rest;
            // The PIN is verified before every signature, so it has to be supplied on each call.
            if (!PinPruefen(pin, out rest)) throw new PinFehler(rest);
            Antwort an;
            if (typ == Typ.Acos) {
                // Old ACOS receives the hash in a separate command and then gets a signature
                // request without data; the other families send the hash with Le 0x40 in one
                // command.
                Ok(Senden(Apdu(0x00, 0x2A, 0x90, 0x81, sha256)), "Hash übergeben");
                an = Senden(Apdu(0x00, 0x2A, 0x9E, 0x9A, null, 0x00));
            } else {
                an = Senden(Apdu(0x00, 0x2A, 0x9E, 0x9A, sha256, 0x40));
            }
            Ok(an, "Signieren");
            // Any result other than 64 bytes is rejected.
            if (an.Daten.Length != 64) throw new KartenFehler("Unerwartete Signaturlänge " + an.Daten.Length + ".");
            return an.Daten;
        }

        private void Vorbereiten() {
            Waehle(MF); Waehle(DfSig);
            if (typ == Typ.Acos) Ok(Senden(Apdu(0x00, 0x22, 0x41, 0xB6, MSE_ALT)), "MSE");
        }

        // PIN-Referenz: 8A bei ACOS-ID, sonst 81.
        byte PinReferenz { get { return typ != Typ.AcosId ? (byte)0x81 : (byte)0x8A; } }

        byte[] PinBlock(string pin) {
            // Format errors throw PinFehler with -1, so Kartensignierer.Signieren clears the
            // stored PIN just as for a wrong PIN.
            if (pin == null || (pin.Length != 4 && pin.Length != 6)) throw new PinFehler(-1, "Der PIN muss 4 oder 6 Ziffern haben.");
            foreach (var c in pin) if (c < '0' || c > '9') throw new PinFehler(-1, "Der PIN darf nur Ziffern enthalten.");
            var b = new byte[8];
            // Old ACOS uses the digits as ASCII, zero-padded to 8 bytes: 1234 gives 31 32 33 34 00
            // 00 00 00.
            if (typ == Typ.Acos) { for (int i = 0; i < pin.Length; i++) b[i] = (byte)pin[i]; return b; }
            // PIN-Block Format 2 (2L, Ziffern als Nibbles, Rest mit F aufgefüllt)
            for (int i = 0; i < 8; i++) b[i] = 0xFF;
            // Control nibble 2 plus the length: 4 digits give 0x24, and 6 give 0x26.
            b[0] = (byte)(0x20 | pin.Length);
            for (int i = 0; i < pin.Length; i++) {
                int v = pin[i] - '0';
                int k = 1 + i / 2;
                // An even digit index fills the high nibble with low nibble F, and an odd index
                // replaces that F; 1234 yields 24 12 34 FF FF FF FF FF.
                b[k] = (i % 2 == 0) ? (byte)((v << 4) | 0x0F) : (byte)((b[k] & 0xF0) | v);
            }
            return b;
        }

        // ---------------- APDUs ----------------

        private void Waehle(byte[] fid) { Ok(Senden(Apdu(0x00, 0xA4, 0x00, 0x0C, fid)), "Datei " + Hex(fid) + " wählen"); }
        /// <summary>
        /// Any status other than 9000 throws, naming the step and the status in hex.
        /// </summary>
        private static void Ok(Antwort an, string was) { if (an.Sw != 0x9000) throw new KartenFehler(was + " fehlgeschlagen (Status " + an.Sw.ToString("X4") + ")."); }

        /// <summary>
        /// Lc and Le take one byte each, so data must stay within 255 bytes and le within 0 to 255;
        /// a negative le omits Le.
        /// </summary>
        private static byte[] Apdu(byte cla, byte ins, byte p1, byte p2, byte[] daten, int le = -1) {
            var b = new List<byte> { cla, ins, p1, p2 };
            if (daten != null) { b.Add((byte)daten.Length); b.AddRange(daten); }
            if (le >= 0) b.Add((byte)le);
            return b.ToArray();
        }

        /// <summary>
        /// Daten is the response without its last two bytes, and Sw is those two bytes as one
        /// number, so 90 00 gives 0x9000.
        /// </summary>
        struct Antwort { public byte[] Daten; public int Sw; }

        // Bei 6Cxx mit korrigierter Länge wiederholen, bei 61xx die restlichen
        // Daten per GET RESPONSE nachholen.
        private Antwort Senden(byte[] apdu) {
            var a = Roh(apdu);
            // On 6Cxx, the last byte of the caller's array is overwritten with xx and the command
            // is sent again.
            if (a.Sw >> 8 == 0x6C) { apdu[apdu.Length - 1] = (byte)(a.Sw & 0xFF); a = Roh(apdu); }
            var gesamt = new List<byte>(a.Daten);
            // On 61xx, GET RESPONSE fetches xx more bytes, which are appended until another status
            // arrives; that final status is returned.
            while (a.Sw >> 8 == 0x61) {
                a = Roh(new byte[] { 0x00, 0xC0, 0x00, 0x00, (byte)(a.Sw & 0xFF) });
                gesamt.AddRange(a.Daten);
            }
            a.Daten = gesamt.ToArray();
            return a;
        }

        [StructLayout(LayoutKind.Sequential)]
        struct SCARD_IO_REQUEST { public int dwProtocol; public int cbPciLength; }

        private Antwort Roh(byte[] apdu) {
            if (karte == IntPtr.Zero) throw new KartenFehler("Keine Verbindung zur Karte.");
            // cbPciLength 8 is the size of this two-int structure.
            var req = new SCARD_IO_REQUEST { dwProtocol = protokoll, cbPciLength = 8 };
            // Room for 256 data bytes plus 2 status bytes.
            var recv = new byte[258];
            int recvLen = recv.Length;
            int rc = SCardTransmit(karte, ref req, apdu, apdu.Length, IntPtr.Zero, recv, ref recvLen);
            if (rc != 0) throw new KartenFehler(rc == SCARD_W_REMOVED_CARD || rc == SCARD_E_NO_SMARTCARD
                ? "Die Signaturkarte wurde entfernt." : Text(rc));
            // A valid response has at least the two status bytes.
            if (recvLen < 2) throw new KartenFehler("Keine Antwort von der Karte.");
            var daten = new byte[recvLen - 2];
            Array.Copy(recv, daten, recvLen - 2);
            return new Antwort { Daten = daten, Sw = (recv[recvLen - 2] << 8) | recv[recvLen - 1] };
        }

        /// <summary>
        /// Uppercase without separators, so 3F 00 gives 3F00.
        /// </summary>
        public static string Hex(byte[] b) { var s = new StringBuilder(); foreach (var x in b) s.Append(x.ToString("X2")); return s.ToString(); }

        public void Dispose() {
            // Handles are reset after release, so a repeated call releases nothing twice.
            if (karte != IntPtr.Zero) { SCardDisconnect(karte, SCARD_LEAVE_CARD); karte = IntPtr.Zero; }
            if (kontext != IntPtr.Zero) { SCardReleaseContext(kontext); kontext = IntPtr.Zero; }
        }

        /// <summary>
        /// Any nonzero code becomes a KartenFehler prefixed with the failed step.
        /// </summary>
        private static void Pruefe(int rc, string was) { if (rc != 0) throw new KartenFehler(was + ": " + Text(rc)); }
        private static string Text(int rc) {
            // Known codes get a fixed message; any other code is shown as 8 hex digits.
            switch (unchecked((uint)rc)) {
                case 0x8010002E: return "Kein Kartenleser angeschlossen.";
                case 0x8010000C: return "Keine Karte im Leser.";
                case 0x80100069: return "Die Signaturkarte wurde entfernt.";
                case 0x8010000B: return "Die Karte wird gerade von einem anderen Programm verwendet.";
                case 0x8010001D: return "Der Windows-Smartcard-Dienst läuft nicht.";
                case 0x80100017: return "Der Kartenleser ist nicht erreichbar.";
            }
            return "PC/SC-Fehler 0x" + ((uint)rc).ToString("X8");
        }
    }

    /// <summary>
    /// The message is shown to the user directly, for example as the return value of PinSetzen and
    /// Pruefen.
    /// </summary>
    public class KartenFehler : Exception { public KartenFehler(string m) : base(m) { } }
    public class PinFehler : KartenFehler {
        public int RestVersuche { get; private set; }
        /// <summary>
        /// A rest of -1 gives the message without a count.
        /// </summary>
        public PinFehler(int rest) : base(rest >= 0 ? "Falscher PIN – noch " + rest + " Versuch(e)." : "Falscher PIN.") { RestVersuche = rest; }
        public PinFehler(int rest, string m) : base(m) { RestVersuche = rest; }
    }
}
