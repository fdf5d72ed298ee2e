using System.Diagnostics;
using System.Runtime.CompilerServices;
using Vanara.PInvoke;
using BOOL = System.Int32;
using BYTE = System.Byte;
using REGHANDLE = System.IntPtr;

namespace DraviZo;

/// <summary>
/// Class to simplify usage of ETW events
/// </summary>
public sealed class EventProvider : IDisposable
{
	/// <summary>
	/// Current global <see cref="EventProvider"/>
	/// </summary>
	public static EventProvider Current => m_current.Value;

	/// <summary>
	/// Default provider identifier
	/// </summary>
	public static Guid DefaultProviderId { get; } = new Guid("7873D489-1A11-4343-84C2-188282F1F2CB");

	// Global provider created on first use with the default identifier
	private static readonly Lazy<EventProvider> m_current = new(() => new EventProvider(DefaultProviderId), LazyThreadSafetyMode.ExecutionAndPublication);

	/// <summary>
	/// Provider identifier
	/// </summary>
	public Guid Id { get; }

	/// <summary>
	/// Constructor
	/// </summary>
	/// <param name="id">Provider identifier, see <see cref="Id"/></param>
	public EventProvider(Guid id)
	{
		Id = id;
		// Registration failure throws. Because Current uses ExecutionAndPublication, that
		// exception is cached and rethrown on every later access. The callback lives in a static
		// field so its delegate outlives the native registration.
		Win32Error.ThrowIfFailed(AdvApi32.EventRegister(ref id, noopCallback, IntPtr.Zero, out m_handle));
	}

	/// <summary>
	/// Write message to ETW
	/// </summary>
	/// <param name="text">Message</param>
	/// <param name="level">Log level <see cref="AdvApi32.TRACE_LEVEL"/> converted to <see cref="BYTE"/>. Defaults to Off, optional</param>
	/// <param name="keywords">Keyword mask. Defaults to none, optional</param>
	/// <returns>Result</returns>
	public bool WriteMessageEvent(string text, TraceLevel level = TraceLevel.Off, ulong keywords = 0UL)
	{
		// https://learn.microsoft.com/en-us/windows/win32/api/evntrace/nf-evntrace-eventwritestring
		AdvApi32.TRACE_LEVEL traceLevel = AdvApi32.TRACE_LEVEL.TRACE_LEVEL_VERBOSE;
		// TraceLevel.Off, the default, matches no case and is written as verbose. Only Log filters
		// Off out beforehand.
		switch (level)
		{
			case TraceLevel.Error: traceLevel = AdvApi32.TRACE_LEVEL.TRACE_LEVEL_ERROR; break;
			case TraceLevel.Warning: traceLevel = AdvApi32.TRACE_LEVEL.TRACE_LEVEL_WARNING; break;
			case TraceLevel.Info: traceLevel = AdvApi32.TRACE_LEVEL.TRACE_LEVEL_INFORMATION; break;
			case TraceLevel.Verbose: traceLevel = AdvApi32.TRACE_LEVEL.TRACE_LEVEL_VERBOSE; break;
		}
		// Null text is written as an empty string. Failure is reported through the return value,
		// not by an exception.
		return AdvApi32.EventWriteString(m_handle, (byte)traceLevel, keywords, text ?? string.Empty).Succeeded;
	}

	#region IDisposable implementation
	/// <summary>
	/// Dispose of class and free resources
	/// </summary>
	public void Dispose()
	{
		// Throws if unregistering fails.
		Win32Error.ThrowIfFailed(AdvApi32.EventUnregister(m_handle));
	}
	#endregion

	#region Handy log methods
	/// <summary>
	/// Log error
	/// </summary>
	/// <param name="message">Message, optional</param>
	/// <param name="methodName">Calling method name [do not set], optional</param>
	/// <param name="filePath">Caller file path [do not set], optional</param>
	/// <param name="cameraIndex">Camera index, optional</param>
	/// <param name="exception">Exception, optional</param>
	public static void LogError(string message = null, [CallerMemberName] string methodName = null, [CallerFilePath] string filePath = null, int cameraIndex = -1, Exception exception = null) => Log(TraceLevel.Error, message, methodName, filePath, cameraIndex, exception);

	/// <summary>
	/// Log warning
	/// </summary>
	/// <param name="message">Message, optional</param>
	/// <param name="methodName">Calling method name [do not set], optional</param>
	/// <param name="filePath">Caller file path [do not set], optional</param>
	/// <param name="cameraIndex">Camera index, optional</param>
	public static void LogWarn(string message = null, [CallerMemberName] string methodName = null, [CallerFilePath] string filePath = null, int cameraIndex = -1) => Log(TraceLevel.Warning, message, methodName, filePath, cameraIndex);

	/// <summary>
	/// Log information
	/// </summary>
	/// <param name="message">Message, optional</param>
	/// <param name="methodName">Calling method name [do not set], optional</param>
	/// <param name="filePath">Caller file path [do not set], optional</param>
	/// <param name="cameraIndex">Camera index, optional</param>
	public static void LogInfo(string message = null, [CallerMemberName] string methodName = null, [CallerFilePath] string filePath = null, int cameraIndex = -1) => Log(TraceLevel.Info, message, methodName, filePath, cameraIndex);

	/// <summary>
	/// Log debug
	/// </summary>
	/// <param name="message">Message, optional</param>
	/// <param name="methodName">Calling method name [do not set], optional</param>
	/// <param name="filePath">Caller file path [do not set], optional</param>
	/// <param name="cameraIndex">Camera index, optional</param>
	public static void LogDebug(string message = null, [CallerMemberName] string methodName = null, [CallerFilePath] string filePath = null, int cameraIndex = -1) => Log(TraceLevel.Verbose, message, methodName, filePath, cameraIndex);

	/// <summary>
	/// Log message
	/// </summary>
	/// <param name="level">Log <see cref="TraceLevel"/></param>
	/// <param name="message">Message, optional</param>
	/// <param name="methodName">Calling method name [do not set], optional</param>
	/// <param name="filePath">Caller file path [do not set], optional</param>
	/// <param name="cameraIndex">Camera index, optional</param>
	/// <param name="exception">Exception, optional</param>
	public static void Log(TraceLevel level, string? message = null, [CallerMemberName] string? methodName = null, [CallerFilePath] string? filePath = null, int cameraIndex = -1, Exception? exception = null)
	{
		// The first log call creates and registers the shared provider with the default
		// identifier.
		EventProvider? eventProvider = Current;
		if ((eventProvider == null) || (level == TraceLevel.Off))
			return;

		string file = (filePath != null) ? Path.GetFileNameWithoutExtension(filePath) : string.Empty;
		string camera = (cameraIndex >= 0) ? $"[Cam:{cameraIndex + 1}]" : string.Empty;
		string exceptionString = (exception != null) ? Environment.NewLine + exception : string.Empty;
		// Example: index 0, thread 7, file "H264Decoder", method "Start", message "x" gives
		// "[Cam:1][7]H264Decoder::Start: x". An exception is appended in full on a new line.
		eventProvider.WriteMessageEvent($"{camera}[{Environment.CurrentManagedThreadId}]{file}::{methodName}: {message}{exceptionString}", level);
	}
	#endregion

	#region Private methods
	// Dummy callback for EventRegister
	private static readonly AdvApi32.EnableCallback noopCallback = static (in Guid sourceId, bool isEnabled, byte level, ulong matchAnyKeyword, ulong matchAllKeyword, in AdvApi32.EVENT_FILTER_DESCRIPTOR filterData, nint callbackContext) => { };

	// Provider registration handle
	private readonly AdvApi32.SafeREGHANDLE m_handle;
	#endregion
}
