/*
 * Stand-in for the parts of the Windows API (kernel32.dll and advapi32.dll) that the host calls,
 * for running it on Linux under Mono. IBuEngHost.exe.config beside IBuEngHost.exe maps both DLL
 * names to this library. Module handles are dlopen handles, a process handle is the process id,
 * and a process token is the uid that owns the process, which is what Mono's
 * WindowsIdentity.Impersonate takes on Linux.
 */
#include <dlfcn.h>
#include <errno.h>
#include <limits.h>
#include <signal.h>
#include <stdint.h>
#include <stdio.h>
#include <string.h>
#include <sys/stat.h>

#define ERROR_INVALID_HANDLE 6
#define ERROR_INVALID_PARAMETER 87
#define ERROR_INSUFFICIENT_BUFFER 122
#define ERROR_MOD_NOT_FOUND 126
#define ERROR_PROC_NOT_FOUND 127

static __thread uint32_t s_lastError = 0;
static char s_dllDirectory[PATH_MAX] = "";

/* Mono reads errno for a DllImport with SetLastError = true. */
static void setLastError(uint32_t error)
{
    s_lastError = error;
    errno = (int)error;
}

static void toSlashes(char *path)
{
    for (; *path; ++path)
    {
        if (*path == '\\')
        {
            *path = '/';
        }
    }
}

uint32_t GetLastError(void)
{
    return s_lastError;
}

int32_t SetDllDirectory(const char *pathName)
{
    snprintf(s_dllDirectory, sizeof(s_dllDirectory), "%s", pathName ? pathName : "");
    toSlashes(s_dllDirectory);
    return 1;
}

/* Returns the length copied, or the size needed with the terminating null when the buffer is short. */
uint32_t GetDllDirectory(uint32_t bufferLength, char *buffer)
{
    uint32_t length = (uint32_t)strlen(s_dllDirectory);
    if (buffer == NULL || bufferLength <= length)
    {
        setLastError(ERROR_INSUFFICIENT_BUFFER);
        return length + 1;
    }
    memcpy(buffer, s_dllDirectory, length + 1);
    return length;
}

/* A name without a folder is looked for in the folder that SetDllDirectory set. */
void *LoadLibrary(const char *fileName)
{
    char path[PATH_MAX * 2];
    if (strchr(fileName, '/') == NULL && strchr(fileName, '\\') == NULL && s_dllDirectory[0] != '\0')
    {
        snprintf(path, sizeof(path), "%s/%s", s_dllDirectory, fileName);
    }
    else
    {
        snprintf(path, sizeof(path), "%s", fileName);
    }
    toSlashes(path);
    void *handle = dlopen(path, RTLD_NOW);
    if (handle == NULL)
    {
        setLastError(ERROR_MOD_NOT_FOUND);
    }
    return handle;
}

void *GetProcAddress(void *module, const char *procName)
{
    void *address = module ? dlsym(module, procName) : NULL;
    if (address == NULL)
    {
        setLastError(ERROR_PROC_NOT_FOUND);
    }
    return address;
}

intptr_t OpenProcess(int32_t desiredAccess, int32_t inheritHandle, int32_t processId)
{
    if (processId > 0 && (kill(processId, 0) == 0 || errno == EPERM))
    {
        return processId;
    }
    setLastError(ERROR_INVALID_PARAMETER);
    return 0;
}

int32_t OpenProcessToken(intptr_t process, uint32_t desiredAccess, intptr_t *tokenHandle)
{
    char procPath[64];
    struct stat st;
    snprintf(procPath, sizeof(procPath), "/proc/%ld", (long)process);
    if (process <= 0 || stat(procPath, &st) != 0)
    {
        setLastError(ERROR_INVALID_HANDLE);
        return 0;
    }
    *tokenHandle = (intptr_t)st.st_uid;
    return 1;
}

int32_t CloseHandle(intptr_t handle)
{
    return 1;
}
