// Stand-in for the SDP types of the package SIPSorcery (not served here): session descriptions
// kept as their lines, media types, directions and the audio/video formats offered.
using System.Text;

namespace SIPSorcery.Net;

public enum SDPMediaTypesEnum
{
	audio,
	video
}

/// <summary>Direction of a media stream, as written in its SDP attribute</summary>
public enum MediaStreamStatusEnum
{
	RecvOnly
}

/// <summary>One RTP payload format of an audio or video media line</summary>
public class SDPAudioVideoMediaFormat
{
	public SDPMediaTypesEnum Kind { get; }
	public int ID { get; }
	public string Name { get; }
	public int ClockRate { get; }
	public int Channels { get; }
	public string? Fmtp { get; }

	public SDPAudioVideoMediaFormat(SDPMediaTypesEnum kind, int id, string name, int clockRate, int channels, string? fmtp)
	{
		Kind = kind;
		ID = id;
		Name = name;
		ClockRate = clockRate;
		Channels = channels;
		Fmtp = fmtp;
	}

	/// <summary>The value of the rtpmap attribute: name/clock rate, and /channels for audio</summary>
	internal string RtpMap => Kind == SDPMediaTypesEnum.audio ? $"{Name}/{ClockRate}/{Channels}" : $"{Name}/{ClockRate}";
}

/// <summary>A session description (RFC 8866): a list of "type=value" lines</summary>
public class SDP
{
	private readonly List<string> m_lines;

	private SDP(List<string> lines) => m_lines = lines;

	/// <summary>The media types of the m= lines, in order</summary>
	internal IEnumerable<string> MediaTypes => m_lines.Where(l => l.StartsWith("m=")).Select(l => l[2..].Split(' ')[0]);

	/// <summary>Reads a description; throws FormatException on a line that is not "x=value"</summary>
	public static SDP ParseSDPDescription(string sdpDescription)
	{
		List<string> lines = sdpDescription.Split('\n').Select(l => l.TrimEnd('\r')).Where(l => l.Length > 0).ToList();
		foreach (string line in lines)
		{
			if (line.Length < 2 || line[1] != '=' || !char.IsAsciiLetterLower(line[0]))
			{
				throw new FormatException($"Invalid SDP line: '{line}'");
			}
		}
		if (lines.Count == 0 || lines[0] != "v=0")
		{
			throw new FormatException("An SDP description starts with the line v=0");
		}
		return new SDP(lines);
	}

	public override string ToString()
	{
		StringBuilder sb = new();
		foreach (string line in m_lines)
		{
			sb.Append(line).Append("\r\n");
		}
		return sb.ToString();
	}
}
