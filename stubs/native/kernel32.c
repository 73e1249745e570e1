/*
 * Stand-in for kernel32's LoadLibraryW (Windows), reached from TalneTix.exe through the dllmap in
 * TalneTix.exe.config: loads the library at the UTF-16 path with dlopen and returns its handle,
 * or NULL when it cannot be loaded.
 */
#include <dlfcn.h>
#include "utf16.h"

void *LoadLibraryW(const uint16_t *path)
{
    char p[4096];
    if (!path) return NULL;
    utf16_to_utf8(path, p, sizeof p);
    return dlopen(p, RTLD_NOW);
}
