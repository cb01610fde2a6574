/*
 * Property bag pairing a display name and device class with the kind and selector string that
 * device-watcher creation takes.
 */
using Windows.Devices.Enumeration;

namespace Companion.Capture
{
    public class DeviceSelectorInfo
    {
        public string DisplayName { get; set; }
        public DeviceClass DeviceClassSelector { get; set; }
        public DeviceInformationKind Kind { get; set; }
        public string Selector { get; set; }
    }
}
