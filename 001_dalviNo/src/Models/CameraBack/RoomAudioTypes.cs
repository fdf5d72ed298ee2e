using System.Runtime.InteropServices;
using Vanara.PInvoke;

namespace dalviNo.Models.CameraBack
{
    internal class RoomAudioTypes
    {
        /// <summary>
        /// Must match the driver's data format layout field for field with 4-byte packing.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 4)]
        public struct DataFormatDesc
        {
            public uint SamplingRate;
            public uint BitsPerSample;
            public uint NumChannels;
            public uint BytesPerContainer;
            public uint ChannelConfig;
        };

        public struct DataRangeDesc
        {
            public uint MinSamplingRate;
            public uint MaxSamplingRate;

            public uint MinBitsPerSample;
            public uint MaxBitsPerSample;

            public uint MinNumChannels;
            public uint MaxNumChannels;

            public uint MinBytesPerContainer;
            public uint MaxBytesPerContainer;
        };

        public struct DriverInfo
        {
            public uint Flags;

            public uint VerMajor;
            public uint VerMinor;
            public uint VerRev;
            public uint VerBuild;

            public DataRangeDesc DataRange;
        };

        public struct DevicePosition
        {
            public uint DevicePosInFrames;
            public uint DevicePosInBytes;
        }

        public enum HostNotifications : uint
        {
            HN_None = 0,

            HN_StreamCreation,
            HN_StreamDeletion,

            HN_StreamStateChange,
            HN_VolumeChange
        }

        public enum KSSTATE
        {
            KSSTATE_STOP,
            KSSTATE_ACQUIRE,
            KSSTATE_PAUSE,
            KSSTATE_RUN
        }

        public enum FilterFlags : uint
        {
            StateChanged = 1 << 0,
            WaitingForHost = 1 << 1,
            All = StateChanged | WaitingForHost
        }

        public struct FilterInfo
        {
            public FilterFlags Flags;

            public HostNotifications NotificationCode;

            public DataFormatDesc DataFormat;

            public uint ReservedBufferSize;
            public uint MinBufferFrames;

            public VolumeControlParamsDesc VolumeControlParams;

            /// <summary>
            /// bool marshals by default as a 4-byte Win32 BOOL, which sets the offsets of the
            /// fields after it.
            /// </summary>
            public bool HasStream;
            public uint DataOverflows;
            public uint DataUnderflows;

            public VolumeControlStateDesc VolumeState;
        };

        public struct WAVEFORMATEXTENSIBLE
        {
            public UInt16 wFormatTag;
            public UInt16 nChannels;
            public UInt32 nSamplesPerSec;
            public UInt32 nAvgBytesPerSec;
            public UInt16 nBlockAlign;
            public UInt16 wBitsPerSample;
            public UInt16 cbSize;
            public UInt16 wValidBitsPerSample;
            public UInt32 dwChannelMask;
            public System.Guid SubFormat;
        }

        /// <summary>
        /// The offsets here set where Host lands in CommonDataDesc, and so the DevicePos address
        /// RoomAudioPipe writes to.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 4)]
        public struct StreamInfo
        {
            public uint Flags;

            public WAVEFORMATEXTENSIBLE Fmt;

            public KSSTATE State;

            public uint BufferFrames;
            public uint FramesBuffered;
            public ulong FramesTransferred;

            public uint ClientPos;

            public uint DataOverflows;
            public uint DataUnderflows;
        }

        [StructLayout(LayoutKind.Sequential, Pack = 4)]
        public struct HostDef
        {
            /// <summary>
            /// User-mode address of the ring buffer that WriteToRingBuffer copies into.
            /// </summary>
            public IntPtr Buffer;

            public DevicePosition DevicePos;
            public Int32 Status;
            public bool Ready;
        }

        /// <summary>
        /// Host must come after Drv; the offset of Host is read with Marshal.OffsetOf to find the
        /// device position in shared memory.
        /// </summary>
        public struct CommonDataDesc
        {
            public DrvDef Drv;
            public HostDef Host;
        }

        [StructLayout(LayoutKind.Sequential, Pack = 4)]
        public struct DrvDef
        {
            public DriverInfo DI;
            public FilterInfo FI;
            public StreamInfo SI;
        }

        [StructLayout(LayoutKind.Sequential, Pack = 4)]
        public struct VolumeControlParamsDesc
        {
            public bool Enabled;
            public Int32 MinDb;
            public Int32 MaxDb;
            public UInt32 StepDb;
        }

        public struct VolumeControlStateDesc
        {
            /// <summary>
            /// Each field holds 32 inline entries; arrays must be exactly 32 long when marshalled
            /// out.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32, ArraySubType = UnmanagedType.I1)]
            public bool[] ChannelMutes;

            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32, ArraySubType = UnmanagedType.SysInt)]
            public Int32[] ChannelLevels;
        }

        /// <summary>
        /// Status passed to Notify once the host has written a new device position.
        /// </summary>
        public static NTStatus CommonDataUpdated = (NTStatus)0x20000001;
    }
}
