/*
 * Runs the main window of a measurement tool. It wires its controls into a shared UIManager and
 * connects to a device over a serial port or Bluetooth through CommunicationManager. It turns
 * alert rows, profiles and device-setup commands into calls on those managers. Settings.Default
 * carries state both ways: UpdateUiFromSettings fills the controls when the window loads or a
 * profile is read, and UpdateSettingsFromUi copies them back before every save. Recording state is
 * kept in the Tag strings of the record and pause buttons and in the shared CsvFileManager. Device
 * commands read from a profile are queued and sent once a connection exists, either at once or
 * from the OnConnected event.
 */
using Microsoft.WindowsAPICodePack.Dialogs;
using SmartTweezers_BT_Util.Data;
using SmartTweezers_BT_Util.Manager;
using SmartTweezers_BT_Util.Properties;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;

namespace SmartTweezers_BT_Util
{
    /// <summary>
    /// Main program window
    /// </summary>
    public partial class MainWindow : Window
    {
        private UIManager uimanager = null;
        private CommunicationManager comm = null;
        /// <summary>
        /// One CSV writer is shared by the window, which starts, pauses and finishes recordings,
        /// and by uimanager, which receives the same instance in the constructor. AddHeader is set
        /// once here for every file it creates.
        /// </summary>
        private CsvFileManager csvmanger = new CsvFileManager() { AddHeader = true };
        private SettingsUtil cfgmanager = null;
        /// <summary>
        /// Profiles are held in an observable collection so that adds from SaveCommand_Executed and
        /// removals from DeleteCommand_Executed show in the list box without rebuilding it.
        /// </summary>
        private ObservableCollection<ListBoxItem> profiles = new ObservableCollection<ListBoxItem>();
        /// <summary>
        /// Device commands from the last loaded profile that could not be sent yet.
        /// OpenCommand_Executed and LoadCommand_Executed fill the list, and it is emptied after
        /// sending or when a later load replaces it. Comm_OnConnected drains it on the next
        /// connection.
        /// </summary>
        private List<string> presets = new List<string>();

        public static readonly DependencyProperty StatusBarTextProperty =
            DependencyProperty.Register("DeviceStatusBarText", typeof(string), typeof(MainWindow), new UIPropertyMetadata(""));

        /// <summary>
        /// Setting the same text twice gives it a trailing space, so repeated messages alternate.
        /// Setting "X" twice stores "X" and then "X ". A third "X" differs from "X ", so "X" is
        /// stored again. Every assignment therefore changes the value and reaches bindings, even
        /// when the message repeats.
        /// </summary>
        public string DeviceStatusBarText
        {
            get { return (string)GetValue(StatusBarTextProperty); }
            set
            {
                // Force a change notification when the same text is set again
                if (value.Equals(DeviceStatusBarText)) value += " ";
                SetValue(StatusBarTextProperty, value);
            }
        }

        /// <summary>
        /// The constructor only builds and wires objects. Saved control values are applied later,
        /// in Window_Loaded, once the controls have finished loading.
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();

            // The saved bounds are applied before the maximized flag, so a maximized window still
            // restores to the last normal size and position that Window_Closing stored from
            // RestoreBounds.
            Top = Settings.Default.Form_Top;
            Left = Settings.Default.Form_Left;
            Height = Settings.Default.Form_Height;
            Width = Settings.Default.Form_Width;
            if (Settings.Default.Form_Maximized)
            {
                WindowState = WindowState.Maximized;
            }

            // Both comm and cfgmanager receive the same UIManager, so status and data they report
            // reach the controls registered on it below.
            uimanager = new UIManager();
            comm = new CommunicationManager(uimanager);
            cfgmanager = new SettingsUtil(uimanager);

            // The controls are handed over before SetDefaultCOMParameters and the first port
            // enumeration run. Any control the manager touches during those calls is then already
            // assigned. The window itself and the CSV writer are passed in as well.
            uimanager.PortsCombo = cbxPorts;
            uimanager.PortsComboMulti = cbxPortsMulti;
            uimanager.DisplayWindow = rtbLog;
            uimanager.PrimaryWindow = lblMeasureDisplay;
            uimanager.SecondaryWindow = lblSecondary;
            uimanager.FreqWindow = lblFreq;
            uimanager.SignalWindow = lblSignal;
            uimanager.ModeWindow = lblMode;
            uimanager.ToleranceWindow = lblTolerance;
            uimanager.NullWindow = lblNull;
            uimanager.TapeGrid = gridTape;
            uimanager.CSVFolder = lblFolder;
            uimanager.CsvManager = csvmanger;
            uimanager.RecordingStatus = lblRecordStatus;
            uimanager.AudioCue = meAlert;
            uimanager.cbAudioCue = cbAudioCue;
            uimanager.btnConnect = btnConnect;
            uimanager.btnRefreshPorts = btnRefreshPorts;
            uimanager.lblConnected = labelConnected;
            uimanager.labelLoader = labelLoader;
            uimanager.btnRecord = btnRecord;
            uimanager.StatusImage = imgStatus;
            uimanager.MainWindow = this;
            uimanager.ShortStatusWindow = lblShortStatus;

            comm.SetDefaultCOMParameters();
            // Refresh clears the connected flag and enumerates ports. The call is not awaited, so
            // the constructor continues at once.
            Refresh();

            // Bindings inside the device status control resolve against this window's own
            // properties.
            cbDeviceStatus.DataContext = this;

            // Pause and record stay hidden here. The disconnect branch of btnConnect_Click
            // collapses the record button again.
            btnPause.Visibility = Visibility.Collapsed;
            btnRecord.Visibility = Visibility.Collapsed;

            // The App flags only set the starting visibility. UpdateUiFromSettings can later make
            // these tabs visible but never collapses them; only the two show check boxes collapse
            // them.
            tbSetDevice.Visibility = App.ShowDeviceTab ? Visibility.Visible : Visibility.Collapsed;
            tbTraceExchange.Visibility = App.ShowTraceExchange ? Visibility.Visible : Visibility.Collapsed;

            // Stored profiles are copied into the observable collection once, at startup. Later
            // changes go through that collection, not back through cfgmanager.
            cfgmanager.GetStoredProfiles().ForEach(profiles.Add);
            lbProfiles.ItemsSource = profiles;
            lbProfiles.Items.Refresh();

            // The handler is attached last, after the presets list and the Set Device tab
            // visibility are in place.
            comm.OnConnected += Comm_OnConnected;
        }

        /// <summary>
        /// Clears the connected flag before the port list is rebuilt. The method has no await, so
        /// it completes before returning the task and callers that await it go on immediately.
        /// </summary>
        private async Task Refresh()
        {
            comm.DeviceConnected = false;
            comm.EnumerateSuitablePorts();
        }

        /// <summary>
        /// Sends presets that were queued while no device was connected. They are sent only when
        /// the Set Device tab is visible, and the list is cleared only after they have been sent,
        /// so a hidden tab keeps them queued for the next connection. The serial port worker
        /// raises this on its own thread, so the work is passed to the window's dispatcher.
        /// </summary>
        private void Comm_OnConnected()
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.Invoke(new Action(Comm_OnConnected));
                return;
            }

            if (presets.Count > 0)
            {
                // Either flag counts as connected, the same test SetDevice applies. When the tab
                // is hidden the branch is skipped and the presets survive until a later
                // connection.
                if ((comm.BlDeviceConnected || comm.IsConnected) && tbSetDevice.Visibility == Visibility.Visible)
                {
                    // ToArray hands SetDevice a separate array, so clearing the list on the next
                    // line cannot empty the collection that the background send loop is still
                    // walking.
                    SetDevice(presets.ToArray());
                    presets.Clear();
                }
            }
        }

        #region Settings
        /// <summary>
        /// Copies the live UI into Settings.Default and persists it. Profile loads call this before
        /// reading a file, so the current state is kept as the application default before the file
        /// replaces it on screen.
        /// </summary>
        private void SaveSettings()
        {
            UpdateSettingsFromUi();
            Settings.Default.Save();
        }

        /// <summary>
        /// Writes every control into Settings.Default without saving. Multipliers are stored by the
        /// item's Tag and tolerances by its Content; UpdateUiFromSettings matches them back the
        /// same way.
        /// </summary>
        private void UpdateSettingsFromUi()
        {
            if (cbxPorts.SelectedItem != null) Settings.Default.SerialPort = cbxPorts.SelectedItem.ToString();

            Settings.Default.R_DropAll = checkBoxRDrop.IsChecked.GetValueOrDefault();
            Settings.Default.R_AlertEnabled = checkBoxRAlert.IsChecked.GetValueOrDefault();
            Settings.Default.R_AlertValue = txtAlertR.Text;
            // With no selection the null-conditional stores null. On reload FirstOrDefault then
            // finds no item, and the combo box stays empty.
            Settings.Default.R_AlertMultiplier = (comboBoxMultR.SelectedItem as ComboBoxItem)?.Tag.ToString();
            Settings.Default.R_AlertTolerance = (comboBoxTolerR.SelectedItem as ComboBoxItem)?.Content.ToString();

            Settings.Default.C_DropAll = checkBoxCDrop.IsChecked.GetValueOrDefault();
            Settings.Default.C_AlertEnabled = checkBoxCAlert.IsChecked.GetValueOrDefault();
            Settings.Default.C_AlertValue = txtAlertC.Text;
            Settings.Default.C_AlertMultiplier = (comboBoxMultC.SelectedItem as ComboBoxItem)?.Tag.ToString();
            Settings.Default.C_AlertTolerance = (comboBoxTolerC.SelectedItem as ComboBoxItem)?.Content.ToString();

            Settings.Default.L_DropAll = checkBoxLDrop.IsChecked.GetValueOrDefault();
            Settings.Default.L_AlertEnabled = checkBoxLAlert.IsChecked.GetValueOrDefault();
            Settings.Default.L_AlertValue = txtAlertL.Text;
            Settings.Default.L_AlertMultiplier = (comboBoxMultL.SelectedItem as ComboBoxItem)?.Tag.ToString();
            Settings.Default.L_AlertTolerance = (comboBoxTolerL.SelectedItem as ComboBoxItem)?.Content.ToString();

            Settings.Default.L_Sec_AlertEnabled = checkBoxLAlert_Sec.IsChecked.GetValueOrDefault();
            Settings.Default.L_Sec_AlertType = (comboBoxTypeL_Sec.SelectedItem as ComboBoxItem)?.Content.ToString();
            Settings.Default.L_Sec_AlertValue = txtAlertL_Sec.Text;
            Settings.Default.L_Sec_AlertMultiplier = (comboBoxMultL_Sec.SelectedItem as ComboBoxItem)?.Tag.ToString();
            Settings.Default.L_Sec_AlertTolerance = (comboBoxTolerL_Sec.SelectedItem as ComboBoxItem)?.Content.ToString();

            Settings.Default.C_Sec_AlertEnabled = checkBoxCAlert_Sec.IsChecked.GetValueOrDefault();
            Settings.Default.C_Sec_AlertType = (comboBoxTypeC_Sec.SelectedItem as ComboBoxItem)?.Content.ToString();
            Settings.Default.C_Sec_AlertValue = txtAlertC_Sec.Text;
            Settings.Default.C_Sec_AlertMultiplier = (comboBoxMultC_Sec.SelectedItem as ComboBoxItem)?.Tag.ToString();
            Settings.Default.C_Sec_AlertTolerance = (comboBoxTolerC_Sec.SelectedItem as ComboBoxItem)?.Content.ToString();

            Settings.Default.AddTimestamp = checkBox.IsChecked.GetValueOrDefault();
            Settings.Default.OutputFolder = lblFolder.Content?.ToString();
            Settings.Default.FilePrefix = lblFilePrefix.Text;
            Settings.Default.AudioCue = cbAudioCue.IsChecked.GetValueOrDefault();

            // When a device combo box has nothing selected, a fixed fallback string is stored. "-"
            // entries are later skipped by SetDevice, so an unset field sends no command.
            Settings.Default.Device_M = cbDeviceMode.SelectedValue?.ToString() ?? "MA";
            Settings.Default.Device_F = cbDeviceTestFrequency.SelectedValue?.ToString() ?? "FA";
            Settings.Default.Device_V = cbDeviceTestSignal.SelectedValue?.ToString() ?? "-";
            Settings.Default.Device_S = cbDeviceSecParameter.SelectedValue?.ToString() ?? "-";
            Settings.Default.Device_H = cbDeviceHold.SelectedValue?.ToString() ?? "-";
            Settings.Default.Device_P = cbDevicePeriod.SelectedValue?.ToString() ?? "-";
            Settings.Default.Device_D = cbDeviceDisplay.SelectedValue?.ToString() ?? "-";

            // These four flags are read from their check boxes like the rest. The three click
            // handlers at the end of the file also write them straight into Settings.Default.
            Settings.Default.ApplyPresets = ckLoadPresets.IsChecked.GetValueOrDefault();
            Settings.Default.ShowSetDevice = cbShowSetDevice.IsChecked.GetValueOrDefault();
            Settings.Default.ShowTraceExchange = cbShowTraceExchange.IsChecked.GetValueOrDefault();
            Settings.Default.DontLook = cbDontLook.IsChecked.GetValueOrDefault();
        }

        /// <summary>
        /// Applies a Settings object to the controls. Window_Loaded passes Settings.Default, and
        /// the profile commands pass one read from a file. Each alert group is set in a fixed
        /// order: enable box, value, type, multiplier, tolerance, then drop-all. After that come
        /// the recording options, the expanders, the default folder, the device combo boxes and the
        /// tab flags, and finally all five alerts are rebuilt from the finished controls.
        /// </summary>
        private void UpdateUiFromSettings(Settings settings)
        {
            // A missing port name becomes an empty string rather than null.
            cbxPorts.SelectedItem = settings.SerialPort ?? "";

            checkBoxRAlert.IsChecked = settings.R_AlertEnabled;
            // Drop-all is only shown checked when the stored flag is on and the alert is off, so
            // the two boxes never load both checked. With R_AlertEnabled true and R_DropAll true,
            // the box ends up false.
            checkBoxRDrop.IsChecked = settings.R_DropAll ? !checkBoxRAlert.IsChecked : false;
            txtAlertR.Text = settings.R_AlertValue;
            // The multiplier is found by its Tag and the tolerance by its Content, the same keys
            // UpdateSettingsFromUi stores. A stored value with no matching item gives null, which
            // clears the selection.
            comboBoxMultR.SelectedItem = comboBoxMultR.Items.Cast<ComboBoxItem>().FirstOrDefault(x => x.Tag != null && x.Tag.ToString() == settings.R_AlertMultiplier);
            comboBoxTolerR.SelectedItem = comboBoxTolerR.Items.Cast<ComboBoxItem>().FirstOrDefault(x => x.Content != null && x.Content.ToString() == settings.R_AlertTolerance);

            checkBoxCAlert.IsChecked = settings.C_AlertEnabled;
            txtAlertC.Text = settings.C_AlertValue;
            comboBoxMultC.SelectedItem = comboBoxMultC.Items.Cast<ComboBoxItem>().FirstOrDefault(x => x.Tag != null && x.Tag.ToString() == settings.C_AlertMultiplier);
            comboBoxTolerC.SelectedItem = comboBoxTolerC.Items.Cast<ComboBoxItem>().FirstOrDefault(x => x.Content != null && x.Content.ToString() == settings.C_AlertTolerance);

            checkBoxCAlert_Sec.IsChecked = settings.C_Sec_AlertEnabled;
            txtAlertC_Sec.Text = settings.C_Sec_AlertValue;
            // The type must be set and the multiplier list rebuilt before the saved multiplier is
            // looked up. For type "R" the rebuilt list holds the four resistance items, and only
            // then can the stored tag be found. The handler is called directly because setting the
            // same value raises no SelectionChanged.
            comboBoxTypeC_Sec.SelectedValue = settings.C_Sec_AlertType;
            SecAlertType_SelectionChanged(comboBoxTypeC_Sec, null);
            comboBoxMultC_Sec.SelectedItem = comboBoxMultC_Sec.Items.Cast<ComboBoxItem>().FirstOrDefault(x => x.Tag != null && x.Tag.ToString() == settings.C_Sec_AlertMultiplier);
            comboBoxTolerC_Sec.SelectedItem = comboBoxTolerC_Sec.Items.Cast<ComboBoxItem>().FirstOrDefault(x => x.Content != null && x.Content.ToString() == settings.C_Sec_AlertTolerance);
            // The nullable & drops drop-all when the secondary alert is on as well. With C_DropAll
            // true, the C alert off and the secondary alert on, this gives true & false, so the
            // box is unchecked.
            checkBoxCDrop.IsChecked = (settings.C_DropAll ? !checkBoxCAlert.IsChecked : false) & !checkBoxCAlert_Sec.IsChecked;

            checkBoxLAlert.IsChecked = settings.L_AlertEnabled;
            txtAlertL.Text = settings.L_AlertValue;
            comboBoxMultL.SelectedItem = comboBoxMultL.Items.Cast<ComboBoxItem>().FirstOrDefault(x => x.Tag != null && x.Tag.ToString() == settings.L_AlertMultiplier);
            comboBoxTolerL.SelectedItem = comboBoxTolerL.Items.Cast<ComboBoxItem>().FirstOrDefault(x => x.Content != null && x.Content.ToString() == settings.L_AlertTolerance);

            checkBoxLAlert_Sec.IsChecked = settings.L_Sec_AlertEnabled;
            txtAlertL_Sec.Text = settings.L_Sec_AlertValue;
            comboBoxTypeL_Sec.SelectedValue = settings.L_Sec_AlertType;
            SecAlertType_SelectionChanged(comboBoxTypeL_Sec, null);
            comboBoxMultL_Sec.SelectedItem = comboBoxMultL_Sec.Items.Cast<ComboBoxItem>().FirstOrDefault(x => x.Tag != null && x.Tag.ToString() == settings.L_Sec_AlertMultiplier);
            comboBoxTolerL_Sec.SelectedItem = comboBoxTolerL_Sec.Items.Cast<ComboBoxItem>().FirstOrDefault(x => x.Content != null && x.Content.ToString() == settings.L_Sec_AlertTolerance);
            checkBoxLDrop.IsChecked = (settings.L_DropAll ? !checkBoxLAlert.IsChecked : false) & !checkBoxLAlert_Sec.IsChecked;

            checkBox.IsChecked = settings.AddTimestamp;
            lblFolder.Content = settings.OutputFolder;
            lblFilePrefix.Text = settings.FilePrefix;
            cbAudioCue.IsChecked = settings.AudioCue;

            // The manager keeps its own copy of the timestamp flag; checkBox_Click keeps the two
            // in step afterwards.
            uimanager.AddTimestamp = settings.AddTimestamp;

            // Expanders are only opened here, never closed, so a group the user opened stays open
            // after a profile without alerts is loaded.
            if (settings.R_AlertEnabled || settings.R_DropAll)
            {
                expanderR.IsExpanded = true;
            }
            if (settings.C_AlertEnabled || settings.C_Sec_AlertEnabled || settings.C_DropAll)
            {
                expanderC.IsExpanded = true;
            }
            if (settings.L_AlertEnabled || settings.L_Sec_AlertEnabled || settings.L_DropAll)
            {
                expanderL.IsExpanded = true;
            }

            // Column 0 of the tape grid holds the timestamp and is shown only while timestamps are
            // being added.
            gridTape.Columns[0].Visibility = settings.AddTimestamp ? Visibility.Visible : Visibility.Collapsed;

            // The drop-all state is sent from the check boxes as computed above, not from the raw
            // settings, so the manager gets the same mutually exclusive values the user sees.
            uimanager.SetDropAll(UIManager.AlertType.Resistance, checkBoxRDrop.IsChecked.GetValueOrDefault());
            uimanager.SetDropAll(UIManager.AlertType.Capacitance, checkBoxCDrop.IsChecked.GetValueOrDefault());
            uimanager.SetDropAll(UIManager.AlertType.Inductance, checkBoxLDrop.IsChecked.GetValueOrDefault());

            // Without a stored output folder, a SmartTweezers_BT_Util folder under the user's
            // documents folder is used.
            if (string.IsNullOrEmpty(settings.OutputFolder))
            {
                string defaultFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "SmartTweezers_BT_Util");
                if (!Directory.Exists(defaultFolder))
                {
                    // A failed creation is ignored and the label still shows the path.
                    // RecordCommand_Execute then depends on csvmanger.Create to report the folder
                    // problem by returning false.
                    try
                    {
                        Directory.CreateDirectory(defaultFolder);
                    }
                    catch
                    {
                    }
                }
                lblFolder.Content = defaultFolder;
            }

            // SelectedValue becomes null when no item has the stored value. Mode and test
            // frequency then fall back to index 1 and the other five to index 0.
            cbDeviceMode.SelectedValue = settings.Device_M;
            if (cbDeviceMode.SelectedValue == null) cbDeviceMode.SelectedIndex = 1;
            cbDeviceTestFrequency.SelectedValue = settings.Device_F;
            if (cbDeviceTestFrequency.SelectedValue == null) cbDeviceTestFrequency.SelectedIndex = 1;
            cbDeviceTestSignal.SelectedValue = settings.Device_V;
            if (cbDeviceTestSignal.SelectedValue == null) cbDeviceTestSignal.SelectedIndex = 0;
            cbDeviceSecParameter.SelectedValue = settings.Device_S;
            if (cbDeviceSecParameter.SelectedValue == null) cbDeviceSecParameter.SelectedIndex = 0;
            cbDeviceHold.SelectedValue = settings.Device_H;
            if (cbDeviceHold.SelectedValue == null) cbDeviceHold.SelectedIndex = 0;
            cbDevicePeriod.SelectedValue = settings.Device_P;
            if (cbDevicePeriod.SelectedValue == null) cbDevicePeriod.SelectedIndex = 0;
            cbDeviceDisplay.SelectedValue = settings.Device_D;
            if (cbDeviceDisplay.SelectedValue == null) cbDeviceDisplay.SelectedIndex = 0;

            // The load-presets box takes the value from the Settings object. The profile commands
            // overwrite ApplyPresets with the current check state first, so a profile file cannot
            // flip it.
            ckLoadPresets.IsChecked = settings.ApplyPresets;
            cbShowSetDevice.IsChecked = settings.ShowSetDevice;
            cbShowTraceExchange.IsChecked = settings.ShowTraceExchange;
            cbDontLook.IsChecked = settings.DontLook;

            // Only turns tabs on, matching the constructor's App flags; a tab already visible
            // stays visible even when its setting is off.
            if (settings.ShowSetDevice)
            {
                tbSetDevice.Visibility = Visibility.Visible;
            }
            if (settings.ShowTraceExchange)
            {
                tbTraceExchange.Visibility = Visibility.Visible;
            }

            // The alerts are rebuilt last, because events raised while the rows were set may
            // have run on partly set rows, and a load that changes no value raises none.
            UpdateAlertFromUI(UIManager.AlertType.Resistance);
            UpdateAlertFromUI(UIManager.AlertType.Capacitance);
            UpdateAlertFromUI(UIManager.AlertType.Capacitance_Sec);
            UpdateAlertFromUI(UIManager.AlertType.Inductance);
            UpdateAlertFromUI(UIManager.AlertType.Inductance_Sec);
        }
        #endregion

        #region Alerts
        /// <summary>
        /// Rebuilds one alert from its row. The switch picks the row's text box, multiplier,
        /// tolerance, type and enable box. If all three texts are present and parse as invariant
        /// decimals, the target value is the typed number times the multiplier tag. With "4.7", the
        /// "kΩ" item (tag "1000") and tolerance "5", the target is 4700 and the percentage 5. A
        /// failed parse returns without touching the alert. A missing selection only passes the
        /// enabled state.
        /// </summary>
        private void UpdateAlertFromUI(UIManager.AlertType alertType)
        {
            decimal desiredValue, multiplierValue, tolerancePercent;
            string valueText = null;
            string multiplierText = null;
            string toleranceText = null;
            string unitText = null;
            string valueType = "";
            bool alertEnabled = false;

            switch (alertType)
            {
                case UIManager.AlertType.Resistance:
                    valueText = txtAlertR.Text.Trim();
                    multiplierText = (comboBoxMultR.SelectedItem as ComboBoxItem)?.Tag.ToString().Trim();
                    unitText = (comboBoxMultR.SelectedItem as ComboBoxItem)?.Content.ToString().Trim();
                    toleranceText = (comboBoxTolerR.SelectedItem as ComboBoxItem)?.Content.ToString().Trim();
                    valueType = "R";
                    alertEnabled = checkBoxRAlert.IsChecked.GetValueOrDefault();
                    break;
                case UIManager.AlertType.Capacitance:
                    valueText = txtAlertC.Text.Trim();
                    multiplierText = (comboBoxMultC.SelectedItem as ComboBoxItem)?.Tag.ToString().Trim();
                    unitText = (comboBoxMultC.SelectedItem as ComboBoxItem)?.Content.ToString().Trim();
                    toleranceText = (comboBoxTolerC.SelectedItem as ComboBoxItem)?.Content.ToString().Trim();
                    valueType = "C";
                    alertEnabled = checkBoxCAlert.IsChecked.GetValueOrDefault();
                    break;
                case UIManager.AlertType.Capacitance_Sec:
                    valueText = txtAlertC_Sec.Text.Trim();
                    multiplierText = (comboBoxMultC_Sec.SelectedItem as ComboBoxItem)?.Tag.ToString().Trim();
                    unitText = (comboBoxMultC_Sec.SelectedItem as ComboBoxItem)?.Content.ToString().Trim();
                    toleranceText = (comboBoxTolerC_Sec.SelectedItem as ComboBoxItem)?.Content.ToString().Trim();
                    // Secondary rows take their value type from the type combo box instead of a
                    // fixed letter. An empty selection gives "".
                    valueType = comboBoxTypeC_Sec.SelectedValue?.ToString().Trim() ?? "";
                    alertEnabled = checkBoxCAlert_Sec.IsChecked.GetValueOrDefault();
                    break;
                case UIManager.AlertType.Inductance:
                    valueText = txtAlertL.Text.Trim();
                    multiplierText = (comboBoxMultL.SelectedItem as ComboBoxItem)?.Tag.ToString().Trim();
                    unitText = (comboBoxMultL.SelectedItem as ComboBoxItem)?.Content.ToString().Trim();
                    toleranceText = (comboBoxTolerL.SelectedItem as ComboBoxItem)?.Content.ToString().Trim();
                    valueType = "L";
                    alertEnabled = checkBoxLAlert.IsChecked.GetValueOrDefault();
                    break;
                case UIManager.AlertType.Inductance_Sec:
                    valueText = txtAlertL_Sec.Text.Trim();
                    multiplierText = (comboBoxMultL_Sec.SelectedItem as ComboBoxItem)?.Tag.ToString().Trim();
                    unitText = (comboBoxMultL_Sec.SelectedItem as ComboBoxItem)?.Content.ToString().Trim();
                    toleranceText = (comboBoxTolerL_Sec.SelectedItem as ComboBoxItem)?.Content.ToString().Trim();
                    valueType = comboBoxTypeL_Sec.SelectedValue?.ToString().Trim() ?? "";
                    alertEnabled = checkBoxLAlert_Sec.IsChecked.GetValueOrDefault();
                    break;
            }

            // valueText always comes from a text box. multiplierText or toleranceText is null when
            // its combo box has no ComboBoxItem selected, for example right after the secondary
            // multiplier list was rebuilt for "R".
            if (valueText != null && multiplierText != null && toleranceText != null)
            {
                // The text box takes dotted numbers and the tags are dotted too, whatever the
                // culture.
                if (!decimal.TryParse(valueText, NumberStyles.Number, CultureInfo.InvariantCulture, out desiredValue)) return;
                if (!decimal.TryParse(multiplierText, NumberStyles.Number, CultureInfo.InvariantCulture, out multiplierValue)) return;
                if (!decimal.TryParse(toleranceText, NumberStyles.Number, CultureInfo.InvariantCulture, out tolerancePercent)) return;

                // The label joins type, typed value, unit text and tolerance, then swaps μ for u
                // and Ω for R. "R", "4.7", "kΩ" and "5" give "R4.7kR+/-5%". For a Q secondary with
                // unit "-" it reads like "Q12-+/-5%".
                string desc = valueType + valueText + unitText + "+/-" + toleranceText + "%";
                desc = desc.Replace("μ", "u").Replace("Ω", "R");

                // The raw texts are passed along with the scaled value, so the manager gets both
                // the computed target and what the user typed.
                uimanager.UpdateAlert(alertType, desiredValue * multiplierValue, tolerancePercent, alertEnabled, desc, valueType, valueText, unitText, toleranceText);
            }
            else
            {
                // This overload only updates the enabled flag and leaves any earlier target
                // unchanged.
                uimanager.UpdateAlert(alertType, alertEnabled);
            }
        }

        /// <summary>
        /// Shared click handler for all alert and drop-all boxes, told apart by Name. In each
        /// group, turning an alert on clears the group's drop-all, and turning drop-all on clears
        /// every alert of that group. Capacitance and inductance have two alerts each, both of
        /// which clear the single drop-all. Unchecking a box only disables its own alert or
        /// drop-all. The three if-chains are independent, but only one branch matches a given name.
        /// </summary>
        private void OnAlertType_Click(object sender, RoutedEventArgs e)
        {
            CheckBox source = sender as CheckBox;
            if (source == null) return;

            // Drop-all is cleared and sent to the manager before the alert is rebuilt. The manager
            // then never holds drop-all and an enabled alert for the same group at once.
            if (source.Name.Equals(checkBoxRAlert.Name))
            {
                if (checkBoxRAlert.IsChecked.GetValueOrDefault())
                {
                    checkBoxRDrop.IsChecked = false;
                    uimanager.SetDropAll(UIManager.AlertType.Resistance, checkBoxRDrop.IsChecked.GetValueOrDefault());
                    UpdateAlertFromUI(UIManager.AlertType.Resistance);
                }
                else
                {
                    uimanager.DiableAlert(UIManager.AlertType.Resistance);
                }
            }
            else if (source.Name.Equals(checkBoxRDrop.Name))
            {
                if (checkBoxRDrop.IsChecked.GetValueOrDefault())
                {
                    checkBoxRAlert.IsChecked = false;
                    uimanager.DiableAlert(UIManager.AlertType.Resistance);
                }
                uimanager.SetDropAll(UIManager.AlertType.Resistance, checkBoxRDrop.IsChecked.GetValueOrDefault());
            }

            // The secondary capacitance branch clears the same capacitance drop-all as the primary
            // one, since there is one drop-all per group.
            if (source.Name.Equals(checkBoxCAlert.Name))
            {
                if (checkBoxCAlert.IsChecked.GetValueOrDefault())
                {
                    checkBoxCDrop.IsChecked = false;
                    uimanager.SetDropAll(UIManager.AlertType.Capacitance, checkBoxCDrop.IsChecked.GetValueOrDefault());
                    UpdateAlertFromUI(UIManager.AlertType.Capacitance);
                }
                else
                {
                    uimanager.DiableAlert(UIManager.AlertType.Capacitance);
                }
            }
            else if (source.Name.Equals(checkBoxCAlert_Sec.Name))
            {
                if (checkBoxCAlert_Sec.IsChecked.GetValueOrDefault())
                {
                    checkBoxCDrop.IsChecked = false;
                    uimanager.SetDropAll(UIManager.AlertType.Capacitance, checkBoxCDrop.IsChecked.GetValueOrDefault());
                    UpdateAlertFromUI(UIManager.AlertType.Capacitance_Sec);
                }
                else
                {
                    uimanager.DiableAlert(UIManager.AlertType.Capacitance_Sec);
                }
            }
            else if (source.Name.Equals(checkBoxCDrop.Name))
            {
                // Turning drop-all on disables both alerts of the group. Turning it off re-enables
                // neither; the user must check an alert again.
                if (checkBoxCDrop.IsChecked.GetValueOrDefault())
                {
                    checkBoxCAlert.IsChecked = false;
                    checkBoxCAlert_Sec.IsChecked = false;
                    uimanager.DiableAlert(UIManager.AlertType.Capacitance);
                    uimanager.DiableAlert(UIManager.AlertType.Capacitance_Sec);
                }
                uimanager.SetDropAll(UIManager.AlertType.Capacitance, checkBoxCDrop.IsChecked.GetValueOrDefault());
            }

            if (source.Name.Equals(checkBoxLAlert.Name))
            {
                if (checkBoxLAlert.IsChecked.GetValueOrDefault())
                {
                    checkBoxLDrop.IsChecked = false;
                    uimanager.SetDropAll(UIManager.AlertType.Inductance, checkBoxLDrop.IsChecked.GetValueOrDefault());
                    UpdateAlertFromUI(UIManager.AlertType.Inductance);
                }
                else
                {
                    uimanager.DiableAlert(UIManager.AlertType.Inductance);
                }
            }
            else if (source.Name.Equals(checkBoxLAlert_Sec.Name))
            {
                if (checkBoxLAlert_Sec.IsChecked.GetValueOrDefault())
                {
                    checkBoxLDrop.IsChecked = false;
                    uimanager.SetDropAll(UIManager.AlertType.Inductance, checkBoxLDrop.IsChecked.GetValueOrDefault());
                    UpdateAlertFromUI(UIManager.AlertType.Inductance_Sec);
                }
                else
                {
                    uimanager.DiableAlert(UIManager.AlertType.Inductance_Sec);
                }
            }
            else if (source.Name.Equals(checkBoxLDrop.Name))
            {
                if (checkBoxLDrop.IsChecked.GetValueOrDefault())
                {
                    checkBoxLAlert.IsChecked = false;
                    checkBoxLAlert_Sec.IsChecked = false;
                    uimanager.DiableAlert(UIManager.AlertType.Inductance);
                    uimanager.DiableAlert(UIManager.AlertType.Inductance_Sec);
                }
                uimanager.SetDropAll(UIManager.AlertType.Inductance, checkBoxLDrop.IsChecked.GetValueOrDefault());
            }
        }

        /// <summary>
        /// Any change to a multiplier or tolerance rebuilds the matching alert. Type combo boxes
        /// are handled by SecAlertType_SelectionChanged instead.
        /// </summary>
        private void comboBoxAlert_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ComboBox comboBox = sender as ComboBox;
            if (comboBox == null) return;

            if (comboBox.Name.Equals(comboBoxMultR.Name) || comboBox.Name.Equals(comboBoxTolerR.Name))
            {
                UpdateAlertFromUI(UIManager.AlertType.Resistance);
            }
            else if (comboBox.Name.Equals(comboBoxMultC.Name) || comboBox.Name.Equals(comboBoxTolerC.Name))
            {
                UpdateAlertFromUI(UIManager.AlertType.Capacitance);
            }
            else if (comboBox.Name.Equals(comboBoxMultL.Name) || comboBox.Name.Equals(comboBoxTolerL.Name))
            {
                UpdateAlertFromUI(UIManager.AlertType.Inductance);
            }
            else if (comboBox.Name.Equals(comboBoxMultL_Sec.Name) || comboBox.Name.Equals(comboBoxTolerL_Sec.Name))
            {
                UpdateAlertFromUI(UIManager.AlertType.Inductance_Sec);
            }
            else if (comboBox.Name.Equals(comboBoxMultC_Sec.Name) || comboBox.Name.Equals(comboBoxTolerC_Sec.Name))
            {
                UpdateAlertFromUI(UIManager.AlertType.Capacitance_Sec);
            }
        }

        /// <summary>
        /// Runs on every keystroke. Partial text such as "4." still parses, but text that fails to
        /// parse leaves the previous alert in force until it parses again.
        /// </summary>
        private void textBoxAlert_TextChanged(object sender, TextChangedEventArgs e)
        {
            TextBox textBox = sender as TextBox;
            if (textBox == null) return;

            if (textBox.Name.Equals(txtAlertR.Name))
            {
                UpdateAlertFromUI(UIManager.AlertType.Resistance);
            }
            else if (textBox.Name.Equals(txtAlertC.Name))
            {
                UpdateAlertFromUI(UIManager.AlertType.Capacitance);
            }
            else if (textBox.Name.Equals(txtAlertL.Name))
            {
                UpdateAlertFromUI(UIManager.AlertType.Inductance);
            }
            else if (textBox.Name.Equals(txtAlertL_Sec.Name))
            {
                UpdateAlertFromUI(UIManager.AlertType.Inductance_Sec);
            }
            else if (textBox.Name.Equals(txtAlertC_Sec.Name))
            {
                UpdateAlertFromUI(UIManager.AlertType.Capacitance_Sec);
            }
        }

        /// <summary>
        /// Rebuilds the secondary multiplier list to fit the chosen type, then rebuilds that alert.
        /// Any combo box other than the capacitance type is treated as the inductance one.
        /// UpdateUiFromSettings and MenuItem_Click also call this directly with a null event
        /// argument.
        /// </summary>
        private void SecAlertType_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ComboBox comboBox = sender as ComboBox;
            if (comboBox != null && comboBox.SelectedValue != null)
            {
                string selectedType = comboBox.SelectedValue.ToString();
                ComboBox multiplierCombo;

                if (comboBox.Name.Equals(comboBoxTypeC_Sec.Name))
                {
                    multiplierCombo = comboBoxMultC_Sec;
                }
                else
                {
                    multiplierCombo = comboBoxMultL_Sec;
                }

                // The four resistance items are added in the order milli, unit, kilo, mega.
                // MenuItem_Click depends on this order when it picks secondary resistance
                // multipliers by index 0 to 3.
                if (selectedType.Equals("R"))
                {
                    // No item is selected after this list is refilled, so the alert rebuilt at the
                    // end passes only its enabled flag until a multiplier is chosen.
                    multiplierCombo.Items.Clear();
                    multiplierCombo.Items.Add(new ComboBoxItem() { Content = "mΩ", Tag = "0.001" });
                    multiplierCombo.Items.Add(new ComboBoxItem() { Content = "Ω", Tag = "1" });
                    multiplierCombo.Items.Add(new ComboBoxItem() { Content = "kΩ", Tag = "1000" });
                    multiplierCombo.Items.Add(new ComboBoxItem() { Content = "MΩ", Tag = "1000000" });
                }
                else if (selectedType.Equals("Q"))
                {
                    // Q and D have no unit, so a single "-" item with tag "1" is selected and the
                    // target equals the typed number. For any other type the list is left as it
                    // was.
                    multiplierCombo.Items.Clear();
                    multiplierCombo.Items.Add(new ComboBoxItem() { Content = "-", Tag = "1" });
                    multiplierCombo.SelectedIndex = 0;
                }
                else if (selectedType.Equals("D"))
                {
                    multiplierCombo.Items.Clear();
                    multiplierCombo.Items.Add(new ComboBoxItem() { Content = "-", Tag = "1" });
                    multiplierCombo.SelectedIndex = 0;
                }

                if (comboBox.Name.Equals(comboBoxTypeL_Sec.Name))
                {
                    UpdateAlertFromUI(UIManager.AlertType.Inductance_Sec);
                }
                else if (comboBox.Name.Equals(comboBoxTypeC_Sec.Name))
                {
                    UpdateAlertFromUI(UIManager.AlertType.Capacitance_Sec);
                }
            }
        }
        #endregion

        #region Connection
        /// <summary>
        /// The button text decides the action: "Connect" opens the selected entry, and any other
        /// text disconnects. Bluetooth entries are unpaired and then opened under the key
        /// "name;address", and other entries are opened as a port by address. A failed open
        /// restores the button. Disconnecting resets the recording controls, finishes the CSV file,
        /// unpairs Bluetooth entries and closes the port.
        /// </summary>
        private async void btnConnect_Click(object sender, RoutedEventArgs e)
        {
            // Nothing happens without a selected entry, so the button states below are never
            // changed for an empty list.
            if (cbxPortsMulti.SelectedItem == null) return;

            // Every press, connect or disconnect, first stops the LE scan and clears the connected
            // flag and label.
            comm.StopLEScan();
            comm.DeviceConnected = false;
            labelConnected.Visibility = Visibility.Hidden;

            string btnText = btnConnect.Content.ToString();
            ItemCombobox _selected = (ItemCombobox)cbxPortsMulti.SelectedItem;

            if (btnText == "Connect")
            {
                // The entry is flagged before the open is tried, and the flag is not cleared again
                // on failure here.
                _selected.IsConnected = true;
                btnConnect.Content = "Connecting";
                btnConnect.IsEnabled = false;
                btnRefreshPorts.IsEnabled = false;

                bool connectionResult = false;
                string labelConnectedText;

                if (_selected.IsBluethoot)
                {
                    // The label shows the last five characters of the upper-cased Bluetooth
                    // address, or the whole upper-cased address for a port.
                    labelConnectedText = _selected.Address.ToUpper().Substring(_selected.Address.Length - 5);
                    // Unpairing is awaited before the open starts, so the two calls never overlap.
                    await comm.UnPairing(_selected.Name + ";" + _selected.Address);
                    connectionResult = await comm.OpenBluetooth(_selected.Name + ";" + _selected.Address);
                }
                else
                {
                    labelConnectedText = _selected.Address.ToUpper();
                    connectionResult = comm.OpenPort(_selected.Address);
                }

                // On failure, connect and refresh are enabled again and "Connect" is restored, so
                // the next press retries.
                if (!connectionResult)
                {
                    comm.DeviceConnected = false;
                    btnConnect.Content = "Connect";
                    btnConnect.IsEnabled = true;
                    btnRefreshPorts.IsEnabled = true;
                    return;
                }

                // On success, this method sets the flag and label but leaves the button reading
                // "Connecting" and disabled.
                comm.DeviceConnected = true;
                labelConnected.Text = labelConnectedText;
                labelConnected.Visibility = Visibility.Visible;
            }
            else
            {
                // The recording controls are reset the same way as the stop branch of
                // RecordCommand_Execute, so a recording cannot stay open after the link is closed.
                btnConnect.Content = "Connect";
                btnConnect.IsEnabled = true;
                btnRefreshPorts.IsEnabled = true;
                btnRecord.Visibility = Visibility.Collapsed;

                csvmanger.Finish();
                lblRecordStatus.Text = "";
                btnRecord.Tag = "STOPPED";
                btnRecord.ToolTip = "Record (Ctrl + R)";
                (btnRecord.Content as Image).Source = (BitmapImage)FindResource("RecordStart");
                (btnPause.Content as Image).Source = (BitmapImage)FindResource("Pause");
                btnPause.Visibility = Visibility.Collapsed;

                // Bluetooth entries are unpaired before the port is closed.
                if (_selected.IsBluethoot) await comm.UnPairing(_selected.Name + ";" + _selected.Address);
                comm.ClosePort(false);
            }
        }

        /// <summary>
        /// Rebuilds the port list and clears the connected flag; it does not close an open port.
        /// </summary>
        private async void btnRefreshPorts_Click(object sender, RoutedEventArgs e)
        {
            await Refresh();
        }

        /// <summary>
        /// Toggles the unpair button, with the arrow glyph showing which state it is in.
        /// </summary>
        private void Label_Click(object sender, MouseButtonEventArgs e)
        {
            if (btnToUnpair.Visibility == Visibility.Hidden)
            {
                labelPairAndUnpair.Content = "<";
                btnToUnpair.Visibility = Visibility.Visible;
            }
            else
            {
                labelPairAndUnpair.Content = ">";
                btnToUnpair.Visibility = Visibility.Hidden;
            }
        }

        /// <summary>
        /// Marks the selected entry as connected whatever its type, then pairs only Bluetooth
        /// entries, using the same "name;address" key as btnConnect_Click.
        /// </summary>
        private async void btnToPair_Click(object sender, RoutedEventArgs e)
        {
            if (cbxPortsMulti.SelectedItem == null) return;

            ((ItemCombobox)cbxPortsMulti.SelectedItem).IsConnected = true;
            ItemCombobox _selected = (ItemCombobox)cbxPortsMulti.SelectedItem;

            if (_selected.IsBluethoot)
            {
                await comm.Pairing(_selected.Name + ";" + _selected.Address);
            }
        }

        /// <summary>
        /// Same flow as btnToPair_Click, but unpairs. Non-Bluetooth entries are flagged and left
        /// alone.
        /// </summary>
        private async void btn_ClickToUnPair_Click(object sender, RoutedEventArgs e)
        {
            if (cbxPortsMulti.SelectedItem == null) return;

            ((ItemCombobox)cbxPortsMulti.SelectedItem).IsConnected = true;
            ItemCombobox _selected = (ItemCombobox)cbxPortsMulti.SelectedItem;

            if (_selected.IsBluethoot)
            {
                await comm.UnPairing(_selected.Name + ";" + _selected.Address);
            }
        }
        #endregion

        #region Window events
        /// <summary>
        /// Settings are applied here and not in the constructor, once the controls and their items
        /// are loaded so the lookups by value, tag and content can find them.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            UpdateUiFromSettings(Settings.Default);
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            // RestoreBounds holds the normal-state position and size even while the window is
            // maximized or minimized, so the next start restores a usable window and applies the
            // maximized flag on top.
            Settings.Default.Form_Top = RestoreBounds.Top;
            Settings.Default.Form_Left = RestoreBounds.Left;
            Settings.Default.Form_Height = RestoreBounds.Height;
            Settings.Default.Form_Width = RestoreBounds.Width;
            Settings.Default.Form_Maximized = WindowState == WindowState.Maximized;

            // Settings are saved before the CSV file is finished and the port closed.
            SaveSettings();
            csvmanger.Finish();
            comm.ClosePort(false);
        }

        /// <summary>
        /// A click on the window background moves keyboard focus to the connect button, taking it
        /// away from any alert text box.
        /// </summary>
        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            btnConnect.Focus();
        }

        /// <summary>
        /// Checks the text the box would hold once e.Text is inserted at the caret, and cancels the
        /// input if it does not match. Digits with at most one dot pass: "12.5", ".5" and "" match,
        /// while "1.2.3" and "-1" do not.
        /// </summary>
        private void ValidateNumericTextInput(object sender, TextCompositionEventArgs e)
        {
            Regex regex = new Regex("^[.][0-9]+$|^[0-9]*[.]{0,1}[0-9]*$");
            e.Handled = !regex.IsMatch((sender as TextBox).Text.Insert((sender as TextBox).SelectionStart, e.Text));
        }

        /// <summary>
        /// Same check-before-insert as the numeric filter, allowing only letters, digits,
        /// underscore and hyphen. "run_01" passes, and typing a space or a dot is rejected.
        /// </summary>
        private void ValidateFilenameTextInput(object sender, TextCompositionEventArgs e)
        {
            TextBox textBox = sender as TextBox;
            if (textBox == null) return;

            Regex regex = new Regex("^[0-9a-zA-Z_\\-]*$");
            e.Handled = !regex.IsMatch(textBox.Text.Insert(textBox.SelectionStart, e.Text));
        }
        #endregion

        #region Tape and recording
        /// <summary>
        /// Clearing the tape goes through the manager, which holds the grid.
        /// </summary>
        private void btnClearTape_Click(object sender, RoutedEventArgs e)
        {
            uimanager.clearTape();
        }

        /// <summary>
        /// The label only changes when a folder is chosen. A cancelled dialog keeps the previous
        /// folder.
        /// </summary>
        private void btnSelectFolder_Click(object sender, RoutedEventArgs e)
        {
            CommonOpenFileDialog dialog = new CommonOpenFileDialog();
            dialog.Title = "Choose a folder for measurement output";
            dialog.IsFolderPicker = true;
            dialog.Multiselect = false;
            dialog.EnsurePathExists = true;
            dialog.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Personal);

            if (dialog.ShowDialog() == CommonFileDialogResult.Ok)
            {
                lblFolder.Content = dialog.FileName;
            }
        }

        /// <summary>
        /// Keeps the manager's timestamp flag and the visibility of the timestamp column in step
        /// with the box.
        /// </summary>
        private void checkBox_Click(object sender, RoutedEventArgs e)
        {
            bool addTimestamp = checkBox.IsChecked.GetValueOrDefault();
            uimanager.AddTimestamp = addTimestamp;
            gridTape.Columns[0].Visibility = addTimestamp ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// The pause button's Tag names its next action: "PAUSE" pauses the CSV writer and switches
        /// to "PLAY", and anything else resumes and switches back to "PAUSE".
        /// </summary>
        private void RecordPauseCommand_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            string state = btnPause.Tag.ToString();

            if (state == "PAUSE")
            {
                csvmanger.IsPaused = true;
                btnPause.Tag = "PLAY";
                (btnPause.Content as Image).Source = (BitmapImage)FindResource("Play");
                btnPause.ToolTip = "Resume (Ctrl + P)";
            }
            else
            {
                csvmanger.IsPaused = false;
                btnPause.Tag = "PAUSE";
                (btnPause.Content as Image).Source = (BitmapImage)FindResource("Pause");
                btnPause.ToolTip = "Pause (Ctrl + P)";
            }
        }

        /// <summary>
        /// The record button's Tag is "RECORDING" or "STOPPED". Pressing while recording finishes
        /// the file. Otherwise a file is created only when the connect button reads "Disconnect". A
        /// false result from Create leaves the stopped state.
        /// </summary>
        private void RecordCommand_Execute(object sender, ExecutedRoutedEventArgs e)
        {
            string state = btnRecord.Tag.ToString();

            if (state == "RECORDING")
            {
                csvmanger.Finish();
                btnRecord.Tag = "STOPPED";
                btnPause.Visibility = Visibility.Collapsed;
                (btnRecord.Content as Image).Source = (BitmapImage)FindResource("RecordStart");
                (btnPause.Content as Image).Source = (BitmapImage)FindResource("Pause");
                lblRecordStatus.Text = string.Empty;
                btnRecord.ToolTip = "Record (Ctrl + R)";
                btnPause.ToolTip = "Pause (Ctrl + P)";
            }
            else
            {
                string prefix = lblFilePrefix.Text;
                string folder = lblFolder.Content.ToString();
                bool created = false;

                // Without a connection, created stays false and the else branch below resets the
                // controls to stopped.
                if (btnConnect.Content.ToString() == "Disconnect")
                {
                    created = csvmanger.Create(folder, prefix);
                }

                // On success the status label shows only the file name of the new CSV, without its
                // folder.
                if (created)
                {
                    btnRecord.Tag = "RECORDING";
                    btnPause.Visibility = Visibility.Visible;
                    (btnRecord.Content as Image).Source = (BitmapImage)FindResource("RecordStop");
                    lblRecordStatus.Text = Path.GetFileName(csvmanger.Filename);
                    btnRecord.ToolTip = "Stop Recording (Ctrl + S)";
                    btnPause.ToolTip = "Pause (Ctrl + P)";
                }
                else
                {
                    btnRecord.Tag = "STOPPED";
                    btnPause.Visibility = Visibility.Collapsed;
                    (btnRecord.Content as Image).Source = (BitmapImage)FindResource("RecordStart");
                    lblRecordStatus.Text = string.Empty;
                    btnRecord.ToolTip = "Record (Ctrl + R)";
                    btnPause.ToolTip = "Pause (Ctrl + P)";
                }

                // Whether or not a file was created, the pause button returns to its "PAUSE" state
                // so the next pause press pauses.
                btnPause.Tag = "PAUSE";
                (btnPause.Content as Image).Source = (BitmapImage)FindResource("Pause");
            }
        }

        /// <summary>
        /// Copies the selected tape reading into the matching alert group as a new target. Primary
        /// mode "R", "C" or "L" picks the group. The reading's multiplier prefix picks the matching
        /// multiplier item, and the tolerance is set to the first entry. For C and L the secondary
        /// reading fills the secondary row too. Drop-all is cleared and the alerts are enabled and
        /// rebuilt. Readings of any other mode change nothing but the focus.
        /// </summary>
        private void MenuItem_Click(object sender, RoutedEventArgs e)
        {
            // Both checks return early when no row is selected or the row is not a tape item.
            if (gridTape.SelectedIndex == -1) return;

            tapeGridItem item = gridTape.SelectedItem as tapeGridItem;
            if (item == null) return;

            if (item.Raw.primary.mode == "R")
            {
                txtAlertR.Text = item.Raw.primary.measured_value;

                // A prefix with no matching branch leaves the current multiplier selected.
                if (item.Raw.primary.multiplier == "m") comboBoxMultR.SelectedItem = m;
                else if (item.Raw.primary.multiplier == "") comboBoxMultR.SelectedItem = r;
                else if (item.Raw.primary.multiplier == "k") comboBoxMultR.SelectedItem = k;
                else if (item.Raw.primary.multiplier == "M") comboBoxMultR.SelectedItem = M;

                // The first tolerance entry is selected for every group this handler fills.
                comboBoxTolerR.SelectedIndex = 0;
                checkBoxRDrop.IsChecked = false;
                uimanager.SetDropAll(UIManager.AlertType.Resistance, false);
                checkBoxRAlert.IsChecked = true;
                expanderR.IsExpanded = true;
                UpdateAlertFromUI(UIManager.AlertType.Resistance);
            }
            else if (item.Raw.primary.mode == "C")
            {
                txtAlertC.Text = item.Raw.primary.measured_value;

                if (item.Raw.primary.multiplier == "p") comboBoxMultC.SelectedItem = pF;
                else if (item.Raw.primary.multiplier == "n") comboBoxMultC.SelectedItem = nF;
                else if (item.Raw.primary.multiplier == "u" || item.Raw.primary.multiplier == "μ") comboBoxMultC.SelectedItem = uF;
                else if (item.Raw.primary.multiplier == "m") comboBoxMultC.SelectedItem = mF;
                else if (item.Raw.primary.multiplier == "") comboBoxMultC.SelectedItem = F;

                comboBoxTolerC.SelectedIndex = 0;
                comboBoxTolerC_Sec.SelectedIndex = 0;

                // The secondary type is set and its multiplier list rebuilt before the multiplier
                // index is chosen, because the items depend on the type.
                txtAlertC_Sec.Text = item.Raw.secondary.measured_value;
                comboBoxTypeC_Sec.SelectedValue = item.Raw.secondary.mode;
                SecAlertType_SelectionChanged(comboBoxTypeC_Sec, null);

                if (comboBoxTypeC_Sec.SelectedValue.Equals("R"))
                {
                    // Indexes 0 to 3 match the milli, unit, kilo and mega order that
                    // SecAlertType_SelectionChanged adds for "R". For "Q" the only item, "-", is
                    // selected, and for "D" the rebuild already selected it.
                    if (item.Raw.secondary.multiplier == "m") comboBoxMultC_Sec.SelectedIndex = 0;
                    else if (item.Raw.secondary.multiplier == "") comboBoxMultC_Sec.SelectedIndex = 1;
                    else if (item.Raw.secondary.multiplier == "k") comboBoxMultC_Sec.SelectedIndex = 2;
                    else if (item.Raw.secondary.multiplier == "M") comboBoxMultC_Sec.SelectedIndex = 3;
                }
                else if (comboBoxTypeC_Sec.SelectedValue.Equals("Q"))
                {
                    comboBoxMultC_Sec.SelectedIndex = 0;
                }

                // Drop-all is cleared and sent before both alerts are enabled, keeping drop-all
                // and alerts exclusive as in OnAlertType_Click.
                checkBoxCDrop.IsChecked = false;
                uimanager.SetDropAll(UIManager.AlertType.Capacitance, false);
                checkBoxCAlert.IsChecked = true;
                checkBoxCAlert_Sec.IsChecked = true;
                expanderC.IsExpanded = true;
                UpdateAlertFromUI(UIManager.AlertType.Capacitance);
                UpdateAlertFromUI(UIManager.AlertType.Capacitance_Sec);
            }
            else if (item.Raw.primary.mode == "L")
            {
                txtAlertL.Text = item.Raw.primary.measured_value;

                if (item.Raw.primary.multiplier == "n") comboBoxMultL.SelectedItem = nH;
                else if (item.Raw.primary.multiplier == "u" || item.Raw.primary.multiplier == "μ") comboBoxMultL.SelectedItem = uH;
                else if (item.Raw.primary.multiplier == "m") comboBoxMultL.SelectedItem = mH;
                else if (item.Raw.primary.multiplier == "") comboBoxMultL.SelectedItem = H;

                comboBoxTolerL.SelectedIndex = 0;
                comboBoxTolerL_Sec.SelectedIndex = 0;

                txtAlertL_Sec.Text = item.Raw.secondary.measured_value;
                comboBoxTypeL_Sec.SelectedValue = item.Raw.secondary.mode;
                SecAlertType_SelectionChanged(comboBoxTypeL_Sec, null);

                if (comboBoxTypeL_Sec.SelectedValue.Equals("R"))
                {
                    if (item.Raw.secondary.multiplier == "m") comboBoxMultL_Sec.SelectedIndex = 0;
                    else if (item.Raw.secondary.multiplier == "") comboBoxMultL_Sec.SelectedIndex = 1;
                    else if (item.Raw.secondary.multiplier == "k") comboBoxMultL_Sec.SelectedIndex = 2;
                    else if (item.Raw.secondary.multiplier == "M") comboBoxMultL_Sec.SelectedIndex = 3;
                }
                else if (comboBoxTypeL_Sec.SelectedValue.Equals("Q"))
                {
                    comboBoxMultL_Sec.SelectedIndex = 0;
                }

                checkBoxLDrop.IsChecked = false;
                uimanager.SetDropAll(UIManager.AlertType.Inductance, false);
                checkBoxLAlert.IsChecked = true;
                checkBoxLAlert_Sec.IsChecked = true;
                expanderL.IsExpanded = true;
                UpdateAlertFromUI(UIManager.AlertType.Inductance);
                UpdateAlertFromUI(UIManager.AlertType.Inductance_Sec);
            }

            // Focus moves back to the connect button, as a background click does.
            btnConnect.Focus();
        }
        #endregion

        #region Profiles
        /// <summary>
        /// The live UI is written into Settings.Default before it is serialized. A failed save is
        /// shown in a message.
        /// </summary>
        private void SaveAsCommand_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            CommonSaveFileDialog dialog = new CommonSaveFileDialog();
            dialog.Title = "Save profile as...";
            dialog.EnsurePathExists = true;
            dialog.EnsureValidNames = true;
            dialog.DefaultExtension = ".xml";
            dialog.Filters.Add(new CommonFileDialogFilter("ST Settings File", ".xml"));
            dialog.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Personal);

            if (dialog.ShowDialog() == CommonFileDialogResult.Ok)
            {
                string fileName = dialog.FileName;
                try
                {
                    UpdateSettingsFromUi();
                    cfgmanager.SaveAs(fileName, Settings.Default);
                }
                catch (Exception ex)
                {
                    MessageBox.Show("The profile could not be saved: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Reads a profile file chosen in a dialog and applies it to the UI. Read errors and UI
        /// errors are reported in a message box.
        /// </summary>
        private void OpenCommand_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            CommonOpenFileDialog dialog = new CommonOpenFileDialog();
            dialog.Title = "Open ST settings...";
            dialog.EnsureFileExists = true;
            dialog.EnsureValidNames = true;
            dialog.DefaultExtension = ".xml";
            dialog.Filters.Add(new CommonFileDialogFilter("ST Settings File", ".xml"));
            dialog.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Personal);

            if (dialog.ShowDialog() == CommonFileDialogResult.Ok)
            {
                string fileName = dialog.FileName;
                // The current UI is saved as the default settings first, so it is stored even if
                // the file turns out unreadable.
                SaveSettings();

                try
                {
                    Settings settings = cfgmanager.Read(fileName);
                    // The profile's own ApplyPresets is replaced by the current check state,
                    // because UpdateUiFromSettings writes it back into the check box.
                    settings.ApplyPresets = ckLoadPresets.IsChecked.GetValueOrDefault();
                    UpdateUiFromSettings(settings);

                    // Earlier queued presets are dropped on every load. With the box unchecked
                    // nothing is queued.
                    presets.Clear();
                    if (ckLoadPresets.IsChecked.GetValueOrDefault())
                    {
                        presets.Add(settings.Device_M);
                        presets.Add(settings.Device_F);
                        presets.Add(settings.Device_V);
                        presets.Add(settings.Device_S);

                        // When connected, the four commands go out at once. Otherwise they wait in
                        // the list for Comm_OnConnected, which also requires the Set Device tab to
                        // be visible; this immediate path does not check the tab.
                        if (comm.BlDeviceConnected || comm.IsConnected)
                        {
                            SetDevice(presets.ToArray());
                            presets.Clear();
                        }
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show("The profile could not be read: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Loads a stored profile from the profile folder by its list name plus ".xml". It follows
        /// the same steps as OpenCommand_Executed: save current settings, read, keep the check
        /// state, apply, queue or send presets. The double-click handler also calls it with a null
        /// event argument, which it never reads.
        /// </summary>
        private void LoadCommand_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            // The profile name is cleared first and set only after a successful read, so a failed
            // load leaves it empty.
            tbSelectedProfile.Text = string.Empty;

            if (lbProfiles.SelectedItem != null)
            {
                string profileName = (lbProfiles.SelectedItem as ListBoxItem).Content.ToString();
                string fileName = Path.Combine(cfgmanager.AppStoreProfileFolder, profileName + ".xml");
                SaveSettings();

                try
                {
                    Settings settings = cfgmanager.Read(fileName);
                    tbSelectedProfile.Text = profileName;
                    settings.ApplyPresets = ckLoadPresets.IsChecked.GetValueOrDefault();
                    UpdateUiFromSettings(settings);

                    presets.Clear();
                    if (ckLoadPresets.IsChecked.GetValueOrDefault())
                    {
                        presets.Add(settings.Device_M);
                        presets.Add(settings.Device_F);
                        presets.Add(settings.Device_V);
                        presets.Add(settings.Device_S);

                        if (comm.BlDeviceConnected || comm.IsConnected)
                        {
                            SetDevice(presets.ToArray());
                            presets.Clear();
                        }
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show("The profile could not be read: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// The file is deleted only if it exists, but the list entry is removed either way, so
        /// entries without a file can still be cleared.
        /// </summary>
        private void DeleteCommand_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            tbSelectedProfile.Text = string.Empty;

            if (lbProfiles.SelectedItem != null)
            {
                string profileName = (lbProfiles.SelectedItem as ListBoxItem).Content.ToString();
                string fileName = Path.Combine(cfgmanager.AppStoreProfileFolder, profileName + ".xml");

                if (File.Exists(fileName))
                {
                    File.Delete(fileName);
                }

                // The selected-profile text was already cleared, so a later SaveCommand falls back
                // to whatever item is selected next.
                profiles.Remove(lbProfiles.SelectedItem as ListBoxItem);
            }
        }

        /// <summary>
        /// Saves the current UI as a named profile in the profile folder. The name comes from the
        /// text box, or from the selected list item when the box is blank. A name that is still
        /// blank or whitespace saves nothing.
        /// </summary>
        private void SaveCommand_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            string profileName = tbSelectedProfile.Text;

            if (string.IsNullOrWhiteSpace(profileName))
            {
                if (lbProfiles.SelectedItem != null)
                {
                    profileName = (lbProfiles.SelectedItem as ListBoxItem).Content.ToString();
                    tbSelectedProfile.Text = profileName;
                }
            }

            if (string.IsNullOrWhiteSpace(profileName)) return;

            string fileName = Path.Combine(cfgmanager.AppStoreProfileFolder, profileName + ".xml");

            // A list entry is added and selected only when no file of that name exists yet, so
            // saving over an existing profile adds no duplicate.
            if (!File.Exists(fileName))
            {
                ListBoxItem newItem = new ListBoxItem() { Content = profileName };
                profiles.Add(newItem);
                lbProfiles.SelectedItem = newItem;
            }

            // Settings.Default is updated from the UI first and written to the profile file, but
            // not saved as the default settings here.
            UpdateSettingsFromUi();
            cfgmanager.SaveAs(fileName, Settings.Default);
        }

        /// <summary>
        /// Double-clicking a profile loads it like the Load command.
        /// </summary>
        private void lbProfiles_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            LoadCommand_Executed(sender, null);
        }
        #endregion

        #region Device set-up
        /// <summary>
        /// A string parameter is sent as one command and a string array as several. Other parameter
        /// types are ignored. Without any connection only the status text is set.
        /// </summary>
        private void SetDeviceCommand_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            if (!comm.BlDeviceConnected && !comm.IsConnected)
            {
                DeviceStatusBarText = "Please connect to SmartTweezers!";
            }
            else if (e.Parameter is string)
            {
                SetDevice(new string[] { e.Parameter as string });
            }
            else if (e.Parameter is string[])
            {
                SetDevice(e.Parameter as string[]);
            }
        }

        /// <summary>
        /// Sends the commands in the background and returns at once. Bluetooth is used when its
        /// flag is set, even if the serial flag is set too. Each command that is neither empty nor
        /// "-" is written with ";" appended, followed by a 200 ms pause. Four presets with two "-"
        /// entries send two writes and take about 400 ms.
        /// </summary>
        private void SetDevice(string[] commands)
        {
            // Checked again here because the profile and OnConnected paths call this method
            // directly.
            if (!comm.BlDeviceConnected && !comm.IsConnected) return;

            if (comm.BlDeviceConnected)
            {
                Task.Factory.StartNew(() =>
                {
                    foreach (string command in commands)
                    {
                        if (!string.IsNullOrEmpty(command) && !command.Equals("-"))
                        {
                            comm.WriteDataBL(command + ";");
                            Thread.Sleep(200);
                        }
                    }
                });
            }
            else
            {
                Task.Factory.StartNew(() =>
                {
                    foreach (string command in commands)
                    {
                        if (!string.IsNullOrEmpty(command) && !command.Equals("-"))
                        {
                            comm.WriteData(command + ";");
                            Thread.Sleep(200);
                        }
                    }
                });
            }
        }

        /// <summary>
        /// A master box copies its IsChecked value, including an indeterminate null, to all seven
        /// device option boxes.
        /// </summary>
        private void CheckBox_Click_1(object sender, RoutedEventArgs e)
        {
            CheckBox source = e.Source as CheckBox;
            if (source != null)
            {
                ckDeviceDisplay.IsChecked = ckDeviceHold.IsChecked = ckDeviceMode.IsChecked = ckDevicePeriod.IsChecked =
                    ckDeviceSecParameter.IsChecked = ckDeviceTestFrequency.IsChecked = ckDeviceTestSignal.IsChecked = source.IsChecked;
            }
        }

        /// <summary>
        /// Shows or hides the Set Device tab and updates Settings.Default right away. It is
        /// persisted on the next SaveSettings.
        /// </summary>
        private void cbShowSetDevice_Click(object sender, RoutedEventArgs e)
        {
            if (cbShowSetDevice.IsChecked.GetValueOrDefault())
            {
                tbSetDevice.Visibility = Visibility.Visible;
            }
            else
            {
                tbSetDevice.Visibility = Visibility.Collapsed;
            }
            Settings.Default.ShowSetDevice = cbShowSetDevice.IsChecked.GetValueOrDefault();
        }

        /// <summary>
        /// Only the setting changes here; no control is updated.
        /// </summary>
        private void cbDontLook_Click(object sender, RoutedEventArgs e)
        {
            Settings.Default.DontLook = cbDontLook.IsChecked.GetValueOrDefault();
        }

        /// <summary>
        /// Shows or hides the trace tab the same way as the Set Device tab.
        /// </summary>
        private void cbShowTraceExchange_Click(object sender, RoutedEventArgs e)
        {
            if (cbShowTraceExchange.IsChecked.GetValueOrDefault())
            {
                tbTraceExchange.Visibility = Visibility.Visible;
            }
            else
            {
                tbTraceExchange.Visibility = Visibility.Collapsed;
            }
            Settings.Default.ShowTraceExchange = cbShowTraceExchange.IsChecked.GetValueOrDefault();
        }
        #endregion
    }
}
