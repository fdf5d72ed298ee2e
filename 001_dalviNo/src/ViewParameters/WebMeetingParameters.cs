/*
 * Adds an invitation URL, empty rather than null by default, to the inherited meeting room fields.
 */
using dalviNo.Models.Meetings;

namespace dalviNo.ViewParameters
{
    public class WebMeetingParameters : MeetingRoomBaseParameters
    {
        public string InvitationUrl = string.Empty;

        public WebMeetingParameters()
        {



        }
    }
}
