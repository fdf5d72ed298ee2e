/*
 * Declares a factory for ScreenRecorder instances and for encoder upkeep. CreateRecorder takes
 * every capture, quality, frame-rate and logging option as a parameter, and only the still image
 * has a default.
 */
using dalviNo.Models.ScreenSharing;

namespace dalviNo.Interfaces
{
    public interface IScreenRecorderFactory
    {
        ScreenRecorder CreateRecorder(bool isForStream2, bool captureAudio, int quality, int maxWidth, int maxHeight, int fps, int minFps, bool showStats, int statsInterval, bool logFFmpegMessages, bool logGrabberTimestamps, bool logMuxerTimestamps, StillImages stillImage = StillImages.Default);
        void UpdateEncodersForScreens();
        void ListAllEncoders();
        void Cleanup();
    }
}
