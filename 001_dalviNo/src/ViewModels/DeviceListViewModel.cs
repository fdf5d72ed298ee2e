/*
 * Backs the device list page: it adds a refresh button to the title bar, restarts device discovery
 * when that button is clicked, and returns to the device list page after action selection closes.
 * On entry it appends the refresh button before the base class builds its card commands. On exit
 * it clears all toasts and removes the last title bar button, so entry and exit must stay paired.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;

using Prism.Commands;
using Prism.Regions;
using Prism.Services.Dialogs;

using ToastNotifications;

using dalviNo.Common;
using dalviNo.Extensions;
using dalviNo.Interfaces;
using dalviNo.Models;
using dalviNo.Models.Communication;
using dalviNo.Models.Controls;
using dalviNo.Properties;

namespace dalviNo.ViewModels
{
  public class DeviceListViewModel : DeviceListViewModelBase
  {
    private readonly Notifier m_notifier;

    /// <summary>
    /// Three default-constructed devices for binding; replacing the whole collection raises change
    /// notification through SetProperty.
    /// </summary>
    private ObservableCollection<Device> m_skeletonDevices = new ObservableCollection<Device>
    {
      new Device(),
      new Device(),
      new Device(),
    };

    public ObservableCollection<Device> SkeletonDevices
    {
      get => m_skeletonDevices;
      set => SetProperty(ref m_skeletonDevices, value);
    }

    public ICommand ShowAddDeviceCommand
    {
      // Each read of the property builds a new DelegateCommand; it holds no state, so a fresh
      // instance per read behaves the same.
      get => new DelegateCommand(() => DialogService.ShowAddDevice());
    }

    public ICommand UpdateDeviceListCommand
    {
      get => new DelegateCommand(() => UpdateDeviceList());
    }

    [Obsolete("Use only for DesignInstance", true)]
    public DeviceListViewModel()
    {
      var _ = System.ComponentModel.LicenseManager.UsageMode;
    }

    public DeviceListViewModel(IRegionManager regionManager, IDeviceListService deviceListService, ITitleBarService titleBarService, IDialogService dialogService, Notifier notifier)
      : base(regionManager, deviceListService, titleBarService, dialogService)
    {
      m_notifier = notifier;
    }

    public override void OnNavigatedTo(NavigationContext navigationContext)
    {
      // OnNavigatedFrom removes whatever button is last in RightButtons, so this one must still be
      // last when the page is left; a button appended in between would be removed instead.
      m_titleBarService.RightButtons.Add(new LabelLabelItem { Icon = Icons.icon_mmt_update, ClickCommand = UpdateDeviceListCommand });

      // The base call creates the card interaction commands, which stay null until this runs.
      base.OnNavigatedTo(navigationContext);
    }

    public override void OnNavigatedFrom(NavigationContext navigationContext)
    {
      m_notifier.ClearMessages(new ToastNotifications.Lifetime.Clear.ClearAll());
      m_titleBarService.RightButtons.RemoveAt(m_titleBarService.RightButtons.Count() - 1);

      base.OnNavigatedFrom(navigationContext);
    }

    private void UpdateDeviceList()
    {
      // Pausing and then resuming restarts discovery; the loading flag is raised only after the
      // restart has been requested.
      DeviceListService.PauseDeviceDiscovery();
      DeviceListService.ResumeDeviceDiscovery();
      DeviceListService.IsLoading = true;
    }

    protected override void CloseActionSelection(CommResults? commResult)
    {
      // The base resumes discovery, handles a failed result and re-enables the title bar buttons
      // before the device list page is requested again.
      base.CloseActionSelection(commResult);

      m_regionManager.RequestNavigate(RegionNames.GetRegionForUri(PageUris.DeviceList), PageUris.DeviceList);
    }
  }
}
