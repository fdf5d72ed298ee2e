/*
 * Device discovery state, with Stopped as the default zero value.
 */
namespace dalviNo.Models.Communication
{
    public enum DeviceDiscoveryServiceState
    {
        Stopped = 0,
        Running = 1,
        Paused = 2,
    };
}
