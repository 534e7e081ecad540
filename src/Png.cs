/*
 * Decodes 8-bit, non-interlaced PNG data (grey, grey+alpha, RGB or RGBA) into a bottom-up RGBA32
 * buffer and turns it into Unity textures. Ler parses the chunks, inflates the joined IDAT data
 * and undoes the per-row filters. It then widens every pixel to four channels with rows flipped,
 * and can fill a mipmap chain; any failure yields null. Imagem stores every mip level back to
 * back, level 0 first. Textura uploads that layout in one raw call, and TexturaArray uploads it
 * level by level. ComMips builds the same layout from pixels already in RGBA32, and Subir replaces
 * the pixels of an existing texture.
 */
using System.IO;
using System.IO.Compression;
using System.Runtime.InteropServices;
using UnityEngine;

namespace FMKitSwitcher;

/// <summary>
/// Leitor de PNG minimalista: 8 bits por canal, sem entrelacamento, em tons de cinza,
/// tons de cinza com alfa, RGB ou RGBA. Paletado, 16 bits e Adam7 ficam de fora de proposito
/// e devolvem null.
/// </summary>
internal static class Png
{
    /// <param name="mips">
    /// Se deve calcular os niveis de mipmap na propria CPU.
    /// </param>
    internal static Imagem Ler(byte[] png, bool opaca, bool mips)
    {
        // Any exception becomes null, including an unknown filter type or a broken zlib stream, so
        // callers cannot tell unsupported input from damaged input.
        try { return Decodificar(png, opaca, mips); } catch { return null; }
    }

    private static Imagem Decodificar(byte[] png, bool opaca, bool mips)
    {
        // 33 bytes is the 8-byte signature plus one complete IHDR chunk of 25 bytes, the least a
        // valid file can start with.
        if (png == null || png.Length < 33
            || png[0] != 137 || png[1] != 80 || png[2] != 78 || png[3] != 71) return null;

        // cor stays -1 if no IHDR is found, which maps to zero channels and a null result.
        int largura = 0, altura = 0, cor = -1;
        // Collects the data of every IDAT chunk in order, because the zlib stream may be split
        // across several of them.
        var idat = new MemoryStream();
        // Chunks start after the 8-byte signature. Each is a 4-byte big-endian length, a 4-byte
        // type, the data, then a 4-byte CRC that is skipped. The loop ends at IEND or when fewer
        // than 8 bytes remain.
        for (int i = 8; i + 8 <= png.Length;)
        {
            int comprimento = Be(png, i);
            int dados = i + 8;
            // Be returns a negative value for lengths of 2^31 or more. Together, both checks keep
            // every read inside the array.
            if (comprimento < 0 || dados + comprimento > png.Length) return null;
            var tipo = $"{(char)png[i + 4]}{(char)png[i + 5]}{(char)png[i + 6]}{(char)png[i + 7]}";
            if (tipo == "IHDR")
            {
                largura = Be(png, dados);
                altura = Be(png, dados + 4);
                // IHDR byte 8 is the bit depth and byte 12 the interlace method. Anything other
                // than 8 bits without interlacing, such as 16-bit images, is rejected.
                if (png[dados + 8] != 8 || png[dados + 12] != 0) return null; // 8 bits, nao entrelacado
                cor = png[dados + 9];
            }
            else if (tipo == "IDAT") idat.Write(png, dados, comprimento);
            else if (tipo == "IEND") break;
            // Skips the 4-byte CRC to land on the next chunk's length.
            i = dados + comprimento + 4;
        }

        // Colour types 0, 2, 4 and 6 give 1, 3, 2 and 4 channels. Palette type 3 and any other
        // value give 0, and the image is rejected.
        int canais = cor switch { 0 => 1, 2 => 3, 4 => 2, 6 => 4, _ => 0 };
        if (canais == 0 || largura <= 0 || altura <= 0 || largura > 16384 || altura > 16384)
            return null;

        int rowBytes = largura * canais;
        // Each inflated row is one filter-type byte followed by rowBytes of samples. For example,
        // a 10-pixel RGB row is 1 + 30 = 31 bytes.
        var bruto = new byte[(rowBytes + 1) * altura];
        idat.Position = 0;
        using (var fluxo = new ZLibStream(idat, CompressionMode.Decompress))
        {
            int lidos = 0;
            // Read may return fewer bytes than asked, so it loops until the buffer is full or the
            // stream ends. A short stream returns null, and extra data is ignored.
            while (lidos < bruto.Length)
            {
                int n = fluxo.Read(bruto, lidos, bruto.Length - lidos);
                if (n <= 0) break;
                lidos += n;
            }
            if (lidos < bruto.Length) return null;
        }

        var px = new byte[rowBytes * altura];
        for (int y = 0; y < altura; y++)
        {
            // Filters are undone row by row, reading neighbours from px, which already holds the
            // reconstructed left pixel and the row above.
            byte filtro = bruto[y * (rowBytes + 1)];
            int src = y * (rowBytes + 1) + 1, dst = y * rowBytes;
            for (int x = 0; x < rowBytes; x++)
            {
                int v = bruto[src + x];
                // Neighbours outside the image count as 0. The left neighbour is the same channel
                // of the previous pixel, canais bytes back.
                int esq = x < canais ? 0 : px[dst + x - canais];
                int sup = y > 0 ? px[dst - rowBytes + x] : 0;
                int nw = x < canais || y <= 0 ? 0 : px[dst - rowBytes + x - canais];
                // The byte cast wraps the sum modulo 256. For example, filter 1 with v=200 and
                // esq=100 gives 300, stored as 44. Filter 3 uses the floor of the average.
                px[dst + x] = (byte)(filtro switch
                {
                    0 => v,
                    1 => v + esq,
                    2 => v + sup,
                    3 => v + ((esq + sup) / 2),
                    4 => v + Paeth(esq, sup, nw),
                    _ => throw new InvalidDataException("filtro PNG desconhecido"),
                });
            }
        }

        // A textura e RGBA32, invertida na vertical, com espaco para a cadeia de mipmaps.
        int niveis = 1;
        // The level count is one plus the number of halvings of the larger side down to 1. For
        // example, 300x200 halves through 150, 75, 37, 18, 9, 4, 2, 1, giving 9 levels.
        if (mips)
            for (int mw = System.Math.Max(largura, altura); mw > 1; mw >>= 1) niveis++;
        // Adds the bytes of every level, each side floored at 1. For example, 4x2 with mips needs
        // 32 + 8 + 4 = 44 bytes.
        long total = 0;
        for (int l = 0; l < niveis; l++)
            total += (long)System.Math.Max(1, largura >> l) * System.Math.Max(1, altura >> l) * 4;
        var rgba = new byte[total];
        for (int y = 0; y < altura; y++)
        {
            // Source rows are read from the bottom up, so output row 0 is the file's last row,
            // matching Unity's bottom-up texture layout.
            int fonte = (altura - 1 - y) * rowBytes;
            int destino = y * largura * 4;
            for (int x = 0; x < largura; x++, destino += 4, fonte += canais)
            {
                switch (cor)
                {
                    case 6: // RGBA
                        rgba[destino] = px[fonte];
                        rgba[destino + 1] = px[fonte + 1];
                        rgba[destino + 2] = px[fonte + 2];
                        // With opaca set, the file's alpha is replaced by 255.
                        rgba[destino + 3] = opaca ? (byte)255 : px[fonte + 3];
                        break;
                    case 2: // RGB
                        rgba[destino] = px[fonte];
                        rgba[destino + 1] = px[fonte + 1];
                        rgba[destino + 2] = px[fonte + 2];
                        rgba[destino + 3] = 255;
                        break;
                    case 4: // tons de cinza e alfa
                        rgba[destino] = rgba[destino + 1] = rgba[destino + 2] = px[fonte];
                        rgba[destino + 3] = opaca ? (byte)255 : px[fonte + 1];
                        break;
                    default: // tons de cinza
                        rgba[destino] = rgba[destino + 1] = rgba[destino + 2] = px[fonte];
                        rgba[destino + 3] = 255;
                        break;
                }
            }
        }
        // With a single level, the loop in Mips does nothing and only level 0 is filled.
        Mips(rgba, largura, altura, niveis);
        return new Imagem { Largura = largura, Altura = altura, Niveis = niveis, Dados = rgba };
    }

    /// Monta a cadeia de mipmaps a partir de pixels RGBA32 ja prontos.
    internal static Imagem ComMips(int w, int h, byte[] rgba)
    {
        int niveis = 1;
        for (int mw = System.Math.Max(w, h); mw > 1; mw >>= 1) niveis++;
        long total = 0;
        for (int l = 0; l < niveis; l++)
            total += (long)System.Math.Max(1, w >> l) * System.Math.Max(1, h >> l) * 4;
        var dados = new byte[total];
        // Only the first w*h*4 bytes are copied, so the source may be longer but not shorter.
        System.Buffer.BlockCopy(rgba, 0, dados, 0, w * h * 4); // fatia pode vir maior que o pixel buffer
        Mips(dados, w, h, niveis);
        return new Imagem { Largura = w, Altura = h, Niveis = niveis, Dados = dados };
    }

    private static void Mips(byte[] dados, int w, int h, int niveis)
    {
        // off points at the level being read, and proximo at where the next level is written. Both
        // advance by one level per pass.
        int lw = w, lh = h, off = 0, proximo = w * h * 4;
        for (int l = 1; l < niveis; l++)
        {
            int nw = System.Math.Max(1, lw >> 1), nh = System.Math.Max(1, lh >> 1);
            for (int y = 0; y < nh; y++)
            {
                // Each output pixel averages a 2x2 block, rounded: 10, 11, 11, 11 gives (43+2)>>2
                // = 11. Indices clamp to the last row or column. A 1-wide level reuses its only
                // column, and a 5-wide level maps columns 0 to 3 into 2 pixels.
                int y0 = System.Math.Min(2 * y, lh - 1), y1 = System.Math.Min(2 * y + 1, lh - 1);
                for (int x = 0; x < nw; x++)
                {
                    int x0 = System.Math.Min(2 * x, lw - 1), x1 = System.Math.Min(2 * x + 1, lw - 1);
                    int a = off + (y0 * lw + x0) * 4, b = off + (y0 * lw + x1) * 4;
                    int c = off + (y1 * lw + x0) * 4, d = off + (y1 * lw + x1) * 4;
                    int dst = proximo + (y * nw + x) * 4;
                    for (int k = 0; k < 4; k++)
                        dados[dst + k] = (byte)((dados[a + k] + dados[b + k] + dados[c + k] + dados[d + k] + 2) >> 2);
                }
            }
            off = proximo;
            proximo += nw * nh * 4;
            lw = nw;
            lh = nh;
        }
    }

    /// <summary>
    /// Reads a big-endian 32-bit integer. Values with the top bit set come out negative.
    /// </summary>
    private static int Be(byte[] b, int i) => (b[i] << 24) | (b[i + 1] << 16) | (b[i + 2] << 8) | b[i + 3];

    /// <summary>
    /// Picks whichever of left, above and upper-left is closest to left+above-upper-left. On ties
    /// it prefers left, then above.
    /// </summary>
    private static int Paeth(int a, int b, int c)
    {
        int p = a + b - c;
        int pa = System.Math.Abs(p - a), pb = System.Math.Abs(p - b), pc = System.Math.Abs(p - c);
        return pa <= pb && pa <= pc ? a : (pb <= pc ? b : c);
    }

    internal static Texture2D Textura(Imagem im, string nome, bool linear, bool legivel = false)
    {
        var t = new Texture2D(im.Largura, im.Altura, TextureFormat.RGBA32, im.Niveis > 1, linear)
        {
            name = nome
        };
        // Returns null when Unity's mip count for this size differs from the levels in the buffer,
        // because the raw upload needs exactly that layout.
        if (t.mipmapCount != im.Niveis) { Object.Destroy(t); return null; }
        // Os pixels (com os mips ja calculados) sobem de uma vez, direto do buffer fixado.
        var pin = GCHandle.Alloc(im.Dados, GCHandleType.Pinned);
        // The array is pinned so its address stays fixed while the native call reads it. The
        // handle is freed in finally on every path.
        try { t.LoadRawTextureData(pin.AddrOfPinnedObject(), im.Dados.Length); }
        catch (System.Exception e)
        {
            // Sem esse metodo devolve null e o chamador cai no LoadImage.
            Plugin.Escrever($"png: LoadRawTextureData falhou ({e.Message}), uso o LoadImage");
            Object.Destroy(t);
            return null;
        }
        finally { pin.Free(); }
        // Sem legivel, a copia dos pixels na RAM e descartada depois do Apply.
        t.Apply(false, !legivel);
        return t;
    }

    /// Sobe novos pixels numa textura ja feita na GPU com a mesma forma.
    internal static void Subir(Texture2D t, byte[] rgba)
    {
        // The bytes are copied as they are, so rgba has to match the texture's size, format and
        // mip layout.
        var pin = GCHandle.Alloc(rgba, GCHandleType.Pinned);
        try { t.LoadRawTextureData(pin.AddrOfPinnedObject(), rgba.Length); }
        finally { pin.Free(); }
        // Uploads without rebuilding mipmaps.
        t.Apply(false);
    }

    /// Cria um Texture2DArray de uma camada com os mipmaps da imagem e sobe os pixels nivel
    /// a nivel via SetPixelData. Retorna null se o SetPixelData nao estiver disponivel ou falhar.
    internal static Texture2DArray TexturaArray(Imagem im, string nome, bool linear)
    {
        var t = new Texture2DArray(im.Largura, im.Altura, 1, TextureFormat.RGBA32, im.Niveis > 1, linear)
        {
            name = nome
        };
        // A mip count mismatch makes ok false before any upload, which skips the loop and destroys
        // the array.
        bool ok = t.mipmapCount == im.Niveis;
        var pin = GCHandle.Alloc(im.Dados, GCHandleType.Pinned);
        try
        {
            long offset = 0;
            // offset walks Dados in the same level order that Mips wrote it. A false result from
            // any level stops the loop.
            for (int l = 0; ok && l < im.Niveis; l++)
            {
                int ml = System.Math.Max(1, im.Largura >> l), mh = System.Math.Max(1, im.Altura >> l);
                int bytes = ml * mh * 4;
                ok = t.SetPixelDataImpl(System.IntPtr.Add(pin.AddrOfPinnedObject(), (int)offset), l,
                    0, 1, bytes, 0);
                offset += bytes;
            }
        }
        catch (System.Exception e)
        {
            // Deu erro: o chamador cai no LoadImage. O aviso fica no log para explicar o porque.
            ok = false;
            Plugin.Escrever($"png: Texture2DArray sem SetPixelData ({e.Message}), uso o LoadImage");
        }
        finally { pin.Free(); }
        if (!ok) { Object.Destroy(t); return null; }
        // All levels are already set, so Apply does not rebuild mipmaps, and it drops the CPU
        // copy.
        t.Apply(false, true);
        return t;
    }

    internal sealed class Imagem
    {
        public int Largura, Altura, Niveis;
        public byte[] Dados;
    }
}
