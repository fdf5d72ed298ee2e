/*
 * Parses a message describing four windows into IMelnotroWindow objects. The message starts with a
 * 4-byte header holding the reference width and height, followed by four consecutive records, each
 * made of a length byte, that many bytes of shared window fields, a 2-byte big-endian detail
 * length and the detail bytes. For each record the window type selects a typed factory and a
 * detail parser; the detail is parsed, and the factory builds the window that is appended to
 * Windows. Parse returns false at the first malformed record, and windows added before it stay in
 * the list; Windows is never cleared, so a second call appends to the earlier results.
 */
using System;
using System.Collections.Generic;

namespace dalviNo.Models.RallaRen
{

    public class MelnotroWindows : IDataParser
    {

        #region Properties

        public ushort ReferenceWidth { get; private set; }

        public ushort ReferenceHeight { get; private set; }
        
        public List<IMelnotroWindow> Windows { get; } = new List<IMelnotroWindow>();

        #endregion

        #region Methods

        public bool Parse(byte[] data)
        {

            // Messages under 26 bytes are rejected before any field is read; each record is still
            // bounds-checked on its own below.
            if (data.Length < 26)
            {
                return false;
            }

            // Parse header

            ReferenceWidth = (ushort)((data[0] << 8) + data[1]);
            // Both header values are 16-bit big-endian, so bytes 07 80 04 38 give 1920 and 1080.
            ReferenceHeight = (ushort)((data[2] << 8) + data[3]);
            
            // Parse windows
            int index = 4;
            // Exactly four records are read, and i becomes the window's Id.
            for (byte i = 0; i < 4; ++i)
            {

                // Check whether data is big enough for the window length.
                if (index >= data.Length)
                {
                    return false;
                }

                // Parse common window information

                int windowLength = data[index];
                // A record length of exactly 16 selects the layout with an extra restricted flag
                // at offset 15; any other accepted length uses the older layout.
                bool isWindows3 = (windowLength == 16);
                int windowOffset = index + 1;
                // 13 + 2 = 15 is the minimum length because the shared fields read below occupy
                // offsets 0 to 14 after the length byte. Longer records pass, and their extra
                // bytes are skipped because the detail length is read at windowOffset +
                // windowLength.
                if (windowLength < 13 + 2 || data.Length < windowOffset + windowLength)
                {
                    return false;
                }
                WindowType windowType;
                // An unknown type byte becomes WindowType.None instead of failing and falls
                // through to the default case of the switch.
                if (System.Enum.IsDefined(typeof(WindowType), data[windowOffset]))
                {
                    windowType = (WindowType)data[windowOffset];
                }
                else
                {
                    windowType = WindowType.None;
                }
                // Offsets from windowOffset are: 0 type, 1 fullscreen, 2-3 x, 4-5 y, 6-7 width,
                // 8-9 height, 10 muted, 11 volume, 12 aux, 13 transparent, 14 shared. Each flag is
                // true only for the byte value 1.
                bool isFullscreen           = (data[windowOffset + 1] == 1);
                // Bytes 01 E0 give x = 480.
                ushort x                    = (ushort)((data[windowOffset + 2] << 8) + data[windowOffset + 3]);
                ushort y                    = (ushort)((data[windowOffset + 4] << 8) + data[windowOffset + 5]);
                ushort width                = (ushort)((data[windowOffset + 6] << 8) + data[windowOffset + 7]);
                ushort height               = (ushort)((data[windowOffset + 8] << 8) + data[windowOffset + 9]);
                bool isMuted                = (data[windowOffset + 10] == 1);
                byte volume                 = data[windowOffset + 11];
                bool isAux                  = (data[windowOffset + 12] == 1);
                bool isTransparentRecording = (data[windowOffset + 13] == 1);
                bool isSharedOverWebRTC     = (data[windowOffset + 14] == 1);

                bool isRestricted;
                if (isWindows3)
                {
                    isRestricted = (data[windowOffset + 15] == 1);
                }
                else
                {
                    // The older layout has no restricted byte, so the state is taken from the
                    // window type.
                    isRestricted = (windowType == WindowType.Restricted);
                }

                // Makes sure both detail length bytes follow the record.
                if (data.Length < windowOffset + windowLength + 2)
                {
                    return false;
                }
                // Example: with the first record at index 4 and length 16, windowOffset is 5, the
                // detail length sits at 21 and 22, and the detail starts at 23. A detail length of
                // 12 then puts the next record at 35.
                int windowTypeInfoLength = (data[windowOffset + windowLength] << 8) + data[windowOffset + windowLength + 1];
                int windowTypeInfoOffset = windowOffset + windowLength + 2;

                // Check whether data is big enough for the windowTypeInfoLength.
                if (data.Length < windowTypeInfoOffset + windowTypeInfoLength)
                {
                    return false;
                }

                // Copy window type specific info
                byte[] windowTypeInfoData = new byte[windowTypeInfoLength];
                // Copying the detail into its own array lets each info parser read from offset 0.
                Array.Copy(data, windowTypeInfoOffset, windowTypeInfoData, 0, windowTypeInfoLength);

                // windowTypeInfo stays null unless a parser runs and succeeds.
                IWindowTypeInfo windowTypeInfo = null;                
                IWindowTypeInfo infoToParse = null;
                IWindowFactory factory;

                // Several window types share one detail layout and therefore one parser and
                // factory.
                switch (windowType)
                {
                    case WindowType.Visualizer:
                    case WindowType.HDMI:
                        factory = MelnotroWindowFactory<VisualizerAndHDMIWindowTypeInfo>.Factory;
                        infoToParse = new VisualizerAndHDMIWindowTypeInfo();
                        break;
                    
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
                        factory = MelnotroWindowFactory<BrowserWindowTypeInfo>.Factory;
                        infoToParse = new BrowserWindowTypeInfo();
                        break;
                    
                    // Restricted windows carry no parsed detail; infoToParse stays null and the window is
                    // created with a null info object.
                    case WindowType.Restricted:
                        factory = MelnotroWindowFactory<BrowserWindowTypeInfo>.Factory;
                        break;
                    
                    case WindowType.Miracast:
                    case WindowType.AirplayChromecast:
                    case WindowType.VSolutionCastOrApp:
                    case WindowType.VMatrixPullStreamFromStation:
                    case WindowType.VMatrixGroupworkStream:
                        factory = MelnotroWindowFactory<StreamWindowTypeInfo>.Factory;
                        infoToParse = new StreamWindowTypeInfo();
                        break;
                    
                    case WindowType.Video:
                    case WindowType.Audio:
                        factory = MelnotroWindowFactory<AudioVideoWindowTypeInfo>.Factory;
                        infoToParse = new AudioVideoWindowTypeInfo();
                        break;

                    case WindowType.Image:
                        factory = MelnotroWindowFactory<ImageWindowTypeInfo>.Factory;
                        infoToParse = new ImageWindowTypeInfo();
                        break;

                    case WindowType.PDF:
                        factory = MelnotroWindowFactory<PDFWindowTypeInfo>.Factory;
                        infoToParse = new PDFWindowTypeInfo();
                        break;

                    case WindowType.OfficePPTOrPPTX:
                    case WindowType.OfficeDOCOrDOCXOrTXT:
                    case WindowType.OfficeXLSOrXLSX:
                        factory = MelnotroWindowFactory<OfficeWindowTypeInfo>.Factory;
                        infoToParse = new OfficeWindowTypeInfo();
                        break;

                    case WindowType.Whiteboard:
                        factory = MelnotroWindowFactory<WhiteboardWindowTypeInfo>.Factory;
                        infoToParse = new WhiteboardWindowTypeInfo();
                        break;

                    case WindowType.Webcam:
                        factory = MelnotroWindowFactory<WebcamWindowTypeInfo>.Factory;
                        infoToParse = new WebcamWindowTypeInfo();
                        break;
                    
                    case WindowType.StreamInput:
                        factory = MelnotroWindowFactory<StreamInputWindowTypeInfo>.Factory;
                        infoToParse = new StreamInputWindowTypeInfo();
                        break;

                    case WindowType.ZoomWebconference:
                        // In the 16-byte layout a Zoom conference window carries browser detail;
                        // otherwise it carries Zoom detail. The break inside the if only leaves
                        // the switch early, so both branches end the same way.
                        if (!isWindows3) 
                        {
                            factory = MelnotroWindowFactory<ZoomWebconferenceWindowTypeInfo>.Factory;
                            infoToParse = new ZoomWebconferenceWindowTypeInfo();
                            break;
                        }
                        else 
                        {
                            factory = MelnotroWindowFactory<BrowserWindowTypeInfo>.Factory;
                            infoToParse = new BrowserWindowTypeInfo();
                        }
                        break;

                    // Covers None and any other unlisted type: a generic factory with null info,
                    // and the detail bytes are skipped.
                    default:
                        factory = MelnotroWindowFactory<IWindowTypeInfo>.Factory;
                        break;

                }

                if (infoToParse != null) 
                {
                    // A failing detail parser rejects the whole message, not only this window.
                    if (!infoToParse.Parse(windowTypeInfoData, windowType, isWindows3))
                    {
                        return false;
                    }
                    windowTypeInfo = infoToParse;
                }

                // Create window object
                Windows.Add(factory.Create(
                    i,
                    windowType,
                    isFullscreen,
                    x,
                    y,
                    width,
                    height,
                    isMuted,
                    volume,
                    isAux,
                    isTransparentRecording,
                    isSharedOverWebRTC,
                    isRestricted,
                    windowTypeInfo));

                // Moves to the next record's length byte, just past this record's detail.
                index = windowTypeInfoOffset +  windowTypeInfoLength;
            }

            // Bytes after the fourth record are ignored.
            return true;
        }

        #endregion

    }

}
