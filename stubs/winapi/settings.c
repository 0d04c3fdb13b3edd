/*
 * Stand-in for the settings messages of the binary protocol, and the battery values that the
 * binary and the GykoPro protocol share, kept in the device file: voltage (mV), current (mA),
 * capacity and remaining (mAh), temp (tenths of a degree), cycles, discharge. Commands it does
 * not know are answered with the command error.
 */
#include "standin.h"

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

void settings_request(devfile_t *d, const identity_t *id, uint16_t cmd, const uint8_t *p, int len)
{
    send_binary_error(id, cmd, ERR_CMD_INVALID);
}
