/*
 * Backs the Zoom account settings page on top of the shared OAuth settings base. The constructor
 * sets the Zoom icon and login texts. Each navigation to the page checks the communicator's cookie
 * state, then fills the user name, personal meeting ID and email from the communicator's UserInfo
 * JSON. A response that cannot be read logs the session out.
 */
using System;
using System.ComponentModel;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using Notifications.Wpf.Core;
using Prism.Regions;
using Prism.Services.Dialogs;
using dalviNo.Extensions;
using dalviNo.Models.Meetings;
using Resources = dalviNo.Properties.Resources;

namespace dalviNo.ViewModels;

public class ZoomSettingsViewModel : OAuthSettingsBaseViewModel
{
    private string m_email;
    private string m_personalMeetingId;

    public string Email
    {
        get => m_email;
        set => SetProperty(ref m_email, value);
    }

    public string PersonalMeetingId
    {
        get => m_personalMeetingId;
        set => SetProperty(ref m_personalMeetingId, value);
    }

    [Obsolete("Use only for DesignInstance", true)]
    public ZoomSettingsViewModel()
    {
        if (DesignerProperties.GetIsInDesignMode(new DependencyObject()))
        {
            // Design-time only: loads the icon from a relative file path and fills sample values
            // for the designer preview.
            ServiceIcon = BitmapExtensions.ToImageSource(new System.Drawing.Bitmap("dalviNo\\Resources\\Meetings\\zoom.png"));
            LoginTitle = Resources.action_selection__web_conference__zoom__login__title;
            LoginMessage = Resources.settings__web_conference__zoom__login__message;
            Email = "testmail@mail.net";
            PersonalMeetingId = "123 456 7890";
            IsLoggedIn = true;
        }
    }

    public ZoomSettingsViewModel(
        IRegionManager regionManager,
        IDialogService dialogService,
        NotificationManager notificationManager,
        ZoomCommunicator zoomCommunicator) : base(regionManager, dialogService, notificationManager, zoomCommunicator)
    {
        ServiceIcon = new System.Windows.Media.Imaging.BitmapImage(new System.Uri(@"pack://application:,,,/Resources/Meetings/zoom.png"));
        LoginTitle = Resources.action_selection__web_conference__zoom__login__title;
        LoginMessage = Resources.settings__web_conference__zoom__login__message;
    }

    public override void OnNavigatedTo(NavigationContext navigationContext)
    {
        base.OnNavigatedTo(navigationContext);

        // Cookies whose expiry is still ahead while the view reports logged out trigger a warning
        // toast. The method then stops, so no user info is parsed.
        if (DateTime.Now.ToUniversalTime() < m_communicator.CookiesExpirationDate && !IsLoggedIn)
        {
            m_notificationManager.ShowAsync(new NotificationContent
            {
                Message = Resources.toast__zoom__invalid_token,
                Type = NotificationType.Warning
            }, "SettingsToastArea");
            return;
        }

        if (IsLoggedIn)
        {
            try
            {
                // Invalid JSON, a non-object root or a pmi that is not a number all throw. Each of
                // these ends in the catch below.
                var jsonObject = JsonNode.Parse(m_communicator.UserInfo).AsObject();
                // A missing key shows "?". If first_name is present but last_name is not, the last
                // part interpolates as empty, giving "First ".
                Username = jsonObject.ContainsKey("first_name") ? $"{jsonObject["first_name"]} {jsonObject["last_name"]}" : "?";
                PersonalMeetingId = jsonObject.ContainsKey("pmi") ? ZoomCommunicator.GetFormattedPersonalMeetingId((long)jsonObject["pmi"]!) : "?";
                Email = jsonObject.ContainsKey("email") ? (string)jsonObject["email"]! : "?";
            }
            catch (Exception)
            {
                // After a logout the flag is read back from the communicator, so the page reflects
                // the real cookie state.
                m_communicator.Logout(false);
                IsLoggedIn = m_communicator.IsLoggedInWithValidCookies;
            }
        }
    }
}
