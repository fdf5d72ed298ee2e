/*
 * Names content sources as one-byte codes running 0x00 to 0x12 with no gaps, plus Undefined at
 * 0xFF; casting any other byte gives an unnamed value, which Enum.IsDefined can detect.
 */
namespace dalviNo.Models.RallaRen.WindowTypes
{
    public enum ContentSourceType : byte
    {
        HDMI = 0x00,
        Visualizer = 0x01,
        DiscPlayer = 0x02,
        Computer = 0x03,
        Browser = 0x04,
        LocalFile = 0x05,
        Cloud = 0x06,
        Mirroring = 0x07,
        AnnotationWhiteboard = 0x08,
        Webconference = 0x09,
        Webcam = 0x0A,
        StreamInput = 0x0B,
        Office365 = 0x0C,
        Melnotro = 0x0D,
        Zoom = 0x0E,
        Office365TeamsWebconference = 0x0F,
        StreamInputList = 0x10,
        Camera = 0x11,
        BrowserShortcut = 0x12,
        Undefined = 0xFF
    }
}
