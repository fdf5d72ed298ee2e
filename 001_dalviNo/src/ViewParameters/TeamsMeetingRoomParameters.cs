/*
 * Adds a meeting title to the inherited meeting room fields; unlike those strings, it starts null.
 */
using dalviNo.Models.Meetings;

namespace dalviNo.ViewParameters
{
    public class TeamsMeetingRoomParameters : MeetingRoomBaseParameters
    {
        public string MeetingTitle;

        public TeamsMeetingRoomParameters()
        {



        }
    }
}
