/*
 * Parses a run of content records, each describing a window shown on an output, into
 * MelnotroContent objects appended to Contents. A record holds a type byte, a 2-byte big-endian
 * length, a fixed block of window fields ending in a 2-byte info length, and an info block. The
 * window type decides which IWindowTypeInfo decodes that info block. Any short or invalid record
 * aborts with false, and records added before it stay in Contents. Info parsers are always called
 * with isWindows3 true, so browser windows read a trailing screenshare byte rather than a Teams
 * block.
 */
using System;
using System.Collections.Generic;

namespace dalviNo.Models.RallaRen.WindowTypes
{
    public class ContentsPerOutput : IDataParser
    {
        public List<MelnotroContent> Contents { get; } = new List<MelnotroContent>();

        /// <summary>
        /// Fewer than four bytes is treated as no content and succeeds with an empty list.
        /// </summary>
        public bool Parse(byte[] data)
        {
            if (data.Length < 4)
            {
                return true;
            }

            int idx = 0;
            // Each pass consumes one record and moves idx past its info block; a record with
            // length zero ends the parse with false.
            while (idx < data.Length)
            {
                byte contentType = data[idx++];
                if (data.Length < idx + 2)
                {
                    return false;
                }
                int contentLength = (data[idx] << 8) + (data[idx + 1]);
                int contentsBaseIndex = idx + 2;
                // The record is rejected unless its stated length fits and all 33 fixed bytes read
                // below, up to the info length at offsets 31-32, are present, even when the stated
                // length is smaller.
                if ((data.Length < contentsBaseIndex + contentLength) || (data.Length < contentsBaseIndex + 33))
                {
                    return false;
                }
                if (contentLength > 0)
                {
                    WindowType windowType;
                    // An unknown window type is kept as None instead of failing, so the record is
                    // still stored but no info parser is chosen.
                    if (Enum.IsDefined(typeof(WindowType), data[contentsBaseIndex]))
                    {
                        windowType = (WindowType)data[contentsBaseIndex];
                    }
                    else
                    {
                        windowType = WindowType.None;
                    }
                    // Bytes 1-8 of the record are copied out as the 8-byte app id.
                    byte[] appId = new byte[8];
                    Array.Copy(data, contentsBaseIndex + 1, appId, 0, 8);
                    byte windowIdx = data[contentsBaseIndex + 9];
                    ushort outputPortAsInt = (ushort)((data[contentsBaseIndex + 10] << 8) + (data[contentsBaseIndex + 11]));
                    MelnotroOutput outputPort;
                    // Unlike the window type, an output port value that MelnotroOutput does not
                    // define fails the whole parse.
                    if (Enum.IsDefined(typeof(MelnotroOutput), outputPortAsInt))
                    {
                        outputPort = (MelnotroOutput)outputPortAsInt;
                    }
                    else
                    {
                        return false;
                    }
                    // Reference size and rectangle are unsigned 16-bit big-endian values; for
                    // example, 07 80 reads as 1920.
                    ushort refWidth = (ushort)((data[contentsBaseIndex + 12] << 8) + (data[contentsBaseIndex + 13]));
                    ushort refHeight = (ushort)((data[contentsBaseIndex + 14] << 8) + (data[contentsBaseIndex + 15]));
                    ushort x = (ushort)((data[contentsBaseIndex + 16] << 8) + (data[contentsBaseIndex + 17]));
                    ushort y = (ushort)((data[contentsBaseIndex + 18] << 8) + (data[contentsBaseIndex + 19]));
                    ushort width = (ushort)((data[contentsBaseIndex + 20] << 8) + (data[contentsBaseIndex + 21]));
                    ushort height = (ushort)((data[contentsBaseIndex + 22] << 8) + (data[contentsBaseIndex + 23]));
                    // Each flag counts as set only when its byte is exactly 1.
                    bool isMuted = (data[contentsBaseIndex + 24] == 1) ? true : false;
                    byte volume = data[contentsBaseIndex + 25];
                    bool isRec = (data[contentsBaseIndex + 26] == 1) ? true : false;
                    bool isSharedOverWebRTC = (data[contentsBaseIndex + 27] == 1) ? true : false;
                    bool isFullscreen = (data[contentsBaseIndex + 28] == 1) ? true : false;
                    bool isWindowRestricted = (data[contentsBaseIndex + 29] == 1) ? true : false;
                    bool isAuxOnSecondOutput = (data[contentsBaseIndex + 30] == 1) ? true : false;
                    int windowInfoLength = (data[contentsBaseIndex + 31] << 8) + (data[contentsBaseIndex + 32]);
                    // The info block starts two bytes past the end of the record's declared
                    // length, not right after the info length field, so the length bytes decide
                    // where it is found. For example, contentsBaseIndex 3 with length 33 puts it
                    // at 38.
                    int bufferBaseIndex = contentsBaseIndex + contentLength + 2;
                    if (data.Length < bufferBaseIndex + windowInfoLength)
                    {
                        return false;
                    }

                    IWindowTypeInfo windowTypeInfo = null;
                    // An info length of zero creates no parser, and WindowTypeInfo stays null.
                    if (windowInfoLength > 0)
                    {
                        byte[] buffer = new byte[windowInfoLength];
                        Array.Copy(data, bufferBaseIndex, buffer, 0, windowInfoLength);

                        // Window types with no case here, None included, leave windowTypeInfo null
                        // and their info bytes unread.
                        switch (windowType)
                        {
                            case WindowType.Visualizer:
                            case WindowType.HDMI:
                                {
                                    windowTypeInfo = new VisualizerAndHDMIWindowTypeInfo();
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
                            case WindowType.ZoomWebconference:
                            case WindowType.Office365Whiteboard:
                            case WindowType.Restricted:
                                {
                                    windowTypeInfo = new BrowserWindowTypeInfo();
                                    break;
                                }
                            case WindowType.Miracast:
                            case WindowType.AirplayChromecast:
                            case WindowType.VSolutionCastOrApp:
                            case WindowType.VMatrixPullStreamFromStation:
                            case WindowType.VMatrixGroupworkStream:
                                {
                                    windowTypeInfo = new StreamWindowTypeInfo();
                                    break;
                                }
                            case WindowType.Video:
                            case WindowType.Audio:
                                {
                                    windowTypeInfo = new AudioVideoWindowTypeInfo();
                                    break;
                                }
                            case WindowType.Image:
                                {
                                    windowTypeInfo = new ImageWindowTypeInfo();
                                    break;
                                }
                            case WindowType.PDF:
                                {
                                    windowTypeInfo = new PDFWindowTypeInfo();
                                    break;
                                }
                            case WindowType.OfficePPTOrPPTX:
                            case WindowType.OfficeDOCOrDOCXOrTXT:
                            case WindowType.OfficeXLSOrXLSX:
                                {
                                    windowTypeInfo = new OfficeWindowTypeInfo();
                                    break;
                                }
                            // A one-byte info block selects the whiteboard parser, and anything
                            // longer is read with the browser layout.
                            case WindowType.Whiteboard:
                                {
                                    if (windowInfoLength == 1)
                                    {
                                        windowTypeInfo = new WhiteboardWindowTypeInfo();
                                    }
                                    else
                                    {
                                        windowTypeInfo = new BrowserWindowTypeInfo();
                                    }
                                    break;
                                }
                            case WindowType.Webcam:
                                {
                                    windowTypeInfo = new WebcamWindowTypeInfo();
                                    break;
                                }
                            case WindowType.StreamInput:
                                {
                                    windowTypeInfo = new StreamInputWindowTypeInfo();
                                    break;
                                }
                        }
                        // A failing info parse aborts the whole call, and the record being built
                        // is not added.
                        if ((windowTypeInfo != null) && windowTypeInfo.Parse(buffer, windowType, true) == false)
                        {
                            return false;
                        }
                    }
                    Contents.Add(new MelnotroContent(contentType, windowType, appId, windowIdx, outputPort, refWidth, refHeight, x, y, width, height, isMuted, volume, isRec, isSharedOverWebRTC, isFullscreen, isWindowRestricted, isAuxOnSecondOutput, windowTypeInfo));
                    // The next record starts right after this record's info block.
                    idx = bufferBaseIndex + windowInfoLength;
                }
                else
                {
                    return false;
                }
            }
            return true;
        }
    }
}
