/*
 * Declares the service that keeps discovered devices in lists (other, nearby, favorite and all)
 * and controls discovery, which can be paused, resumed and stopped. Only the filtered lists are
 * ObservableCollections that bound views can follow.
 */
using System.Collections.ObjectModel;
using System.Net;
using dalviNo.Models;

namespace dalviNo.Interfaces
{
    public interface IDeviceListService
    {
        Collection<Device> OtherDevices { get; }
        ObservableCollection<Device> FilteredOtherDevices { get; }
        Collection<Device> NearbyDevices { get; }
        Collection<Device> AllDevices { get; }
        bool IsSkeletonViewActive { get; }

        #region Favorites
        Collection<Device> FavoriteDevices { get; }
        ObservableCollection<Device> FilteredFavoriteDevices { get; }
        #endregion

        /// <summary>
        /// cancelToken defaults to none, so the check cannot be cancelled unless the caller passes
        /// a token.
        /// </summary>
        bool IsDeviceAvailable(Device device, CancellationToken cancelToken = default);
        bool PauseDeviceDiscovery();
        bool ResumeDeviceDiscovery();
        bool StopDeviceDiscovery();
        void RemoveOfflineDevice(Device device);
        /// <summary>
        /// Offline devices can be removed either by Device or by IPAddress alone.
        /// </summary>
        void RemoveOfflineDevice(IPAddress deviceAddress);
        void RemoveDeviceFromLists(Device device);
        void FavoriteDeviceToggle(Device device);
        void SearchDeviceLists(string searchString);
        void UpdateIsManuallyRegistered(Device device, bool isManuallyRegistered);
    }

}
