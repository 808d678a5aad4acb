/*
 * Binds the native libfmmedia VP8 functions through P/Invoke and wraps them in an encoder and a
 * decoder. The encoder opens a native handle from the stream settings, keeps at most two raw YUV
 * buffers queued, and runs one encode at a time on the calling thread or the thread pool. It hands
 * each encoded packet to Callback in the order the results arrive. The decoder queues VP8 packets,
 * decodes all waiting ones in a single pass while keeping only the newest frame, and passes that
 * frame to Callback. Both must be opened before use; Dispose cancels pending work, closes the
 * native handle and clears the queues.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;
namespace EvnoTro.FMMedia
{
    public class FMVPXCorePlatformCommon
    {
        [DllImport(libName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void fmvpx_free_memory(IntPtr inputIntPtr);

        /// <summary>
        /// Open converts the bitrate to kbps and clamps the other values before calling this.
        /// </summary>
        [DllImport(libName, CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr fmvpx_encoder_create(
            int width,
            int height,
            int fps,
            int bitrate,
            int maxKeyframeInterval,
            int motionEstimationLevel,
            int encodingPassCount,
            int threadCount
        );

        [DllImport(libName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int fmvpx_encoder_open(IntPtr encoder);

        [DllImport(libName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void fmvpx_encoder_close(IntPtr encoder);

        [DllImport(libName, CallingConvention = CallingConvention.Cdecl)]
        public static extern UIntPtr fmvpx_encoder_encode(IntPtr encoder, IntPtr yuvData, int width, int height, IntPtr vp8Frame); //UIntPtr == SIZET



        [DllImport(libName, CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr fmvpx_decoder_create(int width, int height, int threadCount);

        [DllImport(libName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int fmvpx_decoder_open(IntPtr encoder);

        [DllImport(libName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void fmvpx_decoder_close(IntPtr encoder);

        /// <summary>
        /// Returns the decoded byte count, which DecodeVP8ToYUV checks against yuvBufferSize.
        /// </summary>
        [DllImport(libName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int fmvpx_decoder_decode(IntPtr decoder, IntPtr encodedData, int encodedSize, IntPtr yuvBuffer, int yuvBufferSize);

        [DllImport(libName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int fmvpx_decoder_getWidth(IntPtr encoder);

        [DllImport(libName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int fmvpx_decoder_getHeight(IntPtr encoder);





        public class FMVP8Encoder : FMVPXCore.FMVP8Encoder
        {
            private CancellationTokenSource cancellationTokenSource_global;

            private bool stoppedOrCancelled()
            {
                return cancellationTokenSource_global.IsCancellationRequested;
            }

            private void InitAsyncTokenSource()
            {
                cancellationTokenSource_global = new CancellationTokenSource();
            }

            private void StopAllAsync()
            {
                if (cancellationTokenSource_global != null && !cancellationTokenSource_global.IsCancellationRequested)
                {
                    cancellationTokenSource_global.Cancel();
                }
            }

            /// <summary>
            /// Cancels the token, closes the native encoder and empties both queues. The handle is
            /// zeroed, so a repeat call skips the close.
            /// </summary>
            public override void Dispose()
            {
                StopAllAsync();
                GC.SuppressFinalize(this);
                if (encoder != IntPtr.Zero)
                {
                    fmvpx_encoder_close(encoder);
                    encoder = IntPtr.Zero;
                }
                AppendQueueInputYUV.Clear();
                AppendQueueOutputVP8.Clear();
            }

            public override void Release()
            { }

            public override void Close()
            {
                Dispose();
            }

            //encoder is not required to be opened with exact width as encoding YUV.
            //for example, it's normal to pass color: 1024 x 1024 to encoder, while opening encoder with 1024x768 resolution.
            //Unity Texture2D can have width and height greater than screen/window resolution
            public override bool Open(
                int inputWidth, 
                int inputHeight, 
                int inputFramerate, 
                int inputBitrate, 
                int maxKeyframeInterval,
                int motionEstimationLevel,
                int encodingPassCount, 
                int threadCount, 
                Action<byte[]> inputCallback, 
                ushort inputLabel)
            {
                Label = inputLabel;
                Callback = inputCallback;

                Width = inputWidth;
                Height = inputHeight;
                Framerate = inputFramerate;
                Bitrate = inputBitrate;


                //VP8 bitrate is in kbps unlike VP9 codec, which is in bps
                int kbps = Mathf.CeilToInt(Bitrate / 1000.0f);

                InitAsyncTokenSource();

                bool result = false;

                // Threads are limited to half the logical processors, e.g. 8 processors allow at
                // most 4. The bitrate above is rounded up to kbps, e.g. 2,500,000 bps → 2500 and
                // 1,500 → 2.
                threadCount = Mathf.Clamp(threadCount, 1, SystemInfo.processorCount / 2);

                // The keyframe interval is clamped to 1..framerate × 10, e.g. at 30 fps up to 300
                // frames. Motion estimation is clamped to -16..16.
                encoder = fmvpx_encoder_create(
                    inputWidth,
                    inputHeight,
                    inputFramerate,
                    kbps,
                    Mathf.Clamp(maxKeyframeInterval, 1, inputFramerate * 10),
                    Mathf.Clamp(motionEstimationLevel, -16, 16),
                    encodingPassCount,
                    threadCount);

                int resultInt = fmvpx_encoder_open(encoder);
                // Success needs both a non-zero handle and a return of 0 from open, the
                // VPX_CODEC_OK value.
                if (encoder != IntPtr.Zero && resultInt == 0)
                {
                    result = true;
                }
                Debug.Log("FMFM: VP8 Encoder Open(libvpx) result: " 
                    + resultInt.ToString() 
                    + " | " + inputWidth.ToString() + " x " + inputHeight.ToString()
                    + " | bitrate(kbps): " + kbps.ToString()
                    + " | thread used: " + threadCount.ToString());

                Ready = result;
                return result;
            }

            /// <summary>
            /// A null input skips encoding and reports null straight to Callback.
            /// </summary>
            public override void Encode(byte[] inputRawData, bool asyncMode)
            { 
                if(inputRawData ==null)
                {
                    Callback(null);
                    return;
                }
                EncodeYUVToVP8(inputRawData, asyncMode);
            }



            /// <summary>
            /// When two buffers are already waiting, the new one is dropped. The Encoding flag
            /// allows only one encode in flight; a call that finds it set only queues its data.
            /// </summary>
            public void EncodeYUVToVP8(byte[] inputYUV, bool asyncMode)
            {
                if (GetYUVCount() < 2)
                {
                    AppendQueueInputYUV.Enqueue(inputYUV);
                }

                if (!Encoding)
                {
                    Encoding = true;
                    if (asyncMode)
                    {
                        Task.Run(() =>//move on other thread
                        {
                            EncodeYUVToVP8Task(GetTheLatestYUV());
                        });
                    }
                    else
                    {
                        EncodeYUVToVP8Task(GetTheLatestYUV());
                    }
                }
            }

            /// <summary>
            /// Copies the YUV into unmanaged memory and gives the native encoder an output buffer
            /// of the same byte size. A zero return, or a thrown error, leaves result null, and
            /// Callback is still called with that null.
            /// </summary>
            public void EncodeYUVToVP8Task(byte[] inputYUV)
            {
                byte[] result = null;

                IntPtr yuvPtr = IntPtr.Zero;
                IntPtr vp8Buffer = IntPtr.Zero;

                try
                {
                    yuvPtr = FMCoreTools.ConvertToIntPtr(inputYUV);
                    vp8Buffer = Marshal.AllocHGlobal(inputYUV.Length);

                    UIntPtr bufferSize = fmvpx_encoder_encode(encoder, yuvPtr, Width, Height, vp8Buffer);

                    if (vp8Buffer != IntPtr.Zero && (ulong)bufferSize > 0)
                    {
                        result = FMCoreTools.ConvertToByteArray(vp8Buffer, (int)(ulong)bufferSize);
                    }
                }
                catch (Exception e)
                {
                    Debug.LogError("FMFM E: " + e);
                }
                finally
                {
                    // Encoding is cleared before the callback, so a new encode can start while
                    // results are being delivered.
                    Encoding = false;
                    if (yuvPtr != IntPtr.Zero)
                    {
                        Marshal.FreeHGlobal(yuvPtr);
                    }
                    if (vp8Buffer != IntPtr.Zero)
                    {
                        Marshal.FreeHGlobal(vp8Buffer);
                    }
                }
                CallbackInOrder(result);
            }


            /// <summary>
            /// Numbers each result with an atomic counter and stores it under that number. Then,
            /// under the lock, it delivers consecutive numbers starting at lastProcessedSequence +
            /// 1; e.g. with 3 and 4 stored and lastProcessedSequence at 2, Callback gets 3 and then
            /// 4.
            /// </summary>
            private void CallbackInOrder(byte[] inputData)
            {
                // Assign sequence number to ensure ordering
                int seq = Interlocked.Increment(ref sequenceCounter);
                callbackResults.TryAdd(seq, inputData);

                lock (callbackLock)
                {
                    // Process callbacks in order
                    while (lastProcessedSequence < sequenceCounter)
                    {
                        if (callbackResults.TryRemove(lastProcessedSequence + 1, out byte[] result))
                        {
                            Callback(result);
                            lastProcessedSequence++;
                        }
                    }
                }
            }



            #region Variables
            private IntPtr encoder = IntPtr.Zero;
            #endregion
        }


        public class FMVP8Decoder : FMVPXCore.FMVP8Decoder
        {
            private CancellationTokenSource cancellationTokenSource_global;

            private bool stoppedOrCancelled()
            {
                return cancellationTokenSource_global.IsCancellationRequested;
            }

            private void InitAsyncTokenSource()
            {
                cancellationTokenSource_global = new CancellationTokenSource();
            }

            private void StopAllAsync()
            {
                if (cancellationTokenSource_global != null && !cancellationTokenSource_global.IsCancellationRequested)
                {
                    cancellationTokenSource_global.Cancel();
                }
            }

            /// <summary>
            /// The disposed flag makes repeat calls return at once.
            /// </summary>
            public override void Dispose()
            {
                if (disposed)
                {
                    return;
                }

                StopAllAsync();
                GC.SuppressFinalize(this);
                if (decoder != IntPtr.Zero)
                {
                    fmvpx_decoder_close(decoder);
                    decoder = IntPtr.Zero;
                    
                }
                AppendQueueInputVP8Buffer.Clear();

                disposed = true;
            }


            public override void Release()
            { }

            public override void Close()
            {
                Dispose();
            }

            //decoder is not required to be opened with exact width as encoding YUV.
            //for example, it's normal to pass color: 1024 x 1024 to decoder, while opening decoder with 1024x768 resolution.
            public override bool Open(int inputWidth, int inputHeight, int threadCount, Action<FMFrameData> inputCallback, ushort inputLabel)
            {
                Label = inputLabel;
                Callback = inputCallback;

                Width = inputWidth;
                Height = inputHeight;

                InitAsyncTokenSource();

                bool result = false;

                decoder  = fmvpx_decoder_create(inputWidth, inputHeight, threadCount);
                int resultInt = fmvpx_decoder_open(decoder);
                if (decoder != IntPtr.Zero && resultInt == 0)
                {
                    result = true;
                }
                Ready = result;
                return result;
            }

            public override void Decode(byte[] inputVP8Data, bool asyncMode)
            {
               
                // A null packet is not decoded; Callback receives an empty FMFrameData.
                if (inputVP8Data == null)
                {
                    Callback(new FMFrameData());
                    return;
                }
                DecodeVP8ToYUVAsync(inputVP8Data, asyncMode);
            }


            private bool disposed = false;


            /// <summary>
            /// Queues the packet and, unless a pass is already running, decodes everything waiting.
            /// Each newer decode disposes the previous frame, so only the last one reaches
            /// Callback; e.g. packets A, B and C queued together produce one callback with C's
            /// frame. Does nothing once the decoder handle is closed.
            /// </summary>
            public async void DecodeVP8ToYUVAsync(byte[] inputVP8Data, bool asyncMode)
            {
                if (decoder == IntPtr.Zero)
                {
                    return;
                }
                AppendQueueInputVP8Buffer.Enqueue(inputVP8Data);

                if (!Decoding)
                {
                    Decoding = true;

                    FMFrameData frame = new FMFrameData();

                    if (asyncMode)
                    {

                        // Async mode decodes on the thread pool, and Callback runs after the
                        // await.
                        frame = await Task.Run(() =>
                        {
                            FMFrameData newestFrame = new FMFrameData();
                            while (GetVP8Count() > 0 && !stoppedOrCancelled())
                            {
                                if (AppendQueueInputVP8Buffer.TryDequeue(out byte[] data))
                                {
                                    newestFrame.Dispose();
                                    newestFrame = DecodeVP8ToYUV(data);
                                }
                            }
                            return newestFrame;
                        });
                    }
                    else
                    {
                        // Sync mode waits 1 ms between packets, so packets that arrive meanwhile
                        // join the same pass.
                        while (GetVP8Count() > 0 && !stoppedOrCancelled())
                        {
                            if (AppendQueueInputVP8Buffer.TryDequeue(out byte[] data))
                            {
                                frame.Dispose();
                                frame = DecodeVP8ToYUV(data);
                            }

                            await FMCoreTools.AsyncTask.Delay(1);
                        }
                    }

                    Callback(frame);
                    // Cleared only after Callback, so a packet queued during the callback waits
                    // for the next call.
                    Decoding = false;
                }
                await FMCoreTools.AsyncTask.Yield();
            }



            /// <summary>
            /// Decodes one packet into a new unmanaged buffer sized for I420 at the opened size,
            /// Width × Height × 3 / 2; e.g. 1280 × 720 gives 921600 luma plus 460800 chroma =
            /// 1382400 bytes.
            /// </summary>
            public FMFrameData DecodeVP8ToYUV(byte[] vp8Data)
            {
                int yuvLength = Width * Height * 3 / 2;
                FMFrameData result = new FMFrameData();

                IntPtr vp8Ptr = IntPtr.Zero;
                
                try
                {
                    vp8Ptr = FMCoreTools.ConvertToIntPtr(vp8Data);
                    result.YUVPtr = Marshal.AllocHGlobal(yuvLength);
                    int sizeOfFrame = fmvpx_decoder_decode(decoder, vp8Ptr, vp8Data.Length, result.YUVPtr, yuvLength);
                    // Only a size from 1 up to the buffer length is accepted. Width and height are
                    // then read back from the decoder instead of taken from Open; otherwise the
                    // result is disposed.
                    if(yuvLength >= sizeOfFrame && sizeOfFrame > 0)
                    {
                        result.Width        = fmvpx_decoder_getWidth(decoder);
                        result.Height       = fmvpx_decoder_getHeight(decoder);
                        result.YUVPtrLength = sizeOfFrame;
                    }
                    else
                    {
                        result.Dispose();
                    }
                }
                catch
                {
                    result.Dispose();
                }
                finally
                {
                    if (vp8Ptr != IntPtr.Zero)
                    {
                        Marshal.FreeHGlobal(vp8Ptr);
                    }
                }
                
                return result;
            }


            #region Variables
            private IntPtr decoder = IntPtr.Zero;
            #endregion
        }


        #region enums
        /// <summary>
        /// Result codes in libvpx numbering, where 0 means success.
        /// </summary>
        private enum vpx_codec_err : int
        {
            VPX_CODEC_OK = 0,
            VPX_CODEC_ERROR = 1,
            VPX_CODEC_MEM_ERROR = 2,
            VPX_CODEC_ABI_MISMATCH = 3,
            VPX_CODEC_INCAPABLE = 4,
            VPX_CODEC_UNSUP_BITSTREAM = 5,
            VPX_CODEC_UNSUP_FEATURE = 6,
            VPX_CODEC_CORRUPT_FRAME = 7,
            VPX_CODEC_INVALID_PARAM = 8,
            VPX_CODEC_LIST_END = 9,
        }
        #endregion

        #region Variables
        /// <summary>
        /// Library name that DllImport resolves for every binding above.
        /// </summary>
        private const string libName = "libfmmedia";
        #endregion


    }
}
