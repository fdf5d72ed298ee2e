using System.Reflection;
using System.Runtime.CompilerServices;
using FFmpeg.AutoGen;
using NLog;

namespace DraviZo;

/// <summary>
/// Class for decoding H.264/AVC packages using an FFmpeg decoder
/// </summary>
public class H264Decoder
{
	// Logger using NLog
	private readonly Logger m_logger = LogManager.GetCurrentClassLogger();

	// Queue with NAL units
	private readonly H264NalUnitQueue m_nalUnitQueue = new();

	// Cancellation token
	private readonly CancellationTokenSource m_cts = new();

	// Decode task
	private Task? m_decodeTask;

	// Count of decoded frames
	private ulong m_frameCount;

	// Width
	private readonly int m_width;

	// Height
	private readonly int m_height;

	// Camera index
	private readonly int m_cameraIndex;

	// Pixel format
	private readonly AVPixelFormat m_pixelFormat;

	// Codec context
	private unsafe AVCodecContext* m_codec_ctx;

	// Packet
	private unsafe AVPacket* m_packet;

	// Decoded frame
	private unsafe AVFrame* m_frame;

	/// <summary>
	/// Event NewFrameAvailable
	/// </summary>
	public event EventHandler<AVFrame>? NewFrameAvailable;

	/// <summary>
	/// Is decoder running
	/// </summary>
	public bool IsRunning => (m_decodeTask != null) && (!m_decodeTask.IsCompleted) && (!m_cts.IsCancellationRequested);

	/// <summary>
	/// Constructor to create an H.264 decoder. <see cref="Stop"/> is called in destructor.
	/// </summary>
	/// <param name="name">Name, e.g. camera serial number</param>
	/// <param name="width">Width of video</param>
	/// <param name="height">Height of video</param>
	/// <param name="pixelFormat">Output pixel format <see cref="AVPixelFormat"/></param>
	/// <param name="cameraIndex">Camera index (for logging)</param>
	/// <param name="logFFmpegOutput">Log FFmpeg output using backend specified in <paramref name="logBackend"/></param>
	/// <param name="logLevel">Level for FFmpeg logger, defaults to <see cref="ffmpeg.AV_LOG_TRACE"/></param>
	/// <param name="logBackend">Log backend for <see cref="AppLogger"/> to use for logging</param>
	public H264Decoder(string name, int width, int height, AVPixelFormat pixelFormat, int cameraIndex, LogBackend logBackend, bool logFFmpegOutput = false, int logLevel = ffmpeg.AV_LOG_TRACE)
	{
		m_width = width;
		m_height = height;
		m_pixelFormat = pixelFormat;
		m_cameraIndex = cameraIndex;

		// FFmpeg libraries are placed in "ScreenRecorder" folder
		string? location = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
		if (location != null)
		{
			// RootPath must be set before Initialize, which binds the native functions from that
			// folder. If the assembly location is unknown, the whole FFmpeg setup, including log
			// registration, is skipped.
			ffmpeg.RootPath = Path.Combine(location, "ScreenRecorder");
			DynamicallyLoadedBindings.Initialize();

			// Initialize network
			ffmpeg.avformat_network_init();

			if (logFFmpegOutput)
			{
				switch (logBackend)
				{
					case LogBackend.ETW:
						// The FFmpeg log callback is process-wide. Each decoder replaces the
						// previous handler, so messages carry the camera index of the last
						// registered decoder. For None no handler is registered.
						FFmpegLogger.RegisterFFmpegLogger((string msg) => { EventProvider.LogDebug("FFmpeg: " + msg, cameraIndex: m_cameraIndex); }, logLevel);
						break;
					case LogBackend.NLog:
						FFmpegLogger.RegisterFFmpegLogger((string msg) => { m_logger.Debug("FFmpeg: " + msg); }, logLevel);
						break;
					case LogBackend.Both:
						FFmpegLogger.RegisterFFmpegLogger((string msg) =>
						{
							EventProvider.LogDebug("FFmpeg: " + msg, cameraIndex: m_cameraIndex);
							m_logger.Debug("FFmpeg: " + msg);
						}, logLevel);
						break;
				}
			}
		}

		// Setup logging
		AppLogger.ConfigureNLogLogger(m_logger);
		// These settings are static, so each new decoder overwrites backend, name and logger for
		// all decoders.
		AppLogger.Backend = logBackend;
		AppLogger.Name = name;
	}

	/// <summary>
	/// Destructor
	/// </summary>
	~H264Decoder()
	{
		// This only requests cancellation; the decode task frees the FFmpeg objects when it exits.
		this.Stop();
		try
		{
			// Deinit network
			ffmpeg.avformat_network_deinit().ThrowExceptionIfError();
		}
		catch (Exception ex)
		{
			AppLogger.Error("Exception occurred", exception: ex, cameraIndex: m_cameraIndex);
		}
	}

	/// <summary>
	/// Free functions need the address of a pointer. A local copy is passed because a field of a
	/// movable object has no fixed address. The field is then cleared so a repeated call does
	/// nothing.
	/// </summary>
	private unsafe void Cleanup()
	{
		try
		{
			if (m_frame != null)
			{
				AVFrame* temp = m_frame;
				ffmpeg.av_frame_free(&temp);
				m_frame = null;
			}

			if (m_packet != null)
			{
				AVPacket* temp = m_packet;
				ffmpeg.av_packet_free(&temp);
				m_packet = null;
			}

			if (m_codec_ctx != null)
			{
				AVCodecContext* temp = m_codec_ctx;
				ffmpeg.avcodec_free_context(&temp);
				m_codec_ctx = null;
			}
		}
		catch (Exception ex)
		{
			AppLogger.Error("Exception occurred", exception: ex, cameraIndex: m_cameraIndex);
		}
	}

	/// <summary>
	/// Parse payload containing H.264 AL RBSP raw byte sequence payloads (<see href="https://www.itu.int/rec/T-REC-H.264">ITU-T H.264</see>) and put NAL units into <see cref="H264NalUnitQueue"/>
	/// </summary>
	/// <param name="payload">H.264 payload</param>
	public void ParsePayload(byte[] payload)
	{
		// Data arriving before Start or after Stop is dropped.
		if (IsRunning)
			m_nalUnitQueue.Assemble(payload);
	}

	/// <summary>
	/// Enqueue H.264 NAL unit in <see cref="H264NalUnitQueue"/>
	/// </summary>
	/// <param name="nalUnit">NAL unit</param>
	public void EnqueueNalUnit(H264NalUnit nalUnit)
	{
		if (IsRunning)
			m_nalUnitQueue.Enqueue(nalUnit);
	}

	/// <summary>
	/// Start H.264 decoding
	/// </summary>
	public unsafe void Start()
	{
		try
		{
			// Setup decoder
			AVCodec* codec = ffmpeg.avcodec_find_decoder(AVCodecID.AV_CODEC_ID_H264);
			if (codec == null)
			{
				AppLogger.Error("Failed to find decoder", cameraIndex: m_cameraIndex);
				this.Stop();
				return;
			}
			m_codec_ctx = ffmpeg.avcodec_alloc_context3(codec);
			if (m_codec_ctx == null)
			{
				AppLogger.Error("Failed to create codec context", cameraIndex: m_cameraIndex);
				this.Stop();
				return;
			}

			// Single threaded low delay decoding
			m_codec_ctx->thread_count = 1;
			// Frame threading would hold back output by a frame per extra thread, so decoding
			// stays single threaded.
			m_codec_ctx->thread_type = 0;
			m_codec_ctx->flags |= ffmpeg.AV_CODEC_FLAG_LOW_DELAY;
			m_codec_ctx->flags2 |= ffmpeg.AV_CODEC_FLAG2_FAST;
			// Only frames used as reference are decoded, so the output frame rate can be lower
			// than the stream's.
			m_codec_ctx->skip_frame = AVDiscard.AVDISCARD_NONREF; // No decoding of non-reference frames
			ffmpeg.avcodec_open2(m_codec_ctx, codec, null).ThrowExceptionIfError();

			// Setup packet
			m_packet = ffmpeg.av_packet_alloc();
			if (m_packet == null)
			{
				AppLogger.Error("Failed to create packet", cameraIndex: m_cameraIndex);
				Stop();
				return;
			}

			// Setup frame
			m_frame = ffmpeg.av_frame_alloc();
			if (m_frame == null)
			{
				AppLogger.Error("Failed to create frame", cameraIndex: m_cameraIndex);
				Stop();
				return;
			}

			// Start decode task
			m_decodeTask = Task.Factory.StartNew(() => { this.Decode(); }, m_cts.Token, TaskCreationOptions.LongRunning, TaskScheduler.Default);
		}
		catch (Exception ex)
		{
			AppLogger.Error("Exception occurred", exception: ex, cameraIndex: m_cameraIndex);
			this.Stop();
		}
	}

	/// <summary>
	/// Stop H.264 decoding (called from destructor <see cref="H264Decoder"/>)
	/// </summary>
	public void Stop()
	{
		// Cancellation cannot be undone: m_cts is never replaced, so IsRunning stays false
		// afterward.
		m_cts.Cancel();
	}

	private unsafe void Decode()
	{
		AVFrame* pCurrentFrame = null;
		SwsContext* convert_ctx = null;

		AppLogger.Info("Started", cameraIndex: m_cameraIndex);
		// The frame count also serves as the flag for whether a first frame has been delivered.
		m_frameCount = 0;
		try
		{
			// Prepare current frame
			pCurrentFrame = ffmpeg.av_frame_alloc();
			if (pCurrentFrame == null)
			{
				AppLogger.Error("Failed to create current frame", cameraIndex: m_cameraIndex);
				return;
			}
			// This destination buffer is allocated once at the target size and format, then
			// reused. Listeners get a struct copy whose data pointers point here. The contents are
			// overwritten by the next frame and freed when decoding ends, so listeners must copy
			// during the event.
			pCurrentFrame->format = (int)m_pixelFormat;
			pCurrentFrame->width = m_width;
			pCurrentFrame->height = m_height;
			// linesize can exceed the visible width because of alignment padding; consumers must
			// step rows by linesize.
			ffmpeg.av_frame_get_buffer(pCurrentFrame, 32).ThrowExceptionIfError();	// Image alignment 16 / 32
			ffmpeg.av_frame_make_writable(pCurrentFrame).ThrowExceptionIfError();

			while (!m_cts.IsCancellationRequested)
			{
				// Process
				H264NalUnit? nalUnit = m_nalUnitQueue.Dequeue();
				if (nalUnit == null)
				{
					// When the queue is empty, it polls every millisecond.
					Thread.Sleep(1);
					continue;
				}

				// Decoding needs to be initialized with I-frame
				if (m_frameCount == 0)
				{
					// Until a frame has been delivered, only parameter sets and IDR slices reach
					// the decoder. Other units are dropped even after an IDR was sent.
					if (nalUnit.Type != H264NalUnitType.SPS && nalUnit.Type != H264NalUnitType.PPS && nalUnit.Type != H264NalUnitType.CodedSliceIDR)
					{
						AppLogger.Debug($"Ignore non SPS/PPS/IDR NAL unit ({nalUnit.Type})", cameraIndex: m_cameraIndex);
						continue;
					}
				}

				// Prepare packet
				byte[] nalUnitBytes = nalUnit.GetBytes();	// Needed so that the bytes will be garbage collector pinned
				fixed (byte* p = nalUnitBytes)
				{
					// The packet has no reference-counted buffer, so avcodec_send_packet copies
					// the data. The pointer is therefore not used after the fixed block ends.
					m_packet->data = p;
					m_packet->size = nalUnitBytes.Length;

					// Decode until an error occurs or all NAL units been decoded
					int error = ffmpeg.avcodec_send_packet(m_codec_ctx, m_packet);
					// Invalid data is tolerated and frames are still drained. Any other error,
					// including a full decoder, drops this unit.
					if ((error != 0) && (error != ffmpeg.AVERROR_INVALIDDATA))
					{
						AppLogger.Error($"Error sending packet to decoder: {error.GetAVErrorString()} (Framecount: {m_frameCount})", cameraIndex: m_cameraIndex);
						continue;
					}
					// Drain every frame this packet produced; the loop ends on the first nonzero
					// result, such as EAGAIN.
					while (!m_cts.IsCancellationRequested && (ffmpeg.avcodec_receive_frame(m_codec_ctx, m_frame) == 0))
					{
						// Handle data
						if ((m_frame->width != m_width) || (m_frame->height != m_height))
							AppLogger.Warn($"Invalid frame size received: {m_frame->width}x{m_frame->height} -> Will be resized to match required {m_width}x{m_height}", cameraIndex: m_cameraIndex);
						// The scale context is built per frame, so a mid-stream change of input
						// size or format is still converted to the fixed output.
						convert_ctx = ffmpeg.sws_getContext(m_frame->width, m_frame->height, (AVPixelFormat)m_frame->format, m_width, m_height, m_pixelFormat, ffmpeg.SWS_BILINEAR, null, null, null);
						if (convert_ctx == null)
						{
							AppLogger.Error("Failed to create scale context", cameraIndex: m_cameraIndex);
							// Returning ends decoding for good; the finally block frees
							// everything.
							return;
						}
						ffmpeg.sws_scale(convert_ctx, (byte*[])m_frame->data, (int[])m_frame->linesize, 0, m_frame->height, (byte*[])pCurrentFrame->data, (int[])pCurrentFrame->linesize).ThrowExceptionIfError();
						ffmpeg.sws_freeContext(convert_ctx);
						convert_ctx = null;

						if (pCurrentFrame->format != (int)m_pixelFormat)
						{
							AppLogger.Error($"Invalid pixel format after conversion: {pCurrentFrame->format}", cameraIndex: m_cameraIndex);
						}
						else if ((pCurrentFrame->width != m_width) || (pCurrentFrame->height != m_height))
						{
							AppLogger.Error($"Invalid frame size after conversion: {pCurrentFrame->width}x{pCurrentFrame->height}", cameraIndex: m_cameraIndex);
						}
						else
						{
							// Handlers run synchronously on the decode thread. A slow handler
							// delays decoding, and a throwing one ends it through the catch below.
							NewFrameAvailable?.Invoke(this, *pCurrentFrame);
							// Only delivered frames are counted.
							m_frameCount++;
							if (m_frameCount == 1)
								AppLogger.Info("First frame received", cameraIndex: m_cameraIndex);
						}
					}
					ffmpeg.av_packet_unref(m_packet);
				}
			}
		}
		catch (Exception ex)
		{
			AppLogger.Error("Exception occurred", exception: ex, cameraIndex: m_cameraIndex);
		}
		finally
		{
			// Free frame
			if (pCurrentFrame != null)
				ffmpeg.av_frame_free(&pCurrentFrame);

			// Free scale context
			if (convert_ctx != null)
				ffmpeg.sws_freeContext(convert_ctx);

			AppLogger.Info($"Ended ({m_frameCount} frames)", cameraIndex: m_cameraIndex);

			// Cleanup FFmpeg objects
			this.Cleanup();
		}
	}
}
