// Stand-in for Vanara.PInvoke.SetupAPI (not served here): the device interface enumeration entry
// points of Windows' setupapi.dll that the project calls, declared as P/Invoke.
using System.Runtime.InteropServices;

namespace Vanara.PInvoke;

public static partial class SetupAPI
{
	/// <summary>Flags of SetupDiGetClassDevs</summary>
	[Flags]
	public enum DIGCF : uint
	{
		DIGCF_PRESENT = 0x02,
		DIGCF_PROFILE = 0x08,
		DIGCF_DEVICEINTERFACE = 0x10
	}

	/// <summary>State flags of a device interface</summary>
	[Flags]
	public enum SPINT : uint
	{
		SPINT_ACTIVE = 0x1
	}

	[StructLayout(LayoutKind.Sequential)]
	public struct SP_DEVINFO_DATA
	{
		public uint cbSize;
		public Guid ClassGuid;
		public uint DevInst;
		public UIntPtr Reserved;
	}

	[StructLayout(LayoutKind.Sequential)]
	public struct SP_DEVICE_INTERFACE_DATA
	{
		public uint cbSize;
		public Guid InterfaceClassGuid;
		public SPINT Flags;
		public UIntPtr Reserved;
	}

	/// <summary>Head of the variable-length interface detail: the size field and the first
	/// character of the device path that follows it (8 bytes, the size 64-bit Windows expects)</summary>
	[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
	public struct SP_DEVICE_INTERFACE_DETAIL_DATA
	{
		public uint cbSize;
		public char DevicePath;
	}

	/// <summary>A device information set; releasing it destroys the set</summary>
	public class SafeHDEVINFO : SafeHANDLE
	{
		public SafeHDEVINFO() : base() { }

		protected override bool InternalReleaseHandle() => SetupDiDestroyDeviceInfoList(handle);
	}

	[DllImport("setupapi.dll", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "SetupDiGetClassDevsW")]
	public static extern SafeHDEVINFO SetupDiGetClassDevs(ref Guid ClassGuid, string? Enumerator, HWND hwndParent, DIGCF Flags);

	/// <summary>The interfaces of the class in the set, enumerated until the API reports no more</summary>
	public static IEnumerable<SP_DEVICE_INTERFACE_DATA> SetupDiEnumDeviceInterfaces(SafeHDEVINFO DeviceInfoSet, Guid InterfaceClassGuid)
	{
		SP_DEVICE_INTERFACE_DATA data = new() { cbSize = (uint)Marshal.SizeOf<SP_DEVICE_INTERFACE_DATA>() };
		for (uint index = 0; SetupDiEnumDeviceInterfaces(DeviceInfoSet, IntPtr.Zero, ref InterfaceClassGuid, index, ref data); index++)
		{
			yield return data;
		}
	}

	[DllImport("setupapi.dll", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "SetupDiGetDeviceInterfaceDetailW")]
	[return: MarshalAs(UnmanagedType.Bool)]
	public static extern bool SetupDiGetDeviceInterfaceDetail(SafeHDEVINFO DeviceInfoSet, ref SP_DEVICE_INTERFACE_DATA DeviceInterfaceData,
		IntPtr DeviceInterfaceDetailData, uint DeviceInterfaceDetailDataSize, ref uint RequiredSize, ref SP_DEVINFO_DATA DeviceInfoData);

	/// <summary>Destroys the set now; the handle is then no longer released again</summary>
	public static bool SetupDiDestroyDeviceInfoList(SafeHDEVINFO DeviceInfoSet)
	{
		bool destroyed = SetupDiDestroyDeviceInfoList(DeviceInfoSet.DangerousGetHandle());
		DeviceInfoSet.SetHandleAsInvalid();
		return destroyed;
	}

	[DllImport("setupapi.dll", SetLastError = true, ExactSpelling = true)]
	[return: MarshalAs(UnmanagedType.Bool)]
	private static extern bool SetupDiEnumDeviceInterfaces(SafeHDEVINFO DeviceInfoSet, IntPtr DeviceInfoData, ref Guid InterfaceClassGuid, uint MemberIndex, ref SP_DEVICE_INTERFACE_DATA DeviceInterfaceData);

	[DllImport("setupapi.dll", SetLastError = true, ExactSpelling = true)]
	[return: MarshalAs(UnmanagedType.Bool)]
	private static extern bool SetupDiDestroyDeviceInfoList(IntPtr DeviceInfoSet);
}
