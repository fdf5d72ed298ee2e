/*
 * Decodes a 17-byte Zoom status message: status byte, enabled flag, mode byte, 4-byte big-endian
 * client ID, 8-byte big-endian meeting ID, role byte and app-control flag. Each enum byte must be
 * a defined value or Parse returns false, and fields decoded before the failing byte keep their
 * new values. Before any Parse, the initializers give Mode Both, Role None and AppControlEnabled
 * true.
 */
namespace dalviNo.Models.RallaRen
{
    public class ZoomStatusInfo : IDataParser
    {

        #region Properties

        public ZoomStatus Status { get; set; }

        public bool Enabled { get; set; }

        public ZoomMode Mode { get; set; } = ZoomMode.Both;

        public uint ClientId { get; set; }

        public ulong MeetingId { get; set; }

        public ZoomRole Role { get; set; } = ZoomRole.None;

        public bool AppControlEnabled { get; set; } = true;

        #endregion
        #region Methods

        public bool Parse(byte[] data)
        {
            if (data.Length < 17)
            {
                return false;
            }

            if (System.Enum.IsDefined(typeof(ZoomStatus), data[0]))
            {
                Status = (ZoomStatus)data[0];
            }
            else
            {
                return false;
            }

            Enabled = data[1] == 1;

            if (System.Enum.IsDefined(typeof(ZoomMode), data[2]))
            {
                Mode = (ZoomMode)data[2];
            }
            else
            {
                return false;
            }

            // Bytes 00 00 01 00 give 256.
            ClientId = (uint)((data[3] << 24) + (data[4] << 16) + (data[5] << 8) + data[6]);

            // Each byte is widened to ulong before shifting, because shifting an int by 32 or more
            // would wrap the shift count and lose the high bytes.
            MeetingId = (
                ((ulong)data[7] << 56) +
                ((ulong)data[8] << 48) +
                ((ulong)data[9] << 40) +
                ((ulong)data[10] << 32) +
                ((ulong)data[11] << 24) +
                ((ulong)data[12] << 16) +
                ((ulong)data[13] << 8) +
                data[14]);
            
            if (System.Enum.IsDefined(typeof(ZoomRole), data[15]))
            {
                Role = (ZoomRole)data[15];
            }
            else
            {
                return false;
            }
            
            // Bytes past offset 16 are ignored.
            AppControlEnabled = data[16] == 1;

            return true;
        }

        #endregion

    }
}
