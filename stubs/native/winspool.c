/* Stand-in for the winspool.drv calls of PrinterCatalog and RawPrinter (Mono maps winspool.drv here
   through Cmd4Printer.dll.config). The printers are the CUPS queues that stubs/printers.sh creates:
   name, default, status (a stopped queue is paused), driver (make and model), port (device URI),
   network flag (a device URI on the network) and queued jobs come from cupsd. The spooler part is
   the stand-in's own: a RAW job's bytes go to the file the caller names (print to file), or else to
   the spool file $TEMP/cmd4printer-spool/<printer>/<job id>.prn ($TMPDIR, then /tmp, when TEMP is
   unset); job ids count up in $TEMP/cmd4printer-spool/last-job-id. Strings are UTF-16 (CharSet.Unicode);
   a failure sets errno, which Mono reads as the last Win32 error. */
#include <cups/cups.h>
#include <errno.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>

#define ERROR_INVALID_HANDLE 6
#define ERROR_INSUFFICIENT_BUFFER 122
#define ERROR_INVALID_PRINTER_NAME 1801

typedef struct
{
    uint16_t *pServerName, *pPrinterName, *pShareName, *pPortName, *pDriverName, *pComment, *pLocation;
    void *pDevMode;
    uint16_t *pSepFile, *pPrintProcessor, *pDatatype, *pParameters;
    void *pSecurityDescriptor;
    uint32_t Attributes, Priority, DefaultPriority, StartTime, UntilTime, Status, cJobs, AveragePPM;
} PRINTER_INFO_2;

typedef struct { uint16_t *pDocName, *pOutputFile, *pDatatype; } DOC_INFO_1;

typedef struct { char name[256]; FILE *out; char path[4096]; int job; } PRINTER;

/* UTF-16 to UTF-8, for names and paths handed in by the caller. */
static void to_utf8(const uint16_t *s, char *out, size_t size)
{
    size_t n = 0;
    for (; s && *s && n + 4 < size; s++)
    {
        uint32_t c = *s;
        if (c >= 0xD800 && c < 0xDC00 && s[1] >= 0xDC00 && s[1] < 0xE000) { c = 0x10000 + ((c - 0xD800) << 10) + (s[1] - 0xDC00); s++; }
        if (c < 0x80) out[n++] = (char)c;
        else if (c < 0x800) { out[n++] = 0xC0 | (c >> 6); out[n++] = 0x80 | (c & 0x3F); }
        else if (c < 0x10000) { out[n++] = 0xE0 | (c >> 12); out[n++] = 0x80 | ((c >> 6) & 0x3F); out[n++] = 0x80 | (c & 0x3F); }
        else { out[n++] = 0xF0 | (c >> 18); out[n++] = 0x80 | ((c >> 12) & 0x3F); out[n++] = 0x80 | ((c >> 6) & 0x3F); out[n++] = 0x80 | (c & 0x3F); }
    }
    out[n] = 0;
}

/* UTF-8 to UTF-16 into dst (when given); returns the UTF-16 units written, with the terminator. */
static size_t to_utf16(const char *s, uint16_t *dst)
{
    const unsigned char *p = (const unsigned char *)s;
    size_t n = 0;
    while (*p)
    {
        uint32_t c = *p++;
        if (c >= 0xF0 && p[0] && p[1] && p[2]) { c = ((c & 7) << 18) | ((p[0] & 0x3F) << 12) | ((p[1] & 0x3F) << 6) | (p[2] & 0x3F); p += 3; }
        else if (c >= 0xE0 && p[0] && p[1]) { c = ((c & 15) << 12) | ((p[0] & 0x3F) << 6) | (p[1] & 0x3F); p += 2; }
        else if (c >= 0xC0 && p[0]) { c = ((c & 31) << 6) | (p[0] & 0x3F); p++; }
        if (c >= 0x10000) { if (dst) { dst[n] = 0xD800 + ((c - 0x10000) >> 10); dst[n + 1] = 0xDC00 + ((c - 0x10000) & 0x3FF); } n += 2; }
        else { if (dst) dst[n] = (uint16_t)c; n++; }
    }
    if (dst) dst[n] = 0;
    return n + 1;
}

/* Places a string in the string area after the structs (NULL stays NULL); counts bytes when fill is 0. */
static uint16_t *put(const char *s, char **area, size_t *bytes, int fill)
{
    if (!s) return NULL;
    size_t n = to_utf16(s, NULL) * 2;
    uint16_t *at = (uint16_t *)*area;
    *bytes += n;
    if (!fill) return NULL;
    to_utf16(s, at);
    *area += n;
    return at;
}

static int is_network(const char *uri)
{
    static const char *schemes[] = { "ipp:", "ipps:", "http:", "https:", "socket:", "lpd:", "smb:" };
    for (size_t i = 0; uri && i < sizeof schemes / sizeof *schemes; i++)
        if (!strncmp(uri, schemes[i], strlen(schemes[i]))) return 1;
    return 0;
}

/* Fills one level-2 record from a queue when fill is set; adds the string bytes to *bytes. */
static void info2(cups_dest_t *d, PRINTER_INFO_2 *pi, char **area, size_t *bytes, int fill)
{
    const char *uri = cupsGetOption("device-uri", d->num_options, d->options);
    const char *state = cupsGetOption("printer-state", d->num_options, d->options);
    const char *shared = cupsGetOption("printer-is-shared", d->num_options, d->options);
    PRINTER_INFO_2 r = { 0 };
    r.pPrinterName = put(d->name, area, bytes, fill);
    r.pShareName = put(shared && !strcmp(shared, "true") ? d->name : NULL, area, bytes, fill);
    r.pPortName = put(uri, area, bytes, fill);
    r.pDriverName = put(cupsGetOption("printer-make-and-model", d->num_options, d->options), area, bytes, fill);
    r.pComment = put(cupsGetOption("printer-info", d->num_options, d->options), area, bytes, fill);
    r.pLocation = put(cupsGetOption("printer-location", d->num_options, d->options), area, bytes, fill);
    if (!fill) return;
    /* PRINTER_ATTRIBUTE_DEFAULT, _SHARED, _NETWORK, _LOCAL; PRINTER_STATUS_PAUSED for a stopped queue */
    r.Attributes = (d->is_default ? 0x4 : 0) | (r.pShareName ? 0x8 : 0) | (is_network(uri) ? 0x10 : 0x40);
    r.Status = state && atoi(state) == IPP_PSTATE_STOPPED ? 0x1 : 0;
    cups_job_t *jobs;
    int n = cupsGetJobs2(CUPS_HTTP_DEFAULT, &jobs, d->name, 0, CUPS_WHICHJOBS_ACTIVE);
    if (n > 0) cupsFreeJobs(n, jobs);
    r.cJobs = n > 0 ? n : 0;
    *pi = r;
}

/* Writes count records and their strings to buf when cbBuf holds them, and the size needed. */
static int fill_info2(cups_dest_t *d, int count, unsigned char *buf, uint32_t cbBuf, uint32_t *needed)
{
    size_t bytes = count * sizeof(PRINTER_INFO_2);
    char *area = NULL;
    for (int i = 0; i < count; i++) info2(&d[i], NULL, &area, &bytes, 0);
    *needed = (uint32_t)bytes;
    if (!buf || cbBuf < bytes) { errno = ERROR_INSUFFICIENT_BUFFER; return 0; }
    area = (char *)buf + count * sizeof(PRINTER_INFO_2);
    for (int i = 0; i < count; i++) info2(&d[i], (PRINTER_INFO_2 *)buf + i, &area, &bytes, 1);
    return 1;
}

int EnumPrinters(uint32_t flags, const uint16_t *name, uint32_t level, unsigned char *buf, uint32_t cbBuf, uint32_t *needed, uint32_t *returned)
{
    cups_dest_t *dests;
    int n = cupsGetDests2(CUPS_HTTP_DEFAULT, &dests);
    int ok = fill_info2(dests, n, buf, cbBuf, needed);
    *returned = ok ? n : 0;
    cupsFreeDests(n, dests);
    return ok;
}

int GetDefaultPrinter(uint16_t *buf, int *size)
{
    cups_dest_t *dests;
    int n = cupsGetDests2(CUPS_HTTP_DEFAULT, &dests), ok = 0;
    cups_dest_t *d = cupsGetDest(NULL, NULL, n, dests);
    if (!d) { *size = 0; errno = ERROR_INVALID_PRINTER_NAME; }
    else if (!buf || (size_t)*size < to_utf16(d->name, NULL)) { *size = (int)to_utf16(d->name, NULL); errno = ERROR_INSUFFICIENT_BUFFER; }
    else { *size = (int)to_utf16(d->name, buf); ok = 1; }
    cupsFreeDests(n, dests);
    return ok;
}

int OpenPrinter(const uint16_t *name, PRINTER **h, void *defaults)
{
    char n[256];
    to_utf8(name, n, sizeof n);
    cups_dest_t *d = cupsGetNamedDest(CUPS_HTTP_DEFAULT, n, NULL);
    *h = NULL;
    if (!d) { errno = ERROR_INVALID_PRINTER_NAME; return 0; }
    *h = calloc(1, sizeof(PRINTER));
    snprintf((*h)->name, sizeof (*h)->name, "%s", d->name);
    cupsFreeDests(1, d);
    return 1;
}

int GetPrinter(PRINTER *h, uint32_t level, unsigned char *buf, uint32_t cbBuf, uint32_t *needed)
{
    *needed = 0;
    if (!h) { errno = ERROR_INVALID_HANDLE; return 0; }
    /* Looked up among all queues, which marks the default one. */
    cups_dest_t *dests;
    int n = cupsGetDests2(CUPS_HTTP_DEFAULT, &dests), ok = 0;
    cups_dest_t *d = cupsGetDest(h->name, NULL, n, dests);
    if (d) ok = fill_info2(d, 1, buf, cbBuf, needed);
    else errno = ERROR_INVALID_PRINTER_NAME;
    cupsFreeDests(n, dests);
    return ok;
}

int ClosePrinter(PRINTER *h)
{
    if (!h) { errno = ERROR_INVALID_HANDLE; return 0; }
    if (h->out) fclose(h->out);
    free(h);
    return 1;
}

static const char *spool_root(void)
{
    static char root[4096];
    const char *t = getenv("TEMP");
    if (!t) t = getenv("TMPDIR");
    if (!t) t = "/tmp";
    mkdir(t, 0777);
    snprintf(root, sizeof root, "%s/cmd4printer-spool", t);
    mkdir(root, 0777);
    return root;
}

/* The next job id of the stand-in spooler. */
static int next_job_id(void)
{
    char path[4200];
    int id = 0;
    snprintf(path, sizeof path, "%s/last-job-id", spool_root());
    FILE *f = fopen(path, "r+");
    if (!f) f = fopen(path, "w+");
    if (!f) return 0;
    if (fscanf(f, "%d", &id) != 1) id = 0;
    rewind(f);
    fprintf(f, "%d\n", ++id);
    fclose(f);
    return id;
}

int StartDocPrinter(PRINTER *h, uint32_t level, DOC_INFO_1 *di)
{
    if (!h || h->out) { errno = ERROR_INVALID_HANDLE; return 0; }
    int id = next_job_id();
    if (id <= 0) return 0;
    if (di->pOutputFile) to_utf8(di->pOutputFile, h->path, sizeof h->path);
    else
    {
        snprintf(h->path, sizeof h->path, "%s/%s", spool_root(), h->name);
        mkdir(h->path, 0777);
        snprintf(h->path + strlen(h->path), sizeof h->path - strlen(h->path), "/%d.prn", id);
    }
    if (!(h->out = fopen(h->path, "wb"))) return 0;
    h->job = id;
    return id;
}

int StartPagePrinter(PRINTER *h) { if (!h || !h->out) { errno = ERROR_INVALID_HANDLE; return 0; } return 1; }
int EndPagePrinter(PRINTER *h) { return StartPagePrinter(h); }

int WritePrinter(PRINTER *h, const void *buf, int cb, int *written)
{
    *written = 0;
    if (!h || !h->out) { errno = ERROR_INVALID_HANDLE; return 0; }
    *written = (int)fwrite(buf, 1, cb, h->out);
    return *written == cb;
}

int EndDocPrinter(PRINTER *h)
{
    if (!h || !h->out) { errno = ERROR_INVALID_HANDLE; return 0; }
    int ok = fclose(h->out) == 0;
    h->out = NULL;
    return ok;
}

/* Drops the job: its file is closed and deleted. */
int AbortPrinter(PRINTER *h)
{
    if (!h || !h->out) { errno = ERROR_INVALID_HANDLE; return 0; }
    fclose(h->out);
    h->out = NULL;
    remove(h->path);
    return 1;
}
