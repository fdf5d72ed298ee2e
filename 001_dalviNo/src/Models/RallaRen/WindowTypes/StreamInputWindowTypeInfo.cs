/*
 * Decodes a stream input window: a content type byte checked against MelnotroContentType, then a
 * length-prefixed, percent-escaped UTF-8 stream name.
 */
using System;
using System.Diagnostics;
using System.Text;

namespace dalviNo.Models.RallaRen.WindowTypes
{
    [DebuggerDisplay("{StreamName, nq}, {ContentType, nq}")]
    public class StreamInputWindowTypeInfo : IWindowTypeInfo
    {
        public string StreamName { get; private set; }
        public MelnotroContentType ContentType;

        /// <summary>
        /// An undefined content type returns false before the name is read, while a short name
        /// returns false after ContentType is already set. A name length of 00 07 needs 10 bytes.
        /// </summary>
        public bool Parse(byte[] data, WindowType windowType, bool isWindows3)
        {
            if (data.Length < 3)
            {
                return false;
            }
            if (Enum.IsDefined(typeof(MelnotroContentType), data[0]))
            {
                ContentType = (MelnotroContentType)data[0];
            }
            else
            {
                return false;
            }

            int len = (data[1] << 8) + (data[2]);
            if (data.Length < 3 + len)
            {
                return false;
            }
            byte[] buffer = new byte[len];
            Array.Copy(data, 3, buffer, 0, len);
            StreamName = Uri.UnescapeDataString(Encoding.UTF8.GetString(buffer));
            return true;
        }
    }
}
