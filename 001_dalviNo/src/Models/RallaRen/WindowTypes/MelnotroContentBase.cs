/*
 * Holds the placement, size, audio and sharing state plus the decoded type-specific info that
 * windows and per-output content have in common. MelnotroWindow and MelnotroContent derive from it
 * and fill it through its protected constructor.
 */
using System.Diagnostics;

namespace dalviNo.Models.RallaRen.WindowTypes
{
    [DebuggerDisplay("{WindowType, nq}, IsFullscreen={IsFullscreen, nq}, IsShared={IsSharedOverWebRTC, nq} ({WindowTypeInfo, nq})")]
    public class MelnotroContentBase
    {
        public WindowType WindowType { get; }

        /// <summary>
        /// Position and size are unsigned 16-bit values, decoded big-endian by the parsers that
        /// create these objects.
        /// </summary>
        public ushort X { get; }

        public ushort Y { get; }

        public ushort Width { get; }

        public ushort Height { get; }

        public bool IsMuted { get; }

        public byte Volume { get; }

        public bool IsSharedOverWebRTC { get; }

        public bool IsFullscreen { get; }

        public bool IsAuxOnSecondOutput { get; }

        /// <summary>
        /// Null when no decoder was chosen for the window type, or for content when its info block
        /// was empty.
        /// </summary>
        public IWindowTypeInfo WindowTypeInfo { get; }
        
        protected MelnotroContentBase(WindowType windowType, ushort x, ushort y, ushort width, ushort height, bool isMuted, byte volume, bool isSharedOverWebRTC, bool isFullscreen, bool isAuxOnSecondOutput, IWindowTypeInfo windowTypeInfo)
        {
            WindowType = windowType;
            X = x;
            Y = y;
            Width = width;
            Height = height;
            IsMuted = isMuted;
            Volume = volume;
            IsSharedOverWebRTC = isSharedOverWebRTC;
            IsFullscreen = isFullscreen;
            IsAuxOnSecondOutput = isAuxOnSecondOutput;
            WindowTypeInfo = windowTypeInfo;
        }
    }
}
