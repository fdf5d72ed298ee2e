/*
 * Runs a dialog where the user picks a local capture source or a Melnotro window to share, then
 * starts, switches or hands over screen sharing through IScreenShareService and device commands.
 * On open it reads the dialog parameters, starts screen recorder initialization in the background,
 * builds the Enter command and starts a 500 ms polling loop. Each poll reads vCast and meeting
 * state from the device and merges the service's sources into the Sources list on the UI thread. A
 * poll may also close the dialog or, in the shared-content view, pick a lone source automatically.
 * Blocking work runs on pool threads, and dialog changes are marshalled through the dispatcher.
 * The code here closes the dialog only through CloseDialog, which stops polling, resumes a share
 * paused by the constructor and reports the result.
 */
using Notifications.Wpf.Core;
using Prism.Commands;
using Prism.Services.Dialogs;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using dalviNo.Events;
using dalviNo.Extensions;
using dalviNo.Helper;
using dalviNo.Interfaces;
using dalviNo.Models;
using dalviNo.Models.Communication;
using dalviNo.Models.Meetings;
using dalviNo.Models.ScreenSharing;
using dalviNo.Models.RallaRen;
using dalviNo.Models.RallaRen.WindowTypes;
using dalviNo.Views.Dialogs;
using static dalviNo.Helper.NativeMethods;
using TextBox = System.Windows.Controls.TextBox;

namespace dalviNo.ViewModels.Dialogs
{
    /// <summary>
    /// Implements ISourcesContentViewModel. SourcesChanged is raised after every poll that merges
    /// sources, whether or not the list actually changed.
    /// </summary>
    public class ShareContentViewModel : MelnotroWindowsViewModelBase, ISourcesContentViewModel
    {
        private readonly IScreenShareService m_screenShareService;
        private readonly DialogService        m_dialogService;
       
        /// <summary>
        /// Set only in the constructor, when stream 1 was running unpaused and the constructor
        /// paused it. CloseDialog then toggles the pause back, but only if the service still
        /// reports it as paused.
        /// </summary>
        private readonly bool                 m_resumeScreenShareOnClose;

        /// <summary>
        /// Guards EnterCommand against a second start while the first one is still awaiting. A user
        /// Enter and the automatic single-source shortcut could otherwise overlap.
        /// </summary>
        private bool            m_startInProgress;

        public event EventHandler SourcesChanged;
        
        private static readonly NLog.Logger         m_logger                        = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Created in OnDialogOpened and null before that. This is why the polling start and stop
        /// helpers use null-conditional calls.
        /// </summary>
        private Polling                             m_polling;

        /// <summary>
        /// Background recorder initialization started when the dialog opens. The start path blocks
        /// on its Result. When it is null because the recorder was already initialized, it counts
        /// as OK.
        /// </summary>
        private Task<ScreenShareResult>             m_screenRecorderInitTask;
        
        /// <summary>
        /// Merged in place each poll, keyed by CaptureName, so existing items and their bindings
        /// survive a refresh.
        /// </summary>
        private BindingList<ICaptureSource> m_sources         = new BindingList<ICaptureSource>();
        public BindingList<ICaptureSource> Sources
        {
            get => m_sources;
            set => SetProperty(ref m_sources, value);
        }
        /// <summary>
        /// Comes from the dialog parameters. It chooses the audio flag and the still-image option
        /// for recorder init and, when dual share is enabled, the meeting-window caption.
        /// </summary>
        private bool          m_isCameraBackActive;
        /// <summary>
        /// True for the stream 2 'select shared content' mode. This mode uses the stream 2 recorder
        /// and IsRunningStream2, and auto-selects a single remaining source.
        /// </summary>
        private bool          m_isSelectSharedContentView;
        /// <summary>
        /// Consulted only in the select-shared-content view. There, the content candidates replace
        /// the full source list when they can be fetched.
        /// </summary>
        private bool          m_showCandidatesOnly;

        private ICaptureSource m_selectedSource;
        public ICaptureSource SelectedSource
        {
            get => m_selectedSource;
            set
            {
                // Setting a source clears SelectedWindow, and the window setter clears this one,
                // so at most one of the two is non-null. The chain stops because the cleared side
                // is set to null, which fails the value != null test.
                if (SetProperty(ref m_selectedSource, value) && value != null)
                    SelectedWindow = null;
            }
        }

        private ShareableWindow m_selectedWindow;
        public ShareableWindow SelectedWindow
        {
            get => m_selectedWindow;
            set
            {
                // Mirror of SelectedSource: a non-null window clears the source selection.
                if (SetProperty(ref m_selectedWindow, value) && value != null)
                    SelectedSource = null;
            }
        }
        
        private string m_caption = Properties.Resources.dialog__share_content__title;
        public static string MachineName => Environment.MachineName;

        private int m_listBoxWidth;
        /// <summary>
        /// Recomputed only when a poll changes the number of sources.
        /// </summary>
        public int ListBoxWidth
        {
            get => m_listBoxWidth;
            set => SetProperty(ref m_listBoxWidth, value);
        }

        /// <summary>
        /// Refreshed on every poll. It is forced to false when the device lacks vCast or screen
        /// sharing is disabled in settings.
        /// </summary>
        private bool m_isvCastEnabled;
        public bool IsvCastEnabled
        {
            get => m_isvCastEnabled;
            set => SetProperty(ref m_isvCastEnabled, value);
        }

        /// <summary>
        /// Filled from the ShowMelnotroWindows parameter. When true, a successful local start is
        /// followed by a WebRTC hand-off to the matching Melnotro window, and closing sends Done or
        /// Cancel.
        /// </summary>
        private bool m_isSharedInMeeting;
        public bool IsSharedInMeeting
        {
            get => m_isSharedInMeeting;
            set => SetProperty(ref m_isSharedInMeeting, value);
        }

        public string Caption
        {
            get => m_caption;
            set => SetProperty(ref m_caption, value);
        }
             

        /// <summary>
        /// Exists only for design-time data. The Obsolete error flag makes any call from code fail
        /// to compile.
        /// </summary>
        [Obsolete("Use only for DesignInstance", true)]
        public ShareContentViewModel() : base(null)
        {
            var inDesigner = DesignerProperties.GetIsInDesignMode(new DependencyObject());
        }

        public ShareContentViewModel(IScreenShareService screenShareService, DialogService dialogService) : base(screenShareService)
        {
            m_screenShareService    = screenShareService;
            m_dialogService         = dialogService;
            
            // Pauses a running, unpaused stream 1 while the user chooses, and remembers to resume
            // it on close. A share that was already paused stays paused.
            if (m_screenShareService.IsRunning && !m_screenShareService.IsPaused)
            {
                m_screenShareService.TogglePause(isForStream2: false);
                m_resumeScreenShareOnClose = true;
            }
        }

        public override void OnDialogOpened(IDialogParameters parameters)
        {
            base.OnDialogOpened(parameters);

            // ShowMelnotroWindows becomes IsSharedInMeeting.
            IsSharedInMeeting = parameters.GetValue<bool>("ShowMelnotroWindows");

            // The optional keys only overwrite the field defaults when they are present.
            if (parameters.ContainsKey("IsCameraBackActive"))
            {
                m_isCameraBackActive = parameters.GetValue<bool>("IsCameraBackActive");
            }

            if (parameters.ContainsKey("IsSelectSharedContentView"))
            {
                m_isSelectSharedContentView = parameters.GetValue<bool>("IsSelectSharedContentView");
                // ShowCandidatesOnly is read whenever the IsSelectSharedContentView key exists,
                // even if that key's value is false.
                m_showCandidatesOnly        = parameters.GetValue<bool>("ShowCandidatesOnly");

                if (m_isSelectSharedContentView)
                {
                    Caption = Properties.Resources.dialog__share_content__select_shared_content__title;
                }
            }
            else if(Properties.Settings.Default.ScreenShareDualShareEnabled && m_isCameraBackActive)
            {
                // Reached only when the IsSelectSharedContentView key is absent, dual share is
                // enabled in settings and the back camera is active.
                Caption = Properties.Resources.dialog__share_content__meeting_window__title;
            }

            // A click closes with a null result. In a generic meeting with sharing, that path
            // sends the Cancel action.
            ClickToCloseCommand  = new DelegateCommand<MouseButtonEventArgs>((args)=> CloseDialog(commResult: null));
            ShouldSelectWindow   = true;

            if (m_isSelectSharedContentView)
            {
                // The stream 2 view initializes the second recorder only if it is not ready yet.
                // Otherwise m_screenRecorderInitTask stays null and counts as OK later.
                if (!m_screenShareService.IsRecorder2Initialized)
                {
                    m_screenRecorderInitTask = Task.Run(() => m_screenShareService.InitScreenRecorder(Device, true, true, StillImages.Default));
                }
            }
            else if (!m_screenShareService.IsRecorderInitialized)
            {       //Init screen recorder already before device list creation is ready, so screenshots could be created in background
                // Audio is requested when the back camera is active or audio sharing is enabled in
                // settings. The still-image option depends on the back camera alone.
                m_screenRecorderInitTask = Task.Run(()=> m_screenShareService.InitScreenRecorder(Device, (m_isCameraBackActive || Properties.Settings.Default.ScreenShareAudioEnabled), false, m_isCameraBackActive ? StillImages.DesktopScreenShareOn : StillImages.Default));
            }
           

            // The async lambda makes Execute return at the first await. m_startInProgress
            // therefore stays true until the whole start, including its continuation, has
            // finished, and repeated invocations are ignored.
            EnterCommand = new DelegateCommand(async ()=> 
                {
                    if (m_startInProgress == false)
                    {
                        try
                        {
                            m_startInProgress = true;

                            // A selected window takes precedence. The mutual clearing in the
                            // setters means at most one of the two branches applies.
                            if (SelectedWindow != null)
                            {
                                ShareMelnotroWindow(SelectedWindow);
                            }
                            else if (SelectedSource != null)
                            {
                                await ShareComputerContent(SelectedSource);
                            }
                        }
                        catch (Exception ex)
                        {
                            // Exceptions are only logged, and the dialog stays open for another
                            // attempt.
                            m_logger.Error(ex, $"{nameof(ShareContentViewModel)}.{EnterCommand}: Failed to start screen sharing");
                        }
                        finally
                        {
                            // Runs after the awaited start completes or throws, so the next Enter
                            // is accepted again.
                            m_startInProgress = false;
                        }
                    }
                }
            );
            
            //Start polling
            m_polling = new Polling(logSource:               nameof(ShareContentViewModel)
                                   ,startFct:                StartScreenSharePolling
                                   ,cleanupFct:              StopScreenSharePolling
                                   ,device:                  Device
                                   ,resultCommand:           new DelegateCommand<object>(commResult => CloseDialog((CommResults)commResult))
                                   ,updateFct:               UpdateScreenShareWindowState
                                   ,interval:                TimeSpan.FromMilliseconds(500)
                                   ,maxCycles:               0   //Endless
                                  );
            // Polling is started once here and stopped by CloseDialog. Its cleanup function also
            // stops it.
            StartScreenSharePolling();
        }

        /// <summary>
        /// Switches WebRTC screen sharing on the device for the chosen window and closes the dialog
        /// with the command result. It acts only on devices with generic meetings. Otherwise
        /// nothing is sent and the dialog stays open.
        /// </summary>
        private void ShareMelnotroWindow(ShareableWindow window)
        {   
            if(window != null)
            {   string       locFunctionName = $"{nameof(ShareContentViewModel)}.{nameof(ShareMelnotroWindow)}";
                CommResults  commResult      = CommResults.NoError;

                // Windows comes from the base view model. A meeting window must exist before any
                // WebRTC switch is sent.
                var currentMeetingWindow     = Windows.FirstOrDefault(x => MelnotroWindowsHelper.IsMeetingWindow(x.WindowType));

                if (Device.SupportsGenericMeetings)
                {
                    //Only switch WebRTC screenshare, when a meeting window exists
                    if (currentMeetingWindow is not null)
                    {
                        // Choosing the meeting window itself turns WebRTC sharing off on a window
                        // that is selected but not actively sharing, if there is one.
                        if(MelnotroWindowsHelper.IsMeetingWindow(window.WindowType))
                        {   var currentScreenShareWindow  = Windows.FirstOrDefault(x => x.IsSelected && !x.IsWindowSharingActive);

                            if(currentScreenShareWindow != null)
                            {
                                commResult = Device.Commands.SendWindowControlAction(Device, currentScreenShareWindow.Id, WindowControlAction.WebRTCScreenSharingOff);

                                if(commResult != CommResults.NoError)
                                {
                                    m_logger.Error($"{locFunctionName}: Failed to switch off WebRTC screensharing (Error: {Communicator.GetError(commResult)})");
                                }
                            }
                        }
                        else
                        {
                            // Choosing any other window turns WebRTC sharing on for it.
                            commResult = Device.Commands.SendWindowControlAction(Device, window.Id, WindowControlAction.WebRTCScreenSharingOn);

                            if(commResult != CommResults.NoError)
                            {
                                m_logger.Error($"{locFunctionName}: Failed to switch on WebRTC screensharing (Error: {Communicator.GetError(commResult)})");
                            }
                        }

                        // An error code is passed through. CloseDialog sends the Done action only
                        // for NoError.
                        CloseDialog(commResult);
                        return;
                    }

                    // With no meeting window, the dialog closes with a null result. If sharing in
                    // a meeting, CloseDialog then sends Cancel.
                    CloseDialog(commResult: null);
                }
            }
        }
        
        //Select content
        private async Task ShareComputerContent(ICaptureSource source)
        {
            // Starts or switches local capture for the chosen source. If stream 1 or stream 2,
            // according to the view, is already running, the source is switched. Otherwise
            // prechecks and the start run on a pool thread, and a continuation maps the result to
            // a hand-off, a message or a close.
            if (source != null)
            {
                // The (Stream2) suffix marks log lines from the select-shared-content view.
                string locFunctionName = $"{nameof(ShareContentViewModel)}.{nameof(ShareComputerContent)}" + (m_isSelectSharedContentView ? "(Stream2)" : string.Empty);
                bool   error           = false;

                // A source can vanish between polls. The user is told, and the dialog stays open.
                if (source.IsValid == false)
                {
                    m_dialogService.ShowMsgBox(MessageBoxType.Error, Properties.Resources.common__titles__share_screen, Properties.Resources.screen_share__error__souce_no_longer_available);
                    return;
                }

                // Which running flag is checked depends on the view: stream 2 for the
                // select-shared-content view, stream 1 otherwise.
                if (m_isSelectSharedContentView ? m_screenShareService.IsRunningStream2 : m_screenShareService.IsRunning)
                {
                    //Switch computer content source
                    if (m_screenShareService.SwitchSource(source, m_isSelectSharedContentView))
                    {
                        m_logger.Info($"{locFunctionName}: Switched source to '{source.CaptureName}'");
                    }
                    else
                    {
                        m_logger.Error($"{locFunctionName}: Failed to switch source to '{source.CaptureName}'");
                        error = true;
                    }

                    // After a failed switch the stream is torn down. The stream 2 view closes
                    // quietly with NoError. Stream 1 shows an error message and closes with a null
                    // result.
                    if (error == true)
                    {   //Abort screen sharing due to error
                        m_screenShareService.DisconnectAndCleanup(m_isSelectSharedContentView);

                        if (m_isSelectSharedContentView)
                        {
                            CloseDialog(CommResults.NoError);
                        }
                        else
                        {
                            m_dialogService.ShowMsgBox(MessageBoxType.Error, Properties.Resources.common__titles__share_screen, Properties.Resources.screen_share__screen_recorder__error__source_switch_failed);
                            CloseDialog(commResult: null);
                        }
                    }
                    else
                    {
                        if (IsSharedInMeeting)
                        {   //Start WebRTC screenshare
                            // Waits on a pool thread, up to about 5.1 s, for the vCast window to
                            // appear on the device.
                            ShareableWindow window = await FindScreenShareWindowOnMelnotro();

                            if (window == null)
                            {
                                m_logger.Error($"{locFunctionName}: Failed to find screen share window on Melnotro -> Cleanup screen sharing");
                                
                                m_screenShareService.DisconnectAndCleanup(false);
                                m_dialogService.ShowMsgBox(MessageBoxType.Error, Properties.Resources.common__titles__share_screen, Properties.Resources.screen_share__error__vcast_window_not_found);

                                CloseDialog(commResult: null);
                            }
                            else
                            {
                                ShareMelnotroWindow(window);
                            }
                        }
                        else
                        {
                            // Dispatcher.Invoke runs the close on the UI thread. Called from the
                            // UI thread, it runs inline.
                            Application.Current?.Dispatcher.Invoke(() =>  CloseDialog(CommResults.NoError));
                            return;
                        }
                    }
                }
                else
                {   //Start screen sharing
                    // The prechecks and the start block on device calls and dialogs, so they run
                    // off the UI thread. The outer await waits for the ContinueWith task, not just
                    // this lambda.
                    await Task.Run(() =>
                        {
                            // NotInitialized is kept if the close-window callback never assigns a
                            // result.
                            ScreenShareResult startResult = ScreenShareResult.NotInitialized;

                            //Prechecks
                            if (Device.Commands.GetWindowFree(Device, out bool windowFree) != CommResults.NoError)
                            {
                                startResult = ScreenShareResult.ConnectionError;
                            }
                            else if (windowFree)
                            {
                                // The checks run in order. If the free-window query fails, the
                                // result is ConnectionError. If a window is free, the prechecks
                                // run. Otherwise a login is made if required, a refused login
                                // gives LoginAborted, and the user is finally asked to close a
                                // Melnotro window.
                                startResult = m_screenShareService.ExecutePrechecks(Device, m_isSelectSharedContentView || IsSharedInMeeting, m_isSelectSharedContentView);
                            }
                            else if (Device.Connection.LoginIfRequired() != CommResults.NoError)
                            {
                                startResult = ScreenShareResult.ConnectionError;
                            }
                            else if (!Device.Connection.LoggedIn)
                            {
                                startResult = ScreenShareResult.LoginAborted;
                            }
                            else
                            {   //No free window -> ask to close a window on Melnotro
                                // Invoke blocks this pool thread while the dialog service call
                                // runs on the UI thread. OK reruns the prechecks, and any other
                                // button gives CloseWindowAborted.
                                Application.Current?.Dispatcher.Invoke(() => m_dialogService.ShowCloseMelnotroWindow(Device, false, dlgResult =>
                                    {
                                        if (dlgResult.Result == ButtonResult.OK)
                                        {
                                            startResult = m_screenShareService.ExecutePrechecks(Device, m_isSelectSharedContentView || IsSharedInMeeting, m_isSelectSharedContentView);
                                        }
                                        else
                                        {
                                            startResult = ScreenShareResult.CloseWindowAborted;
                                        }
                                    }));
                            }

                            // Blocks until the background initialization started on open has
                            // finished. This is why it was started early.
                            ScreenShareResult initResult = m_screenRecorderInitTask != null ? m_screenRecorderInitTask.Result : ScreenShareResult.OK;

                            if (initResult == ScreenShareResult.OK && startResult == ScreenShareResult.OK)
                            {
                                // The service is told about the meeting mode before Start runs.
                                m_screenShareService.IsSharedInMeeting = IsSharedInMeeting;

                                //Start computer content sharing
                                Task<ScreenShareResult> startTask = new Task<ScreenShareResult>(() => m_screenShareService.Start(source, m_isSelectSharedContentView));

                                // startTask is created unstarted and handed to the waiting dialog.
                                Application.Current?.Dispatcher.Invoke(() => m_dialogService.ShowWaitingDialog(startTask, string.Empty, Properties.Resources.dialog__starting_screen_share__msg));

                                // Result waits until startTask has been run and has finished.
                                return startTask.Result;
                            }

                            // An initialization failure is reported ahead of a precheck failure
                            // when both occur.
                            if (initResult != ScreenShareResult.OK)
                            {
                                m_logger.Error($"{locFunctionName}: Failed to initialize {(m_isSelectSharedContentView ? "stream 2" : "screen sharing")} ({initResult})");
                                return initResult;
                            }

                            m_logger.Error($"{locFunctionName}: Failed to start {(m_isSelectSharedContentView ? "stream 2" : "screen sharing")} ({startResult})");
                            return startResult;
                        }).ContinueWith(t =>
                        {   //Check if screen sharing has been started successfully
                            // The continuation runs on a pool thread, so UI work is dispatched.
                            // Blocking calls such as FindScreenShareWindowOnMelnotro().Result are
                            // acceptable here.
                            switch (t.Result)
                            {
                                case ScreenShareResult.OK:
                                // AudioError counts as a started share with video only. It returns
                                // here and so never reaches the error switch below.
                                case ScreenShareResult.AudioError:
                                    
                                    if (IsSharedInMeeting)
                                    {   ShareableWindow window = FindScreenShareWindowOnMelnotro().Result;

                                        // If no vCast window appears in time, the local stream 1
                                        // share is cleaned up and the dialog closes with a null
                                        // result.
                                        if(window == null)
                                        {   m_logger.Error($"{locFunctionName}: Failed to find screen share window on Melnotro -> Cleanup screen sharing");
                                            
                                            m_screenShareService.DisconnectAndCleanup(false);
                                            m_dialogService.ShowMsgBox(MessageBoxType.Error, Properties.Resources.common__titles__share_screen, Properties.Resources.screen_share__error__vcast_window_not_found);
                                            
                                            Application.Current?.Dispatcher.Invoke(() => CloseDialog(commResult: null));
                                            return;
                                        }

                                        // The audio warning is shown only on the meeting path,
                                        // after the window has been found.
                                        if(t.Result == ScreenShareResult.AudioError)
                                        {   m_logger.Warn($"{locFunctionName}: Failed to initialize audio -> Use video only");
                                            m_dialogService.ShowMsgBox(MessageBoxType.Info, Properties.Resources.common__titles__share_screen, Properties.Resources.screen_share__error__audio_init_failed);
                                        }
                                        // The hand-off runs on the UI thread. ShareMelnotroWindow
                                        // then closes the dialog with the device command result.
                                        Application.Current?.Dispatcher.Invoke(() => ShareMelnotroWindow(window));
                                    }
                                    else
                                    {
                                        Application.Current?.Dispatcher.Invoke(() => CloseDialog(CommResults.NoError));
                                    }
                                    return;
                                
                                default:
                                    break;
                            }
                            // Every failed result is logged, including those the switch below does
                            // not list, such as LoginAborted and CloseWindowAborted. For those the
                            // dialog stays open.
                            m_logger.Error($"{locFunctionName}: Failed to start {(m_isSelectSharedContentView ? "stream 2" : "screen sharing")} ({t.Result}) -> Cleanup {(m_isSelectSharedContentView ? "stream 2" : "screen sharing")}");
                            
                            switch (t.Result)
                            {
                                // Initialization-type failures tear the stream down, show the
                                // init-failed message and close with a null result.
                                case ScreenShareResult.ConnectionTimeout:
                                case ScreenShareResult.NotInitialized:
                                case ScreenShareResult.ScreenRecorderInitFailed:
                                    m_screenShareService.DisconnectAndCleanup(m_isSelectSharedContentView);
                                    m_dialogService.ShowMsgBox(MessageBoxType.Error, Properties.Resources.common__titles__share_screen, Properties.Resources.screen_share__screen_recorder__init_failed);
                                    Application.Current?.Dispatcher.Invoke(() => CloseDialog(commResult: null));
                                    break;

                                // Connection failures tear down and close with Err_Connection, so
                                // the caller sees a connection error.
                                case ScreenShareResult.ConnectionError:
                                    m_screenShareService.DisconnectAndCleanup(m_isSelectSharedContentView);
                                    Application.Current?.Dispatcher.Invoke(() => CloseDialog(CommResults.Err_Connection));
                                    break;

                                // Only an info message is shown. Nothing is cleaned up, and the
                                // dialog stays open so another source can be picked.
                                case ScreenShareResult.MirrorSourceNotOpen:
                                    m_dialogService.ShowMsgBox(MessageBoxType.Info, Properties.Resources.common__titles__share_screen, Properties.Resources.screen_share__error__mirror_source_not_open);
                                    break;

                                // The set-source message names the source title. The dialog stays
                                // open and nothing is cleaned up.
                                case ScreenShareResult.SetSourceFailed:
                                case ScreenShareResult.vCastDisabled:
                                case ScreenShareResult.AllWindowsOccupied:
                                case ScreenShareResult.PINRequired:
                                case ScreenShareResult.AudioError:
                                    m_dialogService.ShowMsgBox(MessageBoxType.Info, Properties.Resources.common__titles__share_screen, string.Format(Properties.Resources.screen_share__error__set_source_failed, source.Title));
                                    break;
                            }                            
                        }
                    );
                }
            }
        }

        /// <summary>
        /// Polls Windows on a pool thread every 100 ms for the vCast window. waited grows by 100
        /// after each miss, and the loop continues while waited &lt;= 5000. So there are at most 51
        /// lookups (100 × 51 = 5100 ms of sleep), and null is returned if none matched.
        /// </summary>
        private async Task<ShareableWindow> FindScreenShareWindowOnMelnotro()
        {
            return await Task.Run(()=> {
                                            ShareableWindow window;
                               
                                            int waitInterval = 100;
                                            int timeout      = 5000;
                                            int waited       = 0;
                               
                                            do{//Try to find vCast window
                                                // A match needs the VSolutionCastOrApp type and a
                                                // title exactly equal to the service's DisplayName.
                                                window = Windows.FirstOrDefault(wnd => wnd.WindowType == WindowType.VSolutionCastOrApp && wnd.Title.Equals(m_screenShareService.DisplayName));

                                                if(window is null)
                                                {
                                                    waited += waitInterval;
                                                    Thread.Sleep(waitInterval);
                                                }
                                          }while((window is null) && waited <= timeout);
                               
                                            return window;
                                        });
        }

        //Melnotro windows
        protected override void HandleMissingMeetingWindow()
        {
            // Closing with NoError means that, in a generic meeting with sharing, CloseDialog
            // sends the Done action.
            Application.Current?.Dispatcher.Invoke(()=> CloseDialog(CommResults.NoError));
        }

        /// <summary>
        /// Sends one WebRTC screenshare action to the device and logs a failure. The result code is
        /// returned to the caller.
        /// </summary>
        private CommResults ExecuteScreenshare(StartWebRTCScreenshareAction action)
        {
            string          locFunctionName = $"{nameof(ShareContentViewModel)}.{nameof(ExecuteScreenshare)}";
            CommResults     commResult      = Device.Commands.StartWebRTCScreenshare(Device, action);

            if (commResult != CommResults.NoError)
            {
                m_logger.Error($"{locFunctionName}: Failed to execute WebRTC screenshare action '{action}' (Error: {Communicator.GetError(commResult)})");
            }
            return commResult;
        }

        //Dialog handling
        private void CloseDialog(CommResults? commResult, bool executeScreenshare = true)
        {
            // Polling stops first, so no further poll can run against a closing dialog or trigger
            // a second close.
            StopScreenSharePolling();

            // Undoes the pause applied in the constructor, unless something already resumed the
            // share.
            if (m_resumeScreenShareOnClose)
            {
                if (m_screenShareService.IsPaused)
                {
                    m_screenShareService.TogglePause(isForStream2: false);
                }
            }

            // Generic-meeting devices also get the WebRTC Done or Cancel action, depending on the
            // result.
            if (Device.SupportsGenericMeetings)
            {
                if (commResult.HasValue)
                {   
                    // Done is sent only for a successful result while sharing in a meeting. Error
                    // codes go back without any action.
                    if (commResult.Value == CommResults.NoError && IsSharedInMeeting)
                    {
                        ExecuteScreenshare(StartWebRTCScreenshareAction.Done);
                    }

                    Back(commResult);
                }
                else
                {
                    // A null result means a cancel. Cancel is sent unless the caller suppressed
                    // it, and the dialog closes without a result.
                    if (IsSharedInMeeting)
                    {
                        if (executeScreenshare)
                        {   
                            ExecuteScreenshare(StartWebRTCScreenshareAction.Cancel);
                        }
                    }
                    Back();
                }
            }
            else
            {
                // Devices without generic meetings get the result as passed, null included.
                Back(commResult);
            }
        }

        //Polling
        private void StartScreenSharePolling()
        {
            m_polling?.Start();
        }

        private void StopScreenSharePolling()
        {
            m_polling?.Stop();
        }

        /// <summary>
        /// Polling body, run off the UI thread. It refreshes vCast state and merges sources on the
        /// UI thread, then checks the meeting screenshare window. A failed device query closes the
        /// dialog with that error and ends the cycle.
        /// </summary>
        private void UpdateScreenShareWindowState()
        {   
            string        locFunctionName = $"{nameof(ShareContentViewModel)}.{nameof(UpdateScreenShareWindowState)}";
            bool          isScreenshareWindowVisible    = false;
            CommResults   commResult      = CommResults.NoError;

            //vCast
            if (Device.SupportsvCast && Properties.Settings.Default.ScreenShareEnable)
            {   
                // If the vCast query fails, the dialog closes with the error, and the meeting
                // check is skipped for this cycle.
                commResult = Device.Commands.GetvCastEnabled(Device, out bool isEnabled);
                if (commResult != CommResults.NoError)
                {
                    m_logger.Error($"{locFunctionName}: Failed to get vCast enabled state (Error: {Communicator.GetError(commResult)})");
                    Application.Current?.Dispatcher.Invoke(() => CloseDialog(commResult));
                    return;
                }

                IsvCastEnabled = isEnabled;

                if(IsvCastEnabled)
                {
                    //Update available sources and candidates
                    List<ICaptureSource> newSources;

                    // In the candidates view, a failed candidate fetch falls back to all available
                    // sources.
                    if (m_isSelectSharedContentView && m_showCandidatesOnly)
                    {
                        if (m_screenShareService.GetSharedTeamsContentCandidates(out newSources) == false)
                        {
                            m_logger.Info($"{locFunctionName}: Failed to get shared content candidates (Error: {Communicator.GetError(commResult)}) -> Show all available sources");
                            newSources = m_screenShareService.Sources;
                        }
                    }
                    else
                    {
                        newSources = m_screenShareService.Sources;
                    }

                    // Sources is only modified through the dispatcher, so the whole merge happens
                    // on the UI thread.
                    Application.Current?.Dispatcher.Invoke(() => 
                                                            {
                                                                // Used afterwards to recompute the list width only
                                                                // when the count changed.
                                                                int oldCount = Sources.Count;

                                                                //Remove not available sources
                                                                foreach (ICaptureSource currentSrc in Sources.Where(currentSrc => !newSources.Any(newSrc => newSrc.CaptureName.Equals(currentSrc.CaptureName))).ToArray())
                                                                {
                                                                    // The removal query was materialized with ToArray,
                                                                    // so removing from Sources here does not disturb its
                                                                    // enumeration. A window source first has its DWM
                                                                    // thumbnail unregistered.
                                                                    if (currentSrc is WindowSource window)
                                                                    {
                                                                        CleanupThumbnail(window);
                                                                    }

                                                                    if(currentSrc.Screenshot != null)
                                                                    {
                                                                        // The screenshot is released before the source is
                                                                        // removed.
                                                                        currentSrc.Screenshot = null;
                                                                    }

                                                                    Sources.Remove(currentSrc);
                                                                }
                              
                                                                //Update screenshots of available sources
                                                                foreach(ICaptureSource source in Sources)
                                                                {   ICaptureSource newSrc = newSources.Where(src => src.CaptureName.Equals(source.CaptureName) && src.Screenshot != null).FirstOrDefault();

                                                                    // Only the screenshot is copied. The existing object
                                                                    // stays in Sources, so bindings and a current
                                                                    // selection keep pointing at it.
                                                                    if(newSrc != null)
                                                                    {  source.Screenshot = newSrc.Screenshot;
                                                                    }
                                                                }

                                                                //Add new sources
                                                                int index = 0;
                                                                // Each new source is inserted at its index in
                                                                // newSources. For example, with current [A, C] and
                                                                // new [A, B, C], B goes in at index 1. Where is
                                                                // lazy, so each candidate is checked against Sources
                                                                // as it stands after earlier inserts, and a
                                                                // duplicate CaptureName is added only once.
                                                                foreach(ICaptureSource newSrc in newSources.Where(newSrc => !Sources.Any(currentSrc => currentSrc.CaptureName.Equals(newSrc.CaptureName))))
                                                                {
                                                                    index = newSources.IndexOf(newSrc);
                                                                    Sources.Insert(index, newSrc);
                                                                }

                                                                // Raised on every merge, even when nothing changed.
                                                                SourcesChanged?.Invoke(this, null);

                                                                if (oldCount != Sources.Count)
                                                                {
                                                                    // The width covers one row, capped at the per-row
                                                                    // maximum of items. For example, if the maximum were
                                                                    // 4, 3 sources would give 3 item widths and 7
                                                                    // sources would give 4.
                                                                    int maxWidth = Sources.Count >= MaxCountOfItemsPerListBoxRow ? MaxCountOfItemsPerListBoxRow * ListBoxItem_Width_inc_Margin : Sources.Count * ListBoxItem_Width_inc_Margin;

                                                                    if (ListBoxWidth != maxWidth)
                                                                    {
                                                                        ListBoxWidth = maxWidth;
                                                                    }
                                                                }
  
                                                                // In the select-shared-content view, one source is
                                                                // shared automatically, and zero sources close the
                                                                // dialog.
                                                                if (m_isSelectSharedContentView)
                                                                {
                                                                    //Perform shortcut
                                                                    if(Sources.Count == 1)
                                                                    {   SelectedSource = Sources[0];

                                                                        // Execute starts the async share and returns at its
                                                                        // first await. A repeat is ignored while
                                                                        // m_startInProgress is set.
                                                                        if(EnterCommand.CanExecute(null))
                                                                        {
                                                                            EnterCommand.Execute(null);
                                                                            // Polling stops so the shortcut is not repeated. The
                                                                            // start closes the dialog itself when it finishes.
                                                                            StopScreenSharePolling();
                                                                        }
                                                                    }
                                                                    else if(Sources.Count == 0)
                                                                    {
                                                                        // With nothing left to choose, the dialog closes as
                                                                        // a cancel, so CloseDialog may send Cancel in a
                                                                        // meeting.
                                                                        CloseDialog(commResult: null);
                                                                    }
                                                                }
                                                            }
                                                        );
                }
            }
            else
            {
                // Without vCast support or with sharing disabled in settings, sources are not
                // refreshed.
                IsvCastEnabled = false;
            }

            //Meeting
            if (IsSharedInMeeting)
            {
                // Checked only when sharing into a meeting. A failed query closes the dialog with
                // the error.
                commResult = Device.Commands.GetScreenshareWindow(Device, ref isScreenshareWindowVisible);
                if (commResult != CommResults.NoError)
                {
                    m_logger.Error($"{locFunctionName}: Failed to get sceenshare window visibility state (Error: {Communicator.GetError(commResult)})");
                    Application.Current?.Dispatcher.Invoke(() => CloseDialog(commResult));
                    return;
                }

                // Generic meetings treat a hidden screenshare window as the end of the selection.
                // Other devices instead keep that window hidden while the dialog is open.
                if (Device.SupportsGenericMeetings)
                {
                    if (isScreenshareWindowVisible == false)
                    {   
                        Application.Current?.Dispatcher.Invoke(() => CloseDialog(commResult: null, executeScreenshare: false));       //Don't execute StartWebRTCScreenshareAction.Cancel to prevent no current screenshare check
                    }
                }
                else
                {
                    if (isScreenshareWindowVisible == true)
                    { //Close screenshare window
                        // On devices without generic meetings, a visible screenshare window is
                        // hidden on every poll. Only a failure to hide it closes the dialog.
                        commResult = Device.Commands.SetScreenshareWindow(Device, false);

                        if (commResult != CommResults.NoError)
                        {
                            m_logger.Error($"{locFunctionName}: Failed to close sceenshare window (Error: {Communicator.GetError(commResult)})");
                            Application.Current?.Dispatcher.Invoke(() => CloseDialog(commResult));
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Releases a window source's DWM thumbnail on the UI thread. From the merge, which already
        /// runs there, Invoke executes inline.
        /// </summary>
        private void CleanupThumbnail(WindowSource window)
        {
            string locFunctionName = $"{nameof(ShareContentViewModel)}.{nameof(CleanupThumbnail)}";

             Application.Current?.Dispatcher.Invoke(() =>
                                                    {
                                                            // ThumbID is reset to zero even when unregistering
                                                            // fails, so later calls for the same source do
                                                            // nothing.
                                                            if (window.ThumbID != IntPtr.Zero)
                                                            {
                                                                // The DWM result is compared with S_OK, and a
                                                                // failure is only logged.
                                                                int res = NativeMethods.DwmUnregisterThumbnail(window.ThumbID);
                                                                window.ThumbID = IntPtr.Zero;

                                                                if (res != NativeMethods.S_OK)
                                                                {
                                                                    LogHelper.OutputWin32Error(m_logger, $"{locFunctionName} ({window.Title}, Src: {window.Hwnd}): Failed to unregister thumbnail relationship", res);
                                                                }
                                                            }
                                                    }
                                                   );
        }
    }
}
