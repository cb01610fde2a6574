/*
 * Shows the properties of the app's current scanner device and switches between a connected panel
 * and a not-connected panel. On first load it takes the device from appModel, subscribes to
 * connection changes, and from then on each change re-checks whether a device is connected,
 * refreshes the fields and flips the panels. The displayed values are dependency properties for
 * XAML binding; each refresh first sets them all to a placeholder, then fills them one by one from
 * awaited device queries. The serial number comes from an authenticated HTTP lookup keyed by the
 * Bluetooth address, and later battery readings arrive through a device event.
 */
using System;
using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Companion.Capture;
using Companion.Models;
using Companion.Properties;
using Microsoft.AppCenter.Analytics;
using Newtonsoft.Json.Linq;
using SocketMobile.Capture;

namespace Companion.UserControls
{
    public partial class DeviceInfo : UserControl
    {
        /// <summary>
        /// Becomes the shared client's Timeout, so a lookup taking longer than 20 seconds throws;
        /// GetDeviceAsync catches that and returns "unknown".
        /// </summary>
        private const int WarrantyApiTimeoutSeconds = 20;

        /// <summary>
        /// The {0} slot receives the Bluetooth address with its colons removed, so "AA:BB" is sent
        /// as "AABB".
        /// </summary>
        private static readonly string WarrantyRequestUrl = "https://scanner-info.example/scanners/{0}?code=YOUR_FUNCTION_KEY";
        /// <summary>
        /// Joined with the password as "username:password" and Base64-encoded into the Basic
        /// Authorization header when ClientAuth is constructed.
        /// </summary>
        private static readonly string WarrantyRequestUsername = "YOUR_USERNAME";
        private static readonly string WarrantyRequestPassword = "YOUR_PASSWORD";

        /// <summary>
        /// The string properties default to empty and Connected defaults to false, so the bindings
        /// have a value before any device query runs.
        /// </summary>
        public static readonly DependencyProperty DeviceTypeProperty = DependencyProperty.Register("DeviceType", typeof(string), typeof(DeviceInfo), new PropertyMetadata(string.Empty));

        public static readonly DependencyProperty DeviceNameProperty = DependencyProperty.Register("DeviceName", typeof(string), typeof(DeviceInfo), new PropertyMetadata(string.Empty));

        public static readonly DependencyProperty BatteryLevelProperty = DependencyProperty.Register("BatteryLevel", typeof(string), typeof(DeviceInfo), new PropertyMetadata(string.Empty));

        public static readonly DependencyProperty FirmwareVersionProperty = DependencyProperty.Register("FirmwareVersion", typeof(string), typeof(DeviceInfo), new PropertyMetadata(string.Empty));

        public static readonly DependencyProperty BlueToothAddressProperty = DependencyProperty.Register("BlueToothAddress", typeof(string), typeof(DeviceInfo), new FrameworkPropertyMetadata(string.Empty));

        public static readonly DependencyProperty SerialNumberProperty = DependencyProperty.Register("SerialNumber", typeof(string), typeof(DeviceInfo), new PropertyMetadata(string.Empty));

        public static readonly DependencyProperty ConnectedProperty = DependencyProperty.Register("Connected", typeof(bool), typeof(DeviceInfo), new PropertyMetadata(false));

        /// <summary>
        /// Must be assigned before the control loads, because OnPageLoaded reads
        /// appModel.deviceInfo and appModel.capture without a null check.
        /// </summary>
        public AppModel appModel { get; set; }

        public string DeviceType { get { return (string)GetValue(DeviceTypeProperty); } set { SetValue(DeviceTypeProperty, value); } }

        public string DeviceName { get { return (string)GetValue(DeviceNameProperty); } set { SetValue(DeviceNameProperty, value); } }

        public string BatteryLevel { get { return (string)GetValue(BatteryLevelProperty); } set { SetValue(BatteryLevelProperty, value); } }

        public string FirmwareVersion { get { return (string)GetValue(FirmwareVersionProperty); } set { SetValue(FirmwareVersionProperty, value); } }

        public string BlueToothAddress { get { return GetValue(BlueToothAddressProperty).ToString(); } set { SetValue(BlueToothAddressProperty, value); } }

        public string SerialNumber { get { return (string)GetValue(SerialNumberProperty); } set { SetValue(SerialNumberProperty, value); } }

        public bool Connected { get { return (bool)GetValue(ConnectedProperty); } set { SetValue(ConnectedProperty, value); } }

        /// <summary>
        /// Loaded can fire again when the control re-enters the visual tree; this flag keeps the
        /// first-load work to one run, so ConnectedStateChanged gets only one handler.
        /// </summary>
        private bool pageLoaded;
        
        /// <summary>
        /// One shared client carries the Basic auth and JSON Accept headers and timeout for every warranty request.
        /// </summary>
        private static readonly HttpClientAuthenticated ClientAuth = new HttpClientAuthenticated();
        /// <summary>
        /// Headers and timeout set here become defaults for every request sent through the
        /// instance. Static initializers run in textual order, so the credential strings declared
        /// above are already set when ClientAuth is built.
        /// </summary>
        public class HttpClientAuthenticated : HttpClient
        {
            public HttpClientAuthenticated()
            {
                Timeout = TimeSpan.FromSeconds(WarrantyApiTimeoutSeconds);
                // The characters are encoded as ASCII, so any non-ASCII character in the
                // credentials is sent as '?'.
                var authToken = Convert.ToBase64String(UTF8Encoding.ASCII.GetBytes(WarrantyRequestUsername + ":" + WarrantyRequestPassword));
                DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", authToken);
                DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            }
        }

        public DeviceInfo()
        {
            InitializeComponent();

            pageLoaded = false;
            // Connected changes only in OnConnectedStateChanged, so the not-connected panel shows
            // until the first connection event arrives.
            Connected = false;

            Loaded += OnPageLoaded;
        }

        private void OnPageLoaded(object sender, RoutedEventArgs e)
        {
            if (!pageLoaded)
            {
                Utilities.Trace("DeviceInfo - OnPageLoaded");

                // Connected is still false here, so this call only fills the fields with the
                // placeholder text.
                ShowDeviceProperties(appModel.deviceInfo);
                pageLoaded = true;

                appModel.capture.ConnectedStateChanged += OnConnectedStateChanged;
                SetPageVisibility();
            }
        }

        /// <summary>
        /// Connected is recomputed from the device rather than taken from the event arguments.
        /// ShowDeviceProperties is not awaited, so the panels switch while the fields may still
        /// show the placeholder.
        /// </summary>
        private async void OnConnectedStateChanged(object sender, AppCaptureBinding.ConnectedStateChangeArgs e)
        {
            Utilities.Trace("DeviceInfo - OnConnectedStateChanged - Begin Connected: " + Connected);

            // Use the same stright up connectedness check that is use everywhere else in the app (for consistency)
            Connected = await AppCaptureBinding.GetTrueDeviceConnectedState(appModel);

            ShowDeviceProperties(appModel.deviceInfo);

            SetPageVisibility();

            Utilities.Trace("DeviceInfo - OnConnectedStateChanged - End Connected: " + Connected);
        }

        /// <summary>
        /// Returns to the caller at its first await. The fields then fill in this order: type,
        /// name, battery, firmware, address, and lastly the serial number, which waits on the web
        /// lookup.
        /// </summary>
        public async void ShowDeviceProperties(DeviceInfoModel deviceInfo)
        {
            Utilities.Trace("DeviceInfo - ShowDeviceProperties - Connected: " + Connected);

            const string loading = @"Requesting...";
            DeviceType = loading;
            DeviceName = loading;
            BatteryLevel = loading;
            FirmwareVersion = loading;
            BlueToothAddress = loading;
            SerialNumber = loading;

            if (Connected)
            {
                var device = deviceInfo.device;

                DeviceType = device.DeviceTypeName;
                Utilities.Trace("DeviceInfo - ShowDeviceProperties - type: " + DeviceType);

                var result = await device.GetFriendlyNameAsync();
                DeviceName = result.FriendlyName;

                var resultBattery = await device.GetBatteryLevelAsync();
                BatteryLevel = resultBattery.Percentage;
                // Later battery changes reported by the device update the field without another
                // query. A handler from an earlier run is taken off first, so there is one.
                device.DeviceBatteryLevel -= Capture_BatteryLevel;
                device.DeviceBatteryLevel += Capture_BatteryLevel;

                var resultFirmware = await device.GetFirmwareVersionAsync();
                FirmwareVersion = resultFirmware.ToStringVersion();

                // The colon separator requested here is stripped again by RemoveColons before the
                // address is used in the lookup URL.
                var resultBt = await device.GetBluetoothAddressAsync(":");
                BlueToothAddress = resultBt.BluetoothAddress;
                // Receives "unknown" whenever the lookup fails, so this line never throws for
                // network or parse errors.
                SerialNumber = await GetDeviceAsync(RemoveColons(resultBt.BluetoothAddress));
            }
        }

        private void Capture_BatteryLevel(object sender, CaptureHelper.BatteryLevelArgs e)
        {
            // When both bounds are zero, CurrentLevel is taken as a ready-made percentage.
            // Otherwise it is converted using the min and max levels.
            if(e.MinLevel == 0 && e.MaxLevel == 0)
            {
                BatteryLevel = e.CurrentLevel.ToString() + "%";
                return;
            }
            // Both-zero bounds with CurrentLevel 75 give "75%" in the branch above. Any other pair
            // of bounds goes through the helper's conversion instead.
            BatteryLevel = CaptureHelper.ConvertBatteryLevelInPercentage(e.MinLevel, e.MaxLevel, e.CurrentLevel);
        }

        private string RemoveColons(string address)
        { return address.Replace(":", ""); }

        /// <summary>
        /// Exactly one of the two panels is visible at a time, chosen by Connected.
        /// </summary>
        private void SetPageVisibility()
        {
            NotConnectedPage.Visibility = Connected ? Visibility.Collapsed : Visibility.Visible;
            ConnectedPage.Visibility = Connected ? Visibility.Visible : Visibility.Collapsed;
        }

        private void OnGotoSetupClick(object sender, RoutedEventArgs e)
        {
            ((MainWindow)Window.GetWindow(this)).GoToTab("Setup");
        }

        /// <summary>
        /// Every path returns a string: the parsed serial on success, otherwise "unknown".
        /// ConfigureAwait(false) lets the continuation run off the UI thread, which is fine because
        /// this method touches no UI. The caller's await resumes on its own context before it
        /// assigns SerialNumber. With the default token, only the client timeout limits the wait.
        /// </summary>
        private static async Task<string> GetDeviceAsync(string bluetoothAddress, CancellationToken cancellationToken = default(CancellationToken))
        {
            Utilities.Trace("GetDeviceAsync - start with MAC address " + bluetoothAddress);

            string serialNumber = "unknown";

            var url = string.Format(WarrantyRequestUrl, bluetoothAddress);
            try
            {
                using (var response = await ClientAuth.GetAsync(url, cancellationToken).ConfigureAwait(false))
                {
                    // Error status codes do not throw from GetAsync; they are handled in the else
                    // branch.
                    if (response.IsSuccessStatusCode)
                    {
                        try
                        {
                            var responseBodyAsText = await response.Content.ReadAsStringAsync();
                            // Expects an object with a "Product" object holding "SerialNumber". A
                            // missing "Product" makes the next line throw, which the inner catch
                            // logs, leaving "unknown". A missing "SerialNumber" instead yields
                            // null.
                            var product = ((JObject)JObject.Parse(responseBodyAsText)["Product"]);
                            serialNumber = (string)product["SerialNumber"];
                            Utilities.Trace("GetDeviceAsync - got serial number: " + serialNumber);
                        }
                        catch (Exception e)
                        {
                            Utilities.Trace("GetDeviceAsync - json parse failed: " + e.Message);
                        }
                    }
                    else
                    {
                        string log;
                        // A 404 gets its own short message; every other failure status logs the
                        // request, reason, headers, content and HTTP version.
                        if (response.StatusCode == HttpStatusCode.NotFound)
                        { log = "GetDeviceAsync - serial number not found"; }
                        else
                        { log = $"GetDeviceAsync - request failed, response code: {response.StatusCode} {response.RequestMessage} {response.ReasonPhrase} {response.Headers} {response.Content} {response.Version}"; }
                        Utilities.Trace(log);
                    }
                }
            }
            catch (Exception e)
            {
                // Also catches the TaskCanceledException thrown on timeout, even though the
                // message mentions only the network.
                Utilities.Trace("GetDeviceAsync - request failed, no network: " + e.Message);
            }

            return serialNumber;
        }

        private void Hyperlink_RequestNavigate(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
        {
            Analytics.TrackEvent("Device Info - Troubleshooting link click");
            // Opens the link's absolute URI with Process.Start. Setting Handled afterwards stops
            // the navigation request from routing further.
            ProcessStartInfo sInfo = new ProcessStartInfo(e.Uri.AbsoluteUri);
            System.Diagnostics.Process.Start(sInfo);

            e.Handled = true;
        }

        private async void BtnDisconnect_Click(object sender, RoutedEventArgs e)
        {
            if(Connected)
            {
                // The identifier is queried only for the trace. This handler does not change
                // Connected or the panels; those update in OnConnectedStateChanged.
                Utilities.Trace($"DeviceInfo - Disconnect Device - {(await appModel.deviceInfo.device.GetDeviceIdentifierAsync()).Identifier}");
                await appModel.deviceInfo.device.SetDisconnectAsync();
            }
        }
    }
}
