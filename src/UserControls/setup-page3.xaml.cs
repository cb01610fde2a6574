/*
 * Final page of a setup wizard that connects to a scanner through the shared AppModel's capture
 * binding. On first load it subscribes to device arrival and removal so a status line shows
 * whether a scanner is connected. Next runs capture setup only when not already connected, logs an
 * analytics event, raises SetupEnd and switches the main window to the DeviceInfo tab; Back only
 * raises WizardBack. appModel must be assigned before the page loads.
 */
using System;
using System.Windows.Controls;
using Companion.Models;
using Microsoft.Win32;
using System.Windows;

using SocketMobile.Capture;
using Microsoft.AppCenter.Analytics;
using System.Drawing.Text;

namespace Companion.UserControls
{
    public partial class setup_page3 : UserControl
    {
        public event EventHandler WizardBack;
        public event EventHandler SetupEnd;
        /// <summary>
        /// Loaded can fire again when the control re-enters the visual tree, so this flag keeps the
        /// capture handlers from being attached more than once.
        /// </summary>
        private bool pageLoaded;

        /// <summary>
        /// Supplied by the host; OnPageLoaded and OnWizardNext read it without a null check.
        /// </summary>
        public AppModel appModel { get; set; }

        public setup_page3()
        {
            InitializeComponent();

            next.Click += OnWizardNext;
            back.Click += OnWizardBack;
            openbluetooth.Click += OpenBluetooth_Click;
            this.Loaded += OnPageLoaded;
            pageLoaded = false;
        }

        private void OnPageLoaded(object sender, 
            System.Windows.RoutedEventArgs e)
        {
            if (false == pageLoaded)
            {
                Utilities.Trace($"{this.GetType().Name} - {System.Reflection.MethodBase.GetCurrentMethod().Name}");

                // Both handlers only rewrite DeviceStatus, so the latest arrival or removal event
                // decides the text.
                appModel.capture.DeviceArrival += Capture_DeviceArrival;
                appModel.capture.DeviceRemoval += Capture_DeviceRemoval;

                pageLoaded = true;
            }
        }

        private void Capture_DeviceRemoval(object sender, 
            CaptureHelper.DeviceArgs e)
        {
            DeviceStatus.Visibility = System.Windows.Visibility.Visible;
            DeviceStatus.Text = "Scanner not connected";
        }

        private void Capture_DeviceArrival(object sender, 
            CaptureHelper.DeviceArgs e)
        {
            DeviceStatus.Visibility = System.Windows.Visibility.Visible;
            DeviceStatus.Text = "Scanner connected";
        }

        private void OnWizardNext(object sender, 
            System.Windows.RoutedEventArgs e)
        {
            Utilities.Trace($"{this.GetType().Name} - {System.Reflection.MethodBase.GetCurrentMethod().Name}");

            // Skipping Setup when already connected lets Next be clicked again without starting a
            // second capture session.
            if (false == appModel.capture.Connected)
            {
                Utilities.Trace($"{this.GetType().Name} - {System.Reflection.MethodBase.GetCurrentMethod().Name} " +
                    $"- running Setup");
                appModel.capture.Setup();
            }
            else
            {
                Utilities.Trace($"{this.GetType().Name} - {System.Reflection.MethodBase.GetCurrentMethod().Name} " +
                    $"- already connnected, NOT running Setup");
            }

            // Logged in both branches, so it marks the end of this step rather than a completed
            // Setup.
            Utilities.Trace($"{this.GetType().Name} - {System.Reflection.MethodBase.GetCurrentMethod().Name} " +
                $"- DONE running Setup");

            Analytics.TrackEvent("Setup - Connect click");

            // Listeners hear SetupEnd before the tab changes.
            OnSetupEnd(sender, e);

            // Return to DeviceInfo tab
            MainWindow mainWindow = (MainWindow)Window.GetWindow(this);
            mainWindow.GoToTab("DeviceInfo");
        }

        private void OnWizardBack(object sender, 
            System.Windows.RoutedEventArgs e)
        {
            // With no subscribers the click does nothing.
            if (null != WizardBack)
            {
                WizardBack(this, EventArgs.Empty);
            }
        }

        private void OnSetupEnd(object sender, System.Windows.RoutedEventArgs e)
        {
            Utilities.Trace($"{this.GetType().Name} - {System.Reflection.MethodBase.GetCurrentMethod().Name} " +
                $"- ending Setup");

            // As with WizardBack, the event is raised only when a handler is attached.
            if (null != SetupEnd)
            {
                SetupEnd(this, EventArgs.Empty);
            }
        }

        private void OpenBluetooth_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            Utilities.OpenBluetoothSettings();
        }
    }
}
