/*
 * Decodes an Office document window. It reads big-endian current and total pages and a
 * length-prefixed document name, then a worksheet page count and a length-prefixed worksheet name.
 */
using System;
using System.Diagnostics;
using System.Text;

namespace dalviNo.Models.RallaRen.WindowTypes
{
    [DebuggerDisplay("{DocumentName, nq} ({CurrentPage, nq}/{TotalPages, nq})")]
    public class OfficeWindowTypeInfo : IWindowTypeInfo
    {
        public int CurrentPage { get; private set; }

        public int TotalPages { get; private set; }

        public string DocumentName { get; private set; }

        public int WorksheetPages { get; private set; }

        public string WorksheetName { get; private set; }

        /// <summary>
        /// Offsets after the document name depend on its length: a 5-byte name puts the worksheet
        /// block at 15, which needs at least 21 bytes plus the worksheet name. Properties read
        /// before a failed length check keep their new values.
        /// </summary>
        public bool Parse(Byte[] data, WindowType windowType, Boolean isWindows3)
        {
            if (data.Length < 10)
            {
                return false;
            }

            CurrentPage = (data[0] << 24) + (data[1] << 16) + (data[2] << 8) + (data[3]);
            TotalPages = (data[4] << 24) + (data[5] << 16) + (data[6] << 8) + (data[7]);

            // Document
            int len = (data[8] << 8) + (data[9]);
            int bufferOffset = 10;
            if (data.Length < 10 + len)
            {
                return false;
            }
            byte[] buffer = new byte[len];
            Array.Copy(data, bufferOffset, buffer, 0, len);
            // Only the document name is percent-unescaped; the worksheet name is decoded as plain
            // UTF-8.
            DocumentName = Uri.UnescapeDataString(Encoding.UTF8.GetString(buffer));

            // Worksheet
            bufferOffset += len;
            // Needs the four worksheet-page bytes and the two name-length bytes.
            if (data.Length < bufferOffset + 6)
            {
                return false;
            }
            WorksheetPages = (data[bufferOffset] << 24) + (data[bufferOffset + 1] << 16) + (data[bufferOffset + 2] << 8) + (data[bufferOffset + 3]);
            len = (data[bufferOffset + 4] << 8) + (data[bufferOffset + 5]);
            int bufferBaseIndex = bufferOffset + 6;
            if (data.Length < bufferBaseIndex + len)
            {
                return false;
            }
            buffer = new byte[len];
            Array.Copy(data, bufferBaseIndex, buffer, 0, len);
            WorksheetName = Encoding.UTF8.GetString(buffer);

            return true;
        }
    }
}
