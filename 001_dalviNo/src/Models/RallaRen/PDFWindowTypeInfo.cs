/*
 * Decodes a PDF window's detail block as three 4-byte big-endian integers: current page, total
 * pages and zoom level. Blocks under 12 bytes return false, bytes after offset 11 are ignored, and
 * windowType and isWindows3 are not used.
 */
using System.Diagnostics;

namespace dalviNo.Models.RallaRen
{
    [DebuggerDisplay("{CurrentPage, nq}/{TotalPages, nq}")]
    public class PDFWindowTypeInfo : IWindowTypeInfo
    {

        #region Properties

        public int CurrentPage { get; private set; }

        public int TotalPages { get; private set; }

        public int ZoomLevel { get; private set; }

        #endregion

        #region Methods

        public bool Parse(byte[] data, WindowType windowType, bool isWindows3)
        {

            if (data.Length < 12)
            {
                return false;
            }

            CurrentPage = (data[0] << 24) + (data[1] << 16) + (data[2] << 8) + data[3];
            TotalPages = (data[4] << 24) + (data[5] << 16) + (data[6] << 8) + data[7];
            ZoomLevel = (data[8] << 24) + (data[9] << 16) + (data[10] << 8) + data[11];

            return true;
        }

        #endregion

    }
}
