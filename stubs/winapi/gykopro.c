/*
 * Stand-in for the GykoPro application's sensor commands. Commands it does not know are
 * answered with the command error.
 */
#include "standin.h"

void gykopro_request(devfile_t *d, const identity_t *id, uint16_t cmd, const uint8_t *p, int len)
{
    send_hex_error(d, id, cmd, 1);
}

void device_tick(devfile_t *d, const identity_t *id)
{
}
