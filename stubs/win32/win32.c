/* Stand-in for the Windows DLLs that LanteMex's Native class calls (kernel32, user32, shell32,
   dwmapi), which Mono on Linux doesn't have. Only those functions, with Native's signatures;
   its strings come as UTF-16 (CharSet.Unicode) and go to the file system as UTF-8. */
#include <errno.h>
#include <fcntl.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <unistd.h>

typedef uint16_t wchar;

/* UTF-16 to UTF-8, in a buffer the caller frees; n is the count of UTF-16 units. */
static char *utf8(const wchar *s, size_t n)
{
    char *out = malloc(n * 3 + 1), *p = out;
    for (size_t i = 0; i < n; i++) {
        uint32_t c = s[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < n && s[i + 1] >= 0xDC00 && s[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (s[++i] - 0xDC00);
        if (c < 0x80) *p++ = c;
        else if (c < 0x800) { *p++ = 0xC0 | c >> 6; *p++ = 0x80 | (c & 0x3F); }
        else if (c < 0x10000) { *p++ = 0xE0 | c >> 12; *p++ = 0x80 | (c >> 6 & 0x3F); *p++ = 0x80 | (c & 0x3F); }
        else { *p++ = 0xF0 | c >> 18; *p++ = 0x80 | (c >> 12 & 0x3F); *p++ = 0x80 | (c >> 6 & 0x3F); *p++ = 0x80 | (c & 0x3F); }
    }
    *p = 0;
    return out;
}

static size_t wlen(const wchar *s)
{
    size_t n = 0;
    while (s[n]) n++;
    return n;
}

static int sync_path(const char *path, int flags)
{
    int fd = open(path, flags);
    if (fd < 0) return -1;
    int r = fsync(fd);
    close(fd);
    return r;
}

/* kernel32: renames from over to (MOVEFILE_REPLACE_EXISTING), with the data and the folder on
   disk before it answers (MOVEFILE_WRITE_THROUGH). Windows runs any .exe it can read, so a
   file moved to a name ending in .exe is made executable here. Nonzero on success; 0 with
   errno set on failure. */
int MoveFileEx(const wchar *from, const wchar *to, uint32_t flags)
{
    char *a = utf8(from, wlen(from)), *b = utf8(to, wlen(to));
    int ok = sync_path(a, O_RDONLY) == 0 && rename(a, b) == 0;
    if (ok) {
        size_t n = strlen(b);
        struct stat st;
        if (n > 4 && strcasecmp(b + n - 4, ".exe") == 0 && stat(b, &st) == 0)
            chmod(b, st.st_mode | (st.st_mode & 0444) >> 2);
        char *slash = strrchr(b, '/');
        if (slash) { *slash = 0; sync_path(slash == b ? "/" : b, O_RDONLY | O_DIRECTORY); }
    }
    int saved = errno;
    free(a);
    free(b);
    errno = saved;
    return ok;
}

/* user32: there is no Windows window manager here. */
static void *foreground;
int AllowSetForegroundWindow(int processId) { return 1; }
int SetForegroundWindow(void *hwnd) { foreground = hwnd; return 1; }
void *GetForegroundWindow(void) { return foreground; }
int ShowWindow(void *hwnd, int cmd) { return 1; }
int FlashWindowEx(void *info) { return 1; }

/* dwmapi: there is no title bar to colour. */
int DwmSetWindowAttribute(void *hwnd, int attribute, void *value, int size) { return 0; }

/* shell32: SHFILEOPSTRUCT as Native lays it out. */
typedef struct {
    void *hwnd;
    uint32_t wFunc;
    const wchar *pFrom;
    const wchar *pTo;
    uint16_t fFlags;
    int fAnyOperationsAborted;
    void *hNameMappings;
    const wchar *lpszProgressTitle;
} SHFILEOPSTRUCT;

/* FO_DELETE moves each path of pFrom (double-NUL-terminated) into the user's trash folder,
   under a free name there; 0 on success. */
int SHFileOperation(SHFILEOPSTRUCT *op)
{
    if (op->wFunc != 3 || op->pFrom == NULL) return 1;
    char trash[4096];
    const char *data = getenv("XDG_DATA_HOME"), *home = getenv("HOME");
    if (data && *data) snprintf(trash, sizeof trash, "%s/Trash/files", data);
    else snprintf(trash, sizeof trash, "%s/.local/share/Trash/files", home ? home : "");
    char make[4096];
    for (char *p = strcpy(make, trash) + 1; (p = strchr(p, '/')); *p++ = '/') { *p = 0; mkdir(make, 0700); }
    mkdir(make, 0700);
    int result = 0;
    for (const wchar *item = op->pFrom; *item; item += wlen(item) + 1) {
        char *path = utf8(item, wlen(item));
        const char *name = strrchr(path, '/');
        name = name ? name + 1 : path;
        char target[8192];
        snprintf(target, sizeof target, "%s/%s", trash, name);
        for (int n = 2; access(target, F_OK) == 0; n++)
            snprintf(target, sizeof target, "%s/%s.%d", trash, name, n);
        if (rename(path, target) != 0) result = errno ? errno : 1;
        free(path);
    }
    return result;
}

/* There is no shell icon cache to tell. */
void SHChangeNotify(int eventId, uint32_t flags, const void *item1, const void *item2) { }
