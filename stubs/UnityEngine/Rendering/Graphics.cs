// Stand-in for Unity's rendering calls (Graphics.Blit, Material, Shader, AsyncGPUReadback,
// ImageConversion): no shader runs; a blit copies the source's pixels scaled into the target, and
// JPEG encoding is handed to Debian's libturbojpeg.
using System;
using System.Runtime.InteropServices;
using Unity.Collections;

namespace UnityEngine
{
    public class Shader : Object
    {
        public static Shader Find(string name) => new Shader { name = name };
    }

    /// <summary>
    /// Keeps no properties: nothing reads them, as no shader runs.
    /// </summary>
    public class Material : Object
    {
        public Material(Shader shader)
        {
        }

        public void SetFloat(string name, float value)
        {
        }

        public void SetTexture(string name, Texture value)
        {
        }
    }

    public static class Graphics
    {
        /// <summary>
        /// Copies the source's pixels, scaled to the target (nearest pixel); the material is not run.
        /// </summary>
        public static void Blit(Texture source, RenderTexture dest, Material mat = null)
        {
            if (source == null || dest == null) return;
            Texture.Copy(source, 0, 0, source.width, source.height, dest, 0, 0, dest.width, dest.height);
            dest.updateCount++;
        }
    }

    public static class ImageConversion
    {
        private const string TurboJpeg = "libturbojpeg.so.0";

        /// <summary>
        /// An upright JPEG of the texture (its rows are stored bottom-up), 4:2:0, or grey for R8.
        /// </summary>
        public static byte[] EncodeToJPG(this Texture2D tex, int quality = 75)
        {
            int[] layout = Texture.Layout(tex.format);
            int pixelFormat = tex.format == TextureFormat.RGB24 ? 0 : tex.format == TextureFormat.RGBA32 ? 7
                : tex.format == TextureFormat.BGRA32 ? 8 : tex.format == TextureFormat.ARGB32 ? 10 : 6;
            IntPtr handle = tjInitCompress(), jpeg = IntPtr.Zero;
            ulong size = 0;
            try
            {
                // 2 = TJFLAG_BOTTOMUP; subsampling 3 = grey, 2 = 4:2:0.
                if (tjCompress2(handle, tex._pixels.Ptr, tex.width, tex.width * layout[0], tex.height, pixelFormat, ref jpeg, ref size,
                    pixelFormat == 6 ? 3 : 2, Math.Max(1, Math.Min(100, quality)), 2) != 0)
                {
                    throw new InvalidOperationException("JPEG encoding failed: " + Marshal.PtrToStringAnsi(tjGetErrorStr()));
                }
                var bytes = new byte[size];
                Marshal.Copy(jpeg, bytes, 0, bytes.Length);
                return bytes;
            }
            finally
            {
                if (jpeg != IntPtr.Zero) tjFree(jpeg);
                tjDestroy(handle);
            }
        }

        [DllImport(TurboJpeg)]
        private static extern IntPtr tjInitCompress();

        [DllImport(TurboJpeg)]
        private static extern int tjCompress2(IntPtr handle, IntPtr srcBuf, int width, int pitch, int height, int pixelFormat,
            ref IntPtr jpegBuf, ref ulong jpegSize, int jpegSubsamp, int jpegQual, int flags);

        [DllImport(TurboJpeg)]
        private static extern void tjFree(IntPtr buffer);

        [DllImport(TurboJpeg)]
        private static extern int tjDestroy(IntPtr handle);

        [DllImport(TurboJpeg)]
        private static extern IntPtr tjGetErrorStr();
    }
}

namespace UnityEngine.Rendering
{
    public enum TextureDimension
    {
        Tex2D = 2,
        Tex2DArray = 5
    }

    public struct AsyncGPUReadbackRequest
    {
        private readonly NativeArray<byte> _data;

        internal AsyncGPUReadbackRequest(NativeArray<byte> data) => _data = data;

        public bool done => true;
        public bool hasError => !_data.IsCreated;

        /// <summary>
        /// A view of the read pixels, valid only inside the callback.
        /// </summary>
        public NativeArray<T> GetData<T>(int layer = 0) where T : struct => new NativeArray<T>(_data._buffer, _data.Length);
    }

    public static class AsyncGPUReadback
    {
        /// <summary>
        /// Takes the texture's pixels now, in the given format, and calls back on the main thread in
        /// the next frame; the data is freed after the callback.
        /// </summary>
        public static AsyncGPUReadbackRequest Request(Texture src, int mipIndex, TextureFormat dstFormat, Action<AsyncGPUReadbackRequest> callback)
        {
            var copy = new Texture2D(src.width, src.height, dstFormat, false);
            Texture.Copy(src, 0, 0, src.width, src.height, copy, 0, 0, copy.width, copy.height);
            var request = new AsyncGPUReadbackRequest(copy._pixels);
            PlayerLoop.Post(() =>
            {
                try
                {
                    callback?.Invoke(request);
                }
                finally
                {
                    copy._pixels.Dispose();
                }
            });
            return request;
        }
    }
}
