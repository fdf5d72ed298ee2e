/*
 * Shows whether each of three drivers (room audio, virtual audio device, virtual graphics adapter)
 * is installed and which version it has, and installs any of them on request. Every time the page
 * is shown, OnNavigatedTo reads each driver's installed flag and product version. An install
 * command calls InstallDeviceDriver, which checks for admin rights. Without them it hands over to
 * RestartElevated, which offers to restart the app elevated with a parameter naming the driver.
 * With them it runs DrvInstaller.InstallDriver on a background task: the driver's in-progress flag
 * is set first, and the continuation clears it and then either refreshes the version or shows a
 * warning.
 */
using Prism.Commands;
using Prism.Mvvm;
using Prism.Regions;
using Prism.Services.Dialogs;
using System;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using dalviNo.Common;
using dalviNo.Extensions;
using dalviNo.Helper;
using dalviNo.Models.CameraBack;
using dalviNo.Models.Controls;
using dalviNo.Models.ScreenSharing;
using dalviNo.Models.VirtualScreen;
using dalviNo.Properties;

namespace dalviNo.ViewModels
{
    public class DriversSettingsViewModel : BindableBase, INavigationAware, IRegionMemberLifetime
    {
        #region Fields

        /// <summary>
        /// One logger is shared by all instances; it records unknown driver values and exceptions
        /// thrown during installation.
        /// </summary>
        private static readonly NLog.Logger m_logger = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Each driver has three fields that back the bindable properties below: an installed flag,
        /// an install-in-progress flag and a version string.
        /// </summary>
        private bool m_roomAudioInstalled = false;
        private bool m_roomAudioInstallInProgress = false;
        private bool m_virtualAudioDeviceInstalled = false;
        private bool m_virtualAudioDeviceInstallInProgress = false;
        private bool m_virtualGraphicsAdapterInstalled = false;
        private bool m_virtualGraphicsAdapterInstallInProgress = false;

        /// <summary>
        /// Versions stay empty until the first navigation; after that they hold a product version,
        /// or "?" when no version info is returned.
        /// </summary>
        private string m_roomAudioVersion = string.Empty;
        private string m_virtualAudioDeviceVersion = string.Empty;
        private string m_virtualGraphicsAdapterVersion = string.Empty;

        /// <summary>
        /// May be null, because the design-time constructor never sets it; every use goes through
        /// ?., so then no dialog is shown.
        /// </summary>
        private readonly IDialogService m_dialogService = null;

        #endregion Fields

        #region Properties

        /// <summary>
        /// SetProperty raises PropertyChanged only when the new value differs from the stored one.
        /// </summary>
        public bool RoomAudioInstalled { get => m_roomAudioInstalled; set => SetProperty(ref m_roomAudioInstalled, value); }
        public string RoomAudioVersion { get => m_roomAudioVersion; set => SetProperty(ref m_roomAudioVersion, value); }
        public bool RoomAudioInstallInProgress { get => m_roomAudioInstallInProgress; set => SetProperty(ref m_roomAudioInstallInProgress, value); }
        public bool VirtualAudioDeviceInstalled { get => m_virtualAudioDeviceInstalled; set => SetProperty(ref m_virtualAudioDeviceInstalled, value); }
        public string VirtualAudioDeviceVersion { get => m_virtualAudioDeviceVersion; set => SetProperty(ref m_virtualAudioDeviceVersion, value); }
        public bool VirtualAudioDeviceInstallInProgress { get => m_virtualAudioDeviceInstallInProgress; set => SetProperty(ref m_virtualAudioDeviceInstallInProgress, value); }
        public bool VirtualGraphicsAdapterInstalled { get => m_virtualGraphicsAdapterInstalled; set => SetProperty(ref m_virtualGraphicsAdapterInstalled, value); }
        public string VirtualGraphicsAdapterVersion { get => m_virtualGraphicsAdapterVersion; set => SetProperty(ref m_virtualGraphicsAdapterVersion, value); }
        public bool VirtualGraphicsAdapterInstallInProgress { get => m_virtualGraphicsAdapterInstallInProgress; set => SetProperty(ref m_virtualGraphicsAdapterInstallInProgress, value); }
        /// <summary>
        /// Each command binds one DrvInstaller.Driver value to InstallDeviceDriver; a new
        /// DelegateCommand is created every time the property is read.
        /// </summary>
        public ICommand InstallRoomAudioCommand => new DelegateCommand(() => { InstallDeviceDriver(DrvInstaller.Driver.RoomAudio); });
        public ICommand InstallVirtualAudioDeviceCommand => new DelegateCommand(() => { InstallDeviceDriver(DrvInstaller.Driver.VirtualAudioDevice); });
        public ICommand InstallVirtualGraphicsAdapterCommand => new DelegateCommand(() => { InstallDeviceDriver(DrvInstaller.Driver.VirtualGraphicsAdapter); });
        /// <summary>
        /// With KeepAlive false, the Prism region removes this view model when the user navigates
        /// away, so each visit gets a fresh instance whose state comes from OnNavigatedTo.
        /// </summary>
        public bool KeepAlive => false;

        #endregion Properties

        #region Constructor

        /// <summary>
        /// C`TOR for DesignInstance
        /// </summary>
        [Obsolete("Use only for DesignInstance", true)]
        public DriversSettingsViewModel()
        {
            // Obsolete with error set to true makes any call from code a compile error; the sample
            // values are assigned only inside the designer, so the runtime state keeps its
            // defaults.
            if (DesignerProperties.GetIsInDesignMode(new DependencyObject()))
            {
                RoomAudioInstalled = false;
                RoomAudioVersion = "1.2.3.4";
                VirtualAudioDeviceInstalled = true;
                VirtualAudioDeviceVersion = "10.80.1000.1500";
                VirtualGraphicsAdapterInstalled = false;
                VirtualGraphicsAdapterVersion = "65535.65535.65535.65535";
            }
        }

        /// <summary>
        /// Constructor used at runtime, which receives the dialog service used for the restart
        /// prompt and the install-failure warnings.
        /// </summary>
        public DriversSettingsViewModel(IDialogService dialogService)
        {
            m_roomAudioVersion = string.Empty;
            m_virtualAudioDeviceVersion = string.Empty;
            m_virtualGraphicsAdapterVersion = string.Empty;

            m_dialogService = dialogService;
        }

        #endregion Constructor

        #region INavigationAware implementation
        /// <summary>
        /// Accepts every navigation request.
        /// </summary>
        public bool IsNavigationTarget(NavigationContext navigationContext)
        {
            return true;
        }

        public void OnNavigatedFrom(NavigationContext navigationContext)
        {
        }

        /// <summary>
        /// Driver state is queried again on each navigation, so a driver installed elsewhere shows
        /// up the next time the page opens.
        /// </summary>
        public void OnNavigatedTo(NavigationContext navigationContext)
        {
            RoomAudioInstalled = AudioSinkToMicrophone.IsDriverInstalled();
            // If GetVersionInfo returns null or has no ProductVersion, "?" is displayed instead.
            RoomAudioVersion = AudioSinkToMicrophone.GetVersionInfo()?.ProductVersion ?? "?";

            VirtualAudioDeviceInstalled = AudioController.IsVirtualAudioDeviceInstalled();
            VirtualAudioDeviceVersion = AudioController.GetVersionInfo()?.ProductVersion ?? "?";

            // The graphics adapter counts as installed when the interface singleton reports
            // Initialized, unlike the two audio drivers, which are checked through an
            // installed-driver query.
            VirtualGraphicsAdapterInstalled = GraphicsAdapterInterface.Instance.Initialized;
            VirtualGraphicsAdapterVersion = GraphicsAdapterInterface.GetVersionInfo()?.ProductVersion ?? "?";
        }
        #endregion

        #region private helpers
        /// <summary>
        /// Resolves a display name, ensures admin rights (or asks to restart elevated), then starts
        /// the matching installation in the background and updates that driver's properties when it
        /// finishes.
        /// </summary>
        private void InstallDeviceDriver(DrvInstaller.Driver drv)
        {
            string driverName = string.Empty;

            // An unknown enum value is logged and the method returns before any elevation check or
            // installation.
            switch (drv)
            {
                case DrvInstaller.Driver.RoomAudio:
                    driverName = Resources.driver_name__room_audio;
                    break;
                case DrvInstaller.Driver.VirtualAudioDevice:
                    driverName = Resources.driver_name__virtual_audio_device;
                    break;
                case DrvInstaller.Driver.VirtualGraphicsAdapter:
                    driverName = Resources.driver_name__virtual_grapics_adapter;
                    break;
                default:
                    m_logger.Warn($"{nameof(DriversSettingsViewModel)}.{nameof(InstallDeviceDriver)}: Unknown driver ({drv}))");
                    return;
            }

            // Used only as the prefix of the log entry in the catch block.
            string locFunctionName = $"{nameof(DriversSettingsViewModel)}.{nameof(InstallDeviceDriver)}({driverName})";
            try
            {
                bool isElevated = Privilegs.IsRunningAsAdmin();
                if (!isElevated)
                {
                    // Only AlreadyElevated counts as elevated. Every other result shows the
                    // restart prompt and leaves isElevated false, so this process installs
                    // nothing.
                    ElevationResult elevationResult = Privilegs.CanElevateToAdmin(false);
                    switch (elevationResult)
                    {
                        case ElevationResult.AlreadyElevated:
                            isElevated = true;
                            break;
                        default:
                            RestartElevated(drv);
                            break;
                    }
                }

                if (isElevated)
                {
                    // In each case the in-progress flag is set before the task starts and is
                    // cleared first thing in the continuation, whether or not the install
                    // succeeded.
                    switch (drv)
                    {
                        case DrvInstaller.Driver.RoomAudio:
                            RoomAudioInstallInProgress = true;
                            // The installer runs on the thread pool, so the caller returns
                            // immediately; the continuation runs once InstallDriver returns its
                            // ReturnCodes.
                            Task.Run<ReturnCodes>(() => DrvInstaller.InstallDriver(drv))
                                .ContinueWith(t =>
                                {
                                    RoomAudioInstallInProgress = false;
                                    // Only ReturnCodes.OK counts as success. The version is read
                                    // again so the newly installed version is shown; any other
                                    // code shows a warning with the driver name formatted into the
                                    // message.
                                    if (t.Result == ReturnCodes.OK)
                                    {
                                        RoomAudioVersion = AudioSinkToMicrophone.GetVersionInfo()?.ProductVersion ?? "?";
                                        RoomAudioInstalled = true;
                                    }
                                    else
                                    {
                                        // Failed to install device driver
                                        m_dialogService?.ShowMsgBox(MessageBoxType.Warning, null,
                                            string.Format(Resources.dialog__driver_install__failed, driverName));
                                    }
                                });
                            break;
                        case DrvInstaller.Driver.VirtualAudioDevice:
                            // Same sequence as room audio, but using AudioController for the
                            // version refresh.
                            VirtualAudioDeviceInstallInProgress = true;
                            Task.Run<ReturnCodes>(() => DrvInstaller.InstallDriver(drv))
                                .ContinueWith(t =>
                                {
                                    VirtualAudioDeviceInstallInProgress = false;
                                    if (t.Result == ReturnCodes.OK)
                                    {
                                        VirtualAudioDeviceVersion = AudioController.GetVersionInfo()?.ProductVersion ?? "?";
                                        VirtualAudioDeviceInstalled = true;
                                    }
                                    else
                                    {
                                        // Failed to install device driver
                                        m_dialogService?.ShowMsgBox(MessageBoxType.Warning, null,
                                            string.Format(Resources.dialog__driver_install__failed, driverName));
                                    }
                                });
                            break;
                        case DrvInstaller.Driver.VirtualGraphicsAdapter:
                            // Same sequence, with the version read from GraphicsAdapterInterface.
                            VirtualGraphicsAdapterInstallInProgress = true;
                            Task.Run<ReturnCodes>(() => DrvInstaller.InstallDriver(drv))
                                .ContinueWith(t =>
                                {
                                    VirtualGraphicsAdapterInstallInProgress = false;
                                    if (t.Result == ReturnCodes.OK)
                                    {
                                        VirtualGraphicsAdapterVersion = GraphicsAdapterInterface.GetVersionInfo()?.ProductVersion ?? "?";
                                        VirtualGraphicsAdapterInstalled = true;
                                    }
                                    else
                                    {
                                        // Failed to install device driver
                                        m_dialogService?.ShowMsgBox(MessageBoxType.Warning, null,
                                            string.Format(Resources.dialog__driver_install__failed, driverName));
                                    }
                                });
                            break;
                        default:
                            break;
                    }
                }
            }
            catch (Exception ex)
            {
                // Exceptions from the privilege checks or from starting the task are logged only
                // and not shown to the user.
                m_logger.Warn(ex, locFunctionName + ": Failed to install the driver");
            }
        }

        /// <summary>
        /// Maps the driver to an installation parameter string and asks the user to restart;
        /// App.RestartElevated receives that string, e.g. "RoomAudioDriverInstallation" for
        /// RoomAudio.
        /// </summary>
        private void RestartElevated(DrvInstaller.Driver drv)
        {
            string installParam = string.Empty;
            string driverName   = string.Empty;

            // An unknown driver is logged and no prompt is shown.
            switch (drv)
            {
                case DrvInstaller.Driver.RoomAudio:
                    installParam = "RoomAudioDriverInstallation";
                    driverName = Resources.driver_name__room_audio;
                    break;
                case DrvInstaller.Driver.VirtualAudioDevice:
                    installParam = "VirtualAudioDeviceDriverInstallation";
                    driverName = Resources.driver_name__virtual_audio_device;
                    break;
                case DrvInstaller.Driver.VirtualGraphicsAdapter:
                    installParam = "VirtualGraphicsAdapterDriverInstallation";
                    driverName = Resources.driver_name__virtual_grapics_adapter;
                    break;
                default:
                    m_logger.Warn($"{nameof(DriversSettingsViewModel)}.{nameof(RestartElevated)}: Unknown driver ({drv})");
                    return;
            }

            // Shows an information box with Cancel and Restart buttons, and a message that
            // includes the driver's display name.
            m_dialogService?
                .ShowMsgBox
                (
                    MessageBoxType.Information,
                    Resources.settings__miscellaneous__camera_back__install_btn,
                    string.Format(Resources.dialog__driver_install__message, driverName),
                    false,
                    null,
                    null,
                    [
                        new()
                        {
                            // Cancel returns ButtonResult.Cancel; the highlighted Restart button
                            // returns ButtonResult.OK.
                            Text = Resources.common__actions__cancel,
                            ButtonResult = ButtonResult.Cancel,
                        },
                        new()
                        {
                            TextColorMouseOver = Colors.Gray_900,
                            TextColorSelected = Colors.Gray_900,
                            BackgroundMouseOver = Colors.Melnotro_Orange_Highlight,
                            BackgroundSelected = Colors.Melnotro_Orange,
                            Text = Resources.common__actions__restart,
                            ButtonResult = ButtonResult.OK,
                        },
                    ],
                    false,
                    (dlgResult) =>
                    {
                        // Only OK triggers the restart. If Application.Current is not an App, the
                        // as cast yields null and nothing happens.
                        if (dlgResult.Result == ButtonResult.OK)
                        {
                            (Application.Current as App)?.RestartElevated(installParam);
                        }
                    }
                );
        }

        #endregion private helpers
    }
}
