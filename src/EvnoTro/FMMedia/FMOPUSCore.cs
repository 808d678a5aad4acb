using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using UnityEngine;


namespace EvnoTro.FMMedia
{
    /// <summary>
    /// Class FMOPUSCore.
    /// </summary>
    public class FMOPUSCore
    {
        #region Encoder & Decoder

		/// <summary>
		/// Class FMOPUSEncoder.
		/// </summary>
		public class FMOPUSEncoder:IDisposable
		{
			/// <summary>
			/// The label
			/// </summary>
			public ushort Label=2001;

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
			/// The input sampling rate
			/// </summary>
			public int InputSamplingRate;
			/// <summary>
			/// The input channels
			/// </summary>
			public int InputChannels;
			/// <summary>
			/// The input stream mode
			/// </summary>
			public StreamMode InputStreamMode;
			/// <summary>
			/// The maximum packet size
			/// </summary>
			public int MaxPacketSize;
			/// <summary>
			/// The FMOPUS fixed configuration
			/// </summary>
			public const bool FMOPUSFixedConfiguration=true;
			/// <summary>
			/// The FMOPUS fixed sample rate
			/// </summary>
			public const int FMOPUSFixedSampleRate=16000;
			/// <summary>
			/// The FMOPUS fixed channels
			/// </summary>
			public const int FMOPUSFixedChannels=1;
			#endregion
			#region Variables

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
			/// The append queue input pc m
			/// </summary>
			internal ConcurrentQueue<byte[]> AppendQueueInputPCM=new ConcurrentQueue<byte[]>();
			/// <summary>
			/// The callback results
			/// </summary>
			internal ConcurrentDictionary<int, byte[]> callbackResults=new ConcurrentDictionary<int, byte[]>();
			/// <summary>
			/// The callback lock
			/// </summary>
			internal object callbackLock=new object();

			#endregion

			#region Descruction Method

			/// <summary>
			/// Finalizes an instance of the <see cref="FMOPUSEncoder"/> class.
			/// </summary>
			~FMOPUSEncoder()
			{
				// The finalizer only forwards to Dispose, so a subclass that overrides Dispose
				// decides what a collected instance releases.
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
				// Close and Dispose are the same operation, so calling either one more than once
				// must be harmless in any override.
				Dispose();
			}

			#endregion
			#region Basic Method

			/// <summary>
			/// Outputs the data.
			/// </summary>
			/// <param name="inputSamplingRate">The input sampling rate.</param>
			/// <param name="inputChannels">The input channels.</param>
			/// <param name="inputStreamMode">The input stream mode.</param>
			/// <param name="inputMaxPacketSize">Maximum size of the input packet.</param>
			/// <param name="inputCallback">The input callback.</param>
			/// <param name="inputLabel">The input label.</param>
			/// <returns><c>true</c> if open was done. <c>false</c> if open was failed.</returns>
			/// <exception cref="ArgumentOutOfRangeException">inputSamplingRate</exception>
			/// <exception cref="System.ArgumentOutOfRangeException">inputSamplingRate</exception>
			/// <exception cref="ArgumentOutOfRangeException">inputChannels</exception>
			/// <exception cref="System.ArgumentOutOfRangeException">inputChannels</exception>
			public virtual bool Open(int inputSamplingRate,int inputChannels,StreamMode inputStreamMode,int inputMaxPacketSize , Action<byte[]> inputCallback , ushort inputLabel)
			{
				// The base type cannot open anything; only subclasses such as the one returned by
				// CreateEncoder return true here.
				return false;
			}
			/// <summary>
			/// Encodes the given input PCM samples.
			/// </summary>
			/// <param name="inputPcmSamples">The input PCM samples.</param>
			/// <param name="inputFrameCount">The input frame count.</param>
			/// <param name="pcmBitDepth">The PCM bit depth.</param>
			/// <param name="combineMultipleOpusFrames">if set to <c>true</c> [combine multiple opus frames].</param>
			/// <param name="asyncMode">if set to <c>true</c> [asynchronous mode].</param>
			public virtual void Encode(byte[] inputPcmSamples,int inputFrameCount,int pcmBitDepth,bool combineMultipleOpusFrames, bool asyncMode)
			{
             
			}
			/// <summary>
			/// Frames the count.
			/// </summary>
			/// <param name="pcmSamples">The PCM samples.</param>
			/// <param name="pcmBitDepth">The PCM bit depth.</param>
			/// <returns>System.Int32.</returns>
			public int FrameCount(byte[] pcmSamples,int pcmBitDepth)
			{
				// This is the byte width of one sample across all channels. For example, 16-bit
				// stereo gives 2 * 2 = 4 bytes.
				int bytesPerSampleFrame=((pcmBitDepth/8) * InputChannels);
				// Integer division drops a trailing partial frame. For example, 1282 bytes at 4
				// bytes per frame gives 320 frames. InputChannels must be set by Open first, and a
				// bit depth below 8 divides by zero.
				return pcmSamples.Length/bytesPerSampleFrame;
			}
			#endregion
			#region Common Method
			/// <summary>
			/// Gets a value indicating whether this <see cref="FMOPUSEncoder"/> is encoding.
			/// </summary>
			/// <value><c>true</c> if encoding; otherwise, <c>false</c>.</value>
			internal bool Encoding
			{
				// Reads/Writes the Encoding flag atomically to avoid race conditions and ensure thread safety
				get => Interlocked.Read(ref _Encoding) == 1;
				// Interlocked has no bool overload, so the flag is kept as a long where 1 means
				// busy and 0 means idle.
				set => Interlocked.Exchange(ref _Encoding, Convert.ToInt64(value));
			}

			/// <summary>
			/// Gets the PCM count.
			/// </summary>
			/// <returns>System.Int32.</returns>
			internal int GetPCMCount()
			{
				// This is only a snapshot, since another thread may enqueue or dequeue right after
				// the read.
				return AppendQueueInputPCM.Count;
			}
			/// <summary>
			/// Gets the latest PCM.
			/// </summary>
			/// <returns>System.Byte[][].</returns>
			internal byte[] GetTheLatestPCM()
			{
				// This stays null when the queue is already empty, so callers must handle a null
				// result.
				byte[] latestPCM=null;
				// The loop drains the whole queue. Every item except the newest is discarded,
				// which drops older audio instead of letting a backlog build up.
				while(AppendQueueInputPCM.TryDequeue(out byte[] queuedPCM))
				{
					latestPCM=queuedPCM;
				}
				// Only the newest buffer survives, and the queue is left empty.
				return latestPCM;
			}
			#endregion
		}

        /// <summary>
        /// Class FMOPUSDecoder.
        /// </summary>
        public class FMOPUSDecoder:IDisposable
		{
			/// <summary>
			/// The label
			/// </summary>
			public ushort Label=2001;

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
			/// The input sampling rate
			/// </summary>
			public int InputSamplingRate;
			/// <summary>
			/// The input channels
			/// </summary>
			public int InputChannels;

			#endregion

			#region Variables

			/// <summary>
			/// The decoding
			/// </summary>
			internal long _Decoding=0;

			/// <summary>
			/// The append queue input op us buffer
			/// </summary>
			internal ConcurrentQueue<byte[]> AppendQueueInputOPUSBuffer=new ConcurrentQueue<byte[]>();

			#endregion

			#region Descruction Method

			/// <summary>
			/// Finalizes an instance of the <see cref="FMOPUSDecoder"/> class.
			/// </summary>
			~FMOPUSDecoder()
			{
				// As in the encoder, the finalizer defers entirely to the overridable Dispose.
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
				Dispose();
			}

			#endregion
			#region Basic Method

			/// <summary>
			/// Outputs the data.
			/// </summary>
			/// <param name="inputSamplingRate">The input sampling rate.</param>
			/// <param name="inputChannels">The input channels.</param>
			/// <param name="inputCallback">The input callback.</param>
			/// <param name="inputLabel">The input label.</param>
			/// <returns><c>true</c> if open was done. <c>false</c> if open was failed.</returns>
			public virtual bool Open(int inputSamplingRate,int inputChannels , Action<byte[]> inputCallback , ushort inputLabel)          
			{
				// The base type always fails to open; only the subclass returned by CreateDecoder
				// can succeed.
				return false;
			}
			/// <summary>
			/// Decodes the given input op us data.
			/// </summary>
			/// <param name="inputOpusData">The input op us data.</param>
			/// <param name="inputFrameSize">Size of the input frame.</param>
			/// <param name="pcmBitDepth">The PCM bit depth.</param>
			/// <param name="inputMultipleFrames">if set to <c>true</c> [input multiple frames].</param>
			/// <param name="asyncMode">if set to <c>true</c> [asynchronous mode].</param>
			public virtual void Decode(byte[] inputOpusData,int inputFrameSize,int pcmBitDepth,bool inputMultipleFrames,bool asyncMode)
			{

			}

			#endregion
			#region Common Method

			/// <summary>
			/// Gets a value indicating whether this <see cref="FMOPUSCore.FMOPUSDecoder"/> is decoding.
			/// </summary>
			/// <value><c>true</c> if decoding; otherwise, <c>false</c>.</value>
			internal bool Decoding
			{
				// Reads/Writes the Decoding flag atomically to avoid race conditions and ensure thread safety
				get => Interlocked.Read(ref _Decoding) == 1;
				// Stored as a long so that Interlocked can read and swap the flag atomically; 1
				// means busy.
				set => Interlocked.Exchange(ref _Decoding, Convert.ToInt64(value));
			}

			/// <summary>
			/// Gets the op us count.
			/// </summary>
			/// <returns>System.Int32.</returns>
			internal int GetOPUSCount()
			{
				// This count can change as soon as it is read, because producers and consumers run
				// on different threads.
				return AppendQueueInputOPUSBuffer.Count;
			}
			/// <summary>
			/// Gets the latest op us.
			/// </summary>
			/// <returns>System.Byte[][].</returns>
			internal byte[] GetTheLatestOPUS()
			{
				// The result is null when nothing has been queued.
				byte[] latestOPUS=null;
				// Draining keeps only the last packet and drops everything older, which bounds
				// latency rather than guaranteeing complete playback.
				while(AppendQueueInputOPUSBuffer.TryDequeue(out byte[] queuedOPUS))
				{
					latestOPUS=queuedOPUS;
				}
				return latestOPUS;
			}
			#endregion
		}

		/// <summary>
		/// Enum Errors
		/// </summary>
		public enum Errors
        {
			/// <summary>
			/// The ok
			/// </summary>
			OK=0,
			/// <summary>
			/// The bad argument
			/// </summary>
			BadArg=-1,
			/// <summary>
			/// The buffer to small
			/// </summary>
			BufferToSmall=-2,
			/// <summary>
			/// The internal error
			/// </summary>
			InternalError=-3,
			/// <summary>
			/// The invalid packet
			/// </summary>
			InvalidPacket=-4,
			/// <summary>
			/// The unimplemented
			/// </summary>
			Unimplemented=-5,
			/// <summary>
			/// The state of the invalid
			/// </summary>
			InvalidState=-6,
			/// <summary>
			/// The alloc fail
			/// </summary>
			AllocFail=-7,
        }
		/// <summary>
		/// Enum StreamMode
		/// </summary>
        public enum StreamMode
        {
            /// <summary>
            /// The voip
            /// </summary>
            Voip=2048,
			/// <summary>
			/// The audio
			/// </summary>
			Audio=2049,
			/// <summary>
			/// The restricted low latency
			/// </summary>
			Restricted_LowLatency=2051
        }

        #endregion

        #region Basic

		/// <summary>
		/// Gets the maximum size of the packet.
		/// </summary>
		/// <returns>System.Int32.</returns>
		public static int GetMaxPacketSize() 
		{
			// This size is used as a fixed ceiling and has no relation to the sample rate or the
			// channel count.
			return 1436;
		}
		/// <summary>
		/// Gets the size of the frame.
		/// </summary>
		/// <param name="inputSampleRate">The input sample rate.</param>
		/// <returns>System.Int32.</returns>
		public static int GetFrameSize(int inputSampleRate) 
		{
			// Without a duration argument, the frame length defaults to 20 ms.
			return GetFrameSize(inputSampleRate,FMMediaAudioFrameDuration.Frame20ms);
		}
		/// <summary>
		/// Gets the size of the frame.
		/// </summary>
		/// <param name="inputSampleRate">The input sample rate.</param>
		/// <param name="frameDuration">Duration of the frame.</param>
		/// <returns>System.Int32.</returns>
		/// <exception cref="ArgumentException">Unsupported sample rate: {inputSampleRate}</exception>
		/// <exception cref="System.ArgumentException">Unsupported sample rate: {inputSampleRate}</exception>
		public static int GetFrameSize(int inputSampleRate,FMMediaAudioFrameDuration frameDuration) 
		{
			// Only these rates are accepted here. Open also allows 12000, but passing that rate to
			// this method throws.
			switch (inputSampleRate)
			{
				case 8000:
				case 16000:
				case 24000:
				case 48000:
					// The enum's integer value is treated as milliseconds. For example, 16000 /
					// 1000.0 * 20 gives 320 samples per channel.
					return (int)((inputSampleRate / 1000.0) * (int)frameDuration);
				default:
					// Any other rate throws, so callers must validate before computing buffer
					// sizes.
					throw new ArgumentException($"Unsupported sample rate: {inputSampleRate}");
			}
		}
		/// <summary>
		/// Gets the frame byte count.
		/// </summary>
		/// <param name="inputFrameCount">The input frame count.</param>
		/// <param name="inputChannels">The input channels.</param>
		/// <param name="pcmBitDepth">The PCM bit depth.</param>
		/// <returns>System.Int32.</returns>
		public static int GetFrameByteCount(int inputFrameCount , int inputChannels , int pcmBitDepth) 
		{
			// For example, 320 frames * 1 channel * (16 / 8) gives 640 bytes.
			return inputFrameCount * inputChannels * (pcmBitDepth/8);
		}
		/// <summary>
		/// Gets the target chunks.
		/// </summary>
		/// <param name="inputSampleRate">The input sample rate.</param>
		/// <param name="inputFrameSize">Size of the input frame.</param>
		/// <returns>System.Int32.</returns>
		public static int GetTargetChunks(int inputSampleRate,int inputFrameSize) 
		{
			// The division is integer division before the float cast, so the floor has already
			// happened. For example, 16000 / 320 gives 50, and 16000 / 300 gives 53. A frame size
			// of zero throws.
			return Mathf.FloorToInt((float)(inputSampleRate/inputFrameSize));
		}

		/// <summary>
		/// Encodes the multiple byte arrays.
		/// </summary>
		/// <param name="byteArrays">The byte arrays.</param>
		/// <returns>System.Byte[].</returns>
		public static byte[] EncodeMultipleByteArrays(List<byte[]> byteArrays) 
		{
			// Layout: a 4-byte count comes first, then each array as a length prefix followed by
			// its bytes.
			using (MemoryStream stream = new MemoryStream()) 
			{
				// Write the number of byte arrays
				byte[] countBytes = BitConverter.GetBytes(byteArrays.Count);
				// BitConverter uses the machine byte order, so the reader must run with the same
				// endianness.
				stream.Write(countBytes, 0, countBytes.Length);

				// Write each byte array with its length
				foreach (byte[] array in byteArrays) 
				{
					// Lengths from 0 to 254 fit in a single byte. The value 255 is reserved as the
					// marker for a longer length; a 2-byte length of 0 after it, which no shorter
					// array uses, marks a 4-byte length.
					if (array.Length < 255) 
					{
						// For arrays shorter than 255 bytes, use 1 byte to represent the length
						stream.WriteByte((byte)array.Length);
					} 
					else if (array.Length < 65536) 
					{
						// For arrays shorter than 65536 bytes, write the 255 marker and 2 bytes for the length
						stream.WriteByte(255);
						// For lengths from 255 to 65535, the marker is followed by 2 bytes. For
						// example, 300 becomes FF 2C 01 on a little-endian machine.
						byte[] lengthBytes = BitConverter.GetBytes((ushort)array.Length);
						stream.Write(lengthBytes, 0, lengthBytes.Length);
					} 
					else 
					{
						// For larger arrays, use 4 bytes to represent the length
						byte[] lengthBytes = BitConverter.GetBytes(array.Length);
						// The marker and a 2-byte zero come ahead of the 4 length bytes.
						stream.Write(new byte[] { 255, 0, 0 }, 0, 3);
						stream.Write(lengthBytes, 0, lengthBytes.Length);
					}

					// Write the byte array data
					stream.Write(array, 0, array.Length);
				}

				// ToArray copies the buffer, so the returned array does not depend on the disposed
				// stream.
				return stream.ToArray();
			}
		}
		/// <summary>
		/// Decodes the multiple byte arrays.
		/// </summary>
		/// <param name="encodedData">The encoded data.</param>
		/// <returns>List&lt;System.Byte[]&gt;.</returns>
		public static List<byte[]> DecodeMultipleByteArrays(byte[] encodedData) 
		{
			// An empty but well-formed input yields an empty list, while a malformed input yields
			// null.
			List<byte[]> byteArrays=new List<byte[]>();

			// Any read past the end, or an impossible length, is caught below instead of being
			// thrown to the caller.
			try
			{
				using (MemoryStream stream = new MemoryStream(encodedData)) 
				{
					BinaryReader reader = new BinaryReader(stream);
					// The count is read with the same machine byte order that the encoder used to
					// write it.
					int count = reader.ReadInt32();

					for (int i = 0; i < count; i++) 
					{
						int length;
						// The first byte decides how many length bytes follow, mirroring the
						// writer.
						byte lengthMarker = reader.ReadByte();

						// Because a byte can never exceed 255, only the 1-byte and 2-byte paths
						// can be taken here; a 2-byte zero means 4 length bytes follow.
						if (lengthMarker < 255) 
						{
							// Length is 1 byte
							length = lengthMarker;
						} 
						else if (lengthMarker == 255) 
						{
							// Length is 2 bytes
							length = reader.ReadUInt16();
							if (length == 0) length = reader.ReadInt32();
						} 
						else 
						{
							// Length is 4 bytes
							length = reader.ReadInt32();
						}

						// ReadBytes returns fewer bytes than requested, without throwing, when the
						// stream ends early.
						byte[] array = reader.ReadBytes(length);
						byteArrays.Add(array);
					}
				}
			}
			catch
			{
				// A null result lets callers distinguish a corrupt bundle from an empty one.
				byteArrays=null;
			}

			return byteArrays;
		}
		#endregion

		#region Create Methods
		/// <summary>
		/// Creates the encoder.
		/// </summary>
		/// <returns>FMOPUSCore.FMOPUSEncoder.</returns>
		public static FMOPUSEncoder CreateEncoder() 
        {
            // The shared native-library implementation is returned no matter which platform is
            // running.
            return new FMOPUSCorePlatformCommon.FMOPUSEncoder();
        }
		/// <summary>
		/// Creates the decoder.
		/// </summary>
		/// <returns>FMOPUSCore.FMOPUSDecoder.</returns>
        public static FMOPUSDecoder CreateDecoder() 
        {
			return new FMOPUSCorePlatformCommon.FMOPUSDecoder();
        }
        #endregion
    }
}
