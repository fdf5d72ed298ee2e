using System.Diagnostics;
using System.Runtime.CompilerServices;
using NLog;

namespace DraviZo;

/// <summary>
/// Diagnostics trace event logger
/// </summary>
internal static class AppLogger
{
	#region Public methods
	/// <summary>
	/// Log message [error]
	/// </summary>
	/// <param name="message">Message</param>
	/// <param name="memberName">Caller member name [do not set], optional</param>
	/// <param name="filePath">Caller file path [do not set], optional</param>
	/// <param name="cameraIndex">Camera index, optional</param>
	/// <param name="exception">Exception, optional</param>
	public static void Error(string message, [CallerMemberName] string memberName = "", [CallerFilePath] string filePath = null, int cameraIndex = -1, Exception exception = null) => Log(TraceLevel.Error, message, memberName, filePath, cameraIndex, exception);

	/// <summary>
	/// Log message [warning]
	/// </summary>
	/// <param name="message">Message</param>
	/// <param name="memberName">Caller member name [do not set], optional</param>
	/// <param name="filePath">Caller file path [do not set], optional</param>
	/// <param name="cameraIndex">Camera index, optional</param>
	public static void Warn(string message, [CallerMemberName] string memberName = "", [CallerFilePath] string filePath = null, int cameraIndex = -1) => Log(TraceLevel.Warning, message, memberName, filePath, cameraIndex);

	/// <summary>
	/// Log message [information]
	/// </summary>
	/// <param name="message">Message</param>
	/// <param name="memberName">Caller member name [do not set], optional</param>
	/// <param name="filePath">Caller file path [do not set], optional</param>
	/// <param name="cameraIndex">Camera index, optional</param>
	public static void Info(string message, [CallerMemberName] string memberName = "", [CallerFilePath] string filePath = null, int cameraIndex = -1) => Log(TraceLevel.Info, message, memberName, filePath, cameraIndex);

	/// <summary>
	/// Log message [debug]
	/// </summary>
	/// <param name="message">Message</param>
	/// <param name="memberName">Caller member name [do not set], optional</param>
	/// <param name="filePath">Caller file path [do not set], optional</param>
	/// <param name="cameraIndex">Camera index, optional</param>
	public static void Debug(string message, [CallerMemberName] string memberName = "", [CallerFilePath] string filePath = null, int cameraIndex = -1) => Log(TraceLevel.Verbose, message, memberName, filePath, cameraIndex);

	/// <summary>
	/// Log message
	/// </summary>
	/// <param name="level">Log level <see cref="TraceLevel"/></param>
	/// <param name="message">Message</param>
	/// <param name="memberName">Caller member name [do not set], optional</param>
	/// <param name="filePath">Caller file path [do not set], optional</param>
	/// <param name="cameraIndex">Camera index, optional</param>
	/// <param name="exception">Exception, optional</param>
	public static void Log(TraceLevel level, string message, [CallerMemberName] string memberName = "", [CallerFilePath] string filePath = null, int cameraIndex = -1, Exception exception = null)
	{
		// The message must not be null; an empty string is logged as is.
		ArgumentNullException.ThrowIfNull(message);
		// memberName defaults to an empty string, so it is null only when a caller passes null
		// explicitly.
		ArgumentNullException.ThrowIfNull(memberName);

		// Get thread safe read access to static data
		LogBackend backend;
		Logger nlog;
		// Take a snapshot of backend and logger under the lock, so a concurrent change cannot give
		// one call a mix of old and new settings. The writes themselves run outside the lock.
		lock (m_lock)
		{
			backend = m_backend;
			nlog = m_nlog;
		}

		// TraceLevel.Off never produces output, whatever the backend is.
		if (backend == LogBackend.None || level == TraceLevel.Off)
			return;

		// If available, add name to method name
		string name = (string.IsNullOrEmpty(m_name)) ? string.Empty : "(" + m_name + ")";

		// ETW logging
		if ((backend == LogBackend.ETW) || (backend == LogBackend.Both))
		{
			try
			{
				// ETW failures, including a failed provider registration, are swallowed so logging
				// never throws into the caller.
				EventProvider.Log(level, message, memberName + name, filePath, cameraIndex, exception);
			}
			catch { }
		}

		// NLog logging
		if ((backend == LogBackend.NLog) || (backend == LogBackend.Both))
		{
			if ((nlog != null))
			{
				// The camera index is shown one-based, so index 0 prints "[Cam:1]". The default of
				// -1 prints nothing.
				string camera = (cameraIndex >= 0) ? $"[Cam:{cameraIndex + 1}]" : string.Empty;
				string file = (filePath != null) ? Path.GetFileNameWithoutExtension(filePath) : string.Empty;
				string filename = (!string.IsNullOrEmpty(file)) ? file + "." : string.Empty;
				// Example: file ".../H264Decoder.cs", member "Start", Name "A", index 0 gives
				// "[Cam:1]H264Decoder.Start(A): text".
				string logMessage = $"{camera}{filename}{memberName}{name}: {message}";
				try
				{
					switch (level)
					{
						case TraceLevel.Error:
							// Only the error level passes the exception on to NLog; the other
							// levels drop it.
							nlog.Error(exception, logMessage);
							break;
						case TraceLevel.Warning:
							nlog.Warn(logMessage);
							break;
						case TraceLevel.Info:
							nlog.Info(logMessage);
							break;
						case TraceLevel.Verbose:
						// Verbose and any unmapped level are written as Debug.
						default:
							nlog.Debug(logMessage);
							break;
					}
				}
				catch { }
			}
		}
	}

	/// <summary>
	/// Configure NLog <see cref="Logger"/>
	/// </summary>
	/// <param name="logger">NLogger</param>
	public static void ConfigureNLogLogger(Logger logger)
	{
		ArgumentNullException.ThrowIfNull(logger);

		lock (m_lock)
		{
			// The class is static, so this replaces the logger for every caller in the process;
			// the last configured logger wins.
			m_nlog = logger;
		}
	}

	/// <summary>
	/// Backend for logging
	/// </summary>
	public static LogBackend Backend
	{
		get
		{
			lock (m_lock)
			{
				return m_backend;
			}
		}
		set
		{
			lock (m_lock)
			{
				// Process-wide: every decoder shares one backend setting.
				m_backend = value;
			}
		}
	}

	/// <summary>
	/// Name
	/// </summary>
	public static string Name
	{
		get
		{
			lock (m_lock)
			{
				return m_name;
			}
		}
		set
		{
			lock (m_lock)
			{
				m_name = value;
			}
		}
	}
	#endregion

	#region Private fields
	// Sync object to get thread safe static class
	private static readonly object m_lock = new();

	/// <summary>
	/// The logger and NLog backend are active before any ConfigureNLogLogger call.
	/// </summary>
	private static Logger m_nlog = LogManager.GetCurrentClassLogger();
	private static LogBackend m_backend = LogBackend.NLog;
	private static string m_name = string.Empty;
	#endregion
}
