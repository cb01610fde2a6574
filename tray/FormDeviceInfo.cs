/*
 * Shows the name and type of the device in CaptureDevice, then opens it to ask for firmware
 * version and battery level, fills the labels and battery bar, and closes it again. CaptureDevice
 * must be set before the form is shown. A static flag lets only one of these forms be open at a
 * time: a second instance closes itself in OnLoad, and only the instance that set the flag clears
 * it when it closes.
 */
using System;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using Companion.Properties;
using SocketMobile.Capture;

namespace Companion
{
    public partial class FormDeviceInfo : Form
    {
        public CaptureHelperDevice CaptureDevice { get; set; }

        /// <summary>
        /// Shared by every instance; true while some form of this type is showing device
        /// information.
        /// </summary>
        private static bool alreadyDisplayed = false;
        /// <summary>
        /// Marks this instance as the one that set alreadyDisplayed, so a duplicate that closes
        /// itself leaves the flag alone.
        /// </summary>
        bool displayed = false;

        public FormDeviceInfo()
        {
            InitializeComponent();
            this.Text = Resources.DeviceInfoFormTitle;
            this.labelTitleName.Text = Resources.deviceInfoTitleName;
            this.labelTitleType.Text = Resources.deviceInfoTitleType;
            this.labelTitleVersion.Text = Resources.deviceInfoTitleVersion;
            this.labelTitleBatteryLevel.Text = Resources.deviceInfoTitleBatteryLevel;
        }

        protected async override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            if (!alreadyDisplayed)
            {
                alreadyDisplayed = true;
                displayed = true;
                // display the device information
                this.labelDeviceName.Text = this.CaptureDevice.GetDeviceInfo().Name;
                this.labelDeviceType.Text = this.CaptureDevice.DeviceTypeName;

                // open the device to perform additional requests
                var retOpen = await this.CaptureDevice.OpenAsync();
                // If opening fails, the version and battery labels keep their "requesting..."
                // text.
                if (SktErrors.SKTSUCCESS(retOpen))
                {
                    var retVersion = await this.CaptureDevice.GetFirmwareVersionAsync();
                    if (retVersion.IsSuccessful())
                    {
                        this.labelDeviceVersion.Text = retVersion.ToStringVersion() + " " + retVersion.ToStringDate(true);
                    }
                    else
                    {
                        this.labelDeviceVersion.Text = retVersion.ToStringVersion();
                    }

                    // On failure the battery label keeps "requesting..." and the bar stays at its
                    // default.
                    var retBattery = await this.CaptureDevice.GetBatteryLevelAsync();
                    if (retBattery.IsSuccessful())
                    {
                        this.labelDeviceBatteryLevel.Text = retBattery.Percentage;
                        // The range is set before Value because ProgressBar throws if Value lies
                        // outside Minimum to Maximum.
                        this.progressBarDeviceBattery.Minimum = retBattery.MinimumLevel;
                        this.progressBarDeviceBattery.Maximum = retBattery.MaximumLevel;
                        this.progressBarDeviceBattery.Value = retBattery.CurrentLevel;
                    }

                    await this.CaptureDevice.CloseAsync();
                }
            }
            else
            {
                // A duplicate form closes itself, so the form already showing stays the only one.
                this.Close();
            }
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            base.OnFormClosed(e);
            if (this.displayed)
            {
                alreadyDisplayed = false;
                this.displayed = false;
            }
        }
    }
}
