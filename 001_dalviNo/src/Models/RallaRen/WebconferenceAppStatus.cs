/*
 * Decodes an application status record: a two-byte big-endian length prefix, then from index 2 an
 * 8-byte big-endian AppId, a restriction flag byte and a two-byte big-endian output value.
 */
using System;

namespace dalviNo.Models.RallaRen
{
    public class WebconferenceAppStatus : IDataParser
    {
        public ulong AppId { get; set; }

        public bool MeetingWindowRestricted { get; set; }

        public ushort MelnotroOutput { get; set; }

        public bool Parse(byte[] data)
        {
            // The fields read reach index 12, so shorter input is rejected outright.
            if (data.Length < 13) { return false; }

            ushort length = (ushort)((data[0] << 8) + data[1]);

            const int dataStartIndex = 2;

            // Also rejects a declared length that runs past the array; a prefix of 00 20 needs 34
            // bytes. An array longer than the declared length is accepted.
            if (data.Length < dataStartIndex + length) { return false; } // Index is out of range

            byte[] appIdBytes = new byte[8];
            Array.Copy(data, dataStartIndex, appIdBytes, 0, appIdBytes.Length);
            this.AppId = ((ulong)data[dataStartIndex + 0] << 56) + ((ulong)data[dataStartIndex + 1] << 48) + ((ulong)data[dataStartIndex + 2] << 40) + ((ulong)data[dataStartIndex + 3] << 32) + ((ulong)data[dataStartIndex + 4] << 24) + ((ulong)data[dataStartIndex + 5] << 16) + ((ulong)data[dataStartIndex + 6] << 8) + data[dataStartIndex + 7];

            // True only when the byte is exactly 1.
            this.MeetingWindowRestricted = data[dataStartIndex + 8] == 1;
            this.MelnotroOutput = (ushort)((data[dataStartIndex + 9] << 8) + data[dataStartIndex + 10]);

            return true;
        }
    }
}
