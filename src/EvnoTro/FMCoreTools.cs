using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;

namespace EvnoTro
{
    /// <summary>
    /// Copies between managed arrays, unmanaged memory and NativeArrays for the codecs and the
    /// capture. Callers free what it allocates: Marshal.FreeHGlobal for pointers, Dispose for arrays.
    /// </summary>
    public static class FMCoreTools
    {
        /// <summary>
        /// Copies length bytes from ptr into a new unmanaged block.
        /// </summary>
        public static unsafe IntPtr CopyToIntPtr(IntPtr ptr, int length)
        {
            IntPtr copy = Marshal.AllocHGlobal(length);
            Buffer.MemoryCopy((void*)ptr, (void*)copy, length, length);
            return copy;
        }

        public static unsafe NativeArray<byte> ConvertToNativeArray(IntPtr ptr, int length, Allocator allocator)
        {
            NativeArray<byte> array = new NativeArray<byte>(length, allocator);
            Buffer.MemoryCopy((void*)ptr, NativeArrayUnsafeUtility.GetUnsafePtr(array), length, length);
            return array;
        }

        /// <summary>
        /// Copies the array into target, replacing target when it is missing or of another length.
        /// </summary>
        public static void NativeArrayCopyTo(NativeArray<byte> array, ref byte[] target)
        {
            if (target == null || target.Length != array.Length) target = new byte[array.Length];
            array.CopyTo(target);
        }

        public static IntPtr ConvertToIntPtr(this byte[] data)
        {
            IntPtr ptr = Marshal.AllocHGlobal(data.Length);
            Marshal.Copy(data, 0, ptr, data.Length);
            return ptr;
        }

        public static byte[] ConvertToByteArray(IntPtr ptr, int length)
        {
            byte[] data = new byte[length];
            Marshal.Copy(ptr, data, 0, length);
            return data;
        }

        /// <summary>
        /// Awaited on the main thread, these resume there (on the engine's synchronization context).
        /// </summary>
        public static class AsyncTask
        {
            public static Task Delay(int milliseconds)
            {
                return Task.Delay(milliseconds);
            }

            public static YieldAwaitable Yield()
            {
                return Task.Yield();
            }
        }
    }
}
