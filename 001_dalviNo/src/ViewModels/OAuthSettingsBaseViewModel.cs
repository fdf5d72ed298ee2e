/*
 * Settings page for one OAuth service (Zoom or otherwise Teams) that shows login state and drives
 * login and logout. Login logs the communicator out, then navigates the settings detail frame to
 * the service's login page, passing the communicator and a close callback. That callback reports
 * the result with an error box or a success toast and always navigates back to the service's
 * settings page. Logout re-reads the login state and shows a toast. The view is not kept alive,
 * and its toasts are closed on leaving.
 */
using Notifications.Wpf.Core;
using Prism.Commands;
using Prism.Mvvm;
using Prism.Regions;
using Prism.Services.Dialogs;
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using dalviNo.Common;
using dalviNo.Extensions;
using dalviNo.Models.Meetings;
using dalviNo.Properties;
using dalviNo.ViewParameters;

namespace dalviNo.ViewModels
{
    public class OAuthSettingsBaseViewModel : BindableBase, INavigationAware, IRegionMemberLifetime
    {
        private readonly IRegionManager m_regionManager;
        private readonly IDialogService m_dialogService;
        /// <summary>
        /// Protected so derived settings pages can show their own toasts.
        /// </summary>
        protected readonly NotificationManager m_notificationManager;

        protected readonly IOAuthCommunicator m_communicator;

        /// <summary>
        /// Starts true until OnNavigatedTo reads the real state from the communicator.
        /// </summary>
        private bool m_isLoggedIn = true;
        public bool IsLoggedIn
        {
            get { return m_isLoggedIn; }
            set { SetProperty(ref m_isLoggedIn, value); }
        }

        private string m_username;
        public string Username
        {
            get { return m_username; }
            set { SetProperty(ref m_username, value); }
        }

        /// <summary>
        /// Icon and texts are set by derived classes.
        /// </summary>
        public ImageSource ServiceIcon { get; protected set; }

        public string LoginTitle { get; protected set; }
        public string LoginMessage { get; protected set; }

        public ICommand LoginCommand => new DelegateCommand(Login);
        public ICommand LogoutCommand => new DelegateCommand(Logout);
        /// <summary>
        /// False tells Prism to remove this view from the region when navigating away, so each
        /// visit gets a new instance.
        /// </summary>
        public bool KeepAlive { get { return false; } }

        /// <summary>
        /// Design-time only; the Obsolete error flag blocks code calls, and the sample name is set
        /// only in the designer.
        /// </summary>
        [Obsolete("Use only for DesignInstance", true)]
        public OAuthSettingsBaseViewModel()
        {
            if (DesignerProperties.GetIsInDesignMode(new DependencyObject()))
            {
                Username = "Test User";
            }
        }

        public OAuthSettingsBaseViewModel(
            IRegionManager regionManager,
            IDialogService dialogService,
            NotificationManager notificationManager,
            IOAuthCommunicator communicator)
        {
            m_regionManager = regionManager;
            m_dialogService = dialogService;
            m_notificationManager = notificationManager;
            m_communicator = communicator;
        }

        public bool IsNavigationTarget(NavigationContext navigationContext)
        {
            return true;
        }

        public void OnNavigatedFrom(NavigationContext navigationContext)
        {
            // Dismisses open toasts when leaving the page.
            m_notificationManager.CloseAllAsync();
        }

        public virtual void OnNavigatedTo(NavigationContext navigationContext)
        {
            // Re-read on each visit so the page reflects the communicator's current session.
            IsLoggedIn = m_communicator.IsLoggedInWithValidCookies;
        }

        private void Login()
        {
            // Any communicator that is not Zoom is sent to the Teams login page.
            var isZoom = m_communicator is ZoomCommunicator;

            // The close command is how the login page reports its result back to CloseLoginView.
            var viewParams = new OAuthWebViewParameters()
            {
                CloseCommand = new DelegateCommand<bool?>(CloseLoginView),
                Communicator = m_communicator
            };

            // The flag passed is false only for Zoom.
            m_communicator.Logout(!isZoom); // logout before login

            var parameters = new NavigationParameters
            {
                { string.Empty, viewParams }
            };

            if (isZoom)
            {
                m_regionManager.RequestNavigate(RegionNames.SettingsDetailFrame, PageUris.ZoomLogin, parameters);
            }
            else
            {
                m_regionManager.RequestNavigate(RegionNames.SettingsDetailFrame, PageUris.TeamsLogin, parameters);
            }
        }

        /// <summary>
        /// Navigates back to the service's settings page whatever the result; only a reported
        /// success gets extra feedback here.
        /// </summary>
        private void CloseLoginView(bool? loginResult)
        {
            var isZoom = m_communicator is ZoomCommunicator;

            // Only an explicit true counts; false or null skips straight to navigation, since the
            // login page has already shown its own error.
            if (loginResult.HasValue == true && loginResult == true)
            {
                // A reported success without valid cookies is still treated as a failed login.
                if (!m_communicator.IsLoggedInWithValidCookies)
                {
                    if (isZoom)
                    {
                        m_dialogService.ShowMsgBox(MessageBoxType.Error, Resources.dialog__login_oauth__zoom__title, Resources.dialog__login_oauth__zoom__oauth_failed__message);
                    }
                    else
                    {
                        m_dialogService.ShowMsgBox(MessageBoxType.Error, Resources.dialog__login_oauth__teams__title, Resources.dialog__login_oauth__teams__oauth_failed__message);
                    }
                }
                else
                {
                    var toastComponent = new NotificationContent
                    {
                        Message = Resources.login_successful,
                        Type = NotificationType.Success
                    };
                    // The toast goes to the settings dialog's area when that dialog is open,
                    // otherwise to the main window's.
                    m_notificationManager.ShowAsync(toastComponent, DialogServiceExtensions.IsSettingsDialogOpen ? "SettingsToastArea" : "MainWindowToastArea");
                }
            }

            if (isZoom)
            {
                m_regionManager.RequestNavigate(RegionNames.GetRegionForUri(PageUris.ZoomSettings), PageUris.ZoomSettings);
            }
            else
            {
                m_regionManager.RequestNavigate(RegionNames.GetRegionForUri(PageUris.TeamsSettings), PageUris.TeamsSettings);
            }
        }

        private void Logout()
        {
            m_communicator.Logout(true);
            // The state is read back from the communicator rather than assumed false, though the
            // success toast is shown regardless.
            IsLoggedIn = m_communicator.IsLoggedInWithValidCookies;

            var toastComponent = new NotificationContent
            {
                Message = Resources.logout_successful,
                Type = NotificationType.Success
            };
            m_notificationManager.ShowAsync(toastComponent, DialogServiceExtensions.IsSettingsDialogOpen ? "SettingsToastArea" : "MainWindowToastArea");
        }
    }
}
