using System;
using System.Runtime.InteropServices;
using Unity.Collections;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Concurrent;
using UnityEngine;
using static EvnoTro.FMCoreTools;

namespace EvnoTro.FMMedia
{
    public class FMJPEGCorePlatformCommon
    {
        #if UNITY_IPHONE && !UNITY_EDITOR
		private const string libName = "__Internal";
		#else
        private const string libName = "libfmmedia";
        #endif

        #region Native Methods

        [DllImport(libName, CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr fmjpeg_encoder_create();

        [DllImport(libName, CallingConvention = CallingConvention.Cdecl)]
        private static extern int fmjpeg_encoder_open(IntPtr handle);

        [DllImport(libName, CallingConvention = CallingConvention.Cdecl)]
        private static extern void fmjpeg_encoder_close(IntPtr handle);

        [DllImport(libName, CallingConvention = CallingConvention.Cdecl)]
        private static extern UIntPtr fmjpeg_encoder_encode(IntPtr handle, IntPtr yuvPtr, int width, int height, int quality, bool enableOptimize, IntPtr jpegBuffer);

        [DllImport(libName, CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr fmjpeg_decoder_create();

        [DllImport(libName, CallingConvention = CallingConvention.Cdecl)]
        private static extern int fmjpeg_decoder_open(IntPtr handle);

        [DllImport(libName, CallingConvention = CallingConvention.Cdecl)]
        private static extern void fmjpeg_decoder_close(IntPtr handle);

        [DllImport(libName, CallingConvention = CallingConvention.Cdecl)]
        private static extern int fmjpeg_decoder_decode(IntPtr handle, IntPtr jpegPtr, int jpegSize, IntPtr yuvBuffer, int yuvBufferSize);

        [DllImport(libName, CallingConvention = CallingConvention.Cdecl)]
        private static extern UIntPtr fmjpeg_decoder_getYUVSize(IntPtr handle, IntPtr jpegPtr, int jpegSize);

        [DllImport(libName, CallingConvention = CallingConvention.Cdecl)]
        private static extern int fmjpeg_decoder_getWidth(IntPtr handle);

        [DllImport(libName, CallingConvention = CallingConvention.Cdecl)]
        private static extern int fmjpeg_decoder_getHeight(IntPtr handle);

        #endregion
        public class FMJPEGEncoder : FMJPEGCore.FMJPEGEncoder
        {
            private IntPtr tjHandle = IntPtr.Zero;
            private readonly object tjLock = new object();

            ~FMJPEGEncoder()
            {
                Dispose();
            }
            public override void Dispose()
            {
                // Waits for a running encode, which uses the handle.
                lock (tjLock)
                {
                    if (tjHandle != IntPtr.Zero)
                    {
                        fmjpeg_encoder_close(tjHandle);
                        tjHandle = IntPtr.Zero;
                    }
                }
                AppendQueueFMFrame.Clear();
            }

            public override bool Open(System.Action<byte[]> inputCallback, ushort inputLabel)
            {
                Label = inputLabel;
                Callback = inputCallback;
                bool isSuccess = false;
                try
                {
                    tjHandle = fmjpeg_encoder_create();
                    int rc = fmjpeg_encoder_open(tjHandle);
                    if (tjHandle != IntPtr.Zero && rc == 0)
                    {
                        isSuccess = true;
                    }
                    if (rc != 0)
                    {
                        fmjpeg_encoder_close(tjHandle);
                        tjHandle = IntPtr.Zero;
                    }

                    Debug.Log("FMFM COMMON JPEG: " + rc);

                }
                catch
                {
                    fmjpeg_encoder_close(tjHandle);
                }
                Ready = isSuccess;
                return isSuccess;
            }

            public override void Encode(byte[] inputRawData, int inputWidth, int inputHeight, int inputQuality, FMMediaCompressionMode compressionMode, bool asyncMode)
            {
                EncodeYUVToJPEG(inputRawData, inputWidth, inputHeight, inputQuality, compressionMode, asyncMode);
            }

            private void EncodeYUVToJPEG(byte[] inputYUV, int inputWidth, int inputHeight, int inputQuality, FMMediaCompressionMode compressionMode, bool asyncMode)
            {
                if (tjHandle == IntPtr.Zero)
                {
                    return;
                }
                FMFrameData yuvFrame = new FMFrameData();
                yuvFrame.YUVData = inputYUV;
                yuvFrame.Width = inputWidth;
                yuvFrame.Height = inputHeight;
                yuvFrame.Quality = inputQuality;
                yuvFrame.CompressionMode = compressionMode;

                if (GetFMFrameCount() < 2)
                    AppendQueueFMFrame.Enqueue(yuvFrame);
                if (!Encoding)
                {
                    Encoding = true;
                    if (asyncMode == false)
                        EncodeYUVToJPEGTask(GetTheLatestFMFrame());
                    else
                    {
                        Task.Run(() =>
                        {
                            EncodeYUVToJPEGTask(GetTheLatestFMFrame());
                        });
                    }
                }
            }

            private void EncodeYUVToJPEGTask(FMFrameData inputFrame)
            {
                byte[] jpegBytes = null;
                IntPtr yuvPtr = IntPtr.Zero;
                IntPtr jpegBuffer = IntPtr.Zero;
                try
                {
                    yuvPtr = inputFrame.YUVData.ConvertToIntPtr();
                    jpegBuffer = System.Runtime.InteropServices.Marshal.AllocHGlobal(inputFrame.YUVData.Length);  // JPEG buffer pointer
                    ulong jpegSize = 0;
                    lock (tjLock)
                    {
                        // Dispose may have closed the handle since this encode was queued.
                        if (tjHandle != IntPtr.Zero)
                            jpegSize = (ulong)fmjpeg_encoder_encode(tjHandle, yuvPtr, inputFrame.Width, inputFrame.Height, inputFrame.Quality, inputFrame.CompressionMode == FMMediaCompressionMode.OptimizeForSize, jpegBuffer);
                    }
                    if (jpegBuffer != IntPtr.Zero && jpegSize > 0)
                    {
                        jpegBytes = FMCoreTools.ConvertToByteArray(jpegBuffer, (int)jpegSize);
                    }
                }
                catch
                {

                }
                finally
                {
                    Encoding = false;
                    if (yuvPtr != IntPtr.Zero)
                    {
                        System.Runtime.InteropServices.Marshal.FreeHGlobal(yuvPtr); // Free buffer
                    }
                    if (jpegBuffer != IntPtr.Zero)
                    {
                        System.Runtime.InteropServices.Marshal.FreeHGlobal(jpegBuffer); // Free buffer
                    }
                }

                CallbackInOrder(jpegBytes);
            }

            private void CallbackInOrder(byte[] inputData)
            {
                int currentSeq = Interlocked.Increment(ref sequenceCounter);

                callbackResults.TryAdd(currentSeq, inputData);

                lock (callbackLock)
                {
                    while (lastProcessedSequence < sequenceCounter)
                    {
                        if (callbackResults.TryRemove(lastProcessedSequence + 1, out byte[] nextResult))
                        {
                            Callback.Invoke(nextResult);
                            lastProcessedSequence += 1;
                        }
                    }
                }
            }
        }

        public class FMJPEGDecoder : FMJPEGCore.FMJPEGDecoder
        {
            private IntPtr tjHandle = IntPtr.Zero;

            private System.Threading.CancellationTokenSource cancellationTokenSource_global;
            private readonly object tjLock = new object();

            ~FMJPEGDecoder()
            {
                Dispose();
            }

            private bool stoppedOrCancelled()
            {
                return cancellationTokenSource_global.IsCancellationRequested;
            }

            private void InitAsyncTokenSource()
            {
                cancellationTokenSource_global = new System.Threading.CancellationTokenSource();
            }

            private void StopAllAsync()
            {
                if (cancellationTokenSource_global != null)
                {
                    if (!cancellationTokenSource_global.IsCancellationRequested)
                        cancellationTokenSource_global.Cancel();
                }
            }

            public override void Dispose()
            {
                StopAllAsync();

                // Waits for a running decode, which uses the handle.
                lock (tjLock)
                {
                    if (tjHandle != IntPtr.Zero)
                    {
                        fmjpeg_decoder_close(tjHandle);
                        tjHandle = IntPtr.Zero;
                    }
                }
                AppendQueueInputJPEGBuffer.Clear();
            }

            public override bool Open(System.Action<FMFrameData> inputCallback, ushort inputLabel)
            {
                Label = inputLabel;
                Callback = inputCallback;
                InitAsyncTokenSource();
                bool isSuccess = false;
                try
                {
                    tjHandle = fmjpeg_decoder_create();
                    int rc = fmjpeg_decoder_open(tjHandle);
                    if (tjHandle != IntPtr.Zero && rc == 0)
                    {
                        isSuccess = true;
                    }
                    if (rc != 0)
                    {
                        fmjpeg_decoder_close(tjHandle);
                        tjHandle = IntPtr.Zero;
                    }

                }
                catch
                {
                    fmjpeg_decoder_close(tjHandle);
                }
                Ready = isSuccess;
                return isSuccess;
            }

            public override void Decode(byte[] inputJPEGBuffer, bool asyncMode)
            {
                DecodeJPEGToYUVAsync(inputJPEGBuffer, asyncMode);
            }

            private async void DecodeJPEGToYUVAsync(byte[] inputJPEGBuffer, bool asyncMode)
            {
                if (tjHandle == IntPtr.Zero)
                {
                    return;
                }
                if (AppendQueueInputJPEGBuffer.Count < 2)
                    AppendQueueInputJPEGBuffer.Enqueue(inputJPEGBuffer);
                if (!Decoding)
                {
                    Decoding = true;
                    try
                    {
                        FMFrameData yuvFrame = new FMFrameData();
                        if (asyncMode)
                            yuvFrame = await Task.Run(() => DecodeJPEGToYUV(GetTheLatestJPEG()));
                        else
                            yuvFrame = DecodeJPEGToYUV(GetTheLatestJPEG());
                        Callback.Invoke(yuvFrame);
                    }
                    finally
                    {
                        Decoding = false;
                    }
                }
                await AsyncTask.Yield();
            }

            private FMFrameData DecodeJPEGToYUV(byte[] inputJPEG)
            {
                FMFrameData yuvFrame = new FMFrameData();
                IntPtr jpegPtr = IntPtr.Zero;
                lock (tjLock)
                {
                    try
                    {
                        // Dispose may have closed the handle since this decode was queued.
                        if (stoppedOrCancelled()) return yuvFrame;
                        jpegPtr = inputJPEG.ConvertToIntPtr();
                        ulong yuvSize = (ulong)fmjpeg_decoder_getYUVSize(tjHandle, jpegPtr, inputJPEG.Length); // get YUV buffer size
                        yuvFrame.YUVPtr = System.Runtime.InteropServices.Marshal.AllocHGlobal((int)yuvSize);  // YUV buffer pointer
                        var rc = fmjpeg_decoder_decode(tjHandle, jpegPtr, inputJPEG.Length, yuvFrame.YUVPtr, (int)yuvSize); // get YUV
                        if ((int)yuvSize >= rc && rc > 0)
                        {
                            yuvFrame.Width = fmjpeg_decoder_getWidth(tjHandle);
                            yuvFrame.Height = fmjpeg_decoder_getHeight(tjHandle);
                            yuvFrame.YUVPtrLength = rc;
                        }
                        else
                        {
                            yuvFrame.Dispose();
                        }
                    }
                    catch
                    {
                        yuvFrame.Dispose();
                    }
                    finally
                    {
                        if (jpegPtr != IntPtr.Zero)
                        {
                            System.Runtime.InteropServices.Marshal.FreeHGlobal(jpegPtr);
                        }
                    }
                }
                return yuvFrame;
            }


        }
    }
}
