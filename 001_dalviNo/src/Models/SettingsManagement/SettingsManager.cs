using NLog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Reflection;
using System.Text.Json;
using System.Xml;
using System.Configuration;
using dalviNo.Properties;

namespace dalviNo.Models.SettingsManagement;

/// <summary>
/// Merges the administrator-supplied custom settings file into the user settings and into the
/// application's .config file. The file is read once, in the constructor. When no file was loaded,
/// every query returns empty or false and both sync methods return false without touching anything.
/// </summary>
public class SettingsManager : Interfaces.ISettingsManager
{
    private static readonly Logger m_logger = LogManager.GetCurrentClassLogger();
    private const string m_loggingSettingsSectionName = "dalviNo.Properties.LoggingSettings";
    private const string m_settingsSectionName = "dalviNo.Properties.Settings";

    private readonly CustomSettingsFile m_settingsFile;

    public bool HasCustomSettings => (m_settingsFile != null);

    public IEnumerable<CustomSetting> CustomLoggingSettings { get {
        if(m_settingsFile == null) {
            return Array.Empty<CustomSetting>();
        }
        return CustomSettingsReader.GetSettingsForSection(m_settingsFile, m_loggingSettingsSectionName);
    } }
    public IEnumerable<CustomSetting> CustomSettings { get {
        if (m_settingsFile == null) {
            return Array.Empty<CustomSetting>();
        }
        return CustomSettingsReader.GetSettingsForSection(m_settingsFile, m_settingsSectionName);
    } }

    /// <summary>
    /// True only for the ForcedAndNotEditable rollout. Each property re-reads the settings section
    /// on every call.
    /// </summary>
    public bool ForcedFavorites => CustomSettings.Any(s => s.Name == "FavoriteDevices" && s.Rollout == Rollout.ForcedAndNotEditable);
    public bool ForcedCheckForUpdates => CustomSettings.Any(s => s.Name == "CheckForUpdates" && s.Rollout == Rollout.ForcedAndNotEditable);
    public bool ForcedSSOUsingOSPrimaryAccount => CustomSettings.Any(s => s.Name == "WebView2AllowSSOUsingOSPrimaryAccount" && s.Rollout == Rollout.ForcedAndNotEditable);
    public bool ForcedStorageLocation => CustomSettings.Any(s => s.Name == "StorageLocation" && s.Rollout == Rollout.ForcedAndNotEditable);

    public bool ForcedDualShare => CustomSettings.Any(s => s.Name == "ScreenShareDualShareEnabled" && s.Rollout == Rollout.ForcedAndNotEditable);
    public bool ForcedAudio => CustomSettings.Any(s => s.Name == "ScreenShareAudioEnabled" && s.Rollout == Rollout.ForcedAndNotEditable);
    public bool ForcedAutoStop => CustomSettings.Any(s => s.Name == "ScreenShareAutoStop" && s.Rollout == Rollout.ForcedAndNotEditable);
    public bool Forced4K => CustomSettings.Any(s => s.Name == "ScreenShareUse4K" && s.Rollout == Rollout.ForcedAndNotEditable);
    public bool ForcedAutoDisplayName => CustomSettings.Any(s => s.Name == "ScreenShareAutoDisplayName" && s.Rollout == Rollout.ForcedAndNotEditable);


    /// <summary>
    /// The custom file is read only here, so a changed file or path takes effect only after a
    /// restart.
    /// </summary>
    public SettingsManager() {
        //In case the user changes the path, he needs to restart the app - nothing we can do about that since the user settings need to be loaded early on
        m_settingsFile = CustomSettingsReader.Load();
    }

    /// <summary>
    /// Apply and save custom settings into user config when new appversion is not equal to user config appversion.
    /// If Custom Settings updated (CustomSettingsHash) apply only Forced settings to User Settings.
    /// </summary>
    /// <returns>True if user settings were changed/saved, otherwise false.</returns>
    public bool SyncWithUserSettings() {
        if (m_settingsFile == null) {
            return false;
        }

        // Split the custom settings into logging settings and the rest
        var loggingSettings = CustomSettingsReader.GetSettingsForSection(m_settingsFile, m_loggingSettingsSectionName).ToList();
        var settings = CustomSettingsReader.GetSettingsForSection(m_settingsFile, m_settingsSectionName).ToList();
        if (loggingSettings.Count == 0 && settings.Count == 0) {
            // Nothing to merge
            return false;
        }

        // A hash that differs from the stored one marks the file as new, including the first run
        // with this file. Only a new file reapplies ForcedButEditable values.
        string newCustomSettingsHash = m_settingsFile.Hash;
        string oldCustomSettingsHash = Settings.Default.CustomSettingsHash;
        bool isNewCustomFile = !string.Equals(newCustomSettingsHash, oldCustomSettingsHash);

        // Apply custom logging settings to our user settings
        // Strict types and no fallbacks, because the xml schema validation guarantees type and existence.
        // The cast (JsonElement)setting.Value is guaranteed to be sucessfull by the JSON-to-CustomSetting conversion.
        bool loggingSettingsChanged = false, settingsChanged = false;
        if (loggingSettings.Count > 0) {
            ApplyUserSettingsChanges(loggingSettings, m_loggingSettingsSectionName, isNewCustomFile, ref loggingSettingsChanged);
        }
        if(settings.Count > 0) {
            ApplyUserSettingsChanges(settings, m_settingsSectionName, isNewCustomFile, ref settingsChanged);
        }

        // Save failures are only logged. The method still returns true for changes that may not
        // have been persisted.
        try {
            if (loggingSettingsChanged) {
                LoggingSettings.Default.Save();
            }
            if (settingsChanged) {
                Settings.Default.Save();
            }
        }
        catch (Exception ex) {
            m_logger.Error(ex, $"{nameof(SettingsManager)}.{nameof(SyncWithUserSettings)}: Failed to save user settings after applying custom settings");
        }

        // The hash is stored after applying, so ForcedButEditable values are pushed once per new
        // file and user edits survive later starts. This save is outside the try block, so its
        // exceptions reach the caller.
        if (isNewCustomFile) {
            Settings.Default.CustomSettingsHash = newCustomSettingsHash;
            Settings.Default.Save();
        }

        return (loggingSettingsChanged || settingsChanged); //True if user settings were changed/saved, otherwise false.
    }

    /// <summary>
    /// UpdateDefault is never written to user settings. ForcedButEditable is written only for a new
    /// file. ForcedAndNotEditable is rewritten on every sync, which undoes user edits. Any other
    /// rollout is skipped.
    /// </summary>
    private static void ApplyUserSettingsChanges(List<CustomSetting> settings, string sectionName, bool isNewCustomFile, ref bool userSettingsChanged) {
        foreach (var setting in settings) {
            if (string.IsNullOrEmpty(setting.Name)) {
                continue; // Skip settings without a name
            }

            switch (setting.Rollout) { 
            case Rollout.UpdateDefault: continue;
            case Rollout.ForcedButEditable: if(!isNewCustomFile) continue; break;
            case Rollout.ForcedAndNotEditable: break; //fall through to apply
            default: continue; //should not be hit due to XML validation
            }

            ApplyToUserSetting(setting, sectionName, ref userSettingsChanged);
        }

    }

    /// <summary>
    /// The value types are tried in order: bool, then string, then numeric or raw fallback. The
    /// first path that finds a matching setting returns. An unknown section name is logged and
    /// nothing is changed.
    /// </summary>
    private static void ApplyToUserSetting(CustomSetting s, string sectionName, ref bool changedFlag) {
        const string locFunctionName = $"{nameof(SettingsManager)}.{nameof(ApplyToUserSetting)}";
        Type? targetType;
        ApplicationSettingsBase? targetSettings;
        if (sectionName.Equals(m_loggingSettingsSectionName)) {
            targetType = typeof(LoggingSettings);
            targetSettings = LoggingSettings.Default;
        } else if (sectionName.Equals(m_settingsSectionName)) {
            targetType = typeof(Settings);
            targetSettings = Settings.Default;
        }
        else {
            m_logger.Error($"{locFunctionName}: Unknown settings section '{sectionName}' for applying user setting '{s.Name}'");
            return;
        }

        try {
            //Some user settings are not custom classes, but strings or bools we can just set directly
            if (s.TryGetBoolean(out bool boolValue)) {
                // A typed bool property is set through reflection. Otherwise the value goes
                // through the settings indexer, as long as a property with that name is
                // registered.
                var prop = targetType.GetProperty(s.Name);
                if (prop != null && prop.PropertyType == typeof(bool)) {
                    bool current = (bool)prop.GetValue(targetSettings)!;
                    if (current != boolValue) {
                        prop.SetValue(targetSettings, boolValue);
                        changedFlag = true;
                    }
                    return;
                }
                else {
                    var userSetting = targetSettings.Properties.Cast<SettingsProperty>().FirstOrDefault(p => p.Name == s.Name);
                    if (userSetting != null) {
                        object? current = targetSettings[s.Name];
                        // A null current value counts as a change.
                        if (current == null || !current.Equals(boolValue)) {
                            targetSettings[s.Name] = boolValue; //will probably work due to type being ensured by xml schema validation
                            changedFlag = true;
                        }
                        return;
                    }
                }
            }

            if (s.GetString() is string stringValue) {
                // This is reached only if the bool path did not return. The same typed-property
                // path is used first, then the indexer fallback.
                var prop = targetType.GetProperty(s.Name);
                if (prop != null && prop.PropertyType == typeof(string)) {
                    string? current = prop.GetValue(targetSettings) as string;
                    if (current != stringValue) {
                        prop.SetValue(targetSettings, stringValue);
                        changedFlag = true;
                    }
                    return;
                }
                else {
                    var userSetting = targetSettings.Properties.Cast<SettingsProperty>().FirstOrDefault(p => p.Name == s.Name);
                    if (userSetting != null) {
                        string? current = targetSettings[s.Name] as string;
                        if (current != stringValue) {
                            targetSettings[s.Name] = stringValue; //will probably work due to type being ensured by xml schema validation
                            changedFlag = true;
                        }
                        return;
                    }
                }
            }

            // Fallback: convert other JSON types (String -> string handled above)
            string rawValue = s.Value.GetRawText();
            // If no public property has this name, the setting is silently ignored.
            var propInfo = targetType.GetProperty(s.Name);
            if (propInfo != null) {
                Type targetPropType = propInfo.PropertyType;

                //Target Settings are all string or bool, so the unconvertable types are probably classes than need to be serialized
                try {
                    object? convertedValue = null;
                    // Int and long are converted only from JSON numbers. Any other target gets the
                    // raw JSON text, for example {"a":1}. If the target type cannot take a string,
                    // SetValue throws and the inner catch logs the failure.
                    if (targetPropType == typeof(int) && s.Value.ValueKind == JsonValueKind.Number) {
                        convertedValue = s.Value.GetInt32();
                    }
                    else if (targetPropType == typeof(long) && s.Value.ValueKind == JsonValueKind.Number) {
                        convertedValue = s.Value.GetInt64();
                    }
                    else {
                        // Fall back to string representation for other types (enums? other simple types?)
                        convertedValue = rawValue;
                    }

                    // Boxed values are compared, so setting an unchanged value does not flag a
                    // change.
                    if (convertedValue != null && !Equals(propInfo.GetValue(targetSettings), convertedValue)) {
                        propInfo.SetValue(targetSettings, convertedValue);
                        changedFlag = true;
                    }
                }
                catch (Exception ex) {
                    m_logger.Error(ex, $"{locFunctionName}: Failed to apply user setting '{s.Name}' (conversion to target type '{targetPropType}' failed)");
                }
            }
        }
        catch (Exception ex) {
            m_logger.Error(ex, locFunctionName + ": Failed to apply user setting '" + s.Name + "'");
        }
    }

    /// <summary>
    /// Writes the custom values as defaults into the userSettings section of the application's
    /// .config file. Rollout is not checked here, so UpdateDefault values are written as well.
    /// Returns false on a missing file, no settings, or a load or save failure.
    /// </summary>
    public bool SyncWithAppSettings() {
        if (m_settingsFile == null) {
            return false;
        }

        const string locFunctionName = $"{nameof(SettingsManager)}.{nameof(SyncWithAppSettings)}";

        // Split the custom settings into logging settings and the rest
        var loggingSettings = CustomSettingsReader.GetSettingsForSection(m_settingsFile, m_loggingSettingsSectionName).ToList();
        var settings = CustomSettingsReader.GetSettingsForSection(m_settingsFile, m_settingsSectionName).ToList();
        if (loggingSettings.Count == 0 && settings.Count == 0) {
            return false;
        }

        // Compute app config path as the location of the .exe file
        string? configPath = AssemblyLocationConfigPath();
        // A missing config file is never created.
        if (string.IsNullOrEmpty(configPath) || !File.Exists(configPath)) {
            return false;
        }

        // Load the app config as XML doc
        XmlDocument doc = new XmlDocument();
        try {
            doc.Load(configPath);
        } catch (Exception ex) {
            m_logger.Error(ex, locFunctionName + ": Failed to load app config from '" + configPath + "'");
            return false;
        }

        // Apply custom settings (if any) to app config xml doc
        var nsMgr = new XmlNamespaceManager(doc.NameTable);
        bool configChanged = false;
        if (loggingSettings.Count > 0) {
            ApplyAppSettingsChanges(loggingSettings, m_loggingSettingsSectionName, doc, nsMgr, ref configChanged);
        }
        if (settings.Count > 0) {
            ApplyAppSettingsChanges(settings, m_settingsSectionName, doc, nsMgr, ref configChanged);
        }

        // Save the app config xml doc back to the app config file
        if (configChanged) {
            try {
                doc.Save(configPath);
            }
            catch (Exception ex) {
                m_logger.Error(ex, locFunctionName + ": Failed to save modified app config");
                return false;
            }
        }

        // Indicate whether we modified the app config
        return configChanged;
    }

    /// <summary>
    /// An exception stops the remaining settings of this section. Changes made before it stay in
    /// the document and in the changed flag.
    /// </summary>
    private static void ApplyAppSettingsChanges(List<CustomSetting> settings, string settingsSectionName, XmlDocument doc, XmlNamespaceManager nsMgr, ref bool changed) {
        try {
            foreach (var setting in settings) {
                if (string.IsNullOrEmpty(setting.Name)) {
                    continue; // Skip settings without a name
                }

                // Only settings that already exist in the config are updated. New setting elements
                // are never added.
                string? xpath = $"/configuration/userSettings/{settingsSectionName}/setting[@name='{XmlEscape(setting.Name)}']";
                if (doc.SelectSingleNode(xpath, nsMgr) is not XmlElement settingElement)
                {
                    continue; // Setting not found in app config
                }

                // A setting element without a value child gets an empty one appended before it is
                // filled.
                XmlElement? valueElement = settingElement.SelectSingleNode("value") as XmlElement;
                if (valueElement == null) {
                    valueElement = doc.CreateElement("value");
                    settingElement.AppendChild(valueElement);
                }

                string newValue = ConvertJsonElementToConfigValue(setting.Value);
                if (valueElement.InnerText != newValue) {
                    valueElement.InnerText = newValue;
                    changed = true;
                }
            }
        }
        catch (Exception ex) {
            m_logger.Error(ex, $"{nameof(SettingsManager)}.{nameof(ApplyAppSettingsChanges)}: Failed to apply app settings changes for section '{settingsSectionName}'");
        }
    }

    private static string XmlEscape(string input) {
        // Minimal escaping for attribute/element text; keep simple to avoid full XML encoding dependencies
        return input.Replace("'", "&apos;").Replace("\"", "&quot;");
    }

    /// <summary>
    /// Booleans become "True" and "False". Numbers keep their JSON text, so 1.50 stays "1.50".
    /// Strings are written unquoted. Objects and arrays are written as raw JSON.
    /// </summary>
    private static string ConvertJsonElementToConfigValue(JsonElement elem) {
        return elem.ValueKind switch {
            JsonValueKind.True => "True",
            JsonValueKind.False => "False",
            //We can just always get the raw text to simplify
            JsonValueKind.Number => elem.GetRawText(),
            JsonValueKind.String => elem.GetString() ?? string.Empty,
            _ => elem.GetRawText() // fallback; may include quotes for strings
        };
    }

    /// <summary>
    /// The path is the entry assembly's file path plus ".config", for example App.dll becomes
    /// App.dll.config. Returns null when the location cannot be read.
    /// </summary>
    private static string? AssemblyLocationConfigPath() {
        try {
            var asm = Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly();
            if (asm != null) {
                return asm.Location + ".config";
			}
        } catch (Exception ex) {
            m_logger.Error(ex, $"{nameof(SettingsManager)}.{nameof(AssemblyLocationConfigPath)}: Failed to get assembly config location");
        }

        return null;
    }


}
