/*
 * Drives the home screen of a WPF client. It lists discovered devices, lets the user select one,
 * checks that device over its command connection and exposes which actions (control, viewer,
 * screen share, camera back, capture, web conference) can be offered. Selecting a device goes
 * through OpenActionSelection, which validates and logs in on a background task and then either
 * starts a Polling object that runs UpdateDeviceStateInfos periodically or runs that update once.
 * Every check feeds the m_dev_* fields, which UpdateActionButtonsVisibility turns into bindable
 * flags. CloseActionSelection is the main exit path: it may ask the user, prunes the lists on
 * connection errors and clears SelectedDevice, whose setter tears down the tool bar and resumes
 * discovery. Tool bar and title bar events arrive only between OnNavigatedTo and OnNavigatedFrom,
 * and devices can also be added by a dialog or a typed connection ID, both of which may log in
 * with a seed first.
 */
using Notifications.Wpf.Core;
using NLog;
using Prism.Commands;
using Prism.Common;
using Prism.Events;
using Prism.Mvvm;
using Prism.Regions;
using Prism.Services.Dialogs;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using dalviNo;
using dalviNo.Common;
using dalviNo.Events;
using dalviNo.Extensions;
using dalviNo.Helper;
using dalviNo.Interfaces;
using dalviNo.Models;
using dalviNo.Models.Communication;
using dalviNo.Models.Controls;
using dalviNo.Models.RallaRen;
using dalviNo.Properties;
using dalviNo.Services;
using dalviNo.ViewParameters;
using MessageBoxType = dalviNo.Extensions.MessageBoxType;

namespace dalviNo.ViewModels
{
    /// <summary>
    /// Acts as a Prism region view model that is kept alive between navigations. While it is the
    /// navigated view it is registered as an observer of the close-app service, so closing the
    /// application can stop a running session first.
    /// </summary>
    public class HomeViewModel : BindableBase, INavigationAware, IRegionMemberLifetime, dalviNo.Interfaces.IObserver
    {
        #region Private Defs

        /// <summary>
        /// Upper bound for m_checkScreenSaverStateCounter. The counter is also set to this value to
        /// record that the screen has been seen on; see UpdateDeviceStateInfos.
        /// </summary>
        private const int MAX_SCREENSAVERSTATE_RETRIES = 5;

        private static readonly NLog.ILogger m_logger = LogManager.GetCurrentClassLogger();

        // Polling
        internal IPolling Polling => m_polling;

        /// <summary>
        /// Interval of the polling timer in milliseconds. It is read only when OpenActionSelection
        /// builds a new Polling object, so a change affects the next selection, not a running one.
        /// </summary>
        internal int PollingTimeMs = 1000;

        // Device attributes retrieved from device
        private bool m_dev_isCaptureEnabled;
        /// <summary>
        /// Together with m_dev_isCaptureEnabled above, these hold the capabilities last reported by
        /// the selected device. UpdateDeviceStateInfos rewrites them on each pass and falls back to
        /// false when a feature is unsupported or its query fails; UpdateActionButtonsVisibility
        /// reads them to set the visible and enabled flags.
        /// </summary>
        private bool m_dev_isViewerModeEnabled;
        private bool m_dev_isvCastEnabled;
        private bool m_dev_isCameraBackEnabled;
        private bool m_dev_isCameraBackAlreadyActive;

        /// <summary>
        /// Readonly and set to true here, so the camera-back query in UpdateDeviceStateInfos is
        /// gated only by device support, the ScreenShareEnable setting and the vCast state.
        /// </summary>
        private readonly bool m_isValidOSVersionForCameraBack = true;

        /// <summary>
        /// Counts consecutive ScreenOff polls. CloseActionSelection resets it to 0.
        /// UpdateDeviceStateInfos increments it on ScreenOff and sets it to
        /// MAX_SCREENSAVERSTATE_RETRIES on any other state.
        /// </summary>
        private int m_checkScreenSaverStateCounter;
        /// <summary>
        /// Set when a tool bar cleanup is started as part of leaving a selection (SelectedDevice
        /// setter, Update). While it is set, CloseActionSelection does nothing. The ToolBar Cleanup
        /// Success event clears it and skips restarting polling.
        /// </summary>
        private bool m_closeActionSelectionInProgress;

        /// <summary>
        /// Created anew by OpenActionSelection for each selected device and null until the first
        /// selection. StartPolling and StopPolling reach it through the null-conditional operator.
        /// </summary>
        private Polling m_polling;
        /// <summary>
        /// Device under the pointer at mouse-down. DeviceMouseUp compares it with the device at
        /// mouse-up, so only a press and release on the same item counts as a click, and then
        /// clears it.
        /// </summary>
        private Device m_mouseDownDevice;
        private readonly IRegionManager m_regionManager;
        private readonly ITitleBarService m_titleBarService;
        private readonly IDialogService m_dialogService;
        private readonly IToolBarService m_toolBarService;
        private readonly ICloseAppService m_closeAppService;
        private readonly IMeetingService m_meetingService;
        private readonly NotificationManager m_notificationManager;
        private readonly IEventAggregator m_eventAggregator;
        private bool m_isCameraBackStartingOrStarted;
        #endregion

        public dalviNo.Interfaces.IDeviceListService DeviceListService { get; }

        /// <summary>
        /// Three default-constructed Device placeholders exposed through SkeletonDevices for
        /// binding; they carry no device data.
        /// </summary>
        private Collection<Device> m_skeletonDevices = new Collection<Device> {  new Device(),  new Device(),  new Device() };

        public Collection<Device> SkeletonDevices
        {
            get => m_skeletonDevices;
            set => SetProperty(ref m_skeletonDevices, value);
        }

        /// <summary>
        /// Each command property builds a new DelegateCommand on every read and passes no
        /// CanExecute predicate. The commands are therefore always executable, and availability is
        /// expressed only through the bound visible and enabled flags.
        /// </summary>
        public ICommand DeleteSearchStringCommand => new DelegateCommand(OnStopSearchButton);

        public ICommand SearchStringPreviewKeyDownCommand =>
            new DelegateCommand<KeyEventArgs>(
                SearchStringPreviewKeyDown);

        public ICommand ShowAddDeviceCommand => new DelegateCommand(ShowAddDeviceDialog);

        public ICommand OpenActionSelectionCommand => new DelegateCommand<Device>(OpenActionSelection);

        /// <summary>
        /// The parameter is nullable. CloseActionSelection treats null like NoError, which is the
        /// case that may ask the user before stopping a running screen share or camera back.
        /// </summary>
        public ICommand CloseActionSelectionCommand =>
            new DelegateCommand<CommResults?>(CloseActionSelection);

        public ICommand ToggleFavoriteCommand => new DelegateCommand<Device>(ToggleFavorite);

        public ICommand ShowControlCommand => new DelegateCommand(ShowControl);

        public ICommand ShowViewerCommand => new DelegateCommand(ShowViewer);

        public ICommand StartScreenShareCommand => new DelegateCommand(StartScreenShare);

        public ICommand StopScreenShareCommand => new DelegateCommand(StopScreenShare);

        public ICommand StartCameraBackCommand => new DelegateCommand(StartCameraBack);

        public ICommand StopCameraBackCommand => new DelegateCommand(StopCameraBack);

        /// <summary>
        /// True from the moment StartCameraBack begins until the tool bar reports a successful
        /// cleanup in OnToolBarEvent. It blocks a second start and, together with
        /// IsScreenShareActive, decides in Update whether closing the app must clean up first.
        /// </summary>
        public bool IsCameraBackStartingOrStarted
        {
            get => m_isCameraBackStartingOrStarted;
            set => SetProperty(ref m_isCameraBackStartingOrStarted, value);
        }

        public ICommand ShowCaptureCommand => new DelegateCommand(ShowCapture);

        public ICommand ShowWebconferenceCommand => new DelegateCommand(ShowWebconference);

        public ICommand DeviceMouseDownCommand => new DelegateCommand<MouseEventArgs>(DeviceMouseDown);

        public ICommand DeviceMouseUpCommand => new DelegateCommand<MouseEventArgs>(DeviceMouseUp);

        public ICommand MouseLeftButtonUpCommand => new DelegateCommand<MouseEventArgs>(MouseLeftButtonUp);

        public ICommand CloseViewCommand => new DelegateCommand(OnCloseView);

        public ICommand ShowOtherDevicesCommand => new DelegateCommand(ShowOtherDevices);
        public ICommand HideOtherDevicesCommand => new DelegateCommand(HideOtherDevices);

        private Device m_selectedDevice;

        /// <summary>
        /// Central selection state shared with the meeting service and the discovery logic.
        /// Assigning it is also how the previous device's tool bar session is torn down.
        /// </summary>
        public Device SelectedDevice
        {
            get => m_selectedDevice;
            set
            {
                // Assigning the device that is already selected is a no-op, so no cleanup, event
                // or discovery change happens.
                if (value != m_selectedDevice)
                {
                    // Clean up the previous selection
                    if (m_selectedDevice != null)
                    {
                        // Marks the cleanup as part of leaving a selection. CloseActionSelection
                        // calls made until the tool bar reports completion are ignored, and
                        // OnToolBarEvent will not restart polling when that cleanup succeeds.
                        m_closeActionSelectionInProgress = true;
                        m_toolBarService.CleanupToolBar();
                        m_selectedDevice.IsSelected = false;
                    }

                    // The meeting service receives the new device right after the field changes,
                    // so it works on the same device this view model has selected.
                    SetProperty(ref m_selectedDevice, value);
                    m_meetingService.Device = m_selectedDevice;
                    // IsDeviceSelected is computed from the field, so its change has to be raised
                    // by hand. Discovery is then paused while any device is selected and resumed
                    // when the selection becomes null.
                    RaisePropertyChanged(nameof(IsDeviceSelected));

                    // Pause discovery while a device is selected
                    if (IsDeviceSelected) { DeviceListService.PauseDeviceDiscovery(); }
                    else { DeviceListService.ResumeDeviceDiscovery(); }
                }
            }
        }

        public bool IsDeviceSelected => m_selectedDevice != null;

        private bool m_isViewerVisible;
        public bool IsViewerVisible
        {
            get => m_isViewerVisible;
            set => SetProperty(ref m_isViewerVisible, value);
        }

        private bool m_isScreenShareVisible;
        public bool IsScreenShareVisible
        {
            get => m_isScreenShareVisible;
            set => SetProperty(ref m_isScreenShareVisible, value);
        }

        private bool m_isCameraBackVisible;
        public bool IsCameraBackVisible
        {
            get => m_isCameraBackVisible;
            set => SetProperty(ref m_isCameraBackVisible, value);
        }

        private bool m_isCaptureVisible;
        public bool IsCaptureVisible
        {
            get => m_isCaptureVisible;
            set => SetProperty(ref m_isCaptureVisible, value);
        }

        /// <summary>
        /// Starts true, so the web-conference action is visible before the first state update.
        /// Afterwards UpdateActionButtonsVisibility copies the meeting service's
        /// IsStartMeetingAvailable into it.
        /// </summary>
        private bool m_isWebconferenceVisible = true;
        public bool IsWebconferenceVisible
        {
            get => m_isWebconferenceVisible;
            set => SetProperty(ref m_isWebconferenceVisible, value);
        }

        /// <summary>
        /// Cleared while a camera-back start or a tool bar cleanup is in progress, and set again by
        /// OnToolBarEvent when the tool bar reports success.
        /// </summary>
        private bool m_areActionButtonsEnabled = true;
        public bool AreActionButtonsEnabled
        {
            get => m_areActionButtonsEnabled;
            set => SetProperty(ref m_areActionButtonsEnabled, value);
        }

        private bool m_isScreenShareEnabled;
        public bool IsScreenShareEnabled
        {
            get => m_isScreenShareEnabled;
            set => SetProperty(ref m_isScreenShareEnabled, value);
        }

        private bool m_isCameraBackEnabled;
        public bool IsCameraBackEnabled
        {
            get => m_isCameraBackEnabled;
            set => SetProperty(ref m_isCameraBackEnabled, value);
        }

        private bool m_isCaptureEnabled;
        public bool IsCaptureEnabled
        {
            get => m_isCaptureEnabled;
            set => SetProperty(ref m_isCaptureEnabled, value);
        }

        private bool m_isCameraBackActive;
        public bool IsCameraBackActive
        {
            get => m_isCameraBackActive;
            set => SetProperty(ref m_isCameraBackActive, value);
        }

        private bool m_isScreenShareActive;
        public bool IsScreenShareActive
        {
            get => m_isScreenShareActive;
            set => SetProperty(ref m_isScreenShareActive, value);
        }

        private bool m_sectionOthersVisible;

        public bool SectionOthersVisible
        {
            get => m_sectionOthersVisible;
            set => SetProperty(ref m_sectionOthersVisible, value);
        }

        /// <summary>
        /// The closed state is Hidden, not Collapsed, both here and in the handlers that close the
        /// search field.
        /// </summary>
        private Visibility m_searchFieldVisibility = Visibility.Hidden;

        public Visibility SearchFieldVisibility
        {
            get => m_searchFieldVisibility;
            set => SetProperty(ref m_searchFieldVisibility, value);
        }

        private bool m_searchActive;

        public bool SearchActive
        {
            get => m_searchActive;
            set => SetProperty(ref m_searchActive, value);
        }

        private string m_searchString = string.Empty;
        public string SearchString
        {
            get => m_searchString;
            set
            {
                // Only a real change goes on: the section is toggled and the search is run only
                // when SetProperty reports a new value.
                if (SetProperty(ref m_searchString, value))
                {
                    // Clearing the search hides the other-devices section, which also closes the
                    // selection when the selected device is in the filtered other-devices list.
                    // Any text shows that section so matches there can be seen.
                    if (string.IsNullOrEmpty(value))
                    {
                        SearchActive = false;
                        HideOtherDevices();
                    }
                    else
                    {
                        SearchActive = true;
                        ShowOtherDevices();
                    }
                    // The filter is applied with the stored value after the section visibility is
                    // set; an empty string is passed through as well.
                    DeviceListService.SearchDeviceLists(m_searchString);
                }
            }
        }

        private string m_connectionID = string.Empty;
        /// <summary>
        /// Validated, formatted input for the connection-ID box. Spaces are removed before the
        /// checks, so they never count toward the nine-character limit.
        /// </summary>
        public string ConnectionID
        {
            get => m_connectionID;
            set
            {
                string connectionIDWithoutSpaces = value.Replace(" ", string.Empty).Trim();
                // Accepts the new text only if, without spaces, it is empty or matches
                // Pattern.OnlyLetters, and has at most 9 characters. Any other input is dropped:
                // the property keeps its previous value and raises no change.
                if ((string.IsNullOrEmpty(connectionIDWithoutSpaces)
                     || RegexHelper.MatchesRegex(connectionIDWithoutSpaces, Pattern.OnlyLetters, RegexOptions.IgnoreCase))
                    && connectionIDWithoutSpaces.Length <= 9)
                {
                    // The stored value is the formatted form returned by FormatHelper, not the raw
                    // input.
                    SetProperty(ref m_connectionID, FormatHelper.FormatConnectionId(connectionIDWithoutSpaces));
                    // Connect is enabled only when the formatted value is non-empty and the
                    // unformatted text parses into an address and a seed. An empty string gives
                    // false without a parse attempt.
                    IsConnectEnabled = (!string.IsNullOrEmpty(m_connectionID))
                                       && DeviceIDHelper.TryParseConnectionID(connectionIDWithoutSpaces,
                                           out _, out _);
                }
            }
        }

        /// <summary>
        /// Set to true whenever focus should return to the connection-ID box. ConnectToDevice sets
        /// it to false and back to true to force a change notification when it is already true.
        /// </summary>
        private bool m_isConnectionIDFocused = true;
        public bool IsConnectionIDFocused
        {
            get => m_isConnectionIDFocused;
            set => SetProperty(ref m_isConnectionIDFocused, value);
        }

        public ICommand ConnectionIDPreviewKeyDownCommand =>
            new DelegateCommand<KeyEventArgs>(ConnectionIDPreviewKeyDown);

        public ICommand ConnectCommand => new DelegateCommand(ConnectToDevice);

        private bool m_isConnectEnabled;
        public bool IsConnectEnabled
        {
            get => m_isConnectEnabled;
            set => SetProperty(ref m_isConnectEnabled, value);
        }

        /// <summary>
        /// Prism keeps this view model in its region after navigating away, so selection and search
        /// state survive a trip to a control or capture page and back.
        /// </summary>
        public bool KeepAlive => true;

        /// <summary>
        /// Marked obsolete with the error flag set, so ordinary code cannot call it; it exists for
        /// XAML design-time data. Outside design mode it leaves every service field null.
        /// </summary>
        [Obsolete("Use only for DesignInstance", true)]
        public HomeViewModel()
        {
            // Sample data is created only in the designer: a device list service without manager
            // or cache, three favourite devices on the loopback address, and a meeting service
            // with start-meeting available.
            if (DesignerProperties.GetIsInDesignMode(new DependencyObject()))
            {
                DeviceListService =
                    new DeviceListService(manager: null, cache:null)
                    {
                        IsSkeletonViewActive = false
                    };
                DeviceListService.FavoriteDevices.Add(
                    new Device("12345678", "V1.50f", "CB1", string.Empty, "Test with a very very very long name", IPAddress.Loopback, IPAddress.Loopback));
                DeviceListService.FavoriteDevices.Add(
                    new Device("87654321", "V1.56d", "CBR", string.Empty, "Melnotro Pro", IPAddress.Loopback, IPAddress.Loopback));
                DeviceListService.FavoriteDevices.Add(
                    new Device("08150715", "V1.51f", "CPP", string.Empty, "Melnotro Pure Pro", IPAddress.Loopback, IPAddress.Loopback));
                m_meetingService = new MeetingService(null, null,
                    null,
                    new dalviNo.Models.Meetings.ZoomCommunicator(),
                    new dalviNo.Models.Meetings.TeamsCommunicator())
                {
                    IsStartMeetingAvailable = true
                };
            }
        }

        /// <summary>
        /// Stores the injected services only. Subscriptions, observer registration and the polling
        /// start happen in OnNavigatedTo.
        /// </summary>
        public HomeViewModel(IRegionManager regionManager,
            IDeviceListService deviceListService,
            ITitleBarService titleBarService,
            IDialogService dialogService,
            IToolBarService toolBarService, ICloseAppService closeAppService, IMeetingService meetingService, NotificationManager notificationManager, IEventAggregator eventAggregator)
        {
            m_regionManager = regionManager;
            DeviceListService = deviceListService;
            m_titleBarService = titleBarService;
            m_dialogService = dialogService;
            m_notificationManager = notificationManager;
            m_toolBarService = toolBarService;
            m_closeAppService = closeAppService;
            m_meetingService = meetingService;
            m_eventAggregator = eventAggregator;
        }

        /// <summary>
        /// Always true, so Prism reuses this instance whenever the home page is navigated to.
        /// </summary>
        public bool IsNavigationTarget(NavigationContext navigationContext)
        {
            return true;
        }

        /// <summary>
        /// Attaches to the close-app service and subscribes to tool bar and title bar events for as
        /// long as the page is shown; OnNavigatedFrom undoes each step.
        /// </summary>
        public void OnNavigatedTo(NavigationContext navigationContext)
        {
            m_closeAppService.Attach(this);
            m_eventAggregator.GetEvent<ToolBarEvent>().Subscribe(OnToolBarEvent);
            m_eventAggregator.GetEvent<TitleBarEvent>().Subscribe(OnTitleBarEvent);
            // Resumes polling for a device that stayed selected while another page was shown. With
            // no selection, or no Polling object yet, this does nothing.
            StartPolling(null);
        }

        /// <summary>
        /// Detaches and unsubscribes to mirror OnNavigatedTo, and stops polling so no device
        /// queries run while another page is active. CloseAllAsync is not awaited, so the toasts
        /// close in the background.
        /// </summary>
        public void OnNavigatedFrom(NavigationContext navigationContext)
        {
            m_closeAppService.Detach(this);
            StopPolling();
            m_notificationManager.CloseAllAsync();
            m_eventAggregator.GetEvent<ToolBarEvent>().Unsubscribe(OnToolBarEvent);
            m_eventAggregator.GetEvent<TitleBarEvent>().Unsubscribe(OnTitleBarEvent);
        }


        private void ShowOtherDevices()
        {
            SectionOthersVisible = true;
        }

        private void HideOtherDevices()
        {
            // Hiding the other-devices section would hide a selected device from that list, so its
            // selection is closed first. With nothing selected, CloseActionSelection returns at
            // once.
            if (DeviceListService.FilteredOtherDevices.Contains(m_selectedDevice))
            {
                CloseActionSelection(CommResults.NoError);
            }

            SectionOthersVisible = false;
        }

        /// <summary>
        /// Toggles the device's favourite state in the list service and, when it is the selected
        /// device, refreshes its binding.
        /// </summary>
        private void ToggleFavorite(Device device)
        {
            DeviceListService.FavoriteDeviceToggle(device);

            if (SelectedDevice == device)
            {
                // Setting the field to null and back raises PropertyChanged twice, so views bound
                // to SelectedDevice re-evaluate even though the reference is unchanged. The direct
                // SetProperty calls bypass the setter, so no tool bar cleanup or discovery change
                // happens.
                SetProperty(ref m_selectedDevice, null);
                SetProperty(ref m_selectedDevice, device);
            }
        }

        /// <summary>
        /// Hides the search field and clears the text. The SearchString setter then hides the other
        /// devices and resets the filter.
        /// </summary>
        private void OnStopSearchButton()
        {
            SearchFieldVisibility = Visibility.Hidden;
            SearchString = string.Empty;
        }

        private void SearchStringPreviewKeyDown(KeyEventArgs args)
        {
            if (args.Key == Key.Escape)
            {
                OnStopSearchButton();
            }
        }

        /// <summary>
        /// Opens the full control page for the selected device, logging in first when the device
        /// has IsMelnotro set.
        /// </summary>
        private void ShowControl()
        {
            if (!IsDeviceSelected)
            {
                return;
            }

            string locFunctionName = "HomeViewModel.ShowControl";
            // Only Melnotro devices go through login. Other devices are opened without one.
            if (m_selectedDevice.IsMelnotro)
            {
                // LoginIfRequired can end three ways. An error code closes the selection;
                // Err_AuthRequired is ignored there and keeps the selection. NoError with LoggedIn
                // false is logged as an aborted login and only returns. NoError with LoggedIn true
                // continues to navigation.
                var commResult = m_selectedDevice.Connection.LoginIfRequired();
                if (commResult != CommResults.NoError)
                {
                    CloseActionSelection(commResult);
                    return;
                }
                if (!m_selectedDevice.Connection.LoggedIn)
                {
                    m_logger.Info($"{locFunctionName}: Login was required but failed or was aborted -> Abort");
                    return;
                }
            }

            // The parameters are stored under an empty key. IsViewerMode false and
            // IsCollaborationMode false request full control, and CloseCommand lets the target
            // page come back here through OnCloseView.
            NavigationParameters navigationParameters = new NavigationParameters()
                {
                    {
                        "",
                        new ControlDeviceParameters()
                        {
                            Device = m_selectedDevice,
                            IsViewerMode = false,
                            IsCollaborationMode = false,
                            CloseCommand = CloseViewCommand,
                        }
                    }
                };
            m_regionManager.RequestNavigate(RegionNames.GetRegionForUri(PageUris.ControlDevice),
                PageUris.ControlDevice, navigationParameters);
            // The main window is maximised for the control page and restored to normal by
            // OnCloseView.
            Application.Current?.MainWindow?.SetWindowState(WindowState.Maximized);
        }

        /// <summary>
        /// Same navigation as ShowControl, but with IsViewerMode set and no login step.
        /// </summary>
        private void ShowViewer()
        {
            NavigationParameters navigationParameters = new NavigationParameters()
                {
                    {
                        "",
                        new ControlDeviceParameters()
                        {
                            Device = m_selectedDevice,
                            IsViewerMode = true,
                            IsCollaborationMode = false,
                            CloseCommand = CloseViewCommand
                        }
                    }
                };
            m_regionManager.RequestNavigate(RegionNames.GetRegionForUri(PageUris.ControlDevice),
                PageUris.ControlDevice, navigationParameters);
            Application.Current?.MainWindow?.SetWindowState(WindowState.Maximized);
        }

        /// <summary>
        /// Starts a screen share only when a device is selected and no share is already running.
        /// Polling is stopped first and restarts only when the tool bar later reports a successful
        /// cleanup in OnToolBarEvent.
        /// </summary>
        private void StartScreenShare()
        {
            if (!IsDeviceSelected)
            {
                return;
            }

            if (m_toolBarService.IsScreenShareRunning)
            {
                return;
            }

            StopPolling();
            m_toolBarService.StartScreenShare(m_selectedDevice);
        }

        private void StopScreenShare()
        {
            if (!IsDeviceSelected)
            {
                return;
            }

            if (!m_toolBarService.IsScreenShareRunning)
            {
                return;
            }

            m_toolBarService.CleanupToolBar();
        }

        /// <summary>
        /// Starts a camera-back session asynchronously. IsCameraBackStartingOrStarted blocks a
        /// second start while one is pending or running.
        /// </summary>
        private void StartCameraBack()
        {
            if (!IsCameraBackStartingOrStarted)
            {
                StopPolling();
                // Action buttons stay disabled until OnToolBarEvent reports a successful
                // camera-back start or a successful tool bar cleanup.
                AreActionButtonsEnabled = false;
                IsCameraBackStartingOrStarted = true;

                // The continuation runs on the synchronization context captured here (the UI
                // thread when invoked by a command), so the toast calls run there.
                m_toolBarService.StartCameraBack(m_selectedDevice).ContinueWith((t) =>
                {
                    // Four failure results share one warning toast, a missing audio driver gets
                    // its own warning, and a connection error gets an error toast. Success and any
                    // other result show nothing. No branch here resets
                    // IsCameraBackStartingOrStarted or the action buttons; that happens through
                    // OnToolBarEvent.
                    switch (t.Result)
                    {
                        case CameraBackResult.ServiceNotStarted:
                        case CameraBackResult.SessionNotCreated:
                        case CameraBackResult.Failed:
                        case CameraBackResult.NoCameraConnected:
                            m_notificationManager.ShowAsync(
                                new NotificationContent
                                {
                                    Message = dalviNo.Properties.Resources.dialog__connecting_room_audio_video__failed__msg,
                                    Type = NotificationType.Warning
                                },
                                "MainWindowToastArea");
                            break;
                        case CameraBackResult.AudioDriverMissing:
                            m_notificationManager.ShowAsync(
                                new NotificationContent
                                {
                                    Message = dalviNo.Properties.Resources.dialog__room_audio_driver_missing,
                                    Type = NotificationType.Warning
                                },
                                "MainWindowToastArea");
                            break;

                        case CameraBackResult.ConnectionError:
                            m_notificationManager.ShowAsync(
                                new NotificationContent
                                {
                                    Message = "Communication Error",
                                    Type = NotificationType.Error
                                },
                                "MainWindowToastArea");
                            break;
                        default:
                            break;
                        // Nothing to do here.
                    }
                }, TaskScheduler.FromCurrentSynchronizationContext());
            }
        }

        /// <summary>
        /// Stops a camera-back session by cleaning up the tool bar. The reset of
        /// IsCameraBackStartingOrStarted and the restart of polling follow from the cleanup event
        /// in OnToolBarEvent.
        /// </summary>
        private void StopCameraBack()
        {
            if (!IsDeviceSelected)
            {
                return;
            }

            if (!IsCameraBackStartingOrStarted)
            {
                return;
            }

            m_toolBarService.CleanupToolBar();
        }

        /// <summary>
        /// Navigates to the stream player page for the selected device and maximises the window.
        /// The maximise button is disabled here and enabled again by OnCloseView.
        /// </summary>
        private void ShowCapture()
        {
            NavigationParameters navigationParameters = new NavigationParameters()
                {
                    {
                        "",
                        new ActionParameters()
                        {
                             Device = m_selectedDevice,
                             CloseCommand = CloseViewCommand
                        }
                    }
                };
            m_regionManager.RequestNavigate(RegionNames.GetRegionForUri(PageUris.StreamPlayer),
                PageUris.StreamPlayer, navigationParameters);
            Application.Current?.MainWindow?.SetWindowState(WindowState.Maximized);
            m_titleBarService.IsMaximizeButtonEnabled = false;
        }

        /// <summary>
        /// Opens the web-conference page after the same login handling as ShowControl. Unlike the
        /// other pages, it leaves the window state unchanged.
        /// </summary>
        private void ShowWebconference()
        {
            string locFunctionName = "HomeViewModel.ShowWebconference";
            if (m_selectedDevice.IsMelnotro)
            {
                var commResult = m_selectedDevice.Connection.LoginIfRequired();
                if (commResult != CommResults.NoError)
                {
                    CloseActionSelection(commResult);
                    return;
                }

                if (!m_selectedDevice.Connection.LoggedIn)
                {
                    m_logger.Info($"{locFunctionName}: Login was required but failed or was aborted -> Abort");
                    return;
                }
            }

            NavigationParameters navigationParameters = new NavigationParameters()
                {
                    {
                        "",
                        new ActionParameters()
                        {
                            Device = m_selectedDevice,
                            CloseCommand = CloseViewCommand
                        }
                    }
                };
            m_regionManager.RequestNavigate(RegionNames.GetRegionForUri(PageUris.Webconference),
                PageUris.Webconference, navigationParameters);
        }

        /// <summary>
        /// Records which device item the press started on. The event is marked handled so it does
        /// not bubble further.
        /// </summary>
        private void DeviceMouseDown(MouseEventArgs e)
        {
            e.Handled = true;

            // The item may be a FrameworkElement or a FrameworkContentElement. In either case its
            // DataContext is taken as the device, or null if it is not a Device.
            if (e.Source is FrameworkElement frameworkElement)
            {
                m_mouseDownDevice = frameworkElement.DataContext as Device;
            }
            else if (e.Source is FrameworkContentElement frameworkContentElement)
            {
                m_mouseDownDevice = frameworkContentElement.DataContext as Device;
            }
            else
            {
                m_logger.Warn(
                    $"{nameof(HomeViewModel)}.{nameof(DeviceMouseDown)}: Unexpected source type ({e.Source.GetType()} != FrameworkElement or FrameworkContentElement)");
            }
        }

        private void DeviceMouseUp(MouseEventArgs e)
        {
            e.Handled = true;

            // Takes the device from whichever element type raised the event; the result is null if
            // neither cast yields a Device.
            Device mouseUpDevice = ((e.Source as FrameworkElement)?.DataContext as Device)
                                   ?? ((e.Source as FrameworkContentElement)?.DataContext as Device);

            // A click opens the selection only when press and release hit the same device, that
            // device is not already selected, and it is available for actions. Example: pressing
            // on item A and releasing on item B gives two different devices, so nothing opens.
            if (m_mouseDownDevice == mouseUpDevice && m_selectedDevice != mouseUpDevice
                                                   && mouseUpDevice.IsAvailableForActions)
            {
                OpenActionSelection(mouseUpDevice);
            }

            // Cleared on every release, so a later release without a matching press cannot reuse
            // an old press.
            m_mouseDownDevice = null;
        }

        /// <summary>
        /// A click on the background closes the current selection, except when the ConnectionIDOnly
        /// setting is on.
        /// </summary>
        private void MouseLeftButtonUp(MouseEventArgs e)
        {
            e.Handled = true;
            if (!Settings.Default.ConnectionIDOnly)
            {
                CloseActionSelection(CommResults.NoError);
            }
        }

        #region Polling

        /// <summary>
        /// dueTimeMs is passed straight to Polling.Start; every caller here passes null.
        /// </summary>
        private void StartPolling(int? dueTimeMs = null)
        {
            // Polling runs only for a selected Melnotro device. Other devices are updated once, in
            // OpenActionSelection.
            if (IsDeviceSelected && m_selectedDevice.IsMelnotro)
            {
                // m_polling is null until OpenActionSelection has created one for a device.
                m_polling?.Start(dueTimeMs);
            }
        }

        /// <summary>
        /// Does nothing while no Polling object exists.
        /// </summary>
        private void StopPolling()
        {
            m_polling?.Stop();
        }

        /// <summary>
        /// Runs one polling pass for the selected device. It queries the device step by step and
        /// writes the results into the Device object and the m_dev_* fields. On the first failing
        /// query it logs the error, closes the selection through CloseActionSelection and returns
        /// without updating the buttons.
        /// </summary>
        private void UpdateDeviceStateInfos()
        {
            if (!IsDeviceSelected)
            {
                return;
            }

            string locFunctionName = "HomeViewModel.UpdateDeviceStateInfos";

            // Out target for GetRemotePassword; its value is copied into the device's
            // IsLoginRequired.
            bool isLoginRequired = false;

            try
            {
                CommResults commResult;

                // Power, password, screen saver and USB queries are sent only to Melnotro devices.
                // All other checks below also apply to devices that are not Melnotro.
                if (m_selectedDevice.IsMelnotro)
                {
                    
                    // The power query uses the RallaRenPowerCheckTimeout setting as its timeout. A
                    // device reported as off closes the selection with Err_PowerOff.
                    commResult = m_selectedDevice.Commands.GetPower(m_selectedDevice, out bool isPowerOn,
                        Settings.Default.RallaRenPowerCheckTimeout);

                    if (commResult == CommResults.NoError)
                    {
                        if (!isPowerOn)
                        {
                            m_logger.Info($"{locFunctionName}: Switched off -> Disconnect from device");
                            CloseActionSelection(CommResults.Err_PowerOff);
                            return;
                        }

                        //Device switched on
                        m_selectedDevice.PowerState = PowerState.On;

                        // The chained queries run in this order: power, remote-password
                        // requirement, password type, screen-saver state. Each runs only if the
                        // one before returned NoError.
                        commResult =
                            m_selectedDevice.Commands.GetRemotePassword(m_selectedDevice,
                            out isLoginRequired);

                        if (commResult == CommResults.NoError)
                        {
                            //Update IsLoginRequired
                            m_selectedDevice.IsLoginRequired = isLoginRequired;
                            //Get password type
                            commResult = m_selectedDevice.Commands.GetPasswordType(m_selectedDevice,
                                out PasswordType passwordType);

                            if (commResult == CommResults.NoError)
                            {
                                //Update PasswordType
                                m_selectedDevice.PasswordType = passwordType;
                                //Check if screen saver is enabled
                                commResult = m_selectedDevice.Commands.GetScreenSaverState(m_selectedDevice,
                                    out ScreenSaverState screenSaverState);

                                if (commResult == CommResults.NoError)
                                {
                                    //Update ScreenSaverState 
                                    m_selectedDevice.ScreenSaverState = screenSaverState;
                                    if (m_selectedDevice.ScreenSaverState == ScreenSaverState.ScreenOff)
                                    {
                                        // The screen-off counter permits
                                        // MAX_SCREENSAVERSTATE_RETRIES - 1 consecutive screen-off
                                        // polls before disconnecting. With 5, polls one to four
                                        // only log "Retry (n/5)" and the fifth poll closes the
                                        // selection.
                                        if (m_checkScreenSaverStateCounter
                                            < (MAX_SCREENSAVERSTATE_RETRIES - 1))
                                        {
                                            m_checkScreenSaverStateCounter++;
                                            m_logger.Info(
                                                $"{locFunctionName}: Screen off -> Retry ({m_checkScreenSaverStateCounter}/{MAX_SCREENSAVERSTATE_RETRIES})");
                                        }
                                        else
                                        {
                                            m_logger.Info(
                                                $"{locFunctionName}: Screen off -> Disconnect from device");
                                            CloseActionSelection(CommResults.NoError);
                                        }

                                        return;
                                    }
                                    else
                                    {
                                        // Any state other than ScreenOff sets the counter to the
                                        // maximum, not to 0. Example: after one poll with the
                                        // screen on the counter is 5, so the next ScreenOff poll
                                        // fails the check 5 < 4 and closes the selection at once.
                                        // The four-poll grace applies only from 0, which
                                        // CloseActionSelection sets.
                                        m_checkScreenSaverStateCounter = MAX_SCREENSAVERSTATE_RETRIES;
                                    }
                                }
                                else
                                {
                                    m_selectedDevice.ScreenSaverState =
                                        ScreenSaverState.Unknown;
                                    m_logger.Error(
                                        $"{locFunctionName}: Failed to get screen saver state (Error: {Communicator.GetError(commResult)})");
                                    CloseActionSelection(commResult);
                                    return;
                                }
                            }
                            else
                            {
                                m_logger.Error(
                                    $"{locFunctionName}: Failed to get password type (Error: {Communicator.GetError(commResult)})");
                                CloseActionSelection(commResult);
                                return;
                            }
                        }
                        else
                        {
                            m_logger.Error(
                                $"{locFunctionName}: Failed to get remote password required (Error: {Communicator.GetError(commResult)})");
                            CloseActionSelection(commResult);
                            return;
                        }
                    }
                    else //Failed to get power state
                    {
                        // A failed power query marks the power state unknown. Err_ConnectionClosed
                        // only logs and returns, leaving the selection open; any other error
                        // closes it.
                        m_selectedDevice.PowerState = PowerState.Unknown;
                        m_logger.Error(
                            $"{locFunctionName}: Failed to get power state (Error: {Communicator.GetError(commResult)})");

                        if (commResult != CommResults.Err_ConnectionClosed)
                        {
                            CloseActionSelection(commResult);
                        }
                        return;
                    }

                    // USB mode is queried only for DeviceType.CVB devices; for other devices
                    // IsUSBMode is not touched here.
                    if (m_selectedDevice.DevType == DeviceType.CVB)
                    {
                        commResult = m_selectedDevice.Commands.GetUSBMode(m_selectedDevice,
                        out bool isUsbOn);

                        if (commResult == CommResults.NoError)
                        {
                            m_selectedDevice.IsUSBMode = isUsbOn;
                        }
                        else
                        {
                            m_logger.Error(
                                $"{locFunctionName}: Failed to get USB mode (Error: {Communicator.GetError(commResult)})");
                            CloseActionSelection(commResult);
                            return;
                        }
                    }
                }

                //Streaming enabled
                if (m_selectedDevice.SupportsStreaming)
                {
                    // Streaming on enables capture and triggers a follow-up RTSP query. Streaming
                    // off clears StreamingEnabled, RTSPEnabled and capture. A failed query
                    // disables capture and closes the selection.
                    commResult = m_selectedDevice.Commands.GetStreamingMode(m_selectedDevice,
                        out bool isStreamingOn);

                    if (commResult == CommResults.NoError)
                    {
                        if (isStreamingOn)
                        {
                            m_selectedDevice.StreamingEnabled = true;
                            m_dev_isCaptureEnabled = true;

                            commResult =
                                m_selectedDevice.Commands.GetRTSPStreamingMode(m_selectedDevice,
                                out bool isRTSPOn);

                            if (commResult == CommResults.NoError)
                            {
                                m_selectedDevice.RTSPEnabled = isRTSPOn;
                            }
                            else
                            {
                                m_logger.Error(
                                    $"{locFunctionName}: Failed to get RTSP streaming mode (Error: {Communicator.GetError(commResult)})");
                                CloseActionSelection(commResult);
                                return;
                            }
                        }
                        else
                        {
                            m_selectedDevice.StreamingEnabled = false;
                            m_selectedDevice.RTSPEnabled = false;
                            m_dev_isCaptureEnabled = false;
                        }
                    }
                    else
                    {
                        m_dev_isCaptureEnabled = false;
                        m_logger.Error(
                            $"{locFunctionName}: Failed to get streaming mode (Error: {Communicator.GetError(commResult)})");
                        CloseActionSelection(commResult);
                        return;
                    }
                }
                else
                {
                    m_dev_isCaptureEnabled = false;
                }

                //Viewer Mode Support
                if (m_selectedDevice.SupportsViewerMode)
                {
                    // Viewer, vCast, camera back and camera-back-active follow one pattern. Each
                    // is queried only when the device supports it (vCast and camera back also need
                    // the ScreenShareEnable setting), the answer is stored, and on failure the
                    // value is set to false and the selection closed.
                    commResult =
                        m_selectedDevice.Commands.GetViewerSupport(m_selectedDevice,
                            out bool isViewerModeEnabled);

                    if (commResult == CommResults.NoError)
                    {
                        m_dev_isViewerModeEnabled = isViewerModeEnabled;
                    }
                    else
                    {
                        m_dev_isViewerModeEnabled = false;
                        m_logger.Error(
                            $"{locFunctionName}: Failed to get viewer mode (Error: {Communicator.GetError(commResult)})");
                        CloseActionSelection(commResult);
                        return;
                    }
                }
                else
                {
                    m_dev_isViewerModeEnabled = false;
                }

                //vCast support
                if (m_selectedDevice.SupportsvCast && Settings.Default.ScreenShareEnable)
                {
                    // vCast must be evaluated before camera back, because the camera-back query
                    // below needs m_dev_isvCastEnabled from this same pass.
                    commResult =
                        m_selectedDevice.Commands.GetvCastEnabled(m_selectedDevice, out bool isvCastEnabled);

                    if (commResult == CommResults.NoError)
                    {
                        m_dev_isvCastEnabled = isvCastEnabled;
                    }
                    else
                    {
                        m_dev_isvCastEnabled = false;
                        m_logger.Error(
                            $"{locFunctionName}: Failed to get vCast state (Error: {Communicator.GetError(commResult)})");
                        CloseActionSelection(commResult);
                        return;
                    }
                }
                else
                {
                    m_dev_isvCastEnabled = false;
                }

                //Camera back
                if (m_isValidOSVersionForCameraBack
                    && m_selectedDevice.SupportsCameraBack && Settings.Default.ScreenShareEnable
                    && m_dev_isvCastEnabled)
                {
                    commResult =
                        m_selectedDevice.Commands.GetCameraBackFunctionEnabled(m_selectedDevice, out bool cameraBackEnabled);

                    if (commResult == CommResults.NoError)
                    {
                        m_dev_isCameraBackEnabled = cameraBackEnabled;
                    }
                    else
                    {
                        m_dev_isCameraBackEnabled = false;
                        m_logger.Error($"{locFunctionName}: Failed to get camera back (BYOM) function enabled state (Error: {Communicator.GetError(commResult)})");
                        CloseActionSelection(commResult);
                        return;
                    }
                }
                else
                {
                    m_dev_isCameraBackEnabled = false;
                }

                //Camera back active
                if (m_dev_isCameraBackEnabled && !m_toolBarService.IsCameraBackActive)
                {
                    //Get the latest info about CameraBack is session done on another platform.
                    commResult =
                        m_selectedDevice.Commands.GetCameraBackSessionActive(m_selectedDevice, out bool cameraBackIsActive);

                    // The device is asked about an active session only when camera back is enabled
                    // and this client's tool bar is not running one. Otherwise
                    // m_dev_isCameraBackAlreadyActive is false, so this client's own session never
                    // disables its own button.
                    if (commResult == CommResults.NoError)
                    {
                        m_dev_isCameraBackAlreadyActive = cameraBackIsActive;
                    }
                    else
                    {
                        m_dev_isCameraBackAlreadyActive = false;
                        m_logger.Error($"{locFunctionName}: Failed to get camera back (BYOM) active state (Error: {Communicator.GetError(commResult)})");
                        CloseActionSelection(commResult);
                        return;
                    }
                }
                else
                {
                    m_dev_isCameraBackAlreadyActive = false;
                }

                // Meeting state is refreshed last; a failure closes the selection like the device
                // queries above.
                commResult = m_meetingService.UpdateMeetingStateInfos();
                if (commResult != CommResults.NoError)
                {
                    m_logger.Error($"{locFunctionName}: Failed to get meeting state infos (Error: {Communicator.GetError(commResult)})");
                    CloseActionSelection(commResult);
                    return;
                }

                // Reached only when every query succeeded, so the buttons never reflect a partial
                // update.
                UpdateActionButtonsVisibility();
            }
            catch (Exception ex)
            {
                // An exception from any step ends the pass without being rethrown. If the
                // selection was cleared while the pass ran, it is logged at Info level only;
                // otherwise it is logged as an error with its details.
                if (m_selectedDevice == null)
                {
                    m_logger.Info($"{locFunctionName}: Selected device is null");
                }
                else
                {
                    m_logger.Error(ex, $"{locFunctionName}: Exception occurred");
                }
            }
        }

        /// <summary>
        /// Maps the m_dev_* fields and the tool bar state to the bindable flags. It relies on
        /// UpdateDeviceStateInfos having filled those fields for the current device.
        /// </summary>
        private void UpdateActionButtonsVisibility()
        {
            if (!IsDeviceSelected)
            {
                return;
            }

            //USB
            if (m_selectedDevice.IsUSBMode)
            {
                // USB mode hides every action and returns early, leaving the enabled and active
                // flags at their previous values.
                IsViewerVisible = false;
                IsScreenShareVisible = false;
                IsCameraBackVisible = false;
                IsCaptureVisible = false;
                IsWebconferenceVisible = false;
                return;
            }

            //Viewer
            IsViewerVisible = m_dev_isViewerModeEnabled;

            //ScreenShare
            if (m_dev_isvCastEnabled)
            {
                // Screen share and camera back are offered only when vCast is enabled; camera back
                // also needs m_dev_isCameraBackEnabled.
                IsScreenShareVisible = true;
                //If camera back is active screen share should be disabled.
                IsScreenShareEnabled = !m_toolBarService.IsCameraBackActive;


                IsCameraBackVisible = m_dev_isCameraBackEnabled;
                // Camera back stays enabled while this client runs it, so it can be stopped.
                // Otherwise it is disabled when the device reports a session already active.
                // Example: tool bar inactive and device reporting active gives false || !true =
                // false, so the button is shown but disabled.
                IsCameraBackEnabled = m_toolBarService.IsCameraBackActive || !m_dev_isCameraBackAlreadyActive;
            }
            else
            {
                IsScreenShareVisible = false;
                IsCameraBackVisible = false;
            }

            //Capture
            IsCaptureVisible = m_dev_isCaptureEnabled;

            //If ScreenShare is active capture should be disabled
            IsCaptureEnabled = !m_toolBarService.IsScreenShareRunning;

            // The active flags mirror the tool bar service directly, and web-conference visibility
            // mirrors the meeting service.
            IsScreenShareActive = m_toolBarService.IsScreenShareRunning;
            IsCameraBackActive = m_toolBarService.IsCameraBackActive;
            IsWebconferenceVisible = m_meetingService.IsStartMeetingAvailable;
        }

        #endregion Polling

        #region Action Selection

        /// <summary>
        /// Switches the selection to the given device. It is async void, so callers do not wait: it
        /// runs until the first await and returns, and the rest continues later on the calling
        /// context.
        /// </summary>
        private async void OpenActionSelection(Device device)
        {
            // IsConnecting is set before the attempt and cleared after it, whether the attempt
            // succeeds or returns false.
            device.IsConnecting = true;
            // The previous selection is closed first. If the user cancels that close, or a running
            // cleanup blocks it, the old device stays selected and the assignment below can still
            // replace it.
            CloseActionSelection(CommResults.NoError);

            // Might block for timeout in case connection-lost error
            if (await Task.Run(() =>
            {
                // The checks and login run on a thread-pool thread, because the device commands
                // are synchronous calls. Reselecting the device that is already selected skips
                // everything and returns true.
                if (device != m_selectedDevice)
                {
                    string locFunctionName = $"{nameof(HomeViewModel)}.{nameof(OpenActionSelection)}";

                    if (device != null)
                    {
                        // Don't try to connect to unavailable device
                        if ((!device.IsAvailableForActions)
                            || !DeviceListService.IsDeviceAvailable(device))
                        {
                            // An unavailable device returns false before anything is selected, so
                            // the title bar keeps its buttons.
                            return false;
                        }
                    }

                    // The assignment goes through the setter, which pauses discovery and hands the
                    // device to the meeting service; it runs on the thread-pool thread.
                    SelectedDevice = device;

                    // Availability is checked a second time after selection. On failure the
                    // selection is undone by assigning null directly, not through
                    // CloseActionSelection.
                    if (m_selectedDevice != null)
                    {
                        // Reconfirm that device is really available. Otherwise skip
                        if (!DeviceListService.IsDeviceAvailable(m_selectedDevice))
                        {
                            SelectedDevice = null;
                            return false;
                        }

                        CommResults commResult;

                        if (m_selectedDevice.IsMelnotro)
                        {
                            Models.RallaRen.ScreenSaverState screenSaverState;

                            commResult =
                                m_selectedDevice.Commands.GetScreenSaverState(m_selectedDevice, out screenSaverState);

                            // Validate device screensaver state
                            if (commResult != CommResults.NoError)
                            {
                                m_logger.Error(
                                    $"{locFunctionName}: Failed to get screen saver state (Error: {Communicator.GetError(commResult)})");
                                CloseActionSelection(commResult);
                                return false;
                            }

                            // The fresh screen-saver state is compared with the cached one and
                            // written back only if it changed. If the new state makes the device
                            // unavailable for actions, the selection is dropped.
                            if (m_selectedDevice.ScreenSaverState != screenSaverState)
                            {
                                m_selectedDevice.ScreenSaverState = screenSaverState;
                                if (!m_selectedDevice.IsAvailableForActions)
                                {
                                    // Failed to wake up from screensaver
                                    m_logger.Info($"{locFunctionName}: Wake up from screensaver state '{screenSaverState}' not possible (Moderator PIN active?)");
                                    SelectedDevice = null;
                                    return false;
                                }
                            }

                            // Screensaver active => Check if we have to login to enable password
                            if (m_selectedDevice.ScreenSaverState != ScreenSaverState.Off)
                            {

                                // With the screen saver on, a login may be needed before it can be
                                // switched off. NoError with LoggedIn false is treated as a user
                                // abort and drops the selection without an error dialog.
                                commResult = m_selectedDevice.Connection.LoginIfRequired();
                                if (commResult != CommResults.NoError)
                                {
                                    m_logger.Error(
                                        $"{locFunctionName}: Failed to login to device (Error: {Communicator.GetError(commResult)})");
                                    CloseActionSelection(commResult);
                                    return false;
                                }

                                if (!m_selectedDevice.Connection.LoggedIn)
                                {
                                    // Login hasn't been performed because user aborted. Stop
                                    m_logger.Info($"{locFunctionName}: Login required but was canceled by user");
                                    SelectedDevice = null;
                                    return false;
                                }

                                // Disable screen saver after login
                                commResult = m_selectedDevice.Commands.SetScreensaverOff(m_selectedDevice);
                                // The screen saver is turned off only after a successful login; a
                                // failure closes the selection with that error.
                                if (commResult != CommResults.NoError)
                                {
                                    m_logger.Error(
                                        $"{locFunctionName}: Failed to disable screen saver (Error: {Communicator.GetError(commResult)})");
                                    CloseActionSelection(commResult);
                                    return false;
                                }
                            }
                        }

                        // Check for composer mode
                        if (m_selectedDevice.SupportsComposerMode)
                        {
                            // Composer mode is read once at selection and stored on the device;
                            // polling does not refresh it.
                            commResult =
                                m_selectedDevice.Commands.GetControlScreenEnabled(m_selectedDevice,
                                out bool isComposerMode);

                            if (commResult != CommResults.NoError)
                            {
                                m_logger.Error(
                                    $"{locFunctionName}: Failed to get composer mode state (Error: {Communicator.GetError(commResult)})");
                                CloseActionSelection(commResult);
                                return false;
                            }

                            //Update IsComposerMode
                            m_selectedDevice.IsComposerMode = isComposerMode;
                        }

                        // Update button visibility
                        m_polling = new Polling(
                            $"{nameof(HomeViewModel)}",
                            () => StartPolling(),
                            StopPolling,
                            m_selectedDevice,
                            new DelegateCommand<object>(commResult =>
                        CloseActionSelection((CommResults)commResult)),
                            UpdateDeviceStateInfos, new TimeSpan(0, 0, 0, 0, PollingTimeMs),
                            0);

                        // The Polling object built above receives this class's start and stop
                        // methods, a close command that forwards a CommResults to
                        // CloseActionSelection, UpdateDeviceStateInfos as its work, and a
                        // PollingTimeMs interval. StartPolling is wrapped in a lambda because a
                        // method group with an optional parameter does not convert to a
                        // parameterless delegate. Devices with IsMelnotro set are polled; other
                        // devices get a single update.
                        if (m_selectedDevice.IsMelnotro)
                        {
                            StartPolling();
                        }
                        else
                        {
                            UpdateDeviceStateInfos();
                        }

                        // IsSelected is set last, so the item is marked only for a selection that
                        // passed every check above.
                        m_selectedDevice.IsSelected = true;
                    }
                }
                // true is also returned when the device was already selected, which still removes
                // the title-bar buttons.
                return true;
            }))
            {
                // Runs back on the calling context after the await. The search and add-device
                // buttons are removed while a device is selected, and CloseActionSelection puts
                // them back.
                m_titleBarService.RightButtons.Remove(MainWindow.SearchButton);
                m_titleBarService.RightButtons.Remove(MainWindow.AddDeviceButton);
            }

            device.IsConnecting = false;
        }

        /// <summary>
        /// Ends the current selection. commResult gives the reason: null or NoError for a normal
        /// close, an error code when a device query failed.
        /// </summary>
        private void CloseActionSelection(CommResults? commResult)
        {
            if (!IsDeviceSelected)
            {
                return;
            }

            //Login was required but by user was aborted;
            if (commResult != null && commResult == CommResults.Err_AuthRequired)
            {
                // Err_AuthRequired means the user aborted a login, so the selection is kept as it
                // is.
                return;
            }

            // Don't close action selection while close-app-dialog is open
            if (m_closeActionSelectionInProgress)
            {
                // Calls are ignored while a cleanup started by the SelectedDevice setter or by
                // Update is still running; the ToolBar Cleanup Success event clears the flag.
                return;
            }

            // Stays true unless the warning dialog's callback reports a result other than OK
            // before the check below. Errors skip the dialog, so a failing device always closes
            // even while a share is running.
            bool shouldExecute = true;

            //Ask user before stopping a running screen share or camera back
            if ((commResult == null || commResult == CommResults.NoError)
                && (m_toolBarService.IsScreenShareRunning || m_toolBarService.IsCameraBackActive))
            {
                //Display close warning
                m_dialogService?.ShowMsgBox(MessageBoxType.Question,
                    Resources.action_selection__closing__title,
                    m_toolBarService.IsCameraBackActive
                        ? Resources.action_selection__closing_stops_room_audio_video__msg
                        : Resources.action_selection__closing_stops_screen_share__msg,
                    false,
                    null,
                    null,
                    new List<LabelLabelItem>
                    {
                        new LabelLabelItem()
                        {
                            Text = Resources.common__actions__cancel,
                            ButtonResult = ButtonResult.Cancel,
                        },
                        new LabelLabelItem()
                        {
                            TextColorDefault = Colors.Gray_900,
                            TextColorMouseOver = Colors.Gray_900,
                            TextColorSelected = Colors.Gray_900,
                            Background = Colors.Melnotro_Orange,
                            BackgroundMouseOver = Colors.Melnotro_Orange_Highlight,
                            BackgroundSelected = Colors.Melnotro_Orange,
                            Text = Resources.common__actions__close,
                            ButtonResult = ButtonResult.OK,
                        }
                    },
                    false,
                    dlgResult =>
                    {
                        // Cancelling, or closing the dialog any other way, leaves the selection
                        // and the running session untouched.
                        shouldExecute = dlgResult.Result == ButtonResult.OK;
                    });
            }

            if (shouldExecute)
            {
                //Always reset, as it may only fail the first time after the screen became active or even competely broken connection
                m_checkScreenSaverStateCounter = 0;
                if (IsDeviceSelected)
                {
                    if (commResult != null && commResult != CommResults.NoError)
                    {
                        // Connection errors remove the device from the lists: entirely in
                        // ConnectionIDOnly mode, otherwise as an offline device. The selection is
                        // then cleared, and a message chosen by the error code is shown.
                        if (commResult == CommResults.Err_Connection
                            || commResult == CommResults.Err_ConnectionClosed)
                        {
                            if (Settings.Default.ConnectionIDOnly)
                            {
                                DeviceListService.RemoveDeviceFromLists(m_selectedDevice);
                            }
                            else
                            {
                                DeviceListService.RemoveOfflineDevice(m_selectedDevice);
                            }

                            SelectedDevice = null;
                            m_dialogService?.ShowMsgBox(MessageBoxType.Error, null,
                                commResult == CommResults.Err_Connection
                                    ? Resources.dialog_device_not_available_msg
                                    : Resources.dialog_device_closed_connection_msg);
                        }
                    }

                    // In ConnectionIDOnly mode the device is removed from the lists on every
                    // close, not only on connection errors.
                    if (SelectedDevice != null)
                    {
                        if (Settings.Default.ConnectionIDOnly)
                        {
                            DeviceListService.RemoveDeviceFromLists(m_selectedDevice);
                        }
                    }
                    // Clearing the selection goes through the setter, which cleans up the tool bar
                    // and resumes discovery; the connection ID box is emptied afterwards.
                    SelectedDevice = null;
                    //Reset IP address text if failed to connect to device.
                    ConnectionID = string.Empty;
                }
            }

            // No device selected anymore. Restore the title bar buttons
            if (!IsDeviceSelected && !Settings.Default.ConnectionIDOnly)
            {
                // This can run from the background task in OpenActionSelection, so the title bar
                // collection is changed through the dispatcher. Each button is inserted at index 0
                // only if absent. Inserting add-device first and then search leaves the order
                // search, add-device.
                Application.Current?.Dispatcher.BeginInvoke(new Action(() =>
                {
                    if (!m_titleBarService.RightButtons.Contains(MainWindow.AddDeviceButton))
                            m_titleBarService.RightButtons.Insert(0, MainWindow.AddDeviceButton);
                    if (!m_titleBarService.RightButtons.Contains(MainWindow.SearchButton))
                            m_titleBarService.RightButtons.Insert(0, MainWindow.SearchButton);
                }));
            }
        }

        #endregion Action Selection

        #region Add Device

        /// <summary>
        /// Shows the add-device dialog with discovery paused. When the dialog returns a device, it
        /// may log in with a seed and then opens the selection for that device.
        /// </summary>
        private void ShowAddDeviceDialog()
        {
            DeviceListService.PauseDeviceDiscovery();

            m_dialogService
                .ShowAddDevice(dialogResult =>
                {
                    try
                    {
                        // A dialog closed without a device gives null here, and then only the
                        // discovery check in finally runs.
                        Device manualDevice = dialogResult.Parameters.GetValue<Device>("Device");
                        if (manualDevice != null)
                        {
                            string locFunctionName = $"{nameof(HomeViewModel)}.{nameof(ShowAddDeviceDialog)}({manualDevice})";
                            // The device is marked as manually registered before the availability
                            // check, so the flag is set even when the device turns out to be
                            // unavailable.
                            DeviceListService.UpdateIsManuallyRegistered(manualDevice, true);

                            if (DeviceListService.IsDeviceAvailable(manualDevice))
                            {
                                // The seed login runs only when the dialog supplied a Seed value
                                // and the device has IsMelnotro set; otherwise the selection opens
                                // without it.
                                if (dialogResult.Parameters.ContainsKey("Seed"))
                                {
                                    byte seed =
                                        dialogResult.Parameters.GetValue<byte>("Seed");

                                    //Login only to Melnotro devices
                                    if (manualDevice.IsMelnotro)
                                    {

                                        CommResults commResult;
                                        Models.RallaRen.AccessLevel accessLevel;
                                        // The current access level decides whether a login is
                                        // needed: Admin or User skip it, and any other level logs
                                        // in with the seed.
                                        commResult =
                                            manualDevice.Commands.GetLoginLevel(manualDevice, out accessLevel);

                                        if (commResult != CommResults.NoError)
                                        {
                                            m_logger.Error(
                                                $"{locFunctionName}: Failed to get login level (Error: {Communicator.GetError(commResult)})");
                                            m_dialogService?.ShowMsgBox(MessageBoxType.Error, null,
                                                Resources.dialog_device_not_available_msg);
                                            return;
                                        }

                                        //Check if login is required.

                                        if ((accessLevel == AccessLevel.Admin
                                               || accessLevel == AccessLevel.User))
                                        {
                                            //No need for login, we already have the right access level
                                            m_logger.Info(
                                                $"{locFunctionName}: Login with seed not required because we already have correct access level");
                                        }
                                        else
                                        {
                                            // The seed login passes an empty password, requests
                                            // User level and sends the one-byte seed as an array.
                                            commResult = manualDevice.Commands.DoLoginCB(
                                                manualDevice, Array.Empty<byte>(), AccessLevel.User,
                                                new[] { seed });

                                            if (commResult == CommResults.NoError)
                                            {
                                                m_logger.Info(
                                                    $"{locFunctionName}: Login with seed successful");
                                            }
                                            else if (commResult == CommResults.Err_AuthRequired)
                                            {
                                                // Err_AuthRequired is not treated as a failure: it
                                                // is logged, the access-level recheck is skipped and
                                                // the selection still opens.
                                                m_logger.Info(
                                                    $"{locFunctionName}: Login with seed failed, most likely caused by an outdated connection ID");
                                            }
                                            else
                                            {
                                                m_logger.Error($"{locFunctionName}: Login with seed failed");
                                                m_dialogService?.ShowMsgBox(MessageBoxType.Error, null,
                                                    Resources.dialog_device_not_available_msg);
                                                return;
                                            }

                                            // After a successful seed login the level is read
                                            // again. A level still below User means a moderator
                                            // password is set, and only a log entry is written;
                                            // Admin or User refreshes the access token.
                                            if (commResult != CommResults.Err_AuthRequired)
                                            {
                                                //Get access level
                                                commResult = manualDevice.Commands.GetLoginLevel(manualDevice,
                                                    out accessLevel);
                                                if (commResult != CommResults.NoError)
                                                {
                                                    m_logger.Error(
                                                        $"{locFunctionName}: Failed to get login level (Error: {Communicator.GetError(commResult)})");
                                                    m_dialogService?.ShowMsgBox(MessageBoxType.Error, null,
                                                        Resources.dialog_device_not_available_msg);
                                                    return;
                                                }

                                                if (accessLevel != AccessLevel.Admin
                                                    && accessLevel != AccessLevel.User)
                                                {
                                                    // Moderator pin only -> Wrong seed or second login still needed
                                                    m_logger.Info(
                                                        $"{locFunctionName}: Access level still None because moderator password is enabled");
                                                }
                                                else
                                                {
                                                    commResult = manualDevice.Connection.UpdateAccessToken();
                                                    if (commResult == CommResults.NoError)
                                                    {
                                                        m_logger.Info(
                                                            $"{locFunctionName}: Login with seed successful");
                                                    }
                                                    else
                                                    {
                                                        m_logger.Error(
                                                            $"{locFunctionName}: Failed to update access token (Error: {Communicator.GetError(commResult)})");
                                                        m_dialogService?.ShowMsgBox(MessageBoxType.Error, null,
                                                            Resources.dialog_device_not_available_msg);
                                                        return;
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                                // Reached for every available device, including those that skipped
                                // the seed login; each error path above returns before this call.
                                OpenActionSelection(manualDevice);
                            }
                        }
                    }
                    finally
                    {
                        // Selection of device might failed. Resume discovery
                        if (!IsDeviceSelected)
                        {
                            // OpenActionSelection returns at its first await, before its
                            // background task assigns SelectedDevice. This check can therefore see
                            // no selection even for a device that is about to be selected, and the
                            // SelectedDevice setter pauses discovery again when that happens.
                            DeviceListService.ResumeDeviceDiscovery();
                        }
                    }
                });
        }
        #endregion

        #region Action Result Handling

        /// <summary>
        /// Reacts to tool bar results. It is the only place here that re-enables the action buttons
        /// and clears IsCameraBackStartingOrStarted after a camera-back start or a cleanup.
        /// </summary>
        private void OnToolBarEvent(ToolBarEventArgs args)
        {
            // The debug line includes the action only when it is not Invalid, and the source title
            // and capture name only when a source is present.
            m_logger.Debug($"{nameof(HomeViewModel)}.{nameof(OnToolBarEvent)}({args.Sender}{(args.Action == ToolBarAction.Invalid ? string.Empty : $", {args.Action}")}, {args.Result}{(args.Source == null ? string.Empty : $": {args.Source.Title}, {args.Source.CaptureName}")})");

            switch (args.Sender)
            {
                case ToolBarSender.CameraBack:
                    switch (args.Action)
                    {
                        case ToolBarAction.Start:

                            switch (args.Result)
                            {
                                case ToolBarResult.Success:
                                    // A successful start refreshes the buttons and ends the
                                    // disabled state set by StartCameraBack. A timeout only shows
                                    // a warning, so the buttons stay disabled until a later event
                                    // enables them.
                                    UpdateActionButtonsVisibility();
                                    AreActionButtonsEnabled = true;
                                    break;

                                case ToolBarResult.TimedOut:
                                    m_dialogService?.ShowMsgBox(MessageBoxType.Warning, Resources.action_selection__room_audio_video_btn, Resources.dialog__connecting_room_audio_video__failed__msg);
                                    break;
                            }
                            break;

                        case ToolBarAction.Invalid:

                            // For action Invalid, only the ConnectionLost result is handled, as an
                            // info dialog.
                            if (args.Result == ToolBarResult.ConnectionLost)
                            {
                                m_dialogService?.ShowMsgBox(MessageBoxType.Info, null, Resources.dialog__room_audio_video__connection_lost_msg);
                            }
                            break;
                    }
                    break;

                case ToolBarSender.ToolBar:
                    if (args.Action == ToolBarAction.Cleanup)
                    {
                        switch (args.Result)
                        {
                            case ToolBarResult.Success:
                                //Allow closing of application
                                IsCameraBackStartingOrStarted = false;
                                // A cleanup that ended a selection (flag set) does not restart
                                // polling for the device being left; in every other case polling
                                // resumes. The flag is then cleared so CloseActionSelection works
                                // again.
                                if (!m_closeActionSelectionInProgress)
                                {
                                    StartPolling();
                                }
                                m_closeActionSelectionInProgress = false;
                                AreActionButtonsEnabled = true;
                                break;

                            case ToolBarResult.Started:
                                //Wait for results
                                StopPolling();
                                AreActionButtonsEnabled = false;
                                break;
                        }
                    }
                    break;

                case ToolBarSender.ScreenShare:
                    // Success refreshes the buttons, and the other handled results show dialogs;
                    // unlisted results are ignored.
                    switch (args.Result)
                    {
                        case ToolBarResult.Success:
                            UpdateActionButtonsVisibility();
                            break;

                        case ToolBarResult.ConnectionLost:
                            m_dialogService?.ShowMsgBox(MessageBoxType.Info, string.Empty, Resources.screen_share__screen_recorder__connection_lost);
                            break;

                        case ToolBarResult.WindowLost:
                            // WindowLost and CaptureFailed read args.Source, so these events need
                            // a source. The subtitle depends on whether the source is a screen or
                            // a window, and CaptureFailed appends two line breaks to it.
                            m_dialogService?.ShowMsgBox(MessageBoxType.Warning, Resources.common__titles__share_screen,
                                string.Format(Resources.screen_share__window_capture__error__title,
                                    args.Source.Title,
                                    args.Source.Type == SourceType.Screen
                                        ? Resources.screen_share__screen_recorder__error__subtitle__screen
                                        : Resources.screen_share__screen_recorder__error__subtitle__window));
                            break;

                        case ToolBarResult.CaptureFailed:
                            m_dialogService?.ShowMsgBox(MessageBoxType.Warning, Resources.common__titles__share_screen,
                                string.Format(Resources.screen_share__screen_recorder__error__title,
                                    args.Source.Title,
                                    (args.Source.Type == SourceType.Screen
                                     ? Resources.screen_share__screen_recorder__error__subtitle__screen
                                     : Resources.screen_share__screen_recorder__error__subtitle__window) +
                                        Environment.NewLine + Environment.NewLine));
                            break;

                        case ToolBarResult.Failed:
                            m_dialogService?.ShowMsgBox(MessageBoxType.Error, Resources.common__titles__share_screen,
                                Resources.screen_share__screen_recorder__init_failed);
                            break;
                    }
                    break;

            }
        }

        /// <summary>
        /// The search button toggles the search field: showing it leaves the text as it is, and
        /// hiding it also clears the text through SearchString. The add-device button opens the
        /// dialog.
        /// </summary>
        private void OnTitleBarEvent(TitleBarEventArgs args)
        {
            if (args.Action == TitleBarAction.Triggered)
            {
                if (args.Sender == TitleBarSender.SearchButton)
                {
                    if (SearchFieldVisibility != Visibility.Visible)
                    {
                        SearchFieldVisibility = Visibility.Visible;
                    }
                    else
                    {
                        SearchFieldVisibility = Visibility.Hidden;
                        SearchString = string.Empty;
                    }
                }
                else if (args.Sender == TitleBarSender.AddDeviceButton)
                {
                    ShowAddDeviceDialog();
                }
            }
        }
        #endregion

        #region Main Menu

        /// <summary>
        /// Passed as CloseCommand to the pages opened from here. It navigates back to the home
        /// page, restores the window and re-enables the maximise button that ShowCapture disabled.
        /// </summary>
        private void OnCloseView()
        {
            //--Close the current view--------------
            m_regionManager.RequestNavigate(RegionNames.GetRegionForUri(PageUris.Home),
                PageUris.Home);
            Application.Current?.MainWindow?.SetWindowState(WindowState.Normal);
            if (!m_titleBarService.IsMaximizeButtonEnabled)
            {
                m_titleBarService.IsMaximizeButtonEnabled = true;
            }
        }

        #endregion Main Menu

        #region CloseAppPatternImplementation

        /// <summary>
        /// Called by the close-app service while this view model is attached. With a selected
        /// device and a camera-back or screen-share session, it marks the cleanup as part of
        /// leaving the selection and starts it, so CloseActionSelection ignores calls until the
        /// cleanup reports success.
        /// </summary>
        public void Update(ISubject sender)
        {
            if (sender is ICloseAppService && IsDeviceSelected)
            {
                // When closing the application while ScreenShare or CameraBack is active a message box will be opened.
                //This should also close action selection of device.
                if (IsCameraBackStartingOrStarted || IsScreenShareActive)
                {
                    m_closeActionSelectionInProgress = true;
                    m_toolBarService.CleanupToolBar();
                }
            }
        }

        #endregion CloseAppPatternImplementation

        #region ConnectWithIPAddress
        /// <summary>
        /// Enter connects only while IsConnectEnabled is true, and the key is then marked handled;
        /// other keys pass through.
        /// </summary>
        private void ConnectionIDPreviewKeyDown(KeyEventArgs e)
        {
            if (e.Key == Key.Enter && IsConnectEnabled)
            {
                e.Handled = true;
                ConnectToDevice();
            }
        }

        /// <summary>
        /// Connects to the device behind the typed connection ID. It parses an address and a seed
        /// and looks the device up on a thread-pool thread. Then, on the UI thread, it logs in with
        /// the seed where needed and opens the selection.
        /// </summary>
        private void ConnectToDevice()
        {
            string locFunctionName = "HomeViewModel.ConnectToDevice";
            // Spaces are removed before parsing, as in the ConnectionID setter. If the text does
            // not parse, focus is returned to the box.
            if (DeviceIDHelper.TryParseConnectionID(ConnectionID.Replace(" ", string.Empty).Trim(), out IPAddress ipAddress, out byte seed))
            {
                // A parse that yields no address does nothing.
                if (ipAddress != null)
                {
                    // The continuation has no scheduler argument, so it runs on a thread-pool
                    // thread, and Dispatcher.Invoke moves the rest onto the UI thread. t.Result is
                    // read there, so a fault in the lookup surfaces inside this callback.
                    Task.Run(() => DeviceDiscoveryHelper.GetDeviceWithRallaRen(ipAddress)).ContinueWith(t =>
                    {
                        Application.Current?.Dispatcher.Invoke(() =>
                        {
                            // Unlike the add-device dialog, the seed login here is tried whenever
                            // the device has IsMelnotro set and lacks Admin or User access,
                            // because the seed always comes from the parsed connection ID.
                            if (t.Result != null && t.Result.FoundDevice)
                            {
                                Device manualDevice = t.Result;
                                DeviceListService.UpdateIsManuallyRegistered(manualDevice, true);

                                if (DeviceListService.IsDeviceAvailable(manualDevice))
                                {
                                    if (manualDevice.IsMelnotro)
                                    {

                                        CommResults commResult;
                                        Models.RallaRen.AccessLevel accessLevel;
                                        commResult =
                                            manualDevice.Commands.GetLoginLevel(manualDevice, out accessLevel);

                                        if (commResult != CommResults.NoError)
                                        {
                                            m_logger.Error(
                                                $"{locFunctionName}: Failed to get login level (Error: {Communicator.GetError(commResult)})");
                                            m_dialogService?.ShowMsgBox(MessageBoxType.Error, null,
                                                Resources.dialog_device_not_available_msg);
                                            return;
                                        }

                                        //Check if login is required.

                                        if ((accessLevel == AccessLevel.Admin
                                            || accessLevel == AccessLevel.User))
                                        {
                                            //No need for login, we already have the right access level
                                            m_logger.Info(
                                                $"{locFunctionName}: Login with seed not required because we already have correct access level");
                                        }
                                        else
                                        {
                                            // Same seed login and error handling as in
                                            // ShowAddDeviceDialog: errors other than
                                            // Err_AuthRequired show the not-available message and
                                            // stop.
                                            commResult = manualDevice.Commands.DoLoginCB(
                                                manualDevice, Array.Empty<byte>(), AccessLevel.User,
                                                new[] { seed });

                                            if (commResult == CommResults.NoError)
                                            {
                                                m_logger.Info(
                                                    $"{locFunctionName}: Login with seed successful");
                                            }
                                            else if (commResult == CommResults.Err_AuthRequired)
                                            {
                                                m_logger.Info(
                                                    $"{locFunctionName}: Login with seed failed, most likely caused by an outdated connection ID");
                                            }
                                            else
                                            {
                                                m_logger.Error($"{locFunctionName}: Login with seed failed");
                                                m_dialogService?.ShowMsgBox(MessageBoxType.Error, null,
                                                    Resources.dialog_device_not_available_msg);
                                                return;
                                            }

                                            if (commResult != CommResults.Err_AuthRequired)
                                            {
                                                //Get access level
                                                commResult = manualDevice.Commands.GetLoginLevel(manualDevice,
                                                    out accessLevel);
                                                if (commResult != CommResults.NoError)
                                                {
                                                    m_logger.Error(
                                                        $"{locFunctionName}: Failed to get login level (Error: {Communicator.GetError(commResult)})");
                                                    m_dialogService?.ShowMsgBox(MessageBoxType.Error, null,
                                                        Resources.dialog_device_not_available_msg);
                                                    return;
                                                }

                                                if (accessLevel != AccessLevel.Admin
                                                    && accessLevel != AccessLevel.User)
                                                {
                                                    // Moderator pin only -> Wrong seed or second login still needed
                                                    m_logger.Info(
                                                        $"{locFunctionName}: Access level still None because moderator password is enabled");
                                                }
                                                else
                                                {
                                                    commResult = manualDevice.Connection.UpdateAccessToken();
                                                    if (commResult == CommResults.NoError)
                                                    {
                                                        m_logger.Info(
                                                            $"{locFunctionName}: Login with seed successful");
                                                    }
                                                    else
                                                    {
                                                        m_logger.Error(
                                                            $"{locFunctionName}: Failed to update access token (Error: {Communicator.GetError(commResult)})");
                                                        m_dialogService?.ShowMsgBox(MessageBoxType.Error, null,
                                                            Resources.dialog_device_not_available_msg);
                                                        return;
                                                    }
                                                }
                                            }
                                        }
                                    }
                                    // Every path that did not return above opens the selection,
                                    // and OpenActionSelection checks availability again.
                                    OpenActionSelection(manualDevice);
                                }
                            }
                            else
                            {
                                // When no device was found, focus is set to false and then true,
                                // so the bound box receives a change and takes focus again even if
                                // the flag was already true.
                                IsConnectionIDFocused = false;
                                IsConnectionIDFocused = true;
                            }
                        });
                    });
                }
            }
            else
            {
                // If IsConnectionIDFocused is already true, this assignment raises no change.
                IsConnectionIDFocused = true;
            }
        }
        #endregion ConnectWithIPAddress
    }
}
