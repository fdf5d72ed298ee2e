using Microsoft.Win32;
using Notifications.Wpf.Core;
using Prism.Commands;
using Prism.Common;
using Prism.Mvvm;
using Prism.Regions;
using Prism.Services.Dialogs;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using dalviNo.Common;
using dalviNo.Extensions;
using dalviNo.Helper;
using dalviNo.Interfaces;
using dalviNo.Models;
using dalviNo.Models.Communication;
using dalviNo.Models.Controls;
using dalviNo.Models.Meetings;
using dalviNo.Models.RallaRen;
using dalviNo.Models.RallaRen.WindowTypes;
using dalviNo.Properties;
using dalviNo.ViewParameters;

namespace dalviNo.ViewModels
{
    public class GenericMeetingRoomViewModel : BindableBase, INavigationAware, IRegionMemberLifetime, IObserver
    {
        #region CLASS VARIABLES
        private static readonly NLog.Logger m_logger = NLog.LogManager.GetCurrentClassLogger();
        private readonly IRegionManager m_regionManager;
        private readonly ICloseAppService m_closeAppService;
        private readonly LabelLabelItem m_controlCallButton;
        private readonly LabelLabelItem m_controlContentButton;
        private readonly LabelLabelItem m_leaveMeeting;
        private readonly LabelLabelItem m_inviteParticipantsButton;
        private readonly IDialogService m_dialogService;
        private readonly System.Threading.CancellationTokenSource m_cookiePollingStartupCTS = new System.Threading.CancellationTokenSource();
        private readonly ZoomCommunicator m_zoomCommunicator;
        private readonly TeamsCommunicator m_teamsCommunicator;
        private readonly ITitleBarService m_titleBarService;
        private readonly IScreenShareService m_screenShareService;
        private readonly NotificationManager m_notificationManager;
        private Device m_device;
        private bool m_closeApp = false;
        private Polling m_meetingStillActivePolling;
        private Polling m_cookiesPolling;
        private MeetingType m_meetingType;
        private System.Threading.Tasks.Task m_cookiePollingStartup;
        private bool m_closeMeetingAlreadyCalled = false;
        private bool m_previousShowCenterButtons;
        private bool m_previousAreButtonsEnabled;
        private ControlMeetingViewModel m_controlMeetingVM;
        private bool m_isTeamsLoginOnly = false;
        private NavigationContext m_navContext;
        #endregion CLASS VARIABLES

        #region PUBLIC PROPERTIES
        public bool IsControlContentVisible
        {
            get { return m_isControlContentVisible; }
            set { SetProperty(ref m_isControlContentVisible, value); }
        }
        private bool m_isControlContentVisible;

        public string InvitationLink
        {
            get { return m_invitationLink; }
            set { SetProperty(ref m_invitationLink, value); }
        }
        private string m_invitationLink;

        public static string ControlCallFrame { get { return "GenericMeetingRoomViewModel_ControlCallFrame"; } }
        public static string ControlContentFrame { get { return "GenericMeetingRoomViewModel_ControlContentFrame"; } }
        public bool KeepAlive { get { return false; } }

        // COMMANDS
        public ICommand ShowControlCallCommand { get { return new DelegateCommand(ShowControlCall); } }
        public ICommand ShowControlContentCommand { get { return new DelegateCommand(ShowControlContent); } }
        protected ICommand CloseViewCommand { get; private set; }
        #endregion PUBLIC PROPERTIES

        #region PUBLIC METHODS
        /// <summary>
        /// DesignInstance Constructor to show data in design mode 
        /// </summary>
        [Obsolete("Use only for DesignInstance", true)]
        public GenericMeetingRoomViewModel()
        {
            if (DesignerProperties.GetIsInDesignMode(new System.Windows.DependencyObject()))
                InvitationLink = "http://www.google.com";
        }

        public GenericMeetingRoomViewModel(IRegionManager regionManager, ICloseAppService closeAppService, IDialogService dialogService,
            ZoomCommunicator zoomCommunicator, TeamsCommunicator teamsCommunicator, ITitleBarService titleBarService, IScreenShareService screenShareService,
            NotificationManager notificationManager)
        {
            m_regionManager = regionManager;
            m_closeAppService = closeAppService;
            m_dialogService = dialogService;
            m_zoomCommunicator = zoomCommunicator;
            m_teamsCommunicator = teamsCommunicator;
            m_titleBarService = titleBarService;
            m_screenShareService = screenShareService;
            m_notificationManager = notificationManager;

            m_controlCallButton = new()
            {
                TextColorMouseOver = Common.Colors.Gray_900,
                TextColorSelected = Common.Colors.Gray_900,
                BackgroundMouseOver = Common.Colors.Melnotro_Orange_Highlight,
                BackgroundSelected = Common.Colors.Melnotro_Orange,
                Text = Properties.Resources.meeting__control_switch__control_call,
                ClickCommand = ShowControlCallCommand
            };

            m_controlContentButton = new()
            {
                Text = Properties.Resources.meeting__control_switch__control_content,
                ClickCommand = ShowControlContentCommand
            };

            m_leaveMeeting = new() { Text = Properties.Resources.meeting__leave_meeting__button, Icon = Common.Icons.icon_v3_logout, IconFontSize = 20, IconLocation = TextAlignment.Right, IconAlignment = TextAlignment.Right, ClickCommand = new DelegateCommand(LeaveMeeting), Padding = new Thickness(20, 0, 10, 0), Background = Common.Colors.Melnotro_Red, BackgroundMouseOver = Common.Colors.Melnotro_Red_Highlight, BackgroundSelected = Common.Colors.Melnotro_Red };
            m_inviteParticipantsButton = new() { Text = Properties.Resources.meeting__invite_participants__invite_button, Icon = Common.Icons.icon_v3_plus, ClickCommand = new DelegateCommand(InviteParticipants) };
        }

        public virtual bool IsNavigationTarget(NavigationContext navigationContext) { return true; }

        public virtual void OnNavigatedFrom(NavigationContext navigationContext)
        {
            m_closeAppService.Detach(this);

            // The warm-up task is cancelled so it cannot start cookie polling after the view is
            // gone.
            if (m_cookiePollingStartup != null && !m_cookiePollingStartup.IsCompleted)
                m_cookiePollingStartupCTS.Cancel();

            StopCookiesPolling();
            StopMeetingStillActivePolling();
            m_closeAppService.IsAppBusy = false;

            PrismRegionHelper.RemoveAllViewsFromRegion(m_regionManager, ControlCallFrame);
            PrismRegionHelper.RemoveAllViewsFromRegion(m_regionManager, ControlContentFrame);
        }

        /// <summary>
        /// This method starts the melnotro window controller in the center and the regular control content view as well
        /// By default, the regular control content view is hidden and the window controller of the center is visible.
        /// See StartViews. The methods StartMeetingStillActive and StartCookiesPolling is then called to start monitoring if the center window is closed (meeting has ended) and
        /// to keep cookies synchronized (if possible). If the meeting is still active, StartViews is called to fill the center region with the control content view
        /// </summary>
        /// <param name="navigationContext"></param>
        public void OnNavigatedTo(NavigationContext navigationContext)
        {
            // These title-bar states are saved so that CleanupAndClose can restore them.
            m_previousAreButtonsEnabled = m_titleBarService.AreButtonsEnabled;
            m_previousShowCenterButtons = m_titleBarService.ShowCenterButtons;

            m_closeAppService.Attach(this);
            // Cleared on every navigation so the view can close again, including after the Teams
            // login restart.
            m_closeMeetingAlreadyCalled = false;

            // The meeting parameters travel under the empty-string key. Any other navigation
            // leaves the view with nothing started.
            if (navigationContext.Parameters[string.Empty] is MeetingParameters meetingParameters)
            {
                string locFunctionName = "GenericMeetingRoomViewModel.OnNavigatedTo";
                m_device = meetingParameters.Device;
                CloseViewCommand = meetingParameters.CloseCommand;

                m_meetingType = meetingParameters.MeetingType;
                InvitationLink = meetingParameters.InvitationUrl;
                m_meetingStillActivePolling = new Polling("GenericMeetingRoomViewModel.MeetingStillActive", StartMeetingStillActivePolling, StopMeetingStillActivePolling, m_device,
                    new DelegateCommand<object>(commResult => { Close(new MeetingCloseInfo((CommResults)commResult, false)); }),
                    () =>
                    {
                        IsMeetingStillActive();
                    }, TimeSpan.FromSeconds(1));

                // Reset to false in OnNavigatedFrom. Until then, closing the app goes through the
                // Update/LeaveMeeting path.
                m_closeAppService.IsAppBusy = true; // Block closing app until connecting to Zoom is done successfully

                // FIRST CHECK IF WE ALREADY HAVE A MEETING WINDOW RUNNING
                var commResult = MelnotroWindowsHelper.GetMeetingWindowId(m_device, out byte meetingWindowId);
                if (commResult != CommResults.NoError)
                {
                    Close(new MeetingCloseInfo(commResult, false));
                    return;
                }
                // 255 means no meeting window was found. Only then is a new meeting started.
                // Otherwise the running window is controlled as it is.
                if (meetingWindowId == 255)
                {
                    // GET MEETING TYPE TO DETERMINE WINDOW TYPE TO START
                    WindowType windowType;
                    switch (m_meetingType.Family)
                    {
                        case MeetingFamily.Teams:
                        case MeetingFamily.Zoom:
                            windowType = m_meetingType.Family == MeetingFamily.Teams ? WindowType.Office365Teams : WindowType.ZoomWebconference;
                            if (m_meetingType.SubType == MeetingSubType.LocalMeetingRoom)
                                //If we try to start a Local Meeting Room for Zoom or Teams we do not need to apply any cookies or xsrfToken
                                commResult = m_device.Commands.StartLocalMeetingRoom(m_device, 255, windowType);
                            else
                            {
                                // LOG COOKIES IF LOGGING ENABLED
                                if (LoggingSettings.Default.LogCookies == true)
                                {
                                    // The file name is made of a timestamp with milliseconds, the
                                    // meeting family and the class name taken from
                                    // locFunctionName. This keeps repeated dumps from overwriting
                                    // each other.
                                    string cookiesFilePath = Path.Combine(App.AppTmpPath, $"{string.Format("{0:yyyy-MM-dd HH-mm-ss-fff}", DateTime.Now)}_{(m_meetingType.Family == MeetingFamily.Zoom ? "Zoom" : "Teams")}_{(locFunctionName.Split('.')[0])}.txt");
                                    JsonHelper.SaveCookiesToFile(meetingParameters.Cookies, cookiesFilePath, true);
                                }

                                // OPEN THE TEAMS LOGIN IN CASE THERE IS NO VALID LICENSE FOR US. THIS WILL ONLY BE CALLED ONCE
                                if (m_meetingType.Family == MeetingFamily.Teams && Settings.Default.WebView2AllowSSOUsingOSPrimaryAccount && m_teamsCommunicator.Cookies == "{ \"cookies\": [] }")
                                {
                                    m_isTeamsLoginOnly = true;
                                    m_navContext = navigationContext;

                                    // WE NEED TO ENSURE TO LOAD THE CORRECT TEAMS WEBSITE, OTHERWISE THE VALID COOKIES CAN'T BE OBTAINED. THIS WORKS IN COMPOSER MODE AND NORMAL MODE
                                    if (m_device.IsComposerMode)
                                        commResult = m_device.Commands.StartAppMeeting(m_device, MelnotroOutput.HDMI1, windowType, System.Text.Encoding.ASCII.GetBytes("https://teams.cloud.microsoft"), 1, System.Text.Encoding.ASCII.GetBytes(meetingParameters.Cookies));
                                    else
                                        commResult = m_device.Commands.StartWindowPrivate(m_device, 255, windowType, System.Text.Encoding.ASCII.GetBytes("https://teams.cloud.microsoft"), 1, System.Text.Encoding.ASCII.GetBytes(meetingParameters.Cookies), 0);
                                }
                                else
                                {
                                    m_isTeamsLoginOnly = false;

                                    if (m_device.IsComposerMode)
                                        commResult = m_device.Commands.StartAppMeeting(m_device, MelnotroOutput.HDMI1, windowType, System.Text.Encoding.ASCII.GetBytes(meetingParameters.MeetingJoinUrl), 1, System.Text.Encoding.ASCII.GetBytes(meetingParameters.Cookies));
                                    else
                                        commResult = m_device.Commands.StartWindowPrivate(m_device, 255, windowType, System.Text.Encoding.ASCII.GetBytes(meetingParameters.MeetingJoinUrl), 1, System.Text.Encoding.ASCII.GetBytes(meetingParameters.Cookies), 0);
                                }
                            }
                            break;

                        case MeetingFamily.WebRTC:
                            if (m_device.IsComposerMode)
                                commResult = m_device.Commands.StartAppMeeting(m_device, MelnotroOutput.HDMI1, WindowType.Webconference, System.Text.Encoding.ASCII.GetBytes(meetingParameters.MeetingJoinUrl), 1, null);
                            else
                                commResult = m_device.Commands.StartWindowPrivate(m_device, 255, WindowType.Webconference, System.Text.Encoding.ASCII.GetBytes(meetingParameters.MeetingJoinUrl), 1, null, 0);
                            break;

                        default:
                            m_logger.Error($"{locFunctionName}: Failed to start meeting, unknown meeting type ({m_meetingType})");
                            Close(new MeetingCloseInfo(commResult, false));
                            break;
                    }

                    if (commResult != CommResults.NoError)
                    {
                        m_logger.Error($"{locFunctionName}: Failed to start meeting (Error: {Communicator.GetError(commResult)})");
                        // In composer mode a busy reply is treated as a meeting that is already
                        // running. The view attaches to it instead of closing.
                        if (m_device.IsComposerMode && commResult == CommResults.Err_Busy)
                        {
                            StartControlView();
                            m_titleBarService.AreButtonsEnabled = true;
                            // The return value is not used here. The call still closes the view if
                            // the meeting turns out to be gone.
                            IsMeetingStillActive();
                        }
                        else
                            Close(new MeetingCloseInfo(commResult, false));

                        return;
                    }

                    // FOR JOINING A "PERSONAL MEETING ID" WE NEED TO GET THE URL BACK FROM WINDOWS SYSTEM
                    if (string.IsNullOrEmpty(InvitationLink) &&
                        m_meetingType.Family == MeetingFamily.Zoom &&
                        m_meetingType.SubType == MeetingSubType.LocalMeetingRoom)
                    {
                        commResult = m_device.Commands.GetZoomLocalAccountInfo(m_device, out ZoomAccountInfo zoomAccountInfo);
                        if (commResult != CommResults.NoError)
                        {
                            m_logger.Error($"{locFunctionName}: Failed to get Zoom local account info (Error: {Communicator.GetError(commResult)})");
                            Close(new MeetingCloseInfo(commResult, false));
                            return;
                        }

                        InvitationLink = zoomAccountInfo.PersonalId;
                    }

                    /*
                    * Sometimes it lasts a few milliseconds until we can find the correct meeting window id or the webconference app is running ID.
                    * Therefore, we need to wait a short period of time here until we can proceed.
                    */

                    int meetingWindowWaitingTime = 0;
                    // The device can take a moment before it reports the new window. Poll every
                    // 250 ms for at most 50000 ms, which is 200 tries. A communication error
                    // during the wait closes the view at once.
                    do
                    {
                        commResult = MelnotroWindowsHelper.GetMeetingWindowId(m_device, out meetingWindowId);
                        if (commResult != CommResults.NoError)
                        {
                            Close(new MeetingCloseInfo(commResult, false));
                            return;
                        }
                        if (meetingWindowId == 255)
                        {
                            System.Threading.Thread.Sleep(250);
                            meetingWindowWaitingTime += 250;
                        }
                    }
                    while (meetingWindowId == 255 && meetingWindowWaitingTime < 50000 /*= 50 Sek.*/);

                    /*
                    * It may happen, that we are still not able to find the correct meeting window id or the webconference app is still not running.
                    * In this case we are facing an irregularity caused by melnotro (the web view is not available) and therefore we need to cancel the call in this view.
                    * After view is closed (the popup window "f.e. Connection to the meeting failed" should be shown in the mainview, we retry to establish the meeting connection. 
                    * Perhaps melnotro window service has been restarted by itself.
                    */

                    if (meetingWindowId == 255)
                    {
                        m_dialogService.ShowMsgBox(MessageBoxType.TextOnly, null, Resources.meeting__connecting_to_meeting_failed); //info message
                        CleanupAndClose(new MeetingCloseInfo(commResult, false));
                        return;
                    }
                }

                //this starts a timer and detects if the meeting is still active.
                StartMeetingStillActivePolling();

                //Start the regions Control Call (btn toolbar and call quality information) and Control Content (btn toolbar and content view)
                //By default, we show the Control Call on the left. The Control Content is hidden.
                StartViews(meetingWindowId);

                //Booleans to define which region is shown and which button is visually marked as selected
                IsControlContentVisible = true;

                //If we leave the view where Control Call and Content are available, the method OnNavigatedFrom is called.
                //Therefore, it is necessary to set one Button from the toolbar to selected. We take the Button "Control Call" in this case/state
                ShowControlCall();

                //If Login to Teams only we don't need any buttons at all (can only login to Teams). Otherwise we show the buttons to control the call and content
                if (m_isTeamsLoginOnly)
                    m_titleBarService.ShowCenterButtons = false;
                else
                {
                    m_titleBarService.AltCenterButtons.Add(m_controlCallButton);
                    m_titleBarService.AltCenterButtons.Add(m_controlContentButton);
                    m_titleBarService.ShowCenterButtons = true;
                }
                m_titleBarService.AreButtonsEnabled = true;

                //GET the jsoncookie from melnotro and store it in the registry, so that other melnotro room systems can access this information.
                m_cookiesPolling = new Polling("GenericMeetingRoomViewModel.Cookies", StartCookiesPolling, StopCookiesPolling, m_device,
                        new DelegateCommand<object>(commResult => { Close(new MeetingCloseInfo((CommResults)commResult, false)); }),
                        () => { UpdateCookies(); }, m_isTeamsLoginOnly ? TimeSpan.FromSeconds(1) : TimeSpan.FromMinutes(1));

                // If teams login is required, here we need to check faster if we already got the cookies (f.e. SSO login) and close the login view instead of waiting
                if (m_isTeamsLoginOnly)
                    StartCookiesPolling();

                // Star immediately start pooling cookies if previous cookies are valid
                else if ((m_meetingType.Family == MeetingFamily.Zoom && m_zoomCommunicator.IsLoggedInWithValidCookies) || (m_meetingType.Family == MeetingFamily.Teams && m_teamsCommunicator.IsLoggedInWithValidCookies))
                    m_cookiePollingStartup = Task.Factory.StartNew(() =>
                    {
                        GetCookiesResult result = GetCookiesResult.Success;

                        // The comment on this loop's line gives the count; the loop itself uses 20
                        // steps of 500 ms.
                        for (int i = 0; i < 20; i++) // Wait 10 seconds (means 10 messages to CLOS and 20 r/w per poll frequency)
                        {
                            // OnNavigatedFrom cancels this token. The check sits inside the loop
                            // because the token passed to StartNew only stops a task that has not
                            // started yet.
                            if (m_cookiePollingStartupCTS.Token.IsCancellationRequested)
                                return;

                            System.Threading.Thread.Sleep(500);
                            result = UpdateCookies();
                            if (result == GetCookiesResult.Success)
                                break;
                        }

                        if (result == GetCookiesResult.Success)
                            StartCookiesPolling();
                    }, m_cookiePollingStartupCTS.Token, TaskCreationOptions.LongRunning, TaskScheduler.Default);
            }
        }

        /// <summary>
        /// The method populates both regions/views:
        /// View1: Control Call with the toolbar on top and indicators below (e.g. network statistics -> Bad/Average/Good) and the corresponding tray where the melnotro window controller is "embedded" in.
        /// View2: Control Content only with the toolbar on top and area the melnotro web window controller is "embedded" in
        /// </summary>
        private void StartViews(byte meetingWindowId)
        {
            var parameters = new NavigationParameters
            {
                { string.Empty, new MelnotroWindowControlParameters { Device = m_device, WindowId = meetingWindowId, CloseCommand = new DelegateCommand<Tuple<CommResults, bool>>(result => { Close(new MeetingCloseInfo(result.Item1, false)); }), CloseMeetingCommand = new DelegateCommand<MeetingCloseInfo>(Close) } }
            };

            m_regionManager.RequestNavigate(ControlCallFrame, PageUris.ControlMeeting, parameters);
            m_controlMeetingVM = (ControlMeetingViewModel)PrismRegionHelper.GetViewModelForRegion(m_regionManager, ControlCallFrame);
            StartControlView();
        }

        private void StartControlView()
        {
            var parameters = new NavigationParameters
            {
                { string.Empty, new ControlDeviceParameters { Device = m_device, IsViewerMode = false, IsCollaborationMode = false } }
            };
            m_regionManager.RequestNavigate(ControlContentFrame, PageUris.ControlDevice, parameters);
        }

        /// <summary>
        /// Method to show the control call part in the UI
        /// </summary>
        public void ShowControlCall()
        {
            // The guard makes the switch a no-op when the call view is already shown. Note that
            // m_controlMeetingVM is only set after StartViews has run.
            if (IsControlContentVisible)
            {
                //Modify the TitleBar buttons to show both small buttons
                m_titleBarService.RightButtons.Clear();
                if (m_isTeamsLoginOnly)
                    m_titleBarService.RightButtons.Add(new LabelLabelItem { Text = Resources.common__actions__close, Icon = Icons.icon_v3_close, IconAlignment = TextAlignment.Right, IconLocation = TextAlignment.Right, ClickCommand = new DelegateCommand(CloseTeamsLogin) });
                else if (!string.IsNullOrEmpty(InvitationLink))
                    m_titleBarService.RightButtons.Add(m_inviteParticipantsButton);

                //Mark "Control Call" as selected
                m_controlCallButton.TextColorDefault = Common.Colors.Gray_900;
                m_controlCallButton.TextColorMouseOver = Common.Colors.Gray_900;
                m_controlCallButton.TextColorSelected = Common.Colors.Gray_900;
                m_controlCallButton.Background = Common.Colors.Melnotro_Orange;
                m_controlCallButton.BackgroundMouseOver = Common.Colors.Melnotro_Orange_Highlight;
                m_controlCallButton.BackgroundSelected = Common.Colors.Melnotro_Orange;

                //Mark "Control Content" as not selected and show  Control Call
                m_controlContentButton.TextColorDefault = Common.Colors.Gray_100;
                m_controlContentButton.TextColorMouseOver = Common.Colors.Gray_100;
                m_controlContentButton.TextColorSelected = Common.Colors.Gray_100;
                m_controlContentButton.Background = Common.Colors.Gray_600;
                m_controlContentButton.BackgroundMouseOver = Common.Colors.Gray_500;
                m_controlContentButton.BackgroundSelected = Common.Colors.Gray_600;
                IsControlContentVisible = false;
                m_controlMeetingVM.IsFocused = true;
                m_controlMeetingVM.PollScreenShareState = true;
            }
        }

        /// <summary>
        /// Method to show the control content part in the UI
        /// </summary>
        public void ShowControlContent()
        {
            if (!IsControlContentVisible)
            {
                //Title Control
                m_titleBarService.RightButtons.Clear();
                m_titleBarService.RightButtons.Add(m_leaveMeeting);

                //Mark "Control Content" as selected
                m_controlContentButton.TextColorDefault = Common.Colors.Gray_900;
                m_controlContentButton.TextColorMouseOver = Common.Colors.Gray_900;
                m_controlContentButton.TextColorSelected = Common.Colors.Gray_900;
                m_controlContentButton.Background = Common.Colors.Melnotro_Orange;
                m_controlContentButton.BackgroundMouseOver = Common.Colors.Melnotro_Orange_Highlight;
                m_controlContentButton.BackgroundSelected = Common.Colors.Melnotro_Orange;

                //Mark "Control Call" as not selected and show ControlMeeting
                m_controlCallButton.TextColorDefault = Common.Colors.Gray_100;
                m_controlCallButton.TextColorMouseOver = Common.Colors.Gray_100;
                m_controlCallButton.TextColorSelected = Common.Colors.Gray_100;
                m_controlCallButton.Background = Common.Colors.Gray_600;
                m_controlCallButton.BackgroundMouseOver = Common.Colors.Gray_500;
                m_controlCallButton.BackgroundSelected = Common.Colors.Gray_600;
                IsControlContentVisible = true;
                m_controlMeetingVM.IsFocused = false;
                m_controlMeetingVM.PollScreenShareState = false;
            }
        }
        #endregion PUBLIC METHODS

        #region PRIVATE METHODS
        /// <summary>
        /// The timer starts only if the first check passes. A failing check has already triggered
        /// Close.
        /// </summary>
        private void StartMeetingStillActivePolling() { if (IsMeetingStillActive())
                m_meetingStillActivePolling?.Start(); }
        private void StopMeetingStillActivePolling() { m_meetingStillActivePolling?.Stop(); }
        /// <summary>
        /// Returns true while the meeting window or the composer app is present. It also returns
        /// true in login-only mode, where a missing window does not end anything. It can run on a
        /// polling thread, so Close is marshalled to the dispatcher.
        /// </summary>
        private bool IsMeetingStillActive()
        {
            string locFunctionName = "GenericMeetingRoomViewModel.IsMeetingStillActive";
            var commResult = CommResults.NoError;
            bool isWebconferenceAppRunning = false;
            byte meetingWindowId = 255;

            // CHECK IF MEETING WINDOW IS RUNNING ANYMORE
            commResult = m_device.IsComposerMode ? MelnotroWindowsHelper.IsWebconferenceAppRunning(m_device, out isWebconferenceAppRunning) : MelnotroWindowsHelper.GetMeetingWindowId(m_device, out meetingWindowId);
            if (commResult != CommResults.NoError)
                System.Windows.Application.Current?.Dispatcher.Invoke(() => { Close(new MeetingCloseInfo(commResult, false)); });
            else
            {
                // Only one of the two probes runs. The untouched value keeps its default (255 or
                // false), so this test matches the probe that was used.
                if (meetingWindowId == 255 && !isWebconferenceAppRunning && !m_isTeamsLoginOnly)
                {
                    m_logger.Info($"{locFunctionName}: Meeting has ended");
                    System.Windows.Application.Current?.Dispatcher.Invoke(() => { Close(new MeetingCloseInfo(commResult, false)); });
                    m_dialogService.ShowMsgBox(MessageBoxType.TextOnly, null, Resources.zoom_meeting_has_ended);
                    return false;
                }

                // CHECK SCREENSHARING
                if (Settings.Default.ScreenShareAutoStop && m_screenShareService.IsRunning && m_screenShareService.IsSharedInMeeting && !m_screenShareService.IsPaused)
                {
                    commResult = m_device.Commands.GetWebconferenceScreenshare(m_device, out bool isWebconferenceScreenshareEnabled);
                    if (commResult != CommResults.NoError)
                    {
                        m_logger.Error($"{locFunctionName}: Failed to get web conference screen share status (Error: {Communicator.GetError(commResult)})");
                        System.Windows.Application.Current?.Dispatcher.Invoke(() => { Close(new MeetingCloseInfo(commResult, false)); });
                    }
                    else if (!isWebconferenceScreenshareEnabled)
                    {
                        System.Threading.Thread.Sleep(300);
                        commResult = m_device.Commands.GetWebconferenceScreenshare(m_device, out isWebconferenceScreenshareEnabled);
                        if (commResult != CommResults.NoError)
                        {
                            m_logger.Error($"{locFunctionName}: Failed to get web conference screen share status (Error: {Communicator.GetError(commResult)})");
                            System.Windows.Application.Current?.Dispatcher.Invoke(() => { Close(new MeetingCloseInfo(commResult, false)); });
                        }
                        else if (!isWebconferenceScreenshareEnabled)
                        {
                            m_logger.Info($"{locFunctionName}: Stopping screen sharing because it was stopped in meeting");
                            m_screenShareService.DisconnectAndCleanup(false);
                        }
                    }
                }

                return true;
            }

            return false;
        }
        /// <summary>
        /// Called by Polling for restarts as well, so each start checks the window again first.
        /// </summary>
        private void StartCookiesPolling()
        {
            /*
            * IsMeetingStillActive needs to be called first so, that the cookiesPolling won't be started until a valid meeting window is detected.
            * Otherwise getting cookies may fail.
            */
            if (IsMeetingStillActive())
                m_cookiesPolling?.Start();
        }

        private void StopCookiesPolling() { m_cookiesPolling?.Stop(); }
        /// <summary>
        /// Error results are split up: communication errors close the view, a closed window stops
        /// polling, and busy is retried by the caller.
        /// </summary>
        private GetCookiesResult GetCookies(out JsonObject cookies, out CommResults commResult)
        {
            string locFunctionName = "GenericMeetingRoomViewModel.GetCookies";
            cookies = null;

            commResult = MelnotroWindowsHelper.GetMeetingWindowId(m_device, out byte meetingWindowId);
            if (commResult != CommResults.NoError)
                return GetCookiesResult.Failed_Communication;
            else
            {
                if (meetingWindowId == 255)
                {
                    m_logger.Error($"{locFunctionName}: No meeting window found");
                    return GetCookiesResult.Failed_MeetingClosed;
                }
                else
                {
                    commResult = m_device.Commands.GetCookies(m_device, meetingWindowId, ref cookies);
                    if (commResult != CommResults.NoError)
                    {
                        m_logger.Error($"{locFunctionName}: Failed to get cookies (Error: {Communicator.GetError(commResult)})");
                        // Busy is kept apart from other errors so the warm-up loop can retry it
                        // without closing the view.
                        return commResult != CommResults.Err_Busy ? GetCookiesResult.Failed_Communication : GetCookiesResult.Failed_Busy;
                    }
                }
            }

            return GetCookiesResult.Success;
        }
        private GetCookiesResult UpdateCookies()
        {
            // When we get the cookies directly out of the webbrowser they are valid for 90 days by default. To be on the safe side we assume that cookies are only valid for 89 days.
            GetCookiesResult result = GetCookies(out JsonObject cookies, out CommResults commResult);
            if (result == GetCookiesResult.Success)
            {
                if (m_meetingType.Family == MeetingFamily.Zoom)
                    m_zoomCommunicator.UpdateCookies(cookies, DateTime.Now.ToUniversalTime().AddDays(89));
                else
                {
                    var cookiesValid = m_teamsCommunicator.UpdateCookies(cookies, DateTime.Now.ToUniversalTime().AddDays(89));
                    // Valid cookies during login-only mode end the login view without asking the
                    // user.
                    if (m_isTeamsLoginOnly && cookiesValid)
                        // CLOSE THE TEAMS LOGIN DIALOG -> DO NOT SHOW DIALOG BUT CALL CloseViewCommand
                        CloseTeamsLogin();
                }
            }
            else if (result == GetCookiesResult.Failed_Communication)
                System.Windows.Application.Current?.Dispatcher.Invoke(() => { Close(new MeetingCloseInfo(commResult, false)); });
            else if (result == GetCookiesResult.Failed_MeetingClosed)
                StopCookiesPolling();

            return result;
        }

        /// <summary>
        /// Method to show the invite participants dialog (contains button to copy the meeting link into the clipboard and open a new email)
        /// </summary>
        private void InviteParticipants()
        {
            // The invite dialog with its email option is shown only when a default mail client is
            // registered. Otherwise the link is copied straight to the clipboard.
            RegistryKey registry_key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Clients\Mail");
            if (registry_key != null && !string.IsNullOrEmpty((string)registry_key.GetValue(string.Empty)))
                m_dialogService.ShowInviteParticipants(InvitationLink, CopyMeetingLink, ShareMeetingLink);
            else
                CopyMeetingLink(InvitationLink);
        }

        private void CopyMeetingLink(string meetingLink)
        {
            // The text copied is always InvitationLink; the meetingLink parameter is not used.
            Clipboard.SetText(InvitationLink);
            m_notificationManager.ShowAsync(new NotificationContent() { Message = Resources.meeting__invite_participants__copied_to_clipboard, Type = NotificationType.Information }, "MainWindowToastArea");
        }
        private void ShareMeetingLink(string meetingLink)
        {
            new Process
            {
                // The link is escaped so that characters like & or ? stay inside the mailto body.
                StartInfo = new ProcessStartInfo("mailto:?subject=Meeting Invitation&body=" + Uri.EscapeDataString(m_invitationLink))
                {
                    UseShellExecute = true
                }
            }.Start();
        }
        /// <summary>
        /// This method closes the ZoomConvergedView after a ESC key message was received from the Control component (by melnotro) or the Zoom meeting window was closed.
        /// </summary>
        private void Close(MeetingCloseInfo closeInfo)
        {
            // Close can be reached from polling, child views, the dialog and app shutdown. Only
            // the first call does anything, until OnNavigatedTo resets the flag.
            if (!m_closeMeetingAlreadyCalled)
            {
                m_closeMeetingAlreadyCalled = true;
                StopCookiesPolling();
                StopMeetingStillActivePolling();

                // STOP SCREENSHARING
                if (Settings.Default.ScreenShareAutoStop && m_screenShareService.IsRunning && m_screenShareService.IsSharedInMeeting)
                    m_screenShareService.DisconnectAndCleanup(false);

                //If the meeting is no longer available the communication with melnotro will fail and we directly close the view without showing the call/content
                if (closeInfo.CommResult != CommResults.NoError || m_isTeamsLoginOnly)
                    CleanupAndClose(closeInfo);
                else
                {
                    //Reset the Title Bar: Link to Help and Settings should be displayed. Also, switch should be disabled.
                    m_titleBarService.ShowCenterButtons = false;
                    m_titleBarService.RightButtons.Clear();

                    //Add ability to close the view after meeting has ended by adding new buttons
                    m_titleBarService.RightButtons.Add(new LabelLabelItem { Text = Resources.common__actions__close, Icon = Icons.icon_v3_close, IconAlignment = TextAlignment.Right, IconLocation = TextAlignment.Right, ClickCommand = new DelegateCommand(() => { CleanupAndClose(closeInfo); }) });
                    m_titleBarService.RightButtons.Add(MainWindow.SettingsButton);

                    if (!m_titleBarService.IsMaximizeButtonEnabled)
                        m_titleBarService.IsMaximizeButtonEnabled = true;

                    IsControlContentVisible = true;
                }
            }
        }

        private void LeaveMeeting()
        {
            string locFunctionName = "GenericMeetingRoomViewModel.LeaveMeeting";
            var commResult = CommResults.NoError;

            LabelLabelItem buttonCancel = new() { Text = Resources.common__actions__cancel, ButtonResult = ButtonResult.Cancel };
            LabelLabelItem buttonOk = new() { TextColorMouseOver = Common.Colors.Gray_900, TextColorSelected = Common.Colors.Gray_900, BackgroundMouseOver = Common.Colors.Melnotro_Orange_Highlight, BackgroundSelected = Common.Colors.Melnotro_Orange, Text = Resources.dialog__meeting__leave__title, ButtonResult = ButtonResult.OK };
            List<LabelLabelItem> buttons = [buttonCancel, buttonOk];

            // The confirm button gets its action only when a meeting window or app exists. If none
            // exists, the view is closed before the dialog still appears.
            if (m_device.IsComposerMode)
            {
                commResult = MelnotroWindowsHelper.GetComposerMeetingContent(m_device, out MelnotroContent meetingWindow);
                if (commResult != CommResults.NoError)
                    HandlePendingCloseApp(false, new MeetingCloseInfo(commResult, false));
                else if (meetingWindow == null)
                    HandlePendingCloseApp(false, new MeetingCloseInfo(commResult, false));
                else
                    buttonOk.ClickCommand = new DelegateCommand(() =>
                    {
                        commResult = m_device.Commands.SendApplicationControlAction(m_device, meetingWindow.AppId, WindowControlAction.Close);
                        if (commResult != CommResults.NoError)
                            m_logger.Error($"{locFunctionName}: Failed to close application window (Error: {Communicator.GetError(commResult)})");
                    });
            }
            else
            {
                commResult = MelnotroWindowsHelper.GetMeetingWindow(m_device, out MelnotroWindow meetingWindow);
                if (commResult != CommResults.NoError)
                    HandlePendingCloseApp(false, new MeetingCloseInfo(commResult, false));
                else if (meetingWindow == null || meetingWindow.Id == 255)
                    HandlePendingCloseApp(false, new MeetingCloseInfo(CommResults.NoError, false));
                else
                    buttonOk.ClickCommand = new DelegateCommand(() =>
                    {
                        commResult = m_device.Commands.SendWindowControlAction(m_device, meetingWindow.Id, WindowControlAction.Close);
                        if (commResult != CommResults.NoError)
                            m_logger.Error($"{locFunctionName}: Failed to close window (Error: {Communicator.GetError(commResult)})");
                    });
            }

            // OK goes on to close the view or the app. Cancel also drops a pending app close.
            m_dialogService.ShowMsgBox(MessageBoxType.TextOnly, Resources.dialog__meeting__leave__title, Resources.dialog__meeting__leave__message, false, null, null, buttons, false, (result) =>
            {
                if (result.Result == ButtonResult.OK)
                    HandlePendingCloseApp(false, new MeetingCloseInfo(CommResults.NoError, true));
                else
                    HandlePendingCloseApp(true, new MeetingCloseInfo(CommResults.NoError, false));
            });
        }
        /// <summary>
        /// With a pending app-close request, confirming closes the main window instead of only the
        /// view. IsAppBusy is released first so that the close is not blocked again.
        /// </summary>
        private void HandlePendingCloseApp(bool cancel, MeetingCloseInfo closeInfo)
        {
            if (cancel)
            {
                if (m_closeApp)
                    m_closeApp = false;
            }
            else
            {
                if (m_closeApp)
                {
                    m_closeAppService.IsAppBusy = false;
                    System.Windows.Application.Current?.MainWindow.Close();
                }
                else
                    Close(closeInfo);
            }
        }

        /// <summary>
        /// The title bar is restored before CloseViewCommand runs, because that command navigates
        /// away.
        /// </summary>
        private void CleanupAndClose(MeetingCloseInfo closeInfo)
        {
            m_titleBarService.AltCenterButtons.Clear();
            m_titleBarService.RightButtons.Clear();
            m_titleBarService.RightButtons.Add(MainWindow.SettingsButton);
            m_titleBarService.ShowCenterButtons = m_previousShowCenterButtons;
            m_titleBarService.AreButtonsEnabled = m_previousAreButtonsEnabled;
            // In login-only mode the view is left open when login succeeded with a clean result.
            // The restart in CloseTeamsLogin reuses this view instead. It is closed when an error
            // occurred or no cookies were gained.
            if (!m_isTeamsLoginOnly || (m_isTeamsLoginOnly && (closeInfo.CommResult != CommResults.NoError || m_teamsCommunicator.Cookies == "{ \"cookies\": [] }")))
                if (CloseViewCommand.CanExecute(closeInfo.CommResult))
                    CloseViewCommand.Execute(closeInfo.CommResult);
        }

        private void CloseTeamsLogin()
        {
            string locFunctionName = "GenericMeetingRoomViewModel.CloseTeamsLogin";
            StopCookiesPolling();
            StopMeetingStillActivePolling();

            // WE NEED TO CHANGE TO NORMAL MODE FOR CLOSING ANY MEETING OR LOGIN
            var commResult = CommResults.NoError;
            MelnotroContent meetingContentWindow = null;
            MelnotroWindow meetingWindow = null;
            // Only one of the two lookups runs, chosen by the mode. The other variable stays null.
            commResult = m_device.IsComposerMode ? MelnotroWindowsHelper.GetComposerMeetingContent(m_device, out meetingContentWindow) : MelnotroWindowsHelper.GetMeetingWindow(m_device, out meetingWindow);
            if (commResult == CommResults.NoError)
            {
                if (meetingContentWindow != null || meetingWindow != null)
                {
                    commResult = m_device.IsComposerMode ? m_device.Commands.SendApplicationControlAction(m_device, meetingContentWindow.AppId, WindowControlAction.Close) : m_device.Commands.SendWindowControlAction(m_device, meetingWindow.Id, WindowControlAction.Close);
                    if (commResult == CommResults.NoError)
                    {
                        meetingContentWindow = null;
                        meetingWindow = null;
                        int waitedTime = 0;
                        int waitingStep = 250;
                        int waitingTimeout = 5000;
                        do
                        {
                            if (m_device.IsComposerMode)
                                commResult = MelnotroWindowsHelper.GetComposerMeetingContent(m_device, out meetingContentWindow);
                            else
                                commResult = MelnotroWindowsHelper.GetMeetingWindow(m_device, out meetingWindow);
                            System.Threading.Thread.Sleep(waitingStep);
                            waitedTime += waitingStep;
                        } while ((commResult == CommResults.NoError && meetingContentWindow != null || meetingWindow != null) && waitedTime < waitingTimeout);

                        // The loop can end by timing out even when the window closed during the
                        // last step. In that case this reports Err_Application.
                        if (waitedTime >= waitingTimeout)
                        {
                            m_logger.Error($"{locFunctionName}: Failed to wait for the Teams login window to close on Melnotro ({waitingTimeout}ms) -> Abort");
                            commResult = CommResults.Err_Application;
                        }
                        else
                            m_logger.Info($"{locFunctionName}: Teams login window closed on Melnotro afer {waitedTime}ms");
                    }
                }
            }

            System.Windows.Application.Current?.Dispatcher.Invoke(() =>
            {
                Close(new MeetingCloseInfo(commResult, false));
                if (commResult == CommResults.NoError)
                {
                    if (m_teamsCommunicator.Cookies != "{ \"cookies\": [] }")
                    {
                        m_logger.Info($"{locFunctionName}: Login to Teams on Melnotro successfully completed");
                        // After a successful Teams login the view tears itself down. It then
                        // navigates again on the same context with the fresh cookies, so the real
                        // meeting starts with them. m_navContext is only set on the login-only
                        // path.
                        OnNavigatedFrom(m_navContext); //Clean up everything

                        // Update cookies and restart GenericMeetingRoom
                        ((MeetingParameters)m_navContext.Parameters[string.Empty]).Cookies = m_teamsCommunicator.Cookies;
                        OnNavigatedTo(m_navContext);
                    }
                    else
                        m_logger.Info($"{locFunctionName}: Login to Teams on Melnotro aborted");
                }
                else
                    m_logger.Error($"{locFunctionName}: Login to Teams on Melnotro failed ({commResult})");
            });
        }

        /// <summary>
        /// This method is triggered, when a close is requested
        /// </summary>
        /// <param name="sender"></param>
        public void Update(ISubject sender)
        {
            if (sender is ICloseAppService)
            {
                // The shutdown request is handled only once. If the meeting has already ended, the
                // app closes directly; otherwise the user is asked to leave first. Both go through
                // the dispatcher because this may not be called on the UI thread.
                if (!m_closeApp) // Only call once
                {
                    m_closeApp = true;

                    if (m_closeMeetingAlreadyCalled)//The call/conn. has ended -> Close the View-> Close the app afterwards
                        Task.Run(() => { return System.Windows.Application.Current?.Dispatcher.BeginInvoke((Action)(() => { HandlePendingCloseApp(false, null); })); });
                    else // Leave Zoom Call -> Close the View -> Close the app afterwards
                        Task.Run(() => { System.Windows.Application.Current?.Dispatcher.Invoke(LeaveMeeting); });
                }
            }
        }
        #endregion PRIVATE METHODS
    }
}
