namespace SmartTweezers_BT_Util.Manager
{
    using System;
    using Windows.Devices.Enumeration;

    public partial class CommunicationManager
    {
        /// <summary>
        /// Closes the serial port and releases the Bluetooth LE link; it may be called again on a
        /// closed link, and from the Bluetooth status thread. keepStatus is true only when
        /// TryOpenBluetooth closes an old link before a new one: the status and the buttons are
        /// then left alone. Otherwise the status goes to Disconnected and the device list is
        /// enabled again.
        /// </summary>
        public void ClosePort(bool keepStatus)
        {
            // Reset first, so the worker waits at WaitOne instead of opening the port again.
            wh.Reset();
            try
            {
                if (comPort.IsOpen)
                {
                    comPort.RtsEnable = false;
                    comPort.DtrEnable = false;
                    comPort.DiscardInBuffer();
                    comPort.Close();
                }
            }
            catch (Exception ex)
            {
                LogMessage(MessageType.Error, ex.Message);
            }

            // Unsubscribed before the device goes, so a close by the user reports no lost
            // connection.
            if (read != null) read.ValueChanged -= ReadValueChanged;
            if (bleDevice != null) bleDevice.ConnectionStatusChanged -= Device_ConnectionStatusChanged;
            gattService?.Dispose();
            bleDevice?.Dispose();
            gattService = null;
            bleDevice = null;
            read = null;
            write = null;
            BlDeviceConnected = false;

            if (keepStatus) return;

            SetStatus(StatusType.Disconnected);
            _uimanager.PortsComboMulti.Dispatcher.Invoke(new Action(() => _uimanager.PortsComboMulti.IsEnabled = true));
        }

        /// <summary>
        /// EncryptionAndAuthentication needs a ceremony that authenticates, one of the PIN kinds;
        /// the lower levels are met by any ceremony.
        /// </summary>
        private bool MachineSupportsProtectionLevel(DeviceInformationCustomPairing customPairing, DevicePairingProtectionLevel protectionLevel, DevicePairingKinds ceremonies)
        {
            if (protectionLevel == DevicePairingProtectionLevel.EncryptionAndAuthentication)
            {
                return (ceremonies & (DevicePairingKinds.DisplayPin | DevicePairingKinds.ProvidePin | DevicePairingKinds.ConfirmPinMatch)) != 0;
            }
            return ceremonies != DevicePairingKinds.None;
        }
    }
}
