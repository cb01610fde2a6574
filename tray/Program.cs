/*
 * Starts the tray application only when no other instance holds the named mutex, then runs
 * CompanionForm until it exits.
 */
using System;
using System.Windows.Forms;
using System.Threading;

namespace Companion
{
    static class Program
    {
        static Mutex Singleton;

        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main()
        {
            Singleton = new Mutex(false, "SINGLETON_MUTEX");
            // A zero timeout tests ownership without waiting; on failure the handle is closed and
            // null marks a second instance, which exits.
            if (!Singleton.WaitOne(0, false))
            {
                Singleton.Close();
                Singleton = null;
            }

            if (Singleton != null)
            {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                Application.Run(new CompanionForm());
                Singleton.Dispose();
            }
        }
    }
}
