/*
 * Stand-in for the Windows StormLib that Nova.Core's MpqArchive (Nova.Core/src/Mpq.cs) calls.
 *
 * It exports just the functions MpqArchive declares, with the interface MpqArchive marshals
 * (UTF-16 paths, a 260-byte name in the find record, Windows error codes), and hands every call
 * on to Debian's libstorm, which does the MPQ work with its Linux interface (UTF-8 paths, a
 * 1024-byte name, its own error numbers). libstorm is opened with dlopen so that its own calls
 * between its functions never reach the functions of the same names here.
 * The Linux x64 build of Nova.Core compiles this file and embeds it as Nova.StormLib.x64.dll.
 */
#include <dlfcn.h>
#include <errno.h>
#include <fcntl.h>
#include <stdbool.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <uchar.h>
#include <unistd.h>

typedef uint32_t DWORD;
typedef void *HANDLE;

/* The record MpqArchive reads, laid out as in the Windows library. */
typedef struct { char name[260]; char *plain; DWORD hash, block, size, flags, compressed, timeLow, timeHigh, locale; } WindowsFind;
/* libstorm's record on Linux. */
typedef struct { char name[1024]; char *plain; DWORD hash, block, size, flags, compressed, timeLow, timeHigh, locale; } LinuxFind;

static void *storm;

static void *real(const char *name)
{
    if (!storm && !(storm = dlopen("libstorm.so.9", RTLD_NOW | RTLD_LOCAL))) abort();
    void *function = dlsym(storm, name);
    if (!function) abort();
    return function;
}

#define CALL(type, name, ...) (((type)real(#name))(__VA_ARGS__))

/* libstorm's error numbers (errno values and its own 1000s) as the Windows ones. */
static DWORD windows_error(DWORD error)
{
    switch (error)
    {
        case ENOENT: return 2;      /* ERROR_FILE_NOT_FOUND */
        case EPERM: return 5;       /* ERROR_ACCESS_DENIED */
        case EBADF: return 6;       /* ERROR_INVALID_HANDLE */
        case ENOMEM: return 8;      /* ERROR_NOT_ENOUGH_MEMORY */
        case ENOTSUP: return 50;    /* ERROR_NOT_SUPPORTED */
        case EINVAL: return 87;     /* ERROR_INVALID_PARAMETER */
        case ENOSPC: return 112;    /* ERROR_DISK_FULL */
        case ENOBUFS: return 122;   /* ERROR_INSUFFICIENT_BUFFER */
        case EEXIST: return 183;    /* ERROR_ALREADY_EXISTS */
        case 1000: return 11;       /* ERROR_BAD_FORMAT */
        case 1001: return 18;       /* ERROR_NO_MORE_FILES */
        case 1002: return 38;       /* ERROR_HANDLE_EOF */
        case 1004: return 1392;     /* ERROR_FILE_CORRUPT */
        default: return error;
    }
}

/* .NET reads the last error of a SetLastError import from errno on Linux. */
static bool done(bool ok)
{
    DWORD error = ok ? 0 : CALL(DWORD (*)(void), GetLastError);
    errno = (int)windows_error(error);
    return ok;
}

/* A UTF-16 path as the UTF-8 one libstorm takes; the caller frees it. */
static char *utf8(const char16_t *text)
{
    size_t length = 0;
    while (text[length]) length++;
    char *out = malloc(length * 3 + 1), *at = out;
    for (size_t i = 0; i < length; i++)
    {
        uint32_t c = text[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < length && text[i + 1] >= 0xDC00 && text[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (text[++i] - 0xDC00);
        if (c < 0x80) *at++ = (char)c;
        else if (c < 0x800) { *at++ = (char)(0xC0 | c >> 6); *at++ = (char)(0x80 | (c & 0x3F)); }
        else if (c < 0x10000) { *at++ = (char)(0xE0 | c >> 12); *at++ = (char)(0x80 | (c >> 6 & 0x3F)); *at++ = (char)(0x80 | (c & 0x3F)); }
        else { *at++ = (char)(0xF0 | c >> 18); *at++ = (char)(0x80 | (c >> 12 & 0x3F)); *at++ = (char)(0x80 | (c >> 6 & 0x3F)); *at++ = (char)(0x80 | (c & 0x3F)); }
    }
    *at = 0;
    return out;
}

/* libstorm closes descriptor 0 when it fails to open a file, which closes whatever file of the
   process holds that number then. Missing files are answered here instead, as the Windows
   library answers them, and an archive to create is made first as an empty file, which libstorm
   opens, finds no archive in, and then creates over. */
static bool missing(const char *path)
{
    if (access(path, F_OK) == 0) return false;
    errno = 2; /* ERROR_FILE_NOT_FOUND */
    return true;
}

/* The Linux record in the Windows layout: a name of 260 bytes or more keeps no terminator,
   which MpqArchive reads as a name cut off. */
static void windows_find(WindowsFind *to, const LinuxFind *from)
{
    memcpy(to->name, from->name, sizeof to->name);
    to->plain = NULL;
    to->hash = from->hash; to->block = from->block; to->size = from->size; to->flags = from->flags;
    to->compressed = from->compressed; to->timeLow = from->timeLow; to->timeHigh = from->timeHigh; to->locale = from->locale;
}

bool SFileOpenArchive(const char16_t *path, DWORD priority, DWORD flags, HANDLE *archive)
{
    char *name = utf8(path);
    if (missing(name)) { free(name); return false; }
    bool ok = CALL(bool (*)(const char *, DWORD, DWORD, HANDLE *), SFileOpenArchive, name, priority, flags, archive);
    free(name);
    return done(ok);
}

bool SFileCreateArchive(const char16_t *path, DWORD flags, DWORD capacity, HANDLE *archive)
{
    char *name = utf8(path);
    int empty = open(name, O_WRONLY | O_CREAT | O_EXCL | O_CLOEXEC, 0644);
    if (empty >= 0) close(empty);
    bool ok = CALL(bool (*)(const char *, DWORD, DWORD, HANDLE *), SFileCreateArchive, name, flags, capacity, archive);
    free(name);
    return done(ok);
}

bool SFileCloseArchive(HANDLE archive) { return done(CALL(bool (*)(HANDLE), SFileCloseArchive, archive)); }

HANDLE SFileFindFirstFile(HANDLE archive, const char *mask, WindowsFind *data, const char *listfile)
{
    LinuxFind found;
    HANDLE search = CALL(HANDLE (*)(HANDLE, const char *, LinuxFind *, const char *), SFileFindFirstFile, archive, mask, &found, listfile);
    if (search) windows_find(data, &found);
    done(search != NULL);
    return search;
}

bool SFileFindNextFile(HANDLE search, WindowsFind *data)
{
    LinuxFind found;
    bool ok = CALL(bool (*)(HANDLE, LinuxFind *), SFileFindNextFile, search, &found);
    if (ok) windows_find(data, &found);
    return done(ok);
}

bool SFileFindClose(HANDLE search) { return CALL(bool (*)(HANDLE), SFileFindClose, search); }

DWORD SFileEnumLocales(HANDLE archive, const char *name, DWORD *locales, DWORD *count, DWORD scope)
{
    return windows_error((DWORD)CALL(int (*)(HANDLE, const char *, DWORD *, DWORD *, DWORD), SFileEnumLocales, archive, name, locales, count, scope));
}

DWORD SFileSetLocale(DWORD locale) { return CALL(DWORD (*)(DWORD), SFileSetLocale, locale); }

bool SFileExtractFile(HANDLE archive, const char *name, const char16_t *destination, DWORD scope)
{
    char *path = utf8(destination);
    bool ok = CALL(bool (*)(HANDLE, const char *, const char *, DWORD), SFileExtractFile, archive, name, path, scope);
    free(path);
    return done(ok);
}

bool SFileAddFileEx(HANDLE archive, const char16_t *source, const char *name, DWORD flags, DWORD compression, DWORD next)
{
    char *path = utf8(source);
    if (missing(path)) { free(path); return false; }
    bool ok = CALL(bool (*)(HANDLE, const char *, const char *, DWORD, DWORD, DWORD), SFileAddFileEx, archive, path, name, flags, compression, next);
    free(path);
    return done(ok);
}

bool SFileOpenFileEx(HANDLE archive, const char *name, DWORD scope, HANDLE *file)
{
    return done(CALL(bool (*)(HANDLE, const char *, DWORD, HANDLE *), SFileOpenFileEx, archive, name, scope, file));
}

DWORD SFileGetFileSize(HANDLE file, DWORD *high) { return CALL(DWORD (*)(HANDLE, DWORD *), SFileGetFileSize, file, high); }

bool SFileReadFile(HANDLE file, void *buffer, DWORD count, DWORD *read, void *overlapped)
{
    return CALL(bool (*)(HANDLE, void *, DWORD, DWORD *, void *), SFileReadFile, file, buffer, count, read, overlapped);
}

bool SFileCloseFile(HANDLE file) { return CALL(bool (*)(HANDLE), SFileCloseFile, file); }

DWORD SFileGetMaxFileCount(HANDLE archive) { return CALL(DWORD (*)(HANDLE), SFileGetMaxFileCount, archive); }

bool SFileSetMaxFileCount(HANDLE archive, DWORD count) { return done(CALL(bool (*)(HANDLE, DWORD), SFileSetMaxFileCount, archive, count)); }

bool SFileGetFileInfo(HANDLE archive, int kind, void *value, DWORD size, DWORD *required)
{
    return done(CALL(bool (*)(HANDLE, int, void *, DWORD, DWORD *), SFileGetFileInfo, archive, kind, value, size, required));
}
