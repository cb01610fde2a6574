// Stand-in for a device of the Capture client library (SocketMobile.Capture), made from the arrival
// line of the Capture stand-in's events file (see CaptureHelper.cs). A device is open when it arrives;
// a query on a closed or removed device fails with ESKT_INVALIDHANDLE.
using System;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace SocketMobile.Capture
{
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

        private readonly DeviceInfo info;
        private readonly string firmware;
        private readonly string firmwareDate;
        private int battery;
        private bool present = true;
        private bool open = true;

        internal CaptureHelperDevice(JObject arrival)
        {
            Address = (string)arrival["address"] ?? "";
            info = new DeviceInfo { Name = (string)arrival["name"], Type = arrival.Value<int>("type") };
            DeviceTypeName = (string)arrival["typeName"];
            firmware = (string)arrival["firmware"];
            firmwareDate = (string)arrival["firmwareDate"];
            battery = arrival.Value<int>("battery");
        }

        internal string Address { get; private set; }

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
            var pairs = Enumerable.Range(0, Address.Length / 2).Select(i => Address.Substring(i * 2, 2));
            result.BluetoothAddress = result.IsSuccessful() ? string.Join(separator, pairs) : "Error " + result.Result;
            return Task.FromResult(result);
        }

        public Task<CaptureHelper.AsyncResult> SetProfileConfigAsync(string hostBluetoothAddress)
        {
            var result = new CaptureHelper.AsyncResult { Result = Status };
            if (result.IsSuccessful())
                Console.WriteLine("Capture: profile config sent to " + info.Name + ", host " + hostBluetoothAddress);
            return Task.FromResult(result);
        }
    }
}
