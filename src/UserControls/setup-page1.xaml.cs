using Companion.Models;
using Microsoft.AppCenter.Analytics;
using SocketMobile.Capture;
using System;
using System.Windows;
using System.Windows.Controls;

namespace Companion.UserControls
{
    /// <summary>
    /// wizard page 1 - start - Scanner Connect
    /// </summary>
    public partial class setup_page1 : UserControl
    {
        #region pageConstructor
        /// <summary>
        /// constructor of page - called in case we need to do UI Component XAML connection
        /// use page load event to do other setup
        /// </summary>
        public setup_page1()
        {
            // InitializeComponent must run first, because next and openbluetooth are created by
            // it.
            InitializeComponent();
            next.Click += OnWizardNext;
            openbluetooth.Click += OpenBluetooth_Click;
            Loaded += OnPageLoaded;
            // The flag is per instance and starts false, so the first Loaded attaches the capture
            // handlers.
            pageLoaded = false;
        }
        #endregion pageConstructor

        #region pageEvents
        /// <summary>
        /// event raised when user clicked on next to start setup wizard
        /// </summary>
        public event System.EventHandler SetupStart;
        /// <summary>
        /// event raised to request the main window to call next page
        /// </summary>
        public event System.EventHandler WizardNext;

        #endregion pagesEvents

        #region pageDependantProperties
        private bool pageLoaded;

        // all properties must be set to publich to be able to bind into XAML
        // readonly component can only be read within the whole project assembly

        // reference to the core appmodel
        /// <summary>
        /// property 
        /// </summary>
        public AppModel appModel { get; set; }

        private void OpenBluetooth_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            Utilities.OpenBluetoothSettings();
        }

        private void OnPageLoaded(object sender, System.Windows.RoutedEventArgs e)
        {
            // Loaded can fire again each time the page re-enters the visual tree. The flag keeps
            // the capture handlers from being attached twice, which would update the status once
            // per duplicate subscription. The handlers are never detached.
            if (!pageLoaded)
            {
                Utilities.Trace("setup_page1 - OnPageLoaded");
                // appModel and its capture must be set before the page first loads.
                appModel.capture.DeviceArrival += Capture_DeviceArrival;
                appModel.capture.DeviceRemoval += Capture_DeviceRemoval;
                pageLoaded = true;
            }
        }

        private void Capture_DeviceArrival(object sender, CaptureHelper.DeviceArgs e)
        {
            // The status line starts collapsed in XAML. It stays hidden until the first arrival or
            // removal event and then remains visible.
            DeviceStatus.Visibility = Visibility.Visible;
            DeviceStatus.Text = "Scanner status: connected";
        }

        private void Capture_DeviceRemoval(object sender, CaptureHelper.DeviceArgs e)
        {
            DeviceStatus.Visibility = Visibility.Visible;
            DeviceStatus.Text = "Scanner status: not connected";
        }

        private void OnWizardNext(object sender, RoutedEventArgs e)
        {
            // SetupStart is raised before WizardNext, so its listeners run before the owner
            // switches page. Both events carry this page as sender, not the button.
            OnSetupStart(sender, e);
            WizardNext?.Invoke(this, System.EventArgs.Empty);
        }

        private void OnSetupStart(object sender, RoutedEventArgs e)
        {
            Utilities.Trace("setup_page1 - OnSetupStart - starting Setup");
            Analytics.TrackEvent("Setup - Start click");
            SetupStart?.Invoke(this, System.EventArgs.Empty);
        }
        #endregion pageEvents
    }
}
