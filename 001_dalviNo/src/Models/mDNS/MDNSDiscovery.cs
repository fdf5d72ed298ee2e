/*
 * Finds devices on the local network by browsing mDNS for the _wvsolution._tcp service with
 * Tmds.MDns. Start sets the query interval and begins browsing, and Stop ends it. Each read of
 * DiscoveredDevices builds a fresh, sorted device list from the browser's current announcements.
 * An announcement becomes a Device only if its TXT record has Serial, Version, Model and
 * DisplayName and the receiving interface has a usable IPv4 address; four device types are then
 * left out. The add, remove and change events are hooked only when mDNS browser logging is on, and
 * they only log.
 */
using NLog;

using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

using Tmds.MDns;

using dalviNo.Interfaces;

namespace dalviNo.Models.mDNS;

public class MDNSDiscovery
{
    #region Private fields
    private static readonly Logger m_logger = LogManager.GetCurrentClassLogger();

    private readonly ServiceBrowser m_serviceBrowser = new();
    #endregion

    #region Properties
    public List<Device> DiscoveredDevices
    {
        get
        {
            // Locks the Services collection object for the whole walk and sort.
            lock (m_serviceBrowser.Services)
            {
                List<Device> discoveredDevices = [];

                foreach (ServiceAnnouncement service in m_serviceBrowser.Services)
                {
                    // TXT entries are "Key=value" strings; the first entry with the prefix is
                    // used, and Replace removes every "Serial=" in it, not only the leading one.
                    string serial = service.Txt.Where(entry => entry.StartsWith("Serial=")).FirstOrDefault()?.Replace("Serial=", string.Empty);
                    if (string.IsNullOrEmpty(serial))
                    {
                        continue;
                    }

                    string version = service.Txt.Where(entry => entry.StartsWith("Version=")).FirstOrDefault()?.Replace("Version=", string.Empty);
                    if (string.IsNullOrEmpty(version))
                    {
                        continue;
                    }

                    string model = service.Txt.Where(entry => entry.StartsWith("Model=")).FirstOrDefault()?.Replace("Model=", string.Empty);
                    if (string.IsNullOrEmpty(model))
                    {
                        continue;
                    }

                    string displayName = service.Txt.Where(entry => entry.StartsWith("DisplayName=")).FirstOrDefault()?.Replace("DisplayName=", string.Empty);
                    if (string.IsNullOrEmpty(displayName))
                    {
                        continue;
                    }

                    IPAddress? deviceIpAddress = service.Addresses.Where(adr => adr.AddressFamily == AddressFamily.InterNetwork).Distinct().FirstOrDefault();
                    if ((deviceIpAddress != null) && deviceIpAddress.Equals(IPAddress.Any))
                    {
                        continue;
                    }

                    UnicastIPAddressInformationCollection myIpAddresses = service.NetworkInterface.GetIPProperties().UnicastAddresses;

                    IPAddress myIpAddress = IPAddress.Any;
                    foreach (UnicastIPAddressInformation addressInfo in myIpAddresses)
                    {
                        if ((addressInfo.Address.AddressFamily == AddressFamily.InterNetwork) && !(addressInfo.Address.Equals(IPAddress.Loopback)))
                        {
                            myIpAddress = addressInfo.Address;
                            break;
                        }
                    }
                    if (myIpAddress.Equals(IPAddress.Any))
                    {
                        continue;
                    }

                    Device? newDevice = new(serial,
                                            version,
                                            model,
                                            displayName,
                                            service.Hostname,
                                            deviceIpAddress,
                                            myIpAddress,
                                            null);

                    // Devices of these four types are left out of the list.
                    if (newDevice?.DevType != DeviceType.VCAM &&
                        newDevice?.DevType != DeviceType.CPR &&
                        newDevice?.DevType != DeviceType.CBB_ROCK5T &&
                        newDevice?.DevType != DeviceType.CBC_WVCORE)
                    {
                        discoveredDevices.Add(newDevice);
                    }
                }

                // Sorted by DescriptionForSort; a new list is built on each read, so callers can
                // keep it after the lock is released.
                return discoveredDevices.OrderBy(dev => dev.DescriptionForSort).ToList();
            }
        }
    }
    #endregion

    #region Constructor
    public MDNSDiscovery()
    {
        // The flag is read once here, so changing it later does not attach or detach the logging
        // handlers.
        if (Properties.LoggingSettings.Default.LogMDNSServiceBrowser)
        {
            m_serviceBrowser.ServiceAdded += ServiceAdded;
            m_serviceBrowser.ServiceRemoved += ServiceRemoved;
            m_serviceBrowser.ServiceChanged += ServiceChanged;
        }
    }
    #endregion

    #region Methods
    public void Start(int updateInterval)
    {
        m_serviceBrowser.QueryParameters.StartQueryInterval = 0;
        // updateInterval is passed through unchanged as the repeating query interval.
        m_serviceBrowser.QueryParameters.QueryInterval = updateInterval;
        m_serviceBrowser.StartBrowse([ "_wvsolution._tcp" ], false);
    }

    public void Stop()
    {
        m_serviceBrowser.StopBrowse();
    }
    #endregion

    #region Event handlers
    private void ServiceChanged(object sender, ServiceAnnouncementEventArgs e)
    {
        PrintService('~', e.Announcement);
    }

    private void ServiceRemoved(object sender, ServiceAnnouncementEventArgs e)
    {
        PrintService('-', e.Announcement);
    }

    private void ServiceAdded(object sender, ServiceAnnouncementEventArgs e)
    {
        PrintService('+', e.Announcement);
    }

    private void PrintService(char startChar, ServiceAnnouncement service)
    {
        // Drops the first empty TXT entry before the entries are joined into the log line.
        service.Txt.Remove(string.Empty);

        // Writes +, - or ~ for added, removed or changed, followed by the interface, the full
        // service name, the TXT entries, the port and the addresses.
        m_logger.Debug($"{nameof(MDNSDiscovery)}.{nameof(PrintService)}: {startChar} {service.NetworkInterface.Name} '{service.Instance}.{service.Type}.{service.Domain}' {string.Join(", ", service.Txt)} ({service.Port}: {string.Join(", ", service.Addresses)})");
    }
    #endregion
}
