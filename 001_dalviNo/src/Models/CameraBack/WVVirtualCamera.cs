/*
 * Bridges RTP video from a SinkStreamClient to a Media Foundation virtual camera over two named
 * pipes whose names carry an index taken from the camera name. Start hooks the client's RTP event,
 * starts the COM camera and launches a long-running loop that serves one-message requests on the
 * request pipe. A "Start" request launches a forwarding task that opens the NAL-unit pipe and
 * writes queued H.264 NAL units to it, and a "Stop" request cancels that task. The RTP handler and
 * the forwarding task share the NAL unit queue and the m_collectNalUnits flag, and Remove cancels
 * both loops before removing the camera.
 */
using DirectN;
using DirectN.Extensions.Com;
using NLog;
using SIPSorcery.Net;
using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using DraviZo;

namespace dalviNo.Models.CameraBack
{
    internal partial class WVVirtualCamera
    {
        #region Public
        public string Name { get; }
        #endregion

        #region Construction
        public WVVirtualCamera(string name, SinkStreamClient sinkStreamClient, IMFVirtualCamera camera)
        {
            Name = name;
            m_sinkStreamClient = sinkStreamClient;
            m_camera = new ComObject<IMFVirtualCamera>(camera, true);

            // The regex matches the first run of digits with word boundaries on both sides, so
            // "Camera 2" matches "2" but "Cam2" does not; without a match m_cameraIndex stays 0.
            var match = FirstNumberInString().Match(name);
            if (match.Success)
            {
                // On a failed parse, such as a digit run too large for an int, TryParse leaves
                // m_cameraIndex at 0.
                if (!int.TryParse(match.Value, out m_cameraIndex))
                {
                    m_logger.Warn("Failed to parse camera index from friendly name, will use default camera");
                }
                else
                {
                    // The name is taken as one-based and the index as zero-based, so "Camera 2"
                    // gives index 1 and the pipes "WVVirtualCameraPipe1_Request" and
                    // "WVVirtualCameraPipe1_NALUnits".
                    m_cameraIndex--;
                }
            }
        }
        #endregion

        #region Control
        public HRESULT Start()
        {
            // Payloads are assembled only while a forwarding session has set m_collectNalUnits, so
            // the queue does not fill while no pipe reader exists.
            m_sinkStreamClient.OnRtpPacketReceived += (object? sender, RTPPacket packet) =>
            {
                if (m_collectNalUnits)
                {
                    m_nalUnitQueue.Assemble(packet.Payload);
                }
            };

            m_receiveRequestsCts = new CancellationTokenSource();
            m_receiveRequestsTask = Task.Factory.StartNew(async () =>
            {
                string method_name = $"WVVirtualCamera.ReceiveRequests({Name})";
                m_logger.Info($"{method_name}: Waiting for request");

                var pipeSecurity = new PipeSecurity();
                // The pipe ACL grants the LocalService account full control, so a client running
                // under that account can open both pipes.
                pipeSecurity.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.LocalServiceSid, null), PipeAccessRights.FullControl, AccessControlType.Allow));

                var buffer = new byte[1024];
                int bytesRead = 0;
                while (!m_receiveRequestsCts.Token.IsCancellationRequested)
                {
                    try
                    {
                        // A fresh single-instance, message-mode pipe is created for each request
                        // and disposed at the end of the iteration, so each connection carries one
                        // request.
                        using var pipeServer = NamedPipeServerStreamAcl.Create($"WVVirtualCameraPipe{m_cameraIndex}_Request", PipeDirection.In, 1, PipeTransmissionMode.Message, PipeOptions.Asynchronous, 1024, 1024, pipeSecurity);
                        await pipeServer.WaitForConnectionAsync(m_receiveRequestsCts.Token);

                        var memoryStream = new MemoryStream();
                        // A message can be longer than the 1024-byte buffer, so reads are appended
                        // until IsMessageComplete reports the end of the message.
                        do
                        {
                            bytesRead = await pipeServer.ReadAsync(buffer, m_receiveRequestsCts.Token);
                            if (bytesRead > 0)
                            {
                                memoryStream.Write(buffer, 0, bytesRead);
                            }
                        } 
                        while (!pipeServer.IsMessageComplete);

                        string request = Encoding.UTF8.GetString(memoryStream.ToArray());
                        m_logger.Info($"{method_name}: Received '{request}' request");
                        // Only the exact UTF-8 texts "Start" and "Stop" have an effect; any other
                        // request is logged and ignored.
                        switch (request)
                        {
                            case "Start":
                                {
                                    // Each "Start" creates a new token source and replaces the
                                    // field, so a later "Stop" cancels only the most recent
                                    // forwarding task.
                                    m_forwardNalUnitsCts = new CancellationTokenSource();
                                    m_forwardNalUnitsTask = Task.Factory.StartNew(async () =>
                                    {
                                        string method_name = $"WVVirtualCamera.ForwardNalUnits({Name})";
                                        m_logger.Info($"{method_name}: Start forwarding NAL units");

                                        m_collectNalUnits = true;
                                        // A key frame is requested as collection begins, so a
                                        // parameter set and key frame should arrive soon after the
                                        // reader connects.
                                        m_sinkStreamClient.RequestKeyFrame();

                                        try
                                        {
                                            using var pipeServer = NamedPipeServerStreamAcl.Create($"WVVirtualCameraPipe{m_cameraIndex}_NALUnits", PipeDirection.InOut, 1, PipeTransmissionMode.Message, PipeOptions.Asynchronous, 65536, 65536, pipeSecurity);
                                            await pipeServer.WaitForConnectionAsync(m_forwardNalUnitsCts.Token);

                                            // NAL units are dropped until a parameter set has been
                                            // written; for a queue holding slice, slice, SPS, the
                                            // two slices are skipped, the SPS is written, and
                                            // every later unit passes.
                                            bool keyFrameDelivered = false;
                                            while (pipeServer.IsConnected && pipeServer.CanWrite && !m_forwardNalUnitsCts.Token.IsCancellationRequested)
                                            {
                                                // Dequeue returning null means the queue is empty,
                                                // and the loop then sleeps 1 ms before polling
                                                // again.
                                                var nalUnit = m_nalUnitQueue.Dequeue();
                                                if (nalUnit != null)
                                                {
                                                    if (keyFrameDelivered || nalUnit.Type == H264NalUnitType.ParameterSet)
                                                    {
                                                        var bytes = nalUnit.GetBytes();
                                                        try
                                                        {
                                                            await pipeServer.WriteAsync(bytes, m_forwardNalUnitsCts.Token);
                                                        }
                                                        catch (IOException)
                                                        {
                                                            m_logger.Info($"{method_name}: Write failed, assume virtual camera got closed");
                                                            break;
                                                        }
                                                        catch (Exception ex)
                                                        {
                                                            // Cancellation from "Stop" or Remove is an expected
                                                            // way to end the write, so only other errors are
                                                            // logged.
                                                            if (ex is not TaskCanceledException and not OperationCanceledException)
                                                            {
                                                                m_logger.Error(ex, $"{method_name}: Failed to send NAL unit");
                                                            }
                                                            break;
                                                        }

                                                        if (!keyFrameDelivered)
                                                        {
                                                            keyFrameDelivered = true;
                                                        }
                                                    }
                                                }
                                                else
                                                {
                                                    Thread.Sleep(1);
                                                }
                                            }

                                            pipeServer.Disconnect();
                                        }
                                        catch (Exception ex)
                                        {
                                            if (ex is not TaskCanceledException and not OperationCanceledException)
                                            {
                                                m_logger.Error(ex, $"{method_name}: Failed to forward NAL unit");
                                            }
                                        }

                                        // Collection stops first and the queue is then drained, so
                                        // the next session begins with an empty queue instead of
                                        // stale units.
                                        m_collectNalUnits = false;
                                        while (m_nalUnitQueue.Dequeue() != null) { }
                                        m_logger.Info($"{method_name}: Forwarding NAL units stopped");
                                    }, m_forwardNalUnitsCts.Token, TaskCreationOptions.LongRunning, TaskScheduler.Default);
                                }
                                break;
                            case "Stop":
                                // The null-conditional call makes "Stop" a no-op when no
                                // forwarding session has been started.
                                m_forwardNalUnitsCts?.Cancel();
                                break;
                        }
                    }
                    catch (Exception ex)
                    {
                        // Cancellation exceptions are expected when Remove cancels the token
                        // during a wait or read; the loop then exits at its token check.
                        if (ex is not TaskCanceledException and not OperationCanceledException)
                        {
                            m_logger.Error(ex, $"{method_name}: Failed to wait for request");
                        }
                    }
                }

                m_logger.Info($"{method_name}: Waiting for requests stopped");
            }, m_receiveRequestsCts.Token, TaskCreationOptions.LongRunning, TaskScheduler.Default);

            // The pipe loop runs independently of this call, and the HRESULT from the COM Start is
            // returned to the caller unchanged.
            return m_camera.Object.Start(null);
        }

        /// <summary>
        /// Forwarding is cancelled before the request loop, and the camera is removed and disposed
        /// last; a second call skips the COM removal because IsDisposed is then true, and any
        /// exception is logged instead of thrown.
        /// </summary>
        public void Remove()
        {
            string method_name = "WVVirtualCamera.Remove";
            try
            {
                m_forwardNalUnitsCts?.Cancel();
                m_receiveRequestsCts?.Cancel();
                if (m_camera is not null && !m_camera.IsDisposed)
                {
                    m_camera.Object.Remove();
                    m_camera.Dispose();
                    m_logger.Info($"{method_name}: Virtual camera '{Name}' removed");
                }
            }
            catch (Exception ex)
            {
                m_logger.Error(ex, $"{method_name}: Failed to stop and remove virtual camera '{Name}'");
            }
        }
        #endregion

        #region Privates
        private readonly SinkStreamClient m_sinkStreamClient;
        private readonly ComObject<IMFVirtualCamera> m_camera;
        /// <summary>
        /// Filled by the RTP event handler and emptied by the forwarding task, which run on
        /// different threads.
        /// </summary>
        private readonly H264NalUnitQueue m_nalUnitQueue = new();
        /// <summary>
        /// Zero-based index embedded in both pipe names.
        /// </summary>
        private readonly int m_cameraIndex;
        private Task? m_receiveRequestsTask;
        private Task? m_forwardNalUnitsTask;
        private CancellationTokenSource? m_receiveRequestsCts;
        private CancellationTokenSource? m_forwardNalUnitsCts;
        /// <summary>
        /// Set true by the forwarding task and read by the RTP handler to decide whether payloads
        /// are queued.
        /// </summary>
        private bool m_collectNalUnits;

        private static readonly Logger m_logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Source-generated regex used by the constructor to find the first standalone number in
        /// the camera name.
        /// </summary>
        [GeneratedRegex(@"\b[0-9]+\b")]
        private static partial Regex FirstNumberInString();
        #endregion
    }
}
