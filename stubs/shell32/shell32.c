/*
 * Stand-in for the Windows shell's Recycle Bin (shell32.dll) on Linux, where Mono loads this file,
 * built as libshell32.so, for [DllImport("shell32.dll")]. It has only the three calls BelteNix's
 * Sweeper makes, working on the freedesktop trash folder, Trash/ under $XDG_DATA_HOME (or
 * ~/.local/share): FO_DELETE with FOF_ALLOWUNDO moves a file into Trash/files (with its
 * Trash/info entry), SHQueryRecycleBinW adds up what Trash/files holds, and SHEmptyRecycleBinW
 * deletes it. Strings arrive as UTF-16, as the shell takes them.
 *
 * Build: gcc -shared -fPIC -o stubs/shell32/libshell32.so stubs/shell32/shell32.c
 */
#define _GNU_SOURCE
#include <dirent.h>
#include <errno.h>
#include <fcntl.h>
#include <ftw.h>
#include <limits.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <time.h>
#include <unistd.h>

#define FO_DELETE 3
#define FOF_ALLOWUNDO 0x40
#define S_OK 0
#define E_FAIL ((int32_t)0x80004005)
#define ERROR_FILE_NOT_FOUND 2
#define ERROR_ACCESS_DENIED 5
#define ERROR_SHARING_VIOLATION 32
#define ERROR_GEN_FAILURE 31

typedef struct {
    void *hwnd;
    uint32_t wFunc;
    const uint16_t *pFrom;
    const uint16_t *pTo;
    uint16_t fFlags;
    int32_t fAnyOperationsAborted;
    void *hNameMappings;
    const uint16_t *lpszProgressTitle;
} SHFILEOPSTRUCTW;

typedef struct {
    uint32_t cbSize;
    int64_t i64Size;
    int64_t i64NumItems;
} SHQUERYRBINFO;

/* $XDG_DATA_HOME/Trash/<sub>, or ~/.local/share/Trash/<sub>. */
static void trash_dir(char *out, const char *sub)
{
    const char *data = getenv("XDG_DATA_HOME");
    if (data && *data) snprintf(out, PATH_MAX, "%s/Trash/%s", data, sub);
    else snprintf(out, PATH_MAX, "%s/.local/share/Trash/%s", getenv("HOME") ? getenv("HOME") : "", sub);
}

static void make_dirs(const char *path)
{
    char part[PATH_MAX];
    snprintf(part, sizeof part, "%s", path);
    for (char *p = part + 1; *p; p++)
        if (*p == '/') { *p = 0; mkdir(part, 0700); *p = '/'; }
    mkdir(part, 0700);
}

/* One UTF-16 name to UTF-8; returns the units read, the terminating zero included. */
static size_t utf8_from_utf16(const uint16_t *in, char *out, size_t size)
{
    size_t i = 0, n = 0;
    for (; in[i]; i++) {
        uint32_t c = in[i];
        if (c >= 0xD800 && c < 0xDC00 && in[i + 1] >= 0xDC00 && in[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (in[++i] - 0xDC00);
        if (n + 5 >= size) break;
        if (c < 0x80) out[n++] = (char)c;
        else if (c < 0x800) { out[n++] = 0xC0 | c >> 6; out[n++] = 0x80 | (c & 0x3F); }
        else if (c < 0x10000) { out[n++] = 0xE0 | c >> 12; out[n++] = 0x80 | (c >> 6 & 0x3F); out[n++] = 0x80 | (c & 0x3F); }
        else { out[n++] = 0xF0 | c >> 18; out[n++] = 0x80 | (c >> 12 & 0x3F); out[n++] = 0x80 | (c >> 6 & 0x3F); out[n++] = 0x80 | (c & 0x3F); }
    }
    out[n] = 0;
    return i + 1;
}

static int win32_error(int err)
{
    switch (err) {
    case EACCES: case EPERM: case EROFS: return ERROR_ACCESS_DENIED;
    case EBUSY: case ETXTBSY: return ERROR_SHARING_VIOLATION;
    case ENOENT: return ERROR_FILE_NOT_FOUND;
    default: return ERROR_GEN_FAILURE;
    }
}

/* A move across file systems: copy the file, then remove the original. */
static int copy_then_remove(const char *from, const char *to)
{
    int in = open(from, O_RDONLY);
    if (in < 0) return -1;
    int out = open(to, O_WRONLY | O_CREAT | O_EXCL, 0600);
    char buffer[65536];
    ssize_t got = 0;
    int ok = out >= 0;
    while (ok && (got = read(in, buffer, sizeof buffer)) > 0)
        ok = write(out, buffer, (size_t)got) == got;
    ok = ok && got == 0;
    close(in);
    if (out >= 0 && close(out) != 0) ok = 0;
    if (ok && unlink(from) == 0) return 0;
    if (out >= 0) unlink(to);
    return -1;
}

/* Moves one file into Trash/files under a free name and writes its Trash/info entry. */
static int trash_one(const char *path)
{
    char files[PATH_MAX], info[PATH_MAX], target[PATH_MAX], entry[PATH_MAX + 16], full[PATH_MAX];
    trash_dir(files, "files");
    trash_dir(info, "info");
    make_dirs(files);
    make_dirs(info);
    if (!realpath(path, full)) return win32_error(errno);

    const char *name = strrchr(full, '/') ? strrchr(full, '/') + 1 : full;
    FILE *note = NULL;
    for (int n = 1; !note && n < 10000; n++) {
        if (n == 1) snprintf(target, sizeof target, "%s", name);
        else snprintf(target, sizeof target, "%s.%d", name, n);
        snprintf(entry, sizeof entry, "%s/%s.trashinfo", info, target);
        int fd = open(entry, O_WRONLY | O_CREAT | O_EXCL, 0600);
        if (fd >= 0) note = fdopen(fd, "w");
        else if (errno != EEXIST) return win32_error(errno);
    }
    if (!note) return ERROR_GEN_FAILURE;

    char when[32];
    time_t now = time(NULL);
    strftime(when, sizeof when, "%Y-%m-%dT%H:%M:%S", localtime(&now));
    fprintf(note, "[Trash Info]\nPath=%s\nDeletionDate=%s\n", full, when);
    fclose(note);

    char destination[PATH_MAX * 2];
    snprintf(destination, sizeof destination, "%s/%s", files, target);
    if (rename(full, destination) == 0) return 0;
    if (errno == EXDEV && copy_then_remove(full, destination) == 0) return 0;
    int err = errno;
    unlink(entry);
    return win32_error(err);
}

int SHFileOperationW(SHFILEOPSTRUCTW *op)
{
    if (op->wFunc != FO_DELETE || !op->pFrom) return ERROR_GEN_FAILURE;
    char path[PATH_MAX];
    const uint16_t *from = op->pFrom;
    int result = 0;
    /* pFrom is a list of names, ended by an empty one. */
    while (*from) {
        from += utf8_from_utf16(from, path, sizeof path);
        int failed = (op->fFlags & FOF_ALLOWUNDO) ? trash_one(path) : (remove(path) == 0 ? 0 : win32_error(errno));
        if (failed) { result = failed; op->fAnyOperationsAborted = 1; }
    }
    return result;
}

static int64_t walked_bytes;

static int add_size(const char *path, const struct stat *st, int type, struct FTW *at)
{
    (void)path; (void)at;
    if (type == FTW_F) walked_bytes += st->st_size;
    return 0;
}

int SHQueryRecycleBinW(const uint16_t *root, SHQUERYRBINFO *info)
{
    (void)root;
    char files[PATH_MAX];
    trash_dir(files, "files");
    info->i64Size = info->i64NumItems = 0;
    DIR *dir = opendir(files);
    if (!dir) return errno == ENOENT ? S_OK : E_FAIL;
    struct dirent *e;
    while ((e = readdir(dir)))
        if (strcmp(e->d_name, ".") && strcmp(e->d_name, "..")) info->i64NumItems++;
    closedir(dir);
    walked_bytes = 0;
    if (nftw(files, add_size, 16, FTW_PHYS) != 0) return E_FAIL;
    info->i64Size = walked_bytes;
    return S_OK;
}

static int remove_failures;

static int remove_entry(const char *path, const struct stat *st, int type, struct FTW *at)
{
    (void)st; (void)type;
    if (at->level > 0 && remove(path) != 0) remove_failures++;
    return 0;
}

int SHEmptyRecycleBinW(void *window, const uint16_t *root, uint32_t flags)
{
    (void)window; (void)root; (void)flags;
    char files[PATH_MAX], info[PATH_MAX];
    trash_dir(files, "files");
    trash_dir(info, "info");
    remove_failures = 0;
    nftw(files, remove_entry, 16, FTW_DEPTH | FTW_PHYS);
    nftw(info, remove_entry, 16, FTW_DEPTH | FTW_PHYS);
    return remove_failures ? E_FAIL : S_OK;
}
