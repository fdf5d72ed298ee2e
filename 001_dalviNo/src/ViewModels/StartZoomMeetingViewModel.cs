using Notifications.Wpf.Core;
using System;
using System.ComponentModel;
using System.Drawing;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Media.Imaging;
using dalviNo.Common;
using dalviNo.Extensions;
using dalviNo.Interfaces;
using dalviNo.Models;
using dalviNo.Models.Communication;
using dalviNo.Models.Meetings;
using Prism.Regions;
using Prism.Services.Dialogs;
using dalviNo.ViewParameters;

namespace dalviNo.ViewModels
{
    /// <summary>
    /// Start meeting view model.
    /// </summary>
    public class StartZoomMeetingViewModel : StartOAuthMeetingViewModelBase
    {
        #region Constructor

        /// <summary>
        /// Constructor for design-time purpose.
        /// </summary>
        [Obsolete("Use only for DesignInstance", true)]
        public StartZoomMeetingViewModel()
        {
            // Constructor for design-time purpose
            if (DesignerProperties.GetIsInDesignMode(new DependencyObject()))
            {
                ServiceIcon = new Bitmap(@"dalviNo\Resources\Meetings\zoom.png").ToImageSource();
                LoginTitle = Properties.Resources.action_selection__web_conference__zoom__login__title;
                LoginMessage = Properties.Resources.action_selection__web_conference__sign_in__zoom__message;
            }
        }

        /// <summary>
        /// Constructor with dependency-injection.
        /// </summary>
        /// <param name="regionManager">Instance of region manager.</param>
        /// <param name="dialogService">Instance of dialog service.</param>
        /// <param name="meetingService">Instance of meeting service.</param>
        /// <param name="titleBarService">Instance of title bar service.</param>
        /// <param name="notificationManager">Instance of notification manager.</param>
        /// <param name="zoomCommunicator">Instance of Zoom communicator.</param>
        public StartZoomMeetingViewModel(IRegionManager regionManager, IDialogService dialogService, IMeetingService meetingService, ITitleBarService titleBarService, NotificationManager notificationManager, ZoomCommunicator zoomCommunicator)
            : base(regionManager, dialogService, meetingService, titleBarService, notificationManager, zoomCommunicator)
        {
            ServiceIcon = new BitmapImage(new Uri("pack://application:,,,/Resources/Meetings/zoom.png"));
            LoginTitle = Properties.Resources.action_selection__web_conference__zoom__login__title;
            LoginMessage = Properties.Resources.action_selection__web_conference__sign_in__zoom__message;
        }
        #endregion

        #region Public methods

        /// <summary>
        /// Call when the view is navigated to.
        /// </summary>
        /// <param name="navigationContext">Navigation context.</param>
        public override void OnNavigatedTo(NavigationContext navigationContext)
        {
            if (navigationContext.Parameters[StartMeetingParameters.ParameterKey] is StartMeetingParameters _)
            {
                base.OnNavigatedTo(navigationContext);
                // Cookies whose expiry is still in the future while the user is not logged in mean
                // the stored token was rejected, so the user is told about it.
                if (DateTime.Now.ToUniversalTime() < Communicator.CookiesExpirationDate && !IsLoggedIn)
                {
                    NotificationManager.ShowAsync(new NotificationContent
                    {
                        Message = Properties.Resources.toast__zoom__invalid_token,
                        Type = NotificationType.Error
                    }, "MainWindowToastArea");
                }
                else if (IsLoggedIn)
                {
                    LoadingMeetingsStatus = Properties.Resources.action_selection__web_conference__loading_zoom_meetings;
                    // A plain text check on the raw user info string. Only when it finds
                    // "first_name" is the string parsed as a JSON object.
                    if (Communicator.UserInfo.Contains("first_name"))
                    {
                        JsonObject jsonObject = JsonNode.Parse(Communicator.UserInfo)!.AsObject();
                        // A field that is missing shows up as an empty part. For example, "Ann"
                        // with no last name gives "Ann ".
                        Username = $"{jsonObject["first_name"]} {jsonObject["last_name"]}";
                    }
                    else
                    {
                        Username = "?";
                    }
                }
            }
        }
        #endregion

        #region Protected methods

        /// <summary>
        /// Command executed when the user clicked the start personal meeting room button.
        /// </summary>
        protected override async void StartPersonalMeetingRoom()
        {
            CommResults commResult;
            // The user info must be a JSON object that holds "personal_meeting_url". Otherwise
            // no meeting is started.
            JsonNode? userInfoNode;
            try
            {
                userInfoNode = JsonNode.Parse(Communicator.UserInfo);
            }
            catch (System.Text.Json.JsonException)
            {
                return;
            }
            if (userInfoNode is not JsonObject jsonObject || jsonObject["personal_meeting_url"] is not JsonNode urlNode)
            {
                return;
            }
            var meeting = new Meeting() { JoinUrl = urlNode.ToString() };
            commResult = await MeetingService.StartMeeting(new MeetingType(MeetingFamily.Zoom, MeetingSubType.PersonalMeetingRoom), meeting);
            CloseViewIfRequired(commResult);
        }

        /// <summary>
        /// Command executed when he user clicked the start local meeting room button.
        /// </summary>
        protected override async void StartLocalMeetingRoom()
        {
            var commResult = await MeetingService.StartMeeting(new MeetingType(MeetingFamily.Zoom, MeetingSubType.LocalMeetingRoom));
            CloseViewIfRequired(commResult);
        }

        /// <summary>
        /// Command executed when he user selected a scheduled meeting.
        /// </summary>
        /// <param name="mouseUpMeeting">Meeting that was clicked.</param>
        protected override async void StartScheduledMeeting(Meeting mouseUpMeeting)
        {
            if (MouseDownMeeting == mouseUpMeeting)
            {
                CommResults commResult = await MeetingService.StartMeeting(new MeetingType(MeetingFamily.Zoom, MeetingSubType.ScheduledMeeting), mouseUpMeeting);
                CloseViewIfRequired(commResult);
            }
            MouseDownMeeting = null;
        }

        /// <summary>
        /// Command executed when the mouse is pressed onto a scheduled meeting button.
        /// </summary>
        /// <param name="mouseDownMeeting">Meeting being clicked.</param>
        protected override void MouseDown(Meeting mouseDownMeeting)
        {
            MouseDownMeeting = mouseDownMeeting;
        }
        #endregion
    }
}
