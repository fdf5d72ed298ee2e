using System.Runtime.InteropServices;
using Vanara.PInvoke;

namespace dalviNo.Models.CameraBack
{
    internal partial class RoomAudioIOControls
    {
        /// <summary>
        /// Handle to the driver's control channel; owned and disposed by RoomAudioPipe, not by this
        /// class.
        /// </summary>
        private readonly Kernel32.SafeHFILE m_hfile;

        public RoomAudioIOControls(Kernel32.SafeHFILE hfile)
        {
            this.m_hfile = hfile;
        }

        // define control codes
        private enum IOCTL_DEVICE_TYPE : uint
        {
            FILE_DEVICE_UNKNOWN = 0x00000022,
        };

        private enum IOCTL_FUNCS : uint
        {
            // start driver funcs
            IOCF_DriverFuncStart = 0x800,
            IOCF_SetDriverDataRange = IOCF_DriverFuncStart + 1,
            IOCF_ResetDriverCounters = IOCF_DriverFuncStart + 2,

            // start filter funcs
            IOCF_FilterFuncStart = 0x900,
            IOCF_GetCommonDataAddress = IOCF_FilterFuncStart + 1,
            IOCF_SetDataFormat = IOCF_FilterFuncStart + 2,
            IOCF_SetMinimalBufferSize = IOCF_FilterFuncStart + 3,
            IOCF_SetNotificationEvent = IOCF_FilterFuncStart + 4,
            IOCF_Notify = IOCF_FilterFuncStart + 5,
            IOCF_SetVolumeControlParams = IOCF_FilterFuncStart + 6,
        };

        private enum IOCTL_METHOD : uint
        {
            METHOD_BUFFERED = 0,
            METHOD_IN_DIRECT = 1,
            METHOD_OUT_DIRECT = 2,
            METHOD_NEITHER = 3,
        };

        private enum IOCTL_ACCESS : uint
        {
            FILE_ANY_ACCESS = 0,
            FILE_READ_ACCESS = (1 << 0),
            FILE_WRITE_ACCESS = (1 << 1),
        };

        /// <summary>
        /// Packs fields as the Windows CTL_CODE macro does: device type in bits 16-31, access in
        /// 14-15, function in 2-13, method in 0-1.
        /// </summary>
        private static uint CTL_CODE(IOCTL_DEVICE_TYPE DeviceType, IOCTL_FUNCS Function, IOCTL_METHOD Method, IOCTL_ACCESS Access)
        {
            // Example: FILE_DEVICE_UNKNOWN (0x22), write access (2), function 0x905, buffered (0)
            // gives 0x220000 | 0x8000 | 0x2414 = 0x0022A414.
            return (((uint)DeviceType << 16) | ((uint)Access << 14) | ((uint)Function << 2) | (uint)Method);
        }

        /// <summary>
        /// The codes must match the driver's own definitions bit for bit, including the access
        /// bits, or the driver rejects or misroutes the request.
        /// </summary>
        private static readonly uint IoCtl_Local_SetDriverDataRange = CTL_CODE(IOCTL_DEVICE_TYPE.FILE_DEVICE_UNKNOWN, IOCTL_FUNCS.IOCF_SetDriverDataRange, IOCTL_METHOD.METHOD_BUFFERED, IOCTL_ACCESS.FILE_WRITE_ACCESS);
        private static readonly uint IoCtl_Local_ResetDriverCounters = CTL_CODE(IOCTL_DEVICE_TYPE.FILE_DEVICE_UNKNOWN, IOCTL_FUNCS.IOCF_ResetDriverCounters, IOCTL_METHOD.METHOD_BUFFERED, IOCTL_ACCESS.FILE_WRITE_ACCESS);
        /// <summary>
        /// Only this request asks for read access; every other request carries write access.
        /// </summary>
        private static readonly uint IoCtl_Local_GetCommonDataAddress = CTL_CODE(IOCTL_DEVICE_TYPE.FILE_DEVICE_UNKNOWN, IOCTL_FUNCS.IOCF_GetCommonDataAddress, IOCTL_METHOD.METHOD_BUFFERED, IOCTL_ACCESS.FILE_READ_ACCESS);
        private static readonly uint IoCtl_Local_Notify = CTL_CODE(IOCTL_DEVICE_TYPE.FILE_DEVICE_UNKNOWN, IOCTL_FUNCS.IOCF_Notify, IOCTL_METHOD.METHOD_BUFFERED, IOCTL_ACCESS.FILE_WRITE_ACCESS);
        private static readonly uint IoCtl_Local_SetDataFormat = CTL_CODE(IOCTL_DEVICE_TYPE.FILE_DEVICE_UNKNOWN, IOCTL_FUNCS.IOCF_SetDataFormat, IOCTL_METHOD.METHOD_BUFFERED, IOCTL_ACCESS.FILE_WRITE_ACCESS);
        private static readonly uint IoCtl_Local_SetMinimalBufferSize = CTL_CODE(IOCTL_DEVICE_TYPE.FILE_DEVICE_UNKNOWN, IOCTL_FUNCS.IOCF_SetMinimalBufferSize, IOCTL_METHOD.METHOD_BUFFERED, IOCTL_ACCESS.FILE_WRITE_ACCESS);
        private static readonly uint IoCtl_Local_SetNotificationEvent = CTL_CODE(IOCTL_DEVICE_TYPE.FILE_DEVICE_UNKNOWN, IOCTL_FUNCS.IOCF_SetNotificationEvent, IOCTL_METHOD.METHOD_BUFFERED, IOCTL_ACCESS.FILE_WRITE_ACCESS);
        private static readonly uint IoCtl_Local_SetVolumeControlParams = CTL_CODE(IOCTL_DEVICE_TYPE.FILE_DEVICE_UNKNOWN, IOCTL_FUNCS.IOCF_SetVolumeControlParams, IOCTL_METHOD.METHOD_BUFFERED, IOCTL_ACCESS.FILE_WRITE_ACCESS);

        /// <summary>
        /// Sent as the first field of every request so the driver can refuse a caller built against
        /// a different layout.
        /// </summary>
        public static readonly uint ApiVersion = 3;

        public struct DriverReq
        {
            public uint ApiVer;
        };

        public struct FilterReq
        {
            private DriverReq driverReq;
        };

        private struct GetCommonDataAddressReq
        {
            public uint ApiVer;
        };

        /// <summary>
        /// Pack = 4 keeps the marshalled layout in step with the driver-side structures; changing
        /// field order or packing changes the bytes the driver reads.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 4)]
        private struct SetVolumeStateReq
        {
            public uint ApiVer;
            public RoomAudioTypes.VolumeControlStateDesc VolumeControlState;
        };

        [StructLayout(LayoutKind.Sequential, Pack = 4)]
        private struct SetVolumeControlParamsReq
        {
            public uint ApiVer;
            public RoomAudioTypes.VolumeControlParamsDesc Params;
        };

        [StructLayout(LayoutKind.Sequential, Pack = 4)]
        private struct SetMinimalBufferSizeReq
        {
            public uint ApiVer;
            public uint Frames;
        };

        [StructLayout(LayoutKind.Sequential, Pack = 4)]
        private struct SetDataFormatReq
        {
            public uint ApiVer;
            public RoomAudioTypes.DataFormatDesc DataFormat;
        };

        [StructLayout(LayoutKind.Sequential, Pack = 4)]
        private struct SetNotificationEventReq
        {
            public uint ApiVer;
            public IntPtr Event;
        };

        [StructLayout(LayoutKind.Sequential, Pack = 4)]
        private struct DriverNotificationReq
        {
            public uint ApiVer;
            public NTStatus Code;
        }

        /// <summary>
        /// Receives the user-mode address of the block shared with the driver; RoomAudioPipe reads
        /// and writes through it directly.
        /// </summary>
        public struct GetCommonDataAddressResponse
        {
            public IntPtr CommonDataAddress;
        }

        /// <summary>
        /// The response of the requests the driver answers without data.
        /// </summary>
        public struct EmptyResponse
        {
        }

        /// <summary>
        /// Unmanaged memory is freed even when the callback throws, so the pointer must not be kept
        /// past the callback.
        /// </summary>
        private static TOut WithAllocatedMemory<TOut>(int byteCount, Func<IntPtr, TOut> func)
        {
            IntPtr memPtr = Marshal.AllocHGlobal(byteCount);
            try
            {
                return func(memPtr);
            }
            finally
            {
                Marshal.FreeHGlobal(memPtr);
            }
        }

        /// <summary>
        /// Structures holding ByValArray fields are copied inline, so the buffer size comes from
        /// the runtime type rather than TRequest.
        /// </summary>
        private static TOut WithStructureAsIntPtr<TOut>(object structure, Func<IntPtr, TOut> func)
        {
            return WithAllocatedMemory(Marshal.SizeOf(structure.GetType()), (memPtr) =>
            {
                // fDeleteOld is false because the block is freshly allocated and holds no earlier
                // structure to release.
                Marshal.StructureToPtr(structure, memPtr, false);
                return func(memPtr);
            });
        }

        /// <summary>
        /// Synchronous DeviceIoControl round trip: marshals the request, gives the driver an output
        /// buffer the size of TResponse and unmarshals the reply.
        /// </summary>
        private TResponse GenericDriverRequest<TRequest, TResponse>(uint func, TRequest req) where TResponse : new()
        {
            if (req == null)
            {
                throw new ArgumentNullException(nameof(req));
            }

            // Size is taken from the runtime type, so a boxed or derived request still sends its
            // full layout.
            var requestSize = Marshal.SizeOf(req.GetType());
            var responseSize = Marshal.SizeOf(typeof(TResponse));

            return WithStructureAsIntPtr(req, (reqAsPtr) =>
            {
                return WithAllocatedMemory(responseSize, (outMemPtr) =>
                {
                    bool ret = Kernel32.DeviceIoControl(m_hfile, func,
                                reqAsPtr,
                                (uint)requestSize,
                                outMemPtr,
                                (uint)responseSize,
                                out var bytesReturned,
                                IntPtr.Zero);

                    // Any failure reported by DeviceIoControl surfaces as an exception; callers in
                    // this file do not catch it.
                    if (!ret)
                    {
                        throw new Exception("IO control failed");
                    }

                    // A short reply is an error, except for EmptyResponse where the driver is
                    // expected to write nothing back.
                    if (bytesReturned < responseSize && typeof(TResponse) != typeof(EmptyResponse))
                    {
                        throw new Exception("Too less bytes returned");
                    }

                    var resp = Marshal.PtrToStructure<TResponse>(outMemPtr);

                    if (resp == null)
                    {
                        throw new Exception("Could not unmarshal structure");
                    }

                    return resp;
                });
            });
        }

        #region Private pipe control functions

        public IntPtr GetCommonDataAddress()
        {
            var reqStruct = new GetCommonDataAddressReq
            {
                ApiVer = ApiVersion
            };

            var resp = GenericDriverRequest<GetCommonDataAddressReq, GetCommonDataAddressResponse>(IoCtl_Local_GetCommonDataAddress, reqStruct);

            return resp.CommonDataAddress;
        }

        /// <summary>
        /// Values above 960 frames are refused before anything reaches the driver.
        /// </summary>
        public void SetMinimalBufferSize(uint frames)
        {
            if (frames > 960)
            {
                throw new Exception("buffer size > 960 currently not supported");
            }

            var reqStruct = new SetMinimalBufferSizeReq
            {
                ApiVer = ApiVersion,
                Frames = frames
            };

            GenericDriverRequest<SetMinimalBufferSizeReq, EmptyResponse>(IoCtl_Local_SetMinimalBufferSize, reqStruct);
        }

        public void SetDataFormat(RoomAudioTypes.DataFormatDesc dataFormat)
        {
            var reqStruct = new SetDataFormatReq
            {
                ApiVer = ApiVersion,
                DataFormat = dataFormat
            };

            GenericDriverRequest<SetDataFormatReq, EmptyResponse>(IoCtl_Local_SetDataFormat, reqStruct);
        }

        /// <summary>
        /// The handle value is passed to the driver as is; the caller keeps the event open while
        /// the driver may signal it.
        /// </summary>
        public void SetNotificationEvent(IntPtr eventHandle)
        {

            var reqStruct = new SetNotificationEventReq
            {
                ApiVer = ApiVersion,
                Event = eventHandle
            };

            GenericDriverRequest<SetNotificationEventReq, EmptyResponse>(IoCtl_Local_SetNotificationEvent, reqStruct);
        }

        /// <summary>
        /// Tells the driver the shared block was changed; RoomAudioPipe sends it after writing a
        /// new device position.
        /// </summary>
        public void Notify(NTStatus status)
        {
            var reqStruct = new DriverNotificationReq
            {
                ApiVer = ApiVersion,
                Code = status
            };

            GenericDriverRequest<DriverNotificationReq, EmptyResponse>(IoCtl_Local_Notify, reqStruct);
        }

        #endregion
    }
}
