/*
 * Reconnect outcome; OK is 0, so the default is OK, not Undefined (-1).
 */
namespace dalviNo.Services
{
    public enum ReconnectDeviceResult
    {
        OK,
        Canceled,
        Failed,
        Undefined = -1
    }
}
