using System.Windows.Input;

namespace dalviNo.ViewParameters
{
    /// <summary>
    /// Adds the command the meeting control view runs once polling finds the meeting over.
    /// </summary>
    public class ControlDeviceMeetingParameters : ControlDeviceParameters
    {
        /// <summary>
        /// This command gets executed when the meeting ends.
        /// </summary>
        public ICommand? CloseMeetingCommand;
    }
}
