// Stand-in for Unity.Collections' NativeArray<T>: a fixed-length array in unmanaged memory
// (Marshal.AllocHGlobal), so the pointer from GetUnsafePtr stays put.
using System;
using System.Runtime.InteropServices;

namespace Unity.Collections
{
    public enum Allocator
    {
        Invalid,
        None,
        Temp,
        TempJob,
        Persistent
    }

    public enum NativeArrayOptions
    {
        UninitializedMemory,
        ClearMemory
    }

    /// <summary>
    /// The memory behind one or more NativeArray copies: disposing any copy frees it for all, and
    /// memory nobody disposed is freed when it is collected.
    /// </summary>
    internal sealed class NativeBuffer
    {
        internal IntPtr Ptr;
        private readonly long _bytes;

        internal NativeBuffer(long bytes, bool clear)
        {
            _bytes = Math.Max(bytes, 1);
            Ptr = Marshal.AllocHGlobal((IntPtr)_bytes);
            GC.AddMemoryPressure(_bytes);
            if (clear) memset(Ptr, 0, (UIntPtr)(ulong)_bytes);
        }

        ~NativeBuffer() => Free();

        internal void Free()
        {
            IntPtr p = Ptr;
            Ptr = IntPtr.Zero;
            if (p == IntPtr.Zero) return;
            Marshal.FreeHGlobal(p);
            GC.RemoveMemoryPressure(_bytes);
        }

        [DllImport("libc")]
        private static extern IntPtr memset(IntPtr dest, int value, UIntPtr count);
    }

    public struct NativeArray<T> : IDisposable, IEquatable<NativeArray<T>> where T : struct
    {
        internal static readonly int ElementSize = Marshal.SizeOf<T>();
        internal NativeBuffer _buffer;
        private readonly int _length;
        /// <summary>
        /// A view (a texture's pixels, readback data) does not own its memory: Dispose refuses it, as
        /// the engine does.
        /// </summary>
        private readonly bool _view;

        public NativeArray(int length, Allocator allocator, NativeArrayOptions options = NativeArrayOptions.ClearMemory)
        {
            _buffer = new NativeBuffer((long)length * ElementSize, options == NativeArrayOptions.ClearMemory);
            _length = length;
            _view = false;
        }

        public NativeArray(T[] array, Allocator allocator) : this(array.Length, allocator, NativeArrayOptions.UninitializedMemory)
        {
            CopyFrom(array);
        }

        internal NativeArray(NativeBuffer buffer, long bytes)
        {
            _buffer = buffer;
            _length = (int)(bytes / ElementSize);
            _view = true;
        }

        public int Length => _length;
        public bool IsCreated => _buffer != null && _buffer.Ptr != IntPtr.Zero;
        internal IntPtr Ptr => _buffer?.Ptr ?? IntPtr.Zero;
        internal long Bytes => (long)_length * ElementSize;

        public T this[int index]
        {
            get => Marshal.PtrToStructure<T>(At(index));
            set => Marshal.StructureToPtr(value, At(index), false);
        }

        private IntPtr At(int index)
        {
            if ((uint)index >= (uint)_length || !IsCreated) throw new IndexOutOfRangeException($"Index {index} is out of range of '{_length}' Length.");
            return Ptr + index * ElementSize;
        }

        public void Dispose()
        {
            if (_view) throw new InvalidOperationException("This NativeArray views memory it does not own and cannot be disposed");
            _buffer?.Free();
            _buffer = null;
        }

        public void CopyFrom(T[] array) => Copy(array, true);
        public void CopyTo(T[] array) => Copy(array, false);

        public T[] ToArray()
        {
            var array = new T[_length];
            CopyTo(array);
            return array;
        }

        private unsafe void Copy(T[] array, bool into)
        {
            if (array.Length != _length) throw new ArgumentException("source and destination length must be the same");
            GCHandle handle = GCHandle.Alloc(array, GCHandleType.Pinned);
            try
            {
                void* managed = (void*)handle.AddrOfPinnedObject(), native = (void*)Ptr;
                if (into) Buffer.MemoryCopy(managed, native, Bytes, Bytes);
                else Buffer.MemoryCopy(native, managed, Bytes, Bytes);
            }
            finally
            {
                handle.Free();
            }
        }

        public bool Equals(NativeArray<T> other) => _buffer == other._buffer && _length == other._length;
        public override bool Equals(object obj) => obj is NativeArray<T> other && Equals(other);
        public override int GetHashCode() => (_buffer?.GetHashCode() ?? 0) * 397 ^ _length;
        public static bool operator ==(NativeArray<T> left, NativeArray<T> right) => left.Equals(right);
        public static bool operator !=(NativeArray<T> left, NativeArray<T> right) => !left.Equals(right);
    }
}

namespace Unity.Collections.LowLevel.Unsafe
{
    public static unsafe class NativeArrayUnsafeUtility
    {
        public static void* GetUnsafePtr<T>(this NativeArray<T> nativeArray) where T : struct => (void*)nativeArray.Ptr;
    }
}
