/*
 * Builds a combined device list in repeated passes from three sources (m_ntDiscovery,
 * m_btDiscovery, m_mDNSDiscovery) and from manually registered addresses. It drops devices that
 * fail a connection check, keeps devices seen recently enough for a buffer time, and reports the
 * result through DevicesUpdated. Start and Resume run the first pass at once on a worker task.
 * Each pass then re-arms the one-shot timer itself, with a delay that depends on how many devices
 * it found. Stop and Pause change Status under the timer lock, and a running pass checks Status at
 * several points and quits early. m_prevFoundDevices holds the previous result; callers set it
 * through PrevFoundDevices and each pass reads it.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using System.Timers;
using dalviNo.Helper;
using dalviNo.Interfaces;
using dalviNo.Models.Bluetooth;
using dalviNo.Models.mDNS;

namespace dalviNo.Models.Communication
{
    /// <summary>
    /// Owns the three discovery objects and the update timer, and serializes Start, Stop, Pause,
    /// Resume and the re-arming of the timer with a lock on m_updateTimer.
    /// </summary>
    public class DeviceDiscoveryService
    {
        /// <summary>
        /// Delay in milliseconds before the next pass when a pass found no devices, so a device
        /// that appears is listed within about a second.
        /// </summary>
        private const int NO_DEVS_FOUND_UPDATE_INTERVAL = 1000;

        private static readonly NLog.Logger m_logger = NLog.LogManager.GetCurrentClassLogger();

        #region Events
        /// <summary>
        /// Raised once per completed pass, on the thread that ran the pass, with the BT devices
        /// sorted by distance, the NT devices sorted by description and the full list.
        /// </summary>
        public event EventHandler<DeviceDiscoveryUpdateEventArgs> DevicesUpdated;
        #endregion

        #region Private & protected properties
        /// <summary>
        /// Target period in milliseconds between the starts of two passes when devices were found;
        /// the duration of a pass is subtracted from it, with a floor of 5000 ms.
        /// </summary>
        private readonly int m_interval;
        private readonly bool m_useMulticast;
        /// <summary>
        /// Previous result list. A pass reads it but does not replace it: it excludes known
        /// addresses from direct probing, supplies copies for BT devices found nowhere else, lends
        /// open connections and provides the buffered devices. The list object itself is the lock
        /// target.
        /// </summary>
        private List<Device> m_prevFoundDevices = new List<Device>();
        private readonly System.Timers.Timer m_updateTimer;
        private readonly DeviceDiscovery m_ntDiscovery;
        private readonly BluetoothDiscovery m_btDiscovery;
        private readonly MDNSDiscovery m_mDNSDiscovery;
        private readonly IDeviceListService m_deviceListService;
        #endregion

        #region Public properties
        /// <summary>
        /// Both accessors lock the current list object. The getter returns the list itself, so code
        /// that enumerates it later does so outside this lock.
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
        /// Read by every exit check in a pass and before the timer is re-armed; Start, Stop, Pause
        /// and Resume set it while holding the timer lock.
        /// </summary>
        public DeviceDiscoveryServiceState Status { get; set; }

        /// <summary>
        /// Falls back to Unknown when no BT discovery object exists.
        /// </summary>
        public BTDiscoveryStatus BTStatus => m_btDiscovery?.Status ?? BTDiscoveryStatus.Unknown;

        public bool NTDiscoveryCurrentlyActive => m_ntDiscovery?.CurrentlyActive ?? false;
        #endregion

        #region Constructor
        /// <summary>
        /// useMulticast is handed to m_ntDiscovery.DiscoverDevices on each pass. AutoReset is
        /// false, so each Start of the timer yields exactly one Elapsed call, and the pass decides
        /// when the next one comes.
        /// </summary>
        public DeviceDiscoveryService(IDeviceListService deviceListService, int interval, bool useMulticast)
        {
            m_deviceListService = deviceListService;
            m_interval = interval;
            m_useMulticast = useMulticast;
            m_updateTimer = new System.Timers.Timer() { AutoReset = false };
            m_updateTimer.Elapsed += UpdateTimer_Elapsed;
            m_ntDiscovery = new DeviceDiscovery();
            m_btDiscovery = new BluetoothDiscovery();
            m_mDNSDiscovery = new MDNSDiscovery();
        }
        #endregion

        #region Public actions
        /// <summary>
        /// Runs only while the timer is not armed. The first pass starts immediately on a task
        /// instead of after an interval, and gets null event args, which the handler does not read.
        /// </summary>
        public void Start()
        {
            lock (m_updateTimer)
            {
                if (!m_updateTimer.Enabled)
                {
                    m_ntDiscovery.Start();
                    m_btDiscovery.Start();
                    // The mDNS source gets its interval from the DeviceDiscoveryInterval setting,
                    // not from m_interval.
                    m_mDNSDiscovery.Start(Properties.Settings.Default.DeviceDiscoveryInterval);
                    Status = DeviceDiscoveryServiceState.Running;
                    m_logger.Info($"{nameof(DeviceDiscoveryService)}.{nameof(Start)}: Started");
                    Task.Factory.StartNew(() => UpdateTimer_Elapsed(m_updateTimer, null));
                }
            }
        }

        public void Stop()
        {
            lock (m_updateTimer)
            {
                // Stop acts while the timer is waiting, during a pass and while paused. A running
                // pass then ends at its next exit check.
                if (m_updateTimer.Enabled || Status == DeviceDiscoveryServiceState.Running || Status == DeviceDiscoveryServiceState.Paused)
                {
                    m_updateTimer.Stop();
                    m_ntDiscovery.Stop();
                    m_btDiscovery.Stop(true);
                    m_mDNSDiscovery.Stop();
                    Status = DeviceDiscoveryServiceState.Stopped;
                    m_logger.Info($"{nameof(DeviceDiscoveryService)}.{nameof(Stop)}: Stopped");
                }
            }
        }

        /// <summary>
        /// Acts only from Running. m_prevFoundDevices is left untouched so that Resume can shift
        /// its timestamps. A pass already running sees Paused at its next exit check and does not
        /// re-arm the timer.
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
                    m_logger.Info($"{nameof(DeviceDiscoveryService)}.{nameof(Pause)}: Paused");
                }
            }
        }

        /// <summary>
        /// Acts only from Paused; it restarts the sources and runs a new pass at once, as Start
        /// does.
        /// </summary>
        public void Resume()
        {
            lock (m_updateTimer)
            {
                if (Status == DeviceDiscoveryServiceState.Paused)
                {
                    // Moves every previous device's discovery time to now and keeps the gap to its
                    // connection-check time. Example: seen at 10:00:00 and checked at 10:00:03,
                    // resumed at 10:05:00, gives 10:05:00 and 10:05:03. The paused time therefore
                    // does not count against the buffer times in FindBufferedDevices.
                    var curDateTime = DateTime.Now;
                    lock (m_prevFoundDevices)
                    {
                        foreach (var locPrevFoundDev in m_prevFoundDevices)
                        {
                            var locReachabilityDiff = locPrevFoundDev.LastSeen_ConnectionCheck - locPrevFoundDev.LastSeen_DeviceDiscovery;
                            locPrevFoundDev.LastSeen_DeviceDiscovery = curDateTime;
                            locPrevFoundDev.LastSeen_ConnectionCheck = locPrevFoundDev.LastSeen_DeviceDiscovery + locReachabilityDiff;
                        }
                    }
                    m_ntDiscovery.Start();
                    m_btDiscovery.Start();
                    m_mDNSDiscovery.Start(Properties.Settings.Default.DeviceDiscoveryInterval);
                    Status = DeviceDiscoveryServiceState.Running;
                    Task.Factory.StartNew(() => UpdateTimer_Elapsed(m_updateTimer, null));
                    m_logger.Info($"{nameof(DeviceDiscoveryService)}.{nameof(Resume)}: Resumed");
                }
            }
        }
        #endregion

        #region Auxiliary functions

        /// <summary>
        /// One update pass. It gathers NT, mDNS and BT results, probes unknown addresses, pairs BT
        /// entries with network devices, checks connections, adds buffered devices, raises
        /// DevicesUpdated and schedules the next pass.
        /// </summary>
        private void UpdateTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            string locFunctionName = $"{nameof(DeviceDiscoveryService)}.{nameof(UpdateTimer_Elapsed)}";
            if (Properties.Settings.Default.LogDeviceListUpdate)
                m_logger.Debug($"{locFunctionName}: Started");

            var locStopWatch = new Stopwatch();
            locStopWatch.Start();

            // Created before the interface check so that a pass with no interfaces still raises
            // the event, with empty lists, and then retries after NO_DEVS_FOUND_UPDATE_INTERVAL.
            var locDetectedDevices = new List<Device>();
            var locDevsWithBTDL = new List<Device>();
            var locDevsWithNTDL = new List<Device>();

            var locNetInterfaceAddresses = NetworkHelper.GetNetworkInterfaceAddresses(null);
            if (locNetInterfaceAddresses != null && locNetInterfaceAddresses.Count > 0)
            {
                if (ExitUpdateTimerElapsed("before NT device discovery"))
                    return;

                // ToList gives a list that later steps change: mDNS devices are appended and
                // devices paired with a BT entry are removed.
                var locDiscoveredNTDevs = m_ntDiscovery.DiscoverDevices(m_useMulticast).OrderBy(dev => dev.DescriptionForSort).ToList();
                if (ExitUpdateTimerElapsed("after NT device discovery"))
                    return;

                var locMDDevs = m_mDNSDiscovery.DiscoveredDevices;
                var locBTDevs = m_btDiscovery.DetectedDevices;
                
                // Appends the BT, NT and mDNS counts to the log prefix, for example "(2/5/1)".
                locFunctionName += $"({locBTDevs.Count}/{locDiscoveredNTDevs.Count}/{locMDDevs.Count})";
                if (Properties.Settings.Default.LogDeviceListUpdate)
                {
                    foreach (var locBTDev in locBTDevs)
                        m_logger.Debug($"{locFunctionName}(BT) {locBTDev}");
                    foreach (var locNTDev in locDiscoveredNTDevs)
                        m_logger.Debug($"{locFunctionName}(NT) {locNTDev.Address,15} {locNTDev.Description}");
                    foreach (var locMDDev in locMDDevs)
                        m_logger.Debug($"{locFunctionName}(MD) {locMDDev.Address,15} {locMDDev.Description}");
                }
                // An mDNS device is added only when no NT device has the same address, so the NT
                // entry wins when both exist.
                foreach (var locMDDev in locMDDevs)
                {
                    if (!locDiscoveredNTDevs.Any(dev => dev.Address.Equals(locMDDev.Address)))
                        locDiscoveredNTDevs.Add(locMDDev);
                }

                lock (m_prevFoundDevices)
                {
                    // Determine the IP addresses for which no device has been found yet and that are manually registered
                    // Discover those devices (needed if the device is present in no other ways, e.g. if no VSPC runs on it).
                    var locUnknownIPAddresses = new List<IPAddress>();
                    // Manual addresses that are neither in the previous result nor in this pass's
                    // NT or mDNS results.
                    var locKnownManualDevIPAddresses = m_deviceListService.GetManuallyRegisteredDevices().Where(manDev => !m_prevFoundDevices.Select(dev => dev.Address).Contains(manDev.Address) && !locDiscoveredNTDevs.Select(dev => dev.Address).Contains(manDev.Address)).Select(manDev => manDev.Address);
                    locUnknownIPAddresses.AddRange(locKnownManualDevIPAddresses);

                    // BT addresses that are unknown in the same sense. Distinct below keeps one
                    // entry for an address that is both manual and BT.
                    var locUnknownBTIPAddresses = locBTDevs.Where(btDev => !m_prevFoundDevices.Select(dev => dev.Address).Contains(btDev.Address) && !locDiscoveredNTDevs.Select(dev => dev.Address).Contains(btDev.Address)).Select(btDev => btDev.Address);
                    locUnknownIPAddresses.AddRange(locUnknownBTIPAddresses);
                    locUnknownIPAddresses = locUnknownIPAddresses.Distinct().ToList();
                    var locNewDevs = new List<Device>();

                    if (ExitUpdateTimerElapsed("before discovering unknown IP addresses"))
                        return;

                    if (locUnknownIPAddresses.Count > 0)
                    {
                        if (Properties.Settings.Default.LogDeviceListUpdate)
                            m_logger.Debug($"{locFunctionName}: Discover {locUnknownIPAddresses.Count} devices");

                        // Probes those addresses directly; the devices that answer go into
                        // locNewDevs for BT pairing and are then added to the result.
                        locNewDevs = m_ntDiscovery.DiscoverDevices(locUnknownIPAddresses);

                        if (Properties.Settings.Default.LogDeviceListUpdate)
                            m_logger.Debug($"{locFunctionName}: Discovered {locNewDevs.Count} devices");
                    }

                    if (ExitUpdateTimerElapsed("after discovering unknown IP addresses"))
                        return;

                    // Each BT entry is paired in this order: a device found by NT or mDNS, a
                    // directly probed device, and then a copy of a previous device. The match uses
                    // ManualDeviceDiscoveryAddress when it is set and Address otherwise. A BT
                    // entry with no match is only logged.
                    foreach (var locWVBTDev in locBTDevs) // get every board with BT disc.
                    {
                        var locNtDev = locDiscoveredNTDevs.SingleOrDefault(ntDev => locWVBTDev.Address.Equals(ntDev.ManualDeviceDiscoveryAddress ?? ntDev.Address));
                        if (locNtDev != null) // found WVBT device with NT discovery
                        {
                            // Removed from the NT list so that the loop that appends the remaining
                            // NT devices does not handle it again.
                            locDiscoveredNTDevs.Remove(locNtDev);
                            UpdateDeviceWithWVBTDevice(locNtDev, locWVBTDev);
                            locDetectedDevices.Add(locNtDev);
                        }
                        else
                        {
                            var locNewDev = locNewDevs.SingleOrDefault(newDev => locWVBTDev.Address.Equals(newDev.ManualDeviceDiscoveryAddress ?? newDev.Address));
                            if (locNewDev != null) // found WVBT device with unknown IP address
                            {
                                locNewDevs.Remove(locNewDev);
                                UpdateDeviceWithWVBTDevice(locNewDev, locWVBTDev);
                                locDetectedDevices.Add(locNewDev);
                            }
                            else
                            {
                                var locPrevDev = m_prevFoundDevices.SingleOrDefault(prevDev => locWVBTDev.Address.Equals(prevDev.ManualDeviceDiscoveryAddress ?? prevDev.Address));
                                if (locPrevDev != null)
                                {
                                    // A new Device filled by CopyData is updated instead of the
                                    // instance in the previous list.
                                    var locNewDev2 = new Device();
                                    locNewDev2.CopyData(locPrevDev);
                                    UpdateDeviceWithWVBTDevice(locNewDev2, locWVBTDev);
                                    locDetectedDevices.Add(locNewDev2);
                                }
                                else if (Properties.Settings.Default.LogDeviceListUpdate)
                                    m_logger.Debug($"{locFunctionName}(NF,BT): {locWVBTDev}");
                            }
                        }
                    }
                    // After the BT pairs, the remaining probed devices are appended and then the
                    // remaining NT devices, with no duplicates.
                    foreach (var locNewDev in locNewDevs)
                    {
                        if (!locDetectedDevices.Contains(locNewDev))
                            locDetectedDevices.Add(locNewDev);
                    }
                    foreach (var locNTDev in locDiscoveredNTDevs) // Add the remaining boards that were discovered with NT
                    {
                        if (!locDetectedDevices.Contains(locNTDev))
                            locDetectedDevices.Add(locNTDev);
                    }
                    // Reuses the previous device's Connection at the same address when it is still
                    // connected, so an open connection carries over to the new Device object.
                    foreach (var locDev in locDetectedDevices)
                    {
                        var locPrevDev = m_prevFoundDevices.FirstOrDefault(dev => dev.Address.Equals(locDev.Address));
                        if (locPrevDev != null && locPrevDev.Connection.Connected)
                            locDev.Connection = locPrevDev.Connection;
                    }
                    if (ExitUpdateTimerElapsed("before executing connection check"))
                        return;

                    // Devices whose check reports them as not found are removed before buffering,
                    // so only the buffer times in FindBufferedDevices can keep them listed.
                    var locDevsWithCommIssues = GetDevicesWithCommIssues(locDetectedDevices);
                    if (ExitUpdateTimerElapsed("after executing connection check"))
                        return;

                    foreach (var locDevWithCommIssue in locDevsWithCommIssues)
                        locDetectedDevices.Remove(locDevWithCommIssue);

                    // Adds previous devices that are missing from this pass but still inside their
                    // buffer time. Their connection check starts in the background and is not
                    // awaited, and this pass does not use its result.
                    var locBufferedDevices = FindBufferedDevices(locNetInterfaceAddresses, locDetectedDevices);
                    if (locBufferedDevices.Count > 0)
                    {
                        foreach (var locBufferedDev in locBufferedDevices)
                        {
                            locDetectedDevices.Add(locBufferedDev);
                            Task.Factory.StartNew(() => DeviceDiscoveryHelper.CheckConnectionAndPowerState(locBufferedDev, Properties.Settings.Default.LogDeviceListUpdate));
                        }
                    }
                }

                // A device with a FilteredDistance goes into the BT list, ordered nearest first;
                // any other device goes into the NT list, ordered by DescriptionForSort.
                locDevsWithBTDL = locDetectedDevices.Where(dev => dev.FilteredDistance.HasValue).OrderBy(dev => dev.FilteredDistance).ToList();
                locDevsWithNTDL = locDetectedDevices.Where(dev => !dev.FilteredDistance.HasValue).OrderBy(dev => dev.DescriptionForSort).ToList();

                if (Properties.Settings.Default.LogDeviceListUpdate)
                {
                    m_logger.Debug($"{locFunctionName}(DL,BT) {locDevsWithBTDL.Count} devices");
                    foreach (var locDev in locDevsWithBTDL)
                    {
                        // The BT log text holds a line break, which is replaced by a space so that
                        // each device takes one log line.
                        if (string.IsNullOrEmpty(locDev.BTDeviceDiscoveryLog))
                            m_logger.Debug($"{locFunctionName}(DL,BT) {locDev.Address,15}{(locDev.PowerState == 0 ? $" {locDev.PowerState}" : string.Empty)}{(locDev.FilteredDistance.HasValue ? $" {locDev.FilteredDistance,5:F2}m" : string.Empty)} {locDev.Description}");
                        else
                            m_logger.Debug($"{locFunctionName}(DL,BT) {locDev.Address,15} {locDev.BTDeviceDiscoveryLog.Replace(Environment.NewLine, " ")}{(locDev.PowerState == 0 ? $" {locDev.PowerState}" : string.Empty)} {locDev.Description}");
                    }

                    m_logger.Debug($"{locFunctionName}(DL,NT) {locDevsWithNTDL.Count} devices");
                    foreach (var locDev in locDevsWithNTDL)
                        m_logger.Debug($"{locFunctionName}(DL,NT) {locDev.Address,15}{(locDev.PowerState == 0 ? $" {locDev.PowerState}" : string.Empty)} {locDev.Description}");
                }
            }
            else
                locFunctionName += "(No interfaces found)";

            if (ExitUpdateTimerElapsed("before updating device list"))
                return;

            // Raised outside the m_prevFoundDevices lock.
            DevicesUpdated?.Invoke(this, new DeviceDiscoveryUpdateEventArgs(locDevsWithBTDL, locDevsWithNTDL, locDetectedDevices));

            if (ExitUpdateTimerElapsed("after updating device list"))
                return;

            // Example: with m_interval 10000 and a pass of 3200 ms, the next pass starts in 6800
            // ms. A pass of 7000 ms gives 3000, which is raised to 5000. A pass that found no
            // devices waits 1000 ms.
            locStopWatch.Stop();
            // only start the update timer if the state of the service is still running (not paused)
            if (Status == DeviceDiscoveryServiceState.Running)
            {
                // get interval dependent on the result
                //   1. locDetectedDevices == 0 --> Wait only 1 sec --> Device then visible fast
                //   2. locDetectedDevices > 0  --> Wait the normal interval or at least 5 secs
                lock (m_updateTimer)
                {
                    int locNextIntervalInMs;
                    if (locDetectedDevices.Count == 0)
                    {
                        locNextIntervalInMs = NO_DEVS_FOUND_UPDATE_INTERVAL;
                        if (Properties.Settings.Default.LogDeviceListUpdate)
                            m_logger.Debug($"{locFunctionName}: Next start in {locNextIntervalInMs}ms");
                    }
                    else
                    {
                        locNextIntervalInMs = m_interval - (int)locStopWatch.ElapsedMilliseconds; // the time it took to update the device list is substracted from the interval
                        if (locNextIntervalInMs < 5000)
                        {
                            if (Properties.Settings.Default.LogDeviceListUpdate)
                                m_logger.Debug($"{locFunctionName}: Next start in 5000ms ({locNextIntervalInMs}ms was too small)");

                            locNextIntervalInMs = 5000;
                        }
                        else
                        {
                            if (Properties.Settings.Default.LogDeviceListUpdate)
                                m_logger.Debug($"{locFunctionName}: Next start in {locNextIntervalInMs}ms");
                        }
                    }
                    // Status is checked again under the lock, because Stop or Pause can run
                    // between the outer check and taking the lock, and an armed timer would start
                    // another pass.
                    m_updateTimer.Interval = locNextIntervalInMs;
                    if (Status == DeviceDiscoveryServiceState.Running)
                        m_updateTimer.Start();
                }
            }
            else if (Properties.Settings.Default.LogDeviceListUpdate)
                m_logger.Debug($"{locFunctionName}: Next start not initiated ({Status})");

            if (Properties.Settings.Default.LogDeviceListUpdate)
                m_logger.Debug($"{locFunctionName}: Finished");
        }

        /// <summary>
        /// Determines whether the service is no longer running and logs this fact if this is the case.
        /// </summary>
        /// <param name="location">The location in which this occured.</param>
        /// <returns><c>true</c> if the service is no longer running and <c>false</c> otherwise.</returns>
        private bool ExitUpdateTimerElapsed(string location)
        {
            // Paused and Stopped both end the pass without raising the event; after Pause, Resume
            // starts a new pass.
            if (Status != DeviceDiscoveryServiceState.Running)
            {
                if (Properties.Settings.Default.LogDeviceListUpdate)
                    m_logger.Debug($"{nameof(DeviceDiscoveryService)}.{nameof(ExitUpdateTimerElapsed)}: Exit " + location);

                return true;
            }
            return false;
        }

        /// <summary>
        /// Keeps a previous device only when Contains, which uses Device equality, does not find it
        /// in this pass, when its InterfaceAddress is among the current interfaces, and when it is
        /// inside its buffer time.
        /// </summary>
        private List<Device> FindBufferedDevices(Collection<IPAddress> networkInterfaceAddresses, List<Device> detectedDevices)
        {
            var locFunctionName = $"{nameof(DeviceDiscoveryService)}.{nameof(FindBufferedDevices)}";
            var locBufferedDevs = new List<Device>();

            // Both buffer times come from settings in whole seconds.
            var locBTBufferTime = new TimeSpan(0, 0, Properties.Settings.Default.DeviceListBTBufferTime);
            var locNTBufferTime = new TimeSpan(0, 0, Properties.Settings.Default.DeviceListNTBufferTime);

            lock (m_prevFoundDevices)
            {
                TimeSpan locSinceLastSeen;
                var locCurDateTime = DateTime.Now;
                foreach (var locOldDev in m_prevFoundDevices)
                {
                    if (!detectedDevices.Contains(locOldDev))
                    {
                        if (networkInterfaceAddresses.Any(address => address.Equals(locOldDev.InterfaceAddress)))
                        {
                            // A BT device stays a BT device while its LastSeen_DeviceDiscovery is
                            // inside the BT buffer. Otherwise it can stay as an NT device, with
                            // its BT fields cleared, while its LastSeen_ConnectionCheck is inside
                            // the NT buffer. Example: with a 10 s BT buffer and a 30 s NT buffer,
                            // discovery 15 s ago and check 8 s ago, the device is kept as NT.
                            if (locOldDev.FilteredDistance.HasValue)
                            {
                                locSinceLastSeen = locCurDateTime - locOldDev.LastSeen_DeviceDiscovery;
                                if (locSinceLastSeen <= locBTBufferTime)
                                {
                                    locBufferedDevs.Add(locOldDev);
                                    if (Properties.Settings.Default.LogDeviceListUpdate)
                                        m_logger.Debug($"{locFunctionName}: Added BT {locOldDev.Description} ({locOldDev.SerialNumber}, {locOldDev.Address}), last seen {locSinceLastSeen.TotalSeconds,6:F3}s ago");
                                }
                                else
                                {
                                    locSinceLastSeen = locCurDateTime - locOldDev.LastSeen_ConnectionCheck;
                                    if (locSinceLastSeen <= locNTBufferTime)
                                    {
                                        // Changes the instance held in m_prevFoundDevices and
                                        // clears its FilteredDistance, so later passes treat it as
                                        // an NT device.
                                        UpdateDeviceWithWVBTDevice(locOldDev, null);
                                        locBufferedDevs.Add(locOldDev);
                                        if (Properties.Settings.Default.LogDeviceListUpdate)
                                            m_logger.Debug($"{locFunctionName}: Added BT {locOldDev.Description} ({locOldDev.SerialNumber}, {locOldDev.Address}) as NT, last seen {locSinceLastSeen.TotalSeconds,6:F3}s ago");
                                    }
                                    else if (Properties.Settings.Default.LogDeviceListUpdate)
                                        m_logger.Debug($"{locFunctionName}: Removed BT {locOldDev.Description} ({locOldDev.SerialNumber}, {locOldDev.Address}), last seen {locSinceLastSeen.TotalSeconds,6:F3}s ago");
                                }
                            }
                            else
                            {
                                // An NT device is judged only by its connection-check time against
                                // the NT buffer.
                                locSinceLastSeen = locCurDateTime - locOldDev.LastSeen_ConnectionCheck;
                                if (locSinceLastSeen <= locNTBufferTime)
                                {
                                    locBufferedDevs.Add(locOldDev);
                                    if (Properties.Settings.Default.LogDeviceListUpdate)
                                        m_logger.Debug($"{locFunctionName}: Added NT {locOldDev.Description} ({locOldDev.SerialNumber}, {locOldDev.Address}), last seen {locSinceLastSeen.TotalSeconds,6:F3}s ago");
                                }
                                else if (Properties.Settings.Default.LogDeviceListUpdate)
                                    m_logger.Debug($"{locFunctionName}: Removed NT {locOldDev.Description} ({locOldDev.SerialNumber}, {locOldDev.Address}), last seen {locSinceLastSeen.TotalSeconds,6:F3}s ago");
                            }
                        }
                        else if (Properties.Settings.Default.LogDeviceListUpdate)
                            m_logger.Debug($"{locFunctionName}: Removed {(locOldDev.FilteredDistance.HasValue ? "BT" : "NT")} {locOldDev.Description} ({locOldDev.SerialNumber}, {locOldDev.Address}), interface {locOldDev.InterfaceAddress} gone");
                    }
                }
            }

            return locBufferedDevs;
        }

        /// <summary>
        /// Starts one task per device and waits for all of them, so this call takes as long as the
        /// slowest check; Task.WaitAll throws an AggregateException if any task faults.
        /// </summary>
        private List<Device> GetDevicesWithCommIssues(List<Device> devs)
        {
            var locFunctionName = $"{nameof(DeviceDiscoveryService)}.{nameof(GetDevicesWithCommIssues)}";
            var locDevsWithCommIssue = new List<Device>();

            if (Properties.Settings.Default.LogDeviceListUpdate)
                m_logger.Debug(locFunctionName + ": Started");

            if (devs.Count > 0)
            {
                var locTasks = new Collection<Task<Device>>();
                foreach (var dev in devs)
                    locTasks.Add(Task<Device>.Factory.StartNew(() => DeviceDiscoveryHelper.CheckConnectionAndPowerState(dev, Properties.Settings.Default.LogDeviceListUpdate)));

                if (locTasks.Count > 0)
                {
                    Device locDev;
                    var locTasksArray = locTasks.ToArray();
                    Task.WaitAll(locTasksArray);
                    foreach (var locTask in locTasks)
                    {
                        if (!locTask.Result.FoundDevice)
                        {
                            // The result is mapped back to the first input device with the same
                            // Address, and that input device is what gets removed from the pass's
                            // list.
                            locDev = devs.FirstOrDefault(dev => dev.Address.Equals(locTask.Result.Address));
                            if (locDev != null)
                            {
                                locDevsWithCommIssue.Add(locDev);
                                if (Properties.Settings.Default.LogDeviceListUpdate)
                                    m_logger.Debug($"{locFunctionName}({(locTask.Result.FilteredDistance.HasValue ? "BT" : "NT")}): {locTask.Result.Address,15} {locTask.Result.Description}");
                            }
                        }
                    }
                }
            }

            if (Properties.Settings.Default.LogDeviceListUpdate)
                m_logger.Debug(locFunctionName + ": Finished");

            return locDevsWithCommIssue;
        }

        /// <summary>
        /// Removes by List equality under the list lock; returns false when the device is not in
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
        /// With a BT entry, copies its distance and range flag onto the device and marks the beacon
        /// visible. With null, clears those fields and hides the beacon, which makes the device
        /// sort and buffer as NT.
        /// </summary>
        private void UpdateDeviceWithWVBTDevice(Device dev, WVBTDevice wvbtDev)
        {
            if (wvbtDev != null)
            {
                dev.BeaconDetected = System.Windows.Visibility.Visible;
                dev.FilteredDistance = wvbtDev.FilteredDistance;
                dev.WithinRequiredBTSignalRange = wvbtDev.WithinRequiredSignalRange;
                // The discovery timestamp only moves forward, so an older BT sighting never pulls
                // it back.
                if (wvbtDev.LastSeen.DateTime > dev.LastSeen_DeviceDiscovery)
                    dev.LastSeen_DeviceDiscovery = wvbtDev.LastSeen.DateTime;
                if (Properties.Settings.Default.LogBTDeviceInfos)
                {
                    // Builds a two-line text with the last and filtered RSSI, the Tx power (0 when
                    // unknown) and the filtered distance, for the device list log.
                    dev.BTDeviceDiscoveryLog = $"L={wvbtDev.LastRSSI}dBm Tx={wvbtDev.TxPower.GetValueOrDefault(),3}dBm{Environment.NewLine}";
                    dev.BTDeviceDiscoveryLog += $"F={wvbtDev.FilteredRSSI:F2}dBm/{wvbtDev.FilteredDistance,5:F2}m";
                }
            }
            else
            {
                dev.BeaconDetected = System.Windows.Visibility.Hidden;
                dev.FilteredDistance = null;
                dev.WithinRequiredBTSignalRange = false;
                dev.BTDeviceDiscoveryLog = string.Empty;
            }
        }

        #endregion

    }
}
