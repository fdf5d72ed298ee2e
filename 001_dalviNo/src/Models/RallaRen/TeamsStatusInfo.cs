/*
 * Reads a two-byte status in which Enabled is true only when byte 0 is exactly 1. Byte 1 must be a
 * defined TeamsStatus value or Parse returns false, and Enabled has already been set by then.
 */
namespace dalviNo.Models.RallaRen
{
    public class TeamsStatusInfo : IDataParser
    {
        public bool Enabled { get; set; }

        public TeamsStatus Status { get; set; }

        public bool Parse(byte[] data)
        {
            if (data.Length < 2) { return false; }

            this.Enabled = data[0] == 1;

            if (System.Enum.IsDefined(typeof(TeamsStatus), data[1]))
            {
                this.Status = (TeamsStatus)data[1];
            }
            else
            {
                return false;
            }

            return true;
        }
    }
}
