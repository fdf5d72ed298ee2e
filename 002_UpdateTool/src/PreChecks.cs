using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Security.Claims;
using System.Security.Principal;
using NLog;

namespace UpdateTool;

/// <summary>
/// The tool's state from the command line and the config file, and the checks made before an update.
/// </summary>
public static class PreChecks
{
    private static readonly Logger m_logger = LogManager.GetCurrentClassLogger();
    private const string AdministratorsSid = "S-1-5-32-544";

    public enum UserStatus
    {
        UserIsAdmin,
        UserCanElevateToAdmin,
        UserCannotElevateToAdminIsStandardUser
    }

    public static string[] CmdLineArgs { get; set; } = [];
    public static bool UserStarted { get; set; }
    public static bool IsElevatedRestart { get; set; }
    public static bool HideForm { get; set; }
    public static string ConfigFile { get; set; } = string.Empty;
    public static string BaseProgramDirectory { get; set; } = string.Empty;
    public static string Culture { get; set; } = string.Empty;

    // set from the config file; the log file name is used until the config file is read
    public static string GeneralLogfile { get; set; } = "UpdateTool.log";
    public static string GeneralUpdateInfosFile { get; set; } = string.Empty;
    public static string AppName { get; set; } = string.Empty;
    public static string AppExecutable { get; set; } = string.Empty;
    public static bool AppRestart { get; set; }

    // set from the update information file
    public static List<Change> UpdateChanges { get; set; } = [];
    public static IEnumerable<FileItem> UpdateDownloads { get; set; } = [];

    /// <summary>
    /// True when the process runs with administrator rights (an elevated token).
    /// </summary>
    public static bool IsUserAdmin(bool writeLog)
    {
        var isAdmin = new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator);
        if (writeLog) m_logger.Info($"PreChecks.IsUserAdmin: {isAdmin}");
        return isAdmin;
    }

    /// <summary>
    /// A member of the administrators whose token is filtered by UAC holds their group only for deny, and can elevate.
    /// </summary>
    public static UserStatus CanElevateToAdmin(bool writeLog)
    {
        var identity = WindowsIdentity.GetCurrent();
        var status = UserStatus.UserCannotElevateToAdminIsStandardUser;
        if (new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator))
            status = UserStatus.UserIsAdmin;
        else if (identity.Claims.Any(c => c.Type == ClaimTypes.DenyOnlySid && c.Value == AdministratorsSid))
            status = UserStatus.UserCanElevateToAdmin;
        if (writeLog) m_logger.Info($"PreChecks.CanElevateToAdmin: {status}");
        return status;
    }

    /// <summary>
    /// True when a program of the application's folder (the base directory) runs, other than this process. It is
    /// asked before the config file is read, so it goes by the folder, not by the executable's name.
    /// </summary>
    public static bool IsApplicationRunning()
    {
        var baseDir = string.IsNullOrEmpty(BaseProgramDirectory) ? AppDomain.CurrentDomain.BaseDirectory : BaseProgramDirectory;
        baseDir = Path.TrimEndingDirectorySeparator(Path.GetFullPath(baseDir));
        using var current = Process.GetCurrentProcess();
        foreach (var process in Process.GetProcesses())
        {
            try
            {
                if (process.Id != current.Id && string.Equals(Path.GetDirectoryName(process.MainModule?.FileName), baseDir, StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            catch (Exception)
            {
                // processes of other users or with higher rights can't be read
            }
            finally
            {
                process.Dispose();
            }
        }
        return false;
    }

    /// <summary>
    /// True when a network adapter is up and has a standard gateway.
    /// </summary>
    public static bool IsInternetAvailable()
    {
        return NetworkInterface.GetAllNetworkInterfaces().Any(n => n.OperationalStatus == OperationalStatus.Up
            && n.NetworkInterfaceType != NetworkInterfaceType.Loopback && n.GetIPProperties().GatewayAddresses.Count > 0);
    }

    /// <summary>
    /// The file version of the installed application, or null when it can't be read.
    /// </summary>
    public static Version? GetAppVersion(string baseDir, string exe)
    {
        try
        {
            var info = FileVersionInfo.GetVersionInfo(Path.Combine(baseDir, exe));
            return new Version(info.FileMajorPart, info.FileMinorPart, info.FileBuildPart, info.FilePrivatePart);
        }
        catch (Exception ex)
        {
            m_logger.Error(ex, $"PreChecks.GetAppVersion: Could not read the version of {Path.Combine(baseDir, exe)}");
            return null;
        }
    }

    /// <summary>
    /// Reads the update information file (downloaded first when it is a URL, else a path, relative to the base
    /// program directory) and returns -1 on an error, 0 when the installed version is current, 1 when an update is available.
    /// </summary>
    public static int IsUpdateAvailable()
    {
        const string message = "PreChecks.IsUpdateAvailable";
        var isUrl = Uri.TryCreate(GeneralUpdateInfosFile, UriKind.Absolute, out var uri) && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);
        var updateFile = isUrl ? Path.GetTempFileName() : Path.Combine(BaseProgramDirectory, GeneralUpdateInfosFile);
        try
        {
            if (isUrl)
            {
                using var client = new HttpClient();
                File.WriteAllBytes(updateFile, client.GetByteArrayAsync(uri).GetAwaiter().GetResult());
            }

            if (!XMLFunctions.ReadUpdateFile(updateFile)) return -1;
            m_logger.Info($"{message}: Installed version {App.ChangesViewModel.AppVersion}, update version {App.ChangesViewModel.UpdateVersion}");
            return App.ChangesViewModel.UpdateVersion > App.ChangesViewModel.AppVersion ? 1 : 0;
        }
        catch (Exception ex)
        {
            m_logger.Error(ex, $"{message}: Could not get the update information file {GeneralUpdateInfosFile}");
            return -1;
        }
        finally
        {
            if (isUrl) File.Delete(updateFile);
        }
    }
}
