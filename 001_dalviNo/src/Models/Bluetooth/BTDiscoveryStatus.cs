/*
 * Bluetooth discovery lifecycle states stored in a byte, with 0xFF as Unknown.
 */
namespace dalviNo.Models.Bluetooth
{
    public enum BTDiscoveryStatus : byte
    {
        Created = 0,
        Started,
        Stopping,
        Stopped,
        Aborted,            

        Unknown = 0xFF

    };
}
