/*
 * Decodes the audio or video detail block of a window from a big-endian layout: a 4-byte duration,
 * a 4-byte position, one speed byte, one looping flag byte, a 2-byte name length and then that
 * many UTF-8 bytes of file name. Parse returns false when the block is too short or the speed byte
 * is not a defined SpeedType; the windowType and isWindows3 arguments are not read.
 */
using System.Diagnostics;

namespace dalviNo.Models.RallaRen
{
    [DebuggerDisplay("{Position, nq}/{Duration, nq} (Speed={Speed, nq}, IsLooping={IsLooping, nq})")]
    public class AudioVideoWindowTypeInfo : IWindowTypeInfo
    {

        #region Properties

        public int Duration { get; private set; }

        public int Position { get; private set; }

        public SpeedType Speed { get; private set; }

        public bool IsLooping { get; private set; }

        public string FileName { get; private set; }

        #endregion

        #region Methods
        
        public bool Parse(byte[] data, WindowType windowType, bool isWindows3)
        {

            if (data.Length < 12)
            {
                return false;
            }

            // Bytes 00 00 01 2C give 300; a first byte of 0x80 or more sets the int sign bit, so
            // the value comes out negative.
            Duration = (data[0] << 24) + (data[1] << 16) + (data[2] << 8) + data[3];
            Position = (data[4] << 24) + (data[5] << 16) + (data[6] << 8) + data[7];
            if (System.Enum.IsDefined(typeof(SpeedType), data[8]))
            {
                Speed = (SpeedType)data[8];
            }
            else
            {
                return false;
            }
            IsLooping = (data[9]) == 1;
            int fileNameLength = (data[10] << 8) + data[11];

            // Duration, Position, Speed and IsLooping are already set when this check fails.
            if (data.Length < 12 + fileNameLength)
            {
                return false;
            }

            byte[] fileName = new byte[fileNameLength];
            System.Array.Copy(data, 12, fileName, 0, fileNameLength);
            FileName = System.Text.Encoding.UTF8.GetString(fileName);

            return true;
        }

        #endregion

    }
}
