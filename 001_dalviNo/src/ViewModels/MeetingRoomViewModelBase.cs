/*
 * Shared base for meeting-room views that watch a remote device's window list and tear the meeting
 * down when the meeting window goes away. OnNavigatedTo takes the typed parameters and keeps the
 * Device and close command. It also builds a Polling that calls UpdateMelnotroWindowInfo and
 * starts a one-second timer that refreshes ElapsedTime from a start time stored on the Device.
 * Polling is built here but stays idle until a subclass calls StartPolling. Each poll fetches the
 * windows and notes that a meeting window has appeared. It then hands that window to the
 * subclass's UpdateWindowInfo, or calls ExitMeeting once the window vanishes. ExitMeeting clears
 * meeting data on the Device and waits on a background task for the window to close. It then calls
 * Close, which stops polling and the timer, detaches handlers and runs the close command.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using JetBrains.Annotations;
using Prism.Commands;
using Prism.Mvvm;
using Prism.Navigation;
using Prism.Regions;
using Prism.Services.Dialogs;
using dalviNo.Common;
using dalviNo.Common.Threading;
using dalviNo.Extensions;
using dalviNo.Helper;
using dalviNo.Models;
using dalviNo.Models.Communication;
using dalviNo.Models.Meetings;
using dalviNo.Models.RallaRen;
using dalviNo.Properties;
using dalviNo.ViewParameters;

namespace dalviNo.ViewModels
{
    public abstract class MeetingRoomViewModelBase<T, W> : BindableBase, INavigationAware, IRegionMemberLifetime, IDestructible
        where T: MeetingRoomBaseParameters
        where W: IWindowTypeInfo
    {
        #region Init
        /// <summary>
        /// Reused window list. Each poll refreshes it in place through the ref parameter of
        /// GetWindows, and StopSharing reads it.
        /// </summary>
        private MelnotroWindows m_melnotroWindows = new MelnotroWindows();

        protected MeetingRoomViewModelBase([NotNull] IRegionManager regionManager, [NotNull] IDialogService dialogService)
        {
            m_regionManager = regionManager;
            m_dialogService = dialogService;
        }

        public virtual bool IsNavigationTarget(NavigationContext navigationContext) { return true; }
        public virtual void OnNavigatedFrom(NavigationContext navigationContext) { }
        public virtual void OnNavigatedTo(NavigationContext navigationContext)
        {
            // A navigation without parameters of type T leaves Parameters, Device and polling as
            // they were, but the elapsed-time timer below is still restarted.
            var parameters = navigationContext.Parameters[ViewParameters.Const.ViewParameterNameNoName]  as T;
            if (parameters != null)
            {
                m_uri = navigationContext.Uri;
                Parameters = parameters;

                CloseViewCommand = parameters.CloseCommand;
                Device = parameters.Device;

                // Polling runs UpdateMelnotroWindowInfo once per second. Its close command ends the
                // meeting with a default MeetingCloseInfo.
                m_polling = new Polling(nameof(MeetingRoomViewModelBase<T, W>), StartPolling, StopPolling, Device, new DelegateCommand(() => { Close(new MeetingCloseInfo()); }), UpdateMelnotroWindowInfo, new TimeSpan(0, 0, 1), true);

                // DateTime.MinValue on the Device means no meeting start has been recorded. The
                // first view stamps the start time there, so that returning to the view, for
                // example from the control-device view, keeps counting from the original start.
                // ExitMeeting resets it to MinValue.
                if (Device.MeetingStartTime == DateTime.MinValue)
                {
                    m_startTime = DateTime.Now;
                    Device.MeetingStartTime = m_startTime;
                }
                else
                {
                    m_startTime = Device.MeetingStartTime;
                }
            }

            // Stops a timer left over from an earlier navigation so that only one timer updates
            // ElapsedTime.
            m_elapsedTimeTimer?.Stop();
            m_elapsedTimeTimer = new SynchronousTimer(UpdateElapsedTime, new TimeSpan(0, 0, 1));
            m_elapsedTimeTimer.Start(false, false);
        }

        /// <summary>
        /// Handlers are detached before polling stops. Destroy also stops the elapsed-time
        /// timer.
        /// </summary>
        public virtual void Destroy()
        {
            CloseHandlers();
            StopPolling();
            m_elapsedTimeTimer?.Stop();
        }

        /// <summary>
        /// Called on each poll that finds a meeting window whose type info is of type W.
        /// </summary>
        protected abstract void UpdateWindowInfo([NotNull] MelnotroWindow<W> meetingWindow);
        protected abstract void CloseHandlers();
        #endregion

        #region Properties
        public TimeSpan ElapsedTime
        {
            get => m_elapsedTime;
            set => SetProperty(ref m_elapsedTime, value);
        }

        public bool IsWindowShared
        {
            get => m_isWindowShared;
            set => SetProperty(ref m_isWindowShared, value);
        }

        public bool IsLeaving
        {
            get => m_isLeaving;
            set => SetProperty(ref m_isLeaving, value);
        }
        #endregion

        #region Public Commands
        public ICommand ShowShareMelnotroWindowCommand => new DelegateCommand(() =>
        {
            // A false result with NoError means the dialog was not confirmed but no error
            // occurred. Only a real communication error ends the meeting.
            if (!ShowShareMelnotroWindow(out CommResults commResult) && commResult != CommResults.NoError)
            {
                m_logger.Error($"{GetType().Name}.{nameof(ShowShareMelnotroWindowCommand)}: Failed to show share Melnotro window dialog (Error: {commResult.GetError()})");
                Close(new MeetingCloseInfo(commResult, false));
            }
        });

        public ICommand ShowControlDeviceCommand => new DelegateCommand(ShowControlDeviceView);
        public ICommand ShowParticipantsCommand => new DelegateCommand(ShowParticipants);
        public ICommand ExitMeetingCommand => new DelegateCommand<bool?>(ExitMeeting);

        /// <summary>
        /// Prism removes this view from its region when the user navigates away, instead of caching
        /// it.
        /// </summary>
        public bool KeepAlive => false;
        #endregion

        #region Protected Properties
        protected T Parameters { get; private set; }
        protected ICommand CloseViewCommand { get; private set; }
        protected Device Device { get; private set; }
        #endregion

        #region Private Methods
        private bool ShowShareMelnotroWindow(out CommResults commResult)
        {
            var result = false;
            var dialogCommResult = CommResults.NoError;

            // Devices that support only the legacy workflow get no dialog while sharing. The
            // button instead stops the current share, and IsWindowShared is cleared only if every
            // stop command succeeded.
            if (Device.SupportsOnlyLegacyMeetingWolkflow && IsWindowShared)
            {
                commResult = StopSharing();
                if (commResult == CommResults.NoError)
                {
                    result = true;
                    IsWindowShared = false;
                }
                return result;
            }

            m_dialogService?.ShowShareMelnotroWindow(Device, dlgResult =>
            {
                if (dlgResult.Result == ButtonResult.OK)
                {
                    result = true;
                }
                else
                {
                    // A non-OK result may carry a CommResult parameter. Without one, the error
                    // stays NoError.
                    if (dlgResult.Parameters != null && dlgResult.Parameters.Count > 0)
                    {
                        dialogCommResult = dlgResult.Parameters.GetValue<CommResults>("CommResult");
                    }
                }
            });
            commResult = dialogCommResult;
            return result;
        }

        private CommResults StopSharing()
        {
            var result = CommResults.NoError;
            var logPrefix = $"{GetType().Name}.{nameof(StopSharing)}";
            var meetingWindow = m_melnotroWindows.Windows.FirstOrDefault(x => MelnotroWindowsHelper.IsMeetingWindow(x.WindowType));
            // With no meeting window there is nothing to stop, and NoError is returned.
            if (meetingWindow == null)
            {
                return result;
            }

            var webRtcWindow = m_melnotroWindows.Windows.FirstOrDefault(x => x.IsSharedOverWebRTC);

            // Shares are turned off in the order WebRTC, Zoom, Teams. The first failing command is
            // logged and returned, so any later shares are left on.
            if (webRtcWindow != null)
            {
                result = Commands.SendWindowControlAction(Device, webRtcWindow.Id, WindowControlAction.WebRTCScreenSharingOff);
                if (result != CommResults.NoError)
                {
                    m_logger.Error($"{logPrefix}: Failed to switch off WebRTC screensharing (Error: {result.GetError()})");
                    return result;
                }
            }

            if (meetingWindow.WindowType == WindowType.ZoomWebconference && meetingWindow.AbstractWindowTypeInfo is ZoomWebconferenceWindowTypeInfo zoomWindow && zoomWindow.IsScreenshareActive)
            {
                // ToggleScreenshare is sent only while Zoom reports an active share, so the toggle
                // switches the share off.
                result = Commands.SendZoomControlAction(Device, meetingWindow.Id, ZoomControlAction.ToggleScreenshare);
                if (result != CommResults.NoError)
                {
                    m_logger.Error($"{logPrefix}: Failed to switch off Zoom screensharing (Error: {result.GetError()})");
                    return result;
                }
            }

            if (meetingWindow.WindowType == WindowType.Office365Teams && meetingWindow.AbstractWindowTypeInfo is BrowserWindowTypeInfo browserWindow && browserWindow.AdditionalTeamsInfo != null && browserWindow.AdditionalTeamsInfo.IsScreenshareActive)
            {
                // The same toggle rule applies to Teams: the command is sent only while Teams
                // reports an active share.
                result = Commands.SendOffice365ControlAction(Device, meetingWindow.Id, Office365ControlAction.TeamsToggleScreenshare, "");
                if (result != CommResults.NoError)
                {
                    m_logger.Error($"{logPrefix}: Failed to switch off Teams screensharing (Error: {result.GetError()})");
                    return result;
                }
            }

            return result;
        }

        protected void ShowControlDeviceView()
        {
            // Handlers and polling stay stopped while the control-device view is shown.
            // CloseControlDeviceView navigates back here.
            CloseHandlers();
            StopPolling();

            var parameters = new NavigationParameters {
                {
                    ViewParameters.Const.ViewParameterNameNoName, new ControlDeviceMeetingParameters
                    {
                        Device = Device,
                        IsViewerMode = false,
                        CloseCommand = new DelegateCommand(CloseControlDeviceView),
                        CloseMeetingCommand = new DelegateCommand<MeetingCloseInfo>(info =>
                        {
                            // Mirrors Close but leaves out StopPolling and CloseHandlers, because
                            // both already ran before this view was opened.
                            if (CloseViewCommand.CanExecute(info.CommResult))
                            {
                                m_elapsedTimeTimer?.Stop();
                                CloseViewCommand.Execute(info.CommResult);
                                if (!info.ClosedByApp)
                                {
                                    m_dialogService.ShowMsgBox(MessageBoxType.TextOnly, null, Resources.zoom_meeting_has_ended);
                                }
                            }
                        })
                    }
                }
            };

            m_regionManager.RequestNavigate(RegionNames.GetRegionForUri(PageUris.ControlDeviceMeeting), PageUris.ControlDeviceMeeting, parameters);
        }

        private void CloseControlDeviceView()
        {
            // Navigates back to the URI and parameters saved by OnNavigatedTo, so the meeting room
            // is rebuilt with the same Device and close command.
            var parameters = new NavigationParameters { {ViewParameters.Const.ViewParameterNameNoName, Parameters} };
            m_regionManager.RequestNavigate(RegionNames.GetRegionForUri(m_uri), m_uri, parameters);
        }

        protected virtual void ShowParticipants() { }

        protected virtual async void ExitMeeting(bool? closedByUser)
        {
            // Clears the meeting data on the shared Device before waiting, so a later meeting gets
            // a fresh title and a new start time.
            if (!string.IsNullOrEmpty(Device.TeamsMeetingTitle))
            {
                Device.TeamsMeetingTitle = string.Empty;
            }
            if (Device.MeetingStartTime != DateTime.MinValue)
            {
                Device.MeetingStartTime = DateTime.MinValue;
            }

            // Waits up to 3000 ms in 50 ms steps, which is at most 60 window queries, for the
            // meeting window to disappear. A null closedByUser counts as false.
            var resultInfo = await WaitForMeetingWindowClosed(3000, closedByUser ?? false);
            Close(resultInfo);
        }

        private void UpdateMelnotroWindowInfo()
        {
            // Skips polls that fire after polling was stopped or before a Device is known.
            if (!m_polling.TimerActive || Device == null) {return;}

            var result = Commands.GetWindows(Device, ref m_melnotroWindows);
            if (result != CommResults.NoError)
            {
                m_logger.Error($"{nameof(MeetingRoomViewModelBase<T, W>)}.{nameof(UpdateMelnotroWindowInfo)}: Failed to get windows (Error: {result.GetError()})");

                // Any failure to read the window list ends the meeting with that error, on the UI
                // thread.
                Application.Current?.Dispatcher.Invoke(() =>
                {
                    Close(new MeetingCloseInfo(result, false));;
                });

                return;
            }

            // The as cast yields null for a meeting window whose type info is not W, and such a
            // window is then treated as absent.
            var meetingWindow = m_melnotroWindows.Windows.FirstOrDefault(x => MelnotroWindowsHelper.IsMeetingWindow(x.WindowType)) as MelnotroWindow<W>;

            // Latch: a missing window counts as the meeting ending only after the window has been
            // seen once, so the room is not exited while the window is still starting.
            if (meetingWindow != null && !m_hasSeenMeetingWindow)
            {
                m_hasSeenMeetingWindow = true;
            }

            if (m_hasSeenMeetingWindow && meetingWindow == null)
            {
                Application.Current?.Dispatcher.Invoke(() =>
                {
                    // Runs on the UI dispatcher because ExitMeeting changes Device state and
                    // finally calls Close.
                    ExitMeeting(false);
                });

                return;
            }

            if (meetingWindow != null)
            {
                UpdateWindowInfo(meetingWindow);
            }

        }

        private void UpdateElapsedTime()
        {
            if (m_elapsedTimeTimer != null && !m_elapsedTimeTimer.IsEnabled) {return;}
            // Example: a start time of 10:00:00 and a current time of 10:05:30 give 00:05:30.
            ElapsedTime = DateTime.Now - m_startTime;
        }

        protected virtual void Close(MeetingCloseInfo closeInfo)
        {
            // A null info is treated as a normal, app-initiated close without an error.
            if (closeInfo == null)
            {
                closeInfo = new MeetingCloseInfo(CommResults.NoError, true);
            }

            // If the close command refuses the result, nothing is stopped and the view stays open.
            if (CloseViewCommand.CanExecute(closeInfo.CommResult))
            {
                StopPolling();
                m_elapsedTimeTimer?.Stop();
                CloseHandlers();
                IsLeaving = false;
                CloseViewCommand.Execute(closeInfo.CommResult);
                if (!closeInfo.ClosedByApp)
                {
                    // Shown when ClosedByApp is false, telling the user that the meeting ended.
                    m_dialogService.ShowMsgBox(MessageBoxType.TextOnly, null, Resources.zoom_meeting_has_ended);
                }
            }
        }

        private Task<MeetingCloseInfo> WaitForMeetingWindowClosed(int timeout, bool closedByUser)
        {
            // Runs on a task so that the 50 ms sleeps do not block the caller; ExitMeeting awaits
            // it.
            return Task.Factory.StartNew(() =>
            {
                const int sleepTime = 50;
                var elapsedTime = 0;
                var commResult = CommResults.NoError;

                while (elapsedTime < timeout)
                {
                    commResult = MelnotroWindowsHelper.GetMeetingWindow(Device, out MelnotroWindow<W> meetingWindow);
                    // A query error ends the wait at once, and that error is returned.
                    if (commResult != CommResults.NoError) {return new MeetingCloseInfo(commResult, closedByUser);}
                    if (meetingWindow == null){break;}
                    System.Threading.Thread.Sleep(sleepTime);
                    elapsedTime += sleepTime;
                }

                // Reached when the window is gone or the timeout has expired. In both cases the
                // last query result, NoError, is returned.
                return new MeetingCloseInfo(commResult, closedByUser);
            });
        }

        protected void StartPolling()
        {
            // Polling stays idle until a subclass calls this.
            m_polling.Start();
        }

        protected void StopPolling()
        {
            m_polling.Stop();
        }
        #endregion

        #region Private Fields
        private static readonly NLog.Logger m_logger = NLog.LogManager.GetCurrentClassLogger();

        private TimeSpan m_elapsedTime;
        private bool m_isWindowShared;
        private bool m_isLeaving;

        protected readonly IRegionManager m_regionManager;
        private readonly IDialogService m_dialogService;

        /// <summary>
        /// Either the start time stamped on the Device or the time of the first navigation.
        /// </summary>
        private DateTime m_startTime;
        private SynchronousTimer m_elapsedTimeTimer;
        private bool m_hasSeenMeetingWindow;
        private Uri m_uri;
        private Polling m_polling;
        #endregion
    }
}
