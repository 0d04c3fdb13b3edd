/*
 * Stand-in for the devices themselves: what each kind answers to the frames the host writes,
 * written from the protocol layouts (binary "$"/"!" frames with a 7-bit checksum, ASCII-hex
 * frames, Microchip Harmony bootloader frames with SOH/EOT/DLE and CRC16) independently of the
 * project's classes. Values a device keeps live in its device file.
 */
#include "standin.h"
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define FLASH_PHY_BASE 0x1D000000u
#define FLASH_VIRT_BASE 0x9D000000u
#define FLASH_SIZE 0x1FC000u
#define FLASH_PAGE 0x800u
#define MAX_FRAME 600


typedef struct devstate {
    char file[PATH_MAX];
    /* input stream parser */
    uint8_t frame[MAX_FRAME];
    int frame_len;
    int escaped;
    /* bootloader */
    uint8_t *flash;
    uint32_t upper;
    /* Bluetooth module behind the HID UART bridge */
    char module_line[256];
    int module_line_len;
    uint8_t module_out[4096];
    int module_out_len;
    uint8_t *file_data;
    int file_len;
    char file_name[64];
    int file_open;
    /* GykoPro firmware update */
    uint32_t fw_expected;
    uint8_t fw_md5[16];
    uint8_t *fw_data;
    uint32_t fw_received;
    int fw_done;
    struct devstate *next;
} devstate_t;

static devstate_t *g_states;

static devstate_t *state_of(const devfile_t *d)
{
    for (devstate_t *s = g_states; s; s = s->next)
        if (strcmp(s->file, d->path) == 0)
            return s;
    devstate_t *s = calloc(1, sizeof(devstate_t));
    snprintf(s->file, sizeof(s->file), "%s", d->path);
    s->next = g_states;
    g_states = s;
    return s;
}

/* "VERSION=x.y.z" in data, written to out as "x.y.z"; 0 when absent. */
static int find_version(const uint8_t *data, size_t len, char *out, size_t max)
{
    const char *tag = "VERSION=";
    for (size_t i = 0; i + 8 < len; i++) {
        if (memcmp(data + i, tag, 8) != 0)
            continue;
        size_t j = i + 8, n = 0;
        while (j < len && n < max - 1 && ((data[j] >= '0' && data[j] <= '9') || data[j] == '.'))
            out[n++] = (char)data[j++];
        out[n] = 0;
        if (n > 0)
            return 1;
    }
    return 0;
}

void parse_version(const char *v, int out[3])
{
    out[0] = out[1] = out[2] = 0;
    sscanf(v, "%d.%d.%d", &out[0], &out[1], &out[2]);
}

/* ================================================================ binary frames */

void send_binary(const identity_t *id, uint16_t cmd, const uint8_t *payload, int len)
{
    uint8_t f[64];
    if (len > 59)
        len = 59;
    f[0] = '!';
    f[1] = (uint8_t)(len + 5);
    f[2] = cmd & 0xFF;
    f[3] = cmd >> 8;
    memcpy(f + 4, payload, len);
    uint8_t sum = 0;
    for (int i = 0; i < len + 4; i++)
        sum += f[i];
    f[len + 4] = sum & 0x7F;
    queue_input(id->devpath, f, len + 5, id->report_len);
}

void send_binary_error(const identity_t *id, uint16_t cmd, uint8_t code)
{
    uint8_t p[3] = { cmd & 0xFF, cmd >> 8, code };
    send_binary(id, 0x0001, p, 3);
}

void put16(uint8_t *p, int v)
{
    p[0] = v & 0xFF;
    p[1] = (v >> 8) & 0xFF;
}

void put32(uint8_t *p, uint32_t v)
{
    for (int i = 0; i < 4; i++)
        p[i] = (v >> (8 * i)) & 0xFF;
}

uint32_t get32(const uint8_t *p)
{
    return p[0] | (p[1] << 8) | (p[2] << 16) | ((uint32_t)p[3] << 24);
}

static void reenumerate(devfile_t *d, const char *mode)
{
    dev_set(d, "mode", mode);
    dev_save(d);
}

static void module_input(devstate_t *s, devfile_t *d, const uint8_t *data, int len);

/* HW/SW information: 32 flag bits, circuit code, serial number, boot and app version, product
 * type. */
static int hwsw_info(const devfile_t *d, const identity_t *id, uint8_t *p)
{
    int boot[3], app[3];
    parse_version(dev_get(d, "boot", "1.0.0"), boot);
    parse_version(dev_get(d, "app", "1.0.0"), app);
    put32(p, 0xFFFFC000u);
    put16(p + 4, (int)dev_get_int(d, "circuit", 1));
    put16(p + 6, (int)dev_get_int(d, "serial", 0));
    for (int i = 0; i < 3; i++) {
        p[8 + i] = (uint8_t)boot[i];
        p[11 + i] = (uint8_t)app[i];
    }
    memset(p + 14, 0, 8);
    snprintf((char *)p + 14, 8, "%s", id->kind);
    return 22;
}

static void binary_request(devstate_t *s, devfile_t *d, const identity_t *id, uint16_t cmd, const uint8_t *p, int len)
{
    uint8_t r[59];
    memset(r, 0, sizeof(r));
    int family_hi = strcmp(id->kind, "hilink") == 0 || strcmp(id->kind, "hisens") == 0;

    switch (cmd) {
    case 0x0004: /* reset and activate the bootloader; fault=noboot: it never comes up */
        send_binary(id, cmd, NULL, 0);
        reenumerate(d, strcmp(dev_get(d, "fault", ""), "noboot") == 0 ? "off" : "boot");
        return;
    case 0x0009: /* HW/SW information */
        send_binary(id, cmd, r, hwsw_info(d, id, r));
        return;
    }

    if (family_hi) {
        int bridge = dev_get_int(d, "btmode", 1) == 2;
        switch (cmd) {
        case 0x200A: { /* bluetooth settings; fault=btsettings answers with an error */
            int script[3];
            if (strcmp(dev_get(d, "fault", ""), "btsettings") == 0) {
                send_binary_error(id, cmd, ERR_PARAMETER);
                return;
            }
            parse_version(dev_get(d, "script", "0.0.0"), script);
            put32(r, 0xFFF00000u);
            r[4] = (uint8_t)dev_get_int(d, "btmode", 1);
            put16(r + 5, 1);
            put16(r + 7, 2);
            put16(r + 9, 3);
            put16(r + 11, 4);
            r[13] = (uint8_t)script[0];
            r[14] = (uint8_t)script[1];
            r[15] = (uint8_t)script[2];
            send_binary(id, cmd, r, 36);
            return;
        }
        case 0x200B: /* set bluetooth settings */
            if (len < 5) {
                send_binary_error(id, cmd, ERR_PARAMETER);
                return;
            }
            if (get32(p) & 0x80000000u) {
                if (p[4] > 2) {
                    send_binary_error(id, cmd, ERR_PARAMETER);
                    return;
                }
                dev_set_int(d, "btmode", p[4]);
                dev_save(d);
            }
            send_binary(id, cmd, NULL, 0);
            return;
        case 0x7000: { /* bridge: data from the module */
            if (bridge) {
                int n = s->module_out_len < 56 ? s->module_out_len : 56;
                r[0] = (uint8_t)n;
                memcpy(r + 1, s->module_out, n);
                memmove(s->module_out, s->module_out + n, s->module_out_len - n);
                s->module_out_len -= n;
                r[57] = 1;
            }
            send_binary(id, cmd, r, 59);
            return;
        }
        case 0x7001: /* bridge: data to the module */
            if (!bridge || len < 1 || p[0] > 56 || p[0] + 1 > len) {
                send_binary_error(id, cmd, ERR_PARAMETER);
                return;
            }
            send_binary(id, cmd, NULL, 0);
            module_input(s, d, p + 1, p[0]);
            return;
        }
    }
    settings_request(d, id, cmd, p, len);
}

/* ================================================================ Bluetooth module (smartBASIC) */

static void module_reply(devstate_t *s, const char *text)
{
    int n = (int)strlen(text);
    if (s->module_out_len + n <= (int)sizeof(s->module_out)) {
        memcpy(s->module_out + s->module_out_len, text, n);
        s->module_out_len += n;
    }
}

static int quoted(const char *line, char *out, size_t max)
{
    const char *a = strchr(line, '"');
    const char *b = a ? strchr(a + 1, '"') : NULL;
    if (!b || (size_t)(b - a - 1) >= max)
        return 0;
    memcpy(out, a + 1, b - a - 1);
    out[b - a - 1] = 0;
    return 1;
}

static void module_command(devstate_t *s, devfile_t *d, const char *line)
{
    char arg[256];
    if (strcmp(line, "AT") == 0 || strcmp(line, "ATZ") == 0) {
        module_reply(s, "\n00\r");
    } else if (strcmp(line, "AT&F 1") == 0) {
        dev_set(d, "script", "0.0.0");
        dev_save(d);
        module_reply(s, "\n00\r");
    } else if (strncmp(line, "AT+DEL ", 7) == 0 && quoted(line, arg, sizeof(arg))) {
        module_reply(s, "\n00\r");
    } else if (strncmp(line, "AT+FOW ", 7) == 0 && quoted(line, arg, sizeof(s->file_name))) {
        snprintf(s->file_name, sizeof(s->file_name), "%s", arg);
        free(s->file_data);
        s->file_data = NULL;
        s->file_len = 0;
        s->file_open = 1;
        module_reply(s, "\n00\r");
    } else if (strncmp(line, "AT+FWRH ", 8) == 0 && s->file_open && quoted(line, arg, sizeof(arg)) && strlen(arg) % 2 == 0) {
        int n = (int)strlen(arg) / 2;
        s->file_data = realloc(s->file_data, s->file_len + n);
        for (int i = 0; i < n; i++) {
            unsigned v;
            sscanf(arg + 2 * i, "%2x", &v);
            s->file_data[s->file_len++] = (uint8_t)v;
        }
        module_reply(s, "\n00\r");
    } else if (strcmp(line, "AT+FCL") == 0 && s->file_open) {
        char version[32];
        s->file_open = 0;
        if (strcmp(s->file_name, "$autorun$") == 0 && find_version(s->file_data, s->file_len, version, sizeof(version))) {
            dev_set(d, "script", version);
            dev_set_int(d, "script_downloads", dev_get_int(d, "script_downloads", 0) + 1);
            dev_save(d);
        }
        module_reply(s, "\n00\r");
    } else {
        module_reply(s, "\n01\t0000\r");
    }
}

/* The module reads lines ended by CR; a LF after it is dropped, empty lines are ignored. */
static void module_input(devstate_t *s, devfile_t *d, const uint8_t *data, int len)
{
    for (int i = 0; i < len; i++) {
        char c = (char)data[i];
        if (c == '\n')
            continue;
        if (c == '\r') {
            s->module_line[s->module_line_len] = 0;
            if (s->module_line_len > 0)
                module_command(s, d, s->module_line);
            s->module_line_len = 0;
        } else if (s->module_line_len < (int)sizeof(s->module_line) - 1) {
            s->module_line[s->module_line_len++] = c;
        }
    }
}

/* ================================================================ Harmony bootloader */

static uint16_t crc16_xmodem(uint16_t crc, const uint8_t *data, size_t len)
{
    for (size_t i = 0; i < len; i++) {
        crc ^= (uint16_t)data[i] << 8;
        for (int b = 0; b < 8; b++)
            crc = (crc & 0x8000) ? (uint16_t)((crc << 1) ^ 0x1021) : (uint16_t)(crc << 1);
    }
    return crc;
}

static void send_mcbl(const identity_t *id, uint8_t cmd, const uint8_t *payload, int len)
{
    uint8_t raw[64], f[140];
    int n = 0, m = 0;
    raw[n++] = cmd;
    memcpy(raw + n, payload, len);
    n += len;
    uint16_t crc = crc16_xmodem(0, raw, n);
    raw[n++] = crc & 0xFF;
    raw[n++] = crc >> 8;
    f[m++] = 0x01;
    for (int i = 0; i < n; i++) {
        if (raw[i] == 0x01 || raw[i] == 0x04 || raw[i] == 0x10)
            f[m++] = 0x10;
        f[m++] = raw[i];
    }
    f[m++] = 0x04;
    queue_input(id->devpath, f, m, id->report_len);
}

static void program_record(devstate_t *s, devfile_t *d, const uint8_t *rec, int len)
{
    if (len < 5 || len != rec[0] + 5)
        return;
    uint32_t address = (rec[1] << 8) | rec[2];
    switch (rec[3]) {
    case 0: /* data; fault=page0: the first flash page is left as it is */
        for (int i = 0; i < rec[0]; i++) {
            uint32_t offset = s->upper + address + i - FLASH_PHY_BASE;
            if (offset < FLASH_SIZE && !(offset < FLASH_PAGE && strcmp(dev_get(d, "fault", ""), "page0") == 0))
                s->flash[offset] = rec[4 + i];
        }
        /* fault=crc: the device stores one byte wrong */
        if (strcmp(dev_get(d, "fault", ""), "crc") == 0 && s->upper + address - FLASH_PHY_BASE + 1 < FLASH_SIZE && rec[0] > 0)
            s->flash[s->upper + address - FLASH_PHY_BASE] ^= 0x5A;
        break;
    case 2: /* extended segment address */
        s->upper = (uint32_t)((rec[4] << 8) | rec[5]) << 4;
        break;
    case 4: /* extended linear address */
        s->upper = (uint32_t)((rec[4] << 8) | rec[5]) << 16;
        break;
    }
}

static void bootloader_request(devstate_t *s, devfile_t *d, const identity_t *id, const uint8_t *f, int len)
{
    uint8_t r[12];
    int boot[3], app[3];
    if (len < 3 || crc16_xmodem(0, f, len - 2) != (f[len - 2] | (f[len - 1] << 8)))
        return; /* a frame with a bad CRC is dropped */
    uint8_t cmd = f[0];
    const uint8_t *p = f + 1;
    int plen = len - 3;
    if (!s->flash) {
        s->flash = malloc(FLASH_SIZE);
        memset(s->flash, 0xFF, FLASH_SIZE);
    }
    parse_version(dev_get(d, "boot", "1.0.0"), boot);
    parse_version(dev_get(d, "app", "0.0.0"), app);
    int split_versions = strcmp(id->kind, "linkpodradio") == 0;

    switch (cmd) {
    case 1: /* boot version info */
        if (split_versions) {
            r[0] = (uint8_t)boot[0];
            r[1] = (uint8_t)boot[1];
            r[2] = (uint8_t)boot[2];
            send_mcbl(id, cmd, r, 3);
        } else {
            memset(r, 0, sizeof(r));
            put16(r + 2, (int)dev_get_int(d, "pcb", 1));
            put16(r + 4, (int)dev_get_int(d, "serial", 0));
            for (int i = 0; i < 3; i++) {
                r[6 + i] = (uint8_t)boot[i];
                r[9 + i] = (uint8_t)app[i];
            }
            send_mcbl(id, cmd, r, 12);
        }
        break;
    case 6: /* app version info, laid out as a boot version */
        r[0] = (uint8_t)app[0];
        r[1] = (uint8_t)app[1];
        r[2] = (uint8_t)app[2];
        send_mcbl(id, cmd, r, 3);
        break;
    case 2: /* erase */
        memset(s->flash, 0xFF, FLASH_SIZE);
        s->upper = 0;
        send_mcbl(id, cmd, NULL, 0);
        break;
    case 3: /* program one hex record */
        program_record(s, d, p, plen);
        send_mcbl(id, cmd, NULL, 0);
        break;
    case 4: { /* CRC over a flash range */
        if (plen < 8)
            return;
        uint32_t address = get32(p) - FLASH_VIRT_BASE, length = get32(p + 4);
        if (address > FLASH_SIZE || length > FLASH_SIZE - address)
            return;
        uint16_t crc = crc16_xmodem(0, s->flash + address, length);
        r[0] = crc & 0xFF;
        r[1] = crc >> 8;
        send_mcbl(id, cmd, r, 2);
        break;
    }
    case 5: { /* jump to the application */
        char version[32];
        send_mcbl(id, cmd, NULL, 0);
        if (find_version(s->flash, FLASH_SIZE, version, sizeof(version)))
            dev_set(d, "app", version);
        /* fault=noreturn: the application never comes up */
        reenumerate(d, strcmp(dev_get(d, "fault", ""), "noreturn") == 0 ? "off" : "app");
        break;
    }
    }
}

/* ================================================================ ASCII-hex frames (GykoPro) */

static int hexval(char c)
{
    if (c >= '0' && c <= '9')
        return c - '0';
    if (c >= 'A' && c <= 'F')
        return c - 'A' + 10;
    if (c >= 'a' && c <= 'f')
        return c - 'a' + 10;
    return -1;
}

/* A reply frame "!LLLLCCCC<payload>SS\r"; while streaming it is preceded by a 0x00 byte. */
void send_hex(devfile_t *d, const identity_t *id, uint16_t cmd, const uint8_t *payload, int len)
{
    char f[MAX_FRAME];
    int n = 0;
    int prefix = dev_get_int(d, "streaming", 0) != 0;
    if (prefix)
        f[n++] = 0;
    int start = n;
    n += sprintf(f + n, "!%04X%04X", 12 + 2 * len, cmd);
    for (int i = 0; i < len; i++)
        n += sprintf(f + n, "%02X", payload[i]);
    uint8_t sum = 0;
    for (int i = start; i < n; i++)
        sum += (uint8_t)f[i];
    n += sprintf(f + n, "%02X\r", sum);
    queue_input(id->devpath, (uint8_t *)f, n, id->report_len);
}

void send_hex_error(devfile_t *d, const identity_t *id, uint16_t cmd, uint8_t code)
{
    uint8_t p[3] = { cmd >> 8, cmd & 0xFF, code };
    send_hex(d, id, 0x0001, p, 3);
}

void md5(const uint8_t *data, size_t len, uint8_t out[16]);

static void gykopro_fw_request(devstate_t *s, devfile_t *d, const identity_t *id, uint16_t cmd, const uint8_t *p, int len)
{
    uint8_t r[32];
    switch (cmd) {
    case 0x0009: { /* HW/SW information, big-endian fields */
        uint8_t le[22];
        int n = hwsw_info(d, id, le);
        r[0] = le[3];
        r[1] = le[2];
        r[2] = le[1];
        r[3] = le[0];
        r[4] = le[5];
        r[5] = le[4];
        r[6] = le[7];
        r[7] = le[6];
        memcpy(r + 8, le + 8, n - 8);
        send_hex(d, id, cmd, r, n);
        return;
    }
    case 0x4001: /* start firmware update: length, MD5 */
        if (len < 20) {
            send_hex_error(d, id, cmd, 4);
            return;
        }
        s->fw_expected = ((uint32_t)p[0] << 24) | (p[1] << 16) | (p[2] << 8) | p[3];
        memcpy(s->fw_md5, p + 4, 16);
        free(s->fw_data);
        s->fw_data = malloc(s->fw_expected ? s->fw_expected : 1);
        s->fw_received = 0;
        s->fw_done = 0;
        send_hex(d, id, cmd, NULL, 0);
        return;
    case 0x4003: { /* firmware data; bytes past the announced length are not part of the image */
        if (!s->fw_data || s->fw_done) {
            send_hex_error(d, id, cmd, 6);
            return;
        }
        uint32_t take = (uint32_t)len;
        if (take > s->fw_expected - s->fw_received)
            take = s->fw_expected - s->fw_received;
        memcpy(s->fw_data + s->fw_received, p, take);
        /* fault=md5: the image is damaged on its way to the flash */
        if (take > 0 && strcmp(dev_get(d, "fault", ""), "md5") == 0)
            s->fw_data[s->fw_received] ^= 0xFF;
        s->fw_received += take;
        r[0] = 1; /* continue */
        if (s->fw_received == s->fw_expected) {
            uint8_t digest[16];
            md5(s->fw_data, s->fw_expected, digest);
            s->fw_done = memcmp(digest, s->fw_md5, 16) == 0;
            r[0] = s->fw_done ? 2 : 3;
        }
        send_hex(d, id, cmd, r, 1);
        return;
    }
    case 0x4005: { /* confirm: the device restarts with the new image */
        char version[32];
        if (!s->fw_done) {
            send_hex_error(d, id, cmd, 6);
            return;
        }
        send_hex(d, id, cmd, NULL, 0);
        if (find_version(s->fw_data, s->fw_received, version, sizeof(version)))
            dev_set(d, "app", version);
        free(s->fw_data);
        s->fw_data = NULL;
        s->fw_done = 0;
        dev_save(d);
        return;
    }
    }
    gykopro_request(d, id, cmd, p, len);
}

static void hex_frame(devstate_t *s, devfile_t *d, const identity_t *id, const char *f, int len)
{
    uint8_t payload[300];
    int plen = (len - 12) / 2;
    uint8_t sum = 0;
    for (int i = 0; i < len - 3; i++)
        sum += (uint8_t)f[i];
    int cs = hexval(f[len - 3]) * 16 + hexval(f[len - 2]);
    if (cs != sum)
        return;
    uint16_t cmd = 0;
    for (int i = 5; i < 9; i++)
        cmd = (uint16_t)(cmd * 16 + hexval(f[i]));
    for (int i = 0; i < plen; i++)
        payload[i] = (uint8_t)(hexval(f[9 + 2 * i]) * 16 + hexval(f[10 + 2 * i]));
    gykopro_fw_request(s, d, id, cmd, payload, plen);
}

/* ================================================================ input stream */

void device_output(devfile_t *d, const identity_t *id, const uint8_t *data, int len)
{
    devstate_t *s = state_of(d);
    int boot = strcmp(dev_get(d, "mode", "app"), "boot") == 0;
    int hex = strcmp(id->kind, "gykopro") == 0;

    for (int i = 0; i < len; i++) {
        uint8_t b = data[i];
        if (boot) {
            /* SOH starts a frame, EOT ends it, DLE makes the next byte data */
            if (s->escaped) {
                s->escaped = 0;
                if (s->frame_len > 0 && s->frame_len < MAX_FRAME)
                    s->frame[s->frame_len++] = b;
            } else if (b == 0x10) {
                s->escaped = 1;
            } else if (b == 0x01) {
                s->frame_len = 1;
            } else if (b == 0x04) {
                if (s->frame_len > 0)
                    bootloader_request(s, d, id, s->frame + 1, s->frame_len - 1);
                s->frame_len = 0;
            } else if (s->frame_len > 0 && s->frame_len < MAX_FRAME) {
                s->frame[s->frame_len++] = b;
            }
        } else if (hex) {
            if (b == '$') {
                s->frame_len = 0;
            } else if (s->frame_len == 0) {
                continue;
            }
            if (s->frame_len < MAX_FRAME)
                s->frame[s->frame_len++] = b;
            if (s->frame_len >= 5) {
                int want = 0;
                for (int k = 1; k < 5; k++)
                    want = want * 16 + hexval((char)s->frame[k]);
                if (want < 12 || want >= MAX_FRAME) {
                    s->frame_len = 0;
                } else if (s->frame_len == want) {
                    if (s->frame[want - 1] == '\r')
                        hex_frame(s, d, id, (const char *)s->frame, want);
                    s->frame_len = 0;
                }
            }
        } else {
            if (s->frame_len == 0 && b != '$')
                continue;
            s->frame[s->frame_len++] = b;
            if (s->frame_len >= 2 && (s->frame[1] < 5 || s->frame[1] > 64)) {
                s->frame_len = 0;
            } else if (s->frame_len >= 5 && s->frame_len == s->frame[1]) {
                uint8_t sum = 0;
                for (int k = 0; k < s->frame_len - 1; k++)
                    sum += s->frame[k];
                if ((sum & 0x7F) == s->frame[s->frame_len - 1])
                    binary_request(s, d, id, (uint16_t)(s->frame[2] | (s->frame[3] << 8)), s->frame + 4, s->frame_len - 5);
                s->frame_len = 0;
            }
        }
    }
}
