using System.Xml.Serialization;

namespace UpdateTool;

// The contents of the config file (UpdateSettings.xml) and of the update information file, read by XMLFunctions
// with XmlSerializer. XmlSerializer can't fill System.Version, so each version is read as a string attribute.

public class LorviRioUpdateSettings
{
    public GeneralSettings General { get; set; } = new();
    public ApplicationSettings Application { get; set; } = new();

    public class GeneralSettings
    {
        public string Logfile { get; set; } = string.Empty;
        public string UpdateInfosFile { get; set; } = string.Empty;
    }

    public class ApplicationSettings
    {
        public string Name { get; set; } = string.Empty;
        public string Executable { get; set; } = string.Empty;
        public bool Restart { get; set; }
    }
}

public class LorviRioUpdateInfos
{
    public GeneralInfos General { get; set; } = new();

    [XmlArrayItem("Version")]
    public List<VersionEntry> Versions { get; set; } = [];

    public class GeneralInfos
    {
        [XmlElement("Changes")]
        public List<Changes> Changes { get; set; } = [];
    }
}

public class VersionEntry
{
    [XmlIgnore]
    public Version Version { get; set; } = new();

    [XmlIgnore]
    public Version MinSupportedOSVersion { get; set; } = new();

    [XmlAttribute("Version")]
    public string VersionText { get => Version.ToString(); set => Version = Version.Parse(value); }

    [XmlAttribute("MinSupportedOSVersion")]
    public string MinSupportedOSVersionText { get => MinSupportedOSVersion.ToString(); set => MinSupportedOSVersion = Version.Parse(value); }

    [XmlArrayItem("Platform")]
    public List<PlatformEntry> Platforms { get; set; } = [];
}

public class PlatformEntry
{
    [XmlAttribute]
    public PlatformType Type { get; set; }

    [XmlArrayItem("Download")]
    public List<FileItem> Downloads { get; set; } = [];
}

public class FileItem
{
    [XmlAttribute]
    public FileItemType Type { get; set; }

    [XmlAttribute]
    public int Size { get; set; }

    [XmlAttribute]
    public string Url { get; set; } = string.Empty;
}

public class Changes
{
    [XmlAttribute]
    public string Language { get; set; } = string.Empty;

    [XmlElement("Change")]
    public List<Change> ChangeList { get; set; } = [];
}

public class Change
{
    [XmlAttribute]
    public bool IsTitle { get; set; }

    // only the title entries carry the version they describe
    [XmlIgnore]
    public Version? Version { get; set; }

    [XmlAttribute("Version")]
    public string? VersionText { get => Version?.ToString(); set => Version = value is null ? null : Version.Parse(value); }

    [XmlText]
    public string Text { get; set; } = string.Empty;
}
