namespace dalviNo.Models.RallaRen
{
    // ControlProtocol v1.6.2 (VZ, VZC and CBP)
    public enum CameraMoveX : byte
    {
        /// <summary>
        /// Stop is 0, the value that ends pan movement.
        /// </summary>
        Stop = 0x00,
        Left = 0x01,
        Right = 0x02,
    }
}
