// Stand-in for UnityEngine Texture, Texture2D, RenderTexture, Sprite, ImageConversion: not the real UnityEngine; written for the TobiramaSenju plugin's host example.
using System;
using System.IO;
using System.IO.Compression;
namespace UnityEngine
{
    public enum TextureFormat { Alpha8 = 1, ARGB4444 = 2, RGB24 = 3, RGBA32 = 4, ARGB32 = 5, RGB565 = 7, R16 = 9, DXT1 = 10, DXT5 = 12, RGBA4444 = 13, BGRA32 = 14, RHalf = 15, RGHalf = 16, RGBAHalf = 17, RFloat = 18, RGFloat = 19, RGBAFloat = 20, R8 = 63, RG16 = 62 }
    public enum TextureWrapMode { Repeat = 0, Clamp = 1, Mirror = 2, MirrorOnce = 3 }
    public enum FilterMode { Point = 0, Bilinear = 1, Trilinear = 2 }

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
        public float mipMapBias { get; set; }
        public virtual bool isReadable => false;
        public Vector2 texelSize => new Vector2(m_width > 0 ? 1f / m_width : 0, m_height > 0 ? 1f / m_height : 0);
    }

    // Pixels are kept in a real array, bottom row first (Unity's order).
    public partial class Texture2D : Texture
    {
        internal Color[] px;
        bool m_readable = true;
        public TextureFormat format { get; private set; }
        public int mipmapCount { get; private set; }
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        { format = textureFormat; mipmapCount = mipChain ? 1 + (int)Math.Floor(Math.Log(Math.Max(1, Math.Max(width, height)), 2)) : 1; Alloc(width, height); }
        void Alloc(int w, int h) { m_width = Math.Max(0, w); m_height = Math.Max(0, h); px = new Color[m_width * m_height]; }
        public override bool isReadable => m_readable;
        static Texture2D white, black;
        public static Texture2D whiteTexture => white ? white : (white = Filled("UnityWhite", Color.white));
        public static Texture2D blackTexture => black ? black : (black = Filled("UnityBlack", new Color(0, 0, 0, 0)));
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
        public Color GetPixel(int x, int y) => px.Length == 0 ? default : px[Wrap(y, m_height, wrapModeV) * m_width + Wrap(x, m_width, wrapModeU)];
        public Color GetPixel(int x, int y, int mip) => GetPixel(x, y);
        public Color GetPixelBilinear(float u, float v)
        {
            float fx = u * m_width - 0.5f, fy = v * m_height - 0.5f;
            int x0 = (int)Math.Floor(fx), y0 = (int)Math.Floor(fy); float tx = fx - x0, ty = fy - y0;
            return Color.Lerp(Color.Lerp(GetPixel(x0, y0), GetPixel(x0 + 1, y0), tx), Color.Lerp(GetPixel(x0, y0 + 1), GetPixel(x0 + 1, y0 + 1), tx), ty);
        }
        public void SetPixel(int x, int y, Color c) { if (x >= 0 && y >= 0 && x < m_width && y < m_height) px[y * m_width + x] = c; }
        public void SetPixel(int x, int y, Color c, int mip) { if (mip == 0) SetPixel(x, y, c); }
        public Color[] GetPixels() => (Color[])px.Clone();
        public Color[] GetPixels(int mip) => GetPixels();
        public Color[] GetPixels(int x, int y, int w, int h)
        {
            if (x < 0 || y < 0 || w < 0 || h < 0 || x + w > m_width || y + h > m_height) throw new ArgumentException("Texture rectangle is out of bounds");
            var r = new Color[w * h];
            for (int j = 0; j < h; j++) Array.Copy(px, (y + j) * m_width + x, r, j * w, w);
            return r;
        }
        public void SetPixels(Color[] c) => SetPixels(0, 0, m_width, m_height, c);
        public void SetPixels(Color[] c, int mip) { if (mip == 0) SetPixels(c); }
        public void SetPixels(int x, int y, int w, int h, Color[] c)
        {
            if (c == null || c.Length < w * h) throw new ArgumentException("Array size must be at least width*height");
            for (int j = 0; j < h; j++) for (int i = 0; i < w; i++) SetPixel(x + i, y + j, c[j * w + i]);
        }
        public Color32[] GetPixels32() { var r = new Color32[px.Length]; for (int i = 0; i < r.Length; i++) r[i] = To32(px[i]); return r; }
        public Color32[] GetPixels32(int mip) => GetPixels32();
        public void SetPixels32(Color32[] c)
        {
            if (c == null || c.Length < px.Length) throw new ArgumentException("Array size must be at least width*height");
            for (int i = 0; i < px.Length; i++) px[i] = From32(c[i]);
        }
        public void SetPixels32(Color32[] c, int mip) { if (mip == 0) SetPixels32(c); }
        public void Apply() { }
        public void Apply(bool updateMipmaps) { }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { if (makeNoLongerReadable) m_readable = false; }
        public bool Resize(int w, int h) { Alloc(w, h); return true; }
        public bool Resize(int w, int h, TextureFormat f, bool hasMipMap) { format = f; Alloc(w, h); return true; }
        public bool Reinitialize(int w, int h) => Resize(w, h);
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
                Alloc(w, h); format = type == 2 || type == 0 ? TextureFormat.RGB24 : TextureFormat.RGBA32;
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
                Alloc(w, h); for (int k = 0; k < px.Length; k++) px[k] = Color.white; format = TextureFormat.RGB24;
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

        // A valid RGBA8 PNG of the pixels (stored deflate blocks compressed by DeflateStream).
        internal byte[] Png()
        {
            int w = Math.Max(1, m_width), h = Math.Max(1, m_height);
            var raw = new byte[(w * 4 + 1) * h];
            for (int y = 0; y < h; y++) for (int x = 0; x < w; x++)
            {
                var c = px.Length == 0 ? default : To32(px[(h - 1 - y) * m_width + x]); int o = y * (w * 4 + 1) + 1 + x * 4;
                raw[o] = c.r; raw[o + 1] = c.g; raw[o + 2] = c.b; raw[o + 3] = c.a;
            }
            var z = new MemoryStream(); z.WriteByte(0x78); z.WriteByte(0x9C);
            using (var ds = new DeflateStream(z, CompressionLevel.Optimal, true)) ds.Write(raw, 0, raw.Length);
            uint s1 = 1, s2 = 0; foreach (var b in raw) { s1 = (s1 + b) % 65521; s2 = (s2 + s1) % 65521; }
            uint adler = (s2 << 16) | s1; z.WriteByte((byte)(adler >> 24)); z.WriteByte((byte)(adler >> 16)); z.WriteByte((byte)(adler >> 8)); z.WriteByte((byte)adler);
            var o2 = new MemoryStream(); o2.Write(new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A }, 0, 8);
            var ihdr = new byte[13]; PutBE(ihdr, 0, w); PutBE(ihdr, 4, h); ihdr[8] = 8; ihdr[9] = 6;
            Chunk(o2, "IHDR", ihdr); Chunk(o2, "IDAT", z.ToArray()); Chunk(o2, "IEND", new byte[0]);
            return o2.ToArray();
        }
        static void PutBE(byte[] d, int o, int v) { d[o] = (byte)(v >> 24); d[o + 1] = (byte)(v >> 16); d[o + 2] = (byte)(v >> 8); d[o + 3] = (byte)v; }
        static uint[] crcTable;
        static void Chunk(Stream s, string type, byte[] data)
        {
            if (crcTable == null) { var t = new uint[256]; for (uint n = 0; n < 256; n++) { uint c = n; for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1; t[n] = c; } crcTable = t; }
            var head = new byte[8]; PutBE(head, 0, data.Length); for (int i = 0; i < 4; i++) head[4 + i] = (byte)type[i];
            s.Write(head, 0, 8); s.Write(data, 0, data.Length);
            uint crc = 0xFFFFFFFFu; for (int i = 4; i < 8; i++) crc = crcTable[(crc ^ head[i]) & 0xFF] ^ (crc >> 8);
            foreach (var b in data) crc = crcTable[(crc ^ b) & 0xFF] ^ (crc >> 8);
            crc ^= 0xFFFFFFFFu; var tail = new byte[4]; PutBE(tail, 0, (int)crc); s.Write(tail, 0, 4);
        }
    }

    public static partial class ImageConversion
    {
        public static bool LoadImage(this Texture2D tex, byte[] data) => tex.Load(data, false);
        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable) => tex.Load(data, markNonReadable);
        public static byte[] EncodeToPNG(this Texture2D tex) => tex.Png();
    }

    public partial class RenderTexture : Texture
    {
        public static RenderTexture active { get; set; }
        public int depth { get; set; }
        public RenderTextureFormat format { get; set; }
        public RenderTexture(int width, int height, int depth) { m_width = width; m_height = height; this.depth = depth; }
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format) : this(width, height, depth) { this.format = format; }
        public bool Create() => true;
        public void Release() { }
    }
    public enum RenderTextureFormat { ARGB32 = 0, Depth = 1, ARGBHalf = 2, Default = 7, RFloat = 14, R8 = 16 }

    public sealed partial class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Rect textureRect => rect;
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; }
        public Bounds bounds => new Bounds(new Vector3((rect.width / 2 - pivot.x) / pixelsPerUnit, (rect.height / 2 - pivot.y) / pixelsPerUnit, 0), new Vector3(rect.width / pixelsPerUnit, rect.height / pixelsPerUnit, 0));
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => Create(texture, rect, pivot, 100f);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit)
            => new Sprite { texture = texture, rect = rect, pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height), pixelsPerUnit = pixelsPerUnit, name = texture ? texture.name : "" };
    }

    public static partial class Graphics
    {
        // Nothing is drawn by the stand-in: a blit copies no pixels.
        public static void Blit(Texture source, RenderTexture dest) { }
        public static void Blit(Texture source, RenderTexture dest, Vector2 scale, Vector2 offset) { }
    }
    public static partial class ScreenCapture
    {
        // There is no screen: a capture writes nothing.
        public static void CaptureScreenshot(string filename) { }
        public static void CaptureScreenshot(string filename, int superSize) { }
        public static void CaptureScreenshotIntoRenderTexture(RenderTexture rt) { }
    }
}
