/*
 * Shared logic for device list pages: turns a click on a device card into a connection dialog and,
 * when that dialog returns a device, into the action selection page. A click counts only when
 * mouse-down and mouse-up land on cards bound to the same device. The action selection page gets a
 * close command that leads back to CloseActionSelection. That method resumes discovery, logs any
 * failed result and drops a device that failed to connect. The card commands are created in
 * OnNavigatedTo, while the close command is created in the constructor. Section width is also
 * turned into a count of cards per row.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;

using NLog;

using Prism.Commands;
using Prism.Mvvm;
using Prism.Regions;
using Prism.Services.Dialogs;

using dalviNo.Common;
using dalviNo.Extensions;
using dalviNo.Interfaces;
using dalviNo.Models;
using dalviNo.Models.Communication;
using dalviNo.Properties;
using dalviNo.Services;
using dalviNo.ViewParameters;

namespace dalviNo.ViewModels
{
  public abstract class DeviceListViewModelBase : BindableBase, INavigationAware, IRegionMemberLifetime
  {
    private static readonly Logger m_logger = LogManager.GetCurrentClassLogger();

    protected readonly IRegionManager m_regionManager;
    protected readonly ITitleBarService m_titleBarService;

    /// <summary>
    /// Device under the pointer at mouse-down; MouseUp compares against it and then always clears
    /// it.
    /// </summary>
    private Device m_mouseDownDevice;
    /// <summary>
    /// Device whose action selection is open; while it is null, CloseActionSelection only
    /// re-enables the title bar buttons.
    /// </summary>
    private Device m_selectedDevice;

    public IDeviceListService DeviceListService { get; protected set; }
    public IDialogService DialogService { get; protected set; }
    public ICommand CloseActionSelectionCommand { get; private set; }
    public ICommand FavoriteDeviceToggleCommand { get; private set; }
    public ICommand MouseDownCommand { get; private set; }
    public ICommand MouseUpCommand { get; private set; }
    public ICommand ManuallyRegisteredDeviceToggleCommand { get; private set; }
    public ICommand DeviceSectionSizeChangedCommand { get; private set; }

    /// <summary>
    /// Keeps this instance in the region after navigating away, so its fields and commands persist
    /// between visits.
    /// </summary>
    public bool KeepAlive => true;

    [Obsolete("Use only for DesignInstance", true)]
    public DeviceListViewModelBase()
    {
      if (LicenseManager.UsageMode == LicenseUsageMode.Designtime)
      {
        // Design-time only: a service built with a null dependency and the skeleton view switched
        // off.
        DeviceListService = new DeviceListService(null) { IsSkeletonViewActive = false };
      }
    }

    public DeviceListViewModelBase(IRegionManager regionManager, IDeviceListService deviceListService, ITitleBarService titleBarService, IDialogService dialogService)
    {
      m_regionManager = regionManager;
      DeviceListService = deviceListService;
      m_titleBarService = titleBarService;
      DialogService = dialogService;

      // Built here rather than in OnNavigatedTo, so it already exists when OpenActionSelection
      // puts it into ActionParameters.
      CloseActionSelectionCommand = new DelegateCommand<CommResults?>(CloseActionSelection);
    }

    public bool IsNavigationTarget(NavigationContext navigationContext) => true;

    public virtual void OnNavigatedFrom(NavigationContext navigationContext) { }

    public virtual void OnNavigatedTo(NavigationContext navigationContext)
    {
      // These are rebuilt on every navigation to the page, and their setters raise no
      // PropertyChanged.
      DeviceSectionSizeChangedCommand = new DelegateCommand<SizeChangedEventArgs>(DeviceSection_SizeChanged);
      // The method group binds to the DeviceListService instance current at this moment; a service
      // assigned later is not picked up until the next navigation.
      FavoriteDeviceToggleCommand = new DelegateCommand<Device>(DeviceListService.FavoriteDeviceToggle);
      MouseDownCommand = new DelegateCommand<System.Windows.Input.MouseEventArgs>(MouseDown);
      MouseUpCommand = new DelegateCommand<System.Windows.Input.MouseEventArgs>(MouseUp);
      ManuallyRegisteredDeviceToggleCommand = new DelegateCommand<Device>(DeviceListService.ManuallyRegisteredDeviceToggle);
    }

    protected void OpenActionSelection(Device currentDevice)
    {
      m_selectedDevice = currentDevice;
      // Buttons stay disabled until CloseActionSelection re-enables them.
      m_titleBarService.AreButtonsEnabled = false;

      // The action selection page receives the device and the close command, through which it
      // reports a CommResults back to CloseActionSelection.
      NavigationParameters parameters = new NavigationParameters
      {
        {"", new ActionParameters
          {
            Device = currentDevice,
            CloseCommand = CloseActionSelectionCommand,
          }
        },
      };

      m_regionManager.RequestNavigate(RegionNames.GetRegionForUri(PageUris.ActionSelection), PageUris.ActionSelection, parameters);
    }

    protected virtual void CloseActionSelection(CommResults? commResult)
    {
      if (m_selectedDevice != null)
      {
        // Discovery is resumed whatever the result was, as long as a device was selected.
        DeviceListService.ResumeDeviceDiscovery();

        // A null result has the default value Success, so it does not enter this branch.
        if (commResult.GetValueOrDefault() != CommResults.Success)
        {
          var source = $"{nameof(DeviceListViewModelBase)}.{nameof(CloseActionSelection)}";
          m_logger.Info($"{source}: {Communicator.GetError(commResult.Value)} error detected");

          // Only a connection error removes the device and shows a message; any other failure is
          // only logged.
          if (commResult == CommResults.Err_Connection)
          {
            DeviceListService.RemoveOfflineDevice(m_selectedDevice);
            DialogService.ShowMsgBox(MessageBoxType.Error, message: Resources.dialog_device_not_available_msg);
          }
        }

        m_selectedDevice = null;
      }

      // Runs even when no device was selected, so the buttons are never left disabled by a close.
      m_titleBarService.AreButtonsEnabled = true;
    }

    private void MouseDown(System.Windows.Input.MouseEventArgs e)
    {
      // The event source must be a FrameworkElement whose DataContext is a Device; any other type
      // makes the cast throw.
      FrameworkElement cardControl = (FrameworkElement)e.Source;
      m_mouseDownDevice = (Device)cardControl.DataContext;
    }

    public void MouseUp(System.Windows.Input.MouseEventArgs e)
    {
      var cardControl = (FrameworkElement)e.Source;
      var mouseUpDevice = (Device)cardControl.DataContext;

      // Pressing on one card and releasing on another, or releasing without a recorded press,
      // compares unequal and opens nothing.
      if (m_mouseDownDevice == mouseUpDevice)
      {
        DialogService.ShowConnectingToDevice(mouseUpDevice, dialogResult =>
        {
          // Action selection opens only when the dialog result carries a non-null Device under
          // "Device".
          var currentDevice = dialogResult.Parameters.GetValue<Device>("Device");
          if (currentDevice != null)
          {
            OpenActionSelection(currentDevice);
          }
        });
      }

      m_mouseDownDevice = null;
    }

    public void DeviceSection_SizeChanged(SizeChangedEventArgs e)
    {
      // Example: a width of 600 gives floor(598 / 289) = 2 cards per row; a width of 200 gives 0,
      // which is raised to 1.
      var deviceCountPerSectionRow = (int)Math.Floor((e.NewSize.Width - 2) / 289f);
      DeviceListService.UpdateDeviceCountPerSectionRow(deviceCountPerSectionRow == 0 ? 1 : deviceCountPerSectionRow);
    }
  }
}
