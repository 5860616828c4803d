/* Stand-in of the TorbevanClientSocket ActiveX control, not the control itself, and of the one
 * ole32 call (CoCreateInstance) that creates it, as Mono on Linux sees them (shared/mono-com.md).
 * Built to libole32.so; it does the real TCP, UDP, encoding and log file work with POSIX sockets. */
#include <arpa/inet.h>
#include <errno.h>
#include <iconv.h>
#include <pthread.h>
#include <stddef.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/socket.h>
#include <unistd.h>

typedef int32_t HRESULT;
typedef uint16_t *BSTR;
typedef int16_t VARIANT_BOOL;
typedef struct { uint32_t a; uint16_t b, c; uint8_t d[8]; } GUID;

#define S_OK 0
#define E_NOTIMPL ((HRESULT)0x80004001)
#define E_NOINTERFACE ((HRESULT)0x80004002)
#define REGDB_E_CLASSNOTREG ((HRESULT)0x80040154)
#define CONNECT_E_NOCONNECTION ((HRESULT)0x80040200)
#define CONNECT_E_ADVISELIMIT ((HRESULT)0x80040201)
#define CONNECT_E_CANNOTCONNECT ((HRESULT)0x80040202)
#define MAXSINKS 64

static const GUID CLSID_Control = {0xAB49E055, 0x82D4, 0x4266, {0x80, 0xAE, 0x56, 0xC0, 0x28, 0x8E, 0xA4, 0x11}};
static const GUID IID_IUnknown = {0, 0, 0, {0xC0, 0, 0, 0, 0, 0, 0, 0x46}};
static const GUID IID_IDispatch = {0x00020400, 0, 0, {0xC0, 0, 0, 0, 0, 0, 0, 0x46}};
static const GUID IID_Control = {0x955625CA, 0x4EA0, 0x4E80, {0xBD, 0x92, 0x6C, 0x77, 0x84, 0xD3, 0xB1, 0x58}};
static const GUID IID_Events = {0x846FFC8C, 0xC7DF, 0x4BB2, {0xBC, 0xA5, 0x5A, 0xD1, 0x08, 0x9E, 0x9B, 0x50}};
static const GUID IID_IConnectionPointContainer = {0xB196B284, 0xBAB4, 0x101A, {0xB6, 0x9C, 0x00, 0xAA, 0x00, 0x34, 0x1D, 0x07}};
static const GUID IID_IConnectionPoint = {0xB196B286, 0xBAB4, 0x101A, {0xB6, 0x9C, 0x00, 0xAA, 0x00, 0x34, 0x1D, 0x07}};

/* One object: the control's interface, its connection point container and its one connection
 * point, which shares the control's reference count. */
typedef struct {
    void **vtbl, **cpcVtbl, **cpVtbl;
    int refs, sock, unicode;
    struct sockaddr_in addr;
    pthread_t reader;
    pthread_mutex_t lock, sinkLock;
    void **sinks[MAXSINKS];
    uint32_t cookies[MAXSINKS], nextCookie;
} Control;

#define FROM(p, field) ((Control *)((char *)(p) - offsetof(Control, field)))
#define SLOT(itf, n) ((*(void ***)(itf))[n])

static HRESULT NotImpl() { return E_NOTIMPL; }
static int Same(const GUID *a, const GUID *b) { return memcmp(a, b, sizeof(GUID)) == 0; }
static HRESULT QI(void *itf, const GUID *iid, void **out) { return ((HRESULT (*)(void *, const GUID *, void **))SLOT(itf, 0))(itf, iid, out); }
static uint32_t Release(void *itf) { return ((uint32_t (*)(void *))SLOT(itf, 2))(itf); }

static int BstrLen(BSTR s) { return s ? ((uint32_t *)s)[-1] / 2 : 0; }

/* Makes a BSTR of n bytes in the given encoding: UTF-16LE, or ASCII with '?' above 127. */
static BSTR MakeBstr(const char *bytes, int n, int unicode)
{
    int len = unicode ? n / 2 : n;
    uint32_t *p = malloc(4 + len * 2 + 2);
    BSTR s = (BSTR)(p + 1);
    *p = len * 2;
    if (unicode) memcpy(s, bytes, len * 2);
    else for (int i = 0; i < n; i++) s[i] = (unsigned char)bytes[i] > 127 ? '?' : bytes[i];
    s[len] = 0;
    return s;
}

static char *Encode(Control *c, BSTR s, int *n)
{
    int len = BstrLen(s);
    char *out = malloc(len * 2 + 1);
    if (c->unicode) memcpy(out, s, *n = len * 2);
    else for (*n = len; len-- > 0;) out[len] = s[len] > 127 ? '?' : s[len];
    return out;
}

static char *Utf8(BSTR s)
{
    size_t in = BstrLen(s) * 2, left = in * 2 + 1;
    char *out = calloc(left, 1), *from = (char *)s, *to = out;
    iconv_t cd = iconv_open("UTF-8", "UTF-16LE");
    iconv(cd, &from, &in, &to, &left);
    iconv_close(cd);
    return out;
}

/* Raises an event on every sink: slot 7 SocketRecieve, 8 SocketErr, 9 SocketClose. */
static void Fire(Control *c, int slot, BSTR s)
{
    pthread_mutex_lock(&c->sinkLock);
    for (int i = 0; i < MAXSINKS; i++)
        if (c->sinks[i]) ((HRESULT (*)(void *, BSTR))SLOT(c->sinks[i], slot))(c->sinks[i], s);
    pthread_mutex_unlock(&c->sinkLock);
    if (s) free((uint32_t *)s - 1);
}

static void FireErr(Control *c, const char *why) { Fire(c, 8, MakeBstr(why, strlen(why), 0)); }

static void *Reader(void *arg)
{
    Control *c = arg;
    char buf[4096], why[128];
    int have = 0, n, used, unicode;
    while ((n = recv(c->sock, buf + have, sizeof buf - have, 0)) > 0) {
        have += n;
        unicode = c->unicode;
        used = unicode ? have & ~1 : have;
        if (used) Fire(c, 7, MakeBstr(buf, used, unicode));
        memmove(buf, buf + used, have -= used);
    }
    if (n == 0) Fire(c, 9, NULL);
    else { snprintf(why, sizeof why, "recv: %s", strerror(errno)); FireErr(c, why); }
    return NULL;
}

/* Ends the open connection and waits for its reading thread; called under c->lock. */
static int Close(Control *c)
{
    if (c->sock < 0) return 0;
    shutdown(c->sock, SHUT_RDWR);
    if (pthread_equal(c->reader, pthread_self())) pthread_detach(c->reader);
    else pthread_join(c->reader, NULL);
    close(c->sock);
    c->sock = -1;
    return 1;
}

static int Address(BSTR ip, int port, struct sockaddr_in *a)
{
    char *host = Utf8(ip);
    int ok = inet_pton(AF_INET, host, &a->sin_addr) == 1;
    free(host);
    a->sin_family = AF_INET;
    a->sin_port = htons(port);
    return ok;
}

static VARIANT_BOOL CloseSocket(Control *c)
{
    pthread_mutex_lock(&c->lock);
    int closed = Close(c);
    pthread_mutex_unlock(&c->lock);
    return closed ? -1 : 0;
}

static VARIANT_BOOL SendPacket(Control *c, BSTR sIP, int nPortNum, BSTR sMsg)
{
    struct sockaddr_in a = {0};
    char why[128] = "";
    int n, fd;
    char *data = Encode(c, sMsg, &n);
    pthread_mutex_lock(&c->lock);
    if (!Address(sIP, nPortNum, &a)) snprintf(why, sizeof why, "bad address");
    else {
        if (c->sock >= 0 && (a.sin_addr.s_addr != c->addr.sin_addr.s_addr || a.sin_port != c->addr.sin_port)) Close(c);
        if (c->sock < 0) {
            fd = socket(AF_INET, SOCK_STREAM, 0);
            if (connect(fd, (struct sockaddr *)&a, sizeof a)) {
                snprintf(why, sizeof why, "connect: %s", strerror(errno));
                close(fd);
            } else {
                c->sock = fd;
                c->addr = a;
                pthread_create(&c->reader, NULL, Reader, c);
            }
        }
        if (!*why && send(c->sock, data, n, MSG_NOSIGNAL) != n) snprintf(why, sizeof why, "send: %s", strerror(errno));
    }
    pthread_mutex_unlock(&c->lock);
    free(data);
    if (*why) FireErr(c, why);
    return *why ? 0 : -1;
}

static VARIANT_BOOL UseUnicode(Control *c, VARIANT_BOOL bIsUnicode) { c->unicode = bIsUnicode != 0; return -1; }

static VARIANT_BOOL UseAscii(Control *c, VARIANT_BOOL bIsAscii) { c->unicode = bIsAscii == 0; return -1; }

static VARIANT_BOOL WriteLogFile(Control *c, BSTR FileName, BSTR LogText)
{
    char *name = Utf8(FileName), *text = Utf8(LogText);
    FILE *f = fopen(name, "a");
    if (f) {
        fprintf(f, "%s\n", text);
        fclose(f);
    }
    free(name);
    free(text);
    return f ? -1 : 0;
}

static int16_t MultiSendPacket(Control *c, BSTR szIP, int nPort, BSTR szMsg)
{
    struct sockaddr_in a = {0};
    char why[128];
    int n, sent = -1, fd;
    char *data = Encode(c, szMsg, &n);
    if (!Address(szIP, nPort, &a)) snprintf(why, sizeof why, "bad address");
    else {
        fd = socket(AF_INET, SOCK_DGRAM, 0);
        sent = sendto(fd, data, n, 0, (struct sockaddr *)&a, sizeof a);
        if (sent < 0) snprintf(why, sizeof why, "sendto: %s", strerror(errno));
        close(fd);
    }
    free(data);
    if (sent < 0) FireErr(c, why);
    return sent;
}

static void AboutBox(Control *c) { fprintf(stderr, "TorbevanClientSocket control: stand-in for Mono (stubs/ole32.c)\n"); }

static HRESULT QueryInterface(Control *c, const GUID *iid, void **out)
{
    if (Same(iid, &IID_IUnknown) || Same(iid, &IID_IDispatch) || Same(iid, &IID_Control)) *out = &c->vtbl;
    else if (Same(iid, &IID_IConnectionPointContainer)) *out = &c->cpcVtbl;
    else return *out = NULL, E_NOINTERFACE;
    __atomic_add_fetch(&c->refs, 1, __ATOMIC_SEQ_CST);
    return S_OK;
}

static uint32_t AddRef(Control *c) { return __atomic_add_fetch(&c->refs, 1, __ATOMIC_SEQ_CST); }

static uint32_t ControlRelease(Control *c)
{
    int refs = __atomic_sub_fetch(&c->refs, 1, __ATOMIC_SEQ_CST);
    if (refs) return refs;
    Close(c);
    for (int i = 0; i < MAXSINKS; i++)
        if (c->sinks[i]) Release(c->sinks[i]);
    free(c);
    return 0;
}

static HRESULT CpcQueryInterface(void *p, const GUID *iid, void **out) { return QueryInterface(FROM(p, cpcVtbl), iid, out); }
static uint32_t CpcAddRef(void *p) { return AddRef(FROM(p, cpcVtbl)); }
static uint32_t CpcRelease(void *p) { return ControlRelease(FROM(p, cpcVtbl)); }

static HRESULT FindConnectionPoint(void *p, const GUID *iid, void **out)
{
    Control *c = FROM(p, cpcVtbl);
    if (!Same(iid, &IID_Events)) return *out = NULL, CONNECT_E_NOCONNECTION;
    *out = &c->cpVtbl;
    AddRef(c);
    return S_OK;
}

static HRESULT CpQueryInterface(void *p, const GUID *iid, void **out)
{
    if (!Same(iid, &IID_IUnknown) && !Same(iid, &IID_IConnectionPoint)) return *out = NULL, E_NOINTERFACE;
    *out = p;
    AddRef(FROM(p, cpVtbl));
    return S_OK;
}

static uint32_t CpAddRef(void *p) { return AddRef(FROM(p, cpVtbl)); }
static uint32_t CpRelease(void *p) { return ControlRelease(FROM(p, cpVtbl)); }

static HRESULT Advise(void *p, void *unk, uint32_t *cookie)
{
    Control *c = FROM(p, cpVtbl);
    void *sink;
    int i = 0;
    if (QI(unk, &IID_Events, &sink) != S_OK) return CONNECT_E_CANNOTCONNECT;
    pthread_mutex_lock(&c->sinkLock);
    while (i < MAXSINKS && c->sinks[i]) i++;
    if (i < MAXSINKS) {
        c->sinks[i] = sink;
        *cookie = c->cookies[i] = ++c->nextCookie;
    }
    pthread_mutex_unlock(&c->sinkLock);
    if (i < MAXSINKS) return S_OK;
    Release(sink);
    return CONNECT_E_ADVISELIMIT;
}

static HRESULT Unadvise(void *p, uint32_t cookie)
{
    Control *c = FROM(p, cpVtbl);
    void *sink = NULL;
    pthread_mutex_lock(&c->sinkLock);
    for (int i = 0; i < MAXSINKS; i++)
        if (c->sinks[i] && c->cookies[i] == cookie) {
            sink = c->sinks[i];
            c->sinks[i] = NULL;
        }
    pthread_mutex_unlock(&c->sinkLock);
    if (!sink) return CONNECT_E_NOCONNECTION;
    Release(sink);
    return S_OK;
}

static void *ControlVtbl[] = {QueryInterface, AddRef, ControlRelease, NotImpl, NotImpl, NotImpl, NotImpl,
    CloseSocket, SendPacket, UseUnicode, UseAscii, WriteLogFile, MultiSendPacket, AboutBox};
static void *CpcVtbl[] = {CpcQueryInterface, CpcAddRef, CpcRelease, NotImpl, FindConnectionPoint};
static void *CpVtbl[] = {CpQueryInterface, CpAddRef, CpRelease, NotImpl, NotImpl, Advise, Unadvise, NotImpl};

HRESULT CoCreateInstance(const GUID *rclsid, void *pUnkOuter, uint32_t dwClsContext, const GUID *riid, void **ppv)
{
    if (!Same(rclsid, &CLSID_Control)) return *ppv = NULL, REGDB_E_CLASSNOTREG;
    Control *c = calloc(1, sizeof(Control));
    pthread_mutexattr_t recursive;
    pthread_mutexattr_init(&recursive);
    pthread_mutexattr_settype(&recursive, PTHREAD_MUTEX_RECURSIVE);
    c->vtbl = ControlVtbl;
    c->cpcVtbl = CpcVtbl;
    c->cpVtbl = CpVtbl;
    c->refs = 1;
    c->sock = -1;
    pthread_mutex_init(&c->lock, NULL);
    pthread_mutex_init(&c->sinkLock, &recursive);
    HRESULT hr = QueryInterface(c, riid, ppv);
    ControlRelease(c);
    return hr;
}
