/*
 * Parses a message that describes four window slots into MelnotroWindow objects appended to
 * Windows. The message starts with a 2-byte reference width and height, followed by four records.
 * Each record has a length byte, at least 15 bytes of window fields, a 2-byte info length and an
 * info block decoded by a parser chosen from the window type. A record length of 16 marks a layout
 * with an extra restriction byte, and that flag is passed to the info parser as isWindows3,
 * changing how browser tails and Zoom windows are read. A malformed slot aborts with false, and
 * slots already added are kept.
 */
using System;
using System.Collections.Generic;

namespace dalviNo.Models.RallaRen.WindowTypes
{
    public class MelnotroWindows : IDataParser
    {
        public List<MelnotroWindow> Windows { get; } = new List<MelnotroWindow>();

        public ushort ReferenceWidth { get; private set; }

        public ushort ReferenceHeight { get; private set; }

        public bool Parse(byte[] data)
        {
            // This minimum is only a first gate, and every slot's reads are checked again below.
            if (data.Length < 26)
            {
                return false;
            }
            ReferenceWidth = (ushort)((data[0] << 8) + (data[1]));
            ReferenceHeight = (ushort)((data[2] << 8) + (data[3]));

            int index = 4;

            // The slot count is fixed, not read from the data.
            byte numberOfWindowObjects = 4;
            for (byte idx = 0; idx < numberOfWindowObjects; idx++)
            {
                if (index >= data.Length)
                {
                    return false;
                }
                int contentLength = data[index];
                // A length of exactly 16 means a restriction byte sits at offset 15. Longer
                // lengths are accepted, but their extra bytes are skipped and the record is read
                // like the 15-byte layout.
                bool hasWindowRestrictedInfo = (contentLength == 16);
                int startIndex = index + 1;

                // Records shorter than 15 bytes cannot hold the fields read below.
                if ((contentLength < 15) || (data.Length < startIndex + contentLength))
                {
                    return false;
                }
                WindowType windowType;
                // Unknown window types become None, which selects no info parser, but the slot is
                // still added.
                if (Enum.IsDefined(typeof(WindowType), data[startIndex]))
                {
                    windowType = (WindowType)data[startIndex];
                }
                else
                {
                    windowType = WindowType.None;
                }
                bool isFullscreen = (data[startIndex + 1] == 1) ? true : false;
                ushort x = (ushort)((data[startIndex + 2] << 8) + (data[startIndex + 3]));
                ushort y = (ushort)((data[startIndex + 4] << 8) + (data[startIndex + 5]));
                ushort width = (ushort)((data[startIndex + 6] << 8) + (data[startIndex + 7]));
                ushort height = (ushort)((data[startIndex + 8] << 8) + (data[startIndex + 9]));
                bool isMuted = (data[startIndex + 10] == 1) ? true : false;
                byte volume = data[startIndex + 11];
                bool isAuxOnSecondOutput = (data[startIndex + 12] == 1) ? true : false;
                bool isTransparentWindowForRecording = (data[startIndex + 13] == 1) ? true : false;
                bool isSharedOverWebRTC = (data[startIndex + 14] == 1) ? true : false;
                // For example, a 15-byte record of type Restricted yields true, while a 16-byte
                // record uses its last byte whatever the type.
                bool isRestricted = hasWindowRestrictedInfo ? (data[startIndex + 15] == 1) : (windowType == WindowType.Restricted);
                if (data.Length < startIndex + contentLength + 2)
                {
                    return false;
                }
                // The info length follows the record's declared length, so bytes past offset 15 in
                // a longer record are never read.
                int windowInfoLength = (data[startIndex + contentLength] << 8) + (data[startIndex + contentLength + 1]);

                int bufferBaseIndex = startIndex + contentLength + 2;
                if (data.Length < bufferBaseIndex + windowInfoLength)
                {
                    return false;
                }
                // The info block is copied even when no parser will read it, and it may be empty.
                byte[] buffer = new byte[windowInfoLength];
                Array.Copy(data, bufferBaseIndex, buffer, 0, windowInfoLength);

                IWindowTypeInfo windowTypeInfo = null;
                // Only infoToParse is parsed before it is stored. A successful parse moves it
                // into windowTypeInfo.
                IWindowTypeInfo infoToParse = null;
                // Types with no case here, Restricted and None among them, leave both variables
                // null, so the window is stored without info.
                switch (windowType)
                {
                    case WindowType.Visualizer:
                    case WindowType.HDMI:
                        {
                            infoToParse = new VisualizerAndHDMIWindowTypeInfo();
                            break;
                        }
                    case WindowType.Browser:
                    case WindowType.Webconference:
                    case WindowType.Office365Outlook:
                    case WindowType.Office365Word:
                    case WindowType.Office365Excel:
                    case WindowType.Office365PowerPoint:
                    case WindowType.Office365OneNote:
                    case WindowType.VMatrixStationBrowser:
                    case WindowType.Office365Teams:
                    case WindowType.Office365Whiteboard:
                    {
                        infoToParse = new BrowserWindowTypeInfo();
                        break;
                    }
                    case WindowType.Miracast:
                    case WindowType.AirplayChromecast:
                    case WindowType.VSolutionCastOrApp:
                    case WindowType.VMatrixPullStreamFromStation:
                    case WindowType.VMatrixGroupworkStream:
                    {
                        infoToParse = new StreamWindowTypeInfo();
                        break;
                    }
                    case WindowType.Video:
                    case WindowType.Audio:
                    {
                        infoToParse = new AudioVideoWindowTypeInfo();
                        break;
                    }
                    case WindowType.Image:
                    {
                        infoToParse = new ImageWindowTypeInfo();
                        break;
                    }
                    case WindowType.PDF:
                    {
                        infoToParse = new PDFWindowTypeInfo();
                        break;
                    }
                    case WindowType.OfficePPTOrPPTX:
                    case WindowType.OfficeDOCOrDOCXOrTXT:
                    case WindowType.OfficeXLSOrXLSX:
                    {
                        infoToParse = new OfficeWindowTypeInfo();
                        break;
                    }
                    case WindowType.Whiteboard:
                    {
                        // A one-byte info block gets a WhiteboardWindowTypeInfo stored directly
                        // without calling Parse, and longer blocks are read as browser data.
                        if (windowInfoLength == 1)
                        {
                            windowTypeInfo = new WhiteboardWindowTypeInfo();
                        }
                        else
                        {
                            infoToParse = new BrowserWindowTypeInfo();
                        }
                        break;
                    }
                    case WindowType.Webcam:
                    {
                        infoToParse = new WebcamWindowTypeInfo();
                        break;
                    }
                    case WindowType.StreamInput:
                    {
                        infoToParse = new StreamInputWindowTypeInfo();
                        break;
                    }
                    case WindowType.ZoomWebconference:
                    {
                        // Zoom windows in the 16-byte layout carry browser data; otherwise the
                        // Zoom-specific parser reads the block.
                        infoToParse = hasWindowRestrictedInfo ? new BrowserWindowTypeInfo() : new ZoomWebconferenceWindowTypeInfo();
                        break;
                    }
                }
                if (infoToParse != null)
                {
                    // For 16-byte records the restriction-layout flag is forwarded as isWindows3,
                    // so BrowserWindowTypeInfo reads a screenshare byte instead of a Teams block.
                    if (infoToParse.Parse(buffer, windowType, hasWindowRestrictedInfo) == false)
                    {
                        return false;
                    }
                    windowTypeInfo = infoToParse;
                }
                // idx doubles as the window Id, numbering the slots 0 to 3 in message order.
                Windows.Add(new MelnotroWindow(idx, windowType, isFullscreen, x, y, width, height, isMuted, volume, isAuxOnSecondOutput, isTransparentWindowForRecording, isSharedOverWebRTC, isRestricted, windowTypeInfo));
                // The next slot starts right after this slot's info block.
                index = bufferBaseIndex + windowInfoLength;
            }
            return true;
        }
    }
}
