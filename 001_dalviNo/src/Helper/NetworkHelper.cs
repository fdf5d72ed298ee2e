using System;
using System.Collections.ObjectModel;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace dalviNo.Helper
{
    public static class NetworkHelper
    {
        /// <summary>
        /// The IPv4 addresses of all local network interfaces that are up, loopback excluded;
        /// with a filter only those of the interfaces it accepts. The devices are reached over
        /// IPv4 only, so discovery and the touch back listeners bind to these addresses.
        /// </summary>
        public static Collection<IPAddress> GetNetworkInterfaceAddresses(Predicate<NetworkInterface>? filter = null)
        {
            var addresses = new Collection<IPAddress>();

            foreach (NetworkInterface networkInterface in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (networkInterface.OperationalStatus != OperationalStatus.Up
                    || networkInterface.NetworkInterfaceType == NetworkInterfaceType.Loopback
                    || (filter != null && !filter(networkInterface)))
                {
                    continue;
                }

                foreach (UnicastIPAddressInformation addressInfo in networkInterface.GetIPProperties().UnicastAddresses)
                {
                    if (addressInfo.Address.AddressFamily == AddressFamily.InterNetwork && !addresses.Contains(addressInfo.Address))
                    {
                        addresses.Add(addressInfo.Address);
                    }
                }
            }

            return addresses;
        }
    }
}
