/*
 * Camera framing method byte: manual or automatic.
 */
namespace dalviNo.Models.RallaRen;
public enum FramingMethod : byte    // cbmcu
{               
    Manual = 0x00,      
    AutoFrame = 0x01         
};
