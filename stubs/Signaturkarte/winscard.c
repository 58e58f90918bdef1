/*
 * Stand-in für den Kartenleser und die A-Trust-Signaturkarte hinter winscard.dll (PC/SC).
 *
 * Diese Maschine hat keine Karte und kein winscard mit den Typen, die src/Karte/Karte.cs
 * erklärt (32-Bit-int, UTF-16-Zeichenketten, SCARD_IO_REQUEST aus zwei int). Diese Bibliothek
 * hält genau die sieben Funktionen, die Karte.cs ruft. Mono findet sie als libwinscard.so neben
 * der Assembly.
 *
 * Ein Leser, „Stand-in Kartenleser“. Die Karte darin ist der Ordner, den TALNOTOR_KARTE nennt:
 * zertifikat.der, schluessel.pem (EC P-256), pin, fehlversuche (fehlt = 0) und optional atr (hex).
 * Sie antwortet wie eine ACOS-ID-Karte: SELECT, READ BINARY, VERIFY und PSO: COMPUTE DIGITAL
 * SIGNATURE; die Signatur rechnet libcrypto.
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>
#include <pthread.h>
#include <openssl/evp.h>
#include <openssl/pem.h>
#include <openssl/ecdsa.h>

#define SCARD_S_SUCCESS 0
#define SCARD_E_INVALID_HANDLE ((int32_t)0x80100003)
#define SCARD_E_INSUFFICIENT_BUFFER ((int32_t)0x80100008)
#define SCARD_E_UNKNOWN_READER ((int32_t)0x80100009)
#define SCARD_E_NO_SMARTCARD ((int32_t)0x8010000C)
#define SCARD_W_REMOVED_CARD ((int32_t)0x80100069)
#define SCARD_PROTOCOL_T1 2
#define SCARD_SPECIFIC 6

#define MAX_VERBINDUNGEN 32

static const char *LESER = "Stand-in Kartenleser";
/* ACOS-ID: beginnt mit 3BDF, enthält AC73D622C0, ist keine CardOS und keine veraltete Karte. */
static const char *ATR_ACOS_ID = "3BDF18008131FE4680319052410364050201AC73D622C0AB";
static const unsigned char AID_SIG[] = { 0xD0, 0x40, 0x00, 0x00, 0x22, 0x00, 0x01 };

typedef struct { int32_t dwProtocol; int32_t cbPciLength; } SCARD_IO_REQUEST;

typedef struct {
    int belegt;
    char ordner[1024];
    int gewaehlt;      /* zuletzt gewählte Datei, z. B. 0xC000 */
    int pinGeprueft;   /* VERIFY auf dieser Verbindung erfolgreich */
} Verbindung;

static Verbindung verbindungen[MAX_VERBINDUNGEN];
static pthread_mutex_t sperre = PTHREAD_MUTEX_INITIALIZER;

static int pfad(char *ziel, size_t n, const char *ordner, const char *datei)
{
    return snprintf(ziel, n, "%s/%s", ordner, datei) < (int)n;
}

/* Liest eine Datei der Karte ganz; gibt die Länge oder -1. */
static long lesen(const char *ordner, const char *datei, unsigned char **inhalt)
{
    char p[1100];
    if (!pfad(p, sizeof p, ordner, datei)) return -1;
    FILE *f = fopen(p, "rb");
    if (!f) return -1;
    fseek(f, 0, SEEK_END);
    long n = ftell(f);
    fseek(f, 0, SEEK_SET);
    *inhalt = malloc(n + 1);
    if (fread(*inhalt, 1, n, f) != (size_t)n) { fclose(f); free(*inhalt); return -1; }
    (*inhalt)[n] = 0;
    fclose(f);
    return n;
}

static int karteDa(const char *ordner)
{
    char p[1100];
    return ordner && *ordner && pfad(p, sizeof p, ordner, "zertifikat.der") && access(p, R_OK) == 0;
}

/* Text ohne Leerraum am Ende; gibt 0, wenn die Datei fehlt. */
static int textLesen(const char *ordner, const char *datei, char *ziel, size_t n)
{
    unsigned char *inhalt;
    long l = lesen(ordner, datei, &inhalt);
    if (l < 0) return 0;
    while (l > 0 && (inhalt[l - 1] == '\n' || inhalt[l - 1] == '\r' || inhalt[l - 1] == ' ')) l--;
    if ((size_t)l >= n) l = n - 1;
    memcpy(ziel, inhalt, l);
    ziel[l] = 0;
    free(inhalt);
    return 1;
}

static int fehlversuche(const char *ordner)
{
    char t[32];
    return textLesen(ordner, "fehlversuche", t, sizeof t) ? atoi(t) : 0;
}

static void fehlversucheSchreiben(const char *ordner, int n)
{
    char p[1100];
    if (!pfad(p, sizeof p, ordner, "fehlversuche")) return;
    FILE *f = fopen(p, "w");
    if (f) { fprintf(f, "%d\n", n); fclose(f); }
}

static Verbindung *verbindung(intptr_t karte)
{
    if (karte < 1 || karte > MAX_VERBINDUNGEN || !verbindungen[karte - 1].belegt) return NULL;
    return &verbindungen[karte - 1];
}

static int utf16Gleich(const uint16_t *a, const char *b)
{
    if (!a) return 0;
    for (; *b; a++, b++) if (*a != (uint16_t)(unsigned char)*b) return 0;
    return *a == 0;
}

int32_t SCardEstablishContext(int32_t scope, void *r1, void *r2, intptr_t *kontext)
{
    (void)scope; (void)r1; (void)r2;
    *kontext = 1;
    return SCARD_S_SUCCESS;
}

int32_t SCardReleaseContext(intptr_t kontext)
{
    return kontext ? SCARD_S_SUCCESS : SCARD_E_INVALID_HANDLE;
}

/* Der Name des einen Lesers als UTF-16-Mehrfachzeichenkette mit doppeltem NUL am Ende. */
int32_t SCardListReaders(intptr_t kontext, const uint16_t *gruppen, uint16_t *leser, int32_t *laenge)
{
    (void)gruppen;
    if (!kontext) return SCARD_E_INVALID_HANDLE;
    int32_t noetig = (int32_t)strlen(LESER) + 2;
    if (!leser) { *laenge = noetig; return SCARD_S_SUCCESS; }
    if (*laenge < noetig) { *laenge = noetig; return SCARD_E_INSUFFICIENT_BUFFER; }
    for (int i = 0; i < noetig; i++) leser[i] = i < (int)strlen(LESER) ? (uint16_t)(unsigned char)LESER[i] : 0;
    *laenge = noetig;
    return SCARD_S_SUCCESS;
}

int32_t SCardConnect(intptr_t kontext, const uint16_t *leser, int32_t teilen, int32_t protokolle,
                     intptr_t *karte, int32_t *protokoll)
{
    (void)teilen; (void)protokolle;
    if (!kontext) return SCARD_E_INVALID_HANDLE;
    if (!utf16Gleich(leser, LESER)) return SCARD_E_UNKNOWN_READER;
    const char *ordner = getenv("TALNOTOR_KARTE");
    if (!karteDa(ordner) || strlen(ordner) >= sizeof verbindungen[0].ordner) return SCARD_E_NO_SMARTCARD;
    pthread_mutex_lock(&sperre);
    int i = 0;
    while (i < MAX_VERBINDUNGEN && verbindungen[i].belegt) i++;
    if (i == MAX_VERBINDUNGEN) { pthread_mutex_unlock(&sperre); return SCARD_E_NO_SMARTCARD; }
    memset(&verbindungen[i], 0, sizeof verbindungen[i]);
    verbindungen[i].belegt = 1;
    strcpy(verbindungen[i].ordner, ordner);
    pthread_mutex_unlock(&sperre);
    *karte = i + 1;
    *protokoll = SCARD_PROTOCOL_T1;
    return SCARD_S_SUCCESS;
}

int32_t SCardDisconnect(intptr_t karte, int32_t art)
{
    (void)art;
    pthread_mutex_lock(&sperre);
    Verbindung *v = verbindung(karte);
    if (v) v->belegt = 0;
    pthread_mutex_unlock(&sperre);
    return v ? SCARD_S_SUCCESS : SCARD_E_INVALID_HANDLE;
}

int32_t SCardStatus(intptr_t karte, uint16_t *name, int32_t *nameLaenge, int32_t *zustand,
                    int32_t *protokoll, unsigned char *atr, int32_t *atrLaenge)
{
    pthread_mutex_lock(&sperre);
    Verbindung *v = verbindung(karte);
    int32_t rc = !v ? SCARD_E_INVALID_HANDLE : !karteDa(v->ordner) ? SCARD_W_REMOVED_CARD : SCARD_S_SUCCESS;
    char hex[80];
    if (rc == SCARD_S_SUCCESS && !textLesen(v->ordner, "atr", hex, sizeof hex)) strcpy(hex, ATR_ACOS_ID);
    pthread_mutex_unlock(&sperre);
    if (rc != SCARD_S_SUCCESS) return rc;
    int32_t n = (int32_t)strlen(hex) / 2;
    if (*atrLaenge < n) { *atrLaenge = n; return SCARD_E_INSUFFICIENT_BUFFER; }
    for (int i = 0; i < n; i++) { unsigned int b; sscanf(hex + 2 * i, "%2x", &b); atr[i] = (unsigned char)b; }
    *atrLaenge = n;
    /* Der Name des Lesers nur, wenn ein Puffer dafür da ist. */
    int32_t l = (int32_t)strlen(LESER) + 1;
    if (name && *nameLaenge >= l) for (int i = 0; i < l; i++) name[i] = (uint16_t)(unsigned char)LESER[i];
    *nameLaenge = l;
    *zustand = SCARD_SPECIFIC;
    *protokoll = SCARD_PROTOCOL_T1;
    return SCARD_S_SUCCESS;
}

/* ECDSA P-256 über den Hash mit dem Schlüssel der Karte, als r‖s (64 Byte). */
static int signieren(const char *ordner, const unsigned char *hash, unsigned char *rs)
{
    char p[1100];
    if (!pfad(p, sizeof p, ordner, "schluessel.pem")) return 0;
    FILE *f = fopen(p, "r");
    if (!f) return 0;
    EVP_PKEY *schluessel = PEM_read_PrivateKey(f, NULL, NULL, NULL);
    fclose(f);
    if (!schluessel) return 0;
    int ok = 0;
    unsigned char der[128];
    size_t derLaenge = sizeof der;
    EVP_PKEY_CTX *ctx = EVP_PKEY_CTX_new(schluessel, NULL);
    if (ctx && EVP_PKEY_sign_init(ctx) > 0 && EVP_PKEY_sign(ctx, der, &derLaenge, hash, 32) > 0) {
        const unsigned char *z = der;
        ECDSA_SIG *sig = d2i_ECDSA_SIG(NULL, &z, (long)derLaenge);
        if (sig) {
            const BIGNUM *r, *s;
            ECDSA_SIG_get0(sig, &r, &s);
            ok = BN_bn2binpad(r, rs, 32) == 32 && BN_bn2binpad(s, rs + 32, 32) == 32;
            ECDSA_SIG_free(sig);
        }
    }
    EVP_PKEY_CTX_free(ctx);
    EVP_PKEY_free(schluessel);
    return ok;
}

/* Führt ein APDU aus; schreibt Daten nach antwort und gibt deren Länge, das Statuswort nach sw. */
static int apdu(Verbindung *v, const unsigned char *a, int n, unsigned char *antwort, int *sw)
{
    int lc = n > 5 ? a[4] : 0;
    const unsigned char *daten = a + 5;
    if (n < 4) { *sw = 0x6700; return 0; }
    unsigned char ins = a[1], p1 = a[2], p2 = a[3];

    if (ins == 0xA4) {   /* SELECT */
        *sw = 0x6A82;
        if (p1 == 0x04 && lc == (int)sizeof AID_SIG && memcmp(daten, AID_SIG, lc) == 0) *sw = 0x9000;
        if (p1 == 0x00 && lc == 2) {
            int fid = daten[0] << 8 | daten[1];
            if (fid == 0x3F00 || fid == 0xDF01 || fid == 0xC000) { v->gewaehlt = fid; *sw = 0x9000; }
        }
        return 0;
    }
    if (ins == 0xB0) {   /* READ BINARY */
        if (v->gewaehlt != 0xC000) { *sw = 0x6986; return 0; }
        unsigned char *zert;
        long laenge = lesen(v->ordner, "zertifikat.der", &zert);
        if (laenge < 0) { *sw = 0x6A82; return 0; }
        long ab = (long)p1 << 8 | p2;
        int le = n > 4 ? (a[n - 1] ? a[n - 1] : 256) : 256;
        int stueck = 0;
        if (ab >= laenge) *sw = 0x6B00;
        else {
            stueck = laenge - ab < le ? (int)(laenge - ab) : le;
            memcpy(antwort, zert + ab, stueck);
            *sw = 0x9000;
        }
        free(zert);
        return stueck;
    }
    if (ins == 0x20 && p2 == 0x8A) {   /* VERIFY, PIN-Block Format 2 */
        int fehl = fehlversuche(v->ordner);
        if (fehl >= 3) { *sw = 0x6983; return 0; }
        char pin[16], eingabe[16];
        if (!textLesen(v->ordner, "pin", pin, sizeof pin)) { *sw = 0x6A88; return 0; }
        int stellen = lc == 8 && (daten[0] & 0xF0) == 0x20 ? daten[0] & 0x0F : 0;
        if (stellen > 14) stellen = 0;
        for (int i = 0; i < stellen; i++) {
            int nibble = i % 2 == 0 ? daten[1 + i / 2] >> 4 : daten[1 + i / 2] & 0x0F;
            eingabe[i] = (char)('0' + nibble);
        }
        eingabe[stellen] = 0;
        if (stellen > 0 && strcmp(pin, eingabe) == 0) {
            fehlversucheSchreiben(v->ordner, 0);
            v->pinGeprueft = 1;
            *sw = 0x9000;
        } else {
            fehlversucheSchreiben(v->ordner, ++fehl);
            v->pinGeprueft = 0;
            *sw = 0x63C0 | (3 - fehl);
        }
        return 0;
    }
    if (ins == 0x2A && p1 == 0x9E && p2 == 0x9A) {   /* PSO: COMPUTE DIGITAL SIGNATURE */
        if (!v->pinGeprueft) { *sw = 0x6982; return 0; }
        if (lc != 32) { *sw = 0x6700; return 0; }
        if (!signieren(v->ordner, daten, antwort)) { *sw = 0x6F00; return 0; }
        *sw = 0x9000;
        return 64;
    }
    *sw = 0x6D00;
    return 0;
}

int32_t SCardTransmit(intptr_t karte, SCARD_IO_REQUEST *senden, const unsigned char *befehl, int32_t befehlLaenge,
                      void *empfangen, unsigned char *antwort, int32_t *antwortLaenge)
{
    (void)senden; (void)empfangen;
    unsigned char puffer[258];
    int sw = 0, n = 0;
    pthread_mutex_lock(&sperre);
    Verbindung *v = verbindung(karte);
    int32_t rc = !v ? SCARD_E_INVALID_HANDLE : !karteDa(v->ordner) ? SCARD_W_REMOVED_CARD : SCARD_S_SUCCESS;
    if (rc == SCARD_S_SUCCESS) n = apdu(v, befehl, befehlLaenge, puffer, &sw);
    pthread_mutex_unlock(&sperre);
    if (rc != SCARD_S_SUCCESS) return rc;
    if (*antwortLaenge < n + 2) return SCARD_E_INSUFFICIENT_BUFFER;
    memcpy(antwort, puffer, n);
    antwort[n] = (unsigned char)(sw >> 8);
    antwort[n + 1] = (unsigned char)sw;
    *antwortLaenge = n + 2;
    return SCARD_S_SUCCESS;
}
