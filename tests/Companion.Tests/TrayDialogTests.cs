/*
 * Opens the tray's dialogs from its menu and checks what a user sees in them. It also tests the
 * static port filter and the timer that prunes ports from Capture's serial port configuration.
 * Menu clicks are posted, so a modal dialog never blocks the test thread.
 */
using System.IO.Ports;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace Companion.Tests
{
    public class TrayDialogTests
    {
        [Fact]
        public void HelpToConnectTogglesTheConnectAndUnpairViews()
        {
            using (var tray = new TrayHarness())
            {
                tray.ClickMenu("Help to connect...");
                var help = tray.Dialog<FormHelpToConnect>();
                string[] connectView = tray.OnUi(() => TrayHarness.Texts<Label>(help));
                // Visible labels with empty text also exist in this view, so only labels with text
                // are counted.
                Assert.Equal(4, connectView.Count(text => text.Length > 0));
                Assert.Equal(new[] { "Unpair..." }, tray.OnUi(() => TrayHarness.Texts<Button>(help)));

                // The view has a single button whose text switches between Unpair... and Back, so
                // Single() finds it in both views.
                tray.OnUi(() => TrayHarness.Descendants(help).OfType<Button>().Single().PerformClick());
                Assert.Equal(new[] { "Back" }, tray.OnUi(() => TrayHarness.Texts<Button>(help)));
                Assert.Contains("To unpair the scanner, open the Bluetooth settings of this computer, select the scanner and remove it.", tray.OnUi(() => TrayHarness.Texts<Label>(help)));
                Assert.False(tray.OnUi(() => TrayHarness.Descendants(help).OfType<PictureBox>().Single().Visible));

                tray.OnUi(() => TrayHarness.Descendants(help).OfType<Button>().Single().PerformClick());
                // Back restores the same label texts and shows the picture again.
                Assert.Equal(connectView, tray.OnUi(() => TrayHarness.Texts<Label>(help)));
                Assert.True(tray.OnUi(() => TrayHarness.Descendants(help).OfType<PictureBox>().Single().Visible));
            }
        }

        [Fact]
        public void AboutShowsTheCompanyVersionAndCopyright()
        {
            using (var tray = new TrayHarness())
            {
                tray.ClickMenu("About...");
                var about = tray.Dialog<FormAbout>();

                Assert.Equal("Fabrikam", tray.OnUi(() => TrayHarness.Text(about, "labelCompanyName")));
                Assert.Equal("Version 1.0.0.0", tray.OnUi(() => TrayHarness.Text(about, "labelVersion")));
                Assert.Equal("Copyright © Fabrikam 2026", tray.OnUi(() => TrayHarness.Text(about, "labelCopyrights")));
            }
        }

        [Fact]
        public void KeepTheValidComPortKeepsTheExistingPortsInOrder()
        {
            string[] existing = SerialPort.GetPortNames();
            // Worked case with existing ports COM1 and COM3: the input is COM250, an empty entry,
            // COM1, COM3, \\.\COM1, \\.\COM3, COM1 and COM3. The expected result is COM1;COM3: the
            // absent port and the empty entry are dropped, prefixed and repeated names are kept
            // once, and first-seen order is kept.
            string[] given = new[] { "COM250", "" }.Concat(existing).Concat(existing.Select(port => @"\\.\" + port)).Concat(existing.Select(port => port.ToUpperInvariant())).ToArray();

            Assert.Equal(string.Join(";", existing), CompanionForm.KeepTheValidComPort(given));
        }

        [Fact]
        public void ComPortCleanupDropsThePortsThatDoNotExist()
        {
            using (var output = new ConsoleOutput())
            using (var tray = new TrayHarness())
            {
                // COM99 is taken to be absent, so one tick should leave only the existing port,
                // without its \\.\ prefix.
                tray.CaptureConfiguration = @"\\.\COM99;\\.\" + BthEnumKeys.ExistingPort;
                tray.Call("timerComPortCleanup_Tick", null, System.EventArgs.Empty);
                Assert.Equal(BthEnumKeys.ExistingPort, tray.CaptureConfiguration);

                tray.CaptureConfiguration = @"\\.\" + BthEnumKeys.ExistingPort;
                // With nothing left to drop, the output length taken before the tick shows that
                // the tick writes nothing, so it changes nothing in Capture.
                int written = output.ToString().Length;
                tray.Call("timerComPortCleanup_Tick", null, System.EventArgs.Empty);
                Assert.Equal("", output.ToString().Substring(written));
            }
        }
    }
}
