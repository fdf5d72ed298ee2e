namespace dalviNo.Models.RallaRen;
/// <summary>
/// Off is 0, the value that turns framing off.
/// </summary>
public enum FramingType : byte      // cmd from forum: prefc
{
    Off = 0x00,
    AutoFrame = 0x01,
    Speaker = 0x02
};
