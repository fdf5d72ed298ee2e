namespace DraviZo;

/// <summary>
/// H.264/AVC NAL unit types (ITU-T H.264 table 7-1) and the RTP payload types of RFC 6184
/// </summary>
public enum H264NalUnitType : byte
{
	Unspecified = 0,
	CodedSliceNonIDR = 1,
	CodedSliceDataPartitionA = 2,
	CodedSliceDataPartitionB = 3,
	CodedSliceDataPartitionC = 4,
	CodedSliceIDR = 5,
	SEI = 6,
	SPS = 7,
	/// <summary>
	/// First unit of a parameter set, the SPS
	/// </summary>
	ParameterSet = SPS,
	PPS = 8,
	AccessUnitDelimiter = 9,
	EndOfSequence = 10,
	EndOfStream = 11,
	FillerData = 12,
	SPSExtension = 13,
	PrefixNALUnit = 14,
	SPSSubset = 15,
	Reserved16 = 16,
	Reserved17 = 17,
	Reserved18 = 18,
	CodedSliceAuxiliary = 19,
	CodedSliceExtension = 20,
	CodedSliceExtensionDepthViewComponent = 21,
	Reserved22 = 22,
	Reserved23 = 23,
	/// <summary>
	/// Single-time aggregation packet (RFC 6184)
	/// </summary>
	STAP_A = 24,
	/// <summary>
	/// Fragmentation unit (RFC 6184)
	/// </summary>
	FU_A = 28
}
