/*
 * Stand-in for Windows' kernel32.dll (the host these machines lack): the three calls that
 * NativeLibrary.cs makes, handed on to dlopen, dlsym and dlclose. The project files build it
 * with gcc as libkernel32.dll.so, a name .NET probes for "kernel32.dll".
 */
#include <dlfcn.h>

void *LoadLibrary(const char *name)
{
	return dlopen(name, RTLD_NOW);
}

void *GetProcAddress(void *module, const char *name)
{
	return dlsym(module, name);
}

int FreeLibrary(void *module)
{
	return dlclose(module) == 0;
}
