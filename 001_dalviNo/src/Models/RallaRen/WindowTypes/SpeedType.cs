/*
 * Encodes playback speed in one byte: Pause is 0 and Normal is 1, forward multiples are positive,
 * and backward ones are two's complement, so casting to sbyte gives a signed rate; for example
 * Backwardx3 at 0xFD becomes -3.
 */
namespace dalviNo.Models.RallaRen.WindowTypes
{
    public enum SpeedType : byte
    {
        Pause = 0x00,
        Normal = 0x01,
        Backward = 0xFF,
        Forwardx2 = 0x02,
        Forwardx3 = 0x03,
        Forwardx4 = 0x04,
        Forwardx5 = 0x05,
        Forwardx6 = 0x06,
        Forwardx7 = 0x07,
        Forwardx8 = 0x08,
        Forwardx9 = 0x09,
        Forwardx10 = 0x0A,
        Backwardx2 = 0xFE,
        Backwardx3 = 0xFD,
        Backwardx4 = 0xFC,
        Backwardx5 = 0xFB,
        Backwardx6 = 0xFA,
        Backwardx7 = 0xF9,
        Backwardx8 = 0xF8,
        Backwardx9 = 0xF7,
        Backwardx10 = 0xF6
    }
}
