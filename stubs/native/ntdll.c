/* Stand-in for ntdll's RtlGetVersion (Windows itself): the version is Version of the
   [Win32_OperatingSystem] instance in the WMI stand-in data (wmi.txt). Built as libntdll.so. */
#include <stdint.h>
#include <stdio.h>
#include <string.h>
#include "standin.h"

#define STATUS_SUCCESS 0x00000000u
#define STATUS_UNSUCCESSFUL 0xC0000001u

typedef struct {
    uint32_t dwOSVersionInfoSize;
    uint32_t dwMajorVersion;
    uint32_t dwMinorVersion;
    uint32_t dwBuildNumber;
    uint32_t dwPlatformId;
    uint16_t szCSDVersion[128];
} OSVERSIONINFOW;

uint32_t RtlGetVersion(OSVERSIONINFOW *versionInfo)
{
    char version[64];
    unsigned major, minor, build;
    if (!standin_get("wmi.txt", "Win32_OperatingSystem", "Version", version, sizeof(version)) ||
        sscanf(version, "%u.%u.%u", &major, &minor, &build) != 3) {
        return STATUS_UNSUCCESSFUL;
    }
    versionInfo->dwMajorVersion = major;
    versionInfo->dwMinorVersion = minor;
    versionInfo->dwBuildNumber = build;
    versionInfo->dwPlatformId = 2; /* VER_PLATFORM_WIN32_NT */
    memset(versionInfo->szCSDVersion, 0, sizeof(versionInfo->szCSDVersion));
    return STATUS_SUCCESS;
}
