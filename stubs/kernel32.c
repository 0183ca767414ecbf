/*
 * Stand-in for two kernel32 functions the program calls, for running it under Mono on
 * Linux (App.config maps kernel32.dll's AttachConsole and MoveFileExW here). Windows is not
 * rebuilt: this is only what Program.AttachConsole and HostBase.RenameOnSameVolume need.
 */
#include <errno.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>

/* Mono hands errno on as-is as the last Win32 error of a SetLastError=true call, so a
   failure leaves the Win32 code there. */
static int win32(int e)
{
    switch (e) {
    case EXDEV: return 17;               /* ERROR_NOT_SAME_DEVICE */
    case EACCES: case EPERM: case EROFS: return 5;   /* ERROR_ACCESS_DENIED */
    case ENOENT: return 2;               /* ERROR_FILE_NOT_FOUND */
    case ENOTDIR: return 3;              /* ERROR_PATH_NOT_FOUND */
    case ENOMEM: return 8;               /* ERROR_NOT_ENOUGH_MEMORY */
    case EBUSY: return 32;               /* ERROR_SHARING_VIOLATION */
    case ENOSPC: return 112;             /* ERROR_DISK_FULL */
    case EEXIST: case ENOTEMPTY: case EISDIR: return 183;   /* ERROR_ALREADY_EXISTS */
    case ENAMETOOLONG: return 206;       /* ERROR_FILENAME_EXCED_RANGE */
    default: return 31;                  /* ERROR_GEN_FAILURE */
    }
}

/* There is no parent console to attach to: the standard streams are already the terminal's. */
int AttachConsole(int pid)
{
    (void)pid;
    return 1;
}

/* UTF-16 (as Mono marshals CharSet.Unicode) to UTF-8; NULL when out of memory. */
static char *utf8(const uint16_t *w)
{
    size_t n = 0;
    while (w[n]) n++;
    char *s = malloc(n * 4 + 1), *o = s;
    if (!s) return NULL;
    for (size_t i = 0; i < n; i++) {
        uint32_t c = w[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < n && w[i + 1] >= 0xDC00 && w[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (w[++i] - 0xDC00);
        if (c < 0x80) *o++ = (char)c;
        else if (c < 0x800) { *o++ = 0xC0 | (c >> 6); *o++ = 0x80 | (c & 0x3F); }
        else if (c < 0x10000) { *o++ = 0xE0 | (c >> 12); *o++ = 0x80 | ((c >> 6) & 0x3F); *o++ = 0x80 | (c & 0x3F); }
        else { *o++ = 0xF0 | (c >> 18); *o++ = 0x80 | ((c >> 12) & 0x3F); *o++ = 0x80 | ((c >> 6) & 0x3F); *o++ = 0x80 | (c & 0x3F); }
    }
    *o = 0;
    return s;
}

/* rename(2) replaces the target and is one step on one volume; the flags ask for no more.
   A failure returns 0 with the Win32 code in errno. */
int MoveFileExW(const uint16_t *from, const uint16_t *to, int flags)
{
    (void)flags;
    char *f = utf8(from), *t = utf8(to);
    int ok = f && t && rename(f, t) == 0;
    int e = !f || !t ? ENOMEM : errno;
    free(f);
    free(t);
    if (!ok) errno = win32(e);
    return ok;
}
