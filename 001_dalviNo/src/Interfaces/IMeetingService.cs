/*
 * Declares the meeting service for one Device. It exposes availability flags per provider (Teams,
 * Zoom, WebRTC) and per meeting kind (personal, local, scheduled, join), the active and private
 * meeting state, and starting a meeting.
 */
using System.Windows.Input;
using dalviNo.Models;
using dalviNo.Models.Communication;
using dalviNo.Models.Meetings;

namespace dalviNo.Interfaces
{
    public interface IMeetingService
    {
        Device Device { get; set; }

        ICommand CloseMeetingViewCommand { get; set; }

        MeetingType MeetingType { get; set; }

        bool IsStartMeetingAvailable { get; set; }
        bool IsTeamsAvailable { get; set; }
        bool IsTeamsJoinMeetingAvailable { get; set; }
        bool IsZoomAvailable { get; set; }
        bool IsZoomJoinMeetingAvailable { get; set; }
        bool IsWebRTCAvailable { get; set; }
        bool IsWebRTCJoinMeetingAvailable { get; set; }
        bool IsPersonalMeetingRoomAvailable { get; set; }
        bool IsLocalMeetingRoomAvailable { get; set; }
        bool IsScheduledMeetingsAvailable { get; set; }

        bool IsMeetingActive { get; set; }
        bool IsMeetingPrivate { get; set; }

        /// <summary>
        /// Starting runs asynchronously; meeting defaults to null and controlActiveMeeting to
        /// false.
        /// </summary>
        Task<CommResults> StartMeeting(MeetingType meetingType, Meeting meeting = null, bool controlActiveMeeting = false);

        /// <summary>
        /// Refreshing the meeting state runs synchronously and reports a CommResults.
        /// </summary>
        CommResults UpdateMeetingStateInfos();
    }
}
