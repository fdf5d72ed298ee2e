/*
 * Virtual screen install states, from Unknown at 0 up to an active monitor.
 */
namespace dalviNo.Models.ScreenSharing
{
    public enum VirtualScreenState
    {
        Unknown = 0,
        NotInstalled,
        Installed_Outdated,
        Installed_NoMonitor,
        Installed_MonitorActive
    }
}
