/*
 * Creates MelnotroWindow<T> instances through one lazily created factory per type argument T,
 * since the static field belongs to each closed generic type, so callers that hold only
 * IWindowFactory still get windows with T-typed info.
 */
using dalviNo.Models.RallaRen.WindowTypes;

namespace dalviNo.Models.RallaRen
{
    internal class MelnotroWindowFactory<T> : IWindowFactory where T : IWindowTypeInfo
    {
        public static IWindowFactory Factory => m_factory ?? (m_factory = new MelnotroWindowFactory<T>());

        public IMelnotroWindow Create(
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
            IWindowTypeInfo windowTypeInfo)
        {
            // The cast throws InvalidCastException when windowTypeInfo is not a T; every other
            // argument is passed through unchanged.
            return new MelnotroWindow<T>(id, windowType, isFullscreen, x, y, width, height, isMuted, volume, isAuxOnSecondOutput, isTransparentWindowForRecording, isSharedOverWebRTC, isRestricted, (T)windowTypeInfo);
        }

        private static IWindowFactory m_factory;
    }
}
