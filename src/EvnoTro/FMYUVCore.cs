/*
 * Converts frames between RGB textures and packed YUV bytes on the GPU. The encoder draws an input
 * through a conversion material into a one-byte-per-texel render texture that is width wide and
 * height × 3/2 tall. It then reads that texture back into a managed buffer, with either a blocking
 * or an async readback, and hands the bytes to a callback. The decoder uploads YUV bytes into a
 * matching one-byte texture and draws them into an RGBA render texture, which it passes to a
 * callback. Materials are built lazily, and textures are rebuilt only when the frame size changes.
 */
using EvnoTro.FMMedia;
using System;
using System.Threading;
using Unity.Collections;
using UnityEngine;
using UnityEngine.Rendering;

namespace EvnoTro
{
    public static class FMYUVCore
    {
        #region FMYUVEncoder
        /// <summary>
        /// Owns one material, one render texture and one readback texture per instance. Composition
        /// options set through the setters stay on the material, and Encode is then called once per
        /// frame on the engine's main thread.
        /// </summary>
        public class FMYUVEncoder : IDisposable
        {
            #region [Property Field]
            private Material MatRGB2YUV;
            private RenderTexture rt_yuv;
            private Texture2D texture2D_yuv;
            /// <summary>
            /// A reused output buffer. Every successful readback copies into it and hands this same
            /// field to the callback, so a caller that keeps the bytes after the callback returns
            /// should copy them.
            /// </summary>
            private byte[] rawTextureData = new byte[0];
            /// <summary>
            /// Each Encode sets this before UpdateRTYUV writes it to the shader's _COLORMode.
            /// </summary>
            private FMCOLORMode colorMode;
            private NativeArray<byte> nativeArrayYUV;
            /// <summary>
            /// Captured on the constructing thread. If that thread has no synchronization context,
            /// the finaliser has nowhere to post Dispose and does nothing.
            /// </summary>
            private readonly SynchronizationContext mainThreadContext = SynchronizationContext.Current;
            #endregion

            #region [Public Function]
            public FMYUVEncoder() { }
            /// <summary>
            /// The engine destroys objects only on its main thread, so the finaliser posts Dispose
            /// there. Dispose must tolerate running twice and running after the fields are already
            /// released.
            /// </summary>
            ~FMYUVEncoder()
            {
                mainThreadContext?.Post(_ => Dispose(), null);
            }

            public void Dispose()
            {
                // The render texture, the readback texture and the material are released here. The
                // native array only views memory owned by the texture or the readback request, so
                // it is dropped, not disposed.
                GameObject.Destroy(rt_yuv);
                GameObject.Destroy(texture2D_yuv);
                GameObject.Destroy(MatRGB2YUV);
                nativeArrayYUV = default;
            }

            public void Close()
            {
                Dispose();
            }
            #endregion

            #region [Helper Function Code]

            /// <summary>
            /// Builds the material from the hidden conversion shader on first use and reuses it
            /// afterwards. Values written by earlier setters therefore persist until they are
            /// overwritten.
            /// </summary>
            void CheckAndCreateMaterial()
            {
                if (MatRGB2YUV == null)
                {
                    MatRGB2YUV = new Material(Shader.Find("Hidden/FMConvertRGB2YUVComposition"));
                }
            }

            /// <summary>
            /// The mode's int value goes to the shader as a float. Desktop, value 3, sets the
            /// limited-range YUV flag to 1, and every other mode sets it to 0.
            /// </summary>
            public void SetFMMediaCaptureMode(FMMediaCaptureMode mode)
            {
                CheckAndCreateMaterial();
                MatRGB2YUV.SetFloat("_FMMediaCaptureMode", (int)mode);
                MatRGB2YUV.SetFloat("_UseLimitedRangeYUV", mode == FMMediaCaptureMode.Desktop ? 1f : 0f);
            }

            /// <summary>
            /// Booleans become 1 or 0 because these material properties are floats. The values
            /// apply to every later Encode until changed.
            /// </summary>
            public void CropSize(bool flipX, bool flipY, float rangeX, float rangeY, float offsetX, float offsetY)
            {
                CheckAndCreateMaterial();
                MatRGB2YUV.SetFloat("_CropFlipX", flipX ? 1f : 0f);
                MatRGB2YUV.SetFloat("_CropFlipY", flipY ? 1f : 0f);
                MatRGB2YUV.SetFloat("_CropRangeX", rangeX);
                MatRGB2YUV.SetFloat("_CropRangeY", rangeY);
                MatRGB2YUV.SetFloat("_CropOffsetX", offsetX);
                MatRGB2YUV.SetFloat("_CropOffsetY", offsetY);
            }

            /// <summary>
            /// Only clears the flag; any webcam texture bound earlier remains set on the material.
            /// </summary>
            public void DisableWebcam()
            {
                CheckAndCreateMaterial();
                MatRGB2YUV.SetFloat("_EnabledWebcam", 0f);
            }

            public void AddMixedRealityBackground(Texture inputTexture, bool flipX, bool flipY, float scaleX, float scaleY, float offsetX, float offsetY)
            {
                CheckAndCreateMaterial();
                MatRGB2YUV.SetFloat("_EnabledWebcam", 1f);
                MatRGB2YUV.SetFloat("_WebFlipX", flipX ? 1f : 0f);
                MatRGB2YUV.SetFloat("_WebFlipY", flipY ? 1f : 0f);
                MatRGB2YUV.SetFloat("_WebScaleX", scaleX);
                MatRGB2YUV.SetFloat("_WebScaleY", scaleY);
                MatRGB2YUV.SetFloat("_WebOffsetX", offsetX);
                MatRGB2YUV.SetFloat("_WebOffsetY", offsetY);
                // A null texture keeps the earlier _WebcamTex binding, so placement values can be
                // updated without rebinding the texture.
                if (inputTexture != null)
                {
                    MatRGB2YUV.SetTexture("_WebcamTex", inputTexture);
                }
            }

            /// <summary>
            /// Cursor size, position, monitor scaling and cursor texture are written only when
            /// showCursor is true. Otherwise only _ShowCursor changes, to 0, and the earlier cursor
            /// values stay on the material.
            /// </summary>
            public void AddFMDesktopFrame(Texture inputFrame, Texture inputCursor, bool showCursor, int frameWidth, int frameHeight, float fmmonitorScaling, float cursorWidth, float cursorHeight, float cursorPointX, float cursorPointY, float rangeX, float rangeY, float rotationAngle, float desktopGamma, bool flipX, bool flipY, float scaleX, float scaleY, float offsetX, float offsetY)
            {
                CheckAndCreateMaterial();
                MatRGB2YUV.SetFloat("_ShowCursor", showCursor ? 1f : 0f);
                if (showCursor)
                {
                    MatRGB2YUV.SetFloat("_FrameWidth", frameWidth);
                    MatRGB2YUV.SetFloat("_FrameHeight", frameHeight);
                    MatRGB2YUV.SetFloat("_CursorWidth", cursorWidth);
                    MatRGB2YUV.SetFloat("_CursorHeight", cursorHeight);
                    MatRGB2YUV.SetFloat("_MonitorScaling", fmmonitorScaling);
                    MatRGB2YUV.SetFloat("_CursorPointX", cursorPointX);
                    MatRGB2YUV.SetFloat("_CursorPointY", cursorPointY);
                    MatRGB2YUV.SetTexture("_CursorTex", inputCursor);
                }

                MatRGB2YUV.SetFloat("_FMDesktopFlipX", flipX ? 1f : 0f);
                MatRGB2YUV.SetFloat("_FMDesktopFlipY", flipY ? 1f : 0f);
                MatRGB2YUV.SetFloat("_FMDesktopScaleX", scaleX);
                MatRGB2YUV.SetFloat("_FMDesktopScaleY", scaleY);
                MatRGB2YUV.SetFloat("_FMDesktopOffsetX", offsetX);
                MatRGB2YUV.SetFloat("_FMDesktopOffsetY", offsetY);
                MatRGB2YUV.SetFloat("_FMDesktopRangeX", rangeX);
                MatRGB2YUV.SetFloat("_FMDesktopRangeY", rangeY);
                MatRGB2YUV.SetFloat("_RotationAngle", rotationAngle);

                MatRGB2YUV.SetFloat("_FMDesktopGamma", desktopGamma);

                // Graphics.Blit fills _MainTex with its own source, so the blit in Encode
                // overwrites this binding with the texture passed to Encode.
                MatRGB2YUV.SetTexture("_MainTex", inputFrame);
            }

            /// <summary>
            /// Both textures are width × (height × 3 / 2) single bytes, for example 1920×1080 gives
            /// 1920×1620, or 3,110,400 bytes. Integer division rounds odd heights down, so 1081
            /// gives 1621 rows.
            /// </summary>
            void UpdateRTYUV(int inputWidth, int inputHeight, FMYUVMode inputYUVMode)
            {

                // Rebuilt only when the texture is missing or its size differs. The old texture is
                // destroyed first so that a resize does not pile up GPU textures.
                if (rt_yuv == null || rt_yuv.width != inputWidth || rt_yuv.height != inputHeight * 3 / 2)
                {
                    if (rt_yuv != null)
                    {
                        GameObject.Destroy(rt_yuv);
                    }
                    rt_yuv = new RenderTexture(inputWidth, inputHeight * 3 / 2, 0, RenderTextureFormat.R8, RenderTextureReadWrite.Linear) { useMipMap = false, autoGenerateMips = false };
                    rt_yuv.filterMode = FilterMode.Point;
                    rt_yuv.Create();
                }

                if (texture2D_yuv == null || texture2D_yuv.width != inputWidth || texture2D_yuv.height != inputHeight * 3 / 2)
                {
                    if (texture2D_yuv != null)
                    {
                        GameObject.Destroy(texture2D_yuv);
                    }
                    texture2D_yuv = new Texture2D(inputWidth, inputHeight * 3 / 2, TextureFormat.R8, false);
                    texture2D_yuv.filterMode = FilterMode.Point;
                    texture2D_yuv.Apply();
                }

                CheckAndCreateMaterial();
                MatRGB2YUV.SetFloat("_TextureWidth", inputWidth);
                MatRGB2YUV.SetFloat("_TextureHeight", inputHeight);
                MatRGB2YUV.SetFloat("_YUVMode", (int)inputYUVMode);
                // This reads the colorMode field, which is why Encode assigns colorMode before it
                // calls this method.
                MatRGB2YUV.SetFloat("_COLORMode", (int)colorMode);
            }

            /// <summary>
            /// Calls callback with the bytes or with null. In the async case the callback runs
            /// later, when the request completes, and this try block covers only the issuing of the
            /// request. In the blocking case the callback runs before this method returns.
            /// </summary>
            void RenderTextureToRawTextureData(RenderTexture inputRT, Action<byte[]> callback, bool asyncGPUReadback)
            {
                // Set before the callback, so an exception from the caller's own callback does not
                // call it a second time.
                bool successEncoding = false;
                try
                {
                    if (asyncGPUReadback)
                    {
                        if (inputRT != null)
                        {
                            // Reads mip 0 as R8, one byte per texel, matching rt_yuv, so the data
                            // is width × height × 3/2 bytes long.
                            AsyncGPUReadback.Request(inputRT, 0, TextureFormat.R8, (AsyncGPUReadbackRequest request) =>
                            {
                                if (!request.hasError)
                                {
                                    // The readback data belongs to the request. The bytes are
                                    // copied into the managed buffer before the callback because
                                    // the view is only valid inside this handler, and the view is
                                    // dropped, not disposed, after it.
                                    nativeArrayYUV = request.GetData<byte>(0);
                                    FMCoreTools.NativeArrayCopyTo(nativeArrayYUV, ref rawTextureData);
                                    callback.Invoke(rawTextureData);
                                    nativeArrayYUV = default;
                                }
                                else
                                {
                                    callback.Invoke(null);
                                }
                            });
                        }
                        else
                        {
                            callback.Invoke(null);
                        }
                    }
                    else
                    {
                        // ReadPixels copies from the active render texture. This step relies on
                        // UpdateRTYUV having sized texture2D_yuv to match inputRT, so that the
                        // full rectangle fits at position 0,0.
                        RenderTexture.active = inputRT;
                        texture2D_yuv.ReadPixels(new Rect(0, 0, inputRT.width, inputRT.height), destX: 0, destY: 0);
                        texture2D_yuv.Apply();
                        RenderTexture.active = null;

                        nativeArrayYUV = texture2D_yuv.GetRawTextureData<byte>();
                        FMCoreTools.NativeArrayCopyTo(nativeArrayYUV, ref rawTextureData);
                        successEncoding = true;
                        callback.Invoke(rawTextureData);
                    }
                }
                catch
                {
                    Debug.Log("Failed Encoding YUV...");
                    if (!successEncoding)
                    {
                        callback.Invoke(null);
                    }
                }
            }
            #endregion
            #region [Main Function Code]

            public void Encode(Texture inputTexture, int inputWidth, int inputHeight, FMYUVMode inputYUVMode, FMCOLORMode inputColorMode, bool asyncGPUReadback, Action<byte[]> callback)
            {
                this.colorMode = inputColorMode;
                // Input texture 創出一個該寬高的陣列
                UpdateRTYUV(inputWidth, inputHeight, inputYUVMode);

                if (inputTexture != null)
                {
                    // A render texture that is a 2D array goes to _MainTexArray with the array
                    // flag set to 1. Any other input clears the flag, and a Texture2D is also
                    // bound as _Main. A null input skips binding, but the draw and readback still
                    // run.
                    if (inputTexture is RenderTexture renderTexture && renderTexture.dimension == TextureDimension.Tex2DArray)
                    {
                        MatRGB2YUV.SetFloat("_UseTextureArray", 1.0f);
                        MatRGB2YUV.SetTexture("_MainTexArray", inputTexture);
                    }
                    else
                    {
                        MatRGB2YUV.SetFloat("_UseTextureArray", 0);
                        if (inputTexture is Texture2D)
                        {
                            MatRGB2YUV.SetTexture("_Main", inputTexture);
                        }
                    }
                }

                // 將 Input texture 塗到 YUV rt 上
                Graphics.Blit(inputTexture, rt_yuv, MatRGB2YUV);

                // Depending on asyncGPUReadback, the bytes may not exist yet when Encode returns.
                RenderTextureToRawTextureData(rt_yuv, callback, asyncGPUReadback);
            }
            #endregion
        }
        #endregion

        #region FMYUVDecoder
        /// <summary>
        /// Turns YUV byte frames back into an RGBA render texture that stays on the GPU. Its
        /// conversion material is static and shared by every decoder.
        /// </summary>
        public class FMYUVDecoder : IDisposable
        {
            #region [Property Field]
            bool Mono;
            /// <summary>
            /// The setters store values unchanged. Range is an inspector attribute and does not
            /// clamp at runtime, so out-of-range values reach the shader as given.
            /// </summary>
            [Range(0f,1f)] float Sharpen;
            [Range(0f, 1f)] float DeNoise;
            FilterMode TargetFilterMode;
            TextureWrapMode TargetWrapMode = TextureWrapMode.Clamp;

            /// <summary>
            /// Shared by all instances. Each decode writes its own size, mode and effect values
            /// immediately before its blit, so one decoder's settings do not carry into another's
            /// draw.
            /// </summary>
            static Material MatYUV2RGB;
            /// <summary>
            /// Handed to the decode callback. It belongs to this decoder and is replaced when the
            /// frame size changes, so callers must not destroy it.
            /// </summary>
            RenderTexture rt_rgb;
            Texture2D texture2D_yuv;
            private byte[] rawTextureData = new byte[0];
            private NativeArray<byte> nativeArrayRGB;
            private readonly SynchronizationContext mainThreadContext = SynchronizationContext.Current;
            #endregion

            #region [Public Function]
            public FMYUVDecoder()
            {

            }
            ~FMYUVDecoder()
            {
                mainThreadContext?.Post(_ => Dispose(), null);
            }

            /// <summary>
            /// Releases rt_rgb and texture2D_yuv; the shared material stays.
            /// </summary>
            public void Dispose()
            {
                GameObject.Destroy(rt_rgb);
                GameObject.Destroy(texture2D_yuv);
            }

            public void Close()
            {
                Dispose();
            }

            /// <summary>
            /// These setters only store values. The values reach the material and rt_rgb at the
            /// next decode, through UpdateRTRGB.
            /// </summary>
            public void SetMono(bool inputValue)
            {
                Mono = inputValue;
            }

            public void SetSharpen(float inputValue)
            {
                Sharpen = inputValue;
            }

            public void SetDeNoise(float inputValue)
            {
                DeNoise = inputValue;
            }

            public void SetFilterMode(FilterMode inputValue)
            {
                TargetFilterMode = inputValue;
            }

            public void SetWrapMode(TextureWrapMode inputValue)
            {
                TargetWrapMode = inputValue;
            }
            #endregion

            #region [Helper Function Code]
            void CheckAndCreateMaterial()
            {
                if (MatYUV2RGB == null)
                {
                    MatYUV2RGB = new Material(Shader.Find("Hidden/FMConvertYUV2RGB"));
                }
            }
            /// <summary>
            /// The RGBA output is width × height and the upload texture is width × (height × 3 /
            /// 2), for example 640×480 gives 640×720. Filter and wrap modes are applied again even
            /// when nothing is rebuilt, so setter changes take effect on the next decode.
            /// </summary>
            void UpdateRTRGB(int inputWidth, int inputHeight, FMYUVMode inputYUVMode)
            {
                if (rt_rgb == null || rt_rgb.width != inputWidth || rt_rgb.height != inputHeight)
                {
                    if (rt_rgb != null)
                    {
                        GameObject.Destroy(rt_rgb);
                    }
                    rt_rgb = new RenderTexture(inputWidth, inputHeight, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.Linear) { useMipMap = false, autoGenerateMips = false };
                    rt_rgb.filterMode = TargetFilterMode;
                    rt_rgb.wrapMode = TargetWrapMode;
                    rt_rgb.Create();
                }

                if (texture2D_yuv == null || texture2D_yuv.width != inputWidth || texture2D_yuv.height != inputHeight * 3 / 2)
                {
                    if (texture2D_yuv != null)
                    {
                        GameObject.Destroy(texture2D_yuv);
                    }
                    // The final true makes the texture linear, so its bytes reach the shader
                    // without sRGB conversion.
                    texture2D_yuv = new Texture2D(inputWidth, inputHeight * 3 / 2, TextureFormat.R8, false, true);
                    texture2D_yuv.filterMode = FilterMode.Point;
                    texture2D_yuv.Apply();
                }

                CheckAndCreateMaterial();
                MatYUV2RGB.SetFloat("_TextureWidth", inputWidth);
                MatYUV2RGB.SetFloat("_TextureHeight", inputHeight);
                MatYUV2RGB.SetFloat("_YUVMode", (int)inputYUVMode);
                MatYUV2RGB.SetFloat("_Mono", Mono ? 1f : 0f);
                MatYUV2RGB.SetFloat("_Sharpen", Sharpen);
                MatYUV2RGB.SetFloat("_DeNoise", DeNoise);
                rt_rgb.filterMode = TargetFilterMode;
                rt_rgb.wrapMode = TargetWrapMode;
            }

            void RenderTextureToRawTextureData(RenderTexture inputRT, Action<byte[]> callback, bool asyncGPUReadback)
            {
                if (asyncGPUReadback)
                {
                    if (inputRT != null)
                    {
                        AsyncGPUReadback.Request(inputRT, 0, TextureFormat.RGB24, (AsyncGPUReadbackRequest request) =>
                        {
                            if (!request.hasError)
                            {
                                nativeArrayRGB = request.GetData<byte>(0);
                                FMCoreTools.NativeArrayCopyTo(nativeArrayRGB, ref rawTextureData);
                                callback.Invoke(rawTextureData);
                            }
                            else
                            {
                                callback.Invoke(null);
                            }
                        });
                    }
                    else
                    {
                        callback.Invoke(null);
                    }
                }
                else
                {
                    RenderTexture.active = inputRT;
                    texture2D_yuv.ReadPixels(new Rect(0, 0, inputRT.width, inputRT.height), destX: 0, destY: 0);
                    texture2D_yuv.Apply();
                    RenderTexture.active = null;

                    nativeArrayRGB = texture2D_yuv.GetRawTextureData<byte>();
                    FMCoreTools.NativeArrayCopyTo(nativeArrayRGB, ref rawTextureData);
                    callback.Invoke(rawTextureData);
                }
            }
            #endregion

            #region [Main Function Code]
            /// <summary>
            /// Sources are tried in this order: a native pointer, converted to a TempJob
            /// NativeArray that replaces any existing one, then an existing NativeArray, then a
            /// byte array. If there is no source, or the size is zero or negative, the callback
            /// gets null. The callback always runs before this method returns, so autoFreeMemory
            /// can dispose the frame right after it, and it does so on every path.
            /// </summary>
            public void Decode(FMFrameData frameData, FMYUVMode inputYUVMode, Action<RenderTexture> callback_renderTexture, bool autoFreeMemory)
            {
                if (frameData.Width <= 0 || frameData.Height <= 0)
                {
                    callback_renderTexture.Invoke(null);
                }
                else
                {
                    if (frameData.YUVPtr != IntPtr.Zero)
                    {
                        frameData.YUVNativeArray = FMCoreTools.ConvertToNativeArray(frameData.YUVPtr, frameData.YUVPtrLength, Allocator.TempJob);
                    }

                    if (frameData.YUVNativeArray.IsCreated)
                    {
                        Decode(frameData.YUVNativeArray, frameData.Width, frameData.Height, inputYUVMode, callback_renderTexture);
                    }
                    else if (frameData.YUVData != null)
                    {
                        Decode(frameData.YUVData, frameData.Width, frameData.Height, inputYUVMode, callback_renderTexture);
                    }
                    else
                    {
                        callback_renderTexture.Invoke(null);
                    }
                }
                if (autoFreeMemory)
                {
                    frameData.Dispose();
                }
            }

            /// <summary>
            /// The bytes must fill the whole upload texture, width × height × 3/2, for example
            /// 460,800 for 640×480. If anything throws before the callback, the callback gets null
            /// instead. successDecoding is set first, so an exception thrown by the callback itself
            /// is swallowed without a second call.
            /// </summary>
            void Decode(byte[] inputYUVData, int inputWidth, int inputHeight, FMYUVMode inputYUVMode, Action<RenderTexture> callback_renderTexture)
            {
                bool successDecoding = false;
                try
                {
                    UpdateRTRGB(inputWidth, inputHeight, inputYUVMode);
                    texture2D_yuv.LoadRawTextureData(inputYUVData);
                    texture2D_yuv.Apply();
                    Graphics.Blit(texture2D_yuv, rt_rgb, MatYUV2RGB);
                    successDecoding = true;
                    callback_renderTexture.Invoke(rt_rgb);
                }
                catch
                {
                    if (!successDecoding)
                    {
                        callback_renderTexture.Invoke(null);
                    }
                }
            }

            /// <summary>
            /// Like the byte-array overload, but it uploads from native memory and logs failures.
            /// Apply keeps the texture readable so the next frame can load into it.
            /// </summary>
            void Decode(NativeArray<byte> nativeArray, int inputWidth, int inputHeight, FMYUVMode inputYUVMode, Action<RenderTexture> callback_renderTexture)
            {
                bool successDecoding = false;
                try
                {
                    UpdateRTRGB(inputWidth, inputHeight, inputYUVMode);
                    texture2D_yuv.LoadRawTextureData(nativeArray);
                    texture2D_yuv.Apply(updateMipmaps: false, makeNoLongerReadable: false);
                    Graphics.Blit(texture2D_yuv, rt_rgb, MatYUV2RGB);
                    successDecoding = true;
                    callback_renderTexture.Invoke(rt_rgb);
                }
                catch
                {
                    Debug.Log("Failed Decoding YUV...");
                    if (!successDecoding)
                    {
                        callback_renderTexture.Invoke(null);
                    }
                }
            }
            #endregion
        }
        #endregion

        #region [Enum]
        /// <summary>
        /// Sent to the encoder shader as _COLORMode: 0 for RGB, 1 for MONO.
        /// </summary>
        public enum FMCOLORMode
        {
            RGB = 0,
            MONO = 1
        }
        /// <summary>
        /// Cast to a float for both shaders' _YUVMode, so the shaders receive the explicit values
        /// 0, 1 and 2.
        /// </summary>
        public enum FMYUVMode
        {
            None = 0,
            I420 = 1,
            NV12 = 2,
        }
        #endregion
    }
}
