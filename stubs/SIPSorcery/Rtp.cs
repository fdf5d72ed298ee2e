// Stand-in for the RTP/RTCP types of the package SIPSorcery (not served here): received RTP
// packets and payload-specific RTCP feedback (RFC 4585) serialised to bytes.
using System.Buffers.Binary;

namespace SIPSorcery.Net;

/// <summary>The fixed RTP header fields that are read</summary>
public class RTPHeader
{
	public ushort SequenceNumber { get; init; }
}

/// <summary>A received RTP packet</summary>
public class RTPPacket
{
	public RTPHeader Header { get; init; } = new();
	public byte[] Payload { get; init; } = [];
}

/// <summary>Feedback message types (FMT) of payload-specific feedback, RTCP packet type 206</summary>
public enum PSFBFeedbackTypesEnum
{
	/// <summary>Picture Loss Indication (RFC 4585)</summary>
	PLI = 1,
	/// <summary>Application layer feedback (RFC 4585), e.g. REMB</summary>
	AFB = 15
}

/// <summary>A payload-specific RTCP feedback packet</summary>
public class RTCPFeedback
{
	private const byte PSFB_PACKET_TYPE = 206;

	/// <summary>Bytes after the 4-byte RTCP header: sender SSRC, media SSRC and the feedback
	/// control information; 8 when there is none (PLI)</summary>
	public int SENDER_PAYLOAD_SIZE = 8;

	private readonly uint m_senderSsrc;
	private readonly uint m_mediaSsrc;
	private readonly PSFBFeedbackTypesEnum m_feedbackMessageType;

	public RTCPFeedback(uint senderSsrc, uint mediaSsrc, PSFBFeedbackTypesEnum feedbackMessageType)
	{
		m_senderSsrc = senderSsrc;
		m_mediaSsrc = mediaSsrc;
		m_feedbackMessageType = feedbackMessageType;
	}

	/// <summary>The packet in network byte order; the feedback control information after the
	/// two SSRCs is left zero for the caller to fill</summary>
	public byte[] GetBytes()
	{
		byte[] packet = new byte[4 + SENDER_PAYLOAD_SIZE];
		packet[0] = (byte)(0x80 | (int)m_feedbackMessageType);   // version 2, no padding
		packet[1] = PSFB_PACKET_TYPE;
		BinaryPrimitives.WriteUInt16BigEndian(packet.AsSpan(2), (ushort)(packet.Length / 4 - 1));
		BinaryPrimitives.WriteUInt32BigEndian(packet.AsSpan(4), m_senderSsrc);
		BinaryPrimitives.WriteUInt32BigEndian(packet.AsSpan(8), m_mediaSsrc);
		return packet;
	}
}
