/*
 * Covers the program's start and end. It runs the real entry point, checks that the user is asked
 * to retry or cancel when Capture cannot be opened, and checks that Capture is reopened after it
 * reports an abnormal termination.
 */
using System;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace Companion.Tests
{
    public class TrayStartTests
    {
        private static void RunProgramMain()
        {
            // The null argument array fits an entry point without parameters. The entry point runs
            // on the UI thread inside the posted start action.
            typeof(CompanionForm).Assembly.EntryPoint.Invoke(null, null);
        }

        [Fact]
        public void ProgramMainOpensCaptureShowsTheTrayMenuAndExits()
        {
            using (var tray = new TrayHarness(start: RunProgramMain))
            {
                Assert.True(tray.OnUi(() => tray.Field<NotifyIcon>("trayIcon").Visible));
                Assert.Equal(new[] { "Help to connect...", "Status...", "Configure...", "About...", "-", "Exit" }, tray.MenuTexts);

                tray.ClickMenu("Exit");
                Assert.True(tray.Ended(5000));
            }
        }

        [Fact]
        public void WithoutCaptureTheUserIsAskedToRetryOrCancel()
        {
            // With captureRunning false, the events file is never created, and the constructor
            // does not wait for Capture to open.
            using (var tray = new TrayHarness(captureRunning: false))
            {
                tray.Answer("Companion Error", "Retry");
                tray.Answer("Companion Error", "Cancel");

                Assert.True(tray.Ended(5000));
                // After Cancel, Capture was never opened, so the cleanup timer field was never
                // set.
                Assert.Null(tray.Field<System.Windows.Forms.Timer>("timerComPortCleanup"));
            }
        }

        [Fact]
        public void AbnormalTerminationClosesAndReopensCapture()
        {
            using (var tray = new TrayHarness())
            {
                var cleanupOfFirstOpen = tray.Field<System.Windows.Forms.Timer>("timerComPortCleanup");

                tray.Append("{\"event\":\"terminate\",\"result\":-32}");
                // The timer is compared by reference: a new timer object shows that Capture was
                // opened again after the terminate event.
                tray.WaitFor(() => tray.Field<System.Windows.Forms.Timer>("timerComPortCleanup") != cleanupOfFirstOpen);

                tray.Append(TrayDeviceTests.ScannerOne);
                tray.WaitFor(() => tray.MenuTexts[0] == "Scanner One");
            }
        }
    }
}
