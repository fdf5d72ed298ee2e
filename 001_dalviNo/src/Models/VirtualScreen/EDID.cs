using System;
using System.Text;

namespace dalviNo.Models.VirtualScreen;

/// <summary>
/// The 128-byte EDID 1.3 base block a virtual monitor reports to Windows: manufacturer "WVI"
/// with the given product code, serial number and date of manufacture, a digital sRGB display,
/// and four 18-byte descriptors. Descriptor 1 is the preferred timing (set with
/// SetDetailedTimingDescriptor); descriptors 2 and 3 hold the monitor name and range limits, and
/// descriptor 4 is unused. The last byte makes the sum of all 128 bytes a multiple of 256.
/// </summary>
public class EDID
{
    private const int BLOCK_SIZE = 128;
    private const int DESCRIPTOR_SIZE = 18;
    private const int FIRST_DESCRIPTOR_OFFSET = 54;
    private const string MANUFACTURER = "WVI";
    private const string MONITOR_NAME = "VirtualScreen";

    private static readonly byte[] m_header = [0x00, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0x00];

    // Chromaticity of sRGB (red 0.640/0.330, green 0.300/0.600, blue 0.150/0.060, white D65
    // 0.3127/0.3290) as 10-bit fractions: low bits first, then the 8 high bits of each
    private static readonly byte[] m_sRGBChromaticity = [0xEE, 0x91, 0xA3, 0x54, 0x4C, 0x99, 0x26, 0x0F, 0x50, 0x54];

    private readonly byte[] m_data = new byte[BLOCK_SIZE];

    /// <summary>
    /// Active width in pixels of the preferred timing (descriptor 1); 0 until it is set.
    /// </summary>
    public int Width { get; private set; }
    /// <summary>
    /// Active height in lines of the preferred timing (descriptor 1); 0 until it is set.
    /// </summary>
    public int Height { get; private set; }

    public EDID(byte week, ushort year, short product, short serial)
    {
        Array.Copy(m_header, m_data, m_header.Length);

        // Three letters of 5 bits each (A = 1), big-endian
        ushort manufacturer = (ushort)(((MANUFACTURER[0] - 'A' + 1) << 10) | ((MANUFACTURER[1] - 'A' + 1) << 5) | (MANUFACTURER[2] - 'A' + 1));
        m_data[8] = (byte)(manufacturer >> 8);
        m_data[9] = (byte)manufacturer;
        // Product code and serial number are little-endian
        m_data[10] = (byte)product;
        m_data[11] = (byte)(product >> 8);
        m_data[12] = (byte)serial;
        m_data[13] = (byte)(serial >> 8);
        m_data[14] = 0;
        m_data[15] = 0;
        m_data[16] = week;
        m_data[17] = (byte)(year - 1990);
        // EDID version 1.3
        m_data[18] = 1;
        m_data[19] = 3;
        // Digital input
        m_data[20] = 0x80;
        // Gamma 2.2 stored as (gamma * 100) - 100
        m_data[23] = 120;
        // RGB colour display, sRGB is the default colour space, descriptor 1 is the preferred timing
        m_data[24] = 0x0E;
        Array.Copy(m_sRGBChromaticity, 0, m_data, 25, m_sRGBChromaticity.Length);
        // No established timings (bytes 35 to 37); the 8 standard timings are unused (01 01)
        for (int i = 38; i < FIRST_DESCRIPTOR_OFFSET; i++)
        {
            m_data[i] = 0x01;
        }

        SetMonitorNameDescriptor(2);
        SetRangeLimitsDescriptor(3);
        SetDummyDescriptor(4);
    }

    /// <summary>
    /// Writes a detailed timing descriptor (index 1 to 4). The pixel clock is in kHz and is
    /// stored in units of 10 kHz; blanking, sync offset (front porch) and sync pulse width are in
    /// pixels resp. lines, the image size in millimetres. Sync is digital separate with positive
    /// polarity. Descriptor 1 also gives Width and Height.
    /// </summary>
    public void SetDetailedTimingDescriptor(int index, int pixelClockKHz,
        int hActive, int hBlanking, int vActive, int vBlanking,
        int hSyncOffset, int hSyncPulseWidth, int vSyncOffset, int vSyncPulseWidth,
        int hImageSizeMM, int vImageSizeMM, int hBorder, int vBorder)
    {
        int offset = GetDescriptorOffset(index);
        int pixelClock = pixelClockKHz / 10;

        m_data[offset + 0] = (byte)pixelClock;
        m_data[offset + 1] = (byte)(pixelClock >> 8);
        m_data[offset + 2] = (byte)hActive;
        m_data[offset + 3] = (byte)hBlanking;
        m_data[offset + 4] = (byte)(((hActive >> 8) & 0x0F) << 4 | ((hBlanking >> 8) & 0x0F));
        m_data[offset + 5] = (byte)vActive;
        m_data[offset + 6] = (byte)vBlanking;
        m_data[offset + 7] = (byte)(((vActive >> 8) & 0x0F) << 4 | ((vBlanking >> 8) & 0x0F));
        m_data[offset + 8] = (byte)hSyncOffset;
        m_data[offset + 9] = (byte)hSyncPulseWidth;
        m_data[offset + 10] = (byte)((vSyncOffset & 0x0F) << 4 | (vSyncPulseWidth & 0x0F));
        m_data[offset + 11] = (byte)(((hSyncOffset >> 8) & 0x03) << 6 | ((hSyncPulseWidth >> 8) & 0x03) << 4
                                     | ((vSyncOffset >> 4) & 0x03) << 2 | ((vSyncPulseWidth >> 4) & 0x03));
        m_data[offset + 12] = (byte)hImageSizeMM;
        m_data[offset + 13] = (byte)vImageSizeMM;
        m_data[offset + 14] = (byte)(((hImageSizeMM >> 8) & 0x0F) << 4 | ((vImageSizeMM >> 8) & 0x0F));
        m_data[offset + 15] = (byte)hBorder;
        m_data[offset + 16] = (byte)vBorder;
        // Not interlaced, no stereo, digital separate sync, +vsync, +hsync
        m_data[offset + 17] = 0x1E;

        if (index == 1)
        {
            Width = hActive;
            Height = vActive;
            // The maximum image size in cm follows the preferred timing's image size
            m_data[21] = (byte)Math.Min(255, (hImageSizeMM + 5) / 10);
            m_data[22] = (byte)Math.Min(255, (vImageSizeMM + 5) / 10);
        }
    }

    /// <summary>
    /// A copy of the block with its checksum.
    /// </summary>
    public byte[] GetData()
    {
        byte[] data = (byte[])m_data.Clone();

        int sum = 0;
        for (int i = 0; i < BLOCK_SIZE - 1; i++)
        {
            sum += data[i];
        }
        data[BLOCK_SIZE - 1] = (byte)((256 - (sum % 256)) % 256);

        return data;
    }

    private static int GetDescriptorOffset(int index)
    {
        if (index < 1 || index > 4)
        {
            throw new ArgumentOutOfRangeException(nameof(index), index, "EDID 1.3 has the descriptors 1 to 4");
        }
        return FIRST_DESCRIPTOR_OFFSET + (index - 1) * DESCRIPTOR_SIZE;
    }

    /// <summary>
    /// Display descriptors start with 00 00 00, a tag byte and 00; text is ended by 0A and padded
    /// with spaces.
    /// </summary>
    private void SetDisplayDescriptor(int index, byte tag, byte[] payload)
    {
        int offset = GetDescriptorOffset(index);
        Array.Clear(m_data, offset, DESCRIPTOR_SIZE);
        m_data[offset + 3] = tag;
        Array.Copy(payload, 0, m_data, offset + 5, payload.Length);
    }

    private void SetMonitorNameDescriptor(int index)
    {
        byte[] name = new byte[13];
        Array.Fill(name, (byte)0x20);
        Encoding.ASCII.GetBytes(MONITOR_NAME, 0, MONITOR_NAME.Length, name, 0);
        if (MONITOR_NAME.Length < name.Length)
        {
            name[MONITOR_NAME.Length] = 0x0A;
        }
        SetDisplayDescriptor(index, 0xFC, name);
    }

    /// <summary>
    /// Range limits covering the timings the app sets: 24 to 75 Hz vertical, 30 to 160 kHz
    /// horizontal, pixel clock up to 600 MHz, no secondary timing formula.
    /// </summary>
    private void SetRangeLimitsDescriptor(int index)
    {
        SetDisplayDescriptor(index, 0xFD, [24, 75, 30, 160, 60, 0x00, 0x0A, 0x20, 0x20, 0x20, 0x20, 0x20, 0x20]);
    }

    private void SetDummyDescriptor(int index)
    {
        SetDisplayDescriptor(index, 0x10, []);
    }
}
