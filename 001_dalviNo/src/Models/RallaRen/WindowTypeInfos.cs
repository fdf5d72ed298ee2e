/*
 * Decodes byte payloads describing windows and their content into typed objects whose properties
 * have private setters. Every multi-byte integer is read big-endian, and each string is preceded
 * by a 16-bit length. The IWindowTypeInfo parsers return false when the payload is too short or a
 * field is invalid, and fields read before that point keep their new values. BrowserWindowTypeInfo
 * hands trailing bytes to AdditionalTeamsWindowTypeInfo for Teams and restricted windows, while
 * PreviewWindow reads a size header followed by an embedded image.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;

namespace dalviNo.Models.RallaRen
{
    public class PreviewWindow : IDataParser
    {
        public int Height { get; private set; }
        public int Width { get; private set; }
        public Bitmap Image { get; private set; }

        /// <summary>
        /// Layout: height (2 bytes), width (2), image length (4), then the encoded image. Example:
        /// header 00 10 00 20 00 00 01 00 gives height 16, width 32 and a 256-byte image, so data
        /// needs at least 264 bytes. The method never returns false; a truncated image leaves Image
        /// unchanged, and a header shorter than 8 bytes leaves every property unchanged.
        /// </summary>
        public bool Parse(byte[] data)
        {
            if (data.Length >= 8)
            {
                Height = (data[0] << 8) + data[1];
                Width = (data[2] << 8) + data[3];
                int imageLength = (data[4] << 24) + (data[5] << 16) + (data[6] << 8) + data[7];
                int start = 8;
                if (start + imageLength <= data.Length)
                {
                    var imageData = new byte[imageLength];
                    Array.Copy(data, start, imageData, 0, imageLength);
                    using (var memoryStream = new MemoryStream(imageData))
                    using (var decodedImage = new Bitmap(memoryStream))
                    {
                        // Copying into a new Bitmap detaches the result from the memory stream,
                        // which GDI+ needs open for the life of a stream-backed Bitmap and which
                        // is disposed on leaving the using block.
                        Image = new Bitmap(decodedImage);
                    }
                }
            }
            return true;
        }
    }

    [DebuggerDisplay("{Name, nq}")]
    public class StreamWindowTypeInfo : IWindowTypeInfo
    {
        public string Name { get; private set; }

        /// <summary>
        /// Layout: 2-byte name length, then that many UTF-8 bytes, with anything after the name
        /// ignored. Example: 00 05 followed by five bytes needs at least 7 bytes in total.
        /// </summary>
        public bool Parse(byte[] data, WindowType windowType, bool isWindows3)
        {
            if (data.Length < 2)
            {
                return false;
            }
            int nameLength = ((int)data[0] << 8) | (int)data[1];
            if (data.Length < 2 + nameLength)
            {
                return false;
            }
            var nameData = new byte[nameLength];
            Array.Copy(data, 2, nameData, 0, nameLength);
            Name = System.Text.Encoding.UTF8.GetString(nameData);
            return true;
        }
    }

    [DebuggerDisplay("IsJoined={IsJoined, nq}, MicMute={IsAudioMuted, nq}, VideoMute={IsVideoMuted, nq}, IsHandRaised={IsHandRaised, nq}, IsScreenShareActive={IsScreenshareActive, nq} ")]
    public class AdditionalTeamsWindowTypeInfo
    {
        public bool IsScreenshareActive { get; private set; }
        public bool IsAudioMuted { get; private set; }
        public bool IsVideoMuted { get; private set; }
        public bool IsJoined { get; private set; }
        public bool IsHandRaised { get; private set; }
        public bool AreAttendeesShown { get; private set; }

        /// <summary>
        /// Six flag bytes in order: screen share, audio mute, video mute, joined, hand raised,
        /// attendees shown. Only the exact value 0x01 counts as true, and bytes past the sixth are
        /// ignored.
        /// </summary>
        public bool Parse(byte[] data)
        {
            if (data.Length < 6)
            {
                return false;
            }

            IsScreenshareActive = data[0] == 0x01;
            IsAudioMuted = data[1] == 0x01;
            IsVideoMuted = data[2] == 0x01;
            IsJoined = data[3] == 0x01;
            IsHandRaised = data[4] == 0x01;
            AreAttendeesShown = data[5] == 0x01;
            return true;
        }
    }

    [DebuggerDisplay("{Title, nq}, {Url, nq} (Teams: {AdditionalTeamsInfo, nq})")]
    public class BrowserWindowTypeInfo : IWindowTypeInfo
    {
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
        /// All four edges must be non-zero, so a field whose rectangle has 0 on any side reports as
        /// unavailable.
        /// </summary>
        public bool IsPasswordFieldAvailable => (PasswordFieldTop != 0) && (PasswordFieldBottom != 0) && (PasswordFieldLeft != 0) && (PasswordFieldRight != 0);
        public int ZoomLevel { get; private set; }
        public bool IsScreenshareActive { get; private set; }
        public AdditionalTeamsWindowTypeInfo AdditionalTeamsInfo { get; private set; }

        /// <summary>
        /// Layout: 2-byte URL length and ASCII URL, 2-byte title length and UTF-8 title, a fixed
        /// 31-byte block, then optional trailing bytes. Example: a 10-byte URL and a 4-byte title
        /// put the title at 14 and the block at 18, require at least 49 bytes, and start any
        /// trailer at 49.
        /// </summary>
        public bool Parse(byte[] data, WindowType windowType, bool isWindows3)
        {
            if (data.Length < 2)
            {
                return false;
            }
            int urlLength = ((int)data[0] << 8) | (int)data[1];
            int urlStart = 2;
            if (data.Length < urlStart + urlLength)
            {
                return false;
            }
            var urlData = new byte[urlLength];
            Array.Copy(data, urlStart, urlData, 0, urlLength);
            string urlString = System.Text.Encoding.ASCII.GetString(urlData);
            try
            {
                // An empty URL becomes about:blank; text that Uri rejects fails the whole parse
                // before anything else is set.
                Url = !String.IsNullOrEmpty(urlString) ? new Uri(urlString) : new Uri("about:blank");
            }
            catch (UriFormatException)
            {
                return false;
            }
            int titleLength = ((int)data[urlStart + urlLength] << 8) | (int)data[urlStart + urlLength + 1];
            int titleStart = urlStart + urlLength + 2;
            if (data.Length < titleStart + titleLength)
            {
                return false;
            }
            urlData = new byte[titleLength];
            Array.Copy(data, titleStart, urlData, 0, titleLength);
            Title = System.Text.Encoding.UTF8.GetString(urlData);
            int metaDataStart = titleStart + titleLength;
            // Block offsets: 0 input type, 1 PDF viewer flag, 2-5 current page, 6-9 total pages,
            // 10 busy flag, 11-26 password field top, bottom, left and right, 27-30 zoom level.
            if (data.Length < metaDataStart + 31)
            {
                return false;
            }
            InputType = data[metaDataStart] == 1;
            IsPDFViewerActive = data[metaDataStart + 1] == 0x01;
            PDFCurrentPage = ((int)data[metaDataStart + 2] << 24) | ((int)data[metaDataStart + 3] << 16) | ((int)data[metaDataStart + 4] << 8) | (int)data[metaDataStart + 5];
            PDFTotalPages = ((int)data[metaDataStart + 6] << 24) | ((int)data[metaDataStart + 7] << 16) | ((int)data[metaDataStart + 8] << 8) | (int)data[metaDataStart + 9];
            IsBusy = data[metaDataStart + 10] == 0x01;
            PasswordFieldTop = ((int)data[metaDataStart + 11] << 24) | ((int)data[metaDataStart + 12] << 16) | ((int)data[metaDataStart + 13] << 8) | (int)data[metaDataStart + 14];
            PasswordFieldBottom = ((int)data[metaDataStart + 15] << 24) | ((int)data[metaDataStart + 16] << 16) | ((int)data[metaDataStart + 17] << 8) | (int)data[metaDataStart + 18];
            PasswordFieldLeft = ((int)data[metaDataStart + 19] << 24) | ((int)data[metaDataStart + 20] << 16) | ((int)data[metaDataStart + 21] << 8) | (int)data[metaDataStart + 22];
            PasswordFieldRight = ((int)data[metaDataStart + 23] << 24) | ((int)data[metaDataStart + 24] << 16) | ((int)data[metaDataStart + 25] << 8) | (int)data[metaDataStart + 26];
            ZoomLevel = ((int)data[metaDataStart + 27] << 24) | ((int)data[metaDataStart + 28] << 16) | ((int)data[metaDataStart + 29] << 8) | (int)data[metaDataStart + 30];
            int offset = metaDataStart + 31;
            int remainingBytesLength = data.Length - offset;
            // With isWindows3 only the first trailing byte is read, as the screen-share flag, and
            // this takes precedence over the window type. Otherwise Teams and restricted windows
            // pass the whole trailer to AdditionalTeamsWindowTypeInfo, where fewer than six bytes
            // fails the parse. Other window types ignore the trailer, and without one
            // AdditionalTeamsInfo keeps its earlier value.
            if (remainingBytesLength > 0)
            {
                if (isWindows3)
                {
                    IsScreenshareActive = data[offset] == 0x01;
                }
                else if ((windowType == WindowType.Office365Teams) || (windowType == WindowType.Restricted))
                {
                    var teamsInfo = new AdditionalTeamsWindowTypeInfo();
                    var additionalTeamsData = new byte[remainingBytesLength];
                    Array.Copy(data, offset, additionalTeamsData, 0, remainingBytesLength);
                    if (!teamsInfo.Parse(additionalTeamsData)) return false;
                    AdditionalTeamsInfo = teamsInfo;
                }
            }
            return true;
        }
    }

    [DebuggerDisplay("{InputName, nq}, {Index, nq}")]
    public class VisualizerAndHDMIWindowTypeInfo : IWindowTypeInfo
    {
        public int Index { get; private set; }
        public string InputName { get; private set; }

        /// <summary>
        /// Layout: 4-byte index, 2-byte name length, UTF-8 input name. Example: 00 00 00 02 00 04
        /// plus four bytes gives Index 2 and needs at least 10 bytes.
        /// </summary>
        public bool Parse(byte[] data, WindowType windowType, bool isWindows3)
        {
            if (data.Length < 6)
            {
                return false;
            }
            Index = ((int)data[0] << 24) | ((int)data[1] << 16) | ((int)data[2] << 8) | (int)data[3];
            int inputNameLength = ((int)data[4] << 8) | (int)data[5];
            if (data.Length < 6 + inputNameLength)
            {
                return false;
            }
            var inputNameData = new byte[inputNameLength];
            Array.Copy(data, 6, inputNameData, 0, inputNameLength);
            InputName = System.Text.Encoding.UTF8.GetString(inputNameData);
            return true;
        }
    }

    [DebuggerDisplay("{DocumentName, nq} ({CurrentPage, nq}/{TotalPages, nq})")]
    public class OfficeWindowTypeInfo : IWindowTypeInfo
    {
        public int CurrentPage { get; private set; }
        public int TotalPages { get; private set; }
        public string DocumentName { get; private set; }
        public int WorksheetPages { get; private set; }
        public string WorksheetName { get; private set; }

        /// <summary>
        /// Layout: 4-byte current page, 4-byte total pages, 2-byte length and UTF-8 document name,
        /// then 4-byte worksheet pages, 2-byte length and UTF-8 worksheet name. Example: a 3-byte
        /// document name ends at offset 13, so the worksheet fields start at 13 and the worksheet
        /// name at 19.
        /// </summary>
        public bool Parse(byte[] data, WindowType windowType, bool isWindows3)
        {
            if (data.Length < 10)
            {
                return false;
            }
            CurrentPage = ((int)data[0] << 24) | ((int)data[1] << 16) | ((int)data[2] << 8) | (int)data[3];
            TotalPages = ((int)data[4] << 24) | ((int)data[5] << 16) | ((int)data[6] << 8) | (int)data[7];
            int documentNameLength = ((int)data[8] << 8) | (int)data[9];
            int stringStart = 10;
            if (data.Length < 10 + documentNameLength)
            {
                return false;
            }
            var documentNameData = new byte[documentNameLength];
            Array.Copy(data, stringStart, documentNameData, 0, documentNameLength);
            DocumentName = System.Text.Encoding.UTF8.GetString(documentNameData);
            int metaDataStart = stringStart + documentNameLength;
            if (data.Length < metaDataStart + 6)
            {
                return false;
            }
            WorksheetPages = ((int)data[metaDataStart] << 24) | ((int)data[metaDataStart + 1] << 16) | ((int)data[metaDataStart + 2] << 8) | (int)data[metaDataStart + 3];
            int worksheetNameLength = ((int)data[metaDataStart + 4] << 8) | (int)data[metaDataStart + 5];
            int worksheetNameStart = metaDataStart + 6;
            if (data.Length < worksheetNameStart + worksheetNameLength)
            {
                return false;
            }
            documentNameData = new byte[worksheetNameLength];
            Array.Copy(data, worksheetNameStart, documentNameData, 0, worksheetNameLength);
            WorksheetName = System.Text.Encoding.UTF8.GetString(documentNameData);
            return true;
        }
    }

    [DebuggerDisplay("{Role, nq}, MicMute={IsAudioMuted, nq}, VideoMute={IsVideoMuted, nq}, IsScreenShareActive={IsScreenshareActive, nq}")]
    public class ZoomWebconferenceWindowTypeInfo : IWindowTypeInfo
    {
        public bool IsAudioMuted { get; private set; }
        public bool IsVideoMuted { get; private set; }
        public bool IsScreenshareActive { get; private set; }
        public ZoomWebconferenceRole Role { get; private set; }
        public bool AreAudioAttendeesMuted { get; private set; }

        /// <summary>
        /// Five bytes: audio mute, video mute, screen share, role and attendees' audio mute. A role
        /// byte that is not a defined ZoomWebconferenceRole value fails the parse after the first
        /// three flags have already been updated.
        /// </summary>
        public bool Parse(byte[] data, WindowType windowType, bool isWindows3)
        {
            if (data.Length < 5)
            {
                return false;
            }
            IsAudioMuted = data[0] == 0x01;
            IsVideoMuted = data[1] == 0x01;
            IsScreenshareActive = data[2] == 0x01;
            if (Enum.IsDefined(typeof(ZoomWebconferenceRole), data[3]))
            {
                Role = (ZoomWebconferenceRole)data[3];
            }
            else
            {
                return false;
            }
            AreAudioAttendeesMuted = data[4] == 0x01;
            return true;
        }
    }
}
