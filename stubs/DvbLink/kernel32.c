/* Stand-in for kernel32.dll's LoadLibrary and FreeLibrary, as DvbLinkConfig.cs
 * imports them (mapped here by HDPVRBridgeAddin.dll.config). The path comes as
 * UTF-8 with Windows separators; the handle is an index (1..) into a small table
 * of dlopen handles, since a pointer does not fit the int that is returned. */
#include <dlfcn.h>
#include <stdlib.h>
#include <string.h>

#define MAXLIB 16
static void *libs[MAXLIB + 1];

int LoadLibrary(const char *name)
{
    char *p = name ? strdup(name) : NULL, *s;
    void *h;
    if (!p) return 0;
    for (s = p; *s; s++)
        if (*s == '\\') *s = '/';
    h = dlopen(p, RTLD_NOW);
    free(p);
    if (!h) return 0;
    for (int i = 1; i <= MAXLIB; i++)
        if (!libs[i]) { libs[i] = h; return i; }
    dlclose(h);
    return 0;
}

int FreeLibrary(int h)
{
    if (h < 1 || h > MAXLIB || !libs[h]) return 0;
    dlclose(libs[h]);
    libs[h] = NULL;
    return 1;
}
