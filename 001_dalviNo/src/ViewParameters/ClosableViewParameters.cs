using System.Windows.Input;

namespace dalviNo.ViewParameters
{
    /// <summary>
    /// Base for view parameters so every view can be handed the command that closes it.
    /// </summary>
    public class ClosableViewParameters
    {
        /// <summary>
        /// The navigation parameter key these parameters are passed under, the same for every view.
        /// </summary>
        public const string ParameterKey = Const.ViewParameterNameNoName;

        public ICommand? CloseCommand;
    }
}
