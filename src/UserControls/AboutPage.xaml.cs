using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Companion.Models;
using Microsoft.AppCenter.Analytics;

namespace Companion.UserControls
{
    /// <summary>
    /// AboutPage wizard page component
    /// </summary>
    public partial class AboutPage : UserControl
    {
        #region pageConstructor
        /// <summary>
        /// constructor of page - called in case we need to do UI Component XAML connection
        /// use page load event to do other setup
        /// </summary>
        public AboutPage()
        {
            InitializeComponent();

            // default placeholder text so we don't see property not set in XAML
            AppVersionText = "appversion - not set";
            // These placeholders replace the string.Empty defaults and stay visible if appModel is
            // never set.
            CaptureVersionText = "capture version";
            // The version texts are filled on Loaded, not here, because appModel can only be
            // assigned after the constructor returns.
            Loaded += About_Loaded;
        }
        #endregion pageConstructor

        #region pageDependantPropeties

        public AppModel appModel { get; set; }

        public string AppVersionText
        {
            get { return (string)GetValue(AppVersionTextProperty); }
            set { SetValue(AppVersionTextProperty, value); }
        }
        public static readonly DependencyProperty AppVersionTextProperty =
            DependencyProperty.Register("AppVersionText", typeof(string), typeof(AboutPage), new PropertyMetadata(string.Empty));

        public string CaptureVersionText
        {
            get { return (string)GetValue(CaptureVersionTextProperty); }
            set { SetValue(CaptureVersionTextProperty, value); }
        }
        public static readonly DependencyProperty CaptureVersionTextProperty =
            DependencyProperty.Register("CaptureVersionText", typeof(string), typeof(AboutPage), new PropertyMetadata(string.Empty));

        private void About_Loaded(object sender, RoutedEventArgs e)
        {
            // With a null appModel the placeholder texts set in the constructor remain.
            if (appModel != null)
            {
                // read environment info from app and update the text bindings
                AppVersionText = "App version " + appModel.appVersionNumber;
                CaptureVersionText = "Capture version " + appModel.captureVersionNumber;
            }
        }
        #endregion pageDependantPropeties

        #region DebugHelpers
        private void OnOpenLogFolder(object sender, RoutedEventArgs e)
        {
            var log = Utilities.GetLogFolder();
            // Explorer is started only for an existing folder. A missing folder does nothing and
            // is not traced.
            if (System.IO.Directory.Exists(log))
            {
                // A failure to start Explorer is traced and swallowed, so the click handler does
                // not throw from here.
                try
                {
                    System.Diagnostics.Process.Start("explorer.exe", log);
                }
                catch
                {
                    Utilities.Trace("Open log folder failed: " + log);
                }
            }
            // This runs after the folder step, whether or not the folder existed. Holding either
            // Ctrl key while clicking deliberately crashes the app.
            if (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl))
            {
                // generated a fatal test crash to test crash reporting
                Microsoft.AppCenter.Crashes.Crashes.GenerateTestCrash();
            }
        }

        #endregion DebugHelpers
    }
}
