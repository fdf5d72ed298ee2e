/*
 * Declares the screen-sharing service. Its methods take an isForStream2 flag, default false, that
 * picks which of the two recorders a call acts on, and the state properties are duplicated per
 * recorder. Initialisation, prechecks and Start each report a ScreenShareResult, so callers can
 * tell a failure reason such as PINRequired apart from success.
 */
using dalviNo.Models;
using dalviNo.Models.ScreenSharing;

namespace dalviNo.Interfaces
{
    // provides two screenrecorder; one (Main) for when app is in meeting ("when sharing for meeting") 
    // and one (Stream2) for when not in meeting (direct sharing)
    public interface IScreenShareService
    {
        #region Methods

        ScreenShareResult InitScreenRecorder(Device device, bool includeAudio = false, bool isForStream2 = false, StillImages stillImage = StillImages.Default);
        ScreenShareResult ExecutePrechecks(Device device, bool enableMirroring, bool isForStream2 = false);

        ScreenShareResult Start(ICaptureSource source, bool isForStream2 = false); 

        bool SwitchSource(ICaptureSource source, bool isForStream2 = false);
        void TogglePause(bool isForStream2 = false);
        /// <summary>
        /// SetVolume has no stream flag, unlike the other per-recorder calls.
        /// </summary>
        void SetVolume(int value);
        void DisconnectAndCleanup(bool isForStream2 = false);
        void StartPollingTeamsContent(int? dueTimeMs = null);
        void StopPollingTeamsContent();
        /// <summary>
        /// Candidates come back through the out list, with success reported as a bool.
        /// </summary>
        bool GetSharedTeamsContentCandidates(out List<ICaptureSource> sharedContentCandidates);
        #endregion


        #region Properties

        bool IsInitialized { get; }
        
        List<ICaptureSource> Sources { get; }

        bool IsSharedInMeeting { get; set; }

        bool IsSharedStaticImageSource { get; }

        /// <summary>
        /// State of the main recorder, chosen when isForStream2 is false.
        /// </summary>
        bool IsRecorderInitialized { get; }
        bool IsPaused { get; }
        bool IsRunning { get; }
        string DisplayName { get; }
        ICaptureSource Source { get; }

        /// <summary>
        /// The same state for the Stream2 recorder.
        /// </summary>
        bool IsRecorder2Initialized { get; }
        bool IsPausedStream2 { get; }
        bool IsRunningStream2 { get; }
        string DisplayNameStream2 { get; }
        ICaptureSource SourceStream2 { get; }

        #endregion
    }
}
