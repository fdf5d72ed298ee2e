// Stand-in for Tmds.MDns.ServiceAnnouncement and ServiceAnnouncementEventArgs from the package
// Tmds.MDns (not served here): one DNS-SD service instance as seen on one network interface.
using System.Net;
using System.Net.NetworkInformation;

namespace Tmds.MDns;

public class ServiceAnnouncement
{
	/// <summary>The instance label, e.g. "Room 1" of "Room 1._http._tcp.local"</summary>
	public string Instance { get; internal set; } = string.Empty;

	/// <summary>The service type, e.g. "_http._tcp"</summary>
	public string Type { get; internal set; } = string.Empty;

	/// <summary>The domain, normally "local"</summary>
	public string Domain { get; internal set; } = string.Empty;

	/// <summary>The host name of the SRV record</summary>
	public string Hostname { get; internal set; } = string.Empty;

	public ushort Port { get; internal set; }

	/// <summary>The TXT record's strings, e.g. "key=value"</summary>
	public IList<string> Txt { get; internal set; } = [];

	/// <summary>The host's IPv4 and IPv6 addresses</summary>
	public IList<IPAddress> Addresses { get; } = [];

	/// <summary>The local interface the announcement arrived on</summary>
	public required NetworkInterface NetworkInterface { get; init; }
}

public class ServiceAnnouncementEventArgs : EventArgs
{
	public ServiceAnnouncement Announcement { get; }

	public ServiceAnnouncementEventArgs(ServiceAnnouncement announcement) => Announcement = announcement;
}
