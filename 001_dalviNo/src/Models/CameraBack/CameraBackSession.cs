/*
 * Runs a camera back session between a device and a WebRTC sink. The constructor starts creating
 * the sink asynchronously. Start awaits the sink, attaches the stream-change and connection-lost
 * handlers, and exchanges offer and answer with the device. It then routes the first audio stream,
 * Opus-decoded to 48 kHz stereo 16-bit PCM, into a virtual microphone. Each change in the sink's
 * announced streams reconciles webcam sessions and, while ShowRoomDisplay is true, HDMI renderers,
 * under a lock on the instance. Close tears everything down, collecting failures and rethrowing
 * the first one wrapped.
 */
using NLog;
using Prism.Events;
using Prism.Ioc;
using Prism.Unity;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using dalviNo.Events;
using dalviNo.Models.Communication;

namespace dalviNo.Models.CameraBack
{
    public class CameraBackSession
    {
        private static readonly Logger m_logger = LogManager.GetCurrentClassLogger();
        private readonly int m_maxVideoStreamCount;
        private readonly Device m_device;
        /// <summary>
        /// Keyed by announcement Id. Holds only sessions that reported IsConnected when they were
        /// created.
        /// </summary>
        private readonly Dictionary<string, WebcamSession> m_webcamSessions;
        /// <summary>
        /// HDMI renderers keyed by stream Id. Filled only by SyncRoomDisplayNoLock, which runs only
        /// while ShowRoomDisplay is true.
        /// </summary>
        private readonly Dictionary<string, StreamRendererAgent> m_streamRenderers;
        /// <summary>
        /// Started in the constructor. Start awaits it, so m_sink is set from that point on.
        /// </summary>
        private readonly Task<WebRTCSink> m_sinkTask;
        private readonly IEventAggregator m_eventAggregator;
        /// <summary>
        /// Assigned both by the constructor's continuation and by Start. Null until sink creation
        /// has completed.
        /// </summary>
        private WebRTCSink m_sink;
        private AudioSinkToMicrophone m_audioSinkToMicrophone;
        /// <summary>
        /// Set under the instance lock and never reset, so a second Start throws even if the first
        /// one failed.
        /// </summary>
        private bool started = false;
        private bool m_showRoomDisplay;

        public event EventHandler ConnectionLost;
        public event EventHandler WebcamConnected;
        /// <summary>
        /// Setting true syncs webcams and HDMI renderers at once; setting false closes every
        /// renderer. Either way a CameraBackEvent with ShowRoomDisplay or HideRoomDisplay is
        /// published, even when the value did not change.
        /// </summary>
        public bool ShowRoomDisplay
        {
            get => m_showRoomDisplay;
            set
            {
                m_showRoomDisplay = value;

                if (m_showRoomDisplay)
                {
                    SyncDevices();
                }
                else
                {
                    CloseRoomDisplays();
                }

                if (m_showRoomDisplay)
                    m_eventAggregator.GetEvent<CameraBackEvent>().Publish(CameraBackResult.ShowRoomDisplay);
                else 
                    m_eventAggregator.GetEvent<CameraBackEvent>().Publish(CameraBackResult.HideRoomDisplay);
            }
        }

        public bool IsClosed { get; set; }

        public CameraBackSession(Device device, int maxVideoStreamCount)
        {
            m_webcamSessions = new Dictionary<string, WebcamSession>();
            m_streamRenderers = new Dictionary<string, StreamRendererAgent>();
            // The aggregator comes from the Prism container of the running application. Outside a
            // PrismApplication it stays null.
            IContainerProvider container = (App.Current as PrismApplication)?.Container;
            m_eventAggregator = container?.Resolve(typeof(IEventAggregator)) as IEventAggregator;

            m_maxVideoStreamCount = maxVideoStreamCount;
            m_device = device;
            const string locFunctionName = nameof(CameraBackSession);
            m_logger.Info($"{locFunctionName}: Create WebRTC sink");
            m_sinkTask = WebRTCSink.Create(m_maxVideoStreamCount, 1);
            // Stores the sink as soon as it exists, so members other than Start can reach it
            // before Start has awaited the task.
            m_sinkTask.ContinueWith(t =>
            {
                m_sink = t.Result;
                m_logger.Info($"{locFunctionName}: WebRTC sink created");
            });
        }

        /// <summary>
        /// Polls every 100 ms until the sink announces any stream or the timeout runs out, then
        /// reports whether any announced stream is a webcam. For example, the default 1500 ms
        /// allows at most 15 sleeps. A timeout under 100 allows none, so there is a single check.
        /// </summary>
        public bool IsWebcamAvailable(int timeout = 1500)
        {
            int sleepTimeMs = 100;
            int loopCounterMaxVal = timeout / sleepTimeMs;
            int loopCounter = 0;

            while (m_sink.AvailableStreams.Count == 0)
            {
                if(loopCounter >= loopCounterMaxVal)
                    break;

                Thread.Sleep(sleepTimeMs);
                loopCounter++;
            }

            var announcements = m_sink.AvailableStreams.FindAll(announcement => announcement.SourceType == StreamAnnouncement.StreamSourceType.WEBCAM);
            
            return announcements.Count > 0;
        }

        /// <summary>
        /// Reconciles webcam sessions with the sink's WEBCAM announcements: sessions whose Id is
        /// gone are closed, sessions whose label changed are closed and recreated, and new Ids get
        /// a session. The caller must hold the instance lock.
        /// </summary>
        private void SyncWebcamsNoLock()
        {
            var locFunctionName = "CameraBackSession.SyncWebcamsNoLock";
            var newAnnouncements = m_sink.AvailableStreams.FindAll(announcement => announcement.SourceType == StreamAnnouncement.StreamSourceType.WEBCAM);

            List<WebcamSession> removedSessions = new List<WebcamSession>();
            List<StreamAnnouncement> newStreams = new List<StreamAnnouncement>();

            foreach(var sessionEntry in m_webcamSessions)
            {
                var newStream = newAnnouncements.Find(announcement => announcement.Id == sessionEntry.Key);
                if(newStream == null)
                {
                    removedSessions.Add(sessionEntry.Value);
                    continue;
                }

                // A different label on the same Id counts as a different device, so the old
                // session is queued for removal and the announcement for recreation.
                if(!sessionEntry.Value.Announcement.Label.Equals(newStream.Label))
                {
                    m_logger.Debug($"{locFunctionName}: {sessionEntry.Value.Announcement.Label} -> {newStream.Label}");
                    removedSessions.Add(sessionEntry.Value);
                    newStreams.Add(newStream);
                }
            }

            // Removals are applied only after this loop, so an Id queued above for a label change
            // is still a key here and is not queued a second time.
            foreach(var newAnnouncement in newAnnouncements)
            {
                if (!m_webcamSessions.ContainsKey(newAnnouncement.Id))
                    newStreams.Add(newAnnouncement);
            }

            // Removal happens after enumeration so that m_webcamSessions is not modified while it
            // is being iterated.
            removedSessions.ForEach(webcamSession => {
                webcamSession.Close();
                m_webcamSessions.Remove(webcamSession.Announcement.Id);
                });

            newStreams.ForEach(announcement => {
                var webcamSession = new WebcamSession(m_sink, announcement);
                // A session that failed to connect is closed and left out of the dictionary, so
                // its Id counts as new and is retried on the next sync.
                if (webcamSession.IsConnected)
                {
                    WebcamConnected?.Invoke(this, new EventArgs());
                    m_webcamSessions.Add(announcement.Id, webcamSession);
                }
                else
                {
                    webcamSession.Close();
                }
            });
        }

        /// <summary>
        /// Same reconciliation for HDMI announcements, but without the label check. Renderers whose
        /// Id disappeared are dropped, and each new Id gets a StreamRendererAgent whose Closed
        /// event turns the room display off. The caller must hold the instance lock.
        /// </summary>
        private void SyncRoomDisplayNoLock()
        {
            var newAnnouncements = m_sink.AvailableStreams.FindAll(announcement => announcement.SourceType == StreamAnnouncement.StreamSourceType.HDMI);

            List<StreamRendererAgent> removedRenderers = new List<StreamRendererAgent>();
            List<StreamAnnouncement> newStreams = new List<StreamAnnouncement>();

            foreach (var streamId in m_streamRenderers.Keys)
            {
                var isStillAnnounced = newAnnouncements.Any(announcement => announcement.Id == streamId);
                if (isStillAnnounced == false)
                {
                    removedRenderers.Add(m_streamRenderers[streamId]);
                }
            }

            foreach (var newAnnouncement in newAnnouncements)
            {
                if (!m_streamRenderers.ContainsKey(newAnnouncement.Id))
                    newStreams.Add(newAnnouncement);
            }

            removedRenderers.ForEach(streamSession => {
                // The renderer is closed asynchronously on the UI dispatcher, while its entry is
                // removed at once. With no Application, the close is skipped.
                Application.Current?.Dispatcher.BeginInvoke(new Action(() =>
                {
                    streamSession.Close();
                }));
                
                m_streamRenderers.Remove(streamSession.StreamId);
            });

            newStreams.ForEach(announcement => {
                var streamRenderer = new StreamRendererAgent(m_sink, announcement.Id);
                streamRenderer.Closed += StreamRenderer_Closed;
                m_streamRenderers.Add(announcement.Id, streamRenderer);
            });
        }

        /// <summary>
        /// Takes the instance lock once for both syncs. It is called from the ShowRoomDisplay
        /// setter and from the sink's OnAvailableStreamsChanged.
        /// </summary>
        private void SyncDevices()
        {
            lock (this)
            {
                SyncWebcamsNoLock();
                if (ShowRoomDisplay)
                {
                    SyncRoomDisplayNoLock();
                }
            }
        }

        private void StreamRenderer_Closed(object sender, EventArgs e)
        {
            // One renderer closing turns the whole room display off, which closes the remaining
            // renderers and publishes HideRoomDisplay.
            ShowRoomDisplay = false;
        }

        private void CloseRoomDisplays()
        {
            var locFunctionName = "CameraBackSession.CloseRoomDisplays";
            lock (this)
            {
                foreach (var streamRenderer in m_streamRenderers.Values)
                {
                    try
                    {
                        // Unsubscribing before Close keeps any Closed event raised during this
                        // teardown from reaching StreamRenderer_Closed.
                        streamRenderer.Closed -= StreamRenderer_Closed;
                        streamRenderer.Close();
                    }
                    catch (Exception e)
                    {
                        m_logger.Error(e, locFunctionName + ": Failed to close room display '" + streamRenderer.StreamId + "'");
                    }
                }

                // The dictionary is cleared even when some closes failed, since failures here are
                // only logged.
                m_streamRenderers.Clear();
            }
        }

        public void RequestBitrate(uint bitsPerSecond)
        {
            m_sink.RequestBitrate(bitsPerSecond);
        }

        /// <summary>
        /// Stops the device side first and only logs a failure there. Every local close is then
        /// attempted even if an earlier one throws, and only the first collected exception becomes
        /// the inner exception.
        /// </summary>
        public void Close()
        {
            var locFunctionName = "CameraBackSession.Close";

            if (m_device != null)
            {
                var res = m_device.Commands.StopWebRTCSession(m_device);
                if (res != CommResults.OK)
                {
                    m_logger.Error(locFunctionName + ": Failed to stop camera back session (Error: " + Communicator.GetError(res) + ")");
                }
            }
            
            List<Exception> exceptions = new List<Exception>();

            lock (this)
            {
                foreach (var webcamSession in m_webcamSessions.Values)
                {
                    try
                    {
                        webcamSession.Close();
                    }
                    catch(Exception e)
                    {
                        exceptions.Add(e);
                    }
                }
                m_webcamSessions.Clear();

                // CloseRoomDisplays takes the same lock again, which C# lock allows on the same
                // thread. Its own failures are logged, not collected.
                CloseRoomDisplays();
            }

            try
            {
                m_sink?.Close();
            }
            catch (Exception e)
            {
                exceptions.Add(e);
            }

            try
            {
                m_audioSinkToMicrophone?.Close();
            }
            catch (Exception e)
            {
                exceptions.Add(e);
            }

            // IsClosed is set before any collected exception is rethrown.
            IsClosed = true;

            if (exceptions.Count > 0)
                throw new Exception("Exception during close", exceptions[0]);
        }

        /// <summary>
        /// Sends the offer and stream count as JSON, then polls the device in two stages: session
        /// creation, then the answer. Each stage retries only while the result is Err_Busy, waiting
        /// 100 ms between tries, for up to 100 tries (about 10 s). Any other non-OK result ends the
        /// loop and throws.
        /// </summary>
        public static async Task<string> CreateWebRTCSessionOnMelnotro(Device device, string offer, int videoStreamCount)
        {
            var reqAsJson = JsonSerializer.Serialize(new { offer = offer, videoStreamCount = videoStreamCount });
            
            var res = CommResults.Err_Busy;
            ulong sessionId = 0;
            for (int waitForSessionCreateCounter = 0; waitForSessionCreateCounter < 100 && res == CommResults.Err_Busy; ++waitForSessionCreateCounter)
            {
                res = device.Commands.CreateWebRTCSession(device, reqAsJson, out sessionId);
                if (res != CommResults.OK)
                {
                    await Task.Delay(100);
                }
            }

            if (res != CommResults.OK)
            {
                throw new Exception($"Failed to create WebRTC session (Error: {res})");
            }

            m_logger.Debug($"{nameof(CameraBackSession)}.{nameof(CreateWebRTCSessionOnMelnotro)}: WebRTC session ID = {sessionId}");

            string answer = string.Empty;
            res = CommResults.Err_Busy;
            for (int waitForAnswerCounter = 0; waitForAnswerCounter < 100 && res == CommResults.Err_Busy; ++waitForAnswerCounter)
            {
                res = device.Commands.GetWebRTCAnswer(device, sessionId, out answer);
                if (res != CommResults.OK)
                {
                    await Task.Delay(100);
                }
            }

            if (res != CommResults.OK)
            {
                throw new Exception($"Failed to get WebRTC answer (Error: {res})");
            }

            return answer;
        }

        /// <summary>
        /// Callable once. Sink events are wired up before negotiation, and a failure after that
        /// point closes the sink and throws a wrapping exception.
        /// </summary>
        public async Task Start()
        {
            lock (this)
            {
                if (started) throw new Exception("Session already started");
                started = true;
            }

            var locFunctionName = "CameraBackSession.CreateWebRTCSessionOnMelnotro";

            // The constructor's continuation may already have set m_sink, but awaiting the task
            // guarantees it is set here.
            m_sink = await m_sinkTask;

            // Handlers are attached before negotiating, so streams announced during negotiation
            // already trigger a sync.
            m_sink.OnAvailableStreamsChanged += (object sender, EventArgs arg) => {
                SyncDevices();
            };
            m_sink.ConnectionLost += OnConnectionLost;

            try
            {
                m_logger.Info($"{locFunctionName}: Create WebRTC session on Melnotro with offer{Environment.NewLine}{m_sink.Offer}");

                // The device returns its answer as a string, which is parsed as SDP and given back
                // to the sink to complete the offer/answer exchange.
                var answer = SIPSorcery.Net.SDP.ParseSDPDescription(
                    await CreateWebRTCSessionOnMelnotro(m_device, m_sink.Offer.ToString(), m_sink.VideoStreams.Count));

                m_logger.Info($"{locFunctionName}: Got WebRTC answer from Melnotro{Environment.NewLine}{answer}");

                m_sink.ProvideAnswer(answer);

                var pcmFormat = new RoomAudioPipe.DataFormat()
                {
                    BytesPerContainer = 2,
                    BitsPerSample = 16,
                    ChannelConfig = 3, /* KSAUDIO_SPEAKER_STEREO = 3 */
                    NumChannels = 2,
                    SamplingRate = 48000,
                };

                // The decoder is built from the pipe's rate and channel count, so decoded PCM
                // matches the format the virtual microphone was created with.
                var decoder = new OpusDotNet.OpusDecoder((int)pcmFormat.SamplingRate, (int)pcmFormat.NumChannels);

                m_logger.Info(locFunctionName + ": Create virtual microphone");
                // The 'AudioDriverMissing' exception is caught below and becomes the inner
                // exception of 'Failed to create camera back session'.
                if (!AudioSinkToMicrophone.IsDriverInstalled())
                {
                    m_sink.Close();
                    throw new Exception("AudioDriverMissing");
                }

                m_audioSinkToMicrophone = AudioSinkToMicrophone.Create(pcmFormat);

                // Only the first audio stream is routed to the microphone.
                if (m_sink.AudioStreams.Count > 0)
                {
                    var audioStream = m_sink.AudioStreams[0];

                    // One buffer of SamplingRate * NumChannels = 96000 bytes is reused for every
                    // packet. AddSamples copies out the decoded part before the next packet
                    // overwrites it.
                    var pcmBytes = new byte[pcmFormat.SamplingRate * pcmFormat.NumChannels];
                    audioStream.OnRtpPacketReceivedByIndex += (idx, ipEndpoint, mediaType, rtpPacket) =>
                    {
                        var opusPayload = rtpPacket.Payload;
                        // Packets that arrive while the microphone is not recording are dropped
                        // without being decoded.
                        if (m_audioSinkToMicrophone.IsRecording)
                        {
                            var decodedBytes = decoder.Decode(opusPayload, opusPayload.Length, pcmBytes, pcmBytes.Length);
                            m_audioSinkToMicrophone.AddSamples(pcmBytes, 0, decodedBytes);
                        }
                    };
                }
            }
            catch (Exception e)
            {
                m_sink.Close();

                throw new Exception("Failed to create camera back session", e);
            }
        }

        private void OnConnectionLost(object sender, EventArgs e)
        {
            // The handler detaches itself before forwarding, so the session raises ConnectionLost
            // at most once for this subscription.
            m_sink.ConnectionLost -= OnConnectionLost;

            ConnectionLost?.Invoke(sender, e);
        }
    }
}
