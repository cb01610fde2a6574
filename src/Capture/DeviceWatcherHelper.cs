/*
 * Attaches trace handlers to a DeviceWatcher that the caller supplies, then starts it. Each device
 * that is added, updated or removed becomes one trace line with its Id, plus the name when a
 * device is added. The watcher raises these events off the UI thread, so each trace is posted to
 * the UI dispatcher given to the constructor. StartWatcher must run before StopWatcher, which
 * stops that same watcher and detaches the three handlers.
 */
using System;
using System.Windows.Threading;
using Windows.Devices.Enumeration;

namespace Companion.Capture
{
    /// <summary>
    /// Runs a device watcher and traces each device it adds, updates or removes, on the UI
    /// dispatcher.
    /// </summary>
    public class DeviceWatcherHelper
    {
        /// <summary>
        /// Bluetooth association endpoints, paired and unpaired alike: the AQS filter names only the
        /// Bluetooth protocol.
        /// </summary>
        public static readonly DeviceSelectorInfo BluetoothPairedAndUnpaired = new DeviceSelectorInfo
        {
            DisplayName = "Bluetooth (paired and unpaired)",
            Selector = "System.Devices.Aep.ProtocolId:=\"{e0cbf06c-cd8b-4647-bb8a-263b43f0f974}\"",
            Kind = DeviceInformationKind.AssociationEndpoint
        };

        private readonly Dispatcher dispatcher;
        /// <summary>
        /// Set only by StartWatcher, and StopWatcher reads it, so calling StopWatcher before any
        /// StartWatcher has no watcher to act on.
        /// </summary>
        private DeviceWatcher deviceWatcher;

        public DeviceWatcherHelper(Dispatcher dispatcher)
        {
            this.dispatcher = dispatcher;
        }

        public void StartWatcher(DeviceWatcher watcher)
        {
            deviceWatcher = watcher;
            // The handlers are attached before Start so that devices found during the first
            // enumeration are not missed.
            deviceWatcher.Added += OnDeviceAdded;
            deviceWatcher.Updated += OnDeviceUpdated;
            deviceWatcher.Removed += OnDeviceRemoved;
            deviceWatcher.Start();
        }

        public void StopWatcher()
        {
            deviceWatcher.Stop();
            deviceWatcher.Added -= OnDeviceAdded;
            deviceWatcher.Updated -= OnDeviceUpdated;
            deviceWatcher.Removed -= OnDeviceRemoved;
        }

        private void OnDeviceAdded(DeviceWatcher sender, DeviceInformation device)
        {
            Trace("added " + device.Id + " " + device.Name);
        }

        private void OnDeviceUpdated(DeviceWatcher sender, DeviceInformationUpdate update)
        {
            Trace("updated " + update.Id);
        }

        private void OnDeviceRemoved(DeviceWatcher sender, DeviceInformationUpdate update)
        {
            Trace("removed " + update.Id);
        }

        private void Trace(string message)
        {
            // BeginInvoke queues the trace and returns at once, so a watcher callback never waits
            // for the UI thread.
            dispatcher.BeginInvoke(new Action(() => Utilities.Trace("DeviceWatcherHelper - " + message)));
        }
    }
}
