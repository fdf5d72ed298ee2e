/*
 * Lists the user's WebRTC services and lets them be added, edited or removed through dialogs. The
 * list is stored as JSON in the application settings. Each navigation to the view replaces
 * Services with a fresh read of that setting. The add/edit and delete commands open dialogs whose
 * callbacks change Services and then immediately write the whole collection back through
 * SaveWebRTCServices. The header values (icon, title, message, button text and icon) are set once
 * in the constructor from resources and raise no change notifications.
 */
using Prism.Commands;
using Prism.Mvvm;
using Prism.Regions;
using Prism.Services.Dialogs;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Drawing;
using System.Text.Json;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using dalviNo.Common;
using dalviNo.Extensions;
using dalviNo.Helper;
using dalviNo.Models.Controls;
using dalviNo.Models.Meetings;
using dalviNo.Properties;
using Colors = dalviNo.Common.Colors;

namespace dalviNo.ViewModels
{
    /// <summary>
    /// WebRTC service settings view model
    /// </summary>
    public class WebRTCSettingsViewModel : BindableBase, INavigationAware, IRegionMemberLifetime
    {
        #region Public properties

        /// <summary>
        /// Gets the list of WebRTC services
        /// </summary>
        public ObservableCollection<WebRTCServiceEntry> Services
        {
            get => m_services;
            // Replacing the whole collection goes through SetProperty, so bindings are notified
            // and rebind to the new instance loaded on navigation.
            set => SetProperty(ref m_services, value);
        }

        /// <summary>
        /// Gets the WebRTC service icon
        /// </summary>
        public ImageSource? ServiceIcon { get; protected set; }

        /// <summary>
        /// Gets the WebRTC service title
        /// </summary>
        public string? Title { get; protected set; }

        /// <summary>
        /// Gets the WebRTC service message
        /// </summary>
        public string? Message { get; protected set; }

        /// <summary>
        /// Gets the button text
        /// </summary>
        public string? ButtonText { get; protected set; }

        /// <summary>
        /// Gets the button icon
        /// </summary>
        public string? ButtonIcon { get; protected set; }

        /// <summary>
        /// The command to create or edit a service
        /// </summary>
        public ICommand ButtonCommand => new DelegateCommand<WebRTCServiceEntry?>(AddOrEditService);

        /// <summary>
        /// The command to delete a service
        /// </summary>
        public ICommand DeleteServiceCommand => new DelegateCommand<WebRTCServiceEntry?>(DeleteService);

        /// <inheritdoc />
        public bool KeepAlive => false;
        
        /// <summary>
        /// Starts as an empty collection so the design-time constructor can Add sample entries
        /// before any stored services are loaded.
        /// </summary>
        private ObservableCollection<WebRTCServiceEntry> m_services = [];

        #endregion

        #region Ctor

        /// <summary>
        /// WebRTCSettingsViewModel c'tor for DesignInstance
        /// </summary>
        [Obsolete("Use only for DesignInstance", true)]
        public WebRTCSettingsViewModel()
        {
            // The Obsolete attribute with error set makes direct calls a compile error, so this
            // constructor is reached only when a designer creates the instance. Sample data is
            // filled only in design mode.
            if (DesignerProperties.GetIsInDesignMode(new DependencyObject()))
            {
                // At design time the icon is read from a relative file path with System.Drawing
                // and converted by the ToImageSource extension, instead of the pack URI used at
                // runtime.
                ServiceIcon = new Bitmap("dalviNo\\Resources\\Meetings\\webrtc.png").ToImageSource();
                Title = Resources.settings__web_conference__webrtc__login__title;
                Message = Resources.settings__web_conference__webrtc__login__subtitle;
                ButtonText = Resources.settings__web_conference__webrtc__profile__add_service_button;
                ButtonIcon = Icons.icon_v3_plus;

                // These are sample entries for the designer preview only. The third one uses a
                // long name and a long URL.
                Services.Add(new WebRTCServiceEntry("WhereBy", "https://whereby.com/sample-room"));
                Services.Add(new WebRTCServiceEntry("StarLeaf", "https://meet.starleaf.com/1234567/browser#local_media=true"));
                Services.Add(new WebRTCServiceEntry("Vorarlberg Online, News from Vorarlberg and around the world", "https://www.vol.at/Lorem_ipsum_dolor_sit_amet_consectetur_adipiscing_elit_sed_do_eiusmod_tempor_incididunt_ut_labore_et_dolore_magna_aliqua"));
            }
        }

        /// <summary>
        /// WebRTCSettingsViewModel c'tor
        /// </summary>
        /// <param name="dialogService">Prism.Services.Dialogs.IDialogService</param>
        public WebRTCSettingsViewModel(IDialogService dialogService)
        {
            // The dialog service is the only injected dependency. It drives both the add/edit
            // dialog and the delete confirmation.
            m_dialogService = dialogService;
            // At runtime the icon is loaded from the application's resources through a pack URI.
            ServiceIcon = new BitmapImage(new Uri("pack://application:,,,/Resources/Meetings/webrtc.png"));
            Title = Resources.settings__web_conference__webrtc__login__title;
            Message = Resources.settings__web_conference__webrtc__login__subtitle;
            ButtonText = Resources.settings__web_conference__webrtc__profile__add_service_button;
            ButtonIcon = Icons.icon_v3_plus;
        }

        #endregion

        #region Prism.Regions.IRegionNavigationAware Members

        /// <inheritdoc />
        public bool IsNavigationTarget(NavigationContext navigationContext)
        {
            // Returning true lets Prism reuse an existing instance in the region for any
            // navigation request.
            return true;
        }

        /// <inheritdoc />
        public void OnNavigatedFrom(NavigationContext navigationContext)
        {
        }

        /// <inheritdoc />
        public void OnNavigatedTo(NavigationContext navigationContext)
        {
            // Reloads from settings on every navigation and discards the previous in-memory list.
            // Every change is saved immediately, so nothing unsaved is lost here.
            Services = GetWebRTCServices();
        }

        #endregion

        #region Private methods

        /// <summary>
        /// Create or edit WebRTC Service
        /// </summary>
        /// <param name="service"></param>
        private void AddOrEditService(WebRTCServiceEntry? service = null)
        {
            // A null service means add and a non-null one means edit. The entry is passed to the
            // dialog, and the callback runs when the dialog closes.
            m_dialogService.ShowAddOrEditWebRTCService(service, dlgResult =>
            {
                if (dlgResult.Result == ButtonResult.OK)
                {
                    // The resulting entry comes back under the "Service" parameter key. If it is
                    // missing, the list and the setting stay untouched.
                    WebRTCServiceEntry? newService = dlgResult.Parameters.GetValue<WebRTCServiceEntry>("Service");

                    if (newService is not null)
                    {
                        if (service is not null)
                        {
                            // Editing finds the old entry by IndexOf and replaces it at the same
                            // position, so the edited service keeps its place in the list.
                            int iIndex = Services.IndexOf(service);
                            Services[iIndex] = newService;
                        }
                        else
                        {
                            Services.Add(newService);
                        }

                        // After every add or edit, the entire list is rewritten to settings.
                        SaveWebRTCServices();
                    }
                }
            });
        }

        /// <summary>
        /// Remove given WebRTC Service
        /// </summary>
        /// <param name="service"></param>
        private void DeleteService(WebRTCServiceEntry? service)
        {
            // A null command parameter does nothing; no dialog is shown.
            if (service is not null)
            {
                // Shows a warning box with the service name formatted into the message. It offers
                // Cancel and a highlighted Remove button, and only Remove returns OK.
                m_dialogService.ShowMsgBox(MessageBoxType.Warning,
                    Resources.dialog__webrtc__remove_service__title,
                    string.Format(Resources.dialog__webrtc__remove_service__message, service.Name),
                    false, null, null,
                    [
                        new LabelLabelItem { Text = Resources.common__actions__cancel, ButtonResult = ButtonResult.Cancel },
                        new LabelLabelItem
                        {
                            TextColorMouseOver = Colors.Gray_900, TextColorSelected = Colors.Gray_900,
                            BackgroundMouseOver = Colors.Melnotro_Orange_Highlight, BackgroundSelected = Colors.Melnotro_Orange,
                            Text = Resources.common__actions__remove, ButtonResult = ButtonResult.OK
                        }
                    ], false, dialogResult =>
                    {
                        if (dialogResult.Result == ButtonResult.OK)
                        {
                            // Removes the entry instance captured when the dialog was opened, then
                            // persists the shortened list.
                            Services.Remove(service);
                            SaveWebRTCServices();
                        }
                    });
            }
        }

        /// <summary>
        /// Get configured WebRTCServices
        /// </summary>
        /// <returns>If no services have been configures, an empty list will be returned</returns>
        private static ObservableCollection<WebRTCServiceEntry> GetWebRTCServices()
        {
            // A null or empty setting yields an empty list, so no JSON parse is attempted.
            if (string.IsNullOrEmpty(Settings.Default.WebRTCServices))
            {
                return [];
            }

            try
            {
                // Reading uses the shared CommonSerializerOptions.Default.
                return JsonSerializer.Deserialize<ObservableCollection<WebRTCServiceEntry>>(Settings.Default.WebRTCServices, CommonSerializerOptions.Default)!;
            }
            catch (Exception ex)
            {
                // Unreadable JSON is logged and treated as no services. The stored text is left as
                // it is until the next save overwrites it.
                m_logger.Error(ex, "WebRTCSettingsViewModel.GetWebRTCServices: Deserializing WebRTC services from user.config failed");
            }

            return [];
        }

        /// <summary>
        /// Save configured WebRTCServices
        /// </summary>
        private void SaveWebRTCServices()
        {
            // Serializes the current collection and persists it to user settings right away with
            // Save.
            Settings.Default.WebRTCServices = JsonSerializer.Serialize(Services);
            Settings.Default.Save();
        }

        #endregion

        #region Private fields

        /// <summary>
        /// Assigned only by the runtime constructor. The design-time constructor leaves it null.
        /// </summary>
        private readonly IDialogService m_dialogService = null!;

        /// <summary>
        /// Static logger using class name
        /// </summary>
        private static readonly NLog.Logger m_logger = NLog.LogManager.GetCurrentClassLogger();

        #endregion
    }
}
