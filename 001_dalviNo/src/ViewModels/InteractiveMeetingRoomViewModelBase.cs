/*
 * Adds mute, video and participant-list state, a waiting-room overlay and main-window height
 * tracking on top of the meeting-room base view model. The constructor seeds a WindowInfo with the
 * main window's current height. After navigation, a SizeChanged handler keeps that height current.
 * ShowWaitingRoom passes this WindowInfo, the Device and a close command to the waiting-room view,
 * in the region named by the subclass. On each poll that finds the meeting window,
 * UpdateWindowInfo derives IsWindowShared from the Zoom or Teams screenshare state. Destroy and
 * Close both clear the waiting-room region after the base teardown, and CloseHandlers detaches the
 * size handler.
 */
using System.Windows;
using System.Windows.Input;
using JetBrains.Annotations;
using Prism.Commands;
using Prism.Regions;
using Prism.Services.Dialogs;
using dalviNo.Common;
using dalviNo.Helper;
using dalviNo.Models.Meetings;
using dalviNo.Models.RallaRen;
using dalviNo.ViewParameters;

namespace dalviNo.ViewModels
{
    public abstract class InteractiveMeetingRoomViewModelBase<T, W> : MeetingRoomViewModelBase<T, W>
        where T: MeetingRoomBaseParameters
        where W: IWindowTypeInfo
    {
        #region Init
        protected InteractiveMeetingRoomViewModelBase(IRegionManager regionManager, IDialogService dialogService): base(regionManager, dialogService)
        {
            // The null-conditional chain copes with having no Application or no main window, for
            // example at design time.
            var mainWindowHeight = Application.Current?.MainWindow?.ActualHeight;
            // With no main window the height falls back to 0 until the first SizeChanged event
            // arrives.
            m_windowInfo = new WindowInfo { AvailableHeight =  mainWindowHeight ?? 0};
        }

        public override void OnNavigatedTo(NavigationContext navigationContext)
        {
            base.OnNavigatedTo(navigationContext);

            if (Application.Current.MainWindow != null)
            {
                // Attached on every navigation to this view. CloseHandlers removes it, and the
                // base calls CloseHandlers from Destroy, Close and ShowControlDeviceView.
                Application.Current.MainWindow.SizeChanged += MainWindowSizeChanged;
            }
        }

        public override void Destroy()
        {
            base.Destroy();
            // Removes any waiting-room view so that it does not outlive the meeting room.
            CloseWaitingRoom();
        }

        protected override void Close(MeetingCloseInfo closeInfo)
        {
            base.Close(closeInfo);
            // Close runs on every way the meeting ends, including the close command given to the
            // waiting room, so the overlay is cleared each time.
            CloseWaitingRoom();
        }
        #endregion

        #region Properties
        protected readonly WindowInfo m_windowInfo;

        public bool IsMuted
        {
            get => m_isMuted;
            set => SetProperty(ref m_isMuted, value);
        }

        public bool IsVideoActive
        {
            get => m_isVideoActive;
            set => SetProperty(ref m_isVideoActive, value);
        }

        public bool IsShowParticipantsActive
        {
            get => m_isShowParticipantsActive;
            set => SetProperty(ref m_isShowParticipantsActive, value);
        }
        #endregion

        #region Public Commands
        public ICommand ToggleMuteCommand => new DelegateCommand(ToggleMute);
        public ICommand ToggleVideoCommand => new DelegateCommand(ToggleVideo);
        #endregion
        #region Protected Properties
        /// <summary>
        /// Names the region that the waiting room is navigated into and later cleared from.
        /// </summary>
        protected abstract string WaitingRoomViewFrame { [NotNull] get; }
        #endregion

        #region Protected Methods
        /// <summary>
        /// Empty hook bound by ToggleMuteCommand; subclasses supply the behaviour.
        /// </summary>
        protected virtual void ToggleMute() { }

        protected virtual void ToggleVideo() { }

        protected override void UpdateWindowInfo(MelnotroWindow<W> meetingWindow)
        {
            // Any window other than Zoom, or Teams with Teams info present, counts as not shared.
            var isWindowShared = false;

            if (meetingWindow.WindowType == WindowType.ZoomWebconference && meetingWindow.WindowTypeInfo is ZoomWebconferenceWindowTypeInfo zoomWindow)
            {
                isWindowShared = zoomWindow.IsScreenshareActive;
            }
            else if (meetingWindow.WindowType == WindowType.Office365Teams && meetingWindow.WindowTypeInfo is BrowserWindowTypeInfo browserWindow && browserWindow.AdditionalTeamsInfo != null)
            {
                isWindowShared = browserWindow.AdditionalTeamsInfo.IsScreenshareActive;
            }

            // IsWindowShared is bound to the UI, so it is written on the dispatcher. With no
            // Application the update is skipped.
            Application.Current?.Dispatcher.Invoke(() =>
            {
                if (IsWindowShared != isWindowShared)
                {
                    IsWindowShared = isWindowShared;
                }
            });
        }
        #endregion

        #region Waiting Room
        protected void ShowWaitingRoom()
        {
            if (Application.Current.MainWindow == null){return;}

            var parameters = new NavigationParameters {
                {
                    ViewParameters.Const.ViewParameterNameNoName, new WaitingRoomParameters
                    {
                        Device = Device,
                        WindowInfo = m_windowInfo,
                        CloseCommand = new DelegateCommand<MeetingCloseInfo>(Close)
                    }
                }
            };

            m_regionManager.RequestNavigate(WaitingRoomViewFrame, PageUris.WaitingRoom, parameters);
        }

        protected void CloseWaitingRoom()
        {
            PrismRegionHelper.RemoveAllViewsFromRegion(m_regionManager, WaitingRoomViewFrame);
        }
        #endregion

        #region WindowHandler
        private void MainWindowSizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Keeps the height handed to the waiting room in step with the main window.
            m_windowInfo.AvailableHeight = e.NewSize.Height;
        }
        #endregion

        protected override void CloseHandlers()
        {
            if (Application.Current.MainWindow != null)
            {
                Application.Current.MainWindow.SizeChanged -= MainWindowSizeChanged;
            }
        }

        #region Private Fields
        private bool m_isMuted;
        private bool m_isVideoActive;
        private bool m_isShowParticipantsActive;
        #endregion
    }
}
