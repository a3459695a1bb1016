// Stand-in for the Unity engine, written for this plug-in's tests and example: textures as pixel data (Texture2D,
// RenderTexture), Graphics.Blit copying pixels, and ImageConversion.LoadImage decoding PNG files.
using System;
using System.IO;
using System.IO.Compression;

namespace UnityEngine
{
    public enum TextureFormat
    {
        Alpha8 = 1,
        RGB24 = 3,
        RGBA32 = 4,
        ARGB32 = 5,
        DXT1 = 10,
        DXT5 = 12,
    }

    public enum TextureWrapMode
    {
        Repeat,
        Clamp,
        Mirror,
        MirrorOnce,
    }

    public enum FilterMode
    {
        Point,
        Bilinear,
        Trilinear,
    }

    public enum RenderTextureFormat
    {
        ARGB32 = 0,
        Depth = 1,
        ARGBHalf = 2,
        Default = 7,
    }

    public enum RenderTextureReadWrite
    {
        Default,
        Linear,
        sRGB,
    }

    public class Texture : Object
    {
        // Row by row from the bottom, as Unity orders GetPixels.
        internal Color32[] _pixels = new Color32[0];
        internal int _width;
        internal int _height;
        private TextureWrapMode _wrapU;
        private TextureWrapMode _wrapV;

        public virtual int width { get => _width; set => Resize(value, _height); }
        public virtual int height { get => _height; set => Resize(_width, value); }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public int anisoLevel { get; set; } = 1;

        public TextureWrapMode wrapMode
        {
            get => _wrapU;
            set
            {
                _wrapU = value;
                _wrapV = value;
            }
        }

        public TextureWrapMode wrapModeU { get => _wrapU; set => _wrapU = value; }
        public TextureWrapMode wrapModeV { get => _wrapV; set => _wrapV = value; }

        internal void Resize(int w, int h)
        {
            _width = Math.Max(0, w);
            _height = Math.Max(0, h);
            _pixels = new Color32[_width * _height];
        }

        internal Color32 Sample(float u, float v)
        {
            if (_width == 0 || _height == 0)
            {
                return new Color32(0, 0, 0, 0);
            }
            int x = Math.Min(_width - 1, Math.Max(0, (int)(u * _width)));
            int y = Math.Min(_height - 1, Math.Max(0, (int)(v * _height)));
            return _pixels[y * _width + x];
        }

        internal override Object CloneAsset()
        {
            Texture t = (Texture)base.CloneAsset();
            t._pixels = (Color32[])_pixels.Clone();
            return t;
        }
    }

    public sealed class Texture2D : Texture
    {
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true, false)
        {
        }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false)
        {
        }

        // As in Unity, a new texture is not blank but grey-white; code that wants a colour fills it.
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            // The format and the mipChain and linear flags are only recorded, and pixels are kept
            // as full RGBA in every format. An alpha set on an RGB24 texture therefore reads back
            // unchanged, where Unity would drop it.
            format = textureFormat;
            Resize(width, height);
            Fill(new Color32(205, 205, 205, 205));
        }

        public TextureFormat format { get; private set; }
        public bool isReadable { get; private set; } = true;

        internal void Fill(Color32 c)
        {
            for (int i = 0; i < _pixels.Length; i++)
            {
                _pixels[i] = c;
            }
        }

        public void SetPixel(int x, int y, Color color)
        {
            if (x >= 0 && y >= 0 && x < _width && y < _height)
            {
                _pixels[y * _width + x] = color;
            }
        }

        public Color[] GetPixels()
        {
            Color[] c = new Color[_pixels.Length];
            for (int i = 0; i < c.Length; i++)
            {
                c[i] = _pixels[i];
            }
            return c;
        }

        public Color32[] GetPixels32() => (Color32[])_pixels.Clone();

        public void SetPixels(Color[] colors)
        {
            if (colors == null || colors.Length != _pixels.Length)
            {
                throw new ArgumentException("Array size must be at least width*height");
            }
            for (int i = 0; i < colors.Length; i++)
            {
                _pixels[i] = colors[i];
            }
        }

        public void SetPixels32(Color32[] colors)
        {
            if (colors == null || colors.Length != _pixels.Length)
            {
                throw new ArgumentException("Array size must be at least width*height");
            }
            _pixels = (Color32[])colors.Clone();
        }

        public void Apply()
        {
        }

        public void Apply(bool updateMipmaps)
        {
        }

        /// <summary>
        /// Only the readable flag changes: GetPixels and the other reads still work afterwards,
        /// where Unity reports the texture as not readable.
        /// </summary>
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable)
        {
            if (makeNoLongerReadable)
            {
                isReadable = false;
            }
        }

        /// <summary>
        /// Leaves the pixels and format as they are, where Unity compresses the texture and changes
        /// its format.
        /// </summary>
        public void Compress(bool highQuality)
        {
        }

        // Reads the rectangle of RenderTexture.active into this texture at (destX, destY).
        public void ReadPixels(Rect source, int destX, int destY) => ReadPixels(source, destX, destY, true);

        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps)
        {
            RenderTexture rt = RenderTexture.active;
            // With no active render texture Unity reads from the screen; this stub logs an error
            // and copies nothing.
            if (rt == null)
            {
                Debug.LogError("ReadPixels was called with no active render texture.");
                return;
            }
            int sx = (int)source.x, sy = (int)source.y, w = (int)source.width, h = (int)source.height;
            for (int j = 0; j < h; j++)
            {
                for (int i = 0; i < w; i++)
                {
                    int rx = sx + i, ry = sy + j;
                    if (rx < 0 || ry < 0 || rx >= rt._width || ry >= rt._height)
                    {
                        continue;
                    }
                    SetPixel(destX + i, destY + j, rt._pixels[ry * rt._width + rx]);
                }
            }
        }
    }

    public class RenderTexture : Texture
    {
        private static RenderTexture _active;

        public RenderTexture(int width, int height, int depth, RenderTextureFormat format)
        {
            Resize(width, height);
            this.depth = depth;
            this.format = format;
        }

        public int depth { get; set; }
        public RenderTextureFormat format { get; set; }

        public static RenderTexture active
        {
            get => _active;
            set => _active = value;
        }

        /// <summary>
        /// Each call makes a new texture, where Unity reuses pooled ones; the read/write argument
        /// of the next overload is ignored.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format) =>
            new RenderTexture(width, height, depthBuffer, format);

        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format, RenderTextureReadWrite readWrite) =>
            new RenderTexture(width, height, depthBuffer, format);

        public static void ReleaseTemporary(RenderTexture temp)
        {
            if (temp != null)
            {
                Destroy(temp);
            }
        }
    }

    public static class Graphics
    {
        // Copies the source's pixels into the target, resampled (nearest pixel) when the sizes differ.
        public static void Blit(Texture source, RenderTexture dest)
        {
            if (source == null || dest == null)
            {
                return;
            }
            for (int y = 0; y < dest._height; y++)
            {
                for (int x = 0; x < dest._width; x++)
                {
                    // Sampling always takes the nearest pixel, clamped at the edges, whatever the
                    // source's filterMode and wrapMode, where Unity follows the source's filter
                    // mode.
                    dest._pixels[y * dest._width + x] = source.Sample((x + 0.5f) / dest._width, (y + 0.5f) / dest._height);
                }
            }
        }
    }

    public static class ImageConversion
    {
        private static readonly byte[] _signature = { 137, 80, 78, 71, 13, 10, 26, 10 };

        public static bool LoadImage(Texture2D tex, byte[] data) => LoadImage(tex, data, false);

        // Decodes a PNG (8-bit grey, grey+alpha, RGB, RGBA or palette; not interlaced) into the texture, which takes the
        // picture's size. False for anything that isn't such a PNG.
        public static bool LoadImage(Texture2D tex, byte[] data, bool markNonReadable)
        {
            if (tex == null || data == null)
            {
                return false;
            }
            Color32[] pixels;
            int w;
            int h;
            try
            {
                if (!DecodePng(data, out w, out h, out pixels))
                {
                    return false;
                }
            }
            catch (Exception e) when (e is InvalidDataException || e is IndexOutOfRangeException || e is ArgumentException
                || e is EndOfStreamException)
            {
                return false;
            }
            tex.Resize(w, h);
            tex._pixels = pixels;
            if (markNonReadable)
            {
                tex.Apply(false, true);
            }
            return true;
        }

        private static bool DecodePng(byte[] data, out int w, out int h, out Color32[] pixels)
        {
            w = 0;
            h = 0;
            pixels = null;
            if (data.Length < 8)
            {
                return false;
            }
            for (int i = 0; i < 8; i++)
            {
                if (data[i] != _signature[i])
                {
                    return false;
                }
            }
            int bitDepth = 0, colorType = 0, interlace = 0;
            byte[] palette = null;
            byte[] paletteAlpha = null;
            MemoryStream idat = new MemoryStream();
            int pos = 8;
            while (pos + 8 <= data.Length)
            {
                int len = ReadBE(data, pos);
                string type = System.Text.Encoding.ASCII.GetString(data, pos + 4, 4);
                int body = pos + 8;
                if (len < 0 || body + len > data.Length)
                {
                    return false;
                }
                switch (type)
                {
                    case "IHDR":
                        w = ReadBE(data, body);
                        h = ReadBE(data, body + 4);
                        bitDepth = data[body + 8];
                        colorType = data[body + 9];
                        interlace = data[body + 12];
                        break;
                    case "PLTE":
                        palette = new byte[len];
                        Array.Copy(data, body, palette, 0, len);
                        break;
                    case "tRNS":
                        paletteAlpha = new byte[len];
                        Array.Copy(data, body, paletteAlpha, 0, len);
                        break;
                    case "IDAT":
                        idat.Write(data, body, len);
                        break;
                }
                if (type == "IEND")
                {
                    break;
                }
                pos = body + len + 4;
            }
            int channels = colorType switch { 0 => 1, 2 => 3, 3 => 1, 4 => 2, 6 => 4, _ => 0 };
            // Unity also decodes 16-bit and interlaced PNGs and JPG files; this stub gives false
            // for them.
            if (w <= 0 || h <= 0 || bitDepth != 8 || channels == 0 || interlace != 0 || (colorType == 3 && palette == null))
            {
                return false;
            }
            int stride = w * channels;
            byte[] raw = new byte[(stride + 1) * h];
            idat.Position = 0;
            using (ZLibStream zs = new ZLibStream(idat, CompressionMode.Decompress))
            {
                int read = 0;
                while (read < raw.Length)
                {
                    int n = zs.Read(raw, read, raw.Length - read);
                    if (n <= 0)
                    {
                        return false;
                    }
                    read += n;
                }
            }
            byte[] cur = new byte[stride];
            byte[] prev = new byte[stride];
            pixels = new Color32[w * h];
            for (int row = 0; row < h; row++)
            {
                int filter = raw[row * (stride + 1)];
                int src = row * (stride + 1) + 1;
                for (int i = 0; i < stride; i++)
                {
                    int a = i >= channels ? cur[i - channels] : 0;
                    int b = prev[i];
                    int c = i >= channels ? prev[i - channels] : 0;
                    int x = raw[src + i];
                    switch (filter)
                    {
                        case 0: break;
                        case 1: x += a; break;
                        case 2: x += b; break;
                        case 3: x += (a + b) / 2; break;
                        case 4: x += Paeth(a, b, c); break;
                        default: return false;
                    }
                    cur[i] = (byte)x;
                }
                // PNG rows run top-down; Unity's pixels run bottom-up.
                int y = h - 1 - row;
                for (int px = 0; px < w; px++)
                {
                    int o = px * channels;
                    Color32 col;
                    switch (colorType)
                    {
                        case 0: col = new Color32(cur[o], cur[o], cur[o], 255); break;
                        case 4: col = new Color32(cur[o], cur[o], cur[o], cur[o + 1]); break;
                        case 2: col = new Color32(cur[o], cur[o + 1], cur[o + 2], 255); break;
                        case 6: col = new Color32(cur[o], cur[o + 1], cur[o + 2], cur[o + 3]); break;
                        default:
                            int p = cur[o] * 3;
                            byte alpha = paletteAlpha != null && cur[o] < paletteAlpha.Length ? paletteAlpha[cur[o]] : (byte)255;
                            col = p + 2 < palette.Length ? new Color32(palette[p], palette[p + 1], palette[p + 2], alpha) : new Color32(0, 0, 0, alpha);
                            break;
                    }
                    pixels[y * w + px] = col;
                }
                byte[] t = prev;
                prev = cur;
                cur = t;
            }
            return true;
        }

        private static int Paeth(int a, int b, int c)
        {
            int p = a + b - c;
            int pa = Math.Abs(p - a), pb = Math.Abs(p - b), pc = Math.Abs(p - c);
            return pa <= pb && pa <= pc ? a : pb <= pc ? b : c;
        }

        private static int ReadBE(byte[] d, int i) => (d[i] << 24) | (d[i + 1] << 16) | (d[i + 2] << 8) | d[i + 3];
    }
}
