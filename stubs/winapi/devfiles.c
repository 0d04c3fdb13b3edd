/*
 * Stand-in for attached USB devices: reads and writes the device files of STANDIN_DEVICES and
 * derives what Windows would report for each (VID/PID, product string, device path, COM port).
 */
#include "standin.h"
#include <dirent.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>
#include <unistd.h>

long now_ms(void)
{
    struct timespec ts;
    clock_gettime(CLOCK_MONOTONIC, &ts);
    return ts.tv_sec * 1000L + ts.tv_nsec / 1000000L;
}

static void trim(char *s)
{
    size_t n = strlen(s);
    while (n > 0 && (s[n - 1] == '\n' || s[n - 1] == '\r' || s[n - 1] == ' ' || s[n - 1] == '\t'))
        s[--n] = 0;
    size_t i = 0;
    while (s[i] == ' ' || s[i] == '\t')
        i++;
    if (i)
        memmove(s, s + i, n - i + 1);
}

int dev_load(const char *path, devfile_t *d)
{
    FILE *f = fopen(path, "r");
    char line[600];
    memset(d, 0, sizeof(*d));
    snprintf(d->path, sizeof(d->path), "%s", path);
    if (!f)
        return 0;
    while (fgets(line, sizeof(line), f)) {
        char *eq = strchr(line, '=');
        if (!eq || eq == line)
            continue;
        *eq = 0;
        trim(line);
        trim(eq + 1);
        dev_set(d, line, eq + 1);
    }
    fclose(f);
    return 1;
}

const char *dev_get(const devfile_t *d, const char *key, const char *def)
{
    for (int i = 0; i < d->n; i++)
        if (strcmp(d->key[i], key) == 0)
            return d->value[i];
    return def;
}

long dev_get_int(const devfile_t *d, const char *key, long def)
{
    const char *v = dev_get(d, key, NULL);
    return v ? strtol(v, NULL, 0) : def;
}

void dev_set(devfile_t *d, const char *key, const char *value)
{
    int i;
    for (i = 0; i < d->n; i++)
        if (strcmp(d->key[i], key) == 0)
            break;
    if (i == d->n) {
        if (d->n == MAX_KV)
            return;
        d->n++;
        snprintf(d->key[i], sizeof(d->key[i]), "%s", key);
    }
    snprintf(d->value[i], sizeof(d->value[i]), "%s", value);
}

void dev_set_int(devfile_t *d, const char *key, long value)
{
    char v[32];
    snprintf(v, sizeof(v), "%ld", value);
    dev_set(d, key, v);
}

/* Written to a hidden file first and renamed, so a reader never sees half a file. */
int dev_save(const devfile_t *d)
{
    char tmp[PATH_MAX + 16];
    const char *slash = strrchr(d->path, '/');
    int dirlen = slash ? (int)(slash - d->path + 1) : 0;
    snprintf(tmp, sizeof(tmp), "%.*s.%s.tmp", dirlen, d->path, d->path + dirlen);
    FILE *f = fopen(tmp, "w");
    if (!f)
        return 0;
    for (int i = 0; i < d->n; i++)
        fprintf(f, "%s=%s\n", d->key[i], d->value[i]);
    fclose(f);
    return rename(tmp, d->path) == 0;
}

static int cmpstr(const void *a, const void *b)
{
    return strcmp((const char *)a, (const char *)b);
}

int dev_list(char paths[][PATH_MAX], int max)
{
    const char *folder = getenv("STANDIN_DEVICES");
    int n = 0;
    if (!folder || !*folder)
        return 0;
    DIR *dir = opendir(folder);
    if (!dir)
        return 0;
    struct dirent *e;
    while ((e = readdir(dir)) && n < max) {
        if (e->d_name[0] == '.')
            continue;
        snprintf(paths[n], PATH_MAX, "%s/%s", folder, e->d_name);
        n++;
    }
    closedir(dir);
    qsort(paths, n, PATH_MAX, cmpstr);
    return n;
}

typedef struct {
    const char *kind;
    const char *product;
    uint16_t boot_pid, app_pid;
    int report_len;
    const char *boot_port; /* bus description when the bootloader is a serial port */
    const char *parent_prefix;
} kindinfo_t;

static const kindinfo_t kinds[] = {
    { "hilink", "HiLink", 0x100B, 0x100C, 65, NULL, NULL },
    { "hisens", "HiSens", 0x1159, 0x115A, 65, NULL, NULL },
    { "linkpodradio", "LinkpodRadio", 0x0E81, 0x0E72, 65, NULL, NULL },
    { "hilink_light", "HiLinkLight", 0x125E, 0x125F, 65, NULL, NULL },
    { "hisens_light", "HiSensLight", 0x12F4, 0x12F5, 65, NULL, NULL },
    { "hismart", "HISmart", 0, 0x0F00, 65, "HISmart DFU Bootloader", "USB\\VID_1915&PID_521F\\HST001" },
    /* GykoPro's ASCII-hex frames reach 268 characters. */
    { "gykopro", "GykoPro", 0, 0x1347, 269, "GYKOBOOT", "USB\\VID_2FE3&PID_0100\\GKP001" },
};

int dev_identity(const devfile_t *d, identity_t *id)
{
    const char *kind = dev_get(d, "kind", "");
    const char *mode = dev_get(d, "mode", "app");
    const char *name = strrchr(d->path, '/') ? strrchr(d->path, '/') + 1 : d->path;
    memset(id, 0, sizeof(*id));
    for (size_t i = 0; i < sizeof(kinds) / sizeof(kinds[0]); i++) {
        const kindinfo_t *k = &kinds[i];
        if (strcmp(kind, k->kind) != 0)
            continue;
        id->kind = k->kind;
        id->report_len = k->report_len;
        if (strcmp(mode, "boot") == 0 && k->boot_port) {
            snprintf(id->port, sizeof(id->port), "%s", dev_get(d, "port", "COM7"));
            id->bus_description = k->boot_port;
            snprintf(id->parent, sizeof(id->parent), "%s%06ld", k->parent_prefix, dev_get_int(d, "serial", 0));
            return 1;
        }
        if (strcmp(mode, "boot") != 0 && strcmp(mode, "app") != 0)
            return 0; /* off the bus */
        id->is_hid = 1;
        id->vid = 0x16D0;
        id->pid = strcmp(mode, "boot") == 0 ? k->boot_pid : k->app_pid;
        snprintf(id->product, sizeof(id->product), "%s %s", k->product, strcmp(mode, "boot") == 0 ? "Bootloader" : "Application");
        snprintf(id->devpath, sizeof(id->devpath),
                 "\\\\?\\hid#vid_%04x&pid_%04x#%s#{4d1e55b2-f16f-11cf-88cb-001111000030}", id->vid, id->pid, name);
        return 1;
    }
    return 0;
}

int utf16_to_utf8(const uint16_t *src, char *dst, int max)
{
    int n = 0;
    for (; src && *src && n < max - 1; src++)
        dst[n++] = *src < 0x80 ? (char)*src : '?';
    dst[n] = 0;
    return n;
}

int utf8_to_utf16(const char *src, uint16_t *dst, int max_units)
{
    int n = 0;
    for (; *src && n < max_units - 1; src++)
        dst[n++] = (unsigned char)*src;
    dst[n] = 0;
    return n + 1;
}
