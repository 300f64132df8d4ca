/* Stand-in for Windows' kernel32.dll: the few functions the project P/Invokes
 * (SetProcessWorkingSetSize, GetCurrentThreadId, LoadLibraryA, GetProcAddress, FreeLibrary),
 * over glibc and dlopen. CopyMemory & co. stay with Mono (__Internal) through mono.config. */
#define _GNU_SOURCE
#include <ctype.h>
#include <dlfcn.h>
#include <errno.h>
#include <limits.h>
#include <malloc.h>
#include <stdio.h>
#include <string.h>
#include <strings.h>
#include <unistd.h>
#include <sys/syscall.h>
#include "stub.h"

/* Called with (handle, -1, -1) to trim the working set: hand freed heap pages back to the OS.
 * The sizes arrive as 32-bit ints, as the C# declaration passes them. Other limits are not
 * enforced here and are accepted as they are. */
EXPORT BOOL SetProcessWorkingSetSize(HANDLE process, int32_t min_size, int32_t max_size)
{
    (void)process;
    if (min_size == -1 && max_size == -1)
        malloc_trim(0);
    return TRUE;
}

/* The OS id of the calling thread, as the logger prints it. */
EXPORT DWORD GetCurrentThreadId(void)
{
    return (DWORD)syscall(SYS_gettid);
}

/* "wfapi64.dll" or "C:\...\ICAService\wfapi64.dll" -> "libwfapi64.so" */
static int so_name(const char *path, char *out, size_t outsize)
{
    const char *base = path;
    for (const char *p = path; *p; p++)
        if (*p == '\\' || *p == '/')
            base = p + 1;
    size_t n = strlen(base);
    if (n > 4 && strcasecmp(base + n - 4, ".dll") == 0)
        n -= 4;
    if (n == 0 || n + 7 > outsize)
        return 0;
    strcpy(out, "lib");
    for (size_t i = 0; i < n; i++)
        out[3 + i] = (char)tolower((unsigned char)base[i]);
    strcpy(out + 3 + n, ".so");
    return 1;
}

/* A path dlopen can open is taken as it is. Otherwise the DLL's file name is turned into
 * lib<name>.so and looked up through LD_LIBRARY_PATH, then in this library's own folder. */
EXPORT HMODULE LoadLibraryA(const char *path)
{
    if (!path || !*path) {
        errno = ERROR_INVALID_PARAMETER;
        return NULL;
    }
    void *h = dlopen(path, RTLD_NOW);
    char name[256];
    if (!h && so_name(path, name, sizeof name)) {
        h = dlopen(name, RTLD_NOW);
        Dl_info self;
        if (!h && dladdr((void *)LoadLibraryA, &self) && self.dli_fname) {
            char full[PATH_MAX];
            const char *slash = strrchr(self.dli_fname, '/');
            int dirlen = slash ? (int)(slash - self.dli_fname) : 0;
            if (slash && snprintf(full, sizeof full, "%.*s/%s", dirlen, self.dli_fname, name) < (int)sizeof full)
                h = dlopen(full, RTLD_NOW);
        }
    }
    if (!h)
        errno = ERROR_MOD_NOT_FOUND;
    return h;
}

EXPORT void *GetProcAddress(HMODULE module, const char *name)
{
    if (!module || !name) {
        errno = module ? ERROR_INVALID_PARAMETER : ERROR_INVALID_HANDLE;
        return NULL;
    }
    void *f = dlsym(module, name);
    if (!f)
        errno = ERROR_PROC_NOT_FOUND;
    return f;
}

EXPORT BOOL FreeLibrary(HMODULE module)
{
    if (!module || dlclose(module) != 0) {
        errno = ERROR_INVALID_HANDLE;
        return FALSE;
    }
    return TRUE;
}
