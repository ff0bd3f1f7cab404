/* Stand-in for kernel32.dll's LoadLibrary and FreeLibrary, as DvbLinkConfig.cs
 * imports them (mapped here by HDPVRBridgeAddin.dll.config). The path comes as
 * UTF-8 with Windows separators; the handle is the dlopen handle. */
#include <dlfcn.h>
#include <stdlib.h>
#include <string.h>

void *LoadLibrary(const char *name)
{
    char *p = name ? strdup(name) : NULL, *s;
    void *h;
    if (!p) return NULL;
    for (s = p; *s; s++)
        if (*s == '\\') *s = '/';
    h = dlopen(p, RTLD_NOW);
    free(p);
    return h;
}

int FreeLibrary(void *h)
{
    return h && dlclose(h) == 0;
}
