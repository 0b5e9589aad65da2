/* Stand-in for the Windows host: the kernel32, advapi32 and wintrust functions that
 * tallerex-pipecheck imports, doing the same lookups on Linux. Built three times, as
 * libkernel32.so (preloaded: Mono maps kernel32.dll to the process itself), libadvapi32.so
 * and libwintrust.so. Not part of the program. */
#define _GNU_SOURCE
#include <iconv.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/socket.h>
#include <sys/stat.h>
#include <sys/un.h>
#include <sys/wait.h>
#include <uchar.h>
#include <unistd.h>

typedef int BOOL;

/* Converts between UTF-8 and UTF-16 into a new zeroed buffer, which stays terminated. */
static void *convert(const char *to, const char *from, const void *in, size_t len)
{
    size_t cap = 2 * len + 4, left = cap;
    char *out = calloc(1, cap), *o = out, *i = (char *)in;
    iconv_t cd = iconv_open(to, from);
    iconv(cd, &i, &len, &o, &left);
    iconv_close(cd);
    return out;
}

static size_t len16(const char16_t *w) { size_t n = 0; while (w[n]) n++; return n; }
static char *to8(const char16_t *w) { return convert("UTF-8", "UTF-16LE", w, 2 * len16(w)); }
static char16_t *to16(const char *s) { return convert("UTF-16LE", "UTF-8", s, strlen(s)); }

/* kernel32 */

BOOL GetNamedPipeServerProcessId(intptr_t pipe, uint32_t *pid)
{
    struct ucred cred;
    socklen_t n = sizeof cred;
    if (getsockopt((int)pipe, SOL_SOCKET, SO_PEERCRED, &cred, &n) != 0) return 0;
    *pid = cred.pid;
    return 1;
}

/* A process exists while /proc/<pid> does. */
static int exists(uint32_t pid)
{
    char dir[32];
    snprintf(dir, sizeof dir, "/proc/%u", pid);
    return access(dir, F_OK) == 0;
}

/* A process handle holds the pid; there is one only while the process exists. */
void *OpenProcess(uint32_t rights, BOOL inherit, uint32_t pid)
{
    if (!exists(pid)) return NULL;
    uint32_t *h = malloc(sizeof *h);
    *h = pid;
    return h;
}

/* size is in characters: the buffer's capacity in, the length written out. */
BOOL QueryFullProcessImageNameW(uint32_t *process, uint32_t flags, char16_t *name, uint32_t *size)
{
    char link[32], path[4096];
    snprintf(link, sizeof link, "/proc/%u/exe", *process);
    ssize_t n = readlink(link, path, sizeof path - 1);
    if (n < 0) return 0;
    path[n] = 0;
    char16_t *w = to16(path);
    size_t len = len16(w);
    BOOL ok = len < *size;
    if (ok) { memcpy(name, w, 2 * (len + 1)); *size = len; }
    free(w);
    return ok;
}

BOOL CloseHandle(void *h) { free(h); return 1; }

void *LocalFree(void *p) { free(p); return NULL; }

/* advapi32: the service manager is the folder that SCM_DIR names, with one file a service
 * of key=value lines: path= (binary path), account= (start name) and pid= (its process). */

void *OpenSCManagerW(const char16_t *machine, const char16_t *database, uint32_t rights)
{
    const char *dir = getenv("SCM_DIR");
    struct stat st;
    if (!dir || stat(dir, &st) != 0 || !S_ISDIR(st.st_mode)) return NULL;
    return strdup(dir);
}

void *OpenServiceW(char *scm, const char16_t *name, uint32_t rights)
{
    char *n = to8(name), *file = malloc(strlen(scm) + strlen(n) + 2);
    sprintf(file, "%s/%s", scm, n);
    free(n);
    struct stat st;
    if (stat(file, &st) == 0 && S_ISREG(st.st_mode)) return file;
    free(file);
    return NULL;
}

BOOL CloseServiceHandle(void *h) { free(h); return 1; }

/* The value of key in a service file, or "" when it has none. */
static char *field(const char *file, const char *key)
{
    char line[4096], *value = NULL;
    size_t k = strlen(key);
    FILE *f = fopen(file, "r");
    while (f && !value && fgets(line, sizeof line, f))
        if (strncmp(line, key, k) == 0 && line[k] == '=') {
            line[strcspn(line, "\r\n")] = 0;
            value = strdup(line + k + 1);
        }
    if (f) fclose(f);
    return value ? value : strdup("");
}

/* Fills SERVICE_STATUS_PROCESS: running with its pid while that process exists. */
BOOL QueryServiceStatusEx(char *service, int level, uint8_t *buffer, int size, int *needed)
{
    uint32_t status[9] = { 0x10, 1 };
    char *pid = field(service, "pid");
    uint32_t id = strtoul(pid, NULL, 10);
    free(pid);
    *needed = sizeof status;
    if (id && exists(id)) { status[1] = 4; status[7] = id; }
    if (size < (int)sizeof status) return 0;
    memcpy(buffer, status, sizeof status);
    return 1;
}

typedef struct {
    uint32_t ServiceType, StartType, ErrorControl;
    char16_t *BinaryPathName, *LoadOrderGroup;
    uint32_t TagId;
    char16_t *Dependencies, *ServiceStartName, *DisplayName;
} QUERY_SERVICE_CONFIGW;

/* The strings live in the caller's buffer after the struct; a small buffer gets the size. */
BOOL QueryServiceConfigW(char *service, QUERY_SERVICE_CONFIGW *buffer, int size, int *needed)
{
    char *path = field(service, "path"), *account = field(service, "account");
    char16_t *p = to16(path), *a = to16(account);
    size_t np = 2 * (len16(p) + 1), na = 2 * (len16(a) + 1);
    *needed = sizeof *buffer + np + na;
    BOOL ok = size >= *needed;
    if (ok) {
        memset(buffer, 0, sizeof *buffer);
        buffer->ServiceType = 0x10;
        buffer->StartType = 2;
        buffer->BinaryPathName = memcpy(buffer + 1, p, np);
        buffer->ServiceStartName = memcpy((char *)(buffer + 1) + np, a, na);
    }
    free(path); free(account); free(p); free(a);
    return ok;
}

/* A security descriptor here is the owner, group and mode of the pipe's socket file. */
typedef struct { uid_t uid; gid_t gid; mode_t mode; } SD;

uint32_t GetSecurityInfo(intptr_t handle, int type, uint32_t info, void *owner, void *group, void *dacl, void *sacl, SD **sd)
{
    struct sockaddr_un addr;
    socklen_t n = sizeof addr;
    struct stat st;
    if (getpeername((int)handle, (struct sockaddr *)&addr, &n) != 0) return 6; /* ERROR_INVALID_HANDLE */
    if (stat(addr.sun_path, &st) != 0) return 2; /* ERROR_FILE_NOT_FOUND */
    *sd = malloc(sizeof **sd);
    **sd = (SD){ st.st_uid, st.st_gid, st.st_mode };
    return 0;
}

/* D: with an allow ACE for each of owner, group and others that has any right.
 * Linux has no integrity label, so none is written. */
BOOL ConvertSecurityDescriptorToStringSecurityDescriptorW(SD *sd, uint32_t revision, uint32_t info, char16_t **text, uint32_t *length)
{
    char out[256] = "D:", who[3][32];
    snprintf(who[0], 32, "S-1-22-1-%u", sd->uid);
    snprintf(who[1], 32, "S-1-22-2-%u", sd->gid);
    strcpy(who[2], "WD");
    for (int i = 0; i < 3; i++) {
        int bits = (sd->mode >> (6 - 3 * i)) & 7;
        if (bits)
            sprintf(out + strlen(out), "(A;;%s%s%s;;;%s)", bits & 4 ? "GR" : "", bits & 2 ? "GW" : "", bits & 1 ? "GX" : "", who[i]);
    }
    *text = to16(out);
    *length = strlen(out) + 1;
    return 1;
}

/* wintrust: osslsigncode verifies the Authenticode signature, with no revocation check,
 * against TRUST_CAFILE when that names the trusted roots, else the system's CA bundle. */

typedef struct { uint32_t cbStruct; char16_t *pcwszFilePath; void *hFile, *pgKnownSubject; } WINTRUST_FILE_INFO;
typedef struct {
    uint32_t cbStruct;
    void *pPolicyCallbackData, *pSIPClientData;
    uint32_t dwUIChoice, fdwRevocationChecks, dwUnionChoice;
    WINTRUST_FILE_INFO *pFile;
} WINTRUST_DATA;

int32_t WinVerifyTrust(void *hwnd, void *action, WINTRUST_DATA *data)
{
    char *file = to8(data->pFile->pcwszFilePath), *ca = getenv("TRUST_CAFILE"), out[65536];
    char *argv[] = { "osslsigncode", "verify", "-ignore-crl", "-in", file, ca ? "-CAfile" : NULL, ca, NULL };
    int fds[2], status = -1;
    size_t n = 0;
    ssize_t r;
    if (pipe(fds) != 0) return (int32_t)0x800B0109;
    pid_t pid = fork();
    if (pid == 0) {
        dup2(fds[1], 1); dup2(fds[1], 2);
        execvp(argv[0], argv);
        _exit(127);
    }
    close(fds[1]);
    while ((r = read(fds[0], out + n, sizeof out - 1 - n)) > 0) n += r;
    out[n] = 0;
    close(fds[0]);
    if (pid > 0) waitpid(pid, &status, 0);
    free(file);
    if (status == 0) return 0;
    if (strstr(out, "No signature found")) return (int32_t)0x800B0100;         /* TRUST_E_NOSIGNATURE */
    if (strstr(out, "MISMATCH")) return (int32_t)0x80096010;                   /* TRUST_E_BAD_DIGEST */
    if (strstr(out, "unsupported input file type")) return (int32_t)0x800B0003; /* TRUST_E_SUBJECT_FORM_UNKNOWN */
    return (int32_t)0x800B0109;                                                 /* CERT_E_UNTRUSTEDROOT */
}
