using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using NLog;

namespace dalviNo.Models.SettingsManagement;

/// <summary>
/// Reads the settings an administrator rolls out with the app: a JSON file that maps each section
/// (the settings class) to its settings, e.g.
/// <code>
/// { "dalviNo.Properties.Settings": [ { "Name": "CheckForUpdates", "Rollout": "ForcedAndNotEditable", "Value": false } ],
///   "dalviNo.Properties.LoggingSettings": [ { "Name": "LogDeviceDiscovery", "Rollout": "UpdateDefault", "Value": true } ] }
/// </code>
/// The file is %ProgramData%\LorviRio GmbH\vSolution App\CustomSettings.json, or the file the
/// environment variable DALVINO_CUSTOM_SETTINGS names; it is read once at start.
/// </summary>
public static class CustomSettingsReader
{
    private static readonly Logger m_logger = LogManager.GetCurrentClassLogger();

    private const string PathEnvironmentVariable = "DALVINO_CUSTOM_SETTINGS";

    private static readonly JsonSerializerOptions m_jsonOptions = new() { PropertyNameCaseInsensitive = true };

    private static string FilePath => Environment.GetEnvironmentVariable(PathEnvironmentVariable) is string path && path.Length > 0
        ? path
        : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "LorviRio GmbH", "vSolution App", "CustomSettings.json");

    /// <summary>
    /// Null if there is no custom settings file or it cannot be read.
    /// </summary>
    public static CustomSettingsFile? Load() => Load(FilePath);

    internal static CustomSettingsFile? Load(string path)
    {
        if (!File.Exists(path))
        {
            return null;
        }

        try
        {
            // Read as text, so a UTF-8 byte order mark (as Windows editors write it) is dropped.
            byte[] content = Encoding.UTF8.GetBytes(File.ReadAllText(path));
            var sections = JsonSerializer.Deserialize<Dictionary<string, List<CustomSetting>>>(content, m_jsonOptions);
            if (sections == null)
            {
                m_logger.Error($"{nameof(CustomSettingsReader)}.{nameof(Load)}: '{path}' holds no settings");
                return null;
            }

            m_logger.Info($"{nameof(CustomSettingsReader)}.{nameof(Load)}: Loaded {sections.Values.Sum(s => s?.Count ?? 0)} custom settings from '{path}'");
            return new CustomSettingsFile(Convert.ToHexString(SHA256.HashData(content)), sections);
        }
        catch (Exception ex)
        {
            m_logger.Error(ex, $"{nameof(CustomSettingsReader)}.{nameof(Load)}: Failed to read '{path}'");
            return null;
        }
    }

    /// <summary>
    /// The settings of the section, none if the file has no such section.
    /// </summary>
    public static IEnumerable<CustomSetting> GetSettingsForSection(CustomSettingsFile file, string sectionName)
    {
        return file.Sections.TryGetValue(sectionName, out var settings) && settings != null
            ? settings
            : Enumerable.Empty<CustomSetting>();
    }
}
