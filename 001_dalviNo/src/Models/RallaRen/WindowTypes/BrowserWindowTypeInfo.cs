/*
 * Decodes the state of a browser-based window: a length-prefixed ASCII URL, a length-prefixed
 * UTF-8 title, a fixed 31-byte block of flags and big-endian integers, and an optional tail. The
 * tail is read as one screenshare byte when isWindows3 is set. Otherwise it is handed to
 * AdditionalTeamsWindowTypeInfo for Teams and restricted windows. MelnotroWindows and
 * ContentsPerOutput create this class for many browser-style window types and call Parse with that
 * window's info bytes.
 */
using NLog;
using System;
using System.Diagnostics;
using System.Text;

namespace dalviNo.Models.RallaRen.WindowTypes
{
    [DebuggerDisplay("{Title, nq}, {Url, nq} (Teams: {AdditionalTeamsInfo, nq})")]
    public class BrowserWindowTypeInfo : IWindowTypeInfo
    {
        /// <summary>
        /// Shared by all instances and used here only to report a URL that Uri cannot parse.
        /// </summary>
        public static readonly Logger m_logger = LogManager.GetCurrentClassLogger();

        public Uri Url { get; private set; }

        public string Title { get; private set; }

        public bool InputType { get; private set; }

        public bool IsPDFViewerActive { get; private set; }

        public int PDFCurrentPage { get; private set; }

        public int PDFTotalPages { get; private set; }

        public bool IsBusy { get; private set; }
        public int PasswordFieldTop { get; private set; }
        public int PasswordFieldBottom { get; private set; }
        public int PasswordFieldLeft { get; private set; }
        public int PasswordFieldRight { get; private set; }

        /// <summary>
        /// All four edges count as known only when each is non-zero, so a field with any edge at
        /// coordinate 0 reports as unavailable.
        /// </summary>
        public bool IsPasswordFieldAvailable
        {
            get
            {
                return (PasswordFieldTop != 0 && PasswordFieldBottom != 0 && PasswordFieldLeft != 0 && PasswordFieldRight != 0);
            }
        }

        public int ZoomLevel { get; private set; }
        public bool IsScreenshareActive { get; private set; }
        public AdditionalTeamsWindowTypeInfo AdditionalTeamsInfo { get; private set; }

        /// <summary>
        /// Properties are set as each section is read, so a false return can leave the URL, title
        /// or flags from this call in place.
        /// </summary>
        public bool Parse(Byte[] data, WindowType windowType, Boolean isWindows3)
        {
            if (data.Length < 2)
            {
                return false;
            }
            int len = (data[0] << 8) + (data[1]);
            // Requires room for the URL plus the two title-length bytes after it; for example, len
            // 10 needs 14 bytes.
            if (data.Length < 4 + len)
            {
                return false;
            }
            byte[] buffer = new byte[len];
            Array.Copy(data, 2, buffer, 0, len);

            string stringUrl = Encoding.ASCII.GetString(buffer);
            try
            {
                // An empty URL becomes about:blank, and a malformed one is logged and replaced the
                // same way, so the parse carries on instead of failing.
                Url = (string.IsNullOrEmpty(stringUrl)) ? new Uri("about:blank") : new Uri(stringUrl);
            }
            catch (UriFormatException)
            {
                m_logger.Warn($"{nameof(BrowserWindowTypeInfo)}.{nameof(Parse)}: UriFormatException: URL: {stringUrl} Data: {BitConverter.ToString(buffer)} -> Continue with 'about:blank'");
                Url = new Uri("about:blank");
            }

            // The title length sits right after the URL, at offsets 2+len and 3+len, which the
            // earlier length check guarantees exist.
            int titleLength = (data[2 + len] << 8) + (data[3 + len]);
            int bufferBaseIndex = 4 + len;
            len = titleLength;
            if (data.Length < bufferBaseIndex + len)
            {
                return false;
            }
            buffer = new byte[len];
            Array.Copy(data, bufferBaseIndex, buffer, 0, len);
            Title = Encoding.UTF8.GetString(buffer);

            bufferBaseIndex += len;
            // The fixed block is 31 bytes: input flag, PDF flag, 4-byte page, 4-byte total, busy
            // flag, four 4-byte password field edges and a 4-byte zoom.
            if (data.Length < (bufferBaseIndex + 31))
            {
                return false;
            }
            InputType = (data[bufferBaseIndex] == 1) ? true : false;
            IsPDFViewerActive = (data[bufferBaseIndex + 1] == 1) ? true : false;
            PDFCurrentPage = (data[bufferBaseIndex + 2] << 24) + (data[bufferBaseIndex + 3] << 16) + (data[bufferBaseIndex + 4] << 8) + (data[bufferBaseIndex + 5]);
            PDFTotalPages = (data[bufferBaseIndex + 6] << 24) + (data[bufferBaseIndex + 7] << 16) + (data[bufferBaseIndex + 8] << 8) + (data[bufferBaseIndex + 9]);
            IsBusy = (data[bufferBaseIndex + 10] == 1) ? true : false;
            PasswordFieldTop = (data[bufferBaseIndex + 11] << 24) + (data[bufferBaseIndex + 12] << 16) + (data[bufferBaseIndex + 13] << 8) + (data[bufferBaseIndex + 14]);
            PasswordFieldBottom = (data[bufferBaseIndex + 15] << 24) + (data[bufferBaseIndex + 16] << 16) + (data[bufferBaseIndex + 17] << 8) + (data[bufferBaseIndex + 18]);
            PasswordFieldLeft = (data[bufferBaseIndex + 19] << 24) + (data[bufferBaseIndex + 20] << 16) + (data[bufferBaseIndex + 21] << 8) + (data[bufferBaseIndex + 22]);
            PasswordFieldRight = (data[bufferBaseIndex + 23] << 24) + (data[bufferBaseIndex + 24] << 16) + (data[bufferBaseIndex + 25] << 8) + (data[bufferBaseIndex + 26]);
            ZoomLevel = (data[bufferBaseIndex + 27] << 24) + (data[bufferBaseIndex + 28] << 16) + (data[bufferBaseIndex + 29] << 8) + (data[bufferBaseIndex + 30]);

            bufferBaseIndex += 31;
            int remainingSize = data.Length - bufferBaseIndex;
            // With nothing after the fixed block, IsScreenshareActive stays false and
            // AdditionalTeamsInfo stays null.
            if (remainingSize > 0)
            {
                // isWindows3 takes priority: only the single screenshare byte is read and the
                // Teams block is never parsed, whatever the window type.
                if (isWindows3)
                {
                    IsScreenshareActive = (data[bufferBaseIndex] == 1);
                }
                else if (windowType == WindowType.Office365Teams || windowType == WindowType.Restricted)
                {
                    AdditionalTeamsWindowTypeInfo info = new AdditionalTeamsWindowTypeInfo();
                    buffer = new byte[remainingSize];
                    Array.Copy(data, bufferBaseIndex, buffer, 0, remainingSize);
                    // A Teams tail shorter than six bytes fails the whole parse, while for other
                    // window types any tail is ignored.
                    if (!info.Parse(buffer))
                    {
                        return false;
                    }
                    AdditionalTeamsInfo = info;
                }
            }

            return true;
        }
    }
}
