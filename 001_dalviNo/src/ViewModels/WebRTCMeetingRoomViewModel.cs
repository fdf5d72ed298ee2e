/*
 * Meeting room for a browser-hosted WebRTC conference on the Device. After the base navigation
 * setup it asks the device for an existing meeting window. If none is open and a URL was given, it
 * starts a Webconference window with that URL before polling begins; any communication error
 * closes the room instead. Leaving first sends Close to the Webconference window and then lets the
 * base wait for that window to vanish.
 */
using System;
using System.ComponentModel;
using System.Text;
using JetBrains.Annotations;
using NLog;
using Prism.Regions;
using Prism.Services.Dialogs;
using dalviNo.Helper;
using dalviNo.Models.Communication;
using dalviNo.Models.Meetings;
using dalviNo.Models.RallaRen;
using dalviNo.ViewParameters;

namespace dalviNo.ViewModels
{
    public class WebRTCMeetingRoomViewModel : InteractiveMeetingRoomViewModelBase<WebRTCMeetingRoomParameters, BrowserWindowTypeInfo>
    {
        #region Init
        /// <summary>
        /// Design-time constructor. The null services are meant only for the designer, where the
        /// sample elapsed time shows 1:55:55.
        /// </summary>
        [Obsolete("Use only for DesignInstance", true)]
        public WebRTCMeetingRoomViewModel() : base(null, null)
        {
            if (LicenseManager.UsageMode == LicenseUsageMode.Designtime)
            {
                ElapsedTime = new TimeSpan(1, 55, 55);
            }
        }

        public WebRTCMeetingRoomViewModel(IRegionManager regionManager, IDialogService dialogService) :base(regionManager, dialogService) { }

        public override void OnNavigatedTo(NavigationContext navigationContext)
        {
            base.OnNavigatedTo(navigationContext);

            // Runs only for WebRTC parameters; other navigations never start polling.
            if (navigationContext.Parameters[ViewParameters.Const.ViewParameterNameNoName] is WebRTCMeetingRoomParameters parameters)
            {
                var logPrefix = $"{GetType().Name}.{nameof(OnNavigatedTo)}";
                MelnotroWindow<BrowserWindowTypeInfo> webrtcMeetingWindow;
                var result = MelnotroWindowsHelper.GetMeetingWindow(Device, out webrtcMeetingWindow);
                if (result != CommResults.NoError)
                {
                    Close(new MeetingCloseInfo(result, false));
                    return;
                }

                // An already open meeting window is joined as it is, and the URL is used only to
                // start a new window.
                if (webrtcMeetingWindow == null)
                {
                    if (!string.IsNullOrEmpty(parameters.Url))
                    {
                        if (!parameters.Url.StartsWith("http"))
                        {
                            parameters.Url = $"https://{parameters.Url}";
                        }

                        // The URL is sent to the device as ASCII bytes.
                        result = Commands.StartWindowPrivate(Device,
                            255, WindowType.Webconference, Encoding.ASCII.GetBytes(parameters.Url), 0, null, 0);
                        if (result != CommResults.NoError)
                        {
                            m_logger.Error($"{logPrefix}: Failed to start meeting (Error: {result.GetError()})");
                            Close(new MeetingCloseInfo(result, false));
                            return;
                        }
                    }
                }

                // Also reached when no window exists and no URL was given. Polling then waits for
                // a window to appear before the base latch can trigger an exit.
                StartPolling();
            }
            
        }
        #endregion

        #region Public Methods
        protected override void ExitMeeting(bool? closedByUser)
        {
            var meetingWindow = GetWebRTCMeetingWindow();
            if (meetingWindow != null)
            {
                // If this command fails, the view closes at once and the base wait is skipped.
                var result = Commands.SendWindowControlAction(Device, meetingWindow.Id, WindowControlAction.Close);
                if (result != CommResults.NoError)
                {
                    m_logger.Error($"{GetType().Name}.{nameof(ExitMeeting)}: Failed to end meeting (Error: {result.GetError()})");
                    Close(new MeetingCloseInfo(result, closedByUser ?? false));
                    return;
                }
            }

            // Reached after a successful close command or when there is no Webconference window.
            // The base then clears the Device meeting data and waits for the window to go.
            base.ExitMeeting(closedByUser);
        }
        #endregion

        #region Private Methods
        private MelnotroWindow<BrowserWindowTypeInfo> GetWebRTCMeetingWindow()
        {
            var result = MelnotroWindowsHelper.GetMeetingWindow(Device, out MelnotroWindow<BrowserWindowTypeInfo> meetingWindow);
            if (result != CommResults.NoError)
            {
                Close(new MeetingCloseInfo(result, false));
            }
            
            // Only a Webconference window counts. After a query error the view has already been
            // closed, and the returned window is still filtered by type here.
            return meetingWindow == null || meetingWindow.WindowType != WindowType.Webconference ? null : meetingWindow;
        }
        #endregion
        #region Private Fields
        // ReSharper disable once InconsistentNaming
        private static readonly NLog.Logger m_logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// The WebRTC room names no waiting-room region.
        /// </summary>
        protected override string WaitingRoomViewFrame => null;
        #endregion
    }
}
