/*
 * Byte codes for the kind of content a window shows, plus a meeting role code; WindowType values
 * are what IWindowTypeInfo.Parse receives.
 */
namespace dalviNo.Models.RallaRen.WindowTypes
{
    public enum WindowType : byte
    {
        None = 0x00,
        /// <summary>
        /// Alias of None at 0x00, so a zero byte compares equal to both names.
        /// </summary>
        Unused = None,
        Visualizer = 0x01,
        HDMI = 0x02,
        Browser = 0x03,
        Miracast = 0x04,
        AirplayChromecast = 0x05,
        Video = 0x06,
        VSolutionCastOrApp = 0x07,
        Image = 0x08,
        PDF = 0x09,
        OfficePPTOrPPTX = 0x0A,
        OfficeDOCOrDOCXOrTXT = 0x0B,
        OfficeXLSOrXLSX = 0x0C,
        Whiteboard = 0x0D,
        Audio = 0x0E,
        Webconference = 0x0F,
        Webcam = 0x10,
        StreamInput = 0x11,
        /// <summary>
        /// No member takes 0x12, so that byte casts to an unnamed WindowType.
        /// </summary>
        Office365Outlook = 0x13,
        Office365Word = 0x14,
        Office365Excel = 0x15,
        Office365PowerPoint = 0x16,
        Office365OneNote = 0x17,
        VMatrixPullStreamFromStation = 0x18,
        VMatrixPushStreamToStation = 0x19,
        VMatrixStationBrowser = 0x1A,
        Office365Teams = 0x1B,
        VMatrixGroupworkStream = 0x1C,
        ZoomWebconference = 0x1D,
        Office365Whiteboard = 0x1E ,
        Office365Planner = 0x1F,
        Restricted = 0xFF
    }

    /// <summary>
    /// None is 0x02, not zero, so an unset field of this type reads as Join.
    /// </summary>
    public enum ZoomWebconferenceRole : byte
    {
        Join = 0x00,
        Host = 0x01,
        None = 0x02
    }
}
