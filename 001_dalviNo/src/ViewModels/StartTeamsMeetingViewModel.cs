using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows;
using System.Windows.Media.Imaging;
using dalviNo.Common;
using dalviNo.Interfaces;
using dalviNo.Models.Communication;
using dalviNo.Models.Meetings;
using Notifications.Wpf.Core;
using Prism.Commands;
using Prism.Regions;
using Prism.Services.Dialogs;
using dalviNo.ViewParameters;
using dalviNo.Extensions;
using NLog;

namespace dalviNo.ViewModels
{
    /// <summary>
    /// Start meeting view model.
    /// </summary>
    public class StartTeamsMeetingViewModel : StartOAuthMeetingViewModelBase
    {
        #region Constructor

        /// <summary>
        /// Constructor for design-time purpose.
        /// </summary>
        [Obsolete("Use only for DesignInstance", true)]
        public StartTeamsMeetingViewModel()
        {
            // Constructor for design-time purpose
            if (DesignerProperties.GetIsInDesignMode(new DependencyObject()))
            {
                ServiceIcon = new Bitmap(@"dalviNo\Resources\Meetings\teams.png").ToImageSource();
                LoginTitle = Properties.Resources.action_selection__web_conference__teams__login__title;
                LoginMessage = Properties.Resources.action_selection__web_conference__sign_in__teams__message;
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
        /// <param name="teamsCommunicator">Instance of Teams communicator.</param>
        public StartTeamsMeetingViewModel(IRegionManager regionManager, IDialogService dialogService, IMeetingService meetingService, ITitleBarService titleBarService, NotificationManager notificationManager, TeamsCommunicator teamsCommunicator)
            : base(regionManager, dialogService, meetingService, titleBarService, notificationManager, teamsCommunicator)
        {
            ServiceIcon = new BitmapImage(new Uri("pack://application:,,,/Resources/Meetings/teams.png"));
            LoginTitle = Properties.Resources.action_selection__web_conference__teams__login__title;
            LoginMessage = Properties.Resources.action_selection__web_conference__sign_in__teams__message;
        }
        #endregion

        #region Public methods

        /// <summary>
        /// Call when the view is navigated to.
        /// </summary>
        /// <param name="navigationContext">Navigation context.</param>
        public override void OnNavigatedTo(NavigationContext navigationContext)
        {
            // Checks for the parameter again so that navigations without it do not set the loading
            // text or the user name.
            if (navigationContext.Parameters[StartMeetingParameters.ParameterKey] is StartMeetingParameters _)
            {
                base.OnNavigatedTo(navigationContext);
                if (IsLoggedIn)
                {
                    // This runs after base.OnNavigatedTo has started loading in the background, so
                    // the loading text can appear slightly after the spinner.
                    LoadingMeetingsStatus = Properties.Resources.action_selection__web_conference__loading_teams_meetings;
                    // Shows "?" when the communicator has no user info.
                    Username = !string.IsNullOrEmpty(Communicator.UserInfo) ? Communicator.UserInfo : "?";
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
            // The user name, or "?", is sent as the meeting subject for the personal room.
            CommResults commResult = await MeetingService.StartMeeting(new MeetingType(MeetingFamily.Teams, MeetingSubType.PersonalMeetingRoom), new Meeting() { Subject = Username});
            CloseViewIfRequired(commResult);
        }

        /// <summary>
        /// Command executed when he user clicked the start local meeting room button.
        /// </summary>
        protected override async void StartLocalMeetingRoom()
        {
            var commResult = await MeetingService.StartMeeting(new MeetingType(MeetingFamily.Teams, MeetingSubType.LocalMeetingRoom));
            CloseViewIfRequired(commResult);
        }

        /// <summary>
        /// Command executed when he user selected a scheduled meeting.
        /// </summary>
        /// <param name="mouseUpMeeting">Meeting that was clicked.</param>
        protected override async void StartScheduledMeeting(Meeting mouseUpMeeting)
        {
            // A scheduled meeting starts only when the mouse was pressed and released on the same
            // meeting. Releasing on another item, or without a press recorded first, does nothing.
            if (MouseDownMeeting == mouseUpMeeting)
            {
                CommResults commResult = await MeetingService.StartMeeting(new MeetingType(MeetingFamily.Teams, MeetingSubType.ScheduledMeeting), mouseUpMeeting);
                CloseViewIfRequired(commResult);
            }
            // Always cleared, so each start needs a new press.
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
