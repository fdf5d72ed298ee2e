/*
 * Navigation parameters carrying only the device for starting a meeting.
 */
using dalviNo.Models;

namespace dalviNo.ViewParameters
{
    public class StartMeetingParameters : ClosableViewParameters
    {
        public Device Device;
    }
}
