/*
 * Compresses and decompresses byte arrays with gzip through a native library called over P/Invoke,
 * and offers extension, async and coroutine entry points that pick where that work runs. FMZipCore
 * copies the managed array into unmanaged memory, has the native routine write into a second
 * unmanaged buffer sized beforehand, copies the written bytes back and frees both buffers in
 * finally; its failures come back as null. FMZipProcessMode chooses between working on the
 * caller's thread (LowLatency) and on a thread-pool task (HighPerformance). The coroutine versions
 * poll a completion flag each frame and yield the result last, which RunCOR hands to a callback.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;

namespace EvnoTro.FMZip
{
    public static class FMZipCore
    {
        /// <summary>
        /// Every native import below binds to this library with the Cdecl convention.
        /// </summary>
        private const string libName = "libfmzip";

        // Deflate cannot expand its input by more than 1032:1 (a 258-byte match coded in two bits).
        private const ulong maxDeflateRatio = 1032;

        [DllImport(libName, CallingConvention = CallingConvention.Cdecl)]
        private static extern nuint fmzip_gzip_compressBound(int inputSize);

        [DllImport(libName, CallingConvention = CallingConvention.Cdecl)]
        private static extern nuint fmzip_gzip_compress(IntPtr inputData, int inputSize, IntPtr compressedData, int compressionLevel);

        [DllImport(libName, CallingConvention = CallingConvention.Cdecl)]
        private static extern nuint fmzip_gzip_decompress(IntPtr compressedData, int compressedSize, IntPtr outputData, int outputSize);

        [DllImport(libName, CallingConvention = CallingConvention.Cdecl)]
        private static extern uint fmzip_gzip_get_uncompressed_size(IntPtr compressedData, int compressedSize);

        /// <summary>
        /// Asks the native side for the largest output an input of this length can produce, so
        /// Compress can size its output buffer before compressing.
        /// </summary>
        private static int CompressBound(int inputSize)
        {
            return (int)fmzip_gzip_compressBound(inputSize);
        }

        /// <summary>
        /// Returns null for null or empty input, when the native call reports zero bytes, or when
        /// an exception is thrown (which is logged); the level is passed as the enum's integer
        /// value.
        /// </summary>
        public static byte[] Compress(byte[] input, FMZipCompressionLevel compressionLevel)
        {
            if (input == null || input.Length == 0) { return null; }
            byte[] compressedBytes = null;
            var inputDataPtr = IntPtr.Zero;
            var compressedDataPtr = IntPtr.Zero;
            try
            {
                inputDataPtr = FMCoreTools.ConvertToIntPtr(input);
                compressedDataPtr = Marshal.AllocHGlobal(CompressBound(input.Length));
                // The native call returns how many bytes it wrote; only that prefix of the buffer
                // is copied back, and zero counts as failure.
                int compressedSize = (int)fmzip_gzip_compress(inputDataPtr, input.Length, compressedDataPtr, (int)compressionLevel);
                if (compressedSize > 0) { 
                    compressedBytes = FMCoreTools.ConvertToByteArray(compressedDataPtr, compressedSize); }
            }
            catch(Exception e)
            {
                Debug.Log("compressedSize: failed  | "+e.ToString());
            }
            finally
            {
                // Both pointers start as IntPtr.Zero, so if an earlier step throws, finally frees
                // only what was actually allocated.
                if (inputDataPtr != IntPtr.Zero)
                    Marshal.FreeHGlobal(inputDataPtr);
                if (compressedDataPtr != IntPtr.Zero)
                    Marshal.FreeHGlobal(compressedDataPtr);
            }

            return compressedBytes;
        }

        /// <summary>
        /// Requires gzip's fixed 10-byte header length and checks the magic bytes 1f 8b plus method
        /// 8 (deflate).
        /// </summary>
        private static bool isValidGzipHeader(byte[] data)
        {
            if (data.Length < 10) return false;  

            return (data[0] == 0x1f && data[1] == 0x8b && data[2] == 0x08);
        }

        /// <summary>
        /// Reads the last four bytes, where gzip stores the uncompressed length modulo 2^32;
        /// Decompress only calls this after the 10-byte header check, so the offset is never
        /// negative.
        /// </summary>
        private static uint GetUncompressedSize(byte[] compressedData)
        {
            return BitConverter.ToUInt32(compressedData, compressedData.Length - 4);  
        }


        public static byte[] Decompress(byte[] compressedInput)
        {
            if (compressedInput == null || compressedInput.Length == 0) { return null; }
            if (!isValidGzipHeader(compressedInput)) { return null; }
            byte[] decompressedBytes = null;
            var compressedDataPtr = IntPtr.Zero;
            var uncompressedDataPtr = IntPtr.Zero;
            try
            {
                compressedDataPtr = FMCoreTools.ConvertToIntPtr(compressedInput);
                uint uncompressedSize = GetUncompressedSize(compressedInput);
                // The trailer value is rejected before any allocation when it cannot fit the int
                // taken by AllocHGlobal or exceeds the deflate expansion limit: a 100-byte input
                // may claim at most 103,200 bytes. A rejected size is logged and the method
                // returns null.
                if (uncompressedSize > int.MaxValue || uncompressedSize > (ulong)compressedInput.Length * maxDeflateRatio)
                {
                    Debug.Log("uncompressedSize: failed | invalid size " + uncompressedSize);
                }
                else
                {
                    // The output buffer is exactly the size the trailer claims, and that size is
                    // passed to the native call as the limit for what it may write.
                    uncompressedDataPtr = Marshal.AllocHGlobal((int)uncompressedSize);
                    int decompressedSize = (int)fmzip_gzip_decompress(compressedDataPtr, compressedInput.Length, uncompressedDataPtr, (int)uncompressedSize);
                    if (decompressedSize > 0) { decompressedBytes = FMCoreTools.ConvertToByteArray(uncompressedDataPtr, decompressedSize); }
                }
            }
            catch (Exception e)
            {

                    Debug.Log("uncompressedSize: failed " + e.ToString());
            }
            finally
            {
                if (compressedDataPtr != IntPtr.Zero)
                    Marshal.FreeHGlobal(compressedDataPtr);
                if (uncompressedDataPtr != IntPtr.Zero)
                    Marshal.FreeHGlobal(uncompressedDataPtr);
            }

            return decompressedBytes;
        }

    }



    public static class FMZipHelper
    {
        /// <summary>
        /// Thin extension wrappers over FMZipCore; a null array returns null without reaching the
        /// native code.
        /// </summary>
        public static byte[] FMZipBytes(this byte[] RawBytes, FMZipCompressionLevel compressionLevel)
        {
            if (RawBytes == null) { return null; }
            return FMZipCore.Compress(RawBytes, compressionLevel);
        }
        public static byte[] FMUnzipBytes(this byte[] ZipBytes)
        {
            if (ZipBytes == null) { return null; }
            return FMZipCore.Decompress(ZipBytes);
        }


        /// <summary>
        /// None yields null rather than compressed bytes, LowLatency compresses on the calling
        /// thread and HighPerformance on a thread-pool task. Only OperationCanceledException is
        /// caught, turning into a null result.
        /// </summary>
        public static async Task<byte[]> FMZippedByteAsync(byte[] inputByte, FMZipCompressionLevel compressionLevel, FMZipProcessMode inputGZipMode, CancellationToken ct)
        {
            try
            {
                switch (inputGZipMode)
                {
                    case FMZipProcessMode.None:
                        return null;
                    case FMZipProcessMode.LowLatency:
                        return inputByte.FMZipBytes(compressionLevel);
                    case FMZipProcessMode.HighPerformance:
                        return await Task.Run(() =>
                        {
                            return inputByte.FMZipBytes(compressionLevel);
                        });
                    default:
                        return null;
                }
            }
            catch (OperationCanceledException) { };
            return null;
        }
        /// <summary>
        /// Unlike compression, None and any unlisted mode still decompress, synchronously. The
        /// HighPerformance lambda swallows every exception and returns null.
        /// </summary>
        public static async Task<byte[]> FMUnzippedByteAsync(byte[] inputByte, CancellationToken ct, FMZipProcessMode inputGZipMode = FMZipProcessMode.LowLatency)
        {
            try
            {
                switch (inputGZipMode)
                {
                    case FMZipProcessMode.None:
                        return inputByte.FMUnzipBytes();
                    case FMZipProcessMode.LowLatency:
                        return inputByte.FMUnzipBytes();
                    case FMZipProcessMode.HighPerformance:
                        return await Task.Run(() =>
                        {
                            try
                            {
                                return inputByte.FMUnzipBytes();
                            }
                            catch
                            {
                                return null;
                            }
                        });
                    default:
                        return inputByte.FMUnzipBytes();
                }
            }
            catch (OperationCanceledException) { };
            return null;
        }

        /// <summary>
        /// Steps the inner coroutine and re-yields each value, so the caller waits the same frames,
        /// then casts the last yielded value to T and passes it to output. If the inner coroutine
        /// yields nothing, output gets null.
        /// </summary>
        public static IEnumerator RunCOR<T>(IEnumerator target, Action<T> output)
        {
            object result = null;
            while (target.MoveNext())
            {
                result = target.Current;
                yield return result;
            }
            output((T)result);
        }
        public static IEnumerator FMZippedByteCOR(byte[] inputByte,
            FMZipCompressionLevel compressionLevel,
            FMZipProcessMode inputGZipMode)
        {
            // Starts empty, so modes other than the two handled, and exceptions, yield an empty
            // array. A null returned by Compress replaces it with null.
            byte[] _zippedByte = new byte[0];
            if (inputGZipMode == FMZipProcessMode.LowLatency)
            {
                try
                {
                    _zippedByte = inputByte.FMZipBytes(compressionLevel);
                }
                catch
                {

                }
            }
            else if (inputGZipMode == FMZipProcessMode.HighPerformance)
            {
                // The background task works on a private copy, so the caller may change inputByte
                // during the frames spent waiting.
                byte[] _bufferByte = new byte[inputByte.Length];
                Buffer.BlockCopy(inputByte, 0, _bufferByte, 0, inputByte.Length);
                bool _taskCompleted = false;
                Task.Run(() =>
                {
                    try
                    {
                        _zippedByte = _bufferByte.FMZipBytes(compressionLevel);
                    }
                    catch
                    {

                    }
                    // Set even when compression throws, so the frame loop below always ends. The
                    // volatile write makes the result visible before the flag.
                    Volatile.Write(ref _taskCompleted, true);
                });
                // Yields null once per frame until the task finishes. RunCOR forwards these too,
                // but only the final value becomes its result.
                while (Volatile.Read(ref _taskCompleted) == false)
                {
                    yield return null;
                }
            }
            // The last value yielded is the compressed array (or the empty/null fallback), which
            // is what RunCOR delivers.
            yield return _zippedByte;
        }
        public static IEnumerator FMUnzippedByteCOR(byte[] inputByte,
            FMZipProcessMode inputGZipMode = FMZipProcessMode.LowLatency)
        {
            // Same fallback as compression: unhandled modes and exceptions yield an empty array,
            // while a null from Decompress yields null.
            byte[] _unzippedByte = new byte[0];
            if (inputGZipMode == FMZipProcessMode.LowLatency)
            {
                try
                {
                    _unzippedByte = inputByte.FMUnzipBytes();
                }
                catch
                {

                }
            }
            else if (inputGZipMode == FMZipProcessMode.HighPerformance)
            {
                // Snapshot of the input for the worker task, as in compression.
                byte[] _bufferByte = new byte[inputByte.Length];
                Buffer.BlockCopy(inputByte, 0, _bufferByte, 0, inputByte.Length);
                bool _taskCompleted = false;
                Task.Run(() =>
                {
                    try
                    {
                        _unzippedByte = _bufferByte.FMUnzipBytes();
                    }
                    catch
                    {
                    }
                    // Set after the try block, so the frame loop ends even when decompression
                    // throws.
                    Volatile.Write(ref _taskCompleted, true);
                });
                while (Volatile.Read(ref _taskCompleted) == false)
                {
                    yield return null;
                }
            }
            yield return _unzippedByte;
        }
    }
}
