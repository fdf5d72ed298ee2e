namespace dalviNo.Models.RallaRen
{
    /// <summary>
    /// Parses the three Zoom flags of the device: Zoom enabled, control through the app enabled and
    /// the local meeting room enabled, one byte each.
    /// </summary>
    public class ZoomSettings : IDataParser
    {
        public bool Enabled { get; set; }

        public bool VAppControlEnabled { get; set; }

        public bool LocalMeetingRoomEnabled { get; set; }

        public bool Parse(byte[] data)
        {
            // Shorter input returns false and leaves the flags unchanged.
            if (data.Length < 3) { return false; }

            // Only the value 1 counts as enabled; any other byte reads as false.
            this.Enabled = data[0] == 1;
            this.VAppControlEnabled = data[1] == 1;
            this.LocalMeetingRoomEnabled = data[2] == 1;

            return true;
        }
    }
}
