/*
 * Drives the WPF window: the host assigns controls through the properties and may then call these
 * methods from any thread, because each UI change runs through Dispatcher.Invoke, which blocks
 * until the UI thread has done it. DisplayMeasured is the main path: it scales readings by unit
 * prefix, checks them against a shared per-type alert table and tints every readout label with the
 * result. Unless the type is set to drop, it adds a row to the newest-first tape grid and passes
 * the data to the CSV manager. The alert methods edit that table, and SetStatus, SetShortStatus
 * and LogMessage report progress.
 */
using System.Windows.Markup;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.WindowsAPICodePack.Dialogs;


namespace SmartTweezers_BT_Util
{
    public class UIManager
    {
        /// <summary>
        /// One limit check per AlertType: a nominal Value, a percentage Tolerance and the Raw
        /// strings copied onto each matching measurement. IsEnabled and DropAll exclude each other,
        /// so setting either to true clears the other.
        /// </summary>
        private class Alert
        {
            #region Props

            private bool isEnabled;
            private bool dropAll;

            public AlertType Type { get; set; }
            public decimal Value { get; set; }
            public decimal Tolerance { get; set; }

            /// <summary>
            /// The band is Value plus or minus Tolerance percent of Value, so Value 100 with
            /// Tolerance 5 gives 95 to 105.
            /// </summary>
            public decimal MinValue { get { return Value - Value * Tolerance / 100; } }
            public decimal MaxValue { get { return Value + Value * Tolerance / 100; } }

            public string Raw { get; set; }
            public string RawType { get; set; }
            public string RawValue { get; set; }
            public string RawMultiplier { get; set; }
            public string RawTolerance { get; set; }

            public bool IsEnabled { get { return isEnabled; } set { if (value) dropAll=false; isEnabled = value; } }
            public bool DropAll { get { return dropAll; } set { if (value) isEnabled = false; dropAll = value; } }
            #endregion
        }

        public enum AlertType
        {
            Resistance,
            Capacitance,
            Inductance,
            Inductance_Sec,
            Capacitance_Sec
        }

        #region Props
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
        /// Tape rows, newest first. The TapeGrid setter binds the grid to this list, and
        /// refreshTape later rebinds it to copies of it.
        /// </summary>
        private LinkedList<tapeGridItem> tapeGridSource = new LinkedList<tapeGridItem>();

        private Label _shortStatusWindow;
        private Image _statusImage;
        private Window _mainWindow;
        private Button _connectButton;
        private ComboBox _portsCombo;

        public RichTextBox DisplayWindow { get { return _displayWindow; } set { _displayWindow = value; } }
        public Window MainWindow { get { return _mainWindow; } set { _mainWindow = value; } }
        public Label PrimaryWindow { get { return _primaryWindow; } set { _primaryWindow = value; } }
        public Label SecondaryWindow { get { return _secondaryWindow; } set { _secondaryWindow = value; } }
        public Label FreqWindow { get { return _freqWindow; } set { _freqWindow = value; } }
        public Label SignalWindow { get { return _signalWindow; } set { _signalWindow = value; } }
        public Label ModeWindow { get { return _modeWindow; } set { _modeWindow = value; } }
        public Label ToleranceWindow { get { return _toleranceWindow; } set { _toleranceWindow = value; } }
        public Label NullWindow { get { return _nullWindow; } set { _nullWindow = value; } }
        /// <summary>
        /// Assign this before any measurement is displayed, because refreshTape uses the grid's
        /// dispatcher.
        /// </summary>
        public DataGrid TapeGrid { get { return _tapeGrid; } set { _tapeGrid = value; _tapeGrid.ItemsSource = tapeGridSource; } }

        public Label ShortStatusWindow { get { return _shortStatusWindow; } set { _shortStatusWindow = value; } }
        public Image StatusImage { get { return _statusImage; } set { _statusImage = value; } }
        public Button ConnectButton { get { return _connectButton; } set { _connectButton = value; } }
        public ComboBox PortsCombo { get { return _portsCombo; } set { _portsCombo = value; } }

        public Label CSVFolder
        {
            get { return _CSVFolder; }
            set { _CSVFolder = value; }
        }

        public TextBlock RecordingStatus { get; set; }

        public CsvFileManager CsvManager { get; set; }

        public bool AddTimestamp { get; set; }

        /// <summary>
        /// One entry per AlertType, all disabled at the start. The lookups use Single or
        /// SingleOrDefault, so each type must appear exactly once, and DisplayMeasured relies on
        /// the three primary types coming before the two _Sec ones.
        /// </summary>
        private readonly Alert[] _alerts = 
        {
            new Alert{Type = AlertType.Resistance, IsEnabled = false},
            new Alert{Type = AlertType.Capacitance, IsEnabled = false},
            new Alert{Type = AlertType.Inductance, IsEnabled = false},
            new Alert{Type = AlertType.Inductance_Sec, IsEnabled = false},
            new Alert{Type = AlertType.Capacitance_Sec, IsEnabled = false}
        };


        /// <summary>
        /// An alpha of 26 out of 255 keeps the tints translucent: neutral for no check, green for
        /// pass, red for fail.
        /// </summary>
        readonly Brush NormalBackgroundBrush = new SolidColorBrush(Color.FromArgb(26, 0, 0, 0));
        readonly Brush InToleranceBackgroundBrush = new SolidColorBrush(Color.FromArgb(26, 0, 255, 0));
        readonly Brush OutToleranceBackgroundBrush = new SolidColorBrush(Color.FromArgb(26, 255, 0, 0));
        
        #endregion

        public MediaElement AudioCue { get; set; }

        public CheckBox cbAudioCue { get; set; }

        /// <summary>
        /// The message type is not used. Every message is appended as its own line and the box
        /// scrolls to it.
        /// </summary>
        public void LogMessage(CommunicationManager.MessageType type, string msg)
        {
            _displayWindow.Dispatcher.Invoke(DispatcherPriority.Normal, (Action)delegate()
            {
                _displayWindow.AppendText(msg);
                _displayWindow.AppendText("\n");
                _displayWindow.ScrollToEnd();
            });
        }

        public void SetShortStatus(string msg)
        {
            _shortStatusWindow.Dispatcher.Invoke(DispatcherPriority.Normal, (Action)delegate()
            {
                _shortStatusWindow.Content = msg;
            });
        }

        /// <summary>
        /// Expects the primary, secondary, freq, signal, mode, tolerance and nullmode parts of data
        /// to be filled. The labels are always updated; the tape and CSV get the reading only when
        /// no DropAll alert matches its primary mode.
        /// </summary>
        public void DisplayMeasured(ReceivedData data)
        {
            #region Calc tolerance

            var dataToDisplay = new tapeGridItem
            {
                Raw = data
            };

            Brush selectedBrush = NormalBackgroundBrush;
            var dropAlert = false;
            var alert_primary = false;
            string primaryTolerance = "";
            var alert_secondary = false;
            string secondaryTolerance = "";
            string display;

            #region Primary
            try
            {
                // Invariant culture means the decimal point is always '.'. With multiplier "k", a
                // value of "1.5" becomes 1500. A parse failure jumps to the catch below, which
                // skips the rest of the alert handling.
                decimal measured = Decimal.Parse(data.primary.measured_value, CultureInfo.InvariantCulture);
                decimal multiplier = STMultiplierToDecimal(data.primary.multiplier);
                decimal convertedMeasured = measured * multiplier;
                var primaryOK = true;
                var secondaryOK = true;
                foreach (var alert in _alerts)
                {
                    if (alert.IsEnabled)
                    {
                        // Check tolerance
                        if ((data.primary.mode.Equals("R") && alert.Type == AlertType.Resistance) ||
                            (data.primary.mode.Equals("C") && alert.Type == AlertType.Capacitance) ||
                            (data.primary.mode.Equals("L") && alert.Type == AlertType.Inductance))
                        {
                            alert_primary = true;
                            // Deviation in percent from the nominal value, rounded to one place
                            // and capped at 99.99: 1500 measured against 1000 gives 50.0. A zero
                            // nominal would divide by zero, so the cap is shown instead.
                            if (alert.Value == 0)
                                primaryTolerance = "99.99";
                            else
                                primaryTolerance = Math.Min(99.99M, Math.Round(Decimal.Abs(convertedMeasured-alert.Value)/alert.Value*100.0M,1)).ToString(CultureInfo.InvariantCulture);

                            // Pass or fail comes from the tolerance band, not from the rounded
                            // percentage shown.
                            if (convertedMeasured < alert.MinValue || convertedMeasured > alert.MaxValue)
                            {
                                primaryOK = false;
                            }

                            // Save alert settings in raw data
                            data.AlertRaw = alert.Raw;
                            data.AlertType = alert.RawType;
                            data.AlertValue = alert.RawValue;
                            data.AlertMultiplier = alert.RawMultiplier;
                            data.AlertTolerance = alert.RawTolerance;
                        }
                    
                        else if (alert.RawType != null && 
                            (data.primary.mode.Equals("L") && data.secondary.mode.Equals("R") && alert.RawType.Equals("R") && alert.Type == AlertType.Inductance_Sec ||
                            data.primary.mode.Equals("C") && data.secondary.mode.Equals("R") && alert.RawType.Equals("R") && alert.Type == AlertType.Capacitance_Sec ||
                            data.secondary.mode.Equals("Q") && alert.RawType.Equals("Q") && alert.Type == AlertType.Inductance_Sec ||
                            data.secondary.mode.Equals("D") && alert.RawType.Equals("D") && alert.Type == AlertType.Capacitance_Sec))
                        {
                            // Check secondary
                            alert_secondary = true;
                            // This branch runs when the alert's RawType names the secondary
                            // quantity: R after an L or C primary, or Q or D, each tied to its
                            // _Sec type. Both multiplier and convertedMeasured are overwritten
                            // with secondary values, so any primary alert checked after this one
                            // would see them; the table order prevents that.
                            decimal measuredSecondary = decimal.Parse(data.secondary.measured_value, CultureInfo.InvariantCulture);
                            multiplier = STMultiplierToDecimal(data.secondary.multiplier);
                            convertedMeasured = measuredSecondary * multiplier;

                            // Same percentage and zero rule as the primary check.
                            if (alert.Value == 0)
                                secondaryTolerance = "99.99";
                            else
                                secondaryTolerance = Math.Min(99.99M, Math.Round(Decimal.Abs(convertedMeasured-alert.Value)/alert.Value*100.0M,1)).ToString(CultureInfo.InvariantCulture);

                            if (convertedMeasured < alert.MinValue || convertedMeasured > alert.MaxValue)
                            {
                                secondaryOK = false;
                            }

                            // Save alert settings in raw data
                            data.AlertRaw_Sec = alert.Raw;
                            data.AlertType_Sec = alert.RawType;
                            data.AlertValue_Sec = alert.RawValue;
                            data.AlertMultiplier_Sec = alert.RawMultiplier;
                            data.AlertTolerance_Sec = alert.RawTolerance;
                        }

                    }
                    

                    //Check dropped alerts
                    if (alert.DropAll)
                    {
                        // DropAll is tested even though the alert is disabled. A match on the
                        // primary mode only keeps the reading off the tape and out of the CSV.
                        if ((data.primary.mode == "R" && alert.Type == AlertType.Resistance) ||
                            (data.primary.mode == "C" && alert.Type == AlertType.Capacitance) ||
                            (data.primary.mode == "L" && alert.Type == AlertType.Inductance))
                        {
                            dropAlert = true;
                        }
                    }
                }

                //Display alerts
                if (alert_primary || alert_secondary)
                {

                    // When both checks ran, the row passes only if both pass. Otherwise the single
                    // check that ran decides.
                    bool alert_pair_OK = false;
                    
                    if (alert_primary && alert_secondary)
                    {
                        alert_pair_OK = primaryOK && secondaryOK;
                    }
                    else if (alert_primary && !alert_secondary)
                    {
                        alert_pair_OK = primaryOK;
                    }
                    else if (alert_secondary && !alert_primary)
                    {
                        alert_pair_OK = secondaryOK;
                    }

                    selectedBrush = alert_pair_OK ? InToleranceBackgroundBrush : OutToleranceBackgroundBrush;

                    if (alert_pair_OK)
                        dataToDisplay.MarkBase = "PASS";
                    else
                        dataToDisplay.MarkBase = "FAIL";

                    // Mark and MarkSec are set only for checks that ran; otherwise they are left
                    // unset.
                    if (alert_primary)
                    {
                        if (primaryOK)
                            dataToDisplay.Mark = "PASS";
                        else
                            dataToDisplay.Mark = "FAIL";
                    }

                    if (alert_secondary)
                    {
                        if (alert_secondary && secondaryOK)
                            dataToDisplay.MarkSec = "PASS";
                        else
                            dataToDisplay.MarkSec = "FAIL";
                    }
                    

                    // Show result of mark in the data
                    if (alert_primary)
                    {
                        // The same results are stored as booleans on the data handed to the CSV
                        // manager.
                        data.Mark = primaryOK;
                    }
                    if (alert_secondary)
                    {
                        data.MarkSec = secondaryOK;
                    }

                    if (!alert_pair_OK)
                    {

                        // The cue plays for each failing reading when the checkbox is ticked. It
                        // rewinds first so that back-to-back failures restart it, and it runs on
                        // the UI thread that owns the MediaElement and CheckBox.
                        _modeWindow.Dispatcher.Invoke(DispatcherPriority.Normal, (Action)delegate()
                        {
                            if (cbAudioCue.IsChecked == true)
                            {
                                AudioCue.Stop();
                                AudioCue.Position = TimeSpan.Zero;
                                AudioCue.Play();
                            }

                        });

                    }

                }
            }
            catch
            {
                //no tolerance info
            }

            #endregion

            #region Primary display
            // An empty null-mode text becomes a space, so mode "R", value "1.5" and multiplier "k"
            // read "R  1.5k" followed by the unit.
            display = data.primary.mode + (data.nullmode.text_parameter==""?" ":data.nullmode.text_parameter) + " " +
                        data.primary.measured_value + data.primary.multiplier +
                        data.primary.unit;

            dataToDisplay.Primary = display;

            labelInvoker(_primaryWindow, display, selectedBrush);
            #endregion

            #region Secondary display
            // With no secondary value the label is empty; otherwise it reads like "Q=12.3"
            // followed by the multiplier and unit.
            if (data.secondary.measured_value.Length > 0)
                display = data.secondary.mode + "=" + data.secondary.measured_value + data.secondary.multiplier +
                        data.secondary.unit;
            else
                display = "";

            dataToDisplay.Secondary = display;

            labelInvoker(_secondaryWindow, display, selectedBrush);
            #endregion

            #region Freq display
            display = data.freq.measured_value + data.freq.multiplier + data.freq.unit;

            dataToDisplay.Freq = display;

            labelInvoker(_freqWindow, display, selectedBrush);
            #endregion

            #region Signal display
            display = data.signal.measured_value + "Volt";

            dataToDisplay.Signal = display;

            labelInvoker(_signalWindow, display, selectedBrush);

            #endregion

            #region Mode display

            // Any code other than "S" is shown as parallel.
            if (data.mode.text_parameter == "S")
            {
                display = "SER";
            }
            else //P
            {
                display = "PAR";
            }

            dataToDisplay.Mode = display;

            _modeWindow.Dispatcher.Invoke(DispatcherPriority.Normal, (Action)delegate()
            {
                // The mode label's Content must already be an Image. Its picture is replaced with
                // the mode_ser or mode_par resource from the main window.
                string resourceString = data.mode.text_parameter == "S" ? "mode_ser" : "mode_par";
                ((_modeWindow.Content as Image)).Source = (BitmapImage)_mainWindow.FindResource(resourceString);
                _modeWindow.Background = selectedBrush;
            });

            #endregion

            #region Tolerance display

            // A tolerance sent by the device takes precedence. Only when it is empty and a primary
            // check ran is the computed deviation written into data and shown.
            if (data.tolerance.measured_value == "")
            {
                if (alert_primary)
                {
                    data.tolerance.measured_value = primaryTolerance;
                }
            }

            // Null or whitespace gives an empty label rather than a bare "%".
            display = string.IsNullOrWhiteSpace(data.tolerance.measured_value) ? "" : (data.tolerance.measured_value + "%");

            dataToDisplay.Tolerance = display;

            labelInvoker(_toleranceWindow, display, selectedBrush);
            #endregion

            #region Null info display

            // The null label's text is always cleared; only its background follows the result.
            labelInvoker(_nullWindow, "", selectedBrush);
            #endregion

            #region Mark display

            dataToDisplay.Timestamp = data.Timestamp;
            if (alert_secondary && !string.IsNullOrWhiteSpace(secondaryTolerance))
            {
                dataToDisplay.ToleranceSec = secondaryTolerance + "%";
            }

            if (alert_secondary)
            {
                // The computed secondary deviation is kept on data for the CSV manager, even when
                // blank; ToleranceSec above is set only when it is non-blank.
                data.AlertTolerance_Sec_Calc = secondaryTolerance;
            }
            #endregion

            // CsvManager must be assigned before readings arrive. The tape row is added before the
            // CSV record.
            if (!dropAlert)
            {
                addToTape(dataToDisplay);
                CsvManager.AddMeasurment(data, AddTimestamp);
            }


            #endregion
        }

        /// <summary>
        /// A null brush leaves the background as it is; the text is always replaced.
        /// </summary>
        private void labelInvoker(Label ctrl, string msg, Brush backgroundBrush = null)
        {
            ctrl.Dispatcher.Invoke(DispatcherPriority.Normal, (Action)delegate()
            {
                if (backgroundBrush != null)
                {
                    ctrl.Background = backgroundBrush;
                }
                ctrl.Content = msg;
            });
        }

        /// <summary>
        /// Trimming runs before the insert, so the list can reach 257 rows: at 256 nothing is
        /// removed and the add makes 257, then the next call trims to 256 and adds again. The grid
        /// receives a copy, so later changes to the list do not show until the next refresh.
        /// </summary>
        private void addToTape(tapeGridItem item)
        {
            //Keep tape upto 256 rows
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
            // The empty copy goes through the same focus check, so the grid can keep showing old
            // rows until a later refresh.
            refreshTape(tapeGridSource.ToList());
        }


        /// <summary>
        /// Rebinding is skipped while focus in the main window's scope is on the grid, one of its
        /// cells or its context menu. A skipped copy is not kept; the next add or clear sends a new
        /// one. Any exception is swallowed.
        /// </summary>
        private void refreshTape(List<tapeGridItem> tapeGridSource)
        {
            _tapeGrid.Dispatcher.Invoke(DispatcherPriority.Normal, (Action)delegate()
            {
                try
                {
                    var control = FocusManager.GetFocusedElement(this.MainWindow) as DependencyObject;
                    // Do nothing if context menu is opened
                    if (control != _tapeGrid && control as DataGridCell == null && _tapeGrid.ContextMenu != control)
                    {
                        _tapeGrid.ItemsSource = tapeGridSource;
                        _tapeGrid.Items.Refresh();
                    }
                }
                catch
                {
                }
            });

        }


        /// <summary>
        /// Shows a single-folder picker that opens at the user's Documents folder. Any exception is
        /// shown in a message box.
        /// </summary>
        public void selectFolder()
        {
            try
            {
                Environment.SpecialFolder root = Environment.SpecialFolder.Personal;
                CommonOpenFileDialog ofd = new CommonOpenFileDialog();

                ofd.Title = "Open a folder for measurement output";
                ofd.IsFolderPicker = true;

                ofd.Multiselect = false;



                ofd.InitialDirectory = Environment.GetFolderPath(root);

                CommonFileDialogResult result = ofd.ShowDialog();

                if (result == CommonFileDialogResult.Ok)
                {
                    String folderName = ofd.FileName;

                }

            }
            catch (Exception e2)
            {
                MessageBox.Show("Import failed because " + e2.Message + " , please try again later.");
            }

        }



        /// <summary>
        /// Replaces every setting of one alert. SingleOrDefault returns null for a type that is not
        /// in the table, and the first assignment then throws. Passing isEnabled true also clears
        /// DropAll.
        /// </summary>
        public void UpdateAlert(AlertType type, decimal value, decimal tolerance, bool isEnabled, string raw, string rawType, string rawValue, string rawMultiplier,string rawTolerance)
        {
            var alert = _alerts.Where(x => x.Type == type).SingleOrDefault();
            alert.Value = value;
            alert.Tolerance = tolerance;
            alert.IsEnabled = isEnabled;
            alert.Raw = raw;
            alert.RawType = rawType;
            alert.RawValue = rawValue;
            alert.RawMultiplier = rawMultiplier;
            alert.RawTolerance = rawTolerance;
        }

        // overloaded UpdateAlert to turn alert off for LC/RC selection
        public void UpdateAlert(AlertType type, bool isEnabled)
        {
            var alert = _alerts.Where(x => x.Type == type).SingleOrDefault();
            // Only the enabled flag changes. The value, tolerance and raw settings are kept for
            // when the alert is turned back on.
            alert.IsEnabled = isEnabled;
        }

        /// <summary>
        /// Sets the limit and enables the alert, which clears DropAll. The Raw strings stay as they
        /// were, so matching data still receives the last ones given to UpdateAlert. Single throws
        /// if the type is missing.
        /// </summary>
        public void SetAlert(AlertType type, decimal value, decimal tolerance)
        {
            var alert = _alerts.Where(x => x.Type == type).Single();
            alert.Value = value;
            alert.Tolerance = tolerance;
            alert.IsEnabled = true;
        }

        public void DiableAlert(AlertType type)
        {
            // Only IsEnabled is cleared; DropAll keeps its state.
            var alert = _alerts.Where(x => x.Type == type).Single();
            alert.IsEnabled = false;
        }

        public void SetDropAll(AlertType type, bool state)
        {
            var alert = _alerts.Where(x => x.Type == type).Single();
            // True also disables checking for the type. False leaves IsEnabled unchanged, so
            // checking must be enabled separately.
            alert.DropAll = state;        
        }

        public void FillPortsCombo(List<string> ports)
        {
            _primaryWindow.Dispatcher.Invoke(DispatcherPriority.Normal, (Action)(() =>
            {
                // Replaces the port list and selects its first entry.
                _portsCombo.ItemsSource = ports;
                _portsCombo.SelectedIndex = 0;
            }));
        }

        private void ResetMeasured()
        {
            _primaryWindow.Dispatcher.Invoke(DispatcherPriority.Normal, (Action)(() =>
            {
                _primaryWindow.Content = "";
            }));
        }

        /// <summary>
        /// Counts Searching calls since the last Connected or Disconnected status. Its parity picks
        /// the icon, so repeated Searching calls make the icon blink.
        /// </summary>
        int connectTryCount = 0;
        /// <summary>
        /// Uses btnConnect and btnRecord, not ConnectButton, so both must be set. Any other status
        /// value is ignored.
        /// </summary>
        public void SetStatus(CommunicationManager.StatusType status)
        {
            switch (status)
            {
                case CommunicationManager.StatusType.Disconnected:
                    {
                        connectTryCount = 0;
                        _statusImage.Dispatcher.Invoke(DispatcherPriority.Normal, (Action)(() =>
                        {
                            btnConnect.Content = "Connect";
                            btnRecord.Visibility = Visibility.Hidden;
                            _statusImage.Source = (BitmapImage)_mainWindow.FindResource("bt_bw");
                        }));
                    }
                    break;

                case CommunicationManager.StatusType.Connected:
                    {
                        connectTryCount = 0;
                        _statusImage.Dispatcher.Invoke(DispatcherPriority.Normal, (Action)(() =>
                        {
                            btnConnect.Content = "Disconnect";
                            btnRecord.Visibility = Visibility.Visible;
                            _statusImage.Source = (BitmapImage)_mainWindow.FindResource("bt_blue");
                        }));
                    }
                    break;

                case CommunicationManager.StatusType.Searching:
                    {
                        connectTryCount++;
                        _statusImage.Dispatcher.Invoke(DispatcherPriority.Normal, (Action)(() =>
                        {
                            btnConnect.Content = "Connecting";
                            btnRecord.Visibility = Visibility.Hidden;
                            // The first call shows bt_blue and the second shows bt_bw: odd counts
                            // get blue, even counts get bt_bw.
                            if (connectTryCount % 2 == 1)
                                _statusImage.Source = (BitmapImage)_mainWindow.FindResource("bt_blue");
                            else
                                _statusImage.Source = (BitmapImage)_mainWindow.FindResource("bt_bw");
                        }));
                    }
                    break;
            }
        }

        public void SetButtonConnect()
        {
            // Only ConnectButton's text changes; SetStatus updates btnConnect.
            _connectButton.Dispatcher.Invoke(DispatcherPriority.Normal, (Action)(() =>
            {
                _connectButton.Content = "Connect";                
            }));
        }

        public void SetButtonDisconnect()
        {
            _connectButton.Dispatcher.Invoke(DispatcherPriority.Normal, (Action)(() =>
            {
                _connectButton.Content = "Disconnect";                
            }));
        }

        public Button btnConnect { get; set; }

        public Button btnRecord { get; set; }

        /// <summary>
        /// Maps a unit prefix to its factor. Both "u" and "μ" mean micro, and a blank or unknown
        /// prefix gives 1, leaving the value unscaled. A null prefix throws on Trim, and
        /// DisplayMeasured's catch absorbs that.
        /// </summary>
        private decimal STMultiplierToDecimal(string value)
        {
            //p, n, u, m, k, M   
            value = value.Trim();
            switch (value)
            {
                case "p":
                    return 0.000000000001M;
                case "n":
                    return 0.000000001M;
                case "u":
                case "μ":
                    return 0.000001M;
                case "m":
                    return 0.001M;
                case "k":
                    return 1000M;
                case "M":
                    return 1000000M;
                default:
                    return 1;

            }
        }

        /// <summary>
        /// The inverse of STMultiplierToDecimal, using exact decimal equality. Micro always comes
        /// back as "u", and a factor of 1 or any other value gives a single space.
        /// </summary>
        private string DecimalToMultiplierText(decimal value)
        {
            if (value == 0.000000000001M)
                return "p";
            if (value == 0.000000001M)
                return "n";
            if (value == 0.000001M)
                return "u";
            if (value == 0.001M)
                return "m";
            if (value == 1000M)
                return "k";
            if (value == 1000000M)
                return "M";


            return " ";

        }       
    }
}
