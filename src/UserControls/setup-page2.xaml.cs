using System;
using System.Windows;
using System.Windows.Controls;

namespace Companion.UserControls
{
    /// <summary>
    /// wizard page 2 - device events
    /// </summary>
    public partial class setup_page2 : UserControl
    {
        #region pageConstructor
        /// <summary>
        /// constructor of page - called in case we need to do UI Component XAML connection
        /// use page load event to do other setup
        /// </summary>
        public setup_page2()
        {
            // InitializeComponent must run before next and back are wired, because they are
            // created by it.
            InitializeComponent();
            next.Click += OnWizardNext;
            back.Click += OnWizardBack;
        }
        #endregion pageConstructor

        #region pageEvents
        /// <summary>
        /// event raised to request the main window to call next page
        /// </summary>
        public event System.EventHandler WizardNext;

        /// <summary>
        /// event raised to request the main window to go back to the previous page
        /// </summary>
        public event System.EventHandler WizardBack;

        /// <summary>
        /// This only forwards the click. The owner decides which page follows and receives this
        /// page as sender.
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
