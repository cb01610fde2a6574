using System;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using InTheHand.Net.Sockets;
using InTheHand.Net.Bluetooth;
using System.Reactive.Linq;
using System.Reactive.Concurrency;
using System.Reactive.Disposables;

namespace Companion
{
    // EZPair is the deivce configuration utility to make it easier to configure a Socket
    // When the device comes in range, it looks up its bluetooth COM port and the inbound COM ports
    internal class EZPair : IDisposable
    {
        /// <summary>
        /// Compared with == against "0x" plus four characters cut from a registry key name, so the
        /// match is ordinal and case-sensitive. Only this exact lowercase spelling passes.
        /// </summary>
        const string SocketVendorID = "0x08fb"; // Socket's Vendor ID

        // Error handling, in case something goes wrong (i.e. no bluetooth support)
        public class ErrorArgs : EventArgs
        {
            public enum ErrorType { noBluetooth, otherError };

            public ErrorType Type;
        };
        /// <summary>
        /// Raised at most once, from Start, and only when a handler is attached. Otherwise the
        /// failure is swallowed.
        /// </summary>
        public event EventHandler<ErrorArgs> Error;

        // Events from detected device in pairing mode
        public class DeviceArgs : EventArgs
        {
            public string BluetoothAddress;
            public string ComPort;
            public string[] InboundComPorts;
        };

        public event EventHandler<DeviceArgs> PairDevice;

        /// <summary>
        /// Watches for devices going from out of range to in range, and raises PairDevice for each
        /// one whose COM port and vendor check out. If setup throws InvalidOperationException,
        /// DevicesSubscription stays null.
        /// </summary>
        public void Start(IObservable<HardwareNotification.DeviceArrivalArgs> hardwareDeviceArrival)
        {
            try
            {
                // Create the observable to watch for change of states in bluetooth devices
                IObservable<BluetoothWin32RadioInRangeEventArgs> devicesInRange = BluetoothWin32EventsRx.WatchDevicesInRange(new BluetoothWin32Events());

                // in order to configure a device, we want to find the first time the device goes from no range to in range; and have enough time to detect the hardware arrival event
                DevicesSubscription = GetDevicesToConfigure(devicesInRange, hardwareDeviceArrival).Subscribe(device => DoPairDevice(device));
            }
            catch (InvalidOperationException except)
            {
                if (Error != null)
                {
                    ErrorArgs.ErrorType type = ErrorArgs.ErrorType.otherError;
                    // The error kind is taken from the exception text. If that message wording
                    // changes, the failure is reported as otherError.
                    if (except.Message.IndexOf("There is no Radio") != -1)
                        type = ErrorArgs.ErrorType.noBluetooth;

                    Error(this, new ErrorArgs() { Type = type });
                }
            }
        }

        public void Dispose()
        {
            // Null when Start was never called or failed.
            if (DevicesSubscription != null)
                DevicesSubscription.Dispose();
        }

        /// <summary>
        /// Returns an empty string when there is no primary radio.
        /// </summary>
        public string GetHostBluetoothAddress()
        {
            string addr = "";
            if (BluetoothRadio.PrimaryRadio != null)
                addr = BluetoothRadio.PrimaryRadio.LocalAddress.ToString();

            return addr;
        }

        /// <summary>
        /// DoPairDevice sends a pair device event to subscribers.
        /// it also searches the Com port of the bluetooth device just detected and send the information in the event.
        /// </summary>
        /// <param name="device">Bluetooth device containing the bluetooth address</param>
        protected void DoPairDevice(BluetoothWin32RadioInRangeEventArgs device)
        {
            // With no subscribers the registry is not searched at all.
            if (PairDevice != null)
            {
                // Retrieve the Bluetooth Address of the device
                string deviceBluetoothAddress = device.Device.DeviceAddress.ToString();

                Console.WriteLine("About to search the matching COM port...");
                // search the COM port that corresponds to this device. The registry has the information
                string comPort = SearchComPort(deviceBluetoothAddress);
                // search for the first registered inbound com port. This will be used to configure it in Socket Mobile library
                string[] inboundComPorts = SearchInboundComPorts();

                // comPort can hold several ports joined by ';' if more than one leaf key carries
                // this address.
                if (comPort.Length == 0)
                    Console.WriteLine("COM port Not Found");
                else
                {
                    // retrieve the VID of the serial port found.
                    string vendorId = RetrieveVendorId(deviceBluetoothAddress);
                    Console.WriteLine("Vendor ID: " + vendorId);
                    
                    // The event is raised only for a matching vendor. Other devices are logged and
                    // dropped.
                    if (vendorId == SocketVendorID)
                        PairDevice(this, new DeviceArgs() { BluetoothAddress = deviceBluetoothAddress, ComPort = comPort, InboundComPorts = inboundComPorts });
                }
            }
        }

        // The following method will create an hook between the bluetooth event and the
        // hardware event pertaining to the bluetooth device.
        // Basically, when there is a bluetooth device event, it subscribes to a device event
        // and send a "configure needed" value that is used to configure a device in pairing mode
        // During the device configuration the device will ask the driver to create a comport
        // In order for the driver to only ask for one comport, we need to wait for the driver to
        // create the com port and only yield a single device configure at the time.
        // UI application then like this algorithm but other solution are possible.
        protected static IObservable<BluetoothWin32RadioInRangeEventArgs> GetDevicesToConfigure(IObservable<BluetoothWin32RadioInRangeEventArgs> btDevicesInRange,
                                                                                                IObservable<HardwareNotification.DeviceArrivalArgs> hardwareComPortEvents)
        {
            // create an observable that will echo the observer, only when the bluetooth device passed in the value is the state of the bluetooth device
            return Observable.Create<BluetoothWin32RadioInRangeEventArgs>(observer =>
            {
                // create the observable
                IObservable<BluetoothWin32RadioInRangeEventArgs> edges = from value in btDevicesInRange
                                                               where (value.CurrentState & BluetoothRadioInRangeStates.InRange) == BluetoothRadioInRangeStates.InRange
                                                               select value;


                // skip the first event that is generated when the hardware arrival event is subscribed to. We do this instead of using Skip when subscribing to the hardware device arrival
                // because when using SKip then Take, only the first value gets through in the Rx stream. i tired starting the Rx without the Take but it would not work.
                IObservable<HardwareNotification.DeviceArrivalArgs> hardwareEvents = hardwareComPortEvents.Skip(1).Take(1);
                CompositeDisposable eventSubscription = new CompositeDisposable();
                // The where clause only checks that the device is now in range. This check also
                // requires that it was not in range before, so a device already in range does not
                // start a new configuration.
                IDisposable subscription = edges.Subscribe(value =>
                {
                    if ((value.CurrentState & BluetoothRadioInRangeStates.InRange) != (value.PreviousState & BluetoothRadioInRangeStates.InRange))
                    {
                        // Each edge waits for the hardware stream to skip one arrival and then
                        // deliver one more. The device is emitted only when that Take(1)
                        // completes, so if no second arrival comes, it is never passed on.
                        eventSubscription.Add(hardwareEvents.Subscribe(param => {},
                                                          () => { observer.OnNext(value); })); // notify the observer that a device in range should be configured
                    }
                });

                // stop both the in range subscription and the hardware arrival subscription
                return Disposable.Create(() =>
                {
                    subscription.Dispose();
                    // Every edge's hardware subscription is held here, so all of them end.
                    eventSubscription.Dispose();
                });
            });
        }

        /// <summary>
        /// Scans every leaf under BTHENUM whose Bluetooth_UniqueID contains the given string. The
        /// ';'-joined result is filtered through KeepTheValidComPort and split again into an array.
        /// </summary>
        public static string[] SearchInboundComPorts()
        {
            RegistryKey BthEnum = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Enum\BTHENUM");
            string ports = "";
            if (BthEnum != null)
                ports = SearchRegistry(BthEnum, "000000000000");
            BthEnum?.Dispose();

            // remove the invalid value
            ports = CompanionForm.KeepTheValidComPort(ports.Split(';'));
            return ports.Split(';');
        }

        private static string SearchComPort(string deviceBluetoothAddress)
        {
            using (RegistryKey BthEnum = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Enum\BTHENUM"))
                return SearchRegistry(BthEnum, deviceBluetoothAddress);
        }

        // SearchRegistry is looking for a device with a specific Bluetooth Address and a com port assigned
        private static string SearchRegistry(RegistryKey BthEnum, string deviceBluetoothAddress)
        {
            string comPort = "";
            string[] keyNames = BthEnum.GetSubKeyNames();
            // look for the sub key first has there may be multiple devices, depicted by sub branches in the BT enum key
            if (keyNames.Length != 0)
            {
                foreach (string keyName in keyNames)
                {
                    // exclude the Properties key that is used for al branches
                    if (keyName.IndexOf("Properties", StringComparison.OrdinalIgnoreCase) == -1)
                    {
                        try
                        {
                            // recurse the search
                            string searchSubKey;
                            using (RegistryKey subKey = BthEnum.OpenSubKey(keyName))
                                searchSubKey = SearchRegistry(subKey, deviceBluetoothAddress);
                            if (searchSubKey.Length > 0)
                            {
                                if (comPort.Length > 0)
                                    comPort += ";";
                                comPort += searchSubKey;
                            }
                        }
                        catch (System.Security.SecurityException)
                        {
                            // just skip this
                        }
                    }
                }
            }
            else  // the values are in the leaf key
            {
                int found = 0;
                foreach (string valueName in BthEnum.GetValueNames())
                {
                    // look for the value called "Bluetooth_UniqueID" containing the bluetooth device address
                    // if this is found, the look for a value called "PortName" that will contain the COM port name.
                    // The COM name as registered in the Reigstry is the same one as the one used in the NamedPipe created by the bluetooth driver.
                    if (valueName == "Bluetooth_UniqueID")
                    {
                        string address = (string)BthEnum.GetValue(valueName);
                        // This is a containment test, so the address may appear anywhere in the
                        // stored value.
                        if (address.IndexOf(deviceBluetoothAddress) != -1)
                            found++;
                    }
                    else if (valueName == "PortName")
                    {
                        comPort = (string)BthEnum.GetValue(valueName);
                        // A PortName is counted whether or not the address matched. found reaches
                        // 2 only when both conditions hold.
                        found++;
                    }

                    if (found == 2)
                        break;
                }

                // not a match reset the com port
                if (found != 2)
                    comPort = "";
            }

            return comPort;
        }

        private string RetrieveVendorId(string bluetoothAddress)
        {
            using (RegistryKey BthEnum = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Enum\BTHENUM"))
                return SearchVendorId(BthEnum, bluetoothAddress, "");
        }

        // SearchVendorId is looking for the vendor ID of a device with a specific Bluetooth Address
        private string SearchVendorId(RegistryKey BthEnum, string bluetoothAddress, string parent)
        {
            string vendorId = "";
            string[] keyNames = BthEnum.GetSubKeyNames();
            // look for the sub key first, the VendorId is stored in the subkeys
            // the subkeys can be a string containing the Bluetooth Address
            // if this is the case then the parent key will contain the VID of the device.
            // the VID is taken from this parent name
            if (keyNames.Length != 0)
            {
                foreach (string keyName in keyNames)
                {
                    // exclude the Properties key that is used for al branches
                    if (keyName.IndexOf("Properties", StringComparison.OrdinalIgnoreCase) == -1)
                    {
                        try
                        {
                            // when comparing the subkey or parent keys, we need to ignore the case (usually uppercase),
                            if (keyName.IndexOf(bluetoothAddress, StringComparison.OrdinalIgnoreCase) != -1)
                            {
                                int vidIndex = parent.IndexOf(@"_VID&", StringComparison.OrdinalIgnoreCase);
                                if (vidIndex != -1)
                                {
                                    // Takes the four characters starting 9 past the '_' of
                                    // "_VID&". For parent "A_VID&ABCD1234", vidIndex is 1 and the
                                    // result is "0x1234".
                                    vendorId = parent.Substring(vidIndex + 9, 4);
                                    vendorId = "0x" + vendorId;
                                    break; // exit the "forech" loop because we already found the vendor ID
                                }
                            }
                            else // the address does not match, look for it recursively
                            { 
                                // recurse the search
                                // The current key name becomes the parent for the next level, so
                                // only the immediate parent of the address key is inspected.
                                using (RegistryKey subKey = BthEnum.OpenSubKey(keyName))
                                    vendorId = SearchVendorId(subKey, bluetoothAddress, keyName);
                                if (vendorId.Length > 0)
                                    break;
                            }
                        }
                        catch (System.Security.SecurityException)
                        {
                            // just skip this
                        }
                    }
                }
            }

            return vendorId;
        } 

        IDisposable DevicesSubscription;

    }

}
