/*
 * Backs the About page by building a display version from the executing assembly, choosing a
 * homepage link from the current UI language, and offering commands to open links and to export
 * log files. Log export finds the app's log files and asks for a target through a save dialog. It
 * zips the logs there and reports the outcome as toasts in the SettingsToastArea. Leaving the page
 * closes all toasts, and because KeepAlive is false a new instance, with freshly computed values,
 * is built on each visit.
 */
using NLog;
using Notifications.Wpf.Core;
using System.IO;
using Prism.Commands;
using Prism.Mvvm;
using Prism.Regions;
using System.ComponentModel;
using System.Diagnostics;
using System.Reflection;
using System.Windows;
using System.Windows.Input;
using Syroot.Windows.IO;
using System.IO.Compression;
using dalviNo.Properties;

namespace dalviNo.ViewModels
{
    public class AboutViewModel : BindableBase, INavigationAware, IRegionMemberLifetime
    {
        #region [Properties]
        /// <summary>
        /// Injected through the constructor; every toast from this page is shown in the area named
        /// SettingsToastArea.
        /// </summary>
        private readonly NotificationManager m_notificationManager;
        private static readonly Logger m_logger = LogManager.GetCurrentClassLogger();

        public string Version { get; }
        /// <summary>
        /// Base link from resources; the non-design constructor may append a language segment to
        /// it.
        /// </summary>
        public string LorviRioHomepageUrl { get;} = Resources.about_lorvirio_homepage;
        public string LibrariesUrl { get; } = Resources.url_libraries + "win/";

        #endregion //[Properties]


        #region [Commands]

        /// <summary>
        /// Static, so a view can bind to it without this instance; each read builds a new
        /// DelegateCommand that opens the bound Uri.
        /// </summary>
        public static ICommand RequestNavigateCommand
        {
            get
            {
                return new DelegateCommand<Uri>(uri =>
                {
                    // UseShellExecute passes the absolute URI to the shell, which opens it with
                    // the user's default handler; without it Process.Start would try to run the
                    // URI as an executable.
                    Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true });
                });
            }
        }

        public ICommand DownloadLogFileCommand
        {
            get
            {
                return new DelegateCommand(DownloadLogFile);
            }
        }

        #endregion //[Commands]


        #region [Constructor]
#pragma warning disable CS0809 // Veraltetes Element überschreibt nicht veraltetes Element
        /// <summary>
        /// Reserved for XAML design-time data; the error flag turns any call from code into a
        /// compile error, so runtime instances must use the other constructor.
        /// </summary>
        [Obsolete("Use only for DesignInstance", true)]
        public AboutViewModel()
        {
            if (DesignerProperties.GetIsInDesignMode(new DependencyObject()))
            {
                // Only inside the designer does Version get a fixed sample value; otherwise it
                // stays null.
                Version = string.Format(Resources.about_version_major_minor_build_revision, 1, 6, 2, 21);
            }
        }
#pragma warning restore CS0809 // Veraltetes Element überschreibt nicht veraltetes Element

        public AboutViewModel(NotificationManager notificationManager)
        {
            m_notificationManager = notificationManager;
            var assemblyVersion = Assembly.GetExecutingAssembly().GetName().Version;
            if(assemblyVersion!.Revision != 0)
            {
                Version = string.Format(Resources.about_version_major_minor_build_revision, assemblyVersion.Major, assemblyVersion.Minor, assemblyVersion.Build, assemblyVersion.Revision);
            }
            else
            {
                Version = string.Format(Resources.about_version_major_minor_build, assemblyVersion.Major, assemblyVersion.Minor, assemblyVersion.Build);
            }
            // Japanese (ja) maps to the /jp segment rather than its ISO code, and any language not
            // listed keeps the base link unchanged.
            switch (System.Threading.Thread.CurrentThread.CurrentUICulture.TwoLetterISOLanguageName)
            {
                case "de":
                    LorviRioHomepageUrl += "/de";
                    break;
                case "fr":
                    LorviRioHomepageUrl += "/fr";
                    break;
                case "it":
                    LorviRioHomepageUrl += "/it";
                    break;
                case "ja":
                    LorviRioHomepageUrl += "/jp";
                    break;
                case "ru":
                    LorviRioHomepageUrl += "/ru";
                    break;
                case "en":
                    LorviRioHomepageUrl += "/en";
                    break;
                case "zh":
                    LorviRioHomepageUrl += "/zh";
                    break;
            }
        }
        #endregion //[Constructor]

        #region [Methods]
        /// <summary>
        /// Manually save the log file.
        /// </summary>
        private void DownloadLogFile()
        {
            // Matches files in the app data folder by the dalviNo prefix; if none match, an error
            // toast is shown and no dialog opens.
            var logFiles = Directory.GetFiles(App.AppDataPath, "dalviNo*.log");
            if (logFiles.Length == 0)
            {
                _ = m_notificationManager.ShowAsync(new NotificationContent()
                {
                    Message = Resources.settings__about__logfile_export__file_not_found,
                    Type = NotificationType.Error
                }, areaName: "SettingsToastArea");
                return;
            }

            // With DefaultExt set, AddExtension appends .zip when the user types a name without an
            // extension, so the default target is dalviNoLogs.zip.
            System.Windows.Forms.SaveFileDialog saveFileDialog = new()
            {
                FileName = "dalviNoLogs",
                DefaultExt = ".zip",
                Filter = Resources.logfile__file_filter__log_files + " (*.zip)|*.zip" + "|" + Resources.logfile__file_filter__all_files + " (*.*)|*.*",
                AddExtension = true,
            };

            var downloadFolder = new KnownFolder(KnownFolderType.Downloads).Path;
            // The dialog starts in the Downloads known folder when it exists, otherwise on the
            // desktop.
            if (Directory.Exists(downloadFolder))
            {
                saveFileDialog.InitialDirectory = downloadFolder;
            }
            else
            {
                saveFileDialog.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
            }

            if (saveFileDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                try
                {
                    // FileMode.Create overwrites an existing file. Disposing the archive before
                    // the stream writes the zip's central directory, which completes the file.
                    using (FileStream zipStream = new(saveFileDialog.FileName, FileMode.Create))
                    {
                        using (ZipArchive archive = new(zipStream, ZipArchiveMode.Create))
                        {
                            foreach (var logFileName in logFiles)
                            {
                                // Entries use only the file name, so the archive is flat, without
                                // the app data folder path.
                                _ = archive.CreateEntryFromFile(logFileName, Path.GetFileName(logFileName));
                            }
                        }
                    }

                    _ = m_notificationManager.ShowAsync(new NotificationContent()
                    {
                        Message = Resources.settings__about__logfile_export__success,
                        Type = NotificationType.Success
                    }, areaName: "SettingsToastArea");
                }
                catch (Exception ex)
                {
                    // Any exception while creating or writing the archive is logged and shown as
                    // an error toast rather than propagated.
                    m_logger.Error(ex, nameof(AboutViewModel) + "." + nameof(DownloadLogFile) + ": Exception occured while exporting logfile(s)");
                    _ = m_notificationManager.ShowAsync(new NotificationContent()
                    {
                        Message = Resources.settings__about__logfile_export__failed,
                        Type = NotificationType.Error
                    }, areaName: "SettingsToastArea");
                }
            }
        }
        #endregion //[Methods]

        #region [INavigationAware]

        /// <summary>
        /// Determines whether this instance [can navigate to] the specified navigation context.
        /// </summary>
        /// <param name="navigationContext">The navigation context.</param>
        /// <returns>true if this instance accepts the navigation request; otherwise, false.</returns>
        public bool IsNavigationTarget(NavigationContext navigationContext)
        {
            return true;
        }

        /// <summary>
        /// Called when the implementer is being navigated away from.
        /// </summary>
        /// <param name="navigationContext">The navigation context.</param>
        public void OnNavigatedFrom(NavigationContext navigationContext)
        {
            // The returned task is not awaited, so navigation continues while the toasts close.
            m_notificationManager.CloseAllAsync();
        }

        /// <summary>
        /// Called when the implementer has been navigated to.
        /// </summary>
        /// <param name="navigationContext">The navigation context.</param>
        public void OnNavigatedTo(NavigationContext navigationContext)
        {
        }

        #endregion //[INavigationAware]

        #region [IRegionMemberLifetime]
        /// <summary>
        /// False makes Prism remove this view from the region once it is deactivated.
        /// </summary>
        public bool KeepAlive { get { return false; } }
        #endregion //[IRegionMemberLifetime]
    }
}
