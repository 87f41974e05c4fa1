/* Stand-in for Windows' kernel32.dll under Mono on Linux: the four functions that src/PlayerSetup.cs
 * imports, with the signatures it declares. Paths arrive as UTF-16 with the \\?\ prefix of LongPath and
 * may use '\' (Windows takes '\' and '/' alike): the prefix is dropped and '\' turned into '/'. Mono reads
 * errno as the Win32 error of a SetLastError import, so errno is set to the Win32 code, last. */
#define _GNU_SOURCE
#include <errno.h>
#include <fcntl.h>
#include <ftw.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <unistd.h>

typedef uint16_t wchar16;

/* Mono's embedding API, exported by the mono executable. */
void *mono_get_corlib(void);
void *mono_class_from_name(void *image, const char *name_space, const char *name);
void *mono_class_get_method_from_name(void *klass, const char *name, int param_count);
void *mono_runtime_invoke(void *method, void *obj, void **params, void **exc);
void *mono_object_unbox(void *obj);

/* Drops the \\?\ prefix and turns '\' into '/', in place; returns the start of the path. */
static wchar16 *unix_path16(wchar16 *path)
{
    wchar16 *p;
    if (path[0] == '\\' && path[1] == '\\' && path[2] == '?' && path[3] == '\\')
        path += 4;
    for (p = path; *p; p++)
        if (*p == '\\')
            *p = '/';
    return path;
}

/* A copy of a UTF-16 string and its length; free() it. */
static wchar16 *copy16(const wchar16 *text, size_t *length)
{
    size_t n = 0;
    wchar16 *copy;
    while (text[n])
        n++;
    copy = malloc((n + 1) * sizeof(wchar16));
    memcpy(copy, text, (n + 1) * sizeof(wchar16));
    *length = n;
    return copy;
}

/* A UTF-8 copy of the Unix form of a UTF-16 path; free() it. */
static char *unix_path(const wchar16 *windows)
{
    size_t n;
    wchar16 *copy = copy16(windows, &n);
    char *out = malloc(n * 3 + 1), *o = out;
    const wchar16 *p;
    for (p = unix_path16(copy); *p; p++) {
        uint32_t c = *p;
        if (c >= 0xD800 && c < 0xDC00 && p[1] >= 0xDC00 && p[1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (*++p - 0xDC00);
        if (c < 0x80) {
            *o++ = (char)c;
        } else if (c < 0x800) {
            *o++ = (char)(0xC0 | c >> 6);
            *o++ = (char)(0x80 | (c & 0x3F));
        } else if (c < 0x10000) {
            *o++ = (char)(0xE0 | c >> 12);
            *o++ = (char)(0x80 | (c >> 6 & 0x3F));
            *o++ = (char)(0x80 | (c & 0x3F));
        } else {
            *o++ = (char)(0xF0 | c >> 18);
            *o++ = (char)(0x80 | (c >> 12 & 0x3F));
            *o++ = (char)(0x80 | (c >> 6 & 0x3F));
            *o++ = (char)(0x80 | (c & 0x3F));
        }
    }
    *o = 0;
    free(copy);
    return out;
}

/* The Win32 error for errno. */
static int win32_error(int error)
{
    switch (error) {
    case ENOENT: return 2;     /* ERROR_FILE_NOT_FOUND */
    case ENOTDIR: return 3;    /* ERROR_PATH_NOT_FOUND */
    case EACCES: case EPERM: case EROFS: return 5;  /* ERROR_ACCESS_DENIED */
    case EEXIST: return 183;   /* ERROR_ALREADY_EXISTS */
    case ETXTBSY: return 32;   /* ERROR_SHARING_VIOLATION */
    default: return 31;        /* ERROR_GEN_FAILURE */
    }
}

static int fail(int error)
{
    errno = win32_error(error);
    return 0;
}

int CreateDirectoryW(const wchar16 *path, void *security)
{
    char *name = unix_path(path);
    int ok = mkdir(name, 0777) == 0, error = errno;
    free(name);
    (void)security;
    return ok ? 1 : fail(error);
}

uint32_t GetFileAttributesW(const wchar16 *path)
{
    struct stat st;
    char *name = unix_path(path);
    int ok = stat(name, &st) == 0, error = errno;
    free(name);
    if (!ok) {
        fail(error);
        return 0xFFFFFFFFu;    /* INVALID_FILE_ATTRIBUTES */
    }
    return S_ISDIR(st.st_mode) ? 0x10 : 0x80;  /* FILE_ATTRIBUTE_DIRECTORY : FILE_ATTRIBUTE_NORMAL */
}

/* Replaces a file with a fresh copy of itself, mode 0755: the original may still be open for writing
 * (Mono's FileStream does not close a handle it was given), and Linux runs no such file. */
static int fresh_copy(const char *name, const struct stat *st, int type, struct FTW *ftw)
{
    char copy[4096], buffer[65536];
    int in, out;
    ssize_t n = 0;
    (void)st; (void)ftw;
    if (type != FTW_F)
        return 0;
    if (snprintf(copy, sizeof copy, "%s.copy", name) >= (int)sizeof copy)
        return ENAMETOOLONG;
    if ((in = open(name, O_RDONLY)) < 0)
        return errno;
    if ((out = open(copy, O_WRONLY | O_CREAT | O_TRUNC, 0755)) < 0) {
        int error = errno;
        close(in);
        return error;
    }
    while ((n = read(in, buffer, sizeof buffer)) > 0)
        if (write(out, buffer, (size_t)n) != n) {
            n = -1;
            break;
        }
    int error = n < 0 ? errno : 0;
    close(in);
    if (close(out) != 0 && !error)
        error = errno;
    if (!error && rename(copy, name) != 0)
        error = errno;
    return error;
}

int MoveFileExW(const wchar16 *source, const wchar16 *destination, uint32_t flags)
{
    char *from = unix_path(source), *to = unix_path(destination);
    struct stat st;
    int error = 0;
    (void)flags;   /* the launcher passes 0: an existing destination fails */
    if (stat(from, &st) == 0)
        error = S_ISDIR(st.st_mode) ? nftw(from, fresh_copy, 16, FTW_PHYS) : fresh_copy(from, &st, FTW_F, NULL);
    if (!error && renameat2(AT_FDCWD, from, AT_FDCWD, to, RENAME_NOREPLACE) != 0)
        error = errno;
    free(from);
    free(to);
    return error ? fail(error) : 1;
}

/* Opens the file through Mono's own file layer (System.IO.MonoIO.Open), since Mono's FileStream takes
 * only a handle of that layer. access is GENERIC_WRITE and disposition CREATE_ALWAYS, the launcher's
 * only call: FileMode.Create, FileAccess.Write. */
void *CreateFileW(const wchar16 *path, uint32_t access, uint32_t share, void *security,
                  uint32_t disposition, uint32_t flags, void *template_file)
{
    static void *open_method;
    size_t n;
    wchar16 *copy = copy16(path, &n), *name = unix_path16(copy);
    /* Mono's FileStream leaves this handle open when disposed, so later reads of the same file (the
     * manifest's hash) need FileShare ReadWrite | Delete. */
    int mode = 2, file_access = 2, file_share = 1 | 2 | 4, options = 0, error = 0;
    void *exc = NULL, *result, *handle;
    void *params[6];
    (void)access; (void)share; (void)security; (void)disposition; (void)flags; (void)template_file;
    if (!open_method)
        open_method = mono_class_get_method_from_name(
            mono_class_from_name(mono_get_corlib(), "System.IO", "MonoIO"), "Open", 6);
    params[0] = name;   /* a pointer parameter is passed as itself */
    params[1] = &mode;
    params[2] = &file_access;
    params[3] = &file_share;
    params[4] = &options;
    params[5] = &error;
    result = mono_runtime_invoke(open_method, NULL, params, &exc);
    free(copy);
    handle = result && !exc ? *(void **)mono_object_unbox(result) : (void *)-1;
    errno = exc ? 31 : error;
    return handle;
}
