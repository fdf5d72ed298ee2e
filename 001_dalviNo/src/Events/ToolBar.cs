/*
 * Byte enums for the toolbar's sender, action and result, each with None at 0. Aliases share a
 * value, so Prepare equals Start (1).
 */
using System;

namespace dalviNo.Events
{
    [Serializable]
    public enum ToolBarSender : byte
    {
        None,
        ScreenShare,
        CameraBack,
        ToolBar,
        FactoryReset = ToolBar      // the toolbar's own cleanup notice
    }

    [Serializable]
    public enum ToolBarAction : byte
    {
        None,
        Start,
        Cleanup,
        Close,
        Prepare = Start,
        CleanUp = Cleanup,
        Invalid = Close
    }

    [Serializable]
    public enum ToolBarResult : byte
    { 
        None,
        Success,
        Started,
        Aborted,
        TimedOut,
        Failed,
        WindowLost,
        ConnectionLost,
        /// <summary>
        /// CaptureFailed is 8 here but 0 in ScreenShareError, so casting between the two enums
        /// changes the meaning.
        /// </summary>
        CaptureFailed,
        Start = Started,
        StartTimedOut = TimedOut
    }
}
