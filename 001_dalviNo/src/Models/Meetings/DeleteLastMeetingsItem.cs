/*
 * A settings entry built with a null meeting ID, participant name and password.
 */
namespace dalviNo.Models.Meetings
{
    public class DeleteLastMeetingsItem : ZoomMeetingRoomSettings
    {
        #region Construction
        public DeleteLastMeetingsItem() : base(null, null, null) { }
        #endregion
    }
}
