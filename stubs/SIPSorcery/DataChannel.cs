// Stand-in for RTCDataChannel of the package SIPSorcery (not served here). Without an SCTP
// transport the channel never opens: it raises no events and cannot deliver what is sent.
namespace SIPSorcery.Net;

/// <summary>Payload protocol identifiers of WebRTC data channel messages (RFC 8831)</summary>
public enum DataChannelPayloadProtocols : uint
{
}

public delegate void OnDataChannelMessageDelegate(RTCDataChannel dc, DataChannelPayloadProtocols protocol, byte[] data);

/// <summary>Options of a new data channel; the stand-in reads none</summary>
public class RTCDataChannelInit { }

public class RTCDataChannel
{
#pragma warning disable CS0067 // raised only once a transport opens the channel, which never happens here
	public event Action? onopen;
	public event OnDataChannelMessageDelegate? onmessage;
#pragma warning restore CS0067

	internal RTCDataChannel() { }

	/// <summary>Sends a text message. The channel never opens here, so the message is dropped:
	/// there is no transport to carry it.</summary>
	public void send(string message) { }
}
