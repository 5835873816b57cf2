using System;
using System.Threading.Tasks;
using Windows.Devices.Enumeration;

namespace SmartTweezers_BT_Util.Manager
{
    /// <summary>
    /// Watches for Bluetooth LE devices, paired or not, and raises DeviceDetected for each one
    /// found. The event comes on a watcher thread.
    /// </summary>
    public class BluetoothLEScanner : IDisposable
    {
        /// <summary>
        /// Association endpoints of the Bluetooth LE protocol.
        /// </summary>
        private const string BluetoothLESelector = "System.Devices.Aep.ProtocolId:=\"{bb7bb05e-5972-42b5-94fc-76eaa7084d49}\"";

        public class DeviceInfo
        {
            public string ID { get; set; }
            public string Name { get; set; }
            /// <summary>
            /// The device id, which BluetoothLEDevice.FromIdAsync takes; it ends with the device's
            /// own address.
            /// </summary>
            public string Address { get; set; }
            /// <summary>
            /// The last five characters of the address, as the window shows a connected device.
            /// </summary>
            public string Show { get; set; }
        }

        public event Action<DeviceInfo> DeviceDetected;

        private DeviceWatcher watcher = null;

        /// <summary>
        /// Stops any scan still running and starts a fresh one.
        /// </summary>
        public Task StartScanAsync()
        {
            Stop();

            watcher = DeviceInformation.CreateWatcher(BluetoothLESelector, null, DeviceInformationKind.AssociationEndpoint);
            watcher.Added += Watcher_Added;
            // Without Updated and Removed handlers the watcher reports no device that appears
            // after its first pass; the list is filled from Added alone.
            watcher.Updated += Watcher_UpdatedOrRemoved;
            watcher.Removed += Watcher_UpdatedOrRemoved;
            watcher.Start();

            return Task.CompletedTask;
        }

        private void Watcher_Added(DeviceWatcher sender, DeviceInformation args)
        {
            DeviceDetected?.Invoke(new DeviceInfo
            {
                ID = args.Id,
                Name = args.Name,
                Address = args.Id,
                Show = args.Id.ToUpper().Substring(args.Id.Length - 5)
            });
        }

        private void Watcher_UpdatedOrRemoved(DeviceWatcher sender, DeviceInformationUpdate args)
        {
        }

        public void Stop()
        {
            if (watcher == null) return;

            watcher.Added -= Watcher_Added;
            watcher.Updated -= Watcher_UpdatedOrRemoved;
            watcher.Removed -= Watcher_UpdatedOrRemoved;
            if (watcher.Status == DeviceWatcherStatus.Started || watcher.Status == DeviceWatcherStatus.EnumerationCompleted)
            {
                watcher.Stop();
            }
            watcher = null;
        }

        public void Dispose()
        {
            Stop();
        }
    }
}
