/*
 * Registers a window for device-change broadcasts and turns arrival messages into a DeviceArrival
 * event, also offered as an observable. The owner calls RegisterForNotification with its window
 * handle, forwards its window messages to CheckWindowMessage, and disposes the object to
 * unregister. Removal messages are recognised but raise nothing.
 */
using System;
using System.Linq;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace Companion
{
    class HardwareNotification : IDisposable
    {
        private const int DbtDevtypDeviceinterfacePort = 0x03; // Port device type
        public const int WmDeviceChange = 0x219;        // Broadcast message for device events
        public const int DeviceArrivalMessage = 0x8000; // System detected a new device
        public const int DeviceRemoveCompleteMessage = 0x8004;  // Device is gone

        // Import the registerdevicenotification function from user32.dll that takes
        // a pointer to the struct as the second parameter.
        [DllImport("user32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern IntPtr RegisterDeviceNotification(IntPtr recipient,
            IntPtr notificationFilter, int flags);

        // Used to unregister our device notification.
        [DllImport("user32.dll")]
        private static extern bool UnregisterDeviceNotification(IntPtr handle);

        /// <summary>
        /// Mirrors the native port broadcast header; field order and sizes set the marshalled
        /// layout, and Size must hold the struct's own byte count before registration.
        /// </summary>
        private struct DevBroadcastPort
        {
            internal int Size;
            internal int DeviceType;
            internal readonly int Reserved;
            internal readonly short Name;
        }

        private IntPtr notificationHandle;

        public void RegisterForNotification(IntPtr windowHandle)
        {
            // Construct a dev broadcast port struct to use for finding a new port
            var devBroadcastPort = new DevBroadcastPort { DeviceType = DbtDevtypDeviceinterfacePort };
            devBroadcastPort.Size = Marshal.SizeOf(devBroadcastPort);
            var unmanagedBuffer = Marshal.AllocHGlobal(devBroadcastPort.Size);
            Marshal.StructureToPtr(devBroadcastPort, unmanagedBuffer, true);
            // Flags of 0 mean the recipient is a window handle; the returned handle is kept for
            // UnregisterFromNotification.
            notificationHandle = RegisterDeviceNotification(windowHandle, unmanagedBuffer, 0);
            Marshal.FreeHGlobal(unmanagedBuffer);
        }

        public void UnregisterFromNotification()
        {
            UnregisterDeviceNotification(notificationHandle);
        }

        public class DeviceArrivalArgs : EventArgs { }

        public event EventHandler<DeviceArrivalArgs> DeviceArrival;

        public IObservable<DeviceArrivalArgs> GetDeviceArrivals()
        {
            // Adapts the (sender, e) event to the single-argument handler Observable.FromEvent
            // expects, dropping the sender; each subscriber adds its own DeviceArrival handler and
            // removes it on unsubscribe.
            return Observable.FromEvent<
                    EventHandler<DeviceArrivalArgs>, DeviceArrivalArgs>(
                    handler =>
                {
                    return (sender, e) =>
                    {
                        handler(e);
                    };
                },
                eh => DeviceArrival += eh,
                eh => DeviceArrival -= eh);
        }

        /// <summary>
        /// Dispose of resources
        /// </summary>
        public void Dispose()
        {
            UnregisterFromNotification();
        }

        internal bool CheckWindowMessage(Message m)
        {
            bool handled = false;
            if (m.Msg == WmDeviceChange)
            {
                // For WM_DEVICECHANGE the WParam carries the event code; other codes fall through
                // without action.
                switch ((int)m.WParam)
                {
                    case DeviceArrivalMessage:
                        System.Console.WriteLine("hardware event");
                        // Skips raising when nobody is subscribed, observable subscribers
                        // included.
                        if (DeviceArrival != null)
                        {
                            System.Console.WriteLine("hardware event inside device arrival");
                            DeviceArrival(this, new DeviceArrivalArgs());
                        }
                        break;
                    case DeviceRemoveCompleteMessage:
                        break;
                }
                // Every device-change message counts as handled, whatever its event code; other
                // messages return false.
                handled = true;
            }

            return handled;
        }
    }
}
