/*
 * Carries one discovery update as three device lists, for BT, NT and all devices, stored as given
 * without copying.
 */
using System;
using System.Collections.Generic;
using System.Net.Sockets;

namespace dalviNo.Models.Communication
{
    public class DeviceDiscoveryUpdateEventArgs : EventArgs
    {
        public List<Device> BTDevices { get; }
        public List<Device> NTDevices { get; }
        public List<Device> AllDevices { get; }

        public DeviceDiscoveryUpdateEventArgs(List<Device> btDevs, List<Device> ntDevs, List<Device> allDevs)
        {
            BTDevices = btDevs;
            NTDevices = ntDevs;
            AllDevices = allDevs;
        }
    }
}
