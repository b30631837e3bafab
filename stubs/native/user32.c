/* Stand-in for the device notification functions of user32.dll, which do not exist here. A
 * registration is accepted for a window handle and a device-interface filter whose size field
 * covers the structure; its handle is a record of the window and filter until it is unregistered, once. */
#include <stdint.h>
#include <stdlib.h>

typedef struct {
    uint32_t dbcc_size;
    uint32_t dbcc_devicetype;
    uint32_t dbcc_reserved;
    uint8_t dbcc_classguid[16];
    uint16_t dbcc_name[1];
} DEV_BROADCAST_DEVICEINTERFACE_W;

typedef struct REGISTRATION {
    struct REGISTRATION *next;
    void *recipient;
    uint8_t classguid[16];
    uint32_t flags;
} REGISTRATION;

/* The live registrations: only these are accepted by UnregisterDeviceNotification. */
static REGISTRATION *registrations;

#define DBT_DEVTYP_DEVICEINTERFACE 5

void *RegisterDeviceNotificationW(void *recipient, const DEV_BROADCAST_DEVICEINTERFACE_W *filter, uint32_t flags)
{
    REGISTRATION *registration;
    if (!recipient || !filter || filter->dbcc_size < sizeof(DEV_BROADCAST_DEVICEINTERFACE_W)
        || filter->dbcc_devicetype != DBT_DEVTYP_DEVICEINTERFACE)
        return NULL;
    registration = malloc(sizeof(REGISTRATION));
    if (!registration) return NULL;
    registration->recipient = recipient;
    for (int i = 0; i < 16; i++) registration->classguid[i] = filter->dbcc_classguid[i];
    registration->flags = flags;
    registration->next = registrations;
    registrations = registration;
    return registration;
}

int UnregisterDeviceNotification(void *handle)
{
    for (REGISTRATION **link = &registrations; *link; link = &(*link)->next) {
        if (*link == handle) {
            *link = (*link)->next;
            free(handle);
            return 1;
        }
    }
    return 0;
}
