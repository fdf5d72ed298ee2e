/*
 * Backs the general settings page with three settings: check for updates on startup, WebView2
 * single sign-on with the OS primary account, and the storage folder. Each one mirrors
 * Properties.Settings.Default and saves it when changed. A change to the sign-on flag is applied
 * only after the user confirms it in a dialog, and it also clears the stored Teams cookies. Every
 * storage path, whether read, set or picked in the folder dialog, goes through
 * EnsureStorageLocationExists. That method returns the desired folder only if it exists or can be
 * created, and otherwise returns the user's Pictures folder.
 */
using Microsoft.Win32;
using NLog;
using Prism.Commands;
using Prism.Mvvm;
using Prism.Regions;
using Prism.Services.Dialogs;
using System;
using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Input;
using dalviNo.Extensions;
using dalviNo.Properties;

namespace dalviNo.ViewModels
{
    public class GeneralSettingsViewModel : BindableBase, INavigationAware, IRegionMemberLifetime
    {
        #region Fields

        /// <summary>
        /// Static because EnsureStorageLocationExists and CreateDirectory are static and log
        /// through it.
        /// </summary>
        private readonly static Logger m_logger = LogManager.GetCurrentClassLogger();
        private readonly IDialogService m_dialogService = null;

        /// <summary>
        /// Initial values are read from the saved settings when the instance is created.
        /// </summary>
        private bool m_checkForUpdatesOnStartup = Properties.Settings.Default.CheckForUpdates;
        private bool m_AllowSSOUsingOSPrimaryAccount = Properties.Settings.Default.WebView2AllowSSOUsingOSPrimaryAccount;
        private string m_storageLocation = Properties.Settings.Default.StorageLocation;

        #endregion Fields

        #region Properties

        public bool CheckForUpdatesOnStartup
        {
            get => m_checkForUpdatesOnStartup;
            set
            {
                // Settings are written and saved only when the value actually changed.
                if (SetProperty(ref m_checkForUpdatesOnStartup, value))
                {
                    Properties.Settings.Default.CheckForUpdates = value;
                    Properties.Settings.Default.Save();
                }
            }
        }

        public bool AllowSSOUsingOSPrimaryAccount
        {
            get => m_AllowSSOUsingOSPrimaryAccount;
            // The setter does not change the field; it asks for confirmation, and the new value is
            // stored only in the callback. With no dialog service, or on any result other than OK,
            // the setting stays as it was.
            set
            {
                string msgTitle = value ?
                    Resources.dialog__settings__miscellaneous__change_sso__enable :
                    Resources.dialog__settings__miscellaneous__change_sso__disable;

                m_dialogService?.ShowDecisionQuestionBox(msgTitle, Resources.dialog__settings__miscellaneous__change_sso__msg,
                false, null, null, null, null, false,
                (dlgResult) =>
                {
                    if (dlgResult.Result == ButtonResult.OK)
                    {
                        if (SetProperty(ref m_AllowSSOUsingOSPrimaryAccount, value))
                        {
                            // Before the new flag is saved, the stored Teams cookies are emptied
                            // and their expiration is reset to DateTime.MinValue.
                            Properties.Settings.Default.TeamsCookies = string.Empty;
                            Properties.Settings.Default.TeamsCookiesExpirationDate = DateTime.MinValue;

                            Properties.Settings.Default.WebView2AllowSSOUsingOSPrimaryAccount = value;
                            Properties.Settings.Default.Save();
                        }
                    }
                });
            }
        }

        public string StorageLocation
        {
            get
            {
                // Each read validates the current path and assigns it through the setter, so a
                // folder that has gone missing is replaced by the fallback and saved as a side
                // effect of reading.
                StorageLocation = EnsureStorageLocationExists(m_storageLocation);
                return m_storageLocation;
            }
            set
            {
                // The value is validated before it is stored; e.g. a path on a drive that is not
                // ready is stored as the Pictures folder instead.
                string storageLocation = EnsureStorageLocationExists(value);
                if (SetProperty(ref m_storageLocation, storageLocation))
                {
                    Properties.Settings.Default.StorageLocation = storageLocation;
                    Properties.Settings.Default.Save();
                }
            }
        }

        /// <summary>
        /// Each read returns a new command bound to ChangeStorageLocation.
        /// </summary>
        public ICommand ChangeStorageLocationCommand => new DelegateCommand(ChangeStorageLocation);

        public bool KeepAlive => false;

        #endregion Properties

        #region Constructor

        /// <summary>
        /// C`TOR for DesignInstance
        /// </summary>
        [Obsolete("Use only for DesignInstance", true)]
        public GeneralSettingsViewModel()
        {
            if (DesignerProperties.GetIsInDesignMode(new DependencyObject()))
            {
            }
        }

        /// <summary>
        /// Constructor used at runtime; the dialog service is needed for the sign-on confirmation.
        /// </summary>
        public GeneralSettingsViewModel(IDialogService dialogService)
        {
            m_dialogService = dialogService;
        }

        #endregion

        #region private helpers

        private void ChangeStorageLocation()
        {
            // The picker opens at the validated current location and allows only one folder.
            var dialog = new OpenFolderDialog
            {
                Title = Resources.dialog__change_storage_location__title,
                InitialDirectory = StorageLocation,
                Multiselect = false
            };

            // ShowDialog returns a nullable bool; cancel or close gives false or null and leaves
            // all settings untouched.
            if (dialog.ShowDialog() == true)
            {
                // Any confirmed pick stops the app from asking for a location again. If the same
                // folder is picked, the setter would not save, so the else branch saves this flag
                // explicitly.
                Properties.Settings.Default.AskForStorageLocation = false;

                if (StorageLocation != dialog.FolderName)
                {
                    StorageLocation = dialog.FolderName; // StorageLocation-Setter saves settings
                }
                else
                {
                    Properties.Settings.Default.Save();
                }
            }
        }

        /// <summary>
        /// Order of checks: empty path, existing folder, path root, then UNC share or logical
        /// drive, then create. Any failure returns the default.
        /// </summary>
        public static string EnsureStorageLocationExists(string desiredPath)
        {
            string locFunctionName = "GeneralSettingsViewModel.EnsureStorageLocationExists";

            // The fallback is the user's Pictures folder.
            string defaultPath = Environment.GetFolderPath(Environment.SpecialFolder.MyPictures);

            try
            {
                if (string.IsNullOrWhiteSpace(desiredPath))
                {
                    m_logger.Info($"{locFunctionName}: Desired storage location empty, using default '{defaultPath}'");
                    return defaultPath;
                }

                // An existing directory is returned as it is, without checking its drive or share.
                if (Directory.Exists(desiredPath))
                    return desiredPath;

                // A relative path such as "photos" has an empty root and therefore falls back to
                // the default.
                string root = Path.GetPathRoot(desiredPath);
                if (string.IsNullOrEmpty(root))
                {
                    m_logger.Warn($"{locFunctionName}: Could not determine root for path '{desiredPath}', falling back to default '{defaultPath}'");
                    return defaultPath;
                }

                // For a UNC path like \\server\share\dir, the share root must already exist before
                // the missing subfolders are created.
                if (root.StartsWith(@"\\"))
                {
                    // UNC path
                    if (!Directory.Exists(root))
                    {
                        m_logger.Warn($"{locFunctionName}: Network share root '{root}' not available, falling back to default '{defaultPath}'");
                        return defaultPath;
                    }

                    if (CreateDirectory(desiredPath))
                        return desiredPath;

                    m_logger.Warn($"{locFunctionName}: Failed to create directory '{desiredPath}' on network share, falling back to default '{defaultPath}'");
                    return defaultPath;
                }
                else
                {
                    // Logical drive (e.g. C:\, D:\ ...)
                    try
                    {
                        // The DriveInfo constructor throws for an invalid drive name, and IsReady
                        // is false e.g. for a removable drive with no media; both cases fall back.
                        var driveInfo = new DriveInfo(root);
                        if (!driveInfo.IsReady)
                        {
                            m_logger.Warn($"{locFunctionName}: Drive '{root}' is not ready, falling back to default '{defaultPath}'");
                            return defaultPath;
                        }
                    }
                    catch (Exception ex)
                    {
                        m_logger.Warn(ex, $"{locFunctionName}: Failed to get DriveInfo for root '{root}', falling back to default '{defaultPath}'");
                        return defaultPath;
                    }

                    if (CreateDirectory(desiredPath))
                        return desiredPath;

                    m_logger.Warn($"{locFunctionName}: Failed to create directory '{desiredPath}', falling back to default '{defaultPath}'");
                    return defaultPath;
                }
            }
            catch (Exception ex)
            {
                // Any other exception, e.g. from Path.GetPathRoot on a malformed path, is logged
                // and the default is returned.
                m_logger.Error(ex, $"{locFunctionName}: Unexpected error");
                return defaultPath;
            }
        }

        /// <summary>
        /// Directory.CreateDirectory creates all missing parent folders and does nothing if the
        /// folder already exists; success is then confirmed with Directory.Exists.
        /// </summary>
        private static bool CreateDirectory(string desiredPath)
        {
            try
            {
                // (Re-)Create directory
                Directory.CreateDirectory(desiredPath);
                return Directory.Exists(desiredPath);
            }
            catch (Exception ex)
            {
                // Errors such as access denied are logged and reported as false, so the caller
                // falls back to the default.
                m_logger.Warn(ex, $"{nameof(StreamPlayerViewModel)}.{nameof(CreateDirectory)}: Failed to create directory '{desiredPath}'");
                return false;
            }
        }
        #endregion private helpers

        #region INavigationAware implementation
        /// <summary>
        /// Accepts every navigation request.
        /// </summary>
        public bool IsNavigationTarget(NavigationContext navigationContext)
        {
            return true;
        }

        public void OnNavigatedFrom(NavigationContext navigationContext)
        {
        }

        /// <summary>
        /// Nothing to reload here: the settings fields are read when the instance is created, and
        /// KeepAlive false gives each visit a fresh instance.
        /// </summary>
        public void OnNavigatedTo(NavigationContext navigationContext)
        {
        }
        #endregion
    }
}
