// Stand-in for the media track and stream types of the package SIPSorcery (not served here).
// The stand-in has no RTP transport: streams never get an RTP channel, receive no packets and
// refuse to send RTCP.
using System.Net;

namespace SIPSorcery.Net;

/// <summary>A local or remote media track with its formats and direction</summary>
public class MediaStreamTrack
{
	public SDPMediaTypesEnum Kind { get; }
	public List<SDPAudioVideoMediaFormat> Capabilities { get; }
	public MediaStreamStatusEnum StreamStatus { get; }

	/// <summary>Synchronisation source of the track, chosen at random for a local track</summary>
	public uint Ssrc { get; }

	public MediaStreamTrack(SDPMediaTypesEnum kind, bool isRemote, List<SDPAudioVideoMediaFormat> capabilities, MediaStreamStatusEnum streamStatus)
	{
		Kind = kind;
		Capabilities = capabilities;
		StreamStatus = streamStatus;
		Ssrc = (uint)Random.Shared.NextInt64(1, uint.MaxValue);
	}
}

/// <summary>One media line of a peer connection: its local track and, once negotiated, the remote one</summary>
public abstract class MediaStream
{
	/// <summary>Raised with the stream's index, the sender, the media type and the packet for each
	/// RTP packet received. Never raised here: the stand-in has no RTP transport.</summary>
#pragma warning disable CS0067
	public event Action<int, IPEndPoint, SDPMediaTypesEnum, RTPPacket>? OnRtpPacketReceivedByIndex;
#pragma warning restore CS0067

	public MediaStreamTrack? LocalTrack { get; }
	/// <summary>Null: without a transport no remote media is ever received</summary>
	public MediaStreamTrack? RemoteTrack { get; }
	public bool IsClosed { get; internal set; }

	protected MediaStream(MediaStreamTrack localTrack) => LocalTrack = localTrack;

	/// <summary>False: the stand-in opens no RTP channel</summary>
	public bool HasRtpChannel() => false;

	public void SendRtcpFeedback(RTCPFeedback feedback) =>
		throw new InvalidOperationException("No RTP channel: the peer connection has no media transport");
}

public class VideoStream : MediaStream
{
	internal VideoStream(MediaStreamTrack localTrack) : base(localTrack) { }
}

public class AudioStream : MediaStream
{
	internal AudioStream(MediaStreamTrack localTrack) : base(localTrack) { }
}
