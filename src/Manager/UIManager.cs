/*
 * Shows readings from a resistance, capacitance and inductance meter in a WPF window and keeps the
 * window's connection controls up to date. The window's controls are handed in through the
 * properties. After that, DisplayMeasured turns each ReceivedData into label text, a background
 * tint, a row in a history grid and a CSV record. Every control change goes through the control's
 * Dispatcher.Invoke, which blocks until the UI thread has run it, so the public methods can be
 * called from other threads. Tolerance alerts are set through UpdateAlert, SetAlert, DiableAlert
 * and SetDropAll and kept in a fixed array that DisplayMeasured reads. Connection state reaches
 * the window through SetStatus and the port list methods.
 */
using Microsoft.WindowsAPICodePack.Dialogs;
using SmartTweezers_BT_Util.Data;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace SmartTweezers_BT_Util.Manager
{
    public class UIManager
    {
        private RichTextBox _displayWindow;
        private Label _primaryWindow;
        private Label _secondaryWindow;
        private Label _freqWindow;
        private Label _signalWindow;
        private Label _modeWindow;
        private Label _toleranceWindow;
        private Label _nullWindow;
        private Label _CSVFolder;
        private DataGrid _tapeGrid;
        /// <summary>
        /// History shown in the tape grid, newest first. addToTape caps it and refreshTape hands
        /// the grid a copy of it.
        /// </summary>
        private LinkedList<tapeGridItem> tapeGridSource = new LinkedList<tapeGridItem>();
        private Label _shortStatusWindow;
        private System.Windows.Controls.Image _statusImage;
        private Window _mainWindow;
        private Button _connectButton;
        private ComboBox _portsCombo;
        private ListBox _portsComboMulti;
        /// <summary>
        /// Holds one entry for each AlertType, and all start disabled. The lookups below use Single
        /// or SingleOrDefault by type, so each type must stay here exactly once. The primary types
        /// come before the secondary ones, and DisplayMeasured relies on that order.
        /// </summary>
        private readonly Alert[] _alerts = new Alert[] {
            new Alert { Type = AlertType.Resistance,  IsEnabled = false},
            new Alert { Type = AlertType.Capacitance, IsEnabled = false},
            new Alert { Type = AlertType.Inductance,  IsEnabled = false},
            new Alert { Type = AlertType.Inductance_Sec, IsEnabled = false},
            new Alert { Type = AlertType.Capacitance_Sec, IsEnabled = false}
        };
        /// <summary>
        /// These brushes share a low alpha of 26 out of 255, so the labels get only a faint grey,
        /// green or red tint.
        /// </summary>
        Brush NormalBackgroundBrush = new SolidColorBrush(Color.FromArgb(26, 0, 0, 0));
        Brush InToleranceBackgroundBrush = new SolidColorBrush(Color.FromArgb(26, 0, 255, 0));
        Brush OutToleranceBackgroundBrush = new SolidColorBrush(Color.FromArgb(26, 255, 0, 0));

        public enum AlertType
        {
            Resistance = 0,
            Capacitance,
            Inductance,
            Inductance_Sec,
            Capacitance_Sec
        }

        /// <summary>
        /// Holds one tolerance check: a nominal Value in base units with a percent Tolerance, and
        /// the setting as entered split into Raw strings, which are copied onto every reading the
        /// check applies to.
        /// </summary>
        private class Alert
        {
            public AlertType Type { get; set; }
            public decimal Value { get; set; }
            public decimal Tolerance { get; set; }
            private bool isEnabled = false;
            private bool dropAll = false;
            /// <summary>
            /// For example, Value 100 with Tolerance 5 gives MinValue 95 and MaxValue 105. Both
            /// bounds count as inside the range.
            /// </summary>
            public decimal MinValue => Value - Value * Tolerance / 100.0m;
            public decimal MaxValue => Value + Value * Tolerance / 100.0m;
            public string Raw { get; set; }
            public string RawType { get; set; }
            public string RawValue { get; set; }
            public string RawMultiplier { get; set; }
            public string RawTolerance { get; set; }

            /// <summary>
            /// IsEnabled and DropAll exclude each other. Turning one on clears the other, while
            /// turning one off leaves the other as it is.
            /// </summary>
            public bool IsEnabled
            {
                get => isEnabled;
                set
                {
                    if (value) dropAll = false;
                    isEnabled = value;
                }
            }

            public bool DropAll
            {
                get => dropAll;
                set
                {
                    if (value) isEnabled = false;
                    dropAll = value;
                }
            }
        }
        public RichTextBox DisplayWindow
        {
            get => _displayWindow;
            set => _displayWindow = value;
        }

        public Window MainWindow { 
            get => _mainWindow; 
            set => _mainWindow = value; 
        }
        public Label PrimaryWindow
        {
            get => _primaryWindow;
            set => _primaryWindow = value;
        }
        public Label SecondaryWindow
        {
            get => _secondaryWindow;
            set => _secondaryWindow = value;
        }
        public Label FreqWindow
        {
            get => _freqWindow;
            set => _freqWindow = value;
        }
        public Label SignalWindow
        {
            get => _signalWindow;
            set => _signalWindow = value;
        }
        public Label ModeWindow
        {
            get => _modeWindow;
            set => _modeWindow = value;
        }
        public Label ToleranceWindow
        {
            get => _toleranceWindow;
            set => _toleranceWindow = value;
        }
        public Label NullWindow
        {
            get => _nullWindow;
            set => _nullWindow = value;
        }

        /// <summary>
        /// Setting the grid also binds it to the history list, so this must be assigned before any
        /// reading is added.
        /// </summary>
        public DataGrid TapeGrid
        {
            get => _tapeGrid;
            set
            {
                _tapeGrid = value;
                _tapeGrid.ItemsSource = tapeGridSource;
            }
        }
        public Label ShortStatusWindow
        {
            get => _shortStatusWindow;
            set => _shortStatusWindow = value;
        }
        public System.Windows.Controls.Image StatusImage
        {
            get => _statusImage;
            set => _statusImage = value;
        }
        public Button ConnectButton
        {
            get => _connectButton;
            set => _connectButton = value;
        }
        public ComboBox PortsCombo
        {
            get => _portsCombo;
            set => _portsCombo = value;
        }
        public ListBox PortsComboMulti
        {
            get => _portsComboMulti;
            set => _portsComboMulti = value;
        }

        public Label CSVFolder
        {
            get => _CSVFolder;
            set => _CSVFolder = value;
        }
        /// <summary>
        /// Counts Searching updates since the last Connected or Disconnected state, and SetStatus
        /// uses it to make the status icon blink.
        /// </summary>
        private int connectTryCount = 0;
        public TextBlock RecordingStatus { get; set; }
        public TextBlock lblConnected { get; set; }
        public TextBlock labelLoader {  get; set; }
        public CsvFileManager CsvManager { get; set; }
        public bool AddTimestamp { get; set; }
        public MediaElement AudioCue { get; set; }
        public CheckBox cbAudioCue { get; set; }
        public Button btnConnect { get; set; }
        public Button btnRefreshPorts { get; set; }
        public Button btnRecord { get; set; }
        /// <summary>
        /// Appends the message as one line to the log box and scrolls to the end. The message type
        /// is not used in the output.
        /// </summary>
        public void LogMessage(CommunicationManager.MessageType type, string msg)
        {
            _displayWindow.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(
                delegate ()
                {
                    _displayWindow.AppendText(msg);
                    _displayWindow.AppendText("\n");
                    _displayWindow.ScrollToEnd();
                }));
        }

        public void SetShortStatus(string msg)
        {
            _shortStatusWindow.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(
                delegate ()
                {
                    _shortStatusWindow.Content = msg;
                }));
        }

        /// <summary>
        /// Checks one reading against the enabled alerts and shows it on the labels. Unless a
        /// drop-all alert matches, the reading then goes onto the tape and into the CSV file. The
        /// reading is changed in place: alert fields, marks and the tolerance may be filled in
        /// before it reaches CsvManager.
        /// </summary>
        public void DisplayMeasured(ReceivedData data)
        {
            var tapeItem = new tapeGridItem { Raw = data };
            Brush selectedBrush = NormalBackgroundBrush;
            bool drop = false;
            bool hasAlert = false;
            bool hasAlert_Sec = false;
            string toleranceCalc = "";
            string toleranceCalc_Sec = "";
            try
            {
                // The meter sends dotted values, so they are parsed in the invariant culture. If
                // parsing fails, or anything else in this block throws, the catch below skips the
                // rest of the check. The reading is then shown with whatever colour and marks had
                // been set by that point.
                decimal value = decimal.Parse(data.primary.measured_value, CultureInfo.InvariantCulture);
                decimal multiplier = STMultiplierToDecimal(data.primary.multiplier);
                decimal convertedValue = value * multiplier;
                bool value1IsInTheRange = true;
                bool value2IsInTheRange = true;
                foreach (var alert in _alerts)
                {
                    if (alert.IsEnabled)
                    {
                        // Finds the primary alert whose type matches the primary mode letter R, C
                        // or L. At most one primary alert can match a reading, since each type
                        // appears once.
                        if ((data.primary.mode.Equals("R") && alert.Type == AlertType.Resistance) |
                            (data.primary.mode.Equals("C") && alert.Type == AlertType.Capacitance) |
                            (data.primary.mode.Equals("L") && alert.Type == AlertType.Inductance))
                        {
                            hasAlert = true;
                            // Shows deviation from the nominal value as a percent, rounded to one
                            // decimal and capped at 99.99. For example, nominal 100 and measured
                            // 103.27 give "3.3", and measured 250 gives 99.99. A zero nominal
                            // value gives 99.99 and avoids a division by zero.
                            if (alert.Value == 0) toleranceCalc = "99.99";
                            else toleranceCalc = Math.Min(99.99m, Math.Round(Math.Abs(convertedValue - alert.Value) / alert.Value * 100, 1)).ToString(CultureInfo.InvariantCulture);
                            if (convertedValue < alert.MinValue || convertedValue > alert.MaxValue)
                            {
                                value1IsInTheRange = false;
                            }
                            data.AlertRaw = alert.Raw;
                            data.AlertType = alert.RawType;
                            data.AlertValue = alert.RawValue;
                            data.AlertMultiplier = alert.RawMultiplier;
                            data.AlertTolerance = alert.RawTolerance;
                        }
                        else
                        if ((alert.RawType != null) && (
                            (data.primary.mode.Equals("L") && data.secondary.mode.Equals("R") && alert.RawType.Equals("R") && alert.Type == AlertType.Inductance_Sec) ||
                            (data.primary.mode.Equals("C") && data.secondary.mode.Equals("R") && alert.RawType.Equals("R") && alert.Type == AlertType.Capacitance_Sec) ||
                            (data.secondary.mode.Equals("Q") && alert.RawType.Equals("Q") && alert.Type == AlertType.Inductance_Sec) ||
                            (data.secondary.mode.Equals("D") && alert.RawType.Equals("D") && alert.Type == AlertType.Capacitance_Sec))
                        )
                        {
                            // Secondary alerts check the secondary value, a series resistance with
                            // L or C, or Q or D. They reuse the variables value, multiplier and
                            // convertedValue, which only works because every primary alert comes
                            // earlier in the array and has already used the primary value.
                            hasAlert_Sec = true;
                            // The secondary value is parsed only once a secondary alert matches,
                            // so a missing or malformed secondary value only stops the check when
                            // such an alert is enabled.
                            value = decimal.Parse(data.secondary.measured_value, CultureInfo.InvariantCulture);
                            multiplier = STMultiplierToDecimal(data.secondary.multiplier);
                            convertedValue = value * multiplier;
                            if (alert.Value == 0) toleranceCalc_Sec = "99.99";
                            else toleranceCalc_Sec = Math.Min(99.99m, Math.Round(Math.Abs(convertedValue - alert.Value) / alert.Value * 100, 1)).ToString(CultureInfo.InvariantCulture);
                            if (convertedValue < alert.MinValue || convertedValue > alert.MaxValue)
                            {
                                value2IsInTheRange = false;
                            }
                            data.AlertRaw_Sec = alert.Raw;
                            data.AlertType_Sec = alert.RawType;
                            data.AlertValue_Sec = alert.RawValue;
                            data.AlertMultiplier_Sec = alert.RawMultiplier;
                            data.AlertTolerance_Sec = alert.RawTolerance;
                        }
                    }
                    // Drop-all is checked whether or not the alert is enabled, and it matches only
                    // on the primary mode. A dropped reading still updates the labels below but is
                    // neither put on the tape nor written to the CSV file.
                    if (alert.DropAll)
                    {
                        if ((data.primary.mode == "R" && alert.Type == AlertType.Resistance) |
                            (data.primary.mode == "C" && alert.Type == AlertType.Capacitance) |
                            (data.primary.mode == "L" && alert.Type == AlertType.Inductance)
                        )
                        {
                            drop = true;
                        }
                    }
                }

                // The overall result needs every alert that applied to pass. If only one of the
                // primary or secondary checks applied, that check alone decides it.
                if (hasAlert || hasAlert_Sec)
                {
                    bool res = false;
                    if (hasAlert && hasAlert_Sec)
                    {
                        res = value1IsInTheRange && value2IsInTheRange;
                    }
                    else if (hasAlert && !hasAlert_Sec)
                    {
                        res = value1IsInTheRange;
                    }
                    else if (!hasAlert && hasAlert_Sec)
                    {
                        res = value2IsInTheRange;
                    }
                    // The tint and MarkBase show the overall result, while Mark and MarkSec show
                    // each check on its own.
                    selectedBrush = res ? InToleranceBackgroundBrush : OutToleranceBackgroundBrush;
                    tapeItem.MarkBase = res ? "PASS" : "FAIL";
                    if (hasAlert)
                        tapeItem.Mark = value1IsInTheRange ? "PASS" : "FAIL";
                    if (hasAlert_Sec)
                        tapeItem.MarkSec = hasAlert_Sec && value2IsInTheRange ? "PASS" : "FAIL";
                    if (hasAlert)
                        data.Mark = value1IsInTheRange;
                    if (hasAlert_Sec)
                        data.MarkSec = value2IsInTheRange;
                    // On a failure the cue is rewound to the start and played again, so
                    // back-to-back failures each sound in full rather than being lost while the
                    // cue is still playing.
                    if (!res)
                    {
                        _modeWindow.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(
                            delegate ()
                            {
                                if (cbAudioCue.IsChecked == true)
                                {
                                    AudioCue.Stop();
                                    AudioCue.Position = TimeSpan.Zero;
                                    AudioCue.Play();
                                }
                            }));
                    }
                    
                }
            }
            catch { }
             
            // Builds the primary text: mode, then the null text or a space, a space, and value,
            // prefix and unit. For example, mode "R", no null text, "10.05", "k" and unit "Ohm"
            // give "R  10.05kOhm".
            var text = $"{data.primary.mode}" +
                $"{(data.nullmode.text_parameter == "" ? " " : data.nullmode.text_parameter)}" +
                $" {data.primary.measured_value}{data.primary.multiplier}{data.primary.unit}";
            tapeItem.Primary = text;
            labelInvoker(_primaryWindow, text, selectedBrush);
            // Leaves the secondary label blank when the meter sent no secondary value.
            if (data.secondary.measured_value.Length > 0)
                text = $"{data.secondary.mode}" +
                    $"={data.secondary.measured_value}{data.secondary.multiplier}{data.secondary.unit}";
            else text = "";
            tapeItem.Secondary = text;
            labelInvoker(_secondaryWindow, text, selectedBrush);
            text = $"{data.freq.measured_value}{data.freq.multiplier}{data.freq.unit}";
            tapeItem.Freq = text;
            labelInvoker(_freqWindow, text, selectedBrush);
            text = $"{data.signal.measured_value}Volt";
            tapeItem.Signal = text;
            labelInvoker(_signalWindow, text, selectedBrush);
            // Mode "S" means series, and anything else, including an empty value, shows as
            // parallel.
            if (data.mode.text_parameter == "S")
                text = "SER";
            else
                text = "PAR";
            tapeItem.Mode = text;
            _modeWindow.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(
                delegate ()
                    {
                        // The mode label must hold an Image as its content. Its picture is swapped
                        // between the two window resources, and the label takes the same tint as
                        // the others.
                        var resourceKey = data.mode.text_parameter == "S" ? "mode_ser":"mode_par";
                        (_modeWindow.Content as System.Windows.Controls.Image).Source = (BitmapImage)_mainWindow.FindResource(resourceKey);
                        _modeWindow.Background = selectedBrush;
                    }));
            // When the meter sent no tolerance but a primary alert applied, the computed deviation
            // is written back into the reading, so it appears on the label, the tape and the CSV
            // record.
            if (data.tolerance.measured_value == "")
            {
                if (hasAlert)
                {
                    data.tolerance.measured_value = toleranceCalc;
                }
            }
            // The percent sign is added only when there is a value, so a blank tolerance shows as
            // an empty label.
            text = String.IsNullOrWhiteSpace(data.tolerance.measured_value ) ? "" : $"{data.tolerance.measured_value}%";
            tapeItem.Tolerance = text;
            labelInvoker(_toleranceWindow, text, selectedBrush);
            // The null label is cleared but still tinted, so every reading label shares one
            // colour.
            labelInvoker(_nullWindow, "", selectedBrush);
            tapeItem.Timestamp = data.Timestamp;
            // The secondary deviation has no label of its own. It is shown only in the tape column
            // and stored on the reading.
            if (hasAlert_Sec && !String.IsNullOrWhiteSpace(toleranceCalc_Sec))
                tapeItem.ToleranceSec = $"{toleranceCalc_Sec}%";
            if (hasAlert_Sec)
            {
                data.AlertTolerance_Sec_Calc = toleranceCalc_Sec;
            }
            // The tape row and the CSV record are written together, so a dropped reading is
            // missing from both.
            if (!drop)
            {
                addToTape(tapeItem);
                CsvManager.AddMeasurment(data, AddTimestamp);
            }
        }

        /// <summary>
        /// Sets the text and, when a brush is given, the background of a label on its UI thread. A
        /// null brush keeps the current background.
        /// </summary>
        private void labelInvoker(Label ctrl, string msg, Brush backgroundBrush = null)
        {
            ctrl.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(
                delegate ()
                {
                    if (backgroundBrush != null) ctrl.Background = backgroundBrush;
                    ctrl.Content = msg;
                }));
        }

        private void addToTape(tapeGridItem item)
        {
            // Trims the list before adding, so the list holds at most 257 items: at 257 one is
            // removed and the new one brings it back to 257.
            while (tapeGridSource.Count > 256)
            {
                tapeGridSource.RemoveLast();
            }
            tapeGridSource.AddFirst(item);
            refreshTape(tapeGridSource.ToList());
        }

        public void clearTape()
        {
            tapeGridSource.Clear();
            refreshTape(tapeGridSource.ToList());
        }

        /// <summary>
        /// Gets a copied list, so the grid's bound items do not change as later readings are added
        /// to the history list.
        /// </summary>
        private void refreshTape(List<tapeGridItem> tapeGridSource)
        {
            _tapeGrid.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(
                delegate ()
                {
                    try
                    {
                        // Rebinding swaps the grid's items, which would disturb a selection, cell
                        // or context menu in use. The update is therefore skipped while any of
                        // these has focus. The next refresh brings in all skipped rows, since it
                        // passes the full list.
                        var focusedControl = FocusManager.GetFocusedElement(this.MainWindow) as DependencyObject;
                        Debug.WriteLine(focusedControl);
                        // A skipped refresh is not retried: the grid stays behind until another
                        // reading arrives or the tape is cleared.
                        if ((focusedControl != _tapeGrid) && (!(focusedControl is DataGridCell)) && (_tapeGrid.ContextMenu != focusedControl))
                        {
                            _tapeGrid.ItemsSource = tapeGridSource;
                            _tapeGrid.Items.Refresh();
                        }
                    }
                    catch { }
                }));
        }

        /// <summary>
        /// Opens a folder picker that starts in the user's Documents folder. A failure to open it
        /// is reported in a message box rather than thrown.
        /// </summary>
        public void selectFolder()
        {
            try
            {
                var dialog1 = new CommonOpenFileDialog();
                dialog1.Title = "Open a folder for measurement output";
                dialog1.IsFolderPicker = true;
                dialog1.Multiselect = false;
                dialog1.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
                CommonFileDialogResult result = dialog1.ShowDialog();
                if (result == CommonFileDialogResult.Ok)
                {
                    string foldername = dialog1.FileName;
                }
            }
            catch (Exception e1)
            {
                MessageBox.Show("Import failed because " + e1.Message + " , please try again later.");
            }
        }

        /// <summary>
        /// Replaces every setting of the alert for this type, including the Raw strings that
        /// DisplayMeasured copies onto matching readings. Enabling the alert here also clears its
        /// drop-all flag through the IsEnabled setter.
        /// </summary>
        public void UpdateAlert(AlertType type, decimal value, decimal tolerance, 
            bool isEnabled, string raw, string rawType, string rawValue, string rawMultiplier, string rawTolerance)
        {
            // Every AlertType has exactly one entry in the array, so this always finds an alert.
            Alert res =  _alerts.Where(x => x.Type == type).SingleOrDefault();
            res.Value = value;
            res.Tolerance = tolerance;
            res.IsEnabled = isEnabled;
            res.Raw = raw;
            res.RawType = rawType;
            res.RawValue = rawValue;
            res.RawMultiplier = rawMultiplier;
            res.RawTolerance = rawTolerance;
        }

        /// <summary>
        /// Turns an alert on or off and keeps its value, tolerance and Raw strings, so turning it
        /// back on restores the same check.
        /// </summary>
        public void UpdateAlert(AlertType type, bool isEnabled)
        {
            Alert res = _alerts.Where(x => x.Type == type).SingleOrDefault();
            res.IsEnabled = isEnabled;
        }
        /// <summary>
        /// Sets the nominal value and tolerance and enables the alert. The Raw strings stay as they
        /// were.
        /// </summary>
        public void SetAlert(AlertType type, decimal value, decimal tolerance)
        {
            Alert res = _alerts.Where(x => x.Type == type).Single();
            res.Value = value;
            res.Tolerance = tolerance;
            res.IsEnabled = true;
        }

        /// <summary>
        /// Turns the alert off but keeps its settings. Its drop-all flag is left unchanged.
        /// </summary>
        public void DiableAlert(AlertType type)
        {
            Alert res = _alerts.Where(x => x.Type == type).Single();
            res.IsEnabled = false;
        }

        /// <summary>
        /// Turning drop-all on disables the alert, so readings in that mode are dropped without
        /// being checked. Turning it off leaves the alert disabled.
        /// </summary>
        public void SetDropAll(AlertType type, bool state)
        {
            Alert res = _alerts.Where(x => x.Type == type).Single();
            res.DropAll = state;
        }

        /// <summary>
        /// Shows the given ports in the single-select combo and selects the connected one. For
        /// example, with ports at indexes 0 to 2 and only index 1 connected, index 1 is selected.
        /// </summary>
        public void FillPortsCombo(List<ItemCombobox> ports)
        {
            // Defaults to the first entry when no port is connected. If several are connected, the
            // last one wins.
            int i = 0;
            for (int j = 0; j < ports.Count; j++)
            {
                ItemCombobox item = ports[j];
                if (item.IsConnected) 
                {
                    i = j; 
                }
            }

            _primaryWindow.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(
                delegate ()
                {
                    _portsCombo.ItemsSource = ports;
                    _portsCombo.SelectedIndex = i;
                }));

        }

        /// <summary>
        /// Adds one port to the multi-port list unless an entry with the same address, ignoring
        /// case, is already there.
        /// </summary>
        public void AddPortsCombo(ItemCombobox port)
        {
            _primaryWindow.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(
                delegate ()
                {
                    foreach (ItemCombobox item in _portsComboMulti.Items)
                    {
                        // The return leaves only the UI delegate, so a duplicate is skipped
                        // without changing the selection.
                        if (item.Address.ToLower() == port.Address.ToLower()) return;
                    }
                    // A connected port takes the selection. Otherwise the first entry is selected,
                    // but only when nothing is selected yet, so an earlier choice is kept.
                    int j = _portsComboMulti.Items.Add(port);
                    if ((j >= 0) && port.IsConnected) _portsComboMulti.SelectedIndex = j;
                    else
                    {
                        if ((_portsComboMulti.Items.Count > 0) && (_portsComboMulti.SelectedIndex < 0))
                            _portsComboMulti.SelectedIndex = 0;
                    }
                }));
        }

        /// <summary>
        /// While ports are being enumerated the loader is shown and Connect and Refresh are
        /// disabled. Passing true hides the loader and enables both buttons again.
        /// </summary>
        public void PortsEnumarationButtonsEnabled(bool isEnabled)
        {
            _primaryWindow.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(
                delegate ()
                {
                    if (isEnabled)
                    {
                        labelLoader.Visibility = Visibility.Hidden;
                        btnConnect.IsEnabled = true;
                        btnRefreshPorts.IsEnabled = true;
                    }
                    else
                    {
                        labelLoader.Visibility = Visibility.Visible;
                        btnConnect.IsEnabled = false;
                        btnRefreshPorts.IsEnabled = false;
                    }
                }));

        }

        /// <summary>
        /// Empties the multi-port list so it can be filled again through AddPortsCombo.
        /// </summary>
        public void ClearPortsCombo()
        {
            _primaryWindow.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(
                delegate ()
                {
                    _portsComboMulti.Items.Clear();
                }));
        }

        private void ResetMeasured()
        {
            _primaryWindow.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(
                delegate ()
                {
                    _primaryWindow.Content = "";
                }));

        }

        /// <summary>
        /// Updates the connect button, the refresh and record buttons, and the status icon, all
        /// taken from resources of the main window. The record button is shown only while
        /// connected, and refreshing ports is blocked while a connection is up.
        /// </summary>
        public void SetStatus(CommunicationManager.StatusType status)
        {
            switch (status)
            {
                case CommunicationManager.StatusType.Disconnected:
                    connectTryCount = 0;
                    _statusImage.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(
                        delegate ()
                        {
                            btnConnect.Content = "Connect";
                            btnConnect.IsEnabled = true;
                            btnRefreshPorts.IsEnabled = true;
                            btnRecord.Visibility = Visibility.Hidden;
                            _statusImage.Source = (BitmapImage)_mainWindow.FindResource("bt_bw");
                        }));
                    break;
                case CommunicationManager.StatusType.Connected:
                    connectTryCount = 0;
                    _statusImage.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(
                        delegate ()
                        {
                            btnConnect.Content = "Disconnect";
                            btnConnect.IsEnabled = true;
                            btnRefreshPorts.IsEnabled = false;
                            btnRecord.Visibility = Visibility.Visible;
                            _statusImage.Source = (BitmapImage)_mainWindow.FindResource("bt_blue");
                        }));
                    break;
                case CommunicationManager.StatusType.Searching:
                    // The count is raised before the UI update and reset by the other states. The
                    // first Searching update after a reset shows the blue icon, the second the
                    // grey one, and so on, so the icon blinks while searching.
                    connectTryCount++;
                    _statusImage.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(
                        delegate ()
                        {
                            btnConnect.Content = "Connect";
                            btnConnect.IsEnabled = true;
                            btnRefreshPorts.IsEnabled = true;
                            btnRecord.Visibility = Visibility.Hidden;
                            if (connectTryCount % 2 == 1)
                            {
                                _statusImage.Source = (BitmapImage)_mainWindow.FindResource("bt_blue");
                            }
                            else
                            {
                                _statusImage.Source = (BitmapImage)_mainWindow.FindResource("bt_bw");
                            }
                        }));
                    break;
            }
        }

        /// <summary>
        /// Sets only the connect button that was handed in through ConnectButton. SetStatus uses
        /// the btnConnect property instead.
        /// </summary>
        public void SetButtonConnect()
        {
            _connectButton.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(
                delegate ()
                {
                    _connectButton.Content = "Connect";
                    _connectButton.IsEnabled = true;
                }));
        }

        public void SetButtonDisconnect()
        {
            _connectButton.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(
                delegate ()
                {
                    _connectButton.Content = "Disconnect";
                    _connectButton.IsEnabled = true;
                }));
        }

        /// <summary>
        /// Turns a metric prefix sent by the meter into its factor. For example, "4.7" with "k"
        /// gives 4700 in DisplayMeasured.
        /// </summary>
        private decimal STMultiplierToDecimal(string value)
        {
            // Surrounding spaces are removed, so a prefix sent padded, such as " k", still
            // matches.
            value = value.Trim();
            switch (value)
            {
                case "p": return 0.000000000001m;
                case "n": return 0.000000001m;
                case "u": case /* 03BC , not u! */ "μ": return 0.000001m;
                case "m": return 0.001m;
                case "k": return 1000m;
                case "M": return 1000000m;
            }
            // An empty or unknown prefix counts as a factor of one, so the value is used as sent.
            return 1;
        }
        private string DecimalToMultiplierText(decimal value)
        {
            if (value == 0.000000000001m) return "p";
            else if (value == 0.000000001m) return "n";
            else if (value == 0.000001m) return "u";
            else if (value == 0.001m) return "m";
            else if (value == 1000m) return "k";
            else if (value == 1000000m) return "M";
            return " ";
        }
    }
}
