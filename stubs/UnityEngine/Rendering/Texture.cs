// Stand-in for Unity's textures (Texture, Texture2D, RenderTexture, Sprite): plain pixel buffers in
// memory, no GPU. As in Unity, row 0 of the raw data is the picture's bottom row.
using System;
using System.Runtime.InteropServices;
using Unity.Collections;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum TextureFormat
    {
        RGB24 = 3,
        RGBA32 = 4,
        ARGB32 = 5,
        BGRA32 = 14,
        R8 = 63
    }

    public enum RenderTextureFormat
    {
        ARGB32 = 0,
        Default = 7,
        R8 = 16,
        BGRA32 = 20
    }

    public enum RenderTextureReadWrite
    {
        Default,
        Linear,
        sRGB
    }

    public enum FilterMode
    {
        Point,
        Bilinear,
        Trilinear
    }

    public enum TextureWrapMode
    {
        Repeat,
        Clamp,
        Mirror,
        MirrorOnce
    }

    public class Texture : Object
    {
        internal NativeArray<byte> _pixels;
        internal TextureFormat _format;

        public int width { get; private set; }
        public int height { get; private set; }
        public FilterMode filterMode { get; set; }
        public TextureWrapMode wrapMode { get; set; }
        /// <summary>
        /// Moves each time the contents change (Apply, or rendering into a render texture).
        /// </summary>
        public uint updateCount { get; internal set; }

        internal void Allocate(int w, int h, TextureFormat format)
        {
            width = w;
            height = h;
            _format = format;
            _pixels = new NativeArray<byte>(w * h * Layout(format)[0], Allocator.Persistent);
        }

        /// <summary>
        /// Bytes per pixel, then the offsets of red, green, blue and alpha in a pixel (-1: absent).
        /// </summary>
        internal static int[] Layout(TextureFormat format)
        {
            switch (format)
            {
                case TextureFormat.RGB24: return new[] { 3, 0, 1, 2, -1 };
                case TextureFormat.RGBA32: return new[] { 4, 0, 1, 2, 3 };
                case TextureFormat.ARGB32: return new[] { 4, 1, 2, 3, 0 };
                case TextureFormat.BGRA32: return new[] { 4, 2, 1, 0, 3 };
                case TextureFormat.R8: return new[] { 1, 0, -1, -1, -1 };
                default: throw new ArgumentException("Unsupported texture format " + format);
            }
        }

        /// <summary>
        /// Copies a w x h block at (sx, sy) of src into a dw x dh block at (dx, dy) of dst, scaled
        /// (nearest pixel) and converted between formats; a single channel reads as grey.
        /// </summary>
        internal static unsafe void Copy(Texture src, int sx, int sy, int w, int h, Texture dst, int dx, int dy, int dw, int dh)
        {
            int[] a = Layout(src._format), b = Layout(dst._format), columns = new int[dw];
            int sp = a[0], sr = a[1], sg = a[2], sb = a[3], sa = a[4], dp = b[0], dr = b[1], dg = b[2], db = b[3], da = b[4];
            for (int x = 0; x < dw; x++)
            {
                columns[x] = x * w / dw * sp;
            }
            byte* s = (byte*)src._pixels.Ptr, d = (byte*)dst._pixels.Ptr;
            bool same = src._format == dst._format && w == dw;
            for (int y = 0; y < dh; y++)
            {
                byte* srow = s + ((long)(sy + y * h / dh) * src.width + sx) * sp;
                byte* q = d + ((long)(dy + y) * dst.width + dx) * dp;
                if (same)
                {
                    Buffer.MemoryCopy(srow, q, dw * dp, dw * dp);
                    continue;
                }
                for (int x = 0; x < dw; x++, q += dp)
                {
                    byte* p = srow + columns[x];
                    byte r = p[sr];
                    q[dr] = r;
                    if (dg >= 0) q[dg] = sg < 0 ? r : p[sg];
                    if (db >= 0) q[db] = sb < 0 ? r : p[sb];
                    if (da >= 0) q[da] = sa < 0 ? (byte)255 : p[sa];
                }
            }
        }
    }

    public class Texture2D : Texture
    {
        public Texture2D(int width, int height, TextureFormat textureFormat = TextureFormat.RGBA32, bool mipChain = true, bool linear = false)
        {
            Allocate(width, height, textureFormat);
        }

        public TextureFormat format => _format;
        public bool isReadable { get; private set; } = true;

        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false)
        {
            updateCount++;
            if (makeNoLongerReadable) isReadable = false;
        }

        public void LoadRawTextureData(byte[] data)
        {
            CheckSize(data.Length);
            Marshal.Copy(data, 0, _pixels.Ptr, _pixels.Length);
        }

        public unsafe void LoadRawTextureData<T>(NativeArray<T> data) where T : struct
        {
            CheckSize(data.Bytes);
            Buffer.MemoryCopy((void*)data.Ptr, (void*)_pixels.Ptr, _pixels.Length, _pixels.Length);
        }

        private void CheckSize(long bytes)
        {
            if (bytes < _pixels.Length) throw new ArgumentException("LoadRawTextureData: not enough data provided (will result in overread).");
        }

        public byte[] GetRawTextureData() => _pixels.ToArray();

        /// <summary>
        /// A view of the texture's own pixels, valid while the texture lives.
        /// </summary>
        public NativeArray<T> GetRawTextureData<T>() where T : struct => new NativeArray<T>(_pixels._buffer, _pixels.Length);

        /// <summary>
        /// Reads a block of RenderTexture.active (bottom-left origin) into this texture at
        /// (destX, destY); the part outside either texture is left out.
        /// </summary>
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps = true)
        {
            RenderTexture src = RenderTexture.active;
            if (src == null) return;
            int x = (int)source.x, y = (int)source.y;
            int w = Math.Min(Math.Min((int)source.width, src.width - x), width - destX);
            int h = Math.Min(Math.Min((int)source.height, src.height - y), height - destY);
            if (w > 0 && h > 0) Copy(src, x, y, w, h, this, destX, destY, w, h);
        }
    }

    public class RenderTexture : Texture
    {
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format = RenderTextureFormat.Default, RenderTextureReadWrite readWrite = RenderTextureReadWrite.Default)
        {
            Allocate(width, height, format == RenderTextureFormat.R8 ? TextureFormat.R8 : format == RenderTextureFormat.BGRA32 ? TextureFormat.BGRA32 : TextureFormat.RGBA32);
        }

        /// <summary>
        /// The target that Texture2D.ReadPixels reads from.
        /// </summary>
        public static RenderTexture active { get; set; }
        public bool useMipMap { get; set; }
        public bool autoGenerateMips { get; set; }
        public TextureDimension dimension { get; set; } = TextureDimension.Tex2D;

        /// <summary>
        /// The pixels exist from construction.
        /// </summary>
        public bool Create() => true;
    }

    public class Sprite : Object
    {
    }
}
