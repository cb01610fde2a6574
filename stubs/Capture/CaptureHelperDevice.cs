// Stand-in for a device of the Capture client library (SocketMobile.Capture), made from the arrival
// (or device manager) line of the Capture stand-in's events file (see CaptureHelper.cs). A device is
// open when it arrives; a query on a closed or removed device fails with ESKT_INVALIDHANDLE.
using System;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace SocketMobile.Capture
{
    public class FavoritesResult : CaptureHelper.AsyncResult
    {
        public string Favorites;
    }

    public class CaptureHelperDevice
    {
        public class DeviceInfo
        {
            public string Name { get; internal set; }
            public int Type { get; internal set; }
        }

        public class BluetoothAddressResult : CaptureHelper.AsyncResult
        {
            public string BluetoothAddress;
        }

        public class BatteryLevelResult : CaptureHelper.AsyncResult
        {
            public string Percentage;
            public int MinimumLevel;
            public int MaximumLevel;
            public int CurrentLevel;
        }

        public class FriendlyNameResult : CaptureHelper.AsyncResult
        {
            public string FriendlyName;
        }

        public class DeviceIdentifierResult : CaptureHelper.AsyncResult
        {
            public string Identifier;
        }

        private readonly CaptureHelper capture;
        private readonly DeviceInfo info;
        private readonly string firmware;
        private readonly string firmwareDate;
        private readonly string identifier;
        private int battery;
        private string favorites;
        private bool present = true;
        private bool open = true;

        internal CaptureHelperDevice(CaptureHelper capture, JObject arrival)
        {
            this.capture = capture;
            BluetoothAddress = (string)arrival["address"] ?? "";
            info = new DeviceInfo { Name = (string)arrival["name"], Type = arrival.Value<int>("type") };
            DeviceTypeName = (string)arrival["typeName"];
            firmware = (string)arrival["firmware"];
            firmwareDate = (string)arrival["firmwareDate"];
            identifier = (string)arrival["identifier"];
            battery = arrival.Value<int>("battery");
            favorites = (string)arrival["favorites"] ?? "";
        }

        public event EventHandler<CaptureHelper.BatteryLevelArgs> DeviceBatteryLevel;

        /// <summary>
        /// The 12 hex digits of the events file.
        /// </summary>
        public string BluetoothAddress { get; private set; }

        public string DeviceTypeName { get; private set; }

        private long Status
        {
            get { return open ? SktErrors.ESKT_NOERROR : SktErrors.ESKT_INVALIDHANDLE; }
        }

        public DeviceInfo GetDeviceInfo()
        {
            return info;
        }

        internal void Removed()
        {
            present = false;
            open = false;
        }

        internal void ReportBatteryLevel(int level)
        {
            battery = level;
            DeviceBatteryLevel?.Invoke(this, new CaptureHelper.BatteryLevelArgs { MaxLevel = 100, CurrentLevel = level });
        }

        public Task<long> OpenAsync()
        {
            open = present;
            return Task.FromResult(Status);
        }

        public Task<long> CloseAsync()
        {
            open = false;
            return Task.FromResult(SktErrors.ESKT_NOERROR);
        }

        public Task<CaptureHelper.VersionResult> GetFirmwareVersionAsync()
        {
            return Task.FromResult(new CaptureHelper.VersionResult(Status, firmware, firmwareDate));
        }

        public Task<BatteryLevelResult> GetBatteryLevelAsync()
        {
            var result = new BatteryLevelResult { Result = Status };
            if (result.IsSuccessful())
            {
                result.MaximumLevel = 100;
                result.CurrentLevel = battery;
                result.Percentage = CaptureHelper.ConvertBatteryLevelInPercentage(0, 100, battery);
            }
            return Task.FromResult(result);
        }

        /// <summary>
        /// The address in pairs of hex digits joined by separator; "Error" and the code on failure.
        /// </summary>
        public Task<BluetoothAddressResult> GetBluetoothAddressAsync(string separator)
        {
            var result = new BluetoothAddressResult { Result = Status };
            var pairs = Enumerable.Range(0, BluetoothAddress.Length / 2).Select(i => BluetoothAddress.Substring(i * 2, 2));
            result.BluetoothAddress = result.IsSuccessful() ? string.Join(separator, pairs) : "Error " + result.Result;
            return Task.FromResult(result);
        }

        public Task<FriendlyNameResult> GetFriendlyNameAsync()
        {
            var result = new FriendlyNameResult { Result = Status };
            result.FriendlyName = result.IsSuccessful() ? info.Name : null;
            return Task.FromResult(result);
        }

        public Task<DeviceIdentifierResult> GetDeviceIdentifierAsync()
        {
            var result = new DeviceIdentifierResult { Result = Status };
            result.Identifier = result.IsSuccessful() ? identifier : null;
            return Task.FromResult(result);
        }

        public Task<CaptureHelper.AsyncResult> SetProfileConfigAsync(string hostBluetoothAddress)
        {
            var result = new CaptureHelper.AsyncResult { Result = Status };
            if (result.IsSuccessful())
                Console.WriteLine("Capture: profile config sent to " + info.Name + ", host " + hostBluetoothAddress);
            return Task.FromResult(result);
        }

        /// <summary>
        /// The device leaves: it is removed and DeviceRemoval is raised.
        /// </summary>
        public Task<CaptureHelper.AsyncResult> SetDisconnectAsync()
        {
            var result = new CaptureHelper.AsyncResult { Result = Status };
            if (result.IsSuccessful())
            {
                Console.WriteLine("Capture: " + info.Name + " disconnected");
                capture.RemoveDevice(this);
            }
            return Task.FromResult(result);
        }

        public Task<FavoritesResult> GetFavoritesAsync()
        {
            var result = new FavoritesResult { Result = Status };
            result.Favorites = result.IsSuccessful() ? favorites : null;
            return Task.FromResult(result);
        }

        public Task<CaptureHelper.AsyncResult> SetFavoritesAsync(string favorites)
        {
            var result = new CaptureHelper.AsyncResult { Result = Status };
            if (result.IsSuccessful())
            {
                this.favorites = favorites;
                Console.WriteLine("Capture: favorites of " + info.Name + " set to \"" + favorites + "\"");
            }
            return Task.FromResult(result);
        }

        /// <summary>
        /// DiscoveryEnded is raised once milliseconds have passed.
        /// </summary>
        public Task<CaptureHelper.AsyncResult> StartDeviceDiscoveryAsync(int milliseconds)
        {
            var result = new CaptureHelper.AsyncResult { Result = Status };
            if (result.IsSuccessful())
                Task.Delay(milliseconds).ContinueWith(delay => capture.Raise(capture.EndDiscovery));
            return Task.FromResult(result);
        }
    }
}
