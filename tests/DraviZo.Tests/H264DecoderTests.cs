using System.Collections.Concurrent;
using FFmpeg.AutoGen;

namespace DraviZo.Tests;

/// <summary>
/// Decoding through FFmpeg 7.1 from ScreenRecorder/ (built by 003_DraviZo/build-ffmpeg.sh). The
/// stream was made once with Debian's ffmpeg:
/// ffmpeg -filter_complex "testsrc=size=64x64:rate=25:duration=0.16[a];rgbtestsrc=size=64x64:rate=25:duration=0.16[b];[a][b]concat[v]" -map "[v]" -c:v libx264 -profile:v baseline -pix_fmt yuv420p -x264-params min-keyint=25:ref=1 -f h264 testsrc-64x64.h264
/// It holds SPS, PPS, SEI and 8 frames: an IDR slice, 3 P slices, a non-IDR I slice at the scene
/// cut, 3 P slices.
/// </summary>
public class H264DecoderTests
{
	private readonly ConcurrentQueue<(int Width, int Height, int Format)> m_frames = new();

	private H264Decoder NewDecoder(int width, int height)
	{
		var decoder = new H264Decoder("test", width, height, AVPixelFormat.AV_PIX_FMT_BGRA, 0, LogBackend.None);
		decoder.NewFrameAvailable += (sender, frame) => m_frames.Enqueue((frame.width, frame.height, frame.format));
		return decoder;
	}

	// The NAL units of an Annex B file, each with its 3- or 4-byte start code.
	private static List<byte[]> ReadNalUnits(string file)
	{
		byte[] data = File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, file));
		var starts = Enumerable.Range(0, data.Length - 2).Where(i => data[i] == 0 && data[i + 1] == 0 && data[i + 2] == 1)
			.Select(i => (i > 0 && data[i - 1] == 0) ? i - 1 : i).Append(data.Length).ToList();
		return starts.Zip(starts.Skip(1), (start, end) => data[start..end]).ToList();
	}

	private static void WaitFor(Func<bool> condition)
	{
		for (int i = 0; i < 500 && !condition(); i++)
			Thread.Sleep(10);
	}

	[Fact]
	public void DecodesEveryFrameScaledToTheRequestedSizeAndFormat()
	{
		H264Decoder decoder = NewDecoder(80, 48);
		decoder.Start();
		foreach (byte[] unit in ReadNalUnits("testsrc-64x64.h264"))
			decoder.ParsePayload(unit);
		WaitFor(() => m_frames.Count >= 8);
		Thread.Sleep(200);
		decoder.Stop();

		Assert.Equal(8, m_frames.Count);
		Assert.All(m_frames, frame => Assert.Equal((80, 48, (int)AVPixelFormat.AV_PIX_FMT_BGRA), frame));
	}

	[Fact]
	public void DropsPayloadsBeforeStartAndAfterStop()
	{
		List<byte[]> units = ReadNalUnits("testsrc-64x64.h264");
		H264Decoder decoder = NewDecoder(64, 64);
		units.ForEach(decoder.ParsePayload);
		decoder.Start();
		Thread.Sleep(300);
		Assert.Empty(m_frames);

		units.ForEach(decoder.ParsePayload);
		WaitFor(() => m_frames.Count >= 8);
		decoder.Stop();
		units.ForEach(decoder.ParsePayload);
		Thread.Sleep(300);
		Assert.Equal(8, m_frames.Count);
	}

	[Fact]
	public void SkipsUnitsOtherThanSpsPpsAndIdrUntilTheFirstFrame()
	{
		// Without its IDR slice the stream would still give frames from its non-IDR I slice on,
		// but every slice and the SEI now come before a first frame.
		H264Decoder decoder = NewDecoder(64, 64);
		decoder.Start();
		foreach (byte[] unit in ReadNalUnits("testsrc-64x64.h264"))
		{
			if (H264NalUnit.GetNalType(unit[unit[2] == 1 ? 3 : 4]) != H264NalUnitType.CodedSliceIDR)
				decoder.ParsePayload(unit);
		}
		Thread.Sleep(300);
		decoder.Stop();

		Assert.Empty(m_frames);
	}
}
