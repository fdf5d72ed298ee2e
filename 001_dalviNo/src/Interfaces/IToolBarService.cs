/*
 * Declares a toolbar that runs camera back and screen sharing for a Device. It has read-only state
 * flags, and camera back and cleanup run asynchronously.
 */
using dalviNo.Events;
using dalviNo.Models;

namespace dalviNo.Interfaces
{
    public interface IToolBarService
    {
        public bool IsCameraBackActive { get; }
        public bool IsScreenShareRunning { get; }
        public bool IsScreenSharePaused { get; }
        public bool IsToolBarOpen { get; }

        Task<CameraBackResult> StartCameraBack(Device device);

        void StartScreenShare(Device device);
        void TogglePause();

        void OpenToolBar();

        Task CleanupToolBar();
    }
}
