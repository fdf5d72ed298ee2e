/*
 * Actions a user can pick for a device, numbered from 1 with None.
 */
namespace dalviNo.Models
{
    public enum ActionSelectionType
    {
        None = 1,
        Capture,
        Control,
        ViewerMode,
        StartMeeting
    }
}
