/*
 * Watches an active meeting on a device by polling its window list once per second and closes the
 * meeting view when the meeting ends or communication fails. Navigation supplies the close-meeting
 * command and builds a Polling object. That object is given this class's start and stop methods,
 * the device, a command that closes the meeting on a communication result, and
 * CheckIsMeetingActive as the per-tick check. Each successful check passes the window list to
 * UpdateScreenShareState, a hook subclasses can fill.
 */
using Prism.Commands;
using Prism.Regions;
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;
using dalviNo.Interfaces;
using dalviNo.Models;
using dalviNo.Models.Communication;
using dalviNo.Models.Meetings;
using dalviNo.Models.RallaRen.WindowTypes;
using dalviNo.ViewParameters;

namespace dalviNo.ViewModels
{
    public class ControlDeviceMeetingViewModel : ControlDeviceViewModel
    {

        private ICommand? m_closeMeetingCommand;
        /// <summary>
        /// Latches true at the first poll that finds a meeting window. An absent window only ends
        /// the meeting after one has been seen, so polls that run before the meeting window appears
        /// do not close it.
        /// </summary>
        private bool m_hasSeenMeetingWindow = false;
        private Polling? m_polling;
        private bool m_isControlDeviceMeetingVisible;

        /// <summary>
        /// Mirrors the polling state: StartPolling sets it true and StopPolling sets it false.
        /// </summary>
        public bool IsControlDeviceMeetingVisible
        {
            get => m_isControlDeviceMeetingVisible;
            set => SetProperty(ref m_isControlDeviceMeetingVisible, value);
        }

        #region [Constructor]
#pragma warning disable CS0809 // Veraltetes Element überschreibt nicht veraltetes Element
        [Obsolete("Use only for DesignInstance", true)]
        public ControlDeviceMeetingViewModel() : base(null!, null!, null!)
        {
            _ = DesignerProperties.GetIsInDesignMode(new DependencyObject());
        }
#pragma warning restore CS0809 // Veraltetes Element überschreibt nicht veraltetes Element

        public ControlDeviceMeetingViewModel(IRegionManager regionManager, ITitleBarService titleBarService) : base(regionManager, titleBarService, null!)
        {
        }
        #endregion //[Constructor]

        #region [Methods]

        /// <summary>
        /// This method is called when the view is navigated to
        /// </summary>
        /// <param name="navigationContext">see <see cref="NavigationContext"/></param>
        public override void OnNavigatedTo(NavigationContext navigationContext)
        {
            base.OnNavigatedTo(navigationContext);
            if (navigationContext.Parameters[string.Empty] is ControlDeviceMeetingParameters parameters)
            {
                m_closeMeetingCommand = parameters.CloseMeetingCommand;
                // The command passed to Polling casts its argument to CommResults and closes the
                // meeting with closedByApp false.
                m_polling = new Polling(
                    nameof(ControlDeviceMeetingViewModel),
                    StartPolling,
                    StopPolling,
                    Device,
                    new DelegateCommand<object>(commResult => CloseMeeting(new MeetingCloseInfo((CommResults)commResult, closedByApp: false))),
                    CheckIsMeetingActive,
                    new TimeSpan(hours: 0, minutes: 0, seconds: 1)
                );
                // Polling starts only when the navigation parameters are
                // ControlDeviceMeetingParameters; otherwise m_polling stays null.
                StartPolling();
            }
        }

        /// <inheritdoc/>
        public override void Destroy()
        {
            base.Destroy();
            StopPolling();
        }
        #endregion

        #region [Protected Methods]

        /// <summary>
        /// Check if the meeting is still active.
        /// </summary>
        private void CheckIsMeetingActive()
        {
            //Get windows from device
            CommResults result = Device.Commands.GetWindows(Device, out var windows);
            if (result != CommResults.Success)
            {
                m_logger.Error(nameof(ControlDeviceMeetingViewModel) + "." + nameof(CheckIsMeetingActive) + $": Failed to get windows (Error: {Communicator.GetError(result)})");
                //If command failed close meeting
                CloseMeeting(new MeetingCloseInfo(result, closedByApp: false));
                return;
            }

            // Takes the first window whose type the helper classifies as a meeting window, or null
            // if none is.
            var meetingWindow = windows.Windows.FirstOrDefault(x => Helper.MelnotroWindowsHelper.IsMeetingWindow(x.WindowType));

            // Example: first poll, no meeting window, nothing happens; second poll, a window is
            // found and the flag is set; third poll, no window, the meeting closes with the
            // Success result.
            if (meetingWindow != null && m_hasSeenMeetingWindow == false)
            {
                m_hasSeenMeetingWindow = true;
            }
            //If no meeting window is active anymore, the meeting ended
            if (m_hasSeenMeetingWindow && meetingWindow == null)
            {
                CloseMeeting(new MeetingCloseInfo(result, closedByApp: false));
                return;
            }
            // Reached only while the meeting is still considered active, after a successful fetch.
            UpdateScreenShareState(windows);
        }

        /// <summary>
        /// Close the view
        /// </summary>
        protected void Close(CommResults? commResult)
        {
            // If the close command refuses the result, polling keeps running and the view stays
            // open.
            if (CloseViewCommand.CanExecute(commResult))
            {
                StopPolling();
                CloseViewCommand.Execute(commResult);
            }
        }

        /// <summary>
        /// Uses m_polling without a null check, so OnNavigatedTo must have created it first.
        /// </summary>
        protected void StartPolling()
        {
            m_polling!.Start();
            IsControlDeviceMeetingVisible = true;
        }

        protected void StopPolling()
        {
            m_polling!.Stop();
            IsControlDeviceMeetingVisible = false;
        }

        protected void CloseMeeting(MeetingCloseInfo closeInfo)
        {
            StopPolling();
            // Polling stops before the command runs, so no further checks trigger a second close.
            // Invoke runs the command synchronously on the UI thread whatever thread calls this.
            // Without a current Application nothing is executed.
            Application.Current?.Dispatcher.Invoke(() =>
            {
                if (m_closeMeetingCommand!.CanExecute(closeInfo))
                {
                    m_closeMeetingCommand.Execute(closeInfo);
                }
            });
        }

        #endregion //[Protected Methods]


        #region [Virtual Methods]
        /// <summary>
        /// Receives each successful window list while the meeting is active; empty here.
        /// </summary>
        protected virtual void UpdateScreenShareState(MelnotroWindows melnotroWindows)
        {
        }
        #endregion //[Virtual Methods]
    }
}
