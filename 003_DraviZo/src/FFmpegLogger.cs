using System.Runtime.InteropServices;
using FFmpeg.AutoGen;

namespace DraviZo;

/// <summary>
/// Class for logging FFmpeg
/// </summary>
public static class FFmpegLogger
{
	/// <summary>
	/// Log handler for FFmpeg
	/// </summary>
	private static av_log_set_callback_callback? m_logCallbackDelegate;

	/// <summary>
	/// Register a log handler for FFmpeg binding <see cref="ffmpeg.av_log_set_callback(av_log_set_callback_callback_func)"/> => ffmpeg.av_log_set_callback(log_callback_func) => <see href="https://ffmpeg.org/doxygen/trunk/log_8c.html">log.c</see>
	/// </summary>
	/// <param name="logHandler">Log handler called from FFmpeg</param>
	/// <param name="logLevel">Log level to capture from FFmpeg, see <see href="https://ffmpeg.org/doxygen/7.1/log_8h_source.html"/>, <see cref="ffmpeg.AV_LOG_TRACE"/> as default</param>
	unsafe public static void RegisterFFmpegLogger(Action<string> logHandler, int logLevel = ffmpeg.AV_LOG_TRACE)
	{
		ArgumentNullException.ThrowIfNull(logHandler);

		// Setup delegate of log callback func
		m_logCallbackDelegate = (void* avclass, int level, string format, byte* vl) =>
		{
			// Only log if level is available in FFmpeg 
			if (level > ffmpeg.av_log_get_level())
				return;

			// Callback
			byte* buffer = stackalloc byte[1024];
			// Reset on every call, so each message gets the context prefix even if the previous
			// one lacked a line end.
			int printPrefix = 1;
			// Longer output is cut to fit 1024 bytes, including the terminator.
			ffmpeg.av_log_format_line(avclass, level, format, vl, buffer, 1024, &printPrefix);
			string? ffmpegLog = Marshal.PtrToStringUTF8((IntPtr)buffer);
			if (!string.IsNullOrEmpty(ffmpegLog))
			{
				// Remove linebreaks and 0
				ffmpegLog = ffmpegLog.TrimEnd('\0', '\n', '\r');

				// Log handler
				logHandler(ffmpegLog);
			}
			return;
		};

		// Set log level for FFmpeg and log handler
		ffmpeg.av_log_set_level(logLevel);
		// The static field keeps the delegate alive while FFmpeg holds its function pointer.
		ffmpeg.av_log_set_callback(m_logCallbackDelegate);
	}
}
