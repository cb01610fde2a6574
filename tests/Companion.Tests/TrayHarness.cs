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
    /// Runs the tray program's form on its own UI thread, with the Capture stand-in reading a fresh
    /// events file, and lets a test look at it as a user would: tray menu, tray icon, open dialogs.
    /// </summary>
    internal sealed class TrayHarness : IDisposable
    {
        public readonly string EventsFile = Path.Combine(Path.GetTempPath(), "companion-" + Guid.NewGuid() + ".events");
        public CompanionForm Form;
        private readonly Thread thread;

        /// <summary>
        /// start runs on the UI thread and must end by running the message loop; by default it runs
        /// a new CompanionForm, as Program.Main does.
        /// </summary>
        public TrayHarness(bool captureRunning = true, Action start = null)
        {
            if (captureRunning)
                File.WriteAllText(EventsFile, "");
            Environment.SetEnvironmentVariable("CAPTURE_STANDIN", EventsFile);
            thread = new Thread(new ThreadStart(start ?? (() => Application.Run(new CompanionForm()))));
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            WaitFor(() => Form != null, () => Form = Application.OpenForms.OfType<CompanionForm>().FirstOrDefault());
        }

        public bool Running => thread.IsAlive;

        public T Field<T>(string name)
        {
            return (T)typeof(CompanionForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static).GetValue(Form);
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
        public void WaitFor(Func<bool> condition, Action poll = null)
        {
            for (DateTime end = DateTime.Now.AddSeconds(10); DateTime.Now < end; Thread.Sleep(50))
            {
                poll?.Invoke();
                if (Form == null ? condition() : OnUi(condition))
                    return;
            }
            throw new TimeoutException("The tray program did not reach the expected state.");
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

        public static string[] Texts(Control parent)
        {
            return parent.Controls.Cast<Control>().Where(control => control.Visible).Select(control => control.Text).ToArray();
        }

        public void Dispose()
        {
            if (thread.IsAlive && Form != null && !Form.IsDisposed)
                Post(() => Application.Exit());
            thread.Join(10000);
            File.Delete(EventsFile);
        }
    }
}
