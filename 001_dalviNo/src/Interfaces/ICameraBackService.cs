using System.Threading.Tasks;
using dalviNo.Events;
using dalviNo.UserControls;

namespace dalviNo.Interfaces
{
    /// <summary>
    /// Room-camera session: call CreateSession on a device before StartSession, then StopSession to
    /// end it.
    /// </summary>
    public interface ICameraBackService
    {
        /// <summary>
        /// Create a session on the given device
        /// </summary>
        CameraBackResult CreateSession(Models.Device device);

        /// <summary>
        /// Start the session and return the failure or success result as an enum
        /// </summary>
        Task<CameraBackResult> StartSession();

        /// <summary>
        /// Stop the session
        /// </summary>
        void StopSession();

        /// <summary>
        /// Writable so callers can record session state themselves.
        /// </summary>
        bool IsSessionActive { get; set; }
    }
}
