/*
 * Manages one camera-back session at a time and reports how it goes to the rest of the app through
 * Prism events. CreateSession closes any earlier session, starts an ETW trace listener and builds
 * the session; StartSession must follow it, and then arms a 250 ms watchdog timer that waits for
 * the webcam to connect. A webcam connection, a lost connection or a timeout each end in a
 * published CameraBackEvent, and all but the webcam connection also close the session. The ETW
 * listener runs on its own thread and writes the trace events to NLog for as long as a session
 * stays open.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using Vanara.PInvoke;
using static Vanara.PInvoke.AdvApi32;
using dalviNo.Common.Threading;
using dalviNo.Events;
using dalviNo.Interfaces;
using dalviNo.Models;
using dalviNo.Models.CameraBack;
using dalviNo.Models.ETWMonitor;
using Prism.Events;
using Prism.Mvvm;
using NLog;

namespace dalviNo.Services {
    public class CameraBackService : BindableBase, ICameraBackService {
        private static readonly Logger m_logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Bindable flag; SetProperty raises PropertyChanged only when the value actually changes.
        /// It is set true after the session starts and false whenever StopSession runs.
        /// </summary>
        public bool IsSessionActive {
            get => m_isSessionActive;
            set => SetProperty(ref m_isSessionActive, value);
        }

        public CameraBackService(IEventAggregator eventAggregator) {
            m_eventAggregator = eventAggregator;

            // Room-display toggles can arrive at any time; the handler ignores them while no
            // session exists.
            m_eventAggregator.GetEvent<ToggleRoomDisplayEvent>().Subscribe(ToggleRoomDisplay);
        }

        ~CameraBackService() {
            m_eventAggregator.GetEvent<ToggleRoomDisplayEvent>().Unsubscribe(ToggleRoomDisplay);
        }

        public CameraBackResult CreateSession(Device device) {
            try {
                // Closing the previous session first keeps at most one session and one watchdog
                // timer alive.
                StopSession();
                StartEtwEvents();

                // One receive slot per stream the device may announce: the webcams (WebRTCSink
                // numbers them 1 to 4) and the room display of each output (HDMI1, HDMI2). Slots
                // left free get the device's logo; a stream without a free slot could not be shown.
                m_session = new CameraBackSession(device, 4 + 2);
                return CameraBackResult.Success;
            } catch (Exception e) {
                m_logger.Error(e, "CameraBackService.CreateSession: Failed");
                StopSession();
                return CameraBackResult.Failed;
            }
        }

        /// <summary>
        /// Returns Success when a webcam is already available and NoCameraConnected otherwise. In
        /// that case the watchdog keeps running, and the outcome arrives later as a CameraConnected
        /// or ConnectionTimedOut event.
        /// </summary>
        public async Task<CameraBackResult> StartSession() {
            if(m_session == null) {
                return CameraBackResult.SessionNotCreated;
            }
            string locFunctionName = "CameraBackService.StartSession";

            try {
                // Handlers and the timer are attached before awaiting Start, so the timeout also
                // counts the time Start itself takes.
                m_session.ConnectionLost += OnConnectionLost;
                m_timerElapsedCount = 0;
                m_cameraConnectedTimer = new SynchronousTimer(OnTimerElapsed, TimeSpan.FromMilliseconds(250));
                m_session.WebcamConnected += OnWebcamConnected;
                m_cameraConnectedTimer.Start();

                await m_session.Start();

                IsSessionActive = true;
                m_session.RequestBitrate(Properties.Settings.Default.CameraBackBitrate);

                m_logger.Info($"{locFunctionName}: Started");

                bool cameraConnected = m_session.IsWebcamAvailable();

                return cameraConnected ? CameraBackResult.Success : CameraBackResult.NoCameraConnected;
            } catch (Exception e) {
                m_logger.Error(e, $"{locFunctionName}: Failed to start camera back session");
                StopSession();

                // An audio-driver failure is recognised only by the text of the inner exception's
                // message; any other exception maps to Failed.
                bool isAudioDriverMissing = e.InnerException?.Message.Contains("AudioDriverMissing") == true;

                return isAudioDriverMissing ? CameraBackResult.AudioDriverMissing : CameraBackResult.Failed;
            }
        }

        /// <summary>
        /// Detaches the webcam handler and stops the watchdog, so a late webcam event cannot
        /// publish CameraConnected a second time.
        /// </summary>
        private void StopCameraConnectedTimer() {
            if (m_session != null) {
                m_session.WebcamConnected -= OnWebcamConnected;
            }
            if (m_cameraConnectedTimer != null) {
                m_cameraConnectedTimer.Stop();
                m_cameraConnectedTimer = null;
            }
        }

        public void StopSession() {
            if (m_session != null) {
                try {
                    // The finally block still clears the flag and the session when Close throws,
                    // but the exception itself propagates to the caller.
                    StopCameraConnectedTimer();
                    m_session.Close();
                    // Runs without being awaited. Because the listener stays alive for 2 s after
                    // Close, trace events raised while closing still reach the log.
                    _ = Task.Delay(2000).ContinueWith(_ => StopEtwEvents());
                    m_logger.Info("CameraBackService.StopSession: Stopped");
                }
                finally {
                    IsSessionActive = false;
                    m_session = null;
                }
            }
        }

        private void OnTimerElapsed() {
            // The setting is treated as milliseconds, to match the 250 ms tick. With a setting of
            // 10000, ticks 1 to 40 only raise the count to 40, and the 41st tick (about 10.25 s)
            // times out.
            if(m_timerElapsedCount < Properties.Settings.Default.CameraBackConnectionTimeout/250d) {
                ++m_timerElapsedCount;
                return;
            }

            m_logger.Warn("CameraBackService.OnTimerElapsed: Camera connection timed out");
            StopSession();
            m_eventAggregator.GetEvent<CameraBackEvent>().Publish(CameraBackResult.ConnectionTimedOut);
        }

        private void OnWebcamConnected(object sender, object args) {
            // The watchdog is stopped first so that it cannot time out a session whose webcam is
            // already connected.
            StopCameraConnectedTimer();

            m_logger.Info("CameraBackService.OnWebcamConnected: Camera successfully connected to Windows");
            m_eventAggregator.GetEvent<CameraBackEvent>().Publish(CameraBackResult.CameraConnected);
        }

        private void OnConnectionLost(object sender, EventArgs e) {
            // The handler is detached before StopSession, because StopSession nulls m_session and
            // does not detach this handler itself.
            m_session.ConnectionLost -= OnConnectionLost;

            m_logger.Warn("CameraBackService.OnConnectionLost: WebRTC connection disconnected (or never connected)");
            StopSession();

            m_eventAggregator.GetEvent<CameraBackEvent>().Publish(CameraBackResult.DisconnectedByError);
        }

        private void ToggleRoomDisplay() {
            if(m_session == null) {
                return;
            }

            m_session.ShowRoomDisplay = !m_session.ShowRoomDisplay;
        }

        #region ETW
        private void StartEtwEvents() {
            string locFunctionName = "CameraBackService.StartEtwEvents";
            if (m_etwListener != null) {
                StopEtwEvents();
            }

            try {
                // Control GUID of the trace provider to listen to.
                Guid controlGuid = new Guid(0x7873D489, 0x1A11, 0x4343, 0x84, 0xC2, 0x18, 0x82, 0x82, 0xF1, 0xF2, 0xCB);

                // The logging setting picks between verbose and information trace levels.
                TRACE_LEVEL level = Properties.LoggingSettings.Default.LogWVVirtualCameraSource ?
                    TRACE_LEVEL.TRACE_LEVEL_VERBOSE :
                    TRACE_LEVEL.TRACE_LEVEL_INFORMATION;

                m_etwListener = new EventRealtimeListener(controlGuid, "vSolution App Virtual Camera Source", level) {
                    Description = "vSolution App ETW Listener"
                };

                m_etwListener.RealtimeEvent += OnEtwListenerRealtimeEvent;

                // ProcessTraces blocks until the listener stops or fails. When it returns and a
                // session is still open, the listener is restarted. After StopSession, m_session
                // is null, so disposing the listener ends this thread without a restart.
                Thread thread = new Thread(() => {
                    try {
                        m_etwListener.ProcessTraces();
                    } catch(Exception e) {
                        m_logger.Error(e, $"{locFunctionName}: Failed to process ETW traces");
                    }

                    // If the session is still open restart the listener
                    if(m_session != null && !m_session.IsClosed) {
                        StartEtwEvents();
                    }
                });

                thread.Start();

                m_logger.Info($"{locFunctionName}: ETW Listener started");
            } catch (Exception e) {
                m_logger.Error(e, $"{locFunctionName}: Failed to start ETW listener");
            }
        }

        private void StopEtwEvents() {
            if (m_etwListener != null) {
                try {
#pragma warning disable CS8601 // Possible null reference assignment.
                    m_etwListener.RealtimeEvent -= OnEtwListenerRealtimeEvent;
#pragma warning restore CS8601 // Possible null reference assignment.
                    m_etwListener.Dispose();
                } catch {
                    // ignore
                }
                m_etwListener = null;
                m_logger.Info("CameraBackService.StopEtwEvents: ETW listener stopped");
            }
        }

        /// <summary>
        /// Prefixes each trace message with the emitting process's name and PID. When the process
        /// has already exited, only the PID is kept.
        /// </summary>
        private void OnEtwListenerRealtimeEvent(object? sender, EventRealtimeEventArgs e) {
            string locFunctionName = "CameraBackService.OnEtwListenerRealtimeEvent";

            Process? process = null;
            try {
                process = Process.GetProcessById((int)e.ProcessId);
            } catch(ArgumentException) {
                m_logger.Warn($"{locFunctionName}: No process with PID {e.ProcessId} is currently running");
            } catch(Exception ex) {
                m_logger.Error(ex, $"{locFunctionName}: Error retrieving process data");
            }

            string logStr = $"ETW ({(process != null ? process.ProcessName + ", " : string.Empty)}PID {e.ProcessId,5}): {e.Message}";
            // Fatal and error both map to NLog Error. Levels other than the five listed are
            // dropped.
            switch (e.Level) {
                case TRACE_LEVEL.TRACE_LEVEL_FATAL:
                case TRACE_LEVEL.TRACE_LEVEL_ERROR:
                m_logger.Error(logStr);
                    break;
                case TRACE_LEVEL.TRACE_LEVEL_WARNING:
                    m_logger.Warn(logStr);
                    break;
                case TRACE_LEVEL.TRACE_LEVEL_INFORMATION:
                    m_logger.Info(logStr);
                    break;
                case TRACE_LEVEL.TRACE_LEVEL_VERBOSE:
                    m_logger.Debug(logStr);
                    break;
            }
        }
        #endregion

        private readonly IEventAggregator m_eventAggregator;
        private CameraBackSession? m_session;
        /// <summary>
        /// Present only between StartSession and the first of webcam connection, timeout or
        /// StopSession.
        /// </summary>
        private SynchronousTimer? m_cameraConnectedTimer;
        /// <summary>
        /// Number of watchdog ticks since StartSession reset it to zero.
        /// </summary>
        private int m_timerElapsedCount;
        private EventRealtimeListener? m_etwListener;
        private bool m_isSessionActive;
    }
}
