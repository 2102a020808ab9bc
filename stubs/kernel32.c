/* Stand-in for Windows' kernel32.dll: only GetNativeSystemInfo, which
 * Kernel32Marshaller calls. It fills SYSTEM_INFO as Windows lays it out
 * (pointer-sized address fields), with the processor architecture from uname.
 * Mono maps kernel32.dll to its own runtime, so stubs/run preloads this. */
#include <stdint.h>
#include <string.h>
#include <unistd.h>
#include <sys/utsname.h>

typedef struct {
    uint16_t wProcessorArchitecture;
    int16_t wReserved;
    int32_t dwPageSize;
    void *lpMinimumApplicationAddress;
    void *lpMaximumApplicationAddress;
    uintptr_t dwActiveProcessorMask;
    int32_t dwNumberOfProcessors;
    int32_t dwProcessorType;
    int32_t dwAllocationGranularity;
    uint16_t wProcessorLevel;
    uint16_t wProcessorRevision;
} SYSTEM_INFO;

void GetNativeSystemInfo(SYSTEM_INFO *info)
{
    struct utsname name;
    const char *machine = uname(&name) == 0 ? name.machine : "";

    memset(info, 0, sizeof *info);
    if (strcmp(machine, "x86_64") == 0)
        info->wProcessorArchitecture = 9;       /* PROCESSOR_ARCHITECTURE_AMD64 */
    else if (strcmp(machine, "i386") == 0 || strcmp(machine, "i686") == 0)
        info->wProcessorArchitecture = 0;       /* PROCESSOR_ARCHITECTURE_INTEL */
    else if (strcmp(machine, "ia64") == 0)
        info->wProcessorArchitecture = 6;       /* PROCESSOR_ARCHITECTURE_IA64 */
    else
        info->wProcessorArchitecture = 0xFFFF;  /* PROCESSOR_ARCHITECTURE_UNKNOWN */
    info->dwPageSize = (int32_t)sysconf(_SC_PAGESIZE);
    info->dwAllocationGranularity = info->dwPageSize;
    info->dwNumberOfProcessors = (int32_t)sysconf(_SC_NPROCESSORS_ONLN);
}
