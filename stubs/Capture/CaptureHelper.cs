// Stand-in for the Capture client library (SocketMobile.Capture) and the Capture service behind it.
// The service runs while the file named by the environment variable CAPTURE_STANDIN exists. Once a
// client is open, each line of that file, from its start and then each line appended later, is one
// JSON event raised on the open clients (see the README). Each call that changes the service's state
// writes one line to standard output.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Stubs;

namespace SocketMobile.Capture
{
    public class CaptureHelper
    {
        public class AsyncResult
        {
            public long Result;

            public bool IsSuccessful()
            {
                return SktErrors.SKTSUCCESS(Result);
            }
        }

        public class StringResult : AsyncResult
        {
            public string Value;
        }

        public class VersionResult : AsyncResult
        {
            private readonly string version;
            private readonly string date;

            internal VersionResult(long result, string version, string date)
            {
                Result = result;
                this.version = version;
                this.date = date;
            }

            public string ToStringVersion()
            {
                return IsSuccessful() ? version : "Error " + Result;
            }

            public string ToStringDate(bool longFormat)
            {
                DateTime parsed;
                if (!DateTime.TryParse(date, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out parsed))
                    return date;
                return parsed.ToString(longFormat ? "MMMM d, yyyy" : "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
            }
        }

        public class DeviceArgs : EventArgs
        {
            public CaptureHelperDevice CaptureDevice;
        }

        public class ErrorEventArgs : EventArgs
        {
            public long Result;
        }

        public class TerminateArgs : EventArgs
        {
            public long Result;
        }

        public class DecodedDataArgs : EventArgs
        {
            public class Data
            {
                public string DataToUTF8String { get; internal set; }
            }

            public Data DecodedData;
        }

        public class DeviceDiscoveredArgs : EventArgs
        {
            /// <summary>
            /// The discovered device, as the JSON text the service sends.
            /// </summary>
            public string Device;
            public long Result;
        }

        public class DiscoveryEndedArgs : EventArgs
        {
            public long Result;
        }

        public class BatteryLevelArgs : EventArgs
        {
            public int MinLevel;
            public int MaxLevel;
            public int CurrentLevel;
        }

        public class DeviceOwnershipArgs : EventArgs
        {
        }

        public class ListenerStartedArgs : EventArgs
        {
        }

        public SynchronizationContext ContextForEvents { get; set; }

        public event EventHandler<DeviceArgs> DeviceArrival;
        public event EventHandler<DeviceArgs> DeviceRemoval;
        public event EventHandler<ErrorEventArgs> Errors;
        public event EventHandler<TerminateArgs> Terminate;
        public event EventHandler<DeviceArgs> DeviceManagerArrival;
        public event EventHandler<DeviceArgs> DeviceManagerRemoval;
        public event EventHandler<DecodedDataArgs> DecodedData;
        public event EventHandler<DeviceDiscoveredArgs> DeviceDiscovered;
        public event EventHandler<DiscoveryEndedArgs> DiscoveryEnded;
#pragma warning disable 67 // the service here never changes the ownership of a device, nor reports its listener
        public event EventHandler<DeviceOwnershipArgs> DeviceOwnershipChange;
        public event EventHandler<ListenerStartedArgs> ListenerStarted;
#pragma warning restore 67

        private CaptureService service;
        private readonly List<CaptureHelperDevice> devices = new List<CaptureHelperDevice>();
        private CaptureHelperDevice deviceManager;

        /// <summary>
        /// The application ID, developer ID and key are not checked here.
        /// </summary>
        public Task<long> OpenAsync(string appId, string developerId, string appKey)
        {
            service = service ?? CaptureService.Open(this);
            return Task.FromResult(service == null ? SktErrors.ESKT_UNABLEINITIALIZE : SktErrors.ESKT_NOERROR);
        }

        public Task<long> CloseAsync()
        {
            service?.Close(this);
            service = null;
            return Task.FromResult(SktErrors.ESKT_NOERROR);
        }

        public Task<StringResult> GetSerialPortConfigurationAsync()
        {
            if (service == null)
                return Task.FromResult(new StringResult { Result = SktErrors.ESKT_INVALIDHANDLE });
            return Task.FromResult(new StringResult { Value = service.SerialPortConfiguration });
        }

        public Task<AsyncResult> SetSerialPortConfigurationAsync(string configuration)
        {
            if (service == null)
                return Task.FromResult(new AsyncResult { Result = SktErrors.ESKT_INVALIDHANDLE });
            service.SerialPortConfiguration = configuration;
            Console.WriteLine("Capture: serial port configuration set to \"" + configuration + "\"");
            return Task.FromResult(new AsyncResult());
        }

        /// <summary>
        /// The version of this stand-in, and the date it was built.
        /// </summary>
        public Task<VersionResult> GetCaptureVersionAsync()
        {
            var assembly = typeof(CaptureHelper).Assembly;
            string date = File.GetLastWriteTime(assembly.Location).ToString("yyyy-MM-dd");
            return Task.FromResult(new VersionResult(service == null ? SktErrors.ESKT_INVALIDHANDLE : SktErrors.ESKT_NOERROR, assembly.GetName().Version.ToString(), date));
        }

        public int GetNumberOfConnectedDevice()
        {
            return devices.Count;
        }

        public List<CaptureHelperDevice> GetDevicesList()
        {
            return new List<CaptureHelperDevice>(devices);
        }

        /// <summary>
        /// Gives each port of a ';' list the "\\.\" prefix of a fully qualified serial port name.
        /// </summary>
        public static string ReformatSerialPort(string comPorts)
        {
            var ports = comPorts.Split(';').Where(port => port.Length > 0);
            return string.Join(";", ports.Select(port => port.StartsWith(@"\\.\") ? port : @"\\.\" + port));
        }

        public static string ConvertBatteryLevelInPercentage(int minimumLevel, int maximumLevel, int currentLevel)
        {
            return ((currentLevel - minimumLevel) * 100 / (maximumLevel - minimumLevel)) + "%";
        }

        /// <summary>
        /// Called by the service on its reading thread; the event is raised on ContextForEvents
        /// when there is one.
        /// </summary>
        internal void Receive(JObject line)
        {
            Raise(() => Dispatch(line));
        }

        /// <summary>
        /// Runs raise on ContextForEvents when there is one.
        /// </summary>
        internal void Raise(Action raise)
        {
            if (ContextForEvents != null)
                ContextForEvents.Post(state => raise(), null);
            else
                raise();
        }

        private void Dispatch(JObject line)
        {
            CaptureHelperDevice device = FindDevice((string)line["address"]);
            switch ((string)line["event"])
            {
                case "arrival":
                    device = new CaptureHelperDevice(this, line);
                    devices.Add(device);
                    DeviceArrival?.Invoke(this, new DeviceArgs { CaptureDevice = device });
                    break;
                case "removal":
                    if (device != null)
                        RemoveDevice(device);
                    break;
                case "error":
                    Errors?.Invoke(this, new ErrorEventArgs { Result = line.Value<long>("result") });
                    break;
                case "terminate":
                    Terminate?.Invoke(this, new TerminateArgs { Result = line.Value<long>("result") });
                    break;
                case "data":
                    DecodedData?.Invoke(this, new DecodedDataArgs { DecodedData = new DecodedDataArgs.Data { DataToUTF8String = (string)line["data"] } });
                    break;
                case "battery":
                    device?.ReportBatteryLevel(line.Value<int>("battery"));
                    break;
                case "devicemanager":
                    deviceManager = new CaptureHelperDevice(this, line);
                    DeviceManagerArrival?.Invoke(this, new DeviceArgs { CaptureDevice = deviceManager });
                    break;
                case "devicemanagerremoval":
                    if (deviceManager != null)
                    {
                        deviceManager.Removed();
                        DeviceManagerRemoval?.Invoke(this, new DeviceArgs { CaptureDevice = deviceManager });
                        deviceManager = null;
                    }
                    break;
                case "discovered":
                    DeviceDiscovered?.Invoke(this, new DeviceDiscoveredArgs { Device = (string)line["device"] });
                    break;
                default:
                    Console.Error.WriteLine("Capture stand-in: unknown event " + line.ToString(Formatting.None));
                    break;
            }
        }

        private CaptureHelperDevice FindDevice(string address)
        {
            return devices.Find(device => string.Equals(device.BluetoothAddress, address, StringComparison.OrdinalIgnoreCase));
        }

        internal void EndDiscovery()
        {
            DiscoveryEnded?.Invoke(this, new DiscoveryEndedArgs());
        }

        internal void RemoveDevice(CaptureHelperDevice device)
        {
            devices.Remove(device);
            device.Removed();
            DeviceRemoval?.Invoke(this, new DeviceArgs { CaptureDevice = device });
        }
    }

    /// <summary>
    /// The Capture service: one for each events file, reading it about every 250 ms for the clients
    /// open on it. Lines already read are not read again when a client opens later.
    /// </summary>
    internal class CaptureService
    {
        private static readonly Dictionary<string, CaptureService> services = new Dictionary<string, CaptureService>();

        private readonly AppendedLines lines;
        private readonly List<CaptureHelper> clients = new List<CaptureHelper>();
        private Timer timer;

        public string SerialPortConfiguration = "";

        private CaptureService(string path)
        {
            lines = new AppendedLines(path, 0);
        }

        /// <summary>
        /// Returns null when the service is not running: no events file.
        /// </summary>
        public static CaptureService Open(CaptureHelper client)
        {
            string path = Environment.GetEnvironmentVariable("CAPTURE_STANDIN");
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
                return null;

            lock (services)
            {
                path = Path.GetFullPath(path);
                CaptureService service;
                if (!services.TryGetValue(path, out service))
                    services[path] = service = new CaptureService(path);
                service.clients.Add(client);
                if (service.timer == null)
                    service.timer = new Timer(service.Poll, null, 0, Timeout.Infinite);
                return service;
            }
        }

        public void Close(CaptureHelper client)
        {
            lock (services)
            {
                clients.Remove(client);
                if (clients.Count == 0 && timer != null)
                {
                    timer.Dispose();
                    timer = null;
                }
            }
        }

        private void Poll(object state)
        {
            lock (services)
            {
                if (timer == null)
                    return;
                foreach (string text in lines.Read())
                {
                    JObject line;
                    try
                    {
                        var reader = new JsonTextReader(new StringReader(text)) { DateParseHandling = DateParseHandling.None };
                        line = JObject.Load(reader);
                    }
                    catch (JsonException)
                    {
                        Console.Error.WriteLine("Capture stand-in: ignored line " + text);
                        continue;
                    }
                    foreach (CaptureHelper client in clients.ToArray())
                        client.Receive(line);
                }
                timer?.Change(250, Timeout.Infinite);
            }
        }
    }
}
