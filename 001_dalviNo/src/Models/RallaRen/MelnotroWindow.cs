/*
 * Holds one immutable window description that MelnotroWindows.Parse builds through a factory: the
 * shared layout, audio and sharing fields plus a type-specific info object of type T. All values
 * are set once in the constructor and exposed through getter-only properties.
 * AbstractWindowTypeInfo returns the same object as WindowTypeInfo, typed as IWindowTypeInfo, so
 * callers holding only IMelnotroWindow can reach the detail without knowing T.
 */
using System.Diagnostics;
using dalviNo.Models.RallaRen.WindowTypes;

namespace dalviNo.Models.RallaRen
{

    [DebuggerDisplay("{WindowType, nq}, IsFullscreen={IsFullscreen, nq}, IsShared={IsSharedOverWebRTC, nq}, IsRestricted={IsRestricted} ({WindowTypeInfo, nq})")]
    public class MelnotroWindow<T> : IMelnotroWindow where T : IWindowTypeInfo
    {

        #region Construction

        /// <summary>
        /// MelnotroWindows.Parse passes its loop counter (0 to 3) as id, and windowTypeInfo may be
        /// null, for example for restricted windows or for types that have no detail parser.
        /// </summary>
        public MelnotroWindow(
            byte id,
            WindowType windowType,
            bool isFullscreen,
            ushort x,
            ushort y,
            ushort width,
            ushort height,
            bool isMuted,
            byte volume,
            bool isAuxOnSecondOutput,
            bool isTransparentWindowForRecording,
            bool isSharedOverWebRTC,
            bool isRestricted,
            T windowTypeInfo 
        )
        {
            Id = id;
            WindowType = windowType;
            IsFullscreen = isFullscreen;
            X = x;
            Y = y;
            Width = width;
            Height = height;
            IsMuted = isMuted;
            Volume = volume;
            IsAuxOnSecondOutput = isAuxOnSecondOutput;
            IsTransparentWindowForRecording = isTransparentWindowForRecording;
            IsSharedOverWebRTC = isSharedOverWebRTC;
            IsRestricted = isRestricted;
            WindowTypeInfo = windowTypeInfo;
        }

        #endregion

        #region Properties

        public byte Id { get; }

        public WindowType WindowType { get; }

        public bool IsFullscreen { get; }

        public ushort X { get; }

        public ushort Y { get; }

        public ushort Width { get; }

        public ushort Height { get; }

        public bool IsMuted { get; }

        public byte Volume { get; }

        public bool IsAuxOnSecondOutput { get; }

        public bool IsTransparentWindowForRecording { get; }

        public bool IsSharedOverWebRTC { get; }

        public bool IsRestricted { get; }

        public IWindowTypeInfo AbstractWindowTypeInfo { get => WindowTypeInfo; }

        public T WindowTypeInfo { get; }

        #endregion

    }

}
