/* Stand-in for kernel32.dll on Linux: the three calls of SafeLibraryHandle (src/Jaltavan/WebLogExpert/LibraryLoader.cs),
   LoadLibrary, GetProcAddress and FreeLibrary, over dlopen, dlsym and dlclose. Mono finds it through the
   dllmap of WLEWebApp.dll.config. */
#include <dlfcn.h>

void *LoadLibrary(const char *fileName)
{
    return dlopen(fileName, RTLD_NOW | RTLD_LOCAL);
}

void *GetProcAddress(void *module, const char *name)
{
    return module ? dlsym(module, name) : 0;
}

int FreeLibrary(void *module)
{
    return dlclose(module) == 0;
}
