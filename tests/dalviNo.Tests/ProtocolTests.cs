using System.Net;
using System.Text;
using dalviNo.Helper;
using dalviNo.Models.RallaRen;
using Xunit;

namespace dalviNo.Tests;

/// <summary>
/// The device protocol ("RallaRen" Prot2 frames) as the app's discovery and login use it.
/// </summary>
public class ProtocolTests
{
    /// <summary>
    /// A fake device answering the identification commands as a device does (see the protocol note).
    /// </summary>
    private static byte[] FakeDevice(byte[] request)
    {
        RallaRenCommand cmd = RallaRenCommand.Parse(request);
        byte[] param = cmd.Command switch
        {
            0xCB00 => Encoding.ASCII.GetBytes("CBP"),
            0xCB60 => [0x00, 0xBC, 0x61, 0x4E],
            0xCB50 => Encoding.ASCII.GetBytes("{\"melnotro\":{\"version\":\"v1.66a\"}}"),
            0xCB03 => Encoding.ASCII.GetBytes("Room 1"),
            _ => [],
        };
        return param.Length == 0 ? cmd.CreateErrorReply((byte)RallaRenCommand.Errors.InvalidCommand).ToByteArray()
                                 : new RallaRenCommand(cmd.Header, cmd.Command, param).ToByteArray();
    }

    private static RallaRenCommand Ask(ushort command) => RallaRenCommand.TryParse(FakeDevice(new RallaRenCommand(0x08, command).ToByteArray()))!;

    [Fact]
    public void AddDeviceByIp_IdentifiesTheDeviceAtTheTypedAddress()
    {
        Assert.True(DeviceIDHelper.TryParseIPAddress("192.0.2.10", out IPAddress? address));
        Assert.Equal(IPAddress.Parse("192.0.2.10"), address);

        // The identification GETs go out as 08 <cmd16> 00 and come back with the same command.
        Assert.Equal(new byte[] { 0x08, 0xCB, 0x00, 0x00 }, new RallaRenCommand(0x08, 0xCB00).ToByteArray());
        Assert.Equal("CBP", Ask(0xCB00).GetParamAsString());
        Assert.Equal(12345678u, Ask(0xCB60).GetParamAsInteger());
        Assert.Contains("v1.66a", Ask(0xCB50).GetParamAsString());
        Assert.Equal("Room 1", Ask(0xCB03).GetParamAsString());

        RallaRenCommand unknown = Ask(0xCD5F);
        Assert.True(unknown.IsErrorReply);
        Assert.Equal(0xCD5F, unknown.Command);
    }

    [Fact]
    public void ConnectionCode_CarriesAddressAndSeed()
    {
        // [ip0][ip1][seed][ip2][ip3] as a base-26 letter code (A = 0).
        ulong value = (192UL << 32) | (168UL << 24) | (7UL << 16) | (5UL << 8) | 20UL;
        string code = string.Empty;
        for (; value > 0; value /= 26)
        {
            code = (char)('A' + (int)(value % 26)) + code;
        }

        Assert.True(DeviceIDHelper.TryParseConnectionID(code.ToLowerInvariant(), out IPAddress? address, out byte seed));
        Assert.Equal(IPAddress.Parse("192.168.5.20"), address);
        Assert.Equal(7, seed);

        Assert.False(DeviceIDHelper.TryParseConnectionID("BAAA", out _, out _));      // below 2^32
        Assert.False(DeviceIDHelper.TryParseConnectionID("AB-CD", out _, out _));
        Assert.False(DeviceIDHelper.TryParseIPAddress("224.0.0.1", out _));           // multicast
    }

    [Fact]
    public void Frames_LengthFormatsAndErrorReplies()
    {
        // 0x0D: SET with a 2-byte length, for payloads past 255 bytes.
        byte[] payload = Enumerable.Range(0, 300).Select(i => (byte)i).ToArray();
        byte[] frame = new RallaRenCommand(0x0D, 0xCD70, payload).ToByteArray();
        Assert.Equal(new byte[] { 0x0D, 0xCD, 0x70, 0x01, 0x2C }, frame[..5]);
        RallaRenCommand parsed = RallaRenCommand.Parse(frame);
        Assert.True(parsed.IsSetCommand);
        Assert.Equal(payload, parsed.Param);

        // 0x0B01: two header bytes, the second one asking for a 4-byte length.
        frame = new RallaRenCommand(0x0B01, 0xCD28, [1, 2, 3]).ToByteArray();
        Assert.Equal(new byte[] { 0x0B, 0x01, 0xCD, 0x28, 0, 0, 0, 3, 1, 2, 3 }, frame);
        Assert.Equal(new byte[] { 1, 2, 3 }, RallaRenCommand.Parse(frame).Param);

        // A wrong password: error flag on the header, one error-code byte, no length.
        RallaRenCommand error = RallaRenCommand.Parse([0x88, 0xCB, 0x42, 0x07]);
        Assert.True(error.IsErrorReply);
        Assert.Equal(RallaRenCommand.Errors.AccessDenied, error.ErrorCode);
        Assert.Equal(new byte[] { 0x88, 0xCB, 0x42, 0x07 }, new RallaRenCommand(0x08, 0xCB42).CreateErrorReply(7).ToByteArray());
        Assert.True(RallaRenCommand.Parse(new RallaRenCommand(0x0B01, 0xCD28).CreateErrorReply(7).ToByteArray()).IsErrorReply);

        Assert.Null(RallaRenCommand.TryParse([0x08, 0xCB]));
        Assert.Null(RallaRenCommand.TryParse([0x00, 0x00, 0x00]));
        Assert.Null(RallaRenCommand.TryParse([0x08, 0xCB, 0x00, 0x05, 1]));       // shorter than its length
    }

    [Fact]
    public void ReplyParsers_StatusZoomAndAccessToken()
    {
        MelnotroStatus status = new();
        Assert.True(status.Parse([0xFF, 0x00]));
        Assert.Equal(byte.MaxValue, status.MeetingWindowId);
        Assert.True(status.Parse([0x03, 0x01]));
        Assert.Equal(3, status.MeetingWindowId);
        Assert.True(status.MeetingWindowRestricted);
        Assert.False(new MelnotroStatus().Parse([0x03]));

        ZoomSettings zoom = new();
        Assert.True(zoom.Parse([0x01, 0x00, 0x01]));
        Assert.True(zoom.Enabled);
        Assert.False(zoom.VAppControlEnabled);
        Assert.True(zoom.LocalMeetingRoomEnabled);
        Assert.False(new ZoomSettings().Parse([0x01, 0x01]));

        ZoomAccountInfo account = new();
        Assert.True(account.Parse([.. Encoding.UTF8.GetBytes("4711"), 0, 0]));
        Assert.Equal("4711", account.PersonalId);
        Assert.False(new ZoomAccountInfo().Parse([0, 0]));

        // GET 0xCB8A gives [level][token u64]; SET 0xCB8A sends the token alone.
        CBAccessToken token = new();
        Assert.True(token.Parse([0x01, 1, 2, 3, 4, 5, 6, 7, 8]));
        Assert.Equal(AccessLevel.User, token.Level);
        Assert.Equal(new byte[] { 1, 2, 3, 4, 5, 6, 7, 8 }, token.ToByteArray());
        Assert.False(new CBAccessToken().Parse([0x09, 1, 2, 3, 4, 5, 6, 7, 8]));
    }
}
