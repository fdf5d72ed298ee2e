/*
 * Groups a UdpClient with a collection of devices as one state object.
 */
using System.Collections.ObjectModel;
using System.Net.Sockets;

namespace dalviNo.Models.Communication
{
    public class UDPState
    {
        public UdpClient Client { get; set; }
        public Collection<Device> Devices { get; set; }
    }
}
