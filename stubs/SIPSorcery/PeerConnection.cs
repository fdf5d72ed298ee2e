// Stand-in for RTCPeerConnection of the package SIPSorcery (not served here). It builds the
// local offer from the tracks and data channel added and accepts a matching answer, but has no
// ICE, DTLS or SRTP transport: once an answer is set the connection goes to "connecting" and
// then reports "failed".
using System.Text;

namespace SIPSorcery.Net;

/// <summary>Configuration of a peer connection; the stand-in reads none</summary>
public class RTCConfiguration { }

/// <summary>Options of an offer; the stand-in reads none</summary>
public class RTCOfferOptions { }

public enum RTCSdpType
{
	offer,
	answer
}

public enum RTCPeerConnectionState
{
	@new,
	connecting,
	connected,
	disconnected,
	failed,
	closed
}

public enum SetDescriptionResultEnum
{
	OK,
	Error
}

/// <summary>A description as handed in or out, with its SDP as text</summary>
public class RTCSessionDescriptionInit
{
	public string sdp { get; set; } = string.Empty;
	public RTCSdpType type { get; set; }
}

/// <summary>A description that has been set, with its SDP parsed</summary>
public class RTCSessionDescription
{
	public required SDP sdp { get; init; }
}

public class RTCPeerConnection
{
	private RTCDataChannel? m_dataChannel;

	public event Action<RTCPeerConnectionState>? onconnectionstatechange;

	public RTCPeerConnectionState connectionState { get; private set; } = RTCPeerConnectionState.@new;

	public List<VideoStream> VideoStreamList { get; } = [];

	public List<AudioStream> AudioStreamList { get; } = [];

	public MediaStreamTrack? VideoLocalTrack => VideoStreamList.FirstOrDefault()?.LocalTrack;

	public MediaStreamTrack? VideoRemoteTrack => VideoStreamList.FirstOrDefault()?.RemoteTrack;

	public RTCSessionDescription? localDescription { get; private set; }

	public RTCPeerConnection(RTCConfiguration? configuration) { }

	/// <summary>Adds the data channel to the offer; the channel never opens here</summary>
	public Task<RTCDataChannel> createDataChannel(string label, RTCDataChannelInit? init)
	{
		m_dataChannel = new RTCDataChannel();
		return Task.FromResult(m_dataChannel);
	}

	/// <summary>Adds a media line for the local track</summary>
	public void addTrack(MediaStreamTrack track)
	{
		if (track.Kind == SDPMediaTypesEnum.video)
		{
			VideoStreamList.Add(new VideoStream(track));
		}
		else
		{
			AudioStreamList.Add(new AudioStream(track));
		}
	}

	/// <summary>An offer with one media line per track (video first, then audio) and one for the
	/// data channel. It carries no ICE credentials or DTLS fingerprint: there is no transport.</summary>
	public RTCSessionDescriptionInit createOffer(RTCOfferOptions? options)
	{
		StringBuilder sdp = new();
		sdp.Append("v=0\r\n");
		sdp.Append($"o=- {Random.Shared.NextInt64(1, long.MaxValue)} 0 IN IP4 127.0.0.1\r\n");
		sdp.Append("s=-\r\nt=0 0\r\n");
		int mid = 0;
		foreach (MediaStream stream in VideoStreamList.Cast<MediaStream>().Concat(AudioStreamList))
		{
			MediaStreamTrack track = stream.LocalTrack!;
			sdp.Append($"m={track.Kind} 9 UDP/TLS/RTP/SAVPF {string.Join(' ', track.Capabilities.Select(f => f.ID))}\r\n");
			sdp.Append($"c=IN IP4 0.0.0.0\r\na=mid:{mid++}\r\n");
			foreach (SDPAudioVideoMediaFormat format in track.Capabilities)
			{
				sdp.Append($"a=rtpmap:{format.ID} {format.RtpMap}\r\n");
				if (format.Fmtp != null)
				{
					sdp.Append($"a=fmtp:{format.ID} {format.Fmtp}\r\n");
				}
			}
			sdp.Append($"a={track.StreamStatus.ToString().ToLowerInvariant()}\r\n");
		}
		if (m_dataChannel != null)
		{
			sdp.Append($"m=application 9 UDP/DTLS/SCTP webrtc-datachannel\r\nc=IN IP4 0.0.0.0\r\na=mid:{mid}\r\na=sctp-port:5000\r\n");
		}
		return new RTCSessionDescriptionInit { sdp = sdp.ToString(), type = RTCSdpType.offer };
	}

	public Task setLocalDescription(RTCSessionDescriptionInit init)
	{
		localDescription = new RTCSessionDescription { sdp = SDP.ParseSDPDescription(init.sdp) };
		return Task.CompletedTask;
	}

	/// <summary>Accepts an answer to the local offer whose media lines match it. The connection
	/// then starts and, having no transport, fails; the state changes are raised on the thread
	/// pool.</summary>
	public SetDescriptionResultEnum setRemoteDescription(RTCSessionDescriptionInit init)
	{
		if (init.type != RTCSdpType.answer || localDescription == null || connectionState != RTCPeerConnectionState.@new)
		{
			return SetDescriptionResultEnum.Error;
		}
		SDP answer;
		try
		{
			answer = SDP.ParseSDPDescription(init.sdp);
		}
		catch (FormatException)
		{
			return SetDescriptionResultEnum.Error;
		}
		if (!answer.MediaTypes.SequenceEqual(localDescription.sdp.MediaTypes))
		{
			return SetDescriptionResultEnum.Error;
		}
		Task.Run(() =>
		{
			SetState(RTCPeerConnectionState.connecting);
			SetState(RTCPeerConnectionState.failed);
		});
		return SetDescriptionResultEnum.OK;
	}

	public void SendRtcpRaw(SDPMediaTypesEnum mediaType, byte[] buffer) =>
		throw new InvalidOperationException("No RTCP channel: the peer connection has no media transport");

	/// <summary>Closes every stream; the connection can no longer change state</summary>
	public void close()
	{
		lock (this)
		{
			connectionState = RTCPeerConnectionState.closed;
		}
		foreach (MediaStream stream in VideoStreamList.Cast<MediaStream>().Concat(AudioStreamList))
		{
			stream.IsClosed = true;
		}
	}

	private void SetState(RTCPeerConnectionState state)
	{
		lock (this)
		{
			if (connectionState == RTCPeerConnectionState.closed)
			{
				return;
			}
			connectionState = state;
		}
		onconnectionstatechange?.Invoke(state);
	}
}
