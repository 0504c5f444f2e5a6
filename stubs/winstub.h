/* Shared by the stand-ins for advapi32.dll and tunnel.dll/wireguard.dll: their files live in the
 * folder $WINSTUB_DIR (default: $TMPDIR/winstub, or /tmp/winstub), strings arrive as UTF-16 and
 * last errors go out through errno. */
#include <errno.h>
#include <iconv.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <sys/types.h>
#include <unistd.h>

typedef unsigned short WCHAR;

static const char *stub_path(const char *name, const char *ending)
{
    static __thread char path[4096];
    const char *dir = getenv("WINSTUB_DIR"), *tmp = getenv("TMPDIR");
    if (dir) snprintf(path, sizeof path, "%s", dir);
    else snprintf(path, sizeof path, "%s/winstub", tmp ? tmp : "/tmp");
    mkdir(path, 0755);
    size_t n = strlen(path);
    snprintf(path + n, sizeof path - n, "/%s%s", name, ending);
    return path;
}

static void utf8(const WCHAR *in, char *out, size_t size)
{
    size_t units = 0;
    while (in && in[units]) units++;
    char *src = (char *)in;
    size_t left = units * 2;
    size--;
    iconv_t cd = iconv_open("UTF-8", "UTF-16LE");
    iconv(cd, &src, &left, &out, &size);
    iconv_close(cd);
    *out = 0;
}

/* A zombie counts as gone. */
static int alive(int pid)
{
    char path[64], state = 0;
    snprintf(path, sizeof path, "/proc/%d/stat", pid);
    FILE *f = pid > 0 ? fopen(path, "r") : NULL;
    if (!f) return 0;
    if (fscanf(f, "%*d (%*[^)]) %c", &state) != 1) state = 0;
    fclose(f);
    return state && state != 'Z';
}
