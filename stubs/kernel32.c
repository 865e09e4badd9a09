/* Stand-in for two things of Windows' kernel32 that the launcher needs under Mono on Linux,
   handed to mono with LD_PRELOAD:
   - DeleteFileW, which Setup.Install calls to drop the Zone.Identifier stream: Mono maps
     kernel32.dll to itself, which has no such export.
   - Starting any .exe: Windows needs no execute bit, but the launcher writes the game's exe
     without one. Mono asks access(X_OK) before it starts a file, so an .exe that it asks about
     gets its execute bits first. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <string.h>
#include <strings.h>
#include <sys/stat.h>
#include <unistd.h>

int DeleteFileW(const unsigned short *path)
{
    char utf8[4096];
    size_t n = 0;
    for (; *path && n + 5 < sizeof utf8; path++)
    {
        unsigned c = *path;
        if (c >= 0xD800 && c < 0xDC00 && path[1] >= 0xDC00 && path[1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (*++path - 0xDC00);
        if (c < 0x80)
            utf8[n++] = c;
        else if (c < 0x800)
        {
            utf8[n++] = 0xC0 | c >> 6;
            utf8[n++] = 0x80 | (c & 0x3F);
        }
        else if (c < 0x10000)
        {
            utf8[n++] = 0xE0 | c >> 12;
            utf8[n++] = 0x80 | (c >> 6 & 0x3F);
            utf8[n++] = 0x80 | (c & 0x3F);
        }
        else
        {
            utf8[n++] = 0xF0 | c >> 18;
            utf8[n++] = 0x80 | (c >> 12 & 0x3F);
            utf8[n++] = 0x80 | (c >> 6 & 0x3F);
            utf8[n++] = 0x80 | (c & 0x3F);
        }
    }
    utf8[n] = 0;
    return unlink(utf8) == 0;
}

int access(const char *path, int mode)
{
    static int (*next)(const char *, int);
    struct stat st;
    size_t n = strlen(path);
    if (!next)
        next = (int (*)(const char *, int))dlsym(RTLD_NEXT, "access");
    if ((mode & X_OK) && n > 4 && strcasecmp(path + n - 4, ".exe") == 0 && stat(path, &st) == 0 && S_ISREG(st.st_mode))
        chmod(path, st.st_mode | 0111);
    return next(path, mode);
}
