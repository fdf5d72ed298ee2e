/*
 * Backs the web-conference page, which lists Zoom, Teams and stored WebRTC services, joins a
 * meeting from a typed URL, and takes control of a meeting already running on the device.
 * Navigating in with ActionParameters creates a Polling object whose tick calls
 * UpdateMeetingStateInfos; that asks MeetingService for fresh state and then rebuilds the
 * navigation list on the dispatcher. Picking an entry runs its click command, which records the
 * choice in Parameters.LastNavigationSelected, sets MeetingService.MeetingType and navigates to
 * the matching start page. Navigating away cancels Teams meeting retrieval and stops polling.
 * Errors are passed through CloseView to the base CloseCommand.
 */
using NLog;
using Notifications.Wpf.Core;
using Prism.Commands;
using Prism.Regions;
using Prism.Services.Dialogs;
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using dalviNo.Common;
using dalviNo.Extensions;
using dalviNo.Helper;
using dalviNo.Interfaces;
using dalviNo.Models;
using dalviNo.Models.Communication;
using dalviNo.Models.Meetings;
using dalviNo.Models.RallaRen.WindowTypes;
using dalviNo.Properties;
using dalviNo.Services;
using dalviNo.ViewParameters;

namespace dalviNo.ViewModels
{
    public class WebconferenceViewModel : ActionViewModelBase
    {
        private static readonly Logger m_logger = LogManager.GetCurrentClassLogger();

        private readonly IDialogService m_dialogService;
        private readonly ZoomCommunicator m_zoomCommunicator;
        private readonly TeamsCommunicator m_teamsCommunicator;
        private Polling m_polling = null;
        /// <summary>
        /// When Application.Current is null, the dispatcher of the calling thread is used, so
        /// Invoke then runs the action on that same thread.
        /// </summary>
        private static System.Windows.Threading.Dispatcher Dispatcher => System.Windows.Application.Current?.Dispatcher ?? System.Windows.Threading.Dispatcher.CurrentDispatcher;

        /// <summary>
        /// The icons are created once per view model, and every rebuild of the list reuses them
        /// instead of loading the images again.
        /// </summary>
        private readonly ImageSource m_teamsIcon = new System.Windows.Media.Imaging.BitmapImage(new Uri("pack://application:,,,/Resources/Meetings/teams.png"));
        private readonly ImageSource m_zoomIcon = new System.Windows.Media.Imaging.BitmapImage(new Uri("pack://application:,,,/Resources/Meetings/zoom.png"));
        private readonly ImageSource m_webRTCIcon = new System.Windows.Media.Imaging.BitmapImage(new Uri("pack://application:,,,/Resources/Meetings/webrtc.png"));

        /// <summary>
        /// Read only when OnNavigatedTo builds the Polling object, so a change takes effect on the
        /// next navigation to this view.
        /// </summary>
        internal int PollingTimeMs = 5000;
        private ObservableCollection<NavigationEntry> m_navigationItems = new();
        private NavigationEntry m_selectedNavigationItem = null;

        private string m_joinMeetingUrl = string.Empty;
        private bool m_isJoinMeetingUrlFocused = false;

        internal IPolling Polling => m_polling;

        public IMeetingService MeetingService { get; }
        public ObservableCollection<NavigationEntry> NavigationItems
        {
            get => m_navigationItems;
            set { SetProperty(ref m_navigationItems, value); }
        }
        public NavigationEntry SelectedNavigationItem
        {
            get => m_selectedNavigationItem;
            set => SetProperty(ref m_selectedNavigationItem, value);
        }
        /// <summary>
        /// Each read of the property creates a new command; it runs the selected entry's click
        /// command only if one is set and it can execute.
        /// </summary>
        public ICommand SelectionChangedCommand => new DelegateCommand(() =>
        {
            if (SelectedNavigationItem?.ClickCommand != null && SelectedNavigationItem.ClickCommand.CanExecute(null))
            {
                SelectedNavigationItem.ClickCommand.Execute(null);
            }
        });

        public string JoinMeetingUrl
        {
            get => m_joinMeetingUrl;
            set
            {
                if (SetProperty(ref m_joinMeetingUrl, value.Trim()))
                {
                    IsJoinMeetingEnabled = !string.IsNullOrEmpty(m_joinMeetingUrl) && Uri.IsWellFormedUriString(m_joinMeetingUrl, UriKind.Absolute);
                }
            }
        }
        /// <summary>
        /// Set back to true by the message-box callback in JoinMeeting, so focus returns to the URL
        /// box after a hint dialog closes.
        /// </summary>
        public bool IsJoinMeetingUrlFocused
        {
            get => m_isJoinMeetingUrlFocused;
            set { SetProperty(ref m_isJoinMeetingUrlFocused, value); }
        }
        private bool m_isJoinMeetingEnabled = false;
        public bool IsJoinMeetingEnabled
        {
            get => m_isJoinMeetingEnabled;
            set { SetProperty(ref m_isJoinMeetingEnabled, value); }
        }

        public ICommand JoinMeetingCommand => new DelegateCommand(JoinMeeting);
        public ICommand ControlActiveMeetingCommand => new DelegateCommand(ControlActiveMeeting);
        public ICommand CloseActionViewCommand => new DelegateCommand<CommResults?>(CloseActionView);
        public ICommand CloseViewCommand => new DelegateCommand<CommResults?>(CloseView);

        /// <summary>
        /// Marked obsolete with error set, so code cannot call it; it fills in sample device,
        /// entries and availability flags only when running inside the designer.
        /// </summary>
        [Obsolete("Use only for DesignInstance", true)]
        public WebconferenceViewModel() : base(null, null)
        {
            if (DesignerProperties.GetIsInDesignMode(new DependencyObject()))
            {
                MeetingService = new MeetingService(null, null, null, new ZoomCommunicator(), new TeamsCommunicator());
                Device = new Device("12345678", "V1.50f", "CB1", string.Empty, "Test with a very very very long name",
                    System.Net.IPAddress.Loopback, System.Net.IPAddress.Loopback, null);
                NavigationItems.Add(new NavigationEntry()
                {
                    IconSource = new System.Drawing.Bitmap("dalviNo\\Resources\\Meetings\\zoom.png").ToImageSource(),
                    Text = Resources.common__brands__zoom__title,
                    ShowLock = true,
                    GroupName = Resources.action_selection__web_conference__caption
                });
                NavigationItems.Add(new NavigationEntry()
                {
                    IconSource = new System.Drawing.Bitmap("dalviNo\\Resources\\Meetings\\teams.png").ToImageSource(),
                    Text = Resources.common__brands__teams__title,
                    ShowLock = true,
                    GroupName = Resources.action_selection__web_conference__caption
                });
                NavigationItems.Add(new NavigationEntry()
                {
                    IconSource = new System.Drawing.Bitmap("dalviNo\\Resources\\Meetings\\webrtc.png").ToImageSource(),
                    Text = Resources.common__brands__webrtc__title,
                    GroupName = Resources.action_selection__web_conference__caption
                });

                MeetingService.IsStartMeetingAvailable = true;
                MeetingService.IsZoomAvailable = true;
                MeetingService.IsTeamsAvailable = true;
                MeetingService.IsWebRTCAvailable = true;
                MeetingService.IsPersonalMeetingRoomAvailable = true;
                MeetingService.IsLocalMeetingRoomAvailable = true;
            }
        }

        /// <summary>
        /// The communicators may be null; every use below checks for null, and a missing
        /// communicator shows its entry as locked.
        /// </summary>
        public WebconferenceViewModel(IRegionManager regionManager, NotificationManager notificationManager, IMeetingService meetingService, IDialogService dialogService,
            ZoomCommunicator zoomCommunicator, TeamsCommunicator teamsCommunicator) : base(regionManager, notificationManager)
        {
            MeetingService = meetingService;
            m_dialogService = dialogService;
            m_zoomCommunicator = zoomCommunicator;
            m_teamsCommunicator = teamsCommunicator;
        }

        public override void OnNavigatedFrom(NavigationContext navigationContext)
        {
            // Teams meeting retrieval is cancelled before polling stops, so a pending fetch does
            // not keep running after the view is left.
            m_teamsCommunicator?.GetMeetingsCTS?.Cancel();
            StopPolling();
        }

        public override void OnNavigatedTo(NavigationContext navigationContext)
        {
            base.OnNavigatedTo(navigationContext);

            // Polling is set up only when the parameter under the empty key is ActionParameters;
            // otherwise no polling starts and the list is not rebuilt.
            if (navigationContext.Parameters[""] is ActionParameters actionParameters) 
            {
                MeetingService.Device = Device;
                // The callbacks given are a restart that calls StartPolling without a delay,
                // StopPolling, a close command that casts its argument to CommResults, and
                // UpdateMeetingStateInfos as the periodic action run at the PollingTimeMs
                // interval.
                m_polling = new Polling(GetType().Name,
                    () => StartPolling(null),
                    StopPolling,
                    Device,
                    new DelegateCommand<object>((object commResult) => CloseView((CommResults)commResult)),
                    UpdateMeetingStateInfos,
                    new TimeSpan(0, 0, 0, 0, PollingTimeMs),
                    0);
                StartPolling();
            }
        }

        private void StartPolling(int? dueTimeMs = null)
        {
            // Polling runs only for a Melnotro device. For other devices the list is never built by
            // polling.
            if (Device != null && Device.IsMelnotro)
            {
                // The optional delay is passed to Polling.Start unchanged.
                m_polling?.Start(dueTimeMs);
            }
        }

        private void StopPolling()
        {
            m_polling?.Stop();
        }

        /// <summary>
        /// A failed state query is logged and closes the view, and the list is then not rebuilt;
        /// with no device the tick does nothing.
        /// </summary>
        private void UpdateMeetingStateInfos()
        {
            var errPrefix = $"{GetType().Name}.{nameof(UpdateMeetingStateInfos)}";

            if (Device == null)
            {
                return;
            }

            CommResults commResult = MeetingService.UpdateMeetingStateInfos();

            if (commResult != CommResults.NoError)
            {
                m_logger.Error($"{errPrefix}: Failed to get meeting state infos (Error: {Communicator.GetError(commResult)})");
                // Dispatcher.Invoke is synchronous, so the tick waits until the view has been
                // closed on the UI thread.
                Dispatcher.Invoke(() => CloseView(commResult));
                return;
            }

            Dispatcher.Invoke(() => UpdateNavigationItems());
        }

        /// <summary>
        /// Builds a fresh list in a fixed order, Zoom, then Teams, then each stored WebRTC service,
        /// and swaps it in only when it differs from the shown one; if starting meetings is not
        /// available at all, the view closes with NoError instead.
        /// </summary>
        private void UpdateNavigationItems()
        {
            var errPrefix = $"{GetType().Name}.{nameof(UpdateNavigationItems)}";
            var newNavigationItems = new ObservableCollection<NavigationEntry>();

            if (!MeetingService.IsStartMeetingAvailable)
            {
                CloseView(CommResults.NoError);
                return;
            }

            // One parameter set is shared by the Zoom and Teams entries, and both hand
            // CloseActionViewCommand to the start page so its close returns here.
            var startOAuthMeetingNav = new NavigationParameters()
            {
                {"", new StartMeetingParameters { Device = Device, CloseCommand = CloseActionViewCommand } }
            };

            if (MeetingService.IsZoomAvailable)
            {
                newNavigationItems.Add(new NavigationEntry()
                {
                    IconSource = m_zoomIcon,
                    Text = Resources.common__brands__zoom__title,
                    ShowLock = m_zoomCommunicator == null || !m_zoomCommunicator.IsLoggedInWithValidCookies,
                    GroupName = Resources.action_selection__web_conference__caption,
                    ClickCommand = new DelegateCommand(() =>
                    {
                        Parameters.LastNavigationSelected = Resources.common__brands__zoom__title;
                        MeetingService.MeetingType = new MeetingType(MeetingFamily.Zoom, MeetingSubType.None);
                        RegionManager.RequestNavigate(RegionNames.GetRegionForUri(PageUris.StartZoomMeeting),
                            PageUris.StartZoomMeeting, startOAuthMeetingNav);
                    })
                });
            }
            if (MeetingService.IsTeamsAvailable)
            {
                newNavigationItems.Add(new NavigationEntry()
                {
                    IconSource = m_teamsIcon,
                    Text = Resources.common__brands__teams__title,
                    ShowLock = m_teamsCommunicator == null || !m_teamsCommunicator.IsLoggedInWithValidCookies,
                    GroupName = Resources.action_selection__web_conference__caption,
                    ClickCommand = new DelegateCommand(() =>
                    {
                        Parameters.LastNavigationSelected = Resources.common__brands__teams__title;
                        MeetingService.MeetingType = new MeetingType(MeetingFamily.Teams, MeetingSubType.None);
                        RegionManager.RequestNavigate(RegionNames.GetRegionForUri(PageUris.StartTeamsMeeting),
                            PageUris.StartTeamsMeeting, startOAuthMeetingNav);
                    })
                });
            }
            if (MeetingService.IsWebRTCAvailable)
            {
                // The services are stored as a JSON array in user settings; an empty or missing
                // value adds no WebRTC entries.
                var strWebRTCServices = Settings.Default.WebRTCServices;
                if (!string.IsNullOrEmpty(strWebRTCServices))
                {
                    try
                    {
                        Collection<WebRTCServiceEntry> webRTCServices;
                        // A parse failure is logged and treated as an empty list, so Zoom and
                        // Teams entries are still shown; a JSON literal null deserializes to null
                        // and the loop then throws into the outer catch.
                        try
                        {
                            webRTCServices = JsonSerializer.Deserialize<Collection<WebRTCServiceEntry>>(strWebRTCServices, CommonSerializerOptions.Default);
                        }
                        catch (Exception ex)
                        {
                            m_logger.Error(ex, $"{errPrefix}: Deserializing WebRTC services from user.config failed");
                            webRTCServices = [];
                        }
                        // Each entry captures its own service, and the service name is both the
                        // shown text and the value stored as the last selection.
                        foreach (var service in webRTCServices)
                        {
                            newNavigationItems.Add(new NavigationEntry()
                            {
                                IconSource = m_webRTCIcon,
                                Text = service.Name,
                                ShowLock = false,
                                GroupName = Resources.action_selection__web_conference__caption,
                                ClickCommand = new DelegateCommand(() =>
                                {
                                    Parameters.LastNavigationSelected = service.Name;
                                    MeetingService.MeetingType = new MeetingType(MeetingFamily.WebRTC, MeetingSubType.None);
                                    RegionManager.RequestNavigate(RegionNames.GetRegionForUri(PageUris.StartWebRTCMeeting),
                                        PageUris.StartWebRTCMeeting, new NavigationParameters()
                                        {
                                            { "", new StartWebRTCMeetingParameters() { CloseCommand = CloseActionViewCommand, Service = service } }
                                        });
                                })
                            });
                        }
                    }
                    catch (Exception ex)
                    {
                        m_logger.Error(ex, $"{errPrefix}: Failed to add stored WebRTC services");
                    }
                }
            }

            // Replacing the list only on a change keeps the selection and the list control steady
            // across the ticks that return the same state.
            if (CheckIfNavigationItemsNeedToBeUpdated(newNavigationItems))
            {
                // Read before the list is replaced, because the new entries are matched against
                // this stored text.
                var lastNavigationSelectedText = Parameters.LastNavigationSelected;
                NavigationItems = newNavigationItems;

                if (NavigationItems.Count > 0)
                {
                    // Matching is by text: with "Teams" stored and new entries Zoom and Teams,
                    // Teams is selected; with nothing stored or no match, the first entry is used.
                    var lastNavigationSelected = !string.IsNullOrEmpty(lastNavigationSelectedText) ? NavigationItems.FirstOrDefault(x => x.Text == lastNavigationSelectedText) : null;

                    var selectionNull = SelectedNavigationItem is null;
                    SelectedNavigationItem = lastNavigationSelected ?? NavigationItems[0];

                    // The entry's command runs only when nothing was selected before, which is the
                    // first build; later rebuilds move the selection without navigating again.
                    if (selectionNull && SelectedNavigationItem.ClickCommand != null && SelectedNavigationItem.ClickCommand.CanExecute(null))
                    {
                        SelectedNavigationItem.ClickCommand.Execute(null);
                    }
                }
            }
        }

        /// <summary>
        /// Compares the lists position by position on Text and ShowLock only; icons, groups and
        /// commands are not compared. For example, Zoom locked versus Zoom unlocked at index 0
        /// returns true, and a list of 3 entries versus 2 returns true at once from the count
        /// check.
        /// </summary>
        private bool CheckIfNavigationItemsNeedToBeUpdated(ObservableCollection<NavigationEntry> newNavigationItems)
        {
            if (NavigationItems.Count != newNavigationItems.Count)
            {
                return true;
            }
            for (int i = 0; i < NavigationItems.Count; i++)
            {
                if (!NavigationItems[i].Text.Equals(newNavigationItems[i].Text) || NavigationItems[i].ShowLock != newNavigationItems[i].ShowLock)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Routes by URL: a Zoom URL joins by Zoom, or by WebRTC if Zoom joining is unavailable, or
        /// else shows a hint; a Teams URL follows the same pattern; any other absolute URL joins by
        /// WebRTC or shows the WebRTC hint.
        /// </summary>
        private async void JoinMeeting()
        {
            // The command can fire without the button's enabled check, so the URL is validated
            // again here and a non-absolute one is ignored.
            if (!Uri.IsWellFormedUriString(JoinMeetingUrl, UriKind.Absolute))
            {
                return;
            }

            CommResults commResult = CommResults.NoError;
            // Passed as the dialog callback so that closing any hint box puts focus back on the
            // URL box.
            void ResetFocus(IDialogResult result) => IsJoinMeetingUrlFocused = true;

            // Close click comes from this view
            MeetingService.CloseMeetingViewCommand = CloseActionViewCommand;

            // The Zoom check comes first, so a URL both communicators accept is treated as a Zoom
            // meeting.
            if (m_zoomCommunicator != null && m_zoomCommunicator.CheckForValidMeetingURL(JoinMeetingUrl))
            {
                if (MeetingService.IsZoomJoinMeetingAvailable)
                {
                    commResult = await MeetingService.StartMeeting(new MeetingType(MeetingFamily.Zoom, MeetingSubType.JoinMeeting),
                        new Meeting() { JoinUrl = JoinMeetingUrl }, false);
                }
                else if (MeetingService.IsWebRTCJoinMeetingAvailable)
                {
                    commResult = await MeetingService.StartMeeting(new MeetingType(MeetingFamily.WebRTC, MeetingSubType.JoinMeeting),
                        new Meeting() { JoinUrl = JoinMeetingUrl }, false);
                }
                else
                {
                    m_dialogService.ShowMsgBox(MessageBoxType.TextOnly, null, Resources.dialog__join_adhoc__enable_zoom__message, false, null, null, null, false, ResetFocus, null);
                }
            }
            else if (m_teamsCommunicator != null && m_teamsCommunicator.CheckForValidMeetingURL(JoinMeetingUrl))
            {
                if (MeetingService.IsTeamsJoinMeetingAvailable)
                {
                    commResult = await MeetingService.StartMeeting(new MeetingType(MeetingFamily.Teams, MeetingSubType.JoinMeeting),
                     new Meeting() { JoinUrl = JoinMeetingUrl }, false);
                }
                else if (MeetingService.IsWebRTCJoinMeetingAvailable)
                {
                    commResult = await MeetingService.StartMeeting(new MeetingType(MeetingFamily.WebRTC, MeetingSubType.JoinMeeting),
                      new Meeting() { JoinUrl = JoinMeetingUrl }, false);
                }
                else
                {
                    m_dialogService.ShowMsgBox(MessageBoxType.TextOnly, null, Resources.dialog__join_adhoc__enable_teams__message, false, null, null, null, false, ResetFocus, null);
                }
            }
            else if (MeetingService.IsWebRTCJoinMeetingAvailable)
            {
                commResult = await MeetingService.StartMeeting(new MeetingType(MeetingFamily.WebRTC, MeetingSubType.JoinMeeting),
                 new Meeting() { JoinUrl = JoinMeetingUrl }, false);
            }
            else
            {
                m_dialogService.ShowMsgBox(MessageBoxType.TextOnly, null, Resources.dialog__join_adhoc__enable_webrtc__message, false, null, null, null, false, ResetFocus, null);
            }

            // The hint-box branches leave the result at NoError, so the view stays open after a
            // hint; only a failed start closes it.
            if (commResult != CommResults.NoError)
            {
                CloseView(commResult);
            }
        }

        /// <summary>
        /// Logs in if needed, finds the running meeting's content (composer content in composer
        /// mode, otherwise the meeting window), derives the meeting family from its window type,
        /// and starts the meeting with no meeting object and the third argument set to true.
        /// </summary>
        private async void ControlActiveMeeting()
        {
            var errPrefix = $"{GetType().Name}.{nameof(ControlActiveMeeting)}";

            var commResult = Device.Connection.LoginIfRequired();
            if (commResult != CommResults.NoError)
            {
                Dispatcher.Invoke(() => CloseView(commResult));
                return;
            }
            // The login call can return NoError while still not logged in, for example when the
            // login is aborted; the view then stays open without an error.
            if (!Device.Connection.LoggedIn)
            {
                m_logger.Info($"{errPrefix}: Login was required but failed or was aborted -> Abort");
                return;
            }

            MelnotroContentBase melnotroContentBase;
            if (Device.IsComposerMode)
            {
                commResult = MelnotroWindowsHelper.GetComposerMeetingContent(Device, out var melnotroContent);
                melnotroContentBase = melnotroContent;
            }
            else
            {
                commResult = MelnotroWindowsHelper.GetMeetingWindow(Device, out var melnotroWindow);
                melnotroContentBase = melnotroWindow;
            }

            if (commResult == CommResults.NoError)
            {
                if (melnotroContentBase is not null)
                {
                    // Any window type that is neither a Zoom nor a Teams meeting is treated as
                    // WebRTC.
                    var meetingType = new MeetingType(
                        MelnotroWindowsHelper.IsZoomMeeting(melnotroContentBase.WindowType) ? MeetingFamily.Zoom
                        : MelnotroWindowsHelper.IsTeamsMeeting(melnotroContentBase.WindowType) ? MeetingFamily.Teams : MeetingFamily.WebRTC, MeetingSubType.None);
                    commResult = await MeetingService.StartMeeting(meetingType, null, true);
                }
                else
                {
                    m_logger.Error($"{errPrefix}: Failed to find meeting window");
                    // Here commResult is still NoError, so the close command receives NoError
                    // although no meeting window was found.
                    CloseView(commResult);
                }
            }
            else if (commResult != CommResults.Err_AuthRequired)
            {
                CloseView(commResult);
            }
        }

        /// <summary>
        /// A null result is not equal to NoError and closes the view; NoError navigates back to
        /// this page with the current Parameters. In both cases the main window is then restored to
        /// the normal state.
        /// </summary>
        private void CloseActionView(CommResults? commResult)
        {
            if (commResult != CommResults.NoError)
            {
                CloseView(commResult);
            }
            else
            {
                RegionManager.RequestNavigate(RegionNames.GetRegionForUri(PageUris.Webconference), PageUris.Webconference, new NavigationParameters() { { "", Parameters } });
            }

            var application = System.Windows.Application.Current;
            if (application is not null)
            {
                application.MainWindow.SetWindowState(WindowState.Normal);
            }
        }

        /// <summary>
        /// The close is sent only if the base CloseCommand accepts the given result; otherwise
        /// nothing happens.
        /// </summary>
        private void CloseView(CommResults? commResult)
        {
            if (CloseCommand.CanExecute(commResult))
            {
                CloseCommand.Execute(commResult);
            }
        }
    }
}
