using System.Diagnostics;
using System.Reflection;
using Xunit;

namespace DevCon.Tests;

/// <summary>
/// Runs DevCon.exe as DrvInstaller does (action, INF, hardware ID, log file): a process under Mono,
/// on the SetupAPI stand-in, with the stand-in's devices in a temporary file. On Linux the exit code
/// arrives as its low 8 bits.
/// </summary>
public sealed class DevConTests : IDisposable
{
    private static readonly string Exe = typeof(DevConTests).Assembly
        .GetCustomAttributes<AssemblyMetadataAttribute>().Single(a => a.Key == "DevConExe").Value!;

    private readonly string dir = Directory.CreateTempSubdirectory("devcon-tests").FullName;

    private string Log => Path.Combine(dir, "DevCon.log");

    private string Devices => Path.Combine(dir, "devices");

    public void Dispose() => Directory.Delete(dir, true);

    private string Inf(string name, string version)
    {
        string path = Path.Combine(dir, name);
        File.WriteAllText(path, "[Version]\r\nSignature=\"$WINDOWS NT$\"\r\n" + version + "\r\n[Manufacturer]\r\n");
        return path;
    }

    // DevCon's exit status and the lines of its log, or of its standard output when it wrote no log.
    private (int Code, string[] Lines) Run(params string[] args)
    {
        File.Delete(Log);
        var start = new ProcessStartInfo("mono") { RedirectStandardOutput = true };
        start.ArgumentList.Add(Exe);
        foreach (string arg in args)
            start.ArgumentList.Add(arg);
        start.Environment["SETUPAPI_DEVICES"] = Devices;
        using Process process = Process.Start(start)!;
        string output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, File.Exists(Log) ? File.ReadAllLines(Log) : output.Split('\n', StringSplitOptions.RemoveEmptyEntries));
    }

    [Fact]
    public void InstallCreatesTheDeviceThenUpdatesItAndUninstallRemovesIt()
    {
        // 16 characters: Mono puts no zero byte after such an array, so the ID needs its own NUL.
        const string hwid = @"Root\DevConTest1";
        string inf = Inf("test.inf", "Class=Media\r\nClassGuid={4d36e96c-e325-11ce-bfc1-08002be10318}");

        var (code, lines) = Run("install", inf, hwid, Log);
        Assert.Equal(0, code);
        Assert.Equal("DevCon: Action     : install", lines[0]);
        Assert.StartsWith("DevCon: UpdateDriver failed, Win32Error=-536870389", lines[4]); // ERROR_NO_SUCH_DEVINST
        Assert.Equal("DevCon: Driver installed successfully", lines[5]);
        Assert.EndsWith($"\t{hwid}\t{inf}", Assert.Single(File.ReadAllLines(Devices)));

        (code, lines) = Run("install", inf, hwid, Log);
        Assert.Equal(0, code);
        Assert.Equal("DevCon: Driver updated successfully", lines[4]);
        Assert.Single(File.ReadAllLines(Devices));

        (code, lines) = Run("uninstall", inf, hwid, Log);
        Assert.Equal(0, code);
        Assert.Equal("DevCon: Driver uninstalled successfully", lines[4]);
        Assert.Empty(File.ReadAllLines(Devices));
    }

    [Fact]
    public void ErrorPathsReturnTheirExitCodes()
    {
        string inf = Inf("test.inf", "Class=Media\r\nClassGuid={4d36e96c-e325-11ce-bfc1-08002be10318}");

        var (code, lines) = Run("install", inf, "X");
        Assert.Equal(-1 & 0xFF, code);
        Assert.StartsWith("DevCon: Usage: devcon.exe", Assert.Single(lines));

        string missing = Path.Combine(dir, "missing.inf");
        (code, lines) = Run("install", missing, "X", Log);
        Assert.Equal(-2 & 0xFF, code);
        Assert.Equal($"DevCon: File {missing} not found!", lines[^1]);

        (code, lines) = Run("remove", inf, "X", Log);
        Assert.Equal(-6 & 0xFF, code);
        Assert.Equal("DevCon: Unknown action 'remove'", lines[^1]);

        // No Class in [Version]: SetupDiGetINFClass fails with ERROR_INVALID_CLASS (0xE0000206),
        // which both actions return.
        string noClass = Inf("noclass.inf", "");
        (code, lines) = Run("install", noClass, "X", Log);
        Assert.Equal(0x06, code);
        Assert.StartsWith("DevCon: SetupDiGetINFClass failed, Win32Error=-536870394", lines[^2]);
        Assert.StartsWith("DevCon: InstallDriver failed, Win32Error=-536870394", lines[^1]);
        (code, lines) = Run("uninstall", noClass, "X", Log);
        Assert.Equal(0x06, code);
        Assert.StartsWith("DevCon: UninstallDriver failed, Win32Error=-536870394", lines[^1]);
    }
}
