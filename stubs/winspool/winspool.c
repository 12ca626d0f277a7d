/* Stand-in for Windows winspool.drv (raw printing API) on Linux/Mono: a printer is a folder $PRINTBRIDGE_SPOOL_DIR/<name>, each document becomes one .prn file there. */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>
#include <unistd.h>
#include <sys/stat.h>

typedef struct { char dir[4096]; FILE *doc; } Printer;
typedef struct { char *pDocName, *pOutputFile, *pDatatype; } DOC_INFO_1A;
static unsigned seq;

int OpenPrinterA(const char *name, void **handle, void *defaults)
{
    const char *root = getenv("PRINTBRIDGE_SPOOL_DIR");
    struct stat st;
    Printer *p;
    *handle = NULL;
    if (!root || !name || !*name || strchr(name, '/')) return 0;
    p = calloc(1, sizeof *p);
    snprintf(p->dir, sizeof p->dir, "%s/%s", root, name);
    if (stat(p->dir, &st) || !S_ISDIR(st.st_mode)) { free(p); return 0; }
    *handle = p;
    return 1;
}

unsigned StartDocPrinterA(Printer *p, unsigned level, DOC_INFO_1A *di)
{
    char path[8192], doc[64] = "", *c;
    struct timespec ts;
    if (!p || p->doc || level != 1) return 0;
    if (di && di->pDocName) snprintf(doc, sizeof doc, "%s", di->pDocName);
    for (c = doc; *c; c++) if (!((*c >= '0' && *c <= '9') || (*c >= 'A' && *c <= 'Z') || (*c >= 'a' && *c <= 'z') || *c == '-')) *c = '_';
    clock_gettime(CLOCK_REALTIME, &ts);
    snprintf(path, sizeof path, "%s/%lld%03ld-%d-%u-%s.prn", p->dir, (long long)ts.tv_sec, ts.tv_nsec / 1000000, (int)getpid(), ++seq, doc);
    p->doc = fopen(path, "wbx");
    return p->doc ? seq : 0;
}

int StartPagePrinter(Printer *p) { return p && p->doc != NULL; }
int EndPagePrinter(Printer *p) { return p && p->doc != NULL; }

int WritePrinter(Printer *p, const void *buf, unsigned len, unsigned *written)
{
    size_t n = p && p->doc ? fwrite(buf, 1, len, p->doc) : 0;
    if (written) *written = (unsigned)n;
    return p && p->doc && n == len;
}

int EndDocPrinter(Printer *p)
{
    int ok = p && p->doc && fclose(p->doc) == 0;
    if (p) p->doc = NULL;
    return ok;
}

int ClosePrinter(Printer *p)
{
    if (!p) return 0;
    if (p->doc) fclose(p->doc);
    free(p);
    return 1;
}
