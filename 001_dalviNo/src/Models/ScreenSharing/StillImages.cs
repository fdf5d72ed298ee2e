/*
 * Still image choices; None aliases Default and DesktopScreenShareOn aliases WaitingForContent.
 */
namespace dalviNo.Models.ScreenSharing
{
    public enum StillImages
    {
        Default,
        LorviRio,
        WaitingForContent,
        None = Default,
        DesktopScreenShareOn = WaitingForContent
    }
}
