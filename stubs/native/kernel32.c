/* Stand-in for kernel32 GlobalMemoryStatusEx (하드웨어 상세 정보, 실시간 모니터): the fake PC's memory,
 * TotalVisibleMemorySize and FreePhysicalMemory (KB) of $FAKEPC/cim/Win32_OperatingSystem.json, less
 * what the calling program's own memory grew since its first call (so a memory stress test shows);
 * without a fake PC, this machine's /proc/meminfo. */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

typedef struct { unsigned int dwLength, dwMemoryLoad;
    unsigned long long ullTotalPhys, ullAvailPhys, ullTotalPageFile, ullAvailPageFile,
        ullTotalVirtual, ullAvailVirtual, ullAvailExtendedVirtual; } MEMORYSTATUSEX;

/* The number after "key": (JSON) or key: (meminfo) in a file, 0 if missing. */
static unsigned long long number_in(const char *path, const char *key)
{
    char buf[16384];
    FILE *f = fopen(path, "r");
    if (!f) return 0;
    size_t n = fread(buf, 1, sizeof buf - 1, f);
    fclose(f);
    buf[n] = 0;
    char *p = strstr(buf, key);
    if (!p) return 0;
    p = strchr(p + strlen(key), ':');
    return p ? strtoull(p + 1 + strspn(p + 1, " \t\""), NULL, 10) : 0;
}

static unsigned long long resident(void)
{
    unsigned long long pages = 0, rss = 0;
    FILE *f = fopen("/proc/self/statm", "r");
    if (f) { if (fscanf(f, "%llu %llu", &pages, &rss) != 2) rss = 0; fclose(f); }
    return rss * (unsigned long long)sysconf(_SC_PAGESIZE);
}

int GlobalMemoryStatusEx(MEMORYSTATUSEX *m)
{
    static unsigned long long rss0;
    char path[4096];
    const char *root = getenv("FAKEPC");
    unsigned long long total = 0, avail = 0, rss = resident();
    if (!m || m->dwLength != sizeof *m) return 0;
    if (!rss0) rss0 = rss;
    if (root) {
        snprintf(path, sizeof path, "%s/cim/Win32_OperatingSystem.json", root);
        total = number_in(path, "\"TotalVisibleMemorySize\"") * 1024;
        avail = number_in(path, "\"FreePhysicalMemory\"") * 1024;
        avail -= rss > rss0 ? (rss - rss0 < avail ? rss - rss0 : avail) : 0;
    }
    if (!total) {
        total = number_in("/proc/meminfo", "MemTotal") * 1024;
        avail = number_in("/proc/meminfo", "MemAvailable") * 1024;
    }
    if (!total) return 0;
    m->dwMemoryLoad = (unsigned int)((total - avail) * 100 / total);
    m->ullTotalPhys = total; m->ullAvailPhys = avail;
    m->ullTotalPageFile = total + (total >> 2); m->ullAvailPageFile = avail + (total >> 2);
    m->ullTotalVirtual = 0x7FFFFFFE0000ULL; m->ullAvailVirtual = 0x7FFFFFFE0000ULL - rss;
    m->ullAvailExtendedVirtual = 0;
    return 1;
}
