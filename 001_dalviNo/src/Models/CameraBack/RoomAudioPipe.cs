using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Vanara.PInvoke;


namespace dalviNo.Models.CameraBack
{
    /// <summary>
    /// Opens the driver's render pipe, sets its format and feeds queued PCM into the driver's ring
    /// buffer on each stream interval.
    /// </summary>
    public class RoomAudioPipe : IDisposable
    {
        private readonly static NLog.Logger m_logger = NLog.LogManager.GetCurrentClassLogger();

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct IfDetail
        {
            public uint cbSize;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
            public string DevicePath;
        }

        public class DataFormat
        {
            public uint SamplingRate;
            public uint BitsPerSample;
            public uint NumChannels;
            public uint BytesPerContainer;
            public uint ChannelConfig;
        };

        private readonly Kernel32.SafeHFILE m_pipeHandle;
        private readonly RoomAudioIOControls m_ioControls;
        private readonly RoomAudioEventLoop m_eventLoop;
        private readonly IntPtr m_devicePositionAddress;
        private readonly RoomAudioTypes.DataFormatDesc m_dataFormat;
        private readonly RoomAudioBuffer m_buffer;
        private readonly uint m_bytesPerFrame;

        private RoomAudioTypes.KSSTATE m_state;

        public bool IsRecording => m_state == RoomAudioTypes.KSSTATE.KSSTATE_RUN;

        /// <summary>
        /// Order matters: the shared address and the format must be set before the event loop
        /// starts, or the first callbacks could use a stale format.
        /// </summary>
        private RoomAudioPipe(Kernel32.SafeHFILE pipeHandle, RoomAudioTypes.DataFormatDesc dataFormat)
        {
            m_pipeHandle = pipeHandle;
            m_ioControls = new RoomAudioIOControls(m_pipeHandle);
            m_eventLoop = new RoomAudioEventLoop(m_ioControls);
            // Holds up to 524288 bytes of PCM between PushData and the driver's reads.
            m_buffer = new RoomAudioBuffer(524288);
            // Example: 2 channels with 4-byte containers give 8 bytes per frame.
            m_bytesPerFrame = dataFormat.BytesPerContainer * dataFormat.NumChannels;
            m_state = RoomAudioTypes.KSSTATE.KSSTATE_STOP;

            var commonAddress = m_ioControls.GetCommonDataAddress();

            // Address of DevicePos inside the shared block, worked out once here so each report
            // can write just that field.
            var hostOffset = (int)Marshal.OffsetOf<RoomAudioTypes.CommonDataDesc>(nameof(RoomAudioTypes.CommonDataDesc.Host));
            var devicePosOffset = (int)Marshal.OffsetOf<RoomAudioTypes.HostDef>(nameof(RoomAudioTypes.HostDef.DevicePos));

            var devicePosRelOffset = hostOffset + devicePosOffset;

            m_devicePositionAddress = commonAddress + devicePosRelOffset;
            m_dataFormat = dataFormat;

            m_ioControls.SetDataFormat(m_dataFormat);
            m_ioControls.SetMinimalBufferSize(960);

            m_eventLoop.OnDriverRequest += (object? sender, RoomAudioTypes.CommonDataDesc commonData) =>
            {
                m_logger.Info($"RoomAudioPipe.OnDriverRequest: Driver Request");

                // Queued audio is dropped on any stream state change, so a restarted stream does
                // not play stale data.
                if (m_state != commonData.Drv.SI.State)
                {
                    m_buffer.Clear();
                }

                m_state = commonData.Drv.SI.State;
            };

            m_eventLoop.OnStreamInterval += (object? sender, RoomAudioTypes.CommonDataDesc commonData) =>
            {
                // Each interval delivers half of the ring buffer. Example: 960 buffer frames at 8
                // bytes per frame ask for 480 frames, 3840 bytes.
                var framesPerInterval = commonData.Drv.SI.BufferFrames / 2;
                var pcmData = m_buffer.ReadBytes(framesPerInterval * m_bytesPerFrame);

                WriteToRingBuffer(commonData, pcmData);

                // ReadBytes may return less than asked for; the position moves only by the frames
                // actually written.
                var writtenFrames = (uint)pcmData.Length / m_bytesPerFrame;
                // Position wraps at the ring size. Example: position 800, 480 frames written, 960
                // buffer frames gives 320.
                var newPos = (commonData.Host.DevicePos.DevicePosInFrames + writtenFrames) % commonData.Drv.SI.BufferFrames;

                ReportPositionToDriver(newPos);
            };

            m_eventLoop.Start();
        }

        public static RoomAudioPipe Create(Guid productGuid, DataFormat dataFormat)
        {
            var pipeInterfacePath = FindPipeInterfacePath(productGuid);
            // Opened without sharing, so a second pipe on the same device will fail to open.
            var pipeHandle = Kernel32.CreateFile(pipeInterfacePath, Kernel32.FileAccess.GENERIC_READ | Kernel32.FileAccess.GENERIC_WRITE, FileShare.None, null, FileMode.Open, default, HFILE.NULL);

            if (pipeHandle.IsInvalid)
            {
                throw new Exception("Failed to open driver control pipe");
            }

            m_logger.Info($"{nameof(RoomAudioPipe)}.{nameof(Create)}: Pipe created ({pipeInterfacePath})");

            RoomAudioTypes.DataFormatDesc commonDataFormat = new RoomAudioTypes.DataFormatDesc
            {
                SamplingRate = dataFormat.SamplingRate,
                BitsPerSample = dataFormat.BitsPerSample,
                NumChannels = dataFormat.NumChannels,
                BytesPerContainer = dataFormat.BytesPerContainer,
                ChannelConfig = dataFormat.ChannelConfig
            };

            return new RoomAudioPipe(pipeHandle, commonDataFormat);
        }

        /// <summary>
        /// Reports true only when the first interface of the class is present and active; any
        /// SetupAPI error gives false.
        /// </summary>
        public static bool IsDriverInstalled(Guid productGuid)
        {
            var gwHandle = SetupAPI.SetupDiGetClassDevs(ref productGuid, null, HWND.NULL, SetupAPI.DIGCF.DIGCF_PRESENT | SetupAPI.DIGCF.DIGCF_PROFILE | SetupAPI.DIGCF.DIGCF_DEVICEINTERFACE);

            try
            {
                if (gwHandle.IsInvalid)
                {
                    return false;
                }

                var ifaces = SetupAPI.SetupDiEnumDeviceInterfaces(gwHandle, productGuid);

                if (ifaces == null || !ifaces.Any())
                {
                    return false;
                }

                var iface0 = ifaces.First();

                if (!iface0.Flags.HasFlag(SetupAPI.SPINT.SPINT_ACTIVE))
                {
                    return false;
                }
            }
            catch (Exception)
            {
                return false;
            }
            finally
            {
                SetupAPI.SetupDiDestroyDeviceInfoList(gwHandle);
            }

            return true;
        }

        public static System.Diagnostics.FileVersionInfo? GetVersionInfo()
        {
            var driverFile = @"C:\Windows\System32\drivers\LorviRioRoomAudio_a0d6a348.sys";

            if (!File.Exists(driverFile))
            {
                return null;
            }

            return System.Diagnostics.FileVersionInfo.GetVersionInfo(driverFile);
        }

        private static string FindDriverInterfacePath(Guid productGuid)
        {
            var gwHandle = SetupAPI.SetupDiGetClassDevs(ref productGuid, null, HWND.NULL, SetupAPI.DIGCF.DIGCF_PRESENT | SetupAPI.DIGCF.DIGCF_PROFILE | SetupAPI.DIGCF.DIGCF_DEVICEINTERFACE);

            if (gwHandle.IsInvalid)
            {
                throw new Exception("Can't find gateway device");
            }

            try
            {
                var ifaces = SetupAPI.SetupDiEnumDeviceInterfaces(gwHandle, productGuid);

                if (ifaces == null || !ifaces.Any())
                {
                    throw new Exception("No interfaces found");
                }

                var iface0 = ifaces.First();

                if (!iface0.Flags.HasFlag(SetupAPI.SPINT.SPINT_ACTIVE))
                {
                    throw new Exception("Interface inactive");
                }

                var devinfoData = new SetupAPI.SP_DEVINFO_DATA
                {
                    cbSize = (uint)Marshal.SizeOf(typeof(SetupAPI.SP_DEVINFO_DATA))
                };

                var ifaceDetailData = new SetupAPI.SP_DEVICE_INTERFACE_DETAIL_DATA
                {
                    cbSize = (uint)Marshal.SizeOf(typeof(SetupAPI.SP_DEVICE_INTERFACE_DETAIL_DATA))
                };

                // Room for the 4-byte cbSize with padding plus a 260-character UTF-16 path; longer
                // paths do not fit.
                const int bufferSize = 8 + 260 * 2;
                uint requiredSize = 0;
                var detailPtr = Marshal.AllocHGlobal(bufferSize);

                // cbSize must be filled in before the call; SetupDiGetDeviceInterfaceDetail checks
                // it against the structure size it expects.
                Marshal.StructureToPtr(ifaceDetailData, detailPtr, false);

                if (!SetupAPI.SetupDiGetDeviceInterfaceDetail(gwHandle, ref iface0, detailPtr, bufferSize, ref requiredSize, ref devinfoData))
                {
                    Marshal.FreeHGlobal(detailPtr);
                    throw new Exception("Can't get interface detail");
                }

                // IfDetail reads the buffer as cbSize followed by an inline 260-character string.
                var devPath = Marshal.PtrToStructure<IfDetail>(detailPtr);

                Marshal.FreeHGlobal(detailPtr);

                return devPath.DevicePath;
            }
            finally
            {
                SetupAPI.SetupDiDestroyDeviceInfoList(gwHandle);
            }
        }

        private static string FindPipeInterfacePath(Guid productGuid)
        {
            // The render pipe is a subpath below the device interface:
            // "<interface>\\<guid>\\Render".
            return FindDriverInterfacePath(productGuid) + "\\" + productGuid.ToString() + "\\Render";
        }

        /// <summary>
        /// Writes from the device position to the ring end, then wraps the rest to the start; the
        /// data is assumed to fit the ring.
        /// </summary>
        private void WriteToRingBuffer(RoomAudioTypes.CommonDataDesc commonData, byte[] pcmData)
        {
            uint writableBufferBytesUntilWrap = (commonData.Drv.SI.BufferFrames - commonData.Host.DevicePos.DevicePosInFrames) * m_bytesPerFrame;
            uint writeOffset = commonData.Host.DevicePos.DevicePosInFrames * m_bytesPerFrame;

            // Example: 960 frames, position 800, 8 bytes per frame give 1280 bytes before wrap; of
            // 3840 bytes, 1280 go at the end and 2560 at the start.
            var writableToEnd = Math.Min(writableBufferBytesUntilWrap, pcmData.Length);

            Marshal.Copy(pcmData, 0, commonData.Host.Buffer + (int)writeOffset, (int)writableToEnd);
            Marshal.Copy(pcmData, (int)writableToEnd, commonData.Host.Buffer, (int)(pcmData.Length - writableToEnd));
        }

        private void ReportPositionToDriver(uint frameOffset)
        {
            var newDevicePos = new RoomAudioTypes.DevicePosition
            {
                DevicePosInFrames = frameOffset,
                DevicePosInBytes = frameOffset * m_dataFormat.BytesPerContainer * m_dataFormat.NumChannels
            };

            // Written straight into the shared block; the following Notify tells the driver to
            // read it.
            Marshal.StructureToPtr(newDevicePos, m_devicePositionAddress, false);

            m_ioControls.Notify(RoomAudioTypes.CommonDataUpdated);
        }


        public void PushData(byte[] pcmData)
        {
            m_buffer.PushData(pcmData);
        }


        /// <summary>
        /// The event loop is stopped before the handle closes so no callback runs against a closed
        /// pipe.
        /// </summary>
        public void Dispose()
        {
            m_eventLoop.Stop();
            m_pipeHandle.Dispose();
        }
    }
}
