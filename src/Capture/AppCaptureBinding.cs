/*
 * Connects the application to the Capture SDK's CaptureHelper. Init stores the inbound COM port
 * name, starts a Bluetooth device watcher and creates the shared static helper with its event
 * handlers. A one-shot timer then opens the Capture connection, retrying up to MAX_OPEN_RETRY
 * times. SDK events are traced, some are sent to analytics, and all are raised again as this
 * class's own events; device arrival and removal set the Connected flag. When Capture reports it
 * has nothing to listen on, a reset timer runs HandleConfigurePort again, which creates the
 * Bluetooth inbound COM port if needed and sets it as Capture's serial port. Init must run before
 * Setup, Shutdown or either timer, because they all use fields that Init creates.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO.Ports;
using System.Runtime.InteropServices;
using System.Security;
using System.Threading;
using Microsoft.Win32;
using Windows.Devices.Enumeration;
using System.Timers;
using SocketMobile.Capture;
using System.Threading.Tasks;
using System.Windows.Threading;
using System.Windows;
using Companion;
using Microsoft.AppCenter.Analytics;
using Microsoft.AppCenter.Crashes;
using Companion.Models;

namespace Companion.Capture
{
    public class AppCaptureBinding
    {
        /// <summary>
        /// Carries the OpenAsync result and the version text that OpenTimerTick builds after a
        /// successful open.
        /// </summary>
        public class CaptureOpenArgs : EventArgs
        {
            public long Result;
            public string captureVersion;

            public CaptureOpenArgs(long result, string version)
            {
                this.Result = result;
                this.captureVersion = version;
            }
        }

        /// <summary>
        /// Carries the new value of Connected to ConnectedStateChanged subscribers.
        /// </summary>
        public class ConnectedStateChangeArgs : EventArgs
        {
            public bool connected;

            public ConnectedStateChangeArgs(bool value)
            {
                connected = value;
            }
        }
                
        bool _connected;
        /// <summary>
        /// The setter raises ConnectedStateChanged on every assignment, even when the value does
        /// not change. Init, Setup, CaptureTerminate and the device arrival and removal handlers
        /// all assign it.
        /// </summary>
        public bool Connected
        {
            get
            {
                return _connected;
            }
            set
            {
                _connected = value;
                OnConnectedStateChanged(_connected);
            }
        }

        #region device watching code

        DeviceWatcher deviceWatcher;
        DeviceWatcherHelper deviceWatcherHelper;

        /// <summary>
        /// Builds a watcher for paired and unpaired Bluetooth devices from the helper's selector
        /// and kind, then hands it to the helper. Init must create deviceWatcherHelper before this
        /// is called.
        /// </summary>
        private void StartWatcher()
        {
            Utilities.Trace("AppCaptureBinding - StartWatcher");
            var selectorInfo = DeviceWatcherHelper.BluetoothPairedAndUnpaired;
            deviceWatcher = DeviceInformation.CreateWatcher(selectorInfo.Selector, null, selectorInfo.Kind);
            deviceWatcherHelper.StartWatcher(deviceWatcher);
        }

        private void StopWatcher()
        {
            Utilities.Trace("AppCaptureBinding - StopWatcher");
            deviceWatcherHelper.StopWatcher();
        }

        #endregion -----------------------------

        #region unmanaged dll imports

        /// <summary>
        /// Native call that returns a Win32 error code. AddPort compares the result with
        /// ERROR_NONE, and HandleConfigurePort treats ERROR_BAD_UNIT as the Bluetooth radio being
        /// off.
        /// </summary>
        [DllImport("BluetoothAPIs.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        private static extern uint BluetoothSetLocalServiceInfo(IntPtr hRadioIn, ref Guid pClassGuid, uint ulInstance, ref BLUETOOTH_LOCAL_SERVICE_INFO pServiceInfoIn);

        /// <summary>
        /// The layout is sequential, so the field order and the 256-character inline strings must
        /// match what the native function expects. Reordering fields or changing SizeConst changes
        /// the marshalled layout.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct BLUETOOTH_LOCAL_SERVICE_INFO
        {
            [MarshalAs(UnmanagedType.Bool)] public bool Enabled;
            public long btAddr;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = BLUETOOTH_MAX_SERVICE_NAME_SIZE)]
            public string szName;

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = BLUETOOTH_DEVICE_NAME_SIZE)]
            public string szDeviceString;
        }

        const UInt16 BLUETOOTH_MAX_SERVICE_NAME_SIZE = 256;
        const UInt16 BLUETOOTH_DEVICE_NAME_SIZE = 256;

        const UInt32 ERROR_BAD_UNIT = 20;
        const UInt32 ERROR_NONE = 0;

        #endregion -----------------------------------

        #region Capture App Communication

        /// <summary>
        /// Static so that GetAllConnectedDevices, GetEchoConnectedDevices and
        /// GetLastConnectedDevice can reach it without an instance. It is null before InitCapture
        /// runs and after DeInitCapture, and those methods then return null.
        /// </summary>
        public static CaptureHelper capture;

        string captureVersion;
        private string port;
        private const string PORT_TAG = "Brightline Companion";

        /// <summary>
        /// One-shot, 100 ms timer that drives OpenTimerTick. openRetryCount counts failed opens and
        /// is set back to 0 only after a successful open and version read.
        /// </summary>
        System.Timers.Timer openTimer;
        private const int INITIAL_OPEN_RETRY_COUNT = 0;
        private const int MAX_OPEN_RETRY = 4;
        int openRetryCount;

        /// <summary>
        /// One-shot, 3-second timer that CaptureErrors starts. resetCounter rises once per tick and
        /// goes back to 0 on device arrival, so restarts stop after MAX_RESET ticks with no device
        /// arriving.
        /// </summary>
        System.Timers.Timer resetTimer;
        int resetCounter;
        private const int MAX_RESET = 4;

        public event EventHandler<ConnectedStateChangeArgs> ConnectedStateChanged;
        public event EventHandler<CaptureOpenArgs> CaptureOpened;
        public event EventHandler<CaptureHelper.DeviceArgs> DeviceManagerArrival;
        public event EventHandler<CaptureHelper.DeviceArgs> DeviceManagerRemoval;
        public event EventHandler<CaptureHelper.DeviceDiscoveredArgs> DeviceDiscovered;
        public event EventHandler<CaptureHelper.DiscoveryEndedArgs> DiscoveryEnded;
        public event EventHandler<CaptureHelper.DeviceArgs> DeviceArrival;
        public event EventHandler<CaptureHelper.DeviceArgs> DeviceRemoval;
        public event EventHandler<CaptureHelper.DecodedDataArgs> DecodedData;
        public event EventHandler<CaptureHelper.TerminateArgs> CaptureTerminated;
        /// <summary>
        /// True only while Setup's call to HandleConfigurePort runs its synchronous part. The
        /// radio-off message check in that method happens before its first await, so it still sees
        /// true there.
        /// </summary>
        private bool runningSetupWizard;

        public AppCaptureBinding() 
        {
            Utilities.Trace("AppCaptureBinding constructor");
        }

        /// <summary>
        /// Order matters here. The watcher helper and the capture helper must exist before the open
        /// timer fires, and the timer handlers use both port and capture.
        /// </summary>
        public void Init(string inboundComPort)
        {
            Utilities.Trace("AppCaptureBinding Init - start");
            port = inboundComPort;

            Connected = false;

            runningSetupWizard = false;

            captureVersion = string.Empty;

            // Takes the dispatcher of the calling thread, so the watcher helper is bound to
            // whichever thread calls Init.
            Dispatcher dispatcher = Dispatcher.CurrentDispatcher;
            deviceWatcherHelper = new DeviceWatcherHelper(dispatcher);
            StartWatcher();

            // instantiate the Capture Helper
            InitCapture();

            // Setup a timer to open after 100ms.  
            // This gives enough time for the id3 callbacks to be called and the app to be started
            openTimer = new System.Timers.Timer
            {
                Interval = 100,
                AutoReset = false,
                Enabled = true
            }; 
            // System.Timers.Timer has no SynchronizingObject set here, so OpenTimerTick runs on a
            // thread-pool thread rather than on the thread that called Init.
            openTimer.Elapsed += OpenTimerTick;
            openTimer.Start();

            // Created disabled. Only the ESKT_NOTHINGTOLISTEN branch of CaptureErrors starts it.
            resetTimer = new System.Timers.Timer
            {
                Interval = 3000,        // 3 seconds
                AutoReset = false,
                Enabled = false
            };
            resetTimer.Elapsed += ResetTimerTick;

            Utilities.Trace("AppCaptureBinding Init - end");
        }

        /// <summary>
        /// Creates a new helper in the static field. The handlers subscribed here must match the
        /// ones DeInitCapture removes, so that a discarded helper no longer calls into this object.
        /// </summary>
        private void InitCapture()
        {
            Trace("InitCapture");
            // Event delivery is tied to the SynchronizationContext of the thread that runs
            // InitCapture. This is either Init's caller or, after a failure, the thread that runs
            // CaptureTerminate.
            capture = new CaptureHelper
            {
                ContextForEvents = SynchronizationContext.Current  // needed to enable dispatching on the same UI thread to update the text box
            };

            Console.WriteLine("To activate the 'Debug Console' use a Debug Build version of the SDK (SocketMobile.Capture) and uncomment the #if DEBUG sections of this file");

            capture.DeviceManagerArrival += CaptureDeviceManagerArrival;
            capture.DeviceManagerRemoval += CaptureDeviceManagerRemoval;
            capture.DeviceArrival += CaptureDeviceArrival;
            capture.DeviceRemoval += CaptureDeviceRemoval;
            capture.DecodedData += CaptureDecodedData;
            capture.DeviceOwnershipChange += CaptureDeviceOwnershipChange;

            capture.ListenerStarted += CaptureListenerStarted;
            capture.Errors += CaptureErrors;
            capture.Terminate += CaptureTerminate;

            capture.DeviceDiscovered += CaptureDeviceDiscovered;
            capture.DiscoveryEnded += CaptureDiscoveryEnded;
        }

        /// <summary>
        /// Unsubscribes the same handlers InitCapture added, then clears the static field. The
        /// static device queries return null until InitCapture runs again.
        /// </summary>
        private void DeInitCapture()
        {
            capture.DeviceManagerArrival -= CaptureDeviceManagerArrival;
            capture.DeviceManagerRemoval -= CaptureDeviceManagerRemoval;
            capture.DeviceArrival -= CaptureDeviceArrival;
            capture.DeviceRemoval -= CaptureDeviceRemoval;
            capture.DecodedData -= CaptureDecodedData;
            capture.DeviceOwnershipChange -= CaptureDeviceOwnershipChange;

            capture.ListenerStarted -= CaptureListenerStarted;
            capture.Errors -= CaptureErrors;
            capture.Terminate -= CaptureTerminate;

            capture.DeviceDiscovered -= CaptureDeviceDiscovered;
            capture.DiscoveryEnded -= CaptureDiscoveryEnded;
            capture = null;
        }

        /// <summary>
        /// Stops only the device watcher. The Capture helper and both timers are left as they are.
        /// </summary>
        public void Shutdown()
        {
            Utilities.Trace("AppCaptureBinding - Shutdown");
            //If any devices are being asynchronously discovered, stop it now
            StopWatcher();
        }

        /// <summary>
        /// Marks the device as disconnected, then reconfigures the port while runningSetupWizard is
        /// true, so a radio-off result shows the Setup-specific message. The flag is cleared once
        /// HandleConfigurePort reaches its first await and returns.
        /// </summary>
        public void Setup()
        {
            Trace("Setup ----- start");

            Connected = false;

            runningSetupWizard = true;

            HandleConfigurePort(port, PORT_TAG);

            runningSetupWizard = false;

            Trace("Setup ----- done");
        }

        /// <summary>
        /// resetCounter rises before the port is reconfigured. With MAX_RESET of 4, CaptureErrors
        /// can start the timer while the counter is 0, 1, 2 or 3. After the fourth tick the counter
        /// is 4, and the next ESKT_NOTHINGTOLISTEN only logs that the timer stopped.
        /// </summary>
        private void ResetTimerTick(object sender, EventArgs e)
        {
            // this resets the port after weve attempted to open it x number of times
            resetCounter++;
            Trace($"ResetTimerTick - start - counter: {resetCounter}");
            resetTimer.Stop();
            Trace($"ResetTimerTick - reconfiguring port");
            HandleConfigurePort(port, PORT_TAG);
            Trace($"ResetTimerTick - exit");
        }

        /// <summary>
        /// Turns Capture error codes into log text. Only ESKT_NOTHINGTOLISTEN does more: it records
        /// analytics, may start the reset timer, and checks the Bluetooth state.
        /// </summary>
        private void CaptureErrors(object sender, CaptureHelper.ErrorEventArgs e)
        {
            string msg;

            switch (e.Result)
            {
                case SktErrors.ESKT_FILENOTFOUND:
                    msg = $"result: {e.Result} ESKT_FILENOTFOUND - COM port cannot be found ";
                    break;

                case SktErrors.ESKT_NOTHINGTOLISTEN:    // -47
                    Analytics.TrackEvent($"Capture Error - Cannot open any COM ports - error code: {e.Result}");
                    if (resetCounter < MAX_RESET)
                    {
                        msg = $"result: {e.Result} ESKT_NOTHINGTOLISTEN - starting reset timer";
                        resetTimer.Start();
                    }
                    else
                    {
                        msg = $"result: {e.Result} ESKT_NOTHINGTOLISTEN - reset timer STOPPED";
                    }

                    // The check runs asynchronously and its continuation runs on a task-scheduler
                    // thread. The Bluetooth-off message is shown only when the check returns -32.
                    Utilities.IsBluetoothOn().ContinueWith(result =>
                    {
                        if (result.Result == -32)
                        {
                            ShowBluetoothIsOffMessage();
                        }
                    });
                    break;

                case SktErrors.ESKT_UNABLEINITIALIZE:
                    msg = $"result: {e.Result} unable to initialize a particular object";
                    break;

                case SktErrors.ESKT_INVALIDPARAMETER:
                    msg = $"result: {e.Result} msg: " + "ESKT_INVALIDPARAMETER";
                    break;

                case SktErrors.ESKT_PENDING:
                    msg = $"result: {e.Result} operation is still pending (4)";
                    break;

                default:
                    msg = $"result: {e.Result}";
                    break;
            }

            Trace("CaptureErrors - " + msg);
        }

        private void CaptureListenerStarted(object sender, CaptureHelper.ListenerStartedArgs e)
        {
            Trace($"CaptureListenerStarted - LISTENING");
        }

        /// <summary>
        /// async void timer handler, so exceptions from the awaits are caught here and are not
        /// passed to the timer. On a failed result it restarts itself while openRetryCount is below
        /// MAX_OPEN_RETRY. With a limit of 4, failures at counts 0 to 3 retry and raise the count
        /// to 4, and the fifth failure shows the error message. That gives five open attempts in
        /// total.
        /// </summary>
        private async void OpenTimerTick(object sender, EventArgs e)
        {
            // this is a one shot timer
            Trace($"OpenTimerTick - stopping timer");
            openTimer.Stop();

            try
            {
                var result = await capture.OpenAsync("YOUR_APP_ID", "YOUR_DEVELOPER_ID", "YOUR_APP_KEY");

                if (SktErrors.SKTSUCCESS(result))
                {
                    // connection with the ScanAPI has been established.
                    var data = await capture.GetCaptureVersionAsync();

                    // If the open succeeds but reading the version fails, nothing is raised,
                    // nothing is retried and openRetryCount keeps its value.
                    if (data.IsSuccessful())
                    {
                        // succesful fetching of the capture version
                        openRetryCount = 0;
                        // Version and date joined by two spaces; this is the string passed to
                        // CaptureOpened subscribers.
                        captureVersion = data.ToStringVersion() + "  " + data.ToStringDate(false);
                        Trace($"OpenTimerTick - capture client connection open SUCCESS - capture version: {captureVersion}");
                        OnCaptureOpened(result, captureVersion);
                    }
                }
                else
                {
                    // try again
                    if (openRetryCount >= MAX_OPEN_RETRY)
                    {
                        Trace("OpenTimerTick - Unable to open Capture, showing message to user. Is Companion Service running?");
                        ShowOpenErrorMessage();
                    }
                    else
                    {
                        openRetryCount++;
                        Trace($"OpenTimerTick - Unable to open Capture, retrying. Retry Count: {openRetryCount}");
                        openTimer.Start();
                    }
                }
            }
            catch (Exception ex)
            {
                Trace($"OpenTimerTick - Open Capture exception: {ex.ToString()}");
                ShowOpenErrorMessage();
                Crashes.TrackError(ex);
            }
        }

        private void ShowOpenErrorMessage()
        {
            // show message for user
            MessageBox.Show("Companion cannot open a connection to Brightline Companion service.\n" +
                            "Please make sure the service is running, then restart Companion.",
                            "Capture Service Connection Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }

        private void ShowBluetoothIsOffMessage()
        {
            MessageBox.Show("Bluetooth is turned off. To connect your scanner, turn Bluetooth back on.",
                            "Brightline Companion Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }

        /// <summary>
        /// On a failure result, the helper is replaced and opening starts again. openRetryCount is
        /// not reset, so after an earlier successful open the retries start from 0. In both the
        /// success and failure cases Connected becomes false and CaptureTerminated is raised.
        /// </summary>
        private void CaptureTerminate(object sender, CaptureHelper.TerminateArgs e)
        {
            Trace($"CaptureTerminate");

            if (!SktErrors.SKTSUCCESS(e.Result))
            {
                // received an event that Capture TERMINATED, because of a COM failure most likely.
                // reinitialize Capture and start the open timer again
                Trace($"CaptureTerminate - error, starting open timer again - error code: {e.Result}");
                Analytics.TrackEvent($"Capture Error - CaptureTerminate fatal error - code: {e.Result}");

                // The old helper must be unsubscribed before InitCapture overwrites the static
                // field, or its handlers would stay attached to an object that is no longer
                // referenced here.
                DeInitCapture();
                InitCapture();
                openTimer.Start();
            }

            Connected = false;

            OnCaptureTerminated(e);
        }

        private void CaptureDeviceManagerArrival(object sender, CaptureHelper.DeviceArgs e)
        {
            Trace($"CaptureDeviceManagerArrival");
            Analytics.TrackEvent($"Capture - Device Manager Arrival");
            OnDeviceManagerArrival(e);
        }

        private void CaptureDeviceManagerRemoval(object sender, CaptureHelper.DeviceArgs e)
        {
            Trace($"CaptureDeviceManagerRemoval");
            Analytics.TrackEvent($"Capture - Device Manager Removal");
            // Same asynchronous Bluetooth check as in CaptureErrors. The message appears only when
            // the result is -32.
            Utilities.IsBluetoothOn().ContinueWith(result =>
            {
                if (result.Result == -32)
                {
                    ShowBluetoothIsOffMessage();
                }
            });
            OnDeviceManagerRemoval(e);
        }

        /// <summary>
        /// DeviceArrival subscribers run before Connected is set, so they still see the previous
        /// value. Setting resetCounter to 0 lets later ESKT_NOTHINGTOLISTEN errors start the reset
        /// timer again.
        /// </summary>
        private void CaptureDeviceArrival(object sender, CaptureHelper.DeviceArgs e)
        {
            Trace($"CaptureDeviceArrival");
            Analytics.TrackEvent($"Capture - Device Arrival");
            OnDeviceArrival(e);
            Connected = true;
            resetCounter = 0;
        }

        /// <summary>
        /// Subscribers see Connected still true during DeviceRemoval; it becomes false afterwards.
        /// </summary>
        private void CaptureDeviceRemoval(object sender, CaptureHelper.DeviceArgs e)
        {
            Trace($"CaptureDeviceRemoval");
            Analytics.TrackEvent($"Capture - Device Removal");
            OnDeviceRemoval(e);
            Connected = false;
        }

        private void CaptureDecodedData(object sender, CaptureHelper.DecodedDataArgs e)
        {
            Trace($"CaptureDecodedData");
            OnDecodedData(e);
        }

        private void CaptureDeviceOwnershipChange(object sender, CaptureHelper.DeviceOwnershipArgs e)
        {
            Trace($"CaptureDeviceOwnershipChange");
        }

        private void CaptureDeviceDiscovered(object sender, CaptureHelper.DeviceDiscoveredArgs e)
        {
            OnDeviceDiscovered(e);
        }

        private void CaptureDiscoveryEnded(object sender, CaptureHelper.DiscoveryEndedArgs e)
        {
            OnDiscoveryEnded(e);
        }

        /// <summary>
        /// The On* raisers all use null-conditional invoke, so they do nothing when no handler is
        /// attached. Each raiser passes the SDK's argument object through unchanged, except this
        /// one and OnConnectedStateChanged, which build new argument objects.
        /// </summary>
        protected void OnCaptureOpened(long result, string version)
        {
            CaptureOpened?.Invoke(this, new CaptureOpenArgs(result, version));
        }

        protected void OnConnectedStateChanged(bool connectedState)
        {
            Utilities.Trace($"AppCaptureBinding OnConnectedStateChanged - connected state: {connectedState}");
            ConnectedStateChanged?.Invoke(this, new ConnectedStateChangeArgs(connectedState));
        }

        void OnDeviceManagerArrival(CaptureHelper.DeviceArgs eventArgs)
        {
            DeviceManagerArrival?.Invoke(this, eventArgs);
        }

        void OnDeviceManagerRemoval(CaptureHelper.DeviceArgs eventArgs)
        {
            DeviceManagerRemoval?.Invoke(this, eventArgs);
        }

        void OnDeviceDiscovered(CaptureHelper.DeviceDiscoveredArgs eventArgs)
        {
            DeviceDiscovered?.Invoke(this, eventArgs);
        }

        void OnDiscoveryEnded(CaptureHelper.DiscoveryEndedArgs eventArgs)
        {
            DiscoveryEnded?.Invoke(this, eventArgs);
        }

        void OnDeviceArrival(CaptureHelper.DeviceArgs eventArgs)
        {
            Utilities.Trace("AppCaptureBinding OnDeviceArrival");
            DeviceArrival?.Invoke(this, eventArgs);
        }

        /// <summary>
        /// Get a list of all devices currently connected to the CAPTURE APP
        /// </summary>
        /// <returns></returns>
        public static List<CaptureHelperDevice> GetAllConnectedDevices()
        {
            // Returns null, not an empty list, when no helper exists, for example during the
            // DeInitCapture and InitCapture swap.
            if (capture != null)
            {
                return capture.GetDevicesList();
            }

            return null;
        }

        /// <summary>
        /// Return a list of all connected Echo devices
        /// </summary>
        /// <returns>List of CaptureHelperDevice</returns>
        public static List<CaptureHelperDevice> GetEchoConnectedDevices(List<int> echoBleDeviceDataTypes)
        {
            // A device is kept when the Type from its device info appears in
            // echoBleDeviceDataTypes. The result is null when there is no helper and may be empty
            // otherwise.
            if (capture != null)
            {
                List<CaptureHelperDevice> foundEchos = new List<CaptureHelperDevice>();

                List<CaptureHelperDevice> connectedDevices = capture.GetDevicesList();
                foreach (CaptureHelperDevice device in connectedDevices)
                {
                    int deviceType = device.GetDeviceInfo().Type;
                    if (echoBleDeviceDataTypes.Contains(deviceType))
                    {
                        foundEchos.Add(device);
                    }
                }

                return foundEchos;
            }

            return null;
        }

        /// <summary>
        /// Gets the last connected device from the Capture Helper device list
        /// </summary>
        /// <returns>CaptureHelperDevice of the LAST device in the list</returns>
        ///
        public static CaptureHelperDevice GetLastConnectedDevice()
        {
            var deviceList = GetAllConnectedDevices();
            // Returns null both when there is no helper and when the list is empty. Otherwise it
            // returns the final entry in the helper's list order.
            if (deviceList != null && deviceList.Count > 0)
            {
                return deviceList.LastOrDefault();
            }
            return null;
        }

        /// <summary>
        /// Ping the device to see if its really there.
        /// 
        /// Some situations, like pulling a BLE PC-Link out of USB-C or MacOS computers, do not cause the capture service
        /// to send a device removed request.  Normally we rely on the Device Removed to trigger our application to show that the device is disconected.
        /// We use this method to ensure a device thats good in windows is actually still connected.
        /// </summary>
        /// <param name="appModel">appModel</param>
        public async static Task<bool> GetTrueDeviceConnectedState(AppModel appModel)
        {
            // Returns false when the model has no device info or device. Otherwise it asks the
            // device for its Bluetooth address with ":" separators.
            if (appModel.deviceInfo != null && appModel.deviceInfo.device != null)
            {
                var bluetoothAddress = await appModel.deviceInfo.device.GetBluetoothAddressAsync(":");
                string address = bluetoothAddress.BluetoothAddress;
                Utilities.Trace("AppCaptureBinding - GetTrueDeviceConnectedState - BluetoothAddress: " + address);
                // Any address text containing "Error" counts as disconnected; every other reply
                // counts as connected.
                return (!address.Contains("Error"));
            }

            return false;
        }

        void OnDeviceRemoval(CaptureHelper.DeviceArgs eventArgs)
        {
            Utilities.Trace("AppCaptureBinding OnDeviceRemoval");
            DeviceRemoval?.Invoke(this, eventArgs);
        }

        void OnDecodedData(CaptureHelper.DecodedDataArgs dataArgs)
        {
            DecodedData?.Invoke(this, dataArgs);
        }

        void OnCaptureTerminated(CaptureHelper.TerminateArgs terminateArgs)
        {
            CaptureTerminated?.Invoke(this, terminateArgs);
        }

        #endregion ---------------------------------------

        #region Com Port Methods

        /// <summary>
        /// A mutable static field because it is passed by ref to BluetoothSetLocalServiceInfo, and
        /// a readonly field cannot be passed by ref outside the static constructor.
        /// </summary>
        private static Guid SerialPortServiceClass_UUID = new Guid("{00001101-0000-1000-8000-00805F9B34FB}");

        /// <summary>
        /// devicename goes into szName and portname into szDeviceString. AddPort calls this with
        /// (portName, portTag), so the tag becomes the service name and the COM port name becomes
        /// the device string. Create sets Enabled, and the radio handle is IntPtr.Zero with
        /// instance 1.
        /// </summary>
        private uint CreateComPort(bool Create, long btAddress, string portname, string devicename)
        {
            BLUETOOTH_LOCAL_SERVICE_INFO localServiceInfo = new BLUETOOTH_LOCAL_SERVICE_INFO();
            localServiceInfo.btAddr = btAddress;
            localServiceInfo.Enabled = Create;
            localServiceInfo.szName = devicename;
            localServiceInfo.szDeviceString = portname;

            uint result = BluetoothSetLocalServiceInfo(IntPtr.Zero, ref SerialPortServiceClass_UUID, 1, ref localServiceInfo);
            Trace($"CreateComPort - calls BluetoothSetLocalServiceInfo - result {result}");
            return result;
        }

        /// <summary>
        /// Configures the COM port
        /// 
        /// This is called from the Setup Wizard when the Configure COM port button is clicked and
        /// also from the ResetTimerTick
        /// </summary>
        private async void HandleConfigurePort(string portName, string tag)
        {
            // Looks up the port among registry-listed Bluetooth ports that also exist as serial
            // ports. The port is created only if that search does not find it.
            string[] comPorts = SearchInboundComPorts();
            var valueFound = PortExists(comPorts, portName);

            if (!valueFound)
            {
                Trace($"HandleConfigurePort - found NO inbound ports - adding port: {portName}");

                var result = AddPort(portName, tag);
                // Only ERROR_BAD_UNIT stops the method. Other AddPort failures still go on to
                // configure Capture.
                if (result == ERROR_BAD_UNIT)
                {
                    Trace($"HandleConfigurePort - Bluetooth RADIO OFF");
                    if (runningSetupWizard == true)
                    {
                        Trace($"HandleConfigurePort - Bluetooth RADIO OFF and runningSetupWizard - showing message");
                        MessageBox.Show("Bluetooth is turned off. To connect your scanner, turn Bluetooth back on and run Setup again.",
                                        "Bluetooth Turned Off", MessageBoxButton.OK, MessageBoxImage.Information);
                    }
                    return;
                }
            }

            // Capture's serial port configuration is set on every call, whether the port already
            // existed or was just created.
            var response = await ConfigureCapturePort(portName);
            if (response.IsSuccessful())
            {
                Trace($"HandleConfigurePort - configure port {portName} succeeded");
            }
            else
            {
                Trace($"HandleConfigurePort - configure port {portName} ERROR result: {response.Result}");
            }

            // for log file only
            string capturePorts = await GetCapturePorts();
            Trace($"HandleConfigurePort - Capture now has these ports configured: {capturePorts}");
        }

        /// <summary>
        /// The return value is the raw Win32 result. The after-call port check is only traced, so a
        /// port that does not appear after a success is not reported to callers.
        /// </summary>
        private uint AddPort(string portName, string portTag)
        {
            Trace($"AddPort - adding port {portName} with tag {portTag}");

            Trace("AddPort - BEFORE ports: " + GetPortString());

            uint result = CreateComPort(true, 0, portName, portTag);

            // SerialPort.GetPortNames is read after the native call, so the trace shows whether
            // the new port is already visible.
            if (result == ERROR_NONE)
            {
                Trace("AddPort - AFTER ports: " + GetPortString());
                string[] ports = SerialPort.GetPortNames();
                bool created = PortExists(ports, portName);
                Trace($"AddPort - port created: {created}");
            }

            return result;
        }

        /// <summary>
        /// Exact, case-sensitive match. The PortsFound guard returns false for an empty array and
        /// for one whose first entry is empty, which is what SearchInboundComPorts returns when
        /// nothing matched.
        /// </summary>
        private bool PortExists(string[] ports, string portName)
        {
            return PortsFound(ports) && Array.Exists<string>(ports, element => element != null &&
                                                                         element.Equals(portName));
        }

        private string GetPortString()
        {
            string[] ports = SerialPort.GetPortNames();
            if (PortsFound(ports) == false)
            {
                return "<no ports>";
            }

            return String.Join(",", ports);
        }

        private bool PortsFound(string[] ports)
        {
            // "".Split(';') produces a one-element array holding an empty string; this test counts
            // that as no ports.
            return ports.Length >= 1 && ports[0] != string.Empty;
        }

        /// <summary>
        /// Sends the port name to Capture and returns the SDK result so the caller can check
        /// IsSuccessful.
        /// </summary>
        private async Task<CaptureHelper.AsyncResult> ConfigureCapturePort(string newPort)
        {
            Trace($"ConfigureCapturePort - setting config to: {newPort}");
            Analytics.TrackEvent($"Capture - configuring port: {newPort}");
            return await capture.SetSerialPortConfigurationAsync(newPort);
        }

        private async Task<string> GetCapturePorts()
        {
            CaptureHelper.StringResult result = await capture.GetSerialPortConfigurationAsync();
            Trace($"GetCapturePorts - Capture port configuration: {result.Value}");
            return result.Value;
        }

        /// <summary>
        /// Prefixes every message with the class name before handing it to the shared trace
        /// utility.
        /// </summary>
        public void Trace(string msg)
        {
            Utilities.Trace("AppCaptureBinding - " + msg);
        }

        /// <summary>
        /// Only logs the given state; no field changes.
        /// </summary>
        public void SetState(string state)
        {
            Trace("SetState -- " + state);
        }

        /// <summary>
        /// Returns an empty array when the BTHENUM key is missing. Otherwise the registry results
        /// are split on ';', deduplicated, filtered to live serial ports, and split again. For
        /// example, registry "COM5;COM5;COM7" with only COM5 present gives [COM5, COM7], then
        /// "COM5", then [COM5].
        /// </summary>
        public static string[] SearchInboundComPorts()
        {
            RegistryKey BthEnumExists = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("SYSTEM\\CurrentControlSet\\Enum\\BTHENUM");
            Utilities.Trace("SearchInboundComPorts");
            string strBluetoothEnum = "";
            string[] ports = new string[] { };

            // obtains serial port communication settings for our devices
            if (BthEnumExists != null)
            {
                // A leaf key counts only if its Bluetooth_UniqueID contains this string as a
                // substring.
                strBluetoothEnum = SearchRegistry(BthEnumExists, "000000000000");
                BthEnumExists.Dispose();

                Utilities.Trace("SearchInboundComPorts - found: " + strBluetoothEnum);
                ports = strBluetoothEnum.Split(';').Distinct().ToArray();

                // Keep only port that exist for our device
                strBluetoothEnum = KeepTheValidComPort(ports);
                ports = strBluetoothEnum.Split(';');
            }

            return ports;
        }

        // Serar through the BT COM port list for our list of available ports
        public static string KeepTheValidComPort(string[] comPorts)
        {
            Utilities.Trace("KeepTheValidComPort");
            string[] availablePorts = SerialPort.GetPortNames();
            string registeredComPorts = "";

            foreach (string port in comPorts)
            {
                if (availablePorts.Contains(port))
                {
                    if (!string.IsNullOrEmpty(registeredComPorts))
                    {
                        registeredComPorts += ";";
                    }
                    registeredComPorts += port;
                }
            }
            return registeredComPorts;
        }

        //Output the serial com port communications values associated with given device
        //BThEnumKey is the HKey local machine BTHEnum path in the registry

        private static string SearchRegistry(RegistryKey BthEnum, string deviceBluetoothAddress)
        {
            string strRet = "";
            string[] keyNames = BthEnum.GetSubKeyNames();
            int fields = 0; // count the field we need to test

            if (keyNames.Length != 0)
            {
                for (int i = 0; i < keyNames.Length; i++)
                {
                    // not the registry key values
                    if (keyNames[i].IndexOf("Properties", StringComparison.OrdinalIgnoreCase) == -1)
                    {
                        try
                        {
                            string strTemp;
                            // Each child key is disposed once its subtree has been searched. A
                            // SecurityException from a child skips that child only.
                            using (RegistryKey rgKey = BthEnum.OpenSubKey(keyNames[i]))
                                strTemp = SearchRegistry(rgKey, deviceBluetoothAddress);
                            if (!string.IsNullOrEmpty(strTemp))
                            {
                                if (!string.IsNullOrEmpty(strRet))
                                {
                                    strRet += ";";
                                }
                                strRet += strTemp;
                            }
                        }
                        catch (SecurityException)
                        {
                            // go to the next registry key
                        }
                    }
                }
            }
            else
            {
                string[] valueNames = BthEnum.GetValueNames();
                for (int i = 0; i < valueNames.Length; i++)
                {
                    // Only a Bluetooth_UniqueID that contains the address counts toward the two
                    // required fields. A non-matching ID leaves fields at most 1, so the leaf
                    // returns an empty string.
                    if (valueNames[i] == "Bluetooth_UniqueID")
                    {
                        if (((string)BthEnum.GetValue(valueNames[i])).IndexOf(deviceBluetoothAddress) != -1)
                        {
                            fields++;
                        }
                    }
                    else if (valueNames[i] == "PortName")
                    {
                        strRet = (string)BthEnum.GetValue(valueNames[i]);
                        fields++;
                    }

                    // found all the fields
                    if (fields == 2)
                    {
                        break;
                    }
                }

                // not all fields found
                if (fields != 2)
                {
                    strRet = "";
                }
            }

            return strRet;
        }

        #endregion ------------------------------

    }
}
