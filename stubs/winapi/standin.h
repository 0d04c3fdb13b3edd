/*
 * Stand-in for the Windows device API (setupapi, hid, kernel32, advapi32, user32) that the
 * project's P/Invokes call. Attached devices are text files in the folder named by
 * STANDIN_DEVICES, one file a device, "key=value" lines (kind, mode, app, boot, serial, ...).
 */
#ifndef STANDIN_H
#define STANDIN_H

#include <stdint.h>
#include <stddef.h>
#include <limits.h>
#include <pthread.h>

/* Win32 error codes handed back through errno (Marshal.GetLastWin32Error). */
#define ERROR_FILE_NOT_FOUND 2
#define ERROR_INVALID_HANDLE 6
#define ERROR_INVALID_PARAMETER 87
#define ERROR_INSUFFICIENT_BUFFER 122
#define ERROR_NO_MORE_ITEMS 259
#define ERROR_OPERATION_ABORTED 995
#define ERROR_DEVICE_NOT_CONNECTED 1167
#define ERROR_NOT_FOUND 1168

typedef struct {
    uint32_t d1;
    uint16_t d2, d3;
    uint8_t d4[8];
} guid_t;

#define MAX_KV 96
typedef struct {
    char path[PATH_MAX];
    int n;
    char key[MAX_KV][48];
    char value[MAX_KV][512];
} devfile_t;

int dev_load(const char *path, devfile_t *d);
const char *dev_get(const devfile_t *d, const char *key, const char *def);
long dev_get_int(const devfile_t *d, const char *key, long def);
void dev_set(devfile_t *d, const char *key, const char *value);
void dev_set_int(devfile_t *d, const char *key, long value);
int dev_save(const devfile_t *d);

/* Identity that a device file has in its current mode. */
typedef struct {
    const char *kind;
    char product[64];
    int is_hid;
    uint16_t vid, pid;
    int report_len;
    char devpath[512];
    /* serial port */
    char port[32];
    const char *bus_description;
    char parent[128];
} identity_t;

int dev_identity(const devfile_t *d, identity_t *id);

/* Device files in the folder, sorted by name; returns the count. */
int dev_list(char paths[][PATH_MAX], int max);

/* Device behaviour: one output report written by the host. Input reports to send back are
 * queued through queue_input(). Called with the global lock held. */
void device_output(devfile_t *d, const identity_t *id, const uint8_t *data, int len);
/* Called about every 20 ms while a host waits for input; lets a device send on its own. */
void device_tick(devfile_t *d, const identity_t *id);
void queue_input(const char *devpath, const uint8_t *data, int len, int report_len);

/* Replies: a binary "!" frame, or an ASCII-hex "!" frame (GykoPro; behind a 0x00 byte while the
 * device file says streaming=1). Error replies carry the failed command and an error code. */
#define ERR_CMD_INVALID 0x01
#define ERR_PARAMETER 0x04
void send_binary(const identity_t *id, uint16_t cmd, const uint8_t *payload, int len);
void send_binary_error(const identity_t *id, uint16_t cmd, uint8_t code);
void send_hex(devfile_t *d, const identity_t *id, uint16_t cmd, const uint8_t *payload, int len);
void send_hex_error(devfile_t *d, const identity_t *id, uint16_t cmd, uint8_t code);

/* Application commands that devices.c does not answer itself: settings messages of the binary
 * protocol (settings.c) and the GykoPro sensor commands (gykopro.c). */
void settings_request(devfile_t *d, const identity_t *id, uint16_t cmd, const uint8_t *p, int len);
void gykopro_request(devfile_t *d, const identity_t *id, uint16_t cmd, const uint8_t *p, int len);

/* Battery values of a device file (settings.c): voltage, current, nominal and remaining capacity,
 * remaining percent, temperature, charge cycles; a set (flag bits 31-30 charge cycles, 29 full
 * discharge) gives 0 or an error code. */
/* Little-endian fields, and "x.y.z" versions of the device file. */
void put16(uint8_t *p, int v);
void put32(uint8_t *p, uint32_t v);
uint32_t get32(const uint8_t *p);
void parse_version(const char *v, int out[3]);

void battery_values(const devfile_t *d, int v[7]);
int battery_rail(int voltage, int nominal);
int battery_set(devfile_t *d, uint32_t flags, int cycles, int discharge);

extern pthread_mutex_t g_lock;

int utf16_to_utf8(const uint16_t *src, char *dst, int max);
int utf8_to_utf16(const char *src, uint16_t *dst, int max_units);
long now_ms(void);

#endif
