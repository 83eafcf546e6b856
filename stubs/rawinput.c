/* Stand-in for Windows' User32.dll raw-input calls and hid.dll's HidP_ calls, and for HID
 * devices with buttons, on machines without Windows. stubs.targets builds it into User32.dll.so
 * and hid.dll.so. Errors go to errno, which .NET hands to Marshal.GetLastWin32Error.
 * One state for the process. */
#include <errno.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

#define ERROR_INVALID_HANDLE 6
#define ERROR_NOT_ENOUGH_MEMORY 8
#define ERROR_INVALID_PARAMETER 87
#define ERROR_INSUFFICIENT_BUFFER 122
#define RIDEV_REMOVE 0x1
#define RIDEV_INPUTSINK 0x100
#define RID_INPUT 0x10000003
#define RID_HEADER 0x10000005
#define RIDI_PREPARSEDDATA 0x20000005
#define RIDI_DEVICEINFO 0x2000000b
#define RIM_TYPEHID 2
#define HID_USAGE_PAGE_BUTTON 0x09
#define HIDP_STATUS_SUCCESS 0x00110000
#define HIDP_STATUS_INVALID_REPORT_LENGTH 0xC0110003
#define HIDP_STATUS_USAGE_NOT_FOUND 0xC0110004
#define HIDP_STATUS_BUFFER_TOO_SMALL 0xC0110007
#define MAX_ENTRIES 64
#define DEVICE_BASE 0x100
#define INPUT_BASE 0x10000

typedef struct { uint16_t usagePage, usage; uint32_t flags; void *hwndTarget; } RAWINPUTDEVICE;
typedef struct { uint32_t dwType, dwSize; void *hDevice; uintptr_t wParam; } RAWINPUTHEADER;
typedef struct { RAWINPUTHEADER header; uint32_t dwSizeHid, dwCount; uint8_t bRawData[]; } RAWINPUT;
typedef struct
{
    uint32_t cbSize, dwType, dwVendorId, dwProductId, dwVersionNumber;
    uint16_t usUsagePage, usUsage;
    uint32_t unused[2];
} RID_DEVICE_INFO;
/* The preparsed data: buttons 1..buttonCount of usagePage, one bit each from bit 0 of the report. */
typedef struct { uint16_t usagePage, buttonCount; } PREPARSED;
typedef struct { uint16_t usagePage, usage; PREPARSED buttons; } DEVICE;

static RAWINPUTDEVICE registered[MAX_ENTRIES];
static int registeredCount;
static DEVICE devices[MAX_ENTRIES];
static int deviceCount;
static RAWINPUT **inputs;
static int inputCount;

static uint32_t fail(int error)
{
    errno = error;
    return (uint32_t)-1;
}

static DEVICE *findDevice(void *handle)
{
    uintptr_t i = (uintptr_t)handle - DEVICE_BASE;
    return i < (uintptr_t)deviceCount ? &devices[i] : NULL;
}

static int findRegistration(uint16_t usagePage, uint16_t usage)
{
    for (int i = 0; i < registeredCount; i++)
        if (registered[i].usagePage == usagePage && registered[i].usage == usage)
            return i;
    return -1;
}

/* A null buffer asks for the size; else copies and returns the bytes copied. */
static uint32_t copyOut(void *data, uint32_t *dataSize, const void *source, uint32_t size)
{
    if (!data)
    {
        *dataSize = size;
        return 0;
    }
    if (*dataSize < size)
    {
        *dataSize = size;
        return fail(ERROR_INSUFFICIENT_BUFFER);
    }
    memcpy(data, source, size);
    return size;
}

int RegisterRawInputDevices(const RAWINPUTDEVICE *devs, uint32_t count, uint32_t size)
{
    /* FALSE, with the error in errno. */
    if (size != sizeof(RAWINPUTDEVICE))
        return !fail(ERROR_INVALID_PARAMETER);
    for (uint32_t i = 0; i < count; i++)
        if ((devs[i].flags & RIDEV_INPUTSINK) && !devs[i].hwndTarget)
            return !fail(ERROR_INVALID_PARAMETER);
    for (uint32_t i = 0; i < count; i++)
    {
        int found = findRegistration(devs[i].usagePage, devs[i].usage);
        if (devs[i].flags & RIDEV_REMOVE)
        {
            if (found >= 0)
                registered[found] = registered[--registeredCount];
            continue;
        }
        if (found < 0 && registeredCount == MAX_ENTRIES)
            return !fail(ERROR_NOT_ENOUGH_MEMORY);
        registered[found >= 0 ? found : registeredCount++] = devs[i];
    }
    return 1;
}

uint32_t GetRawInputData(void *handle, uint32_t command, void *data, uint32_t *dataSize, uint32_t headerSize)
{
    uintptr_t i = (uintptr_t)handle - INPUT_BASE;
    if (i >= (uintptr_t)inputCount)
        return fail(ERROR_INVALID_HANDLE);
    if (headerSize != sizeof(RAWINPUTHEADER) || (command != RID_INPUT && command != RID_HEADER))
        return fail(ERROR_INVALID_PARAMETER);
    return copyOut(data, dataSize, inputs[i], command == RID_INPUT ? inputs[i]->header.dwSize : headerSize);
}

uint32_t GetRawInputDeviceInfo(void *handle, uint32_t command, void *data, uint32_t *dataSize)
{
    DEVICE *device = findDevice(handle);
    if (!device)
        return fail(ERROR_INVALID_HANDLE);
    if (command == RIDI_PREPARSEDDATA)
        return copyOut(data, dataSize, &device->buttons, sizeof(PREPARSED));
    /* The caller sets the buffer's cbSize to sizeof(RID_DEVICE_INFO) first. */
    if (command != RIDI_DEVICEINFO || (data && *(uint32_t *)data != sizeof(RID_DEVICE_INFO)))
        return fail(ERROR_INVALID_PARAMETER);
    RID_DEVICE_INFO info = { sizeof(RID_DEVICE_INFO), RIM_TYPEHID };
    info.usUsagePage = device->usagePage;
    info.usUsage = device->usage;
    return copyOut(data, dataSize, &info, sizeof(RID_DEVICE_INFO));
}

uint32_t HidP_MaxUsageListLength(int reportType, uint16_t usagePage, const PREPARSED *preparsed)
{
    return reportType == 0 && (usagePage == 0 || usagePage == preparsed->usagePage) ? preparsed->buttonCount : 0;
}

uint32_t HidP_GetUsages(int reportType, uint16_t usagePage, uint16_t linkCollection, uint16_t *usageList,
                        uint32_t *usageLength, const PREPARSED *preparsed, const uint8_t *report, uint32_t reportLength)
{
    if (reportType != 0 || usagePage != preparsed->usagePage || !preparsed->buttonCount)
        return HIDP_STATUS_USAGE_NOT_FOUND;
    if (reportLength < (preparsed->buttonCount + 7u) / 8)
        return HIDP_STATUS_INVALID_REPORT_LENGTH;
    uint32_t down = 0;
    for (uint32_t bit = 0; bit < preparsed->buttonCount; bit++)
        if (report[bit / 8] >> (bit % 8) & 1)
        {
            if (down < *usageLength)
                usageList[down] = (uint16_t)(bit + 1);
            down++;
        }
    uint32_t room = *usageLength;
    *usageLength = down;
    return down > room ? HIDP_STATUS_BUFFER_TOO_SMALL : HIDP_STATUS_SUCCESS;
}

void *StandInAttachDevice(uint16_t usagePage, uint16_t usage, uint16_t buttonCount)
{
    if (deviceCount == MAX_ENTRIES)
        return NULL;
    devices[deviceCount] = (DEVICE){ usagePage, usage, { HID_USAGE_PAGE_BUTTON, buttonCount } };
    return (void *)(uintptr_t)(DEVICE_BASE + deviceCount++);
}

/* The HRAWINPUT that WM_INPUT would carry for this report, or NULL when no registration covers
 * the device: Windows then sends no WM_INPUT. */
void *StandInDeviceReport(void *handle, const uint8_t *report, uint32_t length)
{
    DEVICE *device = findDevice(handle);
    if (!device || findRegistration(device->usagePage, device->usage) < 0)
        return NULL;
    RAWINPUT *raw = calloc(1, sizeof(RAWINPUT) + length);
    inputs = realloc(inputs, (inputCount + 1) * sizeof(RAWINPUT *));
    raw->header = (RAWINPUTHEADER){ RIM_TYPEHID, sizeof(RAWINPUT) + length, handle, 0 };
    raw->dwSizeHid = length;
    raw->dwCount = 1;
    memcpy(raw->bRawData, report, length);
    inputs[inputCount] = raw;
    return (void *)(uintptr_t)(INPUT_BASE + inputCount++);
}
