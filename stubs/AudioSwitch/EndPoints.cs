// Stand-in for AudioSwitch.Classes.EndPoints of the in-house AudioSwitch build (no package):
// lists the active endpoints, reads and sets the default one and sets an application's session
// volume. Enumeration, default endpoint and session volume go through the served NAudio.Wasapi;
// setting the default goes through Windows' PolicyConfig COM object, which NAudio does not cover.
using System.Runtime.InteropServices;
using AudioSwitch.CoreAudioApi;
using NAudioApi = NAudio.CoreAudioApi;

namespace AudioSwitch.Classes;

public static class EndPoints
{
	private static readonly Dictionary<EDataFlow, MMDeviceCollection> s_deviceLists = [];

	/// <summary>Enumerates the active endpoints of the direction again</summary>
	public static void RefreshDeviceList(EDataFlow flow)
	{
		using NAudioApi.MMDeviceEnumerator enumerator = new();
		List<MMDevice> devices = enumerator.EnumerateAudioEndPoints((NAudioApi.DataFlow)flow, NAudioApi.DeviceState.Active)
			.Select(device => new MMDevice(device)).ToList();
		lock (s_deviceLists)
		{
			s_deviceLists[flow] = new MMDeviceCollection(devices);
		}
	}

	/// <summary>The endpoints found by the last refresh of the direction (enumerated now if there was none)</summary>
	public static MMDeviceCollection GetDeviceList(EDataFlow flow)
	{
		lock (s_deviceLists)
		{
			if (!s_deviceLists.ContainsKey(flow))
			{
				RefreshDeviceList(flow);
			}
			return s_deviceLists[flow];
		}
	}

	/// <summary>The default multimedia endpoint of the direction, or null when there is none</summary>
	public static MMDevice? GetDefaultMMDevice(EDataFlow flow)
	{
		using NAudioApi.MMDeviceEnumerator enumerator = new();
		return enumerator.TryGetDefaultAudioEndpoint((NAudioApi.DataFlow)flow, NAudioApi.Role.Multimedia, out NAudioApi.MMDevice? device)
			? new MMDevice(device!)
			: null;
	}

	/// <summary>Makes the endpoint the default for the console and multimedia roles, as the Sound
	/// control panel's "Set Default" does</summary>
	public static void SetDefaultDevice(string id)
	{
		IPolicyConfig policyConfig = (IPolicyConfig)new PolicyConfigClient();
		try
		{
			Marshal.ThrowExceptionForHR(policyConfig.SetDefaultEndpoint(id, NAudioApi.Role.Console));
			Marshal.ThrowExceptionForHR(policyConfig.SetDefaultEndpoint(id, NAudioApi.Role.Multimedia));
		}
		finally
		{
			Marshal.ReleaseComObject(policyConfig);
		}
	}

	/// <summary>Sets the volume of the process's audio sessions on every active render endpoint</summary>
	/// <param name="processId">The process whose sessions are set</param>
	/// <param name="volume">Volume in percent, 0 to 100</param>
	public static void SetApplicationVolume(int processId, float volume)
	{
		using NAudioApi.MMDeviceEnumerator enumerator = new();
		foreach (NAudioApi.MMDevice device in enumerator.EnumerateAudioEndPoints(NAudioApi.DataFlow.Render, NAudioApi.DeviceState.Active))
		{
			NAudioApi.AudioSessionManager sessionManager = device.AudioSessionManager;
			sessionManager.RefreshSessions();
			NAudioApi.SessionCollection sessions = sessionManager.Sessions;
			for (int i = 0; i < sessions.Count; i++)
			{
				if (sessions[i].GetProcessID == (uint)processId)
				{
					sessions[i].SimpleAudioVolume.Volume = volume / 100f;
				}
			}
		}
	}

	/// <summary>Windows' undocumented policy configuration interface (Windows 7 and later). Only
	/// SetDefaultEndpoint is called; the methods before it are declared to keep its slot.</summary>
	[ComImport, Guid("f8679f50-850a-41cf-9c72-430f290290c8"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
	private interface IPolicyConfig
	{
		[PreserveSig] int GetMixFormat();
		[PreserveSig] int GetDeviceFormat();
		[PreserveSig] int ResetDeviceFormat();
		[PreserveSig] int SetDeviceFormat();
		[PreserveSig] int GetProcessingPeriod();
		[PreserveSig] int SetProcessingPeriod();
		[PreserveSig] int GetShareMode();
		[PreserveSig] int SetShareMode();
		[PreserveSig] int GetPropertyValue();
		[PreserveSig] int SetPropertyValue();
		[PreserveSig] int SetDefaultEndpoint([MarshalAs(UnmanagedType.LPWStr)] string deviceId, NAudioApi.Role role);
	}

	[ComImport, Guid("870af99c-171d-4f9e-af0d-e63df40c2bc9")]
	private class PolicyConfigClient { }
}
