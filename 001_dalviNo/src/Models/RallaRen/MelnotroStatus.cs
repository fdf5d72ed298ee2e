namespace dalviNo.Models.RallaRen
{
    /// <summary>
    /// Parses the two-byte status of the MELNOTRO class: the id of the meeting window (255 when no
    /// meeting window is open) followed by its restricted flag.
    /// </summary>
    public class MelnotroStatus : IDataParser
    {
        public byte MeetingWindowId { get; set; } = byte.MaxValue;

        public bool MeetingWindowRestricted { get; set; }

        public bool Parse(byte[] data)
        {
            // Shorter input returns false and leaves both properties unchanged.
            if (data.Length < 2) { return false; }

            this.MeetingWindowId = data[0];

            // Only the value 1 counts as restricted.
            this.MeetingWindowRestricted = data[1] == 1;

            return true;
        }
    }
}
