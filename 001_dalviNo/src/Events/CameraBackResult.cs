/*
 * Byte-sized result codes for a camera-back session, plus screen-share errors. Aliases reuse
 * existing values, so CameraConnected equals Started (7). Because of this, a switch cannot list
 * both names, and ToString may print either one.
 */
using System;

namespace dalviNo.Events
{
    [Serializable]
    public enum CameraBackResult : byte
    { 
        ServiceNotStarted,
        SessionNotCreated,
        AudioDriverMissing,
        LoginAborted,
        NoCameraConnected,
        StartTimedOut,
        Success,
        Started,
        Failed,
        ConnectionLost,
        ConnectionError,
        RoomDisplayOpened,
        RoomDisplayClosed,
        CameraConnected = Started,
        ConnectionTimedOut = StartTimedOut,
        DisconnectedByError = ConnectionLost,
        ShowRoomDisplay = RoomDisplayOpened,
        HideRoomDisplay = RoomDisplayClosed
    }

    [Serializable]
    public enum ScreenShareError : byte
    {
        CaptureFailed,
        Capture = CaptureFailed,
        WindowLost,
        ConnectionLost
    }
}
