/* Stands in for Windows hid.dll, setupapi.dll, kernel32.dll and user32.dll for HidLib under Mono
 * (HidLib/HidLib.dll.config maps those names to this library; real Windows keeps its DLLs).
 * It presents one HID device, VID 0x24D9, PID 0x09CE, 65-byte input and output reports, while the
 * instrument stand-in's frame socket (stubs/instrument/frame_front.py; 127.0.0.1, port in env
 * INSTRUMENT_FRAME_PORT) accepts connections. Opening the device path connects one link to that
 * socket; a written report goes out as a record (2-byte big-endian length, then the report without
 * its report-id byte) and each record that comes back is read as one input report (report id 0,
 * then the frame, zero padded). Overlapped reads complete in WaitForSingleObject on their event,
 * where Hid.cs waits for them. Strings are UTF-8 (CharSet.Auto under Mono). Device handles are
 * values from 0x7000 that Mono does not own: SafeFileHandle.Close never reaches CloseHandle here,
 * so a link stays open until the process ends.
 * Build: gcc -shared -fPIC -o stubs/usb/libwinstub.so stubs/usb/winstub.c
 */
#include <arpa/inet.h>
#include <poll.h>
#include <pthread.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <sys/socket.h>
#include <unistd.h>

#define REPORT_LENGTH 65
#define HANDLE_BASE 0x7000
#define MAX_LINKS 1024
#define GENERIC_READ 0x80000000u
#define WAIT_OBJECT_0 0
#define WAIT_TIMEOUT 0x102
#define ERROR_DEVICE_NOT_CONNECTED 1167
#define HIDP_STATUS_SUCCESS 0x00110000

typedef struct { uintptr_t Internal, InternalHigh; uint32_t Offset, OffsetHigh; intptr_t hEvent; } OVERLAPPED;
typedef struct { uint32_t cbSize; unsigned char InterfaceClassGuid[16]; uint32_t Flags; uintptr_t Reserved; } SP_DEVICE_INTERFACE_DATA;
typedef struct { uint32_t Size; uint16_t VendorID, ProductID, VersionNumber; } HIDD_ATTRIBUTES;
typedef struct {
    uint16_t Usage, UsagePage, InputReportByteLength, OutputReportByteLength, FeatureReportByteLength, Reserved[17];
    uint16_t NumberLinkCollectionNodes, NumberInputButtonCaps, NumberInputValueCaps, NumberInputDataIndices,
        NumberOutputButtonCaps, NumberOutputValueCaps, NumberOutputDataIndices, NumberFeatureButtonCaps,
        NumberFeatureValueCaps, NumberFeatureDataIndices;
} HIDP_CAPS;
typedef struct { uint32_t dbcc_size, dbcc_devicetype, dbcc_reserved; unsigned char dbcc_classguid[16]; } DEV_BROADCAST_DEVICEINTERFACE;

/* An event object; an overlapped read waits on it until WaitForSingleObject completes the read. */
typedef struct { int signaled, link, length; unsigned char *buffer; OVERLAPPED *overlapped; } EVENT;

/* {4D1E55B2-F16F-11CF-88CB-001111000030}, the HID device interface class */
static const unsigned char hid_guid[16] = { 0xB2, 0x55, 0x1E, 0x4D, 0x6F, 0xF1, 0xCF, 0x11,
                                            0x88, 0xCB, 0x00, 0x11, 0x11, 0x00, 0x00, 0x30 };
static const char device_path[] = "\\\\?\\hid#vid_24d9&pid_09ce#7&1d0b3f2a&0&0000#{4d1e55b2-f16f-11cf-88cb-001111000030}";

static int links[MAX_LINKS];          /* socket of each link */
static EVENT *pending[MAX_LINKS];     /* the event of each link's pending read */
static int link_count;
static __thread int opening = -1;     /* the link this thread opened last; its read and write handles follow */
static pthread_mutex_t mutex = PTHREAD_MUTEX_INITIALIZER;

static int connect_unit(void)
{
    const char *port = getenv("INSTRUMENT_FRAME_PORT");
    struct sockaddr_in address = { .sin_family = AF_INET, .sin_port = htons(port ? atoi(port) : 0),
                                   .sin_addr.s_addr = htonl(INADDR_LOOPBACK) };
    int fd = socket(AF_INET, SOCK_STREAM, 0);
    if (!address.sin_port || connect(fd, (struct sockaddr *)&address, sizeof address) != 0) {
        close(fd);
        return -1;
    }
    return fd;
}

static int link_of(intptr_t handle)
{
    return handle >= HANDLE_BASE && handle < HANDLE_BASE + 4 * link_count ? (int)(handle - HANDLE_BASE) / 4 : -1;
}

/* Reads one record into buffer as an input report; -1 when the link is closed. */
static int read_record(int fd, unsigned char *buffer, int length)
{
    unsigned char header[2], frame[65535];
    if (recv(fd, header, 2, MSG_WAITALL) != 2)
        return -1;
    int n = header[0] << 8 | header[1];
    if (n && recv(fd, frame, n, MSG_WAITALL) != n)
        return -1;
    memset(buffer, 0, length);
    memcpy(buffer + 1, frame, n < length - 1 ? n : length - 1);
    return length;
}

/* ---- kernel32 ---- */

intptr_t CreateFile(const char *name, uint32_t access, int share, void *security, int disposition, int flags, int template)
{
    if (strcmp(name, device_path) != 0)
        return -1;
    if (access != 0)
        return opening < 0 ? -1 : HANDLE_BASE + 4 * opening + ((access & GENERIC_READ) ? 1 : 2);
    int fd = connect_unit();
    if (fd < 0)
        return -1;
    pthread_mutex_lock(&mutex);
    if (link_count < MAX_LINKS) {
        links[link_count] = fd;
        opening = link_count++;
    } else {
        close(fd);
        fd = -1;
    }
    pthread_mutex_unlock(&mutex);
    return fd < 0 ? -1 : HANDLE_BASE + 4 * opening;
}

intptr_t CreateEvent(void *security, int manual_reset, int initial_state, const char *name)
{
    EVENT *event = calloc(1, sizeof(EVENT));
    event->signaled = initial_state;
    return (intptr_t)event;
}

int CloseHandle(intptr_t handle)
{
    if (handle < HANDLE_BASE + 4 * MAX_LINKS)
        return handle >= HANDLE_BASE;
    free((EVENT *)handle);
    return 1;
}

int WriteFile(intptr_t handle, const unsigned char *buffer, int length, int *written, OVERLAPPED *overlapped)
{
    unsigned char record[2 + 65535];
    int link = link_of(handle);
    if (link < 0 || length < 1 || length > 65536)
        return 0;
    record[0] = (length - 1) >> 8;
    record[1] = (length - 1) & 0xFF;
    memcpy(record + 2, buffer + 1, length - 1);
    if (send(links[link], record, length + 1, MSG_NOSIGNAL) != length + 1)
        return 0;
    *written = length;
    overlapped->Internal = 0;
    overlapped->InternalHigh = length;
    return 1;
}

/* Always pending: the read completes when its event is waited on and a record arrives. */
int ReadFile(intptr_t handle, unsigned char *buffer, int length, int *read, OVERLAPPED *overlapped)
{
    int link = link_of(handle);
    if (link < 0)
        return 0;
    EVENT *event = (EVENT *)overlapped->hEvent;
    event->link = link;
    event->buffer = buffer;
    event->length = length;
    event->overlapped = overlapped;
    pending[link] = event;
    return 0;
}

int WaitForSingleObject(intptr_t handle, int milliseconds)
{
    EVENT *event = (EVENT *)handle;
    if (event->signaled) {
        event->signaled = 0;
        return WAIT_OBJECT_0;
    }
    if (!event->overlapped) {
        usleep(milliseconds * 1000);
        return WAIT_TIMEOUT;
    }
    struct pollfd p = { .fd = links[event->link], .events = POLLIN };
    if (poll(&p, 1, milliseconds) == 0)
        return WAIT_TIMEOUT;
    int n = read_record(p.fd, event->buffer, event->length);
    event->overlapped->Internal = n < 0 ? ERROR_DEVICE_NOT_CONNECTED : 0;
    event->overlapped->InternalHigh = n < 0 ? 0 : n;
    event->overlapped = NULL;
    pending[event->link] = NULL;
    return WAIT_OBJECT_0;
}

int GetOverlappedResult(intptr_t handle, OVERLAPPED *overlapped, int *transferred, int wait)
{
    *transferred = (int)overlapped->InternalHigh;
    return overlapped->Internal == 0;
}

int CancelIo(intptr_t handle)
{
    int link = link_of(handle);
    if (link < 0)
        return 0;
    if (pending[link])
        pending[link]->overlapped = NULL;
    pending[link] = NULL;
    return 1;
}

/* ---- hid ---- */

void HidD_GetHidGuid(unsigned char *guid)
{
    memcpy(guid, hid_guid, 16);
}

int HidD_GetAttributes(intptr_t handle, HIDD_ATTRIBUTES *attributes)
{
    if (link_of(handle) < 0)
        return 0;
    attributes->VendorID = 0x24D9;
    attributes->ProductID = 0x09CE;
    attributes->VersionNumber = 0x0100;
    return 1;
}

/* The preparsed data holds the capabilities. */
int HidD_GetPreparsedData(intptr_t handle, HIDP_CAPS **preparsed)
{
    if (link_of(handle) < 0)
        return 0;
    *preparsed = calloc(1, sizeof(HIDP_CAPS));
    (*preparsed)->UsagePage = 0xFF00;
    (*preparsed)->Usage = 1;
    (*preparsed)->InputReportByteLength = REPORT_LENGTH;
    (*preparsed)->OutputReportByteLength = REPORT_LENGTH;
    (*preparsed)->NumberLinkCollectionNodes = 1;
    return 1;
}

int HidP_GetCaps(HIDP_CAPS *preparsed, HIDP_CAPS *capabilities)
{
    *capabilities = *preparsed;
    return HIDP_STATUS_SUCCESS;
}

int HidP_GetValueCaps(int report_type, void *value_caps, uint16_t *length, HIDP_CAPS *preparsed)
{
    *length = 0;
    return HIDP_STATUS_SUCCESS;
}

int HidD_FreePreparsedData(HIDP_CAPS *preparsed)
{
    free(preparsed);
    return 1;
}

/* Drops the reports that arrived before. */
int HidD_FlushQueue(intptr_t handle)
{
    unsigned char report[REPORT_LENGTH];
    int link = link_of(handle);
    if (link < 0)
        return 0;
    struct pollfd p = { .fd = links[link], .events = POLLIN };
    while (poll(&p, 1, 0) > 0 && read_record(p.fd, report, REPORT_LENGTH) > 0)
        ;
    return 1;
}

/* ---- setupapi ---- */

/* A device information set: 1 when the device is present, else 0. */
intptr_t SetupDiGetClassDevs(const unsigned char *guid, const char *enumerator, intptr_t parent, int flags)
{
    int *set = malloc(sizeof(int)), fd = memcmp(guid, hid_guid, 16) == 0 ? connect_unit() : -1;
    *set = fd >= 0;
    if (fd >= 0)
        close(fd);
    return (intptr_t)set;
}

int SetupDiEnumDeviceInterfaces(int *set, void *info, const unsigned char *guid, int index, SP_DEVICE_INTERFACE_DATA *data)
{
    if (index >= *set || data->cbSize != sizeof(SP_DEVICE_INTERFACE_DATA))
        return 0;
    memcpy(data->InterfaceClassGuid, hid_guid, 16);
    data->Flags = 1; /* SPINT_ACTIVE */
    data->Reserved = 0;
    return 1;
}

/* SP_DEVICE_INTERFACE_DETAIL_DATA_A: a DWORD cbSize (the structure's size, 8 on 64-bit), then the path. */
int SetupDiGetDeviceInterfaceDetail(int *set, SP_DEVICE_INTERFACE_DATA *data, unsigned char *detail, int size, int *required, void *info)
{
    int need = 4 + sizeof device_path;
    if (required)
        *required = need;
    if (!detail || size < need || *(uint32_t *)detail != (sizeof(void *) == 8 ? 8 : 5))
        return 0;
    memcpy(detail + 4, device_path, sizeof device_path);
    return 1;
}

int SetupDiDestroyDeviceInfoList(int *set)
{
    free(set);
    return 1;
}

/* ---- user32 ---- */

/* Windows would send WM_DEVICECHANGE to the window; Mono delivers no such message, so the
 * registration is only kept until it is undone. */
intptr_t RegisterDeviceNotification(intptr_t window, const DEV_BROADCAST_DEVICEINTERFACE *filter, int flags)
{
    if (filter->dbcc_devicetype != 5)
        return 0;
    intptr_t *registration = malloc(sizeof(intptr_t));
    *registration = window;
    return (intptr_t)registration;
}

int UnregisterDeviceNotification(intptr_t registration)
{
    if (!registration)
        return 0;
    free((intptr_t *)registration);
    return 1;
}
