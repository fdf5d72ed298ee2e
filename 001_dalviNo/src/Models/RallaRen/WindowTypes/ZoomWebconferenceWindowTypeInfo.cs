/*
 * Decodes a Zoom web-conference window's payload into flags and a role: bytes 0–2 and 4 are flags,
 * true only when exactly 1, and byte 3 must be a defined role value.
 */
using System;
using System.Diagnostics;

namespace dalviNo.Models.RallaRen.WindowTypes
{
    [DebuggerDisplay("{Role, nq}, MicMute={IsAudioMuted, nq}, VideoMute={IsVideoMuted, nq}, IsScreenShareActive={IsScreenshareActive, nq}")]
    public class ZoomWebconferenceWindowTypeInfo : IWindowTypeInfo
    {
        public bool IsAudioMuted { get; private set;  }

        public bool IsVideoMuted { get; private set; }

        public bool IsScreenshareActive { get; private set; }

        public ZoomWebconferenceRole Role { get; private set; }

        public bool AreAudioAttendeesMuted { get; private set; }

        public bool Parse(byte[] data, WindowType windowType, bool isWindows3)
        {
            // Bytes past the fifth are ignored.
            if (data.Length < 5)
                return false;

            IsAudioMuted = data[0] == 1;
            IsVideoMuted = data[1] == 1;

            IsScreenshareActive = data[2] == 1;

            // An undefined role returns false, yet the three flags set above keep their new
            // values.
            if (Enum.IsDefined(typeof(ZoomWebconferenceRole), data[3]))
                Role = (ZoomWebconferenceRole)data[3];
            else
                return false;

            AreAudioAttendeesMuted = data[4] == 1;
            return true;
        }
    }
}
