/*
 * Immutable description of one window slot, built by MelnotroWindows.Parse, which sets Id to the
 * slot's position from 0 to 3 in the message. It adds the recording transparency and restriction
 * flags to the base fields.
 */
using System.Diagnostics;

namespace dalviNo.Models.RallaRen.WindowTypes
{
    [DebuggerDisplay("{WindowType, nq}, IsFullscreen={IsFullscreen, nq}, IsShared={IsSharedOverWebRTC, nq}, IsRestricted={IsRestricted} ({WindowTypeInfo, nq})")]
    public class MelnotroWindow : MelnotroContentBase
    {
        public byte Id { get; }

        public bool IsTransparentWindowForRecording { get; }

        /// <summary>
        /// Comes from an explicit byte when the record carries one, otherwise from whether the
        /// window type is Restricted.
        /// </summary>
        public bool IsRestricted { get; }

        public MelnotroWindow(byte id, WindowType windowType, bool isFullscreen, ushort x, ushort y, ushort width, ushort height, bool isMuted, byte volume, bool isAuxOnSecondOutput, bool isTransparentWindowForRecording, bool isSharedOverWebRTC, bool isRestricted, IWindowTypeInfo windowTypeInfo) : base(windowType, x, y, width, height, isMuted, volume, isSharedOverWebRTC, isFullscreen, isAuxOnSecondOutput, windowTypeInfo)
        {
            Id = id;
            IsTransparentWindowForRecording = isTransparentWindowForRecording;
            IsRestricted = isRestricted;
        }
    }
}
