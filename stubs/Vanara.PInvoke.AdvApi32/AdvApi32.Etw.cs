// Stand-in for Vanara.PInvoke.AdvApi32 (not served here): the ETW provider entry points of
// Windows' advapi32.dll that the project calls, declared as P/Invoke. ETW is a Windows host
// facility; elsewhere the calls throw DllNotFoundException, which the callers handle.
using System.Runtime.InteropServices;

namespace Vanara.PInvoke;

public static partial class AdvApi32
{
	/// <summary>Levels of ETW events</summary>
	public enum TRACE_LEVEL : byte
	{
		/// <summary>Critical: evntrace.h's older name for level 1</summary>
		TRACE_LEVEL_FATAL = 1,
		TRACE_LEVEL_ERROR = 2,
		TRACE_LEVEL_WARNING = 3,
		TRACE_LEVEL_INFORMATION = 4,
		TRACE_LEVEL_VERBOSE = 5
	}

	/// <summary>Filter data handed to an enable callback</summary>
	[StructLayout(LayoutKind.Sequential)]
	public struct EVENT_FILTER_DESCRIPTOR
	{
		public ulong Ptr;
		public uint Size;
		public uint Type;
	}

	/// <summary>Called by ETW when a session enables or disables the provider</summary>
	[UnmanagedFunctionPointer(CallingConvention.Winapi)]
	public delegate void EnableCallback(in Guid SourceId, [MarshalAs(UnmanagedType.Bool)] bool IsEnabled, byte Level, ulong MatchAnyKeyword, ulong MatchAllKeyword, in EVENT_FILTER_DESCRIPTOR FilterData, IntPtr CallbackContext);

	/// <summary>Registration handle of a provider</summary>
	[StructLayout(LayoutKind.Sequential)]
	public struct REGHANDLE
	{
		private readonly IntPtr handle;

		public REGHANDLE(IntPtr preexistingHandle) => handle = preexistingHandle;

		public static implicit operator IntPtr(REGHANDLE h) => h.handle;
	}

	/// <summary>Registration handle that unregisters the provider when released</summary>
	public class SafeREGHANDLE : SafeHandle
	{
		public SafeREGHANDLE() : base(IntPtr.Zero, true) { }

		public override bool IsInvalid => handle == IntPtr.Zero;

		public static implicit operator REGHANDLE(SafeREGHANDLE h) => new(h.handle);

		protected override bool ReleaseHandle() => EventUnregister(new REGHANDLE(handle)).Succeeded;
	}

	[DllImport("advapi32.dll", ExactSpelling = true)]
	public static extern Win32Error EventRegister(in Guid ProviderId, EnableCallback? EnableCallback, IntPtr CallbackContext, out SafeREGHANDLE RegHandle);

	[DllImport("advapi32.dll", ExactSpelling = true, CharSet = CharSet.Unicode)]
	public static extern Win32Error EventWriteString(REGHANDLE RegHandle, byte Level, ulong Keyword, string String);

	[DllImport("advapi32.dll", ExactSpelling = true)]
	public static extern Win32Error EventUnregister(REGHANDLE RegHandle);
}
