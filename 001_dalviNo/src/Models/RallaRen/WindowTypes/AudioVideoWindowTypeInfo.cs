/*
 * Decodes the playback state of an audio or video window. It reads a big-endian duration and
 * position, a speed enum byte, a loop flag and a length-prefixed, percent-escaped UTF-8 file name.
 */
using System;
using System.Diagnostics;
using System.Text;

namespace dalviNo.Models.RallaRen.WindowTypes
{
    [DebuggerDisplayAttribute("{Position, nq}/{Duration, nq} (Speed={Speed, nq}, IsLooping={IsLooping, nq})")]
    public class AudioVideoWindowTypeInfo : IWindowTypeInfo
    {
        public int Duration { get; private set; }

        public int Position { get; private set; }

        public SpeedType Speed { get; private set; }

        public bool IsLooping { get; private set; }

        public string FileName { get; private set; }

        /// <summary>
        /// Layout is bytes 0-3 duration, 4-7 position, 8 speed, 9 loop, 10-11 name length, then the
        /// name, so a length of 00 05 needs at least 17 bytes. A speed byte that SpeedType does not
        /// define fails the parse after duration and position have already been set.
        /// </summary>
        public bool Parse(Byte[] data, WindowType windowType, Boolean isWindows3)
        {
            if (data.Length < 12)
            {
                return false;
            }
            Duration = (data[0] << 24) + (data[1] << 16) + (data[2] << 8) + (data[3]);
            Position = (data[4] << 24) + (data[5] << 16) + (data[6] << 8) + (data[7]);
            if (Enum.IsDefined(typeof(SpeedType), data[8]))
            {
                Speed = (SpeedType)data[8];
            }
            else
            {
                return false;
            }
            IsLooping = (data[9] == 1) ? true : false;

            int len = (data[10] << 8) + (data[11]);
            if (data.Length < 12 + len)
            {
                return false;
            }
            byte[] buffer = new byte[len];
            Array.Copy(data, 12, buffer, 0, len);
            FileName = Uri.UnescapeDataString(Encoding.UTF8.GetString(buffer));
            return true;
        }
    }
}
