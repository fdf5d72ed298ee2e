using NLog;
using Notifications.Wpf.Core;
using Prism.Events;
using Prism.Mvvm;
using Prism.Services.Dialogs;
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using dalviNo.Events;
using dalviNo.Extensions;
using dalviNo.Interfaces;
using dalviNo.Models;
using dalviNo.Models.Communication;
using dalviNo.Models.ScreenSharing;
using dalviNo.Properties;
using dalviNo.ViewModels;
using dalviNo.Views;

namespace dalviNo.Services
{
    /// <summary>
    /// ToolBarService
    /// </summary>
    public class ToolBarService : BindableBase, IToolBarService
    {
        #region *** Fields ***
        private static readonly Logger m_logger = LogManager.GetCurrentClassLogger();
        private readonly IDialogService m_dialogService;
        private readonly IEventAggregator m_eventAggregator;
        private readonly IScreenShareService m_screenShareService;
        private readonly INotificationManager m_notificationManager;
        private readonly ICameraBackService m_cameraBackService;
        private Device m_device;
        private bool m_isCameraBackSessionStarting;

        // Windows and their view models
        private ToolBarView m_toolBarView;
        private ToolBarViewModel m_toolBarViewModel;
        
        // Falls back to the current thread's dispatcher if there is no application
        private static Dispatcher Dispatcher => Application.Current?.Dispatcher ?? Dispatcher.CurrentDispatcher;
        #endregion *** Fields ***

        #region *** Properties ***
        /// <summary>
        /// Property for the accessibility of the current active camera back session
        /// </summary>
        public bool IsCameraBackActive => m_cameraBackService != null && m_cameraBackService.IsSessionActive;

        /// <summary>
        /// Property for the accessibility of the current screen share session
        /// </summary>
        public bool IsScreenShareRunning => m_screenShareService != null && m_screenShareService.IsRunning;

        /// <summary>
        /// Property for the accessibility of the current screen share session
        /// </summary>
        public bool IsScreenSharePaused => m_screenShareService != null && m_screenShareService.IsPaused;

        /// <summary>
        /// Indicates whether the tool bar is currently open
        /// </summary>
        public bool IsToolBarOpen => m_toolBarViewModel != null && m_toolBarView != null;
        #endregion *** Properties ***

        #region Constructor, Destructor ***
        /// <summary>
        /// Constructor. Creates a new instance of <see cref="ToolBarService"/>
        /// </summary>
        /// <param name="dialogService"><see cref="IDialogService"/></param>
        public ToolBarService(IDialogService dialogService, IEventAggregator eventAggregator, IScreenShareService screenShareService, NotificationManager notificationManager, ICameraBackService cameraBackService)
        {
            // Store references
            m_dialogService = dialogService;
            m_screenShareService = screenShareService;
            m_cameraBackService = cameraBackService;
            m_eventAggregator = eventAggregator;
            m_notificationManager = notificationManager;

            // Subscribe for camera back session events
            m_eventAggregator.GetEvent<CameraBackEvent>().Subscribe(OnCameraBackEvent);

            // Subscribe for screen share session events
            m_eventAggregator.GetEvent<ScreenShareEvent>().Subscribe(OnScreenShareEvent);
        }

        /// <summary>
        /// Finalizes an instance of the <see cref="ToolBarService"/> class.
        /// </summary>
        ~ToolBarService()
        {
            // Unsubscribe from camera back session events
            m_eventAggregator?.GetEvent<CameraBackEvent>().Unsubscribe(OnCameraBackEvent);

            // Unsubscribe from screen share session events
            m_eventAggregator?.GetEvent<ScreenShareEvent>().Unsubscribe(OnScreenShareEvent);
        }
        #endregion Constructor, Destructor ***

        #region *** Methods ***

        /// <summary>
        /// Starts the camera back session:<br />
        /// - Initialize the screen recorder<br />
        /// - open the 'Switch Source' dialog<br />
        /// - open the 'Connecting Room Audio & Video' window<br />
        /// </summary>
        /// <param name="device"><see cref="Device"/></param>
        /// <returns><see cref="CameraBackResult"/></returns>
        public async Task<CameraBackResult> StartCameraBack(Device device)
        {
            // A second call during an active session changes nothing, not even the stored device.
            if (IsCameraBackActive)
            {
                return CameraBackResult.Success; // Already running
            }

            string locFunctionName = $"{nameof(ToolBarService)}.{nameof(StartCameraBack)}";
            m_device = device;

            // A non-zero result means the login call itself failed. A login that was cancelled can
            // still return NoError, which is why LoggedIn is checked next.
            if (m_device.Connection.LoginIfRequired() != CommResults.NoError)
            {
                //Abort
                return CameraBackResult.ConnectionError;
            }

            if (!device.Connection.LoggedIn)
            {
                m_logger.Info($"{locFunctionName}: Login was required but failed or was aborted -> Abort");

                // Cleanup is started without being awaited, so the caller gets the result before
                // the tool bar is closed.
                _ = CleanupToolBar();
                return CameraBackResult.LoginAborted;
            }

            CameraBackResult createResult = m_cameraBackService.CreateSession(m_device);
            if (createResult != CameraBackResult.Success)
            {
                m_logger.Error($"{locFunctionName}: Failed to create camera back session (Error: {createResult})");

                _ = CleanupToolBar();
                return createResult;
            }

            try
            {
                // Disconnect existing screen share session
                if (m_screenShareService.IsRunning)
                {
                    m_screenShareService.DisconnectAndCleanup(isForStream2: false);
                }

                // Start screen share with a 'Waiting for content' image
                CommResults cameraBackScrShareRes = await StartScreenShareWithStaticImage();
                if (cameraBackScrShareRes != CommResults.NoError)
                {
                    m_logger.Error($"{locFunctionName}: Failed to start screen share (Error: {Communicator.GetError(cameraBackScrShareRes)})");

                    _ = CleanupToolBar();
                    return CameraBackResult.Failed;
                }
            }
            catch (Exception exc)
            {
                m_logger.Error(exc, $"{locFunctionName}: Failed to start screen share");

                _ = CleanupToolBar();
                return CameraBackResult.Failed;
            }

            try
            {
                // This flag is cleared by OnCameraBackEvent on any camera back event. The dialog
                // callback below reads it to tell a session that is still starting from one that
                // already ended or timed out.
                m_isCameraBackSessionStarting = true;

                // The 'Switch Source' callback below sets startSessionResult, but this method
                // returns it right after the dialog is opened. A failure reported later by the
                // callback reaches the caller only if the callback runs before that return.
                CameraBackResult startSessionResult = await m_cameraBackService.StartSession();
                if (startSessionResult == CameraBackResult.Success)
                {
                    // Open 'Switch Source' dialog to start camera back -> Screen share
                    m_dialogService.ShowShareContent(m_device, false, true, (dlgResult) =>
                    {
                        // Check the 'Switch Source' dialog result
                        if (dlgResult.Result != ButtonResult.OK && dlgResult.Parameters != null && dlgResult.Parameters.Count > 0)
                        {
                            CommResults res = dlgResult.Parameters.GetValue<CommResults>("CommResult");
                            if (res != CommResults.NoError)
                            {
                                m_logger.Error($"{locFunctionName}: Failed to switch source (Error: {Communicator.GetError(res)})");

                                _ = CleanupToolBar();
                                startSessionResult = CameraBackResult.Failed;
                                return;
                            }
                        }

                        // Check if camera back session is still starting or active
                        if (!m_isCameraBackSessionStarting && !IsCameraBackActive)
                        {
                            _ = CleanupToolBar();
                            startSessionResult = CameraBackResult.Failed;
                            return;
                        }

                        // The waiting window is shown only while the start is still pending. If
                        // the Started event came first, the tool bar is already open and no
                        // waiting window is needed.
                        if (m_isCameraBackSessionStarting)
                        {
                            // Open 'Connecting Room Audio & Video' window
                            m_dialogService.ShowWaitingDialog((IWaitingWindowEvent)m_eventAggregator.GetEvent<CameraBackEvent>(), string.Empty, Properties.Resources.dialog__connecting_room_audio_video__msg);
                        }
                        return;
                    });
                }
                else
                {
                    m_logger.Error($"{locFunctionName} : Failed to start camera back session (Error: {startSessionResult})");
                    _ = CleanupToolBar();
                }
                return startSessionResult;
            }
            catch (Exception exc)
            {
                m_logger.Error(exc, $"{locFunctionName}: Failed to start camera back");

                _ = CleanupToolBar();
                return CameraBackResult.Failed;
            }
        }

        /// <summary>
        /// Initializes the screen recorder for a camera back session and starts it<br />
        /// </summary>
        /// <returns><see cref="CommResults"/></returns>
        private async Task<CommResults> StartScreenShareWithStaticImage()
        {
            string locFunctionName = $"{nameof(ToolBarService)}.{nameof(StartScreenShareWithStaticImage)}";

            // Check if screen share is running
            if (m_screenShareService.IsRunning)
            {
                m_logger.Error($"{locFunctionName}: Screen share is already running");
                return CommResults.Err_Application;
            }
            // The recorder initialisation runs in parallel with the window-free check and the
            // dialog below; its result is read only after the prechecks have finished.
            Task<ScreenShareResult> initTask = Task.Run(() => m_screenShareService.InitScreenRecorder(m_device, true, false, dalviNo.Models.ScreenSharing.StillImages.WaitingForContent));

            // Initialize the screen recorder
            ScreenShareResult res = await Task.Run(() =>
            {
                ScreenShareResult result = ScreenShareResult.NotInitialized;

                // Check if Melnotro window is free
                if (m_device.Commands.GetWindowFree(m_device, out bool isWinFree) != CommResults.NoError)
                {
                    result = ScreenShareResult.ConnectionError; // Failed to check if Melnotro window is free
                }
                else if (isWinFree)
                {
                    result = m_screenShareService.ExecutePrechecks(m_device, true, false);
                }
                else
                {
                    // Runs the dialog on the UI dispatcher, and this worker thread waits for it to
                    // return. 'result' is set inside the dialog callback, so it only changes from
                    // NotInitialized if the callback runs before Invoke returns.
                    Dispatcher?.Invoke(() =>
                    {
                        // Close the Melnotro window (if not closed, the screen share cannot be started)
                        m_dialogService.ShowCloseMelnotroWindow(m_device, false, (dlgResult) =>
                        {
                            if (dlgResult.Result == ButtonResult.OK)
                            {
                                result = m_screenShareService.ExecutePrechecks(m_device, true, false);
                            }
                            else
                            {
                                // Melnotro window is not closed -> Abort screen recorder initialization
                                result = ScreenShareResult.CloseWindowAborted;
                            }
                        });
                    });
                }

                // Blocks this worker thread until the recorder initialisation is done. It needs
                // both the prechecks and the initialisation to report OK; if the initialisation
                // failed, its error is returned ahead of the precheck result.
                if (result == ScreenShareResult.OK && initTask.Result == ScreenShareResult.OK)
                {
                    // Start the screen share
                    StaticImageSource source = new StaticImageSource { StillImage = dalviNo.Models.ScreenSharing.StillImages.WaitingForContent };
                    return m_screenShareService.Start(source, false);
                }
                else if (initTask.Result != ScreenShareResult.OK)
                {
                    m_logger.Error($"{locFunctionName}: Failed to initialize screen share ({initTask.Result})");
                    return initTask.Result;
                }
                else
                {
                    m_logger.Error($"{locFunctionName}: Failed to start screen share ({result})");
                    return result;
                }
            });

            // AudioError still counts as a started share, so camera back goes on without audio
            // instead of aborting.
            switch (res)
            {
                case ScreenShareResult.OK:
                case ScreenShareResult.AudioError:
                    return CommResults.NoError;

                default:
                    m_logger.Error($"{locFunctionName}: Failed to start screen share ({res})");
                    return CommResults.Err_Application;
            }
        }

        /// <summary>
        /// Handles camera back events
        /// </summary>
        /// <param name="result"><see cref="CameraBackResult"/></param>
        private void OnCameraBackEvent(CameraBackResult result)
        {
            // Any event here, including a timeout or a lost connection, ends the 'starting' phase
            // that StartCameraBack's dialog callback relies on.
            m_isCameraBackSessionStarting = false;

            string locFunctionName = $"{nameof(ToolBarService)}.{nameof(OnCameraBackEvent)}({result})";

            switch (result)
            {
                case CameraBackResult.Started:
                    {
                        m_logger.Info($"{locFunctionName}: Camera back started successfully");

                        // Open the tool bar
                        Application.Current?.Dispatcher.Invoke(OpenToolBar);

                        // Subscribe to the dual share setting change event (camera back mode)
                        m_eventAggregator.GetEvent<ScreenShareDualShareEnabledChangedEvent>().Subscribe(OnDualShareEnabledChanged);

                        // Start polling for Teams content if the setting is enabled
                        if (Settings.Default.ScreenShareDualShareEnabled)
                        {
                            m_screenShareService.StartPollingTeamsContent();
                        }

                        m_eventAggregator.GetEvent<ToolBarEvent>().Publish(new ToolBarEventArgs(ToolBarSender.CameraBack, ToolBarAction.Prepare, ToolBarResult.Success));
                        break;
                    }

                case CameraBackResult.StartTimedOut:
                    _ = CleanupToolBar();
                    m_eventAggregator.GetEvent<ToolBarEvent>().Publish(new ToolBarEventArgs(ToolBarSender.CameraBack, ToolBarAction.Prepare, ToolBarResult.StartTimedOut));
                    break;

                case CameraBackResult.ConnectionLost:
                    _ = CleanupToolBar();
                    m_eventAggregator.GetEvent<ToolBarEvent>().Publish(new ToolBarEventArgs(ToolBarSender.CameraBack, ToolBarAction.Close, ToolBarResult.ConnectionLost));
                    break;
            }
        }

        /// <summary>
        /// Creates a camera back session, starts screen share and opens the 'Switch Source' dialog
        /// </summary>
        /// <param name="device"><see cref="Device"/></param>
        public void StartScreenShare(Device device)
        {
            string locFunctionName = $"{nameof(ToolBarService)}.{nameof(StartScreenShare)}";

            // Check if screen share is already running
            if (IsScreenShareRunning)
            {
                return;
            }

            m_device = device;

            // Open 'Switch Source' dialog to start camera back -> Screen share
            m_dialogService.ShowShareContent(m_device, false, false, (dlgResult) =>
            {
                // Check IDialogResult

                //result.Parameters != null can be true even if the dialog was cancelled
                //so we also check if the Parameters collection has a value.
                if (dlgResult.Parameters != null && dlgResult.Parameters.Count > 0)
                {
                    CommResults res = dlgResult.Parameters.GetValue<CommResults>("CommResult");
                    if (res != CommResults.NoError)
                    {
                        m_logger.Error($"{locFunctionName}: Failed to start screen share (Error: {Communicator.GetError(res)})");

                        _ = CleanupToolBar();
                        m_eventAggregator.GetEvent<ToolBarEvent>().Publish(new ToolBarEventArgs(ToolBarSender.ScreenShare, ToolBarAction.Prepare, ToolBarResult.Failed));
                        return;
                    }
                }
                else
                {
                    // Any dialog result other than Cancel counts as a started share, including a
                    // closed dialog.
                    if (dlgResult.Result != ButtonResult.Cancel)
                    {
                        // Open the tool bar
                        Application.Current?.Dispatcher.Invoke(OpenToolBar);

                        m_eventAggregator.GetEvent<ToolBarEvent>().Publish(new ToolBarEventArgs(ToolBarSender.ScreenShare, ToolBarAction.Prepare, ToolBarResult.Success));
                    }
                    else
                    {
                        _ = CleanupToolBar();
                    }
                    return;
                }
            });
        }

        /// <summary>
        /// Stops the screen share session
        /// </summary>
        private void StopScreenShare()
        {
            // Unsubscribe from the dual share setting change event
            m_eventAggregator.GetEvent<ScreenShareDualShareEnabledChangedEvent>().Unsubscribe(OnDualShareEnabledChanged);

            // Stop polling for Teams content before stopping the screen share
            m_screenShareService.StopPollingTeamsContent();

            // Disconnect the screen share
            m_screenShareService.DisconnectAndCleanup(isForStream2: false);
        }

        /// <summary>
        /// Handler for ScreenShareDualShareEnabledChangedEvent (camera back mode).
        /// Starts polling if the setting was enabled, stops polling and disconnects the screen share if it was disabled.
        /// </summary>
        private void OnDualShareEnabledChanged()
        {
            if (Settings.Default.ScreenShareDualShareEnabled)
            {
                m_screenShareService.StartPollingTeamsContent();
            }
            else
            {
                m_screenShareService.StopPollingTeamsContent();

                // Drops only the second stream (the shared Teams content), leaving the camera back
                // session, its main stream and the tool bar in place.
                m_screenShareService.DisconnectAndCleanup(isForStream2: true);
            }
        }

        /// <summary>
        /// Toggles the screen share between pause and resume
        /// </summary>
        public void TogglePause()
        {
            m_screenShareService.TogglePause();
        }

        /// <summary>
        /// Handles screen share events
        /// </summary>
        /// <param name="args"><see cref="ScreenShareEventArgs"/></param>
        private void OnScreenShareEvent(ScreenShareEventArgs args)
        {
            switch (args.Error)
            {
                case ScreenShareError.WindowLost:
                    // Without camera back, losing the shared window closes the share. If the share
                    // is still running, the tool bar asks for a new source on the UI thread.
                    if (!IsCameraBackActive)
                    {
                        m_eventAggregator.GetEvent<ToolBarEvent>().Publish(new ToolBarEventArgs(ToolBarSender.ScreenShare, ToolBarAction.Close, ToolBarResult.WindowLost, args.Source));

                        if (IsScreenShareRunning)
                        {
                            Dispatcher?.BeginInvoke(() => m_toolBarViewModel?.SwitchSource());
                        }
                    }
                    else
                    {
                        // Disconnect the screen share without closing the tool bar
                        m_screenShareService.DisconnectAndCleanup(isForStream2: true);
                    }
                    break;

                case ScreenShareError.CaptureFailed:
                    _ = CleanupToolBar();
                    m_eventAggregator.GetEvent<ToolBarEvent>().Publish(new ToolBarEventArgs(ToolBarSender.ScreenShare, ToolBarAction.Close, ToolBarResult.CaptureFailed, args.Source));
                    break;

                case ScreenShareError.ConnectionLost:
                    _ = CleanupToolBar();
                    // The sender is chosen after cleanup has started. Because cleanup is not
                    // awaited, IsCameraBackActive may already be false by then.
                    m_eventAggregator.GetEvent<ToolBarEvent>().Publish(new ToolBarEventArgs(IsCameraBackActive ? ToolBarSender.CameraBack : ToolBarSender.ScreenShare, ToolBarAction.Close, ToolBarResult.ConnectionLost));
                    break;
            }
        }

        /// <summary>
        /// Opens the tool bar view
        /// </summary>
        public void OpenToolBar()
        {
            if (IsToolBarOpen)
            {
                return;
            }

            // The fixed UI size is passed unchanged to the view model.
            int uiSize = 1000;
            m_toolBarViewModel = new ToolBarViewModel(m_device, this, m_dialogService, m_notificationManager, m_eventAggregator, uiSize);
            m_toolBarView = new ToolBarView
            {
                DataContext = m_toolBarViewModel,
                Topmost = true
            };
            m_toolBarView.Show();
        }

        /// <summary>
        /// Closes the tool bar:<br />
        /// - closes the tool bar view<br />
        /// - disconnects the screen share
        /// </summary>
        public async Task CleanupToolBar()
        {
            // A Start notice is published before any work is done, and a Success notice follows
            // from CloseToolBar. Listeners can therefore bracket the whole cleanup.
            m_eventAggregator.GetEvent<ToolBarEvent>().Publish(new ToolBarEventArgs(ToolBarSender.FactoryReset, ToolBarAction.CleanUp, ToolBarResult.Start));

            // If we're already on the UI thread, invoke locally
            if (Application.Current?.Dispatcher != null && Application.Current.Dispatcher.CheckAccess())
            {
                // Run on a background thread to avoid blocking the UI
                await Task.Run(new Action(StopCameraBackAndScreenShare));

                CloseToolBar();
            }
            else
            {
                // Cleanup camera back and screen share
                StopCameraBackAndScreenShare();

                // Close the tool bar
                Application.Current?.Dispatcher.Invoke(CloseToolBar);
            }
        }

        /// <summary>
        /// Stops the camera back and screen share session
        /// </summary>
        private void StopCameraBackAndScreenShare()
        {
            try
            {
                m_cameraBackService.StopSession();
            }
            catch (Exception exc)
            {
                m_logger.Error(exc, $"{nameof(ToolBarService)}.{nameof(StopCameraBackAndScreenShare)}: Failed to stop camera back");
            }
            finally
            {
                // This runs in finally, so the share and its dual-share subscription are cleared
                // even if stopping the camera back session throws.
                StopScreenShare(); // Ensure to stop screen share even if camera back stop fails
            }
        }

        /// <summary>
        /// Closes the tool bar
        /// </summary>
        private void CloseToolBar()
        {
            // Both references are set to null so that IsToolBarOpen becomes false and a later
            // OpenToolBar builds a new view.
            if (IsToolBarOpen)
            {
                m_toolBarView?.Close();
                m_toolBarView = null;
                m_toolBarViewModel = null;
            }

            m_eventAggregator.GetEvent<ToolBarEvent>().Publish(new ToolBarEventArgs(ToolBarSender.FactoryReset, ToolBarAction.CleanUp, ToolBarResult.Success));
        }
        #endregion *** Methods ***
    }
}
