/* Stand-in for kernel32's LoadLibraryW: loads the library at a UTF-16 path with dlopen, globally,
 * so that its soname answers the DllImports that follow. */
#include <dlfcn.h>
#include <uchar.h>

void *LoadLibraryW(const char16_t *path)
{
    char buf[4096];
    size_t n = 0;
    for (; *path && n + 4 < sizeof buf; path++) {
        unsigned c = *path;
        if (c < 0x80) buf[n++] = (char)c;
        else if (c < 0x800) { buf[n++] = (char)(0xC0 | c >> 6); buf[n++] = (char)(0x80 | (c & 0x3F)); }
        else { buf[n++] = (char)(0xE0 | c >> 12); buf[n++] = (char)(0x80 | (c >> 6 & 0x3F)); buf[n++] = (char)(0x80 | (c & 0x3F)); }
    }
    buf[n] = 0;
    return dlopen(buf, RTLD_NOW | RTLD_GLOBAL);
}
