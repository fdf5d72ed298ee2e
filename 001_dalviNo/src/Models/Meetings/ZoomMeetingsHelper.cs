using Newtonsoft.Json;
using System.Collections.ObjectModel;
using dalviNo.Models.CredentialManager;

namespace dalviNo.Models.Meetings
{
    public static class ZoomMeetingsHelper
    {
        #region Constants
        /// <summary>
        /// Credential target name; changing it orphans rooms already stored under the old name.
        /// </summary>
        public static readonly string ZOOM_CREDENTIAL_JOIN_MEETING_ROOM = "com.lorvirio.dalvino.credentials.zoom.joinmeetingroom";
        #endregion

        #region Methods
        /// <summary>
        /// Reads out the stored meeting room login data from disk and returns an <see cref="ObservableCollection{T}"/> with the last meeting rooms, if they exist.
        /// </summary>
        /// <returns>An <see cref="ObservableCollection{T}"/> with the last meeting rooms.</returns>
        public static ObservableCollection<ZoomMeetingRoomSettings> ReadJoinedMeetingRoomCredentials()
        {
            // The JSON list of rooms is kept in the password field of the credential; a missing
            // credential gives null.
            string storedCredentials = CredentialManager.CredentialManager.ReadCredential(ZOOM_CREDENTIAL_JOIN_MEETING_ROOM)?.Password;

            ObservableCollection<ZoomMeetingRoomSettings> lastMeetingRooms;
            if (!string.IsNullOrEmpty(storedCredentials))
            {
                try
                {
                    // Only serialization errors fall back to an empty list; other JSON errors such
                    // as malformed text propagate. A stored literal "null" returns null.
                    lastMeetingRooms = JsonConvert.DeserializeObject<ObservableCollection<ZoomMeetingRoomSettings>>(storedCredentials);
                }
                catch (JsonSerializationException)
                {
                    lastMeetingRooms = new ObservableCollection<ZoomMeetingRoomSettings>();
                }

            } else
            {
                return new ObservableCollection<ZoomMeetingRoomSettings>();
            }

            return lastMeetingRooms;
        }

        /// <summary>
        /// Stores the set of meeting rooms (<see cref="ZoomMeetingRoomSettings"/>) so that the user can be automatically logged in to the last meeting room if possible.
        /// </summary>
        /// <param name="joinedMeetingRooms">An <see cref="ObservableCollection{T}"/> with the last meeting rooms.</param>
        public static void WriteJoinedMeetingRoomCredentials(ObservableCollection<ZoomMeetingRoomSettings> joinedMeetingRooms)
        {
            string setting = JsonConvert.SerializeObject(joinedMeetingRooms);

            // Overwrites the whole stored list with an empty user name, persisted per machine
            // rather than per session.
            CredentialManager.CredentialManager.WriteCredential(ZOOM_CREDENTIAL_JOIN_MEETING_ROOM, string.Empty, setting, null, CredentialPersistence.LocalMachine);
        }
        #endregion
    }
}
