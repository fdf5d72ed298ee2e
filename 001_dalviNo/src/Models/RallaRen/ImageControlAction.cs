/*
 * Image navigation byte codes, numbered from 0x01 to 0x04.
 */
namespace dalviNo.Models.RallaRen;
public enum ImageControlAction : byte
{
    PreviousImage = 0x01,
    NextImage = 0x02,
    FirstImage = 0x03,
    LastImage = 0x04
}
