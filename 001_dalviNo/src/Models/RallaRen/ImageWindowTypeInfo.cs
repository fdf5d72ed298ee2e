/*
 * Decodes an image window's detail block: a 4-byte big-endian current page, 4-byte total pages, a
 * 2-byte name length and then the UTF-8 file name. Returns false if the block is shorter than the
 * 10-byte header or than the header plus the name length; windowType and isWindows3 are ignored.
 */
using System.Diagnostics;

namespace dalviNo.Models.RallaRen
{
    [DebuggerDisplay("{FileName, nq} ({CurrentPage, nq}/{TotalPages, nq})")]
    public class ImageWindowTypeInfo : IWindowTypeInfo
    {

        #region Properties

        public int CurrentPage { get; private set; }

        public int TotalPages { get; private set; }

        public string FileName { get; private set; }

        #endregion

        #region Methods

        public bool Parse(byte[] data, WindowType windowType, bool isWindows3)
        {

            if (data.Length < 10)
            {
                return false;
            }

            CurrentPage = (data[0] << 24) + (data[1] << 16) + (data[2] << 8) + data[3];
            TotalPages = (data[4] << 24) + (data[5] << 16) + (data[6] << 8) + data[7];
            // Bytes 00 05 at offsets 8 and 9 mean a 5-byte name read from offset 10.
            int fileNameLength = (data[8] << 8) + data[9];
            
            if (data.Length < 10 + fileNameLength)
            {
                return false;
            }

            byte[] fileName = new byte[fileNameLength];
            System.Array.Copy(data, 10, fileName, 0, fileNameLength);
            FileName = System.Text.Encoding.UTF8.GetString(fileName);

            return true;
        }

        #endregion

    }
}
