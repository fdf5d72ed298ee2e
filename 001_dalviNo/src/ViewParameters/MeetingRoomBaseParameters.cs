/*
 * Holds the device, meeting type, join URL and cookies that a meeting room view receives.
 */
using dalviNo.Models;
using dalviNo.Models.Meetings;

namespace dalviNo.ViewParameters
{
    public class MeetingRoomBaseParameters : ClosableViewParameters
    {
        public Device Device;
        public MeetingType MeetingType;
        /// <summary>
        /// Both strings start empty rather than null.
        /// </summary>
        public string MeetingJoinUrl = string.Empty;
        public string Cookies = string.Empty;

        public MeetingRoomBaseParameters()
        {



        }
    }
}
