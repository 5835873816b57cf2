namespace SmartTweezers_BT_Util.Manager
{
    using Microsoft.Win32;
    using SmartTweezers_BT_Util.Data;
    using SmartTweezers_BT_Util.Properties;
    using System;
    using System.Diagnostics;
    using System.IO.Ports;
    using System.Management;
    using System.Runtime.InteropServices.WindowsRuntime;
    using System.Text;
    using System.Text.RegularExpressions;
    using System.Threading;
    using System.Threading.Tasks;
    using System.Windows;
    using System.Windows.Controls;
    using Windows.Devices.Bluetooth;
    using Windows.Devices.Bluetooth.GenericAttributeProfile;
    using Windows.Devices.Enumeration;
    using Windows.Storage.Streams;



    public partial class CommunicationManager
    {
        #region UI Enums

        public enum StatusType { Disconnected, Searching, Connected }
        public enum MessageType { Incoming, Outgoing, Normal, Warning, Error }
        public enum TransmissionType { Text, Hex }

        #endregion

        #region Member Variables

        static EventWaitHandle wh = new ManualResetEvent(false);

        /// <summary>
        /// Values here are strings because OpenPort parses them with Int32.Parse and Enum.Parse at
        /// open time.
        /// </summary>
        public string[] arr_default_baud_rate = new string[]
        { "300", "600", "1200", "2400", "4800", "9600", "14400", "28800",
            "36000","115200"};

        public string[] arr_default_data_bits = new string[]{ "7", " 8", " 9" };

        public string[] arr_default_stop_bits = new string[]{ "None", "One", "Two", "OnePointFive" };

        public string[] arr_default_parity = new string[] { "None", "Odd", "Even", "Mark", "Space" };
        public string[] arr_default_port = new string[] { "COM5"};

        /// <summary>
        /// The service, notify (read) and write characteristics differ only in the last digit.
        /// TryOpenBluetooth matches them by exact Guid.
        /// </summary>
        private readonly Guid _serviceGuid = new Guid("0783b03e-8535-b5a0-7140-a304d2495cb7");
        private readonly Guid _readGuid = new Guid("0783b03e-8535-b5a0-7140-a304d2495cb8");
        private readonly Guid _writeGuid = new Guid("0783b03e-8535-b5a0-7140-a304d2495cba");


        private TransmissionType _transType = TransmissionType.Text;
        private string _baudRate = string.Empty, _parity = string.Empty;
        private string _stopBits = string.Empty, _dataBits = string.Empty;
        private string _portName = string.Empty;
        private GattDeviceService gattService;
        private GattCharacteristic read, write;
        private BluetoothLEDevice bleDevice;


        private UIManager _uimanager = null;

        private SerialPort comPort = new SerialPort();

        private Thread openPortThread = null;

        private BluetoothLEScanner LEScanner = null;

        bool _regularScanWorking = false;

        #endregion

        #region Properties

        public bool DeviceConnected { get; set; } = false;

        public bool BlDeviceConnected = false;
        public string Adress = "";
        string bufferMeasure = string.Empty;

        public string BaudRate
        {
            get { return _baudRate; }
            set { _baudRate = value; }
        }

        public string Parity
        {
            get { return _parity; }
            set { _parity = value; }
        }

        public string StopBits
        {
            get { return _stopBits; }
            set { _stopBits = value; }
        }

        public string DataBits
        {
            get { return _dataBits; }
            set { _dataBits = value; }
        }

        public string PortName
        {
            get { return _portName; }
            set { _portName = value; }
        }

        public TransmissionType CurrentTransmissionType
        {
            get { return _transType; }
            set { _transType = value; }
        }

        #endregion     



        public CommunicationManager(UIManager uimanager)
        {
            _baudRate = string.Empty;
            _parity = string.Empty;
            _stopBits = string.Empty;
            _dataBits = string.Empty;
            _portName = string.Empty;
            _uimanager = uimanager;

            comPort.DataReceived += comPort_DataReceived;
            comPort.ErrorReceived += comPort_ErrorReceived;


            LEScanner = new BluetoothLEScanner();
            LEScanner.DeviceDetected += LEScanner_DeviceDetected; 
        }

        public void SetDefaultCOMParameters()
        {
            // Index 9 is "115200". Index 1 of the data bits array is " 8" with a leading space,
            // which Int32.Parse accepts. StopBits.One and Parity.None are parsed by name in
            // OpenPort.
            _baudRate = arr_default_baud_rate[9];
            _parity = arr_default_parity[0];
            _stopBits = arr_default_stop_bits[1];
            _dataBits = arr_default_data_bits[1];
            _portName = arr_default_port[0];
        }

        public void Dispose()
        {
            ClosePort(true);
            // Thread.Abort stops the reconnect loop that would otherwise run forever.
            if (openPortThread != null) openPortThread.Abort();

            LEScanner.Dispose();
        }


        public void WriteData(string msg)
        {
            switch (CurrentTransmissionType)
            {
                case TransmissionType.Text:
                    // Text mode opens the port on demand. Hex mode does not: a Hex write on a
                    // closed port is logged as an error by the catch below.
                    if (!(comPort.IsOpen)) comPort.Open();// Open port if port is closed
                    byte[] data1 = Encoding.UTF8.GetBytes(msg);
                    comPort.Write(data1, 0, data1.Length);

                    // Log the message
                    LogMessage(MessageType.Outgoing, msg);
                    break;
                case TransmissionType.Hex:
                    try
                    {
                        // Convert the user's string of hex digits (ex: B4 CA) to a byte array
                        byte[] data = HexToByte(msg);

                        // Send the binary data out the port
                        comPort.Write(data, 0, data.Length);

                        // Show the hex digits on on the terminal window
                        LogMessage(MessageType.Outgoing, ByteToHex(data));
                    }
                    catch (Exception ex)
                    {
                        //Display error and log it
                        LogMessage(MessageType.Error, ex.Message);
                    }
                    break;
                default:
                    if (!(comPort.IsOpen)) comPort.Open();// Open port if port is closed
                    comPort.Write(msg);

                    // Log the message as we just sent it out
                    LogMessage(MessageType.Outgoing, msg);
                    break;
            }
        }

        public async Task WriteDataBL(string msg)
        {
            try
            {
                if(bleDevice==null || write == null)
                {
                    LogMessage(MessageType.Error, "Bluetooth LE device or characteristic is not available.");
                    return;
                }

                byte[] data;
                TransmissionType transmissionType = CurrentTransmissionType;

                switch (transmissionType)
                {
                    case TransmissionType.Text:
                        data = Encoding.UTF8.GetBytes(msg);
                        break;
                    case TransmissionType.Hex:
                        try
                        {
                            data = HexToByte(msg); 
                        }
                        catch (FormatException ex)
                        {
                            LogMessage(MessageType.Error, ex.Message);
                            return;
                        }
                        break;
                    default:
                        LogMessage(MessageType.Error, "Unsupported transmission type.");
                        return;
                }

                // WriteValueAsync uses the characteristic's default write option. The user's
                // original string is logged rather than the bytes sent.
                var result = await write.WriteValueAsync(data.AsBuffer());

                if (result == GattCommunicationStatus.Success)
                {
                    LogMessage(MessageType.Outgoing, msg);
                }
                else
                {
                    LogMessage(MessageType.Error, "Failed to write data to GATT characteristic.");
                }
            }
            catch (Exception ex)
            {
                LogMessage(MessageType.Error, ex.Message);
            }
            
        }

        /// <summary>
        /// Spaces are stripped and each pair of characters becomes one byte, for example "B4 CA"
        /// gives {0xB4, 0xCA}. With an odd count of digits, the last Substring(i, 2) throws
        /// ArgumentOutOfRangeException, and non-hex characters throw FormatException; WriteData
        /// logs either.
        /// </summary>
        private byte[] HexToByte(string msg)
        {
            // Remove spaces from hex format
            msg = msg.Replace(" ", "");

            // Create a byte array the length of the 
            // divided by 2 (Hex is 2 characters in 1 byte)
            byte[] comBuffer = new byte[msg.Length / 2];

            // Loop through the length of the provided string
            for (int i = 0; i < msg.Length; i += 2)
                // Convert each set of 2 characters to a byte
                // and add to the array
                comBuffer[i / 2] = Convert.ToByte(msg.Substring(i, 2), 16);


            // Return the finished byte array
            return comBuffer;
        }

        /// <summary>
        /// Converts a byte array into a hex sting
        /// </summary>
        /// <param name="comByte">Byte array to convert to hex</param>
        private string ByteToHex(byte[] comByte)
        {
            // Create a new StringBuilder to store the result
            StringBuilder builder = new StringBuilder(comByte.Length * 3);

            // Loop through the byte array
            foreach (byte data in comByte)
                // Convert the current data byte to a hex string, padded with 0, add a space afterward.
                builder.Append(Convert.ToString(data, 16).PadLeft(2, '0').PadRight(3, ' '));

            // Return the converted value
            return builder.ToString().ToUpper();
        }

        public async Task EnumerateSuitablePorts()
        {

            try
            {
                _uimanager.ClearPortsCombo();

                // для дебага
                #region !!!!!!!!!!!!!!!!!!!!!!!!!!!!
                if (System.Diagnostics.Debugger.IsAttached)
                {
                    _uimanager.AddPortsCombo(new ItemCombobox("COM11"));
                    _uimanager.AddPortsCombo(new ItemCombobox("COM10"));
                }
                #endregion

                // Only FTDI USB serial adapters are listed. The COM number is pulled out of the
                // device's display name, for example "USB Serial Port (COM7)" gives "COM7".
                using var searcher = new ManagementObjectSearcher("SELECT * FROM Win32_PnPEntity WHERE Name LIKE '%USB Serial Port%' and Manufacturer like '%FTDI%'");
                using var found = searcher.Get();

                foreach (var queryObj in found)
                {
                    string port_name = queryObj["Name"].ToString();
                    queryObj.Dispose();
                    Regex r = new Regex(@"COM\d+", RegexOptions.IgnoreCase);
                    Match m = r.Match(port_name);

                    if (m.Success)
                    {
                        _uimanager.AddPortsCombo(new ItemCombobox(m.Value));
                    }
                }

                // When the DontLook setting is on, the BLE scan is skipped and the buttons are
                // re-enabled here. Otherwise they are re-enabled only when a matching BLE device
                // is detected.
                if (Settings.Default.DontLook)
                {
                    _uimanager.PortsEnumarationButtonsEnabled(true);
                    return;
                }

                // Запускаем поиск BLE устройств
                await LEScanner.StartScanAsync();
            }
            catch (ManagementException e)
            {
                MessageBox.Show("An error occurred while querying for WMI data: " + e.Message);
            }
            catch (Exception ex)
            {
                LogMessage(MessageType.Error, ex.Message);
            }
        }

        // Обработчик событий обнаружения устройства
        private void LEScanner_DeviceDetected(BluetoothLEScanner.DeviceInfo deviceInfo)
        {
            try
            {
                // Only devices whose name contains "ST5S" in any case are listed. A null Name
                // throws, and the catch only logs it.
                if (deviceInfo.ID == "" || deviceInfo.Name.ToUpper().IndexOf("ST5S") < 0)
                    return; // пропускаем мусор и устройства без имен

                Debug.WriteLine("Found ST5S Device (listener scan): " + deviceInfo.Address);

                // Создаём элемент для выпадающего списка, в качестве имени порта используем MAC-адрес устройства
                var boxItem = new ItemCombobox(deviceInfo.Name, deviceInfo.Address, deviceInfo.Name + " " + deviceInfo.Show);
                boxItem.IsBluethoot = true;
                _uimanager.AddPortsCombo(boxItem);
                _uimanager.PortsEnumarationButtonsEnabled(true);

            }
            catch (Exception ex)
            {
                Debug.WriteLine("Error (LEScanner_DeviceDetected): " + ex.Message);
            }
        }

        public void StopLEScan()
        {
            try
            {
                LEScanner.Stop();
            }
            catch (Exception ex)
            {
                Debug.WriteLine("Error (StopLEScan): " + ex.Message);
            }
        }
        

        public bool IsConnected
        {
            get =>  comPort.IsOpen;
        }

        public event Action OnConnected;

        // OpenPort now has better error handling in case port is unavailable or whatever
        public bool OpenPort(string _portName)
        {
            try
            {
                // Проверка на случай, если будет выбран BLE устройство, но не явно
                if (_portName.Length < 4)
                    return false;

                // Reset first, so the worker waits at WaitOne instead of opening the port while it
                // is set up.
                wh.Reset();
                if (comPort.IsOpen) comPort.Close();
                // Each Parse throws FormatException or ArgumentException if
                // SetDefaultCOMParameters or the UI left the field empty or invalid. The catch
                // then re-enables the combo box and shows the error.
                comPort.BaudRate = Int32.Parse(_baudRate);
                comPort.DataBits = Int32.Parse(_dataBits);
                comPort.StopBits = (StopBits)Enum.Parse(typeof(StopBits), _stopBits);
                comPort.Parity = (Parity)Enum.Parse(typeof(Parity), _parity);
                comPort.PortName = _portName;
                comPort.Handshake = Handshake.XOnXOff;
                // One worker thread is kept alive for the port. Later calls only signal wh, and
                // the existing thread picks up the new settings on its next pass.
                if (openPortThread == null || !openPortThread.IsAlive)
                {
                    // wh is a static ManualResetEvent that stays set until ClosePort or the next
                    // OpenPort resets it, so meanwhile the worker polls every 500 ms. Each pass
                    // reopens the port if it has closed, and with this connect-wait loop it acts
                    // as an auto-reconnect.
                    wh.Set();
                    // A background thread, so that the program ends when its window closes.
                    openPortThread = new Thread(new ParameterizedThreadStart(OpenPortWorker)) { IsBackground = true };
                    openPortThread.Start(this);
                }
                else
                {
                    wh.Set();
                }
                _uimanager.PortsComboMulti.IsEnabled = false;
                return true;
            }
            catch (Exception ex)
            {
                _uimanager.PortsComboMulti.IsEnabled = true;
                Debug.WriteLine("Error (OpenPort): " + ex.Message);
                _uimanager.PortsComboMulti.IsEnabled = true;
                LogMessage(MessageType.Error, ex.Message);
                MessageBox.Show(ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Any drop to Disconnected closes the connection with ClosePort(false) and warns the user.
        /// This handler is raised on a Windows Runtime thread.
        /// </summary>
        private void Device_ConnectionStatusChanged(BluetoothLEDevice sender, object args)
        {
            var connectionStatus = sender.ConnectionStatus;

            if (connectionStatus == Windows.Devices.Bluetooth.BluetoothConnectionStatus.Disconnected)
            {
                MessageBox.Show("Connection to the paired device lost.\nReestablish the connection by ensuring the device is within range and powered on.");
                ClosePort(false);
            }
        }

        public async Task<bool> OpenBluetooth(string deviceName)
        {
            int maxAttempts = 5;

            // The loop makes maxAttempts attempts with a 3 second pause after each failure, about 15
            // seconds in total before the failure message appears.
            for (int attempt = 1; attempt <= maxAttempts; attempt++)
            {
                Debug.WriteLine("Trying to open bluetooth:");

                if (await TryOpenBluetooth(deviceName))
                {
                    Debug.WriteLine("Success!");
                    return true;
                }

                Debug.WriteLine($"Failed to open bluetooth, attempt: {attempt}");
                await Task.Delay(3000);
            }
            ClosePort(true);
            MessageBox.Show("Could not establish a connection with the paired device.\nEnsure the device is nearby, turned on, and not connected to another source.");
            return false;
        }

        public async Task<bool> TryOpenBluetooth(string deviceName)
        {
            try
            {
                // Any earlier device is closed before FromIdAsync replaces bleDevice.
                if (bleDevice != null)
                {
                    ClosePort(true);
                }

                // deviceName must hold at least two ';'-separated parts. The second part is used
                // as the Bluetooth device id and is later stored in Adress. With no ';', indexing
                // throws, and the catch below turns that into false.
                string[] parts = deviceName.Split(';');
                string deviceId = parts[1];
                Debug.WriteLine($"OpenBluetooth, ID: {deviceId}");

                // подключаемся к устройству
                bleDevice = await BluetoothLEDevice.FromIdAsync(deviceId);


                if (bleDevice != null)
                {
                    // The result of Pairing is not checked; the GATT discovery below runs even if
                    // pairing failed.
                    if (!bleDevice.DeviceInformation.Pairing.IsPaired)
                    {
                        await Pairing(deviceName);
                    }

                    var servicesResult = await bleDevice.GetGattServicesAsync();
                         

                    foreach (var svc in servicesResult.Services)
                    {
                        if (svc.Uuid == _serviceGuid)
                        {
                            Debug.WriteLine($"Service: {svc.Uuid.ToString()}");

                            gattService = svc;
                            break;
                        }
                    }

                    if (gattService != null)
                    {
                        var characteristicsResult = await gattService.GetCharacteristicsAsync();

                        foreach (var c in characteristicsResult.Characteristics)
                        {
                            if (c != null)
                            {
                                if (c.Uuid == _readGuid)
                                {
                                    // Notifications must be enabled on the read characteristic
                                    // before ValueChanged will deliver data. If the descriptor
                                    // write fails, the whole attempt fails and the caller retries.
                                    var d1 = await c.WriteClientCharacteristicConfigurationDescriptorAsync(GattClientCharacteristicConfigurationDescriptorValue.Notify);
                                    if (d1 == GattCommunicationStatus.Success)
                                    {
                                        read = c;
                                        read.ValueChanged += ReadValueChanged;

                                        SetStatus(StatusType.Connected);
                                        SetShortStatus("Smart Tweezers connected.");
                                        LogMessage(MessageType.Normal, "Device opened at " + DateTime.Now.ToString());
                                        BlDeviceConnected = true;
                                        _uimanager.PortsComboMulti.IsEnabled = false;

                                        // This is subscribed only after notifications are enabled,
                                        // so a drop before this point goes unreported.
                                        bleDevice.ConnectionStatusChanged += Device_ConnectionStatusChanged;
                                        Adress = parts[1];

                                    }
                                    else
                                    {
                                        Debug.WriteLine($"Result: {d1.ToString()}");
                                        return false;
                                    }
                                }

                                // The write characteristic is captured whichever order the
                                // characteristics come in. WriteDataBL refuses to send while it is
                                // null.
                                if (c.Uuid == _writeGuid)
                                {
                                    write = c; 
                                }
                            }
                        }

                        // Raised once the link is complete, so queued presets can be written.
                        if (BlDeviceConnected && write != null) OnConnected?.Invoke();
                    }
                    
                }
                else
                {
                    return false;
                }

                return BlDeviceConnected;
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"Error (TryOpenBluetooth): {ex.Message}");
                LogMessage(MessageType.Error, ex.Message);

                return false;
            }
        }

        public async Task<bool> Pairing(string deviceName)
        {
            try
            {
                string[] parts = deviceName.Split(';');
                string deviceId = parts[0];
                string MAC = parts[1];

                // Pairing and UnPairing look up the device by the second part of deviceName, the
                // same part TryOpenBluetooth uses as the id. The first part is read but never
                // used.
                var ble = await Windows.Devices.Bluetooth.BluetoothLEDevice.FromIdAsync(MAC);

                if (!ble.DeviceInformation.Pairing.IsPaired)
                {
                    Debug.WriteLine("Not paired, start");

                    // The same handler is attached twice to the same Custom object, so
                    // PairingRequested invokes it twice.
                    ble.DeviceInformation.Pairing.Custom.PairingRequested += CustomPairingRequestedHandler;
                    
                    DeviceInformationCustomPairing customPairing = ble.DeviceInformation.Pairing.Custom;
                    customPairing.PairingRequested += CustomPairingRequestedHandler;

                    // ConfirmOnly with Encryption pairs without a PIN.
                    // CustomPairingRequestedHandler accepts every request without asking the user.
                    DevicePairingKinds ceremoniesSelected = DevicePairingKinds.ConfirmOnly;
                    
                    DevicePairingProtectionLevel protectionLevel = DevicePairingProtectionLevel.Encryption;
                    if (!MachineSupportsProtectionLevel(customPairing, protectionLevel, ceremoniesSelected))
                    {
                        protectionLevel = DevicePairingProtectionLevel.Encryption;
                    }

                    DevicePairingResult result = await customPairing.PairAsync(ceremoniesSelected, protectionLevel);

                    if (result.Status == DevicePairingResultStatus.Paired)
                    {
                        Debug.WriteLine("+++ Paired SUCCESS!!");
                    }
                    else
                    {
                        Debug.WriteLine("--- Paired ERROR!!");
                        return false;
                    }
                        
                }
                else
                {
                    Debug.WriteLine("Already paired!!");
                    return true;
                }

                return true;
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"Parirung ERROR! {ex}");
                return false;
            }
        }

        /// <summary>
        /// This accepts every pairing request unconditionally, with no user confirmation.
        /// </summary>
        void CustomPairingRequestedHandler(DeviceInformationCustomPairing sender, DevicePairingRequestedEventArgs args)
        {
            args.Accept();            
        }

        public async Task<bool> UnPairing(string deviceName)
        {
            try
            {
                if (bleDevice != null)
                {
                    ClosePort(false);
                }

                string[] parts = deviceName.Split(';');
                string ID = parts[0];
                string MAC = parts[1];

                BluetoothLEDevice ble = await BluetoothLEDevice.FromIdAsync(MAC);

                if (ble != null)
                {
                    var res = await ble.DeviceInformation.Pairing.UnpairAsync();
                    if(res.Status == DeviceUnpairingResultStatus.Unpaired)
                    {
                        // This short delay after a successful unpair gives the system time to
                        // settle before the caller acts again.
                        await Task.Delay(500);
                        // успешно отключились
                        return true;
                    }
                    else
                    {
                        // не получилось отключиться
                        return false;
                    }
                    
                }
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"Error (Unpairing): {ex.Message}");
                LogMessage(MessageType.Error, ex.Message);
                MessageBox.Show("Unable to unpair the device.\nPlease check the connection and try again.\r\n");
            }

            return false;
        }

        #region Threaded Functions

        /// <summary>
        /// Opens port and sends event so form can synchronize methods
        /// </summary>
        public void OpenPortWorker(object param)
        {
            CommunicationManager manager = (CommunicationManager)param;

            // The loop never exits; the thread is a background one and ends with the program.
            // manager is always the same instance that started the thread.
            while (true)
            {
                Thread.Sleep(500);

                try
                {
                    wh.WaitOne();

                    if (comPort.IsOpen)
                        continue;

                    comPort.Open();
                    // Buffers are cleared right after opening so stale bytes from before the
                    // connection are not parsed as readings.
                    comPort.DiscardInBuffer();
                    comPort.DiscardOutBuffer();
                    manager.SetStatus(StatusType.Connected);
                    manager.SetShortStatus("Smart Tweezers connected.");
                    manager.LogMessage(MessageType.Normal, "Port opened at " + DateTime.Now.ToString());
                    // OnConnected is raised on this worker thread, not the UI thread, so handlers
                    // must marshal their own UI access.
                    OnConnected?.Invoke();

                }
                catch (Exception ex)
                {
                    // A failed open, for example when the device is unplugged, switches to
                    // Searching, and the next pass tries again in 500 ms.
                    manager.SetStatus(StatusType.Searching);
                    manager.SetShortStatus("Waiting for Smart Tweezers to reconnect.");
                    manager.LogMessage(MessageType.Error, ex.Message);
                }
            }
        }
        #endregion

        #region User Interface Update
        public void LogMessage(MessageType type, string msg)
        {
            _uimanager.LogMessage(type, msg);
        }

        public void SetShortStatus(string msg)
        {
            _uimanager.SetShortStatus(msg);
        }

        public void SetStatus(StatusType status)
        {
            _uimanager.SetStatus(status);
        }
        #endregion

        #region Combobox Methods
        public void SetParityValues(Object obj)
        {
            foreach (string str in Enum.GetNames(typeof(Parity)))
            {
                ((ComboBox)obj).Items.Add(str);
            }
        }
        public void SetStopBitValues(Object obj)
        {
            foreach (string str in Enum.GetNames(typeof(StopBits)))
            {
                ((ComboBox)obj).Items.Add(str);
            }
        }
        public void SetPortNameValues(Object obj)
        {
            foreach (string str in SerialPort.GetPortNames())
            {
                ((ComboBox)obj).Items.Add(str);
            }
        }
        #endregion

        ReceivedData ParseReceived(string msg)
        {
            // This expects at least seven comma-separated fields. With fewer, indexing throws
            // IndexOutOfRangeException, which both receive paths log before going on with the
            // next reading.
            string[] sValues = msg.Trim().Split(',');
            ReceivedData rData = new ReceivedData();

            rData.Raw = msg;
            rData.Timestamp = DateTime.Now;

            rData.primary.parseInit(sValues[0]);
            rData.secondary.parseInit(sValues[1]);
            rData.freq.parseInit(sValues[2]);

            rData.signal.parseInit(sValues[3]);
            rData.mode.parseInit(sValues[4]);
            rData.tolerance.parseInit(sValues[5]);
            rData.nullmode.parseInit(sValues[6]);

            return rData;
        }

        void ProcessReceived(ReceivedData data)
        {
            _uimanager.DisplayMeasured(data);
        }

        #region COM Port Events

        /// <summary>
        /// Occurs when data is recieved through the port.
        /// This method collects the data, and either saves it to the buffer,
        /// or sends it to the interpet data method.
        /// </summary>
        private void comPort_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            if (!comPort.IsOpen)
            {
                return;
            }
            // Incoming bytes are ignored unless the worker thread that opens the port is still
            // running; before OpenPort has started it there is none.
            if (openPortThread == null || !openPortThread.IsAlive)
            {
                return;
            }

            // The event can fire with an empty buffer; returning here avoids allocating and
            // reading a zero-length array.
            if (comPort.BytesToRead == 0) { return; }

            try
            {
                switch (CurrentTransmissionType)
                {
                    case TransmissionType.Text:
                        // Obtain the number of bytes waiting in the port's buffer
                        byte[] data = new byte[comPort.BytesToRead];
                        int readBytes = comPort.Read(data, 0, data.Length);
                        // Data is decoded as ASCII here but as UTF-8 on the Bluetooth path, and
                        // CR/LF are trimmed only at the ends of each chunk, not inside it.
                        string str = System.Text.Encoding.ASCII.GetString(data, 0, readBytes).Trim('\r', '\n');

                        int firstIndex = str.IndexOf(';');
                        // Each ';' completes one reading, the first of them joined to the buffered
                        // tail, so a chunk holding two complete readings yields both.
                        while (firstIndex != -1)
                        {
                            var str2 = bufferMeasure + str.Substring(0, firstIndex+1);
                            // The reading is cut at the first 'C', 'R', 'L', 'Z' or 'E', so any
                            // leading bytes before that letter are dropped. With no such letter,
                            // or three characters or fewer, nothing is logged or parsed, but the
                            // buffer is still reset below.
                            var index = str2.IndexOfAny(new char[] { 'C', 'R', 'L', 'Z', 'E' });

                            if (str2.Length > 3 && index != -1)
                            {
                                str2 = str2.Substring(index);

                                Debug.WriteLine(str2);
                                LogMessage(MessageType.Incoming, str2);
                                try
                                {
                                    ProcessReceived(ParseReceived(str2));
                                }
                                catch (Exception ex)
                                {
                                    // A malformed reading is logged and skipped; the framing
                                    // goes on with the next one.
                                    LogMessage(MessageType.Error, ex.Message);
                                }
                            }

                            // The remainder after this ';' is framed in turn, and what follows the
                            // last one becomes the new buffer. Example: buffer "R1.2" plus chunk
                            // "3,4;C5,6;C7" gives the readings "R1.23,4;" and "C5,6;" and leaves
                            // "C7" buffered.
                            str = str.Substring(firstIndex + 1);
                            bufferMeasure = string.Empty;
                            firstIndex = str.IndexOf(';');

                            SetShortStatus("Receiving Data from Smart Tweezers");
                        }
                        bufferMeasure += str;

                        break;
                    case TransmissionType.Hex:
                        // Retrieve number of bytes in the buffer
                        int bytes = comPort.BytesToRead;
                        // Create a byte array to hold the awaiting data
                        byte[] comBuffer = new byte[bytes];
                        // Read the data and store it
                        comPort.Read(comBuffer, 0, bytes);
                        // Display the data to the user
                        LogMessage(MessageType.Incoming, ByteToHex(comBuffer));
                        break;
                    default:
                        // Read the data waiting in the port's buffer
                        string comBuffer2 = comPort.ReadExisting();

                        // display the data to the user
                        LogMessage(MessageType.Incoming, comBuffer2);
                        break;
                }
            }
            catch (Exception ex)
            {
                LogMessage(MessageType.Error, ex.Message);
            }
            
        }

        /// <summary>
        /// This runs on a Windows Runtime callback thread, not the UI thread, and it shares
        /// bufferMeasure with the serial handler. Any transmission type other than Text or Hex is
        /// silently dropped.
        /// </summary>
        private async void ReadValueChanged(GattCharacteristic sender, GattValueChangedEventArgs args)
        {
            
            var reader = DataReader.FromBuffer(args.CharacteristicValue);
            var data = new byte[reader.UnconsumedBufferLength];
            reader.ReadBytes(data);
            string receivedData = Encoding.UTF8.GetString(data);

            switch (CurrentTransmissionType)
            {
                case TransmissionType.Text:
                    ProcessTextData(receivedData);
                    break;
                case TransmissionType.Hex:
                    ProcessHexData(data);
                    break;
            }
        }

        private void ProcessTextData(string receivedData)
        {
            int firstIndex = receivedData.IndexOf(';');
            while (firstIndex != -1)
            {
                // This is the same framing as the serial text path. Here CR/LF are trimmed from
                // the joined reading rather than from the raw chunk.
                string result = (bufferMeasure + receivedData.Substring(0, firstIndex + 1)).Trim('\r', '\n');
                var index = result.IndexOfAny(new char[] { 'C', 'R', 'L', 'Z', 'E' });

                if (result.Length > 3 && index != -1)
                {
                    result = result.Substring(index);

                    Debug.WriteLine(result);
                    LogMessage(MessageType.Incoming, result);
                    // Caught here, so a malformed reading cannot escape the async void handler
                    // and end the program.
                    try
                    {
                        ProcessReceived(ParseReceived(result));
                    }
                    catch (Exception ex)
                    {
                        LogMessage(MessageType.Error, ex.Message);
                    }
                }

                // The text after this terminator is framed in turn, and any text after the last
                // one is kept for the next notification, so one reading can span several BLE
                // notifications.
                receivedData = receivedData.Substring(firstIndex + 1);
                bufferMeasure = string.Empty;
                firstIndex = receivedData.IndexOf(';');

                SetShortStatus("Receiving Data from Smart Tweezers");
            }
            bufferMeasure += receivedData;
        }

        private void ProcessHexData(byte[] data)
        {
            LogMessage(MessageType.Incoming, ByteToHex(data));
        }

        private void comPort_ErrorReceived(object sender, SerialErrorReceivedEventArgs e)
        {
        }
        #endregion
    }
}
