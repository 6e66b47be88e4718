/* Stand-in for the Windows calls kernel32 GlobalMemoryStatusEx and GetSystemPowerStatus and
   wintrust WinVerifyTrust, which the Linux build's PCHealthLab.exe.config maps here with
   <dllmap>. Memory comes from proc/meminfo and power from sys/class/power_supply (the stand-in
   machine's copy when it has one, else the real one); a signature is checked by
   "osslsigncode verify" against the machine's root store, <machine>/trusted-roots.pem. */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <dirent.h>
#include <unistd.h>
#include <sys/wait.h>

#define TRUST_E_NOSIGNATURE 0x800B0100
#define TRUST_E_SUBJECT_NOT_TRUSTED 0x800B0004
#define WTD_STATEACTION_CLOSE 2

static const char *machine(void)
{
    const char *folder = getenv("STANDIN_MACHINE");
    return folder ? folder : "";
}

/* The machine folder's copy of a hardware file when it has one, else the real one. */
static void hardware(char *out, size_t size, const char *relative)
{
    snprintf(out, size, "%s/%s", machine(), relative);
    if (*machine() && access(out, F_OK) == 0) return;
    snprintf(out, size, "/%s", relative);
}

typedef struct {
    uint32_t dwLength, dwMemoryLoad;
    uint64_t ullTotalPhys, ullAvailPhys, ullTotalPageFile, ullAvailPageFile;
    uint64_t ullTotalVirtual, ullAvailVirtual, ullAvailExtendedVirtual;
} MEMORYSTATUSEX;

/* Physical memory, and the commit limit as physical memory plus swap. */
int GlobalMemoryStatusEx(MEMORYSTATUSEX *status)
{
    char path[4096], line[256];
    unsigned long long value, total = 0, available = 0, swapTotal = 0, swapFree = 0;
    hardware(path, sizeof path, "proc/meminfo");
    FILE *file = fopen(path, "r");
    if (!file) return 0;
    while (fgets(line, sizeof line, file)) {
        if (sscanf(line, "MemTotal: %llu", &value) == 1) total = value * 1024;
        else if (sscanf(line, "MemAvailable: %llu", &value) == 1) available = value * 1024;
        else if (sscanf(line, "SwapTotal: %llu", &value) == 1) swapTotal = value * 1024;
        else if (sscanf(line, "SwapFree: %llu", &value) == 1) swapFree = value * 1024;
    }
    fclose(file);
    if (total == 0) return 0;
    status->dwMemoryLoad = (uint32_t)(100 * (total - available) / total);
    status->ullTotalPhys = total;
    status->ullAvailPhys = available;
    status->ullTotalPageFile = total + swapTotal;
    status->ullAvailPageFile = available + swapFree;
    return 1;
}

typedef struct {
    uint8_t ACLineStatus, BatteryFlag, BatteryLifePercent, SystemStatusFlag;
    int32_t BatteryLifeTime, BatteryFullLifeTime;
} SYSTEM_POWER_STATUS;

static int readLine(const char *folder, const char *name, char *out, size_t size)
{
    char path[4096];
    snprintf(path, sizeof path, "%s/%s", folder, name);
    FILE *file = fopen(path, "r");
    if (!file) return 0;
    int ok = fgets(out, (int)size, file) != NULL;
    fclose(file);
    out[strcspn(out, "\n")] = 0;
    return ok;
}

/* AC state from a Mains supply; "no system battery" (128) unless a supply is of type Battery. */
int GetSystemPowerStatus(SYSTEM_POWER_STATUS *status)
{
    char root[4096], folder[8192], text[64];
    status->ACLineStatus = 255;
    status->BatteryFlag = 128;
    status->BatteryLifePercent = 255;
    status->SystemStatusFlag = 0;
    status->BatteryLifeTime = status->BatteryFullLifeTime = -1;
    hardware(root, sizeof root, "sys/class/power_supply");
    DIR *dir = opendir(root);
    if (!dir) return 1;
    struct dirent *entry;
    while ((entry = readdir(dir)) != NULL) {
        if (entry->d_name[0] == '.') continue;
        snprintf(folder, sizeof folder, "%s/%s", root, entry->d_name);
        if (!readLine(folder, "type", text, sizeof text)) continue;
        if (strcmp(text, "Mains") == 0 && readLine(folder, "online", text, sizeof text)) {
            status->ACLineStatus = (uint8_t)atoi(text);
        } else if (strcmp(text, "Battery") == 0) {
            int percent = readLine(folder, "capacity", text, sizeof text) ? atoi(text) : 255;
            status->BatteryLifePercent = (uint8_t)percent;
            status->BatteryFlag = percent == 255 ? 255 : percent > 66 ? 1 : percent < 5 ? 4 : percent < 33 ? 2 : 0;
            if (readLine(folder, "status", text, sizeof text) && strcmp(text, "Charging") == 0) status->BatteryFlag |= 8;
        }
    }
    closedir(dir);
    return 1;
}

typedef struct {
    uint32_t cbStruct;
    const uint16_t *pcwszFilePath;
    void *hFile, *pgKnownSubject;
} WINTRUST_FILE_INFO;

typedef struct {
    uint32_t cbStruct;
    void *pPolicyCallbackData, *pSIPClientData;
    uint32_t dwUIChoice, fdwRevocationChecks, dwUnionChoice;
    WINTRUST_FILE_INFO *pFile;
    uint32_t dwStateAction;
    void *hWVTStateData, *pwszURLReference;
    uint32_t dwProvFlags, dwUIContext;
    void *pSignatureSettings;
} WINTRUST_DATA;

static void utf8(const uint16_t *in, char *out, size_t size)
{
    size_t n = 0;
    for (; *in && n + 4 < size; in++) {
        uint32_t c = *in;
        if (c >= 0xD800 && c < 0xDC00 && in[1] >= 0xDC00 && in[1] < 0xE000) c = 0x10000 + ((c - 0xD800) << 10) + (*++in - 0xDC00);
        if (c < 0x80) out[n++] = (char)c;
        else if (c < 0x800) { out[n++] = (char)(0xC0 | c >> 6); out[n++] = (char)(0x80 | (c & 0x3F)); }
        else if (c < 0x10000) { out[n++] = (char)(0xE0 | c >> 12); out[n++] = (char)(0x80 | (c >> 6 & 0x3F)); out[n++] = (char)(0x80 | (c & 0x3F)); }
        else { out[n++] = (char)(0xF0 | c >> 18); out[n++] = (char)(0x80 | (c >> 12 & 0x3F)); out[n++] = (char)(0x80 | (c >> 6 & 0x3F)); out[n++] = (char)(0x80 | (c & 0x3F)); }
    }
    out[n] = 0;
}

/* 0 when osslsigncode accepts the file's Authenticode signature against the machine's roots. */
int32_t WinVerifyTrust(void *hwnd, void *actionId, WINTRUST_DATA *data)
{
    char path[4096], roots[4096], output[16384];
    int pipes[2], exitStatus;
    size_t length = 0;
    ssize_t got;
    if (data->dwStateAction == WTD_STATEACTION_CLOSE) return 0;
    utf8(data->pFile->pcwszFilePath, path, sizeof path);
    snprintf(roots, sizeof roots, "%s/trusted-roots.pem", machine());
    int haveRoots = *machine() && access(roots, R_OK) == 0;

    if (pipe(pipes) != 0) return (int32_t)TRUST_E_SUBJECT_NOT_TRUSTED;
    pid_t child = fork();
    if (child == 0) {
        dup2(pipes[1], 1);
        dup2(pipes[1], 2);
        close(pipes[0]);
        if (haveRoots) execlp("osslsigncode", "osslsigncode", "verify", "-in", path, "-CAfile", roots, (char *)NULL);
        else execlp("osslsigncode", "osslsigncode", "verify", "-in", path, (char *)NULL);
        _exit(127);
    }
    close(pipes[1]);
    while ((got = read(pipes[0], output + length, sizeof output - 1 - length)) > 0) length += (size_t)got;
    output[length] = 0;
    close(pipes[0]);
    if (child < 0 || waitpid(child, &exitStatus, 0) < 0) return (int32_t)TRUST_E_SUBJECT_NOT_TRUSTED;
    if (WIFEXITED(exitStatus) && WEXITSTATUS(exitStatus) == 0) return 0;
    return (int32_t)(strstr(output, "No signature found") ? TRUST_E_NOSIGNATURE : TRUST_E_SUBJECT_NOT_TRUSTED);
}
