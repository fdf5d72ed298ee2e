/*
 * Navigation parameters carrying one WebRTCServiceEntry in the Service field.
 */
using dalviNo.Models.Meetings;

namespace dalviNo.ViewParameters
{
    public class StartWebRTCMeetingParameters : ClosableViewParameters
    {
        public WebRTCServiceEntry Service;
    }
}
