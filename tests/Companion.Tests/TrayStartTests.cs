using System;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace Companion.Tests
{
    public class TrayStartTests
    {
        private static void RunProgramMain()
        {
            typeof(CompanionForm).Assembly.EntryPoint.Invoke(null, null);
        }

        [Fact]
        public void ProgramMainOpensCaptureAndShowsTheTrayMenu()
        {
            using (var tray = new TrayHarness(start: RunProgramMain))
            {
                tray.WaitForCaptureOpen();

                Assert.True(tray.OnUi(() => tray.Field<NotifyIcon>("trayIcon").Visible));
                Assert.Equal(new[] { "Help to connect...", "Status...", "Configure...", "About...", "-", "Exit" }, tray.MenuTexts);
            }
        }
    }
}
