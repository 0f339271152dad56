/* Stand-in for the two kernel32.dll calls that read a USB printer's IEEE 1284 ID, for running
 * under Mono on Linux: not Windows. Each stand-in printer is a file SPOOLER_STUB_DIR/usb/PORT
 * that standin.sh writes: its device path on the first line, its 1284 ID on the second. It is
 * preloaded (LD_PRELOAD), since Mono maps kernel32.dll to its own symbols. */
#include <dirent.h>
#include <errno.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>

/* Handles are numbered from 0x40000000, above any file descriptor, so Mono's closing of the
 * SafeFileHandle can never reach one of its own files. */
#define FIRST_HANDLE 0x40000000
#define SLOTS 64
static char ids[SLOTS][1024];
static unsigned opened;

intptr_t CreateFileW(const uint16_t *name, uint32_t access, uint32_t share, void *security, uint32_t creation, uint32_t flags, void *template) {
  char wanted[1024], file[1400], line[1024], id[1024];
  const char *root = getenv("SPOOLER_STUB_DIR");
  size_t n = 0;
  for (; name && name[n] && n < sizeof wanted - 1; n++) wanted[n] = name[n] < 0x80 ? (char)name[n] : '?';
  wanted[n] = 0;
  DIR *dir = root ? (snprintf(file, sizeof file, "%s/usb", root), opendir(file)) : NULL;
  for (struct dirent *e; dir && (e = readdir(dir));) {
    snprintf(file, sizeof file, "%s/usb/%s", root, e->d_name);
    FILE *f = e->d_name[0] == '.' ? NULL : fopen(file, "r");
    if (!f) continue;
    int found = fgets(line, sizeof line, f) && fgets(id, sizeof id, f) && (line[strcspn(line, "\r\n")] = 0, strcasecmp(line, wanted) == 0);
    fclose(f);
    if (!found) continue;
    closedir(dir);
    unsigned slot = opened++ % SLOTS;
    id[strcspn(id, "\r\n")] = 0;
    strcpy(ids[slot], id);
    errno = 0;
    return FIRST_HANDLE + slot;
  }
  if (dir) closedir(dir);
  errno = 2;
  return -1;
}

/* IOCTL_USBPRINT_GET_1284_ID: a two-byte big-endian length that counts itself, then the ID. */
int DeviceIoControl(intptr_t handle, uint32_t code, void *in, uint32_t insize, uint8_t *out, uint32_t outsize, uint32_t *returned, void *overlapped) {
  if (handle < FIRST_HANDLE || handle >= FIRST_HANDLE + SLOTS) { errno = 6; return 0; }
  if (code != 0x220034) { errno = 1; return 0; }
  const char *id = ids[handle - FIRST_HANDLE];
  size_t size = strlen(id) + 2;
  if (!out || outsize < size) { errno = 122; return 0; }
  out[0] = (uint8_t)(size >> 8); out[1] = (uint8_t)size;
  memcpy(out + 2, id, size - 2);
  *returned = (uint32_t)size;
  errno = 0;
  return 1;
}
