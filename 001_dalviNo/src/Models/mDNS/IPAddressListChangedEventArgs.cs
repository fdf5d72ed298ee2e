/*
 * Carries a list of IP addresses with an event; the list is stored by reference, not copied.
 */
using System;
using System.Collections.Generic;
using System.Net;

namespace dalviNo.Models.mDNS;

public class IPAddressListChangedEventArgs : EventArgs
{
    public List<IPAddress> Addresses;
    public IPAddressListChangedEventArgs(List<IPAddress> addresses)
    {
        Addresses = addresses;
    }
}
