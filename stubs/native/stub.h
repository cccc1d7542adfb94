/* Shared bits of the native stand-ins (fwpuclnt.dll, iphlpapi.dll, kernel32.dll) built for Linux. */
#ifndef VELDALIA_STUB_H
#define VELDALIA_STUB_H
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

typedef struct { uint32_t d1; uint16_t d2, d3; uint8_t d4[8]; } GUID;   /* Windows GUID layout */
typedef uint16_t WCHAR;                                                /* UTF-16 code unit */

/* The stand-ins' shared state folder: VELDALIA_STUB_DIR, default /tmp/veldalia-stubs. */
static inline const char *stub_dir(void)
{
    const char *d = getenv("VELDALIA_STUB_DIR");
    return d && *d ? d : "/tmp/veldalia-stubs";
}

static inline void stub_path(char *out, size_t n, const char *name)
{
    snprintf(out, n, "%s/%s", stub_dir(), name);
}

/* UTF-16 (BMP only, as Windows paths and aliases here are) to UTF-8. */
static inline void w2u(const WCHAR *w, char *out, size_t n)
{
    size_t o = 0;
    for (; w && *w && o + 4 < n; w++) {
        WCHAR c = *w;
        if (c < 0x80) out[o++] = (char)c;
        else if (c < 0x800) { out[o++] = (char)(0xC0 | c >> 6); out[o++] = (char)(0x80 | (c & 0x3F)); }
        else { out[o++] = (char)(0xE0 | c >> 12); out[o++] = (char)(0x80 | (c >> 6 & 0x3F)); out[o++] = (char)(0x80 | (c & 0x3F)); }
    }
    out[o] = 0;
}

/* UTF-8 to UTF-16 into at most n units including the terminator; returns units written without it. */
static inline size_t u2w(const char *s, WCHAR *out, size_t n)
{
    size_t o = 0;
    const unsigned char *p = (const unsigned char *)s;
    while (*p && o + 1 < n) {
        if (*p < 0x80) out[o++] = *p++;
        else if ((*p & 0xE0) == 0xC0 && p[1]) { out[o++] = (WCHAR)((p[0] & 0x1F) << 6 | (p[1] & 0x3F)); p += 2; }
        else if ((*p & 0xF0) == 0xE0 && p[1] && p[2]) { out[o++] = (WCHAR)((p[0] & 0x0F) << 12 | (p[1] & 0x3F) << 6 | (p[2] & 0x3F)); p += 3; }
        else p++;
    }
    out[o] = 0;
    return o;
}

static inline size_t wlen(const WCHAR *w) { size_t n = 0; while (w && w[n]) n++; return n; }

#endif
