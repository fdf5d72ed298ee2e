// Stand-in for OpusDotNet.OpusDecoder from the package OpusDotNet (not served here): decodes Opus
// packets to 16-bit little-endian PCM bytes with the served managed Concentus codec.
using System.Runtime.InteropServices;
using Concentus;

namespace OpusDotNet;

/// <summary>Decodes Opus packets to interleaved 16-bit PCM at a fixed sample rate and channel count</summary>
public class OpusDecoder
{
	private readonly IOpusDecoder m_decoder;
	private readonly int m_channels;

	/// <param name="sampleRate">Output sample rate: 8000, 12000, 16000, 24000 or 48000</param>
	/// <param name="channels">Output channels: 1 or 2</param>
	public OpusDecoder(int sampleRate, int channels)
	{
		m_decoder = OpusCodecFactory.CreateDecoder(sampleRate, channels);
		m_channels = channels;
	}

	/// <summary>
	/// Decodes the first <paramref name="opusLength"/> bytes of <paramref name="opusBytes"/> into
	/// <paramref name="pcmBytes"/>, which holds <paramref name="pcmLength"/> bytes.
	/// </summary>
	/// <returns>The number of PCM bytes written</returns>
	public int Decode(byte[] opusBytes, int opusLength, byte[] pcmBytes, int pcmLength)
	{
		Span<short> pcm = MemoryMarshal.Cast<byte, short>(pcmBytes.AsSpan(0, pcmLength));
		int samplesPerChannel = m_decoder.Decode(opusBytes.AsSpan(0, opusLength), pcm, pcm.Length / m_channels);
		return samplesPerChannel * m_channels * sizeof(short);
	}
}
