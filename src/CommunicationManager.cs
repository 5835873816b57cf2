/*
 * Manages one serial link to the tweezers device. It holds the port settings as strings, opens the
 * port from a background worker that retries every half second, and sends outgoing messages as
 * text or hex. Incoming text is split into ';'-terminated lines, which are parsed into
 * ReceivedData and handed to the UI manager. OpenPort applies the settings and sets the shared
 * wait handle that lets the worker proceed; ClosePort closes the port, resets that handle and
 * aborts the worker. SetDefaultCOMParameters or the property setters must run before OpenPort,
 * because empty settings make its Int32 and Enum parses throw.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.IO.Ports;
using System.Threading;
using System.Management;
using System.Windows;
using System.Windows.Controls;

namespace SmartTweezers_BT_Util
{
    public class CommunicationManager
    {
        /// <summary>
        /// Selects how WriteData encodes outgoing messages and how comPort_DataReceived decodes
        /// incoming bytes; it starts as Text, the enum's first member.
        /// </summary>
        private TransmissionType _transType;
        /// <summary>
        /// Receives every log line, status change, port list and parsed measurement this class
        /// produces.
        /// </summary>
        private UIManager _uimanager;
        // -------------------------------------- properties ----------------------------------------
        #region Properties
        //Default parameter values for serial port
        public string[] arr_default_baud_rate = { "300", "600", "1200", "2400", "4800", "9600", "14400", "28800", "36000", "115200" };
        /// <summary>
        /// Entries such as " 8" keep a leading space; Int32.Parse in OpenPort accepts surrounding
        /// whitespace, so they still parse.
        /// </summary>
        public string[] arr_default_data_bits = { "7", " 8", " 9" };
        /// <summary>
        /// These names must match member names of the System.IO.Ports StopBits and Parity enums,
        /// because OpenPort turns them back into values with Enum.Parse.
        /// </summary>
        public string[] arr_default_stop_bits = { "None", "One", "Two", "OnePointFive" };
        public string[] arr_default_parity = { "None", "Odd", "Even", "Mark", "Space" };
        public string[] arr_default_port = { "COM5" };

        /// <summary>
        /// Settings stay as text, as picked in the UI, and are converted only in OpenPort; an empty
        /// or malformed value makes the parse throw there, which OpenPort logs before returning
        /// false.
        /// </summary>
        private string _baudRate = string.Empty;
        public string BaudRate
        {
            get { return _baudRate; }
            set { _baudRate = value; }
        }

        private string _parity = string.Empty;
        public string Parity
        {
            get { return _parity; }
            set { _parity = value; }
        }

        private string _stopBits = string.Empty;
        public string StopBits
        {
            get { return _stopBits; }
            set { _stopBits = value; }
        }

        private string _dataBits = string.Empty;
        public string DataBits
        {
            get { return _dataBits; }
            set { _dataBits = value; }
        }

        private string _portName = string.Empty;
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

        // ---------------------------------------------------------------------------------------------

        #region Enums
        //enums
        public enum MessageType
        {
            Incoming,
            Outgoing,
            Normal,
            Warning,
            Error
        }
        /// <summary>
        /// Passed to the UI manager through SetStatus: Connected after the worker opens the port,
        /// Searching after a failed open attempt, Disconnected after ClosePort.
        /// </summary>
        public enum StatusType
        {
            Disconnected,
            Searching,
            Connected
        }

        public enum TransmissionType
        {
            Text,
            Hex
        }
        #endregion
        // -------------------------------------- Member Variables ---------------------------------
        private SerialPort comPort = new SerialPort();
        /// <summary>
        /// Holds the text received after the last ';', so a line split across several DataReceived
        /// events is joined back together before parsing.
        /// </summary>
        private string bufferMeasure = string.Empty;

        /// <summary>
        /// Runs openPortWorker. OpenPort creates it when it is absent or dead, and ClosePort and
        /// Dispose abort it.
        /// </summary>
        Thread openPortThread;

        // ---------------------------------------------------------------------------------------------

        #region Constructors
        public CommunicationManager(UIManager uimanager)
        {
            // Until SetDefaultCOMParameters or the setters fill these, OpenPort cannot parse them
            // and returns false.
            _baudRate = string.Empty;
            _parity = string.Empty;
            _stopBits = string.Empty;
            _dataBits = string.Empty;
            _portName = string.Empty;

            _uimanager = uimanager;
            // Both handlers are attached once, here, so closing and reopening the port adds no
            // duplicate subscriptions. SerialPort raises these events on a secondary thread, not
            // the UI thread.
            comPort.DataReceived += new SerialDataReceivedEventHandler(comPort_DataReceived);
            comPort.ErrorReceived += new SerialErrorReceivedEventHandler(comPort_ErrorReceived);
        }
        
        /// <summary>
        /// Picks 115200 baud (index 9), no parity, one stop bit, 8 data bits and COM5 by position
        /// in the arrays above, so reordering an array changes these defaults.
        /// </summary>
        public void SetDefaultCOMParameters()
        {
            _baudRate = arr_default_baud_rate[9];
            _parity = arr_default_parity[0];
            _stopBits = arr_default_stop_bits[1];
            _dataBits = arr_default_data_bits[1];
            _portName = arr_default_port[0];
        }
        #endregion
        // ---------------------------------------------------------------------------------------------
        #region Close/Dispose
        public void Dispose()
        {
            // The worker loops forever, so it is stopped here before comPort is released.
            if (openPortThread != null)
            {
                openPortThread.Abort();
            }
            comPort.Dispose();
        }
        #endregion 
        // ---------------------------------------------------------------------------------------------
        #region WriteData
        public void WriteData(string msg)
        {
            // Text sends UTF-8 bytes and opens the port first if needed; Hex parses the message
            // into bytes and logs them back as normalized hex; any other value writes the string
            // with the port's own encoding. Only the Hex branch catches exceptions, so in the
            // others an open or write failure reaches the caller.
            switch (CurrentTransmissionType)
            {
                case TransmissionType.Text:
                    if (comPort.IsOpen == false) comPort.Open();

                    //send the message to the port
                    byte[] _dataBuffer = Encoding.UTF8.GetBytes(msg);
                    comPort.Write(_dataBuffer, 0, _dataBuffer.Length);

                    //display the message
                    _uimanager.LogMessage(MessageType.Outgoing, msg);

                    break;
                // This branch does not open the port itself; if the port is closed, Write throws
                // InvalidOperationException, which the catch below logs.
                case TransmissionType.Hex:
                    try
                    {
                        //convert the message to byte array
                        byte[] _dataBuffer2 = HexToByte(msg);

                        //send the message to the port
                        comPort.Write(_dataBuffer2, 0, _dataBuffer2.Length);

                        //convert back to hex and display
                        _uimanager.LogMessage(MessageType.Outgoing, ByteToHex(_dataBuffer2));
                    }
                    catch (Exception ex)
                    {
                        //display error message
                        _uimanager.LogMessage(MessageType.Error, ex.Message);
                    }
                    break;
                default:
                    if (comPort.IsOpen == false) comPort.Open();

                    //send the message to the port
                    comPort.Write(msg);

                    //display the message
                    _uimanager.LogMessage(MessageType.Outgoing, msg);

                    break;
            }

        }
        /// <summary>
        /// Spaces are removed first, so "0A 1F" becomes {0x0A, 0x1F}. Non-hex digits throw
        /// FormatException and an odd count of digits ArgumentOutOfRangeException, which WriteData
        /// catches and logs.
        /// </summary>
        private byte[] HexToByte(string msg)
        {
            //remove any spaces from hex format
            msg = msg.Replace(" ", "");
            //create a byte array the length of the
            //divided by 2 (Hex is 2 characters in length)
            byte[] comBuffer = new byte[msg.Length / 2];
            //loop through the length of the provided string
            for (int i = 0; i < msg.Length; i += 2)
                //convert each set of 2 characters to a byte
                //and add to the array
                comBuffer[i / 2] = Convert.ToByte(msg.Substring(i, 2), 16);

            //return the array
            return comBuffer;
        }
        /// <summary>
        /// Each byte becomes two hex digits and a space, uppercased at the end, so {0x0A, 0xFF}
        /// gives "0A FF " with a trailing space. The builder is sized at three characters per byte.
        /// </summary>
        private string ByteToHex(byte[] comByte)
        {
            //create a new StringBuilder object
            StringBuilder builder = new StringBuilder(comByte.Length * 3);
            //loop through each byte in the array
            foreach (byte data in comByte)
                //convert the byte to a string and add to the stringbuilder
                builder.Append(Convert.ToString(data, 16).PadLeft(2, '0').PadRight(3, ' '));
            //return the converted value
            return builder.ToString().ToUpper();
        }
        #endregion
        // ---------------------------------------------------------------------------------------------
        #region ReceiveData
        public void EnumerateSuitablePorts()
        {
            // Asks WMI for Plug and Play devices whose name contains "USB Serial Port" and whose
            // manufacturer contains "FTDI", takes the COMn part of each name, and hands the list
            // to the UI manager.
            List<string> portNames = new List<string>();
            try
            {
                using ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT * FROM Win32_PnPEntity WHERE Name LIKE '%USB Serial Port%' and Manufacturer like '%FTDI%'");
                
                // With a debugger attached, COM10 and COM11 are listed ahead of the found ports,
                // whether or not they exist.
                if (System.Diagnostics.Debugger.IsAttached)
                {
                    portNames.Add("COM10");
                    portNames.Add("COM11");
                }

                using ManagementObjectCollection found = searcher.Get();
                foreach (ManagementObject queryObj in found)
                {
                    string name = queryObj["Name"].ToString();
                    queryObj.Dispose();
                    // A device name such as "USB Serial Port (COM7)" yields "COM7". The match
                    // ignores case, and names without a COM number are skipped.
                    Regex regex = new Regex(@"COM\d+", RegexOptions.IgnoreCase);
                    Match match = regex.Match(name);
                    if (match.Success)
                    {
                        portNames.Add(match.Value);
                    }
                }
                // Reached only when the query succeeds. A ManagementException shows a message box
                // instead and leaves the combo unchanged, while other exceptions propagate.
                _uimanager.FillPortsCombo(portNames);
            }
            catch (ManagementException ex)
            {
                MessageBox.Show("An error occurred while querying for WMI data: " + ex.Message);
            }


        }

        /// <summary>
        /// Gate for the worker: OpenPort sets it so each loop pass may try to open the port, and
        /// ClosePort resets it so the worker blocks at WaitOne. Because it is static, every
        /// CommunicationManager instance shares it.
        /// </summary>
        private static EventWaitHandle wh = new ManualResetEvent(false);
        public bool IsConnected
        {
            // Reports only whether the port is open at this moment; the worker may open it later.
            get { return comPort.IsOpen;}
        }
        /// <summary>
        /// Raised on the worker thread each time the worker opens the port, including reopens after
        /// a failed attempt.
        /// </summary>
        public event Action OnConnected;

        /// <summary>
        /// Applies the settings and starts or wakes the worker. True means an open was scheduled,
        /// not that the port is open, because the open happens later on the worker. The parameter,
        /// not the PortName property, picks the port. A name shorter than four characters, such as
        /// "COM", returns false without touching the port, and a null name throws inside the try,
        /// so it is logged and also returns false.
        /// </summary>
        public bool OpenPort(string _portName)
        {
            try
            {
                if (_portName.Length < 4)
                    return false;
                //check if the port is open, if so then close it
                if (comPort.IsOpen == true) comPort.Close();


                //prepare to open the port
                comPort.BaudRate = Int32.Parse(_baudRate);
                comPort.DataBits = Int32.Parse(_dataBits);
                comPort.StopBits = (StopBits)System.Enum.Parse(typeof(StopBits), _stopBits);
                comPort.Parity = (Parity)System.Enum.Parse(typeof(Parity), _parity);
                comPort.PortName = _portName;
                // XOn/XOff flow control is always set; no property selects the handshake.
                comPort.Handshake = Handshake.XOnXOff;

                // Keeps a single worker: a live thread is only woken through the handle, never
                // replaced.
                if (openPortThread == null || openPortThread.IsAlive == false)
                {
                    wh.Set();
                    openPortThread = new Thread(openPortWorker);
                    openPortThread.Start(this);
                }
                else
                {
                    wh.Set();
                }
                return true;
            }
            catch (Exception ex)
            {
                LogMessage(MessageType.Error, ex.Message);
                return false;

            }
        }
        /// <summary>
        /// Every half second it waits for the handle and, if the port is closed, opens it, clears
        /// both buffers and reports Connected. A failed open reports Searching and is retried on
        /// the next pass. The loop has no exit of its own; the exception filter lets
        /// ThreadAbortException through, so only an abort ends it.
        /// </summary>
        public void openPortWorker(object param)
        {
            // The instance arrives as the thread argument; OpenPort passes this, so obj and this
            // are the same object.
            CommunicationManager obj = (CommunicationManager)param;
            while (true)
            {
                Thread.Sleep(500); // check only at every 0.5 second.
                #region Try to Open Smart Tweezers
                
                try
                {
                    wh.WaitOne();
                    if (!obj.comPort.IsOpen)
                    {
                        obj.comPort.Open(); //open the port
                        // Drops bytes already queued in either direction at the moment of opening,
                        // so line framing starts from fresh data.
                        obj.comPort.DiscardInBuffer();
                        obj.comPort.DiscardOutBuffer();

                        obj.SetStatus(CommunicationManager.StatusType.Connected);
                        obj.SetShortStatus("Smart Tweezers connected.");
                        obj.LogMessage(MessageType.Normal, "Port opened at " + DateTime.Now);

                        if (OnConnected != null)
                            OnConnected();
                    }
                }
                catch (Exception ex) when (!(ex is ThreadAbortException))
                {
                    obj.SetStatus(CommunicationManager.StatusType.Searching);
                    obj.SetShortStatus("Waiting for Smart Tweezers to reconnect.");
                    obj.LogMessage(MessageType.Error, ex.Message);

                }
                #endregion
                
            }
        }

        /// <summary>
        /// These three wrappers forward to the UI manager. They are called from the worker and from
        /// the serial event thread, so any marshalling to the UI thread is left to the UI manager.
        /// </summary>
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

        /* close the port */
        public bool ClosePort()
        {
            try
            {
                //check if the port is open, if so then close it
                if (comPort.IsOpen == true)
                {
                    // Lowers RTS and DTR and drops unread input before the close below.
                    comPort.RtsEnable = false;
                    comPort.DtrEnable = false;
                    comPort.DiscardInBuffer();
                    // this one may take up to 30 second.
                    comPort.Close();
                }
                // Disconnected is reported even when the port was already closed, so calling this
                // twice is harmless.
                SetStatus(CommunicationManager.StatusType.Disconnected);

                // Resetting the handle makes a worker that is still running block at WaitOne
                // instead of reopening the port.
                wh.Reset();
                if (openPortThread != null && openPortThread.IsAlive)
                {
                    // Once the worker is gone, comPort_DataReceived ignores incoming data, and the
                    // next OpenPort starts a new thread.
                    openPortThread.Abort(this);
                }
                return true;
            }
            catch (Exception ex)
            {
                //raise the error event
                LogMessage(MessageType.Error, ex.Message);
                return false;
            }
        }

        /// <summary>
        /// obj must be a ComboBox, or the cast throws InvalidCastException. Items are appended, so
        /// a second call lists each name twice; the same holds for the two methods below.
        /// </summary>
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
            // Lists every port the system reports, unlike EnumerateSuitablePorts, which keeps only
            // FTDI USB serial ports.
            foreach (string str in SerialPort.GetPortNames())
            {
                ((ComboBox)obj).Items.Add(str);
            }
        }

        private void comPort_ErrorReceived(object sender, SerialErrorReceivedEventArgs e)
        {
            
        }

        /// <summary>
        /// Expects at least seven comma-separated fields, in the order primary, secondary,
        /// frequency, signal, mode, tolerance, null mode. Fewer fields throw
        /// IndexOutOfRangeException. comPort_DataReceived logs this and drops the line.
        /// </summary>
        private ReceivedData parseReceived(string msg)
        {
            // The ';' that ended the line is still there, so it stays on the last field; with
            // exactly seven fields, the null-mode text ends with ';'.
            string[] msg_comp = msg.Trim().Split(new char[] { ',' });

            ReceivedData ret = new ReceivedData();
            ret.Raw = msg;
            // Taken when the line is parsed, not when its first byte arrived.
            ret.Timestamp = DateTime.Now;

            ret.primary.parseInit(msg_comp[0]);
            ret.secondary.parseInit(msg_comp[1]);

            ret.freq.parseInit(msg_comp[2]);

            ret.signal.parseInit(msg_comp[3]);
            ret.mode.parseInit(msg_comp[4]);

            ret.tolerance.parseInit(msg_comp[5]);

            ret.nullmode.parseInit(msg_comp[6]);

            return ret;


        }

        private void ProcessReceived(ReceivedData data)
        {
            _uimanager.DisplayMeasured(data);
        }
        //handle the data received event
        private void comPort_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            // Data is handled only while the port is open and the worker is alive; bytes skipped
            // here stay in the driver buffer.
            if (!comPort.IsOpen)
                return;
            // Data arriving while no worker is alive, as after ClosePort or before OpenPort, is
            // ignored.
            if (openPortThread == null || !openPortThread.IsAlive)
                return;
            if (comPort.BytesToRead == 0)
                return;
            try
            {
                switch (CurrentTransmissionType)
                {
                    case TransmissionType.Text:

                        // Reads only the bytes available now. ASCII decoding turns any byte above
                        // 127 into '?'.
                        byte[] bytesToRead = new byte[comPort.BytesToRead];
                        int nread = comPort.Read(bytesToRead, 0, bytesToRead.Length);

                        // Trim removes CR and LF only at the ends of the chunk; CR or LF between
                        // lines stays until the start-letter search below cuts it off.
                        string msg = System.Text.Encoding.ASCII.GetString(bytesToRead, 0, nread).Trim(new char[] { '\r', '\n' });
                        // parse the message and check if is it a complete message

                        int pos = msg.IndexOf(';');
                        // Each ';' in a chunk completes a line. Everything after the last one is
                        // kept in bufferMeasure as the start of the next line.
                        while (pos != -1)
                        { // there is at least one message in this buffer
                            string msgToLog = bufferMeasure + msg.Substring(0, pos+1);

                            // A line is kept only if it is longer than three characters and
                            // contains C, R, L, Z or E, and anything before the first of those
                            // letters is dropped; for example "\nR100.0k,..." is kept from the "R"
                            // onward.
                            int startPos = msgToLog.IndexOfAny(new[] { 'C', 'R', 'L', 'Z', 'E' });
                            if (msgToLog.Length > 3 && startPos != -1)
                            {
                                msgToLog = msgToLog.Substring(startPos);
                                LogMessage(MessageType.Incoming, msgToLog); // log only valid message
                                try
                                {
                                    ProcessReceived(parseReceived(msgToLog));
                                }
                                catch (Exception ex)
                                {
                                    // a malformed line is logged and skipped
                                    LogMessage(MessageType.Error, ex.Message);
                                }
                            }
                            // the rest of the chunk is framed in turn
                            msg = msg.Substring(pos + 1);
                            // The carried-over piece was used by the first complete line, so later
                            // lines in this chunk start fresh.
                            bufferMeasure = string.Empty;
                            pos = msg.IndexOf(';');
                            SetShortStatus("Receiving Data from Smart Tweezers");
                        }
                        // the buffer contains pieces of commands
                        bufferMeasure += msg;
                        break;
                    case TransmissionType.Hex:

                        // Hex mode reads and logs all available bytes, with no framing or parsing;
                        // the default branch below reads with the port's encoding.
                        int n = comPort.BytesToRead;
                        byte[] comBuffer = new byte[n];
                        comPort.Read(comBuffer, 0, n);
                        LogMessage(MessageType.Incoming, ByteToHex(comBuffer));
                        break;
                    default:

                        string indata = comPort.ReadExisting();
                        LogMessage(MessageType.Incoming, indata);
                        break;
                } // switch
            }
            catch (Exception ex)
            {
                // A read failure is logged, and any partial line already in bufferMeasure is kept
                // for the next event.
                LogMessage(MessageType.Error, ex.Message);
            }

        }
        #endregion
    }

}
