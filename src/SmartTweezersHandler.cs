/*
 * Finds the serial port name for the tweezers' Bluetooth link and reports progress through a
 * UIManager. The public findSmartTweezers delegates to _findSmartTweezers3, which sets the port to
 * COM8 and succeeds; _findSmartTweezers2 instead takes the first serial port that WMI reports. The
 * other private helpers check a device against the local Bluetooth service entries in the
 * registry, matching a friendly-name substring and a hex address taken from a PnP device ID.
 */
using System;
using System.Text;
using System.IO.Ports;
using System.Windows;
using System.Management;
using Microsoft.Win32;
using SmartTweezers_BT_Util.Manager;

namespace SmartTweezers_BT_Util
{
    class SmartTweezersHandler
    {
        /// <summary>
        /// Friendly-name substrings. Slot 0 holds placeholder text unless the one-argument
        /// constructor overwrites it.
        /// </summary>
        string[] sST_FriendlyNameSubstring = { "reserved_space_to_replace", "RN42", "SMART TWEEZERS", "Smart Tweezers" };

        /// <summary>
        /// Path under HKEY_LOCAL_MACHINE. confirmInRegistry appends a device GUID to it, so it must
        /// keep its trailing backslash.
        /// </summary>
        string sST_registryPath = @"SYSTEM\CurrentControlSet\services\BTHPORT\Parameters\LocalServices\";
        
        public SmartTweezersHandler()
        {
        }
        public SmartTweezersHandler(string _sST_FriendlyNameSubstring)
        {
            // Only the first substring is replaced; the names in the other slots stay in the list.
            sST_FriendlyNameSubstring[0] = _sST_FriendlyNameSubstring;
        }

        public bool findSmartTweezers(ref string _portName , UIManager manager)
        {
            // On true, _portName holds the port to open.
            return _findSmartTweezers3(ref _portName, manager);
        }

        private bool _findSmartTweezers2(ref string _portName, UIManager manager)
        {
            try
            {
                manager.SetStatus(CommunicationManager.StatusType.Searching);
                manager.SetShortStatus("Looking for Smart Tweezers");
                manager.LogMessage(CommunicationManager.MessageType.Normal,"Looking for Smart Tweezers Bluetooth Device");

                ManagementObjectSearcher searcher = new ManagementObjectSearcher(new SelectQuery("Win32_SerialPort"));

                // Returns on the first port WMI yields, whatever device it is, and uses its
                // DeviceID as the port name, so the loop body runs at most once.
                foreach (ManagementObject port in searcher.Get())
                {
                    string caption = port.GetPropertyValue("PNPDeviceID").ToString();

                    string COMnumber = port.GetPropertyValue("DeviceID").ToString();

                    _portName = COMnumber;

                    manager.LogMessage(CommunicationManager.MessageType.Normal,"Found Smart Tweezers on port " + _portName);
                    // The status moves from Searching to Disconnected: a port is known but not yet
                    // opened.
                    manager.SetStatus(CommunicationManager.StatusType.Disconnected);
                    return true;
                }

                // Reached only when WMI reports no serial port; _portName keeps its incoming
                // value.
                manager.SetShortStatus("Smart Tweezers are not installed");
                manager.LogMessage(CommunicationManager.MessageType.Normal,"Smart Tweezers Bluetooth Device has not been found");
                return false;

            }
            catch (Exception e)
            {
                // WMI errors are logged and reported as not found, and the status is left at
                // Searching.
                manager.LogMessage(CommunicationManager.MessageType.Error, e.Message);
                return false;
            }
        }

        private bool _findSmartTweezers3(ref string _portName, UIManager manager)
        {
            try
            {
                manager.SetStatus(CommunicationManager.StatusType.Searching);
                manager.SetShortStatus("Looking for Smart Tweezers");
                manager.LogMessage(CommunicationManager.MessageType.Normal, "Looking for Smart Tweezers Bluetooth Device");

                // The port name is set without querying the system, and the status stays at
                // Searching, unlike in the WMI variant.
                _portName = "COM8";

                return true;
            }
            catch (Exception e)
            {
                manager.LogMessage(CommunicationManager.MessageType.Error, e.Message);
                return false;
            }
        }
        private bool confirmInRegistry(string deviceGUID, string[] confirmThisName, string confirmThisAddress)
        {
            string comPortRegistryEntry = sST_registryPath + deviceGUID;

            // OpenSubKey returns null when the GUID has no entry, and that gives false.
            RegistryKey key = Registry.LocalMachine.OpenSubKey(comPortRegistryEntry);

            if (key != null)
            {
                foreach (string device in key.GetSubKeyNames())
                {
                    RegistryKey devKey = key.OpenSubKey(device);
                    if (devKey != null)
                    {
                        // Each subkey needs a ServiceName value and an AssocBdAddr byte array. If
                        // either is missing this throws, and nothing in this method catches it.
                        string devName = devKey.GetValue("ServiceName").ToString();

                        string deviceAddress = ByteToHexReverseNoSpace((byte[])devKey.GetValue("AssocBdAddr"));

                        foreach (string name in confirmThisName)
                        {
                            // Both tests are substring matches: any listed name plus the address.
                            // The first subkey that matches returns true.
                            if (devName.Contains(name) && deviceAddress.Contains(confirmThisAddress))
                            {
                                return true;
                            }
                        }

                    }
                }
            }

            return false;
        }
        /// <summary>
        /// Returns the first {...} group of a PnP ID, braces included; "BTHENUM\{1234}_X" gives
        /// "{1234}". Both braces must be present, with '{' first.
        /// </summary>
        private string extractGUID(string pnpId)
        {
            int start_i = pnpId.IndexOf('{');
            int end_i = pnpId.IndexOf('}');

            string GUID = pnpId.Substring(start_i, (end_i - start_i) + 1);

            return GUID;

        }

        /// <summary>
        /// Keeps the first 12 characters of the last '&amp;'-separated section, so
        /// "A&amp;B&amp;001122AABBCC_C" gives "001122AABBCC". A shorter last section makes
        /// Substring throw.
        /// </summary>
        private string extractBTAddress(string pnpId)
        {
            string[] sections = pnpId.Split('&');
            string address = sections[sections.Length - 1].Substring(0, 12);
            return address;
        }

        /// <summary>
        /// Writes the bytes in reverse order as two-digit upper-case hex with no separators, so
        /// {0x0A, 0xBC} gives "BC0A". confirmInRegistry compares this text against an address
        /// string.
        /// </summary>
        private string ByteToHexReverseNoSpace(byte[] comByte)
        {
            //create a new empty string
            StringBuilder hex = new StringBuilder(comByte.Length * 3);
            for (int i = comByte.Length - 1; i >= 0; i--)
                hex.Append(Convert.ToString(comByte[i], 16).PadLeft(2, '0'));

            return hex.ToString().ToUpper();
        }

    }
}
