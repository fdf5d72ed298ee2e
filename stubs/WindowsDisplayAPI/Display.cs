// Stand-in for WindowsDisplayAPI.Display and DisplayAdapter from the package WindowsDisplayAPI (not
// served here): the displays attached to the desktop, listed with Windows' EnumDisplayDevices
// (user32.dll).
using System.Runtime.InteropServices;

namespace WindowsDisplayAPI;

/// <summary>A graphics adapter</summary>
public class DisplayAdapter
{
	/// <summary>The adapter's name, e.g. its driver description</summary>
	public string DeviceName { get; }

	internal DisplayAdapter(string deviceName) => DeviceName = deviceName;
}

/// <summary>A monitor attached to the desktop through an adapter output</summary>
public class Display
{
	private const uint DISPLAY_DEVICE_ATTACHED_TO_DESKTOP = 0x1;
	private const uint DISPLAY_DEVICE_ACTIVE = 0x1;
	private const uint EDD_GET_DEVICE_INTERFACE_NAME = 0x1;

	/// <summary>The output's GDI name, e.g. \\.\DISPLAY1 (as in Screen.DeviceName)</summary>
	public string DisplayName { get; }

	/// <summary>The monitor's device interface path, e.g. \\?\DISPLAY#ABC1234#...</summary>
	public string DevicePath { get; }

	public DisplayAdapter Adapter { get; }

	private Display(string displayName, string devicePath, DisplayAdapter adapter)
	{
		DisplayName = displayName;
		DevicePath = devicePath;
		Adapter = adapter;
	}

	/// <summary>The active monitors of every adapter output attached to the desktop</summary>
	public static IEnumerable<Display> GetDisplays()
	{
		List<Display> displays = [];
		DISPLAY_DEVICE output = DISPLAY_DEVICE.Create();
		for (uint i = 0; EnumDisplayDevices(null, i, ref output, 0); i++, output = DISPLAY_DEVICE.Create())
		{
			if ((output.StateFlags & DISPLAY_DEVICE_ATTACHED_TO_DESKTOP) == 0)
			{
				continue;
			}
			DisplayAdapter adapter = new(output.DeviceString);
			DISPLAY_DEVICE monitor = DISPLAY_DEVICE.Create();
			for (uint j = 0; EnumDisplayDevices(output.DeviceName, j, ref monitor, EDD_GET_DEVICE_INTERFACE_NAME); j++, monitor = DISPLAY_DEVICE.Create())
			{
				if ((monitor.StateFlags & DISPLAY_DEVICE_ACTIVE) != 0)
				{
					displays.Add(new Display(output.DeviceName, monitor.DeviceID, adapter));
				}
			}
		}
		return displays;
	}

	[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
	private struct DISPLAY_DEVICE
	{
		public uint cb;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string DeviceName;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string DeviceString;
		public uint StateFlags;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string DeviceID;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string DeviceKey;

		public static DISPLAY_DEVICE Create() => new() { cb = (uint)Marshal.SizeOf<DISPLAY_DEVICE>() };
	}

	[DllImport("user32.dll", CharSet = CharSet.Unicode, EntryPoint = "EnumDisplayDevicesW")]
	[return: MarshalAs(UnmanagedType.Bool)]
	private static extern bool EnumDisplayDevices(string? lpDevice, uint iDevNum, ref DISPLAY_DEVICE lpDisplayDevice, uint dwFlags);
}
