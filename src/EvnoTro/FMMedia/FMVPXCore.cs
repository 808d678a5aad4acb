using System;
using System.Security.Cryptography;
using System.Threading;
using UnityEngine;

namespace EvnoTro.FMMedia
{
	/// <summary>
	/// Class FMVPXCore.
	/// </summary>
	public static class FMVPXCore
	{
		#region Variables
		/// <summary>
		/// The timer start
		/// </summary>
		public static float timerStart=0;
		/// <summary>
		/// The encoded frames
		/// </summary>
		public static int encodedFrames=0;       // Total frames encoded
		/// <summary>
		/// The decoded frames
		/// </summary>
		public static int decodedFrames=0;       // Total frames decoded

		#endregion
		#region Helpers

		/// <summary>
		/// Determines whether [is vp8 keyframe] [the specified frame].
		/// </summary>
		/// <param name="frame">The frame.</param>
		/// <param name="width">The width.</param>
		/// <param name="height">The height.</param>
		/// <returns><c>true</c> if [is VP8 keyframe] [the specified frame]; otherwise, <c>false</c>.</returns>
		public static bool IsVp8Keyframe(byte[] frame , out int width , out int height)
		{
			// The outputs are zeroed first so that every false return leaves them at 0.
			width=height=0;
			// Ten bytes are the minimum needed to reach the 3-byte tag, the 3-byte sync code and
			// the two 2-byte dimension fields.
			if(frame==null||frame.Length<10)
				return false;

			// Tag: keyframe bit == 0 ⇒ key frame
			uint tag=(uint)(frame[0]| frame[1]<<8| frame[2]<<16);
			// Bit 0 of the frame tag is the frame type. A value of 0 marks a key frame, which is
			// the only kind that carries dimensions.
			if((tag&1)!=0)                    // 1 = inter‑frame
				return false;

			// 0x9D 0x01 0x2A – VP8 key‑frame sync code
			if(frame[3]!=0x9D||frame[4]!=0x01||frame[5]!=0x2A)
				return false;

			// The low 14 bits hold the width. The top 2 bits of the high byte are a scaling field
			// and are masked off. For example, bytes 0x80 0x02 give 640.
			width=frame[6]|((frame[7]&0x3F)<<8);
			// The height uses the same 14-bit layout. For example, bytes 0xE0 0x01 give 480.
			height=frame[8]|((frame[9]&0x3F)<<8);
			return true;
		}
		#endregion

		#region Create Methods
		/// <summary>
		/// Creates the vp8 encoder.
		/// </summary>
		/// <returns>FMVPXCore.FMVP8Encoder.</returns>
		public static FMVP8Encoder CreateFMVP8Encoder()
		{
			// The shared native-library implementation is returned on every platform.
			return new FMVPXCorePlatformCommon.FMVP8Encoder();
		}
		/// <summary>
		/// Creates the vp8 decoder.
		/// </summary>
		/// <returns>FMVPXCore.FMVP8Decoder.</returns>
		public static FMVP8Decoder CreateFMVP8Decoder()
		{
			return new FMVPXCorePlatformCommon.FMVP8Decoder();
		}
		#endregion

		/// <summary>
		/// Class FMVP8Encoder.
		/// </summary>
		public class FMVP8Encoder:IDisposable
		{
			/// <summary>
			/// The label
			/// </summary>
			public ushort Label=1001;

			#region Variables

			/// <summary>
			/// The callback
			/// </summary>
			public Action<byte[]> Callback;
			/// <summary>
			/// The ready
			/// </summary>
			public bool Ready;
			/// <summary>
			/// The width
			/// </summary>
			public int Width;
			/// <summary>
			/// The height
			/// </summary>
			public int Height;
			/// <summary>
			/// The framerate
			/// </summary>
			public int Framerate;
			/// <summary>
			/// The bitrate
			/// </summary>
			public int Bitrate;
			/// <summary>
			/// The encoding
			/// </summary>
			internal long _Encoding=0;
			/// <summary>
			/// The sequence counter
			/// </summary>
			internal int sequenceCounter=0;
			/// <summary>
			/// The last processed sequence
			/// </summary>
			internal int lastProcessedSequence=0;

			/// <summary>
			/// The append queue input yu v
			/// </summary>
			internal System.Collections.Concurrent.ConcurrentQueue<byte[]> AppendQueueInputYUV=new System.Collections.Concurrent.ConcurrentQueue<byte[]>();
			/// <summary>
			/// The append queue output v p8
			/// </summary>
			internal System.Collections.Concurrent.ConcurrentQueue<byte[]> AppendQueueOutputVP8=new System.Collections.Concurrent.ConcurrentQueue<byte[]>();
			/// <summary>
			/// The callback results
			/// </summary>
			internal System.Collections.Concurrent.ConcurrentDictionary<int,byte[]> callbackResults=new System.Collections.Concurrent.ConcurrentDictionary<int,byte[]>();
			/// <summary>
			/// The callback lock
			/// </summary>
			internal object callbackLock=new object();

			#endregion

			#region Descruction Method

			/// <summary>
			/// Finalizes an instance of the <see cref="FMVP8Encoder"/> class.
			/// </summary>
			~FMVP8Encoder()
			{
				// The finalizer forwards to the overridable Dispose. The base Dispose has nothing
				// to release.
				Dispose();
			}


			/// <summary>
			/// 모든 관리되지 않는 리소스를 해제하고, 선택적으로 관리되는 리소스도 해제합니다.
			/// </summary>
			public virtual void Dispose()
			{

			}
			/// <summary>
			/// 리소스를 해제합니다.
			/// </summary>
			public virtual void Release()
			{

			}

			/// <summary>
			/// Closes this instance.
			/// </summary>
			public virtual void Close()
			{
				// Close is an alias for Dispose, so overrides must tolerate repeated calls.
				Dispose();
			}

			#endregion
			#region Basic Method

			/// <summary>
			/// Outputs the data.
			/// </summary>
			/// <param name="inputWidth">Width of the input.</param>
			/// <param name="inputHeight">Height of the input.</param>
			/// <param name="inputFramerate">The input framerate.</param>
			/// <param name="inputBitrate">The input bitrate.</param>
			/// <param name="maxKeyframeInterval">The maximum keyframe interval.</param>
			/// <param name="motionEstimationLevel">The motion estimation level.</param>
			/// <param name="encodingPassCount">The encoding pass count.</param>
			/// <param name="threadCount">The thread count.</param>
			/// <param name="inputCallback">The input callback.</param>
			/// <param name="inputLabel">The input label.</param>
			/// <returns><c>true</c> if open was done. <c>false</c> if open was failed.</returns>
			public virtual bool Open(int inputWidth,int inputHeight,int inputFramerate,int inputBitrate,int maxKeyframeInterval , int motionEstimationLevel, int encodingPassCount, int threadCount, Action<byte[]> inputCallback , ushort inputLabel)
			{
				// The base encoder always reports failure; only the subclass can open.
				return false;
			}
			/// <summary>
			/// Encodes the given input raw data.
			/// </summary>
			/// <param name="inputRawData">The input raw data.</param>
			/// <param name="asyncMode">if set to <c>true</c> [asynchronous mode].</param>
			public virtual void Encode(byte[] inputRawData, bool asyncMode)
			{

			}
			#endregion
			#region Common Method
			/// <summary>
			/// Gets a value indicating whether this <see cref="FMVP8Encoder"/> is encoding.
			/// </summary>
			internal bool Encoding
			{
				// Reads/Writes the Encoding flag atomically to avoid race conditions and ensure thread safety
				get => Interlocked.Read(ref _Encoding)==1;
				// The busy flag is a long because Interlocked cannot operate on a bool; 1 means
				// encoding.
				set => Interlocked.Exchange(ref _Encoding,Convert.ToInt64(value));
			}
			/// <summary>
			/// Gets the yu v count.
			/// </summary>
			internal int GetYUVCount()
			{
				// This is a momentary count that other threads may change immediately.
				return AppendQueueInputYUV.Count;
			}
			/// <summary>
			/// Gets the latest yu v.
			/// </summary>
			internal byte[] GetTheLatestYUV()
			{
				byte[] latestYUV=null;
				// Draining keeps only the newest frame and discards queued older frames, trading
				// completeness for latency.
				while (AppendQueueInputYUV.TryDequeue(out byte[] queuedYUV))
				{
					latestYUV=queuedYUV;
				}
				// The result is null if no frame was queued.
				return latestYUV;
			}
			#endregion
		}

		/// <summary>
		/// Class FMVP8Decoder.
		/// </summary>
		public class FMVP8Decoder:IDisposable
		{
			/// <summary>
			/// The label
			/// </summary>
			public ushort Label=1001;

			#region Variables
			/// <summary>
			/// The callback
			/// </summary>
			public Action<FMFrameData> Callback;
			/// <summary>
			/// The ready
			/// </summary>
			public bool Ready;
			/// <summary>
			/// The width
			/// </summary>
			public int Width;
			/// <summary>
			/// The height
			/// </summary>
			public int Height;
			/// <summary>
			/// The output width
			/// </summary>
			public int OutputWidth;
			/// <summary>
			/// The output height
			/// </summary>
			public int OutputHeight;
			/// <summary>
			/// The output stride
			/// </summary>
			public int OutputStride;

			/// <summary>
			/// The decoding
			/// </summary>
			internal long _Decoding=0;

			/// <summary>
			/// The append queue input vp8 buffer
			/// </summary>
			internal System.Collections.Concurrent.ConcurrentQueue<byte[]> AppendQueueInputVP8Buffer=new System.Collections.Concurrent.ConcurrentQueue<byte[]>();

			#endregion
			#region Descruction Method

			/// <summary>
			/// Finalizes an instance of the <see cref="FMVP8Decoder"/> class.
			/// </summary>
			~FMVP8Decoder()
			{
				// The finalizer defers to Dispose, which does nothing in this base type.
				Dispose();
			}


			/// <summary>
			/// Releases unmanaged and - optionally - managed resources.
			/// </summary>
			public virtual void Dispose()
			{

			}
			/// <summary>
			/// Releases this instance.
			/// </summary>
			public virtual void Release()
			{

			}

			/// <summary>
			/// Closes this instance.
			/// </summary>
			public virtual void Close()
			{
				// Close simply calls Dispose, so it must be safe to call repeatedly.
				Dispose();
			}

			#endregion
			#region Basic Method

			/// <summary>
			/// Outputs the data.
			/// </summary>
			/// <param name="inputWidth">Width of the input.</param>
			/// <param name="inputHeight">Height of the input.</param>
			/// <param name="threadCount">The thread count.</param>
			/// <param name="inputCallback">The input callback.</param>
			/// <param name="inputLabel">The input label.</param>
			/// <returns><c>true</c> if open was done. <c>false</c> if open was failed.</returns>
			public virtual bool Open(int inputWidth,int inputHeight,int threadCount, Action<FMFrameData> inputCallback , ushort inputLabel)
			{
				// The base decoder always fails to open; real opening happens in the subclass.
				return false;
			}

			/// <summary>
			/// Decodes the given input vp8 data.
			/// </summary>
			/// <param name="inputVP8Data">The input vp8 data.</param>
			/// <param name="asyncMode">if set to <c>true</c> [asynchronous mode].</param>
			public virtual void Decode(byte[] inputVP8Data, bool asyncMode)
			{

			}
			#endregion
			#region Common Method

			/// <summary>
			/// Gets a value indicating whether this <see cref="FMVP8Decoder"/> is decoding.
			/// </summary>
			internal bool Decoding
			{
				// Reads/Writes the Decoding flag atomically to avoid race conditions and ensure thread safety
				get => Interlocked.Read(ref _Decoding)==1;
				// Stored as a long for atomic Interlocked access; 1 means decoding.
				set => Interlocked.Exchange(ref _Decoding,Convert.ToInt64(value));
			}
			/// <summary>
			/// Gets the vp8 count.
			/// </summary>
			internal int GetVP8Count()
			{
				// This is a snapshot only, since producers may enqueue concurrently.
				return AppendQueueInputVP8Buffer.Count;
			}
			/// <summary>
			/// Gets the latest vp8.
			/// </summary>
			internal byte[] GetTheLatestVP8()
			{
				byte[] latestVP8=null;
				// Every packet except the newest is dropped. The result is null when the queue is
				// empty.
				while(AppendQueueInputVP8Buffer.TryDequeue(out byte[] queuedVP8))
				{
					latestVP8=queuedVP8;
				}
				return latestVP8;
			}
			#endregion
		}
	}
}
