/*
 * A subset of content sources whose shared names keep the ContentSourceType values, except Camera,
 * which is 0x0A here, the value ContentSourceType gives Webcam.
 */
namespace dalviNo.Models.RallaRen.WindowTypes
{
    public enum MelnotroContentType : byte
    {
        HDMI = 0x00,
        Visualizer = 0x01,
        DiscPlayer = 0x02,
        Computer = 0x03,
        Camera = 0x0A,
        StreamInput = 0x0B,
        Melnotro = 0x0D
    }
}
