/*
 * Runs repeated discovery cycles that merge devices reported by a network scanner, a Bluetooth
 * scanner and an mDNS browser into one device list, and publishes each result through
 * DevicesUpdated. Start, Stop, Pause and Resume start or stop the three sources under a lock on
 * the timer and set Status. Start and Resume also queue the first cycle on the thread pool. Each
 * cycle reads Status at several checkpoints and returns early once it is no longer Running. A
 * cycle that completes while Running arms the one-shot timer for the next one. The previous-device
 * list is shared between the cycle, Resume, RemovePrevFoundDevice and the PrevFoundDevices
 * property, and each of them locks on it.
 */
using NLog;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using dalviNo.Helper;
using dalviNo.Interfaces;
using dalviNo.Models;
using dalviNo.Models.Bluetooth;
using dalviNo.Models.Communication;
using dalviNo.Models.mDNS;
using dalviNo.Properties;

namespace dalviNo.Services
{
    public class DeviceDiscoveryService
    {
        #region members

        private readonly static NLog.Logger m_logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Delay in milliseconds before the next cycle when a cycle ends with no devices at all.
        /// This also covers the case where no network interface exists, so discovery is retried
        /// soon instead of after the full interval.
        /// </summary>
        private const int NO_DEVS_FOUND_UPDATE_INTERVAL = 1000; //1s

        /// <summary>
        /// Target time in milliseconds from one cycle start to the next. The cycle's own duration
        /// is subtracted from it, and the result is never allowed below 5000 ms.
        /// </summary>
        private readonly int m_interval;
        /// <summary>
        /// Passed unchanged to the first network discovery call of every cycle.
        /// </summary>
        private readonly bool m_useMulticast;
        /// <summary>
        /// One-shot timer (AutoReset is false), so it fires once per arming and is re-armed only at
        /// the end of a cycle that is still Running. The same object is the lock that serialises
        /// Start, Stop, Pause, Resume and that re-arming.
        /// </summary>
        private readonly System.Timers.Timer m_updateTimer;

        /// <summary>
        /// The three discovery sources are created once and share the service's lifetime. Every
        /// lifecycle method starts or stops all three together.
        /// </summary>
        private readonly DeviceDiscovery m_ntDiscovery;
        private readonly BluetoothDiscovery m_btDiscovery;
        private readonly MDNSDiscovery m_mDNSDiscovery;
        /// <summary>
        /// Supplies the favourite devices whose addresses are probed when no scanner reported them.
        /// </summary>
        private readonly IDeviceListService m_deviceListService;

        /// <summary>
        /// Devices that were found in the last update cycle or remained in this list after their signal was lost
        /// </summary>
        private List<Device> m_prevFoundDevices = new List<Device>();
        /// <summary>
        /// Reads and replaces the shared list while holding the list object's own lock, which is
        /// the lock the cycle and Resume also take.
        /// </summary>
        public List<Device> PrevFoundDevices
        {
            get
            {
                lock (m_prevFoundDevices)
                {
                    return m_prevFoundDevices;
                }
            }
            set
            {
                lock (m_prevFoundDevices)
                {
                    m_prevFoundDevices = value;
                }
            }
        }

        /// <summary>
        /// Lifecycle state. Lifecycle methods write it under the timer lock. The cycle reads it at
        /// its checkpoints to decide whether to abandon work, raise the event or re-arm the timer.
        /// </summary>
        public DeviceDiscoveryServiceState Status { get; set; }

        /// <summary>
        /// Reports Unknown when the Bluetooth scanner yields no status.
        /// </summary>
        public BTDiscoveryStatus BTStatus
        {
            get { return m_btDiscovery?.Status ?? BTDiscoveryStatus.Unknown; }
        }

        /// <summary>
        /// Reports false when the network scanner is absent.
        /// </summary>
        public bool NTDiscoveryCurrentlyActive
        {
            get { return m_ntDiscovery?.CurrentlyActive ?? false; }
        }

        #endregion 

        #region events

        /// <summary>
        /// Raised at most once per cycle, and only while Running, with three lists: Bluetooth
        /// devices ordered by distance, network devices ordered by description, and the full merged
        /// list. It is raised from a thread-pool thread, either the Task.Run used by Start/Resume
        /// or the timer callback.
        /// </summary>
        public event EventHandler<DeviceDiscoveryUpdateEventArgs> DevicesUpdated;

        #endregion 

        #region api

        /// <summary>
        /// Only wires up the timer and creates the sources. No scanning happens until Start is
        /// called.
        /// </summary>
        public DeviceDiscoveryService(IDeviceListService deviceListService, int interval, bool useMulticast)
        {
            m_deviceListService = deviceListService;

            m_interval = interval;
            m_useMulticast = useMulticast;

            m_updateTimer = new System.Timers.Timer()
            {
                AutoReset = false,
            };
            m_updateTimer.Elapsed += UpdateTimer_Elapsed;

            m_ntDiscovery = new DeviceDiscovery();
            m_btDiscovery = new BluetoothDiscovery();
            m_mDNSDiscovery = new MDNSDiscovery();
        }

        /// <summary>
        /// Has an effect only while the timer is disarmed. It starts all three sources and then
        /// runs the first cycle at once on the thread pool instead of waiting for an interval.
        /// Passing null event args is allowed because the cycle never reads them.
        /// </summary>
        public void Start()
        {
            lock (m_updateTimer)
            {
                if (!m_updateTimer.Enabled)
                {
                    m_ntDiscovery.Start();
                    m_btDiscovery.Start();
                    // mDNS uses the interval from application settings, not the interval given to
                    // the constructor.
                    m_mDNSDiscovery.Start(Settings.Default.DeviceDiscoveryInterval);
                    Status = DeviceDiscoveryServiceState.Running;
                    m_logger.Info("DeviceDiscoveryService.Start: Started");
                    Task.Run(() => UpdateTimer_Elapsed(m_updateTimer, null));
                }
            }
        }

        public void Stop()
        {
            lock (m_updateTimer)
            {
                // Stop acts while the timer is enabled or a cycle is running. A running cycle then
                // sees the new Status at its next ExitUpdateTimerElapsed check and does not rearm
                // the timer.
                if (m_updateTimer.Enabled || Status == DeviceDiscoveryServiceState.Running)
                {
                    m_updateTimer.Stop();
                    m_ntDiscovery.Stop();
                    // Stop passes true to the Bluetooth scanner where Pause passes false. Apart
                    // from the resulting Status, this is the only difference between how the two
                    // methods shut the sources down.
                    m_btDiscovery.Stop(true);
                    m_mDNSDiscovery.Stop();
                    Status = DeviceDiscoveryServiceState.Stopped;
                    m_logger.Info("DeviceDiscoveryService.Stop: Stopped");
                }
            }
        }

        /// <summary>
        /// Has an effect only from Running. Setting Paused makes any cycle in progress exit at its
        /// next checkpoint, and lets Resume recognise this state.
        /// </summary>
        public void Pause()
        {
            lock (m_updateTimer)
            {
                if (Status == DeviceDiscoveryServiceState.Running)
                {
                    m_updateTimer.Stop();
                    m_ntDiscovery.Stop();
                    m_btDiscovery.Stop(false);
                    m_mDNSDiscovery.Stop();
                    Status = DeviceDiscoveryServiceState.Paused;
                    m_logger.Info("DeviceDiscoveryService.Pause: Paused");
                }
            }
        }

        /// <summary>
        /// Has an effect only from Paused. It moves device timestamps forward before restarting the
        /// sources, so the time spent paused does not count against the buffer times in
        /// FindBufferedDevices.
        /// </summary>
        public void Resume()
        {
            lock (m_updateTimer)
            {
                if (Status == DeviceDiscoveryServiceState.Paused)
                {
                    DateTime now = DateTime.Now;
                    lock (m_prevFoundDevices)
                    {
                        foreach (Device dev in m_prevFoundDevices)
                        {
                            // Keeps the gap between the two timestamps while moving discovery time
                            // to now. Example: discovery at t=100 s and connection check at t=104
                            // s give deltaT = 4 s. Resuming at t=400 s sets discovery to 400 s and
                            // connection check to 404 s.
                            TimeSpan deltaT = dev.LastSeen_ConnectionCheck - dev.LastSeen_DeviceDiscovery;
                            dev.LastSeen_DeviceDiscovery = now;
                            dev.LastSeen_ConnectionCheck = dev.LastSeen_DeviceDiscovery + deltaT;
                        }
                    }

                    // Sources restart in the same order Start uses.
                    m_ntDiscovery.Start();
                    m_btDiscovery.Start();
                    m_mDNSDiscovery.Start(Settings.Default.DeviceDiscoveryInterval);
                    // Status becomes Running before the cycle is queued, so the cycle's
                    // ExitUpdateTimerElapsed checks see Running.
                    Status = DeviceDiscoveryServiceState.Running;
                    Task.Run(() => UpdateTimer_Elapsed(m_updateTimer, null));

                    m_logger.Info("DeviceDiscoveryService.Resume: Resumed");
                }
            }
        }

        #endregion 

        #region private

        /// <summary>
        /// Runs one discovery cycle. It does a network scan, reads the mDNS and Bluetooth results,
        /// then probes addresses that no scanner confirmed. Next it adds still-buffered devices
        /// from earlier cycles, removes duplicates, and carries open connections over to the new
        /// objects. After that it drops devices that fail the connection check, attaches Bluetooth
        /// data, splits the result into two sorted lists, raises the event and re-arms the timer.
        /// Any early exit skips both the event and the re-arming.
        /// </summary>
        private void UpdateTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            var locMethodName = "DeviceDiscoveryService.UpdateTimer_Elapsed";
            if (LoggingSettings.Default.LogDeviceListUpdate)
            {
                m_logger.Debug(locMethodName + ": Started");
            }
            Stopwatch locStopwatch = new Stopwatch();
            locStopwatch.Start();

            List<Device> locDiscoveredDevices = new List<Device>();
            List<Device> locDiscoveredWVBTDevices = new List<Device>();
            List<Device> locDiscoveredNetworkDevices = new List<Device>();
            List<Device> locDirectProbeDevices = new List<Device>();

            // Without any interface address, all discovery is skipped. The lists stay empty, so a
            // Running cycle raises the event with empty lists and schedules the next cycle after
            // NO_DEVS_FOUND_UPDATE_INTERVAL.
            var locNetworkInterfaceAddresses = NetworkHelper.GetNetworkInterfaceAddresses();
            if ((locNetworkInterfaceAddresses != null) && (locNetworkInterfaceAddresses.Count > 0))
            {
                // Each checkpoint returns immediately once Stop or Pause has changed Status, so
                // the timer is not re-armed and no stale result is published.
                if (ExitUpdateTimerElapsed("before NT device discovery")) { return; }

                //NetworkDeviceDiscovery
                List<Device> locDiscoveredNTDevs = (from dev in m_ntDiscovery.DiscoverDevices(m_useMulticast)
                                                    orderby dev.DescriptionForSort
                                                    select dev).ToList();

                // The network results are ordered by DescriptionForSort before they are merged.
                if (ExitUpdateTimerElapsed("after NT device discovery")) { return; }

                // mDNS and Bluetooth results are read from the continuously running scanners
                // rather than requested for this cycle.
                var locDiscoveredMDNSDevs = m_mDNSDiscovery.DiscoveredDevices;
                //BT device discovery
                var locDiscoveredWVBTDevs = m_btDiscovery.DetectedDevices;

                //additional logging
                locMethodName += $"({locDiscoveredWVBTDevs.Count}/{locDiscoveredNTDevs.Count}/{locDiscoveredMDNSDevs.Count})";
                if (LoggingSettings.Default.LogDeviceListUpdate)
                {
                    foreach (var btDev in locDiscoveredWVBTDevs)
                    {
                        m_logger.Debug($"{locMethodName}(BT) {btDev}");
                    }
                    foreach (var ntDev in locDiscoveredNTDevs)
                    {
                        m_logger.Debug($"{locMethodName}(NT) {ntDev.Address,15} {ntDev.Description}");
                    }
                    foreach (var mdnsDev in locDiscoveredMDNSDevs)
                    {
                        m_logger.Debug($"{locMethodName}(MD) {mdnsDev.Address,15} {mdnsDev.Description}");
                    }
                }

                // Held across both probe rounds and the connection check, so Resume,
                // RemovePrevFoundDevice and PrevFoundDevices block until the merge step finishes.
                lock (m_prevFoundDevices)
                {
                    List<IPAddress> addressesToDiscover = [];

                    //get addresses of devices that were only discovered by BT (NT didn't find them)
                    //i.e., where devices are in different subnet, use locally managed IP address, or have DHCP deactivated / 
                    //use a different protocol than BT did provide a different IP address
                    var locKnownNTAddresses = from dev in locDiscoveredNTDevs
                                              select dev.Address;
                    // Addresses reported by the network scan or mDNS count as already confirmed.
                    // The three queries below collect every other address worth probing.
                    var locKnownMDNSAddresses = from dev in locDiscoveredMDNSDevs
                                                select dev.Address;
                    // Bluetooth can report an address that neither the network scan nor mDNS
                    // confirmed. Such addresses are probed directly.
                    var locAddressesOnlyDiscoveredByBT = from btDev in locDiscoveredWVBTDevs
                                                       where !locKnownNTAddresses.Contains(btDev.Address) && !locKnownMDNSAddresses.Contains(btDev.Address)
                                                       select btDev.Address;
                    addressesToDiscover.AddRange(locAddressesOnlyDiscoveredByBT);

                    //favorite devices
                    var locKnownFavAddressesToDiscover = (from favDev in m_deviceListService.FavoriteDevices
                                                          where !locKnownNTAddresses.Contains(favDev.Address) && 
                                                                !locKnownMDNSAddresses.Contains(favDev.Address) &&
                                                                !locDiscoveredWVBTDevs.Select(btDev => btDev.Address).Contains(favDev.Address)
                                                          select favDev.Address);
                    // Favourites are probed only when none of the three sources reported their
                    // address.
                    addressesToDiscover.AddRange(locKnownFavAddressesToDiscover);

                    //known devices that were found before (BT requires to remove IP address / MAC address from NT result; no longer found by MD)
                    var locOldDevAddressesToDiscover = from prevDev in m_prevFoundDevices
                                                       where !locKnownNTAddresses.Contains(prevDev.Address) &&
                                                             !locKnownMDNSAddresses.Contains(prevDev.Address) &&
                                                             !locDiscoveredWVBTDevs.Select(btDev => btDev.Address).Contains(prevDev.Address)
                                                       select prevDev.Address;
                    // Devices from earlier cycles that no source reports any more are probed too,
                    // so they can still be confirmed.
                    addressesToDiscover.AddRange(locOldDevAddressesToDiscover);

                    // An address that is both a favourite and a previous device is probed only
                    // once. Example: Bluetooth-only {A}, favourites {B}, previous {B, C} gives A,
                    // B, B, C, which becomes A, B, C.
                    addressesToDiscover = addressesToDiscover.ToList().Distinct().ToList();

                    //search for devices discovered by BT only
                    List<Device> locNewlyDiscoveredP2PDevices = [];
                    // The first probe round uses the interface addresses as well as the target
                    // addresses. Its results go into the merged list and through the connection
                    // check.
                    if (addressesToDiscover.Count > 0)
                    {
                        if (ExitUpdateTimerElapsed("before discovering unknown IP addresses (2_req_vz_list/wv_req_dev_list)")) { return; }
                        if (LoggingSettings.Default.LogDeviceListUpdate)
                        {
                            m_logger.Debug($"{locMethodName}: Discover {addressesToDiscover.Count} device{(addressesToDiscover.Count > 1 ? "s" : String.Empty)} (2_req_vz_list/wv_req_dev_list)");
                        }
                        locNewlyDiscoveredP2PDevices = m_ntDiscovery.DiscoverDevices(addressesToDiscover, locNetworkInterfaceAddresses);
                        if (LoggingSettings.Default.LogDeviceListUpdate)
                        {
                            m_logger.Debug($"{locMethodName}: Discovered {locNewlyDiscoveredP2PDevices.Count} device{(locNewlyDiscoveredP2PDevices.Count > 1 ? "s" : String.Empty)} (2_req_vz_list/wv_req_dev_list)");
                        }
                        if (ExitUpdateTimerElapsed("after discovering unknown IP addresses (2_req_vz_list/wv_req_dev_list)")) { return; }
                    }

                    //search for devices unknown to the device list
                    if (addressesToDiscover.Count > locNewlyDiscoveredP2PDevices.Count)
                    {
                        // An address counts as found when a returned device has it as its
                        // ManualDeviceDiscoveryAddress, or as its Address when that is null.
                        // Example: probing A, B, C returns a device with Address A and one whose
                        // ManualDeviceDiscoveryAddress is B, leaving only C for the second round.
                        addressesToDiscover = addressesToDiscover.FindAll(delegate (IPAddress address)
                        {
                            return !locNewlyDiscoveredP2PDevices.Select(dev => dev.ManualDeviceDiscoveryAddress ?? dev.Address).Contains(address);
                        });

                        if (LoggingSettings.Default.LogDeviceListUpdate)
                        {
                            m_logger.Debug($"{locMethodName}: {addressesToDiscover.Count} device{(addressesToDiscover.Count > 1 ? "s" : String.Empty)} still not found");
                            foreach (var ip in addressesToDiscover)
                            {
                                m_logger.Debug($"{locMethodName}{ip,15}");
                            }
                        }

                        // The second round probes the leftover addresses by address alone. Its
                        // results stay separate until after the connection check.
                        if (ExitUpdateTimerElapsed("before discovering unknown IP addresses (RallaRen commands)")) { return; }
                        if (LoggingSettings.Default.LogDeviceListUpdate)
                        {
                            m_logger.Debug($"{locMethodName}: Discover {addressesToDiscover.Count} device{(addressesToDiscover.Count > 1 ? "s" : String.Empty)} (RallaRen commands)");
                        }
                        locDirectProbeDevices = m_ntDiscovery.DiscoverDevices(addressesToDiscover);
                        if (LoggingSettings.Default.LogDeviceListUpdate)
                        {
                            m_logger.Debug($"{locMethodName}: Discovered {locDirectProbeDevices.Count} device{(locDirectProbeDevices.Count > 1 ? "s" : String.Empty)} (RallaRen commands)");
                        }
                        if (ExitUpdateTimerElapsed("after discovering unknown IP addresses (RallaRen commands)")) { return; }

                        // An open connection on the previous object with the same Address is
                        // handed to the new object, so it is reused instead of left behind on a
                        // device that is being replaced.
                        foreach (Device locNewDev in locDirectProbeDevices)
                        {
                            Device locOldDev = m_prevFoundDevices.FirstOrDefault(dev => dev.Address.Equals(locNewDev.Address));
                            if ((locOldDev != null) && locOldDev.Connection.Connected)
                            {
                                locNewDev.Connection = locOldDev.Connection;
                            }
                        }
                    }

                    //add P2P devices and MDNS devices
                    locDiscoveredDevices.AddRange(locDiscoveredNTDevs);
                    // Order matters for the merge: network scan, then mDNS, then first-round probe
                    // results.
                    locDiscoveredDevices.AddRange(locDiscoveredMDNSDevs);
                    locDiscoveredDevices.AddRange(locNewlyDiscoveredP2PDevices);

                    //add known WV/BT devices (or devices that are no longer detected by BT)
                    locDiscoveredDevices.AddRange(FindBufferedDevices(locNetworkInterfaceAddresses, [.. locDiscoveredDevices, .. locDirectProbeDevices]));

                    //remove duplicates
                    locDiscoveredDevices = locDiscoveredDevices.Distinct().ToList<Device>();

                    //copy connection objects from previously known devices
                    foreach (Device locDev in locDiscoveredDevices)
                    {
                        // Same connection hand-over as for the probe results, now for the whole
                        // merged list, including buffered devices.
                        Device locOldDev = m_prevFoundDevices.FirstOrDefault(dev => dev.Address.Equals(locDev.Address));
                        if ((locOldDev != null) && locOldDev.Connection.Connected)
                        {
                            locDev.Connection = locOldDev.Connection;
                        }
                    }

                    // Every merged device, including buffered ones, is checked concurrently.
                    // Devices that fail the check are removed from this cycle's result.
                    if (ExitUpdateTimerElapsed("before executing TCP connection check")) { return; }

                    List<Device> locPingFailureDevices = GetDevicesWithCommIssues(locDiscoveredDevices);

                    if (ExitUpdateTimerElapsed("after executing TCP connection check")) { return; }

                    foreach (Device dev in locPingFailureDevices)
                    {
                        locDiscoveredDevices.Remove(dev);
                    }
                }

                // Second-round probe results are added only after the connection check, so that
                // check never removes them. The following Distinct depends on Device equality to
                // drop any overlap.
                locDiscoveredDevices.AddRange(locDirectProbeDevices);

                locDiscoveredDevices = locDiscoveredDevices.Distinct().ToList();

                //update BT information on devices
                foreach (var locDiscoveredDev in locDiscoveredDevices)
                {
                    // A discovered device is matched to a Bluetooth entry by Address first, then
                    // by ManualDeviceDiscoveryAddress. SingleOrDefault throws if two Bluetooth
                    // entries share the address being looked up.
                    var locMatchingBTDevice = locDiscoveredWVBTDevs.SingleOrDefault(btDev => btDev.Address.Equals(locDiscoveredDev.Address));
                    if ((locMatchingBTDevice == null) && (locDiscoveredDev.ManualDeviceDiscoveryAddress != null))
                    {
                        locMatchingBTDevice = locDiscoveredWVBTDevs.SingleOrDefault(btDev => btDev.Address.Equals(locDiscoveredDev.ManualDeviceDiscoveryAddress));
                    }
                    if (locMatchingBTDevice != null) { UpdateDeviceWithWVBTDevice(locDiscoveredDev, locMatchingBTDevice); }
                }

                #region update device lists and controls

                //update lists and inform viewmodels about update
                locDiscoveredWVBTDevices = (from dev in locDiscoveredDevices
                                            where dev.FilteredDistance.HasValue
                                            orderby dev.FilteredDistance
                                            select dev).ToList<Device>();
                // Devices without a distance, including Bluetooth devices downgraded by
                // FindBufferedDevices, are ordered by DescriptionForSort.
                locDiscoveredNetworkDevices = (from dev in locDiscoveredDevices
                                               where !dev.FilteredDistance.HasValue
                                               orderby dev.DescriptionForSort
                                               select dev).ToList<Device>();

                //--- log results ---
                if (LoggingSettings.Default.LogDeviceListUpdate)
                {
                    m_logger.Debug($"{locMethodName}(DL,BT) {locDiscoveredWVBTDevices.Count} device{(locDiscoveredWVBTDevices.Count > 1 ? "s" : String.Empty)}");
                    foreach (Device locDevice in locDiscoveredWVBTDevices)
                    {
                        if (String.IsNullOrEmpty(locDevice.BTDeviceDiscoveryLog))
                        {
                            m_logger.Debug($"{locMethodName}(DL,BT) {locDevice.Address,15}{(locDevice.PowerState == default ? $" {locDevice.PowerState}" : String.Empty)}{(locDevice.FilteredDistance.HasValue ? $" {locDevice.FilteredDistance,5:F2}m" : String.Empty)} {locDevice.Description}");
                        }
                        else
                        {
                            m_logger.Debug($"{locMethodName}(DL,BT) {locDevice.Address,15} {locDevice.BTDeviceDiscoveryLog.Replace(Environment.NewLine, " ")}{(locDevice.PowerState == default ? $" {locDevice.PowerState}" : String.Empty)} {locDevice.Description}");
                        }
                    }
                    m_logger.Debug($"{locMethodName}(DL,NT) {locDiscoveredNetworkDevices.Count} device{(locDiscoveredNetworkDevices.Count > 1 ? "s" : String.Empty)}");
                    foreach (Device locDevice in locDiscoveredNetworkDevices)
                    {
                        m_logger.Debug($"{locMethodName}(DL,NT) {locDevice.Address,15}{(locDevice.PowerState == default ? $" {locDevice.PowerState}" : String.Empty)} {locDevice.Description}");
                    }
                }
                //---

                #endregion
            }
            else
            {
                locMethodName += "(No interfaces found)";
            }

            // The event is raised only while Running. Stop or Pause during the subscribers'
            // handling skips the re-arming that follows.
            if (Status == DeviceDiscoveryServiceState.Running)
            {
                if (ExitUpdateTimerElapsed("before updating device list")) { return; }

                DevicesUpdated?.Invoke(this, new DeviceDiscoveryUpdateEventArgs(locDiscoveredWVBTDevices, locDiscoveredNetworkDevices, locDiscoveredDevices));

                if (ExitUpdateTimerElapsed("after updating device list")) { return; }
            }

            locStopwatch.Stop();

            // Status is checked again because it can change while the event handlers run.
            if (Status == DeviceDiscoveryServiceState.Running)
            {
                lock (m_updateTimer)
                {
                    int locInterval;
                    // Finding nothing, including when no interface exists, retries after 1000 ms
                    // regardless of the configured interval.
                    if (locDiscoveredDevices.Count == 0)  //no devices found
                    {
                        locInterval = NO_DEVS_FOUND_UPDATE_INTERVAL;  //1s
                        if (LoggingSettings.Default.LogDeviceListUpdate)
                        {
                            m_logger.Debug($"{locMethodName}: Next start in {locInterval}ms");
                        }
                    }
                    else
                    {
                        // The remaining time keeps cycle starts roughly m_interval apart, with a
                        // floor of 5000 ms. Example: m_interval 10000 with a 3200 ms cycle gives
                        // 6800 ms. A 7000 ms cycle gives 3000 ms, which is raised to 5000 ms.
                        locInterval = m_interval - (int)locStopwatch.ElapsedMilliseconds;
                        if (locInterval < 5000)
                        {
                            if (LoggingSettings.Default.LogDeviceListUpdate)
                            {
                                m_logger.Debug($"{locMethodName}: Next start in 5000ms ({locInterval}ms was too small)");
                            }
                            locInterval = 5000;
                        }
                        else
                        {
                            if (LoggingSettings.Default.LogDeviceListUpdate)
                            {
                                m_logger.Debug($"{locMethodName}: Next start in {locInterval}ms");
                            }
                        }
                    }
                    // The interval is set while the timer is stopped, and the timer is then
                    // started once. Because AutoReset is false, this schedules exactly one next
                    // cycle.
                    m_updateTimer.Interval = locInterval;
                    m_updateTimer.Start();
                }
            }
            else
            {
                if (LoggingSettings.Default.LogDeviceListUpdate)
                {
                    m_logger.Debug($"{locMethodName}: Next start not initiated ({Status})");
                }
            }

            if (LoggingSettings.Default.LogDeviceListUpdate)
            {
                m_logger.Debug(locMethodName + ": Finished");
            }
        }

        /// <summary>
        /// Write log and return if status != DeviceDiscoveryServiceState.Running or not
        /// </summary>
        /// <param name="location"></param>
        /// <returns></returns>
        private bool ExitUpdateTimerElapsed(string location)
        {
            // Stop and Pause change Status under the timer lock, but this check reads it without
            // locking. A cycle therefore notices a change only at its next checkpoint.
            if (Status != DeviceDiscoveryServiceState.Running)
            {
                if (LoggingSettings.Default.LogDeviceListUpdate)
                {
                    m_logger.Debug($"{nameof(DeviceDiscoveryService)}.{nameof(ExitUpdateTimerElapsed)}: Exit {location}");
                }
                return true;
            }

            return false;
        }

        /// <summary>
        /// Returns devices from earlier cycles that no source reported this time but that are still
        /// within their buffer time, so a device does not vanish from the list after one missed
        /// scan. A device whose interface address is gone is dropped at once. The previous list
        /// itself is not modified here. "Removed" in the logs only means the device is not
        /// returned.
        /// </summary>
        private Collection<Device> FindBufferedDevices(Collection<IPAddress> networkInterfaceAddresses, List<Device> detectedDevices)
        {
            var locMethodName = "DeviceDiscoveryService.FindBufferedDevices";
            Collection<Device> locFoundBufferedDevices = new Collection<Device>();
            // Both buffer times are whole seconds read from settings.
            var locBTDeviceBufferTime = new TimeSpan(0, 0, Settings.Default.DeviceListBTBufferTime);
            var locNTDeviceBufferTime = new TimeSpan(0, 0, Settings.Default.DeviceListNTBufferTime);

            lock (m_prevFoundDevices)
            {
                DateTime locCurrTime = DateTime.Now;
                foreach (Device locOldDev in m_prevFoundDevices)
                {
                    if (!detectedDevices.Contains(locOldDev))  //device is no longer detected by MDNS / BT / NT discovery
                    {
                        if (networkInterfaceAddresses.Any(address => address.Equals(locOldDev.InterfaceAddress)))  //interface exists
                        {
                            // A Bluetooth device stays as Bluetooth while its discovery timestamp
                            // is within the Bluetooth buffer. After that, it stays as a network
                            // device while its connection-check timestamp is within the network
                            // buffer. Example: with a 10 s Bluetooth buffer and a 30 s network
                            // buffer, a device discovered 15 s ago and checked 20 s ago is kept as
                            // a network device. Once it was checked more than 30 s ago, it is
                            // dropped.
                            if (locOldDev.FilteredDistance.HasValue) //the device has been discovered by BT
                            {
                                TimeSpan locLastSeen = locCurrTime - locOldDev.LastSeen_DeviceDiscovery;
                                if (locLastSeen <= locBTDeviceBufferTime)
                                {
                                    locFoundBufferedDevices.Add(locOldDev);
                                    if (LoggingSettings.Default.LogDeviceListUpdate)
                                    {
                                        m_logger.Debug($"{locMethodName}: Added BT {locOldDev.Description} ({locOldDev.SerialNumber}, {locOldDev.Address}), last seen {locLastSeen.TotalSeconds,6:F3}s ago");
                                    }
                                }
                                else
                                {
                                    locLastSeen = locCurrTime - locOldDev.LastSeen_ConnectionCheck;
                                    if (locLastSeen <= locNTDeviceBufferTime)
                                    {
                                        // Clears the Bluetooth data so the device moves into the
                                        // network list of this cycle.
                                        UpdateDeviceWithWVBTDevice(locOldDev, null);
                                        locFoundBufferedDevices.Add(locOldDev);
                                        if (LoggingSettings.Default.LogDeviceListUpdate)
                                        {
                                            m_logger.Debug($"{locMethodName}: Added BT {locOldDev.Description} ({locOldDev.SerialNumber}, {locOldDev.Address}) as NT, last seen {locLastSeen.TotalSeconds,6:F3}s ago");
                                        }
                                    }
                                    else
                                    {
                                        if (LoggingSettings.Default.LogDeviceListUpdate)
                                        {
                                            m_logger.Debug($"{locMethodName}: Removed BT {locOldDev.Description} ({locOldDev.SerialNumber}, {locOldDev.Address}), last seen {locLastSeen.TotalSeconds,6:F3}s ago");
                                        }
                                    }
                                }
                            }
                            else  //device has been discovered by network discovery
                            {
                                // Network devices are judged only by the time since their last
                                // successful connection check.
                                TimeSpan locLastSeen = locCurrTime - locOldDev.LastSeen_ConnectionCheck;
                                if (locLastSeen <= locNTDeviceBufferTime)
                                {
                                    locFoundBufferedDevices.Add(locOldDev);
                                    if (LoggingSettings.Default.LogDeviceListUpdate)
                                    {
                                        m_logger.Debug($"{locMethodName}: Added NT {locOldDev.Description} ({locOldDev.SerialNumber}, {locOldDev.Address}), last seen {locLastSeen.TotalSeconds,6:F3}s ago");
                                    }
                                }
                                else
                                {
                                    if (LoggingSettings.Default.LogDeviceListUpdate)
                                    {
                                        m_logger.Debug($"{locMethodName}: Removed NT {locOldDev.Description} ({locOldDev.SerialNumber}, {locOldDev.Address}), last seen {locLastSeen.TotalSeconds,6:F3}s ago");
                                    }
                                }
                            }
                        }
                        else
                        {
                            if (LoggingSettings.Default.LogDeviceListUpdate)
                            {
                                m_logger.Debug($"{locMethodName}: Removed {(locOldDev.FilteredDistance.HasValue ? "BT" : "NT")} {locOldDev.Description} ({locOldDev.SerialNumber}, {locOldDev.Address}), interface {locOldDev.InterfaceAddress} gone");
                            }
                        }
                    }
                }
            }

            return locFoundBufferedDevices;
        }

        /// <summary>
        /// Starts one connection, power and screen-saver check per device on the thread pool and
        /// waits for all of them. It returns the input objects whose result reports FoundDevice as
        /// false. An exception in any check surfaces from Task.WaitAll as an AggregateException.
        /// </summary>
        private List<Device> GetDevicesWithCommIssues(List<Device> devs)
        {
            var locMethodName = "DeviceDiscoveryService.GetDevicesWithCommIssues";
            List<Device> locDevicesWithIssues = new List<Device>();

            if (LoggingSettings.Default.LogDeviceListUpdate)
            {
                m_logger.Debug($"{locMethodName}: Started for {devs.Count} devices");
            }

            if (devs.Count > 0)
            {
                Collection<Task<Device>> locTasks = new Collection<Task<Device>>();

                foreach (Device dev in devs)
                {
                    // Each lambda captures its own loop variable, so every task checks a different
                    // device.
                    locTasks.Add(Task.Run(() => { return DeviceDiscoveryHelper.CheckConnectionPowerAndScreenSaverState(dev, LoggingSettings.Default.LogDeviceDiscovery); }));
                }

                if (locTasks.Count > 0)
                {
                    Task.WaitAll(locTasks.ToArray());

                    foreach (var locTask in locTasks)
                    {
                        if (!locTask.Result.FoundDevice)
                        {
                            // The result is mapped back to the input list by Address, so the
                            // caller can remove the exact instance it holds.
                            Device locDevice = devs.FirstOrDefault(dev => dev.Address.Equals(locTask.Result.Address));
                            if (locDevice != null)
                            {
                                locDevicesWithIssues.Add(locDevice);
                                if (LoggingSettings.Default.LogDeviceListUpdate)
                                {
                                    m_logger.Debug($"{locMethodName}({(locTask.Result.FilteredDistance.HasValue ? "BT" : "NT")}): {locTask.Result.Address,15} {locTask.Result.Description}");
                                }
                            }
                        }
                    }
                }
            }

            if (LoggingSettings.Default.LogDeviceListUpdate)
            {
                m_logger.Debug(locMethodName + ": Finished");
            }

            return locDevicesWithIssues;
        }

        /// <summary>
        /// Removes by List equality under the shared lock. Returns false when the device was not in
        /// the list.
        /// </summary>
        public bool RemovePrevFoundDevice(Device dev)
        {
            lock (m_prevFoundDevices)
            {
                return m_prevFoundDevices.Remove(dev);
            }
        }

        /// <summary>
        /// With a Bluetooth record, copies its distance and range flag onto the device.
        /// LastSeen_DeviceDiscovery only ever moves forward, so an older Bluetooth timestamp cannot
        /// shorten the buffer time. With null, it clears the Bluetooth state, and the cleared
        /// FilteredDistance then sorts the device into the network list.
        /// </summary>
        private static void UpdateDeviceWithWVBTDevice(Device dev, WVBTDevice wvbtDev)
        {
            if (wvbtDev != null)
            {
                dev.FilteredDistance = wvbtDev.FilteredDistance;
                dev.WithinRequiredBTSignalRange = wvbtDev.WithinRequiredSignalRange;
                if (wvbtDev.LastSeen.DateTime > dev.LastSeen_DeviceDiscovery)
                {
                    dev.LastSeen_DeviceDiscovery = wvbtDev.LastSeen.DateTime;
                }
                if (LoggingSettings.Default.LogBTDeviceInfos)
                {
                    // The log text is filled only when the Bluetooth logging setting is on. A
                    // missing TxPower is shown as 0.
                    dev.BTDeviceDiscoveryLog = $"L={wvbtDev.LastRSSI}dBm Tx={wvbtDev.TxPower ?? 0,3}dBm{Environment.NewLine}";
                    dev.BTDeviceDiscoveryLog += $"F={wvbtDev.FilteredRSSI:F2}dBm/{wvbtDev.FilteredDistance,5:F2}m";
                }
            }
            else
            {
                // Hides the beacon indicator together with the distance so the device no longer
                // shows as nearby.
                dev.BeaconDetected = Visibility.Collapsed;
                dev.FilteredDistance = null;
                dev.WithinRequiredBTSignalRange = false;
            }
        }

        #endregion
    }
}
