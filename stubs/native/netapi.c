/* Stand-in for netapi32 NetShareEnum (levels 1 and 2, this PC or \\host), NetShareDel,
 * NetServerGetInfo (level 100), NetApiBufferFree, and for mpr WNetGetConnection (공유폴더 설정,
 * 공유폴더 연결, 네트워크 진단). Each call asks the net.exe stand-in (stubs/bin/net, on PATH):
 * "net api shares|sharedel|server|drives ...", which answers from the fake PC (its shares, its
 * mapped drives) and from the network lab's peers, as a line "rc N" and then one line per row with
 * tab-separated fields. Strings cross as UTF-16, as Mono marshals CharSet.Unicode. */
#include <spawn.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <sys/wait.h>
#include <unistd.h>

extern char **environ;
typedef uint16_t wchar;

static char *to_utf8(const wchar *s)
{
    size_t n = 0, o = 0;
    while (s && s[n]) n++;
    char *r = malloc(n * 3 + 1);
    for (size_t i = 0; i < n; i++) {
        uint32_t c = s[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < n) c = 0x10000 + ((c - 0xD800) << 10) + (s[++i] - 0xDC00);
        if (c < 0x80) r[o++] = c;
        else if (c < 0x800) { r[o++] = 0xC0 | c >> 6; r[o++] = 0x80 | (c & 63); }
        else if (c < 0x10000) { r[o++] = 0xE0 | c >> 12; r[o++] = 0x80 | (c >> 6 & 63); r[o++] = 0x80 | (c & 63); }
        else { r[o++] = 0xF0 | c >> 18; r[o++] = 0x80 | (c >> 12 & 63); r[o++] = 0x80 | (c >> 6 & 63); r[o++] = 0x80 | (c & 63); }
    }
    r[o] = 0;
    return r;
}

/* UTF-8 to UTF-16 into out (room for n units, NUL included); returns the units needed. */
static size_t to_utf16(const char *s, wchar *out, size_t n)
{
    const unsigned char *p = (const unsigned char *)s;
    size_t o = 0;
    while (*p) {
        uint32_t c = *p++;
        int more = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
        if (more) c &= 0x3F >> more;
        while (more-- && (*p & 0xC0) == 0x80) c = c << 6 | (*p++ & 63);
        if (c >= 0x10000) {
            if (o + 2 < n) { out[o] = 0xD800 + ((c - 0x10000) >> 10); out[o + 1] = 0xDC00 + ((c - 0x10000) & 0x3FF); }
            o += 2;
        } else {
            if (o + 1 < n) out[o] = c;
            o++;
        }
    }
    if (o < n) out[o] = 0;
    else if (n) out[n - 1] = 0;
    return o + 1;
}

/* Runs "net api ARGS..." and returns its output (malloc'd) and the rc of its first line. */
static char *ask(int *rc, const char *a1, const char *a2, const char *a3)
{
    char *argv[] = { "net", "api", (char *)a1, (char *)a2, (char *)a3, NULL };
    int fd[2];
    pid_t pid;
    posix_spawn_file_actions_t fa;
    *rc = 50; /* ERROR_NOT_SUPPORTED when the stand-in cannot be run */
    if (pipe(fd)) return NULL;
    posix_spawn_file_actions_init(&fa);
    posix_spawn_file_actions_adddup2(&fa, fd[1], 1);
    posix_spawn_file_actions_addclose(&fa, fd[0]);
    int bad = posix_spawnp(&pid, "net", &fa, NULL, argv, environ);
    posix_spawn_file_actions_destroy(&fa);
    close(fd[1]);
    size_t len = 0, cap = 4096;
    char *out = malloc(cap);
    ssize_t k;
    while (!bad && (k = read(fd[0], out + len, cap - len - 1)) > 0)
        if ((len += k) + 1 >= cap) out = realloc(out, cap *= 2);
    close(fd[0]);
    if (!bad) waitpid(pid, NULL, 0);
    out[len] = 0;
    if (strncmp(out, "rc ", 3) == 0) *rc = atoi(out + 3);
    return out;
}

/* The rows after the rc line, fields split on tabs in place: rows[i][f]. */
static int rows(char *out, char *(*r)[6], int max)
{
    int n = 0;
    char *line = strchr(out, '\n');
    while (line && line[1] && n < max) {
        char *p = ++line, *end = strchr(line, '\n');
        if (end) *end = 0;
        for (int f = 0; f < 6; f++) {
            char *t = p ? strchr(p, '\t') : NULL;
            r[n][f] = p ? p : "";
            if (t) *t = 0;
            p = t ? t + 1 : NULL;
        }
        n++;
        line = end;
    }
    return n;
}

/* Copies s as UTF-16 to the string area of a result block (freed whole by NetApiBufferFree). */
static wchar *put(char **strings, const char *s)
{
    wchar *w = (wchar *)*strings;
    *strings += to_utf16(s, w, 4096) * sizeof(wchar);
    return w;
}

typedef struct { wchar *netname; uint32_t type; wchar *remark; } SHARE_INFO_1;
typedef struct { wchar *netname; uint32_t type; wchar *remark; uint32_t permissions, max_uses, current_uses; wchar *path, *passwd; } SHARE_INFO_2;
typedef struct { int platform_id; wchar *name; } SERVER_INFO_100;

int NetApiBufferFree(void *buf) { free(buf); return 0; }

int NetShareEnum(const wchar *server, int level, void **buf, int prefmaxlen, int *read, int *total, int *resume)
{
    int rc;
    char lv[4], *srv = to_utf8(server), *out, *r[256][6];
    (void)prefmaxlen; (void)resume;
    *buf = NULL; *read = *total = 0;
    if (level != 1 && level != 2) { free(srv); return 124; }
    snprintf(lv, sizeof lv, "%d", level);
    out = ask(&rc, "shares", srv, lv);
    free(srv);
    if (out && rc == 0) {
        int n = rows(out, r, 256);
        size_t size = level == 1 ? sizeof(SHARE_INFO_1) : sizeof(SHARE_INFO_2), text = 0;
        for (int i = 0; i < n; i++) for (int f = 0; f < 6; f++) text += (strlen(r[i][f]) + 1) * 2 * sizeof(wchar);
        char *block = calloc(1, n * size + text + 16), *strings = block + n * size;
        for (int i = 0; i < n; i++) {
            uint32_t type = (uint32_t)strtoul(r[i][1], NULL, 10);
            if (level == 1) {
                SHARE_INFO_1 *s = (SHARE_INFO_1 *)block + i;
                s->netname = put(&strings, r[i][0]); s->type = type; s->remark = put(&strings, r[i][2]);
            } else {
                SHARE_INFO_2 *s = (SHARE_INFO_2 *)block + i;
                s->netname = put(&strings, r[i][0]); s->type = type; s->remark = put(&strings, r[i][2]);
                s->max_uses = 0xFFFFFFFF; s->current_uses = (uint32_t)atoi(r[i][3]); s->path = put(&strings, r[i][4]);
            }
        }
        *buf = block; *read = *total = n;
    }
    free(out);
    return rc;
}

int NetShareDel(const wchar *server, const wchar *netname, int reserved)
{
    int rc;
    char *srv = to_utf8(server), *name = to_utf8(netname);
    (void)reserved;
    free(ask(&rc, "sharedel", srv, name));
    free(srv); free(name);
    return rc;
}

int NetServerGetInfo(const wchar *server, int level, void **buf)
{
    int rc;
    char *srv = to_utf8(server), *out, *r[1][6];
    *buf = NULL;
    if (level != 100) { free(srv); return 124; }
    out = ask(&rc, "server", srv, NULL);
    free(srv);
    if (out && rc == 0 && rows(out, r, 1) == 1) {
        SERVER_INFO_100 *s = calloc(1, sizeof *s + (strlen(r[0][0]) + 1) * 2 * sizeof(wchar));
        char *strings = (char *)(s + 1);
        s->platform_id = 500; s->name = put(&strings, r[0][0]);
        *buf = s;
    }
    free(out);
    return rc;
}

/* The mapped drives, asked again only when the fake PC's connections.json changed. */
int WNetGetConnection(const wchar *local, wchar *remote, int *length)
{
    static char *out, *r[26][6];
    static int n;
    static struct stat seen;
    struct stat st = { 0 };
    char path[4096], *name = to_utf8(local);
    int rc = 2250; /* ERROR_NOT_CONNECTED */
    snprintf(path, sizeof path, "%s/connections.json", getenv("FAKEPC") ? getenv("FAKEPC") : ".");
    stat(path, &st);
    if (!out || st.st_mtim.tv_sec != seen.st_mtim.tv_sec || st.st_mtim.tv_nsec != seen.st_mtim.tv_nsec || st.st_size != seen.st_size || st.st_ino != seen.st_ino) {
        int ok;
        free(out);
        out = ask(&ok, "drives", NULL, NULL);
        n = out && ok == 0 ? rows(out, r, 26) : 0;
        seen = st;
    }
    for (int i = 0; i < n; i++)
        if (strcasecmp(r[i][0], name) == 0) {
            size_t need = to_utf16(r[i][1], remote, *length);
            rc = need > (size_t)*length ? 234 : atoi(r[i][2]);
            if (rc == 234) *length = (int)need;
            break;
        }
    free(name);
    return rc;
}
