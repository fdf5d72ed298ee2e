/*
 * Reads six one-byte flags for a Teams call window: screenshare, mic mute, camera mute, joined,
 * hand raised and attendee list shown. BrowserWindowTypeInfo hands it whatever bytes follow its
 * fixed block.
 */
using System.Diagnostics;

namespace dalviNo.Models.RallaRen.WindowTypes
{
    [DebuggerDisplay("IsJoined={IsJoined, nq}, MicMute={IsAudioMuted, nq}, VideoMute={IsVideoMuted, nq}, IsHandRaised={IsHandRaised, nq}, IsScreenShareActive={IsScreenshareActive, nq} ")]
    public class AdditionalTeamsWindowTypeInfo
    {
        public bool IsScreenshareActive { get; private set; }
        public bool IsAudioMuted { get; private set; }
        public bool IsVideoMuted { get; private set; }
        public bool IsJoined { get; private set; }
        public bool IsHandRaised { get; private set; }
        public bool AreAttendeesShown { get; private set; }

        /// <summary>
        /// With fewer than six bytes it returns false and leaves every property as it was, and
        /// extra bytes are ignored. Only a value of exactly 1 counts as true, so 2 or 0xFF read as
        /// false.
        /// </summary>
        public bool Parse(byte[] data)
        {
            if (data.Length < 6)
            {
                return false;
            }

            IsScreenshareActive = data[0] == 1;
            IsAudioMuted = data[1] == 1;
            IsVideoMuted = data[2] == 1;
            IsJoined = data[3] == 1;
            IsHandRaised = data[4] == 1;
            AreAttendeesShown = data[5] == 1;
            return true;
        }
    }
}
