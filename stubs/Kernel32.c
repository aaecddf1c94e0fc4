/* Stand-in for Windows' Kernel32 (LoadLibrary, GetProcAddress, FreeLibrary), on systems other than Windows only:
   SigCtl's DLLWrapper loads the pad's driver VIEW_SIGN.dll through it. Built as libKernel32.so beside SigCtl.dll,
   where Mono finds it for [DllImport("Kernel32")]. */
#include <dlfcn.h>
#include <stdlib.h>
#include <string.h>

void *LoadLibrary(const char *path)
{
    char *name = strdup(path), *c;
    void *handle;
    for (c = name; *c; c++)
        if (*c == '\\')
            *c = '/';
    handle = dlopen(name, RTLD_NOW);
    free(name);
    return handle;
}

void *GetProcAddress(void *handle, const char *name)
{
    return dlsym(handle, name);
}

int FreeLibrary(void *handle)
{
    return dlclose(handle) == 0;
}
