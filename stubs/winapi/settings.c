/*
 * Stand-in for the settings messages of the binary protocol (little-endian): the base protocol's
 * short HW/SW information, serial number, battery info and charge cycles (every binary kind);
 * battery supply info of HiLink, HiSens, HiSmart, and of the Light kinds in the layout of the
 * library's "Witty" messages; HiSmart's beacon info ("power" index, "group", "bib", "round").
 * Also the battery values that the binary and the GykoPro protocol share, kept in the device
 * file: voltage (mV), current (mA), capacity and remaining (mAh), temp (tenths of a degree),
 * cycles, discharge. Commands it does not know are answered with the command error.
 */
#include "standin.h"
#include <string.h>

#define ERR_LENGTH 0x02

void battery_values(const devfile_t *d, int v[7])
{
    v[0] = (int)dev_get_int(d, "voltage", 3900);
    v[1] = (int)dev_get_int(d, "current", 0);
    v[2] = (int)dev_get_int(d, "capacity", 1000);
    v[3] = (int)dev_get_int(d, "remaining", 750);
    v[4] = v[2] > 0 ? v[3] * 100 / v[2] : 0;
    v[5] = (int)dev_get_int(d, "temp", 250);
    v[6] = (int)dev_get_int(d, "cycles", 0);
}

/* A supply rail regulated down from the battery, 100 mV below it when the battery runs low. */
int battery_rail(int voltage, int nominal)
{
    return voltage - 100 < nominal ? voltage - 100 : nominal;
}

int battery_set(devfile_t *d, uint32_t flags, int cycles, int discharge)
{
    if (((flags >> 30) && cycles > 32767) || ((flags & 0x20000000u) && discharge > 1))
        return ERR_PARAMETER;
    if (flags >> 30)
        dev_set_int(d, "cycles", cycles);
    if (flags & 0x20000000u)
        dev_set_int(d, "discharge", discharge);
    dev_save(d);
    return 0;
}

static int le16(const uint8_t *p)
{
    return p[0] | (p[1] << 8);
}

static void reply_set(const identity_t *id, uint16_t cmd, int err)
{
    if (err)
        send_binary_error(id, cmd, (uint8_t)err);
    else
        send_binary(id, cmd, NULL, 0);
}

void settings_request(devfile_t *d, const identity_t *id, uint16_t cmd, const uint8_t *p, int len)
{
    int hi = strcmp(id->kind, "hilink") == 0 || strcmp(id->kind, "hisens") == 0;
    int hismart = strcmp(id->kind, "hismart") == 0;
    int light = strcmp(id->kind, "hilink_light") == 0 || strcmp(id->kind, "hisens_light") == 0;
    int supply = (cmd == 0x2006 || cmd == 0x2007) && (hi || hismart || light);
    int beacon = (cmd == 0x2004 || cmd == 0x2005) && hismart;
    int need = cmd == 0x0005 || cmd == 0x0007 ? 2 : cmd == 0x2007 && supply ? 7 : cmd == 0x2005 && beacon ? 10 : 0;
    uint8_t r[59];
    int v[7];
    memset(r, 0, sizeof(r));
    battery_values(d, v);

    if (len < need) {
        send_binary_error(id, cmd, ERR_LENGTH);
        return;
    }
    switch (cmd) {
    case 0x0002: { /* HW/SW information: flags, circuit code, serial number, boot and app version */
        int b[6];
        parse_version(dev_get(d, "boot", "1.0.0"), b);
        parse_version(dev_get(d, "app", "1.0.0"), b + 3);
        put32(r, 0xFFC00000u);
        put16(r + 4, (int)dev_get_int(d, "circuit", 1));
        put16(r + 6, (int)dev_get_int(d, "serial", 0));
        for (int i = 0; i < 6; i++)
            r[8 + i] = (uint8_t)b[i];
        send_binary(id, cmd, r, 14);
        return;
    }
    case 0x0005: /* serial number */
        dev_set_int(d, "serial", le16(p));
        dev_save(d);
        send_binary(id, cmd, NULL, 0);
        return;
    case 0x0006: /* battery info: 16 flag bits, seven values */
        put16(r, 0xFE00);
        for (int i = 0; i < 7; i++)
            put16(r + 2 + 2 * i, v[i]);
        send_binary(id, cmd, r, 16);
        return;
    case 0x0007: /* charge cycles */
        reply_set(id, cmd, battery_set(d, 0xC0000000u, le16(p), 0));
        return;
    }
    if (supply && cmd == 0x2006) {
        /* flags, seven values, supply rails (HiLink/HiSens 1V8 3V3 5V0, HiSmart 3V1, Light one),
         * full discharge at 25 (Light: at 20, right after its rail) */
        put32(r, hi ? 0xFFFFF800u : 0xFFFF8000u);
        for (int i = 0; i < 7; i++)
            put16(r + 4 + 2 * i, v[i]);
        put16(r + 18, battery_rail(v[0], hi ? 1800 : hismart ? 3100 : 3300));
        if (hi) {
            put16(r + 20, battery_rail(v[0], 3300));
            put16(r + 22, 5000); /* USB bus */
        }
        r[light ? 20 : 25] = (uint8_t)dev_get_int(d, "discharge", 0);
        send_binary(id, cmd, r, light ? 21 : 36);
        return;
    }
    if (supply) { /* flags, charge cycles, full discharge */
        reply_set(id, cmd, battery_set(d, get32(p), le16(p + 4), p[6]));
        return;
    }
    if (beacon && cmd == 0x2004) {
        /* flags, radio power, address type (random static), address from the serial number, group,
         * bib number, round counter */
        int serial = (int)dev_get_int(d, "serial", 0);
        put32(r, 0xFFF80000u);
        r[4] = (uint8_t)dev_get_int(d, "power", 6);
        r[5] = 1;
        put16(r + 6, serial);
        r[11] = 0xC0;
        r[12] = (uint8_t)dev_get_int(d, "group", 0);
        put16(r + 13, (int)dev_get_int(d, "bib", 0));
        put16(r + 15, (int)dev_get_int(d, "round", 0));
        send_binary(id, cmd, r, 36);
        return;
    }
    if (beacon) { /* flags: power, group, bib number, round counter */
        uint32_t flags = get32(p);
        if ((flags & 0x80000000u) && p[4] > 13) {
            send_binary_error(id, cmd, ERR_PARAMETER);
            return;
        }
        if (flags & 0x80000000u)
            dev_set_int(d, "power", p[4]);
        if (flags & 0x40000000u)
            dev_set_int(d, "group", p[5]);
        if (flags & 0x30000000u)
            dev_set_int(d, "bib", le16(p + 6));
        if (flags & 0x0C000000u)
            dev_set_int(d, "round", le16(p + 8));
        dev_save(d);
        send_binary(id, cmd, NULL, 0);
        return;
    }
    send_binary_error(id, cmd, ERR_CMD_INVALID);
}
