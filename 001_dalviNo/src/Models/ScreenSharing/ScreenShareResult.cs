/*
 * Outcome of screen-share steps, stored in a byte with OK as 0 and each failure reason numbered
 * after it.
 */
namespace dalviNo.Models.ScreenSharing
{
    public enum ScreenShareResult : byte
    {
        OK = 0,
        ConnectionTimeout,
        ConnectionError,
        vCastDisabled,
        AllWindowsOccupied,
        MirrorSourceNotOpen,
        PINRequired,
        NotInitialized,
        ScreenRecorderInitFailed,
        AudioError,
        SetSourceFailed, 
        LoginAborted,
        CloseWindowAborted
    }

}
