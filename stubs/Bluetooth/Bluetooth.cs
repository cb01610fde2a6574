// Stand-in for the Bluetooth radio API of 32feet (InTheHand.Net). The radio exists only while the
// environment variable BLUETOOTH_STANDIN holds the host's address (12 hex digits). No device is ever
// reported in range here.
using System;
using System.Text.RegularExpressions;
using InTheHand.Net.Sockets;

namespace InTheHand.Net
{
    public class BluetoothAddress
    {
        private readonly string address;

        public BluetoothAddress(string address)
        {
            this.address = address.ToUpperInvariant();
        }

        /// <summary>
        /// The 12 hex digits, without separators.
        /// </summary>
        public override string ToString()
        {
            return address;
        }
    }
}

namespace InTheHand.Net.Sockets
{
    public class BluetoothDeviceInfo
    {
        public BluetoothDeviceInfo(BluetoothAddress address)
        {
            DeviceAddress = address;
        }

        public BluetoothAddress DeviceAddress { get; private set; }
    }
}

namespace InTheHand.Net.Bluetooth
{
    [Flags]
    public enum BluetoothRadioInRangeStates
    {
        None = 0,
        InRange = 8,
    }

    public class BluetoothWin32RadioInRangeEventArgs : EventArgs
    {
        public BluetoothDeviceInfo Device { get; protected set; }
        public BluetoothRadioInRangeStates CurrentState { get; protected set; }
        public BluetoothRadioInRangeStates PreviousState { get; protected set; }
    }

    public class BluetoothRadio
    {
        private BluetoothRadio(BluetoothAddress address)
        {
            LocalAddress = address;
        }

        public BluetoothAddress LocalAddress { get; private set; }

        /// <summary>
        /// Null when there is no radio: BLUETOOTH_STANDIN does not hold 12 hex digits.
        /// </summary>
        public static BluetoothRadio PrimaryRadio
        {
            get
            {
                string address = Environment.GetEnvironmentVariable("BLUETOOTH_STANDIN") ?? "";
                return Regex.IsMatch(address, "^[0-9A-Fa-f]{12}$") ? new BluetoothRadio(new BluetoothAddress(address)) : null;
            }
        }
    }

    public class BluetoothWin32Events
    {
        public BluetoothWin32Events()
        {
            if (BluetoothRadio.PrimaryRadio == null)
                throw new InvalidOperationException("There is no Radio.");
        }

#pragma warning disable 67 // no device is ever reported in range here
        public event EventHandler<BluetoothWin32RadioInRangeEventArgs> InRange;
#pragma warning restore 67
    }
}
