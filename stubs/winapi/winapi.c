/*
 * Stand-in for the Windows device API: the setupapi, advapi32, hid, kernel32 and user32 exports
 * that the project's P/Invokes call, working on the device files of STANDIN_DEVICES.
 * Strings and buffers are laid out as the P/Invoke declarations marshal them; errors set errno
 * to the Win32 error code.
 */
#include "standin.h"
#include <errno.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>
#include <unistd.h>
#include <X11/Xlib.h>

typedef int BOOL;
#define TRUE 1
#define FALSE 0
#define INVALID_HANDLE ((void *)(intptr_t)-1)

pthread_mutex_t g_lock = PTHREAD_MUTEX_INITIALIZER;
static pthread_cond_t g_cond = PTHREAD_COND_INITIALIZER;

static const guid_t GUID_HID = { 0x4D1E55B2, 0xF16F, 0x11CF, { 0x88, 0xCB, 0x00, 0x11, 0x11, 0x00, 0x00, 0x30 } };
static const guid_t GUID_PORTS = { 0x4D36E978, 0xE325, 0x11CE, { 0xBF, 0xC1, 0x08, 0x00, 0x2B, 0xE1, 0x03, 0x18 } };
static const guid_t DEVPKEY_BUS_DESC = { 0x540b947e, 0x8b40, 0x45bc, { 0xa8, 0xa2, 0x6a, 0x0b, 0x89, 0x4c, 0xbd, 0xa2 } };
static const guid_t DEVPKEY_PARENT = { 0x4340a6c5, 0x93fa, 0x4706, { 0x97, 0x2c, 0x7b, 0x64, 0x80, 0x08, 0xa5, 0xa7 } };

#define MAX_DEVICES 64

static int fail(int code)
{
    errno = code;
    return FALSE;
}

/* ---------------------------------------------------------------- setupapi: device info sets */

#define SET_MAGIC 0x53455431
typedef struct {
    int magic;
    int count;
    identity_t ids[MAX_DEVICES];
} devset_t;

typedef struct {
    uint32_t cbSize;
    guid_t ClassGuid;
    uint32_t DevInst;
    uintptr_t Reserved;
} SP_DEVINFO_DATA;

typedef struct {
    uint32_t cbSize;
    guid_t InterfaceClassGuid;
    uint32_t Flags;
    uintptr_t Reserved;
} SP_DEVICE_INTERFACE_DATA;

typedef struct {
    guid_t fmtid;
    uint32_t pid;
} DEVPROPKEY;

BOOL SetupDiClassGuidsFromName(const char *name, guid_t *guids, uint32_t size, uint32_t *required)
{
    if (strcasecmp(name, "Ports") != 0) {
        *required = 0;
        return fail(ERROR_INVALID_PARAMETER);
    }
    *required = 1;
    if (size < 1)
        return fail(ERROR_INSUFFICIENT_BUFFER);
    guids[0] = GUID_PORTS;
    return TRUE;
}

void *SetupDiGetClassDevs(const guid_t *cls, const void *enumerator, void *hwnd, uint32_t flags)
{
    static char paths[MAX_DEVICES][PATH_MAX];
    devset_t *set = calloc(1, sizeof(devset_t));
    int want_hid = memcmp(cls, &GUID_HID, sizeof(guid_t)) == 0;
    set->magic = SET_MAGIC;
    pthread_mutex_lock(&g_lock);
    int n = dev_list(paths, MAX_DEVICES);
    for (int i = 0; i < n; i++) {
        devfile_t d;
        identity_t id;
        if (dev_load(paths[i], &d) && dev_identity(&d, &id) && id.is_hid == want_hid)
            set->ids[set->count++] = id;
    }
    pthread_mutex_unlock(&g_lock);
    return set;
}

BOOL SetupDiDestroyDeviceInfoList(devset_t *set)
{
    if (!set || set->magic != SET_MAGIC)
        return fail(ERROR_INVALID_HANDLE);
    set->magic = 0;
    free(set);
    return TRUE;
}

BOOL SetupDiEnumDeviceInfo(devset_t *set, uint32_t index, SP_DEVINFO_DATA *data)
{
    if (!set || set->magic != SET_MAGIC)
        return fail(ERROR_INVALID_HANDLE);
    if (index >= (uint32_t)set->count)
        return fail(ERROR_NO_MORE_ITEMS);
    data->ClassGuid = set->ids[index].is_hid ? GUID_HID : GUID_PORTS;
    data->DevInst = index;
    return TRUE;
}

BOOL SetupDiEnumDeviceInterfaces(devset_t *set, void *devinfo, const guid_t *cls, uint32_t index, SP_DEVICE_INTERFACE_DATA *data)
{
    if (!set || set->magic != SET_MAGIC)
        return fail(ERROR_INVALID_HANDLE);
    if (index >= (uint32_t)set->count)
        return fail(ERROR_NO_MORE_ITEMS);
    data->InterfaceClassGuid = *cls;
    data->Flags = 1;
    data->Reserved = index;
    return TRUE;
}

BOOL SetupDiGetDeviceInterfaceDetailW(devset_t *set, SP_DEVICE_INTERFACE_DATA *data, void *detail, uint32_t size, uint32_t *required, void *devinfo)
{
    if (!set || set->magic != SET_MAGIC || data->Reserved >= (uintptr_t)set->count)
        return fail(ERROR_INVALID_PARAMETER);
    const char *path = set->ids[data->Reserved].devpath;
    uint32_t need = 4 + 2 * (uint32_t)(strlen(path) + 1);
    if (required)
        *required = need;
    if (!detail || size < need)
        return fail(ERROR_INSUFFICIENT_BUFFER);
    utf8_to_utf16(path, (uint16_t *)((char *)detail + 4), (int)strlen(path) + 1);
    return TRUE;
}

/* Copies s as a NUL-terminated UTF-16 string; required counts the terminator. */
static BOOL put_wstring(const char *s, uint8_t *buffer, uint32_t size, uint32_t *required)
{
    uint32_t need = 2 * (uint32_t)(strlen(s) + 1);
    if (required)
        *required = need;
    if (!buffer || size < need)
        return fail(ERROR_INSUFFICIENT_BUFFER);
    uint16_t *w = (uint16_t *)buffer;
    for (size_t i = 0; i <= strlen(s); i++)
        w[i] = (unsigned char)s[i];
    return TRUE;
}

static const identity_t *port_of(devset_t *set, SP_DEVINFO_DATA *data)
{
    if (!set || set->magic != SET_MAGIC || data->DevInst >= (uint32_t)set->count)
        return NULL;
    return &set->ids[data->DevInst];
}

BOOL SetupDiGetDeviceRegistryProperty(devset_t *set, SP_DEVINFO_DATA *data, uint32_t property, uint32_t *type, uint8_t *buffer, uint32_t size, uint32_t *required)
{
    const identity_t *id = port_of(set, data);
    if (!id)
        return fail(ERROR_INVALID_PARAMETER);
    if (property != 0) /* SPDRP_DEVICEDESC */
        return fail(ERROR_INVALID_PARAMETER);
    *type = 1; /* REG_SZ */
    return put_wstring("USB Serial Device", buffer, size, required);
}

BOOL SetupDiGetDevicePropertyW(devset_t *set, SP_DEVINFO_DATA *data, const DEVPROPKEY *key, uint32_t *type, uint8_t *buffer, uint32_t size, uint32_t *required, uint32_t flags)
{
    const identity_t *id = port_of(set, data);
    if (!id)
        return fail(ERROR_INVALID_PARAMETER);
    *type = 0x12; /* DEVPROP_TYPE_STRING */
    if (memcmp(&key->fmtid, &DEVPKEY_BUS_DESC, sizeof(guid_t)) == 0 && key->pid == 4)
        return put_wstring(id->bus_description, buffer, size, required);
    if (memcmp(&key->fmtid, &DEVPKEY_PARENT, sizeof(guid_t)) == 0 && key->pid == 8)
        return put_wstring(id->parent, buffer, size, required);
    return fail(ERROR_NOT_FOUND);
}

/* ---------------------------------------------------------------- advapi32: port name key */

#define KEY_MAGIC 0x4B455931
typedef struct {
    int magic;
    char port[32];
} regkey_t;

void *SetupDiOpenDevRegKey(devset_t *set, SP_DEVINFO_DATA *data, uint32_t scope, uint32_t profile, uint32_t keytype, uint32_t sam)
{
    const identity_t *id = port_of(set, data);
    if (!id) {
        errno = ERROR_INVALID_PARAMETER;
        return INVALID_HANDLE;
    }
    regkey_t *key = calloc(1, sizeof(regkey_t));
    key->magic = KEY_MAGIC;
    snprintf(key->port, sizeof(key->port), "%s", id->port);
    return key;
}

int RegQueryValueExW(regkey_t *key, const uint16_t *name, int reserved, uint32_t *type, uint8_t *data, uint32_t *cb)
{
    char n[64];
    if (!key || key->magic != KEY_MAGIC)
        return ERROR_INVALID_HANDLE;
    utf16_to_utf8(name, n, sizeof(n));
    if (strcmp(n, "PortName") != 0)
        return ERROR_FILE_NOT_FOUND;
    *type = 1;
    uint32_t size = *cb;
    if (!put_wstring(key->port, data, size, cb))
        return 234; /* ERROR_MORE_DATA */
    return 0;
}

int RegCloseKey(regkey_t *key)
{
    if (!key || key->magic != KEY_MAGIC)
        return ERROR_INVALID_HANDLE;
    key->magic = 0;
    free(key);
    return 0;
}

/* ---------------------------------------------------------------- kernel32: HID handles */

#define MAX_REPORTS 4096
#define HANDLE_MAGIC 0x48414E44
typedef struct handle {
    int magic;
    char file[PATH_MAX];
    identity_t id;
    uint8_t *reports[MAX_REPORTS];
    int report_lens[MAX_REPORTS];
    int head, tail;
    int cancelled;
    struct handle *next;
} handle_t;

static handle_t *g_handles;

static handle_t *find_handle(void *h)
{
    for (handle_t *p = g_handles; p; p = p->next)
        if (p == h && p->magic == HANDLE_MAGIC)
            return p;
    return NULL;
}

/* True while the device file still shows the device under the identity it was opened with. */
static int still_present(handle_t *h, devfile_t *d)
{
    identity_t id;
    return dev_load(h->file, d) && dev_identity(d, &id) && id.is_hid && strcmp(id.devpath, h->id.devpath) == 0;
}

void queue_input(const char *devpath, const uint8_t *data, int len, int report_len)
{
    for (handle_t *h = g_handles; h; h = h->next) {
        if (strcmp(h->id.devpath, devpath) != 0)
            continue;
        int next = (h->tail + 1) % MAX_REPORTS;
        if (next == h->head)
            continue; /* queue full: the report is lost, as on a real device */
        uint8_t *r = calloc(1, report_len);
        memcpy(r + 1, data, len < report_len - 1 ? len : report_len - 1);
        h->reports[h->tail] = r;
        h->report_lens[h->tail] = report_len;
        h->tail = next;
    }
    pthread_cond_broadcast(&g_cond);
}

void *CreateFileW(const uint16_t *name, uint32_t access, uint32_t share, void *sa, uint32_t disposition, uint32_t flags, void *templ)
{
    static char paths[MAX_DEVICES][PATH_MAX];
    char path[512];
    utf16_to_utf8(name, path, sizeof(path));
    pthread_mutex_lock(&g_lock);
    int n = dev_list(paths, MAX_DEVICES);
    for (int i = 0; i < n; i++) {
        devfile_t d;
        identity_t id;
        if (dev_load(paths[i], &d) && dev_identity(&d, &id) && id.is_hid && strcasecmp(id.devpath, path) == 0) {
            handle_t *h = calloc(1, sizeof(handle_t));
            h->magic = HANDLE_MAGIC;
            snprintf(h->file, sizeof(h->file), "%s", paths[i]);
            h->id = id;
            h->next = g_handles;
            g_handles = h;
            pthread_mutex_unlock(&g_lock);
            return h;
        }
    }
    pthread_mutex_unlock(&g_lock);
    errno = ERROR_FILE_NOT_FOUND;
    return INVALID_HANDLE;
}

BOOL WriteFile(void *hv, const uint8_t *buffer, uint32_t count, uint32_t *written, void *overlapped)
{
    devfile_t d;
    pthread_mutex_lock(&g_lock);
    handle_t *h = find_handle(hv);
    if (!h) {
        pthread_mutex_unlock(&g_lock);
        return fail(ERROR_INVALID_HANDLE);
    }
    if (!still_present(h, &d)) {
        pthread_mutex_unlock(&g_lock);
        return fail(ERROR_DEVICE_NOT_CONNECTED);
    }
    /* Byte 0 is the report ID. */
    if (count > 1)
        device_output(&d, &h->id, buffer + 1, (int)count - 1);
    pthread_mutex_unlock(&g_lock);
    if (written)
        *written = count;
    return TRUE;
}

BOOL ReadFile(void *hv, uint8_t *buffer, uint32_t count, uint32_t *read, void *overlapped)
{
    devfile_t d;
    pthread_mutex_lock(&g_lock);
    handle_t *h = find_handle(hv);
    if (!h) {
        pthread_mutex_unlock(&g_lock);
        return fail(ERROR_INVALID_HANDLE);
    }
    for (;;) {
        if (h->head != h->tail) {
            int len = h->report_lens[h->head] < (int)count ? h->report_lens[h->head] : (int)count;
            memcpy(buffer, h->reports[h->head], len);
            free(h->reports[h->head]);
            h->head = (h->head + 1) % MAX_REPORTS;
            pthread_mutex_unlock(&g_lock);
            if (read)
                *read = len;
            return TRUE;
        }
        if (h->cancelled) {
            h->cancelled = 0;
            pthread_mutex_unlock(&g_lock);
            return fail(ERROR_OPERATION_ABORTED);
        }
        if (!still_present(h, &d)) {
            pthread_mutex_unlock(&g_lock);
            return fail(ERROR_DEVICE_NOT_CONNECTED);
        }
        device_tick(&d, &h->id);
        if (h->head != h->tail)
            continue;
        struct timespec ts;
        clock_gettime(CLOCK_REALTIME, &ts);
        ts.tv_nsec += 20 * 1000000L;
        if (ts.tv_nsec >= 1000000000L) {
            ts.tv_sec++;
            ts.tv_nsec -= 1000000000L;
        }
        pthread_cond_timedwait(&g_cond, &g_lock, &ts);
    }
}

BOOL CancelIoEx(void *hv, void *overlapped)
{
    pthread_mutex_lock(&g_lock);
    handle_t *h = find_handle(hv);
    if (h)
        h->cancelled = 1;
    pthread_cond_broadcast(&g_cond);
    pthread_mutex_unlock(&g_lock);
    return h ? TRUE : fail(ERROR_INVALID_HANDLE);
}

BOOL CloseHandle(void *hv)
{
    pthread_mutex_lock(&g_lock);
    for (handle_t **pp = &g_handles; *pp; pp = &(*pp)->next) {
        if (*pp == hv && (*pp)->magic == HANDLE_MAGIC) {
            handle_t *h = *pp;
            *pp = h->next;
            while (h->head != h->tail) {
                free(h->reports[h->head]);
                h->head = (h->head + 1) % MAX_REPORTS;
            }
            h->magic = 0;
            free(h);
            pthread_mutex_unlock(&g_lock);
            return TRUE;
        }
    }
    pthread_mutex_unlock(&g_lock);
    return fail(ERROR_INVALID_HANDLE);
}

/* ---------------------------------------------------------------- hid */

typedef struct {
    int Size;
    uint16_t VendorID, ProductID, VersionNumber;
} HIDD_ATTRIBUTES;

typedef struct {
    int magic;
    int in_len, out_len;
} preparsed_t;

void HidD_GetHidGuid(guid_t *guid)
{
    *guid = GUID_HID;
}

BOOL HidD_GetAttributes(void *hv, HIDD_ATTRIBUTES *attributes)
{
    pthread_mutex_lock(&g_lock);
    handle_t *h = find_handle(hv);
    if (h) {
        attributes->VendorID = h->id.vid;
        attributes->ProductID = h->id.pid;
        attributes->VersionNumber = 0x0100;
    }
    pthread_mutex_unlock(&g_lock);
    return h ? TRUE : fail(ERROR_INVALID_HANDLE);
}

BOOL HidD_GetProductString(void *hv, uint8_t *buffer, uint32_t length)
{
    char product[64];
    pthread_mutex_lock(&g_lock);
    handle_t *h = find_handle(hv);
    if (h)
        snprintf(product, sizeof(product), "%s", h->id.product);
    pthread_mutex_unlock(&g_lock);
    if (!h)
        return fail(ERROR_INVALID_HANDLE);
    return put_wstring(product, buffer, length, NULL);
}

BOOL HidD_GetPreparsedData(void *hv, preparsed_t **pp)
{
    pthread_mutex_lock(&g_lock);
    handle_t *h = find_handle(hv);
    if (h) {
        *pp = calloc(1, sizeof(preparsed_t));
        (*pp)->magic = HANDLE_MAGIC;
        (*pp)->in_len = h->id.report_len;
        (*pp)->out_len = h->id.report_len;
    }
    pthread_mutex_unlock(&g_lock);
    return h ? TRUE : fail(ERROR_INVALID_HANDLE);
}

BOOL HidD_FreePreparsedData(preparsed_t *pp)
{
    free(pp);
    return TRUE;
}

int HidP_GetCaps(preparsed_t *pp, uint16_t *caps)
{
    memset(caps, 0, 64);
    caps[0] = 1;      /* Usage */
    caps[1] = 0xFF00; /* UsagePage: vendor defined */
    caps[2] = (uint16_t)pp->in_len;
    caps[3] = (uint16_t)pp->out_len;
    return 0x00110000; /* HIDP_STATUS_SUCCESS */
}

/* ---------------------------------------------------------------- user32: device notification */

#define NOTIFY_MAGIC 0x4E4F5449
typedef struct {
    int magic;
    unsigned long window;
    volatile int stop;
    pthread_t thread;
} notify_t;

static int hid_paths(char out[][512], int max)
{
    static char paths[MAX_DEVICES][PATH_MAX];
    int count = 0;
    pthread_mutex_lock(&g_lock);
    int n = dev_list(paths, MAX_DEVICES);
    for (int i = 0; i < n && count < max; i++) {
        devfile_t d;
        identity_t id;
        if (dev_load(paths[i], &d) && dev_identity(&d, &id) && id.is_hid)
            snprintf(out[count++], 512, "%s", id.devpath);
    }
    pthread_mutex_unlock(&g_lock);
    return count;
}

static int contains(char set[][512], int n, const char *s)
{
    for (int i = 0; i < n; i++)
        if (strcmp(set[i], s) == 0)
            return 1;
    return 0;
}

/* Posts WM_DEVICECHANGE as Mono's X11 driver receives posted messages. */
static void post_device_change(Display *dpy, unsigned long window, long event)
{
    XEvent e;
    memset(&e, 0, sizeof(e));
    e.xclient.type = ClientMessage;
    e.xclient.display = dpy;
    e.xclient.window = window;
    e.xclient.message_type = XInternAtom(dpy, "_SWF_PostMessageAtom", False);
    e.xclient.format = 32;
    e.xclient.data.l[0] = (long)window;
    e.xclient.data.l[1] = 0x219;
    e.xclient.data.l[2] = event;
    e.xclient.data.l[3] = 0;
    XSendEvent(dpy, window, False, 0, &e);
    XFlush(dpy);
}

static void *notify_thread(void *arg)
{
    notify_t *nt = arg;
    static char before[MAX_DEVICES][512], now[MAX_DEVICES][512];
    int nbefore = hid_paths(before, MAX_DEVICES);
    Display *dpy = XOpenDisplay(NULL);
    while (!nt->stop) {
        usleep(200 * 1000);
        int nnow = hid_paths(now, MAX_DEVICES);
        int removed = 0, added = 0;
        for (int i = 0; i < nbefore; i++)
            removed |= !contains(now, nnow, before[i]);
        for (int i = 0; i < nnow; i++)
            added |= !contains(before, nbefore, now[i]);
        if (dpy && removed)
            post_device_change(dpy, nt->window, 0x8004); /* DBT_DEVICEREMOVECOMPLETE */
        if (dpy && added)
            post_device_change(dpy, nt->window, 0x8000); /* DBT_DEVICEARRIVAL */
        memcpy(before, now, sizeof(now));
        nbefore = nnow;
    }
    if (dpy)
        XCloseDisplay(dpy);
    return NULL;
}

void *RegisterDeviceNotification(void *recipient, void *filter, uint32_t flags)
{
    notify_t *nt = calloc(1, sizeof(notify_t));
    nt->magic = NOTIFY_MAGIC;
    nt->window = (unsigned long)(uintptr_t)recipient;
    pthread_create(&nt->thread, NULL, notify_thread, nt);
    return nt;
}

BOOL UnregisterDeviceNotification(notify_t *nt)
{
    if (!nt || nt->magic != NOTIFY_MAGIC)
        return fail(ERROR_INVALID_HANDLE);
    nt->stop = 1;
    pthread_join(nt->thread, NULL);
    nt->magic = 0;
    free(nt);
    return TRUE;
}
