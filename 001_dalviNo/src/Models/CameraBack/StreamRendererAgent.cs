/*
 * Shows one remote stream full-screen: it claims a video slot with room-display constraints, opens
 * a maximized renderer window on the UI thread, and feeds every received RTP payload into the
 * window's decoder. The window's Closed event is re-raised as the agent's own, and Close tears
 * down the window and frees the slot.
 */
using NLog;
using SIPSorcery.Net;
using System;
using System.Collections.Generic;
using System.Windows;
using dalviNo.Properties;
using dalviNo.Windows;

namespace dalviNo.Models.CameraBack
{
    internal class StreamRendererAgent
    {
        private readonly SinkStreamClient m_sinkStreamClient;

        private readonly StreamRenderer m_streamRenderer;

        public string StreamId { get; }

        public event EventHandler? Closed;

        public StreamRendererAgent(WebRTCSink sink, string streamId)
        {
            StreamId = streamId;

            try
            {
                TrackInfo trackInfo = new TrackInfo()
                {
                    Id = streamId,
                    Constraints = new Constraints()
                    {
                        Width = new Constraint() { Ideal = Settings.Default.CameraBackRoomDisplayWidth },
                        Height = new Constraint() { Ideal = Settings.Default.CameraBackRoomDisplayHeight },
                        FrameRate = new Constraint() { Ideal = Settings.Default.CameraBackRoomDisplayFramerate }
                    }
                };
                SinkStream sinkStream = sink.RequestStream(trackInfo);

                m_sinkStreamClient = new SinkStreamClient(sink, trackInfo, sinkStream);

                StreamRenderer? renderer = null;
                // Invoke runs synchronously, so renderer is set before the next line; the
                // immediate key-frame request lets decoding start without waiting for the periodic
                // one.
                Application.Current.Dispatcher.Invoke(() =>
                {
                    renderer = new StreamRenderer() { WindowState = System.Windows.WindowState.Maximized };
                    m_sinkStreamClient.OnRtpPacketReceived += (object? sender, RTPPacket packet) =>
                    {
                        renderer.Decoder.ParsePayload(packet.Payload);
                    };
                    m_sinkStreamClient.RequestKeyFrame();
                    renderer.Show();
                });
                if (renderer == null) throw new Exception("Failed to create renderer");
                renderer.Closed += StreamRenderer_Closed;
                m_streamRenderer = renderer;
            }
            catch (Exception e)
            {
                // If the slot was already claimed, releasing it keeps it from staying taken; when
                // RequestStream itself failed the client is still null and nothing is released.
                m_sinkStreamClient?.Close();
                throw new Exception("Failed to initialize", e);
            }
        }

        private void StreamRenderer_Closed(object? sender, EventArgs e)
        {
            Closed?.Invoke(sender, e);
        }

        public void Close()
        {
            List<Exception> exceptions = new List<Exception>();

            try
            {
                // Detaching first keeps a deliberate close from raising Closed to listeners.
                m_streamRenderer.Closed -= StreamRenderer_Closed;
                Application.Current?.Dispatcher.Invoke(() => m_streamRenderer.Close());
            }
            catch (Exception ex) { exceptions.Add(ex); }

            // Runs even if closing the window failed; only the first collected exception is passed
            // on as the inner exception.
            try { m_sinkStreamClient.Close(); } catch (Exception ex) { exceptions.Add(ex); }

            if (exceptions.Count > 0) throw new Exception("Failed to close stream renderer", exceptions[0]);
        }

        private static readonly Logger m_logger = LogManager.GetCurrentClassLogger();
    }

}
