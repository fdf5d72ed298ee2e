/*
 * Sets up a receive-only WebRTC peer connection with a control data channel, a fixed number of
 * H264 video slots and Opus audio tracks, and produces the local SDP offer; the caller reads
 * Offer, obtains an answer elsewhere and passes it to ProvideAnswer. The remote side announces its
 * available streams as JSON on the control channel, which updates AvailableStreams and raises
 * OnAvailableStreamsChanged. Consumers claim a slot with RequestStream: RequestedStreams[i]
 * describes what VideoStreams[i] should carry, and every change resends the whole list. Bitrate
 * limits go out as REMB feedback and are replayed when the connection becomes connected.
 */
using NLog;
using SIPSorcery.Net;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using dalviNo.Properties;

namespace dalviNo.Models.CameraBack
{
    internal class WebRTCSink
    {
        public event EventHandler? OnAvailableStreamsChanged;

        public event EventHandler? ConnectionLost;

        /// <summary>
        /// Parallel to VideoStreams, with a null entry marking a free slot; RequestStream and
        /// SinkStreamClient.Close change it while holding this sink's lock.
        /// </summary>
        public List<TrackInfo> RequestedStreams { get; set; }

        public List<SinkStream> VideoStreams { get; }

        public List<AudioStream> AudioStreams => m_pc.AudioStreamList;

        public SDP Offer => m_pc.localDescription.sdp;

        public List<StreamAnnouncement> AvailableStreams
        {
            get
            {
                // Returns a copy so callers can enumerate while a new announcement replaces the
                // list.
                lock (this)
                {
                    return m_currentAvailableStreams.ToList();
                }
            }
        }

        private WebRTCSink(RTCPeerConnection pc, RTCDataChannel controlDataChannel, List<SinkStream> streams)
        {
            m_pc = pc;
            m_controlDataChannel = controlDataChannel;
            VideoStreams = streams;
            pc.onconnectionstatechange += (state) =>
            {
                m_logger.Info($"{nameof(WebRTCSink)}.{nameof(pc.onconnectionstatechange)}: Connection state change -> {state}");
                switch (state)
                {
                    case RTCPeerConnectionState.disconnected:
                    case RTCPeerConnectionState.failed:
                        // Raised only once per sink: the flag is never cleared, not even on a
                        // later connected state.
                        if (!m_connectionLost)
                        {
                            ConnectionLost?.Invoke(this, new EventArgs());
                        }
                        m_connectionLost = true;
                        break;
                    case RTCPeerConnectionState.connected:
                        // Replays the last requested bitrate, since RequestBitrate only sends
                        // while connected.
                        if (requestedBitrate != null)
                        {
                            RequestBitrate((uint)requestedBitrate);
                        }
                        break;
                }
            };

            m_currentAvailableStreams = new List<StreamAnnouncement>();

            RequestedStreams = new List<TrackInfo>();
            // Starts with one null entry per video slot, so every slot is free.
            for (Int32 i = 0; i < streams.Count; i++)
            {
                RequestedStreams.Add(null);
            }
            controlDataChannel.onopen += () =>
            {
                m_logger.Info("WebRTCSink: Info channel opened");
            };
            controlDataChannel.onmessage += (dc, protocol, messageAsByteArray) =>
            {
                string PATH = nameof(WebRTCSink) + "." + nameof(dc.onmessage);
                try
                {
                    string jsonMessage = Encoding.UTF8.GetString(messageAsByteArray, 0, messageAsByteArray.Length);
                    if (LoggingSettings.Default.LogCameraBackWebRTCSinkInfoMessages)
                    {
                        m_logger.Info(PATH + Environment.NewLine + jsonMessage);
                    }
                    // A message that fails to parse is logged below and leaves the current list
                    // unchanged; a missing available list replaces it with an empty one.
                    StreamMessage? parsed = JsonSerializer.Deserialize<StreamMessage>(jsonMessage, Helper.CommonSerializerOptions.Default);
                    List<StreamAnnouncement> announcements = new List<StreamAnnouncement>();
                    if (parsed?.Available != null)
                    {
                        foreach (StreamItem item in parsed.Available)
                        {
                            // Any type other than hdmi is treated as a webcam.
                            StreamAnnouncement announcedStream = new StreamAnnouncement()
                            {
                                Id = item.Id,
                                Label = item.Label,
                                SourceType = item.Type == "hdmi" ? StreamAnnouncement.StreamSourceType.HDMI : StreamAnnouncement.StreamSourceType.WEBCAM,
                                IndexOfType = item.IndexOfType
                            };
                            // Add index to label of video stream
                            if (announcedStream.SourceType == StreamAnnouncement.StreamSourceType.WEBCAM)
                            {
                                string prefix;
                                // A webcam already known by id keeps its earlier prefix, the
                                // resource name plus a space and one digit, so its number stays
                                // stable across announcements.
                                StreamAnnouncement? oldAnnouncement = m_currentAvailableStreams.Find(x => x.Id == announcedStream.Id);
                                if (oldAnnouncement != null)
                                {
                                    prefix = oldAnnouncement.Label.Substring(0, Resources.common__titles__video_device_name.Length + 2);
                                    announcedStream.Label = prefix + " " + announcedStream.Label;
                                }
                                else
                                {
                                    // A new webcam takes the lowest number from 1 to 4 not used by
                                    // the current list or by entries already built from this
                                    // message; e.g. with 1 and 3 in use it gets 2. When all four
                                    // are taken the label is left unnumbered.
                                    for (Int32 i = 1; i < 5; i++)
                                    {
                                        prefix = $"{Resources.common__titles__video_device_name} {i}";
                                        if (announcements.Find(x => x.Label.StartsWith(prefix)) == null && m_currentAvailableStreams.Find(x => x.Label.StartsWith(prefix)) == null)
                                        {
                                            announcedStream.Label = $"{Resources.common__titles__video_device_name} {i} {announcedStream.Label}";
                                            break;
                                        }
                                    }
                                }
                            }
                            announcements.Add(announcedStream);
                        }
                    }
                    lock (this)
                    {
                        // The new list replaces the old one as a whole, so streams missing from
                        // the message disappear.
                        m_currentAvailableStreams = announcements;
                    }
                    OnAvailableStreamsChanged?.Invoke(this, new EventArgs());
                }
                catch (Exception ex)
                {
                    m_logger.Error(ex, PATH + ": Exception occurred");
                }
            };
        }

        public void SendMessageToControlChannel(object message)
        {
            string jsonMessage = JsonSerializer.Serialize(message);
            m_controlDataChannel.send(jsonMessage);
        }

        internal void SendStreamRequest()
        {
            StreamRequest request = new StreamRequest();
            // Sends one entry per slot in slot order, so position tells the remote side which
            // track to fill; free slots are sent with the id logo.
            foreach (TrackInfo requestedStream in RequestedStreams)
            {
                if (requestedStream != null)
                {
                    request.Tracks.Add(new TrackInfo()
                    {
                        Id = requestedStream.Id,
                        Constraints = requestedStream.Constraints
                    });
                }
                else
                {
                    request.Tracks.Add(new TrackInfo()
                    {
                        Id = "logo"
                    });
                }
            }
            SendMessageToControlChannel(request);
        }

        public SinkStream RequestStream(TrackInfo trackInfo)
        {
            SinkStream stream;
            lock (this)
            {
                // Takes the lowest free slot; its index selects the SinkStream the requested
                // stream will arrive on.
                int index = RequestedStreams.FindIndex(sr => sr == null);
                if (index < 0) throw new Exception("No free stream available");
                RequestedStreams[index] = trackInfo;
                stream = VideoStreams[index];
                // Sending inside the lock keeps the message in step with the list when claims and
                // releases overlap.
                SendStreamRequest();
            }
            return stream;
        }

        public void ProvideAnswer(SDP answer)
        {
            // Throws unless the answer is accepted as the remote description for the offer made in
            // Create.
            if (m_pc.setRemoteDescription(new RTCSessionDescriptionInit() { sdp = answer.ToString(), type = RTCSdpType.answer }) != SetDescriptionResultEnum.OK)
            {
                throw new Exception("Failed to set remote description");
            }
        }

        /// <summary>
        /// Approximates a bitrate by an 18 bit mantissa and an exponent for a REMB message.
        /// </summary>
        /// <param name="mantissaRet">The mantissa to encode but limited to an 18bit value.</param>
        /// <param name="exponentRet">6 bit exponent.</param>
        /// <remarks>
        /// The receiver can restore the approximated bitrate with:
        ///   bitrate = mantissa << exponent;
        /// </remarks>
        private static void BandwidthToMantissaAndExponent(uint bitsPerSecond, ref uint mantissaRet, ref uint exponentRet)
        {
            uint mantissa = bitsPerSecond;
            uint exponent = 0;
            const uint MaxMantissaValue = (1 << 18) - 1;
            // Halves until the value fits 18 bits, dropping low bits; e.g. 1,000,000 becomes
            // mantissa 250,000 with exponent 2, which restores exactly to 1,000,000.
            while (mantissa > MaxMantissaValue)
            {
                mantissa >>= 1;
                ++exponent;
            }
            mantissaRet = mantissa;
            exponentRet = exponent;
        }

        private void SendREMBFeedback(uint bitsPerSecond)
        {
            uint ssrc = m_pc.VideoLocalTrack.Ssrc;
            uint mediaSsrc = m_pc.VideoRemoteTrack.Ssrc;
            // Builds an application-layer feedback packet with room for the REMB fields, which are
            // then written into it in place.
            byte[] rembFbMessage = new RTCPFeedback(ssrc, 0, PSFBFeedbackTypesEnum.AFB) { SENDER_PAYLOAD_SIZE = 20 }.GetBytes();
            // Bytes 12 to 15 carry the REMB identifier.
            rembFbMessage[12] = (byte)'R';
            rembFbMessage[13] = (byte)'E';
            rembFbMessage[14] = (byte)'M';
            rembFbMessage[15] = (byte)'B';
            int numSSRCs = 1;
            UInt32 mantissa = 0, exponent = 0;
            BandwidthToMantissaAndExponent(bitsPerSecond, ref mantissa, ref exponent);
            // Packs the 6-bit exponent above the 18-bit mantissa into 24 bits, written big-endian
            // into bytes 17 to 19 after the SSRC count in byte 16.
            UInt32 mxe_mantissa = (exponent << 18) | mantissa;
            rembFbMessage[16] = ((byte)numSSRCs);
            rembFbMessage[17] = ((byte)(mxe_mantissa >> 16));
            rembFbMessage[18] = ((byte)(mxe_mantissa >> 8));
            rembFbMessage[19] = ((byte)mxe_mantissa);
            // The single SSRC being limited is the remote video track's, matching the count of
            // one.
            System.Buffers.Binary.BinaryPrimitives.WriteUInt32BigEndian(rembFbMessage.AsSpan(20, 4), mediaSsrc);

            m_pc.SendRtcpRaw(SDPMediaTypesEnum.video, rembFbMessage);
        }

        public void RequestBitrate(uint bitsPerSecond)
        {
            // Stored even when not connected so the connected-state handler can send it later.
            requestedBitrate = bitsPerSecond;
            if (m_pc.connectionState == RTCPeerConnectionState.connected)
            {
                SendREMBFeedback((uint)requestedBitrate);
            }
        }

        public void Close()
        {
            // Tells the remote side over the control channel before the peer connection is closed.
            SendMessageToControlChannel(new { type = "close" });
            m_pc.close();
        }

        static private List<SDPAudioVideoMediaFormat> CreateOfferFormatsForH264(Int32 payloadType)
        {
            // H264 at the 90 kHz RTP video clock, with packetization mode 1 announced in the
            // format parameters.
            return new List<SDPAudioVideoMediaFormat>(1) {
                new SDPAudioVideoMediaFormat(SDPMediaTypesEnum.video, payloadType, "H264", 90000, 1, "level-asymmetry-allowed=1;packetization-mode=1;profile-level-id=42e01f")
            };
        }

        static private List<SDPAudioVideoMediaFormat> CreateOfferFormatsForAudio(Int32 payloadType)
        {
            // Opus at 48 kHz with two channels, as SDP describes it.
            return new List<SDPAudioVideoMediaFormat>(1) {
                new SDPAudioVideoMediaFormat(SDPMediaTypesEnum.audio, payloadType, "OPUS", 48000, 2, null)
            };
        }

        public static async Task<WebRTCSink> Create(Int32 videoStreamCount, Int32 audioStreamCount)
        {
            RTCPeerConnection pc = new RTCPeerConnection(null);

            // The data channel is created before the offer so the offer includes it.
            RTCDataChannel controlDataChannel = await pc.createDataChannel("control", null);

            List<SinkStream> sinkStreams = new List<SinkStream>();
            // Payload types start at 96 and count up across video then audio; e.g. two video and
            // one audio track get 96, 97 and 98.
            Int32 nextPayloadType = 96;
            for (Int32 i = 0; i < videoStreamCount; i++)
            {
                MediaStreamTrack videoTrack = new MediaStreamTrack(SDPMediaTypesEnum.video, false, CreateOfferFormatsForH264(nextPayloadType), MediaStreamStatusEnum.RecvOnly);
                pc.addTrack(videoTrack);

                // Finds the VideoStream the connection created for this exact track and wraps it,
                // so slot i matches the i-th added video track.
                SinkStream streamClient = new SinkStream(pc.VideoStreamList.Find(videoStream => videoStream.LocalTrack == videoTrack));
                sinkStreams.Add(streamClient);

                nextPayloadType++;
            }
            for (Int32 i = 0; i < audioStreamCount; i++)
            {
                MediaStreamTrack audioTrack = new MediaStreamTrack(SDPMediaTypesEnum.audio, false, CreateOfferFormatsForAudio(nextPayloadType), MediaStreamStatusEnum.RecvOnly);
                pc.addTrack(audioTrack);

                nextPayloadType++;
            }

            // All tracks are added before the offer is created, so each of them is part of it.
            RTCSessionDescriptionInit offer = pc.createOffer(null);
            await pc.setLocalDescription(offer);

            return new WebRTCSink(pc, controlDataChannel, sinkStreams);
        }

        private readonly RTCPeerConnection m_pc;

        private readonly RTCDataChannel m_controlDataChannel;

        /// <summary>
        /// Replaced as a whole on each announcement.
        /// </summary>
        private List<StreamAnnouncement> m_currentAvailableStreams;

        /// <summary>
        /// Last bitrate asked for, or null if none yet.
        /// </summary>
        uint? requestedBitrate = null;

        private static readonly Logger m_logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Set on the first disconnected or failed state; keeps ConnectionLost from firing again.
        /// </summary>
        private bool m_connectionLost;
    }
}
