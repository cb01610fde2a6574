using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Windows.Forms;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Threading.Tasks;
using Companion.Properties;
using SocketMobile.Capture;

namespace Companion
{
	/// <summary>
	/// Tray-only form that tracks scanner connection status and errors, drives EZ Pair by
	/// temporarily adding the paired scanner's serial port to the Capture configuration, restores
	/// that configuration on failure or timeout, and periodically trims the configuration to ports
	/// that exist.
	/// </summary>
	public class CompanionForm : BaseForm
	{
		/// <summary>
		/// Lets UpdateStatus marshal itself onto the UI thread when called from another thread.
		/// </summary>
		private
		delegate
		void UpdateStatusDelegate(string message);

		private const string ConfigurationURL = "http://localhost:18481/capture/v1/config.html";

        private List<ControlStatus> statusList;

		// tray icon member variables
		private NotifyIcon trayIcon;
		private ContextMenu trayMenu;

        private HardwareNotification hardwareNotification;
        private EZPair ezPair;

        // capture
        private CaptureHelper capture;

        private System.Windows.Forms.Timer timerCaptureHelperOpen;
        private System.Windows.Forms.Timer timerComPortCleanup;

        // forms
        private static FormHelpToConnect helpToConnectForm = null;
        private static FormStatus statusForm = null;
        private static FormAbout aboutForm = null;
        private static FormProgress progressForm = null;

        // to record the configuration in place prior to pairing a device, used to restore it in case of failure
        string originalCaptureConfiguration;

        /// <summary>
        /// Address of the scanner being paired; DeviceArrival only configures a device whose
        /// reported address matches it.
        /// </summary>
        string pairingBluetoothAddress;
        bool pairingInProgress;
        string pairingDeviceName;
        /// <summary>
        /// Set after a pairing starts, so the next time the last device disconnects, the COM port
        /// cleanup timer is restarted once.
        /// </summary>
        bool hasDoneEZPairBefore;


        public CompanionForm()
		{
            InitializeComponent();

            statusList = new List<ControlStatus>();

			trayMenu = new ContextMenu();

			trayMenu.MenuItems.Add(Resources.menuHelpToConnect, OnHelpToConnect);
			trayMenu.MenuItems.Add(Resources.menuStatus, OnStatus);
			trayMenu.MenuItems.Add(Resources.menuConfigure, OnConfigure);
			trayMenu.MenuItems.Add(Resources.menuAbout, OnAbout);
			trayMenu.MenuItems.Add("-");
			trayMenu.MenuItems.Add(Resources.menuExit, OnExit);

			trayIcon = new NotifyIcon();
			trayIcon.Text = Resources.trayIconTip;
            trayIcon.Icon = new System.Drawing.Icon(Resources.ic_disconnected, 32, 32);
			trayIcon.ContextMenu = trayMenu;
			trayIcon.Visible = true;

            // initialize Capture
            capture = new CaptureHelper();
            // Capture events are raised on the UI synchronization context, so the handlers can
            // touch the tray icon, menus and forms directly.
            capture.ContextForEvents = System.Threading.SynchronizationContext.Current;
            capture.DeviceArrival += capture_DeviceArrival;
            capture.DeviceRemoval += capture_DeviceRemoval;
            capture.Errors += capture_Errors;
            capture.Terminate += capture_Terminate;
            timerCaptureHelperOpen = new System.Windows.Forms.Timer();
            // A short delay lets the constructor finish and the message loop start before Capture
            // is opened.
            timerCaptureHelperOpen.Interval = 100;
            timerCaptureHelperOpen.Tick += new System.EventHandler(this.timerCaptureHelperOpen_Tick);
            timerCaptureHelperOpen.Start();

            // The designer creates this timer; only its handler is wired here, and it is started
            // per pairing attempt.
            timerResetToInitialConfig.Tick += new System.EventHandler(this.timerResetToInitialConfig_Tick);

            // hardware notification for arrival/removal
            hardwareNotification = new HardwareNotification();
            // Needs the window handle, so reading this.Handle here forces handle creation; WndProc
            // then forwards the messages to hardwareNotification.
            hardwareNotification.RegisterForNotification(this.Handle);

            // ezpair
            ezPair = new EZPair();
            ezPair.PairDevice += ezPair_PairDevice;
            ezPair.Error += ezPair_Error;
            // EZ Pair watches the device arrivals from hardwareNotification and raises PairDevice
            // or Error.
            ezPair.Start(hardwareNotification.GetDeviceArrivals());

            // to cleanup when closing the form
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(CompanionForm_FormClosing);
        }

        /// <summary>
        /// An interrupted pairing leaves the scanner's port added to the Capture configuration, so
        /// it is restored before Capture is closed.
        /// </summary>
        private async void CompanionForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            if (pairingInProgress == true)
            {
                await RestoreCaptureConfigurationAsync();
            }

            await capture.CloseAsync();
        }

        private async void timerResetToInitialConfig_Tick(object sender, System.EventArgs e)
        {
            // One-shot: the timer is stopped first so a slow restore cannot be re-entered by a
            // later tick.
            timerResetToInitialConfig.Stop();

            Console.WriteLine("Timeout occurred ");

            await RestoreCaptureConfigurationAsync();
        }

        /// <summary>
        /// Ends any pairing in progress and its timeout, closes the progress dialog, and reapplies the
        /// configuration saved before pairing. If nothing was saved, the result is success (0)
        /// without calling Capture.
        /// </summary>
        private async Task<CaptureHelper.AsyncResult> RestoreCaptureConfigurationAsync()
        {
            CaptureHelper.AsyncResult result = new CaptureHelper.AsyncResult { Result = 0 };

            // cancel any pairing again
            timerResetToInitialConfig.Stop();
            pairingInProgress = false;
            pairingBluetoothAddress = "";
            UpdateStatus(null);

            // Throws if originalCaptureConfiguration was never assigned, which happens when no
            // pairing has read the configuration yet.
            if (originalCaptureConfiguration.Length > 0)
            {
                Console.WriteLine("Restore the configuration to " + originalCaptureConfiguration);

                result = await capture.SetSerialPortConfigurationAsync(originalCaptureConfiguration);

                // invalid the current original configuration
                originalCaptureConfiguration = "";
            }

            return result;
        }

        private void ezPair_Error(object sender, EZPair.ErrorArgs e)
        {
            String description = Resources.statusEZPairOtherError;
            int id = (int)ControlStatus.StatusId.statusIdOther;

            switch (e.Type)
            {
            // Unknown error types fall through to the generic description and id.
            default:
            case EZPair.ErrorArgs.ErrorType.otherError:
                description = Resources.statusEZPairOtherError;
                break;
            case EZPair.ErrorArgs.ErrorType.noBluetooth:
                description = Resources.statusEZPairErrorNoBluetooth;
                id = (int)ControlStatus.StatusId.statusIdNoBluetooth;
                break;
            }

            ControlStatus status = new ControlStatus
            {
                Type = ControlStatus.StatusType.error,
                Title = Resources.statusError,
                Description = description,
                Id = id
            };

            // Only the missing-Bluetooth error gets a retry, which restarts EZ Pair.
            if (id == (int)ControlStatus.StatusId.statusIdNoBluetooth)
            {
                // add a retry button
                status.Retry += status_EzPairRetry;
            }

            AddControlStatus(status);
        }

        /// <summary>
        /// Assumes the status form is open, since the retry button is clicked from it; statusForm
        /// is null otherwise.
        /// </summary>
        private void status_EzPairRetry(object sender, EventArgs e)
        {
            // retry the Ez Pair connection
            // remove the status
            statusForm.RemoveStatus((Control)sender);

            // and remove it from the list.
            statusList.Remove((ControlStatus)sender);
            if (statusList.Count == 0)
            {
                trayIcon.Icon = new System.Drawing.Icon(capture.GetNumberOfConnectedDevice() == 0 ? Resources.ic_disconnected : Resources.ic_connected, 32, 32);
            }

            ezPair.Start(hardwareNotification.GetDeviceArrivals());
        }

        /// <summary>
        /// Pairing sequence: save the current configuration limited to existing ports plus the
        /// inbound Bluetooth ports, apply it with the scanner's port appended, then wait up to 8 s
        /// for that scanner to arrive before restoring.
        /// </summary>
        private async void ezPair_PairDevice(object sender, EZPair.DeviceArgs e)
        {
            // use first the original value
            CaptureHelper.StringResult resultGetConfiguration = await capture.GetSerialPortConfigurationAsync();
            if (resultGetConfiguration.IsSuccessful() == true)
            {
                // make sure all the inbound have a communication port
                // Capture reports the configuration as \\.\COMx: the ports are checked by their number only, then put back in that form
                originalCaptureConfiguration = CaptureHelper.ReformatSerialPort(KeepTheValidComPort(MakeComPortNumberOnly(resultGetConfiguration.Value.Split(';'))));

                // add the inbound com ports
                originalCaptureConfiguration = CombineOriginalCaptureConfiguration(originalCaptureConfiguration, KeepTheValidComPort(e.InboundComPorts).Split(';'));
                Console.WriteLine("Original configuration: " + originalCaptureConfiguration);

                // then add the new one
                CaptureHelper.AsyncResult resultSetConfiguration = await capture.SetSerialPortConfigurationAsync(originalCaptureConfiguration + ";\\\\.\\" + e.ComPort);
                if (resultSetConfiguration.IsSuccessful() == true)
                {
                    Console.WriteLine("New Configuration: " + originalCaptureConfiguration + ";\\\\.\\" + e.ComPort);

                    // now we can pair to the device
                    pairingInProgress = true;
                    pairingBluetoothAddress = e.BluetoothAddress;

                    // start a timer so we can revert it to its initial state
                    timerResetToInitialConfig.Interval = 8000;
                    timerResetToInitialConfig.Start();

                    hasDoneEZPairBefore = true;
                    // ShowDialog is modal, so this call does not return until a later
                    // UpdateStatus(null) closes the progress dialog.
                    UpdateStatus(Resources.progressAboutToConnectToDevice);
                }
            }
        }

        /* 
         * Combined the current Capture Serial port configuration with the inboundPorts
         * 
         */
        private string CombineOriginalCaptureConfiguration(string originalConfiguration, string[] inboundPorts)
        {
            // teh incoming inboundPorts are only as COMx (from the driver), while teh Capture configuration is \\\\.\\COMx
            foreach (var port in inboundPorts)
            {
                // A port is present when a configured port ends with it, so COM1 is still added
                // when COM12 is already configured.
                if ((originalConfiguration + ";").IndexOf(port + ";") == -1)
                {
                    // the inboundCom port is NOT in the existent configuration... add it
                    if (originalConfiguration.Length > 0)
                    {
                        originalConfiguration += ";";
                    }

                    originalConfiguration += "\\\\.\\" + port;
                }
            }

            return originalConfiguration;
        }

        private async void capture_DeviceArrival(object sender, CaptureHelper.DeviceArgs e)
		{
            // A connection cancels the pending port cleanup, so the configuration is not changed
            // while a scanner is in use.
            timerComPortCleanup.Stop();

            trayIcon.Icon = new System.Drawing.Icon(Resources.ic_connected, 32, 32);

            if (pairingInProgress == true)
            {
                Console.WriteLine("Device Arrival");

                // The name is read before the address query; it is not used elsewhere in this
                // method.
                pairingDeviceName = e.CaptureDevice.GetDeviceInfo().Name;

                CaptureHelperDevice.BluetoothAddressResult resultBdAddress = await e.CaptureDevice.GetBluetoothAddressAsync("");
                if (resultBdAddress.IsSuccessful() == true)
                {
                    // A device with a different address may arrive during the pairing window; it
                    // is left alone and the timeout still restores the configuration.
                    if (resultBdAddress.BluetoothAddress == pairingBluetoothAddress)
                    {
                        timerResetToInitialConfig.Stop();
                        UpdateStatus(Resources.progressAboutToConfigureTheDevice);

                        string hostBluetoothAddress = ezPair.GetHostBluetoothAddress();

                        CaptureHelper.AsyncResult resultConfigureScanner = await ConfigureScannerAsync(e.CaptureDevice, hostBluetoothAddress);
                        if (resultConfigureScanner.IsSuccessful() == true)
                        {
                            // The await may have let DeviceRemoval or the restore end the pairing,
                            // and that path already closed the progress dialog.
                            if (pairingInProgress == true)
                            {
                                // if in UpdateStatus was able to restore the configuration because a disconnection of the scanner for example 
                                // then no need to send a message here
                                UpdateStatus(null);
                            }
                        }
                        else
                        {
                            await RestoreCaptureConfigurationAsync();
                        }
                    }
                }
                else if (resultBdAddress.Result == -15)
                {
                    // this device doesn't support the profile config, it cannot configure itself
                    // continue
                    // also this device is by definition the closest so it is not a good idea to restore its configuration
                    // the configuration will timeout and will revert to the original one when the next device is paired
                    string hostBluetoothAddress = ezPair.GetHostBluetoothAddress();
                    CaptureHelper.AsyncResult resultConfigureScanner = await ConfigureScannerAsync(e.CaptureDevice, hostBluetoothAddress);
                    if (resultConfigureScanner.IsSuccessful() == true)
                    {
                        UpdateStatus(Resources.progressAboutToConfigureTheDevice);
                    }
                    else
                    {
                        // restore the configuration to the original
                        await RestoreCaptureConfigurationAsync();

                        AddControlStatusResult(Resources.statusConfigureScannerErrorFormat, resultConfigureScanner.Result);
                    }
                }
                else
                {
                    // restore the configuration to the original
                    await RestoreCaptureConfigurationAsync();

                    AddControlStatusResult(Resources.statusRetrieveScannerAddressErrorFormat, resultBdAddress.Result);
                }
            }

            // Every arriving device gets a tray menu entry, whether or not it is being paired.
            AddDeviceInPopupMenu(e.CaptureDevice);

            // Only the device handle is closed; the menu item keeps the reference for the
            // device-info form.
            await e.CaptureDevice.CloseAsync();
        }

        private async void capture_DeviceRemoval(object sender, CaptureHelper.DeviceArgs e)
        {
            RemoveDeviceFromPopupMenu(e.CaptureDevice);

            if(capture.GetNumberOfConnectedDevice() == 0)
            {
                trayIcon.Icon = new System.Drawing.Icon(Resources.ic_disconnected, 32, 32);

                // The cleanup runs only once per pairing and never during one; the 30 s timer
                // leaves room for a quick reconnection.
                if(hasDoneEZPairBefore == true && pairingInProgress == false)
                {
                    // set the flag to start/restart a timer of 30 seconds;
                    // we do not want to cleanup the com port right now as a connection could happen right away
                    hasDoneEZPairBefore = false;

                    // start a timer to check the com port configuration, and cleanup
                    timerComPortCleanup.Start();
                }
            }

            // A disconnection during pairing counts as failure and the saved configuration is
            // restored.
            if (pairingInProgress == true)
            {
                Console.WriteLine("Device Removal");

                await RestoreCaptureConfigurationAsync();
            }
        }

        private async void capture_Errors(object sender, CaptureHelper.ErrorEventArgs e)
		{
            string errorString = string.Format(Resources.statusCaptureErrorFormat, e.Result);
            ControlStatus status = new ControlStatus
            {
                Type = ControlStatus.StatusType.error,
                Title = Resources.statusError,
                Description = errorString,
                Id = (int)ControlStatus.StatusId.statusIdOther
            };

			switch (e.Result)
			{
			// -92 is shown as the expired message; any result not handled below gets a close
			// button.
			case -92:
                status.Description = Resources.statusCaptureErrorCompanionHasExpired;
				break;
			// Nothing to listen on: when the configured ports share nothing
			// with the inbound Bluetooth ports, Capture is silently reconfigured to the inbound
			// ports; otherwise an error with retry and configure buttons is reported.
			case SktErrors.ESKT_NOTHINGTOLISTEN:
                // Stays true when the configuration cannot be read or no inbound port exists, so
                // the error is still reported in those cases.
                bool reportAnError = true;

                // change the Capture COM Port configuration to others
                CaptureHelper.StringResult resultGetConfiguration = await capture.GetSerialPortConfigurationAsync();
                if (resultGetConfiguration.IsSuccessful() == true)
                {
                    var inboundComPorts = EZPair.SearchInboundComPorts();
                    if (inboundComPorts.Length > 0)
                    {
                        // Despite the name, true here means a configured port matches an inbound
                        // port, and that leads to reporting the error.
                        reportAnError = ConfigurationMakesSense(resultGetConfiguration.Value, inboundComPorts);
                    }
                    else
                    {
                        MessageBox.Show(Resources.infoCaptureNoBluetoothInboundPort, Resources.infoTitleError, MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                }

                if (reportAnError == true)
                {
                    status.Description = Resources.statusCaptureErrorCompanionNothingToListen;
                    status.Id = (int)ControlStatus.StatusId.statusIdNotConnectable;

                    // add a retry button
                    status.Retry += status_RetryNothingToListen;
                    status.Configure += status_Configure;
                }
                else
                {
                    await ReconfigureCaptureAsync();

                    // no need to report the error all together for now
                    status = null;
                }
				break;
			default:
				status.Close += status_Close;
				break;
			}

            if (status != null)
            {
                AddControlStatus(status);
            }
        }

        private async void capture_Terminate(object sender, CaptureHelper.TerminateArgs e)
        {
            // Capture is reopened only after an abnormal termination; the reopen goes through the
            // same timer and retry prompt as startup.
            if(SktErrors.SKTSUCCESS(e.Result) == false)
            {
                await capture.CloseAsync();
                timerCaptureHelperOpen.Start();
            }
        }

        private async void timerCaptureHelperOpen_Tick(object sender, EventArgs e)
        {
            // One-shot: restarted only on Retry or after an abnormal termination.
            timerCaptureHelperOpen.Stop();

            long result = await capture.OpenAsync("YOUR_APP_ID", "YOUR_DEVELOPER_ID", "YOUR_APP_KEY");

            if (SktErrors.SKTSUCCESS(result) == false)
            {
                if (MessageBox.Show(Resources.infoCaptureNotRunning, Resources.infoTitleError, MessageBoxButtons.RetryCancel, MessageBoxIcon.Error) == DialogResult.Retry)
                {
                    timerCaptureHelperOpen.Start();
                }
                else
                {
                    Application.Exit();
                }
            }
            else
            {
                // create the timer for the COM Port configuration clean up, in place of the one of an earlier open
                timerComPortCleanup?.Dispose();
                timerComPortCleanup = new System.Windows.Forms.Timer();
                timerComPortCleanup.Interval = 30000;
                timerComPortCleanup.Tick += new System.EventHandler(this.timerComPortCleanup_Tick);
                timerComPortCleanup.Start();

                hasDoneEZPairBefore = false;
            }
        }

        /// <summary>
        /// Rewrites the Capture configuration to only the ports that exist, and only when that
        /// result differs from the current one.
        /// </summary>
        private async void timerComPortCleanup_Tick(object sender, EventArgs e)
        {
            timerComPortCleanup.Stop();

            // check if the original com port configuration is similar to the exiting inbound ports
            CaptureHelper.StringResult resultGetConfiguration = await capture.GetSerialPortConfigurationAsync();
            if (resultGetConfiguration.IsSuccessful() == true)
            {
                // Capture reports \\.\COMx; stripping ':', '.' and '\' gives COMx so it can be
                // matched against GetPortNames.
                var comPorts = KeepTheValidComPort(MakeComPortNumberOnly(resultGetConfiguration.Value.Split(';')));
                String newConfiguration = CaptureHelper.ReformatSerialPort(comPorts);
                var isConfigurationDifferent = IsComPortConfigurationDifferent(resultGetConfiguration.Value, newConfiguration);

                if (isConfigurationDifferent == true)
                {
                    // The bare COMx list is passed in; newConfiguration is built only for the
                    // comparison.
                    await capture.SetSerialPortConfigurationAsync(comPorts);
                }
            }
        }

		/// <summary>
		/// Override Window message processing to capture the Windows notification related to hardware
		/// </summary>
		/// <param name="m">The windows message</param>
		protected override void
		WndProc(ref Message m)
		{
			// The base class handles the message first; hardwareNotification only inspects it.
			base.WndProc(ref m);
            hardwareNotification.CheckWindowMessage(m);
		}

		protected override void
		OnLoad(EventArgs e)
		{
			// Keeps the host form hidden and out of the taskbar, so the app exists only as the
			// tray icon. The form is made visible after Load, so it is hidden once that is done.
			this.BeginInvoke(new MethodInvoker(() => this.Visible = false));
			this.ShowInTaskbar = false;

			base.OnLoad(e);
		}

		protected override void
		OnFormClosing(FormClosingEventArgs e)
		{
			base.OnFormClosing(e);

            hardwareNotification.Dispose();
            ezPair.Dispose();
		}

		private void
		OnExit(object sender, EventArgs e)
		{
			Application.Exit();
		}

		private void
		OnStatus(object sender, EventArgs e)
		{
			// ShowDialog blocks until the dialog closes, so the static field is non-null only
			// while it is open. A second menu click just brings it to the front.
			if (statusForm == null)
			{
                statusForm = new FormStatus();
                // The dialog shares the live list; new statuses are also pushed via AddStatus
                // while it is open.
                statusForm.Status = statusList; 
                statusForm.ShowDialog(this);
                statusForm = null;
			}
			else
			{
                statusForm.BringToFront();
			}
		}

		private void
		OnConfigure(object sender, EventArgs e)
		{
			var psi = new ProcessStartInfo(ConfigurationURL);
			Process.Start(psi);
		}

		private void
		OnHelpToConnect(object sender, EventArgs e)
		{
			if (helpToConnectForm == null)
			{
				helpToConnectForm = new FormHelpToConnect();
				helpToConnectForm.ShowDialog(this);
				helpToConnectForm = null;
			}
			else
			{
				helpToConnectForm.BringToFront();
			}
		}

		private void
		OnAbout(object sender, EventArgs e)
		{
			if(aboutForm == null)
			{
				aboutForm = new FormAbout();
				aboutForm.ShowDialog(this);
				aboutForm = null;
			}
			else
			{
				aboutForm.BringToFront();
			}
		}

		private void
		onDeviceClick(object sender, EventArgs e)
		{
			MenuItem item = (MenuItem)sender;

            FormDeviceInfo form = new FormDeviceInfo();
            form.CaptureDevice = (CaptureHelperDevice)item.Tag;
            form.ShowDialog(this);
		}

        void status_Close(object sender, EventArgs e)
        {
            Console.WriteLine("Click on the Close button of an error");

            RemoveControlStatus((ControlStatus)sender);
        }

        void status_Configure(object sender, EventArgs e)
        {
            var psi = new ProcessStartInfo(ConfigurationURL);
            Process.Start(psi);
        }

        /// <summary>
        /// Reapplies the current configuration unchanged to make Capture listen again. On success
        /// the status is removed from the open form and the list; otherwise the failure code is
        /// reported.
        /// </summary>
        private async void status_RetryNothingToListen(object sender, EventArgs e)
        {
            long result = 0;

            // change the Capture COM Port configuration to others
            CaptureHelper.StringResult resultGetConfiguration = await capture.GetSerialPortConfigurationAsync();
            if (resultGetConfiguration.IsSuccessful() == true)
            {
                CaptureHelper.AsyncResult resultSetConfiguration = await capture.SetSerialPortConfigurationAsync(resultGetConfiguration.Value);
                if (resultSetConfiguration.IsSuccessful() == true)
                {
                    // remove the status on that control
                    statusForm.RemoveStatus((Control)sender);

                    // and remove it from the list.
                    statusList.Remove((ControlStatus)sender);
                    if (statusList.Count == 0)
                    {
                        trayIcon.Icon = new System.Drawing.Icon(Resources.ic_disconnected, 32, 32);
                    }
                }
                else
                {
                    result = resultSetConfiguration.Result;
                }
            }
            else
            {
                result = resultGetConfiguration.Result;
            }

            if (SktErrors.SKTSUCCESS(result) == false)
            {
                AddControlStatusResult(Resources.statusCaptureErrorFormat, result);
            }
        }

        private void AddDeviceInPopupMenu(CaptureHelperDevice captureHelperDevice)
        {
            var deviceMenuItem = new MenuItem(captureHelperDevice.GetDeviceInfo().Name, this.onDeviceClick) { Tag = captureHelperDevice };

            // Inserted at index 0 so devices appear above the fixed menu entries.
            trayMenu.MenuItems.Add(0, deviceMenuItem);
        }

        private void RemoveDeviceFromPopupMenu(CaptureHelperDevice captureHelperDevice)
        {
            foreach (MenuItem item in trayMenu.MenuItems)
            {
                // Matched by display name, so of two devices with the same name only the first
                // entry found is removed.
                if (item.Text == captureHelperDevice.GetDeviceInfo().Name)
                {
                    trayMenu.MenuItems.Remove(item);
                    return;
                }
            }
        }

        private async Task<CaptureHelper.AsyncResult> ReconfigureCaptureAsync()
        {
            // keep the good com port
            var comPorts = KeepTheValidComPort(EZPair.SearchInboundComPorts());

            // try to reconfigure
            return await capture.SetSerialPortConfigurationAsync(comPorts);
        }

        /* 
         * Checks if the Capture COM Port configuration is compatible with the existing bluetooth inbound ports 
         * The serialPorts are in the form \\\\.\\COMx 
         * while the inbounds are only in the form COMx
         */
        private static bool ConfigurationMakesSense(string serialPorts, string[] inbounds)
        {
            // True as soon as any configured port equals any inbound port, ignoring case.
            bool result = false;

            // extract the individual compoprt number and conpare it with the inbound port
            var comPortsOnly = MakeComPortNumberOnly(serialPorts.Split(';'));
            foreach (var comPort in comPortsOnly)
            {
                foreach (var port in inbounds)
                {
                    if (comPort.Equals(port, StringComparison.OrdinalIgnoreCase))
                    {
                        result = true;
                        break;
                    }
                }

                if (result == true)
                    break;
            }

            return result;
        }

        private async Task<CaptureHelper.AsyncResult> ConfigureScannerAsync(CaptureHelperDevice captureHelperDevice, String hostBluetoothAddress)
        {
            // Let the scanner knows really quickly what is the right configuration
            return await captureHelperDevice.SetProfileConfigAsync(hostBluetoothAddress);
        }

        /// <summary>
        /// Order-insensitive comparison of two ';' lists: different when the counts differ or when
        /// some final port has no case-insensitive match in the original.
        /// </summary>
        private bool IsComPortConfigurationDifferent(string originalConfiguration, string finalConfiguration)
        {
            bool result = true;

            string[] originalComPorts = originalConfiguration.Split(';');
            string[] finalComPorts = finalConfiguration.Split(';');

            if (finalComPorts.Length == originalComPorts.Length)
            {
                // same number of com port, but are they the same?
                int numberIdentical = 0;
                foreach (var newPort in finalComPorts)
                {
                    foreach (var port in originalComPorts)
                    {
                        if (newPort.Equals(port, StringComparison.OrdinalIgnoreCase))
                        {
                            numberIdentical++;
                            break;
                        }
                    }
                }

                if (numberIdentical == finalComPorts.Length)
                {
                    result = false;
                }
            }

            return result;
        }

        private static String[] MakeComPortNumberOnly(String[] ComPorts)
        {
            // Returns null for an empty input array; Split never returns an empty array, so the
            // callers here always get an array.
            String[] result = null;

            int i = 0;
            // loop through the com port names and remove the colons, dots and backslashes
            if (ComPorts.Length > 0)
            {
                result = new string[ComPorts.Length];

                foreach (string ComPort in ComPorts)
                {
                    var portExtracted = "";

                    foreach (char c in ComPort)
                    {
                        if (c == ':' || c == '.' || c == '\\')
                        {
                            // remove the colon from the port name
                            // do nothing
                        }
                        else
                        {
                            portExtracted += c;
                        }
                    }

                    result[i++] = portExtracted;
                }
            }

            return result;
        }

        /// <summary>
        /// Keeps the given ports that appear in SerialPort.GetPortNames, in input order, joined by
        /// ';'. The match is exact and case-sensitive, so "\\.\COM3" never matches. Returns "" when
        /// none remain.
        /// </summary>
        public static String KeepTheValidComPort(String[] comPorts)
        {
            // get the list of valid com port in the system
            var availableComPorts = System.IO.Ports.SerialPort.GetPortNames();

            String comPortToUse = "";
            foreach (var port in comPorts)
            {
                if (availableComPorts.Contains(port))
                {
                    if (comPortToUse.Length > 0)
                    {
                        comPortToUse += ";";
                    }

                    comPortToUse += port;
                }
            }

            return comPortToUse;
        }

        /// <summary>
        /// The result code is inserted into formatMessage as placeholder {0}.
        /// </summary>
        private void AddControlStatusResult(String formatMessage, long result, int statusId = (int)ControlStatus.StatusId.statusIdOther)
        {
            string errorString = string.Format(formatMessage, result);

            ControlStatus status = new ControlStatus
            {
                Type = ControlStatus.StatusType.error,
                Title = Resources.statusError,
                Description = errorString,
                Id = statusId
            };

            AddControlStatus(status);
        }

        private void AddControlStatus(ControlStatus status)
        {
            // Ids below statusIdError replace an existing status with the same id, so only one of
            // each is kept; ids at or above it are always added.
            if (status.Id < (int)ControlStatus.StatusId.statusIdError)
            {
                // errors are always reported, otherwise only one error per status id
                foreach (var item in statusList)
                {
                    if (item.Id == status.Id)
                    {
                        // Safe to remove during foreach only because the loop breaks right after.
                        statusList.Remove(item);
                        break;
                    }
                }
            }

            // always add to the list
            statusList.Add(status);

            // if the status form is on, add it in there as well
            if (statusForm != null)
            {
                statusForm.AddStatus(status);
            }

            // Any new status switches the icon to error until the list is emptied again.
            trayIcon.Icon = new System.Drawing.Icon(Resources.ic_error_1, 32, 32);

        }

        private void RemoveControlStatus(ControlStatus status)
        {
            statusList.Remove(status);

            // With no statuses left, the icon goes back to connected or disconnected based on the
            // current device count.
            if (statusList.Count == 0)
            {
                if (capture.GetNumberOfConnectedDevice() == 0)
                {
                    trayIcon.Icon = new System.Drawing.Icon(Resources.ic_disconnected, 32, 32);
                }
                else
                {
                    trayIcon.Icon = new System.Drawing.Icon(Resources.ic_connected, 32, 32);
                }
            }
        }

        private void UpdateStatus(string message)
        {
            // Calls from a background thread are marshalled onto the UI thread and the method
            // returns.
            if (this.InvokeRequired)
            {
                this.Invoke(new UpdateStatusDelegate(this.UpdateStatus), new object[] { message });
                return;
            }

            if (progressForm == null)
            {
                if (message != null)
                {
                    progressForm = new FormProgress(message);

                    // Modal: the caller stays in this call until a later UpdateStatus(null) closes
                    // the dialog.
                    progressForm.ShowDialog(this);
                }
            }
            else
            {
                progressForm.BringToFront();
                // A null message goes to the dialog, and the field is then cleared so the next
                // message opens a new dialog.
                progressForm.UpdateMessage(message);

                if (message == null)
                {
                    progressForm = null;
                }
            }
        }

        protected override void
        Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
                // trayIcon is disposed only together with the designer components; otherwise the
                // icon would stay in the notification area after exit.
                trayIcon.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.Timer timerResetToInitialConfig;

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.timerResetToInitialConfig = new System.Windows.Forms.Timer(this.components);
            this.SuspendLayout();
            // 
            // timerResetToInitialConfig
            // 
            // 
            // CompanionForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(284, 261);
            this.Name = "CompanionForm";
            this.Text = "Form1";
            this.ResumeLayout(false);

        }
        #endregion
    }
}
