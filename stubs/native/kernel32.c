/*
 * Stand-in for kernel32's LoadLibraryW and GetTickCount64 (Windows), reached from TalneTix.exe
 * through the dllmap in TalneTix.exe.config: LoadLibraryW loads the library at the UTF-16 path
 * with dlopen and returns its handle, or NULL when it cannot be loaded; GetTickCount64 gives the
 * milliseconds since boot.
 */
#include <dlfcn.h>
#include <time.h>
#include "utf16.h"

void *LoadLibraryW(const uint16_t *path)
{
    char p[4096];
    if (!path) return NULL;
    utf16_to_utf8(path, p, sizeof p);
    return dlopen(p, RTLD_NOW);
}

unsigned long long GetTickCount64(void)
{
    struct timespec t;
    clock_gettime(CLOCK_BOOTTIME, &t);
    return (unsigned long long)t.tv_sec * 1000 + t.tv_nsec / 1000000;
}
