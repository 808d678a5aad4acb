/*
 * Defines FMFrameData, a carrier for managed and native frame buffers with their size and encode
 * settings, and FMMediaCore helpers that snap resolutions to a pad multiple, pick the nearest
 * audio sample-rate value and derive a VP8 bitrate.
 */
using System;
using System.Runtime.InteropServices;
using Unity.Collections;
using UnityEngine;
using System.Collections.Concurrent;
using System.Linq;

namespace EvnoTro.FMMedia
{
    public class FMFrameData
    {
        public NativeArray<byte> YUVNativeArray { get; set; }
        public IntPtr YUVPtr { get; set; }
        public int YUVPtrLength { get; set; }
        public byte[] YUVData { get; set; }
        public byte[] YPlane { get; set; }
        public byte[] UPlane { get; set; }
        public byte[] VPlane { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
        public int Stride { get; set; }
        public int Subsample { get; set; }
        public int Colorspace { get; set; }
        public byte[] RGB24Data { get; set; }
        public int Quality { get; set; }
        public FMMediaCompressionMode CompressionMode { get; set; }
        /// <summary>
        /// Frees the native array and the unmanaged pointer and resets both, so a second call does
        /// nothing; the decoder leaves YUVPtr allocated on success, so whoever receives the frame
        /// must call this.
        /// </summary>
        public void Dispose()
        {
            if (YUVNativeArray != null)
            {
                if (YUVNativeArray.IsCreated)
                {
                    YUVNativeArray.Dispose();
                    YUVNativeArray = new NativeArray<byte>();
                }
            }
            if (YUVPtr != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(YUVPtr);
                YUVPtr = IntPtr.Zero;
            }
        }
    }

    public static class FMMediaCore
    {
        public static int DefaultPadSize = 8;

        /// <summary>
        /// Rounds each axis down to a multiple of padSize, with padSize as the minimum: with 8,
        /// 1283x721 becomes 1280x720 and 5 becomes 8.
        /// </summary>
        public static void MatchPadSize(ref Vector2 ref_resolution, int padSize)
        {
            ref_resolution.x = Mathf.FloorToInt(ref_resolution.x / padSize) * padSize;
            ref_resolution.y = Mathf.FloorToInt(ref_resolution.y / padSize) * padSize;
            if (ref_resolution.x < padSize) ref_resolution.x = padSize;
            if (ref_resolution.y < padSize) ref_resolution.y = padSize;
        }

        public static FMMediaAudioSampleRate GetClosestFMMediaAudioSampleRate(int systemSampleRate)
        {
            // Ties go to the lower underlying value, since Enum.GetValues sorts by value and
            // OrderBy is stable.
            return Enum.GetValues(typeof(FMMediaAudioSampleRate))
                .Cast<FMMediaAudioSampleRate>()
                .OrderBy(rate => Math.Abs((int)rate - systemSampleRate))
                .First();
        }

        public static int GetVP8TargetBitrate(int inputWidth, int inputHeight, int inputFramerate, float inputQualityScale01)
        {
            const float minScale = 0.032768f;
            const float maxScale = 0.15f;

            // map 0..1 -> min..max
            float targetBpp = Mathf.Lerp(minScale, maxScale, inputQualityScale01);
            // Mathf.Lerp clamps the scale to 0..1; at 1280x720 and 30 fps this gives about 905,969
            // at 0 and 4,147,200 at 1.
            int targetBitrate = (int)(inputWidth * inputHeight * inputFramerate * targetBpp);
            if (targetBitrate < 100) targetBitrate = 100;
            return targetBitrate;
        }
    }
}
