/*
 * Drives the page where the user picks what to do with one connected device: remote control,
 * viewer mode, capture, starting a Zoom, Teams or WebRTC meeting, or joining one by URL. On
 * navigation in, the device is handed to the meeting service and a Polling object is set up that
 * repeatedly calls UpdateDeviceStateInfos. That method queries the device and fills the action
 * buttons and the meeting entries. Any failed device query ends in CloseView, which stops polling
 * before running the base class's close command. Pages opened from here get
 * CloseActionViewCommand, which either returns to this page with the same parameters or closes on
 * error.
 */
using Newtonsoft.Json;
using Prism.Commands;
using Prism.Mvvm;
using Prism.Regions;
using Prism.Services.Dialogs;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using ToastNotifications;
using dalviNo.Common;
using dalviNo.Extensions;
using dalviNo.Interfaces;
using dalviNo.Models;
using dalviNo.Models.Communication;
using dalviNo.Models.Controls;
using dalviNo.Models.Meetings;
using dalviNo.Models.RallaRen;
using dalviNo.Properties;
using dalviNo.Services;
using dalviNo.ViewParameters;
using vSolutionResources;

namespace dalviNo.ViewModels
{
    /// <summary>
    /// View model for the action selection page; Device, Parameters, CloseCommand, RegionManager
    /// and Notifier come from ActionViewModelBase.
    /// </summary>
    public class ActionSelectionViewModel : ActionViewModelBase
    {
        #region Private Members

        /// <summary>
        /// Shared NLog logger; every error path below logs here before closing the view.
        /// </summary>
        private static readonly NLog.Logger m_logger = NLog.LogManager.GetCurrentClassLogger();
        private readonly IDialogService m_dialogService;
        private readonly IDeviceListService m_deviceListService;
        private readonly ZoomCommunicator m_zoomCommunicator;
        private readonly TeamsCommunicator m_teamsCommunicator;
        /// <summary>
        /// Created anew on each OnNavigatedTo and null before the first one, which is why
        /// StartPolling and StopPolling use null-conditional calls.
        /// </summary>
        private Polling m_polling;
        private bool m_isCaptureEnabled;
        private bool m_isViewerModeEnabled;
        /// <summary>
        /// Replaced as a whole by UpdateActionButtons, not edited in place, so the view rebinds
        /// only when the button set really changes.
        /// </summary>
        private ObservableCollection<LabelLabelItem> m_availableActions = new ObservableCollection<LabelLabelItem>();
        /// <summary>
        /// Empty until UpdateNavigationItems builds it from the meeting service flags; also
        /// replaced as a whole.
        /// </summary>
        private ObservableCollection<NavigationEntry> m_navigationItems = new ObservableCollection<NavigationEntry>();
        private NavigationEntry m_selectedNavigationItem;
        private string m_joinMeetingUrl = string.Empty;
        private bool m_isJoinMeetingUrlFocused;
        private bool m_isJoinMeetingEnabled;
        private bool m_isLoginRequiredForMeetingInfos;

        #endregion

        #region Properties

        public IMeetingService MeetingService { get; }

        public bool IsCaptureEnabled { get => m_isCaptureEnabled; set => SetProperty(ref m_isCaptureEnabled, value); }

        public bool IsViewerModeEnabled { get => m_isViewerModeEnabled; set => SetProperty(ref m_isViewerModeEnabled, value); }

        public ObservableCollection<LabelLabelItem> AvailableActions { get => m_availableActions; set => SetProperty(ref m_availableActions, value); }
        public ObservableCollection<NavigationEntry> NavigationItems { get => m_navigationItems; set => SetProperty(ref m_navigationItems, value); }

        public NavigationEntry SelectedNavigationItem { get => m_selectedNavigationItem; set => SetProperty(ref m_selectedNavigationItem, value); }
        /// <summary>
        /// Each read of this property builds a new DelegateCommand; it runs the selected entry's
        /// ClickCommand only when that command exists and can execute, so a null selection does
        /// nothing.
        /// </summary>
        public ICommand SelectionChangedCommand => new DelegateCommand(() =>
        {
            if (SelectedNavigationItem?.ClickCommand != null && SelectedNavigationItem.ClickCommand.CanExecute(null))
            {
                SelectedNavigationItem.ClickCommand.Execute(null);
            }
        });

        /// <summary>
        /// URL typed for ad hoc joining; it is trimmed before storing, so leading or trailing
        /// spaces never reach the validity check or JoinMeeting.
        /// </summary>
        public string JoinMeetingUrl
        {
            get => m_joinMeetingUrl;
            set
            {
                if (SetProperty(ref m_joinMeetingUrl, value.Trim()))
                {
                    // The join button is enabled only for a non-empty absolute URI; for example "
                    // abc " becomes "abc", which is not absolute, so IsJoinMeetingEnabled turns
                    // false.
                    IsJoinMeetingEnabled = !string.IsNullOrEmpty(m_joinMeetingUrl) && Uri.IsWellFormedUriString(m_joinMeetingUrl, UriKind.Absolute);
                }
            }
        }

        public bool IsJoinMeetingUrlFocused { get => m_isJoinMeetingUrlFocused; set => SetProperty(ref m_isJoinMeetingUrlFocused, value); }

        public bool IsJoinMeetingEnabled { get => m_isJoinMeetingEnabled; set => SetProperty(ref m_isJoinMeetingEnabled, value); }

        /// <summary>
        /// Set by UpdateDeviceStateInfos and by LoginForMeetingInfosCommand; while true, the
        /// meeting state query is skipped on each poll.
        /// </summary>
        public bool IsLoginRequiredForMeetingInfos { get => m_isLoginRequiredForMeetingInfos; set => SetProperty(ref m_isLoginRequiredForMeetingInfos, value); }

        /// <summary>
        /// Polling is halted while a login with dialog runs. The flag becomes true whenever login
        /// did not succeed. Polling restarts only when the device answered; if the device query
        /// failed, LoginIfRequired has already started closing the view.
        /// </summary>
        public ICommand LoginForMeetingInfosCommand => new DelegateCommand(() =>
        {
            StopPolling();
            bool deviceQueried = LoginIfRequired(true, out bool loggedIn);
            IsLoginRequiredForMeetingInfos = !loggedIn;
            if (deviceQueried)
            {
                StartPolling();
            }
        });

        public ICommand JoinMeetingCommand => new DelegateCommand(JoinMeeting);

        public ICommand ControlActiveMeetingCommand => new DelegateCommand(ControlActiveMeeting);

        /// <summary>
        /// Handed to every child page as its CloseCommand, so leaving a child either returns here
        /// or closes on error.
        /// </summary>
        public ICommand CloseActionViewCommand => new DelegateCommand<CommResults?>(CloseActionView);

        public ICommand CloseViewCommand => new DelegateCommand<CommResults?>(CloseView);

        public ICommand FavoriteDeviceToggleCommand => new DelegateCommand<Device>(FavoriteDeviceToggle);

        #endregion

        #region Constructor

        /// <summary>
        /// Marked obsolete with error=true so only XAML design tools can call it; its body runs
        /// only at design time and fills sample data.
        /// </summary>
        [Obsolete("Use only for DesignInstance", true)]
        public ActionSelectionViewModel() : base(null, null)
        {
            if (LicenseManager.UsageMode == LicenseUsageMode.Designtime)
            {
                m_zoomCommunicator = new ZoomCommunicator();
                m_teamsCommunicator = new TeamsCommunicator();
                MeetingService = new MeetingService(null, null, m_zoomCommunicator, m_teamsCommunicator);

                // Design-time sample device at loopback addresses so the designer can render the
                // name and version fields.
                Device = new Device("12345678", "V1.50f", "CB1", string.Empty, "Test with a very very very long name", System.Net.IPAddress.Loopback, System.Net.IPAddress.Loopback);

                AvailableActions = new ObservableCollection<LabelLabelItem>
                {
                    new LabelLabelItem
                        { Icon = Icons.icon_v3_control, IconFontSize = 22, Text = Resources.actionselection_control_btn },
                    new LabelLabelItem
                        { Icon = Icons.icon_iris_l, IconFontSize = 14, Text = Resources.actionselection_viewer_mode_btn },
                    new LabelLabelItem
                        { Icon = Icons.icon_v3_webconference, IconFontSize = 20, Text = Resources.actionselection_capture_btn }
                };

                // Design time loads icons from relative file paths; the runtime list in
                // UpdateNavigationItems uses pack URIs instead.
                NavigationItems.Add(new NavigationEntry()
                {
                    IconSource = Extensions.BitmapExtensions.ToImageSource(new System.Drawing.Bitmap("dalviNo\\Resources\\Meetings\\zoom.png")),
                    Text = dalviNo.Properties.Resources.action_selection__web_conference__zoom__item_name,
                    ShowLock = true,
                    GroupName = dalviNo.Properties.Resources.action_selection__web_conference__caption
                });
                NavigationItems.Add(new NavigationEntry()
                {
                    IconSource = Extensions.BitmapExtensions.ToImageSource(new System.Drawing.Bitmap("dalviNo\\Resources\\Meetings\\teams.png")),
                    Text = dalviNo.Properties.Resources.action_selection__web_conference__teams__item_name,
                    ShowLock = true,
                    GroupName = dalviNo.Properties.Resources.action_selection__web_conference__caption
                });
                NavigationItems.Add(new NavigationEntry()
                {
                    IconSource = Extensions.BitmapExtensions.ToImageSource(new System.Drawing.Bitmap("dalviNo\\Resources\\Meetings\\webrtc.png")),
                    Text = dalviNo.Properties.Resources.settings__web_conference__webrtc__item_name,
                    GroupName = dalviNo.Properties.Resources.action_selection__web_conference__caption
                });

                // All availability flags are set so the designer shows every meeting option.
                MeetingService.IsStartMeetingAvailable = true;
                MeetingService.IsZoomAvailable = true;
                MeetingService.IsTeamsAvailable = true;
                MeetingService.IsWebRTCAvailable = true;
                MeetingService.IsPersonalMeetingRoomAvailable = true;
                MeetingService.IsLocalMeetingRoomAvailable = true;
            }
        }

        /// <summary>
        /// Runtime constructor; everything comes from dependency injection and no device work
        /// starts until OnNavigatedTo.
        /// </summary>
        public ActionSelectionViewModel(IRegionManager regionManager, IMeetingService meetingService, IDialogService dialogService, ZoomCommunicator zoomCommunicator, TeamsCommunicator teamsCommunicator, IDeviceListService deviceListService, Notifier notifier) : base(regionManager, notifier)
        {
            MeetingService = meetingService;
            m_dialogService = dialogService;
            m_zoomCommunicator = zoomCommunicator;
            m_teamsCommunicator = teamsCommunicator;
            m_deviceListService = deviceListService;
        }

        /// <summary>
        /// Leaving the page cancels any pending Teams meeting fetch, clears all toast messages and
        /// stops polling, so no device queries run after the page is gone.
        /// </summary>
        public override void OnNavigatedFrom(NavigationContext navigationContext)
        {
            m_teamsCommunicator.GetMeetingsCTS?.Cancel();

            Notifier.ClearMessages(new ToastNotifications.Lifetime.Clear.ClearAll());

            // Stop status polling to device
            StopPolling();
        }

        /// <summary>
        /// Device setup happens only when the navigation parameter under the empty key is an
        /// ActionParameters; otherwise the page stays as it was.
        /// </summary>
        public override void OnNavigatedTo(NavigationContext navigationContext)
        {
            // The base call runs first, so anything it prepares is in place before Device is
            // passed to the meeting service.
            base.OnNavigatedTo(navigationContext);

            if (navigationContext.Parameters[string.Empty] is ActionParameters parameter)
            {
                // The meeting service works on the same device as this page, so its meeting state
                // queries target it.
                MeetingService.Device = Device;

                // Start device info polling
                m_polling = new Polling($"ActionSelectionViewModel", StartPolling, StopPolling, Device, new DelegateCommand(() => { CloseView(CommResults.NoError); }), UpdateDeviceStateInfos, new System.TimeSpan(0, 0, 5), true);
                // Only Melnotro devices are polled repeatedly; StartPolling checks the same
                // condition, so a later restart never polls a non-Melnotro device.
                if (Device.IsMelnotro)
                {
                    // Polling receives UpdateDeviceStateInfos as its work item with a five second
                    // interval, plus StartPolling, StopPolling and a close command that calls
                    // CloseView with NoError.
                    StartPolling();
                }
                else
                {
                    // For non cynaps, we just need to update once because update device state infos will stop at some point
                    UpdateDeviceStateInfos();
                }

                // The list is empty until UpdateNavigationItems has filled it, so this block only
                // matters once entries exist on this instance.
                if (NavigationItems.Count > 0)
                {
                    // Automatic selection of last selected navigation item or default to first item
                    var lastSelectedItem = !string.IsNullOrEmpty(parameter.LastNavigationSelected) ? NavigationItems.FirstOrDefault(x => x.Text == parameter.LastNavigationSelected) : null;
                    // ClickCommand is executed below only when nothing was selected before; a
                    // later visit just restores the selection without navigating again.
                    var requestNavigation = SelectedNavigationItem == null;

                    // The entry is matched by display text; if the stored text matches none, for
                    // example a WebRTC service removed from settings, the first entry is chosen.
                    SelectedNavigationItem = lastSelectedItem ?? NavigationItems[0];

                    if (requestNavigation && SelectedNavigationItem.ClickCommand != null && SelectedNavigationItem.ClickCommand.CanExecute(null))
                    {
                        SelectedNavigationItem.ClickCommand.Execute(null);
                    }
                }
            }
        }

        #endregion

        #region Private Members

        /// <summary>
        /// The return value says whether the device was queried without a communication error;
        /// loggedIn says whether access is granted. Every error closes the view and returns false
        /// with loggedIn false. If login is required and the existing token validates, the result
        /// is true/true. If login is required without a valid token, Login decides loggedIn. If no
        /// login is required, a fresh access token is fetched and success gives true/true.
        /// </summary>
        private bool LoginIfRequired(bool showLoginDialog, out bool loggedIn)
        {
            string logPrefix = $"{nameof(ActionSelectionViewModel)}.{nameof(LoginIfRequired)}";

            loggedIn = false;

            // Check if login is required
            bool loginRequired = false;
            // Asks the device whether a remote password is set; loginRequired is only meaningful
            // when NoError comes back.
            CommResults commResult = Commands.GetRemotePassword(Device, ref loginRequired);

            if (commResult != CommResults.NoError)
            {
                m_logger.Error($"{logPrefix}: Failed to check if login is required (Error: {Communicator.GetError(commResult)})");
                // The close is marshalled to the UI dispatcher because this method also runs from
                // the polling path; Invoke waits until it is done.
                Application.Current?.Dispatcher.Invoke(() => { CloseView(commResult); });
                return false;
            }
            else
            {
                // A missing token counts as invalid without asking the device; only an existing
                // token is validated remotely.
                var loginValid = Device.Connection.AccessToken != null;
                if (loginValid)
                {
                    commResult = Device.Connection.ValidateAccessToken(out loginValid);
                    if (commResult != CommResults.NoError)
                    {
                        m_logger.Error($"{logPrefix}: Failed to valify access token (Error: {Communicator.GetError(commResult)})");
                        Application.Current?.Dispatcher.Invoke(() => { CloseView(commResult); });
                        return false;
                    }
                }
                if (loginRequired)
                {
                    // Need login
                    if (loginValid)
                    {
                        loggedIn = true;
                        return true;
                    }
                    else
                    {
                        // Login
                        loggedIn = Device.Connection.Login(showLoginDialog);
                        return true;
                    }
                }
                else
                {
                    // Even without a password an access token is fetched, so later commands on the
                    // connection have one.
                    commResult = Device.Connection.UpdateAccessToken();
                    if (commResult != CommResults.NoError)
                    {
                        m_logger.Error($"{logPrefix}: Failed to get access token (Error: {Communicator.GetError(commResult)})");
                        Application.Current?.Dispatcher.Invoke(() => { CloseView(commResult); });
                        return false;
                    }
                    else
                    {
                        // No login needed
                        loggedIn = true;
                        return true;
                    }
                }
            }
        }

        /// <summary>
        /// Opens the remote control page; for Melnotro devices both the device query and the login
        /// must succeed, otherwise it only logs and returns.
        /// </summary>
        private void ShowControl()
        {
            // Login is checked only for Melnotro devices; other devices open control directly.
            if (Device.IsMelnotro)
            {
                // Check if login is required
                if (!LoginIfRequired(true, out bool loggedIn) || !loggedIn)
                {
                    // Reached when the device query failed (the view is already closing) or the
                    // user aborted or failed the login dialog.
                    m_logger.Info($"{nameof(ActionSelectionViewModel)}.{nameof(ShowControl)}: Login was required but failed or was aborted -> Abort");
                    return;
                }
            }

            // Start control (remote app) of the device
            NavigationParameters parameters = new NavigationParameters();
            // IsViewerMode false selects full control on the shared ControlDevice page;
            // ShowViewerMode uses the same page with true.
            parameters.Add(string.Empty, new ControlDeviceParameters() { Device = Device, IsViewerMode = false, CloseCommand = CloseActionViewCommand });
            RegionManager.RequestNavigate(PageUris.ControlDevice.GetRegionForUri(), PageUris.ControlDevice, parameters);
        }

        /// <summary>
        /// Same navigation as ShowControl but in viewer mode and without any login check.
        /// </summary>
        private void ShowViewerMode()
        {
            // Start IRIS-L web viewer for the device
            NavigationParameters parameters = new NavigationParameters();
            parameters.Add(string.Empty, new ControlDeviceParameters() { Device = Device, IsViewerMode = true, CloseCommand = CloseActionViewCommand });
            RegionManager.RequestNavigate(PageUris.ControlDevice.GetRegionForUri(), PageUris.ControlDevice, parameters);
        }

        /// <summary>
        /// Opens the stream player page for the device; the button for this only exists when
        /// IsCaptureEnabled is true.
        /// </summary>
        private void ShowCapture()
        {
            // Start capture of the device
            NavigationParameters parameters = new NavigationParameters();
            parameters.Add(string.Empty, new ActionParameters() { Device = Device, CloseCommand = CloseActionViewCommand });
            RegionManager.RequestNavigate(PageUris.StreamPlayer.GetRegionForUri(), PageUris.StreamPlayer, parameters);
        }

        /// <summary>
        /// Polling starts only for Melnotro devices, so every restart, including after login,
        /// applies the same rule.
        /// </summary>
        private void StartPolling()
        {
            if (Device.IsMelnotro)
            {
                m_polling?.Start();
            }
        }

        private void StopPolling()
        {
            m_polling?.Stop();
        }

        /// <summary>
        /// One poll cycle, run by Polling or directly once for other devices. The order matters:
        /// streaming and viewer mode are queried first because UpdateActionButtons reads
        /// IsCaptureEnabled and IsViewerModeEnabled. Then login state and meeting infos are
        /// checked, and the navigation entries are rebuilt last. Any failed query closes the view
        /// and returns, skipping the remaining steps.
        /// </summary>
        private void UpdateDeviceStateInfos()
        {
            string logPrefix = $"{nameof(ActionSelectionViewModel)}.{nameof(UpdateDeviceStateInfos)}";

            // Device can be null if a poll fires before a device was set; the cycle then does
            // nothing.
            if (Device == null)
            {
                return;
            }

            // Capture

            if (Device.SupportsStreaming)
            {
                // Check if stream is enabled
                var streamEnabled = false;
                // Streaming is queried only for devices that report support; otherwise
                // IsCaptureEnabled keeps its previous value.
                var commResult = Commands.GetStreamingMode(Device, ref streamEnabled);

                if (commResult == CommResults.NoError && streamEnabled)
                {
                    Device.StreamingEnabled = true;
                    // Bound properties are set through the UI dispatcher; when Application.Current
                    // is null these updates are skipped.
                    Application.Current?.Dispatcher.Invoke(() => { return IsCaptureEnabled = true; });

                    // Check if RTSP is enabled
                    var rtspEnabled = false;
                    // The RTSP mode is read only while streaming is on. For example, streaming on
                    // with an RTSP query error closes the view even though capture was just
                    // enabled.
                    commResult = Commands.GetRTSPStreamingMode(Device, ref rtspEnabled);

                    if (commResult == CommResults.NoError)
                    {
                        Device.RTSPEnabled = rtspEnabled;
                    }
                    else
                    {
                        m_logger.Error($"{logPrefix}: Failed to get RTSP streaming mode (Error: {Communicator.GetError(commResult)})");
                        Application.Current?.Dispatcher.Invoke(() => { CloseView(commResult); });
                        return;
                    }
                }
                else if (commResult == CommResults.NoError)
                {
                    // Streaming off also forces RTSPEnabled false, so the device state never shows
                    // RTSP without streaming.
                    Device.StreamingEnabled = false;
                    Device.RTSPEnabled = false;
                    Application.Current?.Dispatcher.Invoke(() => { return IsCaptureEnabled = false; });
                }
                else
                {
                    m_logger.Error($"{logPrefix}: Failed to get streaming mode (Error: {Communicator.GetError(commResult)})");
                    Application.Current?.Dispatcher.Invoke(() => { CloseView(commResult); });
                    return;
                }
            }

            // IRIS L

            if (Device.SupportsViewerMode)
            {
                bool locViewerModeEnabled = false;
                // The viewer flag is copied into a local so the dispatcher lambda sets the value
                // read from the device.
                var commResult = Commands.GetViewerSupport(Device, ref locViewerModeEnabled);
                if (commResult == CommResults.NoError)
                {
                    Application.Current?.Dispatcher.Invoke(() => { return IsViewerModeEnabled = locViewerModeEnabled; });
                }
                else
                {
                    m_logger.Error($"{logPrefix}: Failed to get viewer mode (Error: {Communicator.GetError(commResult)})");
                    Application.Current?.Dispatcher.Invoke(() => { CloseView(commResult); });
                    return;
                }
            }

            // Update action buttons
            UpdateActionButtons();

            // Check if login is required for meeting infos
            if (Device.SupportsOnlyLegacyMeetingWolkflow && !Device.Connection.LoggedIn)
            {
                // True only when the device was queried and login is still missing; a failed query
                // yields false, and the view is already closing. No dialog is shown here, because
                // this runs on every poll.
                bool loginRequired = LoginIfRequired(false, out bool loggedIn) && !loggedIn;
                Application.Current?.Dispatcher.Invoke(() => { return IsLoginRequiredForMeetingInfos = loginRequired; });
            }

            // Meeting

            if (!IsLoginRequiredForMeetingInfos)
            {
                // Get meeting state infos and show them only if they are available (No connection error)
                var meetingInfoResult = MeetingService.UpdateMeetingStateInfos();
                if (meetingInfoResult != CommResults.NoError)
                {
                    m_logger.Error($"{logPrefix}: Failed to get meeting state infos (Error: {Communicator.GetError(meetingInfoResult)})");
                    Application.Current?.Dispatcher.Invoke(() => { CloseView(meetingInfoResult); });
                    return;
                }
            }

            // Update navigation items (can also include login state, e.g. teams or zoom)
            Application.Current?.Dispatcher.Invoke(() => { UpdateNavigationItems(); });
        }

        /// <summary>
        /// The control button is always present; viewer mode and capture buttons are added in that
        /// order when their flags are set.
        /// </summary>
        private void UpdateActionButtons()
        {
            ObservableCollection<LabelLabelItem> actionButtons = new ObservableCollection<LabelLabelItem>
            {
                new LabelLabelItem { Icon = Icons.icon_v3_control, IconFontSize = 22, Text = Resources.actionselection_control_btn,
                    ClickCommand = new DelegateCommand(ShowControl) }
            };
            if (IsViewerModeEnabled)
            {
                actionButtons.Add(new LabelLabelItem
                {
                    Icon = Icons.icon_iris_l,
                    IconFontSize = 14,
                    Text = Resources.actionselection_viewer_mode_btn,
                    ClickCommand = new DelegateCommand(ShowViewerMode)
                });
            }
            if (IsCaptureEnabled)
            {
                actionButtons.Add(new LabelLabelItem
                {
                    Icon = Icons.icon_v3_webconference,
                    IconFontSize = 20,
                    Text = Resources.actionselection_capture_btn,
                    ClickCommand = new DelegateCommand(ShowCapture)
                });
            }
            // Assigning only on change keeps the existing button objects bound when a poll brings
            // nothing new.
            if (CheckIfActionButtonsNeedToBeUpdated(actionButtons))
            {
                AvailableActions = actionButtons;
            }
        }

        /// <summary>
        /// Compares by count, then position by position on Icon and Text only; click commands are
        /// ignored. For example, [control, capture] against [control, viewer, capture] differs in
        /// count (2 vs 3) and returns true.
        /// </summary>
        private bool CheckIfActionButtonsNeedToBeUpdated(ObservableCollection<LabelLabelItem> newActionButtons)
        {
            if (AvailableActions.Count != newActionButtons.Count)
            {
                return true;
            }

            for (var i = 0; i < AvailableActions.Count; i++)
            {
                if (!AvailableActions[i].Icon.Equals(newActionButtons[i].Icon) || !AvailableActions[i].Text.Equals(newActionButtons[i].Text))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Builds the meeting entries only when starting meetings is available; otherwise the new
        /// list is empty and any shown entries are cleared. Each entry's ClickCommand stores its
        /// text in Parameters.LastNavigationSelected, sets the meeting type and navigates to the
        /// matching start page.
        /// </summary>
        private void UpdateNavigationItems()
        {
            ObservableCollection<NavigationEntry> newNavigationItems = new ObservableCollection<NavigationEntry>();

            if (MeetingService.IsStartMeetingAvailable)
            {
                NavigationParameters startOAuthMeetingNav = new NavigationParameters();
                // One parameter object is shared by the Zoom and Teams entries and carries
                // CloseActionViewCommand, so those pages return here.
                startOAuthMeetingNav.Add(string.Empty, new StartMeetingParameters() { Device = Device, CloseCommand = CloseActionViewCommand });

                if (MeetingService.IsZoomAvailable)
                {
                    newNavigationItems.Add(new NavigationEntry()
                    {
                        IconSource = new BitmapImage(new Uri(@"pack://application:,,,/Resources/Meetings/zoom.png")),
                        Text = dalviNo.Properties.Resources.action_selection__web_conference__zoom__item_name,
                        ShowLock = !m_zoomCommunicator.IsLoggedInWithValidCookies,
                        GroupName = dalviNo.Properties.Resources.action_selection__web_conference__caption,
                        ClickCommand = new DelegateCommand(() =>
                        {
                            Parameters.LastNavigationSelected = dalviNo.Properties.Resources.action_selection__web_conference__zoom__item_name;
                            MeetingService.MeetingType = new MeetingType(MeetingFamily.Zoom, MeetingSubType.None);
                            RegionManager.RequestNavigate(PageUris.StartZoomMeeting.GetRegionForUri(), PageUris.StartZoomMeeting, startOAuthMeetingNav);
                        })
                    });
                }

                if (MeetingService.IsTeamsAvailable)
                {
                    newNavigationItems.Add(new NavigationEntry()
                    {
                        IconSource = new BitmapImage(new Uri(@"pack://application:,,,/Resources/Meetings/teams.png")),
                        Text = dalviNo.Properties.Resources.action_selection__web_conference__teams__item_name,
                        ShowLock = !m_teamsCommunicator.IsLoggedInWithValidCookies,
                        GroupName = dalviNo.Properties.Resources.action_selection__web_conference__caption,
                        ClickCommand = new DelegateCommand(() =>
                        {
                            Parameters.LastNavigationSelected = dalviNo.Properties.Resources.action_selection__web_conference__teams__item_name;
                            MeetingService.MeetingType = new MeetingType(MeetingFamily.Teams, MeetingSubType.None);
                            RegionManager.RequestNavigate(PageUris.StartTeamsMeeting.GetRegionForUri(), PageUris.StartTeamsMeeting, startOAuthMeetingNav);
                        })
                    });
                }

                if (MeetingService.IsWebRTCAvailable)
                {
                    // The setting holds a JSON array of WebRTC services; each one becomes its own
                    // entry named after the service.
                    var serviceStr = Settings.Default.WebRTCServices;
                    if (!string.IsNullOrEmpty(serviceStr))
                    {
                        try
                        {
                            // Each loop pass has its own webRTCService variable, so every click
                            // lambda passes its own service to the start page.
                            foreach (var webRTCService in JsonConvert.DeserializeObject<System.Collections.ObjectModel.Collection<WebRTCServiceEntry>>(serviceStr))
                            {
                                newNavigationItems.Add(new NavigationEntry()
                                {
                                    IconSource = new BitmapImage(new Uri(@"pack://application:,,,/Resources/Meetings/webrtc.png")),
                                    Text = webRTCService.Name,
                                    ShowLock = false, // No possobility to check if user is already signed in
                                    GroupName = dalviNo.Properties.Resources.action_selection__web_conference__caption,
                                    ClickCommand = new DelegateCommand(() =>
                                    {
                                        Parameters.LastNavigationSelected = webRTCService.Name;
                                        MeetingService.MeetingType = new MeetingType(MeetingFamily.WebRTC, MeetingSubType.None);
                                        RegionManager.RequestNavigate(PageUris.StartWebRTCMeeting.GetRegionForUri(), PageUris.StartWebRTCMeeting, new NavigationParameters()
                                        {
                                            { string.Empty, new StartWebRTCMeetingParameters() { CloseCommand = CloseActionViewCommand, Service = webRTCService } }
                                        });
                                    })
                                });
                            }
                        }
                        catch (System.Exception exc)
                        {
                            // Malformed JSON, or a JSON null that makes the foreach throw, is
                            // logged and ends the WebRTC list. Entries already added stay, and the
                            // Zoom and Teams entries are unaffected.
                            m_logger.Error(exc, $"{nameof(ActionSelectionViewModel)}.{nameof(UpdateNavigationItems)}: Failed to add stored WebRTC services");
                        }
                    }
                }
            }

            // Update screen items, if necessary
            if (CheckIfNavigationItemsNeedToBeUpdated(newNavigationItems))
            {
                // Automatic selection of last selected navigation item or default to first item
                var lastNavigationselected = Parameters.LastNavigationSelected;
                NavigationItems = newNavigationItems;
                if (NavigationItems.Count > 0)
                {
                    var lastSelectedItem = !string.IsNullOrEmpty(lastNavigationselected) ? NavigationItems.FirstOrDefault(x => x.Text == lastNavigationselected) : null;
                    // After a rebuild the old selected object is not in the new list, but the
                    // selection is still non-null, so only the very first fill triggers
                    // navigation.
                    var requestNavigation = SelectedNavigationItem == null;

                    SelectedNavigationItem = lastSelectedItem ?? NavigationItems[0];

                    if (requestNavigation && SelectedNavigationItem.ClickCommand != null && SelectedNavigationItem.ClickCommand.CanExecute(null))
                    {
                        SelectedNavigationItem.ClickCommand.Execute(null);
                    }
                }
            }
        }

        /// <summary>
        /// Compares count, then Text and ShowLock by position; a Zoom login that clears its lock
        /// makes ShowLock differ and forces a rebuild even when the names are unchanged.
        /// </summary>
        private bool CheckIfNavigationItemsNeedToBeUpdated(ObservableCollection<NavigationEntry> newNavigationItems)
        {
            if (NavigationItems.Count != newNavigationItems.Count)
            {
                return true;
            }

            for (var i = 0; i < NavigationItems.Count; i++)
            {
                if (!NavigationItems[i].Text.Equals(newNavigationItems[i].Text) || (NavigationItems[i].ShowLock != newNavigationItems[i].ShowLock))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// A null result turns into the enum's zero value. Any other error closes the view;
        /// otherwise the page is re-requested with the same Parameters, so LastNavigationSelected
        /// restores the previous entry in OnNavigatedTo.
        /// </summary>
        private void CloseActionView(CommResults? commResult)
        {
            if (commResult.GetValueOrDefault() != CommResults.NoError)
            {
                CloseView(commResult);
                return;
            }

            RegionManager.RequestNavigate(PageUris.ActionSelection.GetRegionForUri(), PageUris.ActionSelection, new NavigationParameters
            {
                { string.Empty, Parameters }
            });
        }

        /// <summary>
        /// Polling stops only when the close command accepts the result; if it refuses, the page
        /// stays open and keeps polling.
        /// </summary>
        private void CloseView(CommResults? commResult)
        {
            if (CloseCommand.CanExecute(commResult))
            {
                // Stop status polling to device
                StopPolling();

                CloseCommand.Execute(commResult);
            }
        }

        /// <summary>
        /// The URL is checked again because the command can run while IsJoinMeetingEnabled is
        /// stale. Zoom URLs are tested first, then Teams, and anything else goes to WebRTC. Each
        /// known family falls back to WebRTC when its own join is unavailable, and a message box is
        /// shown when neither is available.
        /// </summary>
        private async void JoinMeeting()
        {
            // Only allow correct urls
            if (!Uri.IsWellFormedUriString(JoinMeetingUrl, UriKind.Absolute))
            {
                return;
            }

            var commResult = CommResults.NoError;
            Action<IDialogResult> onCloseAction = (result) =>
            {
                // After any message box closes, focus returns to the URL box so the user can
                // correct it.
                IsJoinMeetingUrlFocused = true;
            };

            // Set before starting so the meeting page the service opens can return to this page.
            MeetingService.CloseMeetingViewCommand = CloseActionViewCommand;
            if (m_zoomCommunicator.CheckForValidMeetingURL(JoinMeetingUrl))
            {
                if (MeetingService.IsZoomJoinMeetingAvailable)
                {
                    var meeting = new Meeting() { JoinUrl = JoinMeetingUrl };
                    commResult = await MeetingService.StartMeeting(new MeetingType(MeetingFamily.Zoom, MeetingSubType.JoinMeeting), meeting);
                }
                else if (MeetingService.IsWebRTCJoinMeetingAvailable)
                {
                    var meeting = new Meeting() { JoinUrl = JoinMeetingUrl };
                    commResult = await MeetingService.StartMeeting(new MeetingType(MeetingFamily.WebRTC, MeetingSubType.JoinMeeting), meeting);
                }
                else
                {
                    m_dialogService.ShowMsgBox(MessageBoxType.TextOnly, message: Resources.dialog__join_adhoc__enable_zoom__message, onCloseAction: onCloseAction);
                }
            }
            else if (m_teamsCommunicator.CheckForValidMeetingURL(JoinMeetingUrl))
            {
                if (MeetingService.IsTeamsJoinMeetingAvailable)
                {
                    var meeting = new Meeting() { JoinUrl = JoinMeetingUrl };
                    commResult = await MeetingService.StartMeeting(new MeetingType(MeetingFamily.Teams, MeetingSubType.JoinMeeting), meeting);
                }
                else if (MeetingService.IsWebRTCJoinMeetingAvailable)
                {
                    var meeting = new Meeting() { JoinUrl = JoinMeetingUrl };
                    commResult = await MeetingService.StartMeeting(new MeetingType(MeetingFamily.WebRTC, MeetingSubType.JoinMeeting), meeting);
                }
                else
                {
                    m_dialogService.ShowMsgBox(MessageBoxType.TextOnly, message: Resources.dialog__join_adhoc__enable_teams__message, onCloseAction: onCloseAction);
                }
            }
            else if (MeetingService.IsWebRTCJoinMeetingAvailable)
            {
                var meeting = new Meeting() { JoinUrl = JoinMeetingUrl };
                commResult = await MeetingService.StartMeeting(new MeetingType(MeetingFamily.WebRTC, MeetingSubType.JoinMeeting), meeting);
            }
            else
            {
                m_dialogService.ShowMsgBox(MessageBoxType.TextOnly, message: Resources.dialog__join_adhoc__enable_webrtc__message, onCloseAction: onCloseAction);
            }

            // commResult stays NoError when only a message box was shown. Err_AuthRequired also
            // keeps the page open, and every other error closes it.
            if (commResult != CommResults.NoError && commResult != CommResults.Err_AuthRequired)
            {
                CloseView(commResult);
            }
        }

        /// <summary>
        /// Looks up the device's current meeting window and resumes control of it. The window type
        /// picks Zoom, then Teams, with WebRTC for any other type.
        /// </summary>
        private async void ControlActiveMeeting()
        {
            // Only possible for cynaps so far
            var result = Helper.MelnotroWindowsHelper.GetMeetingWindow(Device, out var window);
            // A NoError result with no window leaves result at NoError, so nothing opens and the
            // page stays.
            if (result == CommResults.NoError && window != null)
            {
                var type = new MeetingType(Helper.MelnotroWindowsHelper.IsZoomMeeting(window.WindowType) ? MeetingFamily.Zoom : Helper.MelnotroWindowsHelper.IsTeamsMeeting(window.WindowType) ? MeetingFamily.Teams : MeetingFamily.WebRTC, MeetingSubType.None);
                result = await MeetingService.StartMeeting(type);
            }

            // As in JoinMeeting, only errors other than Err_AuthRequired close the view, including
            // a failed window lookup.
            if (result != CommResults.NoError && result != CommResults.Err_AuthRequired)
            {
                CloseView(result);
            }
        }

        /// <summary>
        /// Passes the device straight to the device list service, which holds the favorite state.
        /// </summary>
        private void FavoriteDeviceToggle(Device device)
        {
            m_deviceListService.FavoriteDeviceToggle(device);
        }

        #endregion
    }
}
