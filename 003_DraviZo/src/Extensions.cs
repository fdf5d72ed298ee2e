using System.Runtime.InteropServices;
using FFmpeg.AutoGen;

namespace DraviZo;

/// <summary>
/// Class for extensions
/// </summary>
public static class Extensions
{
	/// <summary>
	/// Throw exception <see cref="ApplicationException"/> if <paramref name="error"/> is <![CDATA['<']]> 0 using <see cref="GetAVErrorString(int)"/> and <see cref="ffmpeg.av_strerror(int, byte*, ulong)"/>
	/// </summary>
	/// <param name="error">Code</param>
	public static void ThrowExceptionIfError(this int error)
	{
		// Only negative codes are FFmpeg errors; zero and positive results pass.
		if (error < 0)
		{
			throw new ApplicationException("FFmpeg error: " + (GetAVErrorString(error) ?? "No message text defined"));
		}
	}

	/// <summary>
	/// Get error string using <see cref="ffmpeg.av_strerror(int, byte*, ulong)"/>
	/// </summary>
	/// <param name="error">Code</param>
	/// <returns>String</returns>
	public static unsafe string? GetAVErrorString(this int error)
	{
		int bufsize = 1024;
		byte* buffer = stackalloc byte[bufsize];
		// The result string is null-terminated within the 1024-byte buffer, so the read below
		// stays inside it.
		ffmpeg.av_strerror(error, buffer, (ulong)bufsize);
		return Marshal.PtrToStringAnsi((IntPtr)buffer);
	}
}
