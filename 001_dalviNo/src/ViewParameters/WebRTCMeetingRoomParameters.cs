/*
 * Adds a settable URL property, null by default, to the inherited meeting room fields.
 */
using Prism.Mvvm;

namespace dalviNo.ViewParameters
{
    public class WebRTCMeetingRoomParameters : MeetingRoomBaseParameters
    {
        public string Url { get; set; }

        public WebRTCMeetingRoomParameters()
        {



        }
    }
}
