using dalviNo.Models.VirtualScreen;
using Xunit;

namespace dalviNo.Tests;

public class EdidTests
{
	/// <summary>The virtual screen's EDID as VirtualScreenSource builds it for 1080p60.</summary>
	private static EDID Create1080p()
	{
		var edid = new EDID(23, 2024, 0x0100, 108);
		edid.SetDetailedTimingDescriptor(1, 148500, 1920, 280, 1080, 45, 88, 44, 4, 5, 1920, 1080, 0, 0);
		return edid;
	}

	[Fact]
	public void Block_HasHeaderIdentityVersionAndChecksum()
	{
		byte[] data = Create1080p().GetData();

		Assert.Equal(128, data.Length);
		Assert.Equal(new byte[] { 0x00, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0x00 }, data[..8]);
		// "WVI" in 5-bit letters, product 0x0100 (Windows names the monitor WVI0100, the id the virtual
		// screen is looked up by) and serial 108 little-endian, week 23, 2024 - 1990
		Assert.Equal(new byte[] { 0x5E, 0xC9, 0x00, 0x01, 108, 0, 0, 0, 23, 34, 1, 3 }, data[8..20]);
		Assert.Equal(0, data.Sum(b => b) % 256);
	}

	[Fact]
	public void DetailedTimingDescriptor_Encodes1080p60AndGivesTheScreenSize()
	{
		EDID edid = Create1080p();
		byte[] data = edid.GetData();

		// The CTA-861 1920x1080@60 timing: 148.5 MHz, 280/45 blanking, 88/44 and 4/5 sync
		Assert.Equal(new byte[] { 0x02, 0x3A, 0x80, 0x18, 0x71, 0x38, 0x2D, 0x40, 0x58, 0x2C, 0x45, 0x00 }, data[54..66]);
		Assert.Equal((1920, 1080), (edid.Width, edid.Height));

		edid.SetDetailedTimingDescriptor(1, 594000, 3840, 560, 2160, 90, 176, 88, 8, 10, 1920, 1080, 0, 0);
		data = edid.GetData();
		Assert.Equal(new byte[] { 0x08, 0xE8, 0x00, 0x30, 0xF2, 0x70, 0x5A, 0x80, 0xB0, 0x58, 0x8A, 0x00 }, data[54..66]);
		Assert.Equal((3840, 2160), (edid.Width, edid.Height));
		Assert.Equal(0, data.Sum(b => b) % 256);
	}
}
