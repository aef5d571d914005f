// Stand-in for UnityEngine Texture, Texture2D, Sprite, ImageConversion: not the real UnityEngine; written for the TobiramaSenju plugin's host example.
using System;
using System.IO;
using System.IO.Compression;
namespace UnityEngine
{
    public enum TextureFormat { RGBA32 = 4 }
    public enum TextureWrapMode { Repeat = 0, Clamp = 1, Mirror = 2 }
    public enum FilterMode { Bilinear = 1, Trilinear = 2 }

    public partial class Texture : Object
    {
        internal int m_width, m_height;
        public virtual int width { get => m_width; set => m_width = value; }
        public virtual int height { get => m_height; set => m_height = value; }
        public TextureWrapMode wrapMode { get => wrapModeU; set => wrapModeU = wrapModeV = value; }
        public TextureWrapMode wrapModeU { get; set; }
        public TextureWrapMode wrapModeV { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public int anisoLevel { get; set; } = 1;
        public virtual bool isReadable => false;
    }

    // Pixels are kept in a real array, bottom row first (Unity's order).
    public partial class Texture2D : Texture
    {
        internal Color[] px;
        bool m_readable = true;
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) { }
        /// <summary>
        /// textureFormat, mipChain and linear are ignored: pixels are kept as float Colors with no
        /// mip levels, so a value written by SetPixel is read back unrounded, while an RGBA32
        /// texture in Unity rounds each channel to a step of 1/255.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        { Alloc(width, height); }
        void Alloc(int w, int h) { m_width = Math.Max(0, w); m_height = Math.Max(0, h); px = new Color[m_width * m_height]; }
        public override bool isReadable => m_readable;
        static Texture2D white;
        public static Texture2D whiteTexture => white ? white : (white = Filled("UnityWhite", Color.white));
        static Texture2D Filled(string n, Color c) { var t = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = n }; for (int i = 0; i < t.px.Length; i++) t.px[i] = c; return t; }

        int Wrap(int i, int n, TextureWrapMode m)
        {
            if (n <= 0) return 0;
            switch (m)
            {
                case TextureWrapMode.Repeat: i %= n; return i < 0 ? i + n : i;
                case TextureWrapMode.Mirror: { int p = ((i % (2 * n)) + 2 * n) % (2 * n); return p < n ? p : 2 * n - 1 - p; }
                default: return i < 0 ? 0 : i >= n ? n - 1 : i;
            }
        }
        /// <summary>
        /// isReadable is never checked by the pixel readers and writers here, while Unity raises an
        /// error when a non-readable texture is read.
        /// </summary>
        public Color GetPixel(int x, int y) => px.Length == 0 ? default : px[Wrap(y, m_height, wrapModeV) * m_width + Wrap(x, m_width, wrapModeU)];
        public Color GetPixelBilinear(float u, float v)
        {
            float fx = u * m_width - 0.5f, fy = v * m_height - 0.5f;
            int x0 = (int)Math.Floor(fx), y0 = (int)Math.Floor(fy); float tx = fx - x0, ty = fy - y0;
            return Color.Lerp(Color.Lerp(GetPixel(x0, y0), GetPixel(x0 + 1, y0), tx), Color.Lerp(GetPixel(x0, y0 + 1), GetPixel(x0 + 1, y0 + 1), tx), ty);
        }
        public void SetPixel(int x, int y, Color c) { if (x >= 0 && y >= 0 && x < m_width && y < m_height) px[y * m_width + x] = c; }
        public Color[] GetPixels() => (Color[])px.Clone();
        public Color[] GetPixels(int x, int y, int w, int h)
        {
            if (x < 0 || y < 0 || w < 0 || h < 0 || x + w > m_width || y + h > m_height) throw new ArgumentException("Texture rectangle is out of bounds");
            var r = new Color[w * h];
            for (int j = 0; j < h; j++) Array.Copy(px, (y + j) * m_width + x, r, j * w, w);
            return r;
        }
        public void SetPixels(Color[] c) => SetPixels(0, 0, m_width, m_height, c);
        public void SetPixels(int x, int y, int w, int h, Color[] c)
        {
            if (c == null || c.Length < w * h) throw new ArgumentException("Array size must be at least width*height");
            for (int j = 0; j < h; j++) for (int i = 0; i < w; i++) SetPixel(x + i, y + j, c[j * w + i]);
        }
        public void Apply() { }
        public void Apply(bool updateMipmaps) { }
        internal static Color32 To32(Color c) => new Color32(B(c.r), B(c.g), B(c.b), B(c.a));
        internal static Color From32(Color32 c) => new Color(c.r / 255f, c.g / 255f, c.b / 255f, c.a / 255f);
        static byte B(float f) => (byte)Math.Round(Math.Max(0f, Math.Min(1f, f)) * 255f);

        // Takes the image size from the file header; 8-bit non-interlaced PNGs are decoded, others stay blank.
        internal bool Load(byte[] data, bool markNonReadable)
        {
            if (data == null || data.Length < 24) return false;
            if (data[0] == 0x89 && data[1] == 'P' && data[2] == 'N' && data[3] == 'G')
            {
                int w = BE(data, 16), h = BE(data, 20); byte depth = data[24], type = data[25], interlace = data[28];
                Alloc(w, h);
                try { if (depth == 8 && interlace == 0) DecodePng(data, w, h, type); } catch (Exception) { Alloc(w, h); }
            }
            else if (data[0] == 0xFF && data[1] == 0xD8)
            {
                int i = 2, w = 0, h = 0;
                while (i + 9 < data.Length && data[i] == 0xFF)
                {
                    byte m = data[i + 1]; int len = (data[i + 2] << 8) | data[i + 3];
                    if (m >= 0xC0 && m <= 0xCF && m != 0xC4 && m != 0xC8 && m != 0xCC) { h = (data[i + 5] << 8) | data[i + 6]; w = (data[i + 7] << 8) | data[i + 8]; break; }
                    i += 2 + len;
                }
                if (w == 0) return false;
                // JPEG data is not decoded: only the size is read from the first frame header, and
                // every pixel is set to white, unlike Unity, which decodes the image.
                Alloc(w, h); for (int k = 0; k < px.Length; k++) px[k] = Color.white;
            }
            else return false;
            if (markNonReadable) m_readable = false;
            return true;
        }
        static int BE(byte[] d, int o) => (d[o] << 24) | (d[o + 1] << 16) | (d[o + 2] << 8) | d[o + 3];
        void DecodePng(byte[] d, int w, int h, byte type)
        {
            var idat = new MemoryStream(); byte[] pal = null, trns = null;
            for (int o = 8; o + 8 <= d.Length;)
            {
                int len = BE(d, o); string t = System.Text.Encoding.ASCII.GetString(d, o + 4, 4);
                if (t == "IDAT") idat.Write(d, o + 8, len);
                else if (t == "PLTE") { pal = new byte[len]; Array.Copy(d, o + 8, pal, 0, len); }
                else if (t == "tRNS") { trns = new byte[len]; Array.Copy(d, o + 8, trns, 0, len); }
                else if (t == "IEND") break;
                o += 12 + len;
            }
            int bpp = type == 6 ? 4 : type == 2 ? 3 : type == 4 ? 2 : 1, stride = w * bpp;
            var raw = new byte[(stride + 1) * h];
            idat.Position = 2; // zlib header; the deflate body follows
            using (var z = new DeflateStream(idat, CompressionMode.Decompress)) { int n = 0, r; while (n < raw.Length && (r = z.Read(raw, n, raw.Length - n)) > 0) n += r; }
            var prev = new byte[stride]; var cur = new byte[stride];
            for (int y = 0; y < h; y++)
            {
                int f = raw[y * (stride + 1)]; Array.Copy(raw, y * (stride + 1) + 1, cur, 0, stride);
                for (int i = 0; i < stride; i++)
                {
                    int a = i >= bpp ? cur[i - bpp] : 0, b = prev[i], c = i >= bpp ? prev[i - bpp] : 0;
                    switch (f)
                    {
                        case 1: cur[i] += (byte)a; break;
                        case 2: cur[i] += (byte)b; break;
                        case 3: cur[i] += (byte)((a + b) >> 1); break;
                        case 4: { int p = a + b - c, pa = Math.Abs(p - a), pb = Math.Abs(p - b), pc = Math.Abs(p - c); cur[i] += (byte)(pa <= pb && pa <= pc ? a : pb <= pc ? b : c); break; }
                    }
                }
                int row = (h - 1 - y) * w;
                for (int x = 0; x < w; x++)
                {
                    int i = x * bpp; byte r, g, bl, al = 255;
                    switch (type)
                    {
                        case 6: r = cur[i]; g = cur[i + 1]; bl = cur[i + 2]; al = cur[i + 3]; break;
                        case 2: r = cur[i]; g = cur[i + 1]; bl = cur[i + 2]; break;
                        case 4: r = g = bl = cur[i]; al = cur[i + 1]; break;
                        case 3: { int k = cur[i]; r = pal[k * 3]; g = pal[k * 3 + 1]; bl = pal[k * 3 + 2]; if (trns != null && k < trns.Length) al = trns[k]; break; }
                        default: r = g = bl = cur[i]; break;
                    }
                    px[row + x] = From32(new Color32(r, g, bl, al));
                }
                var s = prev; prev = cur; cur = s;
            }
        }

    }

    public static partial class ImageConversion
    {
        public static bool LoadImage(this Texture2D tex, byte[] data) => tex.Load(data, false);
    }

    public sealed partial class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; }
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => Create(texture, rect, pivot, 100f);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit)
            => new Sprite { texture = texture, rect = rect, pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height), pixelsPerUnit = pixelsPerUnit, name = texture ? texture.name : "" };
    }
}
