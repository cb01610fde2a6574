using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Linq;
using Microsoft.Win32;

namespace Companion.Tests
{
    /// <summary>
    /// Bluetooth devices written under HKLM\SYSTEM\CurrentControlSet\Enum\BTHENUM in Mono's registry,
    /// as the Bluetooth driver lists them: a service key, holding a key per device with its
    /// Bluetooth_UniqueID and PortName. Removed again on dispose.
    /// </summary>
    internal sealed class BthEnumKeys : IDisposable
    {
        private const string BthEnum = @"SYSTEM\CurrentControlSet\Enum\BTHENUM\";
        public const string SocketService = "{00001101-0000-1000-8000-00805f9b34fb}_VID&000108fb_PID&0001";
        public const string OtherVendorService = "{00001101-0000-1000-8000-00805f9b34fb}_VID&0001005d_PID&0001";
        public const string InboundService = "{00001101-0000-1000-8000-00805f9b34fb}_LOCALMFG&0000";

        /// <summary>
        /// A serial port that exists on this machine, so that KeepTheValidComPort keeps it.
        /// </summary>
        public static readonly string ExistingPort = SerialPort.GetPortNames().First();

        private readonly List<string> services = new List<string>();

        public BthEnumKeys Add(string service, string address, string portName)
        {
            services.Add(service);
            using (var device = Registry.LocalMachine.CreateSubKey(BthEnum + service + @"\7&1a2b3c4d&" + services.Count + "&" + address + "_C00000000"))
            {
                device.SetValue("Bluetooth_UniqueID", "{00001101-0000-1000-8000-00805f9b34fb}#" + address + "_C00000000");
                device.SetValue("PortName", portName);
            }
            Registry.LocalMachine.CreateSubKey(BthEnum + service + @"\Properties").Dispose();
            return this;
        }

        public BthEnumKeys AddInbound(string portName)
        {
            return Add(InboundService, "000000000000", portName);
        }

        public void Dispose()
        {
            foreach (string service in services.Distinct())
                Registry.LocalMachine.DeleteSubKeyTree(BthEnum + service, false);
        }
    }

    /// <summary>
    /// Collects what is written on standard output, where the Capture stand-in reports each change.
    /// </summary>
    internal sealed class ConsoleOutput : IDisposable
    {
        private readonly TextWriter original = Console.Out;
        private readonly StringWriter written = new StringWriter();

        public ConsoleOutput()
        {
            Console.SetOut(TextWriter.Synchronized(written));
        }

        public override string ToString()
        {
            return written.ToString();
        }

        public void Dispose()
        {
            Console.SetOut(original);
        }
    }
}
