using System;
using System.Net;

namespace dalviNo.Models.Bluetooth
{
    /// <summary>
    /// One received Bluetooth beacon from a device.
    /// </summary>
    public interface IMelnotroBeacon
    {
        DateTimeOffset Timestamp { get; }

        /// <summary>
        /// RSSI value in dBm
        /// </summary>
        short RSSI { get; }

        /// <summary>
        /// TxPower in dBm
        /// </summary>
        sbyte? TxPower { get; }

        /// <summary>
        /// The device address, null when the beacon carries none.
        /// </summary>
        IPAddress Address { get; }

        /// <summary>
        /// Null when the beacon gives no serial number.
        /// </summary>
        uint? Serial { get; }
    }
}
