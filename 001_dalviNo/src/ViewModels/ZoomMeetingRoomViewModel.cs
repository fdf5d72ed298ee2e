/*
 * Drives a Zoom meeting running on a device. On navigation it reuses the device's current meeting
 * window or starts one from the join URL, then starts polling and may show the waiting room. Each
 * poll refreshes meeting id, waiting-for-host state, mute, video and host role from the device's
 * Zoom status and window info. User actions send Zoom control actions to the current meeting
 * window, and a communication failure in them closes the view with the failing result. Leaving
 * first checks whether the host already ended the meeting; if so, polling stops and nothing more
 * happens until ExitMeeting is called again, which then skips the check.
 */
using NLog;
using Prism.Commands;
using Prism.Regions;
using Prism.Services.Dialogs;
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;
using dalviNo.Helper;
using dalviNo.Models.Communication;
using dalviNo.Models.Meetings;
using dalviNo.Models.RallaRen;
using dalviNo.ViewParameters;

namespace dalviNo.ViewModels
{
    public class ZoomMeetingRoomViewModel : InteractiveMeetingRoomViewModelBase<MeetingRoomBaseParameters, ZoomWebconferenceWindowTypeInfo>
    {
        #region Fields

        private static readonly Logger m_logger = LogManager.GetCurrentClassLogger();

        private string m_id;
        private bool m_isHost;
        /// <summary>
        /// Once true, ExitMeeting skips the status query and goes straight to the leave action.
        /// </summary>
        private bool m_wasEndedByHost;
        /// <summary>
        /// Recomputed on each poll from whether the Zoom status is WaitingRoom.
        /// </summary>
        private bool m_waitingForHost;

        private bool m_isToggleSpeakerGalleryViewSupported;
        private bool m_isToggleSpeakerGalleryViewActive;

        #endregion Fields

        #region Properties

        public string Id
        {
            get => m_id;
            set => SetProperty(ref m_id, value);
        }

        public bool IsHost
        {
            get => m_isHost;
            set => SetProperty(ref m_isHost, value);
        }

        public bool WasEndedByHost
        {
            get => m_wasEndedByHost;
            set => SetProperty(ref m_wasEndedByHost, value);
        }

        public bool WaitingForHost
        {
            get => m_waitingForHost;
            set => SetProperty(ref m_waitingForHost, value);
        }

        public bool IsToggleSpeakerGalleryViewSupported
        {
            get => m_isToggleSpeakerGalleryViewSupported;
            set => SetProperty(ref m_isToggleSpeakerGalleryViewSupported, value);
        }

        public bool IsToggleSpeakerGalleryViewActive
        {
            get => m_isToggleSpeakerGalleryViewActive;
            set => SetProperty(ref m_isToggleSpeakerGalleryViewActive, value);
        }

        public ICommand ToggleSpeakerGalleryViewCommand => new DelegateCommand(ToggleSpeakerGalleryView);

        public ICommand EndMeetingForAllParticipantsCommand => new DelegateCommand(EndMeetingForAllParticipants);

        public ICommand CloseEndedByHostCommand => new DelegateCommand(() => ExitMeeting(false));

        public ICommand CloseWaitingForHostCommand => new DelegateCommand(() => ExitMeeting(false));

        /// <summary>
        /// Being static, the frame name can be read without an instance; the WaitingRoomViewFrame
        /// override returns it.
        /// </summary>
        public static string WaitingRoomFrame => nameof(ZoomMeetingRoomViewModel) + "_" + nameof(WaitingRoomFrame);

        protected override string WaitingRoomViewFrame => WaitingRoomFrame;

        #endregion Properties

        #region Constructors

        [Obsolete("Use only for DesignInstance", true)]
        public ZoomMeetingRoomViewModel() : base(null, null)
        {
            // Sample values are set only when running under the designer.
            if (LicenseManager.UsageMode == LicenseUsageMode.Designtime)
            {
                ElapsedTime = new TimeSpan(1, 55, 55);
                Id = "123 456 7890";
                WaitingForHost = false;
                WasEndedByHost = false;
            }
        }

        public ZoomMeetingRoomViewModel(IRegionManager regionManager, IDialogService dialogService) : base(regionManager, dialogService) { }

        #endregion Constructors

        #region Methods

        public override void OnNavigatedTo(NavigationContext navigationContext)
        {
            base.OnNavigatedTo(navigationContext);

            // Without MeetingRoomBaseParameters in the navigation parameters, nothing is started
            // and polling does not begin.
            if (navigationContext.Parameters[nameof(MeetingRoomBaseParameters)] is MeetingRoomBaseParameters meetingRoomBaseParameters)
            {
                string logPrefix = $"{nameof(ZoomMeetingRoomViewModel)}.{nameof(OnNavigatedTo)}";

                IsToggleSpeakerGalleryViewSupported = Device.SupportsZoomSpeakerGalleryView;

                // A failed lookup closes at once, while an OK result with a null window means no
                // meeting is running yet.
                var commResult = MelnotroWindowsHelper.GetMeetingWindow(Device, out MelnotroWindow<ZoomWebconferenceWindowTypeInfo> meetingWindow);
                if (commResult != CommResults.OK)
                {
                    Close(new MeetingCloseInfo(commResult));
                    return;
                }

                if (meetingWindow == null)
                {
                    // The join URL is sent as ASCII bytes, so any non-ASCII character is replaced
                    // by ASCII encoding's '?' substitute.
                    commResult = Commands.StartWindowPrivate(Device, 255, WindowType.ZoomWebconference, System.Text.Encoding.ASCII.GetBytes(meetingRoomBaseParameters.MeetingJoinUrl));
                    if (commResult != CommResults.OK)
                    {
                        m_logger.Error($"{logPrefix}: Failed to start meeting (Error: {Communicator.GetError(commResult)})");
                        Close(new MeetingCloseInfo(commResult));
                        return;
                    }
                }

                // Polling starts whether the window already existed or was just started.
                StartPolling();

                if (Device.SupportsWaitingRoom)
                {
                    ShowWaitingRoom();
                }
            }
        }

        protected override void Close(MeetingCloseInfo closeInfo)
        {
            // Resetting WasEndedByHost here means a later ExitMeeting will query the Zoom status
            // again.
            WasEndedByHost = false;
            WaitingForHost = false;

            base.Close(closeInfo);
        }

        protected override void ToggleMute()
        {
            // The window is looked up afresh for each action; with no Zoom window, the action is
            // skipped without any message.
            var meetingWindow = GetZoomMeetingWindow();
            if (meetingWindow != null)
            {
                var commResult = Commands.SendZoomControlAction(Device, meetingWindow.Id, ZoomControlAction.ToggleAudioMute);
                if (commResult != CommResults.OK)
                {
                    m_logger.Error($"{nameof(ZoomMeetingRoomViewModel)}.{nameof(ToggleMute)}: Failed to toggle audio mute (Error: {Communicator.GetError(commResult)})");
                    // A failed send closes the whole meeting view, not just this action.
                    Close(new MeetingCloseInfo(commResult));
                }
            }
        }

        protected override void ToggleVideo()
        {
            var meetingWindow = GetZoomMeetingWindow();
            if (meetingWindow != null)
            {
                var commResult = Commands.SendZoomControlAction(Device, meetingWindow.Id, ZoomControlAction.ToggleVideo);
                if (commResult != CommResults.OK)
                {
                    m_logger.Error($"{nameof(ZoomMeetingRoomViewModel)}.{nameof(ToggleMute)}: Failed to toggle video (Error: {Communicator.GetError(commResult)})");
                    Close(new MeetingCloseInfo(commResult));
                }
            }
        }

        private void ToggleSpeakerGalleryView()
        {
            var meetingWindow = GetZoomMeetingWindow();
            if (meetingWindow != null)
            {
                var commResult = Commands.SendZoomControlAction(Device, meetingWindow.Id, ZoomControlAction.ToggleSpeakerGalleryView);
                if (commResult != CommResults.OK)
                {
                    m_logger.Error($"{nameof(ZoomMeetingRoomViewModel)}.{nameof(ToggleSpeakerGalleryView)}: Failed to toggle speaker/gallery view (Error: {Communicator.GetError(commResult)})");
                    Close(new MeetingCloseInfo(commResult));
                }
            }
        }

        protected override void ShowParticipants()
        {
            var meetingWindow = GetZoomMeetingWindow();
            if (meetingWindow != null)
            {
                var commResult = Commands.SendZoomControlAction(Device, meetingWindow.Id, ZoomControlAction.ToggleShowParticipants);
                if (commResult != CommResults.OK)
                {
                    m_logger.Error($"{nameof(ZoomMeetingRoomViewModel)}.{nameof(ShowParticipants)}: Failed to toggle show participants (Error: {Communicator.GetError(commResult)})");
                    Close(new MeetingCloseInfo(commResult));
                }
            }
        }

        protected override void ExitMeeting(bool? closedByUser)
        {
            // Only while the host has not ended the meeting is the status queried; otherwise the
            // leave action is sent directly if a window remains.
            if (!WasEndedByHost)
            {
                CommResults commResult;

                ZoomStatusInfo zoomStatusInfo = null;
                commResult = Commands.GetZoomStatus(Device, ref zoomStatusInfo);
                if (commResult != CommResults.OK)
                {
                    m_logger.Error($"{nameof(ZoomMeetingRoomViewModel)}.{nameof(ExitMeeting)}: Failed to get Zoom state (Error: {Communicator.GetError(commResult)})");
                    // Here Close runs through the UI dispatcher, and a null closedByUser counts as
                    // false.
                    Application.Current?.Dispatcher.Invoke(() => Close(new MeetingCloseInfo(commResult, closedByUser ?? false)));
                    return;
                }

                // Example: status MeetingEndedByHost sets the flag, stops polling and returns
                // without leaving. A later call, such as from CloseEndedByHostCommand, then skips
                // straight to the leave action.
                WasEndedByHost = zoomStatusInfo.Status == ZoomStatus.MeetingEndedByHost;
                if (WasEndedByHost)
                {
                    StopPolling();
                    return;
                }
            }

            var meetingWindow = GetZoomMeetingWindow();
            if (meetingWindow != null)
            {
                var commResult = Commands.SendZoomControlAction(Device, meetingWindow.Id, ZoomControlAction.LeaveMeeting);
                if (commResult != CommResults.OK)
                {
                    m_logger.Error($"{nameof(ZoomMeetingRoomViewModel)}.{nameof(ExitMeeting)}: Failed to end meeting (Error: {Communicator.GetError(commResult)})");
                    // This Close is called directly, unlike the status failure above, which goes
                    // through the dispatcher.
                    Close(new MeetingCloseInfo(commResult, closedByUser ?? false));
                    return;
                }
            }

            // Reached after a successful leave, or when no Zoom window exists.
            base.ExitMeeting(closedByUser);
        }

        private void EndMeetingForAllParticipants()
        {
            var meetingWindow = GetZoomMeetingWindow();
            if (meetingWindow != null)
            {
                // EndLocalMeeting is sent first, then ExitMeeting(true) runs the usual status
                // check and leave.
                var commResult = Commands.SendZoomControlAction(Device, meetingWindow.Id, ZoomControlAction.EndLocalMeeting);
                if (commResult != CommResults.OK)
                {
                    m_logger.Error($"{nameof(ZoomMeetingRoomViewModel)}.{nameof(EndMeetingForAllParticipants)}: Failed to end meeting (Error: {Communicator.GetError(commResult)})");
                    // A failure here closes the meeting as closed by the user.
                    Close(new MeetingCloseInfo(commResult, true));
                    return;
                }
            }

            ExitMeeting(true);
        }

        protected override void UpdateWindowInfo(MelnotroWindow<ZoomWebconferenceWindowTypeInfo> meetingWindow)
        {
            // The base update runs first, then the Zoom status is queried on every poll.
            base.UpdateWindowInfo(meetingWindow);

            ZoomStatusInfo zoomStatusInfo = null;
            var commResult = Commands.GetZoomStatus(Device, ref zoomStatusInfo);
            if (commResult != CommResults.OK)
            {
                m_logger.Error($"{nameof(ZoomMeetingRoomViewModel)}.{nameof(UpdateWindowInfo)}: Failed to get Zoom state (Error: {Communicator.GetError(commResult)})");
                // On failure, Close runs through the UI dispatcher and none of the properties
                // below are updated.
                Application.Current?.Dispatcher.Invoke(() => Close(new MeetingCloseInfo(commResult)));
                return;
            }

            WaitingForHost = zoomStatusInfo.Status == ZoomStatus.WaitingRoom;

            Id = FormatHelper.FormatZoomMeetingId(zoomStatusInfo.MeetingId);

            // Without a window, mute and video keep their last values.
            if (meetingWindow != null)
            {
                IsMuted = meetingWindow.WindowTypeInfo.IsAudioMuted;
                IsVideoActive = !meetingWindow.WindowTypeInfo.IsVideoMuted;

                // The host role is read only when a meeting window is present.
                IsHost = meetingWindow.WindowTypeInfo.Role == ZoomWebconferenceRole.Host;
            }
        }

        /// <summary>
        /// A failed lookup requests Close but does not stop here: the window is returned only if it
        /// is not null and of the Zoom type, otherwise null.
        /// </summary>
        private MelnotroWindow<ZoomWebconferenceWindowTypeInfo> GetZoomMeetingWindow()
        {
            var commResult = MelnotroWindowsHelper.GetMeetingWindow(Device, out MelnotroWindow<ZoomWebconferenceWindowTypeInfo> meetingWindow);
            if (commResult != CommResults.OK)
                Close(new MeetingCloseInfo(commResult));

            // Example: a window of another type yields null, so each caller skips its control
            // action.
            if (meetingWindow == null || meetingWindow.WindowType != WindowType.ZoomWebconference)
                return null;

            return meetingWindow;
        }

        #endregion Methods
    }
}
