/*
 * Stand-in for iphlpapi.dll (Windows IP Helper) on Linux: the calls VeldaLia.Service imports
 * (InterfaceInfo.cs, KillSwitchWfp.cs, SplitTunnel/SplitTunnelManager.cs). Answers from this
 * machine's interfaces (/sys/class/net) and IPv4 routes (/proc/net/route), plus the stand-in
 * WireGuard tunnel's adapter while it is up ($VELDALIA_STUB_DIR/tunnel-<name>, written by
 * stubs/tools/wireguard.exe): its index, its AllowedIPs routes and its byte counters.
 * LUIDs are built the Windows way: interface type << 48 | index << 24.
 */
#include "stub.h"
#include <dirent.h>
#include <stddef.h>
#include <arpa/inet.h>

#define ERROR_FILE_NOT_FOUND        2
#define ERROR_INVALID_PARAMETER     87
#define ERROR_INSUFFICIENT_BUFFER   122
#define ERROR_NOT_FOUND             1168

#define IF_TYPE_ETHERNET            6
#define IF_TYPE_SOFTWARE_LOOPBACK   24
#define IF_TYPE_PROP_VIRTUAL        53

typedef struct {
    uint64_t InterfaceLuid;
    uint32_t InterfaceIndex;
    GUID InterfaceGuid;
    WCHAR Alias[257];
    WCHAR Description[257];
    uint32_t PhysicalAddressLength;
    uint8_t PhysicalAddress[32];
    uint8_t PermanentPhysicalAddress[32];
    uint32_t Mtu, Type, TunnelType, MediaType, PhysicalMediumType, AccessType, DirectionType;
    uint8_t InterfaceAndOperStatusFlags;
    uint32_t OperStatus, AdminStatus, MediaConnectState;
    GUID NetworkGuid;
    uint32_t ConnectionType;
    uint64_t TransmitLinkSpeed, ReceiveLinkSpeed;
    uint64_t InOctets, InUcastPkts, InNUcastPkts, InDiscards, InErrors, InUnknownProtos,
             InUcastOctets, InMulticastOctets, InBroadcastOctets,
             OutOctets, OutUcastPkts, OutNUcastPkts, OutDiscards, OutErrors,
             OutUcastOctets, OutMulticastOctets, OutBroadcastOctets, OutQLen;
} MIB_IF_ROW2;
_Static_assert(offsetof(MIB_IF_ROW2, InOctets) == 1208 && sizeof(MIB_IF_ROW2) == 1352, "MIB_IF_ROW2 layout");

typedef struct {
    uint32_t Dest, Mask, Policy, NextHop, IfIndex, Type, Proto, Age, NextHopAs,
             Metric1, Metric2, Metric3, Metric4, Metric5;
} MIB_IPFORWARDROW;

typedef struct {
    char name[64];
    uint32_t index, type, mtu, up;
    uint8_t mac[32];
    uint32_t maclen;
    uint64_t rx, tx, rxp, txp;
    char allowed[512];       /* tunnel only: its AllowedIPs */
} iface;

static int read_line(const char *path, char *out, size_t n)
{
    FILE *f = fopen(path, "r");
    if (!f) return -1;
    int ok = fgets(out, (int)n, f) != NULL;
    fclose(f);
    if (!ok) return -1;
    out[strcspn(out, "\n")] = 0;
    return 0;
}

static uint64_t read_u64(const char *dir, const char *name)
{
    char p[512], v[64];
    snprintf(p, sizeof p, "%s/%s", dir, name);
    return read_line(p, v, sizeof v) == 0 ? strtoull(v, NULL, 10) : 0;
}

/* A process lives while /proc has it and it is no zombie: an orphan here may go unreaped. */
static int process_alive(long pid)
{
    char path[64], buf[512];
    snprintf(path, sizeof path, "/proc/%ld/stat", pid);
    FILE *f = fopen(path, "r");
    if (!f) return 0;
    size_t n = fread(buf, 1, sizeof buf - 1, f);
    fclose(f);
    buf[n] = 0;
    char *close = strrchr(buf, ')');
    return close && close[1] == ' ' && close[2] != 'Z' && close[2] != 'X';
}

/* The stand-in tunnel's adapter, from the state file the wireguard.exe stand-in keeps; 0 when down. */
static int tunnel_iface(const char *file, iface *t)
{
    char path[512], line[600];
    snprintf(path, sizeof path, "%s/%s", stub_dir(), file);
    FILE *f = fopen(path, "r");
    if (!f) return 0;
    memset(t, 0, sizeof *t);
    long pid = 0;
    while (fgets(line, sizeof line, f)) {
        line[strcspn(line, "\n")] = 0;
        char *v = strchr(line, '=');
        if (!v) continue;
        *v++ = 0;
        if (!strcmp(line, "name")) snprintf(t->name, sizeof t->name, "%s", v);
        else if (!strcmp(line, "ifindex")) t->index = (uint32_t)strtoul(v, NULL, 10);
        else if (!strcmp(line, "mtu")) t->mtu = (uint32_t)strtoul(v, NULL, 10);
        else if (!strcmp(line, "pid")) pid = strtol(v, NULL, 10);
        else if (!strcmp(line, "rx_bytes")) t->rx = strtoull(v, NULL, 10);
        else if (!strcmp(line, "tx_bytes")) t->tx = strtoull(v, NULL, 10);
        else if (!strcmp(line, "rx_packets")) t->rxp = strtoull(v, NULL, 10);
        else if (!strcmp(line, "tx_packets")) t->txp = strtoull(v, NULL, 10);
        else if (!strcmp(line, "allowed")) snprintf(t->allowed, sizeof t->allowed, "%s", v);
    }
    fclose(f);
    /* Up while its tunnel process lives. */
    if (!t->name[0] || !t->index || pid <= 0 || !process_alive(pid)) return 0;
    t->type = IF_TYPE_PROP_VIRTUAL;
    t->up = 1;
    return 1;
}

/* Every interface: the machine's, then the stand-in tunnels. Returns the count (at most max). */
static int list_ifaces(iface *out, int max)
{
    int n = 0;
    DIR *d = opendir("/sys/class/net");
    struct dirent *e;
    while (d && (e = readdir(d)) && n < max) {
        if (e->d_name[0] == '.') continue;
        char dir[512], v[128];
        iface *i = &out[n];
        memset(i, 0, sizeof *i);
        snprintf(i->name, sizeof i->name, "%s", e->d_name);
        snprintf(dir, sizeof dir, "/sys/class/net/%s", e->d_name);
        i->index = (uint32_t)read_u64(dir, "ifindex");
        i->mtu = (uint32_t)read_u64(dir, "mtu");
        i->type = read_u64(dir, "type") == 772 ? IF_TYPE_SOFTWARE_LOOPBACK : IF_TYPE_ETHERNET;
        snprintf(dir + strlen(dir), sizeof dir - strlen(dir), "/operstate");
        i->up = read_line(dir, v, sizeof v) == 0 && (!strcmp(v, "up") || !strcmp(v, "unknown"));
        snprintf(dir, sizeof dir, "/sys/class/net/%s/address", e->d_name);
        if (read_line(dir, v, sizeof v) == 0)
            for (char *p = v; *p && i->maclen < 32; p += 3) {
                i->mac[i->maclen++] = (uint8_t)strtoul(p, NULL, 16);
                if (!p[2]) break;
            }
        snprintf(dir, sizeof dir, "/sys/class/net/%s/statistics", e->d_name);
        i->rx = read_u64(dir, "rx_bytes");
        i->tx = read_u64(dir, "tx_bytes");
        i->rxp = read_u64(dir, "rx_packets");
        i->txp = read_u64(dir, "tx_packets");
        n++;
    }
    if (d) closedir(d);
    d = opendir(stub_dir());
    while (d && (e = readdir(d)) && n < max)
        if (!strncmp(e->d_name, "tunnel-", 7) && !strchr(e->d_name, '.') && tunnel_iface(e->d_name, &out[n])) n++;
    if (d) closedir(d);
    return n;
}

static uint64_t luid_of(const iface *i) { return (uint64_t)i->type << 48 | (uint64_t)(i->index & 0xFFFFFF) << 24; }

static int find_iface(iface *all, int n, uint64_t luid, uint32_t index, const char *alias)
{
    for (int k = 0; k < n; k++)
        if ((alias && !strcmp(all[k].name, alias)) || (!alias && luid && luid_of(&all[k]) == luid)
            || (!alias && !luid && all[k].index == index))
            return k;
    return -1;
}

int ConvertInterfaceAliasToLuid(const WCHAR *alias, uint64_t *luid)
{
    iface all[64];
    char name[256];
    if (!alias || !luid) return ERROR_INVALID_PARAMETER;
    w2u(alias, name, sizeof name);
    int n = list_ifaces(all, 64), k = find_iface(all, n, 0, 0, name);
    if (k < 0) return ERROR_INVALID_PARAMETER;
    *luid = luid_of(&all[k]);
    return 0;
}

int ConvertInterfaceLuidToIndex(const uint64_t *luid, uint32_t *index)
{
    iface all[64];
    if (!luid || !index || !*luid) return ERROR_INVALID_PARAMETER;
    int n = list_ifaces(all, 64), k = find_iface(all, n, *luid, 0, NULL);
    if (k < 0) return ERROR_FILE_NOT_FOUND;
    *index = all[k].index;
    return 0;
}

int ConvertInterfaceIndexToLuid(uint32_t index, uint64_t *luid)
{
    iface all[64];
    if (!luid || !index) return ERROR_INVALID_PARAMETER;
    int n = list_ifaces(all, 64), k = find_iface(all, n, 0, index, NULL);
    if (k < 0) { *luid = 0; return ERROR_FILE_NOT_FOUND; }
    *luid = luid_of(&all[k]);
    return 0;
}

/* Finds the row by InterfaceLuid, or by InterfaceIndex when the LUID is zero, and fills it. */
int GetIfEntry2(MIB_IF_ROW2 *row)
{
    iface all[64];
    if (!row) return ERROR_INVALID_PARAMETER;
    int n = list_ifaces(all, 64), k = find_iface(all, n, row->InterfaceLuid, row->InterfaceIndex, NULL);
    if (k < 0) return ERROR_FILE_NOT_FOUND;
    iface *i = &all[k];
    memset(row, 0, sizeof *row);
    row->InterfaceLuid = luid_of(i);
    row->InterfaceIndex = i->index;
    u2w(i->name, row->Alias, 257);
    u2w(i->name, row->Description, 257);
    row->PhysicalAddressLength = i->maclen;
    memcpy(row->PhysicalAddress, i->mac, i->maclen);
    memcpy(row->PermanentPhysicalAddress, i->mac, i->maclen);
    row->Mtu = i->mtu;
    row->Type = i->type;
    row->MediaType = 0;                       /* NdisMedium802_3 */
    row->OperStatus = i->up ? 1 : 2;          /* IfOperStatusUp / Down */
    row->AdminStatus = 1;
    row->MediaConnectState = i->up ? 1 : 2;   /* connected / disconnected */
    row->ConnectionType = 1;                  /* dedicated */
    row->InOctets = row->InUcastOctets = i->rx;
    row->OutOctets = row->OutUcastOctets = i->tx;
    row->InUcastPkts = i->rxp;
    row->OutUcastPkts = i->txp;
    return 0;
}

/* The IPv4 routes: /proc/net/route (addresses there are already network-order words), then the
 * stand-in tunnels' AllowedIPs as on-link routes on their adapters. */
static int list_routes(MIB_IPFORWARDROW *out, int max)
{
    iface all[64];
    int n = list_ifaces(all, 64), r = 0;
    char line[512], ifname[64];
    FILE *f = fopen("/proc/net/route", "r");
    if (f && fgets(line, sizeof line, f))
        while (fgets(line, sizeof line, f) && r < max) {
            unsigned dest, gw, flags, refcnt, use, metric, mask;
            if (sscanf(line, "%63s %x %x %x %u %u %u %x", ifname, &dest, &gw, &flags, &refcnt, &use, &metric, &mask) != 8
                || !(flags & 1))
                continue;
            int k = find_iface(all, n, 0, 0, ifname);
            MIB_IPFORWARDROW *row = &out[r++];
            memset(row, 0, sizeof *row);
            row->Dest = dest; row->Mask = mask; row->NextHop = gw;
            row->IfIndex = k >= 0 ? all[k].index : 0;
            row->Type = gw ? 4 : 3;          /* indirect / direct */
            row->Proto = 3;                  /* netmgmt */
            row->Metric1 = metric;
            row->Metric2 = row->Metric3 = row->Metric4 = row->Metric5 = 0xFFFFFFFFu;
        }
    if (f) fclose(f);
    for (int k = 0; k < n; k++) {
        if (all[k].type != IF_TYPE_PROP_VIRTUAL) continue;
        char buf[512], *save = NULL;
        snprintf(buf, sizeof buf, "%s", all[k].allowed);
        for (char *tok = strtok_r(buf, ", ", &save); tok && r < max; tok = strtok_r(NULL, ", ", &save)) {
            char *slash = strchr(tok, '/');
            struct in_addr a;
            int prefix = slash ? atoi(slash + 1) : 32;
            if (slash) *slash = 0;
            if (inet_pton(AF_INET, tok, &a) != 1 || prefix < 0 || prefix > 32) continue;
            MIB_IPFORWARDROW *row = &out[r++];
            memset(row, 0, sizeof *row);
            row->Mask = prefix ? htonl(0xFFFFFFFFu << (32 - prefix)) : 0;
            row->Dest = a.s_addr & row->Mask;
            row->IfIndex = all[k].index;
            row->Type = 3;
            row->Proto = 3;
            row->Metric1 = 5;
            row->Metric2 = row->Metric3 = row->Metric4 = row->Metric5 = 0xFFFFFFFFu;
        }
    }
    return r;
}

static int by_dest(const void *a, const void *b)
{
    uint32_t x = ntohl(((const MIB_IPFORWARDROW *)a)->Dest), y = ntohl(((const MIB_IPFORWARDROW *)b)->Dest);
    return x < y ? -1 : x > y;
}

/* Table: a DWORD count, then the rows. */
int GetIpForwardTable(void *table, uint32_t *size, int order)
{
    MIB_IPFORWARDROW rows[256];
    if (!size) return ERROR_INVALID_PARAMETER;
    int n = list_routes(rows, 256);
    uint32_t need = 4 + (uint32_t)n * sizeof(MIB_IPFORWARDROW);
    if (!table || *size < need) { *size = need; return ERROR_INSUFFICIENT_BUFFER; }
    if (order) qsort(rows, (size_t)n, sizeof rows[0], by_dest);
    memcpy(table, &n, 4);
    memcpy((uint8_t *)table + 4, rows, (size_t)n * sizeof rows[0]);
    return 0;
}

/* The interface of the longest-prefix route to destAddr (network order), lowest metric on a tie. */
int GetBestInterface(uint32_t destAddr, uint32_t *bestIfIndex)
{
    MIB_IPFORWARDROW rows[256];
    if (!bestIfIndex) return ERROR_INVALID_PARAMETER;
    int n = list_routes(rows, 256), best = -1;
    for (int k = 0; k < n; k++) {
        if ((destAddr & rows[k].Mask) != rows[k].Dest) continue;
        if (best < 0 || ntohl(rows[k].Mask) > ntohl(rows[best].Mask)
            || (rows[k].Mask == rows[best].Mask && rows[k].Metric1 < rows[best].Metric1))
            best = k;
    }
    if (best < 0) return ERROR_NOT_FOUND;
    *bestIfIndex = rows[best].IfIndex;
    return 0;
}
