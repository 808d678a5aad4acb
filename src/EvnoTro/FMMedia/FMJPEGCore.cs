/*
 * Provides the JPEG encoder and decoder base types and a factory that returns the native-backed
 * FMJPEGCorePlatformCommon implementations. The bases hold the state those subclasses share: a
 * callback, a ready flag, an atomic busy flag, and a queue from which only the newest item is
 * taken, so older and excess frames are dropped rather than piling up. Encoded results are
 * numbered and handed to Callback in that order. Open must succeed before Encode or Decode, which
 * return early while no native handle exists.
 */
using System;
using Unity.Collections;
using System.Threading;
using System.Collections.Concurrent;
using UnityEngine;

namespace EvnoTro.FMMedia
{
    public static class FMJPEGCore
    {
        public const int DefaultPadSize = 4;

        internal enum TJPARAM
        {
            TJPARAM_STOPONWARNING,
            TJPARAM_BOTTOMUP,
            TJPARAM_NOREALLOC,
            TJPARAM_QUALITY,
            TJPARAM_SUBSAMP,
            TJPARAM_JPEGWIDTH,
            TJPARAM_JPEGHEIGHT,
            TJPARAM_PRECISION,
            TJPARAM_COLORSPACE,
            TJPARAM_FASTUPSAMPLE,
            TJPARAM_FASTDCT,
            TJPARAM_OPTIMIZE,
            TJPARAM_PROGRESSIVE,
            TJPARAM_SCANLIMIT,
            TJPARAM_ARITHMETIC,
            TJPARAM_LOSSLESS,
            TJPARAM_LOSSLESSPSV,
            TJPARAM_LOSSLESSPT,
            TJPARAM_RESTARTBLOCKS,
            TJPARAM_RESTARTROWS,
            TJPARAM_XDENSITY,
            TJPARAM_YDENSITY,
            TJPARAM_DENSITYUNITS,
            TJPARAM_MAXMEMORY,
            TJPARAM_MAXPIXELS,
            TJPARAM_SAVEMARKERS
        }

        internal enum TJINIT
        {
            TJINIT_COMPRESS,
            TJINIT_DECOMPRESS,
            TJINIT_TRANSFORM,
        }

        /// <summary>
        /// Values are distinct powers of two, so flags can be combined with bitwise OR.
        /// </summary>
        internal enum TJFLAG
        {
            BOTTOMUP = 2,
            FORCEMMX = 8,
            FORCESSE = 16,
            FORCESSE2 = 32,
            FORCESSE3 = 128,
            FASTUPSAMPLE = 256,
            NOREALLOC = 1024
        }

        internal enum TJSAMP
        {
            TJSAMP_444,
            TJSAMP_422,
            TJSAMP_420,
            TJSAMP_GRAY,
            TJSAMP_440,
            TJSAMP_411,
        }

        internal enum TJCS
        {
            TJCS_RGB,
            TJCS_YCbCr,
            TJCS_GRAY,
            TJCS_CMYK,
            TJCS_YCCK,
        }

        /// <summary>
        /// Encode does nothing on the returned encoder until its Open has created a native handle.
        /// </summary>
        public static FMJPEGEncoder CreateEncoder()
        {
            return new FMJPEGCorePlatformCommon.FMJPEGEncoder();
        }

        public static FMJPEGDecoder CreateDecoder()
        {
            return new FMJPEGCorePlatformCommon.FMJPEGDecoder();
        }

        #region JPEGEncoder

        public class FMJPEGEncoder : IDisposable
        {
            public System.Action<byte[]> Callback;
            public bool Ready;
            /// <summary>
            /// Open overwrites Label with its inputLabel; 1001 holds only until then.
            /// </summary>
            public ushort Label = 1001;

            /// <summary>
            /// Backing store for Encoding: 1 while a job runs, 0 otherwise.
            /// </summary>
            internal long _Encoding = 0;
            internal ConcurrentQueue<FMFrameData> AppendQueueFMFrame = new ConcurrentQueue<FMFrameData>();
            /// <summary>
            /// Results are keyed by the sequence number CallbackInOrder assigns and held until
            /// every lower number has been delivered.
            /// </summary>
            internal ConcurrentDictionary<int, byte[]> callbackResults = new ConcurrentDictionary<int, byte[]>();
            internal int sequenceCounter = 0;
            /// <summary>
            /// Highest sequence number already passed to Callback; it starts at 0, so the first
            /// result, numbered 1, goes out at once.
            /// </summary>
            internal int lastProcessedSequence = 0;
            internal object callbackLock = new object();

            /// <summary>
            /// The finalizer goes through the virtual Dispose, so the subclass override closes the
            /// native handle even when the caller never disposes.
            /// </summary>
            ~FMJPEGEncoder()
            {
                Dispose();
            }
            public virtual void Dispose()
            {
            }

            public virtual void Release()
            {
            }

            public virtual void Close()
            {
                Dispose();
            }

            public virtual bool Open(System.Action<byte[]> inputCallback, ushort inputLabel)
            {
                return false;
            }

            public virtual void Encode(byte[] inputRawData, int inputWidth, int inputHeight, int inputQuality, FMMediaCompressionMode compressionMode, bool asyncMode)
            {
            }

            /// <summary>
            /// Interlocked keeps reads and writes atomic between the caller thread and the Task.Run
            /// worker; Convert.ToInt64 maps true to 1 and false to 0.
            /// </summary>
            internal bool Encoding { get { return Interlocked.Read(ref _Encoding) == 1; } set { Interlocked.Exchange(ref _Encoding, Convert.ToInt64(value)); } }

            internal int GetFMFrameCount()
            {
                return AppendQueueFMFrame.Count;
            }

            /// <summary>
            /// Drains the queue and keeps the last frame: with [A, B] queued it returns B and A is
            /// discarded. On an empty queue it returns a fresh FMFrameData whose YUVData is null.
            /// </summary>
            internal FMFrameData GetTheLatestFMFrame()
            {
                FMFrameData yuvFrame = new FMFrameData();
                while (AppendQueueFMFrame.TryDequeue(out FMFrameData dequeuedFrame))
                {
                    yuvFrame = dequeuedFrame;
                }
                return yuvFrame;
            }
        }

        #endregion

        #region JPEGDecoder

        public class FMJPEGDecoder : IDisposable
        {
            public System.Action<FMFrameData> Callback;
            public bool Ready;
            public ushort Label = 1001;

            /// <summary>
            /// Backing store for Decoding, kept as 0 or 1 through Interlocked like the encoder's
            /// flag.
            /// </summary>
            internal long _Decoding = 0;

            internal ConcurrentQueue<byte[]> AppendQueueInputJPEGBuffer = new ConcurrentQueue<byte[]>();

            ~FMJPEGDecoder()
            {
                Dispose();
            }
            public virtual void Dispose()
            {
            }

            public virtual void Release()
            {
            }

            public virtual void Close()
            {
                Dispose();
            }

            public virtual bool Open(System.Action<FMFrameData> inputCallback, ushort inputLabel)
            {
                return false;
            }

            public virtual void Decode(byte[] inputJPEGBuffer, bool asyncMode)
            {
            }

            internal bool Decoding { get { return Interlocked.Read(ref _Decoding) == 1; } set { Interlocked.Exchange(ref _Decoding, Convert.ToInt64(value)); } }

            internal int GetJPEGCount()
            {
                return AppendQueueInputJPEGBuffer.Count;
            }

            /// <summary>
            /// Returns the newest queued JPEG and discards older ones; returns null when the queue
            /// is empty.
            /// </summary>
            internal byte[] GetTheLatestJPEG()
            {
                byte[] jpegBuffer = null;
                while (AppendQueueInputJPEGBuffer.TryDequeue(out byte[] dequeuedBuffer))
                {
                    jpegBuffer = dequeuedBuffer;
                }
                return jpegBuffer;
            }
        }

        #endregion
    }
}
