/* Stand-in for Windows' WLAN service (wlanapi.dll) and a Wi-Fi device, for running the program
   on Linux. It exports the functions that src/wifi.cs imports, with the layouts of its structs.
   There is no radio: while the hosted network is active, its peers are the MAC addresses listed
   in the environment variable WLAN_STUB_PEERS (comma-separated). */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define ERROR_SUCCESS 0
#define ERROR_INVALID_HANDLE 6
#define ERROR_INVALID_PARAMETER 87
#define ERROR_INVALID_STATE 5023
#define REASON_BAD_PARAMETERS 2
#define REASON_INTERFACE_UNAVAILABLE 12
#define MAX_PEERS 32

enum { OPCODE_CONNECTION_SETTINGS = 0, OPCODE_ENABLE = 3 };
enum { STATE_UNAVAILABLE, STATE_IDLE, STATE_ACTIVE };

static unsigned char *open_handles; /* open_handles[n] is 1 while handle n is open */
static size_t handle_count;
static int enabled, active;
static char ssid[33];
static uint32_t max_peers;

static int valid(void *handle)
{
    uintptr_t n = (uintptr_t)handle;
    return n != 0 && n < handle_count && open_handles[n];
}

static void set_reason(int32_t *reason, int32_t value)
{
    if (reason) *reason = value;
}

uint32_t WlanOpenHandle(uint32_t version, void *reserved, uint32_t *negotiated, void **handle)
{
    if (handle_count == 0) handle_count = 1;
    unsigned char *grown = realloc(open_handles, handle_count + 1);
    if (!grown) return 8; /* ERROR_NOT_ENOUGH_MEMORY */
    open_handles = grown;
    open_handles[handle_count] = 1;
    *handle = (void *)(uintptr_t)handle_count++;
    *negotiated = version;
    return ERROR_SUCCESS;
}

uint32_t WlanCloseHandle(void *handle, void *reserved)
{
    if (!valid(handle)) return ERROR_INVALID_HANDLE;
    open_handles[(uintptr_t)handle] = 0;
    return ERROR_SUCCESS;
}

void WlanFreeMemory(void *memory)
{
    free(memory);
}

/* The list: two 32-bit counts, then 532-byte items (GUID, 256 UTF-16 characters, 32-bit state). */
uint32_t WlanEnumInterfaces(void *handle, void *reserved, void **list)
{
    static const char *names[] = { "Wireless Adapter (stand-in) 1", "Wireless Adapter (stand-in) 2" };
    static const int32_t states[] = { 1 /* connected */, 4 /* disconnected */ };
    if (!valid(handle)) return ERROR_INVALID_HANDLE;
    unsigned char *p = calloc(1, 8 + 2 * 532);
    int32_t count = 2;
    memcpy(p, &count, 4);
    for (int i = 0; i < count; i++) {
        unsigned char *item = p + 8 + i * 532;
        item[0] = (unsigned char)(i + 1); /* GUID */
        for (size_t c = 0; names[i][c]; c++) {
            uint16_t wide = (unsigned char)names[i][c];
            memcpy(item + 16 + 2 * c, &wide, 2);
        }
        memcpy(item + 528, &states[i], 4);
    }
    *list = p;
    return ERROR_SUCCESS;
}

uint32_t WlanHostedNetworkInitSettings(void *handle, int32_t *reason, void *reserved)
{
    set_reason(reason, 0);
    return valid(handle) ? ERROR_SUCCESS : ERROR_INVALID_HANDLE;
}

uint32_t WlanHostedNetworkSetProperty(void *handle, int32_t opcode, uint32_t size, void *data,
                                      int32_t *reason, void *reserved)
{
    set_reason(reason, 0);
    if (!valid(handle)) return ERROR_INVALID_HANDLE;
    if (opcode == OPCODE_ENABLE && size >= 4) {
        int32_t value;
        memcpy(&value, data, 4);
        enabled = value != 0;
        if (!enabled) active = 0;
        return ERROR_SUCCESS;
    }
    if (opcode == OPCODE_CONNECTION_SETTINGS && size >= 40) {
        /* DOT11_SSID (32-bit length, 32 bytes), then the 32-bit maximum of peers */
        uint32_t length, peers;
        memcpy(&length, data, 4);
        memcpy(&peers, (unsigned char *)data + 36, 4);
        if (length >= 1 && length <= 32 && peers >= 1) {
            memcpy(ssid, (unsigned char *)data + 4, length);
            ssid[length] = 0;
            max_peers = peers;
            return ERROR_SUCCESS;
        }
    }
    set_reason(reason, REASON_BAD_PARAMETERS);
    return ERROR_INVALID_PARAMETER;
}

/* The key must be a passphrase of 8 to 63 characters; its length counts the NUL. */
uint32_t WlanHostedNetworkSetSecondaryKey(void *handle, uint32_t length, const char *key,
                                          int32_t is_passphrase, int32_t persistent,
                                          int32_t *reason, void *reserved)
{
    set_reason(reason, 0);
    if (!valid(handle)) return ERROR_INVALID_HANDLE;
    if (is_passphrase && key && length >= 9 && length <= 64) return ERROR_SUCCESS;
    set_reason(reason, REASON_BAD_PARAMETERS);
    return ERROR_INVALID_PARAMETER;
}

uint32_t WlanHostedNetworkStartUsing(void *handle, int32_t *reason, void *reserved)
{
    set_reason(reason, 0);
    if (!valid(handle)) return ERROR_INVALID_HANDLE;
    if (!enabled) {
        set_reason(reason, REASON_INTERFACE_UNAVAILABLE);
        return ERROR_INVALID_STATE;
    }
    if (!active) fprintf(stderr, "wlanapi stand-in: hosted network \"%s\" started, up to %u peers\n", ssid, max_peers);
    active = 1;
    return ERROR_SUCCESS;
}

uint32_t WlanHostedNetworkStopUsing(void *handle, int32_t *reason, void *reserved)
{
    set_reason(reason, 0);
    if (!valid(handle)) return ERROR_INVALID_HANDLE;
    if (active) fprintf(stderr, "wlanapi stand-in: hosted network \"%s\" stopped, up to %u peers\n", ssid, max_peers);
    active = 0;
    return ERROR_SUCCESS;
}

/* The status: state at 0, GUID at 4, BSSID at 20, PHY type at 28, frequency at 32, the peer
   count at 36 and the peers from 40, 12 bytes each (MAC, 2 bytes padding, 32-bit auth state). */
uint32_t WlanHostedNetworkQueryStatus(void *handle, void **status, void *reserved)
{
    if (!valid(handle)) return ERROR_INVALID_HANDLE;
    unsigned char *p = calloc(1, 40 + MAX_PEERS * 12);
    int32_t state = active ? STATE_ACTIVE : enabled ? STATE_IDLE : STATE_UNAVAILABLE;
    uint32_t peers = 0;
    memcpy(p, &state, 4);
    const char *list = getenv("WLAN_STUB_PEERS");
    while (active && list && *list && peers < max_peers && peers < MAX_PEERS) {
        unsigned char *peer = p + 40 + peers * 12;
        unsigned int mac[6];
        int32_t authenticated = 1;
        if (sscanf(list, "%x:%x:%x:%x:%x:%x", &mac[0], &mac[1], &mac[2], &mac[3], &mac[4], &mac[5]) == 6) {
            for (int i = 0; i < 6; i++) peer[i] = (unsigned char)mac[i];
            memcpy(peer + 8, &authenticated, 4);
            peers++;
        }
        list = strchr(list, ',');
        if (list) list++;
    }
    memcpy(p + 36, &peers, 4);
    *status = p;
    return ERROR_SUCCESS;
}
