using System.IO;

namespace UpdateTool;

/// <summary>
/// Where the tool's log files lie: the configured log file (a relative name lies in the temp folder, next to
/// the downloads, so both the user's and the elevated instance can write it) and further logs beside it.
/// </summary>
public static class Log
{
    public static string LogFile => Path.Combine(Path.GetTempPath(), PreChecks.GeneralLogfile);

    public static string GetLogFileWithPath(string name)
    {
        return Path.Combine(Path.GetDirectoryName(LogFile)!, name + ".log");
    }
}
