/*
 * Decodes a webcam window's payload: one content-type byte, a two-byte big-endian length, then
 * that many UTF-8 bytes, URL-unescaped into CameraName.
 */
using System;
using System.Diagnostics;
using System.Text;

namespace dalviNo.Models.RallaRen.WindowTypes
{
    [DebuggerDisplay("{CameraName, nq}, {ContentType, nq}")]
    public class WebcamWindowTypeInfo : IWindowTypeInfo
    {
        public MelnotroContentType ContentType;

        public string CameraName { get; private set; }

        public bool Parse(byte[] data, WindowType windowType, bool isWindows3)
        {
            if (data.Length < 3)
                return false;

            if (Enum.IsDefined(typeof(MelnotroContentType), data[0]))
                ContentType = (MelnotroContentType)data[0];
            else
                return false;

            // Big-endian: bytes 0x01, 0x02 give 256 + 2 = 258.
            var len = data[1] << 8 | data[2];

            // A false return here leaves ContentType already overwritten; trailing bytes beyond
            // the name are ignored.
            if (len + 3 > data.Length)
                return false;

            var raw = new byte[len];
            Array.Copy(data, 3, raw, 0, len);
            CameraName = Uri.UnescapeDataString(Encoding.UTF8.GetString(raw));

            return true;
        }
    }
}
