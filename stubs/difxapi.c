/* Stand-in for Windows' DIFxAPI.dll and DIFxAPI64.dll (built from this one
 * source as libDIFxAPI.so and libDIFxAPI64.so): only the calls that the
 * DifxAPIMarshaller classes make. The driver store is a folder, named by
 * DIFX_DRIVER_STORE, else DriverStore in the temp directory; a package is
 * known there by its INF's file name. */
#include <errno.h>
#include <limits.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <unistd.h>

#define ERROR_SUCCESS             0
#define ERROR_FILE_NOT_FOUND      2
#define ERROR_ACCESS_DENIED       5
#define ERROR_INSUFFICIENT_BUFFER 122
#define ERROR_NOT_FOUND           1168
#define DRIVER_PACKAGE_DELETE_FILES 0x20

/* Writes the stored copy's path of infPath into path; makes the store when
 * make is set. Returns 0, or -1 when the store cannot be made or named. */
static int store_path(const char *infPath, char *path, int make)
{
    const char *store = getenv("DIFX_DRIVER_STORE");
    const char *tmp = getenv("TMPDIR");
    const char *name = strrchr(infPath, '/');
    char dir[PATH_MAX];

    if (store && *store)
        snprintf(dir, sizeof dir, "%s", store);
    else
        snprintf(dir, sizeof dir, "%s/DriverStore", tmp && *tmp ? tmp : "/tmp");
    if (make)
        for (char *p = dir + 1; ; p++)
            if (*p == '/' || *p == '\0') {
                char c = *p;
                *p = '\0';
                if (mkdir(dir, 0777) != 0 && errno != EEXIST)
                    return -1;
                if (!(*p = c))
                    break;
            }
    return snprintf(path, PATH_MAX, "%s/%s", dir, name ? name + 1 : infPath) < PATH_MAX ? 0 : -1;
}

int DriverPackagePreinstall(const char *infPath, int flags)
{
    char path[PATH_MAX], buf[8192];
    size_t n;
    FILE *in, *out;

    (void)flags;
    if (!(in = fopen(infPath, "rb")))
        return ERROR_FILE_NOT_FOUND;
    if (store_path(infPath, path, 1) != 0 || !(out = fopen(path, "wb"))) {
        fclose(in);
        return ERROR_ACCESS_DENIED;
    }
    while ((n = fread(buf, 1, sizeof buf, in)) > 0)
        fwrite(buf, 1, n, out);
    fclose(in);
    return fclose(out) == 0 ? ERROR_SUCCESS : ERROR_ACCESS_DENIED;
}

/* numOfChars: the buffer's size in chars on the way in, the size that the
 * path needs, with its NUL, on the way out. */
int DriverPackageGetPath(const char *infPath, char *destInfPath, int *numOfChars)
{
    char path[PATH_MAX];
    int needed;

    if (store_path(infPath, path, 0) != 0 || access(path, F_OK) != 0)
        return ERROR_NOT_FOUND;
    needed = (int)strlen(path) + 1;
    if (*numOfChars < needed) {
        *numOfChars = needed;
        return ERROR_INSUFFICIENT_BUFFER;
    }
    memcpy(destInfPath, path, needed);
    *numOfChars = needed;
    return ERROR_SUCCESS;
}

int DriverPackageUninstall(const char *infPath, int flags, void *installerInfo, int *needReboot)
{
    char path[PATH_MAX];

    (void)installerInfo;
    if (store_path(infPath, path, 0) != 0 || access(path, F_OK) != 0)
        return ERROR_NOT_FOUND;
    if ((flags & DRIVER_PACKAGE_DELETE_FILES) && unlink(path) != 0)
        return ERROR_ACCESS_DENIED;
    *needReboot = 0;
    return ERROR_SUCCESS;
}
