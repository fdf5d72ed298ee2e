/*
 * Settings page model for the Teams meeting service. It fills the shared OAuth settings fields
 * with the Teams icon and texts and saves the search-for-meeting-URLs option on every change. When
 * the page is entered while logged in, it shows the signed-in user name.
 */
using Prism.Regions;
using Prism.Services.Dialogs;
using System.Windows;
using System.Windows.Media.Imaging;
using System;
using dalviNo.Common;
using dalviNo.Models.Meetings;
using dalviNo.Views;
using dalviNo.Extensions;
using dalviNo.Properties;
using Notifications.Wpf.Core;

namespace dalviNo.ViewModels
{
    public class TeamsSettingsViewModel : OAuthSettingsBaseViewModel
    {
        /// <summary>
        /// Initialized from the saved setting when the view model is created, so the bound option
        /// reflects the stored choice.
        /// </summary>
        private bool m_searchForMeetingURLsEnabled = Settings.Default.TeamsSearchForMeetingURLs;
        public bool SearchForMeetingURLsEnabled
        {
            get { return m_searchForMeetingURLsEnabled; }
            set
            {
                // SetProperty returns true only on an actual change, so the settings are written
                // and saved only then, once per toggle.
                if (SetProperty(ref m_searchForMeetingURLsEnabled, value))
                {
                    Settings.Default.TeamsSearchForMeetingURLs = value;
                    Settings.Default.Save();
                }
            }
        }

        [Obsolete("Use only for DesignInstance", true)]
        public TeamsSettingsViewModel()
        {
            if (System.ComponentModel.DesignerProperties.GetIsInDesignMode(new DependencyObject()))
            {
                ServiceIcon = BitmapExtensions.ToImageSource( new System.Drawing.Bitmap(@"dalviNo\Resources\Meetings\teams.png"));
                LoginTitle = dalviNo.Properties.Resources.action_selection__web_conference__teams__login__title;
                LoginMessage = dalviNo.Properties.Resources.settings__web_conference__teams__login__message;
                IsLoggedIn = true;
            }
        }

        public TeamsSettingsViewModel(IRegionManager regionManager, IDialogService dialogService, NotificationManager notificationManager, TeamsCommunicator teamsCommunicator) 
            : base(regionManager, dialogService, notificationManager, teamsCommunicator)
        {
            // The pack URI loads teams.png from the application's resources rather than from a
            // file path.
            ServiceIcon = new BitmapImage(new Uri("pack://application:,,,/Resources/Meetings/teams.png"));
            LoginTitle = dalviNo.Properties.Resources.action_selection__web_conference__teams__login__title;
            LoginMessage = dalviNo.Properties.Resources.settings__web_conference__teams__login__message;
        }

        public override void OnNavigatedTo(NavigationContext navigationContext)
        {
            base.OnNavigatedTo(navigationContext);

            if (IsLoggedIn)
            {
                // Runs after base.OnNavigatedTo has handled the navigation. The name comes from
                // the communicator's UserInfo and falls back to a question mark when that is null
                // or empty.
                Username = !string.IsNullOrEmpty(m_communicator.UserInfo) ? m_communicator.UserInfo : "?";
            }
        }
    }
}
