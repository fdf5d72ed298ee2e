namespace dalviNo.ViewParameters
{
    /// <summary>
    /// Base for view parameters so every view can be handed the command that closes it.
    /// </summary>
    public class ClosableViewParameters
    {
        public ICommand? CloseCommand;
    }
}
