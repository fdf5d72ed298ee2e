using System;
using System.Runtime.InteropServices;

namespace dalviNo.Helper
{
    /// <summary>
    /// T must have a blittable or marshalable layout that Marshal.SizeOf accepts.
    /// </summary>
    public static class MarshalHelper<T> where T : new()
    {
        public static byte[] Format(T data)
        {
            int size = Marshal.SizeOf(data);
            byte[] ret = new byte[size];

            IntPtr ptr = Marshal.AllocHGlobal(size);

            // fDeleteOld is false because the block was freshly allocated and not initialised,
            // so it holds no previous contents to free.
            Marshal.StructureToPtr(data, ptr, false);

            Marshal.Copy(ptr, ret, 0, size);

            // Skipped if an earlier call throws, in which case the unmanaged block is not freed.
            Marshal.FreeHGlobal(ptr);

            return ret;
        }

        /// <summary>
        /// raw must hold at least offset plus the struct size in bytes, or Marshal.Copy throws
        /// before the block is freed.
        /// </summary>
        public static T Parse(byte[] raw, uint offset = 0)
        {
            T data = new();
            int size = Marshal.SizeOf(data);
            IntPtr p = Marshal.AllocHGlobal(size);

            Marshal.Copy(raw, (int)offset, p, size);
            data = (T)Marshal.PtrToStructure(p, data.GetType())!;
            Marshal.FreeHGlobal(p);

            return data;
        }
    }
}
