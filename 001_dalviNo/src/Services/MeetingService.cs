/*
 * Decides which meeting services (Teams, Zoom, WebRTC) a connected device can offer, and starts
 * meetings by navigating to a shared meeting view. UpdateMeetingStateInfos queries the device step
 * by step and passes the results to CanStartOrAttachToMeeting. That method caches availability per
 * family in private fields and publishes the bindable flags. UpdateMeetingButtonAvailability then
 * copies the cached fields of the currently selected MeetingType into the button properties, so
 * changing MeetingType refreshes the buttons without querying the device again. StartMeeting
 * checks login, claims or frees a window through TryToStartMeeting, and then polls the device
 * until a meeting window appears.
 */
using NLog;
using Prism.Common;
using Prism.Mvvm;
using Prism.Regions;
using Prism.Services.Dialogs;
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using dalviNo.Common;
using dalviNo.Extensions;
using dalviNo.Helper;
using dalviNo.Interfaces;
using dalviNo.Models;
using dalviNo.Models.Communication;
using dalviNo.Models.Meetings;
using dalviNo.Models.RallaRen;
using dalviNo.Properties;
using dalviNo.ViewParameters;

namespace dalviNo.Services
{
    /// <summary>
    /// Exposes its state as bindable properties, so views follow the device's meeting availability
    /// through change notifications raised by SetProperty.
    /// </summary>
    public class MeetingService : BindableBase, IMeetingService
    {
        private static readonly Logger m_logger = LogManager.GetCurrentClassLogger();

        private readonly IRegionManager m_regionManager;
        private readonly IDialogService m_dialogService;
        private readonly ITitleBarService m_titleBarService;
        private readonly ZoomCommunicator m_zoomCommunicator;
        private readonly TeamsCommunicator m_teamsCommunicator;

        /// <summary>
        /// Ends the polling loop in IsMeetingStarted early when set; WaitForMeetingIsStarted clears
        /// it before each wait.
        /// </summary>
        private bool m_stopWaitingForMeeting;
        /// <summary>
        /// Availability per family, written by CanStartOrAttachToMeeting and read by
        /// UpdateMeetingButtonAvailability; these fields keep their values until the next state
        /// update.
        /// </summary>
        private bool m_isTeamsPersonalMeetingRoomAvailable;
        private bool m_isTeamsLocalMeetingRoomAvailable;
        private bool m_isZoomPersonalMeetingRoomAvailable;
        private bool m_isZoomLocalMeetingRoomAvailable;
        private bool m_isZoomScheduledMeetingsAvailable;
        private Device m_device;
        private MeetingType m_meetingType;
        private bool m_isStartMeetingAvailable;
        private bool m_isPersonalMeetingRoomAvailable;
        private bool m_isLocalMeetingRoomAvailable;
        private bool m_isScheduledMeetingsAvailable;
        private bool m_isMeetingActive;
        private bool m_isMeetingPrivate;

        /// <summary>
        /// Starts with family None, so until a family is chosen all three meeting buttons report
        /// unavailable.
        /// </summary>
        public MeetingService(IRegionManager regionManager, IDialogService dialogService,
            ITitleBarService titleBarService, ZoomCommunicator zoomCommunicator, TeamsCommunicator teamsCommunicator)
        {
            m_regionManager = regionManager;
            m_dialogService = dialogService;
            m_titleBarService = titleBarService;
            m_zoomCommunicator = zoomCommunicator;
            m_teamsCommunicator = teamsCommunicator;
            m_meetingType = new MeetingType(MeetingFamily.None, MeetingSubType.None);
        }

        /// <summary>
        /// Assigning any device, even the same one, clears every visible availability and meeting
        /// flag; they stay false until UpdateMeetingStateInfos runs for the new device.
        /// </summary>
        public Device Device
        {
            get { return m_device; }
            set
            {
                SetProperty(ref m_device, value);

                // Only the bindable flags are reset here; the cached per-family fields and the
                // plain availability properties keep their previous values.
                IsStartMeetingAvailable = false;
                IsPersonalMeetingRoomAvailable = false;
                IsLocalMeetingRoomAvailable = false;
                IsScheduledMeetingsAvailable = false;
                IsMeetingActive = false;
                IsMeetingPrivate = false;
            }
        }

        public MeetingType MeetingType
        {
            get { return m_meetingType; }
            set
            {
                // Recomputes the button flags from the cached per-family fields, with no device
                // query.
                SetProperty(ref m_meetingType, value);

                UpdateMeetingButtonAvailability();
            }
        }

        public bool IsStartMeetingAvailable
        {
            get { return m_isStartMeetingAvailable; }
            set { SetProperty(ref m_isStartMeetingAvailable, value); }
        }

        /// <summary>
        /// Plain auto-properties, set by CanStartOrAttachToMeeting; unlike the properties above,
        /// they raise no change notification.
        /// </summary>
        public bool IsTeamsAvailable { get; set; }
        public bool IsTeamsJoinMeetingAvailable { get; set; }

        public bool IsZoomAvailable { get; set; }
        public bool IsZoomJoinMeetingAvailable { get; set; }

        public bool IsWebRTCAvailable { get; set; }
        public bool IsWebRTCJoinMeetingAvailable { get; set; }

        public bool IsPersonalMeetingRoomAvailable
        {
            get { return m_isPersonalMeetingRoomAvailable; }
            set { SetProperty(ref m_isPersonalMeetingRoomAvailable, value); }
        }

        public bool IsLocalMeetingRoomAvailable
        {
            get { return m_isLocalMeetingRoomAvailable; }
            set { SetProperty(ref m_isLocalMeetingRoomAvailable, value); }
        }

        public bool IsScheduledMeetingsAvailable
        {
            get { return m_isScheduledMeetingsAvailable; }
            set { SetProperty(ref m_isScheduledMeetingsAvailable, value); }
        }

        public bool IsMeetingActive
        {
            get { return m_isMeetingActive; }
            set { SetProperty(ref m_isMeetingActive, value); }
        }

        public bool IsMeetingPrivate
        {
            get { return m_isMeetingPrivate; }
            set { SetProperty(ref m_isMeetingPrivate, value); }
        }

        /// <summary>
        /// Handed to every meeting view through its navigation parameters, so the view can close
        /// itself.
        /// </summary>
        public ICommand CloseMeetingViewCommand { get; set; }


        /// <summary>
        /// Returns Err_AuthRequired, the error from TryToStartMeeting, or the result of waiting for
        /// the meeting window; a family other than Teams, Zoom or WebRTC does nothing and returns
        /// NoError.
        /// </summary>
        public async Task<CommResults> StartMeeting(MeetingType meetingType, Meeting meeting = null, bool controlActiveMeeting = false)
        {
            var cResult = CommResults.NoError;
            switch (meetingType.Family)
            {
                case MeetingFamily.Teams:
                    // Only subtypes other than None, JoinMeeting and LocalMeetingRoom need the
                    // communicator's login cookies; for example, a Teams personal meeting room
                    // with no valid cookies stops here with Err_AuthRequired before anything is
                    // navigated.
                    if (meetingType.SubType != MeetingSubType.None && meetingType.SubType != MeetingSubType.JoinMeeting
                        && meetingType.SubType != MeetingSubType.LocalMeetingRoom)
                    {
                        if (!m_teamsCommunicator.IsLoggedInWithValidCookies)
                        {
                            return CommResults.Err_AuthRequired;
                        }
                    }

                    // The start action runs inside TryToStartMeeting only once login and window
                    // checks pass; on false the result it produced is returned as is, which can be
                    // NoError.
                    if (TryToStartMeeting(() => StartTeamsMeeting(meetingType.SubType, meeting), out cResult, controlActiveMeeting))
                    {
                        // The window is maximized and the maximize button disabled only after a
                        // start was actually triggered, and before the wait for the meeting window
                        // begins.
                        Application.Current?.MainWindow.SetWindowState(WindowState.Maximized);
                        m_titleBarService.IsMaximizeButtonEnabled = false;
                        cResult = await WaitForMeetingIsStarted();
                    }
                    else
                        return cResult;
                    break;
                case MeetingFamily.Zoom:
                    if (meetingType.SubType != MeetingSubType.None && meetingType.SubType != MeetingSubType.JoinMeeting
                        && meetingType.SubType != MeetingSubType.LocalMeetingRoom)
                    {
                        if (!m_zoomCommunicator.IsLoggedInWithValidCookies)
                        {
                            return CommResults.Err_AuthRequired;
                        }
                    }

                    if (TryToStartMeeting(() => StartZoomMeeting(meetingType.SubType, meeting), out cResult, controlActiveMeeting))
                    {
                        Application.Current?.MainWindow.SetWindowState(WindowState.Maximized);
                        m_titleBarService.IsMaximizeButtonEnabled = false;
                        cResult = await WaitForMeetingIsStarted();
                    }
                    else
                        return cResult;
                    break;
                // WebRTC has no login check, because no cookies are passed to its view.
                case MeetingFamily.WebRTC:
                    if (TryToStartMeeting(() => StartWebRTCMeeting(meetingType.SubType, meeting), out cResult, controlActiveMeeting))
                    {
                        Application.Current?.MainWindow.SetWindowState(WindowState.Maximized);
                        m_titleBarService.IsMaximizeButtonEnabled = false;
                        cResult = await WaitForMeetingIsStarted();
                    }
                    else
                        return cResult;
                    break;
                default:
                    return CommResults.NoError;
            }

            return cResult;
        }

        /// <summary>
        /// Does nothing when the device lacks generic meeting support. With a meeting, its join URL
        /// also serves as the invitation URL and the Zoom cookies are passed; without one, the view
        /// gets neither a URL nor cookies.
        /// </summary>
        private void StartZoomMeeting(MeetingSubType subType, Meeting meeting = null)
        {
            if (Device.SupportsGenericMeetings)
            {
                NavigationParameters parameters;
                var meetingType = new MeetingType(MeetingFamily.Zoom, subType);
                if (meeting is not null)
                {
                    parameters = new NavigationParameters
                    {
                        { "", new MeetingParameters
                        {
                            Device = Device,
                            MeetingType = meetingType,
                            MeetingJoinUrl = meeting.JoinUrl,
                            InvitationUrl = meeting.JoinUrl,
                            Cookies = m_zoomCommunicator.Cookies,
                            CloseCommand = CloseMeetingViewCommand
                        }
                    }
                };
                }
                else
                {
                    parameters = new NavigationParameters
                    {
                        { "", new MeetingParameters
                        {
                                Device = Device,
                                MeetingType = meetingType,
                                CloseCommand = CloseMeetingViewCommand
                        }
                        }
                    };
                }

                // The target region is looked up from the page URI, so all three families open the
                // same generic meeting room page.
                m_regionManager.RequestNavigate(RegionNames.GetRegionForUri(PageUris.GenericMeetingRoom), PageUris.GenericMeetingRoom, parameters);
            }
        }

        /// <summary>
        /// Unlike Zoom, Teams always passes its cookies, and uses an empty string when there is no
        /// meeting or its join URL is null or empty.
        /// </summary>
        private void StartTeamsMeeting(MeetingSubType subType, Meeting meeting = null)
        {
            var joinUrl = (meeting is not null && !string.IsNullOrEmpty(meeting.JoinUrl)) ? meeting.JoinUrl : string.Empty;

            if (Device.SupportsGenericMeetings)
            {
                var parameters = new NavigationParameters
                {
                    { "", new MeetingParameters
                        {
                            Device = Device,
                            MeetingType = new MeetingType(MeetingFamily.Teams, subType),
                            MeetingJoinUrl = joinUrl,
                            InvitationUrl = joinUrl,
                            Cookies = m_teamsCommunicator.Cookies,
                            CloseCommand = CloseMeetingViewCommand
                        }
                    }
                };
                m_regionManager.RequestNavigate(RegionNames.GetRegionForUri(PageUris.GenericMeetingRoom), PageUris.GenericMeetingRoom, parameters);
            }
        }

        /// <summary>
        /// WebRTC passes no cookies. The invitation URL is always the raw join URL, while the join
        /// URL may carry the screen share flag.
        /// </summary>
        private void StartWebRTCMeeting(MeetingSubType subType, Meeting meeting = null)
        {
            string joinUrl = (!string.IsNullOrEmpty(meeting?.JoinUrl)) ? meeting.JoinUrl : string.Empty;

            if (Device.SupportsGenericMeetings)
            {
                // Devices that are Melnotro and whose firmware string compares at or above "v1.66"
                // get the URL unchanged; any other device gets AppendNativeScreenShareFlag
                // applied.
                var parameters = new NavigationParameters
                {
                    { "", new MeetingParameters
                        {
                            Device = Device,
                            MeetingType = new MeetingType(MeetingFamily.WebRTC, subType),
                            MeetingJoinUrl =  (Device.IsMelnotro && Device.FirmwareVersion.CompareTo("v1.66") >= 0 ? joinUrl : AppendNativeScreenShareFlag(joinUrl, Device.SupportsNativeScreenShare)),
                            InvitationUrl = joinUrl,
                            CloseCommand = CloseMeetingViewCommand
                        }
                    }
                };
                m_regionManager.RequestNavigate(RegionNames.GetRegionForUri(PageUris.GenericMeetingRoom), PageUris.GenericMeetingRoom, parameters);
            }
        }

        /// <summary>
        /// Queries the device in a fixed order: Teams, then Melnotro or Webconference app, Office
        /// 365 local account, Zoom, WebRTC and vMeeting. The first failing query is logged and its
        /// error returned, leaving IsStartMeetingAvailable and the other flags as they were.
        /// </summary>
        public CommResults UpdateMeetingStateInfos()
        {
            string logPrefix = "MeetingService.UpdateMeetingStateInfos";

            // With no device the result is Err_Application. A device without generic meeting
            // support only gets IsStartMeetingAvailable set to false.
            if (Device is null)
                return CommResults.Err_Application;
            else if (Device.SupportsGenericMeetings)
            {
                // Teams status
                TeamsStatusInfo teamsStatusInfo = null;

                var cResult = Device.Commands.GetTeamsStatus(Device, ref teamsStatusInfo);
                if (cResult != CommResults.NoError)
                {
                    m_logger.Error($"{logPrefix}: Failed to get Teams state (Error: {Communicator.GetError(cResult)})");
                    return cResult;
                }

                // Melnotro or WebconferenceApp status
                WebconferenceAppStatus webconferenceAppStatus = null;
                MelnotroStatus melnotroStatus = null;
                // Composer mode reads the Webconference app status instead of the Melnotro status,
                // so exactly one of the two stays null; this decides which branch
                // CanStartOrAttachToMeeting uses to detect an active meeting.
                if (Device.IsComposerMode)
                {
                    cResult = Device.Commands.GetWebconferenceAppStatus(Device, out webconferenceAppStatus);
                    if (cResult != CommResults.NoError)
                    {
                        m_logger.Error($"{logPrefix}: Failed to get Webconference App status (Error: {Communicator.GetError(cResult)})");
                        return cResult;
                    }
                }
                else
                {
                    cResult = Device.Commands.GetMelnotroStatus(Device, out melnotroStatus);
                    if (cResult != CommResults.NoError)
                    {
                        m_logger.Error($"{logPrefix}: Failed to get Melnotro status (Error: {Communicator.GetError(cResult)})");
                        return cResult;
                    }
                }

                // For example, a Teams status of ActiveWithAccess with an output other than 1
                // becomes ActiveWithoutAccess, which later makes IsMeetingPrivate true.
                if (Device.IsComposerMode)
                {
                    // outputs alone for Composer do not grant the possibility to attach to meeting
                    // Meeting access could only be granted in 3840x2160 with three outputs
                    // Therefore in Meeting mode start with meeting access has to be disabled. 
                    if (teamsStatusInfo.Status == TeamsStatus.ActiveWithAccess && webconferenceAppStatus.MelnotroOutput != 1)
                        teamsStatusInfo.Status = TeamsStatus.ActiveWithoutAccess;
                }


                // Office 365 local account state
                bool office365LocalAccountEnabled;
                cResult = Device.Commands.GetOffice365LocalAccount(Device, out office365LocalAccountEnabled);
                if (cResult != CommResults.NoError)
                {
                    m_logger.Error($"{logPrefix}: Failed to get Office 365 local account state (Error: {Communicator.GetError(cResult)})");
                    return cResult;
                }

                // Zoom state
                ZoomSettings zoomSettings;
                cResult = Device.Commands.GetZoomSettings(Device, out zoomSettings);
                if (cResult != CommResults.NoError)
                {
                    m_logger.Error($"{logPrefix}: Failed to get Zoom settings (Error: {Communicator.GetError(cResult)})");
                    return cResult;
                }
                // Stays Undefined unless the Zoom local meeting room is enabled; Undefined makes
                // the Zoom local meeting room unavailable in CanStartOrAttachToMeeting.
                ZoomLoginState zoomLoginState = ZoomLoginState.Undefined;
                if (zoomSettings.LocalMeetingRoomEnabled)
                {
                    cResult = Device.Commands.GetZoomLocalAccountStatus(Device, out zoomLoginState);
                    if (cResult != CommResults.NoError)
                    {
                        m_logger.Error($"{logPrefix}: Failed to get Zoom local account status (Error: {Communicator.GetError(cResult)})");
                        return cResult;
                    }
                }

                // Marking the window restricted here carries into IsMeetingPrivate when the
                // Webconference app branch decides the meeting state.
                if (Device.IsComposerMode)
                {
                    // outputs alone for Composer do not grant the possibility to attach to meeting
                    // Meeting access could only be granted in 3840x2160 with three outputs
                    // Therefore in Meeting mode start with meeting access has to be disabled. 
                    if (webconferenceAppStatus != null && !webconferenceAppStatus.MeetingWindowRestricted && webconferenceAppStatus.MelnotroOutput != 1)
                        webconferenceAppStatus.MeetingWindowRestricted = true;
                }

                // WebRTC
                bool webRTCEnabled = false;
                cResult = Device.Commands.GetWebRTC(Device, ref webRTCEnabled);
                if (cResult != CommResults.NoError)
                {
                    m_logger.Error($"{logPrefix}: Failed to get WebRTC state (Error: {Communicator.GetError(cResult)})");
                    return cResult;
                }

                // vMeeting
                bool deviceIsInvalidVmeetingState = false;
                // vMeeting is only checked on devices that support it, and only marks the device
                // invalid when vMeeting mode is on.
                if (Device.SupportsvMeeting)
                {
                    bool vmeetingMode = false;
                    cResult = Device.Commands.GetvMeetingMode(Device, ref vmeetingMode);
                    if (cResult != CommResults.NoError)
                    {
                        m_logger.Error($"{logPrefix}: Failed to get vMeeting mode (Error: {Communicator.GetError(cResult)})");
                        return cResult;
                    }

                    // A 256-byte buffer is passed by ref; the state counts as invalid only when
                    // the array that comes back has length zero.
                    if (vmeetingMode == true)
                    {
                        byte[] sessionIdBytes = new byte[256];
                        cResult = Device.Commands.GetvMeetingStartSession(Device, ref sessionIdBytes);
                        if (cResult != CommResults.NoError)
                        {
                            m_logger.Error($"{logPrefix}: Failed to get vMeeting session ID (Error: {Communicator.GetError(cResult)})");
                            return cResult;
                        }

                        if (sessionIdBytes.Length == 0)
                            deviceIsInvalidVmeetingState = true;
                    }
                }

                // The && chain short-circuits. With an invalid vMeeting state
                // CanStartOrAttachToMeeting is never called, so the family and meeting flags are
                // not refreshed. In USB mode it is still called, so the flags update but starting
                // stays unavailable.
                IsStartMeetingAvailable = !deviceIsInvalidVmeetingState && CanStartOrAttachToMeeting(teamsStatusInfo, office365LocalAccountEnabled, zoomSettings, zoomLoginState, webRTCEnabled, melnotroStatus, webconferenceAppStatus) && !Device.IsUSBMode;
            }
            else
                IsStartMeetingAvailable = false;

            return CommResults.NoError;
        }

        /// <summary>
        /// The second parameter receives the Office 365 local account state and only drives the
        /// Teams local meeting room. Returns true when at least one of Teams, Zoom or WebRTC is
        /// available.
        /// </summary>
        private bool CanStartOrAttachToMeeting(TeamsStatusInfo teamsStatusInfo, bool teamsLocalAccountEnabled, ZoomSettings zoomSettings, ZoomLoginState zoomLoginState, bool webRTCEnabled,
             MelnotroStatus melnotroStatus, WebconferenceAppStatus webconferenceAppStatus)
        {
            // teams available?
            IsTeamsAvailable = teamsStatusInfo != null && teamsStatusInfo.Enabled;
            // Teams personal room and join follow Teams being enabled; a null status makes all of
            // them unavailable.
            m_isTeamsPersonalMeetingRoomAvailable = IsTeamsAvailable;
            m_isTeamsLocalMeetingRoomAvailable = teamsLocalAccountEnabled;
            IsTeamsJoinMeetingAvailable = IsTeamsAvailable;

            // zoom available?
            IsZoomAvailable = (zoomSettings.Enabled && zoomSettings.VAppControlEnabled);
            m_isZoomPersonalMeetingRoomAvailable = IsZoomAvailable;
            // When generic meetings are not supported, the Zoom local room field is not touched
            // and keeps its earlier value. It is true only in the Connected or Disconnected login
            // state.
            if (Device.SupportsGenericMeetings)
            {
                m_isZoomLocalMeetingRoomAvailable = IsZoomAvailable && (zoomLoginState == ZoomLoginState.Connected
                    || zoomLoginState == ZoomLoginState.Disconnected);
            }
            m_isZoomScheduledMeetingsAvailable = IsZoomAvailable;
            IsZoomJoinMeetingAvailable = IsZoomAvailable;

            // WebRTC available?
            IsWebRTCAvailable = webRTCEnabled;
            IsWebRTCJoinMeetingAvailable = webRTCEnabled;

            // set meeting button states
            UpdateMeetingButtonAvailability();

            // meeting active?
            if (teamsStatusInfo is not null && teamsStatusInfo.Status != TeamsStatus.Inactive)
            {
                // An active Teams status takes precedence over the Melnotro and Webconference app
                // checks below; ActiveWithoutAccess counts as a private meeting.
                IsMeetingActive = true;
                IsMeetingPrivate = (teamsStatusInfo.Status == TeamsStatus.ActiveWithoutAccess ? true : false);
            }
            else if (melnotroStatus is not null)
            {
                // A meeting window id of 255 is treated as no meeting, the same value
                // IsMeetingStarted keeps waiting on.
                IsMeetingActive = (melnotroStatus.MeetingWindowId == 255 ? false : true);
                IsMeetingPrivate = melnotroStatus.MeetingWindowRestricted;
            }
            else if (webconferenceAppStatus is not null)
            {
                // An app id of 0 counts as no meeting running.
                IsMeetingActive = (webconferenceAppStatus.AppId == 0 ? false : true);
                IsMeetingPrivate = webconferenceAppStatus.MeetingWindowRestricted;
            }
            else
            {
                IsMeetingActive = false;
                IsMeetingPrivate = false;
            }

            // For example, Zoom disabled and WebRTC off but Teams enabled still yields true.
            return IsTeamsAvailable || IsZoomAvailable || IsWebRTCAvailable;
        }

        /// <summary>
        /// Maps the cached per-family fields onto the three button properties for the selected
        /// family. WebRTC and None fall through to the default, which disables all three.
        /// </summary>
        private void UpdateMeetingButtonAvailability()
        {
            switch (MeetingType.Family)
            {
                case MeetingFamily.Teams:
                    IsPersonalMeetingRoomAvailable = m_isTeamsPersonalMeetingRoomAvailable;
                    IsLocalMeetingRoomAvailable = m_isTeamsLocalMeetingRoomAvailable;
                    // Scheduled meetings are always offered for Teams, whatever the Teams
                    // availability is.
                    IsScheduledMeetingsAvailable = true;
                    break;
                case MeetingFamily.Zoom:
                    IsPersonalMeetingRoomAvailable = m_isZoomPersonalMeetingRoomAvailable;
                    IsLocalMeetingRoomAvailable = m_isZoomLocalMeetingRoomAvailable;
                    IsScheduledMeetingsAvailable = m_isZoomScheduledMeetingsAvailable;
                    break;
                default:
                    IsPersonalMeetingRoomAvailable = false;
                    IsLocalMeetingRoomAvailable = false;
                    IsScheduledMeetingsAvailable = false;
                    break;
            }
        }

        /// <summary>
        /// Returns true only when the start action was run. Every false return leaves commResult
        /// either as the failing call's error or as NoError.
        /// </summary>
        protected bool TryToStartMeeting(Action action, out CommResults commResult, bool controlActiveMeeting = false)
        {
            // Logs in first; a call that reports NoError while the connection is still not logged
            // in also ends here with false and NoError.
            commResult = Device.Connection.LoginIfRequired();
            if (commResult != CommResults.NoError || Device.Connection.LoggedIn == false)
            {
                return false;
            }

            // Here controlActiveMeeting lets the action run even while the app is running, to take
            // over the existing meeting.
            if (Device.IsComposerMode)
            {
                // In Composer mode, a Webconference app that is already running is left as it is
                // when the meeting is not to be controlled. The method then returns false with
                // NoError, so the caller neither maximizes nor waits for a meeting window.
                commResult = MelnotroWindowsHelper.IsWebconferenceAppRunning(Device, out bool result);
                if (commResult != CommResults.NoError)
                    return false;
                else if (!result || controlActiveMeeting)
                {
                    // app is not running or has to be controlled
                    // nothing has to be closed, start meeting
                    commResult = CommResults.NoError;
                    action();
                    return true;
                }
                else
                {
                    // app is already running, it is not allowed to start new. It has to be closed first
                    return false;
                }
            }
            else
            {
                // Outside Composer mode, a free window or an already active meeting is enough to
                // start right away.
                commResult = MelnotroWindowsHelper.IsFreeWindowAvailableOrMeetingActive(Device, out bool result, out bool meetingActive);
                if (commResult != CommResults.NoError)
                    return false;

                result = result || meetingActive;
                if (result)
                    action();
                else
                {
                    // With no free window the user is asked to close a window. Only the OK button
                    // runs the action; any other outcome leaves result false.
                    CommResults dialogCommResult = CommResults.NoError;
                    // The outcome is read only after this call, so it relies on the callback
                    // having run before ShowCloseMelnotroWindow returns. If the dialog service is
                    // null, no callback runs and the method returns false with NoError.
                    m_dialogService?.ShowCloseMelnotroWindow(m_device, true, dlgResult =>
                    {
                        if (dlgResult.Result == ButtonResult.OK)
                        {
                            action();
                            result = true;
                        }
                        else
                        {
                            // When the dialog hands back parameters, their CommResult is passed to
                            // the caller. Otherwise the result stays NoError.
                            if (dlgResult.Parameters != null && dlgResult.Parameters.Count > 0)
                                dialogCommResult = dlgResult.Parameters.GetValue<CommResults>("CommResult");
                            result = false;
                        }
                    });
                    commResult = dialogCommResult;
                }

                return result;
            }
        }

        /// <summary>
        /// Waits up to 30000 ms. A timeout and a successful start both return NoError; only a
        /// failing device query returns an error.
        /// </summary>
        protected async Task<CommResults> WaitForMeetingIsStarted()
        {
            m_stopWaitingForMeeting = false;
            var result = await IsMeetingStarted(30000);
            return result.CommResult != CommResults.NoError ? result.CommResult : CommResults.NoError;
        }

        /// <summary>
        /// Polls the meeting window id on a thread-pool thread every 200 ms while waitedMs is at
        /// most the timeout. With 30000 ms that is up to 151 polls, and with the default 0 exactly
        /// one poll.
        /// </summary>
        protected Task<MeetingActiveResult> IsMeetingStarted(int timeout = 0)
        {
            const int sleepInterval = 200;

            return Task.Run(() =>
            {
                var waitedMs = 0;
                while (!m_stopWaitingForMeeting && waitedMs <= timeout)
                {
                    // A failing query ends the wait at once with that error.
                    var cResult = MelnotroWindowsHelper.GetMeetingWindowId(Device, out byte windowId);
                    if (cResult != CommResults.NoError)
                        return new MeetingActiveResult(false, cResult);

                    // For 255 the loop sleeps and adds 200 ms to the waited time; any other id
                    // means the meeting window exists.
                    if (windowId == 255)
                    {
                        Thread.Sleep(sleepInterval);
                        waitedMs += sleepInterval;
                    }
                    else
                        return new MeetingActiveResult(true, CommResults.NoError);
                }

                return new MeetingActiveResult(false, CommResults.NoError);
            });
        }

        #region C/D coding helper functions

        /// <summary>
        /// Returns null or empty input unchanged.
        /// </summary>
        private static string AppendNativeScreenShareFlag(string url, bool deviceSupportsNativeScreenShare)
        {
            // Only Google Meet links on devices without native screen share get wv_native=0. The
            // flag starts the query string, or is added to one the URL already has. An empty URL
            // stays empty.
            if (string.IsNullOrEmpty(url))
                return url;
            // For example, a URL with no query string and containing "meet.google." on a device
            // without native screen share gets "?wv_native=0" appended; a URL that already has a
            // query gets "&wv_native=0".
            string separator = url.Contains('?') ? "&" : "?";
            // The host check ignores case under the current culture; for every other URL, and on
            // devices that support native screen share, the flag value is 1.
            if (url.Contains("meet.google.", StringComparison.CurrentCultureIgnoreCase) is false || deviceSupportsNativeScreenShare)
                return url + separator + "wv_native=1";
            else
                return url + separator + "wv_native=0";
        }

        #endregion
    }
}
