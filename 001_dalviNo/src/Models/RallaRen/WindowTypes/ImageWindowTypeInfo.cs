/*
 * Decodes an image window's state: big-endian current and total page counts, followed by a
 * length-prefixed, percent-escaped UTF-8 file name.
 */
using System;
using System.Diagnostics;
using System.Text;

namespace dalviNo.Models.RallaRen.WindowTypes
{
    [DebuggerDisplay("{FileName, nq} ({CurrentPage, nq}/{TotalPages, nq})")]
    public class ImageWindowTypeInfo : IWindowTypeInfo
    {
        public int CurrentPage { get; private set; }

        public int TotalPages { get; private set; }

        public string FileName { get; private set; }

        /// <summary>
        /// Layout is bytes 0-3 current page, 4-7 total pages, 8-9 name length, then the name, so a
        /// 4-byte name needs 14 bytes. When the name does not fit, the page counts have already
        /// been set before false is returned.
        /// </summary>
        public bool Parse(Byte[] data, WindowType windowType, Boolean isWindows3)
        {
            if (data.Length < 10)
            {
                return false;
            }
            CurrentPage = (data[0] << 24) + (data[1] << 16) + (data[2] << 8) + (data[3]);
            TotalPages = (data[4] << 24) + (data[5] << 16) + (data[6] << 8) + (data[7]);

            int len = (data[8] << 8) + (data[9]);
            if (data.Length < 10 + len)
            {
                return false;
            }
            byte[] buffer = new byte[len];
            Array.Copy(data, 10, buffer, 0, len);
            FileName = Uri.UnescapeDataString(Encoding.UTF8.GetString(buffer));
            return true;
        }
    }
}
