/*
 * Checks how Capture errors and other statuses reach the Status dialog and the form's status list.
 * Every test of the class sets a radio address for its lifetime. Error events appended to the
 * events file become entries with their own buttons and turn the icon red. The nothing-to-listen
 * error is instead expected to be handled silently by reconfiguring ports when no inbound port is
 * configured. AddControlStatus is called directly to check which duplicates it keeps.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace Companion.Tests
{
    public class TrayStatusTests : IDisposable
    {
        public TrayStatusTests()
        {
            Environment.SetEnvironmentVariable("BLUETOOTH_STANDIN", "001122334455");
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("BLUETOOTH_STANDIN", null);
        }

        /// <summary>
        /// The title, description and visible buttons of each entry of the Status dialog.
        /// </summary>
        private static string[] Entries(TrayHarness tray, FormStatus status)
        {
            // Each entry becomes one string, such as "Error: description [Configure Retry]", so a
            // single comparison checks the title, the text and the visible buttons in order.
            return tray.OnUi(() => TrayHarness.Descendants(status).OfType<ControlStatus>().Where(entry => entry.Visible)
                .Select(entry => entry.Title + ": " + entry.Description + " [" + string.Join(" ", TrayHarness.Texts<Button>(entry)) + "]").ToArray());
        }

        [Fact]
        public void CaptureErrorsShowInTheStatusDialogWithTheirButtons()
        {
            using (var keys = new BthEnumKeys().AddInbound(BthEnumKeys.ExistingPort))
            using (var tray = new TrayHarness())
            {
                // The configured port matches the one inbound entry. In the next test a
                // non-matching configuration makes the same -47 error fix itself without a status.
                tray.CaptureConfiguration = @"\\.\" + BthEnumKeys.ExistingPort;

                tray.ClickMenu("Status...");
                var status = tray.Dialog<FormStatus>();
                Assert.Empty(Entries(tray, status));
                Assert.Equal(new[] { "No status to report." }, tray.OnUi(() => TrayHarness.Texts<Label>(status)));

                tray.Append("{\"event\":\"error\",\"result\":-92}");
                // -47 is SktErrors.ESKT_NOTHINGTOLISTEN. The other two codes are checked only by
                // the texts the dialog is expected to show for them.
                tray.Append("{\"event\":\"error\",\"result\":-47}");
                tray.Append("{\"event\":\"error\",\"result\":-5}");
                tray.WaitFor(() => Entries(tray, status).Length == 3);

                // The two buttons of the nothing-to-listen entry may appear in either order, so
                // Retry Configure is rewritten as Configure Retry before comparing.
                Assert.Equal(new[]
                {
                    "Error: This version of Companion has expired. Please install a newer version. []",
                    "Error: Capture has no serial port to listen on. Click Configure to choose the Bluetooth inbound port, or Retry. [Configure Retry]",
                    "Error: Capture reported the error -5. [Close]",
                }, Entries(tray, status).Select(entry => entry.Replace(" [Retry Configure]", " [Configure Retry]")));
                Assert.Equal(TrayHarness.Error, tray.IconColor);

                // Only the generic error entry has a visible Close button, and clicking it should
                // remove that entry from the form's list, leaving two of the three.
                tray.Post(() => TrayHarness.Descendants(status).OfType<Button>().First(button => button.Text == "Close" && button.Visible).PerformClick());
                tray.WaitFor(() => tray.Field<System.Collections.Generic.List<ControlStatus>>("statusList").Count == 2);
            }
        }

        [Fact]
        public void NothingToListenWithAConfigurationOfNoInboundPortReconfiguresCaptureSilently()
        {
            using (var keys = new BthEnumKeys().AddInbound(BthEnumKeys.ExistingPort))
            using (var tray = new TrayHarness())
            {
                // COM99 is not among the inbound ports, so the error should lead to a rewritten
                // configuration rather than a status.
                tray.CaptureConfiguration = @"\\.\COM99";

                tray.Append("{\"event\":\"error\",\"result\":-47}");
                tray.WaitFor(() => tray.CaptureConfiguration != @"\\.\COM99");

                Assert.Equal(BthEnumKeys.ExistingPort, tray.CaptureConfiguration);
                Assert.Empty(tray.Field<System.Collections.Generic.List<ControlStatus>>("statusList").Select(entry => entry.Description));
            }
        }

        [Fact]
        public void OnlyOneStatusIsKeptForEachIdBelowError()
        {
            using (var tray = new TrayHarness())
            {
                // Each entry is created on the UI thread, as its control must be, and then passed
                // to the private AddControlStatus.
                Func<ControlStatus.StatusId, ControlStatus> add = id =>
                {
                    var entry = tray.OnUi(() => new ControlStatus { Id = (int)id });
                    tray.Call("AddControlStatus", entry);
                    return entry;
                };
                add(ControlStatus.StatusId.statusIdNoBluetooth);
                var notConnectable = add(ControlStatus.StatusId.statusIdNotConnectable);
                var noBluetooth = add(ControlStatus.StatusId.statusIdNoBluetooth);
                var error = add(ControlStatus.StatusId.statusIdError);
                var other = add(ControlStatus.StatusId.statusIdOther);
                var secondError = add(ControlStatus.StatusId.statusIdError);
                var secondOther = add(ControlStatus.StatusId.statusIdOther);

                // Worked trace: the second No Bluetooth entry replaces the first and lands after
                // Not Connectable. Both Error entries and both Other entries stay, since
                // duplicates are dropped only for ids below Error.
                Assert.Equal(new[] { notConnectable, noBluetooth, error, other, secondError, secondOther },
                    tray.Field<System.Collections.Generic.List<ControlStatus>>("statusList"));
            }
        }
    }
}
