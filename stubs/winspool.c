/* Stand-in for the Windows print spooler (winspool.drv), for running the setup program under Mono
 * on Linux: not Windows' spooler. It keeps its state in the folder that SPOOLER_STUB_DIR names:
 * ports/NAME (monitor), drivers/NAME, forms/NAME (size and area), queues/NAME/{driver,port,
 * global.devmode,user.devmode,pending/ID} and jobs/ID (the bytes of each finished RAW job).
 * Only the entry points and levels that PrinterNative calls are here. */
#include <dirent.h>
#include <errno.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <unistd.h>

typedef uint16_t WCHAR;
typedef uint32_t DWORD;
typedef int BOOL;

enum { ACCESS_ADMIN = 4, INSUFFICIENT_BUFFER = 122, INVALID_LEVEL = 124, FILE_EXISTS = 80, UNKNOWN_PORT = 1796,
       UNKNOWN_DRIVER = 1797, INVALID_PRINTER_NAME = 1801, PRINTER_EXISTS = 1802, INVALID_DATATYPE = 1804,
       INVALID_ENVIRONMENT = 1805, SPOOLER_DOWN = 1722, INVALID_FORM_NAME = 1902, NO_STARTDOC = 3003 };
enum { DEVMODE_SIZE = 220, DRIVER_EXTRA = 8 };

typedef struct { WCHAR *server, *name, *share, *port, *driver, *comment, *location; void *devmode;
                 WCHAR *sepfile, *processor, *datatype, *parameters; void *security;
                 DWORD attributes, priority, defaultpriority, start, until, status, jobs, average; } PRINTER_INFO_2;
typedef struct { WCHAR *name, *port; DWORD attributes, devicetimeout, retrytimeout; } PRINTER_INFO_5;
typedef struct { WCHAR *name, *monitor, *description; DWORD type, reserved; } PORT_INFO_2;
typedef struct { DWORD flags; WCHAR *name; int32_t cx, cy, left, top, right, bottom; } FORM_INFO_1;
typedef struct { WCHAR *name, *output, *datatype; } DOC_INFO_1;
typedef struct { WCHAR *datatype; void *devmode; DWORD access; } PRINTER_DEFAULTS;
typedef struct { char queue[256]; DWORD access, job; FILE *spool; } Printer;

static BOOL fail(int code) { errno = code; return 0; }

static void narrow(const WCHAR *w, char *out, size_t size) {
  size_t n = 0;
  for (; w && *w && n + 4 < size; w++) {
    if (*w < 0x80) out[n++] = (char)*w;
    else if (*w < 0x800) { out[n++] = (char)(0xC0 | *w >> 6); out[n++] = (char)(0x80 | (*w & 0x3F)); }
    else { out[n++] = (char)(0xE0 | *w >> 12); out[n++] = (char)(0x80 | (*w >> 6 & 0x3F)); out[n++] = (char)(0x80 | (*w & 0x3F)); }
  }
  out[n] = 0;
}

static int widen(const char *s, WCHAR *out) {
  int n = 0;
  for (const unsigned char *p = (const unsigned char *)s; *p; n++) {
    if (*p < 0x80) { if (out) out[n] = *p; p++; }
    else if (*p < 0xE0) { if (out) out[n] = (WCHAR)((p[0] & 0x1F) << 6 | (p[1] & 0x3F)); p += 2; }
    else { if (out) out[n] = (WCHAR)((p[0] & 0x0F) << 12 | (p[1] & 0x3F) << 6 | (p[2] & 0x3F)); p += 3; }
  }
  if (out) out[n] = 0;
  return n + 1;
}

static int path(char *out, const char *a, const char *b, const char *c) {
  const char *root = getenv("SPOOLER_STUB_DIR");
  if (!root) return fail(SPOOLER_DOWN);
  snprintf(out, 1024, "%s/%s%s%s%s%s", root, a, b ? "/" : "", b ? b : "", c ? "/" : "", c ? c : "");
  return 1;
}

static int exists(const char *p) { struct stat st; return stat(p, &st) == 0; }
static int valid(const char *name) { return name[0] && name[0] != '.' && !strchr(name, '/'); }

static long readfile(const char *p, void *buf, long size) {
  FILE *f = fopen(p, "rb");
  if (!f) return -1;
  long n = (long)fread(buf, 1, size - 1, f);
  fclose(f);
  ((char *)buf)[n] = 0;
  return n;
}

static int writefile(const char *p, const void *data, size_t size) {
  FILE *f = fopen(p, "wb");
  if (!f) return 0;
  fwrite(data, 1, size, f);
  return fclose(f) == 0;
}

static char *text(const char *p, char *buf) {
  long n = readfile(p, buf, 256);
  while (n > 0 && (buf[n - 1] == '\n' || buf[n - 1] == '\r')) buf[--n] = 0;
  return n < 0 ? (buf[0] = 0, buf) : buf;
}

static int names(const char *folder, struct dirent ***list) {
  char p[1024];
  if (!path(p, folder, NULL, NULL)) return -1;
  int n = scandir(p, list, NULL, alphasort), kept = 0;
  if (n < 0) *list = NULL;
  for (int i = 0; i < n; i++)
    if ((*list)[i]->d_name[0] != '.') (*list)[kept++] = (*list)[i]; else free((*list)[i]);
  return kept;
}

static void release(struct dirent **list, int n) { for (int i = 0; i < n; i++) free(list[i]); free(list); }

/* Fills a caller's buffer the way the spooler does: records first, then the strings and DEVMODEs
 * they point to. With no room it only counts, so the first call reports the size needed. */
typedef struct { uint8_t *base; size_t used, size; } Out;

static void *put(Out *o, const void *data, size_t size) {
  size_t at = (o->used + 7) & ~(size_t)7;
  o->used = at + size;
  if (!o->base || o->used > o->size) return NULL;
  memcpy(o->base + at, data, size);
  return o->base + at;
}

static WCHAR *putwide(Out *o, const char *s) {
  WCHAR w[512];
  return s ? put(o, w, widen(s, w) * sizeof(WCHAR)) : NULL;
}

static BOOL finish(Out *o, DWORD *needed) {
  *needed = (DWORD)o->used;
  if (!o->base || o->used > o->size) return fail(INSUFFICIENT_BUFFER);
  errno = 0;
  return 1;
}

static BOOL listed(Out *o, int n, DWORD *needed, DWORD *returned) {
  *returned = o->base && o->used <= o->size ? (DWORD)n : 0;
  return n == 0 ? (*needed = 0, errno = 0, 1) : finish(o, needed);
}

static Out out(void *buffer, DWORD size, size_t records) {
  Out o = { size >= records ? buffer : NULL, records, size };
  return o;
}

BOOL EnumPrintersW(DWORD flags, WCHAR *name, DWORD level, void *buffer, DWORD size, DWORD *needed, DWORD *returned) {
  struct dirent **list;
  char p[1024], driver[256], port[256];
  if (level != 2) return fail(INVALID_LEVEL);
  int n = names("queues", &list);
  if (n < 0) return *needed = 0, 0;
  Out o = out(buffer, size, n * sizeof(PRINTER_INFO_2));
  for (int i = 0; i < n; i++) {
    PRINTER_INFO_2 q = { 0 };
    const char *queue = list[i]->d_name;
    struct dirent **pending;
    char folder[600];
    path(p, "queues", queue, "driver"); q.driver = putwide(&o, text(p, driver));
    path(p, "queues", queue, "port"); q.port = putwide(&o, text(p, port));
    q.name = putwide(&o, queue); q.processor = putwide(&o, "winprint"); q.datatype = putwide(&o, "RAW");
    snprintf(folder, sizeof folder, "queues/%s/pending", queue);
    q.jobs = names(folder, &pending);
    release(pending, q.jobs);
    q.attributes = 0x40; q.priority = q.defaultpriority = 1;
    if (o.base) ((PRINTER_INFO_2 *)buffer)[i] = q;
  }
  release(list, n);
  return listed(&o, n, needed, returned);
}

BOOL EnumPortsW(WCHAR *name, DWORD level, void *buffer, DWORD size, DWORD *needed, DWORD *returned) {
  struct dirent **list;
  char p[1024], monitor[256];
  if (level != 2) return fail(INVALID_LEVEL);
  int n = names("ports", &list);
  if (n < 0) return *needed = 0, 0;
  Out o = out(buffer, size, n * sizeof(PORT_INFO_2));
  for (int i = 0; i < n; i++) {
    PORT_INFO_2 port = { 0 };
    path(p, "ports", list[i]->d_name, NULL);
    port.name = putwide(&o, list[i]->d_name); port.monitor = putwide(&o, text(p, monitor)); port.type = 3;
    if (o.base) ((PORT_INFO_2 *)buffer)[i] = port;
  }
  release(list, n);
  return listed(&o, n, needed, returned);
}

BOOL EnumPrinterDriversW(WCHAR *name, WCHAR *environment, DWORD level, void *buffer, DWORD size, DWORD *needed, DWORD *returned) {
  struct dirent **list;
  char env[64];
  narrow(environment, env, sizeof env);
  if (level != 1) return fail(INVALID_LEVEL);
  if (strcmp(env, "Windows x64") != 0) return fail(INVALID_ENVIRONMENT);
  int n = names("drivers", &list);
  if (n < 0) return *needed = 0, 0;
  Out o = out(buffer, size, n * sizeof(WCHAR *));
  for (int i = 0; i < n; i++) {
    WCHAR *driver = putwide(&o, list[i]->d_name);
    if (o.base) ((WCHAR **)buffer)[i] = driver;
  }
  release(list, n);
  return listed(&o, n, needed, returned);
}

BOOL OpenPrinterW(WCHAR *name, Printer **handle, PRINTER_DEFAULTS *defaults) {
  char queue[256], p[1024];
  narrow(name, queue, sizeof queue);
  if (!path(p, "queues", queue, NULL)) return 0;
  if (!valid(queue) || !exists(p)) return fail(INVALID_PRINTER_NAME);
  *handle = calloc(1, sizeof(Printer));
  strcpy((*handle)->queue, queue);
  (*handle)->access = defaults ? defaults->access : 8;
  errno = 0;
  return 1;
}

BOOL EndDocPrinter(Printer *h) {
  char from[1024], to[1024], id[16];
  if (!h || !h->spool) return fail(NO_STARTDOC);
  fclose(h->spool); h->spool = NULL;
  snprintf(id, sizeof id, "%u", h->job);
  path(from, "queues", h->queue, "pending"); strcat(from, "/"); strcat(from, id);
  path(to, "jobs", id, NULL);
  return rename(from, to) == 0 ? 1 : fail(errno);
}

BOOL ClosePrinter(Printer *h) {
  if (!h) return fail(6);
  if (h->spool) EndDocPrinter(h);
  free(h);
  return 1;
}

/* The stand-in driver's defaults: A4 portrait, so a label size has to be set on purpose. */
static void defaults(const char *queue, uint8_t *mode) {
  static const struct { uint32_t field; int offset; int16_t value; } fields[] = {
    { 0x1, 76, 1 }, { 0x2, 78, 9 }, { 0x4, 80, 2970 }, { 0x8, 82, 2100 }, { 0x10, 84, 100 }, { 0x100, 86, 1 } };
  uint32_t set = 0x10000;
  memset(mode, 0, DEVMODE_SIZE + DRIVER_EXTRA);
  WCHAR device[64];
  widen(queue, device);
  memcpy(mode, device, 62);
  *(uint16_t *)(mode + 64) = 0x401; *(uint16_t *)(mode + 68) = DEVMODE_SIZE; *(uint16_t *)(mode + 70) = DRIVER_EXTRA;
  for (size_t i = 0; i < sizeof fields / sizeof *fields; i++) { *(int16_t *)(mode + fields[i].offset) = fields[i].value; set |= fields[i].field; }
  *(uint32_t *)(mode + 72) = set;
  widen("A4", (WCHAR *)(mode + 102));
  memcpy(mode + DEVMODE_SIZE, "STANDIN", DRIVER_EXTRA);
}

static size_t modesize(const uint8_t *mode) { return *(uint16_t *)(mode + 68) + *(uint16_t *)(mode + 70); }

BOOL GetPrinterW(Printer *h, DWORD level, void *buffer, DWORD size, DWORD *needed) {
  char p[1024], port[256];
  uint8_t mode[4096];
  if (!h) return fail(6);
  if (level == 5) {
    Out o = out(buffer, size, sizeof(PRINTER_INFO_5));
    PRINTER_INFO_5 info = { 0, 0, 0x40, 15000, 45000 };
    path(p, "queues", h->queue, "port");
    info.name = putwide(&o, h->queue); info.port = putwide(&o, text(p, port));
    if (o.base) *(PRINTER_INFO_5 *)buffer = info;
    return finish(&o, needed);
  }
  if (level != 8 && level != 9) return fail(INVALID_LEVEL);
  Out o = out(buffer, size, sizeof(void *));
  path(p, "queues", h->queue, level == 8 ? "global.devmode" : "user.devmode");
  long n = readfile(p, mode, sizeof mode);
  if (n < 0 && level == 8) defaults(h->queue, mode);
  void *devmode = n < 0 && level == 9 ? NULL : put(&o, mode, modesize(mode));
  if (o.base) *(void **)buffer = devmode;
  return finish(&o, needed);
}

BOOL SetPrinterW(Printer *h, DWORD level, void *buffer, DWORD command) {
  char p[1024], port[256], check[1024];
  if (!h) return fail(6);
  if (level == 5 || level == 8) {
    if (!(h->access & ACCESS_ADMIN)) return fail(5);
    if (!buffer) return fail(87);
  }
  if (level == 5) {
    narrow(((PRINTER_INFO_5 *)buffer)->port, port, sizeof port);
    path(check, "ports", port, NULL);
    if (!port[0] || !exists(check)) return fail(UNKNOWN_PORT);
    path(p, "queues", h->queue, "port");
    return writefile(p, port, strlen(port)) ? 1 : fail(errno);
  }
  if (level != 8 && level != 9) return fail(INVALID_LEVEL);
  const uint8_t *mode = *(uint8_t **)buffer;
  path(p, "queues", h->queue, level == 8 ? "global.devmode" : "user.devmode");
  if (!mode && level == 9) { unlink(p); return 1; }
  if (!mode || *(uint16_t *)(mode + 68) < 166 || modesize(mode) > 4096) return fail(87);
  return writefile(p, mode, modesize(mode)) ? 1 : fail(errno);
}

Printer *AddPrinterW(WCHAR *server, DWORD level, PRINTER_INFO_2 *info) {
  char queue[256], driver[256], port[256], p[1024];
  uint8_t mode[DEVMODE_SIZE + DRIVER_EXTRA];
  if (level != 2) return fail(INVALID_LEVEL), NULL;
  narrow(info->name, queue, sizeof queue); narrow(info->driver, driver, sizeof driver); narrow(info->port, port, sizeof port);
  if (!path(p, "queues", queue, NULL)) return NULL;
  if (!valid(queue) || strchr(queue, ',') || strchr(queue, '\\')) return fail(INVALID_PRINTER_NAME), NULL;
  if (exists(p)) return fail(PRINTER_EXISTS), NULL;
  path(p, "drivers", driver, NULL);
  if (!driver[0] || !exists(p)) return fail(UNKNOWN_DRIVER), NULL;
  path(p, "ports", port, NULL);
  if (!port[0] || !exists(p)) return fail(UNKNOWN_PORT), NULL;
  path(p, "queues", NULL, NULL); mkdir(p, 0755);
  path(p, "queues", queue, NULL); mkdir(p, 0755);
  path(p, "queues", queue, "pending"); mkdir(p, 0755);
  path(p, "queues", queue, "driver"); writefile(p, driver, strlen(driver));
  path(p, "queues", queue, "port"); writefile(p, port, strlen(port));
  defaults(queue, mode);
  path(p, "queues", queue, "global.devmode"); writefile(p, mode, sizeof mode);
  Printer *h = calloc(1, sizeof(Printer));
  strcpy(h->queue, queue);
  h->access = 0xF000C;
  return h;
}

BOOL DeletePrinter(Printer *h) {
  char p[1024], folder[600];
  struct dirent **list;
  if (!h) return fail(6);
  if (!(h->access & ACCESS_ADMIN)) return fail(5);
  snprintf(folder, sizeof folder, "queues/%s/pending", h->queue);
  int n = names(folder, &list);
  path(p, folder, NULL, NULL);
  for (int i = 0; i < n; i++) {
    char job[1300];
    snprintf(job, sizeof job, "%s/%s", p, list[i]->d_name);
    unlink(job);
  }
  release(list, n);
  rmdir(p);
  const char *files[] = { "driver", "port", "global.devmode", "user.devmode" };
  for (int i = 0; i < 4; i++) { path(p, "queues", h->queue, files[i]); unlink(p); }
  path(p, "queues", h->queue, NULL);
  return rmdir(p) == 0 ? 1 : fail(errno);
}

BOOL AddFormW(Printer *h, DWORD level, FORM_INFO_1 *form) {
  char name[256], p[1024], line[128];
  if (!h) return fail(6);
  if (level != 1) return fail(INVALID_LEVEL);
  if (!(h->access & ACCESS_ADMIN)) return fail(5);
  narrow(form->name, name, sizeof name);
  if (!valid(name)) return fail(87);
  path(p, "forms", NULL, NULL); mkdir(p, 0755);
  path(p, "forms", name, NULL);
  if (exists(p)) return fail(FILE_EXISTS);
  int n = snprintf(line, sizeof line, "%u %d %d %d %d %d %d\n", form->flags, form->cx, form->cy, form->left, form->top, form->right, form->bottom);
  return writefile(p, line, n) ? (errno = 0, 1) : fail(errno);
}

BOOL GetFormW(Printer *h, WCHAR *name, DWORD level, void *buffer, DWORD size, DWORD *needed) {
  char form[256], p[1024], line[128];
  FORM_INFO_1 info = { 0 };
  if (!h) return fail(6);
  if (level != 1) return fail(INVALID_LEVEL);
  narrow(name, form, sizeof form);
  path(p, "forms", form, NULL);
  if (!valid(form) || readfile(p, line, sizeof line) < 0 ||
      sscanf(line, "%u %d %d %d %d %d %d", &info.flags, &info.cx, &info.cy, &info.left, &info.top, &info.right, &info.bottom) != 7)
    return *needed = 0, fail(INVALID_FORM_NAME);
  Out o = out(buffer, size, sizeof info);
  info.name = putwide(&o, form);
  if (o.base) *(FORM_INFO_1 *)buffer = info;
  return finish(&o, needed);
}

/* Mode 0 gives the size; DM_OUT_BUFFER (2) writes the driver's defaults, merged with the fields
 * that the input's dmFields names when DM_IN_BUFFER (8) is set. */
int DocumentPropertiesW(void *window, Printer *h, WCHAR *device, uint8_t *output, uint8_t *input, DWORD mode) {
  static const struct { uint32_t field; int offset, size; } fields[] = {
    { 0x1, 76, 2 }, { 0x2, 78, 2 }, { 0x4, 80, 2 }, { 0x8, 82, 2 }, { 0x10, 84, 2 }, { 0x100, 86, 2 },
    { 0x200, 88, 2 }, { 0x400, 90, 2 }, { 0x10000, 102, 64 } };
  uint8_t result[DEVMODE_SIZE + DRIVER_EXTRA];
  if (!h) return fail(6), -1;
  if (mode == 0) return sizeof result;
  if (!(mode & 2)) return 1;
  if (!output) return fail(87), -1;
  defaults(h->queue, result);
  if ((mode & 8) && input) {
    uint32_t asked = *(uint32_t *)(input + 72);
    for (size_t i = 0; i < sizeof fields / sizeof *fields; i++)
      if (asked & fields[i].field) { memcpy(result + fields[i].offset, input + fields[i].offset, fields[i].size); *(uint32_t *)(result + 72) |= fields[i].field; }
  }
  memcpy(output, result, sizeof result);
  return 1;
}

DWORD StartDocPrinterW(Printer *h, DWORD level, DOC_INFO_1 *doc) {
  char p[1024], count[32], datatype[32];
  if (!h) return fail(6);
  if (level != 1) return fail(INVALID_LEVEL);
  if (h->spool) return fail(3000);
  narrow(doc->datatype, datatype, sizeof datatype);
  if (datatype[0] && strcmp(datatype, "RAW") != 0) return fail(INVALID_DATATYPE);
  path(p, "jobs", NULL, NULL); mkdir(p, 0755);
  path(p, "jobs", "next", NULL);
  DWORD job = readfile(p, count, sizeof count) > 0 ? (DWORD)strtoul(count, NULL, 10) : 1;
  snprintf(count, sizeof count, "%u", job + 1);
  writefile(p, count, strlen(count));
  snprintf(count, sizeof count, "%u", job);
  path(p, "queues", h->queue, "pending"); mkdir(p, 0755); strcat(p, "/"); strcat(p, count);
  if (!(h->spool = fopen(p, "wb"))) return fail(errno);
  h->job = job;
  return job;
}

BOOL StartPagePrinter(Printer *h) { return h && h->spool ? 1 : fail(NO_STARTDOC); }
BOOL EndPagePrinter(Printer *h) { return h && h->spool ? 1 : fail(NO_STARTDOC); }

BOOL WritePrinter(Printer *h, const void *data, DWORD size, DWORD *written) {
  if (!h || !h->spool) return fail(NO_STARTDOC);
  *written = (DWORD)fwrite(data, 1, size, h->spool);
  return fflush(h->spool) == 0 ? 1 : fail(errno);
}
