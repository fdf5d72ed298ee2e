/*
 * Reads a stream's display name as a 2-byte big-endian length followed by that many UTF-8 bytes.
 */
using System;
using System.Diagnostics;
using System.Text;

namespace dalviNo.Models.RallaRen.WindowTypes
{
    [DebuggerDisplay("{Name, nq}")]
    public class StreamWindowTypeInfo : IWindowTypeInfo
    {
        public String Name { get; private set; }

        /// <summary>
        /// A length of 0 succeeds with an empty Name, and trailing bytes past the name are ignored.
        /// </summary>
        public Boolean Parse(Byte[] data, WindowType windowType, Boolean isWindows3)
        {
            if (data.Length < 2)
            {
                return false;
            }
            int len = (data[0] << 8) + (data[1]);
            if (data.Length < 2 + len)
            {
                return false;
            }
            byte[] buffer = new byte[len];
            Array.Copy(data, 2, buffer, 0, len);
            Name = Encoding.UTF8.GetString(buffer);
            return true;
        }
    }
}
