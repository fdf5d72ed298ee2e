// Feeds an Annex B H.264 file through DraviZo's H264Decoder one NAL unit at a time, as the app
// does with its stream: Start, ParsePayload per unit, Stop. Prints the size of each decoded frame
// and writes the first one to a PPM file.
// Usage: DraviZoExample <input.h264> <width> <height> [first-frame.ppm]
using System.Text;
using DraviZo;
using FFmpeg.AutoGen;

if (args.Length < 3)
{
	Console.Error.WriteLine("Usage: DraviZoExample <input.h264> <width> <height> [first-frame.ppm]");
	return 2;
}
byte[] data = File.ReadAllBytes(args[0]);
string ppmPath = (args.Length > 3) ? args[3] : "first-frame.ppm";

int frames = 0;
var decoder = new H264Decoder("example", int.Parse(args[1]), int.Parse(args[2]), AVPixelFormat.AV_PIX_FMT_BGRA, 0, LogBackend.None);
decoder.NewFrameAvailable += (sender, frame) =>
{
	// The frame's buffers are reused for the next frame, so they are read during the event.
	int count = Interlocked.Increment(ref frames);
	Console.WriteLine($"frame {count}: {frame.width}x{frame.height}");
	if (count == 1)
		WritePpm(ppmPath, frame);
};
decoder.Start();

// NAL units begin at a 3-byte (00 00 01) or 4-byte (00 00 00 01) start code, which ParsePayload
// strips.
var starts = new List<int>();
for (int i = 0; i + 2 < data.Length; i++)
{
	if (data[i] == 0 && data[i + 1] == 0 && data[i + 2] == 1)
		starts.Add((i > 0 && data[i - 1] == 0) ? i - 1 : i);
}
for (int k = 0; k < starts.Count; k++)
	decoder.ParsePayload(data[starts[k]..((k + 1 < starts.Count) ? starts[k + 1] : data.Length)]);

// The decoder tells no end of its queue: wait until frames stop coming.
int seen;
do
{
	seen = Volatile.Read(ref frames);
	Thread.Sleep(500);
}
while (seen != Volatile.Read(ref frames));
decoder.Stop();
Console.WriteLine($"{frames} frames from {starts.Count} NAL units; first frame written to {ppmPath}");
return (frames > 0) ? 0 : 1;

// Writes a BGRA frame as binary PPM (RGB), stepping rows by linesize.
static unsafe void WritePpm(string path, AVFrame frame)
{
	using FileStream file = File.Create(path);
	file.Write(Encoding.ASCII.GetBytes($"P6\n{frame.width} {frame.height}\n255\n"));
	byte[] row = new byte[frame.width * 3];
	for (int y = 0; y < frame.height; y++)
	{
		byte* line = frame.data[0] + y * frame.linesize[0];
		for (int x = 0; x < frame.width; x++)
		{
			row[3 * x] = line[4 * x + 2];
			row[3 * x + 1] = line[4 * x + 1];
			row[3 * x + 2] = line[4 * x];
		}
		file.Write(row);
	}
}
