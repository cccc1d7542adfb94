/*
 * Stand-in for kernel32.dll on Linux, with exactly the imports VeldaLia.Service's split-tunnel code
 * lists (SplitTunnel/SplitTunnelDevice.cs header): CreateFileW, DeviceIoControl, GetOverlappedResult,
 * CancelIoEx, CloseHandle, CreateToolhelp32Snapshot, Process32FirstW, Process32NextW, OpenProcess,
 * QueryFullProcessImageNameW, QueryDosDeviceW. Errors go out through errno, which .NET reads as the
 * last Win32 error of a SetLastError import.
 *
 * Behind CreateFileW("\\.\<DEVICE>") and DeviceIoControl it stands in for the split-tunnel kernel
 * driver: the device exists while a kernel service started by the sc.exe stand-in
 * ($VELDALIA_STUB_DIR/services/<name>) runs a driver file declaring "device=<DEVICE>". The device
 * keeps its state, sublayer keys, registered processes, configuration and addresses (requests and
 * layouts of SplitTunnel/SplitTunnelInterop.cs), splits the registered and newly started processes
 * whose image is configured (and their children), and queues the start/stop events DequeueEvent
 * hands out. A dequeue waits up to a second for an event and otherwise completes empty. Its state is
 * written to $VELDALIA_STUB_DIR/splittunnel.txt.
 *
 * Processes come from /proc; the drive C: is this machine's root, \Device\HarddiskVolume1.
 */
#include "stub.h"
#include <ctype.h>
#include <dirent.h>
#include <errno.h>
#include <limits.h>
#include <pthread.h>
#include <sys/stat.h>
#include <time.h>
#include <unistd.h>

#define ERROR_FILE_NOT_FOUND        2
#define ERROR_INVALID_HANDLE        6
#define ERROR_NO_MORE_FILES         18
#define ERROR_BAD_COMMAND           22
#define ERROR_BAD_LENGTH            24
#define ERROR_GEN_FAILURE           31
#define ERROR_INVALID_PARAMETER     87
#define ERROR_INSUFFICIENT_BUFFER   122
#define ERROR_INVALID_FUNCTION      1
#define ERROR_NOT_FOUND             1168

#define DRIVE_C_DEVICE "\\Device\\HarddiskVolume1"

typedef int BOOL;
typedef struct { uintptr_t Internal, InternalHigh; uint32_t OffsetLow, OffsetHigh; void *EventHandle; } OVERLAPPED;
typedef struct {
    uint32_t dwSize, cntUsage, th32ProcessID;
    uintptr_t th32DefaultHeapID;
    uint32_t th32ModuleID, cntThreads, th32ParentProcessID;
    int32_t pcPriClassBase;
    uint32_t dwFlags;
    WCHAR szExeFile[260];
} PROCESSENTRY32W;
_Static_assert(sizeof(PROCESSENTRY32W) == 568, "PROCESSENTRY32W layout");

static BOOL fail(int code) { errno = code; return 0; }

/* ---- processes (/proc) ---- */

typedef struct { uint32_t pid, ppid, threads; char comm[64]; } proc;

static int read_proc(uint32_t pid, proc *p)
{
    char path[64], buf[1024];
    snprintf(path, sizeof path, "/proc/%u/stat", pid);
    FILE *f = fopen(path, "r");
    if (!f) return -1;
    size_t n = fread(buf, 1, sizeof buf - 1, f);
    fclose(f);
    buf[n] = 0;
    char *open = strchr(buf, '('), *close = strrchr(buf, ')');
    if (!open || !close) return -1;
    p->pid = pid;
    snprintf(p->comm, sizeof p->comm, "%.*s", (int)(close - open - 1), open + 1);
    char state;
    int ppid;
    long threads = 1;
    if (sscanf(close + 2, "%c %d %*d %*d %*d %*d %*u %*u %*u %*u %*u %*u %*u %*d %*d %*d %*d %ld", &state, &ppid, &threads) < 2)
        return -1;
    p->ppid = (uint32_t)ppid;
    p->threads = (uint32_t)threads;
    return 0;
}

static int list_procs(proc **out)
{
    int n = 0, cap = 256;
    proc *ps = malloc(cap * sizeof *ps);
    DIR *d = opendir("/proc");
    struct dirent *e;
    while (d && (e = readdir(d))) {
        if (!isdigit((unsigned char)e->d_name[0])) continue;
        if (n == cap) ps = realloc(ps, (cap *= 2) * sizeof *ps);
        if (read_proc((uint32_t)strtoul(e->d_name, NULL, 10), &ps[n]) == 0) n++;
    }
    if (d) closedir(d);
    *out = ps;
    return n;
}

/* A process's image as a Windows path: \Device\HarddiskVolume1\... (native) or C:\...; -1 if none. */
static int image_path(uint32_t pid, int native, char *out, size_t n)
{
    char link[64], target[PATH_MAX];
    snprintf(link, sizeof link, "/proc/%u/exe", pid);
    ssize_t len = readlink(link, target, sizeof target - 1);
    if (len <= 0) return -1;
    target[len] = 0;
    snprintf(out, n, "%s%s", native ? DRIVE_C_DEVICE : "C:", target);
    for (char *c = out; *c; c++) if (*c == '/') *c = '\\';
    return 0;
}

/* ---- handles ---- */

enum hkind { H_FREE, H_DEVICE, H_SNAPSHOT, H_PROCESS };
typedef struct { enum hkind kind; uint32_t pid; proc *procs; int nprocs, next; } handle;

static pthread_mutex_t mu = PTHREAD_MUTEX_INITIALIZER;
static pthread_cond_t cv = PTHREAD_COND_INITIALIZER;
static handle handles[256];
#define HANDLE_BASE 0x1000

static void *new_handle(enum hkind kind)
{
    for (int i = 0; i < 256; i++)
        if (handles[i].kind == H_FREE) {
            memset(&handles[i], 0, sizeof handles[i]);
            handles[i].kind = kind;
            return (void *)(uintptr_t)(HANDLE_BASE + 4 * i);
        }
    return NULL;
}

static handle *get_handle(void *h, enum hkind kind)
{
    uintptr_t v = (uintptr_t)h;
    if (v < HANDLE_BASE || (v - HANDLE_BASE) % 4 || (v - HANDLE_BASE) / 4 >= 256) return NULL;
    handle *x = &handles[(v - HANDLE_BASE) / 4];
    return x->kind == kind || (kind == H_FREE && x->kind != H_FREE) ? x : NULL;
}

BOOL CloseHandle(void *h)
{
    pthread_mutex_lock(&mu);
    handle *x = get_handle(h, H_FREE);
    if (x) { free(x->procs); x->kind = H_FREE; }
    pthread_mutex_unlock(&mu);
    return x ? 1 : fail(ERROR_INVALID_HANDLE);
}

void *CreateToolhelp32Snapshot(uint32_t flags, uint32_t processId)
{
    (void)processId;
    if (!(flags & 2)) { errno = ERROR_INVALID_PARAMETER; return (void *)(intptr_t)-1; }   /* TH32CS_SNAPPROCESS only */
    proc *ps;
    int n = list_procs(&ps);
    pthread_mutex_lock(&mu);
    void *h = new_handle(H_SNAPSHOT);
    handle *x = get_handle(h, H_SNAPSHOT);
    if (x) { x->procs = ps; x->nprocs = n; } else free(ps);
    pthread_mutex_unlock(&mu);
    if (!h) { errno = ERROR_GEN_FAILURE; return (void *)(intptr_t)-1; }
    return h;
}

static BOOL process_entry(void *snapshot, PROCESSENTRY32W *e, int first)
{
    pthread_mutex_lock(&mu);
    handle *x = get_handle(snapshot, H_SNAPSHOT);
    int rc = !x ? ERROR_INVALID_HANDLE : !e || e->dwSize < sizeof *e ? ERROR_BAD_LENGTH : 0;
    if (!rc) {
        if (first) x->next = 0;
        if (x->next >= x->nprocs) rc = ERROR_NO_MORE_FILES;
        else {
            proc *p = &x->procs[x->next++];
            memset((uint8_t *)e + 4, 0, sizeof *e - 4);
            e->cntUsage = 0;
            e->th32ProcessID = p->pid;
            e->th32ParentProcessID = p->ppid;
            e->cntThreads = p->threads;
            e->pcPriClassBase = 8;
            u2w(p->comm, e->szExeFile, 260);
        }
    }
    pthread_mutex_unlock(&mu);
    return rc ? fail(rc) : 1;
}

BOOL Process32FirstW(void *snapshot, PROCESSENTRY32W *e) { return process_entry(snapshot, e, 1); }
BOOL Process32NextW(void *snapshot, PROCESSENTRY32W *e) { return process_entry(snapshot, e, 0); }

void *OpenProcess(uint32_t access, BOOL inherit, uint32_t pid)
{
    (void)access; (void)inherit;
    char path[64];
    struct stat st;
    snprintf(path, sizeof path, "/proc/%u", pid);
    if (!pid || stat(path, &st) != 0) { errno = ERROR_INVALID_PARAMETER; return NULL; }
    pthread_mutex_lock(&mu);
    void *h = new_handle(H_PROCESS);
    if (h) get_handle(h, H_PROCESS)->pid = pid;
    pthread_mutex_unlock(&mu);
    if (!h) errno = ERROR_GEN_FAILURE;
    return h;
}

BOOL QueryFullProcessImageNameW(void *process, uint32_t flags, WCHAR *exeName, uint32_t *size)
{
    char path[PATH_MAX + 32];
    pthread_mutex_lock(&mu);
    handle *x = get_handle(process, H_PROCESS);
    uint32_t pid = x ? x->pid : 0;
    pthread_mutex_unlock(&mu);
    if (!x) return fail(ERROR_INVALID_HANDLE);
    if (!exeName || !size) return fail(ERROR_INVALID_PARAMETER);
    if (image_path(pid, flags & 1, path, sizeof path) != 0) return fail(ERROR_GEN_FAILURE);   /* kernel threads: no image */
    if (strlen(path) + 1 > *size) return fail(ERROR_INSUFFICIENT_BUFFER);
    *size = (uint32_t)u2w(path, exeName, *size);
    return 1;
}

/* Only C: exists: this machine's root. With no name, lists the DOS device names. */
uint32_t QueryDosDeviceW(const WCHAR *deviceName, WCHAR *targetPath, uint32_t max)
{
    char name[16];
    const char *reply = NULL;
    if (!deviceName) reply = "C:";
    else {
        w2u(deviceName, name, sizeof name);
        if (!strcasecmp(name, "C:")) reply = DRIVE_C_DEVICE;
    }
    if (!reply) { errno = ERROR_FILE_NOT_FOUND; return 0; }
    if (!targetPath || strlen(reply) + 2 > max) { errno = ERROR_INSUFFICIENT_BUFFER; return 0; }
    size_t n = u2w(reply, targetPath, max);
    targetPath[n + 1] = 0;   /* the list ends with a second NUL */
    return (uint32_t)n + 2;
}

/* ---- the split-tunnel driver's device ---- */

enum { ST_NONE, ST_STARTED, ST_INITIALIZED, ST_READY, ST_ENGAGED, ST_ZOMBIE };
#define IOCTL(fn, method) (0x8000u << 16 | (fn) << 2 | (method))

typedef struct { uint32_t pid, ppid; char path[512]; int split; } stproc;

static struct {
    int state;
    char service[256], started[64];   /* the kernel service and start stamp this state belongs to */
    uint8_t sublayers[32];
    uint8_t addresses[40];
    int have_addresses;
    uint8_t *config;                  /* the ST_CONFIGURATION buffer as set */
    size_t config_len;
    char (*paths)[512];
    int npaths;
    stproc *procs;
    int nprocs;
    uint8_t *events;                  /* queued serialized events, back to back */
    size_t events_len;
} dev;

static void dump(void)
{
    char path[PATH_MAX], tmp[PATH_MAX + 8];
    stub_path(path, sizeof path, "splittunnel.txt");
    snprintf(tmp, sizeof tmp, "%s.%d", path, (int)getpid());
    FILE *f = fopen(tmp, "w");
    if (!f) return;
    int split = 0;
    for (int i = 0; i < dev.nprocs; i++) split += dev.procs[i].split;
    fprintf(f, "state=%d\nprocesses=%d\nsplit=%d\n", dev.state, dev.nprocs, split);
    for (int i = 0; i < dev.npaths; i++) fprintf(f, "config=%s\n", dev.paths[i]);
    for (int i = 0; i < dev.nprocs; i++)
        if (dev.procs[i].split) fprintf(f, "split_pid=%u %s\n", dev.procs[i].pid, dev.procs[i].path);
    if (dev.have_addresses) {
        const uint8_t *a = dev.addresses;
        fprintf(f, "tunnel_v4=%u.%u.%u.%u\ninternet_v4=%u.%u.%u.%u\n", a[0], a[1], a[2], a[3], a[4], a[5], a[6], a[7]);
    }
    fclose(f);
    rename(tmp, path);
}

/* The running kernel service whose driver file declares this device, with its start stamp. */
static int find_driver(const char *device, char *service, char *started)
{
    char dir[PATH_MAX], file[PATH_MAX * 2], line[PATH_MAX], bin[PATH_MAX] = "", stamp[64] = "";
    stub_path(dir, sizeof dir, "services");
    DIR *d = opendir(dir);
    struct dirent *e;
    int found = 0;
    while (d && !found && (e = readdir(d))) {
        if (e->d_name[0] == '.') continue;
        snprintf(file, sizeof file, "%s/%s", dir, e->d_name);
        FILE *f = fopen(file, "r");
        int running = 0, kernel = 0;
        while (f && fgets(line, sizeof line, f)) {
            line[strcspn(line, "\n")] = 0;
            if (!strcmp(line, "state=running")) running = 1;
            else if (!strcmp(line, "type=kernel")) kernel = 1;
            else if (!strncmp(line, "binpath=", 8)) snprintf(bin, sizeof bin, "%s", line + 8);
            else if (!strncmp(line, "started=", 8)) snprintf(stamp, sizeof stamp, "%s", line + 8);
        }
        if (f) fclose(f);
        if (!running || !kernel || !(f = fopen(bin, "r"))) continue;
        while (fgets(line, sizeof line, f)) {
            line[strcspn(line, "\r\n")] = 0;
            if (!strncmp(line, "device=", 7) && !strcasecmp(line + 7, device)) found = 1;
        }
        fclose(f);
        if (found) { snprintf(service, 256, "%s", e->d_name); snprintf(started, 64, "%s", stamp); }
    }
    if (d) closedir(d);
    return found;
}

void *CreateFileW(const WCHAR *fileName, uint32_t access, uint32_t share, void *sa, uint32_t disposition,
                  uint32_t flags, void *templ)
{
    (void)access; (void)share; (void)sa; (void)disposition; (void)flags; (void)templ;
    char name[PATH_MAX], service[256], started[64];
    w2u(fileName, name, sizeof name);
    if (strncmp(name, "\\\\.\\", 4) != 0 || !find_driver(name + 4, service, started)) {
        errno = ERROR_FILE_NOT_FOUND;
        return (void *)(intptr_t)-1;
    }
    pthread_mutex_lock(&mu);
    if (strcmp(dev.service, service) || strcmp(dev.started, started)) {   /* freshly loaded driver */
        free(dev.config); free(dev.paths); free(dev.procs); free(dev.events);
        memset(&dev, 0, sizeof dev);
        snprintf(dev.service, sizeof dev.service, "%s", service);
        snprintf(dev.started, sizeof dev.started, "%s", started);
        dev.state = ST_STARTED;
        dump();
    }
    void *h = new_handle(H_DEVICE);
    pthread_mutex_unlock(&mu);
    if (!h) { errno = ERROR_GEN_FAILURE; return (void *)(intptr_t)-1; }
    return h;
}

static uint64_t rd64(const uint8_t *p) { uint64_t v; memcpy(&v, p, 8); return v; }
static uint16_t rd16(const uint8_t *p) { uint16_t v; memcpy(&v, p, 2); return v; }

static void utf16_to(const uint8_t *p, size_t bytes, char *out, size_t n)
{
    WCHAR w[512];
    size_t units = bytes / 2 < 511 ? bytes / 2 : 511;
    memcpy(w, p, units * 2);
    w[units] = 0;
    w2u(w, out, n);
}

static void queue_event(uint32_t id, uint32_t pid, uint32_t reason, const char *image)
{
    WCHAR w[512];
    size_t chars = u2w(image, w, 512), plen = 14 + chars * 2;
    dev.events = realloc(dev.events, dev.events_len + 16 + plen);
    uint8_t *e = dev.events + dev.events_len;
    uint64_t len = plen, p64 = pid;
    uint16_t slen = (uint16_t)(chars * 2);
    memset(e, 0, 16);
    memcpy(e, &id, 4);
    memcpy(e + 8, &len, 8);
    memcpy(e + 16, &p64, 8);
    memcpy(e + 24, &reason, 4);
    memcpy(e + 28, &slen, 2);
    memcpy(e + 30, w, chars * 2);
    dev.events_len += 16 + plen;
    pthread_cond_broadcast(&cv);
}

#define BY_INHERITANCE 1
#define BY_CONFIG 2
#define ARRIVING 4
#define DEPARTING 8

static int configured(const char *path)
{
    for (int i = 0; i < dev.npaths; i++)
        if (!strcasecmp(dev.paths[i], path)) return 1;
    return 0;
}

/* Re-decides which processes are split: configured images and the children of split processes. */
static void apply_split(uint32_t extra)
{
    int changed = 1;
    for (int i = 0; i < dev.nprocs; i++) dev.procs[i].split |= 2 * dev.procs[i].split;   /* bit 2: was split */
    for (int i = 0; i < dev.nprocs; i++) dev.procs[i].split = (dev.procs[i].split & 2) | configured(dev.procs[i].path);
    while (changed) {
        changed = 0;
        for (int i = 0; i < dev.nprocs; i++)
            for (int j = 0; j < dev.nprocs && !(dev.procs[i].split & 1); j++)
                if ((dev.procs[j].split & 1) && dev.procs[j].pid == dev.procs[i].ppid && dev.procs[i].ppid != dev.procs[i].pid)
                    dev.procs[i].split |= 1, changed = 1;
    }
    for (int i = 0; i < dev.nprocs; i++) {
        stproc *p = &dev.procs[i];
        int now = p->split & 1, was = (p->split >> 1) & 1;
        uint32_t why = (configured(p->path) ? BY_CONFIG : BY_INHERITANCE) | extra;
        if (now && !was) queue_event(0, p->pid, why, p->path);
        if (!now && was) queue_event(1, p->pid, why, p->path);
        p->split = now;
    }
}

/* Processes that started or ended since the last look, as the driver's process callbacks see them. */
static void track_processes(void)
{
    proc *ps;
    int n = list_procs(&ps);
    for (int i = 0; i < dev.nprocs; i++) {
        int alive = 0;
        for (int k = 0; k < n && !alive; k++) alive = ps[k].pid == dev.procs[i].pid;
        if (!alive) {
            if (dev.procs[i].split) queue_event(1, dev.procs[i].pid, DEPARTING | (configured(dev.procs[i].path) ? BY_CONFIG : BY_INHERITANCE), dev.procs[i].path);
            dev.procs[i--] = dev.procs[--dev.nprocs];
        }
    }
    int added = 0;
    for (int k = 0; k < n; k++) {
        int known = 0;
        for (int i = 0; i < dev.nprocs && !known; i++) known = dev.procs[i].pid == ps[k].pid;
        if (known) continue;
        dev.procs = realloc(dev.procs, (dev.nprocs + 1) * sizeof *dev.procs);
        stproc *p = &dev.procs[dev.nprocs++];
        memset(p, 0, sizeof *p);
        p->pid = ps[k].pid;
        p->ppid = ps[k].ppid;
        if (image_path(p->pid, 1, p->path, sizeof p->path) != 0) p->path[0] = 0;
        added = 1;
    }
    free(ps);
    if (added) apply_split(ARRIVING);
}

static int ioctl_locked(uint32_t code, const uint8_t *in, uint32_t inLen, uint8_t *out, uint32_t outLen, uint32_t *returned)
{
    *returned = 0;
    if (code == IOCTL(9, 0)) {                               /* GET_STATE */
        if (outLen < 8) return ERROR_INSUFFICIENT_BUFFER;
        uint64_t s = (uint64_t)dev.state;
        memcpy(out, &s, 8);
        *returned = 8;
        return 0;
    }
    if (code == IOCTL(11, 3)) {                              /* RESET: back to a fresh driver */
        dev.npaths = 0;
        apply_split(0);
        dev.nprocs = 0;
        dev.have_addresses = 0;
        dev.config_len = 0;
        dev.state = ST_STARTED;
        pthread_cond_broadcast(&cv);
        return 0;
    }
    if (code == IOCTL(1, 0)) {                               /* INITIALIZE: the WFP sublayer keys */
        if (dev.state != ST_STARTED) return ERROR_BAD_COMMAND;
        if (inLen < 32) return ERROR_INVALID_PARAMETER;
        memcpy(dev.sublayers, in, 32);
        dev.state = ST_INITIALIZED;
        return 0;
    }
    if (code == IOCTL(3, 0)) {                               /* REGISTER_PROCESSES: the process tree */
        if (dev.state != ST_INITIALIZED) return ERROR_BAD_COMMAND;
        if (inLen < 16 || rd64(in + 8) != inLen) return ERROR_INVALID_PARAMETER;
        uint64_t count = rd64(in);
        if (count == 0 || 16 + 32 * count > inLen) return ERROR_INVALID_PARAMETER;
        const uint8_t *strings = in + 16 + 32 * count;
        dev.procs = realloc(dev.procs, count * sizeof *dev.procs);
        for (uint64_t i = 0; i < count; i++) {
            const uint8_t *e = in + 16 + 32 * i;
            uint64_t off = rd64(e + 16);
            uint16_t len = rd16(e + 24);
            if (strings + off + len > in + inLen) return ERROR_INVALID_PARAMETER;
            stproc *p = &dev.procs[i];
            memset(p, 0, sizeof *p);
            p->pid = (uint32_t)rd64(e);
            p->ppid = (uint32_t)rd64(e + 8);
            utf16_to(strings + off, len, p->path, sizeof p->path);
        }
        dev.nprocs = (int)count;
        dev.state = ST_READY;
        return 0;
    }
    if (code == IOCTL(6, 0)) {                               /* SET_CONFIGURATION: excluded images */
        if (dev.state != ST_READY && dev.state != ST_ENGAGED) return ERROR_BAD_COMMAND;
        if (inLen < 16 || rd64(in + 8) != inLen) return ERROR_INVALID_PARAMETER;
        uint64_t count = rd64(in);
        if (count == 0 || 16 + 16 * count > inLen) return ERROR_INVALID_PARAMETER;
        const uint8_t *strings = in + 16 + 16 * count;
        char (*paths)[512] = calloc(count, sizeof *paths);
        for (uint64_t i = 0; i < count; i++) {
            uint64_t off = rd64(in + 16 + 16 * i);
            uint16_t len = rd16(in + 24 + 16 * i);
            if (strings + off + len > in + inLen) { free(paths); return ERROR_INVALID_PARAMETER; }
            utf16_to(strings + off, len, paths[i], sizeof paths[i]);
        }
        free(dev.paths);
        dev.paths = paths;
        dev.npaths = (int)count;
        dev.config = realloc(dev.config, inLen);
        memcpy(dev.config, in, inLen);
        dev.config_len = inLen;
        dev.state = dev.have_addresses ? ST_ENGAGED : ST_READY;
        apply_split(0);
        return 0;
    }
    if (code == IOCTL(7, 0)) {                               /* GET_CONFIGURATION */
        if (outLen < dev.config_len) return ERROR_INSUFFICIENT_BUFFER;
        memcpy(out, dev.config, dev.config_len);
        *returned = (uint32_t)dev.config_len;
        return 0;
    }
    if (code == IOCTL(8, 3)) {                               /* CLEAR_CONFIGURATION */
        if (dev.state != ST_READY && dev.state != ST_ENGAGED) return ERROR_BAD_COMMAND;
        dev.npaths = 0;
        dev.config_len = 0;
        apply_split(0);
        dev.state = ST_READY;
        return 0;
    }
    if (code == IOCTL(4, 0)) {                               /* REGISTER_IP_ADDRESSES */
        if (dev.state < ST_INITIALIZED || dev.state == ST_ZOMBIE) return ERROR_BAD_COMMAND;
        if (inLen < 40) return ERROR_INVALID_PARAMETER;
        memcpy(dev.addresses, in, 40);
        dev.have_addresses = 1;
        if (dev.state == ST_READY && dev.npaths) dev.state = ST_ENGAGED;
        return 0;
    }
    if (code == IOCTL(5, 0)) {                               /* GET_IP_ADDRESSES */
        if (outLen < 40) return ERROR_INSUFFICIENT_BUFFER;
        memcpy(out, dev.addresses, 40);
        *returned = 40;
        return 0;
    }
    return ERROR_INVALID_FUNCTION;
}

/* Waits up to a second for an event (watching processes come and go) and hands out the oldest;
 * completes with no bytes when none came. */
static int dequeue_locked(uint8_t *out, uint32_t outLen, uint32_t *returned)
{
    struct timespec until;
    clock_gettime(CLOCK_REALTIME, &until);
    until.tv_sec += 1;
    *returned = 0;
    if (dev.state >= ST_READY && dev.state != ST_ZOMBIE) track_processes();
    while (!dev.events_len && pthread_cond_timedwait(&cv, &mu, &until) != ETIMEDOUT) {}
    if (!dev.events_len) return 0;
    size_t len = 16 + rd64(dev.events + 8);
    if (outLen < len) return ERROR_INSUFFICIENT_BUFFER;
    memcpy(out, dev.events, len);
    memmove(dev.events, dev.events + len, dev.events_len - len);
    dev.events_len -= len;
    *returned = (uint32_t)len;
    return 0;
}

BOOL DeviceIoControl(void *device, uint32_t code, const uint8_t *in, uint32_t inLen, uint8_t *out, uint32_t outLen,
                     uint32_t *bytesReturned, OVERLAPPED *overlapped)
{
    uint32_t returned = 0;
    pthread_mutex_lock(&mu);
    int rc = !get_handle(device, H_DEVICE) ? ERROR_INVALID_HANDLE
           : code == IOCTL(2, 0) ? dequeue_locked(out, outLen, &returned)
           : ioctl_locked(code, in, inLen, out, outLen, &returned);
    if (rc != ERROR_INVALID_HANDLE && code != IOCTL(9, 0) && code != IOCTL(7, 0) && code != IOCTL(5, 0)
        && (code != IOCTL(2, 0) || returned))
        dump();
    pthread_mutex_unlock(&mu);
    if (bytesReturned) *bytesReturned = returned;
    if (overlapped) {   /* completed at once: the status and byte count GetOverlappedResult reads */
        overlapped->Internal = (uintptr_t)rc;
        overlapped->InternalHigh = returned;
    }
    return rc ? fail(rc) : 1;
}

BOOL GetOverlappedResult(void *file, OVERLAPPED *overlapped, uint32_t *transferred, BOOL wait)
{
    (void)wait;
    if (!get_handle(file, H_FREE)) return fail(ERROR_INVALID_HANDLE);
    if (!overlapped) return fail(ERROR_INVALID_PARAMETER);
    if (transferred) *transferred = (uint32_t)overlapped->InternalHigh;
    return overlapped->Internal ? fail((int)overlapped->Internal) : 1;
}

/* Every request completes within DeviceIoControl, so nothing is ever left to cancel. */
BOOL CancelIoEx(void *file, OVERLAPPED *overlapped)
{
    (void)overlapped;
    if (!get_handle(file, H_FREE)) return fail(ERROR_INVALID_HANDLE);
    return fail(ERROR_NOT_FOUND);
}
