using System;
using System.Net;
using dalviNo.Common.Filter;

namespace dalviNo.Models.Bluetooth
{
    /// <summary>
    /// A device as its Bluetooth beacons show it: the last beacon's values, plus the RSSI smoothed
    /// by a Kalman filter and the distance estimated from it.
    /// </summary>
    public class WVBTDevice : IMelnotroBeacon
    {
        /// <summary>
        /// Measured power at 1 m used when a beacon carries none, and the path-loss exponent of
        /// free space.
        /// </summary>
        private const sbyte DEFAULT_TX_POWER = -59;
        private const double PATH_LOSS_EXPONENT = 2.0;
        /// <summary>
        /// A device counts as in the room while its estimated distance is within this range (m).
        /// </summary>
        private const double REQUIRED_SIGNAL_RANGE = 5.0;

        private readonly IFilter m_rssiFilter = new KalmanFilter();

        public WVBTDevice(IMelnotroBeacon beacon)
        {
            Address = beacon.Address;
            Serial = beacon.Serial;
            Update(beacon);
        }

        public DateTimeOffset Timestamp { get; private set; }
        public short RSSI { get; private set; }
        public sbyte? TxPower { get; private set; }
        public IPAddress Address { get; }
        public uint? Serial { get; }

        public short LastRSSI => RSSI;
        public DateTimeOffset LastSeen => Timestamp;
        public double FilteredRSSI { get; private set; }
        public double? FilteredDistance { get; private set; }
        public bool WithinRequiredSignalRange => FilteredDistance <= REQUIRED_SIGNAL_RANGE;

        /// <summary>
        /// Takes the values of a newer beacon of this device and filters its RSSI.
        /// </summary>
        public void Update(IMelnotroBeacon beacon)
        {
            Timestamp = beacon.Timestamp;
            RSSI = beacon.RSSI;
            TxPower = beacon.TxPower ?? TxPower;
            FilteredRSSI = m_rssiFilter.Calculate(beacon.RSSI);
            FilteredDistance = Math.Pow(10, ((TxPower ?? DEFAULT_TX_POWER) - FilteredRSSI) / (10 * PATH_LOSS_EXPONENT));
        }

        public override string ToString()
        {
            return $"{Address,15} {Serial} L={LastRSSI}dBm F={FilteredRSSI:F2}dBm/{FilteredDistance,5:F2}m";
        }
    }
}
