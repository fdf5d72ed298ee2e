/*
 * Publishes one announced webcam stream as a Windows virtual camera: it claims a video slot with
 * camera constraints, creates a Media Foundation software camera named after the announcement
 * label, and starts it through WVVirtualCamera with the slot's client. If creation or start fails
 * the error is logged and the constructor returns normally, leaving IsConnected false while the
 * slot stays claimed until Close.
 */
using DirectN;
using DirectN.Extensions.Utilities;
using NLog;
using System;
using System.ComponentModel;
using dalviNo.Properties;

namespace dalviNo.Models.CameraBack
{
    internal class WebcamSession
    {
        private readonly WebRTCSink m_sink;

        private readonly WVVirtualCamera? m_virtualCamera;
        private SinkStreamClient? m_sinkStreamClient;

        public StreamAnnouncement Announcement { get; }

        public bool IsConnected => m_virtualCamera != null;

        public WebcamSession(WebRTCSink sink, StreamAnnouncement announcement)
        {
            string path = nameof(WebcamSession);
            m_sink = sink;
            Announcement = announcement;

            TrackInfo trackInfo = new TrackInfo()
            {
                Id = Announcement.Id,
                Constraints = new Constraints()
                {
                    Width = new Constraint() { Ideal = Settings.Default.CameraBackCameraWidth },
                    Height = new Constraint() { Ideal = Settings.Default.CameraBackCameraHeight },
                    FrameRate = new Constraint() { Ideal = Settings.Default.CameraBackCameraFramerate }
                }
            };
            SinkStream sinkStream = m_sink.RequestStream(trackInfo);
            m_sinkStreamClient = new SinkStreamClient(m_sink, trackInfo, sinkStream);

            HRESULT hr;
            using Pwstr friendlyName = new(Announcement.Label), sourceId = new("{C3C8B8B6-BC1C-4706-9213-40118500CA49}");
            // The camera is created with session lifetime and for the current user only.
            hr = Functions.MFCreateVirtualCamera(
                 MFVirtualCameraType.MFVirtualCameraType_SoftwareCameraSource,
                 MFVirtualCameraLifetime.MFVirtualCameraLifetime_Session,
                 MFVirtualCameraAccess.MFVirtualCameraAccess_CurrentUser,
                 friendlyName,
                 sourceId,
                 0, 0, out IMFVirtualCamera pVirtualCamera);
            if (hr.IsError)
            {
                m_logger.Error($"{path}: Failed to create virtual camera{Environment.NewLine}Error {hr} {hr.Value} {new Win32Exception(hr.Value).Message}");
                return;
            }

            WVVirtualCamera virtualCamera = new WVVirtualCamera(Announcement.Label, m_sinkStreamClient, pVirtualCamera);
            hr = virtualCamera.Start();
            if (hr.IsError)
            {
                // A created but unstarted camera is removed before returning so it is not left
                // behind.
                virtualCamera.Remove();
                m_logger.Error($"{path}: Failed to start virtual camera '{virtualCamera.Name}'{Environment.NewLine}Error {hr} {hr.Value} {new Win32Exception(hr.Value).Message}");
                return;
            }
            m_virtualCamera = virtualCamera;
        }

        public void Close()
        {
            m_virtualCamera?.Remove();
            m_sinkStreamClient?.Close();
            // Clearing the client makes a repeated Close skip releasing the slot again.
            m_sinkStreamClient = null;
        }

        private static readonly Logger m_logger = LogManager.GetCurrentClassLogger();
    }
}
