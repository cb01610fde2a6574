/*
 * Hosts the app's tabbed window and connects it to the capture model: it subscribes to capture
 * events before starting capture, keeps a bindable Connected flag and pushes it with the shared
 * model into the child pages. It also runs a four-step setup wizard by showing one page at a time.
 * When the keyboard wedge is enabled, each decoded scan is cleaned, wrapped in the configured
 * prefix and suffix, pasted into the active application through the clipboard and SendKeys, and
 * added to the wedge page's list.
 */
using Companion.Capture;
using Microsoft.AppCenter.Analytics;
using SocketMobile.Capture;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace Companion
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Registered as a WPF dependency property with default false, so bindings and triggers can
        /// observe it; the Connected wrapper below only forwards to GetValue and SetValue.
        /// </summary>
        public static readonly DependencyProperty ConnectedProperty = DependencyProperty.Register("Connected", typeof(Boolean), typeof(MainWindow), new PropertyMetadata(false));

        public CaptureHelperDevice captureHelperDevice { get; set; }

        public bool Connected
        {
            get { return (bool)GetValue(ConnectedProperty); }
            set { SetValue(ConnectedProperty, value); }
        }

        /// <summary>
        /// These three settings are loaded from saved settings at construction and replaced
        /// whenever WedgePage raises SettingsChanged; Capture_DecodedData reads them again for each
        /// scan.
        /// </summary>
        public bool WedgeEnabled { get; set; }
        public string PrefixData { get; set; }
        public string SuffixData { get; set; }

        Companion.Models.AppModel appModel;

        /// <summary>
        /// The array order is the wizard's step order, and wizardIndex is the index of the one
        /// visible page.
        /// </summary>
        UserControl[] wizardPages;
        int wizardIndex;
        /// <summary>
        /// True between SetupStart and SetupEnd; while set, a device arrival does not switch to the
        /// DeviceInfo tab, so the wizard stays in view.
        /// </summary>
        bool runningSetup;
        const string TAB = "\t";
        /// <summary>
        /// The CR LF pair that WedgePage.ENTER_DISPLAY is turned into; a trailing one is sent as a
        /// separate Enter keystroke rather than pasted.
        /// </summary>
        const string ENTER = "\r\n";
        /// <summary>
        /// SendKeys syntax: "^v" is Ctrl+V and "{ENTER}" is the Enter key.
        /// </summary>
        const string PASTE_COMMAND = "^v";
        const string ENTER_COMMAND = "{ENTER}";
        /// <summary>
        /// Milliseconds to wait after pasting before the clipboard is restored. The retry bounds
        /// give attempts 0 through 4, five in all.
        /// </summary>
        const int PASTE_KEYSTROKE_PROCESS_DELAY = 100;
        const int CLIPBOARD_INTERACTION_MAX_RETRY = 5;
        const int CLIPBOARD_INTERACTION_INITIAL_RETRY = 0;

        /// <summary>
        /// Handlers are attached and wedge settings loaded before capture.Init, so events raised
        /// once capture starts find them in place. InitializeComponent must run before InitWizard
        /// and HideEchoDevicesTab, which use the named XAML elements.
        /// </summary>
        public MainWindow(Companion.Models.AppModel model)
        {
            Utilities.Trace("MainWindow");
            Connected = false;
            runningSetup = false;
            WedgeEnabled = false;

            this.appModel = model;

            appModel.capture.ConnectedStateChanged += OnConnectedStateChanged;
            appModel.capture.DeviceArrival += OnCaptureDeviceArrival;
            appModel.capture.DeviceManagerArrival += OnDeviceManagerArrival;
            appModel.capture.DeviceManagerRemoval += OnDeviceManagerRemoval;
            appModel.capture.CaptureOpened += OnCaptureOpened;
            appModel.capture.CaptureTerminated += OnCaptureTerminate;
            LoadFromSettings();

            appModel.capture.DecodedData += Capture_DecodedData;
            appModel.capture.Init(appModel.inboundComPort);

            appModel.appVersionNumber = Assembly.GetExecutingAssembly().GetName().Version.ToString();
            Utilities.Trace("MainWindow - app version: " + appModel.appVersionNumber);
            InitializeComponent();
            InitWizard();

            // if 32 bit emulation, device manager and scanning apis are not supported
            if(Utilities.IsRunning32BitProcess())
            {
                HideEchoDevicesTab();
            }

            this.Loaded += OnLoaded;
            Closing += OnClosing;
            WedgePage.SettingsChanged += OnWedgeSettingsChanged;
        }

        /// <summary>
        /// Collapses the tab and sets its height to zero, so it takes no space in the tab strip.
        /// </summary>
        private void HideEchoDevicesTab()
        {
            EchoDevices.Visibility = Visibility.Collapsed;
            EchoDevices.Height = 0;
        }

        #region Capture event handlers

        /// <summary>
        /// On success, records the capture version for the About page's model. On failure, it only
        /// traces, and captureVersionNumber keeps its earlier value.
        /// </summary>
        private void OnCaptureOpened(object sender, Capture.AppCaptureBinding.CaptureOpenArgs e)
        {
            Utilities.Trace("MainWindow - OnCaptureOpened");

            if (SktErrors.SKTSUCCESS(e.Result))
            {
                appModel.captureVersionNumber = e.captureVersion;
            }
            else
                Utilities.Trace(string.Format("MainWindow -  OnCaptureOpened - ERROR open failed result: {0}", e.Result));
        }

        /// <summary>
        /// Fills the shared device info from the arrival, then shows the DeviceInfo tab unless the
        /// setup wizard is running.
        /// </summary>
        private void OnCaptureDeviceArrival(object sender, CaptureHelper.DeviceArgs deviceArgs)
        {
            Utilities.Trace("MainWindow - OnCaptureDeviceArrival - setting device info");
            appModel.deviceInfo.SetDeviceInfo(deviceArgs);

            if (!runningSetup)
            {
                GoToTab("DeviceInfo");
            }
        }

        /// <summary>
        /// Child pages keep their own copies of the model and of Connected, so this must be called
        /// again after every change to Connected. SetupPage2 and SetupPage4 are not given anything.
        /// </summary>
        private void SetOtherPages()
        {
            DeviceInfoPage.appModel = appModel;
            DeviceInfoPage.Connected = Connected;
            WedgePage.appModel = appModel;
            WedgePage.Connected = Connected;
            SetupPage1.appModel = appModel;            
            SetupPage3.appModel = appModel;
            EchoDevicesPage.appModel = appModel;
            EchoDevicesPage.Connected = Connected;
            AboutPage.appModel = appModel;

        }

        /// <summary>
        /// Acts only when the binding reports a last connected device and the window is not yet
        /// Connected. It builds the same DeviceArgs an arrival would carry, marks both the window
        /// and the capture model connected, and refreshes the pages. For example, a state change
        /// with connected=false while a last device exists ends with Connected true.
        /// </summary>
        private void ShowLastConnectedDevice()
        {
            CaptureHelperDevice captureHelperDevice = Capture.AppCaptureBinding.GetLastConnectedDevice();
            if ((captureHelperDevice != null) && (!Connected))
            {
                CaptureHelper.DeviceArgs eventArgs = new CaptureHelper.DeviceArgs();
                eventArgs.CaptureDevice = captureHelperDevice;
                Utilities.Trace("MainWindow - ShowLastConnectedDevice - Last Device - " + captureHelperDevice.DeviceTypeName);

                appModel.deviceInfo.SetDeviceInfo(eventArgs);
                Connected = true;
                appModel.capture.Connected = Connected;
                SetOtherPages();
            }
        }


        /// <summary>
        /// Hands the device manager to the Echo devices page, which uses it for discovery.
        /// </summary>
        private void OnDeviceManagerArrival(object sender, CaptureHelper.DeviceArgs deviceArgs)
        {
            Utilities.Trace("MainWindow - OnDeviceManagerArrival - setting captureHelperDevice");

            EchoDevicesPage.CaptureHelperDevice = deviceArgs.CaptureDevice;

        }

        /// <summary>
        /// Removing the device manager leaves nothing to discover with, so the discovery button is
        /// disabled.
        /// </summary>
        private void OnDeviceManagerRemoval(object sender, CaptureHelper.DeviceArgs deviceArgs)
        {
            Utilities.Trace("MainWindow - OnDeviceManagerRemoval - disable ButtonStartDiscovery");
            EchoDevicesPage.ButtonStartDiscovery.IsEnabled = false;
        }

        /// <summary>
        /// Same effect as a device manager removal: discovery is disabled once capture terminates.
        /// </summary>
        private void OnCaptureTerminate(object sender, CaptureHelper.TerminateArgs deviceArgs)
        {
            Utilities.Trace("MainWindow - OnTerminate - disable ButtonStartDiscovery");
            EchoDevicesPage.ButtonStartDiscovery.IsEnabled = false;
        }

        private void OnConnectedStateChanged(object sender, Capture.AppCaptureBinding.ConnectedStateChangeArgs e)
        {
            // The new state is applied and pushed to the pages first; ShowLastConnectedDevice then
            // reads this Connected value to decide whether to act.
            Connected = e.connected;
            SetOtherPages();
            Utilities.Trace(string.Format("MainWindow - OnConnectedStateChanged - Connected state: {0}", Connected));

            // On the discovery pages, no event is send, so need to poll
            ShowLastConnectedDevice();
        }
        #endregion

        #region Wizard
        private void OnWizardNext(object sender, EventArgs e)
        {
            ChangeWizardStep(1);
        }

        private void OnWizardBack(object sender, EventArgs e)
        {
            ChangeWizardStep(-1);
        }

        private void OnSetupStart(object sender, EventArgs e)
        {
            runningSetup = true;
        }

        private void OnSetupEnd(object sender, EventArgs e)
        {
            runningSetup = false;
            ChangeWizardStep(1);
        }

        /// <summary>
        /// Moves by increment and wraps at both ends. With four pages: index 3 + 1 = 4 &gt; 3 gives
        /// 0, and index 0 - 1 = -1 gives 3. The wrap only handles steps smaller than the page
        /// count, such as the ±1 used here.
        /// </summary>
        public void ChangeWizardStep(int increment)
        {
            // Hide the current page
            wizardPages[wizardIndex].Visibility = Visibility.Collapsed;

            int newWizardIndex = wizardIndex + increment;

            // Wrap the page index if needed
            if (newWizardIndex > (wizardPages.Count() - 1))
            {
                newWizardIndex = 0;
            }
            else if (newWizardIndex < 0)
            {
                newWizardIndex = (wizardPages.Count() - 1);
            }

            wizardIndex = newWizardIndex;

            // Show the next page
            wizardPages[wizardIndex].Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Page order is SetupPage1, SetupPage2, SetupPage4, SetupPage3, so SetupPage4 is the third
        /// step. SetupPage3's SetupEnd advances from index 3, which wraps back to SetupPage1.
        /// SetupPage1 has no Back handler and SetupPage3 no Next handler.
        /// </summary>
        public void InitWizard()
        {
            SetupPage1.WizardNext += OnWizardNext;
            SetupPage1.SetupStart += OnSetupStart;
            SetupPage2.WizardBack += OnWizardBack;
            SetupPage2.WizardNext += OnWizardNext;
            SetupPage4.WizardNext += OnWizardNext;
            SetupPage4.WizardBack += OnWizardBack;
            SetupPage3.WizardBack += OnWizardBack;
            SetupPage3.SetupEnd += OnSetupEnd;

            wizardPages = new UserControl[] { SetupPage1, SetupPage2, SetupPage4, SetupPage3 };
            wizardIndex = 0;
            wizardPages[wizardIndex].Visibility = Visibility.Visible;
        }

        #endregion

        /// <summary>
        /// Looks up the name in the tab control's XAML namescope; an unknown name or an element
        /// that is not a TabItem leaves the selection unchanged.
        /// </summary>
        public void GoToTab(string tabName)
        {
            Object setupObj = this.MainTabControl.FindName(tabName);
            if (setupObj is TabItem)
            {
                TabItem tabItem = setupObj as TabItem;
                MainTabControl.SelectedItem = tabItem;
            }
        }

        #region Main window event handlers
        private void OnLoaded(object sender, RoutedEventArgs routedEventArgs)
        {
            Utilities.Trace("MainWindow - OnLoaded start");

            // Takes Connected from the capture model rather than the constructor's false, since
            // capture may have connected before the window loaded, then pushes it to the pages.
            Connected = this.appModel.capture.Connected;
            Utilities.Trace(string.Format("MainWindow - OnLoaded start - Connected: {0}", Connected));
            SetOtherPages();

            Utilities.Trace("MainWindow - OnLoaded done");
            Analytics.TrackEvent("App visible to user");
        }

        public void OnClosing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            Utilities.Trace(string.Format("MainWindow - OnClosing - appShuttingDown: {0}", appModel.appShuttingDown));

            // Capture is shut down only when the app itself is shutting down; closing the window
            // otherwise leaves capture running.
            if(appModel.appShuttingDown)
            {
                appModel.capture.Shutdown();
            }
        }

        #endregion

        private void MainTabControl_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // SelectedValue is cast with "as", so anything other than a TabItem gives null and
            // nothing is logged.
            TabItem ti = (sender as TabControl).SelectedValue as TabItem;

            if (ti != null)
            {
                Analytics.TrackEvent("Page click - " + ti.Name);
                Utilities.Trace("Page click - " + ti.Name);
            }
        }

        #region Wedge functionality

        private void LoadFromSettings()
        {
            Utilities.Trace("MainWindow - LoadFromSettings");

            WedgeEnabled = Properties.Settings.Default.WedgeEnabled;
            PrefixData = Properties.Settings.Default.WedgePrefixData;
            SuffixData = Properties.Settings.Default.WedgeSuffixData;
        }

        /// <summary>
        /// Runs for every decoded scan, but does nothing unless the wedge is enabled. The display
        /// string keeps the prefix and suffix tokens as typed, while the sent string has
        /// ENTER_DISPLAY and TAB_DISPLAY replaced with CR LF and tab. Control characters in the
        /// scan itself were already turned into spaces, so only the prefix and suffix can add Enter
        /// or Tab.
        /// </summary>
        private void Capture_DecodedData(object sender, CaptureHelper.DecodedDataArgs dataArgs)
        {
            string decodedData = dataArgs.DecodedData.DataToUTF8String;
            Utilities.Trace("MainWindow - Capture_DecodedData - before converting data: " + decodedData);
            // For example, "123\r\n" becomes "123 ". A failed replace returns the empty string,
            // which the check below treats as no data.
            decodedData = ReplaceNonPrintable(decodedData, " ");
            if (decodedData == String.Empty)
            {
                // no data to insert
                return;
            }

            string dataDisplay;
            string prefixBeforeConversion = string.Empty;
            string suffixBeforeConversion = string.Empty;

            string prefixAfterConversion = string.Empty;
            string suffixAfterConversion = string.Empty;

            if (WedgeEnabled)
            {
                Utilities.Trace("MainWindow - Capture_DecodedData - Wedge inserted data: " + decodedData);
                if (!String.IsNullOrEmpty(this.PrefixData))
                {
                    prefixBeforeConversion = this.PrefixData;

                    prefixAfterConversion = prefixBeforeConversion.Replace(WedgePage.ENTER_DISPLAY, ENTER);
                    prefixAfterConversion = prefixAfterConversion.Replace(WedgePage.TAB_DISPLAY, MainWindow.TAB);
                    Utilities.Trace("MainWindow - Capture_DecodedData - Wedge inserted prefix data: " + prefixAfterConversion);
                }

                if (!String.IsNullOrEmpty(this.SuffixData))
                {
                    suffixBeforeConversion = this.SuffixData;

                    suffixAfterConversion = suffixBeforeConversion.Replace(WedgePage.ENTER_DISPLAY, ENTER);
                    suffixAfterConversion = suffixAfterConversion.Replace(WedgePage.TAB_DISPLAY, MainWindow.TAB);
                    Utilities.Trace("MainWindow - Capture_DecodedData - Wedge inserted suffix data: " + suffixAfterConversion);
                }

                dataDisplay = prefixBeforeConversion + decodedData + suffixBeforeConversion;
                string dataToSendAfterConversion = prefixAfterConversion + decodedData + suffixAfterConversion;

                // When focus is inside the wedge page, the paste would land in its own fields, so
                // sending is skipped. The scan is still shown in the list.
                if (WedgePage.WedgeControlRoot.IsKeyboardFocusWithin)
                {
                    Utilities.Trace("MainWindow - Capture_DecodedData - Wedge page has focus, not sending data");
                }
                else
                {
                    // The task is not awaited; the handler returns while the paste and the
                    // clipboard restore continue.
                    SendData(dataToSendAfterConversion).ConfigureAwait(false);
                }

                ShowData(dataDisplay);
            }
        }

        private static string ReplaceNonPrintable(string input, string replacementString)
        {
            try
            {
                // Each run of control characters (0x00–0x1F) becomes one replacement: "A\r\nB"
                // gives "A B".
                return Regex.Replace(input, @"[\x00-\x1F]+", replacementString);
            }
            catch (Exception e)
            {
                Utilities.Trace("ReplaceNonPrintable - string replace error: " + e.Message);
            }

            return string.Empty;
        }

        private async Task SendData(string data)
        {
            bool isEndingWithCarriageReturn = false;
            bool isPasted = false;
            string clipboardPreviousValue = null;
            // Up to five attempts. An exception repeats the sequence, except the clipboard read and
            // the paste once they are done, so the data is pasted once and the user's text restored.
            for (int retry = CLIPBOARD_INTERACTION_INITIAL_RETRY; retry < CLIPBOARD_INTERACTION_MAX_RETRY; retry++)
            {
                try {
                    if (clipboardPreviousValue == null)
                        clipboardPreviousValue = System.Windows.Forms.Clipboard.GetText();

                    // Only one trailing CR LF is removed and sent later as an Enter keystroke.
                    // "abc\r\n" pastes "abc" and then presses Enter, while "a\r\n\r\n" pastes
                    // "a\r\n" and then presses Enter.
                    if (data.EndsWith(ENTER))
                    {
                        var lastIndex = data.LastIndexOf(ENTER);
                        data = data.Remove(lastIndex, ENTER.Length);
                        isEndingWithCarriageReturn = true;
                    }

                    if (!isPasted)
                    {
                        System.Windows.Forms.Clipboard.SetText(data, System.Windows.Forms.TextDataFormat.Text);
                        System.Windows.Forms.SendKeys.SendWait(PASTE_COMMAND);
                        if (isEndingWithCarriageReturn)
                        {
                            System.Windows.Forms.SendKeys.SendWait(ENTER_COMMAND);
                        }
                        isPasted = true;
                    }

                    Utilities.Trace("MainWindow - SendData sent: " + data);
                    // The delay gives the target application time to read the pasted text before
                    // the clipboard is overwritten. GetText returns an empty string when the
                    // clipboard held no text, and in that case the clipboard is cleared instead of
                    // restored.
                    await Task.Delay(PASTE_KEYSTROKE_PROCESS_DELAY);
                    if (!String.IsNullOrEmpty(clipboardPreviousValue))
                    {
                        System.Windows.Forms.Clipboard.SetText(clipboardPreviousValue);
                    }
                    else
                    {
                        System.Windows.Forms.Clipboard.Clear();
                    }
                    break;
                }
                catch (Exception e)
                {
                    Utilities.Trace("MainWindow - SendData error: " + e.Message);
                }
            }
        }

        /// <summary>
        /// The list is capped by emptying it: once it holds MAXLINES entries, the next scan clears
        /// it and then leaves a single entry.
        /// </summary>
        private void ShowData(string data)
        {
            if (WedgePage.DataList.Count >= WedgePage.MAXLINES)
            {
                WedgePage.DataList.Clear();
            }

            WedgePage.DataList.Add(data);
        }
        #endregion

        #region WedgeControls
        /// <summary>
        /// Copies the wedge page's current values, so the next decoded scan uses them; these values
        /// are not written back to saved settings here.
        /// </summary>
        private void OnWedgeSettingsChanged(object sender, EventArgs e)
        {
            Utilities.Trace("MainWindow - OnWedgeSettingsChanged");

            WedgeEnabled = WedgePage.WedgeEnabled;
            PrefixData = WedgePage.PrefixData;
            SuffixData = WedgePage.SuffixData;
        }
        #endregion

    }
}
