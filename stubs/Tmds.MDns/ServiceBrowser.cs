// Stand-in for Tmds.MDns.ServiceBrowser from the package Tmds.MDns (not served here): browses
// DNS-SD service types on the local links (RFC 6763) by multicast DNS, with the served
// Makaretu.Dns.Multicast sending the queries and receiving the answers.
using System.Buffers.Binary;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using Makaretu.Dns;

namespace Tmds.MDns;

/// <summary>When the browser queries, in milliseconds</summary>
public class QueryParameters
{
	/// <summary>Delay before the first query</summary>
	public int StartQueryInterval { get; set; } = 1000;

	/// <summary>Delay between later queries</summary>
	public int QueryInterval { get; set; } = 60000;
}

public class ServiceBrowser
{
	/// <summary>A service instance known on one interface, with the time its PTR record expires</summary>
	private class Entry
	{
		public required ServiceAnnouncement Announcement { get; init; }
		public DateTime Expires { get; set; }
		public bool HasSrv { get; set; }
		public bool IsAnnounced { get; set; }
	}

	private readonly List<ServiceAnnouncement> m_services = [];
	private readonly Dictionary<(DomainName, string), Entry> m_entries = [];
	private List<DomainName> m_serviceNames = [];
	private MulticastService? m_mdns;
	private Timer? m_queryTimer;
	private SynchronizationContext? m_synchronizationContext;

	public event EventHandler<ServiceAnnouncementEventArgs>? ServiceAdded;
	public event EventHandler<ServiceAnnouncementEventArgs>? ServiceRemoved;
	public event EventHandler<ServiceAnnouncementEventArgs>? ServiceChanged;

	public QueryParameters QueryParameters { get; } = new();

	/// <summary>The services found; lock the collection while reading it</summary>
	public ICollection<ServiceAnnouncement> Services => m_services;

	/// <summary>Starts browsing the service types, e.g. "_http._tcp", in the domain "local"</summary>
	/// <param name="useSynchronizationContext">Raise the events on the synchronization context
	/// current at this call instead of on the network threads</param>
	public void StartBrowse(IEnumerable<string> serviceTypes, bool useSynchronizationContext = true)
	{
		StopBrowse();
		m_synchronizationContext = useSynchronizationContext ? SynchronizationContext.Current : null;
		m_serviceNames = serviceTypes.Select(type => new DomainName(type + ".local")).ToList();
		m_mdns = new MulticastService { IgnoreDuplicateMessages = false };
		m_mdns.AnswerReceived += OnAnswerReceived;
		m_mdns.Start();
		m_queryTimer = new Timer(_ => Query(), null, QueryParameters.StartQueryInterval, QueryParameters.QueryInterval);
	}

	/// <summary>Stops browsing; the services found are removed</summary>
	public void StopBrowse()
	{
		m_queryTimer?.Dispose();
		m_queryTimer = null;
		if (m_mdns != null)
		{
			m_mdns.AnswerReceived -= OnAnswerReceived;
			m_mdns.Stop();
			m_mdns.Dispose();
			m_mdns = null;
		}
		List<ServiceAnnouncement> removed;
		lock (m_services)
		{
			removed = [.. m_services];
			m_services.Clear();
			m_entries.Clear();
		}
		removed.ForEach(announcement => Raise(ServiceRemoved, announcement));
	}

	/// <summary>Asks for the browsed types and drops the instances whose records have expired</summary>
	private void Query()
	{
		MulticastService? mdns = m_mdns;
		if (mdns == null)
		{
			return;
		}
		foreach (DomainName serviceName in m_serviceNames)
		{
			mdns.SendQuery(serviceName, DnsClass.IN, DnsType.PTR);
		}
		List<ServiceAnnouncement> removed = [];
		lock (m_services)
		{
			foreach (KeyValuePair<(DomainName, string), Entry> expired in m_entries.Where(e => e.Value.Expires <= DateTime.UtcNow).ToList())
			{
				Remove(expired.Key, removed);
			}
		}
		removed.ForEach(announcement => Raise(ServiceRemoved, announcement));
	}

	private void OnAnswerReceived(object? sender, MessageEventArgs e)
	{
		NetworkInterface? nic = FindInterface(e.RemoteEndPoint.Address);
		MulticastService? mdns = m_mdns;
		if (nic == null || mdns == null)
		{
			return;
		}
		List<ResourceRecord> records = [.. e.Message.Answers, .. e.Message.AdditionalRecords];
		List<ServiceAnnouncement> added = [], changed = [], removed = [];
		List<(DomainName, DnsType)> questions = [];
		lock (m_services)
		{
			foreach (PTRRecord ptr in records.OfType<PTRRecord>().Where(r => m_serviceNames.Contains(r.Name)))
			{
				(DomainName, string) key = (ptr.DomainName, nic.Id);
				if (ptr.TTL == TimeSpan.Zero)
				{
					Remove(key, removed);
					continue;
				}
				if (!m_entries.TryGetValue(key, out Entry? entry))
				{
					IReadOnlyList<string> labels = ptr.DomainName.Labels;
					entry = new Entry
					{
						Announcement = new ServiceAnnouncement
						{
							NetworkInterface = nic,
							Instance = labels[0],
							Type = string.Join('.', labels.Skip(1).Take(2)),
							Domain = string.Join('.', labels.Skip(3))
						}
					};
					m_entries[key] = entry;
				}
				entry.Expires = DateTime.UtcNow + ptr.TTL;
			}

			foreach (KeyValuePair<(DomainName, string), Entry> item in m_entries.Where(e => e.Key.Item2 == nic.Id))
			{
				DomainName instanceName = item.Key.Item1;
				Entry entry = item.Value;
				ServiceAnnouncement announcement = entry.Announcement;
				bool isChanged = false;
				foreach (SRVRecord srv in records.OfType<SRVRecord>().Where(r => r.Name.Equals(instanceName)))
				{
					isChanged |= announcement.Hostname != srv.Target.ToString() || announcement.Port != srv.Port;
					announcement.Hostname = srv.Target.ToString();
					announcement.Port = srv.Port;
					entry.HasSrv = true;
				}
				foreach (TXTRecord txt in records.OfType<TXTRecord>().Where(r => r.Name.Equals(instanceName)))
				{
					isChanged |= !announcement.Txt.SequenceEqual(txt.Strings);
					announcement.Txt = [.. txt.Strings];
				}
				foreach (AddressRecord address in records.OfType<AddressRecord>().Where(r => string.Equals(r.Name.ToString(), announcement.Hostname, StringComparison.OrdinalIgnoreCase)))
				{
					if (!announcement.Addresses.Contains(address.Address))
					{
						announcement.Addresses.Add(address.Address);
						isChanged = true;
					}
				}

				if (!entry.HasSrv)
				{
					// Answers that name the instance only are followed by questions for its records.
					questions.Add((instanceName, DnsType.SRV));
					questions.Add((instanceName, DnsType.TXT));
				}
				else if (announcement.Addresses.Count == 0)
				{
					questions.Add((new DomainName(announcement.Hostname), DnsType.A));
				}
				else if (!entry.IsAnnounced)
				{
					entry.IsAnnounced = true;
					m_services.Add(announcement);
					added.Add(announcement);
				}
				else if (isChanged)
				{
					changed.Add(announcement);
				}
			}
		}
		foreach ((DomainName name, DnsType type) in questions.Distinct())
		{
			mdns.SendQuery(name, DnsClass.IN, type);
		}
		removed.ForEach(announcement => Raise(ServiceRemoved, announcement));
		added.ForEach(announcement => Raise(ServiceAdded, announcement));
		changed.ForEach(announcement => Raise(ServiceChanged, announcement));
	}

	/// <summary>Forgets an instance; called with m_services locked</summary>
	private void Remove((DomainName, string) key, List<ServiceAnnouncement> removed)
	{
		if (m_entries.Remove(key, out Entry? entry) && entry.IsAnnounced)
		{
			m_services.Remove(entry.Announcement);
			removed.Add(entry.Announcement);
		}
	}

	/// <summary>The local interface on whose link the address lies: by subnet for IPv4, by
	/// scope for IPv6 link-local</summary>
	private static NetworkInterface? FindInterface(IPAddress remote)
	{
		if (remote.IsIPv4MappedToIPv6)
		{
			remote = remote.MapToIPv4();
		}
		foreach (NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces())
		{
			IPInterfaceProperties properties = nic.GetIPProperties();
			if (remote.AddressFamily == AddressFamily.InterNetworkV6)
			{
				if (remote.ScopeId != 0 && remote.ScopeId == properties.GetIPv6Properties()?.Index)
				{
					return nic;
				}
				continue;
			}
			foreach (UnicastIPAddressInformation unicast in properties.UnicastAddresses)
			{
				if (unicast.Address.AddressFamily == AddressFamily.InterNetwork &&
					IsInSubnet(remote, unicast.Address, unicast.PrefixLength))
				{
					return nic;
				}
			}
		}
		return null;
	}

	private static bool IsInSubnet(IPAddress address, IPAddress subnetAddress, int prefixLength)
	{
		uint mask = prefixLength == 0 ? 0 : uint.MaxValue << (32 - prefixLength);
		return (BinaryPrimitives.ReadUInt32BigEndian(address.GetAddressBytes()) & mask) ==
			(BinaryPrimitives.ReadUInt32BigEndian(subnetAddress.GetAddressBytes()) & mask);
	}

	private void Raise(EventHandler<ServiceAnnouncementEventArgs>? handler, ServiceAnnouncement announcement)
	{
		if (handler == null)
		{
			return;
		}
		if (m_synchronizationContext != null)
		{
			m_synchronizationContext.Post(_ => handler(this, new ServiceAnnouncementEventArgs(announcement)), null);
		}
		else
		{
			handler(this, new ServiceAnnouncementEventArgs(announcement));
		}
	}
}
