/* Stands in for shell32.dll on Linux (.NET loads it as shell32.dll.so): SHFileOperationW's move to
 * the Recycle Bin, done as a move into the freedesktop.org trash ($XDG_DATA_HOME/Trash, else
 * ~/.local/share/Trash) with a .trashinfo record each, so file managers can restore the files.
 * Any other operation is refused. */
#include <errno.h>
#include <fcntl.h>
#include <limits.h>
#include <stdio.h>
#include <string.h>
#include <sys/stat.h>
#include <time.h>
#include <unistd.h>
#include "win32.h"

#define FO_DELETE 3
#define FOF_ALLOWUNDO 0x40
#define ERROR_CALL_NOT_IMPLEMENTED 120

typedef struct {
    void *hwnd;
    uint32_t wFunc;
    const WCHAR *pFrom;
    const WCHAR *pTo;
    uint16_t fFlags;
    int fAnyOperationsAborted;
    void *hNameMappings;
    const WCHAR *lpszProgressTitle;
} SHFILEOPSTRUCTW;

static int make_dirs(char *path)
{
    for (char *p = path + 1; *p; p++)
        if (*p == '/') { *p = 0; if (mkdir(path, 0700) && errno != EEXIST) return errno; *p = '/'; }
    return mkdir(path, 0700) && errno != EEXIST ? errno : 0;
}

static int trash_one(const char *path)
{
    /* Sized so that every path built below fits. */
    char trash[PATH_MAX - NAME_MAX - 64], dir[PATH_MAX], info[PATH_MAX], target[PATH_MAX], name[NAME_MAX + 16];
    const char *data = getenv("XDG_DATA_HOME"), *home = getenv("HOME");
    int len;
    if (data && data[0] == '/') len = snprintf(trash, sizeof trash, "%s/Trash", data);
    else if (home) len = snprintf(trash, sizeof trash, "%s/.local/share/Trash", home);
    else return ENOENT;
    if (len < 0 || (size_t)len >= sizeof trash) return ENAMETOOLONG;
    int err;
    snprintf(dir, sizeof dir, "%s/files", trash);
    if ((err = make_dirs(dir))) return err;
    snprintf(dir, sizeof dir, "%s/info", trash);
    if ((err = make_dirs(dir))) return err;

    const char *base = strrchr(path, '/');
    base = base ? base + 1 : path;
    if (!*base || access(path, F_OK)) return ENOENT;
    if (strlen(base) > NAME_MAX) return ENAMETOOLONG;
    for (int n = 1; n < 1000; n++) {
        if (n == 1) snprintf(name, sizeof name, "%s", base);
        else snprintf(name, sizeof name, "%s.%d", base, n);
        snprintf(target, sizeof target, "%s/files/%s", trash, name);
        snprintf(info, sizeof info, "%s/info/%s.trashinfo", trash, name);
        /* The record is created first and exclusively: it reserves the name. */
        int fd = open(info, O_WRONLY | O_CREAT | O_EXCL, 0600);
        if (fd < 0) { if (errno == EEXIST) continue; return errno; }
        if (access(target, F_OK) == 0) { close(fd); unlink(info); continue; }
        FILE *f = fdopen(fd, "w");
        if (!f) { close(fd); unlink(info); return EIO; }
        fputs("[Trash Info]\nPath=", f);
        for (const unsigned char *c = (const unsigned char *)path; *c; c++)
            if ((*c >= 'a' && *c <= 'z') || (*c >= 'A' && *c <= 'Z') || (*c >= '0' && *c <= '9') || strchr("/-_.~", *c))
                fputc(*c, f);
            else
                fprintf(f, "%%%02X", *c);
        char when[32];
        time_t now = time(NULL);
        strftime(when, sizeof when, "%Y-%m-%dT%H:%M:%S", localtime(&now));
        fprintf(f, "\nDeletionDate=%s\n", when);
        if (fclose(f)) { unlink(info); return EIO; }
        /* Across file systems (EXDEV) nothing is moved and the record is withdrawn. */
        if (rename(path, target) == 0) return 0;
        err = errno;
        unlink(info);
        return err;
    }
    return EEXIST;
}

int SHFileOperationW(SHFILEOPSTRUCTW *op)
{
    if (!op || op->wFunc != FO_DELETE || !(op->fFlags & FOF_ALLOWUNDO) || !op->pFrom)
        return ERROR_CALL_NOT_IMPLEMENTED;
    op->fAnyOperationsAborted = 0;
    /* pFrom is a list of paths, each ended by a NUL, the list by one more. */
    for (const WCHAR *p = op->pFrom; *p;) {
        char *path = utf16_to_utf8(p);
        int err = path ? trash_one(path) : ENOMEM;
        free(path);
        if (err) return err;
        while (*p) p++;
        p++;
    }
    return 0;
}
