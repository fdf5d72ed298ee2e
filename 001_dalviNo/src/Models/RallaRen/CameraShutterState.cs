namespace dalviNo.Models.RallaRen
{
    // ControlProtocol v1.6.2 (VZ, VZC and CBP)
    public enum CameraShutterState : byte
    {
        /// <summary>
        /// Byte values as given in the control protocol.
        /// </summary>
        Closed = 0,
        Open = 1
    }
}
