/*
 * Drives the tray program through one scanner's life. An arrival event appended to the events file
 * adds the scanner as the first menu entry and turns the icon to the connected colour. Clicking
 * that entry opens its information dialog, and a removal event for the same address takes the
 * entry away and brings back the disconnected colour.
 */
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace Companion.Tests
{
    public class TrayDeviceTests
    {
        public const string ScannerOne = "{\"event\":\"arrival\",\"address\":\"0011223344AA\",\"name\":\"Scanner One\",\"typeName\":\"Scanner\",\"type\":1,\"firmware\":\"1.2.3\",\"firmwareDate\":\"2024-05-01\",\"battery\":80}";

        [Fact]
        public void ArrivalAddsTheScannerWithItsInformationAndRemovalTakesItAway()
        {
            using (var tray = new TrayHarness())
            {
                tray.Append(ScannerOne);
                tray.WaitFor(() => tray.MenuTexts[0] == "Scanner One");
                Assert.Equal(TrayHarness.Connected, tray.IconColor);

                tray.ClickMenu("Scanner One");
                var info = tray.Dialog<FormDeviceInfo>();
                // The test waits on the battery label before reading the other labels, giving the
                // dialog time to fill them after it becomes visible.
                tray.WaitFor(() => TrayHarness.Text(info, "labelDeviceBatteryLevel") == "80%");
                Assert.Equal("Scanner One", tray.OnUi(() => TrayHarness.Text(info, "labelDeviceName")));
                Assert.Equal("Scanner", tray.OnUi(() => TrayHarness.Text(info, "labelDeviceType")));
                Assert.Equal("1.2.3 May 1, 2024", tray.OnUi(() => TrayHarness.Text(info, "labelDeviceVersion")));
                tray.Close(info);

                tray.Append("{\"event\":\"removal\",\"address\":\"0011223344AA\"}");
                tray.WaitFor(() => !tray.MenuTexts.Contains("Scanner One"));
                Assert.Equal(TrayHarness.Disconnected, tray.IconColor);
            }
        }
    }
}
