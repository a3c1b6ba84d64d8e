/*
 * Stand-in for the Windows loader (kernel32.dll) that ConsoleInterface reaches through
 * [DllImport("kernel32.dll")]: LoadLibrary, GetProcAddress and FreeLibrary over dlopen, dlsym and
 * dlclose. ConsoleInterface.dll.config binds kernel32.dll to this libkernel32.so off Windows.
 */
#include <dlfcn.h>
#include <stdlib.h>
#include <string.h>

void *LoadLibrary(const char *FileName)
{
	char *Path = strdup(FileName);
	char *Char;
	void *Module;

	/* Windows paths use '\', dlopen wants '/'. */
	for (Char = Path; *Char; Char++)
	{
		if (*Char == '\\')
		{
			*Char = '/';
		}
	}
	Module = dlopen(Path, RTLD_NOW | RTLD_LOCAL);
	free(Path);
	return Module;
}

void *GetProcAddress(void *Module, const char *ProcName)
{
	return dlsym(Module, ProcName);
}

int FreeLibrary(void *Module)
{
	return dlclose(Module) == 0;
}
