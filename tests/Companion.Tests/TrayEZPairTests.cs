/*
 * Tests the automatic pairing path. The radio address comes from an environment variable, and
 * in-range devices and created ports come from a temporary devices file that each instance creates
 * and deletes on dispose. BthEnumKeys plays the driver's registry entries. Without a radio, the
 * program shows a No Bluetooth status that Retry replaces. With a radio, a device coming in range
 * opens a progress dialog and adds the scanner's port to Capture's configuration, and the scanner
 * that then arrives decides whether that change stays. The last test uses EZPair alone and calls
 * its private DoPairDevice through reflection.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using InTheHand.Net;
using InTheHand.Net.Bluetooth;
using InTheHand.Net.Sockets;
using Xunit;

namespace Companion.Tests
{
    public class TrayEZPairTests : IDisposable
    {
        /// <summary>
        /// What the radio reports when a device comes in range.
        /// </summary>
        private class InRange : BluetoothWin32RadioInRangeEventArgs
        {
            public InRange(string address)
            {
                Device = new BluetoothDeviceInfo(new BluetoothAddress(address));
                CurrentState = BluetoothRadioInRangeStates.InRange;
            }
        }

        private static void DoPairDevice(EZPair ezPair, string address)
        {
            // DoPairDevice is private, so it is looked up by name with NonPublic and Instance, and
            // it receives the in-range arguments as its only parameter.
            typeof(EZPair).GetMethod("DoPairDevice", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(ezPair, new object[] { new InRange(address) });
        }

        /// <summary>
        /// The file the Bluetooth and user32.dll stand-ins read: devices in range, serial ports created.
        /// </summary>
        private readonly string devices = Path.Combine(Path.GetTempPath(), "companion-" + Guid.NewGuid() + ".devices");

        public void Dispose()
        {
            // Environment variables are process-wide, so both are cleared to keep this test's
            // radio and devices file out of the next test.
            Environment.SetEnvironmentVariable("BLUETOOTH_STANDIN", null);
            Environment.SetEnvironmentVariable("DEVICES_STANDIN", null);
            File.Delete(devices);
        }

        [Fact]
        public void WithoutRadioTheNoBluetoothStatusRetriesAndIsReplaced()
        {
            using (var tray = new TrayHarness())
            {
                // Nothing here sets the radio variable, so the form should start with exactly one
                // status, and Single() fails on any other count.
                var statuses = tray.Field<List<ControlStatus>>("statusList");
                var first = statuses.Single();
                Assert.Equal((int)ControlStatus.StatusId.statusIdNoBluetooth, first.Id);

                tray.ClickMenu("Status...");
                var status = tray.Dialog<FormStatus>();
                // The click is posted without waiting, so the test keeps polling. The entry counts
                // as replaced once the list's only item is a different object.
                tray.Post(() => TrayHarness.Descendants(status).OfType<Button>().First(button => button.Text == "Retry").PerformClick());
                tray.WaitFor(() => statuses.Single() != first);

                Assert.Equal("No Bluetooth radio was found. Turn Bluetooth on, then click Retry.", statuses.Single().Description);
                Assert.Equal(new[] { "Retry" }, tray.OnUi(() => TrayHarness.Texts<Button>(status)));
            }
        }

        /// <summary>
        /// Brings the scanner 0011223344AA in range and creates its serial port, as the driver does,
        /// until the pairing shows its progress dialog.
        /// </summary>
        private FormProgress StartPairing(TrayHarness tray)
        {
            File.AppendAllText(devices, "inrange 0011223344AA\n");
            // The two stand-ins read on their own threads: the pairing waits for the second port
            // created after the device came in range.
            FormProgress progress = null;
            // Because poll runs before each check, the port line is appended again every 50 ms
            // until the progress dialog is visible or ten seconds pass.
            tray.WaitFor(() => (progress = Application.OpenForms.OfType<FormProgress>().FirstOrDefault()) != null && progress.Visible,
                () => File.AppendAllText(devices, "port COM7\n"));
            return progress;
        }

        private void WithRadio()
        {
            // This radio address is the host that the profile configuration message is expected to
            // name.
            Environment.SetEnvironmentVariable("BLUETOOTH_STANDIN", "001122334455");
            // The file is created empty before its path is published, so a reader that gets the
            // path also finds the file.
            File.WriteAllText(devices, "");
            Environment.SetEnvironmentVariable("DEVICES_STANDIN", devices);
        }

        [Fact]
        public void PairingConfiguresCaptureAndTheArrivingScanner()
        {
            WithRadio();
            // The vendor service maps the scanner's address to COM7. The inbound entry on
            // ExistingPort is why that port leads the expected configuration, with COM7 appended
            // after it.
            using (var keys = new BthEnumKeys().Add(BthEnumKeys.SocketService, "0011223344AA", "COM7").AddInbound(BthEnumKeys.ExistingPort))
            using (var output = new ConsoleOutput())
            using (var tray = new TrayHarness())
            {
                var progress = StartPairing(tray);
                Assert.Equal("Connecting to the scanner...", tray.OnUi(() => TrayHarness.Text(progress, "labelMessage")));
                Assert.Equal(@"\\.\" + BthEnumKeys.ExistingPort + @";\\.\COM7", tray.CaptureConfiguration);

                // The scanner arriving with the paired address should close the progress dialog
                // and get its profile configuration, which is reported on standard output.
                tray.Append(TrayDeviceTests.ScannerOne);
                tray.WaitFor(() => !progress.Visible);

                Assert.Contains("Capture: profile config sent to Scanner One, host 001122334455", output.ToString());
                Assert.Equal("Scanner One", tray.MenuTexts[0]);
            }
        }

        [Fact]
        public void PairingKeepsTheConfiguredPortsAndAnotherScannerLeavesTheTimeoutToRestoreThem()
        {
            WithRadio();
            using (var keys = new BthEnumKeys().Add(BthEnumKeys.SocketService, "0011223344AA", "COM7"))
            using (var tray = new TrayHarness())
            {
                // A configuration is set before pairing, and pairing should append COM7 to it
                // rather than replace it.
                string configured = @"\\.\" + BthEnumKeys.ExistingPort;
                tray.CaptureConfiguration = configured;
                var progress = StartPairing(tray);
                Assert.Equal(configured + @";\\.\COM7", tray.CaptureConfiguration);

                // A different scanner arrives instead of the paired one. Once the progress dialog
                // closes, within the ten seconds WaitFor allows, the configuration is expected
                // back as it was, without COM7.
                tray.Append(TrayDeviceTests.ScannerOne.Replace("0011223344AA", "0011223344BB").Replace("Scanner One", "Scanner Two"));
                tray.WaitFor(() => !progress.Visible);

                Assert.Equal(configured, tray.CaptureConfiguration);
                Assert.Equal("Scanner Two", tray.MenuTexts[0]);
            }
        }

        [Fact]
        public void RegistrySearchFindsTheInboundPortsAndPairsOnlyTheVendorsScanners()
        {
            // No radio and no tray program are involved here. The registry holds one service of
            // the scanner vendor, one of another vendor, and two inbound entries, one of which,
            // COM250, does not exist on this machine.
            using (var keys = new BthEnumKeys()
                .Add(BthEnumKeys.SocketService, "0011223344AA", "COM7")
                .Add(BthEnumKeys.OtherVendorService, "0011223344BB", "COM8")
                .AddInbound(BthEnumKeys.ExistingPort)
                .AddInbound("COM250"))
            using (var ezPair = new EZPair())
            {
                // Only inbound ports that exist on the machine should be returned, so COM250 is
                // dropped.
                Assert.Equal(new[] { BthEnumKeys.ExistingPort }, EZPair.SearchInboundComPorts());

                var paired = new List<EZPair.DeviceArgs>();
                ezPair.PairDevice += (sender, e) => paired.Add(e);
                // The other vendor's address goes first, so a single PairDevice event shows that
                // it raised none.
                DoPairDevice(ezPair, "0011223344BB");
                DoPairDevice(ezPair, "0011223344AA");

                var device = paired.Single();
                Assert.Equal("0011223344AA", device.BluetoothAddress);
                Assert.Equal("COM7", device.ComPort);
                Assert.Equal(new[] { BthEnumKeys.ExistingPort }, device.InboundComPorts);
            }
        }
    }
}
