using NLog;
using Notifications.Wpf.Core;
using Prism.Commands;
using Prism.Ioc;
using Prism.Regions;
using Prism.Services.Dialogs;
using Prism.Unity;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Windows;
using dalviNo.Common;
using dalviNo.Extensions;
using dalviNo.Helper;
using dalviNo.Interfaces;
using dalviNo.Models.Meetings;
using dalviNo.Models.ScreenSharing;
using dalviNo.Models.SettingsManagement;
using dalviNo.Properties;
using dalviNo.Services;
using dalviNo.ViewParameters;

namespace dalviNo
{
    /// <summary>
    /// Start of the app: folders and settings, the container, the shell and the first navigation.
    /// </summary>
    public partial class App : PrismApplication
    {
        private static readonly Logger m_logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// The user's folder of the app; NLog.config writes the dalviNo*.log files here.
        /// </summary>
        public static readonly string AppDataPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "LorviRio GmbH", "vSolution App");
        /// <summary>
        /// Browser profiles, recordings before they are moved, snapshots: in the user's temp folder.
        /// </summary>
        public static readonly string AppTmpPath = Path.Combine(Path.GetTempPath(), "LorviRio GmbH", "vSolution App");
        public static readonly string AppContentPath = Path.Combine(AppDataPath, "Content");

        /// <summary>
        /// The arguments RestartElevated passes (DriversSettingsViewModel names them), each with the
        /// driver the elevated instance installs at its start.
        /// </summary>
        private static readonly Dictionary<string, DrvInstaller.Driver> m_driverInstallArguments = new()
        {
            { "RoomAudioDriverInstallation", DrvInstaller.Driver.RoomAudio },
            { "VirtualAudioDeviceDriverInstallation", DrvInstaller.Driver.VirtualAudioDevice },
            { "VirtualGraphicsAdapterDriverInstallation", DrvInstaller.Driver.VirtualGraphicsAdapter },
        };

        private SettingsManager m_settingsManager;

        protected override void OnStartup(StartupEventArgs e)
        {
            Directory.CreateDirectory(AppDataPath);
            Directory.CreateDirectory(AppTmpPath);
            Directory.CreateDirectory(AppContentPath);

            new BindingErrorListener(message => m_logger.Warn($"Binding error: {message}"));

            // The administrator's custom settings are merged before anything reads the settings.
            m_settingsManager = new SettingsManager();
            m_settingsManager.SyncWithAppSettings();
            m_settingsManager.SyncWithUserSettings();

            // An elevated restart (driver installation) is no new start: the first instance started the updater.
            if (Settings.Default.CheckForUpdates && e.Args.Length == 0)
                StartUpdateTool();

            // Builds the container (RegisterTypes), creates and shows the shell, navigates (OnInitialized).
            base.OnStartup(e);

            foreach (string argument in e.Args)
            {
                if (m_driverInstallArguments.TryGetValue(argument, out DrvInstaller.Driver driver))
                    InstallDriver(driver);
            }
        }

        protected override void RegisterTypes(IContainerRegistry containerRegistry)
        {
            PageUris.Register(containerRegistry);

            containerRegistry.RegisterInstance<ISettingsManager>(m_settingsManager);
            // One manager for all toasts; its constructor is not left to the container to pick.
            containerRegistry.RegisterInstance(new NotificationManager());
            // Its constructor initialises the native ScreenRecorder.dll once for the whole app.
            containerRegistry.RegisterInstance<IScreenRecorderFactory>(new ScreenRecorderFactory(
                Settings.Default.ScreenShareQuality,
                Settings.Default.ScreenShareMaxWidth,
                Settings.Default.ScreenShareMaxHeight,
                Settings.Default.ScreenShareFramerate,
                LoggingSettings.Default.LogScreenShareFFmpegMessages,
                LoggingSettings.Default.LogScreenShareMuxerTimestamps));

            containerRegistry.RegisterSingleton<ITitleBarService, TitleBarService>();
            containerRegistry.RegisterSingleton<ICloseAppService, CloseAppService>();
            containerRegistry.RegisterSingleton<IMainWindowSizeMonitoringService, MainWindowSizeMonitoringService>();
            containerRegistry.RegisterSingleton<IPowerModeMonitoringService, PowerModeMonitoringService>();
            containerRegistry.RegisterSingleton<IDeviceListService, DeviceListService>();
            containerRegistry.RegisterSingleton<IMeetingService, MeetingService>();
            containerRegistry.RegisterSingleton<IToolBarService, ToolBarService>();
            containerRegistry.RegisterSingleton<IScreenShareService, ScreenShareService>();
            containerRegistry.RegisterSingleton<ICameraBackService, CameraBackService>();
            // They hold the login state, the cookies and the browser of their service.
            containerRegistry.RegisterSingleton<ZoomCommunicator>();
            containerRegistry.RegisterSingleton<TeamsCommunicator>();
        }

        protected override Window CreateShell()
        {
            return Container.Resolve<MainWindow>();
        }

        /// <summary>
        /// The shell is shown: the title bar gets the window's commands and the right buttons (search
        /// and add device only when devices are not reached by connection ID alone), the client area
        /// the home page.
        /// </summary>
        protected override void OnInitialized()
        {
            base.OnInitialized();

            var titleBarParameters = new TitleBarParameters
            {
                MinimizeCommand = new DelegateCommand(() => MainWindow.SetWindowState(WindowState.Minimized)),
                MaximizeCommand = new DelegateCommand(() => MainWindow.SetWindowState(MainWindow.WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized)),
                CloseCommand = new DelegateCommand(() => MainWindow.Close()),
                RightButtons = Settings.Default.ConnectionIDOnly
                    ? [dalviNo.MainWindow.SettingsButton]
                    : [dalviNo.MainWindow.SearchButton, dalviNo.MainWindow.AddDeviceButton, dalviNo.MainWindow.SettingsButton]
            };

            IRegionManager regionManager = Container.Resolve<IRegionManager>();
            regionManager.RequestNavigate(RegionNames.TitleBarFrame, PageUris.TitleBar, new NavigationParameters { { "", titleBarParameters } });
            regionManager.RequestNavigate(RegionNames.ClientAreaFrame, PageUris.Home);
        }

        protected override void OnExit(ExitEventArgs e)
        {
            Container.Resolve<IDeviceListService>().StopDeviceDiscovery();
            Container.Resolve<IScreenRecorderFactory>().Cleanup();
            base.OnExit(e);
        }

        /// <summary>
        /// Starts the app again as administrator with the argument that names the driver to install,
        /// and ends this instance. If the user declines the elevation, this instance goes on.
        /// </summary>
        public void RestartElevated(string installParam)
        {
            try
            {
                Process.Start(new ProcessStartInfo
                {
                    FileName = Environment.ProcessPath,
                    Arguments = installParam,
                    UseShellExecute = true,
                    Verb = "runas"
                });
            }
            catch (Win32Exception ex)
            {
                m_logger.Warn(ex, $"{nameof(App)}.{nameof(RestartElevated)}({installParam}): Restart as administrator failed");
                return;
            }

            Shutdown();
        }

        /// <summary>
        /// Starts the updater of the app's folder in its mode for a start that is not the user's (no
        /// -user: failures are only logged); -wait lets it check for an update, and offer it, once the
        /// app has ended.
        /// </summary>
        private static void StartUpdateTool()
        {
            try
            {
                Process.Start(new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "UpdateTool.exe"), "-wait"))?.Dispose();
            }
            catch (Win32Exception ex)
            {
                m_logger.Error(ex, $"{nameof(App)}.{nameof(StartUpdateTool)}: UpdateTool.exe could not be started");
            }
        }

        /// <summary>
        /// The install after an elevated restart runs in the background; a failure is shown to the
        /// user as the drivers settings page shows it.
        /// </summary>
        private void InstallDriver(DrvInstaller.Driver driver)
        {
            string driverName = driver switch
            {
                DrvInstaller.Driver.RoomAudio => dalviNo.Properties.Resources.driver_name__room_audio,
                DrvInstaller.Driver.VirtualAudioDevice => dalviNo.Properties.Resources.driver_name__virtual_audio_device,
                _ => dalviNo.Properties.Resources.driver_name__virtual_grapics_adapter,
            };
            IDialogService dialogService = Container.Resolve<IDialogService>();

            Task.Run(() => DrvInstaller.InstallDriver(driver))
                .ContinueWith(t =>
                {
                    if (t.Result != ReturnCodes.OK)
                    {
                        dialogService.ShowMsgBox(MessageBoxType.Warning, null,
                            string.Format(dalviNo.Properties.Resources.dialog__driver_install__failed, driverName));
                    }
                });
        }
    }
}
