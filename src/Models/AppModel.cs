using Companion.Models;
using System.Net.Http;
using Newtonsoft.Json.Linq;
using Microsoft.AppCenter;
using Microsoft.AppCenter.Analytics;
using Microsoft.AppCenter.Crashes;

using SocketMobile.Capture;


namespace Companion.Models
{
    /// <summary>
    /// Shared state for the app, handed to pages through their appModel property.
    /// </summary>
    public class AppModel
    {
        // Properties
        /// <summary>
        /// Get/Set the app version number
        /// </summary>
        public string appVersionNumber { get; set; }

        /// <summary>
        /// Get/Set the capture (WPAN) version number
        /// </summary>
        public string captureVersionNumber { get; set; }

        /// <summary>
        /// get/set the inboundcom port (from which data is sent to this device)
        /// </summary>
        public string inboundComPort { get; set; }

        /// <summary>
        /// Get/Set the device info
        /// </summary>
        public DeviceInfoModel deviceInfo { get; set; }

        /// <summary>
        /// Get/Set the wedge settings
        /// </summary>
        public WedgeSettings wedgeSettings { get; set; }

        /// <summary>
        /// Get/Set Capture Binding
        /// </summary>
        public Companion.Capture.AppCaptureBinding capture { get; set; }

        /// <summary>
        /// Get/Set shutting down
        /// </summary>
        public bool appShuttingDown { get; set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="AppModel"/> class.
        /// </summary>
        public AppModel()
        {
            appVersionNumber = string.Empty;

            captureVersionNumber = string.Empty;

            // Default inbound COM port used until another value is assigned.
            inboundComPort = "COM48";

            deviceInfo = new DeviceInfoModel();

            wedgeSettings = new WedgeSettings();

            // The capture binding is created here, so pages may subscribe to its events as soon as
            // they receive this model.
            capture = new Companion.Capture.AppCaptureBinding();

            // Starts false; code that reads it should treat true as a request to stop work.
            this.appShuttingDown = false;
        }
    }

    public class DeviceInfoModel
    {
        /// <summary>
        /// Null until SetDeviceInfo is called with device arrival arguments.
        /// </summary>
        public CaptureHelperDevice device;

        public void SetDeviceInfo(CaptureHelper.DeviceArgs deviceArgs)
        {
            // Keeps the reference from the arguments, so later calls replace the previous device.
            device = deviceArgs.CaptureDevice;
        }
    }


    public class WedgeSettings
    {
        private bool wedgeEnabled
        { get; set; }

        private string prefixData
        { get; set; }

        private string suffixData
        { get; set; }
    }
}
