using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Companion.Tests
{
    /// <summary>
    /// Runs the tray program on the tests' UI thread, with the Capture stand-in reading a fresh
    /// events file, and lets a test look at it as a user would: tray menu, tray icon, open dialogs.
    /// </summary>
    internal sealed class TrayHarness : IDisposable
    {
        public readonly string EventsFile = Path.Combine(Path.GetTempPath(), "companion-" + Guid.NewGuid() + ".events");
        public CompanionForm Form;
        private Exception error;

        /// <summary>
        /// One UI thread runs every test's program inside a message loop of its own, the base loop:
        /// Mono's Windows Forms posts every thread's events to the first thread that used it. Mono
        /// may leave a program's loop waiting after its form is gone, so a program counts as ended
        /// once its form is disposed, and the next one starts after the base loop takes over again.
        /// </summary>
        private static readonly UiThread ui = new UiThread();

        private sealed class UiThread
        {
            public SynchronizationContext Loop;
            public int BaseLoops;

            /// <summary>
            /// The thread touches no static field of the harness, whose initializer waits for it.
            /// </summary>
            public UiThread()
            {
                var ready = new ManualResetEventSlim();
                var thread = new Thread(() =>
                {
                    new Control().CreateControl();
                    Loop = SynchronizationContext.Current;
                    ready.Set();
                    for (;;)
                    {
                        Interlocked.Increment(ref BaseLoops);
                        Application.Run();
                    }
                });
                thread.IsBackground = true;
                thread.SetApartmentState(ApartmentState.STA);
                thread.Start();
                ready.Wait();
            }

            /// <summary>
            /// Ends the loops left by earlier programs, and any quit message they left, until the
            /// base loop starts again; a quit message goes to the innermost loop, in order with the
            /// messages before it.
            /// </summary>
            public void ReturnToBaseLoop()
            {
                int loops = BaseLoops;
                for (int quits = 0; !SpinWait.SpinUntil(() => BaseLoops != loops, quits == 0 ? 0 : 1000); quits++)
                {
                    if (quits == 10)
                        throw new TimeoutException("A message loop of an earlier program does not end.");
                    Loop.Post(state => Application.ExitThread(), null);
                }
                var done = new ManualResetEventSlim();
                Loop.Post(state => done.Set(), null);
                done.Wait();
            }
        }

        /// <summary>
        /// start runs the program on the UI thread; by default a new CompanionForm, as Program.Main
        /// runs it.
        /// </summary>
        public TrayHarness(bool captureRunning = true, Action start = null)
        {
            if (captureRunning)
                File.WriteAllText(EventsFile, "");
            Environment.SetEnvironmentVariable("CAPTURE_STANDIN", EventsFile);
            start = start ?? (() => Application.Run(new CompanionForm()));
            ui.ReturnToBaseLoop();
            ui.Loop.Post(state =>
            {
                try
                {
                    start();
                }
                catch (Exception e)
                {
                    error = e;
                }
            }, null);
            WaitFor(() => Form != null, () => Form = Application.OpenForms.OfType<CompanionForm>().FirstOrDefault());
            // Once open, the program's one-shot timer is done: left running, it would tick on in the
            // next test's program, on the same thread.
            if (captureRunning)
                WaitForCaptureOpen();
        }

        public bool Ended(int milliseconds)
        {
            return SpinWait.SpinUntil(() => Form.IsDisposed, milliseconds);
        }

        public T Field<T>(string name)
        {
            return (T)typeof(CompanionForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static).GetValue(Form);
        }

        /// <summary>
        /// Calls a private method of the form on the UI thread.
        /// </summary>
        public object Call(string method, params object[] arguments)
        {
            return OnUi(() => typeof(CompanionForm).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static).Invoke(Form, arguments));
        }

        public T OnUi<T>(Func<T> function)
        {
            return (T)Form.Invoke(function);
        }

        public void OnUi(Action action)
        {
            Form.Invoke(action);
        }

        /// <summary>
        /// Starts action on the UI thread without waiting, for a click that opens a modal dialog.
        /// </summary>
        public void Post(Action action)
        {
            Form.BeginInvoke(action);
        }

        public void Append(string line)
        {
            File.AppendAllText(EventsFile, line + "\n");
        }

        /// <summary>
        /// Waits until condition holds on the UI thread; poll, when given, runs before each check.
        /// </summary>
        public void WaitFor(Func<bool> condition, Action poll = null, [System.Runtime.CompilerServices.CallerLineNumber] int line = 0)
        {
            for (DateTime end = DateTime.Now.AddSeconds(10); DateTime.Now < end; Thread.Sleep(50))
            {
                poll?.Invoke();
                if (Form == null || Form.IsDisposed ? condition() : OnUi(condition))
                    return;
            }
            throw new TimeoutException("The tray program did not reach the state awaited on line " + line + ".", error);
        }

        public void WaitForCaptureOpen()
        {
            WaitFor(() => Field<System.Windows.Forms.Timer>("timerComPortCleanup") != null);
        }

        public string[] MenuTexts => OnUi(() => Field<ContextMenu>("trayMenu").MenuItems.Cast<MenuItem>().Select(item => item.Text).ToArray());

        public void ClickMenu(string text)
        {
            Post(() => Field<ContextMenu>("trayMenu").MenuItems.Cast<MenuItem>().First(item => item.Text == text).PerformClick());
        }

        /// <summary>
        /// The placeholder icons are plain squares: green connected, grey disconnected, red error.
        /// </summary>
        public Color IconColor => OnUi(() => Field<NotifyIcon>("trayIcon").Icon.ToBitmap().GetPixel(8, 8));

        public static readonly Color Connected = Color.FromArgb(0, 160, 0);
        public static readonly Color Disconnected = Color.FromArgb(128, 128, 128);
        public static readonly Color Error = Color.FromArgb(200, 0, 0);

        /// <summary>
        /// The open dialog of the given type, once it has loaded.
        /// </summary>
        public T Dialog<T>() where T : Form
        {
            T dialog = null;
            WaitFor(() => (dialog = Application.OpenForms.OfType<T>().FirstOrDefault()) != null && dialog.Visible);
            return dialog;
        }

        /// <summary>
        /// Clicks a button of the open form with the given title, such as a message box.
        /// </summary>
        public void Answer(string title, string button)
        {
            Form box = null;
            WaitFor(() => (box = Application.OpenForms.Cast<Form>().FirstOrDefault(form => form.Text == title && form.Visible)) != null);
            Post(() => Descendants(box).OfType<Button>().First(control => control.Text == button).PerformClick());
            WaitFor(() => box.IsDisposed || !box.Visible);
            Thread.Sleep(100);
        }

        public static Control[] Descendants(Control parent)
        {
            return parent.Controls.Cast<Control>().SelectMany(control => new[] { control }.Concat(Descendants(control))).ToArray();
        }

        /// <summary>
        /// The text of the control with the given name inside parent.
        /// </summary>
        public static string Text(Control parent, string name)
        {
            return Descendants(parent).First(control => control.Name == name).Text;
        }

        /// <summary>
        /// The texts of the visible controls of the given type inside parent.
        /// </summary>
        public static string[] Texts<T>(Control parent) where T : Control
        {
            return Descendants(parent).OfType<T>().Where(control => control.Visible).Select(control => control.Text).ToArray();
        }

        public string CaptureConfiguration
        {
            get
            {
                var capture = Field<SocketMobile.Capture.CaptureHelper>("capture");
                return OnUi(() => capture.GetSerialPortConfigurationAsync().Result.Value);
            }
            set
            {
                var capture = Field<SocketMobile.Capture.CaptureHelper>("capture");
                OnUi(() => capture.SetSerialPortConfigurationAsync(value).Wait());
            }
        }

        public void Dispose()
        {
            if (!Form.IsDisposed)
            {
                Form[] dialogs;
                while ((dialogs = OnUi(() => Application.OpenForms.Cast<Form>().Where(form => form != Form && form.Visible).ToArray())).Length > 0)
                    Close(dialogs);
                Thread.Sleep(100);
                Post(() => Form.Close());
                Ended(10000);
            }
            File.Delete(EventsFile);
            if (error != null)
                throw new InvalidOperationException("The tray program failed.", error);
        }

        /// <summary>
        /// Closes modal dialogs; the pauses here and in Dispose let a modal message loop end, as
        /// closing the form while one is ending leaves Mono's message loop of the program waiting.
        /// </summary>
        public void Close(params Form[] dialogs)
        {
            Post(() => Array.ForEach(dialogs, dialog => dialog.Close()));
            WaitFor(() => dialogs.All(dialog => dialog.IsDisposed || !dialog.Visible));
            Thread.Sleep(100);
        }
    }
}
