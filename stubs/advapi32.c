/* Stand-in for advapi32.dll, Windows' Service Control Manager, with the calls that Tunnel.Win32
 * declares. Each service is a file <name>.service in the folder of winstub.h, one "key=value" line
 * a setting: what CreateService and ChangeServiceConfig2 were given, the pid of its process and
 * whether it is marked for deletion. */
#include "winstub.h"
#include <fcntl.h>
#include <signal.h>
#include <sys/wait.h>

typedef unsigned int DWORD;
typedef struct { DWORD type, state, controls, exitCode, specificExitCode, checkPoint, waitHint; } SERVICE_STATUS;
typedef struct { char name[512]; } handle;
typedef struct { char name[512], line[12][4200]; int lines; } record;

static int load(record *r, const char *name)
{
    FILE *f = fopen(stub_path(name, ".service"), "r");
    snprintf(r->name, sizeof r->name, "%s", name);
    r->lines = 0;
    if (!f) return 0;
    while (r->lines < 12 && fgets(r->line[r->lines], sizeof r->line[0], f))
        r->line[r->lines][strcspn(r->line[r->lines], "\n")] = 0, r->lines++;
    fclose(f);
    return 1;
}

static void save(record *r)
{
    FILE *f = fopen(stub_path(r->name, ".service"), "w");
    for (int i = 0; i < r->lines; i++) fprintf(f, "%s\n", r->line[i]);
    fclose(f);
}

static char *find(record *r, const char *key)
{
    size_t n = strlen(key);
    for (int i = 0; i < r->lines; i++)
        if (!strncmp(r->line[i], key, n) && r->line[i][n] == '=') return r->line[i];
    return NULL;
}

static int number(record *r, const char *key)
{
    char *line = find(r, key);
    return line ? atoi(line + strlen(key) + 1) : 0;
}

static void set(record *r, const char *key, const char *value)
{
    char *line = find(r, key);
    if (!line) line = r->line[r->lines++];
    snprintf(line, sizeof r->line[0], "%s=%s", key, value);
}

static void set_number(record *r, const char *key, int value)
{
    char text[16];
    snprintf(text, sizeof text, "%d", value);
    set(r, key, text);
}

/* A service marked for deletion leaves the store once its process has stopped. */
static int exists(const char *name)
{
    record r;
    if (!load(&r, name)) return 0;
    if (!number(&r, "deleted") || alive(number(&r, "pid"))) return 1;
    unlink(stub_path(name, ".service"));
    return 0;
}

static handle *open_handle(const char *name)
{
    handle *h = calloc(1, sizeof *h);
    snprintf(h->name, sizeof h->name, "%s", name);
    return h;
}

/* Runs a command line (a quoted exe, then its arguments) detached, in a session of its own. */
static int spawn(char *command)
{
    char *argv[64];
    int n = 0, pipes[2], pid = 0;
    while (n < 63) {
        while (*command == ' ') command++;
        if (!*command) break;
        const char *end = *command == '"' ? (command++, "\"") : " ";
        argv[n++] = command;
        command += strcspn(command, end);
        if (*command) *command++ = 0;
    }
    argv[n] = NULL;
    if (!n || pipe(pipes)) return 0;
    pid_t child = fork();
    if (child == 0 && fork() == 0) {
        setsid();
        pid = getpid();
        if (write(pipes[1], &pid, sizeof pid) == sizeof pid) {
            int null = open("/dev/null", O_RDWR);
            dup2(null, 0), dup2(null, 1), dup2(null, 2);
            for (int fd = 3; fd < 1024; fd++) close(fd);
            execv(argv[0], argv);
        }
        _exit(127);
    }
    if (child == 0) _exit(0);
    close(pipes[1]);
    if (child > 0) {
        if (read(pipes[0], &pid, sizeof pid) != sizeof pid) pid = 0;
        waitpid(child, NULL, 0);
    }
    close(pipes[0]);
    return pid;
}

static void fill(SERVICE_STATUS *status, DWORD state)
{
    memset(status, 0, sizeof *status);
    status->type = 0x10;
    status->state = state;
}

void *OpenSCManagerW(const WCHAR *machine, const WCHAR *database, DWORD access)
{
    return open_handle("");
}

void *OpenServiceW(void *scm, const WCHAR *name, DWORD access)
{
    char text[512];
    utf8(name, text, sizeof text);
    if (!exists(text)) return errno = 1060, NULL;
    return open_handle(text);
}

void *CreateServiceW(void *scm, const WCHAR *name, const WCHAR *displayName, DWORD access, DWORD type,
    DWORD startType, DWORD errorControl, const WCHAR *binaryPath, const WCHAR *group, DWORD *tag,
    const WCHAR *dependencies, const WCHAR *startName, const WCHAR *password)
{
    record r;
    char text[4096], list[1024] = "";
    utf8(name, text, sizeof text);
    if (exists(text)) return errno = 1073, NULL;
    load(&r, text);
    set(&r, "name", text);
    utf8(displayName, text, sizeof text);
    set(&r, "display", text);
    utf8(binaryPath, text, sizeof text);
    set(&r, "binpath", text);
    set_number(&r, "start", startType);
    for (const WCHAR *d = dependencies; d && *d; d++) {
        utf8(d, text, sizeof text);
        snprintf(list + strlen(list), sizeof list - strlen(list), "%s%s", *list ? " " : "", text);
        while (*d) d++;
    }
    set(&r, "dependencies", list);
    set_number(&r, "pid", 0);
    set_number(&r, "deleted", 0);
    save(&r);
    return open_handle(r.name);
}

int ChangeServiceConfig2W(handle *h, DWORD level, void *info)
{
    record r;
    char text[1024];
    load(&r, h->name);
    if (level == 5) {
        set_number(&r, "sidtype", *(DWORD *)info);
    } else {
        utf8(*(WCHAR **)info, text, sizeof text);
        set(&r, "description", text);
    }
    save(&r);
    return 1;
}

int StartServiceW(handle *h, DWORD argc, const WCHAR **argv)
{
    record r;
    char command[4200];
    load(&r, h->name);
    snprintf(command, sizeof command, "%s", find(&r, "binpath") + 8);
    set_number(&r, "pid", spawn(command));
    save(&r);
    return 1;
}

int ControlService(handle *h, DWORD control, SERVICE_STATUS *status)
{
    record r;
    load(&r, h->name);
    int pid = number(&r, "pid");
    if (!alive(pid)) return fill(status, 1), errno = 1062, 0;
    kill(-pid, SIGTERM);
    fill(status, 3);
    return 1;
}

int QueryServiceStatus(handle *h, SERVICE_STATUS *status)
{
    record r;
    load(&r, h->name);
    fill(status, alive(number(&r, "pid")) ? 4 : 1);
    return 1;
}

int DeleteService(handle *h)
{
    record r;
    load(&r, h->name);
    if (number(&r, "deleted")) return errno = 1072, 0;
    set_number(&r, "deleted", 1);
    save(&r);
    return 1;
}

int CloseServiceHandle(handle *h)
{
    if (*h->name) exists(h->name);
    free(h);
    return 1;
}
