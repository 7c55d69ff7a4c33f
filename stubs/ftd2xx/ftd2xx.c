/* Stand-in for FTDI's D2XX driver (FTD2XX.dll) and the meters behind it: not FTDI's code, only
 * the FT_* calls that PelneNex makes. Its devices come from the environment, read once:
 *   FTD2XX_DEVICES="0001234=3500 Power Meter;0000042=USB <-> Serial"   (serial=description)
 * A device's location is its place in that list, from 1. Each device is a loopback plug: what
 * is written is read back, and a break reads back as 0x00.
 * Built into libFTD2XX.so, which Mono loads for [DllImport("FTD2XX.dll")]. */
#include <errno.h>
#include <pthread.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>

typedef uint32_t DWORD;
typedef int BOOL;
typedef void *HANDLE;
#define INVALID_HANDLE_VALUE ((HANDLE)(intptr_t)-1)

enum { FT_OK = 0, FT_DEVICE_NOT_FOUND = 2, FT_INVALID_PARAMETER = 6 };
#define FT_LIST_NUMBER_ONLY 0x80000000u
#define FT_LIST_BY_INDEX 0x40000000u
#define FT_OPEN_BY_SERIAL_NUMBER 1u
#define FT_OPEN_BY_DESCRIPTION 2u
#define FT_OPEN_BY_LOCATION 4u
#define SETBREAK 8u

typedef struct { DWORD ReadIntervalTimeout, ReadTotalTimeoutMultiplier, ReadTotalTimeoutConstant,
                 WriteTotalTimeoutMultiplier, WriteTotalTimeoutConstant; } COMMTIMEOUTS;

#define MAX_DEVICES 16
#define BUFFER_SIZE 4096

typedef struct {
    char serial[16], description[64];
    int open;
    COMMTIMEOUTS timeouts;
    unsigned char buffer[BUFFER_SIZE];
    DWORD count;
    pthread_cond_t arrived;
} device;

static device devices[MAX_DEVICES];
static DWORD device_count;
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static pthread_once_t once = PTHREAD_ONCE_INIT;

static void load_devices(void)
{
    const char *list = getenv("FTD2XX_DEVICES");
    char *copy = strdup(list ? list : ""), *rest = copy, *entry;
    while ((entry = strsep(&rest, ";")) && device_count < MAX_DEVICES) {
        char *description = strchr(entry, '=');
        if (!description)
            continue;
        *description++ = 0;
        device *d = &devices[device_count++];
        strncpy(d->serial, entry, sizeof d->serial - 1);
        strncpy(d->description, description, sizeof d->description - 1);
        pthread_condattr_t attr;
        pthread_condattr_init(&attr);
        pthread_condattr_setclock(&attr, CLOCK_MONOTONIC);
        pthread_cond_init(&d->arrived, &attr);
    }
    free(copy);
}

/* the open device behind a handle, with the lock held; NULL (and unlocked) for any other */
static device *locked(HANDLE h)
{
    intptr_t i = (intptr_t)h - 1;
    pthread_mutex_lock(&lock);
    if (i >= 0 && i < (intptr_t)device_count && devices[i].open)
        return &devices[i];
    pthread_mutex_unlock(&lock);
    return NULL;
}

static void put(device *d, const unsigned char *bytes, DWORD n)
{
    for (DWORD i = 0; i < n && d->count < BUFFER_SIZE; i++)
        d->buffer[d->count++] = bytes[i];
    pthread_cond_broadcast(&d->arrived);
}

int FT_ListDevices(void *pvArg1, void *pvArg2, DWORD dwFlags)
{
    pthread_once(&once, load_devices);
    if (dwFlags & FT_LIST_NUMBER_ONLY) {
        *(DWORD *)pvArg1 = device_count;
        return FT_OK;
    }
    if (!(dwFlags & FT_LIST_BY_INDEX))
        return FT_INVALID_PARAMETER;
    DWORD index = (DWORD)(uintptr_t)pvArg1; /* a 32-bit index in a pointer-sized slot */
    if (index >= device_count)
        return FT_DEVICE_NOT_FOUND;
    device *d = &devices[index];
    if (dwFlags & FT_OPEN_BY_LOCATION)
        *(DWORD *)pvArg2 = index + 1;
    else
        strcpy(pvArg2, dwFlags & FT_OPEN_BY_DESCRIPTION ? d->description : d->serial);
    return FT_OK;
}

HANDLE FT_W32_CreateFile(const char *lpFileName, DWORD dwDesiredAccess, DWORD dwShareMode, void *lpSecurityAttributes,
                         DWORD dwCreationDisposition, DWORD dwFlagsAndAttributes, HANDLE hTemplateFile)
{
    pthread_once(&once, load_devices);
    HANDLE h = INVALID_HANDLE_VALUE;
    pthread_mutex_lock(&lock);
    for (DWORD i = 0; i < device_count; i++) {
        device *d = &devices[i];
        const char *name = dwFlagsAndAttributes & FT_OPEN_BY_DESCRIPTION ? d->description : d->serial;
        if (strcmp(name, lpFileName) == 0 && !d->open) {
            d->open = 1;
            d->count = 0;
            memset(&d->timeouts, 0, sizeof d->timeouts);
            h = (HANDLE)(intptr_t)(i + 1);
            break;
        }
    }
    pthread_mutex_unlock(&lock);
    return h;
}

BOOL FT_W32_CloseHandle(HANDLE ftHandle)
{
    device *d = locked(ftHandle);
    if (!d)
        return 0;
    d->open = 0;
    pthread_cond_broadcast(&d->arrived); /* wakes a waiting read */
    pthread_mutex_unlock(&lock);
    return 1;
}

/* a loopback plug has no line settings to keep */
BOOL FT_W32_SetCommState(HANDLE ftHandle, void *lpDCB)
{
    device *d = locked(ftHandle);
    if (!d)
        return 0;
    pthread_mutex_unlock(&lock);
    return 1;
}

BOOL FT_W32_SetCommTimeouts(HANDLE ftHandle, COMMTIMEOUTS *lpCommTimeouts)
{
    device *d = locked(ftHandle);
    if (!d)
        return 0;
    d->timeouts = *lpCommTimeouts;
    pthread_mutex_unlock(&lock);
    return 1;
}

BOOL FT_W32_WriteFile(HANDLE ftHandle, const unsigned char *lpBuffer, DWORD nNumberOfBytesToWrite,
                      DWORD *lpNumberOfBytesWritten, void *lpOverlapped)
{
    device *d = locked(ftHandle);
    if (!d)
        return 0;
    put(d, lpBuffer, nNumberOfBytesToWrite);
    *lpNumberOfBytesWritten = nNumberOfBytesToWrite;
    pthread_mutex_unlock(&lock);
    return 1;
}

/* waits for the bytes asked for until the total read timeout (none when it is 0), then gives what is there */
BOOL FT_W32_ReadFile(HANDLE ftHandle, unsigned char *lpBuffer, DWORD nNumberOfBytesToRead,
                     DWORD *lpNumberOfBytesRead, void *lpOverlapped)
{
    device *d = locked(ftHandle);
    *lpNumberOfBytesRead = 0;
    if (!d)
        return 0;
    uint64_t ms = (uint64_t)d->timeouts.ReadTotalTimeoutMultiplier * nNumberOfBytesToRead +
                  d->timeouts.ReadTotalTimeoutConstant;
    struct timespec deadline;
    clock_gettime(CLOCK_MONOTONIC, &deadline);
    deadline.tv_sec += ms / 1000;
    deadline.tv_nsec += (ms % 1000) * 1000000;
    if (deadline.tv_nsec >= 1000000000) {
        deadline.tv_sec++;
        deadline.tv_nsec -= 1000000000;
    }
    int waited = 0;
    while (d->open && d->count < nNumberOfBytesToRead && waited != ETIMEDOUT)
        waited = ms ? pthread_cond_timedwait(&d->arrived, &lock, &deadline) : pthread_cond_wait(&d->arrived, &lock);
    if (!d->open) {
        pthread_mutex_unlock(&lock);
        return 0;
    }
    DWORD n = d->count < nNumberOfBytesToRead ? d->count : nNumberOfBytesToRead;
    memcpy(lpBuffer, d->buffer, n);
    memmove(d->buffer, d->buffer + n, d->count - n);
    d->count -= n;
    *lpNumberOfBytesRead = n;
    pthread_mutex_unlock(&lock);
    return 1;
}

BOOL FT_W32_EscapeCommFunction(HANDLE ftHandle, DWORD dwFunc)
{
    static const unsigned char line_break = 0;
    device *d = locked(ftHandle);
    if (!d)
        return 0;
    if (dwFunc == SETBREAK)
        put(d, &line_break, 1);
    pthread_mutex_unlock(&lock);
    return 1;
}
