// Stand-in for Vanara.PInvoke.AdvApi32 (not served here): the ETW controller and consumer entry
// points of Windows' advapi32.dll (start a real-time session, enable a provider on it, open and
// process the session's events), declared as P/Invoke with the structures of evntrace.h and
// evntcons.h.
using System.Runtime.InteropServices;

namespace Vanara.PInvoke;

public static partial class AdvApi32
{
	/// <summary>EVENT_TRACE_PROPERTIES.LogFileMode: deliver events to real-time consumers</summary>
	public const uint EVENT_TRACE_REAL_TIME_MODE = 0x00000100;

	/// <summary>WNODE_HEADER.Flags: the structure holds event tracing information</summary>
	public const uint WNODE_FLAG_TRACED_GUID = 0x00020000;

	/// <summary>EVENT_TRACE_LOGFILE.ProcessTraceMode: read from a real-time session</summary>
	public const uint PROCESS_TRACE_MODE_REAL_TIME = 0x00000100;

	/// <summary>EVENT_TRACE_LOGFILE.ProcessTraceMode: call EventRecordCallback with EVENT_RECORDs</summary>
	public const uint PROCESS_TRACE_MODE_EVENT_RECORD = 0x10000000;

	/// <summary>EVENT_HEADER.Flags: the user data is a null-terminated UTF-16 string (EventWriteString)</summary>
	public const ushort EVENT_HEADER_FLAG_STRING_ONLY = 0x0004;

	/// <summary>What OpenTrace returns on failure</summary>
	public const ulong INVALID_PROCESSTRACE_HANDLE = ulong.MaxValue;

	public enum EVENT_CONTROL_CODE : uint
	{
		EVENT_CONTROL_CODE_ENABLE_PROVIDER = 1
	}

	public enum EVENT_TRACE_CONTROL : uint
	{
		EVENT_TRACE_CONTROL_STOP = 1
	}

	[StructLayout(LayoutKind.Sequential)]
	public struct WNODE_HEADER
	{
		/// <summary>Size of the whole properties buffer, names included</summary>
		public uint BufferSize;
		public uint ProviderId;
		public ulong HistoricalContext;
		public long TimeStamp;
		public Guid Guid;
		/// <summary>Clock of the session's time stamps: 1 query performance counter, 2 system time, 3 CPU cycles</summary>
		public uint ClientContext;
		public uint Flags;
	}

	/// <summary>Properties of a trace session. StartTrace and ControlTrace take them at the start of
	/// a buffer that also holds the session name, at LoggerNameOffset.</summary>
	[StructLayout(LayoutKind.Sequential)]
	public struct EVENT_TRACE_PROPERTIES
	{
		public WNODE_HEADER Wnode;
		public uint BufferSize;
		public uint MinimumBuffers;
		public uint MaximumBuffers;
		public uint MaximumFileSize;
		public uint LogFileMode;
		public uint FlushTimer;
		public uint EnableFlags;
		public int AgeLimit;
		public uint NumberOfBuffers;
		public uint FreeBuffers;
		public uint EventsLost;
		public uint BuffersWritten;
		public uint LogBuffersLost;
		public uint RealTimeBuffersLost;
		public IntPtr LoggerThreadId;
		public uint LogFileNameOffset;
		public uint LoggerNameOffset;
	}

	[StructLayout(LayoutKind.Sequential)]
	public struct EVENT_DESCRIPTOR
	{
		public ushort Id;
		public byte Version;
		public byte Channel;
		/// <summary>A TRACE_LEVEL value</summary>
		public byte Level;
		public byte Opcode;
		public ushort Task;
		public ulong Keyword;
	}

	[StructLayout(LayoutKind.Sequential)]
	public struct EVENT_HEADER
	{
		public ushort Size;
		public ushort HeaderType;
		/// <summary>EVENT_HEADER_FLAG_* values</summary>
		public ushort Flags;
		public ushort EventProperty;
		public uint ThreadId;
		public uint ProcessId;
		public long TimeStamp;
		public Guid ProviderId;
		public EVENT_DESCRIPTOR EventDescriptor;
		public ulong ProcessorTime;
		public Guid ActivityId;
	}

	[StructLayout(LayoutKind.Sequential)]
	public struct ETW_BUFFER_CONTEXT
	{
		public byte ProcessorNumber;
		public byte Alignment;
		public ushort LoggerId;
	}

	/// <summary>One event as handed to EventRecordCallback</summary>
	[StructLayout(LayoutKind.Sequential)]
	public struct EVENT_RECORD
	{
		public EVENT_HEADER EventHeader;
		public ETW_BUFFER_CONTEXT BufferContext;
		public ushort ExtendedDataCount;
		/// <summary>Length of UserData in bytes</summary>
		public ushort UserDataLength;
		public IntPtr ExtendedData;
		/// <summary>The event's payload; a string when EventHeader.Flags has EVENT_HEADER_FLAG_STRING_ONLY</summary>
		public IntPtr UserData;
		/// <summary>EVENT_TRACE_LOGFILE.Context</summary>
		public IntPtr UserContext;
	}

	[StructLayout(LayoutKind.Sequential)]
	public struct EVENT_TRACE_HEADER
	{
		public ushort Size;
		public ushort FieldTypeFlags;
		public uint Version;
		public uint ThreadId;
		public uint ProcessId;
		public long TimeStamp;
		public Guid Guid;
		public ulong ProcessorTime;
	}

	[StructLayout(LayoutKind.Sequential)]
	public struct EVENT_TRACE
	{
		public EVENT_TRACE_HEADER Header;
		public uint InstanceId;
		public uint ParentInstanceId;
		public Guid ParentGuid;
		public IntPtr MofData;
		public uint MofLength;
		public uint ClientContext;
	}

	/// <summary>Header of the session's log, filled in by OpenTrace</summary>
	[StructLayout(LayoutKind.Sequential)]
	public struct TRACE_LOGFILE_HEADER
	{
		public uint BufferSize;
		public uint Version;
		public uint ProviderVersion;
		public uint NumberOfProcessors;
		public long EndTime;
		public uint TimerResolution;
		public uint MaximumFileSize;
		public uint LogFileMode;
		public uint BuffersWritten;
		public Guid LogInstanceGuid;
		public IntPtr LoggerName;
		public IntPtr LogFileName;
		private TimeZoneInformation TimeZone;
		public long BootTime;
		public long PerfFreq;
		public long StartTime;
		public uint ReservedFlags;
		public uint BuffersLost;

		/// <summary>Place of TIME_ZONE_INFORMATION (172 bytes), which is not read</summary>
		[StructLayout(LayoutKind.Sequential, Size = 172)]
		private struct TimeZoneInformation
		{
			public int Bias;
		}
	}

	/// <summary>Called by ProcessTrace for each event. The delegate handed to OpenTrace must stay
	/// referenced until ProcessTrace returns.</summary>
	[UnmanagedFunctionPointer(CallingConvention.Winapi)]
	public delegate void EventRecordCallback(in EVENT_RECORD EventRecord);

	/// <summary>The session or log file to consume, for OpenTrace</summary>
	[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
	public struct EVENT_TRACE_LOGFILE
	{
		public string? LogFileName;
		/// <summary>Name of the real-time session to consume</summary>
		public string? LoggerName;
		public long CurrentTime;
		public uint BuffersRead;
		/// <summary>PROCESS_TRACE_MODE_* values</summary>
		public uint ProcessTraceMode;
		public EVENT_TRACE CurrentEvent;
		public TRACE_LOGFILE_HEADER LogfileHeader;
		public IntPtr BufferCallback;
		public uint BufferSize;
		public uint Filled;
		public uint EventsLost;
		public EventRecordCallback? EventRecordCallback;
		public uint IsKernelTrace;
		public IntPtr Context;
	}

	/// <summary>Starts a trace session</summary>
	/// <param name="Properties">An EVENT_TRACE_PROPERTIES buffer with room for the session name</param>
	[DllImport("advapi32.dll", CharSet = CharSet.Unicode, EntryPoint = "StartTraceW")]
	public static extern Win32Error StartTrace(out ulong TraceHandle, string InstanceName, IntPtr Properties);

	/// <summary>Stops, queries, updates or flushes a session given by handle or by name</summary>
	[DllImport("advapi32.dll", CharSet = CharSet.Unicode, EntryPoint = "ControlTraceW")]
	public static extern Win32Error ControlTrace(ulong TraceHandle, string? InstanceName, IntPtr Properties, EVENT_TRACE_CONTROL ControlCode);

	/// <summary>Enables or disables a provider on a session, up to the level given</summary>
	[DllImport("advapi32.dll", ExactSpelling = true)]
	public static extern Win32Error EnableTraceEx2(ulong TraceHandle, in Guid ProviderId, EVENT_CONTROL_CODE ControlCode, TRACE_LEVEL Level,
		ulong MatchAnyKeyword, ulong MatchAllKeyword, uint Timeout, IntPtr EnableParameters);

	/// <summary>Opens a session or log file for ProcessTrace; INVALID_PROCESSTRACE_HANDLE on failure</summary>
	[DllImport("advapi32.dll", CharSet = CharSet.Unicode, EntryPoint = "OpenTraceW", SetLastError = true)]
	public static extern ulong OpenTrace(ref EVENT_TRACE_LOGFILE Logfile);

	/// <summary>Delivers the events of the opened traces to their callbacks; for a real-time session
	/// it returns when the session stops or the trace is closed</summary>
	[DllImport("advapi32.dll", ExactSpelling = true)]
	public static extern Win32Error ProcessTrace(ulong[] HandleArray, uint HandleCount, IntPtr StartTime, IntPtr EndTime);

	[DllImport("advapi32.dll", ExactSpelling = true)]
	public static extern Win32Error CloseTrace(ulong TraceHandle);
}
