/*
 * Tests the daily trace listener and the Capture binding by running them against temporary files
 * and reading back what they produce. The listener test seeds nine dated log files, writes across
 * a forced day change, then checks which files survive and what today's file holds. The binding
 * tests share WithCaptureBinding, which opens the binding on a fresh events file. Each test gets a
 * function that appends one event line and a function that waits for the next event the binding
 * raised. The last test calls the configuration combiner through reflection.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Reflection;
using Companion.Capture;
using SocketMobile.Capture;
using Xunit;

namespace Companion.Tests
{
    /// <summary>
    /// The parts of the WPF program that run under Mono: its trace listener and its Capture binding.
    /// </summary>
    public class WpfTests
    {
        [Fact]
        public void DailyTraceListenerWritesOneFileADayAndKeepsTheSevenNewest()
        {
            // A unique folder per run keeps runs from sharing log files, and the finally block
            // deletes it recursively.
            string folder = Path.Combine(Path.GetTempPath(), "companion-logs-" + Guid.NewGuid());
            Directory.CreateDirectory(folder);
            try
            {
                for (int day = 1; day <= 9; day++)
                {
                    // The names run from 20240101 to 20240109, each stamped with its own date, so
                    // the newest six plus today's file make the seven the listener keeps.
                    string old = Path.Combine(folder, "Companion-TRACE-202401" + day.ToString("00") + ".log");
                    File.WriteAllText(old, "");
                    File.SetLastWriteTime(old, new DateTime(2024, 1, day));
                }

                using (var listener = new DailyTraceListener(folder))
                {
                    // This first write opens today's file. The next step backdates the private
                    // _CurrentDate field by one day. If that field is renamed, GetField returns
                    // null and SetValue throws.
                    listener.WriteLine("before midnight");
                    // The day turns: the next line closes the file, prunes, and opens today's file.
                    typeof(DailyTraceListener).GetField("_CurrentDate", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(listener, DateTime.Today.AddDays(-1));
                    listener.WriteLine("after midnight");
                }

                string today = "Companion-TRACE-" + DateTime.Today.ToString("yyyyMMdd") + ".log";
                // Days 1 to 3 are gone. Today's file sorts last because yyyyMMdd names sort by
                // date.
                Assert.Equal(new[] { "Companion-TRACE-20240104.log", "Companion-TRACE-20240105.log", "Companion-TRACE-20240106.log",
                    "Companion-TRACE-20240107.log", "Companion-TRACE-20240108.log", "Companion-TRACE-20240109.log", today },
                    Directory.GetFiles(folder).Select(Path.GetFileName).OrderBy(name => name));
                // Both lines are in one file, so reopening today's file after the day change must
                // append, not truncate. CRLF is turned into LF so the check holds under either
                // newline convention.
                Assert.Equal("before midnight\nafter midnight\n", File.ReadAllText(Path.Combine(folder, today)).Replace("\r\n", "\n"));
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }

        /// <summary>
        /// Runs test with a Capture binding opened on a fresh events file of the Capture stand-in;
        /// test gets the line appender and the events the binding raised, in order.
        /// </summary>
        private static void WithCaptureBinding(Action<AppCaptureBinding, Action<string>, Func<string>> test)
        {
            string events = Path.Combine(Path.GetTempPath(), "companion-" + Guid.NewGuid() + ".events");
            File.WriteAllText(events, "");
            // The variable is set before the binding is created, so Init finds this events file.
            Environment.SetEnvironmentVariable("CAPTURE_STANDIN", events);
            try
            {
                // The handlers may run on a thread other than the test's. The BlockingCollection
                // lets next() wait for them in the order they were raised.
                var raised = new BlockingCollection<string>();
                var binding = new AppCaptureBinding();
                binding.CaptureOpened += (sender, e) => raised.Add("opened " + e.captureVersion);
                binding.CaptureTerminated += (sender, e) => raised.Add("terminated " + e.Result);
                binding.ConnectedStateChanged += (sender, e) => raised.Add("connected " + e.connected);
                binding.DeviceArrival += (sender, e) => raised.Add("arrival " + e.CaptureDevice.GetDeviceInfo().Name + ", connected " + binding.Connected);
                binding.DeviceRemoval += (sender, e) => raised.Add("removal " + e.CaptureDevice.GetDeviceInfo().Name);
                binding.DecodedData += (sender, e) => raised.Add("data " + e.DecodedData.DataToUTF8String);
                Func<string> next = () =>
                {
                    string item;
                    // Each wait lasts at most 10000 ms, so a missing event fails the assertion
                    // instead of hanging the test.
                    Assert.True(raised.TryTake(out item, 10000));
                    return item;
                };

                // Init raises a disconnected state and then CaptureOpened. The expected text is
                // built from a separate CaptureHelper session: the version, two spaces, then the
                // date.
                binding.Init("COM48");
                Assert.Equal("connected False", next());
                var capture = new CaptureHelper();
                capture.OpenAsync("", "", "").Wait();
                var version = capture.GetCaptureVersionAsync().Result;
                capture.CloseAsync().Wait();
                Assert.Equal("opened " + version.ToStringVersion() + "  " + version.ToStringDate(false), next());

                // Each appended line ends with a newline, so the events file holds one event per
                // line.
                test(binding, line => File.AppendAllText(events, line + "\n"), next);
                binding.Shutdown();
            }
            finally
            {
                File.Delete(events);
            }
        }

        [Fact]
        public void CaptureBindingOpensCaptureAndPassesOnArrivalRemovalAndData()
        {
            WithCaptureBinding((binding, append, next) =>
            {
                append(TrayDeviceTests.ScannerOne);
                // Connected is still False inside the arrival handler, so arrival is raised before
                // the connected change.
                Assert.Equal("arrival Scanner One, connected False", next());
                Assert.Equal("connected True", next());

                append("{\"event\":\"data\",\"address\":\"0011223344AA\",\"data\":\"0123456789\"}");
                Assert.Equal("data 0123456789", next());

                append("{\"event\":\"removal\",\"address\":\"0011223344AA\"}");
                Assert.Equal("removal Scanner One", next());
                Assert.Equal("connected False", next());
            });
        }

        [Fact]
        public void CaptureBindingReopensCaptureAfterAnAbnormalTermination()
        {
            WithCaptureBinding((binding, append, next) =>
            {
                // A termination with result -32 should produce a disconnect, then the termination,
                // then a fresh CaptureOpened.
                append("{\"event\":\"terminate\",\"result\":-32}");
                Assert.Equal("connected False", next());
                Assert.Equal("terminated -32", next());
                Assert.StartsWith("opened ", next());
            });
        }

        [Fact]
        public void CombiningTheConfigurationAddsEachMissingInboundPortOnce()
        {
            var combine = typeof(AppCaptureBinding).Assembly.GetType("Companion.Utilities").GetMethod("CombineOriginalCaptureConfiguration");
            // COM12 is already present and is not added again. COM1 gains the \\.\ prefix and is
            // joined with ';'. The empty name adds nothing.
            Assert.Equal(@"\\.\COM12;\\.\COM1", combine.Invoke(null, new object[] { @"\\.\COM12", new[] { "COM1", "COM12", "" } }));
        }
    }
}
