/*
 * Gives one consumer a handle on a shared video slot: it re-raises the slot's RTP packets as its
 * own event, forwards key-frame requests, and on Close stops forwarding and hands the slot back to
 * the sink.
 */
using SIPSorcery.Net;
using System;

namespace dalviNo.Models.CameraBack
{
    internal class SinkStreamClient
    {
        private readonly WebRTCSink m_sink;

        private readonly TrackInfo m_trackInfo;

        private readonly SinkStream m_sinkStream;

        public event EventHandler<RTPPacket>? OnRtpPacketReceived;

        public SinkStreamClient(WebRTCSink sink, TrackInfo trackInfo, SinkStream sinkStream)
        {
            m_sink = sink;
            m_trackInfo = trackInfo;
            m_sinkStream = sinkStream;
            m_sinkStream.OnRtpPacketReceived += SinkStream_OnRtpPacketReceived;
        }

        private void SinkStream_OnRtpPacketReceived(object? sender, RTPPacket e)
        {
            OnRtpPacketReceived?.Invoke(this, e);
        }

        public void RequestKeyFrame()
        {
            m_sinkStream.RequestKeyFrame();
        }

        public void Close()
        {
            m_sinkStream.OnRtpPacketReceived -= SinkStream_OnRtpPacketReceived;
            lock (m_sink)
            {
                // Reference comparison clears only this exact TrackInfo, freeing its slot for
                // RequestStream; resending under the lock RequestStream also takes tells the
                // remote side the slot is free.
                m_sink.RequestedStreams = m_sink.RequestedStreams.ConvertAll(r => r != m_trackInfo ? r : null);
                m_sink.SendStreamRequest();
            }
        }
    }
}
