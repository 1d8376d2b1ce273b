/*
 * win32.c - a plain stand-in, for Linux, for the Windows DLL functions that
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
 * errno, which Mono hands out as Marshal.GetLastWin32Error(); ENOENT and ENODATA
 * are reported as 2, ERROR_FILE_NOT_FOUND.
 *
 * Build: gcc -shared -fPIC -O2 -o libwin32stub.so win32.c
 */
#define _GNU_SOURCE
#include <dirent.h>
#include <errno.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <sys/xattr.h>
#include <unistd.h>

#define EXPORT __attribute__((visibility("default")))
#define GENERIC_WRITE 0x40000000u
#define INVALID_HANDLE ((void *)(intptr_t)-1)

typedef uint16_t wchar16;

/* UTF-16 to UTF-8; a backslash is read as a slash. */
static char *to_utf8(const wchar16 *s)
{
    size_t n = 0, o = 0, i;
    char *r;
    while (s[n]) n++;
    r = malloc(n * 3 + 1);
    for (i = 0; i < n; i++) {
        uint32_t c = s[i] == '\\' ? '/' : s[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < n)
            c = 0x10000 + ((c - 0xD800) << 10) + (s[++i] - 0xDC00);
        if (c < 0x80) r[o++] = (char)c;
        else if (c < 0x800) { r[o++] = 0xC0 | (c >> 6); r[o++] = 0x80 | (c & 0x3F); }
        else if (c < 0x10000) { r[o++] = 0xE0 | (c >> 12); r[o++] = 0x80 | ((c >> 6) & 0x3F); r[o++] = 0x80 | (c & 0x3F); }
        else { r[o++] = 0xF0 | (c >> 18); r[o++] = 0x80 | ((c >> 12) & 0x3F); r[o++] = 0x80 | ((c >> 6) & 0x3F); r[o++] = 0x80 | (c & 0x3F); }
    }
    r[o] = 0;
    return r;
}

/* Appends UTF-8 text s as a terminated UTF-16 string at d; returns the end. */
static wchar16 *put_utf16(wchar16 *d, const char *s)
{
    const unsigned char *p = (const unsigned char *)s;
    while (*p) {
        uint32_t c = *p++;
        int more = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
        if (more) c &= 0x3F >> more;
        while (more-- && *p) c = (c << 6) | (*p++ & 0x3F);
        if (c >= 0x10000) { c -= 0x10000; *d++ = 0xD800 + (c >> 10); *d++ = 0xDC00 + (c & 0x3FF); }
        else *d++ = (wchar16)c;
    }
    *d++ = 0;
    return d;
}

EXPORT int LogonUser(const char *user, const char *domain, const char *password,
                     int logon_type, int logon_provider, intptr_t *token)
{
    *token = (intptr_t)getuid();
    return 1;
}

EXPORT int WNetAddConnection2(void *resource, const wchar16 *password, const wchar16 *user, int flags) { return 0; }
EXPORT int WNetAddConnection3(void *owner, void *resource, const wchar16 *password, const wchar16 *user, int flags) { return 0; }
EXPORT int WNetCancelConnection2(const wchar16 *name, uint32_t flags, int force) { return 0; }

typedef struct {                 /* SHARE_INFO_2, 64-bit layout */
    wchar16 *netname;
    uint32_t type;
    wchar16 *remark;
    uint32_t permissions, max_uses, current_uses;
    wchar16 *path;
    wchar16 *passwd;
} share_info_2;

EXPORT int NetShareEnum(const wchar16 *server, int level, void **bufptr, int prefmaxlen,
                        int *entriesread, int *totalentries, int *resume)
{
    char *name = to_utf8(server), *dir, *names[256], *paths[256];
    size_t count = 0, units = 0, i;
    struct dirent *de;
    DIR *d;
    *bufptr = NULL;
    *entriesread = *totalentries = 0;
    if (asprintf(&dir, "/%s", name + strspn(name, "/")) < 0) return 8;
    free(name);
    d = opendir(dir);
    if (!d) { free(dir); return 53; }          /* ERROR_BAD_NETPATH */
    while ((de = readdir(d)) && count < 256) {
        char *link, *real;
        struct stat st;
        if (asprintf(&link, "%s/%s", dir, de->d_name) < 0) break;
        if (de->d_name[0] != '.' && !lstat(link, &st) && S_ISLNK(st.st_mode) && (real = realpath(link, NULL))) {
            names[count] = strdup(de->d_name);
            paths[count] = real;
            units += strlen(names[count]) + strlen(real) + 4;
            count++;
        }
        free(link);
    }
    closedir(d);
    free(dir);
    if (count) {
        share_info_2 *si = calloc(1, count * sizeof *si + units * sizeof(wchar16));
        wchar16 *s = (wchar16 *)(si + count);
        for (i = 0; i < count; i++) {
            si[i].netname = s; s = put_utf16(s, names[i]);
            si[i].remark = s;  s = put_utf16(s, "");
            si[i].path = s;    s = put_utf16(s, paths[i]);
            si[i].passwd = s;  s = put_utf16(s, "");
            free(names[i]); free(paths[i]);
        }
        *bufptr = si;
    }
    *entriesread = *totalentries = (int)count;
    return 0;
}

EXPORT int NetFileEnum(const wchar16 *server, const wchar16 *basepath, const wchar16 *user, int level,
                       void **bufptr, int prefmaxlen, int *entriesread, int *totalentries, void *resume)
{
    *bufptr = NULL;
    *entriesread = *totalentries = 0;
    return 0;
}

EXPORT int NetSessionEnum(const wchar16 *server, const wchar16 *client, const wchar16 *user, int level,
                          void **bufptr, int prefmaxlen, int *entriesread, int *totalentries, int *resume)
{
    *bufptr = NULL;
    *entriesread = *totalentries = 0;
    return 0;
}

EXPORT int NetFileClose(const wchar16 *server, int id) { return 0; }
EXPORT int NetApiBufferFree(void *buffer) { free(buffer); return 0; }

/* Copies the path; returns its length, or the size needed when the buffer is too small. */
static int copy_path(const char *path, char *buf, int len)
{
    int n = (int)strlen(path);
    if (len < n + 1) return n + 1;
    memcpy(buf, path, n + 1);
    return n;
}

EXPORT int GetShortPathName(const char *path, char *buf, int len) { return copy_path(path, buf, len); }
EXPORT int GetLongPathName(const char *path, char *buf, int len) { return copy_path(path, buf, len); }

typedef struct {
    char *file, *attr;           /* file and "user.<stream>" */
    int writing;
    unsigned char *data;
    size_t len, pos;
} stream_handle;

/* Splits "file:stream" into the file and the attribute name user.<stream>. */
static int split_stream(const wchar16 *name, char **file, char **attr)
{
    char *colon;
    *file = to_utf8(name);
    colon = strrchr(*file, ':');
    if (!colon || strchr(colon, '/')) { free(*file); errno = 2; return -1; }
    *colon = 0;
    return asprintf(attr, "user.%s", colon + 1) < 0 ? -1 : 0;
}

static void set_error(void)
{
    errno = errno == ENOENT || errno == ENODATA ? 2 : errno;
}

EXPORT void *CreateFileW(const wchar16 *name, uint32_t desired, uint32_t share, void *security,
                         uint32_t disposition, uint32_t flags, void *template_file)
{
    stream_handle *h = calloc(1, sizeof *h);
    ssize_t n;
    if (split_stream(name, &h->file, &h->attr)) { free(h); return INVALID_HANDLE; }
    h->writing = (desired & GENERIC_WRITE) != 0;
    if (h->writing)
        n = access(h->file, W_OK);
    else if ((n = getxattr(h->file, h->attr, NULL, 0)) >= 0) {
        h->data = malloc(n + 1);
        n = getxattr(h->file, h->attr, h->data, n);
        h->len = n < 0 ? 0 : (size_t)n;
    }
    if (n < 0) {
        set_error();
        free(h->file); free(h->attr); free(h->data); free(h);
        return INVALID_HANDLE;
    }
    return h;
}

EXPORT int ReadFile(stream_handle *h, unsigned char *buf, uint32_t count, uint32_t *done, void *overlapped)
{
    size_t n = h->len - h->pos < count ? h->len - h->pos : count;
    memcpy(buf, h->data + h->pos, n);
    h->pos += n;
    *done = (uint32_t)n;
    return 1;
}

EXPORT int WriteFile(stream_handle *h, const unsigned char *buf, uint32_t count, uint32_t *done, void *overlapped)
{
    h->data = realloc(h->data, h->len + count + 1);
    memcpy(h->data + h->len, buf, count);
    h->len += count;
    *done = count;
    return 1;
}

EXPORT int CloseHandle(stream_handle *h)
{
    int ok = !h->writing || setxattr(h->file, h->attr, h->data ? (void *)h->data : "", h->len, 0) == 0;
    if (!ok) set_error();
    free(h->file); free(h->attr); free(h->data); free(h);
    return ok;
}

EXPORT int DeleteFileW(const wchar16 *name)
{
    char *file, *attr;
    int r;
    if (split_stream(name, &file, &attr)) return 0;
    r = removexattr(file, attr);
    if (r) set_error();
    free(file); free(attr);
    return r == 0;
}
