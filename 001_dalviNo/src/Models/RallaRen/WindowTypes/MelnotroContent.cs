/*
 * Immutable record of one content item on an output, built by ContentsPerOutput.Parse. It adds
 * output routing, reference size, recording and restriction fields to the placement and media
 * state kept in MelnotroContentBase.
 */
using System.Diagnostics;

namespace dalviNo.Models.RallaRen.WindowTypes
{
    [DebuggerDisplay("{WindowType, nq}, IsFullscreen={IsFullscreen, nq}, IsMuted={IsMuted, nq}")]
    public class MelnotroContent : MelnotroContentBase
    {
        public byte ContentType { get; }

        /// <summary>
        /// The constructor replaces the initializer array with the array it receives, which
        /// ContentsPerOutput fills with eight bytes.
        /// </summary>
        public byte[] AppId { get; } = new byte[8];

        public byte WindowIdx { get; }

        public MelnotroOutput OutputPort { get; }

        public ushort RefWidth { get; }

        public ushort RefHeight { get; }

        public bool IsRec { get; }

        public bool IsWindowRestricted { get; }

        /// <summary>
        /// Shared fields are passed to the base constructor, and only the content-specific fields
        /// are stored here.
        /// </summary>
        public MelnotroContent(byte contentType, WindowType windowType, byte[] appId, byte windowIdx, MelnotroOutput outputPort, ushort refWidth, ushort refHeight, ushort x, ushort y, ushort width, ushort height, bool isMuted, byte volume, bool isRec, bool isSharedOverWebRTC, bool isFullscreen, bool isWindowRestricted, bool isAuxOnSecondOutput, IWindowTypeInfo windowTypeInfo) : base(windowType, x, y, width, height, isMuted, volume, isSharedOverWebRTC, isFullscreen, isAuxOnSecondOutput, windowTypeInfo)
        {
            ContentType = contentType;
            AppId = appId;
            WindowIdx = windowIdx;
            OutputPort = outputPort;
            RefWidth = refWidth;
            RefHeight = refHeight;
            IsRec = isRec;
            IsWindowRestricted = isWindowRestricted;
        }
    }
}
