/*
 * Stand-in for kernel32.dll, mapped by dllmap (CommonToolLibrary.dll.config): the dynamic
 * library calls of CommonToolLibrary's NativeMethods, on dlopen. Backslashes in paths are read as
 * slashes.
 */
#include <dlfcn.h>
#include <limits.h>
#include <stdio.h>
#include <string.h>

#define EXPORT __attribute__((visibility("default")))

static char dllDirectory[PATH_MAX];

static void to_slashes(char *dst, const char *src, size_t size)
{
    snprintf(dst, size, "%s", src);
    for (char *c = dst; *c; c++)
        if (*c == '\\')
            *c = '/';
}

EXPORT int SetDllDirectory(const char *path)
{
    if (path == NULL) {
        dllDirectory[0] = 0;
        return 1;
    }
    to_slashes(dllDirectory, path, sizeof dllDirectory);
    return 1;
}

EXPORT void *LoadLibrary(const char *fileName)
{
    char path[PATH_MAX], full[2 * PATH_MAX + 2];
    if (fileName == NULL)
        return NULL;
    to_slashes(path, fileName, sizeof path);
    if (strchr(path, '/') == NULL && dllDirectory[0]) {
        snprintf(full, sizeof full, "%s/%s", dllDirectory, path);
        void *handle = dlopen(full, RTLD_NOW | RTLD_LOCAL);
        if (handle != NULL)
            return handle;
    }
    return dlopen(path, RTLD_NOW | RTLD_LOCAL);
}

EXPORT void *GetProcAddress(void *module, const char *procName)
{
    if (module == NULL || procName == NULL)
        return NULL;
    return dlsym(module, procName);
}

EXPORT int FreeLibrary(void *module)
{
    return module != NULL && dlclose(module) == 0;
}
