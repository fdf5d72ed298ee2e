/*
 * Loads the tool's XML configuration file and update-information file with XmlSerializer and
 * copies their values into static PreChecks fields and App.ChangesViewModel. ReadConfigFile
 * resolves the configuration path and requires the logfile, update-infos file, application name
 * and executable to be present. ReadUpdateFile then picks the version and platform entry that
 * match the running OS, sums the download size for the detected installation type and cuts the
 * changelog down to the chosen version. ReadUpdateFile passes PreChecks.AppName to the registry
 * lookup, so ReadConfigFile has to succeed first. Both methods report failure by returning false.
 */
using MahApps.Metro.Controls;
using NLog;
using System;
using System.Linq;
using System.IO;
using System.Windows;
using System.Xml.Serialization;
using System.Xml;

namespace UpdateTool
{
    static class XMLFunctions
    {
        // Logger
        private static readonly NLog.Logger m_logger = NLog.LogManager.GetCurrentClassLogger();

        // Methods

        public static void ShowMsgBox(string Message, string Caption, MessageBoxButton Buttons, MessageBoxImage Icon)
        {
            // When PreChecks.UserStarted is false, no dialog appears at all, so the error log is
            // then the only record of a failure.
            if (PreChecks.UserStarted)
            {
                MessageBox.Show(Message, "vSolution Update Tool - " + Caption, Buttons, Icon);
            }
        }
        /// <summary>
        /// Returns false on any read, parse or missing-value failure. PreChecks fields assigned
        /// before a failing check keep their new values.
        /// </summary>
        public static bool ReadConfigFile(string configFile)
        {
            string message = "XMLFunctions.ReadConfigFile";
            // With a base directory, a relative name like "config.xml" under "C:\App" becomes
            // "C:\App\config.xml", while an absolute name is returned unchanged by Path.Combine.
            // With no base directory, the name is resolved against the working directory.
            if (PreChecks.BaseProgramDirectory != string.Empty)
            {
                try
                {
                    configFile = System.IO.Path.Combine(PreChecks.BaseProgramDirectory, configFile);
                }
                catch (Exception ex)
                {
                    // This dialog does not go through ShowMsgBox, so it appears even when
                    // UserStarted is false. Reading then continues with the path that was not
                    // combined.
                    System.Windows.MessageBox.Show(ex.Message + Environment.NewLine + PreChecks.BaseProgramDirectory + Environment.NewLine + configFile);
                }

            }

            LorviRioUpdateSettings settings = null;
            XmlSerializer serializer = new XmlSerializer(typeof(LorviRioUpdateSettings));

            try
            {
                using (StreamReader reader = new StreamReader(configFile))
                {
                    settings = (LorviRioUpdateSettings)serializer.Deserialize(reader);
                }
            }
            catch (Exception ex)
            {
                // Missing files or directories and unsupported path formats count as "not found".
                // InvalidOperationException is what XmlSerializer raises for XML that is malformed
                // or does not fit the type, so it counts as "contains errors" together with
                // XmlException. Anything else is shown with its full exception text.
                if (ex is FileNotFoundException || ex is DirectoryNotFoundException || ex is NotSupportedException)
                {
                    m_logger.Error(ex, message + ": Configuration file not found");
                    ShowMsgBox(MyResources.MyResource.mb_XML_Config_FileNotFound, MyResources.MyResource.mb_XML_Config_FileNotFound_Cap, MessageBoxButton.OK, MessageBoxImage.Error);
                }
                else if (ex is InvalidOperationException || ex is XmlException)
                {
                    m_logger.Error(ex, message + ": Configuration file contains errors");
                    ShowMsgBox(MyResources.MyResource.mb_XML_Config_FileContainsErrors, MyResources.MyResource.mb_XML_Config_FileContainsErrors_Cap, MessageBoxButton.OK, MessageBoxImage.Error);
                }
                else
                {
                    m_logger.Error(ex, message + ": Unexpected error occurred");
                    ShowMsgBox(string.Format(MyResources.MyResource.mb_XML_Config_UnexpErr, ex.ToString()), MyResources.MyResource.mb_XML_Common_UnexpErr_Cap, MessageBoxButton.OK, MessageBoxImage.Error);
                }
                return false;
            }

            // A null result from deserialisation is treated like invalid content.
            if (settings == null)
            {
                m_logger.Error(message + ": Configuration file contains errors");
                ShowMsgBox(MyResources.MyResource.mb_XML_Config_FileContainsErrors, MyResources.MyResource.mb_XML_Config_FileContainsErrors_Cap, MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }
            
            // Extract general parameters
            PreChecks.GeneralLogfile = settings.General.Logfile;
            // Each required value that is empty makes the method return false without logging or a
            // dialog.
            if (string.IsNullOrEmpty(PreChecks.GeneralLogfile))
            {
                return false;
            }
            PreChecks.GeneralUpdateInfosFile = settings.General.UpdateInfosFile;
            if (string.IsNullOrEmpty(PreChecks.GeneralUpdateInfosFile))
            {
                return false;
            }

            // Extract application parameters
            PreChecks.AppName = settings.Application.Name;
            if (string.IsNullOrEmpty(PreChecks.AppName))
            {
                return false;
            }
            PreChecks.AppExecutable = settings.Application.Executable;
            if (string.IsNullOrEmpty(PreChecks.AppExecutable))
            {
                return false;
            }
            // Restart is copied without any check.
            PreChecks.AppRestart = settings.Application.Restart;

            return true;
        }
        /// <summary>
        /// Besides returning success, this sets App.ChangesViewModel.UpdateVersion and UpdateSize
        /// as well as PreChecks.UpdateDownloads and UpdateChanges.
        /// </summary>
        public static bool ReadUpdateFile(string updateFile)
        {
            string message = "XMLFunctions.ReadUpdateFile";
            LorviRioUpdateInfos updateInfos = null;
            XmlSerializer serializer = new XmlSerializer(typeof(LorviRioUpdateInfos));

            try
            {
                using (StreamReader reader = new StreamReader(updateFile))
                {
                    updateInfos = (LorviRioUpdateInfos)serializer.Deserialize(reader);
                }
            }
            catch (Exception ex)
            {
                // The exception classification matches ReadConfigFile but uses the update-file
                // messages.
                if (ex is FileNotFoundException || ex is DirectoryNotFoundException || ex is NotSupportedException)
                {
                    m_logger.Error(ex, message + ": Update information file not found");
                    ShowMsgBox(MyResources.MyResource.mb_XML_Update_FileNotFound, MyResources.MyResource.mb_XML_Update_FileNotFound_Cap, MessageBoxButton.OK, MessageBoxImage.Error);
                }
                else if (ex is InvalidOperationException || ex is XmlException)
                {
                    m_logger.Error(ex, message + ": Update information file contains errors");
                    ShowMsgBox(MyResources.MyResource.mb_XML_Update_FileContainsErrors, MyResources.MyResource.mb_XML_Update_FileContainsErrors_Cap, MessageBoxButton.OK, MessageBoxImage.Error);
                }
                else
                {
                    m_logger.Error(ex, message + ": Unexpected error occurred");
                    ShowMsgBox(string.Format(MyResources.MyResource.mb_XML_Update_UnexpErr, ex.ToString()), MyResources.MyResource.mb_XML_Common_UnexpErr_Cap, MessageBoxButton.OK, MessageBoxImage.Error);
                }
                return false;
            }

            // Check if the update infos are available otherwise it contains errors
            if (updateInfos == null)
            {
                m_logger.Error(message + ": Update information file contains errors");
                ShowMsgBox(MyResources.MyResource.mb_XML_Update_FileContainsErrors, MyResources.MyResource.mb_XML_Update_FileContainsErrors_Cap, MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }

            // Find the newest version that supports the current OS version
            var supportedVersions = updateInfos.Versions.Where(v => v.MinSupportedOSVersion <= Environment.OSVersion.Version);
            if (supportedVersions == null)
            {
                m_logger.Error($"{message}: Could not find version information for OS version {Environment.OSVersion.Version} based on minimum supported OS version");
                return false;
            }

            // Entries are ordered by highest minimum OS version first, then by highest version.
            // For OS 10.0 with entries (min 6.1, v3.0), (min 10.0, v2.5) and (min 10.0, v2.4), the
            // result is v2.5, not v3.0.
            var bestSupportedVersion = supportedVersions.OrderByDescending(v => v?.MinSupportedOSVersion).ThenByDescending(v => v?.Version).FirstOrDefault();
            if (bestSupportedVersion == null)
            {
                m_logger.Error($"{message}: Could not find best version information for OS version {Environment.OSVersion.Version} based on minimum supported OS version");
                return false;
            }
            // UpdateVersion is set before the platform and changelog checks, so it stays set even
            // if a later check fails.
            App.ChangesViewModel.UpdateVersion = bestSupportedVersion.Version;

            // Find the correct download platform for the current OS
            PlatformType platform = Environment.Is64BitOperatingSystem ? PlatformType.WIN64 : PlatformType.WIN32;
            var bestSupportedPlatform = bestSupportedVersion.Platforms.FirstOrDefault(p => p.Type == platform);
            if (bestSupportedPlatform == null)
            {
                m_logger.Error($"{message}: Could not find platform information for {platform} in update infos for version {App.ChangesViewModel.UpdateVersion}");
                return false;
            }

            // Preselect the correct update file for the found platform and installation type
            ViewModels.ChangesViewModel.GetInstallationInfosFromRegistry(PreChecks.AppName, out bool isMSIInstallation, out string _, out bool _);
            // All of the platform's downloads are stored. Only the size sum below is filtered by
            // installation type.
            PreChecks.UpdateDownloads = bestSupportedPlatform.Downloads;

            // Calculate the download size of the update
            int downloadSize = PreChecks.UpdateDownloads.Where(f => f.Type == (isMSIInstallation ? FileItemType.MSI : FileItemType.Standalone)).Sum(f => f.Size);
            // Sizes of one MiB or more are shown in MB with two decimals, smaller ones in whole
            // KB, formatted for the current culture. For example, 5,242,880 bytes gives "5.00 MB"
            // and 524,288 bytes gives "512 KB".
            App.ChangesViewModel.UpdateSize = downloadSize >= (1024*1024) ? $"{(double)downloadSize / (1024*1024):N2} MB" : $"{((double)downloadSize / 1024):N0} KB";

            // Find changelog for current language
            Changes changelog = updateInfos.General.Changes.FirstOrDefault(x => x.Language.Equals(MyResources.MyResource.Culture.Name.Substring(0, 2)));
            if (changelog == null)
            {
                // When no changelog found for current language, look for english one
                changelog = updateInfos.General.Changes.FirstOrDefault(x => x.Language.Equals("en"));
            }
            if (changelog == null)
            {
                m_logger.Error(message + ": Could not find changelog");
                return false;
            }

            // Find the changelog title entry of the update version
            var titleIndex = changelog.ChangeList.FindIndex(c => c.IsTitle && c.Version == App.ChangesViewModel.UpdateVersion);
            if (titleIndex == -1)
            {
                m_logger.Error($"{message}: Could not find version {App.ChangesViewModel.UpdateVersion} in changelog");
                return false;
            }

            // Skip over the changelog entries listed before the update version
            PreChecks.UpdateChanges = changelog.ChangeList.Skip(titleIndex).ToList();

            return true;
        }
    }
}
