/*
 * Navigation parameters for a meeting view: device, meeting type, join URL, cookies and invitation
 * URL, each string defaulting to empty.
 */
using dalviNo.Models;
using dalviNo.Models.Meetings;

namespace dalviNo.ViewParameters
{
    public class MeetingParameters : ClosableViewParameters
    {
        public Device Device;
        public string MeetingJoinUrl = string.Empty;
        public MeetingType MeetingType;
        public string Cookies = string.Empty;
        public string InvitationUrl = string.Empty;
    }
}
