using System;

namespace dalviNo.Models.VirtualScreen;

/// <summary>
/// Handle of a monitor created on the virtual graphics adapter.
/// </summary>
public class VirtualMonitor
{
    public Guid Id { get; }
    public byte[] Edid { get; }
    public int Width { get; }
    public int Height { get; }

    public VirtualMonitor(Guid id, byte[] edid, int width, int height)
    {
        Id = id;
        Edid = edid;
        Width = width;
        Height = height;
    }

    public override string ToString() => $"{Id} ({Width}x{Height})";
}
