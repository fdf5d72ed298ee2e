/*
 * Runs a Teams meeting in a browser window on the connected device and mirrors its state in the
 * meeting room view. On navigation it sets the title, then either reuses a meeting window the
 * device already reports or starts a new private one from the join URL and cookie JSON, with any
 * DesiredAuth cookie removed first. It then starts polling and, if the device supports it, shows
 * the waiting room. Mute, video, raise hand, participants and exit each look up the current window
 * through GetTeamsMeetingWindow and send one Office 365 control action. A non-OK result is logged
 * and closes the room, and UpdateWindowInfo copies the polled Teams flags back into the bindable
 * properties.
 */
using Newtonsoft.Json.Linq;
using NLog;
using Prism.Commands;
using Prism.Regions;
using Prism.Services.Dialogs;
using System;
using System.ComponentModel;
using System.Text;
using System.Windows.Input;
using dalviNo.Helper;
using dalviNo.Models;
using dalviNo.Models.Communication;
using dalviNo.Models.Meetings;
using dalviNo.Models.RallaRen;
using dalviNo.ViewParameters;

namespace dalviNo.ViewModels
{
    public class TeamsMeetingRoomViewModel : InteractiveMeetingRoomViewModelBase<TeamsMeetingRoomParameters, BrowserWindowTypeInfo>
    {
        private static readonly Logger m_logger = LogManager.GetCurrentClassLogger();

        private string m_title;
        /// <summary>
        /// Changed only by UpdateWindowInfo from the polled window state, never directly by
        /// RaiseHand.
        /// </summary>
        private bool m_isRaiseHandActive;

        public string Title
        {
            get { return m_title; }
            set { SetProperty(ref m_title, value); }
        }

        public bool IsRaiseHandActive
        {
            get { return m_isRaiseHandActive; }
            set { SetProperty(ref m_isRaiseHandActive, value); }
        }

        public ICommand RaiseHandCommand => new DelegateCommand(RaiseHand);
        /// <summary>
        /// Evaluates to "TeamsMeetingRoomViewModel_WaitingRoomFrame"; it is static so other code
        /// can name the same frame the base class uses through WaitingRoomViewFrame.
        /// </summary>
        public static string WaitingRoomFrame => nameof(TeamsMeetingRoomViewModel) + "_" + nameof(WaitingRoomFrame);
        protected override string WaitingRoomViewFrame => WaitingRoomFrame;

        /// <summary>
        /// The true flag makes any compiled call an error, so only the XAML designer reaches this;
        /// sample values are filled in only in design mode.
        /// </summary>
        [Obsolete("Use only for DesignInstance", true)]
        public TeamsMeetingRoomViewModel() : base(null, null)
        {
            if (LicenseManager.UsageMode == LicenseUsageMode.Designtime)
            {
                ElapsedTime = new TimeSpan(1, 55, 55);
                Title = "This is my private meeting";
            }
        }

        public TeamsMeetingRoomViewModel(IRegionManager regionManager, IDialogService dialogService) : base(regionManager, dialogService)
        {
        }

        public override void OnNavigatedTo(NavigationContext navigationContext)
        {
            base.OnNavigatedTo(navigationContext);

            // Parameters travel under the empty key; without them only the base navigation logic
            // runs.
            if (navigationContext.Parameters[""] is TeamsMeetingRoomParameters parameters)
            {
                string locFunctionName = nameof(TeamsMeetingRoomViewModel) + "." + nameof(OnNavigatedTo);

                // A null or empty meeting title falls back to the localized resource string.
                Title = !string.IsNullOrEmpty(parameters.MeetingTitle) ? parameters.MeetingTitle : Properties.Resources.meeting__invite_participants__sharing_subject;

                // A failed lookup closes the room before any meeting is started.
                var commResult = MelnotroWindowsHelper.GetMeetingWindow(Device, out MelnotroWindow<BrowserWindowTypeInfo> meetingWindow);
                if (commResult != CommResults.OK)
                {
                    Close(new MeetingCloseInfo(commResult));
                    return;
                }

                // No existing window means no meeting is running yet, so one is started; an
                // existing window is reused and only polling and the waiting room follow.
                if (meetingWindow == null)
                {
                    Device.TeamsMeetingTitle = Title;

                    JObject jsonObject = JObject.Parse(parameters.Cookies);
                    // The JSONPath filter picks the entry in the cookies array whose name is
                    // DesiredAuth; removing it and reserializing keeps that cookie out of what is
                    // sent. With no such entry the cookie string goes out unchanged.
                    JToken desiredAuthToken = jsonObject.SelectToken("$.cookies[?(@.name == 'DesiredAuth')]");
                    if (desiredAuthToken != null)
                    {
                        desiredAuthToken.Remove();
                        parameters.Cookies = jsonObject.ToString();
                    }

                    // URL and cookies are passed as ASCII bytes, so any non-ASCII character
                    // becomes '?'.
                    commResult = Commands.StartWindowPrivate(Device, 255, WindowType.Office365Teams, Encoding.ASCII.GetBytes(parameters.MeetingJoinUrl), 1, Encoding.ASCII.GetBytes(parameters.Cookies), 0);
                    if (commResult != CommResults.OK)
                    {
                        m_logger.Error(locFunctionName + ": Failed to start meeting (Error: " + Communicator.GetError(commResult) + ")");
                        Close(new MeetingCloseInfo(commResult));
                        return;
                    }
                }

                // Runs for both a new and a reused window.
                StartPolling();

                if (Device.SupportsWaitingRoom)
                {
                    ShowWaitingRoom();
                }
            }
        }

        /// <summary>
        /// Each toggle sends nothing when no Teams window is found; a failed send is logged and
        /// ends the room.
        /// </summary>
        protected override void ToggleMute()
        {
            var meetingWindow = GetTeamsMeetingWindow();
            if (meetingWindow != null)
            {
                CommResults commResult = Commands.SendOffice365ControlAction(Device, meetingWindow.Id, Office365ControlAction.TeamsToggleAudioMute, String.Empty);
                if (commResult != CommResults.OK)
                {
                    m_logger.Error(nameof(TeamsMeetingRoomViewModel) + "." + nameof(ToggleMute) + ": Failed to toggle audio mute (Error: " + Communicator.GetError(commResult) + ")");
                    Close(new MeetingCloseInfo(commResult));
                }
            }
        }

        protected override void ToggleVideo()
        {
            var meetingWindow = GetTeamsMeetingWindow();
            if (meetingWindow != null)
            {
                CommResults commResult = Commands.SendOffice365ControlAction(Device, meetingWindow.Id, Office365ControlAction.TeamsToggleVideo, String.Empty);
                if (commResult != CommResults.OK)
                {
                    m_logger.Error(nameof(TeamsMeetingRoomViewModel) + "." + nameof(ToggleVideo) + ": Failed to toggle video (Error: " + Communicator.GetError(commResult) + ")");
                    Close(new MeetingCloseInfo(commResult));
                }
            }
        }

        /// <summary>
        /// Only sends the toggle; IsRaiseHandActive changes when the next window update reports the
        /// new state.
        /// </summary>
        private void RaiseHand()
        {
            var meetingWindow = GetTeamsMeetingWindow();
            if (meetingWindow != null)
            {
                CommResults commResult = Commands.SendOffice365ControlAction(Device, meetingWindow.Id, Office365ControlAction.TeamsToggleRaiseHand, String.Empty);
                if (commResult != CommResults.OK)
                {
                    m_logger.Error(nameof(TeamsMeetingRoomViewModel) + "." + nameof(RaiseHand) + ": Failed to toggle raise hand (Error: " + Communicator.GetError(commResult) + ")");
                    Close(new MeetingCloseInfo(commResult));
                }
            }
        }

        protected override void ShowParticipants()
        {
            var meetingWindow = GetTeamsMeetingWindow();
            if (meetingWindow != null)
            {
                CommResults commResult = Commands.SendOffice365ControlAction(Device, meetingWindow.Id, Office365ControlAction.TeamsToggleShowParticipants, String.Empty);
                if (commResult != CommResults.OK)
                {
                    m_logger.Error(nameof(TeamsMeetingRoomViewModel) + "." + nameof(ShowParticipants) + ": Failed to toggle show participants (Error: " + Communicator.GetError(commResult) + ")");
                    Close(new MeetingCloseInfo(commResult));
                }
            }
        }

        /// <summary>
        /// On a failed end action the room closes with closedByUser treated as false when null, and
        /// the base exit is skipped. With no window, or after a successful send, the base exit
        /// runs.
        /// </summary>
        protected override void ExitMeeting(bool? closedByUser)
        {
            var meetingWindow = GetTeamsMeetingWindow();
            if (meetingWindow != null)
            {
                CommResults commResult = Commands.SendOffice365ControlAction(Device, meetingWindow.Id, Office365ControlAction.TeamsEndMeeting, String.Empty);
                if (commResult != CommResults.OK)
                {
                    m_logger.Error(nameof(TeamsMeetingRoomViewModel) + "." + nameof(ExitMeeting) + ": Failed to end meeting (Error: " + Communicator.GetError(commResult) + ")");
                    Close(new MeetingCloseInfo(commResult, closedByUser.GetValueOrDefault()));
                    return;
                }
            }

            base.ExitMeeting(closedByUser);
        }

        /// <summary>
        /// Leaves the flags unchanged when the window carries no Teams info. Video is inverted:
        /// IsVideoMuted false gives IsVideoActive true.
        /// </summary>
        protected override void UpdateWindowInfo(MelnotroWindow<BrowserWindowTypeInfo> meetingWindow)
        {
            base.UpdateWindowInfo(meetingWindow);

            if (meetingWindow?.WindowTypeInfo.AdditionalTeamsInfo != null)
            {
                IsMuted = meetingWindow.WindowTypeInfo.AdditionalTeamsInfo.IsAudioMuted;
                IsVideoActive = !meetingWindow.WindowTypeInfo.AdditionalTeamsInfo.IsVideoMuted;
                IsRaiseHandActive = meetingWindow.WindowTypeInfo.AdditionalTeamsInfo.IsHandRaised;
            }
        }

        /// <summary>
        /// A failed lookup closes the room but does not return early, so the type check below still
        /// decides the result. Only Office365Teams or Restricted windows are returned, so callers
        /// skip sending to any other window type.
        /// </summary>
        private MelnotroWindow<BrowserWindowTypeInfo> GetTeamsMeetingWindow()
        {
            var commResult = MelnotroWindowsHelper.GetMeetingWindow(Device, out MelnotroWindow<BrowserWindowTypeInfo> meetingWindow);
            if (commResult != CommResults.OK)
            {
                Close(new MeetingCloseInfo(commResult));
            }

            if (meetingWindow == null || ( meetingWindow.WindowType != WindowType.Office365Teams && meetingWindow.WindowType != WindowType.Restricted))
            {
                return null;
            }

            return meetingWindow;
        }
    }
}
