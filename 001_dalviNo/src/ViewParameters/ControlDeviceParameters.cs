using dalviNo.Models;

namespace dalviNo.ViewParameters
{
    /// <summary>
    /// Parameters for the device control view; both mode flags default to off.
    /// </summary>
    public class ControlDeviceParameters : ClosableViewParameters
    {
        public Device Device;
        /// <summary>
        /// Sets the device control for view-only
        /// </summary>
        public bool IsViewerMode = false;
        /// <summary>
        /// Sets the device control view as collaboration view for meetings
        /// </summary>
        public bool IsCollaborationMode = false;
    }
}
