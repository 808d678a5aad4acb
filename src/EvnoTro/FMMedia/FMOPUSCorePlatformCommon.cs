using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;


namespace EvnoTro.FMMedia
{
    public class FMOPUSCorePlatformCommon
    {
        #region Native Calls
#if   (UNITY_EDITOR || UNITY_STANDALONE_WIN)
		private const string libName = "libfmmedia";
#elif (UNITY_EDITOR || UNITY_STANDALONE_OSX)
		private const string libName = "libfmmedia";
#elif (UNITY_EDITOR || UNITY_WSA)
		private const string libName = "libfmmedia";
#elif (UNITY_EDITOR || UNITY_STANDALONE_LINUX)
		private const string libName = "libfmmedia";
#elif (UNITY_EDITOR || UNITY_ANDROID)
		private const string libName = "libfmmedia";
#elif (UNITY_EDITOR || UNITY_IOS)
		private const string libName = "__Internal";
#endif

        #region Common
        /// <summary>
        /// Creates this instance.
        /// </summary>
        /// <returns>System.IntPtr.</returns>
        [DllImport(libName, CallingConvention = CallingConvention.Cdecl)]
        internal static extern IntPtr fmopus_encoder_create();
		/// <summary>
		/// Opens the specified encoder.
		/// </summary>
		/// <param name="encoder">The encoder.</param>
		/// <param name="Fs">The fs.</param>
		/// <param name="channels">The channels.</param>
		/// <param name="inputMode">The input mode.</param>
		/// <param name="maxPacketSize">Maximum size of the packet.</param>
		/// <returns>System.Int32.</returns>
		[DllImport(libName, CallingConvention = CallingConvention.Cdecl)]
        internal static extern int fmopus_encoder_open(IntPtr encoder,int Fs, int channels, int inputMode,int maxPacketSize);
		/// <summary>
		/// Closes the specified encoder.
		/// </summary>
		/// <param name="encoder">The encoder.</param>
		[DllImport(libName, CallingConvention = CallingConvention.Cdecl)]
        internal static extern void fmopus_encoder_close(IntPtr encoder);
		/// <summary>
		/// Encodes the specified encoder.
		/// </summary>
		/// <param name="encoder">The encoder.</param>
		/// <param name="pcmPtr">The PCM PTR.</param>
		/// <param name="pcmSize">Size of the PCM.</param>
		/// <param name="data">The data.</param>
		/// <param name="frameSize">Size of the frame.</param>
		/// <param name="pcmBitDepth">The PCM bit depth.</param>
		/// <returns>System.Int32.</returns>
		[DllImport(libName, CallingConvention = CallingConvention.Cdecl)]
        internal static extern int fmopus_encoder_encode(IntPtr encoder, IntPtr pcmPtr, int pcmSize, IntPtr data,int frameSize,int pcmBitDepth);
		#endregion
		#region Decoder Methods
		/// <summary>
		/// Creates this instance.
		/// </summary>
		/// <returns>System.IntPtr.</returns>
		[DllImport(libName, CallingConvention = CallingConvention.Cdecl)]
		internal static extern IntPtr fmopus_decoder_create();
		/// <summary>
		/// Opens the specified decoder.
		/// </summary>
		/// <param name="decoder">The decoder.</param>
		/// <param name="Fs">The fs.</param>
		/// <param name="channels">The channels.</param>
		/// <returns>System.Int32.</returns>
		[DllImport(libName, CallingConvention = CallingConvention.Cdecl)]
		internal static extern int fmopus_decoder_open(IntPtr decoder,int Fs, int channels);
		/// <summary>
		/// Closes the specified decoder.
		/// </summary>
		/// <param name="decoder">The decoder.</param>
		[DllImport(libName, CallingConvention = CallingConvention.Cdecl)]
		internal static extern void fmopus_decoder_close(IntPtr decoder);
		/// <summary>
		/// Decodes the specified decoder.
		/// </summary>
		/// <param name="decoder">The decoder.</param>
		/// <param name="opusPtr">The op us PTR.</param>
		/// <param name="opusSize">Size of the op us.</param>
		/// <param name="pcmData">The PCM data.</param>
		/// <param name="frameSize">Size of the frame.</param>
		/// <param name="pcmBitDepth">The PCM bit depth.</param>
		/// <returns>System.Int32.</returns>
		[DllImport(libName, CallingConvention = CallingConvention.Cdecl)]
		internal static extern int fmopus_decoder_decode(IntPtr decoder, IntPtr opusPtr, int opusSize, IntPtr pcmData,int frameSize,int pcmBitDepth);
		#endregion
		#endregion

		#region Encoder & Decoder

		/// <summary>
		/// Class FMOPUSEncoder.
		/// </summary>
		public class FMOPUSEncoder:FMOPUSCore.FMOPUSEncoder
		{
			#region Native

			/// <summary>
			/// The encoder
			/// </summary>
			IntPtr encoder=IntPtr.Zero;
			#endregion

			/// <summary>
			/// Finalizes an instance of the <see cref="FMOPUSEncoder"/> class.
			/// </summary>
			~FMOPUSEncoder()
            {
                Dispose();
            }

			#region Release Method
			/// <summary>
			/// Releases unmanaged and - optionally - managed resources.
			/// </summary>
			public override void Dispose()
            {
                GC.SuppressFinalize(this);

                if (encoder != IntPtr.Zero)
                {
                    fmopus_encoder_close(encoder);
                    encoder = IntPtr.Zero;
                }
            }
			/// <summary>
			/// Closes this instance.
			/// </summary>
			public override void Close()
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
			/// <param name="inputStreamMode">The input stream mode.</param>
			/// <param name="inputMaxPacketSize">Maximum size of the input packet.</param>
			/// <param name="inputCallback">The input callback.</param>
			/// <param name="inputLabel">The input label.</param>
			/// <returns><c>true</c> if open was done. <c>false</c> if open was failed.</returns>
			/// <exception cref="System.ArgumentOutOfRangeException">inputSamplingRate</exception>
			/// <exception cref="System.ArgumentOutOfRangeException">inputChannels</exception>
			public override bool Open(int inputSamplingRate,int inputChannels , FMOPUSCore.StreamMode inputStreamMode , int inputMaxPacketSize , Action<byte[]> inputCallback , ushort inputLabel) 
            {
				Label=inputLabel;
				Callback=inputCallback;
				InputSamplingRate=inputSamplingRate;
				InputChannels=inputChannels;
                InputStreamMode=inputStreamMode;
				MaxPacketSize=inputMaxPacketSize;
				bool isSuccess=false;
				// Validate the sampling rate
				if ((InputSamplingRate!=8000)&&
					(InputSamplingRate!=12000)&&
					(InputSamplingRate!=16000)&&
					(InputSamplingRate!=24000)&&
					(InputSamplingRate!=48000))
				{
					throw new ArgumentOutOfRangeException(nameof(inputSamplingRate));
				}
				// Validate the channel count
				if ((inputChannels!=1)&&
					(inputChannels!=2))
				{
					throw new ArgumentOutOfRangeException(nameof(inputChannels));
				}

				// A second Open closes the encoder the first one made.
				if (encoder!=IntPtr.Zero) fmopus_encoder_close(encoder);
				encoder=fmopus_encoder_create();
                if(fmopus_encoder_open(encoder,InputSamplingRate,InputChannels,(int)InputStreamMode,MaxPacketSize)==0)
                {
                    isSuccess=true;
                }
				Debug.Log("FMOPUS_COMMON(encoder): "+isSuccess.ToString()+" | "+ InputSamplingRate.ToString()+" | " + InputChannels.ToString());
				Ready =isSuccess;
				return isSuccess;
			}
			/// <summary>
			/// Encodes the given input PCM samples.
			/// </summary>
			/// <param name="inputPcmSamples">The input PCM samples.</param>
			/// <param name="inputFrameCount">The input frame count.</param>
			/// <param name="pcmBitDepth">The PCM bit depth.</param>
			/// <param name="combineMultipleOpusFrames">if set to <c>true</c> [combine multiple opus frames].</param>
			/// <param name="asyncMode">if set to <c>true</c> [asynchronous mode].</param>
			public override void Encode(byte[] inputPcmSamples,int inputFrameCount,int pcmBitDepth,bool combineMultipleOpusFrames, bool asyncMode)
            {
                EncodePCMToOPUS(inputPcmSamples,inputFrameCount,pcmBitDepth,combineMultipleOpusFrames,asyncMode);
            }
			#endregion

			#region Functions
			/// <summary>
			/// Encodes the PCM to op us DSP.
			/// </summary>
			/// <param name="inputPcmSamples">The input PCM samples.</param>
			/// <param name="inputFrameCount">The input frame count.</param>
			/// <param name="pcmBitDepth">The PCM bit depth.</param>
			/// <param name="combineMultipleOpusFrames">if set to <c>true</c> [combine multiple opus frames].</param>
			/// <param name="asyncMode">if set to <c>true</c> [asynchronous mode].</param>
			public void EncodePCMToOPUS(byte[] inputPcmSamples,int inputFrameCount,int pcmBitDepth,bool combineMultipleOpusFrames,bool asyncMode)
            {
				if(encoder==IntPtr.Zero)
				{
					return;
				}

				if(GetPCMCount()<2)
				{
					AppendQueueInputPCM.Enqueue(inputPcmSamples);
				}

                if(!Encoding)
                {
                    Encoding=true;
                    if(asyncMode)
                    {
						Task.Run(()=>
						{
							EncodePCMToMultipleOPUSTask(GetTheLatestPCM(),inputFrameCount,pcmBitDepth,combineMultipleOpusFrames);
						});
					}
                    else
                    {
						EncodePCMToMultipleOPUSTask(GetTheLatestPCM(),inputFrameCount,pcmBitDepth,combineMultipleOpusFrames);
					}
                }


			}
			/// <summary>
			/// Encodes the PCM to multiple op us task.
			/// </summary>
			/// <param name="inputPcmSamples">The input PCM samples.</param>
			/// <param name="inputFrameCount">The input frame count.</param>
			/// <param name="pcmBitDepth">The PCM bit depth.</param>
			/// <param name="combineMultipleOpusFrames">if set to <c>true</c> [combine multiple opus frames].</param>
			private void EncodePCMToMultipleOPUSTask(byte[] inputPcmSamples,int inputFrameCount,int pcmBitDepth,bool combineMultipleOpusFrames)
            {
                int bytesPerFrame=(inputPcmSamples.Length / inputFrameCount);

                byte[] frameBytes=new byte[bytesPerFrame];

                // Copy the bytes for the current iteration
                if(combineMultipleOpusFrames)
                {
                    List<byte[]> encodedFrames=new List<byte[]>();
                    for(int i=0;i<inputFrameCount;i++)
                    {
                        Buffer.BlockCopy(inputPcmSamples,(i * bytesPerFrame),frameBytes,0,frameBytes.Length);
                        encodedFrames.Add(EncodeFrame(frameBytes,pcmBitDepth));
                    }
                    CallbackInOrder(FMOPUSCore.EncodeMultipleByteArrays(encodedFrames));
                }
                else
                {
                    for(int i=0;i<inputFrameCount;i++)
                    {
                        Buffer.BlockCopy(inputPcmSamples,(i * bytesPerFrame),frameBytes,0,frameBytes.Length);
                        CallbackInOrder(EncodeFrame(frameBytes,pcmBitDepth));
                    }
                }
                Encoding=false;
            }

			/// <summary>
			/// Encodes the frame.
			/// </summary>
			/// <param name="inputPcmSamples">The input PCM samples.</param>
			/// <param name="pcmBitDepth">The PCM bit depth.</param>
			/// <returns>System.Byte[].</returns>
			private byte[] EncodeFrame(byte[] inputPcmSamples, int pcmBitDepth)
            {
                int bytesPerSample=(pcmBitDepth / 8);
                int frameSize=(inputPcmSamples.Length / InputChannels / bytesPerSample);

                IntPtr pcmPtr=IntPtr.Zero;
                IntPtr outDataPtr=IntPtr.Zero;

                try
                {
                    pcmPtr=FMCoreTools.ConvertToIntPtr(inputPcmSamples);
                    outDataPtr=Marshal.AllocHGlobal(MaxPacketSize);

                    int encodedSize=fmopus_encoder_encode(encoder,pcmPtr,inputPcmSamples.Length,outDataPtr,frameSize,pcmBitDepth);

                    if(encodedSize>0)
                    {
                        return FMCoreTools.ConvertToByteArray(outDataPtr,encodedSize);
                    }
                }
                catch(Exception ex)
                {
                    Debug.LogError(ex.ToString());
                }
                finally
                {
                    if(pcmPtr!=IntPtr.Zero)
                        Marshal.FreeHGlobal(pcmPtr);
                    if(outDataPtr!=IntPtr.Zero)
                        Marshal.FreeHGlobal(outDataPtr);
                }
                return null;
            }
			/// <summary>
			/// Callbacks the in order.
			/// </summary>
			/// <param name="inputData">The input data.</param>
			private void CallbackInOrder(byte[] inputData)
			{
				int currentSequence=Interlocked.Increment(ref sequenceCounter);
				callbackResults.TryAdd(currentSequence,inputData);

				lock(callbackLock)
				{
					while(lastProcessedSequence<sequenceCounter)
					{
						if(callbackResults.TryRemove(lastProcessedSequence+1,out byte[] result))
						{
							Callback(result);
							lastProcessedSequence++;
						}
					}
				}
			}
			#endregion
		}

		/// <summary>
		/// Class FMOPUSDecoder.
		/// </summary>
		public class FMOPUSDecoder : FMOPUSCore.FMOPUSDecoder
		{
			#region Variables
			/// <summary>
			/// The disposed
			/// </summary>
			private bool disposed=true;
			/// <summary>
			/// The decoder
			/// </summary>
			private IntPtr decoder=IntPtr.Zero;

			#endregion

			/// <summary>
			/// Finalizes an instance of the <see cref="FMOPUSDecoder"/> class.
			/// </summary>
			~FMOPUSDecoder()
            {
                Dispose();
            }

			#region Release Method
			/// <summary>
			/// Releases unmanaged and - optionally - managed resources.
			/// </summary>
			public override void Dispose()
            {
                if(disposed)
                    return;

                GC.SuppressFinalize(this);


                if(decoder!=IntPtr.Zero)
                {
                    fmopus_decoder_close(decoder);
                    decoder=IntPtr.Zero;
                }
                disposed=true;

            }
			/// <summary>
			/// Closes this instance.
			/// </summary>
			public override void Close()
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
			public override bool Open(int inputSamplingRate,int inputChannels , Action<byte[]> inputCallback , ushort inputLabel) 
            {
				Label=inputLabel;
				Callback=inputCallback;
                InputSamplingRate=inputSamplingRate;
				InputChannels=inputChannels;
                if(!disposed)
                {
                    Close();
                }
                disposed=false;
				bool isSuccess=false;
				// Validate the sampling rate
				if((InputSamplingRate!=8000)&&
					(InputSamplingRate!=12000)&&
					(InputSamplingRate!=16000)&&
					(InputSamplingRate!=24000)&&
					(InputSamplingRate!=48000))
				{
					return isSuccess;
				}
				// Validate the channel count
				if((inputChannels!=1)&&
					(inputChannels!=2))
				{
					return isSuccess;
				}

				// A second Open closes the decoder the first one made.
				if (decoder!=IntPtr.Zero) fmopus_decoder_close(decoder);
				decoder=fmopus_decoder_create();
                if(fmopus_decoder_open(decoder,InputSamplingRate,InputChannels)==0)
                {
                    isSuccess=true;                   
                }
				Debug.Log("FMOPUS_COMMON(decoder): "+isSuccess.ToString()+" | "+InputSamplingRate.ToString()+" | "+InputChannels.ToString());
				Ready=isSuccess;
				return isSuccess;
			}
			/// <summary>
			/// Decodes the given input op us data.
			/// </summary>
			/// <param name="inputOpusData">The input op us data.</param>
			/// <param name="inputFrameSize">Size of the input frame.</param>
			/// <param name="pcmBitDepth">The PCM bit depth.</param>
			/// <param name="inputMultipleFrames">if set to <c>true</c> [input multiple frames].</param>
			/// <param name="asyncMode">if set to <c>true</c> [asynchronous mode].</param>
			public override void Decode(byte[] inputOpusData,int inputFrameSize,int pcmBitDepth,bool inputMultipleFrames,bool asyncMode)
            {
				DecodeOPUSToPCMAsync(inputOpusData,inputFrameSize,pcmBitDepth,inputMultipleFrames,asyncMode);
            }
			#endregion

			/// <summary>
			/// Decodes the op us to PCM asynchronous.
			/// </summary>
			/// <param name="inputOpusData">The input op us data.</param>
			/// <param name="inputFrameSize">Size of the input frame.</param>
			/// <param name="pcmBitDepth">The PCM bit depth.</param>
			/// <param name="inputMultipleFrames">if set to <c>true</c> [input multiple frames].</param>
			/// <param name="asyncMode">if set to <c>true</c> [asynchronous mode].</param>
			private async void DecodeOPUSToPCMAsync(byte[] inputOpusData,int inputFrameSize,int pcmBitDepth,bool inputMultipleFrames,bool asyncMode)
			{
				if(decoder==IntPtr.Zero)
				{
					return;
				}

				AppendQueueInputOPUSBuffer.Enqueue(inputOpusData);
                if(!Decoding)
                {
					Decoding=true;
					if(asyncMode)
					{
						Task.Run(()=>
						{
							DecodeMultipleFramesTask(GetTheLatestOPUS(),inputFrameSize,pcmBitDepth,inputMultipleFrames);
						});
					}
					else
					{
						DecodeMultipleFramesTask(GetTheLatestOPUS(),inputFrameSize,pcmBitDepth,inputMultipleFrames);
					}
                }

				await FMCoreTools.AsyncTask.Yield();
			}

			/// <summary>
			/// Decodes the multiple frames task.
			/// </summary>
			/// <param name="inputOpusData">The input op us data.</param>
			/// <param name="inputFrameSize">Size of the input frame.</param>
			/// <param name="pcmBitDepth">The PCM bit depth.</param>
			/// <param name="inputMultipleFrames">if set to <c>true</c> [input multiple frames].</param>
			private void DecodeMultipleFramesTask(byte[] inputOpusData,int inputFrameSize,int pcmBitDepth, bool inputMultipleFrames)
            {
                byte[] pcmSamples=null;
                if(inputMultipleFrames)
				{
                    List<byte[]> opusDataList=FMOPUSCore.DecodeMultipleByteArrays(inputOpusData);
                    if(opusDataList!=null)
                    {
                        List<byte> pcmDataList=new List<byte>();
                        foreach(var byteData in opusDataList)
                        {
                            var decodedFrame=DecodeFrame(byteData,inputFrameSize,pcmBitDepth);
                            if(decodedFrame!=null)
                            {
                                pcmDataList.AddRange(decodedFrame);
                            }
                        }
                        pcmSamples=pcmDataList.ToArray();
                    }
                }
                else
                {
                    pcmSamples=DecodeFrame(inputOpusData,inputFrameSize,pcmBitDepth);
                }
                Decoding=false;
                Callback(pcmSamples);
            }

			/// <summary>
			/// Decodes the frame.
			/// </summary>
			/// <param name="inputOpusData">The input op us data.</param>
			/// <param name="inputFrameSize">Size of the input frame.</param>
			/// <param name="pcmBitDepth">The PCM bit depth.</param>
			/// <returns>System.Byte[].</returns>
			/// <exception cref="System.ObjectDisposedException">OpusDecoder</exception>
			private byte[] DecodeFrame(byte[] inputOpusData,int inputFrameSize,int pcmBitDepth)
			{

				if(disposed)
                { 
                    throw new ObjectDisposedException("OpusDecoder");
                }
                int bytesPerSample = pcmBitDepth/8 ;

                IntPtr inOpusDataPtr=IntPtr.Zero;
                IntPtr outDataPtr=IntPtr.Zero;

                try
                {
                    inOpusDataPtr=FMCoreTools.ConvertToIntPtr(inputOpusData);
                    outDataPtr=Marshal.AllocHGlobal(inputFrameSize * InputChannels * bytesPerSample);

                    int decodeResult=fmopus_decoder_decode(decoder,inOpusDataPtr,inputOpusData.Length,outDataPtr,inputFrameSize,pcmBitDepth);
                    if(decodeResult<0)
                    { 
                        return null;
                    }
                    return FMCoreTools.ConvertToByteArray(outDataPtr,decodeResult * InputChannels * bytesPerSample);
                }
                catch(Exception ex)
                {
                    Debug.Log("EX: "+ex);
                }
                finally
                {
                    if(inOpusDataPtr!=IntPtr.Zero)
                        Marshal.FreeHGlobal(inOpusDataPtr);
                    if(outDataPtr!=IntPtr.Zero)
                        Marshal.FreeHGlobal(outDataPtr);
                }
                return null;
            }
        }

        #endregion
    }
}
