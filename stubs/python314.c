/* A stand-in for the bundled python314.dll, for running the launcher on Linux: Py_Main takes
   the arguments as UTF-16 (as .NET marshals LPWStr), turns them into the platform's 32-bit
   wchar_t and hands them on to Py_Main of Debian's libpython3.11. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <stdint.h>
#include <stdlib.h>
#include <wchar.h>

int Py_Main(int argc, uint16_t **argv)
{
    /* .NET loads this library privately; Python's extension modules need libpython's symbols
       global, as they are in python3. */
    dlopen("libpython3.11.so.1.0", RTLD_LAZY | RTLD_GLOBAL | RTLD_NOLOAD);
    int (*next)(int, wchar_t **) = (int (*)(int, wchar_t **))dlsym(RTLD_NEXT, "Py_Main");
    wchar_t **wargv = calloc(argc + 1, sizeof *wargv);
    for (int i = 0; i < argc; i++)
    {
        const uint16_t *s = argv[i];
        size_t n = 0;
        while (s[n])
            n++;
        wchar_t *w = malloc((n + 1) * sizeof *w);
        size_t k = 0;
        for (size_t j = 0; j < n; j++)
        {
            uint32_t c = s[j];
            if (c >= 0xD800 && c < 0xDC00 && s[j + 1] >= 0xDC00 && s[j + 1] < 0xE000)
                c = 0x10000 + ((c - 0xD800) << 10) + (s[++j] - 0xDC00);
            w[k++] = (wchar_t)c;
        }
        w[k] = 0;
        wargv[i] = w;
    }
    return next(argc, wargv);
}
