/* A stand-in for the Windows kernel32.dll, for running the launcher on Linux: only
   SetDllDirectory, which succeeds when the folder exists. The launcher's libraries are found
   beside it anyway, so nothing else is needed. */
#include <sys/stat.h>

int SetDllDirectory(const char *path)
{
    struct stat st;
    return path != 0 && stat(path, &st) == 0 && S_ISDIR(st.st_mode);
}
