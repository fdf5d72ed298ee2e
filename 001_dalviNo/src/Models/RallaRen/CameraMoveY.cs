namespace dalviNo.Models.RallaRen
{
    // ControlProtocol v1.6.2 (VZ, VZC and CBP)
    public enum CameraMoveY : byte
    {
        /// <summary>
        /// Stop is 0, the value that ends tilt movement.
        /// </summary>
        Stop = 0x00,
        Down = 0x01,
        Up = 0x02,
    }
}
