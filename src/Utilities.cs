using System;
using System.Linq;
using System.Diagnostics;


namespace Companion
{
    class Utilities
    {
        public static void Trace(string msg)
        {
            System.Diagnostics.Trace.TraceInformation(GetTimeStamp() + " " + msg);
        }

        public static string GetTimeStamp()
        {
            DateTime now = DateTime.Now;
            // The "y" format gives the year without a leading zero, so 2009 shows as "9", and the
            // date has no fixed width.
            string d = now.ToString("MM/dd/y");
            string t = now.ToString("H:mm:ss");

            return d + " " + t;
        }

        /// <summary>
        /// Because it is async void, the caller cannot await the launch or catch its exceptions.
        /// </summary>
        public async static void OpenBluetoothSettings()
        {
            await Windows.System.Launcher.LaunchUriAsync(new Uri("ms-settings:bluetooth"));
        }

        public static String GetLogFolder()
        {
            string folder = "SocketMobile";
            string folderPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            return System.IO.Path.Combine(folderPath, folder);
        }

        /// <summary>
        /// This method checks whether any of the comports or bluetooth addresses specified in the register names aligns with one of the inbound configurations.
        /// This will help customer to not only to confirm that the device is not connected to any other host.
        /// </summary>
        /// <param name="serialPorts"></param>
        /// <param name="inbounds"></param>
        /// <returns>bool</returns>
        public static bool ConfigurationMakesSense(string serialPorts, string[] inbounds)
        {
            // Returns true as soon as any cleaned port name equals any inbound entry, ignoring
            // case. If inbounds is empty, it returns false.
            bool configurationMakesSense = false;

            // Each entry is stripped to letters, digits and spaces before comparing, so "\\.\COM3"
            // matches an inbound "COM3".
            foreach (string serial in Utilities.MakeComPortNumberOnly(serialPorts.Split(new char[] { ';' })))
            {
                foreach (string inbound in inbounds)
                {
                    if (serial.Equals(inbound, StringComparison.OrdinalIgnoreCase))
                    {
                        configurationMakesSense = true;
                        break;
                    }
                }

                if(configurationMakesSense)
                    break;
            }

            return configurationMakesSense;
        }

        public static bool IsComPortConfigurationDifferent(string originalConfiguration, string finalConfiguration)
        {
            // The lists count as equal only when the lengths match, every final entry has a
            // match in the original and both hold as many distinct entries. Order and case are
            // ignored, so "A;A" against "A;B" counts as different.
            bool result = true;

            string[] originalComPorts = originalConfiguration.Split(new char[] { ';' });
            string[] finalComPorts = finalConfiguration.Split(new char[] { ';' });

            int matchCount = 0;
            if (finalComPorts.Length == originalComPorts.Length)
            {
                foreach (string port in finalComPorts)
                {
                    foreach (string comport in originalComPorts)
                    {
                        if (port.Equals(comport, StringComparison.OrdinalIgnoreCase))
                        {
                            matchCount++;
                            break;
                        }
                    }
                }

                if (matchCount == finalComPorts.Length && finalComPorts.Distinct(StringComparer.OrdinalIgnoreCase).Count() == originalComPorts.Distinct(StringComparer.OrdinalIgnoreCase).Count())
                    result = false;
            }

            return result;
        }

        /// <summary>
        /// This method avoids the use of special characters in the register name of comports.
        /// This will also remove any additional \\ to the ports when stored in registry.
        /// This will also confirm none of the Register name will have either Bluetooth address or some other unwanted characters assigned to them. This will remove any unnecessary registry names.
        /// </summary>
        /// <param name="ComPorts">Accepts combination of actual comports (stored in register) and Capture.aml spefied bluetooth address.</param>
        /// <returns>string[]</returns>
        public static string[] MakeComPortNumberOnly(string[] ComPorts)
        {
            string[] comPorts = null;
            int index = 0;

            // An empty array gives null rather than an empty array. A string Split never returns
            // an empty array, though.
            if (ComPorts.Length > 0)
            {
                comPorts = new string[ComPorts.Length];
                foreach (string comport in ComPorts)
                {
                    //removes special characters and only keep numbers and letters.
                    comPorts[index++] = System.Text.RegularExpressions.Regex.Replace(comport, "[^A-Za-z0-9 ]", string.Empty);
                }
            }

            return comPorts;
        }


        /// <summary>
        /// This method will generate a new string of available comports for capture.
        /// </summary>
        /// <param name="comPorts">Takes the comport category from Register.</param>
        /// <returns>string</returns>
        public static string KeepTheValidComPort(string[] comPorts)
        {
            // Only ports the system reports right now are kept. The Contains check is exact and
            // case-sensitive, and the original order is preserved.
            string[] availableComPortsInSystem = System.IO.Ports.SerialPort.GetPortNames();
            string validComPorts = "";

            foreach (string comport in comPorts)
            {
                if (availableComPortsInSystem.Contains(comport))
                {
                    if (validComPorts != "")
                        validComPorts += ";";
                    validComPorts += comport;
                }
            }

            return validComPorts;
        }

        /// <summary>
        /// This procedure will read the user input and generate new string for the capture configuration.
        /// </summary>
        /// <param name="originalConfiguration">Original string pulled from the capture.</param>
        /// <param name="inboundPorts">Inbound connections requested from the app.</param>
        /// <returns>string</returns>
        public static string CombineOriginalCaptureConfiguration(string originalConfiguration, string[] inboundPorts)
        {
            foreach (string port in inboundPorts)
            {
                // A port is present when a configured port ends with it, so an inbound "COM1" is
                // still added when "COM12" is already in the string.
                if (!(originalConfiguration + ";").Contains(port + ";"))
                {
                    if (originalConfiguration != "")
                        originalConfiguration += ";";
                    // Ports are added with the Win32 device prefix, so "COM5" is stored as
                    // "\\.\COM5".
                    originalConfiguration += "\\\\.\\" + port;
                }
            }

            return originalConfiguration;
        }

        public static bool IsRunning32BitProcess()
        {
            return !Environment.Is64BitProcess;
        }

        public static void ThreadSleep(int timeInMiliSeconds)
        {
            System.Threading.Thread.Sleep(timeInMiliSeconds);
        }

        //To check if bluetooth is on or not
        public async static System.Threading.Tasks.Task<long> IsBluetoothOn()
        {
            // The return codes are 0 when the radio is on, -17 when there is no Bluetooth radio,
            // and -32 when the radio exists but is not on.
            var radios = await Windows.Devices.Radios.Radio.GetRadiosAsync();

            // Only the first Bluetooth radio found is checked.
            var btRadio = radios.FirstOrDefault(r => r.Kind == Windows.Devices.Radios.RadioKind.Bluetooth);

            if (btRadio == null)
            {
                Utilities.Trace("IsBluetoothOn; No Bluetooth radio found.");

                return -17L;
            }

            if (btRadio.State == Windows.Devices.Radios.RadioState.On)
            {
                Utilities.Trace("IsBluetoothOn; Bluetooth radio is on.");

                return 0L;
            }

            Utilities.Trace("IsBluetoothOn; Bluetooth radio is off.");

            return -32L;
        }
    }
}
