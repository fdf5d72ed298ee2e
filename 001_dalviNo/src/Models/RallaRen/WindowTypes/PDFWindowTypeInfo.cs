/*
 * Reads a PDF window's current page, total pages and zoom level as three consecutive big-endian
 * 32-bit integers.
 */
using System;
using System.Diagnostics;

namespace dalviNo.Models.RallaRen.WindowTypes
{
    [DebuggerDisplay("{CurrentPage, nq}/{TotalPages, nq}")]
    public class PDFWindowTypeInfo : IWindowTypeInfo
    {
        public int CurrentPage { get; private set; }

        public int TotalPages { get; private set; }
        public int ZoomLevel { get; private set; }

        /// <summary>
        /// Needs exactly the 12 bytes of the three values; extra bytes are ignored, and a shorter
        /// array leaves every property unchanged.
        /// </summary>
        public bool Parse(Byte[] data, WindowType windowType, Boolean isWindows3)
        {
            if (data.Length < 12)
            {
                return false;
            }
            CurrentPage = (data[0] << 24) + (data[1] << 16) + (data[2] << 8) + (data[3]);
            TotalPages = (data[4] << 24) + (data[5] << 16) + (data[6] << 8) + (data[7]);
            ZoomLevel = (data[8] << 24) + (data[9] << 16) + (data[10] << 8) + (data[11]);
            return true;
        }
    }
}
