// Stand-in for Vanara.PInvoke.WinMm (not served here): the timer resolution entry points of
// Windows' winmm.dll that the project calls, declared as P/Invoke.
using System.Runtime.InteropServices;

namespace Vanara.PInvoke;

public static partial class WinMm
{
	/// <summary>Results of the multimedia timer functions</summary>
	public enum MMRESULT : uint
	{
		MMSYSERR_NOERROR = 0
	}

	/// <summary>Asks for a minimum timer resolution in milliseconds</summary>
	[DllImport("winmm.dll", ExactSpelling = true)]
	public static extern MMRESULT timeBeginPeriod(uint uPeriod);

	/// <summary>Clears a resolution asked for with timeBeginPeriod; takes the same value</summary>
	[DllImport("winmm.dll", ExactSpelling = true)]
	public static extern MMRESULT timeEndPeriod(uint uPeriod);
}
