using Newtonsoft.Json;

namespace dalviNo.Models.Meetings
{
    /// <summary>
    /// Opt-in serialization means only the marked properties are written to the credential store.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public class ZoomMeetingRoomSettings
    {
        #region Properties
        /// <summary>
        /// The Zoom meeting room ID of the currently active meeting room.
        /// </summary>
        [JsonProperty]
        public string MeetingId { get; }
        /// <summary>
        /// The participant name of the Zoom client in the currently active meeting room.
        /// </summary>
        [JsonProperty]
        public string ParticipantName { get; }
        /// <summary>
        /// The meeting room password of the currently active meeting room.
        /// </summary>
        [JsonProperty]
        public string MeetingRoomPassword { get; }
        #endregion

        #region Construction
        /// <summary>
        /// Json.NET fills the getter-only properties through this constructor by matching parameter
        /// names to property names, so renaming a parameter breaks reading stored rooms.
        /// </summary>
        public ZoomMeetingRoomSettings(string meetingId, string participantName, string meetingRoomPassword)
        {
            MeetingId = meetingId;
            ParticipantName = participantName;
            MeetingRoomPassword = meetingRoomPassword;
        }
        #endregion
    }
}
