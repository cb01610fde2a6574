/* Stand-in for Windows' user32.dll: the device notification calls HardwareNotification makes.
   No device-change message is ever sent here. */
#include <stddef.h>

static int registration;

void *RegisterDeviceNotification(void *recipient, void *notificationFilter, int flags)
{
    return &registration;
}

int UnregisterDeviceNotification(void *handle)
{
    return 1;
}
