/*
 * Decodes an access level byte followed by an eight-byte big-endian token, and encodes the token
 * back to bytes; ToByteArray writes only the eight token bytes, without the level.
 */
using System;

namespace dalviNo.Models.RallaRen;

public class CBAccessToken : IDataParser {
    public AccessLevel Level { get; set; }
    public ulong Token { get; set; }

    public bool Parse(byte[] data) {
        // Bytes past the ninth are ignored, and a short buffer leaves both properties unchanged.
        if (data.Length < 9) return false;

        if (Enum.IsDefined(typeof(AccessLevel), data[0])) {
            Level = (AccessLevel)data[0];
        }
        else {
            return false;
        }

        // data[1] is the most significant byte, so bytes 00 00 00 00 00 00 01 02 give Token 0x102.
        Token = ((ulong)data[1] << 56) +
                ((ulong)data[2] << 48) +
                ((ulong)data[3] << 40) +
                ((ulong)data[4] << 32) +
                ((ulong)data[5] << 24) +
                ((ulong)data[6] << 16) +
                ((ulong)data[7] << 8) +
                data[8];

        return true;
    }

    public byte[] ToByteArray() {
        return [
            (byte)((Token & 0xFF00000000000000) >> 56),
            (byte)((Token & 0x00FF000000000000) >> 48),
            (byte)((Token & 0x0000FF0000000000) >> 40),
            (byte)((Token & 0x000000FF00000000) >> 32),
            (byte)((Token & 0x00000000FF000000) >> 24),
            (byte)((Token & 0x0000000000FF0000) >> 16),
            (byte)((Token & 0x000000000000FF00) >> 8),
            (byte)(Token & 0x00000000000000FF)
        ];
    }

    /// <summary>
    /// Token 255 prints as 0x00000000000000FF.
    /// </summary>
    public override string ToString() => $"0x{String.Format("{0:X016}", Token)}, Level={Level}";
}
