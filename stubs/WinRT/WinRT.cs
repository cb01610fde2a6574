// Stand-in for the Windows Runtime API as a .NET Framework program calls it (Windows.*): the device
// watcher finds no device and there is no radio here; the launcher starts the URI with the shell.
namespace Windows.Foundation
{
    public delegate void TypedEventHandler<TSender, TResult>(TSender sender, TResult args);
}

namespace Windows.Devices.Enumeration
{
    using Windows.Foundation;

    public enum DeviceClass
    {
        All = 0,
    }

    public enum DeviceInformationKind
    {
        Unknown = 0,
        AssociationEndpoint = 5,
    }

    public class DeviceInformation
    {
        public string Id { get; private set; }
        public string Name { get; private set; }

        /// <summary>
        /// The filter, the additional properties and the kind are ignored in this stub, unlike
        /// Windows, which applies them to the devices the watcher reports.
        /// </summary>
        public static DeviceWatcher CreateWatcher(string aqsFilter, global::System.Collections.Generic.IEnumerable<string> additionalProperties, DeviceInformationKind kind)
        {
            return new DeviceWatcher();
        }
    }

    public class DeviceInformationUpdate
    {
        public string Id { get; private set; }
    }

    /// <summary>
    /// No device is found here.
    /// </summary>
    public class DeviceWatcher
    {
#pragma warning disable 67 // no device is ever added, updated or removed here
        public event TypedEventHandler<DeviceWatcher, DeviceInformation> Added;
        public event TypedEventHandler<DeviceWatcher, DeviceInformationUpdate> Updated;
        public event TypedEventHandler<DeviceWatcher, DeviceInformationUpdate> Removed;
#pragma warning restore 67

        public void Start()
        {
        }

        public void Stop()
        {
        }
    }
}

namespace Windows.Devices.Radios
{
    public enum RadioKind
    {
        Other,
        Bluetooth,
    }

    public enum RadioState
    {
        Unknown,
        On,
    }

    public class Radio
    {
        public RadioKind Kind { get; private set; }
        public RadioState State { get; private set; }

        /// <summary>
        /// There is no radio here.
        /// </summary>
        public static global::System.Threading.Tasks.Task<global::System.Collections.Generic.IReadOnlyList<Radio>> GetRadiosAsync()
        {
            return global::System.Threading.Tasks.Task.FromResult<global::System.Collections.Generic.IReadOnlyList<Radio>>(new Radio[0]);
        }
    }
}

namespace Windows.System
{
    public static class Launcher
    {
        public static global::System.Threading.Tasks.Task<bool> LaunchUriAsync(global::System.Uri uri)
        {
            global::System.Diagnostics.Process.Start(new global::System.Diagnostics.ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true });
            // Always true in this stub, while Windows gives false when the URI could not be
            // launched; here a failing Process.Start throws instead.
            return global::System.Threading.Tasks.Task.FromResult(true);
        }
    }
}
