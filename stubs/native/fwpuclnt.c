/*
 * Stand-in for fwpuclnt.dll, the Windows Filtering Platform's user-mode API, on Linux.
 * Only the calls VeldaLia.Service imports (KillSwitchWfp.cs, SplitTunnel/SplitTunnelSublayers.cs).
 * It keeps what the filter engine would hold: providers, sublayers and filters by key, with
 * transactions (undo on abort) and dynamic sessions (their objects go when the session closes).
 * Nothing is filtered on this machine; the engine's contents are written to
 * $VELDALIA_STUB_DIR/wfp.txt after every committed change so a run can be inspected.
 * Struct layouts follow the C# declarations of those two files.
 */
#include "stub.h"
#include <pthread.h>
#include <sys/stat.h>
#include <limits.h>
#include <unistd.h>

#define FWP_E_FILTER_NOT_FOUND      0x80320003u
#define FWP_E_PROVIDER_NOT_FOUND    0x80320005u
#define FWP_E_SUBLAYER_NOT_FOUND    0x80320007u
#define FWP_E_ALREADY_EXISTS        0x80320009u
#define FWP_E_IN_USE                0x8032000Au
#define FWP_E_NO_TXN_IN_PROGRESS    0x8032000Du
#define FWP_E_TXN_IN_PROGRESS       0x8032000Eu
#define FWP_E_NULL_POINTER          0x8032001Cu
#define FWP_E_NULL_DISPLAY_NAME     0x80320023u
#define FWP_E_INVALID_ACTION_TYPE   0x80320024u
#define E_INVALIDARG                0x80070057u
#define E_FILE_NOT_FOUND            0x80070002u
#define ERROR_INVALID_HANDLE        6u
#define FWPM_SESSION_FLAG_DYNAMIC   1u

typedef struct { WCHAR *name; WCHAR *description; } FWPM_DISPLAY_DATA0;
typedef struct { uint32_t size; uint8_t *data; } FWP_BYTE_BLOB;
/* Type tag, then an 8-byte union: 8/16/32-bit values inline, the rest by pointer. */
typedef struct { uint32_t type; uint64_t value; } FWP_VALUE0;
typedef struct { uint32_t type; GUID filterTypeOrCalloutKey; } FWPM_ACTION0;
typedef struct { GUID fieldKey; uint32_t matchType; FWP_VALUE0 conditionValue; } FWPM_FILTER_CONDITION0;
typedef struct {
    GUID filterKey;
    FWPM_DISPLAY_DATA0 displayData;
    uint32_t flags;
    GUID *providerKey;
    FWP_BYTE_BLOB providerData;
    GUID layerKey;
    GUID subLayerKey;
    FWP_VALUE0 weight;
    uint32_t numFilterConditions;
    FWPM_FILTER_CONDITION0 *filterCondition;
    FWPM_ACTION0 action;
    uint64_t rawContextLow, rawContextHigh;
    void *reserved;
    uint64_t filterId;
    FWP_VALUE0 effectiveWeight;
} FWPM_FILTER0;
typedef struct {
    GUID sessionKey;
    WCHAR *name, *description;
    uint32_t flags, txnWaitTimeoutInMSec, processId;
    void *sid;
    WCHAR *username;
    int32_t kernelMode;
} FWPM_SESSION0;
typedef struct {
    GUID providerKey;
    FWPM_DISPLAY_DATA0 displayData;
    uint32_t flags;
    FWP_BYTE_BLOB providerData;
    WCHAR *serviceName;
} FWPM_PROVIDER0;
typedef struct {
    GUID subLayerKey;
    FWPM_DISPLAY_DATA0 displayData;
    uint32_t flags;
    GUID *providerKey;
    FWP_BYTE_BLOB providerData;
    uint16_t weight;
} FWPM_SUBLAYER0;

_Static_assert(sizeof(FWPM_FILTER0) == 200, "FWPM_FILTER0 layout");
_Static_assert(sizeof(FWPM_FILTER_CONDITION0) == 40, "FWPM_FILTER_CONDITION0 layout");
_Static_assert(sizeof(FWPM_SESSION0) == 72, "FWPM_SESSION0 layout");

enum kind { PROVIDER, SUBLAYER, FILTER };

typedef struct obj {
    enum kind kind;
    GUID key;
    GUID parent;              /* sublayer: its provider (if has_parent); filter: its sublayer */
    int has_parent;
    uint16_t weight;          /* sublayer weight */
    char name[128];
    void *session;            /* the dynamic session that owns it, else NULL */
    FWPM_FILTER0 *filter;     /* filters: a deep copy, handed out again by FwpmFilterGetByKey0 */
} obj;

typedef struct { int added; obj *o; } undo;

typedef struct session {
    struct session *next;
    int dynamic, in_txn;
    undo *log;
    size_t nlog, caplog;
} session;

static pthread_mutex_t mu = PTHREAD_MUTEX_INITIALIZER;
static obj **store;
static size_t nstore, capstore;
static session *sessions;
static uint64_t next_filter_id = 1;

static int guid_eq(const GUID *a, const GUID *b) { return memcmp(a, b, sizeof(GUID)) == 0; }

static void guid_str(const GUID *g, char *out)
{
    sprintf(out, "%08x-%04x-%04x-%02x%02x-%02x%02x%02x%02x%02x%02x", g->d1, g->d2, g->d3,
            g->d4[0], g->d4[1], g->d4[2], g->d4[3], g->d4[4], g->d4[5], g->d4[6], g->d4[7]);
}

static session *find_session(void *h)
{
    for (session *s = sessions; s; s = s->next)
        if (s == h) return s;
    return NULL;
}

static obj *find(enum kind k, const GUID *key)
{
    for (size_t i = 0; i < nstore; i++)
        if (store[i]->kind == k && guid_eq(&store[i]->key, key)) return store[i];
    return NULL;
}

static void store_add(obj *o)
{
    if (nstore == capstore) { capstore = capstore ? capstore * 2 : 64; store = realloc(store, capstore * sizeof *store); }
    store[nstore++] = o;
}

static void store_remove(obj *o)
{
    for (size_t i = 0; i < nstore; i++)
        if (store[i] == o) { memmove(store + i, store + i + 1, (nstore - i - 1) * sizeof *store); nstore--; return; }
}

static void obj_free(obj *o) { free(o->filter); free(o); }

static void log_op(session *s, int added, obj *o)
{
    if (s->nlog == s->caplog) { s->caplog = s->caplog ? s->caplog * 2 : 64; s->log = realloc(s->log, s->caplog * sizeof *s->log); }
    s->log[s->nlog++] = (undo){ added, o };
}

/* Writes the engine's contents for inspection; called with mu held. */
static void dump(void)
{
    char path[PATH_MAX], tmp[PATH_MAX + 8], k[40], p[40];
    mkdir(stub_dir(), 0755);
    stub_path(path, sizeof path, "wfp.txt");
    snprintf(tmp, sizeof tmp, "%s.%d", path, (int)getpid());
    FILE *f = fopen(tmp, "w");
    if (!f) return;
    for (size_t i = 0; i < nstore; i++) {
        obj *o = store[i];
        guid_str(&o->key, k);
        guid_str(&o->parent, p);
        if (o->kind == PROVIDER) fprintf(f, "provider %s %s\n", k, o->name);
        else if (o->kind == SUBLAYER) fprintf(f, "sublayer %s weight=%u provider=%s %s\n", k, o->weight, o->has_parent ? p : "-", o->name);
        else fprintf(f, "filter %s id=%llu sublayer=%s weight=%llu action=%s conditions=%u %s\n", k,
                     (unsigned long long)o->filter->filterId, p, (unsigned long long)o->filter->weight.value,
                     o->filter->action.type == 0x1001 ? "block" : o->filter->action.type == 0x1002 ? "permit" : "other",
                     o->filter->numFilterConditions, o->name);
    }
    fclose(f);
    rename(tmp, path);
}

static void changed(session *s) { if (!s->in_txn) dump(); }

/* ---- deep copy of a filter into one block (so FwpmFreeMemory0 frees it with one call) ---- */

typedef struct { uint8_t *base; size_t used; } arena;

static void *take(arena *a, const void *src, size_t n)
{
    size_t at = (a->used + 7) & ~(size_t)7;
    a->used = at + n;
    if (!a->base) return NULL;
    if (src) memcpy(a->base + at, src, n);
    return a->base + at;
}

static WCHAR *take_w(arena *a, const WCHAR *w) { return w ? take(a, w, (wlen(w) + 1) * sizeof(WCHAR)) : NULL; }

/* Pointer-held payload size of a value type, 0 for inline types, -1 for types this stand-in doesn't know. */
static long payload_size(uint32_t type, uint64_t value)
{
    switch (type) {
    case 0: case 1: case 2: case 3: return 0;                 /* empty, UINT8, UINT16, UINT32 */
    case 4: case 8: return 8;                                 /* UINT64, INT64 */
    case 11: return 16;                                       /* BYTE_ARRAY16 */
    case 12: return value ? (long)sizeof(FWP_BYTE_BLOB) : -1; /* BYTE_BLOB */
    case 0x100: return 8;                                     /* V4_ADDR_MASK: address, mask */
    case 0x101: return 17;                                    /* V6_ADDR_MASK: address, prefix */
    default: return -1;
    }
}

static int take_value(arena *a, FWP_VALUE0 *dst, const FWP_VALUE0 *src)
{
    long n = payload_size(src->type, src->value);
    if (n < 0) return -1;
    if (dst) *dst = *src;
    if (n == 0) return 0;
    if (!src->value) return -1;
    void *copy = take(a, (const void *)(uintptr_t)src->value, (size_t)n);
    if (src->type == 12) {
        const FWP_BYTE_BLOB *b = (const FWP_BYTE_BLOB *)(uintptr_t)src->value;
        void *data = take(a, b->data, b->size);
        if (copy) ((FWP_BYTE_BLOB *)copy)->data = data;
    }
    if (dst) dst->value = (uint64_t)(uintptr_t)copy;
    return 0;
}

static FWPM_FILTER0 *clone_filter(const FWPM_FILTER0 *src)
{
    arena a = { 0 };
    for (int pass = 0; pass < 2; pass++) {
        if (pass) { a.base = calloc(1, a.used); a.used = 0; }
        FWPM_FILTER0 *f = take(&a, src, sizeof *f);
        FWPM_DISPLAY_DATA0 dd = { take_w(&a, src->displayData.name), take_w(&a, src->displayData.description) };
        GUID *pk = src->providerKey ? take(&a, src->providerKey, sizeof(GUID)) : NULL;
        uint8_t *pd = src->providerData.size ? take(&a, src->providerData.data, src->providerData.size) : NULL;
        FWPM_FILTER_CONDITION0 *c = src->numFilterConditions
            ? take(&a, src->filterCondition, src->numFilterConditions * sizeof *c) : NULL;
        if (take_value(&a, f ? &f->weight : NULL, &src->weight) < 0) return NULL;
        for (uint32_t i = 0; i < src->numFilterConditions; i++)
            if (take_value(&a, c ? &c[i].conditionValue : NULL, &src->filterCondition[i].conditionValue) < 0) return NULL;
        if (f) {
            f->displayData = dd;
            f->providerKey = pk;
            f->providerData.data = pd;
            f->filterCondition = c;
            f->reserved = NULL;
        }
    }
    return (FWPM_FILTER0 *)a.base;
}

/* ---- engine sessions and transactions ---- */

uint32_t FwpmEngineOpen0(const char *serverName, uint32_t authnService, void *authIdentity,
                         const FWPM_SESSION0 *session0, void **engineHandle)
{
    (void)authIdentity;
    if (!engineHandle) return FWP_E_NULL_POINTER;
    if (serverName || (authnService != 10 && authnService != 0xFFFFFFFFu)) return E_INVALIDARG; /* local WinNT only */
    session *s = calloc(1, sizeof *s);
    s->dynamic = session0 && (session0->flags & FWPM_SESSION_FLAG_DYNAMIC);
    pthread_mutex_lock(&mu);
    s->next = sessions;
    sessions = s;
    pthread_mutex_unlock(&mu);
    *engineHandle = s;
    return 0;
}

static void abort_locked(session *s)
{
    for (size_t i = s->nlog; i-- > 0;) {
        if (s->log[i].added) { store_remove(s->log[i].o); obj_free(s->log[i].o); }
        else store_add(s->log[i].o);
    }
    s->nlog = 0;
    s->in_txn = 0;
}

uint32_t FwpmEngineClose0(void *engineHandle)
{
    pthread_mutex_lock(&mu);
    session *s = find_session(engineHandle);
    if (!s) { pthread_mutex_unlock(&mu); return ERROR_INVALID_HANDLE; }
    if (s->in_txn) abort_locked(s);
    for (size_t i = nstore; i-- > 0;)    /* a dynamic session's objects go with it */
        if (store[i]->session == s) { obj *o = store[i]; store_remove(o); obj_free(o); }
    for (session **pp = &sessions; *pp; pp = &(*pp)->next)
        if (*pp == s) { *pp = s->next; break; }
    dump();
    pthread_mutex_unlock(&mu);
    free(s->log);
    free(s);
    return 0;
}

uint32_t FwpmTransactionBegin0(void *engineHandle, uint32_t flags)
{
    (void)flags;
    uint32_t rc = 0;
    pthread_mutex_lock(&mu);
    session *s = find_session(engineHandle);
    if (!s) rc = ERROR_INVALID_HANDLE;
    else if (s->in_txn) rc = FWP_E_TXN_IN_PROGRESS;
    else { s->in_txn = 1; s->nlog = 0; }
    pthread_mutex_unlock(&mu);
    return rc;
}

uint32_t FwpmTransactionCommit0(void *engineHandle)
{
    uint32_t rc = 0;
    pthread_mutex_lock(&mu);
    session *s = find_session(engineHandle);
    if (!s) rc = ERROR_INVALID_HANDLE;
    else if (!s->in_txn) rc = FWP_E_NO_TXN_IN_PROGRESS;
    else {
        for (size_t i = 0; i < s->nlog; i++)
            if (!s->log[i].added) obj_free(s->log[i].o);
        s->nlog = 0;
        s->in_txn = 0;
        dump();
    }
    pthread_mutex_unlock(&mu);
    return rc;
}

uint32_t FwpmTransactionAbort0(void *engineHandle)
{
    uint32_t rc = 0;
    pthread_mutex_lock(&mu);
    session *s = find_session(engineHandle);
    if (!s) rc = ERROR_INVALID_HANDLE;
    else if (!s->in_txn) rc = FWP_E_NO_TXN_IN_PROGRESS;
    else abort_locked(s);
    pthread_mutex_unlock(&mu);
    return rc;
}

/* Adds o to the store for session s (logged when a transaction is open). Called with mu held. */
static void add_locked(session *s, obj *o)
{
    if (s->dynamic) o->session = s;
    store_add(o);
    if (s->in_txn) log_op(s, 1, o);
    changed(s);
}

static uint32_t delete_locked(void *engineHandle, enum kind k, const GUID *key, uint32_t notFound)
{
    session *s = find_session(engineHandle);
    if (!s) return ERROR_INVALID_HANDLE;
    if (!key) return FWP_E_NULL_POINTER;
    obj *o = find(k, key);
    if (!o) return notFound;
    for (size_t i = 0; i < nstore; i++)   /* a provider or sublayer still referenced is in use */
        if (store[i]->has_parent && guid_eq(&store[i]->parent, key) && store[i]->kind == k + 1) return FWP_E_IN_USE;
    store_remove(o);
    if (s->in_txn) log_op(s, 0, o);
    else obj_free(o);
    changed(s);
    return 0;
}

static obj *new_obj(enum kind k, const GUID *key, const WCHAR *name)
{
    obj *o = calloc(1, sizeof *o);
    o->kind = k;
    o->key = *key;
    w2u(name, o->name, sizeof o->name);
    return o;
}

/* ---- providers and sublayers ---- */

uint32_t FwpmProviderAdd0(void *engineHandle, const FWPM_PROVIDER0 *provider, void *sd)
{
    (void)sd;
    uint32_t rc = 0;
    pthread_mutex_lock(&mu);
    session *s = find_session(engineHandle);
    if (!s) rc = ERROR_INVALID_HANDLE;
    else if (!provider) rc = FWP_E_NULL_POINTER;
    else if (!provider->displayData.name) rc = FWP_E_NULL_DISPLAY_NAME;
    else if (find(PROVIDER, &provider->providerKey)) rc = FWP_E_ALREADY_EXISTS;
    else add_locked(s, new_obj(PROVIDER, &provider->providerKey, provider->displayData.name));
    pthread_mutex_unlock(&mu);
    return rc;
}

uint32_t FwpmProviderDeleteByKey0(void *engineHandle, const GUID *key)
{
    pthread_mutex_lock(&mu);
    uint32_t rc = delete_locked(engineHandle, PROVIDER, key, FWP_E_PROVIDER_NOT_FOUND);
    pthread_mutex_unlock(&mu);
    return rc;
}

uint32_t FwpmSubLayerAdd0(void *engineHandle, const FWPM_SUBLAYER0 *subLayer, void *sd)
{
    (void)sd;
    uint32_t rc = 0;
    pthread_mutex_lock(&mu);
    session *s = find_session(engineHandle);
    if (!s) rc = ERROR_INVALID_HANDLE;
    else if (!subLayer) rc = FWP_E_NULL_POINTER;
    else if (!subLayer->displayData.name) rc = FWP_E_NULL_DISPLAY_NAME;
    else if (find(SUBLAYER, &subLayer->subLayerKey)) rc = FWP_E_ALREADY_EXISTS;
    else if (subLayer->providerKey && !find(PROVIDER, subLayer->providerKey)) rc = FWP_E_PROVIDER_NOT_FOUND;
    else {
        obj *o = new_obj(SUBLAYER, &subLayer->subLayerKey, subLayer->displayData.name);
        o->weight = subLayer->weight;
        if ((o->has_parent = subLayer->providerKey != NULL)) o->parent = *subLayer->providerKey;
        add_locked(s, o);
    }
    pthread_mutex_unlock(&mu);
    return rc;
}

uint32_t FwpmSubLayerDeleteByKey0(void *engineHandle, const GUID *key)
{
    pthread_mutex_lock(&mu);
    uint32_t rc = delete_locked(engineHandle, SUBLAYER, key, FWP_E_SUBLAYER_NOT_FOUND);
    pthread_mutex_unlock(&mu);
    return rc;
}

/* ---- filters ---- */

uint32_t FwpmFilterAdd0(void *engineHandle, const FWPM_FILTER0 *filter, void *sd, uint64_t *id)
{
    (void)sd;
    uint32_t rc = 0;
    pthread_mutex_lock(&mu);
    session *s = find_session(engineHandle);
    FWPM_FILTER0 *copy = NULL;
    if (!s) rc = ERROR_INVALID_HANDLE;
    else if (!filter) rc = FWP_E_NULL_POINTER;
    else if (!filter->displayData.name) rc = FWP_E_NULL_DISPLAY_NAME;
    else if (filter->numFilterConditions && !filter->filterCondition) rc = FWP_E_NULL_POINTER;
    else if (filter->action.type != 0x1001 && filter->action.type != 0x1002) rc = FWP_E_INVALID_ACTION_TYPE;
    else if (find(FILTER, &filter->filterKey)) rc = FWP_E_ALREADY_EXISTS;
    else if (!find(SUBLAYER, &filter->subLayerKey)) rc = FWP_E_SUBLAYER_NOT_FOUND;
    else if (!(copy = clone_filter(filter))) rc = E_INVALIDARG;
    else {
        obj *o = new_obj(FILTER, &filter->filterKey, filter->displayData.description);
        copy->filterId = next_filter_id++;
        copy->effectiveWeight = copy->weight;
        o->filter = copy;
        o->parent = filter->subLayerKey;
        o->has_parent = 1;
        if (id) *id = copy->filterId;
        add_locked(s, o);
    }
    pthread_mutex_unlock(&mu);
    return rc;
}

uint32_t FwpmFilterDeleteByKey0(void *engineHandle, const GUID *key)
{
    pthread_mutex_lock(&mu);
    uint32_t rc = delete_locked(engineHandle, FILTER, key, FWP_E_FILTER_NOT_FOUND);
    pthread_mutex_unlock(&mu);
    return rc;
}

uint32_t FwpmFilterGetByKey0(void *engineHandle, const GUID *key, FWPM_FILTER0 **filter)
{
    uint32_t rc = 0;
    pthread_mutex_lock(&mu);
    obj *o = NULL;
    if (!find_session(engineHandle)) rc = ERROR_INVALID_HANDLE;
    else if (!key || !filter) rc = FWP_E_NULL_POINTER;
    else if (!(o = find(FILTER, key))) rc = FWP_E_FILTER_NOT_FOUND;
    else *filter = clone_filter(o->filter);
    pthread_mutex_unlock(&mu);
    return rc;
}

void FwpmFreeMemory0(void **p)
{
    if (p) { free(*p); *p = NULL; }
}

/* The app id of a program: its full path as a NUL-terminated UTF-16 blob (Windows uses the NT device path). */
uint32_t FwpmGetAppIdFromFileName0(const WCHAR *fileName, FWP_BYTE_BLOB **appId)
{
    char path[PATH_MAX], full[PATH_MAX];
    struct stat st;
    if (!fileName || !appId) return FWP_E_NULL_POINTER;
    w2u(fileName, path, sizeof path);
    if (stat(path, &st) != 0 || !realpath(path, full)) return E_FILE_NOT_FOUND;
    size_t n = strlen(full) + 1;
    FWP_BYTE_BLOB *b = calloc(1, sizeof *b + n * sizeof(WCHAR));
    b->data = (uint8_t *)(b + 1);
    b->size = (uint32_t)((u2w(full, (WCHAR *)b->data, n) + 1) * sizeof(WCHAR));
    *appId = b;
    return 0;
}
