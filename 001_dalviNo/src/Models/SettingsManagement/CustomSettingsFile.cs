using System.Collections.Generic;

namespace dalviNo.Models.SettingsManagement;

/// <summary>
/// The loaded custom settings file: its settings per section (the settings class they belong to,
/// e.g. "dalviNo.Properties.Settings") and the hash of its content, which tells a changed file.
/// </summary>
public class CustomSettingsFile
{
    public string Hash { get; }
    public IReadOnlyDictionary<string, List<CustomSetting>> Sections { get; }

    public CustomSettingsFile(string hash, IReadOnlyDictionary<string, List<CustomSetting>> sections)
    {
        Hash = hash;
        Sections = sections;
    }
}
