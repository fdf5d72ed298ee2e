// Stand-in for the AudioSwitch.CoreAudioApi types of the in-house AudioSwitch build (no package):
// Windows Core Audio endpoints, handed on to the served NAudio.Wasapi.
using System.Collections;
using NAudioApi = NAudio.CoreAudioApi;

namespace AudioSwitch.CoreAudioApi;

/// <summary>Direction of an audio endpoint (Windows' EDataFlow)</summary>
public enum EDataFlow
{
	eRender
}

/// <summary>An audio endpoint device</summary>
public class MMDevice
{
	private readonly NAudioApi.MMDevice m_device;

	internal MMDevice(NAudioApi.MMDevice device) => m_device = device;

	public string FriendlyName => m_device.FriendlyName;

	/// <summary>The endpoint ID string, as taken by EndPoints.SetDefaultDevice</summary>
	public string ID => m_device.ID;

	/// <summary>Master volume and mute of the endpoint</summary>
	public NAudioApi.AudioEndpointVolume AudioEndpointVolume => m_device.AudioEndpointVolume;
}

/// <summary>The endpoints of one direction, as enumerated at the last refresh</summary>
public class MMDeviceCollection : IEnumerable<MMDevice>
{
	private readonly List<MMDevice> m_devices;

	internal MMDeviceCollection(List<MMDevice> devices) => m_devices = devices;

	public IEnumerator<MMDevice> GetEnumerator() => m_devices.GetEnumerator();

	IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
