/*
 * Kinds of meeting, with None as the default zero value.
 */
namespace dalviNo.Models.Meetings;

public enum MeetingSubType
{
    None,
    PersonalMeetingRoom,
    LocalMeetingRoom,
    ScheduledMeeting,
    JoinMeeting
}
