/*
 * Manages a favorite-device setting for Echo devices. The favorite combo box holds two fixed
 * entries, None (key "0") and Any Device (key "1"), followed by device entries keyed by UUID.
 * Changing the selection sends a matching favorite string to the capture device helper after a
 * debounce, may disconnect connected Echo devices, and saves the device entries to application
 * settings as JSON. The discovery button runs a timed discovery with a progress bar, and each
 * discovered device is listed. Picking a listed device adds it to the combo box and selects it,
 * which runs the same selection flow; appModel must be set before the Loaded event.
 */
using Companion.Capture;
using Newtonsoft.Json;
using SocketMobile.Capture;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace Companion.UserControls
{
    public partial class EchoDevicesPage : UserControl
    {
        /// <summary>
        /// Combo box keys map to favorite strings sent to the device helper: key "1" pairs with "*"
        /// and key "0" pairs with the empty string; any other key is passed through unchanged as a
        /// device UUID.
        /// </summary>
        public static string FavoriteAnyDeviceKey = "1";
        public static string FavoriteNoneKey = "0";
        public static string FavoriteAnyDeviceValue = "*";
        public static string FavoriteNoneValue = string.Empty; // Blank

        /// <summary>
        /// Device type codes passed to AppCaptureBinding.GetEchoConnectedDevices to choose which
        /// connected devices the disconnect and UUID lookups act on.
        /// </summary>
        private static List<int> EchoDeviceTypes = new List<int>
        {
            327964,
            327702,
            329243,
            327963,
            327976,
        };

        /// <summary>
        /// Shared shape for the JSON stored in the FavoritesList setting and for the payload of
        /// each discovery event; identifierUUID becomes the list key and name the displayed text.
        /// </summary>
        public class DeviceInfo
        {
            public string name { get; set; }
            public string identifierUUID { get; set; }
        }

        /// <summary>
        /// Debounce for SetFavorites: a new call within this window cancels the pending one, so
        /// only the last selection reaches the device helper.
        /// </summary>
        private const int COMBOBOX_DELAY_UPDATE = 500; // Wait time in "MS" between user input and update

        /// <summary>
        /// Both device polling loops run MAX_DISCONNECT_RETRY + 1 = 4 times and wait
        /// RETRY_BASE_DELAY after each empty poll, so they wait about 4 seconds when no Echo device
        /// is connected.
        /// </summary>
        private const int MAX_DISCONNECT_RETRY = 3;
        private const int RETRY_BASE_DELAY = 1000; // 1 second

        // Substring operation related
        private const int MAX_SUBSTRING_LENGTH = 13;
        /// <summary>
        /// These three values split the favorite string in GenerateMacAddress: the string is cut to
        /// 13 characters, the tail from index 9 moves to the front, and the first 8 characters
        /// follow it.
        /// </summary>
        private const int SECOND_PART_START_INDEX = 9;
        private const int FIRST_PART_MAX_LENGTH = 8;
        private const int START_INDEX = 0;

        /// <summary>
        /// Set only after the first LoadFromSettings completes; from then on, assigning
        /// CaptureHelperDevice re-reads the favorite from the device manager.
        /// </summary>
        private bool hasLoadedFromSetting = false;

        private CaptureHelperDevice _captureHelperDevice = null;
        public CaptureHelperDevice CaptureHelperDevice
        {
            get => _captureHelperDevice;
            // The discovery button is enabled only here, so discovery cannot start before a device
            // helper has been assigned at least once.
            set
            {
                _captureHelperDevice = value;

                if (hasLoadedFromSetting)
                {
                    // When capture is opened after loaded from setting (most likely selected an echo device from onscreen Capture application)
                    // In this case, we want to sync the favorite again.
                    GetFavoriteFromDeviceManager().ConfigureAwait(false);
                }

                ButtonStartDiscovery.IsEnabled = true;
            }
        }

        /// <summary>
        /// Read in the Loaded handler to subscribe to capture events, so it must be set before the
        /// control loads.
        /// </summary>
        public Models.AppModel appModel { get; set; }
        /// <summary>
        /// Refreshed by OnConnectedStateChanged and used here only in trace output.
        /// </summary>
        public bool Connected { get; set; }

        /// <summary>
        /// Belongs to the most recent SetFavorites call; replacing it cancels the earlier call's
        /// pending delay.
        /// </summary>
        private CancellationTokenSource _cancellationTokenSource;
        private const string UnknownFriendlyName = "Unknown";
        /// <summary>
        /// Discovery time limit in milliseconds; the progress loop runs 100 steps of 50 ms, which
        /// matches it.
        /// </summary>
        private const int ManualDiscoveryTimeLimit = 5000;
        private const int MinDelayThreshold = 0;
        private const int InitialProgressBarValue = 1;

        /// <summary>
        /// Filled from settings by LoadFromSettings; the combo box items, not this list, are what
        /// SaveToSettings writes back.
        /// </summary>
        private List<KeyValuePair<string, string>> favoritesList;

        public EchoDevicesPage()
        {
            Utilities.Trace("EchoDevices - EchoDevicesPage()");
            this.InitializeComponent();
            // In a 32-bit process the Loaded handler is never attached, so the lists are never
            // initialized and no capture events are handled.
            if (!Utilities.IsRunning32BitProcess())
            {
                this.Loaded += EchoDevices_Loaded;
            }
        }

        /// <summary>
        /// Clears every item and re-adds only the two fixed entries. Callers use it to reset the
        /// list before adding device entries again.
        /// </summary>
        private void InitializeComboBoxFavoriteValues()
        {
            Utilities.Trace("EchoDevices - InitializeComboBoxFavoriteValues()");
            ComboBoxFavorite.Items.Clear();

            // Items are KeyValuePair instances, so SelectedValue gives the Key (the favorite key
            // or UUID) and the text shown is the Value.
            ComboBoxFavorite.SelectedValuePath = "Key";
            ComboBoxFavorite.DisplayMemberPath = "Value";
            ComboBoxFavorite.Items.Add(new KeyValuePair<string, string>(FavoriteNoneKey, "None"));
            ComboBoxFavorite.Items.Add(new KeyValuePair<string, string>(FavoriteAnyDeviceKey, "Any Device"));
        }

        /// <summary>
        /// Resets the discovered list to empty and hides it; AddNewUuidToListBoxDiscoveredDevices
        /// shows it again once it has items.
        /// </summary>
        private void InitializeListBoxDiscoveredDevices()
        {
            Utilities.Trace("EchoDevices - InitializeListBoxDiscoveredDevices()");
            ListBoxDiscoveredDevices.Items.Clear();

            ListBoxDiscoveredDevices.SelectedValuePath = "Key";
            ListBoxDiscoveredDevices.DisplayMemberPath = "Value";
            ListBoxDiscoveredDevices.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// WPF can raise Loaded more than once, for example when the control re-enters the visual
        /// tree, so isFirstRun keeps event subscriptions from being added twice.
        /// </summary>
        private async void EchoDevices_Loaded(object sender, RoutedEventArgs e)
        {
            Utilities.Trace($"EchoDevices - EchoDevices_Loaded - {Connected} - {isFirstRun}");
            if (isFirstRun)
            {
                InitializeComboBoxFavoriteValues();
                InitializeListBoxDiscoveredDevices();
                appModel.capture.DeviceDiscovered += OnDeviceDiscovered;
                appModel.capture.DiscoveryEnded += OnDiscoveryEnded;
                appModel.capture.ConnectedStateChanged += OnConnectedStateChanged;

                isFirstRun = false;
                await LoadFromSettings(); // Load only after handle event above
            }
        }

        /// <summary>
        /// The event's own connected flag is ignored; the state is queried again through
        /// AppCaptureBinding instead.
        /// </summary>
        private async void OnConnectedStateChanged(object sender, AppCaptureBinding.ConnectedStateChangeArgs e)
        {
            Utilities.Trace($"EchoDevices - OnConnectedStateChanged - {e.connected}");
            Connected = await AppCaptureBinding.GetTrueDeviceConnectedState(appModel);
        }

        /// <summary>
        /// Returns null when no device helper is assigned; otherwise it returns the raw favorite
        /// string, which GetFavoriteFromDeviceManager compares with "*", the empty string, or a
        /// UUID.
        /// </summary>
        private async Task<string> GetDeviceManagerFavorite()
        {
            Utilities.Trace("EchoDevices - GetDeviceManagerFavorite - Begin");
            if (_captureHelperDevice is null)
            {
                return null;
            }
            FavoritesResult result = await _captureHelperDevice.GetFavoritesAsync();
            string favoritesFromDeviceManager = result.Favorites;
            Utilities.Trace("EchoDevices - GetDeviceManagerFavorite - favoritesFromDeviceManager - " + favoritesFromDeviceManager);
            return favoritesFromDeviceManager;
        }

        /// <summary>
        /// Static, so it reads settings without an instance. An empty setting, or JSON that
        /// deserializes to null or an empty list, gives an empty list; malformed JSON makes
        /// JsonConvert throw, and nothing here catches that. Each DeviceInfo becomes a pair of
        /// (identifierUUID, name).
        /// </summary>
        public static List<KeyValuePair<string, string>> GetFavoritesList()
        {
            Utilities.Trace("EchoDevices - GetFavoritesList");
            Utilities.Trace("EchoDevices - GetFavoritesList - Raw FavoritesList - " + Properties.Settings.Default.FavoritesList);

            List<KeyValuePair<string, string>> favoritesList = new List<KeyValuePair<string, string>>();

            if (string.IsNullOrEmpty(Properties.Settings.Default.FavoritesList))
            {
                return favoritesList;
            }
            List<DeviceInfo> listFromSettings = JsonConvert.DeserializeObject<List<DeviceInfo>>(Properties.Settings.Default.FavoritesList);

            if (listFromSettings is null || listFromSettings.Count == 0)
            {
                Utilities.Trace("EchoDevices - GetFavoritesList - listFromSettings Empty");
                return favoritesList;
            }

            foreach (DeviceInfo item in listFromSettings)
            {
                Utilities.Trace("EchoDevices - GetFavoritesList - Add " + item.identifierUUID + " - " + item.name);
                favoritesList.Add(new KeyValuePair<string, string>(item.identifierUUID, item.name));
            }

            return favoritesList;
        }

        /// <summary>
        /// Merges stored devices into the combo box, then syncs the selected favorite from the
        /// device manager when a helper exists.
        /// </summary>
        private async Task LoadFromSettings()
        {
            Utilities.Trace("EchoDevices - LoadFromSettings");

            favoritesList = GetFavoritesList();

            if (favoritesList != null && favoritesList.Count > 0)
            {
                Utilities.Trace("EchoDevices - LoadFromSettings - Go through favoritesList");

                foreach (KeyValuePair<string, string> favorite in favoritesList)
                {
                    Utilities.Trace("EchoDevices - LoadFromSettings - newFavorite.Key - " + favorite.Key);

                    bool keyExists = false;

                    // Skips any stored entry whose key is already in the combo box, including the
                    // fixed keys "0" and "1", so duplicates are never added.
                    foreach (KeyValuePair<string, string> item in ComboBoxFavorite.Items)
                    {
                        Utilities.Trace("EchoDevices - LoadFromSettings - " + item.Key + " - " + item.Value);

                        if (item.Key == favorite.Key)
                        {
                            Utilities.Trace("EchoDevices - LoadFromSettings - " + item.Key + " - found");
                            keyExists = true;
                        }
                    }

                    if (!keyExists)
                    {
                        Utilities.Trace("EchoDevices - LoadFromSettings - Add - " + favorite.Key + " - " + favorite.Value);
                        ComboBoxFavorite.Items.Add(new KeyValuePair<string, string>(favorite.Key, favorite.Value));
                    }
                }
            }

            // Only GetDeviceManagerFavorite() when we are connected
            if (_captureHelperDevice != null)
            {
                // Without a helper this step is skipped; the CaptureHelperDevice setter runs it
                // later because hasLoadedFromSetting is set next.
                await GetFavoriteFromDeviceManager();
            }
            hasLoadedFromSetting = true;
        }

        /// <summary>
        /// Chooses the combo box selection that matches the device manager's favorite: "*" selects
        /// Any Device, the empty string selects None, and any other value is treated as a UUID. A
        /// null result from a missing helper is neither "*" nor empty, so it also takes the UUID
        /// branch.
        /// </summary>
        private async Task GetFavoriteFromDeviceManager()
        {
            string favoriteFromDeviceManager = await GetDeviceManagerFavorite();

            Utilities.Trace("EchoDevices - LoadFromSettings - favoritesFromDeviceManager - " + favoriteFromDeviceManager);

            if (favoriteFromDeviceManager == FavoriteAnyDeviceValue)
            {
                Utilities.Trace("EchoDevices - LoadFromSettings - Set Favorites to " + FavoriteAnyDeviceValue + " " + FavoriteAnyDeviceKey);
                ComboBoxFavorite.SelectedValue = FavoriteAnyDeviceKey;
            }
            else if (favoriteFromDeviceManager == FavoriteNoneValue)
            {
                Utilities.Trace("EchoDevices - LoadFromSettings - Set Favorites to " + FavoriteNoneValue + " " + FavoriteNoneKey);
                ComboBoxFavorite.SelectedValue = FavoriteNoneKey;
            }
            else
            {
                // Sync up favorite from Capture/DeviceManager
                bool favoriteInfavoritesList = ComboBoxFavorite.Items.Cast<KeyValuePair<string, string>>().Any(l => l.Key == favoriteFromDeviceManager);
                Utilities.Trace($"EchoDevices - LoadFromSettings - favoriteInfavoritesList - {favoriteInfavoritesList}");
                // A UUID not yet listed is added with the display text "Unknown" followed by
                // GenerateMacAddress of the UUID, so it can be selected. For a null favorite,
                // GenerateMacAddress returns empty, and nothing is added.
                if (!favoriteInfavoritesList)
                {
                    // Echo device does not exist in Settings, we should add it
                    string macAddress = GenerateMacAddress(favoriteFromDeviceManager);

                    if (!string.IsNullOrEmpty(macAddress))
                    {
                        ComboBoxFavorite.Items.Add(new KeyValuePair<string, string>(favoriteFromDeviceManager, UnknownFriendlyName + " " + macAddress));
                    }
                }
                // Setting SelectedValue raises ComboBox_SelectionChanged, which writes the same
                // favorite back through SetFavorites and saves settings.
                ComboBoxFavorite.SelectedValue = favoriteFromDeviceManager;
            }
            Utilities.Trace("EchoDevices - LoadFromSettings - Set Favorites to " + favoriteFromDeviceManager);
        }

        /// <summary>
        /// Example: "12345678-9abc-def0-..." is cut to "12345678-9abc". The part from index 9 is
        /// "9abc", the first 8 characters are "12345678", and the result is "9ABC12345678". Inputs
        /// of 9 characters or fewer give just their first 8 characters, uppercased. A null input
        /// returns the empty string.
        /// </summary>
        private string GenerateMacAddress(string deviceManagerFavorite)
        {
            if (deviceManagerFavorite is null)
                return string.Empty;

            // Before processing, ensure deviceManagerFavorite has correct length
            string buffer = deviceManagerFavorite.Length > MAX_SUBSTRING_LENGTH ? deviceManagerFavorite.Substring(START_INDEX, MAX_SUBSTRING_LENGTH) : deviceManagerFavorite;

            // Getting the rest of buffer starting at offset SECOND_PART_START_INDEX
            string secondPart = buffer.Length > SECOND_PART_START_INDEX ? buffer.Substring(SECOND_PART_START_INDEX) : string.Empty;

            // Getting first part and ensuring it does not get index out of range
            string firstPart = buffer.Substring(START_INDEX, Math.Min(FIRST_PART_MAX_LENGTH, buffer.Length));

            // Concatenate to create final version of UUID
            string uuid = (secondPart + firstPart).ToUpper();
            return uuid;
        }

        /// <summary>
        /// Writes every combo box entry except the two fixed ones, in list order, as a JSON array
        /// of DeviceInfo. When only the fixed entries remain, "[]" is stored, which
        /// GetFavoritesList reads back as an empty list.
        /// </summary>
        private void SaveToSettings()
        {
            Utilities.Trace("EchoDevices - SaveToSettings");
            List<DeviceInfo> listToSave = new List<DeviceInfo>();

            foreach (KeyValuePair<string, string> item in ComboBoxFavorite.Items)
            {
                if (item.Key != FavoriteNoneKey && item.Key != FavoriteAnyDeviceKey)
                {
                    DeviceInfo deviceInfo = new DeviceInfo();
                    deviceInfo.name = item.Value;
                    deviceInfo.identifierUUID = item.Key;
                    listToSave.Add(deviceInfo);
                }
            }

            string rawFavoritesList = JsonConvert.SerializeObject(listToSave);
            Utilities.Trace("EchoDevices - SaveToSettings - Raw FavoritesList - " + rawFavoritesList);
            Properties.Settings.Default.FavoritesList = rawFavoritesList;
            Properties.Settings.Default.Save();
        }

        /// <summary>
        /// Parses the discovery event's JSON payload into a DeviceInfo; an empty payload returns
        /// null.
        /// </summary>
        private DeviceInfo GetDiscoveredDeviceInfo(string deviceDiscovered)
        {
            Utilities.Trace("EchoDevices - GetDiscoveredDeviceInfo - " + deviceDiscovered);

            if (string.IsNullOrEmpty(deviceDiscovered))
            {
                return null;
            }

            DeviceInfo deviceInfo = JsonConvert.DeserializeObject<DeviceInfo>(deviceDiscovered);

            Utilities.Trace("EchoDevices - GetDiscoveredDeviceInfo - IdentifierUUID: " + deviceInfo.identifierUUID + " - Friendly Name: " + deviceInfo.name + " ");

            return deviceInfo;
        }

        /// <summary>
        /// Deduplicates by UUID, so if the same device is reported twice, the first name is kept.
        /// The list becomes visible as soon as it has at least one item.
        /// </summary>
        private void AddNewUuidToListBoxDiscoveredDevices(DeviceInfo deviceInfo)
        {
            Utilities.Trace("EchoDevices - AddNewUuidToListBoxDiscoveredDevices - " + deviceInfo.identifierUUID + " " + deviceInfo.name);

            bool keyExists = false;

            foreach (KeyValuePair<string, string> item in ListBoxDiscoveredDevices.Items)
            {
                if (item.Key == deviceInfo.identifierUUID)
                {
                    keyExists = true;
                }
            }

            if (!keyExists)
            {
                ListBoxDiscoveredDevices.Items.Add(new KeyValuePair<string, string>(deviceInfo.identifierUUID, deviceInfo.name));
            }

            if (ListBoxDiscoveredDevices.Items != null && ListBoxDiscoveredDevices.Items.Count > 0)
            {
                ListBoxDiscoveredDevices.Visibility = Visibility.Visible;
            }
            else
            {
                ListBoxDiscoveredDevices.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Returns the name of the last matching entry, or an empty string when the UUID is not in
        /// the discovered list.
        /// </summary>
        private string GetFriendlyNameFromUuidFromListBoxDiscoveredDevices(string uuid)
        {
            string friendlyName = string.Empty;

            foreach (KeyValuePair<string, string> item in ListBoxDiscoveredDevices.Items)
            {
                if (item.Key == uuid)
                {
                    friendlyName = item.Value;
                }
            }

            return friendlyName;
        }

        /// <summary>
        /// Guards the one-time setup in EchoDevices_Loaded.
        /// </summary>
        private bool isFirstRun = true;

        // Add new UUID to Favorite and set as selected item
        private void AddNewUuidToComboBoxFavorite(string uuid)
        {
            // The combo box is rebuilt from a copy instead of being edited in place. The fixed
            // entries are dropped from the copy, because InitializeComboBoxFavoriteValues adds
            // them back.
            Utilities.Trace("EchoDevices - AddNewUuidToComboBoxFavorite - " + uuid);

            // Copy Favorite to list
            List<KeyValuePair<string, string>> favoriteList = new List<KeyValuePair<string, string>>();
            bool uuidExisted = false;
            foreach (KeyValuePair<string, string> item in ComboBoxFavorite.Items)
            {

                if (item.Key != FavoriteAnyDeviceKey)
                {
                    if (item.Key != FavoriteNoneKey)
                    {
                        // An entry that already exists keeps its position but takes its name from
                        // the discovered list; if the UUID is not in that list, the name becomes
                        // empty.
                        if (item.Key == uuid)
                        {
                            favoriteList.Add(new KeyValuePair<string, string>(uuid, GetFriendlyNameFromUuidFromListBoxDiscoveredDevices(uuid)));
                            uuidExisted = true;
                        }
                        else
                        {
                            favoriteList.Add(new KeyValuePair<string, string>(item.Key, item.Value));
                        }

                    }

                }

            }
            // Adding new device to the list
            if (!uuidExisted)
            {
                favoriteList.Add(new KeyValuePair<string, string>(uuid, GetFriendlyNameFromUuidFromListBoxDiscoveredDevices(uuid)));
            }

            // Saving to ComboBox
            InitializeComboBoxFavoriteValues();

            foreach (var item in favoriteList)
            {
                ComboBoxFavorite.Items.Add(item);
            }

            // Selecting the UUID raises ComboBox_SelectionChanged, which sends it to the device
            // helper, may disconnect other Echo devices, and saves settings.
            ComboBoxFavorite.SelectedValue = uuid;
        }

        /// <summary>
        /// An empty payload is only traced; a non-empty one is parsed and added to the discovered
        /// list.
        /// </summary>
        private void OnDeviceDiscovered(object sender, CaptureHelper.DeviceDiscoveredArgs e)
        {
            Utilities.Trace("EchoDevices - OnDeviceDiscovered");

            if (!string.IsNullOrEmpty(e.Device))
            {
                Utilities.Trace($"Device {e.Device} Result {e.Result}");
                var deviceInfo = GetDiscoveredDeviceInfo(e.Device);

                Utilities.Trace("DeviceInfo " + deviceInfo.identifierUUID + " " + deviceInfo.name);
                AddNewUuidToListBoxDiscoveredDevices(deviceInfo);
            }
            else
            {
                Utilities.Trace(
                $"Device is null");
            }
        }

        /// <summary>
        /// Runs when the capture layer reports that discovery has ended, re-enabling the controls
        /// that ButtonStartDiscovery_Click disabled.
        /// </summary>
        private void OnDiscoveryEnded(object sender, CaptureHelper.DiscoveryEndedArgs e)
        {
            Utilities.Trace("EchoDevices - OnDiscoveryEnded");
            ResetManualDiscoveryRelated();
        }

        /// <summary>
        /// Undoes every control change made at the start of ButtonStartDiscovery_Click, except the
        /// discovered list's visibility, which follows its item count.
        /// </summary>
        private void ResetManualDiscoveryRelated()
        {
            Utilities.Trace("EchoDevices - ResetManualDiscoveryRelated");
            ComboBoxFavorite.IsEnabled = true;
            ButtonClearFavorite.IsEnabled = true;
            ButtonStartDiscovery.IsEnabled = true;

            ProgressBarStartDiscovery.Value = 0;
            ProgressBarStartDiscovery.Visibility = Visibility.Collapsed;
            ProgressBarStartDiscoveryText.Visibility = Visibility.Collapsed;

            ListBoxDiscoveredDevices.IsEnabled = true;
        }

        /// <summary>
        /// async void event handler. An OperationCanceledException from SetFavorites means a newer
        /// selection has taken over; it is caught so the branch stops, but SaveToSettings still
        /// runs at the end.
        /// </summary>
        private async void ComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            Utilities.Trace("EchoDevices - ComboBox_SelectionChanged");

            // Return if with empty count
            if (ComboBoxFavorite.Items is null || ComboBoxFavorite.Items.Count == 0)
            {
                return;
            }
            // Return if index is out of range (-1)
            if (ComboBoxFavorite.SelectedValue is null)
            {
                return;
            }
            // Return if not valid
            string strKey = ComboBoxFavorite.SelectedValue.ToString();
            if (string.IsNullOrEmpty(strKey))
            {
                return;
            }

            Utilities.Trace($"EchoDevices - ComboBox_SelectionChanged - Value: {strKey}, Text: {ComboBoxFavorite.SelectedItem}, Index: {ComboBoxFavorite.SelectedIndex}");

            // None sets the empty favorite and then disconnects all connected Echo devices.
            if (strKey == FavoriteNoneKey)
            {
                Utilities.Trace("EchoDevices - SetFavorites to Nothing");

                try
                {
                    await SetFavorites(FavoriteNoneValue);
                    await DisconnectEchoDevice();
                }
                catch (OperationCanceledException)
                { }
            }
            else if (strKey == FavoriteAnyDeviceKey)
            {
                Utilities.Trace($"EchoDevices - SetFavorites to Any Device - {Connected}");
                try
                {
                    await SetFavorites(FavoriteAnyDeviceValue);
                }
                catch (OperationCanceledException)
                {
                }
            }
            else
            {
                string selectedUuid = ComboBoxFavorite.SelectedValue.ToString();
                try
                {
                    await SetFavorites(selectedUuid);

                    Utilities.Trace("EchoDevices - SetFavorites new UUID " + selectedUuid);

                    List<string> connectedEchoDeviceUuids = await GetConnectedEchoDeviceUuids();

                    // Disconnects only when at least one Echo device is connected and none of them
                    // reports the selected UUID. When nothing is connected, nothing is
                    // disconnected, but the UUID lookup can wait about 4 seconds first.
                    if (!connectedEchoDeviceUuids.Contains(selectedUuid) && connectedEchoDeviceUuids.Any())
                    {
                        Utilities.Trace("EchoDevices - SetFavorites - Old UUIDs does not contain new UUID, disconnect old device first");
                        await DisconnectEchoDevice();
                        Utilities.Trace("EchoDevices - SetFavorites - Old disconnect, set favorites to new UUID " + selectedUuid);
                    }
                    else
                    {
                        Utilities.Trace("EchoDevices - SetFavorites - Old UUIDs contains new UUID, no need to disconnect");
                    }
                }
                catch (OperationCanceledException)
                { }
            }
            // Runs for every valid selection, including cancelled ones, so the stored list always
            // mirrors the current combo box entries.
            SaveToSettings();
        }

        /// <summary>
        /// Leaves only the fixed entries and selects Any Device. The resulting selection change
        /// sends "*" and saves an empty device list, removing stored devices from settings.
        /// </summary>
        private void ButtonClearFavorite_Click(object sender, RoutedEventArgs e)
        {
            Utilities.Trace("EchoDevices - ButtonClearFavorite_Click");
            InitializeComboBoxFavoriteValues();
            ComboBoxFavorite.SelectedValue = FavoriteAnyDeviceKey;
        }

        /// <summary>
        /// async void handler. It locks the favorite controls, sets the favorite to None, runs
        /// discovery for ManualDiscoveryTimeLimit, and drives the progress bar in the meantime.
        /// </summary>
        private async void ButtonStartDiscovery_Click(object sender, RoutedEventArgs e)
        {
            Utilities.Trace("EchoDevices - ButtonStartDiscovery_Click");

            ButtonStartDiscovery.IsEnabled = false;
            ListBoxDiscoveredDevices.Visibility = Visibility.Collapsed;
            ComboBoxFavorite.IsEnabled = false;
            ButtonClearFavorite.IsEnabled = false;

            ProgressBarStartDiscovery.Value = 0;
            ProgressBarStartDiscovery.Visibility = Visibility.Visible;
            ProgressBarStartDiscoveryText.Visibility = Visibility.Visible;

            // Not wrapped in a try block, so a newer SetFavorites call that cancels this one ends
            // the handler here with an exception. Completing it and then selecting None also
            // raises ComboBox_SelectionChanged, which sets None again and disconnects Echo
            // devices.
            await SetFavorites(FavoriteNoneValue);
            ComboBoxFavorite.SelectedValue = FavoriteNoneKey;

            InitializeListBoxDiscoveredDevices();
            Utilities.Trace($"StartDeviceDiscoveryAsync Begin with time limit {ManualDiscoveryTimeLimit}");

            if (_captureHelperDevice != null)
            {
                await _captureHelperDevice.StartDeviceDiscoveryAsync(ManualDiscoveryTimeLimit);
            }
            else
            {
                // Returning here leaves the combo box, clear button and discovery button disabled
                // and the progress bar visible.
                return; // Special handling, enable Start Manual Discovery on header
            }

            ListBoxDiscoveredDevices.IsEnabled = false;

            // Progress bar at 50ms interval
            var progress = new Progress<int>(value =>
            {
                ProgressBarStartDiscovery.Value = value;
            });

            await Task.Run(async () =>
            {
                var sw = Stopwatch.StartNew();
                var interval = 50; // in milliseconds

                for (int i = InitialProgressBarValue; i <= 100; i++)
                {
                    ((IProgress<int>)progress).Report(i);
                    var elapsed = sw.ElapsedMilliseconds;
                    // Each step aims at i * 50 ms from the start and does not just sleep 50 ms, so
                    // delays do not add up. Example: at i = 10 the target is 500 ms; if 480 ms
                    // have elapsed it waits 20 ms, and if the timer is already past the target it
                    // does not wait.
                    var delay = (i * interval) - elapsed;

                    if (delay > MinDelayThreshold)
                        await Task.Delay((int)delay);
                }
            });

            // If OnDiscoveryEnded has already run, the combo box is enabled again and this reset
            // is skipped.
            if (ComboBoxFavorite.IsEnabled == false) // Only executable when task cancelled, else ResetManualDiscoveryRelated when event OnDiscoveryEnded()
            {
                ResetManualDiscoveryRelated();
            }

            Utilities.Trace("EchoDevices - ButtonStartDiscovery_Click Finished");
        }

        /// <summary>
        /// Each call cancels and disposes the previous call's token source before waiting the
        /// debounce delay. Only a call that survives its delay reaches SetFavoritesAsync, and a
        /// cancelled call rethrows OperationCanceledException to its caller. With no helper
        /// assigned, the call only waits out the delay.
        /// </summary>
        private async Task SetFavorites(string favorite)
        {
            // Cancel the previous task if it's still running
            if (_cancellationTokenSource != null)
            {
                _cancellationTokenSource.Cancel();
                _cancellationTokenSource.Dispose();
            }
            _cancellationTokenSource = new CancellationTokenSource();
            var token = _cancellationTokenSource.Token;

            Utilities.Trace("EchoDevices - SetFavorites To " + favorite);

            try
            {
                await Task.Delay(COMBOBOX_DELAY_UPDATE, token);
                if (_captureHelperDevice != null)
                {
                    Utilities.Trace("EchoDevices - SetFavorites To " + favorite + " - captureHelperDevice NOT null, good.");
                    await _captureHelperDevice.SetFavoritesAsync(favorite);
                }
            }
            catch (OperationCanceledException)
            {
                Utilities.Trace("EchoDevices - SetFavorites was cancelled.");
                throw;
            }
        }

        /// <summary>
        /// Polls for connected Echo devices until at least one is found or all 4 attempts fail,
        /// then asks each device for its identifier. Devices with a null or empty identifier are
        /// skipped, so the list can be shorter than the device count or empty.
        /// </summary>
        private async Task<List<string>> GetConnectedEchoDeviceUuids()
        {
            Utilities.Trace("EchoDevices - GetConnectedEchoDeviceUuids - Begin");

            List<string> returnList = new List<string>();

            List<CaptureHelperDevice> echoDevices = null;

            for (int count = 0; count <= MAX_DISCONNECT_RETRY; count++)
            {
                echoDevices = AppCaptureBinding.GetEchoConnectedDevices(EchoDeviceTypes);

                if (echoDevices.Count > 0) // Found something, break the loop
                {
                    break;
                }

                await Task.Delay(RETRY_BASE_DELAY);
            }

            foreach (CaptureHelperDevice device in echoDevices)
            {
                Utilities.Trace($"EchoDevices - GetConnectedEchoDeviceUuids - Device Type: {device.DeviceTypeName}, Bluetooth Address: {device.BluetoothAddress}");
                var uuidResult = await device.GetDeviceIdentifierAsync();
                if (uuidResult != null && !string.IsNullOrEmpty(uuidResult.Identifier))
                {
                    Utilities.Trace($"EchoDevices - GetConnectedEchoDeviceUuids - UUID: {uuidResult.Identifier}");
                    returnList.Add(uuidResult.Identifier);
                }
                else
                {
                    Utilities.Trace("EchoDevices - GetConnectedEchoDeviceUuids - UUID not found");
                }
            }
            Utilities.Trace("EchoDevices - GetConnectedEchoDeviceUuid - End");
            return returnList;
        }

        /// <summary>
        /// Uses the same polling as GetConnectedEchoDeviceUuids, then requests a disconnect from
        /// every Echo device found. Each result is only traced, so a failed disconnect does not
        /// stop the loop or reach the caller.
        /// </summary>
        private async Task DisconnectEchoDevice()
        {
            Utilities.Trace("EchoDevices - DisconnectEchoDevice - Begin");

            List<CaptureHelperDevice> echoDevices = null;

            for (int count = 0; count <= MAX_DISCONNECT_RETRY; count++)
            {
                echoDevices = AppCaptureBinding.GetEchoConnectedDevices(EchoDeviceTypes);

                if (echoDevices.Count > 0) // Found something, break the loop
                {
                    break;
                }

                await Task.Delay(RETRY_BASE_DELAY);
            }

            foreach (CaptureHelperDevice device in echoDevices)
            {
                var result = await device.SetDisconnectAsync();
                if (SktErrors.SKTSUCCESS(result.Result))
                {
                    Utilities.Trace($"EchoDevices - DisconnectEchoDevice - Device disconnected success: {result.Result}, Name: {device.DeviceTypeName}, Bluetooth Address: {device.BluetoothAddress}");
                }
                else
                {
                    Utilities.Trace($"EchoDevices - DisconnectEchoDevice - Device disconnected Error: {result.Result}, Name: {device.DeviceTypeName}, Bluetooth Address: {device.BluetoothAddress}");
                }
            }
            Utilities.Trace("EchoDevices - DisconnectEchoDevice - End");
        }

        /// <summary>
        /// Ignores selection changes that leave no value, for example when the list is cleared at
        /// the start of a new discovery. A valid UUID is copied into the favorites and selected
        /// there.
        /// </summary>
        private void ListBoxDiscoveredDevices_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            Utilities.Trace("EchoDevices - ListBoxDiscoveredDevices_SelectionChanged");

            // Return if with empty count
            if (ListBoxDiscoveredDevices.Items is null || ListBoxDiscoveredDevices.Items.Count == 0)
            {
                return;
            }
            // Return if index is out of range (-1)
            if (ListBoxDiscoveredDevices.SelectedValue is null)
            {
                return;
            }
            // Return if not valid
            string strKey = ListBoxDiscoveredDevices.SelectedValue.ToString();
            if (string.IsNullOrEmpty(strKey))
            {
                return;
            }

            Utilities.Trace("EchoDevices - Selected UUID " + strKey);

            AddNewUuidToComboBoxFavorite(strKey);
        }
    }
}
