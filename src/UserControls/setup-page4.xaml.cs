using SocketMobile.Capture;
using System;
using System.Windows;
using System.Windows.Controls;

namespace Companion.UserControls
{
    /// <summary>
    /// Interaction logic for setup_page4.xaml
    /// </summary>
    public partial class setup_page4 : UserControl
    {
        /// <summary>
        /// This is set true only by OnPageLoaded, so the trace there is written at most once per
        /// page instance.
        /// </summary>
        private bool pageLoaded;

        #region pageConstructor
        /// <summary>
        /// constructor of page - called in case we need to do UI Component XAML connection
        /// use page load event to do other setup
        /// </summary>
        public setup_page4()
        {
            // InitializeComponent must run before the next and back buttons can be wired.
            InitializeComponent();
            next.Click += OnWizardNext;
            back.Click += OnWizardBack;
            Loaded += OnPageLoaded;
        }
        #endregion pageConstructor

        #region pageEvents

        /// <summary>
        /// event raised when user clicks on back to start to the previous screen
        /// </summary>
        public event System.EventHandler WizardBack;
        /// <summary>
        /// event raised to request the main window to call next page
        /// </summary>
        public event System.EventHandler WizardNext;
    
        // sometime the page load event is done after the user switches to another wizard page
        // so this code does not do what is suppose to be done since it is too late
        private void OnPageLoaded(object sender, RoutedEventArgs e)
        {
            // The flag limits the load trace to the first Loaded, even if the page is shown again.
            if (!pageLoaded)
            {
                Utilities.Trace("setup_page4 - OnPageLoaded");
                pageLoaded = true;
            }
        }

        /// <summary>
        /// The owner receives this page as sender, not the clicked button, so it can tell which
        /// page asked to move on.
        /// </summary>
        private void OnWizardNext(object sender, RoutedEventArgs e)
        {
            WizardNext?.Invoke(this, System.EventArgs.Empty);
        }

        private void OnWizardBack(object sender, RoutedEventArgs e)
        {
            WizardBack?.Invoke(this, System.EventArgs.Empty);
        }
        #endregion pageEvents
    }
}
