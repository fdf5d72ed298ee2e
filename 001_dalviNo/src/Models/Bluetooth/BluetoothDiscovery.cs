using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using NLog;
using Windows.Devices.Bluetooth.Advertisement;
using dalviNo.Properties;

namespace dalviNo.Models.Bluetooth
{
    /// <summary>
    /// Listens to the Bluetooth LE beacons of the devices through the Windows advertisement
    /// watcher. A device beacon is an iBeacon frame whose major and minor carry the device's IPv4
    /// address, whose UUID ends with its serial number and whose measured power is the TxPower.
    /// </summary>
    public class BluetoothDiscovery
    {
        private const ushort IBEACON_COMPANY_ID = 0x004C;
        private const int IBEACON_LENGTH = 23;      // type, length, UUID (16), major, minor, power

        private static readonly Logger m_logger = LogManager.GetCurrentClassLogger();

        private readonly Dictionary<IPAddress, WVBTDevice> m_devices = new Dictionary<IPAddress, WVBTDevice>();
        private BluetoothLEAdvertisementWatcher m_watcher;

        public BTDiscoveryStatus Status { get; private set; } = BTDiscoveryStatus.Created;

        /// <summary>
        /// The devices whose last beacon came within the Bluetooth buffer time.
        /// </summary>
        public List<WVBTDevice> DetectedDevices
        {
            get
            {
                DateTimeOffset oldest = DateTimeOffset.Now.AddSeconds(-Settings.Default.DeviceListBTBufferTime);
                lock (m_devices)
                {
                    return m_devices.Values.Where(dev => dev.LastSeen >= oldest).ToList();
                }
            }
        }

        public void Start()
        {
            try
            {
                if (m_watcher == null)
                {
                    m_watcher = new BluetoothLEAdvertisementWatcher { ScanningMode = BluetoothLEScanningMode.Passive };
                    m_watcher.Received += Watcher_Received;
                    m_watcher.Stopped += Watcher_Stopped;
                }
                m_watcher.Start();
                Status = BTDiscoveryStatus.Started;
            }
            catch (Exception ex)
            {
                // No Bluetooth adapter or no access: discovery goes on without beacons.
                m_logger.Error(ex, $"{nameof(BluetoothDiscovery)}.{nameof(Start)}: Failed to start the advertisement watcher");
                Status = BTDiscoveryStatus.Aborted;
            }
        }

        /// <summary>
        /// clearDevices forgets the devices seen so far; a pause keeps them.
        /// </summary>
        public void Stop(bool clearDevices)
        {
            if (m_watcher != null && Status == BTDiscoveryStatus.Started)
            {
                Status = BTDiscoveryStatus.Stopping;
                m_watcher.Stop();
            }
            if (clearDevices)
            {
                lock (m_devices)
                {
                    m_devices.Clear();
                }
            }
        }

        private void Watcher_Stopped(BluetoothLEAdvertisementWatcher sender, BluetoothLEAdvertisementWatcherStoppedEventArgs args)
        {
            Status = args.Error == global::Windows.Devices.Bluetooth.BluetoothError.Success ? BTDiscoveryStatus.Stopped : BTDiscoveryStatus.Aborted;
        }

        private void Watcher_Received(BluetoothLEAdvertisementWatcher sender, BluetoothLEAdvertisementReceivedEventArgs args)
        {
            foreach (BluetoothLEManufacturerData data in args.Advertisement.GetManufacturerDataByCompanyId(IBEACON_COMPANY_ID))
            {
                byte[] payload = new byte[data.Data.Length];
                using (var reader = global::Windows.Storage.Streams.DataReader.FromBuffer(data.Data))
                {
                    reader.ReadBytes(payload);
                }

                Beacon beacon = Beacon.Parse(payload, args.Timestamp, args.RawSignalStrengthInDBm);
                if (beacon == null)
                {
                    continue;
                }

                lock (m_devices)
                {
                    if (m_devices.TryGetValue(beacon.Address, out WVBTDevice device))
                    {
                        device.Update(beacon);
                    }
                    else
                    {
                        m_devices.Add(beacon.Address, new WVBTDevice(beacon));
                    }
                }
            }
        }

        /// <summary>
        /// One received device beacon.
        /// </summary>
        private class Beacon : IMelnotroBeacon
        {
            public DateTimeOffset Timestamp { get; private init; }
            public short RSSI { get; private init; }
            public sbyte? TxPower { get; private init; }
            public IPAddress Address { get; private init; }
            public uint? Serial { get; private init; }

            /// <summary>
            /// Returns null for anything that is no iBeacon frame or carries no address.
            /// </summary>
            public static Beacon Parse(byte[] payload, DateTimeOffset timestamp, short rssi)
            {
                if (payload.Length < IBEACON_LENGTH || payload[0] != 0x02 || payload[1] != 0x15)
                {
                    return null;
                }
                IPAddress address = new IPAddress(payload[18..22]);
                if (address.Equals(IPAddress.Any))
                {
                    return null;
                }
                return new Beacon
                {
                    Timestamp = timestamp,
                    RSSI = rssi,
                    TxPower = (sbyte)payload[22],
                    Address = address,
                    Serial = (uint)((payload[14] << 24) | (payload[15] << 16) | (payload[16] << 8) | payload[17])
                };
            }
        }
    }
}
