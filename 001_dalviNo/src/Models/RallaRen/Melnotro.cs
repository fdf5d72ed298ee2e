/*
 * MelnotroOutput values are single bits, so outputs can be combined with a bitwise or, e.g. HDMI1
 * | HDMI2 gives 0x0003.
 */
namespace dalviNo.Models.RallaRen;

public enum MelnotroOutput : ushort
{
    HDMI1 = 0x0001,
    HDMI2 = 0x0002,
    PrepareArea = 0x0004,
    EditMode = 0x0008,
    WebRTC = 0x0010,
    Screenshare = 0x0020
}

public enum MelnotroVolumeState : byte
{
    Mute = 0x03,
    Volume = 0x04
}
