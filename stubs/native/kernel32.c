/* Stand-in for kernel32's LoadLibrary, GetProcAddress and FreeLibrary (Windows itself), over
   dlopen/dlsym/dlclose. A path is read with '\' as '/'. Built as libkernel32.so beside each program. */
#include <dlfcn.h>
#include <stdint.h>

void *LoadLibraryW(const uint16_t *fileName)
{
    char path[4096];
    size_t at = 0;
    for (; *fileName != 0 && at + 4 < sizeof(path); fileName++) {
        uint32_t c = *fileName;
        if (c == '\\') {
            path[at++] = '/';
        } else if (c < 0x80) {
            path[at++] = (char)c;
        } else if (c < 0x800) {
            path[at++] = (char)(0xC0 | (c >> 6));
            path[at++] = (char)(0x80 | (c & 0x3F));
        } else {
            path[at++] = (char)(0xE0 | (c >> 12));
            path[at++] = (char)(0x80 | ((c >> 6) & 0x3F));
            path[at++] = (char)(0x80 | (c & 0x3F));
        }
    }
    path[at] = '\0';
    return dlopen(path, RTLD_NOW);
}

void *LoadLibrary(const uint16_t *fileName)
{
    return LoadLibraryW(fileName);
}

void *GetProcAddress(void *module, const char *procName)
{
    return dlsym(module, procName);
}

int32_t FreeLibrary(void *module)
{
    return dlclose(module) == 0;
}
