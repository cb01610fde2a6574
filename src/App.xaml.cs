using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows;
using System.Windows.Threading;

namespace Companion
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            bool createdNew;
            // The mutex is created already owned and kept in a static field, so it stays held for
            // the whole process. A second copy sees the name taken and shuts down before any
            // logging, tray icon or window is set up.
            _mutex = new Mutex(true, "FabrikamCompanionMutex", out createdNew);
            if (!createdNew)
            {
                Utilities.Trace("OnStartup - app is already running, exiting this instance");
                Application.Current.Shutdown();
                return;
            }
            
            base.OnStartup(e);
            // The log listener must be added before the start banner is written, or the banner
            // never reaches the daily log file.
            AddLogFileListener();
            Trace.TraceInformation("-------------------------------- app start --------------------------------");
            // From here on every trace write is flushed at once, so lines written just before a
            // crash are not lost in a buffer.
            Trace.AutoFlush = true;

            // Registered before the rest of startup so exceptions on the dispatcher thread from
            // settings import or window creation are reported too.
            Current.DispatcherUnhandledException += AppDispatcherUnhandledException;

            Trace.TraceInformation("AppCenterStart Begin...");

            Microsoft.AppCenter.AppCenter.Start("{APPCENTER_APP_SECRET}",
                   typeof(Microsoft.AppCenter.Analytics.Analytics), typeof(Microsoft.AppCenter.Crashes.Crashes));

            Trace.TraceInformation("AppCenterStart Finished...");

            appModel = new Companion.Models.AppModel();
            ParseStartupArgs(appModel);

            // if no flags currently set check for registry startup flags
            CheckStartupFlags();

            // check settings folder location
            Utilities.Trace("App - Companion Program Data path: " + GetCompanionProgramDataPath());

            // check if this is the app first run after installing
            AppFirstRunCheckSettings();
            
            SetupTrayIcon();
            // The window is created here but not shown; the app starts with only the tray icon.
            MainWindow = new MainWindow(appModel);
            MainWindow.Closing += MainWindow_Closing;
            MainWindow.Closed += MainWindow_Closed;
        }


        // users shows log from Support window, this function sets up that pipeline
        void AddLogFileListener()
        {
            try
            {
                string logFolder = Utilities.GetLogFolder();
                if (!Directory.Exists(logFolder))
                {
                    // create folder
                    Directory.CreateDirectory(logFolder);
                }
                var listener = new DailyTraceListener(logFolder);
                Trace.Listeners.Add(listener);
            }
            catch (Exception e)
            {
                // try to create the log folder failed, you are out of luck for now for logging
                Utilities.Trace("Log folder create FAILED: " + e.Message);
                Microsoft.AppCenter.Analytics.Analytics.TrackEvent("App Startup - Log folder create failed");
            }
        }

        /// <summary>
        /// App parses and process all arguments it is starting with
        /// start --comport comN where N is a number between 3 and 256
        /// </summary>
        /// <param name="model"></param>
        void ParseStartupArgs(Models.AppModel model)
        {
            String[] args = Environment.GetCommandLineArgs();
            Dictionary<string, string> dictionary = new Dictionary<string, string>();
            // Arguments are read as key/value pairs from index 1, because index 0 is the program
            // path. An odd trailing argument is ignored, and a repeated key makes Dictionary.Add
            // throw.
            for (int i = 1; i + 1 < args.Length; i += 2)
            {
                // Every "--" is stripped and the key is lowercased, so "--ComPort com5" gives key
                // "comport" and value "COM5".
                string key = args[i].Replace("--", "");
                // normalize key value to be all low case
                key = key.ToLower();
                // decode each argument
                dictionary.Add(key, args[i + 1]);
            }

            // now process all valid arguments
            if (dictionary.ContainsKey("comport"))
            {
                // commport argument set, check its value and return true if valid
                string value = dictionary["comport"].ToUpper();
                if (ValidateComPortArg(value))
                {
                    // argument is valid.
                    // set it in the model
                    model.inboundComPort = value;
                    Utilities.Trace("App startup - com port flag set to: " + value);
                }
                else
                {
                    Utilities.Trace("App startup - com port flag invalid: --comport " + value);
                }
            }
        }
        /// <summary>
        /// validate the string value is a valid com port string
        /// </summary>
        /// <param name="value"></param>
        /// <returns>true if valid, false if not</returns>
        bool ValidateComPortArg(string value)
        {
            // value must be a string with COM followed by a port number
            if (value == string.Empty)
                return false;
            // length must be 4, 5 or 6
            if (value.Length < 4 || value.Length > 6)
                return false;
            bool validated = (value.IndexOf("COM") == 0);
            // decode the port number rest of the string
            string portString = value.Substring(3);
            // validate port number
            bool portNumValidated = false;
            // TryParse rejects "COM3BO" and "COMCOM"; "COM-2" and "COM300" parse but fail the 3 to
            // 256 range.
            if (Int32.TryParse(portString, out int portNum))
            {
                portNumValidated = portNum >= 3 && portNum <= 256;
            }
            return validated && portNumValidated;
        }

        /// <summary>
        /// test helper function. to be called manually from parse args function
        /// to make sure the validate com port arg function is working properly
        /// </summary>
        void TestValidateComportArgs()
        {
            // Expected results: only "COM11", "COM3" and "COM256" return true; "COM3BOO" and
            // "COMM222" fail on length, "COM0" on range.
            string testdata; bool success;
            testdata = "";
            success = ValidateComPortArg(testdata);
            Utilities.Trace(string.Format("testdata: {0} success: {1}", testdata, success));
            testdata = "COM3BOO";
            success = ValidateComPortArg(testdata);
            Utilities.Trace(string.Format("testdata: {0} success: {1}", testdata, success));
            testdata = "COM3BO";
            success = ValidateComPortArg(testdata);
            Utilities.Trace(string.Format("testdata: {0} success: {1}", testdata, success));
            testdata = "CO";
            success = ValidateComPortArg(testdata);
            Utilities.Trace(string.Format("testdata: {0} success: {1}", testdata, success));
            testdata = "-11";
            success = ValidateComPortArg(testdata);
            Utilities.Trace(string.Format("testdata: {0} success: {1}", testdata, success));
            testdata = "COM";
            success = ValidateComPortArg(testdata);
            Utilities.Trace(string.Format("testdata: {0} success: {1}", testdata, success));
            testdata = "COM0";
            success = ValidateComPortArg(testdata);
            Utilities.Trace(string.Format("testdata: {0} success: {1}", testdata, success));
            testdata = "COM-";
            success = ValidateComPortArg(testdata);
            Utilities.Trace(string.Format("testdata: {0} success: {1}", testdata, success));
            testdata = "COM-2";
            success = ValidateComPortArg(testdata);
            Utilities.Trace(string.Format("testdata: {0} success: {1}", testdata, success));
            testdata = "COMCOM";
            success = ValidateComPortArg(testdata);
            Utilities.Trace(string.Format("testdata: {0} success: {1}", testdata, success));
            testdata = "COMM222";
            success = ValidateComPortArg(testdata);
            Utilities.Trace(string.Format("testdata: {0} success: {1}", testdata, success));
            testdata = "COM300";
            success = ValidateComPortArg(testdata);
            Utilities.Trace(string.Format("testdata: {0} success: {1}", testdata, success));
            testdata = "COM11";
            success = ValidateComPortArg(testdata);
            Utilities.Trace(string.Format("testdata: {0} success: {1}", testdata, success));
            testdata = "COM3";
            success = ValidateComPortArg(testdata);
            Utilities.Trace(string.Format("testdata: {0} success: {1}", testdata, success));
            testdata = "COM256";
            success = ValidateComPortArg(testdata);
            Utilities.Trace(string.Format("testdata: {0} success: {1}", testdata, success));
        }

        private void SetupTrayIcon()
        {
            Utilities.Trace("SetupTrayIcon - start");

            _notifyIcon = new System.Windows.Forms.NotifyIcon();

            _notifyIcon.DoubleClick += (s, args) => ShowMainWindow();

            // trap clicks on icon, show the window unless it is a right click, which displays the context menu
            _notifyIcon.MouseClick += (s, args) =>
            {
                OnClick(s, args);
            };

            _notifyIcon.Icon = Companion.Properties.Resources.appIcon;
            _notifyIcon.Text = "Fabrikam Companion";
            // The Visible flag is set last, so the icon appears with its image, tooltip and menu
            // already in place.
            _notifyIcon.ContextMenuStrip = new System.Windows.Forms.ContextMenuStrip();
            _notifyIcon.ContextMenuStrip.Items.Add("Open...").Click += (s, e) => ShowMainWindow();
            _notifyIcon.ContextMenuStrip.Items.Add("Exit").Click += (s, e) => ExitApplication();
            _notifyIcon.Visible = true;

            Utilities.Trace("SetupTrayIcon - end");
        }

        void ExitApplication()
        {
            Utilities.Trace("ExitApplication");
            // The flag must be set before Close, otherwise MainWindow_Closing cancels the close
            // and only hides the window.
            appModel.appShuttingDown = true;
            MainWindow.Close();
        }

        private void ShowMainWindow()
        {
            // Invoke runs the body synchronously on the UI thread, where the window's members must
            // be accessed.
            Current.Dispatcher.Invoke(new Action(() =>
            {
                // need to ensure it is opened
                if (MainWindow.IsVisible || MainWindow.Visibility == Visibility.Visible)
                {
                    Utilities.Trace("ShowMainWindow - IsVisible, Activate");
                    // Activate alone does not restore a minimized window, so the state is reset
                    // first.
                    if (MainWindow.WindowState == WindowState.Minimized)
                    {
                        MainWindow.WindowState = WindowState.Normal;
                    }

                    // The visible branch makes repeated calls from clicks and menu items harmless.
                    MainWindow.Activate();
                }
                else
                {
                    Utilities.Trace("ShowMainWindow - not visible, Show");
                    try
                    {
                        // Show throws once the window has been closed; the catch reports the error
                        // and offers to close the app.
                        MainWindow.Show();
                    }
                    catch (Exception e)
                    {
                        Utilities.Trace("ShowMainWindow MainWindow.Show() - EXCEPTION: " + e.Message);
                        Microsoft.AppCenter.Crashes.Crashes.TrackError(e);
                        ShowUnhandledException();
                    }
                }
            }));
        }

        private void OnClick(object s, System.Windows.Forms.MouseEventArgs args)
        {
            // show the main window if it is a left or middle button click
            if (args.Button != System.Windows.Forms.MouseButtons.Right)
            {
                ShowMainWindow();
            }
        }

        void MainWindow_Closing(object senderObject, System.ComponentModel.CancelEventArgs e)
        {
            Utilities.Trace($"MainWindow_Closing - appShuttingDown: {appModel.appShuttingDown}");

            // only close the app if the menu item was used
            if (!appModel.appShuttingDown)
            {
                // Cancelling and hiding keeps the same window object alive so the tray can show it
                // again.
                e.Cancel = true;
                MainWindow.Hide();
            }
        }

        void MainWindow_Closed(object sender, EventArgs e)
        {
            Utilities.Trace("MainWindow_Closed");

            if (null != _notifyIcon)
            {
                Utilities.Trace("MainWindow_Closed - icon != null");

                // Hiding before Dispose removes the icon from the tray at once instead of leaving
                // it behind until the pointer passes over it.
                _notifyIcon.Visible = false;
                _notifyIcon.Dispose();
                _notifyIcon = null;
            }
        }

        /// <summary>
        /// checks startup flags. if found, updates the app settings accordingly.
        /// 
        /// WedgeEnabled detected = if 0 (false), wedge is disabled, if 1: enabled (default)
        /// </summary>
        void CheckStartupFlags()
        {
            // Opened writable because the value is deleted once it has been applied.
            using (var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey("Software\\Fabrikam\\Fabrikam Companion", true))
            {
                if (key != null)
                {
                    object o = key.GetValue("WedgeEnabled");
                    if (o != null)
                    {
                        // Any stored number other than 1 disables the wedge. A value Convert
                        // cannot turn into a UInt32 throws before the delete, so it is not
                        // removed.
                        bool wedgeEnabled = Convert.ToUInt32(o) == 1;
                        EnableWedgeSetting(wedgeEnabled);
                        // Deleting makes the flag one-shot; later starts keep the saved setting.
                        key.DeleteValue("WedgeEnabled");
                    }
                    else
                    {
                        Utilities.Trace("App - CheckStartupFlags: WedgeEnabled registry flag not found");
                    }
                    key.Close();
                }
            }
        }

        public void EnableWedgeSetting(bool enabled)
        {
            Utilities.Trace($"App - EnableWedgeSetting: {enabled}");
            Companion.Properties.Settings.Default.WedgeEnabled = enabled;
            Companion.Properties.Settings.Default.Save();
        }

        public void AppFirstRunCheckSettings()
        {
            bool firstRun = Companion.Properties.Settings.Default.FirstRun;
            Utilities.Trace($"App - AppFirstRunCheckSettings - UpdateSettings - app first run after install: {firstRun}");
            if (firstRun)
            {
                Utilities.Trace($"App - AppFirstRunCheckSettings - upgrading settings");
                // FirstRun is cleared and saved before the file import, so a file that fails to
                // import is not retried on the next start.
                Companion.Properties.Settings.Default.FirstRun = false;
                Companion.Properties.Settings.Default.Save();

                // at the first run after install look for app settings in file 
                HandleAppSettingsFile();
            }
        }

        /// <summary>
        /// if an appconfig.json file exists, overrite the current settings with it
        /// 
        /// sample file:
        ///{
        ///    "WedgeEnabled": false,
        ///    "WedgePrefixData": "Testdata-Prefix-COPY",
        ///    "WedgeSuffixData": "Testdata-Suffix-ENTER"
        ///}
        /// </summary>
        public void HandleAppSettingsFile()
        {
            Utilities.Trace("App - HandleAppSettingsFile");
            bool wedge = false;
            string prefix = string.Empty;
            string suffix = string.Empty;

            // example of "c:\programdata\Fabrikam\companion\appconfig.json"
            String appconfigfile = GetCompanionProgramDataPath();
            appconfigfile = Path.Combine(appconfigfile, "appconfig.json");

            if (File.Exists(appconfigfile))
            {
                try
                {
                    using (StreamReader file = File.OpenText(appconfigfile))
                    {
                        using (JsonTextReader reader = new JsonTextReader(file))
                        {
                            // The cast throws if the root is not a JSON object; the catch then
                            // leaves all settings unchanged.
                            JObject o = (JObject)JToken.ReadFrom(reader);
                            // A missing key gives false for WedgeEnabled and null for the prefix
                            // and suffix.
                            wedge = o.Value<bool>("WedgeEnabled");
                            prefix = o.Value<string>("WedgePrefixData");
                            suffix = o.Value<string>("WedgeSuffixData");
                        }
                    }

                    // set settings
                    Companion.Properties.Settings.Default.WedgeEnabled = wedge;
                    Companion.Properties.Settings.Default.WedgePrefixData = prefix;
                    Companion.Properties.Settings.Default.WedgeSuffixData = suffix;
                    Companion.Properties.Settings.Default.Save();

                    Utilities.Trace($"HandleAppSettingsFile - new values: WedgeEnabled: {wedge} Prefix data: {prefix} Suffix data: {suffix}");
                }
                catch (Exception e)
                {
                    Utilities.Trace("App - HandleAppSettingsFile ERROR - appconfig.json settings ignored. Message: " + e.Message);
                }
            }
            else
            {
                Utilities.Trace("App - HandleAppSettingsFile - no app config file found at: " + appconfigfile);
            }
        }

        // helper function to provide the Companion's programmdata path
        // example: "C:\ProgramData\Fabrikam\Companion\"
        private string GetCompanionProgramDataPath()
        {
            string config = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            config = Path.Combine(config, "Fabrikam\\Companion");
            return config;
        }

        private void AppDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            Utilities.Trace("AppDispatcherUnhandledException ERROR: " + e.Exception.Message);

            Microsoft.AppCenter.Crashes.Crashes.TrackError(e.Exception);

            // Marking the exception handled keeps WPF from ending the process before the message
            // box is shown.
            e.Handled = true;
            ShowUnhandledException(e);
        }

        // showing the exception and closing the app is an anti idiom, however this function is used as fallback for unhandled exceptions
        // so when running in debug the error is caught and logged so the developer will wear that something is wrong
        // when released, a user sees the message but the app will be closed and neds to restart manually.
        private void ShowUnhandledException(DispatcherUnhandledExceptionEventArgs e = null)
        {
            if (MessageBox.Show("Companion is uploading error information for analysis.\n The app will close when you click OK, please restart it.", "Application Error", MessageBoxButton.OK, MessageBoxImage.Error) == MessageBoxResult.OK)
            {
                // The box has only an OK button, so the app always shuts down once the user
                // dismisses it.
                Application.Current.Shutdown();
            }
        }

        /// <summary>
        /// Static so the owned mutex stays referenced for the life of the process rather than only
        /// while OnStartup runs.
        /// </summary>
        static Mutex _mutex;
        private System.Windows.Forms.NotifyIcon _notifyIcon = null;
        private Models.AppModel appModel;
    }
}
