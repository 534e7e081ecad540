/*
 * STAND-IN, not the real host. Unity's textures kept in memory: every Texture2D, Texture2DArray
 * slice and RenderTexture holds Color32 pixels per mip level, in Unity's row order (row 0 is the
 * bottom). Graphics.Blit scales bilinearly, Graphics.CopyTexture copies raw pixels, ReadPixels
 * reads RenderTexture.active, and ImageConversion decodes PNG/JPG with StbImageSharp and encodes
 * with StbImageWriteSharp. Nothing is uploaded anywhere: Apply only rebuilds the mip levels.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine.Experimental.Rendering;

namespace UnityEngine.Experimental.Rendering
{
    public enum GraphicsFormat
    {
        None = 0,
        R8_SRGB = 1, R8G8_SRGB = 2, R8G8B8_SRGB = 3, R8G8B8A8_SRGB = 4,
        R8_UNorm = 5, R8G8_UNorm = 6, R8G8B8_UNorm = 7, R8G8B8A8_UNorm = 8,
    }

    [Flags]
    public enum TextureCreationFlags { None = 0, MipChain = 1 }
}

namespace UnityEngine
{
    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5, BGRA32 = 14 }
    public enum RenderTextureFormat { ARGB32 = 0, Depth = 1, ARGBHalf = 2, Default = 7 }
    public enum RenderTextureReadWrite { Default = 0, Linear = 1, sRGB = 2 }
    public enum FilterMode { Point = 0, Bilinear = 1, Trilinear = 2 }
    public enum TextureWrapMode { Repeat = 0, Clamp = 1, Mirror = 2, MirrorOnce = 3 }

    public partial class Texture
    {
        /// <summary>Pixels per [slice][mip level], each level bottom row first.</summary>
        internal Color32[][][] Camadas = Array.Empty<Color32[][]>();
        internal int Largura, Altura, Niveis = 1;
        internal GraphicsFormat Formato = GraphicsFormat.R8G8B8A8_SRGB;
        /// <summary>Formats without alpha read back with alpha 1.</summary>
        internal bool SemAlfa;

        public int width => Largura;
        public int height => Altura;
        public int mipmapCount => Niveis;
        public GraphicsFormat graphicsFormat => Formato;
        public virtual bool isReadable => true;
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; } = TextureWrapMode.Repeat;
        public int anisoLevel { get; set; } = 1;

        internal int Fatias => Camadas.Length;
        internal int LarguraNivel(int nivel) => Math.Max(1, Largura >> nivel);
        internal int AlturaNivel(int nivel) => Math.Max(1, Altura >> nivel);

        internal static int NiveisCompletos(int w, int h)
        {
            int n = 1;
            for (int m = Math.Max(w, h); m > 1; m >>= 1) n++;
            return n;
        }

        internal void Alocar(int w, int h, int fatias, int niveis)
        {
            if (w <= 0 || h <= 0) throw new ArgumentException($"Texture has out of range width / height ({w}x{h})");
            Largura = w; Altura = h; Niveis = Math.Max(1, Math.Min(niveis, NiveisCompletos(w, h)));
            Camadas = new Color32[fatias][][];
            for (int f = 0; f < fatias; f++)
            {
                Camadas[f] = new Color32[Niveis][];
                for (int n = 0; n < Niveis; n++) Camadas[f][n] = new Color32[LarguraNivel(n) * AlturaNivel(n)];
            }
        }

        internal Color32[] Nivel(int fatia, int nivel)
        {
            if (fatia < 0 || fatia >= Fatias) throw new ArgumentException($"Invalid texture element {fatia} ({name} has {Fatias})");
            if (nivel < 0 || nivel >= Niveis) throw new ArgumentException($"Invalid mip level {nivel} ({name} has {Niveis})");
            return Camadas[fatia][nivel];
        }

        internal Color32 Lido(Color32 c) => SemAlfa ? new Color32(c.r, c.g, c.b, 255) : c;

        /// <summary>Each level averages 2x2 blocks of the one above it, indices clamped at the edge.</summary>
        internal void GerarMips(int fatia)
        {
            for (int n = 1; n < Niveis; n++)
            {
                int lw = LarguraNivel(n - 1), lh = AlturaNivel(n - 1), nw = LarguraNivel(n), nh = AlturaNivel(n);
                var de = Camadas[fatia][n - 1];
                var para = Camadas[fatia][n];
                for (int y = 0; y < nh; y++)
                {
                    int y0 = Math.Min(2 * y, lh - 1) * lw, y1 = Math.Min(2 * y + 1, lh - 1) * lw;
                    for (int x = 0; x < nw; x++)
                    {
                        int x0 = Math.Min(2 * x, lw - 1), x1 = Math.Min(2 * x + 1, lw - 1);
                        Color32 a = de[y0 + x0], b = de[y0 + x1], c = de[y1 + x0], d = de[y1 + x1];
                        para[y * nw + x] = new Color32((byte)((a.r + b.r + c.r + d.r + 2) >> 2), (byte)((a.g + b.g + c.g + d.g + 2) >> 2),
                                                       (byte)((a.b + b.b + c.b + d.b + 2) >> 2), (byte)((a.a + b.a + c.a + d.a + 2) >> 2));
                    }
                }
            }
        }

        private static int Coord(int i, int n, bool repetir) => repetir ? ((i % n) + n) % n : (i < 0 ? 0 : i >= n ? n - 1 : i);

        /// <summary>Samples one level at (u, v) the way a GPU sampler does, by this texture's filter and wrap modes.</summary>
        internal Color Amostra(int fatia, int nivel, float u, float v)
        {
            int w = LarguraNivel(nivel), h = AlturaNivel(nivel);
            var px = Nivel(fatia, nivel);
            bool rep = wrapMode == TextureWrapMode.Repeat;
            if (filterMode == FilterMode.Point)
                return Lido(px[Coord((int)Math.Floor(v * h), h, rep) * w + Coord((int)Math.Floor(u * w), w, rep)]);
            float fx = u * w - 0.5f, fy = v * h - 0.5f;
            int x0 = (int)Math.Floor(fx), y0 = (int)Math.Floor(fy);
            float tx = fx - x0, ty = fy - y0;
            int xa = Coord(x0, w, rep), xb = Coord(x0 + 1, w, rep), ya = Coord(y0, h, rep) * w, yb = Coord(y0 + 1, h, rep) * w;
            Color c00 = Lido(px[ya + xa]), c10 = Lido(px[ya + xb]), c01 = Lido(px[yb + xa]), c11 = Lido(px[yb + xb]);
            return Color.LerpUnclamped(Color.LerpUnclamped(c00, c10, tx), Color.LerpUnclamped(c01, c11, tx), ty);
        }

        /// <summary>Samples with the mip level a GPU would pick when this texture is drawn scaled down by razao.</summary>
        internal Color AmostraEscalada(int fatia, float u, float v, float razao)
        {
            if (Niveis == 1 || filterMode == FilterMode.Point || razao <= 1f) return Amostra(fatia, 0, u, v);
            float lod = Math.Min(Niveis - 1, (float)Math.Log2(razao));
            if (filterMode != FilterMode.Trilinear) return Amostra(fatia, (int)(lod + 0.5f), u, v);
            int n0 = (int)lod;
            return n0 + 1 >= Niveis ? Amostra(fatia, n0, u, v) : Color.LerpUnclamped(Amostra(fatia, n0, u, v), Amostra(fatia, n0 + 1, u, v), lod - n0);
        }

        internal Color[] LerBloco(int fatia, int nivel, int x, int y, int bw, int bh)
        {
            int w = LarguraNivel(nivel), h = AlturaNivel(nivel);
            if (x < 0 || y < 0 || bw < 0 || bh < 0 || x + bw > w || y + bh > h)
                throw new ArgumentException($"Texture rectangle is out of bounds ({x},{y} {bw}x{bh} in {w}x{h})");
            var px = Nivel(fatia, nivel);
            var r = new Color[bw * bh];
            for (int j = 0; j < bh; j++)
                for (int i = 0; i < bw; i++) r[j * bw + i] = Lido(px[(y + j) * w + x + i]);
            return r;
        }

        internal Color32[] LerBloco32(int fatia, int nivel)
        {
            var px = Nivel(fatia, nivel);
            var r = new Color32[px.Length];
            for (int i = 0; i < px.Length; i++) r[i] = Lido(px[i]);
            return r;
        }

        internal void GravarBloco(int fatia, int nivel, int x, int y, int bw, int bh, Color[] cores)
        {
            int w = LarguraNivel(nivel), h = AlturaNivel(nivel);
            if (cores == null || cores.Length < bw * bh) throw new ArgumentException("SetPixels called with invalid number of pixels in the array");
            if (x < 0 || y < 0 || bw < 0 || bh < 0 || x + bw > w || y + bh > h)
                throw new ArgumentException($"Texture rectangle is out of bounds ({x},{y} {bw}x{bh} in {w}x{h})");
            var px = Nivel(fatia, nivel);
            for (int j = 0; j < bh; j++)
                for (int i = 0; i < bw; i++) px[(y + j) * w + x + i] = cores[j * bw + i];
        }

        internal void Gravar32(int fatia, int nivel, Color32[] cores)
        {
            var px = Nivel(fatia, nivel);
            if (cores == null || cores.Length != px.Length) throw new ArgumentException("SetPixels32 called with invalid number of pixels in the array");
            Array.Copy(cores, px, px.Length);
        }

        internal static int BytesPorPixel(GraphicsFormat f) => f switch
        {
            GraphicsFormat.R8_SRGB or GraphicsFormat.R8_UNorm => 1,
            GraphicsFormat.R8G8_SRGB or GraphicsFormat.R8G8_UNorm => 2,
            GraphicsFormat.R8G8B8_SRGB or GraphicsFormat.R8G8B8_UNorm => 3,
            _ => 4,
        };

        /// <summary>Raw bytes of a level as laid out in this texture's format, read from a native pointer.</summary>
        internal void GravarBruto(int fatia, int nivel, IntPtr dados, TextureFormat? formato)
        {
            var px = Nivel(fatia, nivel);
            int bpp = formato switch { TextureFormat.RGB24 => 3, TextureFormat.Alpha8 => 1, null => BytesPorPixel(Formato), _ => 4 };
            var b = new byte[px.Length * bpp];
            Marshal.Copy(dados, b, 0, b.Length);
            for (int i = 0, o = 0; i < px.Length; i++, o += bpp)
                px[i] = formato switch
                {
                    TextureFormat.ARGB32 => new Color32(b[o + 1], b[o + 2], b[o + 3], b[o]),
                    TextureFormat.BGRA32 => new Color32(b[o + 2], b[o + 1], b[o], b[o + 3]),
                    TextureFormat.Alpha8 => new Color32(255, 255, 255, b[o]),
                    _ => bpp switch
                    {
                        1 => new Color32(b[o], 0, 0, 255),
                        2 => new Color32(b[o], b[o + 1], 0, 255),
                        3 => new Color32(b[o], b[o + 1], b[o + 2], 255),
                        _ => new Color32(b[o], b[o + 1], b[o + 2], b[o + 3]),
                    },
                };
        }

        internal static GraphicsFormat FormatoGrafico(TextureFormat f, bool linear) => f switch
        {
            TextureFormat.RGB24 => linear ? GraphicsFormat.R8G8B8_UNorm : GraphicsFormat.R8G8B8_SRGB,
            TextureFormat.Alpha8 => GraphicsFormat.R8_UNorm,
            _ => linear ? GraphicsFormat.R8G8B8A8_UNorm : GraphicsFormat.R8G8B8A8_SRGB,
        };
    }

    public partial class Texture2D
    {
        private TextureFormat formato;
        public TextureFormat format => formato;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true, false) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            Definir(textureFormat, linear);
            Alocar(width, height, 1, mipChain ? NiveisCompletos(width, height) : 1);
        }
        public Texture2D(int width, int height, GraphicsFormat format, int mipCount, TextureCreationFlags flags)
        {
            formato = format switch
            {
                GraphicsFormat.R8G8B8_SRGB or GraphicsFormat.R8G8B8_UNorm => TextureFormat.RGB24,
                GraphicsFormat.R8_UNorm or GraphicsFormat.R8_SRGB => TextureFormat.Alpha8,
                _ => TextureFormat.RGBA32,
            };
            Formato = format;
            SemAlfa = BytesPorPixel(format) < 4;
            Alocar(width, height, 1, mipCount < 0 ? NiveisCompletos(width, height) : mipCount);
        }

        private bool Linear => Formato is GraphicsFormat.R8G8B8A8_UNorm or GraphicsFormat.R8G8B8_UNorm or GraphicsFormat.R8_UNorm;

        private void Definir(TextureFormat f, bool linear)
        {
            formato = f;
            Formato = FormatoGrafico(f, linear);
            SemAlfa = f == TextureFormat.RGB24;
        }

        /// <summary>New size and format, pixels cleared; used by ImageConversion.LoadImage.</summary>
        internal void Refazer(int w, int h, TextureFormat f)
        {
            bool mips = Niveis > 1;
            Definir(f, Linear);
            Alocar(w, h, 1, mips ? NiveisCompletos(w, h) : 1);
        }

        public Il2CppStructArray<Color> GetPixels() => GetPixels(0);
        public Il2CppStructArray<Color> GetPixels(int miplevel)
            => Il2CppStructArray<Color>.Envolver(LerBloco(0, miplevel, 0, 0, LarguraNivel(miplevel), AlturaNivel(miplevel)));
        public Il2CppStructArray<Color> GetPixels(int x, int y, int blockWidth, int blockHeight) => GetPixels(x, y, blockWidth, blockHeight, 0);
        public Il2CppStructArray<Color> GetPixels(int x, int y, int blockWidth, int blockHeight, int miplevel)
            => Il2CppStructArray<Color>.Envolver(LerBloco(0, miplevel, x, y, blockWidth, blockHeight));

        public void SetPixels(Il2CppStructArray<Color> colors) => SetPixels(colors, 0);
        public void SetPixels(Il2CppStructArray<Color> colors, int miplevel)
            => GravarBloco(0, miplevel, 0, 0, LarguraNivel(miplevel), AlturaNivel(miplevel), colors?.Itens);
        public void SetPixels(int x, int y, int blockWidth, int blockHeight, Il2CppStructArray<Color> colors) => SetPixels(x, y, blockWidth, blockHeight, colors, 0);
        public void SetPixels(int x, int y, int blockWidth, int blockHeight, Il2CppStructArray<Color> colors, int miplevel)
            => GravarBloco(0, miplevel, x, y, blockWidth, blockHeight, colors?.Itens);

        public Il2CppStructArray<Color32> GetPixels32() => GetPixels32(0);
        public Il2CppStructArray<Color32> GetPixels32(int miplevel) => Il2CppStructArray<Color32>.Envolver(LerBloco32(0, miplevel));
        public void SetPixels32(Il2CppStructArray<Color32> colors) => SetPixels32(colors, 0);
        public void SetPixels32(Il2CppStructArray<Color32> colors, int miplevel) => Gravar32(0, miplevel, colors?.Itens);

        /// <summary>
        /// When filterMode is Point this returns the nearest pixel, because Amostra follows the
        /// filter mode. Unity's GetPixelBilinear filters bilinearly whatever the texture's filter
        /// mode is.
        /// </summary>
        public Color GetPixelBilinear(float u, float v) => Amostra(0, 0, u, v);

        public void Apply() => Apply(true, false);
        public void Apply(bool updateMipmaps) => Apply(updateMipmaps, false);
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable)
        {
            // makeNoLongerReadable is ignored and isReadable stays true, so GetPixels and
            // SetPixels keep working afterwards. In Unity, passing true frees the CPU copy, and
            // later reads of the pixels throw.
            if (updateMipmaps) GerarMips(0);
        }

        public void ReadPixels(Rect source, int destX, int destY) => ReadPixels(source, destX, destY, true);
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps)
        {
            var rt = RenderTexture.active;
            // With no active render texture, nothing is copied and only a message is printed.
            // Unity reads from the screen's back buffer in that case.
            if (rt == null) { Console.Error.WriteLine("[stand-in] ReadPixels sem RenderTexture.active: nada lido"); return; }
            int sx = (int)source.x, sy = (int)source.y, sw = (int)source.width, sh = (int)source.height;
            var de = rt.Nivel(0, 0);
            var para = Nivel(0, 0);
            for (int j = 0; j < sh; j++)
            {
                int yf = sy + j, yd = destY + j;
                if (yf < 0 || yf >= rt.Altura || yd < 0 || yd >= Altura) continue;
                for (int i = 0; i < sw; i++)
                {
                    int xf = sx + i, xd = destX + i;
                    if (xf < 0 || xf >= rt.Largura || xd < 0 || xd >= Largura) continue;
                    para[yd * Largura + xd] = rt.Lido(de[yf * rt.Largura + xf]);
                }
            }
            if (recalculateMipMaps) GerarMips(0);
        }

        public void LoadRawTextureData(IntPtr data, int size)
        {
            long precisa = 0;
            int bpp = formato switch { TextureFormat.RGB24 => 3, TextureFormat.Alpha8 => 1, _ => 4 };
            for (int n = 0; n < Niveis; n++) precisa += (long)LarguraNivel(n) * AlturaNivel(n) * bpp;
            if (size < precisa) throw new InvalidOperationException("LoadRawTextureData: not enough data provided (will result in overread).");
            long off = 0;
            for (int n = 0; n < Niveis; n++)
            {
                GravarBruto(0, n, IntPtr.Add(data, (int)off), formato);
                off += (long)LarguraNivel(n) * AlturaNivel(n) * bpp;
            }
        }
    }

    public partial class Texture2DArray
    {
        public int depth => Fatias;

        public Texture2DArray(int width, int height, int depth, TextureFormat textureFormat, bool mipChain)
            : this(width, height, depth, textureFormat, mipChain, false) { }
        public Texture2DArray(int width, int height, int depth, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            Formato = FormatoGrafico(textureFormat, linear);
            SemAlfa = textureFormat == TextureFormat.RGB24;
            Alocar(width, height, depth, mipChain ? NiveisCompletos(width, height) : 1);
        }

        public Il2CppStructArray<Color32> GetPixels32(int arrayElement) => GetPixels32(arrayElement, 0);
        public Il2CppStructArray<Color32> GetPixels32(int arrayElement, int miplevel) => Il2CppStructArray<Color32>.Envolver(LerBloco32(arrayElement, miplevel));
        public void SetPixels32(Il2CppStructArray<Color32> colors, int arrayElement) => SetPixels32(colors, arrayElement, 0);
        public void SetPixels32(Il2CppStructArray<Color32> colors, int arrayElement, int miplevel) => Gravar32(arrayElement, miplevel, colors?.Itens);

        public void Apply(bool updateMipmaps) => Apply(updateMipmaps, false);
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable)
        {
            if (updateMipmaps) for (int f = 0; f < Fatias; f++) GerarMips(f);
        }

        /// <summary>
        /// Unity's internal upload of one level of one element: dataArraySize items of elementSize
        /// bytes, starting at item sourceDataStartIndex. False when the data is too short.
        /// </summary>
        public bool SetPixelDataImpl(IntPtr data, int mipLevel, int element, int elementSize, int dataArraySize, int sourceDataStartIndex)
        {
            if (element < 0 || element >= Fatias || mipLevel < 0 || mipLevel >= Niveis || elementSize <= 0) return false;
            long precisa = (long)LarguraNivel(mipLevel) * AlturaNivel(mipLevel) * BytesPorPixel(Formato);
            long tem = ((long)dataArraySize - sourceDataStartIndex) * elementSize;
            if (tem < precisa) return false;
            GravarBruto(element, mipLevel, IntPtr.Add(data, sourceDataStartIndex * elementSize), null);
            return true;
        }
    }

    public partial class RenderTexture
    {
        private static readonly List<RenderTexture> livres = new List<RenderTexture>();
        private static RenderTexture ativo;
        private RenderTextureFormat formatoRt;
        private bool temporaria, criada;

        public static RenderTexture active
        {
            get => ativo != null ? ativo : null;
            set { ativo = value; if (value != null) value.criada = true; }
        }

        public int depth { get; set; }
        public int antiAliasing { get; set; } = 1;
        public bool autoGenerateMips { get; set; } = true;

        public RenderTexture(int width, int height, int depth) : this(width, height, depth, RenderTextureFormat.Default, RenderTextureReadWrite.Default) { }
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format) : this(width, height, depth, format, RenderTextureReadWrite.Default) { }
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format, RenderTextureReadWrite readWrite)
        {
            this.depth = depth;
            formatoRt = format;
            // Whatever the RenderTextureFormat, pixels are kept as 8-bit RGBA here. ARGBHalf holds
            // no more than one byte per channel, and Depth keeps colour rather than depth, while
            // Unity allocates the requested format.
            Formato = readWrite == RenderTextureReadWrite.Linear ? GraphicsFormat.R8G8B8A8_UNorm : GraphicsFormat.R8G8B8A8_SRGB;
            filterMode = FilterMode.Bilinear;
            wrapMode = TextureWrapMode.Clamp;
            Alocar(width, height, 1, 1);
        }

        /// <summary>Unity creates the surface on Create or on first use (made active, drawn into or copied).</summary>
        public bool Create() => criada = true;
        public bool IsCreated() => criada;
        internal void Usar() => criada = true;

        /// <summary>Frees the surface: the contents are lost (they read back as transparent black).</summary>
        public void Release()
        {
            criada = false;
            foreach (var f in Camadas) foreach (var n in f) Array.Clear(n, 0, n.Length);
        }

        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format) => GetTemporary(width, height, depthBuffer, format, RenderTextureReadWrite.Default, 1);
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format, RenderTextureReadWrite readWrite)
            => GetTemporary(width, height, depthBuffer, format, readWrite, 1);
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format, RenderTextureReadWrite readWrite, int antiAliasing)
        {
            var formatoG = readWrite == RenderTextureReadWrite.Linear ? GraphicsFormat.R8G8B8A8_UNorm : GraphicsFormat.R8G8B8A8_SRGB;
            lock (livres)
            {
                livres.RemoveAll(t => t == null);
                // Released temporaries stay in this pool, old pixels included, until a matching
                // request takes them again. Unity also destroys temporaries that stay unused for a
                // few frames.
                var pronta = livres.Find(t => t.Largura == width && t.Altura == height && t.depth == depthBuffer && t.formatoRt == format
                                              && t.Formato == formatoG && t.antiAliasing == antiAliasing && t.Niveis == 1);
                if (pronta != null) { livres.Remove(pronta); return pronta; }
            }
            return new RenderTexture(width, height, depthBuffer, format, readWrite) { antiAliasing = antiAliasing, temporaria = true, criada = true, name = "TempBuffer" };
        }

        public static void ReleaseTemporary(RenderTexture temp)
        {
            if (temp == null || !temp.temporaria) return;
            lock (livres) if (!livres.Contains(temp)) livres.Add(temp);
        }
    }

    public struct RenderTextureDescriptor
    {
        public int width { get; set; }
        public int height { get; set; }
        public int msaaSamples { get; set; }
        public int volumeDepth { get; set; }
        public int mipCount { get; set; }
        public int depthBufferBits { get; set; }
        public RenderTextureFormat colorFormat { get; set; }
        public GraphicsFormat graphicsFormat { get; set; }
        public bool sRGB { get; set; }
        public bool useMipMap { get; set; }
        public bool autoGenerateMips { get; set; }

        public RenderTextureDescriptor(int width, int height) : this(width, height, RenderTextureFormat.Default, 0) { }
        public RenderTextureDescriptor(int width, int height, RenderTextureFormat colorFormat, int depthBufferBits)
        {
            this.width = width; this.height = height; this.colorFormat = colorFormat; this.depthBufferBits = depthBufferBits;
            msaaSamples = 1; volumeDepth = 1; mipCount = -1; sRGB = true; useMipMap = false; autoGenerateMips = true;
            graphicsFormat = GraphicsFormat.R8G8B8A8_SRGB;
        }
    }

    public static partial class Graphics
    {
        public static void Blit(Texture source, RenderTexture dest) => Copiar(source, 0, dest, 0);
        public static void Blit(Texture source, RenderTexture dest, int sourceDepthSlice, int destDepthSlice) => Copiar(source, sourceDepthSlice, dest, destDepthSlice);

        /// <summary>
        /// Draws source over the whole of dest with bilinear scaling (no shader runs: a material
        /// only copies). A null dest is the screen, which the stand-in does not have. As in Unity,
        /// dest becomes the active render target.
        /// </summary>
        private static void Copiar(Texture source, int fatiaFonte, RenderTexture dest, int fatiaDestino)
        {
            if (source == null) throw new ArgumentNullException(nameof(source));
            RenderTexture.active = dest;
            if (dest == null) return;
            (source as RenderTexture)?.Usar();
            int dw = dest.Largura, dh = dest.Altura;
            var px = dest.Nivel(fatiaDestino, 0);
            float razao = Math.Max(source.Largura / (float)dw, source.Altura / (float)dh);
            for (int y = 0; y < dh; y++)
            {
                float v = (y + 0.5f) / dh;
                for (int x = 0; x < dw; x++)
                    px[y * dw + x] = source.AmostraEscalada(fatiaFonte, (x + 0.5f) / dw, v, razao);
            }
            if (dest.Niveis > 1 && dest.autoGenerateMips) dest.GerarMips(fatiaDestino);
        }

        public static void CopyTexture(Texture src, Texture dst)
        {
            if (!Validas(src, dst)) return;
            if (src.Largura != dst.Largura || src.Altura != dst.Altura || src.Fatias != dst.Fatias)
            { Erro($"CopyTexture: tamanhos diferentes ({src.Largura}x{src.Altura}x{src.Fatias} -> {dst.Largura}x{dst.Altura}x{dst.Fatias})"); return; }
            for (int f = 0; f < src.Fatias; f++)
                for (int n = 0; n < Math.Min(src.Niveis, dst.Niveis); n++)
                    Array.Copy(src.Camadas[f][n], dst.Camadas[f][n], src.Camadas[f][n].Length);
        }

        public static void CopyTexture(Texture src, int srcElement, int srcMip, Texture dst, int dstElement, int dstMip)
        {
            if (!Validas(src, dst)) return;
            if (src.LarguraNivel(srcMip) != dst.LarguraNivel(dstMip) || src.AlturaNivel(srcMip) != dst.AlturaNivel(dstMip))
            { Erro($"CopyTexture: niveis de tamanhos diferentes ({src.LarguraNivel(srcMip)}x{src.AlturaNivel(srcMip)} -> {dst.LarguraNivel(dstMip)}x{dst.AlturaNivel(dstMip)})"); return; }
            CopyTexture(src, srcElement, srcMip, 0, 0, src.LarguraNivel(srcMip), src.AlturaNivel(srcMip), dst, dstElement, dstMip, 0, 0);
        }

        public static void CopyTexture(Texture src, int srcElement, int srcMip, int srcX, int srcY, int srcWidth, int srcHeight,
            Texture dst, int dstElement, int dstMip, int dstX, int dstY)
        {
            if (!Validas(src, dst)) return;
            Color32[] de, para;
            try { de = src.Nivel(srcElement, srcMip); para = dst.Nivel(dstElement, dstMip); }
            catch (ArgumentException e) { Erro("CopyTexture: " + e.Message); return; }
            int sw = src.LarguraNivel(srcMip), sh = src.AlturaNivel(srcMip), dw = dst.LarguraNivel(dstMip), dh = dst.AlturaNivel(dstMip);
            if (srcX < 0 || srcY < 0 || srcWidth < 0 || srcHeight < 0 || srcX + srcWidth > sw || srcY + srcHeight > sh)
            { Erro("Graphics.CopyTexture called with region not fitting in source element"); return; }
            if (dstX < 0 || dstY < 0 || dstX + srcWidth > dw || dstY + srcHeight > dh)
            { Erro("Graphics.CopyTexture called with region not fitting in destination element"); return; }
            for (int j = 0; j < srcHeight; j++)
                Array.Copy(de, (srcY + j) * sw + srcX, para, (dstY + j) * dw + dstX, srcWidth);
        }

        private static bool Validas(Texture src, Texture dst)
        {
            if (src == null || dst == null) throw new ArgumentNullException(src == null ? "src" : "dst");
            (src as RenderTexture)?.Usar();
            (dst as RenderTexture)?.Usar();
            if (Texture.BytesPorPixel(src.Formato) != Texture.BytesPorPixel(dst.Formato))
            { Erro($"Graphics.CopyTexture called with mismatching texture formats ({src.Formato} -> {dst.Formato})"); return false; }
            return true;
        }

        private static void Erro(string msg) => Console.Error.WriteLine("[stand-in] " + msg);
    }

    public static partial class ImageConversion
    {
        public static bool LoadImage(Texture2D tex, Il2CppStructArray<byte> data) => LoadImage(tex, data, false);

        /// <summary>
        /// Decodes PNG or JPG into tex, which takes the image's size; PNG becomes ARGB32 and JPG
        /// RGB24, as Unity documents. The texture keeps its mip chain if it had one.
        /// </summary>
        public static bool LoadImage(Texture2D tex, Il2CppStructArray<byte> data, bool markNonReadable)
        {
            if (tex == null) throw new ArgumentNullException(nameof(tex));
            if (data == null || data.Length == 0) return false;
            StbImageSharp.ImageResult img;
            // StbImageSharp also decodes BMP, TGA and GIF among others, so such data loads here
            // and is stored as RGB24 with its alpha dropped, since only the PNG signature selects
            // ARGB32. Unity's LoadImage does not read those formats.
            try { img = StbImageSharp.ImageResult.FromMemory(data.Itens, StbImageSharp.ColorComponents.RedGreenBlueAlpha); }
            catch { return false; }
            if (img == null || img.Width <= 0 || img.Height <= 0) return false;
            bool png = data.Length > 4 && data[0] == 137 && data[1] == 80 && data[2] == 78 && data[3] == 71;
            tex.Refazer(img.Width, img.Height, png ? TextureFormat.ARGB32 : TextureFormat.RGB24);
            var px = tex.Nivel(0, 0);
            int w = img.Width, h = img.Height;
            for (int y = 0; y < h; y++)
            {
                int o = (h - 1 - y) * w * 4;
                for (int x = 0; x < w; x++, o += 4)
                    px[y * w + x] = new Color32(img.Data[o], img.Data[o + 1], img.Data[o + 2], png ? img.Data[o + 3] : (byte)255);
            }
            // markNonReadable is ignored, so the texture stays readable. Unity frees the CPU copy
            // when it is true.
            tex.GerarMips(0);
            return true;
        }

        public static Il2CppStructArray<byte> EncodeToPNG(Texture2D tex)
        {
            var (dados, comp) = Topo(tex);
            using var ms = new MemoryStream();
            new StbImageWriteSharp.ImageWriter().WritePng(dados, tex.Largura, tex.Altura, comp, ms);
            return Il2CppStructArray<byte>.Envolver(ms.ToArray());
        }

        /// <summary>Level 0 as top-down bytes, RGB for formats without alpha and RGBA otherwise.</summary>
        private static (byte[], StbImageWriteSharp.ColorComponents) Topo(Texture2D tex)
        {
            if (tex == null) throw new ArgumentNullException(nameof(tex));
            int w = tex.Largura, h = tex.Altura, c = tex.SemAlfa ? 3 : 4;
            var px = tex.Nivel(0, 0);
            var d = new byte[w * h * c];
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    var p = px[(h - 1 - y) * w + x];
                    int o = (y * w + x) * c;
                    d[o] = p.r; d[o + 1] = p.g; d[o + 2] = p.b;
                    if (c == 4) d[o + 3] = p.a;
                }
            return (d, c == 3 ? StbImageWriteSharp.ColorComponents.RedGreenBlue : StbImageWriteSharp.ColorComponents.RedGreenBlueAlpha);
        }
    }
}
