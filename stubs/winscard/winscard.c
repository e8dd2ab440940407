/*
 * Stand-in for Windows' kernel32.dll, winscard.dll (PC/SC) and setupapi.dll, and for the ACS NFC
 * reader with the card or phone that lies on it, none of which exists on this machine. The build
 * compiles this file with gcc into libkernel32.dll.so, libwinscard.dll.so and libsetupapi.dll.so
 * beside the program, the names .NET probes for those imports on Linux.
 *
 * ABI is Windows': LONG/DWORD 32-bit, SCARDCONTEXT/SCARDHANDLE pointer-sized, strings UTF-16LE.
 * Two readers: "ACS ACR1552 1S CL Reader PICC 0" (holds the card) and "... SAM 0" (always empty).
 * setupapi shows one present device USB\VID_072F&PID_2303\<serial>.
 *
 * Environment:
 *   WINSCARD_CARD   text file; while it exists (and the RF field is on) a card lies on the PICC
 *                   reader. A new mtime/size/inode or the file reappearing is a new presence (the
 *                   slot goes EMPTY first, then PRESENT once the file is unchanged for 15 ms).
 *                   Lines ('#' starts a comment, hex may hold spaces):
 *                     atr <hex>               the ATR (default 3B 80 80 01 01)
 *                     uid <hex>               answers GET UID FF CA 00 00 xx with uid 90 00
 *                     apdu <prefix> <resp>    the first line whose prefix starts the command
 *                                             answers it; prefix is the first word, or everything
 *                                             before a ':' (then it may hold spaces too)
 *                   Other commands: FF 00 48 00 00 -> firmware text 90 00; else 6A 82.
 *   WINSCARD_NVM    file holding the reader's non-volatile LTPK slot (kept in memory if unset).
 *   WINSCARD_SERIAL serial of the USB device instance id (default SN000001).
 *
 * Escapes (SCardControl, IOCTL 0x003136B0, on DIRECT or SHARED handles). Replies to E0 commands
 * are E1 00 00 00 <n> <n data bytes>; a malformed or unknown command is SCARD_E_INVALID_PARAMETER.
 *   E0 00 00 29 01 XX  LED state (stderr "[reader] LED XX"), echoes XX; Lc 00 reads it
 *   E0 00 00 28 01 XX  buzzer XX x 10 ms (stderr "[reader] buzzer N ms"), echoes XX
 *   E0 00 00 21 01 XX  buzzer on card events, echoes XX; Lc 00 reads it
 *   E0 00 00 23 01 XX  polling option (default 8B, bit 0 auto polling), echoes; Lc 00 reads it
 *   E0 00 01 20 00     polling type (8F, bit 7 ECP); Lc 01 XX sets it
 *   E0 00 00 25 01 XX  RF field off (00) / on: off empties the PICC slot, on brings a card still
 *                      lying there back as a new presence; Lc 00 reads 01 on / 00 off
 *   E0 00 00 40 03 MM 00 00  emulation mode (00 off, 02 NFC tag), echoes MM 00 00
 *   E0 00 00 60 Lc 01 02 00 NN <NDEF NN bytes>  writes the emulated tag memory -> data 90 00
 *   E0 00 00 69 00     emulation status: 0x20 while emulation is on | 0x02 once memory written
 *   E0 00 00 70 Lc <collector id 4 BE> <LTPK version 4 BE> <encrypted LTPK...>  (Lc >= 8)
 *                      stores all Lc bytes in the LTPK slot (WINSCARD_NVM) -> data 00
 *   E0 00 00 71 00     reads the slot: data <collector id 4 BE> <version 4 BE>, or no data
 *                      (E1 00 00 00 00) when nothing is stored
 *   FF 00 48 00 00     firmware: ASCII text then 90 00 (no E1 header)
 */
#include <ctype.h>
#include <pthread.h>
#include <stddef.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <sys/stat.h>
#include <time.h>

typedef int32_t LONG;
typedef uint32_t DWORD;
typedef uintptr_t SCARDCONTEXT, SCARDHANDLE;

#define RC(x) ((LONG)(x##u))
#define S_SUCCESS 0
#define E_INVALID_HANDLE RC(0x80100003)
#define E_INVALID_PARAMETER RC(0x80100004)
#define E_NO_MEMORY RC(0x80100006)
#define E_INSUFFICIENT_BUFFER RC(0x80100008)
#define E_UNKNOWN_READER RC(0x80100009)
#define E_TIMEOUT RC(0x8010000A)
#define E_PROTO_MISMATCH RC(0x8010000F)
#define W_REMOVED_CARD RC(0x80100069)

#define STATE_IGNORE 0x0001u
#define STATE_CHANGED 0x0002u
#define STATE_EMPTY 0x0010u
#define STATE_PRESENT 0x0020u
#define SHARE_DIRECT 3u
#define PROTOCOL_T1 2u
#define IOCTL_ACS_ESCAPE 0x003136B0u
#define POLL_MS 20
#define SETTLE_MS 15

typedef struct {
    const uint16_t *szReader;
    void *pvUserData;
    DWORD dwCurrentState, dwEventState, cbAtr;
    uint8_t rgbAtr[36];
} SCARD_READERSTATEW;
_Static_assert(sizeof(void *) != 8 || sizeof(SCARD_READERSTATEW) == 64, "SCARD_READERSTATEW is 64 bytes on x64");

typedef struct { DWORD dwProtocol, cbPciLength; } SCARD_IO_REQUEST;

static const char *const readers[2] = { "ACS ACR1552 1S CL Reader PICC 0", "ACS ACR1552 1S CL Reader SAM 0" };
static const char firmware[] = "ACR1552U_V1.04";

static pthread_mutex_t mu = PTHREAD_MUTEX_INITIALIZER;

/* ---- What lies on the PICC reader ------------------------------------------------------------ */

typedef struct { int exists; dev_t dev; ino_t ino; struct timespec mt; off_t size; } filesig;
static filesig seen, pending;   /* the card file as last taken, and as last observed */
static double pending_since;
static int started, present;    /* present: a card lies there and the field is on */
static unsigned counter, gen;   /* event counter (high 16 bits of dwEventState); presence id */
static char *card;              /* the card file's text, read when the presence began */
static uint8_t atr[36];
static int atr_len;

/* One-byte reader settings: E0 00 <p2> <ins> 00 reads, E0 00 <p2> <ins> 01 XX sets. */
static struct { uint8_t p2, ins, val; const char *what; } regs[] = {
    { 0x00, 0x29, 0x00, "LED" },
    { 0x00, 0x21, 0x0F, "buzzer on card events" },
    { 0x00, 0x23, 0x8B, "polling option" },
    { 0x01, 0x20, 0x8F, "polling type" },
    { 0x00, 0x25, 0x01, "field" },
};
#define FIELD_ON (regs[4].val != 0)
static int emulation, tag_written;
static uint8_t nvm[256];
static int nvm_len;

static double now_ms(void)
{
    struct timespec t;
    clock_gettime(CLOCK_MONOTONIC, &t);
    return t.tv_sec * 1e3 + t.tv_nsec / 1e6;
}

static int hexval(int c)
{
    return c >= '0' && c <= '9' ? c - '0' : c >= 'a' && c <= 'f' ? c - 'a' + 10 : c >= 'A' && c <= 'F' ? c - 'A' + 10 : -1;
}

/* Hex (spaces allowed) between s and end into out; the byte count, or -1 if not hex or too long. */
static int hexbytes(const char *s, const char *end, uint8_t *out, int cap)
{
    int n = 0, hi = -1;
    for (; s < end; s++) {
        if (isspace((unsigned char)*s)) continue;
        int v = hexval(*s);
        if (v < 0 || n >= cap) return -1;
        if (hi < 0) hi = v;
        else { out[n++] = (uint8_t)(hi << 4 | v); hi = -1; }
    }
    return hi < 0 ? n : -1;
}

/*
 * The first card-file line "<key> <hex>" (cmd NULL) as bytes, or with cmd the response of the
 * first "apdu <prefix> <response>" line whose prefix starts cmd. -1 when no line fits.
 */
static int lookup(const char *key, const uint8_t *cmd, int cmdlen, uint8_t *out, int cap)
{
    size_t k = strlen(key);
    for (const char *p = card; p && *p;) {
        const char *eol = strchr(p, '\n'), *line = p, *end;
        if (!eol) eol = p + strlen(p);
        p = *eol ? eol + 1 : eol;
        end = memchr(line, '#', eol - line);
        if (!end) end = eol;
        while (line < end && isspace((unsigned char)*line)) line++;
        if ((size_t)(end - line) <= k || strncasecmp(line, key, k) || !isspace((unsigned char)line[k])) continue;
        line += k;
        if (!cmd) {
            int n = hexbytes(line, end, out, cap);
            if (n >= 0) return n;
            continue;
        }
        const char *sep = memchr(line, ':', end - line), *resp;
        if (sep) resp = sep + 1;
        else {
            while (line < end && isspace((unsigned char)*line)) line++;
            for (sep = line; sep < end && !isspace((unsigned char)*sep); sep++) {}
            resp = sep;
        }
        uint8_t prefix[512];
        int n = hexbytes(line, sep, prefix, sizeof prefix);
        if (n < 0 || n > cmdlen || memcmp(prefix, cmd, n)) continue;
        if ((n = hexbytes(resp, end, out, cap)) >= 0) return n;
    }
    return -1;
}

static void load_card(void)
{
    const char *path = getenv("WINSCARD_CARD");
    FILE *f = path ? fopen(path, "rb") : NULL;
    free(card);
    card = NULL;
    if (f) {
        size_t len = 0, cap = 0, got;
        do {
            if (len + 4096 + 1 > cap && !(card = realloc(card, cap = cap * 2 + 8192))) break;
            got = fread(card + len, 1, 4096, f);
            len += got;
        } while (got > 0);
        if (card) card[len] = 0;
        fclose(f);
    }
    atr_len = lookup("atr", NULL, 0, atr, 33);
    if (atr_len <= 0) {
        static const uint8_t phone[] = { 0x3B, 0x80, 0x80, 0x01, 0x01 };
        memcpy(atr, phone, atr_len = sizeof phone);
    }
}

static int sigeq(const filesig *a, const filesig *b)
{
    return a->exists == b->exists && (!a->exists || (a->dev == b->dev && a->ino == b->ino && a->size == b->size
        && a->mt.tv_sec == b->mt.tv_sec && a->mt.tv_nsec == b->mt.tv_nsec));
}

/*
 * Brings the PICC slot up to date with the card file and the field (mutex held). Any change of the
 * file lifts the card at once; it is put (back) once the file has stayed unchanged SETTLE_MS, so
 * a half-written file is never read and a rewrite shows as EMPTY, then PRESENT.
 */
static void refresh(void)
{
    const char *path = getenv("WINSCARD_CARD");
    struct stat st;
    filesig s = { 0 };
    double t = now_ms();
    if (path && stat(path, &st) == 0) {
        s.exists = 1; s.dev = st.st_dev; s.ino = st.st_ino; s.mt = st.st_mtim; s.size = st.st_size;
    }
    if (!started) { started = 1; seen = pending = s; }
    else if (!sigeq(&s, &pending)) { pending = s; pending_since = t; }
    else if (!sigeq(&s, &seen) && t - pending_since >= SETTLE_MS) seen = s;
    int p = seen.exists && sigeq(&pending, &seen) && FIELD_ON;
    if (p == present) return;
    present = p;
    counter++;
    if (p) { gen++; load_card(); }
}

static DWORD state_of(int reader)
{
    if (reader != 0) return STATE_EMPTY;
    return (counter & 0xFFFFu) << 16 | (present ? STATE_PRESENT : STATE_EMPTY);
}

static int reader_index(const uint16_t *w)
{
    for (int r = 0; w && r < 2; r++) {
        const char *a = readers[r];
        size_t i = 0;
        while (a[i] && w[i] == (uint8_t)a[i]) i++;
        if (!a[i] && !w[i]) return r;
    }
    return -1;
}

/* ---- Contexts and card handles ----------------------------------------------------------------- */

typedef struct { uintptr_t id, ctx; int reader, direct; unsigned gen; } handle;  /* reader -1: a context */
static handle tab[256];
static uintptr_t next_id = 0x1000;

static handle *find(uintptr_t id, int is_card)
{
    for (size_t i = 0; id && i < sizeof tab / sizeof tab[0]; i++)
        if (tab[i].id == id && (tab[i].reader >= 0) == is_card) return &tab[i];
    return NULL;
}

static handle *add(void)
{
    for (size_t i = 0; i < sizeof tab / sizeof tab[0]; i++)
        if (!tab[i].id) { memset(&tab[i], 0, sizeof tab[i]); tab[i].id = next_id++; return &tab[i]; }
    return NULL;
}

LONG SCardEstablishContext(DWORD dwScope, const void *r1, const void *r2, SCARDCONTEXT *phContext)
{
    (void)dwScope; (void)r1; (void)r2;
    if (!phContext) return E_INVALID_PARAMETER;
    pthread_mutex_lock(&mu);
    handle *h = add();
    if (h) { h->reader = -1; *phContext = h->id; }
    pthread_mutex_unlock(&mu);
    return h ? S_SUCCESS : E_NO_MEMORY;
}

LONG SCardReleaseContext(SCARDCONTEXT hContext)
{
    pthread_mutex_lock(&mu);
    handle *h = find(hContext, 0);
    if (h) {
        for (size_t i = 0; i < sizeof tab / sizeof tab[0]; i++)
            if (tab[i].reader >= 0 && tab[i].ctx == hContext) tab[i].id = 0;
        h->id = 0;
    }
    pthread_mutex_unlock(&mu);
    return h ? S_SUCCESS : E_INVALID_HANDLE;
}

/* Both reader names as a UTF-16 multi-string; pcchReaders counts characters. */
LONG SCardListReadersW(SCARDCONTEXT hContext, const uint16_t *mszGroups, uint16_t *mszReaders, DWORD *pcchReaders)
{
    (void)mszGroups;
    if (!pcchReaders) return E_INVALID_PARAMETER;
    pthread_mutex_lock(&mu);
    int ok = !hContext || find(hContext, 0);
    pthread_mutex_unlock(&mu);
    if (!ok) return E_INVALID_HANDLE;
    DWORD need = (DWORD)(strlen(readers[0]) + strlen(readers[1]) + 3);
    DWORD room = *pcchReaders;
    *pcchReaders = need;
    if (!mszReaders) return S_SUCCESS;
    if (room < need) return E_INSUFFICIENT_BUFFER;
    for (int r = 0; r < 2; r++)
        for (const char *a = readers[r];; a++) { *mszReaders++ = (uint8_t)*a; if (!*a) break; }
    *mszReaders = 0;
    return S_SUCCESS;
}
LONG SCardListReaders(SCARDCONTEXT, const uint16_t *, uint16_t *, DWORD *) __attribute__((alias("SCardListReadersW")));

/*
 * Waits up to dwTimeout ms (0xFFFFFFFF: for ever) until a reader's state differs from
 * dwCurrentState (its event counter only when the caller passes one), polling the card file every
 * POLL_MS without holding the mutex while it sleeps.
 */
LONG SCardGetStatusChangeW(SCARDCONTEXT hContext, DWORD dwTimeout, SCARD_READERSTATEW *rs, DWORD cReaders)
{
    double deadline = now_ms() + dwTimeout;
    if (!rs && cReaders) return E_INVALID_PARAMETER;
    for (;;) {
        int changed = 0;
        pthread_mutex_lock(&mu);
        if (!find(hContext, 0)) { pthread_mutex_unlock(&mu); return E_INVALID_HANDLE; }
        refresh();
        for (DWORD i = 0; i < cReaders; i++) {
            if (rs[i].dwCurrentState & STATE_IGNORE) continue;
            int r = reader_index(rs[i].szReader);
            if (r < 0) { pthread_mutex_unlock(&mu); return E_UNKNOWN_READER; }
            DWORD cur = rs[i].dwCurrentState & ~STATE_CHANGED, now = state_of(r);
            if ((cur & 0xFFFFu) != (now & 0xFFFFu) || ((cur >> 16) && (cur >> 16) != (now >> 16))) changed = 1;
        }
        double left = deadline - now_ms();
        if (changed || (dwTimeout != 0xFFFFFFFFu && left <= 0)) {
            for (DWORD i = 0; i < cReaders; i++) {
                if (rs[i].dwCurrentState & STATE_IGNORE) continue;
                int r = reader_index(rs[i].szReader);
                DWORD cur = rs[i].dwCurrentState & ~STATE_CHANGED, now = state_of(r);
                int differs = (cur & 0xFFFFu) != (now & 0xFFFFu) || ((cur >> 16) && (cur >> 16) != (now >> 16));
                rs[i].dwEventState = now | (differs ? STATE_CHANGED : 0);
                rs[i].cbAtr = (now & STATE_PRESENT) ? (DWORD)atr_len : 0;
                memset(rs[i].rgbAtr, 0, sizeof rs[i].rgbAtr);
                memcpy(rs[i].rgbAtr, atr, rs[i].cbAtr);
            }
            pthread_mutex_unlock(&mu);
            return changed ? S_SUCCESS : E_TIMEOUT;
        }
        pthread_mutex_unlock(&mu);
        int ms = dwTimeout == 0xFFFFFFFFu || left > POLL_MS ? POLL_MS : (int)left + 1;
        struct timespec d = { 0, ms * 1000000L };
        nanosleep(&d, NULL);
    }
}

/* DIRECT always connects (protocol 0); SHARED needs a card on the PICC reader and reports T1. */
LONG SCardConnectW(SCARDCONTEXT hContext, const uint16_t *szReader, DWORD dwShareMode, DWORD dwPreferredProtocols,
                   SCARDHANDLE *phCard, DWORD *pdwActiveProtocol)
{
    (void)dwPreferredProtocols;
    if (!phCard) return E_INVALID_PARAMETER;
    LONG rc = S_SUCCESS;
    pthread_mutex_lock(&mu);
    int r = reader_index(szReader), direct = dwShareMode == SHARE_DIRECT;
    handle *h = NULL;
    refresh();
    if (!find(hContext, 0)) rc = E_INVALID_HANDLE;
    else if (r < 0) rc = E_UNKNOWN_READER;
    else if (!direct && !(r == 0 && present)) rc = W_REMOVED_CARD;
    else if (!(h = add())) rc = E_NO_MEMORY;
    else {
        h->ctx = hContext; h->reader = r; h->direct = direct; h->gen = gen;
        *phCard = h->id;
        if (pdwActiveProtocol) *pdwActiveProtocol = direct ? 0 : PROTOCOL_T1;
    }
    pthread_mutex_unlock(&mu);
    return rc;
}

LONG SCardDisconnect(SCARDHANDLE hCard, DWORD dwDisposition)
{
    (void)dwDisposition;
    pthread_mutex_lock(&mu);
    handle *h = find(hCard, 1);
    if (h) h->id = 0;
    pthread_mutex_unlock(&mu);
    return h ? S_SUCCESS : E_INVALID_HANDLE;
}

static int firmware_reply(uint8_t *out)
{
    int n = (int)strlen(firmware);
    memcpy(out, firmware, n);
    out[n++] = 0x90;
    out[n++] = 0x00;
    return n;
}

/* The card's answer to an APDU (mutex held). */
static int card_answer(const uint8_t *c, int n, uint8_t *out, int cap)
{
    static const uint8_t get_uid[] = { 0xFF, 0xCA, 0x00, 0x00 }, get_fw[] = { 0xFF, 0x00, 0x48, 0x00, 0x00 };
    int k = lookup("apdu", c, n, out, cap);
    if (k >= 0) return k;
    if ((n == 4 || n == 5) && !memcmp(c, get_uid, 4) && (k = lookup("uid", NULL, 0, out, cap - 2)) >= 0) {
        out[k++] = 0x90;
        out[k++] = 0x00;
        return k;
    }
    if (n == 5 && !memcmp(c, get_fw, 5)) return firmware_reply(out);
    out[0] = 0x6A;
    out[1] = 0x82;
    return 2;
}

LONG SCardTransmit(SCARDHANDLE hCard, const SCARD_IO_REQUEST *pioSendPci, const uint8_t *pbSendBuffer, DWORD cbSendLength,
                   SCARD_IO_REQUEST *pioRecvPci, uint8_t *pbRecvBuffer, DWORD *pcbRecvLength)
{
    (void)pioSendPci; (void)pioRecvPci;
    static uint8_t reply[8192];  /* used under the mutex only */
    if (!pbSendBuffer || !pcbRecvLength) return E_INVALID_PARAMETER;
    LONG rc = S_SUCCESS;
    pthread_mutex_lock(&mu);
    handle *h = find(hCard, 1);
    refresh();
    if (!h) rc = E_INVALID_HANDLE;
    else if (h->direct) rc = E_PROTO_MISMATCH;
    else if (!present || h->gen != gen) rc = W_REMOVED_CARD;
    else {
        int n = card_answer(pbSendBuffer, (int)cbSendLength, reply, sizeof reply);
        if (!pbRecvBuffer || (DWORD)n > *pcbRecvLength) rc = E_INSUFFICIENT_BUFFER;
        else memcpy(pbRecvBuffer, reply, n);
        *pcbRecvLength = (DWORD)n;
    }
    pthread_mutex_unlock(&mu);
    return rc;
}

/* ---- Escape commands (mutex held) -------------------------------------------------------------- */

static int nvm_load(void)
{
    const char *path = getenv("WINSCARD_NVM");
    FILE *f = path ? fopen(path, "rb") : NULL;
    if (path) nvm_len = f ? (int)fread(nvm, 1, sizeof nvm, f) : 0;
    if (f) fclose(f);
    return nvm_len;
}

static LONG nvm_store(const uint8_t *d, int n)
{
    const char *path = getenv("WINSCARD_NVM");
    memcpy(nvm, d, nvm_len = n);
    if (!path) return S_SUCCESS;
    FILE *f = fopen(path, "wb");
    int ok = f && fwrite(d, 1, n, f) == (size_t)n;
    if (f && fclose(f)) ok = 0;
    return ok ? S_SUCCESS : RC(0x80100001); /* SCARD_F_INTERNAL_ERROR */
}

static uint32_t be32(const uint8_t *p) { return (uint32_t)p[0] << 24 | p[1] << 16 | p[2] << 8 | p[3]; }

/* Answers one escape command into r (at least 5 + 255 bytes); *len gets the reply length. */
static LONG escape(const uint8_t *c, int n, uint8_t *r, int *len)
{
    static const uint8_t get_fw[] = { 0xFF, 0x00, 0x48, 0x00, 0x00 };
    if (n == 5 && !memcmp(c, get_fw, 5)) { *len = firmware_reply(r); return S_SUCCESS; }
    if (n < 5 || c[0] != 0xE0 || c[1] != 0x00 || n != 5 + c[4]) return E_INVALID_PARAMETER;
    int lc = c[4], k = -1, cmd = c[2] << 8 | c[3];
    const uint8_t *d = c + 5;
    uint8_t *out = r + 5;
    for (size_t i = 0; i < sizeof regs / sizeof regs[0]; i++) {
        if (c[2] != regs[i].p2 || c[3] != regs[i].ins || lc > 1) continue;
        if (lc) {
            regs[i].val = cmd == 0x0025 ? d[0] != 0 : d[0];
            if (cmd == 0x0025) { fprintf(stderr, "[reader] field %s\n", d[0] ? "on" : "off"); refresh(); }
            else fprintf(stderr, "[reader] %s %02X\n", regs[i].what, d[0]);
        }
        out[0] = regs[i].val;
        k = 1;
    }
    switch (cmd) {
    case 0x0028:  /* buzzer */
        if (lc != 1) return E_INVALID_PARAMETER;
        fprintf(stderr, "[reader] buzzer %d ms\n", d[0] * 10);
        out[0] = d[0];
        k = 1;
        break;
    case 0x0040:  /* emulation mode */
        if (lc != 3 || (d[0] != 0x00 && d[0] != 0x02) || d[1] || d[2]) return E_INVALID_PARAMETER;
        emulation = d[0] != 0;
        if (!emulation) tag_written = 0;
        fprintf(stderr, "[reader] emulation %s\n", emulation ? "on (NFC tag)" : "off");
        memcpy(out, d, k = 3);
        break;
    case 0x0060:  /* emulated tag memory */
        if (lc < 4 || d[0] != 0x01 || d[1] != 0x02 || d[2] != 0x00 || d[3] != lc - 4) return E_INVALID_PARAMETER;
        tag_written = 1;
        fprintf(stderr, "[reader] emulated tag memory written, %d bytes\n", d[3]);
        out[0] = 0x90;
        out[1] = 0x00;
        k = 2;
        break;
    case 0x0069:  /* emulation status */
        if (lc) return E_INVALID_PARAMETER;
        out[0] = (uint8_t)((emulation ? 0x20 : 0) | (tag_written ? 0x02 : 0));
        k = 1;
        break;
    case 0x0070: {  /* LTPK slot write */
        if (lc < 8) return E_INVALID_PARAMETER;
        LONG rc = nvm_store(d, lc);
        if (rc) return rc;
        fprintf(stderr, "[reader] LTPK slot written: collector %u, version %u, %d bytes\n", be32(d), be32(d + 4), lc);
        out[0] = 0x00;
        k = 1;
        break;
    }
    case 0x0071:  /* LTPK slot read */
        if (lc) return E_INVALID_PARAMETER;
        k = nvm_load() >= 8 ? 8 : 0;
        memcpy(out, nvm, k);
        break;
    }
    if (k < 0) return E_INVALID_PARAMETER;
    r[0] = 0xE1; r[1] = r[2] = r[3] = 0x00; r[4] = (uint8_t)k;
    *len = 5 + k;
    return S_SUCCESS;
}

LONG SCardControl(SCARDHANDLE hCard, DWORD dwControlCode, const void *lpInBuffer, DWORD cbInBufferSize,
                  void *lpOutBuffer, DWORD cbOutBufferSize, DWORD *lpBytesReturned)
{
    uint8_t reply[5 + 256];
    int len = 0;
    LONG rc;
    if (!lpInBuffer || !lpBytesReturned) return E_INVALID_PARAMETER;
    *lpBytesReturned = 0;
    pthread_mutex_lock(&mu);
    if (!find(hCard, 1)) rc = E_INVALID_HANDLE;
    else if (dwControlCode != IOCTL_ACS_ESCAPE) rc = E_INVALID_PARAMETER;
    else rc = escape(lpInBuffer, (int)cbInBufferSize, reply, &len);
    pthread_mutex_unlock(&mu);
    if (rc) return rc;
    if (!lpOutBuffer || (DWORD)len > cbOutBufferSize) return E_INSUFFICIENT_BUFFER;
    memcpy(lpOutBuffer, reply, len);
    *lpBytesReturned = (DWORD)len;
    return S_SUCCESS;
}

/* ---- setupapi: one present USB device, the reader ---------------------------------------------- */

typedef struct { DWORD cbSize; uint8_t ClassGuid[16]; DWORD DevInst; uintptr_t Reserved; } SP_DEVINFO_DATA;
static const char devset[] = "USB devices";

void *SetupDiGetClassDevsW(const void *classGuid, const uint16_t *enumerator, void *hwndParent, DWORD flags)
{
    (void)classGuid; (void)enumerator; (void)hwndParent; (void)flags;
    return (void *)devset;
}
void *SetupDiGetClassDevs(const void *, const uint16_t *, void *, DWORD) __attribute__((alias("SetupDiGetClassDevsW")));

int SetupDiEnumDeviceInfo(void *set, DWORD index, SP_DEVINFO_DATA *data)
{
    /* GUID_DEVCLASS_USB {36FC9E60-C465-11CF-8056-444553540000} as laid out in memory. */
    static const uint8_t usb[16] = { 0x60, 0x9E, 0xFC, 0x36, 0x65, 0xC4, 0xCF, 0x11, 0x80, 0x56, 0x44, 0x45, 0x53, 0x54, 0x00, 0x00 };
    if (set != devset || !data || data->cbSize != sizeof *data || index > 0) return 0;
    memcpy(data->ClassGuid, usb, sizeof usb);
    data->DevInst = 1;
    data->Reserved = 0;
    return 1;
}

int SetupDiGetDeviceInstanceIdW(void *set, SP_DEVINFO_DATA *data, uint16_t *id, DWORD size, DWORD *required)
{
    const char *serial = getenv("WINSCARD_SERIAL");
    char buf[256];
    int n = snprintf(buf, sizeof buf, "USB\\VID_072F&PID_2303\\%s", serial && *serial ? serial : "SN000001");
    if (set != devset || !data || data->cbSize != sizeof *data || n < 0 || n >= (int)sizeof buf) return 0;
    if (required) *required = (DWORD)n + 1;
    if (!id || size < (DWORD)n + 1) return 0;
    for (int i = 0; i <= n; i++) id[i] = (uint8_t)buf[i];
    return 1;
}
int SetupDiGetDeviceInstanceId(void *, SP_DEVINFO_DATA *, uint16_t *, DWORD, DWORD *) __attribute__((alias("SetupDiGetDeviceInstanceIdW")));

int SetupDiDestroyDeviceInfoList(void *set)
{
    return set == devset;
}

/* kernel32: there is no Windows handle here, so Main takes its Console stream fallback. */
void *GetStdHandle(int nStdHandle)
{
    (void)nStdHandle;
    return NULL;
}
