/*
 * Stand-in for the settings messages of the binary protocol. Commands it does not know are
 * answered with the command error.
 */
#include "standin.h"

void settings_request(devfile_t *d, const identity_t *id, uint16_t cmd, const uint8_t *p, int len)
{
    send_binary_error(id, cmd, ERR_CMD_INVALID);
}
