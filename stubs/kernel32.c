/* stand-in for kernel32.dll on Linux: LoadLibrary, GetProcAddress and FreeLibrary handed on to dlopen, dlsym and dlclose */
#include <dlfcn.h>

void *LoadLibrary(const char *name) { return dlopen(name, RTLD_NOW); }

void *GetProcAddress(void *module, const char *name) { return dlsym(module, name); }

int FreeLibrary(void *module) { return dlclose(module) == 0; }
