using System;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using Companion.Models;

namespace Companion.UserControls
{
    /// <summary>
    /// Wedge page: the wedge settings, with a prefix and a suffix added to each scan, and the list
    /// of the scans pasted.
    /// </summary>
    public partial class Wedge : UserControl
    {
        /// <summary>
        /// Raised after the user changes a setting on this page and it has been saved.
        /// </summary>
        public event EventHandler SettingsChanged;

        /// <summary>
        /// What the user types in the prefix or suffix for an Enter key or a Tab key.
        /// </summary>
        public readonly string ENTER_DISPLAY = "[ENTER]";
        public readonly string TAB_DISPLAY = "[TAB]";

        /// <summary>
        /// The scan list holds at most this many scans.
        /// </summary>
        public readonly int MAXLINES = 100;

        public ObservableCollection<string> DataList { get; } = new ObservableCollection<string>();

        public AppModel appModel { get; set; }

        public bool Connected { get; set; }

        public bool WedgeEnabled => Properties.Settings.Default.WedgeEnabled;

        public string PrefixData => Properties.Settings.Default.WedgePrefixData;

        public string SuffixData => Properties.Settings.Default.WedgeSuffixData;

        public Wedge()
        {
            InitializeComponent();

            WedgeEnabledCheckBox.IsChecked = WedgeEnabled;
            PrefixTextBox.Text = PrefixData;
            SuffixTextBox.Text = SuffixData;
            TokensHint.Text = "Type " + ENTER_DISPLAY + " for the Enter key, " + TAB_DISPLAY + " for the Tab key.";
            ScanList.ItemsSource = DataList;

            // Attached once the saved values are shown, so only the user's changes are saved.
            WedgeEnabledCheckBox.Checked += OnSettingChanged;
            WedgeEnabledCheckBox.Unchecked += OnSettingChanged;
            PrefixTextBox.TextChanged += OnSettingChanged;
            SuffixTextBox.TextChanged += OnSettingChanged;
        }

        private void OnSettingChanged(object sender, RoutedEventArgs e)
        {
            Utilities.Trace("Wedge - OnSettingChanged");

            Properties.Settings.Default.WedgeEnabled = WedgeEnabledCheckBox.IsChecked == true;
            Properties.Settings.Default.WedgePrefixData = PrefixTextBox.Text;
            Properties.Settings.Default.WedgeSuffixData = SuffixTextBox.Text;
            Properties.Settings.Default.Save();

            SettingsChanged?.Invoke(this, EventArgs.Empty);
        }
    }
}
