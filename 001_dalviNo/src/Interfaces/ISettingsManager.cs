/*
 * Declares access to custom settings and to one Forced flag per setting that can be forced. It
 * also syncs those settings with the app and user settings, each sync reporting success as a bool.
 */
using dalviNo.Models.SettingsManagement;

namespace dalviNo.Interfaces;

public interface ISettingsManager
{
    bool HasCustomSettings { get; }
    IEnumerable<CustomSetting> CustomLoggingSettings { get; }
    IEnumerable<CustomSetting> CustomSettings { get; }
    bool ForcedFavorites { get; }
    bool ForcedCheckForUpdates { get; }
    bool ForcedSSOUsingOSPrimaryAccount { get; }
    bool ForcedStorageLocation { get; }
    bool ForcedDualShare { get; }
    bool ForcedAudio { get; }
    bool ForcedAutoStop { get; }
    bool Forced4K { get; }
    bool ForcedAutoDisplayName { get; }

    bool SyncWithAppSettings();
    bool SyncWithUserSettings();
}
