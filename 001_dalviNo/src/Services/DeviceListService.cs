using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Configuration;
using System.Linq;
using System.Net;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using NLog;
using Prism.Mvvm;
using dalviNo.Helper;
using dalviNo.Interfaces;
using dalviNo.Models;
using dalviNo.Models.Communication;
using dalviNo.Properties;

namespace dalviNo.Services
{
    /// <summary>
    /// Keeps the device lists the home view shows. It owns the device discovery, which it starts
    /// on construction, and merges each discovery round into the lists: a device already listed
    /// (same address) is updated in place, so the views and a selected device keep their object.
    /// Favorites are kept in the user setting FavoriteDevices (a JSON array of IP addresses; an
    /// administrator can force it, see ISettingsManager.ForcedFavorites) and stay listed while
    /// offline. Manually registered devices are probed by the discovery like devices found before.
    /// The lists are changed on the UI thread.
    /// </summary>
    public class DeviceListService : BindableBase, IDeviceListService
    {
        private const string FAVORITE_DEVICES_SETTING = "FavoriteDevices";

        private static readonly Logger m_logger = LogManager.GetCurrentClassLogger();

        private readonly ISettingsManager m_settingsManager;
        private readonly ApplicationSettingsBase m_settings;
        private readonly DeviceDiscoveryService m_deviceDiscovery;
        private readonly List<Device> m_manuallyRegisteredDevices = new List<Device>();
        private string m_searchString = string.Empty;

        public Collection<Device> OtherDevices { get; } = new Collection<Device>();
        public ObservableCollection<Device> FilteredOtherDevices { get; } = new ObservableCollection<Device>();
        public Collection<Device> NearbyDevices { get; } = new Collection<Device>();
        public Collection<Device> AllDevices { get; } = new Collection<Device>();
        public Collection<Device> FavoriteDevices { get; } = new Collection<Device>();
        public ObservableCollection<Device> FilteredFavoriteDevices { get; } = new ObservableCollection<Device>();

        private bool m_isSkeletonViewActive = true;
        /// <summary>
        /// True until the first discovery round has delivered its devices.
        /// </summary>
        public bool IsSkeletonViewActive
        {
            get => m_isSkeletonViewActive;
            set => SetProperty(ref m_isSkeletonViewActive, value);
        }

        /// <param name="manager">The administrator settings (forced favorites); none at design time.</param>
        /// <param name="cache">The settings the favorites are kept in; the user settings if null.</param>
        public DeviceListService(ISettingsManager manager, ApplicationSettingsBase cache = null)
        {
            m_settingsManager = manager;
            m_settings = cache ?? Settings.Default;

            foreach (IPAddress address in LoadFavoriteAddresses())
            {
                FavoriteDevices.Add(CreateOfflineDevice(address));
            }
            RefreshFilteredLists();

            m_deviceDiscovery = new DeviceDiscoveryService(this, Settings.Default.DeviceDiscoveryInterval, true);
            m_deviceDiscovery.DevicesUpdated += OnDevicesUpdated;
            m_deviceDiscovery.Start();
        }

        #region Discovery

        public bool PauseDeviceDiscovery()
        {
            m_deviceDiscovery.Pause();
            return m_deviceDiscovery.Status == DeviceDiscoveryServiceState.Paused;
        }

        /// <summary>
        /// Resumes a paused discovery, or starts a stopped one.
        /// </summary>
        public bool ResumeDeviceDiscovery()
        {
            if (m_deviceDiscovery.Status == DeviceDiscoveryServiceState.Stopped)
            {
                m_deviceDiscovery.Start();
            }
            else
            {
                m_deviceDiscovery.Resume();
            }
            return m_deviceDiscovery.Status == DeviceDiscoveryServiceState.Running;
        }

        public bool StopDeviceDiscovery()
        {
            m_deviceDiscovery.Stop();
            return m_deviceDiscovery.Status == DeviceDiscoveryServiceState.Stopped;
        }

        /// <summary>
        /// Checks on the spot whether the device answers (and updates its power state); a
        /// cancelled check counts as not available.
        /// </summary>
        public bool IsDeviceAvailable(Device device, CancellationToken cancelToken = default)
        {
            try
            {
                Task<Device> check = Task.Run(() => DeviceDiscoveryHelper.CheckConnectionPowerAndScreenSaverState(device, LoggingSettings.Default.LogDeviceDiscovery), cancelToken);
                check.Wait(cancelToken);
                return check.Result?.FoundDevice ?? false;
            }
            catch (OperationCanceledException)
            {
                return false;
            }
        }

        /// <summary>
        /// Takes one discovery round into the lists and hands the merged devices back to the
        /// discovery as the devices found before.
        /// </summary>
        private void OnDevicesUpdated(object sender, DeviceDiscoveryUpdateEventArgs e)
        {
            RunOnUIThread(() =>
            {
                var known = AllDevices.Concat(FavoriteDevices).Concat(m_manuallyRegisteredDevices).ToList();
                List<Device> nearby = e.BTDevices.Select(dev => Merge(known, dev)).Distinct().ToList();
                List<Device> others = e.NTDevices.Select(dev => Merge(known, dev)).Distinct().ToList();
                List<Device> all = e.AllDevices.Select(dev => Merge(known, dev)).Distinct().ToList();

                // Favorites the round did not find are shown offline
                foreach (Device favorite in FavoriteDevices.Where(favorite => !all.Contains(favorite)))
                {
                    favorite.FoundDevice = false;
                }

                Replace(NearbyDevices, nearby);
                Replace(OtherDevices, others);
                Replace(AllDevices, all);

                m_deviceDiscovery.PrevFoundDevices = all.Union(m_manuallyRegisteredDevices).ToList();

                RefreshFilteredLists();
                IsSkeletonViewActive = false;
            });
        }

        /// <summary>
        /// The listed device with the address of the found one, updated with its data; the found
        /// device itself if none is listed.
        /// </summary>
        private static Device Merge(List<Device> known, Device found)
        {
            Device existing = known.FirstOrDefault(dev => dev.Address != null && (dev.Address.Equals(found.Address) || dev.Address.Equals(found.ManualDeviceDiscoveryAddress)));
            if (existing == null || ReferenceEquals(existing, found))
            {
                return found;
            }

            existing.CopyData(found);
            return existing;
        }

        #endregion

        #region Lists

        public void RemoveOfflineDevice(Device device)
        {
            RunOnUIThread(() =>
            {
                NearbyDevices.Remove(device);
                OtherDevices.Remove(device);
                AllDevices.Remove(device);
                m_deviceDiscovery.RemovePrevFoundDevice(device);
                device.FoundDevice = false;
                RefreshFilteredLists();
            });
        }

        public void RemoveOfflineDevice(IPAddress deviceAddress)
        {
            Device device = AllDevices.Concat(FavoriteDevices).FirstOrDefault(dev => deviceAddress.Equals(dev.Address));
            if (device != null)
            {
                RemoveOfflineDevice(device);
            }
        }

        /// <summary>
        /// Removes the device from the discovered and the manually registered devices; a favorite
        /// stays listed.
        /// </summary>
        public void RemoveDeviceFromLists(Device device)
        {
            RunOnUIThread(() =>
            {
                m_manuallyRegisteredDevices.Remove(device);
                RemoveOfflineDevice(device);
            });
        }

        /// <summary>
        /// A manually registered device is listed at once and then kept up to date by the
        /// discovery rounds.
        /// </summary>
        public void UpdateIsManuallyRegistered(Device device, bool isManuallyRegistered)
        {
            RunOnUIThread(() =>
            {
                if (isManuallyRegistered)
                {
                    // The caller goes on to select the device it passed, so that one takes the
                    // place of a device listed under its address.
                    Device listed = AllDevices.Concat(FavoriteDevices).FirstOrDefault(dev => device.Address.Equals(dev.Address));
                    if (listed != null && !ReferenceEquals(listed, device))
                    {
                        foreach (Collection<Device> list in new[] { NearbyDevices, OtherDevices, AllDevices, FavoriteDevices })
                        {
                            int index = list.IndexOf(listed);
                            if (index >= 0)
                            {
                                list[index] = device;
                            }
                        }
                        m_manuallyRegisteredDevices.Remove(listed);
                    }

                    if (!m_manuallyRegisteredDevices.Contains(device))
                    {
                        m_manuallyRegisteredDevices.Add(device);
                    }
                    if (!AllDevices.Contains(device))
                    {
                        AllDevices.Add(device);
                        OtherDevices.Add(device);
                    }
                    m_deviceDiscovery.PrevFoundDevices = AllDevices.Union(m_manuallyRegisteredDevices).ToList();
                }
                else
                {
                    m_manuallyRegisteredDevices.Remove(device);
                }

                RefreshFilteredLists();
            });
        }

        /// <summary>
        /// Adds or removes the device from the favorites and stores them; does nothing while the
        /// administrator forces the favorites.
        /// </summary>
        public void FavoriteDeviceToggle(Device device)
        {
            if (m_settingsManager?.ForcedFavorites == true)
            {
                m_logger.Info($"{nameof(DeviceListService)}.{nameof(FavoriteDeviceToggle)}({device.Address}): Favorites are set by the administrator");
                return;
            }

            RunOnUIThread(() =>
            {
                Device favorite = FavoriteDevices.FirstOrDefault(dev => device.Address.Equals(dev.Address));
                if (favorite != null)
                {
                    FavoriteDevices.Remove(favorite);
                }
                else
                {
                    FavoriteDevices.Add(device);
                }

                m_settings[FAVORITE_DEVICES_SETTING] = JsonSerializer.Serialize(FavoriteDevices.Select(dev => dev.Address.ToString()));
                m_settings.Save();

                RefreshFilteredLists();
            });
        }

        public void SearchDeviceLists(string searchString)
        {
            RunOnUIThread(() =>
            {
                m_searchString = searchString?.Trim() ?? string.Empty;
                RefreshFilteredLists();
            });
        }

        /// <summary>
        /// The favorites and the other devices (nearby first, then the rest) whose name, address
        /// or serial number contain the search text.
        /// </summary>
        private void RefreshFilteredLists()
        {
            Replace(FilteredFavoriteDevices, FavoriteDevices.Where(MatchesSearch).ToList());
            Replace(FilteredOtherDevices, NearbyDevices.Concat(OtherDevices).Concat(AllDevices).Distinct()
                .Where(dev => !FavoriteDevices.Contains(dev) && MatchesSearch(dev)).ToList());
        }

        private bool MatchesSearch(Device device)
        {
            return m_searchString.Length == 0
                || (device.Description?.Contains(m_searchString, StringComparison.OrdinalIgnoreCase) ?? false)
                || (device.SerialNumber?.Contains(m_searchString, StringComparison.OrdinalIgnoreCase) ?? false)
                || (device.Address?.ToString().Contains(m_searchString) ?? false);
        }

        /// <summary>
        /// Makes the list hold the items in this order, removing and inserting only what differs,
        /// so a view bound to it keeps the items that stay.
        /// </summary>
        private static void Replace(Collection<Device> list, List<Device> items)
        {
            for (int i = list.Count - 1; i >= 0; i--)
            {
                if (!items.Contains(list[i]))
                {
                    list.RemoveAt(i);
                }
            }

            for (int i = 0; i < items.Count; i++)
            {
                int index = list.IndexOf(items[i]);
                if (index != i)
                {
                    if (index >= 0)
                    {
                        list.RemoveAt(index);
                    }
                    list.Insert(i, items[i]);
                }
            }
        }

        #endregion

        #region Favorites storage

        private IEnumerable<IPAddress> LoadFavoriteAddresses()
        {
            string stored = m_settings[FAVORITE_DEVICES_SETTING] as string;
            if (string.IsNullOrEmpty(stored))
            {
                return Enumerable.Empty<IPAddress>();
            }

            try
            {
                return (JsonSerializer.Deserialize<List<string>>(stored) ?? new List<string>())
                    .Select(text => IPAddress.TryParse(text, out IPAddress address) ? address : null)
                    .Where(address => address != null)
                    .Distinct()
                    .ToList();
            }
            catch (JsonException ex)
            {
                m_logger.Error(ex, $"{nameof(DeviceListService)}: Stored favorites are no JSON list of addresses -> Ignored");
                return Enumerable.Empty<IPAddress>();
            }
        }

        /// <summary>
        /// A favorite known only by its address; the discovery fills in the rest once it answers.
        /// </summary>
        private static Device CreateOfflineDevice(IPAddress address)
        {
            return new Device(string.Empty, string.Empty, string.Empty, string.Empty, address.ToString(), address, null)
            {
                FoundDevice = false
            };
        }

        #endregion

        private static void RunOnUIThread(Action action)
        {
            var dispatcher = Application.Current?.Dispatcher;
            if (dispatcher == null || dispatcher.CheckAccess())
            {
                action();
            }
            else
            {
                dispatcher.Invoke(action);
            }
        }
    }
}
