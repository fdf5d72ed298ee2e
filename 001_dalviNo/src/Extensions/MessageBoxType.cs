namespace dalviNo.Extensions
{
    /// <summary>
    /// Selects the icon and style of a message box; TextOnly shows no icon.
    /// </summary>
    public enum MessageBoxType
    {
        TextOnly,
        Info,
        Question,
        Warning,
        Error,
        Information = Info,
        CustomData = TextOnly       // the caller brings its own buttons
    }
}
