/*
 * Stand-in for Windows' Kernel32, built as libKernel32.so so that DllImport("Kernel32") finds it:
 * the three calls LibraryImport makes, over dlopen, dlsym and dlclose. As on Windows, '\' is taken
 * as a path separator. A failed load or lookup returns null.
 */
#include <dlfcn.h>
#include <stdlib.h>
#include <string.h>

void *LoadLibrary(const char *name)
{
    char *path = strdup(name), *c;
    void *handle;

    for (c = path; *c; c++)
        if ('\\' == *c)
            *c = '/';
    handle = dlopen(path, RTLD_NOW);
    free(path);
    return handle;
}

void *GetProcAddress(void *handle, const char *name)
{
    return handle ? dlsym(handle, name) : NULL;
}

int FreeLibrary(void *handle)
{
    return handle && 0 == dlclose(handle);
}
