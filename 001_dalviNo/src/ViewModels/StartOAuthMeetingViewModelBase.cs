using Notifications.Wpf.Core;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Net;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using dalviNo.Common;
using dalviNo.Extensions;
using dalviNo.Interfaces;
using dalviNo.Models;
using dalviNo.Models.Communication;
using dalviNo.Models.Meetings;
using dalviNo.Services;
using NLog;
using Prism.Commands;
using Prism.Mvvm;
using Prism.Regions;
using Prism.Services.Dialogs;
using dalviNo.ViewParameters;
using dalviNo.Properties;

namespace dalviNo.ViewModels
{
    /// <summary>
    /// Base ViewModel class for OAuth 2.0 meeting provider.
    /// </summary>
    public abstract class StartOAuthMeetingViewModelBase : BindableBase, INavigationAware, IRegionMemberLifetime
    {
        #region Private static members

        /// <summary>
        /// Logger instance.
        /// </summary>
        private static readonly Logger m_logger = LogManager.GetCurrentClassLogger();

        #endregion

        #region Private members

        /// <summary>
        /// Device object.
        /// </summary>
        private Device? m_device;

        /// <summary>
        /// Username of the OAuth 2.0 account.
        /// </summary>
        private string? m_username;

        /// <summary>
        /// Flag indicating whether we are already logged in.
        /// </summary>
        private bool m_loggedIn;

        /// <summary>
        /// Flag indicating whether we are loading meetings.
        /// </summary>
        private bool m_isLoadingMeetings = true;

        /// <summary>
        /// Status text for loading meetings.
        /// </summary>
        private string? m_loadingMeetingsStatus;

        /// <summary>
        /// Scheduled meetings of OAuth 2.0 account.
        /// </summary>
        private List<Meeting> m_meetings = new List<Meeting>();

        /// <summary>
        /// Recurring meetings of OAuth 2.0 account.
        /// </summary>
        private List<Meeting> m_recurringMeetings = new List<Meeting>();
        #endregion

        #region Protected members

        /// <summary>
        /// Gets the region manager.
        /// </summary>
        protected IRegionManager RegionManager { get; }

        /// <summary>
        /// Gets the dialog service.
        /// </summary>
        protected IDialogService DialogService { get; }

        /// <summary>
        /// Gets the title bar service.
        /// </summary>
        protected ITitleBarService TitleBarService { get; }

        /// <summary>
        /// Gets the notification manager.
        /// </summary>
        protected NotificationManager NotificationManager { get; }

        /// <summary>
        /// Command executed when the view should be closed.
        /// </summary>
        protected System.Windows.Input.ICommand? CloseViewCommand { get; private set; }
        #endregion

        #region Public properties

        /// <summary>
        /// Gets the meeting service.
        /// </summary>
        public IMeetingService MeetingService { get; }

        /// <summary>
        /// Gets the communicator.
        /// </summary>
        protected IOAuthCommunicator Communicator { get; } 

        /// <summary>
        /// Gets or sets the device.
        /// </summary>
        public Device? Device
        {
            get => m_device;
            set => SetProperty(ref m_device, value);
        }

        /// <summary>
        /// Gets or sets the username.
        /// </summary>
        public string? Username
        {
            get => m_username;
            set => SetProperty(ref m_username, value);
        }

        /// <summary>
        /// Gets or sets the flag indicating if we are logged in
        /// </summary>
        public bool IsLoggedIn
        {
            get => m_loggedIn;
            set => SetProperty(ref m_loggedIn, value);
        }

        /// <summary>
        /// Gets or sets the flag indicating if meetings are loading.
        /// </summary>
        public bool IsLoadingMeetings
        {
            get => m_isLoadingMeetings;
            set => SetProperty(ref m_isLoadingMeetings, value);
        }

        /// <summary>
        /// Gets or sets the status of loading meetings.
        /// </summary>
        public string? LoadingMeetingsStatus
        {
            get => m_loadingMeetingsStatus;
            set => SetProperty(ref m_loadingMeetingsStatus, value);
        }

        /// <summary>
        /// Gets or sets the meetings.
        /// </summary>
        public List<Meeting> Meetings
        {
            get => m_meetings;
            set => SetProperty(ref m_meetings, value);
        }

        /// <summary>
        /// Gets or sets the recurring meetings.
        /// </summary>
        public List<Meeting> RecurringMeetings
        {
            get => m_recurringMeetings;
            set => SetProperty(ref m_recurringMeetings, value);
        }

        /// <summary>
        /// Gets the service icon.
        /// </summary>
        public ImageSource? ServiceIcon { get; protected set; }

        /// <summary>
        /// Gets the login title.
        /// </summary>
        public string? LoginTitle { get; protected set; }

        /// <summary>
        /// Gets the login message.
        /// </summary>
        public string? LoginMessage { get; protected set; }

        /// <summary>
        /// Gets the mouse down meeting.
        /// </summary>
        public Meeting? MouseDownMeeting { get; protected set; }
        #endregion

        #region Public commands

        /// <summary>
        /// Gets the command executed when the login button is clicked.
        /// </summary>
        public System.Windows.Input.ICommand LoginCommand
        {
            get { return new DelegateCommand(Login); }
        }

        /// <summary>
        /// Gets the command executed when the logout button is clicked.
        /// </summary>
        public System.Windows.Input.ICommand LogoutCommand
        {
            get { return new DelegateCommand(Logout); }
        }

        /// <summary>
        /// Gets the command executed when the start personal meeting room button is clicked.
        /// </summary>
        public System.Windows.Input.ICommand StartPersonalMeetingRoomCommand
        {
            get { return new DelegateCommand(StartPersonalMeetingRoom); }
        }

        /// <summary>
        /// Gets the command executed when the start local meeting room button is clicked.
        /// </summary>
        public System.Windows.Input.ICommand StartLocalMeetingRoomCommand
        {
            get { return new DelegateCommand(StartLocalMeetingRoom); }
        }

        /// <summary>
        /// Gets the command executed when the start scheduled meeting button is clicked.
        /// </summary>
        public System.Windows.Input.ICommand StartScheduledMeetingCommand
        {
            get { return new DelegateCommand<Meeting>(StartScheduledMeeting); }
        }

        /// <summary>
        /// Gets the command executed when the mouse is down on a scheduled meeting button.
        /// </summary>
        public System.Windows.Input.ICommand MouseDownCommand
        {
            get { return new DelegateCommand<Meeting>(MouseDown); }
        }
        #endregion
        #region Public methods

        /// <summary>
        /// Gets a value indicating whether the view shall be kept alive.
        /// </summary>
        public bool KeepAlive => false;

        #endregion

        #region Constructor

        /// <summary>
        /// Constructor for design-time purpose.
        /// </summary>
        [Obsolete("Use only for DesignInstance", true)]
        public StartOAuthMeetingViewModelBase() 
        {
            // Constructor for design-time purpose
            if (DesignerProperties.GetIsInDesignMode(new DependencyObject()))
            {
                // Create MeetingService in design mode.
                MeetingService = new MeetingService(null, null, null, new ZoomCommunicator(), new TeamsCommunicator());

                Device = new Device("12345678", "V1.50f", "CB1", string.Empty, "Test with a very very very long name",
                    IPAddress.Loopback, IPAddress.Loopback, null);
                IsLoggedIn = true;
                Username = "John Doe";
                IsLoadingMeetings = false;

                // Generate data.
                var currentDateTime = DateTime.Now;
                var currentDateTimeDiscardMinutes = new DateTime(currentDateTime.Year, currentDateTime.Month, currentDateTime.Day, 0, 0, 0);

                Meetings = new List<Meeting>() {
                    new Meeting(
                        "Test with very long subject which fits not in one line",
                        currentDateTime,
                        currentDateTime.AddHours(1),
                        "https://test1.url.com",
                        false, string.Empty, string.Empty),
                    new Meeting(
                        "Even longer subject which does not even fit in two lines and gets shortend",
                        currentDateTime.AddHours(1),
                        currentDateTime.Add(new TimeSpan(1, 30, 0)),
                        "https://test2.url.com",
                        false, string.Empty, string.Empty),
                    new Meeting(
                        "Simple Test",
                        currentDateTime.AddHours(3),
                        currentDateTime.AddDays(2),
                        "https://test3.url.com",
                        false, string.Empty, string.Empty),
                    new Meeting(
                        "Test of AllDay",
                        currentDateTimeDiscardMinutes.AddDays(1),
                        currentDateTimeDiscardMinutes.AddDays(4),
                        "https://test4.url.com",
                        true, string.Empty, string.Empty) };

                RecurringMeetings = new List<Meeting> {
                    new Meeting(
                        "Recurring meeting",
                        DateTime.MinValue,
                        DateTime.MinValue,
                        "https://recurring.url.com",
                        false, string.Empty, string.Empty) };

                MeetingService.IsZoomAvailable = true;
                MeetingService.IsTeamsAvailable = true;
                MeetingService.IsPersonalMeetingRoomAvailable = true;
                MeetingService.IsLocalMeetingRoomAvailable = true;
                MeetingService.IsScheduledMeetingsAvailable = true;
            }
        }

        /// <summary>
        /// Constructor with dependency-injection.
        /// </summary>
        /// <param name="regionManager">Instance of regionmanager.</param>
        /// <param name="dialogService">Instance of dialog service.</param>
        /// <param name="meetingService">Instance of meeting service.</param>
        /// <param name="titleBarService">Instance of title bar service.</param>
        /// <param name="notificationManager">Instance of notification manager.</param>
        /// <param name="communicator">Instance of communicator.</param>
        public StartOAuthMeetingViewModelBase(IRegionManager regionManager, IDialogService dialogService, IMeetingService meetingService, ITitleBarService titleBarService, NotificationManager notificationManager, IOAuthCommunicator communicator)
        {
            RegionManager = regionManager;
            DialogService = dialogService;
            MeetingService = meetingService;
            TitleBarService = titleBarService;
            NotificationManager = notificationManager;
            Communicator = communicator;
        }
        #endregion

        #region Public methods

        /// <summary>
        /// Determines if this instance is the navigation target.
        /// </summary>
        /// <param name="navigationContext">The navigation context.</param>
        /// <returns>true</returns>
        public bool IsNavigationTarget(NavigationContext navigationContext)
        {
            return true;
        }

        /// <summary>
        /// Called before we navigate away from the current view.
        /// </summary>
        /// <param name="navigationContext">The navigation context.</param>
        public void OnNavigatedFrom(NavigationContext navigationContext)
        {
            // Stops a meetings request that is still running so that it does not finish after this
            // view is gone and write into a view model that was thrown away.
            Communicator.GetMeetingsCTS?.Cancel();
            // Closes toasts left open by this view so they do not stay over the next screen.
            NotificationManager.CloseAllAsync();
        }

        /// <summary>
        /// Call when the view is navigated to.
        /// </summary>
        /// <param name="navigationContext">Navigation context.</param>
        public virtual void OnNavigatedTo(NavigationContext navigationContext)
        {
            // Any navigation that does not carry StartMeetingParameters leaves the view model as
            // it is, with no device, no close command and no meetings request.
            StartMeetingParameters? parameters = navigationContext.Parameters[StartMeetingParameters.ParameterKey] as StartMeetingParameters;
            if (parameters != null)
            {
                Device = parameters.Device;
                CloseViewCommand = parameters.CloseCommand;
                // The meeting service is handed this view's close command so that it can close the
                // view by itself once a meeting has been started.
                MeetingService.CloseMeetingViewCommand = CloseViewCommand;
                // Login is read from the communicator's stored cookies on every visit and is not
                // kept by the view model, because KeepAlive is false and a new instance is made
                // each time.
                IsLoggedIn = Communicator.IsLoggedInWithValidCookies;
                if (IsLoggedIn)
                {
                    IsLoadingMeetings = true;
                    var meetings = new List<Meeting>();
                    var recurringMeetings = new List<Meeting>();
                    // A new token source is made on every visit, and OnNavigatedFrom cancels the
                    // one in use at that moment.
                    Communicator.GetMeetingsCTS = new CancellationTokenSource();
                    _ = Task.Run(() =>
                    {
                        // Waits until any earlier request on the same shared communicator has
                        // finished, checking every 100 ms, so that two GetMeetings calls never
                        // overlap. The check and the set that follows are two separate steps.
                        while (Communicator.IsGetMeetingsRunning)
                        {
                            Thread.Sleep(100);
                        };
                        // This flag is cleared only in the continuation below, on the UI thread.
                        Communicator.IsGetMeetingsRunning = true;
                        var currentDateTime = DateTime.UtcNow;
                        // The window runs from 3 hours in the past to 30 days ahead, in UTC. For
                        // example, at 12:00 UTC on the 1st it spans 09:00 on the 1st to 12:00 on
                        // the 31st, so meetings that have already begun are still listed.
                        return Communicator.GetMeetings(currentDateTime.AddHours(-3), currentDateTime.AddDays(30), 4, out meetings, out recurringMeetings, Communicator.GetMeetingsCTS.Token);
                    }, Communicator.GetMeetingsCTS.Token).ContinueWith(t =>
                    {
                        // A ContinueWith callback runs on a pool thread, so bound properties are
                        // set through the dispatcher. If the application is already shutting down,
                        // the whole block is skipped and IsGetMeetingsRunning stays set.
                        Application.Current?.Dispatcher.Invoke(() =>
                        {
                            IsLoadingMeetings = false;
                            // Cleared before the result is handled so that the next navigation can
                            // start its own request.
                            Communicator.IsGetMeetingsRunning = false;
                            // We are in the UI thread.
                            bool isZoomCommunicator = Communicator is ZoomCommunicator;
                            // t.Result rethrows the task's exception if GetMeetings threw or if
                            // the task was cancelled before it started. Any status not listed here
                            // just hides the loading indicator and shows no dialog.
                            switch (t.Result)
                            {
                                case OAuthCommStatus.OK:
                                    {
                                        m_logger.Info($"{GetType().Name}.{nameof(OnNavigatedTo)}: {meetings.Count} meetings found");
                                        // Fill meetings listbox
                                        Meetings = meetings;
                                        RecurringMeetings = recurringMeetings;
                                        break;
                                    }
                                case OAuthCommStatus.Unauthorized:
                                    {
                                        // An expired or refused token signs the user out. Teams
                                        // forces the logout and also shows a dialog, while Zoom
                                        // signs out without any message.
                                        Communicator.Logout(!isZoomCommunicator);    // Force a logout for Teams user
                                        IsLoggedIn = Communicator.IsLoggedInWithValidCookies;
                                        if (!isZoomCommunicator)
                                        {
                                            DialogService.ShowMsgBox(MessageBoxType.Error, Resources.dialog__login_oauth__teams__title, Resources.dialog__login_oauth__teams__oauth_failed__message);
                                        }
                                        break;
                                    }
                                case OAuthCommStatus.Failed:
                                    {
                                        if (isZoomCommunicator)
                                        {
                                            DialogService.ShowMsgBox(MessageBoxType.Error, Resources.dialog__login_oauth__zoom__title, Resources.dialog__login_oauth__getting_meetings_failed__message);
                                        }
                                        else
                                        {
                                            DialogService.ShowMsgBox(MessageBoxType.Error, Resources.dialog__login_oauth__teams__title, Resources.dialog__login_oauth__getting_meetings_failed__message);
                                        }
                                        break;
                                    }
                                case OAuthCommStatus.CommunicationFailed:
                                    {
                                        if (isZoomCommunicator)
                                        {
                                            DialogService.ShowMsgBox(MessageBoxType.Error, Resources.dialog__login_oauth__zoom__title, Resources.dialog__login_oauth__zoom__api_communication_failed__message);
                                        }
                                        else
                                        {
                                            DialogService.ShowMsgBox(MessageBoxType.Error, Resources.dialog__login_oauth__teams__title, Resources.dialog__login_oauth__teams__api_communication_failed__message);
                                        }
                                        break;
                                    }
                            }
                        });
                    });
                }
            }
        }
        #endregion

        #region Protected methods

        /// <summary>
        /// Closes the view if necessary.
        /// </summary>
        /// <param name="commResult">Result of start meeting</param>
        protected void CloseViewIfRequired(CommResults commResult)
        {
            // No error keeps the view open after a successful start, and an auth-required result
            // keeps it open so the user can sign in. Every other result closes the view, as long
            // as a close command was passed in and accepts that result.
            if (commResult != CommResults.NoError && commResult != CommResults.Err_AuthRequired &&            // Do not close in in these cases
                CloseViewCommand is not null && CloseViewCommand.CanExecute(commResult))
            {
                // Close command exists for this view so execute it
                CloseViewCommand.Execute(commResult);
            }
        }

        /// <summary>
        /// Command executed when the user clicked the start personal meeting room button.
        /// </summary>
        protected abstract void StartPersonalMeetingRoom();

        /// <summary>
        /// Command executed when he user clicked the start local meeting room button.
        /// </summary>
        protected abstract void StartLocalMeetingRoom();

        /// <summary>
        /// Command executed when he user selected a scheduled meeting.
        /// </summary>
        /// <param name="selectedMeeting">Meeting that was clicked.</param>
        protected abstract void StartScheduledMeeting(Meeting selectedMeeting);

        /// <summary>
        /// Command executed when the mouse is pressed onto a scheduled meeting button.
        /// </summary>
        /// <param name="mouseDownMeeting">Meeting being clicked.</param>
        protected abstract void MouseDown(Meeting mouseDownMeeting);
        #endregion

        #region Private methods

        /// <summary>
        /// Login via OAuth
        /// </summary>
        private void Login()
        {
            // Zoom and Teams differ only in which login page is used, which dialog titles are
            // shown, and whether the logout is forced.
            bool isZoomCommunicator = Communicator is ZoomCommunicator;

            // Call logout before login to raise termination event and set all flags
            Communicator.Logout(!isZoomCommunicator);    // Force a logout for Teams user

            var parameters = new NavigationParameters
            {
                { OAuthWebViewParameters.ParameterKey, new OAuthWebViewParameters {
                    CloseCommand = new DelegateCommand<bool?>(CloseLoginView),
                    Communicator = Communicator }
                }
            };
            // The login web view is shown maximized, and the maximize button is locked until
            // CloseLoginView puts both back.
            Application.Current?.MainWindow.SetWindowState(WindowState.Maximized);
            TitleBarService.IsMaximizeButtonEnabled = false;
            if (isZoomCommunicator)
            {
                RegionManager.RequestNavigate(RegionNames.GetRegionForUri(PageUris.ZoomLogin),
                    PageUris.ZoomLogin, parameters);
            }
            else
            {
                RegionManager.RequestNavigate(RegionNames.GetRegionForUri(PageUris.TeamsLogin),
                    PageUris.TeamsLogin, parameters);
            }
        }

        /// <summary>
        /// Closes the login view.
        /// </summary>
        /// <param name="loginResult">Flag indicating whether login was successful.</param>
        private void CloseLoginView(bool? loginResult)
        {
            // A null or false result means the login was cancelled or failed. No message is shown
            // then, but the view and window are still restored below.
            if (loginResult == true)
            {
                // The login page may report success and still leave no valid cookies behind, so
                // the cookies are checked again here.
                if (!Communicator.IsLoggedInWithValidCookies)           // login was successful, but no OAuth cookies or invalid in case of Zoom
                {
                    if (Communicator is ZoomCommunicator)
                    {
                        DialogService.ShowMsgBox(MessageBoxType.Error, Resources.dialog__login_oauth__zoom__title, Resources.dialog__login_oauth__zoom__oauth_failed__message);
                    }
                    else
                    {
                        DialogService.ShowMsgBox(MessageBoxType.Error, Resources.dialog__login_oauth__teams__title, Resources.dialog__login_oauth__teams__oauth_failed__message);
                    }
                }
                else                               // OAuth cookies available and valid
                {
                    NotificationManager.ShowAsync(new NotificationContent
                    {
                        Message = Resources.login_successful,
                        Type = NotificationType.Success
                    }, DialogServiceExtensions.IsSettingsDialogOpen ? "SettingsToastArea" : "MainWindowToastArea");
                }
            }

            // The start view is closed with NoError whatever the login result was.
            if (CloseViewCommand is not null && CloseViewCommand.CanExecute(CommResults.NoError))
            { 
                CloseViewCommand.Execute(CommResults.NoError);
            }
            // Undoes the window changes made in Login.
            Application.Current?.MainWindow.SetWindowState(WindowState.Normal);
            if (!TitleBarService.IsMaximizeButtonEnabled)
            {
                TitleBarService.IsMaximizeButtonEnabled = true;
            }
        }

        /// <summary>
        /// Logout command
        /// </summary>
        private void Logout()
        {
            // Unlike the automatic logout on Unauthorized, this one is always forced for both
            // services.
            Communicator.Logout(true);
            IsLoggedIn = Communicator.IsLoggedInWithValidCookies;
            NotificationManager.ShowAsync(new NotificationContent
            {
                Message = Resources.logout_successful,
                Type = NotificationType.Success
            }, DialogServiceExtensions.IsSettingsDialogOpen ? "SettingsToastArea" : "MainWindowToastArea");
        }
        #endregion
    }
}
