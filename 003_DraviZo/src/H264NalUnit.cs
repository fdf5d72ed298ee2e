namespace DraviZo;

/// <summary>
/// H.264/AVC NAL unit
/// </summary>
/// <remarks>To improve performance a garbage collector pin region can be created on the header byte array.</remarks>
public class H264NalUnit
{
	/// <summary>
	/// NAL header
	/// </summary>
	public readonly byte[] Header;

	/// <summary>
	/// NAL payload
	/// </summary>
	public byte[] Payload { get; set; }

	/// <summary>
	/// Constructor
	/// </summary>
	/// <param name="payload">NAL payload</param>
	public H264NalUnit(byte[] payload)
	{
		// Four-byte Annex B start code, with a new array per unit.
		Header = [ 0x00, 0x00, 0x00, 0x01 ];
		Payload = payload;
	}

	/// <summary>
	/// Get NAL unit with header and payload as bytes
	/// </summary>
	/// <returns>Header with payload bytes</returns>
	public byte[] GetBytes()
	{
		byte[] header = Header;
		byte[] payload = Payload;
		int offset = 0;
		// Example: a 10-byte payload gives a 14-byte array. Each call allocates and copies anew.
		byte[] result = new byte[header.Length + payload.Length];
		Span<byte> target = result;
		ReadOnlySpan<byte> source = header;
		source.CopyTo(target.Slice(offset, source.Length));
		offset += source.Length;
		source = payload;
		source.CopyTo(target.Slice(offset, source.Length));
		offset += source.Length;
		return result;
	}

	/// <summary>
	/// Type of NAL unit based on the first payload byte.
	/// </summary>
	public H264NalUnitType Type
	{
		get
		{
			if (Payload.Length == 0)
				return H264NalUnitType.Unspecified;
			// The type comes from the payload because Header holds only the start code. An empty
			// payload gives Unspecified.
			return GetNalType(Payload[0]);
		}
	}

	/// <summary>
	/// Get NAL unit type from the lower 5 bits of the header byte.
	/// </summary>
	/// <param name="header">byte[0] of NAL unit</param>
	/// <returns>Type</returns>
	public static H264NalUnitType GetNalType(byte header)
	{
		// Example: 0x67 & 0x1F = 7 and 0x65 & 0x1F = 5. Values not defined in the enum map to
		// Unspecified.
		byte nal = (byte)(header & 0x1F);
		if (!Enum.IsDefined(typeof(H264NalUnitType), nal))
			return H264NalUnitType.Unspecified;
		return (H264NalUnitType)nal;
	}
}
