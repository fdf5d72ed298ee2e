// Stand-in for Vanara.PInvoke.Avrt (not served here): the MMCSS entry points of Windows'
// avrt.dll that the project calls, declared as P/Invoke.
using System.Runtime.InteropServices;

namespace Vanara.PInvoke;

public static partial class Avrt
{
	/// <summary>Handle of a thread's MMCSS task; releasing it reverts the thread's characteristics</summary>
	public class SafeHAVRT : SafeHANDLE
	{
		public SafeHAVRT() : base() { }

		protected override bool InternalReleaseHandle() => AvRevertMmThreadCharacteristics(handle);
	}

	/// <summary>Registers the calling thread with the MMCSS task named, e.g. "Pro Audio"</summary>
	/// <param name="TaskIndex">0 to create a task, or the index of the task to join; receives the index</param>
	[DllImport("avrt.dll", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "AvSetMmThreadCharacteristicsW")]
	public static extern SafeHAVRT AvSetMmThreadCharacteristics(string TaskName, ref uint TaskIndex);

	[DllImport("avrt.dll", SetLastError = true, ExactSpelling = true)]
	[return: MarshalAs(UnmanagedType.Bool)]
	private static extern bool AvRevertMmThreadCharacteristics(IntPtr AvrtHandle);
}
