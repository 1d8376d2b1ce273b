/*
 * win32.c - a plain stand-in, for Linux, for the few Windows DLL functions that
 * DistributionServer P/Invokes, so that its code runs under Mono.
 * DistributionServer.dll.config (a Mono dllmap beside DistributionServer.dll) maps
 * advapi32, mpr, netapi32 and kernel32 to this library (libwin32stub.so).
 *
 *  advapi32  LogonUser: accepts any credentials; the token is the current uid,
 *            which is what Mono's WindowsIdentity(IntPtr) takes on Linux.
 *  mpr       WNetAddConnection2/3, WNetCancelConnection2: nothing to connect,
 *            shares are plain folders (see stubs/share.sh); always succeed.
 *  netapi32  NetShareEnum (level 2): the shares of server S are the entries of
 *            /S/ that are symlinks to folders, as stubs/share.sh lays them out.
 *            NetFileEnum, NetSessionEnum: no open files or sessions.
 *            NetFileClose: succeeds. NetApiBufferFree: free().
 *  kernel32  GetShortPathName/GetLongPathName: there are no 8.3 names, the path
 *            is copied as it is. CreateFileW/ReadFile/WriteFile/CloseHandle/
 *            DeleteFileW on "file:stream" (an NTFS alternate data stream) keep
 *            the stream as the extended attribute user.<stream> of file.
 *
 * Strings from Mono: CharSet.Unicode/LPWStr arrive as UTF-16 (uint16_t), the
 * default (Ansi) and CharSet.Auto/LPTStr ones as UTF-8. Errors are reported in
 * errno, which Mono hands out as Marshal.GetLastWin32Error(); so errno is set to
 * the Windows error code (ENOENT happens to be 2, ERROR_FILE_NOT_FOUND, too).
 *
 * Build: gcc -shared -fPIC -O2 -o libwin32stub.so win32.c
 */
#define _GNU_SOURCE
#include <dirent.h>
#include <errno.h>
#include <fcntl.h>
#include <limits.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <sys/xattr.h>
#include <unistd.h>

#define EXPORT __attribute__((visibility("default")))

typedef uint16_t wchar16;

/* Windows error codes, set as errno. */
#define ERROR_FILE_NOT_FOUND   2
#define ERROR_PATH_NOT_FOUND   3
#define ERROR_ACCESS_DENIED    5
#define ERROR_INVALID_HANDLE   6
#define ERROR_NOT_ENOUGH_MEMORY 8
#define ERROR_NOT_SUPPORTED    50
#define ERROR_BAD_NETPATH      53
#define ERROR_INVALID_PARAMETER 87
#define ERROR_DISK_FULL        112
#define ERROR_INVALID_LEVEL    124

static int win_error(int e)
{
    switch (e) {
    case ENOENT: case ENODATA: return ERROR_FILE_NOT_FOUND;
    case ENOTDIR: return ERROR_PATH_NOT_FOUND;
    case EACCES: case EPERM: case EROFS: return ERROR_ACCESS_DENIED;
    case EBADF: return ERROR_INVALID_HANDLE;
    case ENOMEM: return ERROR_NOT_ENOUGH_MEMORY;
    case ENOTSUP: return ERROR_NOT_SUPPORTED;
    case ENOSPC: case E2BIG: case EDQUOT: return ERROR_DISK_FULL;
    default: return e;
    }
}

/* ---- strings ---- */

static size_t wlen(const wchar16 *s)
{
    size_t n = 0;
    while (s[n]) n++;
    return n;
}

/* UTF-16 to a new UTF-8 string; with slashes != 0 each '\' becomes '/'. */
static char *to_utf8(const wchar16 *s, int slashes)
{
    size_t n, i, o = 0;
    char *r;
    if (!s) return NULL;
    n = wlen(s);
    r = malloc(n * 3 + 1);
    if (!r) return NULL;
    for (i = 0; i < n; i++) {
        uint32_t c = s[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < n && s[i + 1] >= 0xDC00 && s[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (s[++i] - 0xDC00);
        else if (c >= 0xD800 && c < 0xE000)
            c = 0xFFFD;                          /* lone surrogate */
        if (c == '\\' && slashes) c = '/';
        if (c < 0x80) r[o++] = (char)c;
        else if (c < 0x800) { r[o++] = 0xC0 | (c >> 6); r[o++] = 0x80 | (c & 0x3F); }
        else if (c < 0x10000) { r[o++] = 0xE0 | (c >> 12); r[o++] = 0x80 | ((c >> 6) & 0x3F); r[o++] = 0x80 | (c & 0x3F); }
        else { r[o++] = 0xF0 | (c >> 18); r[o++] = 0x80 | ((c >> 12) & 0x3F); r[o++] = 0x80 | ((c >> 6) & 0x3F); r[o++] = 0x80 | (c & 0x3F); }
    }
    r[o] = 0;
    return r;
}

/* Decodes one UTF-8 sequence at s (advancing it); invalid bytes give U+FFFD. */
static uint32_t utf8_next(const unsigned char **s)
{
    const unsigned char *p = *s;
    uint32_t c = *p++;
    int more = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
    if (c >= 0x80 && (c < 0xC0 || c >= 0xF8)) { *s = p; return 0xFFFD; }
    if (more) c &= 0x3F >> more;
    while (more--) {
        if ((*p & 0xC0) != 0x80) { *s = p; return 0xFFFD; }
        c = (c << 6) | (*p++ & 0x3F);
    }
    *s = p;
    return c;
}

/* Number of UTF-16 units of a UTF-8 string (what .NET counts as characters). */
static size_t utf16_units(const char *s)
{
    const unsigned char *p = (const unsigned char *)s;
    size_t n = 0;
    while (*p) n += utf8_next(&p) >= 0x10000 ? 2 : 1;
    return n;
}

/* Writes UTF-8 s as UTF-16 at d (terminated); returns the next free unit. */
static wchar16 *put_utf16(wchar16 *d, const char *s)
{
    const unsigned char *p = (const unsigned char *)s;
    while (*p) {
        uint32_t c = utf8_next(&p);
        if (c >= 0x10000) {
            c -= 0x10000;
            *d++ = (wchar16)(0xD800 + (c >> 10));
            *d++ = (wchar16)(0xDC00 + (c & 0x3FF));
        } else {
            *d++ = (wchar16)c;
        }
    }
    *d++ = 0;
    return d;
}

/* ---- advapi32 ---- */

EXPORT int LogonUser(const char *user, const char *domain, const char *password,
                     int logon_type, int logon_provider, intptr_t *token)
{
    (void)user; (void)domain; (void)password; (void)logon_type; (void)logon_provider;
    if (token) *token = (intptr_t)getuid();
    return 1;
}

/* ---- mpr ---- */

EXPORT int WNetAddConnection2(void *netresource, const wchar16 *password,
                              const wchar16 *user, int flags)
{
    (void)netresource; (void)password; (void)user; (void)flags;
    return 0;
}

EXPORT int WNetAddConnection3(void *owner, void *netresource, const wchar16 *password,
                              const wchar16 *user, int flags)
{
    (void)owner; (void)netresource; (void)password; (void)user; (void)flags;
    return 0;
}

EXPORT int WNetCancelConnection2(const wchar16 *name, uint32_t flags, int force)
{
    (void)name; (void)flags; (void)force;
    return 0;
}

/* ---- netapi32 ---- */

typedef struct {                 /* SHARE_INFO_2, 64-bit layout: 56 bytes */
    wchar16 *netname;
    uint32_t type;
    wchar16 *remark;
    uint32_t permissions;
    uint32_t max_uses;
    uint32_t current_uses;
    wchar16 *path;
    wchar16 *passwd;
} share_info_2;

EXPORT int NetShareEnum(const wchar16 *server, int level, void **bufptr, int prefmaxlen,
                        int *entriesread, int *totalentries, int *resume)
{
    char *name = NULL, *dirpath = NULL;
    char **names = NULL, **paths = NULL;
    size_t count = 0, cap = 0, strunits = 0, i;
    struct dirent *de;
    DIR *d;
    int ret = 0;
    (void)prefmaxlen; (void)resume;

    *bufptr = NULL;
    *entriesread = *totalentries = 0;
    if (level != 2) return ERROR_INVALID_LEVEL;

    /* "\\srv", "srv": the shares of srv are served under /srv/ (NULL: localhost) */
    name = server ? to_utf8(server, 1) : strdup("localhost");
    if (!name) return ERROR_NOT_ENOUGH_MEMORY;
    {
        char *n = name;
        while (*n == '/') n++;
        memmove(name, n, strlen(n) + 1);
        if (!*name) { free(name); name = strdup("localhost"); if (!name) return ERROR_NOT_ENOUGH_MEMORY; }
    }
    if (strchr(name, '/') || !strcmp(name, ".") || !strcmp(name, "..") ||
        asprintf(&dirpath, "/%s", name) < 0) {
        free(name);
        return ERROR_BAD_NETPATH;
    }
    d = opendir(dirpath);
    if (!d) { ret = ERROR_BAD_NETPATH; goto out; }

    while ((de = readdir(d))) {
        char *link, *real;
        struct stat lst, st;
        if (!strcmp(de->d_name, ".") || !strcmp(de->d_name, "..")) continue;
        if (asprintf(&link, "%s/%s", dirpath, de->d_name) < 0) { ret = ERROR_NOT_ENOUGH_MEMORY; break; }
        if (lstat(link, &lst) || !S_ISLNK(lst.st_mode) || stat(link, &st) || !S_ISDIR(st.st_mode) ||
            !(real = realpath(link, NULL))) {
            free(link);
            continue;
        }
        free(link);
        if (count == cap) {
            size_t nc = cap ? cap * 2 : 8;
            char **nn = realloc(names, nc * sizeof *nn), **np;
            if (nn) names = nn;
            np = nn ? realloc(paths, nc * sizeof *np) : NULL;
            if (np) paths = np;
            if (!nn || !np) { free(real); ret = ERROR_NOT_ENOUGH_MEMORY; break; }
            cap = nc;
        }
        names[count] = strdup(de->d_name);
        paths[count] = real;
        if (!names[count]) { free(real); ret = ERROR_NOT_ENOUGH_MEMORY; break; }
        strunits += utf16_units(names[count]) + utf16_units(real) + 4;  /* + remark, password */
        count++;
    }
    closedir(d);

    if (ret == 0 && count > 0) {
        /* one block: the array, then the UTF-16 strings it points to */
        share_info_2 *si = calloc(1, count * sizeof *si + strunits * sizeof(wchar16));
        wchar16 *s;
        if (!si) { ret = ERROR_NOT_ENOUGH_MEMORY; goto out; }
        s = (wchar16 *)(si + count);
        for (i = 0; i < count; i++) {
            si[i].netname = s; s = put_utf16(s, names[i]);
            si[i].remark = s;  s = put_utf16(s, "");
            si[i].path = s;    s = put_utf16(s, paths[i]);
            si[i].passwd = s;  s = put_utf16(s, "");
        }
        *bufptr = si;
        *entriesread = *totalentries = (int)count;
    }
out:
    for (i = 0; i < count; i++) { free(names[i]); free(paths[i]); }
    free(names); free(paths); free(dirpath); free(name);
    return ret;
}

EXPORT int NetFileEnum(const wchar16 *server, const wchar16 *basepath, const wchar16 *user,
                       int level, void **bufptr, int prefmaxlen, int *entriesread,
                       int *totalentries, void *resume)
{
    (void)server; (void)basepath; (void)user; (void)level; (void)prefmaxlen; (void)resume;
    if (bufptr) *bufptr = NULL;
    *entriesread = *totalentries = 0;
    return 0;
}

EXPORT int NetSessionEnum(const wchar16 *server, const wchar16 *client, const wchar16 *user,
                          int level, void **bufptr, int prefmaxlen, int *entriesread,
                          int *totalentries, int *resume)
{
    (void)server; (void)client; (void)user; (void)level; (void)prefmaxlen; (void)resume;
    if (bufptr) *bufptr = NULL;
    *entriesread = *totalentries = 0;
    return 0;
}

EXPORT int NetFileClose(const wchar16 *server, int id)
{
    (void)server; (void)id;
    return 0;
}

EXPORT int NetApiBufferFree(void *buffer)
{
    free(buffer);
    return 0;
}

/* ---- kernel32: short and long path names ---- */

/* Copies path into buf (room for len characters). Returns the path's length in
 * characters, or when it does not fit the size to pass (terminator included).
 * Mono passes LPTStr as UTF-8 here and allocates len + 1 bytes for the
 * StringBuilder, so the fit is counted in bytes, the length in UTF-16 units. */
static int copy_path(const char *path, char *buf, int len)
{
    size_t bytes;
    if (!path) { errno = ERROR_INVALID_PARAMETER; return 0; }
    bytes = strlen(path);
    if (!buf || len < 0 || (size_t)len < bytes + 1)
        return (int)bytes + 1;
    memcpy(buf, path, bytes + 1);
    return (int)utf16_units(path);
}

EXPORT int GetShortPathName(const char *path, char *buf, int len) { return copy_path(path, buf, len); }
EXPORT int GetLongPathName(const char *path, char *buf, int len) { return copy_path(path, buf, len); }

/* ---- kernel32: alternate data streams as extended attributes ---- */

#define GENERIC_WRITE 0x40000000u
#define INVALID_HANDLE ((void *)(intptr_t)-1)
#define HANDLE_MAGIC 0x5354524dU          /* "STRM" */

typedef struct {
    uint32_t magic;
    int writing;
    char *file;                  /* Linux path of the file */
    char *attr;                  /* "user.<stream>", or NULL for the file itself */
    unsigned char *data;
    size_t len, cap, pos;
} stream_handle;

/* Splits "path:stream" (UTF-16, '\' read as '/') into file and "user.stream".
 * A ':' before the last '/' is part of the path; without a stream, attr is NULL. */
static int split_stream(const wchar16 *name, char **file, char **attr)
{
    char *p = to_utf8(name, 1), *colon, *slash;
    *file = *attr = NULL;
    if (!p) return -1;
    colon = strrchr(p, ':');
    slash = strrchr(p, '/');
    if (colon && (!slash || colon > slash) && colon[1]) {
        *colon = 0;
        if (asprintf(attr, "user.%s", colon + 1) < 0) { free(p); *attr = NULL; return -1; }
    }
    *file = p;
    return 0;
}

static void free_handle(stream_handle *h)
{
    h->magic = 0;
    free(h->file); free(h->attr); free(h->data); free(h);
}

/* Loads the stream (or the whole file) into h->data. */
static int load(stream_handle *h)
{
    if (h->attr) {
        for (;;) {
            ssize_t n = getxattr(h->file, h->attr, NULL, 0), m;
            if (n < 0) return -1;
            free(h->data);
            h->data = malloc(n ? (size_t)n : 1);
            if (!h->data) return -1;
            m = getxattr(h->file, h->attr, h->data, (size_t)n);
            if (m >= 0) { h->len = (size_t)m; return 0; }
            if (errno != ERANGE) return -1;       /* value grew meanwhile: again */
        }
    } else {
        FILE *f = fopen(h->file, "rb");
        unsigned char chunk[65536];
        size_t n;
        if (!f) return -1;
        while ((n = fread(chunk, 1, sizeof chunk, f)) > 0) {
            unsigned char *nd = realloc(h->data, h->len + n);
            if (!nd) { fclose(f); return -1; }
            h->data = nd;
            memcpy(h->data + h->len, chunk, n);
            h->len += n;
        }
        n = ferror(f);
        fclose(f);
        if (n) { errno = EIO; return -1; }
        return 0;
    }
}

/* Stores h->data as the stream (or the whole file). */
static int store(stream_handle *h)
{
    if (h->attr)
        return setxattr(h->file, h->attr, h->data ? (void *)h->data : (void *)"", h->len, 0);
    {
        FILE *f = fopen(h->file, "wb");
        int bad;
        if (!f) return -1;
        bad = h->len && fwrite(h->data, 1, h->len, f) != h->len;
        if (fclose(f) || bad) return -1;
        return 0;
    }
}

EXPORT void *CreateFileW(const wchar16 *name, uint32_t access, uint32_t share, void *security,
                         uint32_t disposition, uint32_t flags, void *template_file)
{
    stream_handle *h;
    int e;
    (void)share; (void)security; (void)disposition; (void)flags; (void)template_file;
    if (!name) { errno = ERROR_INVALID_PARAMETER; return INVALID_HANDLE; }
    h = calloc(1, sizeof *h);
    if (!h || split_stream(name, &h->file, &h->attr)) {
        if (h) free_handle(h);
        errno = ERROR_NOT_ENOUGH_MEMORY;
        return INVALID_HANDLE;
    }
    h->magic = HANDLE_MAGIC;
    h->writing = (access & GENERIC_WRITE) != 0;
    if (h->writing) {
        /* CREATE_ALWAYS: an empty value, stored on CloseHandle. As on Windows the
         * file is created when missing; this also checks that it can be written. */
        int fd = open(h->file, O_WRONLY | O_CREAT | (h->attr ? 0 : O_TRUNC), 0666);
        if (fd < 0) goto fail;
        close(fd);
    } else if (load(h)) {
        goto fail;
    }
    return h;
fail:
    e = errno;
    free_handle(h);
    errno = win_error(e);
    return INVALID_HANDLE;
}

static stream_handle *get_handle(void *p)
{
    stream_handle *h = p;
    if (!h || p == INVALID_HANDLE || h->magic != HANDLE_MAGIC) {
        errno = ERROR_INVALID_HANDLE;
        return NULL;
    }
    return h;
}

EXPORT int ReadFile(void *handle, unsigned char *buf, uint32_t count, uint32_t *done, void *overlapped)
{
    stream_handle *h = get_handle(handle);
    size_t n;
    (void)overlapped;
    if (done) *done = 0;
    if (!h) return 0;
    if (h->writing) { errno = ERROR_ACCESS_DENIED; return 0; }
    n = h->len - h->pos;
    if (n > count) n = count;
    if (n) memcpy(buf, h->data + h->pos, n);
    h->pos += n;
    if (done) *done = (uint32_t)n;
    return 1;
}

EXPORT int WriteFile(void *handle, const unsigned char *buf, uint32_t count, uint32_t *done, void *overlapped)
{
    stream_handle *h = get_handle(handle);
    (void)overlapped;
    if (done) *done = 0;
    if (!h) return 0;
    if (!h->writing) { errno = ERROR_ACCESS_DENIED; return 0; }
    if (h->len + count > h->cap) {
        size_t nc = h->cap ? h->cap : 256;
        unsigned char *nd;
        while (nc < h->len + count) nc *= 2;
        nd = realloc(h->data, nc);
        if (!nd) { errno = ERROR_NOT_ENOUGH_MEMORY; return 0; }
        h->data = nd;
        h->cap = nc;
    }
    if (count) memcpy(h->data + h->len, buf, count);
    h->len += count;
    if (done) *done = count;
    return 1;
}

EXPORT int CloseHandle(void *handle)
{
    stream_handle *h = get_handle(handle);
    int ok = 1, e = 0;
    if (!h) return 0;
    if (h->writing && store(h)) { ok = 0; e = errno; }
    free_handle(h);
    if (!ok) errno = win_error(e);
    return ok;
}

EXPORT int DeleteFileW(const wchar16 *name)
{
    char *file, *attr;
    int r, e;
    if (!name) { errno = ERROR_INVALID_PARAMETER; return 0; }
    if (split_stream(name, &file, &attr)) { errno = ERROR_NOT_ENOUGH_MEMORY; return 0; }
    r = attr ? removexattr(file, attr) : unlink(file);
    e = errno;
    free(file); free(attr);
    if (r) { errno = win_error(e); return 0; }
    return 1;
}
