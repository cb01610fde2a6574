// Stand-in for the Bluetooth radio API of 32feet (InTheHand.Net). The radio exists only while the
// environment variable BLUETOOTH_STANDIN holds the host's address (12 hex digits). A device comes in
// range for each line "inrange <12 hex digits>" appended to the file named by DEVICES_STANDIN.
using System;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using InTheHand.Net.Sockets;
using Stubs;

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
        protected BluetoothWin32RadioInRangeEventArgs()
        {
        }

        internal BluetoothWin32RadioInRangeEventArgs(BluetoothDeviceInfo device, BluetoothRadioInRangeStates currentState, BluetoothRadioInRangeStates previousState)
        {
            Device = device;
            CurrentState = currentState;
            PreviousState = previousState;
        }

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

    /// <summary>
    /// Reads the lines appended to the DEVICES_STANDIN file after its creation, about every 250 ms, and
    /// raises InRange for each "inrange" line; other lines are left to the user32.dll stand-in.
    /// </summary>
    public class BluetoothWin32Events
    {
        private readonly AppendedLines lines;
        private readonly Timer timer;

        public BluetoothWin32Events()
        {
            if (BluetoothRadio.PrimaryRadio == null)
                throw new InvalidOperationException("There is no Radio.");
            string path = Environment.GetEnvironmentVariable("DEVICES_STANDIN");
            if (string.IsNullOrEmpty(path))
                return;
            lines = new AppendedLines(path, File.Exists(path) ? new FileInfo(path).Length : 0);
            timer = new Timer(Poll, null, 250, Timeout.Infinite);
        }

        public event EventHandler<BluetoothWin32RadioInRangeEventArgs> InRange;

        private void Poll(object state)
        {
            foreach (string line in lines.Read())
            {
                Match inRange = Regex.Match(line, "^inrange ([0-9A-Fa-f]{12})$");
                if (inRange.Success)
                    InRange?.Invoke(this, new BluetoothWin32RadioInRangeEventArgs(new BluetoothDeviceInfo(new BluetoothAddress(inRange.Groups[1].Value)),
                        BluetoothRadioInRangeStates.InRange, BluetoothRadioInRangeStates.None));
            }
            timer.Change(250, Timeout.Infinite);
        }
    }
}
