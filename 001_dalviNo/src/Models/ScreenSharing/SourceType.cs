/*
 * Kinds of capture source. Unknown comes first, so it has value 0 and is the default of any unset
 * SourceType field.
 */
using System.Windows.Threading;
using dalviNo.Models.Communication;
using NLog;
using Logger = NLog.Logger;
using dalviNo.Interfaces;
using dalviNo.Models.ScreenSharing;

namespace dalviNo.Models.ScreenSharing
{
    public enum SourceType
    {
        Unknown, Display, Window, FilePDF, FileOffice, Camera, Blackboard, Whiteboard, URL, Snipping, StillImage
    };
}
