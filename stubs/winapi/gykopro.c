/*
 * Stand-in for the GykoPro application's sensor commands (ASCII-hex frames, values big-endian):
 * output mode, sensor settings, self-test, battery supply info, and the sensor stream, sent by
 * device_tick while the device file says streaming=1: frames of 0x00, 0x80, a 3-byte
 * little-endian timestamp in ms, then the float parts (acceleration in g, rotation rate in
 * degrees/s, quaternion x y z w; raw counts with RAW_VALUES) that the output mode enables. The
 * device lies level and turns about z at "spin" degrees/s; settings, battery values and the
 * rest readings ("accel" in mg, "gyro" in millidegrees/s) live in the device file. Commands it
 * does not know are answered with the command error.
 */
#include "standin.h"
#include <math.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define LENGTH_ERROR 2
#define STATE_ERROR 6
#define SELFTEST_MS 300

typedef struct stream {
    char file[PATH_MAX];
    int running;
    long t0, sent;
    uint32_t last;
    long selftest_t0;
    struct stream *next;
} stream_t;

static stream_t *g_streams;

static stream_t *stream_of(const devfile_t *d)
{
    for (stream_t *s = g_streams; s; s = s->next)
        if (strcmp(s->file, d->path) == 0)
            return s;
    stream_t *s = calloc(1, sizeof(stream_t));
    snprintf(s->file, sizeof(s->file), "%s", d->path);
    s->next = g_streams;
    g_streams = s;
    return s;
}

static int be16(const uint8_t *p)
{
    return (p[0] << 8) | p[1];
}

static uint8_t *put_be16(uint8_t *p, int v)
{
    p[0] = (v >> 8) & 0xFF;
    p[1] = v & 0xFF;
    return p + 2;
}

static uint8_t *put_be32(uint8_t *p, uint32_t v)
{
    return put_be16(put_be16(p, v >> 16), v & 0xFFFF);
}

static int one_of(long v, const long *set)
{
    for (; *set; set++)
        if (*set == v)
            return 1;
    return 0;
}

static const char *setting_keys[6] = { "freq", "downsampling", "accrange", "gyrorange", "cutoff", "threshold" };
static const long setting_defaults[6] = { 100, 1, 4, 500, 0, 0 };

static long setting(const devfile_t *d, int i)
{
    return dev_get_int(d, setting_keys[i], setting_defaults[i]);
}

static long rate_hz(const devfile_t *d)
{
    long r = setting(d, 0) / (setting(d, 1) > 0 ? setting(d, 1) : 1);
    return r > 0 ? r : 1;
}

static void triple(const devfile_t *d, const char *key, const char *def, double out[3])
{
    out[0] = out[1] = out[2] = 0;
    sscanf(dev_get(d, key, def), "%lf,%lf,%lf", &out[0], &out[1], &out[2]);
}

/* Rest readings: acceleration in g, rotation rate in degrees/s (spin included). */
static void rest(const devfile_t *d, double acc[3], double gyro[3])
{
    triple(d, "accel", "0,0,1000", acc);
    triple(d, "gyro", "0,0,0", gyro);
    for (int i = 0; i < 3; i++) {
        acc[i] /= 1000;
        gyro[i] /= 1000;
    }
    gyro[2] += atof(dev_get(d, "spin", "0"));
}

static int add_floats(uint8_t *p, const double *v, int n)
{
    for (int i = 0; i < n; i++) {
        float f = (float)v[i];
        memcpy(p + 4 * i, &f, 4);
    }
    return 4 * n;
}

static int sample_frame(const devfile_t *d, uint32_t ts, uint8_t *f)
{
    int mode = (int)dev_get_int(d, "output", 1), n = 0;
    double acc[3], gyro[3];
    rest(d, acc, gyro);
    if (mode & 0x80)
        for (int i = 0; i < 3; i++) {
            acc[i] *= 32768.0 / setting(d, 2);
            gyro[i] *= 32768.0 / setting(d, 3);
        }
    double half = atof(dev_get(d, "spin", "0")) * ts / 1000.0 * M_PI / 360.0;
    double quat[4] = { 0, 0, sin(half), cos(half) };
    f[n++] = 0x00;
    f[n++] = 0x80;
    f[n++] = ts & 0xFF;
    f[n++] = (ts >> 8) & 0xFF;
    f[n++] = (ts >> 16) & 0xFF;
    if (mode & 1)
        n += add_floats(f + n, acc, 3);
    if (mode & 2)
        n += add_floats(f + n, gyro, 3);
    if (mode & 4)
        n += add_floats(f + n, quat, 4);
    return n;
}

static int thousandths(double v)
{
    return (int)lround(fmax(-32768, fmin(32767, v * 1000)));
}

/* Self-test: the rest readings as offsets, noise RMS from the noise density over the bandwidth
 * (cut-off frequency, or half the sampling frequency). All in thousandths. */
static int selftest_result(const devfile_t *d, uint8_t *r)
{
    double acc[3], gyro[3];
    rest(d, acc, gyro);
    double bw = setting(d, 0) / 2.0;
    if (setting(d, 4) > 0 && setting(d, 4) < bw)
        bw = (double)setting(d, 4);
    int acc_rms = (int)lround(0.15 * sqrt(bw)), gyro_rms = (int)lround(7.0 * sqrt(bw));
    const char *fault = dev_get(d, "fault", "");
    uint8_t *p = r + 1;
    r[0] = (strcmp(fault, "acc") != 0 ? 1 : 0) | (strcmp(fault, "gyro") != 0 ? 2 : 0);
    for (int i = 0; i < 3; i++)
        p = put_be16(p, thousandths(acc[i]));
    for (int i = 0; i < 3; i++)
        p = put_be16(p, thousandths(gyro[i]));
    for (int i = 0; i < 3; i++)
        p = put_be16(p, acc_rms);
    for (int i = 0; i < 3; i++)
        p = put_be16(p, gyro_rms);
    return (int)(p - r);
}

void gykopro_request(devfile_t *d, const identity_t *id, uint16_t cmd, const uint8_t *p, int len)
{
    static const long freqs[] = { 25, 50, 100, 200, 400, 800, 1600, 0 };
    static const long accs[] = { 2, 4, 8, 16, 0 };
    static const long gyros[] = { 125, 250, 500, 1000, 2000, 0 };
    stream_t *s = stream_of(d);
    int streaming = dev_get_int(d, "streaming", 0) != 0;
    int need = cmd == 0x3001 ? 15 : cmd == 0x3005 || cmd == 0x3006 ? 2 : 0;
    uint8_t r[32], *q = r;
    memset(r, 0, sizeof(r));

    if (len < need) {
        send_hex_error(d, id, cmd, LENGTH_ERROR);
        return;
    }
    switch (cmd) {
    case 0x3000: /* sensor settings */
        q = put_be32(q, 0xFFF00000u);
        q = put_be16(q, (int)setting(d, 0));
        q = put_be16(q, (int)setting(d, 1));
        *q++ = (uint8_t)setting(d, 2);
        q = put_be16(q, (int)setting(d, 3));
        q = put_be16(q, (int)setting(d, 4));
        q = put_be16(q, (int)setting(d, 5));
        send_hex(d, id, cmd, r, 25);
        return;
    case 0x3001: { /* set sensor settings: 4-byte flags, two bits a field */
        uint32_t flags = ((uint32_t)be16(p) << 16) | be16(p + 2);
        long v[6] = { be16(p + 4), be16(p + 6), p[8], be16(p + 9), be16(p + 11), be16(p + 13) };
        if (streaming) {
            send_hex_error(d, id, cmd, STATE_ERROR);
            return;
        }
        if (((flags >> 30) & 3 && !one_of(v[0], freqs)) || ((flags >> 28) & 3 && v[1] < 1) ||
            ((flags >> 26) & 3 && !one_of(v[2], accs)) || ((flags >> 24) & 3 && !one_of(v[3], gyros))) {
            send_hex_error(d, id, cmd, ERR_PARAMETER);
            return;
        }
        for (int i = 0; i < 6; i++)
            if ((flags >> (30 - 2 * i)) & 3)
                dev_set_int(d, setting_keys[i], v[i]);
        dev_save(d);
        send_hex(d, id, cmd, NULL, 0);
        return;
    }
    case 0x3004: /* output mode, destination */
        r[0] = (uint8_t)dev_get_int(d, "output", 1);
        r[1] = (uint8_t)dev_get_int(d, "dest", 1);
        send_hex(d, id, cmd, r, 2);
        return;
    case 0x3005: /* may change while streaming; later samples follow it */
        if ((p[0] & ~0x87) || p[1] > 1) {
            send_hex_error(d, id, cmd, ERR_PARAMETER);
            return;
        }
        dev_set_int(d, "output", p[0]);
        dev_set_int(d, "dest", p[1]);
        dev_save(d);
        send_hex(d, id, cmd, NULL, 0);
        return;
    case 0x3006: /* start (again): immediately, get ready, synchronized; no partner to wait for */
        if (p[0] > 2) {
            send_hex_error(d, id, cmd, ERR_PARAMETER);
            return;
        }
        send_hex(d, id, cmd, NULL, 0);
        s->running = 1;
        s->t0 = now_ms();
        s->sent = 0;
        s->last = 0;
        dev_set_int(d, "streaming", 1);
        dev_save(d);
        return;
    case 0x3007: /* stop: timestamp of the last sample sent */
        put_be32(r, s->last);
        send_hex(d, id, cmd, r, 4);
        s->running = 0;
        dev_set_int(d, "streaming", 0);
        dev_save(d);
        return;
    case 0x2006: { /* battery supply info */
        int v[7];
        battery_values(d, v);
        q = put_be32(q, 0xFFFF8000u);
        for (int i = 0; i < 7; i++)
            q = put_be16(q, v[i]);
        q = put_be16(q, battery_rail(v[0], 3100));
        *q = (uint8_t)dev_get_int(d, "discharge", 0);
        send_hex(d, id, cmd, r, 25);
        return;
    }
    case 0x5000: /* start the self-test; the sensor must be still */
        if (streaming) {
            send_hex_error(d, id, cmd, STATE_ERROR);
            return;
        }
        s->selftest_t0 = now_ms();
        send_hex(d, id, cmd, NULL, 0);
        return;
    case 0x5001: /* self-test result, once a test has run its time */
        if (!s->selftest_t0 || now_ms() - s->selftest_t0 < SELFTEST_MS) {
            send_hex_error(d, id, cmd, STATE_ERROR);
            return;
        }
        send_hex(d, id, cmd, r, selftest_result(d, r));
        return;
    }
    send_hex_error(d, id, cmd, ERR_CMD_INVALID);
}

/* Sends the samples due since the start at the output rate (sampling frequency over
 * downsampling), as many whole frames to a report as fit; nothing while the output goes to
 * Bluetooth. */
void device_tick(devfile_t *d, const identity_t *id)
{
    if (strcmp(id->kind, "gykopro") != 0 || !dev_get_int(d, "streaming", 0) || dev_get_int(d, "dest", 1) != 1)
        return;
    stream_t *s = stream_of(d);
    if (!s->running) {
        s->running = 1;
        s->t0 = now_ms();
        s->sent = 0;
    }
    long rate = rate_hz(d), due = (now_ms() - s->t0) * rate / 1000;
    uint8_t report[268];
    int n = 0;
    while (s->sent < due) {
        uint8_t f[48];
        s->last = (uint32_t)((s->sent + 1) * 1000 / rate) & 0xFFFFFF;
        int len = sample_frame(d, s->last, f);
        if (n + len > id->report_len - 1) {
            queue_input(id->devpath, report, n, id->report_len);
            n = 0;
        }
        memcpy(report + n, f, len);
        n += len;
        s->sent++;
    }
    if (n > 0)
        queue_input(id->devpath, report, n, id->report_len);
}
