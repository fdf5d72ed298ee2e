/*
 * Watches one received video stream for lost packets and asks the sender for a key frame by RTCP
 * picture loss indication. It does so on any gap in RTP sequence numbers and whenever ten seconds
 * have passed since the last request. Packets are passed on to subscribers after the check. The
 * packet handler and a background thread share the time of the last request, and each
 * RequestKeyFrame call resets it, so an earlier request delays the next periodic one.
 */
using NLog;
using SIPSorcery.Net;
using System;
using System.Diagnostics;
using System.Threading;
using VideoStream = SIPSorcery.Net.VideoStream;

namespace dalviNo.Models.CameraBack
{
    internal class SinkStream
    {
        public event EventHandler<RTPPacket>? OnRtpPacketReceived;

        public VideoStream Stream { get; }

        public SinkStream(VideoStream videoStream)
        {
            Stream = videoStream;
            m_firstRTPPacket = true;
            m_stopwatchLastKeyFrameRequest = Stopwatch.StartNew();
            Stream.OnRtpPacketReceivedByIndex += (index, ipEndpoint, mediaType, rtpPkt) =>
            {
                string path = nameof(SinkStream) + "." + nameof(Stream.OnRtpPacketReceivedByIndex);
                // The first packet has no predecessor, so it is never treated as a loss.
                if (!m_firstRTPPacket)
                {
                    // The cast wraps the counter: after 65535 the expected number is 0, so normal
                    // rollover is not reported as a loss.
                    ushort expectedSequenceNumber = (ushort)(m_lastSequenceNumber + 1);
                    if (rtpPkt.Header.SequenceNumber != expectedSequenceNumber)
                    {
                        m_logger.Info($"{path}: Lost RTP packet, requesting key frame...");
                        RequestKeyFrame();
                    }
                }
                m_lastSequenceNumber = rtpPkt.Header.SequenceNumber;
                m_firstRTPPacket = false;
                OnRtpPacketReceived?.Invoke(this, rtpPkt);
            };

            const int keyFrameIntervalInMs = 10 * 1000;
            new Thread(() =>
            {
                // Runs until the stream closes, sleeping for what is left of the interval; e.g.
                // 3000 ms after a request it sleeps 7000 ms, then recomputes before requesting.
                while (!Stream.IsClosed)
                {
                    int keyFrameTimer;
                    lock (this)
                    {
                        keyFrameTimer = keyFrameIntervalInMs - (int)m_stopwatchLastKeyFrameRequest.ElapsedMilliseconds;
                    }
                    if (keyFrameTimer > 0)
                    {
                        Thread.Sleep(keyFrameTimer);
                        continue;
                    }
                    RequestKeyFrame();
                }
            }).Start();
        }

        public void RequestKeyFrame()
        {
            // Without an RTP channel or both tracks there is no SSRC pair to address, so nothing
            // is sent and the timer is not reset.
            if (!Stream.HasRtpChannel()) return;
            if (Stream.LocalTrack == null) return;
            if (Stream.RemoteTrack == null) return;
            uint ssrc = Stream.LocalTrack.Ssrc;
            uint mediaSsrc = Stream.RemoteTrack.Ssrc;
            RTCPFeedback kfPkt = new RTCPFeedback(ssrc, mediaSsrc, PSFBFeedbackTypesEnum.PLI);
            m_logger.Debug($"{nameof(SinkStream)}.{nameof(RequestKeyFrame)}: Requesting key frame on ssrc {mediaSsrc}");
            Stream.SendRtcpFeedback(kfPkt);
            lock (this)
            {
                m_stopwatchLastKeyFrameRequest = Stopwatch.StartNew();
            }
        }

        private ushort m_lastSequenceNumber;
        private bool m_firstRTPPacket;
        private Stopwatch m_stopwatchLastKeyFrameRequest;
        private static readonly Logger m_logger = LogManager.GetCurrentClassLogger();
    }
}
