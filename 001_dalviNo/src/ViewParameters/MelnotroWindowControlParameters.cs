using System.Windows.Input;
using dalviNo.Models;

namespace dalviNo.ViewParameters
{
    /// <summary>
    /// Selects one device window by its byte id and carries the end-of-meeting command.
    /// </summary>
    public class MelnotroWindowControlParameters : ClosableViewParameters
    {
        public Device Device;
        /// <summary>
        /// Id of the window the user wants to see
        /// </summary>
        public byte WindowId;
        /// <summary>
        /// This command gets executed when the meeting ends.
        /// </summary>
        public ICommand? CloseMeetingCommand;
    }
}
