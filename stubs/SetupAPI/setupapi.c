/*
 * Stand-in for Windows' device-installation host, setupapi.dll and newdev.dll, as far as
 * 004_DevCon calls them. build.sh compiles it with gcc into bin/libsetupapi.so; DevCon's App.config
 * maps both DLL names to it under Mono. The signatures are the ones DevCon declares.
 *
 * The devices it registers are kept as lines of a plain text file (instance ID, class GUID,
 * hardware ID, driver INF; tab-separated, "-" for an empty field), named by the environment
 * variable SETUPAPI_DEVICES, else ~/.setupapi-devices. Every stored device counts as present.
 *
 * Mono's Marshal.GetLastWin32Error returns errno and does not clear it before the call, so each
 * function sets errno to the Win32 error Windows would give, or to 0 on success.
 */
#include <errno.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>

typedef int BOOL;
typedef unsigned int DWORD;
typedef struct { DWORD Data1; unsigned short Data2, Data3; unsigned char Data4[8]; } GUID;
typedef struct { DWORD cbSize; GUID ClassGuid; DWORD DevInst; void *Reserved; } SP_DEVINFO_DATA;

#define INVALID_HANDLE_VALUE ((void *)-1)
#define ERROR_FILE_NOT_FOUND 2
#define ERROR_ACCESS_DENIED 5
#define ERROR_INVALID_HANDLE 6
#define ERROR_NOT_ENOUGH_MEMORY 8
#define ERROR_INVALID_DATA 13
#define ERROR_INSUFFICIENT_BUFFER 122
#define ERROR_NO_MORE_ITEMS 259
#define ERROR_INVALID_USER_BUFFER 1784
#define ERROR_CLASS_MISMATCH 0xE0000201
#define ERROR_INVALID_CLASS 0xE0000206
#define ERROR_DEVINST_ALREADY_EXISTS 0xE0000207
#define ERROR_INVALID_REG_PROPERTY 0xE0000209
#define ERROR_NO_SUCH_DEVINST 0xE000020B
#define ERROR_DI_DO_DEFAULT 0xE000020E

#define SPDRP_HARDWAREID 1
#define DICD_GENERATE_ID 1
#define DIF_REMOVE 5
#define DIF_REGISTERDEVICE 0x19
#define REG_MULTI_SZ 7
#define LINE 4096

typedef struct { char id[256]; GUID cls; char hwid[256], inf[LINE]; int present; } Device;
/* A device information set; the DevInst of element i is i + 1. */
typedef struct { GUID cls; int hascls, n; Device *dev; } Set;

static BOOL fail(DWORD code) { errno = (int)code; return 0; }
static BOOL ok(void) { errno = 0; return 1; }

static const char *store_path(void)
{
    static char path[LINE];
    const char *env = getenv("SETUPAPI_DEVICES");
    if (env && *env)
        return env;
    snprintf(path, sizeof path, "%s/.setupapi-devices", getenv("HOME") ? getenv("HOME") : ".");
    return path;
}

static int parse_guid(const char *s, GUID *g)
{
    unsigned char *b = g->Data4;
    return sscanf(s, "{%8x-%4hx-%4hx-%2hhx%2hhx-%2hhx%2hhx%2hhx%2hhx%2hhx%2hhx}", &g->Data1,
        &g->Data2, &g->Data3, b, b + 1, b + 2, b + 3, b + 4, b + 5, b + 6, b + 7) == 11;
}

static char *trim(char *s)
{
    char *e;
    while (*s == ' ' || *s == '\t')
        s++;
    for (e = s + strlen(s); e > s && (e[-1] == ' ' || e[-1] == '\t'); e--)
        e[-1] = 0;
    return s;
}

static void copy(char *dst, size_t size, const char *field)
{
    snprintf(dst, size, "%s", field && strcmp(field, "-") ? field : "");
}

/* Reads the stored devices into *devs (a missing file is an empty store); returns their count. */
static int load(Device **devs)
{
    char line[3 * LINE], *id, *cls, *hwid, *inf;
    FILE *f = fopen(store_path(), "r");
    int n = 0;
    *devs = NULL;
    while (f && fgets(line, sizeof line, f)) {
        id = strtok(line, "\t\n");
        cls = strtok(NULL, "\t\n");
        hwid = strtok(NULL, "\t\n");
        inf = strtok(NULL, "\n");
        if (!inf)
            continue;
        *devs = realloc(*devs, (n + 1) * sizeof **devs);
        memset(&(*devs)[n], 0, sizeof **devs);
        copy((*devs)[n].id, sizeof (*devs)[n].id, id);
        parse_guid(cls, &(*devs)[n].cls);
        copy((*devs)[n].hwid, sizeof (*devs)[n].hwid, hwid);
        copy((*devs)[n].inf, sizeof (*devs)[n].inf, inf);
        (*devs)[n++].present = 1;
    }
    if (f)
        fclose(f);
    return n;
}

/* Writes the present devices back; frees devs. */
static BOOL save(Device *devs, int n)
{
    FILE *f = fopen(store_path(), "w");
    const GUID *g;
    int i;
    for (i = 0; f && i < n; i++) {
        g = &devs[i].cls;
        if (devs[i].present)
            fprintf(f, "%s\t{%08x-%04x-%04x-%02x%02x-%02x%02x%02x%02x%02x%02x}\t%s\t%s\n",
                devs[i].id, g->Data1, g->Data2, g->Data3, g->Data4[0], g->Data4[1], g->Data4[2],
                g->Data4[3], g->Data4[4], g->Data4[5], g->Data4[6], g->Data4[7],
                *devs[i].hwid ? devs[i].hwid : "-", *devs[i].inf ? devs[i].inf : "-");
    }
    free(devs);
    return f && fclose(f) == 0 ? ok() : fail(ERROR_ACCESS_DENIED);
}

static int find(const Device *devs, int n, const char *id)
{
    int i;
    for (i = 0; i < n; i++)
        if (devs[i].present && !strcasecmp(devs[i].id, id))
            return i;
    return -1;
}

static void fill(SP_DEVINFO_DATA *data, const Set *set, int i)
{
    data->ClassGuid = set->dev[i].cls;
    data->DevInst = i + 1;
}

/* The element DeviceInfoData names in the set, or NULL with errno set. */
static Device *element(Set *set, const SP_DEVINFO_DATA *data)
{
    if (!set || set == INVALID_HANDLE_VALUE)
        return fail(ERROR_INVALID_HANDLE), NULL;
    if (!data || data->cbSize != sizeof *data)
        return fail(ERROR_INVALID_USER_BUFFER), NULL;
    if (data->DevInst - 1 >= (DWORD)set->n)
        return fail(ERROR_NO_SUCH_DEVINST), NULL;
    return &set->dev[data->DevInst - 1];
}

/* Reads Class and ClassGuid from the INF's [Version] section. DevCon passes RequiredSize as the
   value 0 (the Windows API takes a DWORD pointer there), so no size is handed back. */
BOOL SetupDiGetINFClass(const char *inf, GUID *ClassGuid, char *ClassName, DWORD ClassNameSize,
    int RequiredSize)
{
    char line[LINE], cls[LINE] = "", guid[LINE] = "", *s, *eq;
    int inVersion = 0;
    FILE *f = fopen(inf, "r");
    if (!f)
        return fail(ERROR_FILE_NOT_FOUND);
    while (fgets(line, sizeof line, f)) {
        line[strcspn(line, ";\r\n")] = 0;
        s = trim(line);
        if (*s == '[')
            inVersion = !strcasecmp(s, "[Version]");
        else if (inVersion && (eq = strchr(s, '='))) {
            *eq = 0;
            if (!strcasecmp(trim(s), "Class"))
                snprintf(cls, sizeof cls, "%s", trim(eq + 1));
            else if (!strcasecmp(trim(s), "ClassGuid"))
                snprintf(guid, sizeof guid, "%s", trim(eq + 1));
        }
    }
    fclose(f);
    memset(ClassGuid, 0, sizeof *ClassGuid);
    if (!*cls || (*guid && !parse_guid(guid, ClassGuid)))
        return fail(ERROR_INVALID_CLASS);
    if (strlen(cls) >= ClassNameSize)
        return fail(ERROR_INSUFFICIENT_BUFFER);
    strcpy(ClassName, cls);
    return ok();
}

void *SetupDiCreateDeviceInfoList(const GUID *ClassGuid, void *hwndParent)
{
    Set *set = calloc(1, sizeof *set);
    if (!set)
        return fail(ERROR_NOT_ENOUGH_MEMORY), INVALID_HANDLE_VALUE;
    if (ClassGuid) {
        set->cls = *ClassGuid;
        set->hascls = 1;
    }
    ok();
    return set;
}

/* With DICD_GENERATE_ID the instance ID is ROOT\<DeviceName>\<first free 4-digit number>. */
BOOL SetupDiCreateDeviceInfo(Set *set, const char *DeviceName, const GUID *ClassGuid,
    const char *DeviceDescription, void *hwndParent, DWORD CreationFlags,
    SP_DEVINFO_DATA *DeviceInfoData)
{
    Device *stored, *d, *grown;
    int n, number;
    if (!set || set == INVALID_HANDLE_VALUE)
        return fail(ERROR_INVALID_HANDLE);
    if (DeviceInfoData && DeviceInfoData->cbSize != sizeof *DeviceInfoData)
        return fail(ERROR_INVALID_USER_BUFFER);
    if (set->hascls && memcmp(&set->cls, ClassGuid, sizeof *ClassGuid))
        return fail(ERROR_CLASS_MISMATCH);
    if (!(grown = realloc(set->dev, (set->n + 1) * sizeof *grown)))
        return fail(ERROR_NOT_ENOUGH_MEMORY);
    set->dev = grown;
    d = memset(&set->dev[set->n], 0, sizeof *d);
    snprintf(d->id, sizeof d->id, "%s", DeviceName);
    if (CreationFlags & DICD_GENERATE_ID) {
        n = load(&stored);
        number = 0;
        do
            snprintf(d->id, sizeof d->id, "ROOT\\%s\\%04d", DeviceName, number++);
        while (find(stored, n, d->id) >= 0 || find(set->dev, set->n, d->id) >= 0);
        free(stored);
    }
    d->cls = *ClassGuid;
    d->present = 1;
    if (DeviceInfoData)
        fill(DeviceInfoData, set, set->n);
    set->n++;
    return ok();
}

/* Only the hardware ID is kept: the first string of the REG_MULTI_SZ in PropertyBuffer, whose
   PropertyBufferSize bytes must end with the NULs of its last string and of the list. */
BOOL SetupDiSetDeviceRegistryProperty(Set *set, const SP_DEVINFO_DATA *DeviceInfoData,
    DWORD Property, const char *PropertyBuffer, DWORD PropertyBufferSize)
{
    Device *d = element(set, DeviceInfoData);
    if (!d)
        return 0;
    if (Property != SPDRP_HARDWAREID)
        return fail(ERROR_INVALID_REG_PROPERTY);
    if (!PropertyBuffer || PropertyBufferSize < 2 || PropertyBuffer[PropertyBufferSize - 1]
        || PropertyBuffer[PropertyBufferSize - 2])
        return fail(ERROR_INVALID_DATA);
    snprintf(d->hwid, sizeof d->hwid, "%s", PropertyBuffer);
    return ok();
}

/* Returns the hardware ID as a REG_MULTI_SZ ("id\0\0"). */
BOOL SetupDiGetDeviceRegistryProperty(Set *set, const SP_DEVINFO_DATA *DeviceInfoData,
    DWORD Property, DWORD *PropertyRegDataType, unsigned char *PropertyBuffer,
    DWORD PropertyBufferSize, DWORD *RequiredSize)
{
    Device *d = element(set, DeviceInfoData);
    DWORD need;
    if (!d)
        return 0;
    if (Property != SPDRP_HARDWAREID)
        return fail(ERROR_INVALID_REG_PROPERTY);
    if (!*d->hwid)
        return fail(ERROR_INVALID_DATA);
    need = strlen(d->hwid) + 2;
    if (PropertyRegDataType)
        *PropertyRegDataType = REG_MULTI_SZ;
    if (RequiredSize)
        *RequiredSize = need;
    if (!PropertyBuffer || PropertyBufferSize < need)
        return fail(ERROR_INSUFFICIENT_BUFFER);
    memcpy(PropertyBuffer, d->hwid, need - 1);
    PropertyBuffer[need - 1] = 0;
    return ok();
}

/* Like Windows, success leaves the last error alone: DevCon calls this on its failure paths
   before it reads the error of the call that failed. */
BOOL SetupDiDestroyDeviceInfoList(Set *set)
{
    if (!set || set == INVALID_HANDLE_VALUE)
        return fail(ERROR_INVALID_HANDLE);
    free(set->dev);
    free(set);
    return 1;
}

/* DIF_REGISTERDEVICE adds the element to the store, DIF_REMOVE deletes it from there. */
BOOL SetupDiCallClassInstaller(DWORD InstallFunction, Set *set, const SP_DEVINFO_DATA *DeviceInfoData)
{
    Device *d = element(set, DeviceInfoData), *stored;
    int n, i;
    if (!d)
        return 0;
    if (InstallFunction != DIF_REGISTERDEVICE && InstallFunction != DIF_REMOVE)
        return fail(ERROR_DI_DO_DEFAULT);
    n = load(&stored);
    i = find(stored, n, d->id);
    if (InstallFunction == DIF_REGISTERDEVICE && i >= 0)
        return free(stored), fail(ERROR_DEVINST_ALREADY_EXISTS);
    if (InstallFunction == DIF_REMOVE && i < 0)
        return free(stored), fail(ERROR_NO_SUCH_DEVINST);
    if (InstallFunction == DIF_REMOVE)
        stored[i].present = 0;
    else if ((stored = realloc(stored, (n + 1) * sizeof *stored)))
        stored[n++] = *d;
    else
        return fail(ERROR_NOT_ENOUGH_MEMORY);
    return save(stored, n);
}

/* The set of stored devices of the class; all of them are present, so Flags changes nothing. */
void *SetupDiGetClassDevs(const GUID *ClassGuid, const char *Enumerator, void *hwndParent, DWORD Flags)
{
    Set *set = SetupDiCreateDeviceInfoList(ClassGuid, hwndParent);
    int n, i;
    if (set == INVALID_HANDLE_VALUE)
        return set;
    n = load(&set->dev);
    for (i = 0; i < n; i++)
        if (!memcmp(&set->dev[i].cls, ClassGuid, sizeof *ClassGuid))
            set->dev[set->n++] = set->dev[i];
    ok();
    return set;
}

BOOL SetupDiEnumDeviceInfo(Set *set, DWORD MemberIndex, SP_DEVINFO_DATA *DeviceInfoData)
{
    if (!set || set == INVALID_HANDLE_VALUE)
        return fail(ERROR_INVALID_HANDLE);
    if (!DeviceInfoData || DeviceInfoData->cbSize != sizeof *DeviceInfoData)
        return fail(ERROR_INVALID_USER_BUFFER);
    if (MemberIndex >= (DWORD)set->n)
        return fail(ERROR_NO_MORE_ITEMS);
    fill(DeviceInfoData, set, MemberIndex);
    return ok();
}

/* newdev.dll: installs the INF's driver on every stored device with the hardware ID. Nothing is
   loaded, so no reboot is ever needed. */
BOOL UpdateDriverForPlugAndPlayDevices(void *hwndParent, const char *HardwareId,
    const char *FullInfPath, DWORD InstallFlags, BOOL *bRebootRequired)
{
    Device *stored;
    int n, i, found = 0;
    FILE *f = fopen(FullInfPath, "r");
    if (!f)
        return fail(ERROR_FILE_NOT_FOUND);
    fclose(f);
    n = load(&stored);
    for (i = 0; i < n; i++)
        if (!strcasecmp(stored[i].hwid, HardwareId)) {
            snprintf(stored[i].inf, sizeof stored[i].inf, "%s", FullInfPath);
            found = 1;
        }
    if (!found)
        return free(stored), fail(ERROR_NO_SUCH_DEVINST);
    if (bRebootRequired)
        *bRebootRequired = 0;
    return save(stored, n);
}
