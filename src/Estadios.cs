/*
 * Finds stadium photos and countries, and turns images into textures. The stadium table is read
 * once from a gzip resource under a lock. PreCarregar starts that read in the background, and
 * Achar also calls Carregar, so it waits on the lock if loading is still running. Photos come from
 * a stadium_insides/images folder beside the catalogue root. The other methods decode images
 * embedded in the assembly, and only Embutida caches what it loads.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using UnityEngine;

namespace FMKitSwitcher;

/// <summary>
/// Estadio e fundo da partida: a tabela embutida dos estadios, as fotos da pasta stadium_insides,
/// o fundo padrao e as imagens e bandeiras embutidas no plugin.
/// </summary>
internal static class Estadios
{
    /// <summary>
    /// Ensures only one thread builds the table while others wait for it.
    /// </summary>
    private static readonly object trava = new();
    /// <summary>
    /// Stays null until the first load. After that it is never rebuilt, even if reading failed and
    /// it stayed empty.
    /// </summary>
    private static Dictionary<string, List<(string Id, string Dono, string Pais)>> tabela;
    private static readonly Dictionary<string, Texture2D> embutidas = new();

    /// <summary>
    /// Uses the parent of Catalogo.Raiz after trimming a trailing separator. For example, "X/kits/"
    /// becomes "X", giving "X/stadium_insides/images".
    /// </summary>
    private static string Pasta => Path.Combine(Path.GetDirectoryName(Catalogo.Raiz.TrimEnd('\\', '/')) ?? "", "stadium_insides", "images");

    /// <summary>Abre a tabela em segundo plano, para a leitura do jogo nao pagar pela descompressao.</summary>
    internal static void PreCarregar() => System.Threading.Tasks.Task.Run(Carregar);

    private static void Carregar()
    {
        lock (trava) CarregarAgora();
    }

    /// <summary>Linhas foto|estadio|dono|pais, agrupadas pelo nome normalizado do estadio.</summary>
    private static void CarregarAgora()
    {
        // Later calls return here, so the resource is decompressed once at most.
        if (tabela != null) return;
        var dict = new Dictionary<string, List<(string, string, string)>>();
        try
        {
            // A missing resource makes the stream null; the constructor below then throws, and the
            // table ends up empty.
            using var fluxo = typeof(Estadios).Assembly.GetManifestResourceStream("FMKitSwitcher.estadios.gz");
            using var gz = new GZipStream(fluxo, CompressionMode.Decompress);
            using var l = new StreamReader(gz);
            string ln;
            while ((ln = l.ReadLine()) != null)
            {
                var c = ln.Split('|');
                // Lines with fewer than three fields are skipped, and the fourth field, the
                // country, defaults to "". For example, "7|Old Park|Town FC" adds ("7", normalised
                // "Town FC", "") under normalised "Old Park".
                if (c.Length < 3) continue;
                var est = Catalogo.Normalizar(c[1]);
                if (!dict.TryGetValue(est, out var li)) dict[est] = li = new();
                li.Add((c[0], Catalogo.Normalizar(c[2]), c.Length > 3 ? c[3] : ""));
            }
        }
        catch (Exception e) { Plugin.Escrever("estadios: ERRO " + e.Message); }
        // Set even after an error, so loading is not retried.
        tabela = dict;
    }

    /// <summary>
    /// Foto e pais do estadio, nesta ordem: a do dono que e o clube da casa e tem foto, a do dono
    /// que e o clube da casa, qualquer uma que tenha foto e, por fim, a primeira da lista.
    /// </summary>
    internal static (string Foto, string Pais) Achar(string estadio, string clubeCasa)
    {
        try
        {
            if (string.IsNullOrEmpty(estadio)) return (null, null);
            Carregar();
            if (!tabela.TryGetValue(Catalogo.Normalizar(estadio), out var lista))
            {
                Plugin.Escrever($"estadio '{estadio}' nao esta na tabela");
                return (null, null);
            }
            string casa = Catalogo.Normalizar(clubeCasa);
            // The folder is checked once per call; without it, no photo paths are looked up.
            bool temPasta = Directory.Exists(Pasta);
            // Owner matching is a substring test in either direction on normalised names. An empty
            // name on either side never matches.
            bool Dono((string Dono, string, string) x) => casa.Length > 0 && x.Dono.Length > 0
                && (x.Dono.Contains(casa) || casa.Contains(x.Dono));
            var candidatos = lista.Select(x => (x.Dono, x.Pais, Foto: temPasta ? Existe(x.Id) : null)).ToList();
            var escolha = candidatos.FirstOrDefault(x => Dono(x) && x.Foto != null);
            // A default tuple has a null Dono, which signals that the previous rule found nothing.
            if (escolha.Dono == null) escolha = candidatos.FirstOrDefault(Dono);
            if (escolha.Dono == null) escolha = candidatos.FirstOrDefault(x => x.Foto != null);
            // Every list in the table holds at least one entry, because lists are only created
            // when an entry is added.
            if (escolha.Dono == null) escolha = candidatos[0];
            Plugin.Escrever($"estadio '{estadio}': foto={escolha.Foto ?? "nenhuma"} pais={escolha.Pais}");
            // An empty country is returned as null.
            return (escolha.Foto, string.IsNullOrEmpty(escolha.Pais) ? null : escolha.Pais);
        }
        catch (Exception e) { Plugin.Escrever("estadios: " + e.Message); return (null, null); }
    }

    private static string Existe(string id)
    {
        // The first extension found, in this order, wins.
        foreach (var ext in new[] { ".jpg", ".png", ".jpeg" })
        {
            string p = Path.Combine(Pasta, id + ext);
            if (File.Exists(p)) return p;
        }
        return null;
    }

    /// <summary>
    /// A foto do estadio como fundo, reduzida na GPU para no maximo 1280 de largura. Se ja couber,
    /// a propria textura lida e devolvida.
    /// </summary>
    internal static Texture2D CarregarFundo(string caminho)
    {
        Texture2D grande = null;
        RenderTexture rt = null, ant = RenderTexture.active;
        try
        {
            grande = new Texture2D(2, 2, TextureFormat.RGB24, false) { name = "FMKitSwitcher fundo grande" };
            // LoadImage resizes the 2x2 placeholder to the image's real size.
            if (!ImageConversion.LoadImage(grande, File.ReadAllBytes(caminho))) return null;
            int w = Math.Min(1280, grande.width);
            // Keeps the aspect ratio. For example, 1920x1080 gives w = 1280 and h = round(1080 ×
            // 1280/1920) = 720.
            int h = Math.Max(1, (int)Math.Round(grande.height * ((double)w / grande.width)));
            if (w == grande.width)
            {
                // The loaded texture is handed over as is, and grande is cleared so finally does
                // not destroy it.
                var mesma = grande;
                grande = null;
                mesma.name = "FMKitSwitcher fundo";
                return mesma;
            }
            rt = RenderTexture.GetTemporary(w, h, 0, RenderTextureFormat.ARGB32);
            Graphics.Blit(grande, rt);
            RenderTexture.active = rt;
            var reduzida = new Texture2D(w, h, TextureFormat.RGB24, false) { name = "FMKitSwitcher fundo" };
            reduzida.wrapMode = TextureWrapMode.Clamp;
            reduzida.ReadPixels(new Rect(0, 0, w, h), 0, 0);
            // The second argument makes the texture non-readable, which frees its CPU-side pixel
            // copy.
            reduzida.Apply(false, true);
            return reduzida;
        }
        catch (Exception e)
        {
            Plugin.Escrever("fundo do estadio: " + e.Message);
            return null;
        }
        finally
        {
            RenderTexture.active = ant;
            if (rt != null) RenderTexture.ReleaseTemporary(rt);
            // After a downscale, the full-size source is destroyed here, so only the reduced copy
            // remains.
            if (grande != null) UnityEngine.Object.Destroy(grande);
        }
    }

    /// <summary>Foto de fundo embutida no plugin.</summary>
    internal static Texture2D FundoPadrao()
    {
        // Builds a new texture on each call, with no caching, so each caller gets its own.
        try
        {
            using var fluxo = typeof(Estadios).Assembly.GetManifestResourceStream("FMKitSwitcher.fundo.jpg");
            if (fluxo == null) return null;
            using var ms = new MemoryStream();
            fluxo.CopyTo(ms);
            var t = new Texture2D(2, 2, TextureFormat.RGB24, false) { name = "FMKitSwitcher fundo" };
            t.wrapMode = TextureWrapMode.Clamp;
            if (!ImageConversion.LoadImage(t, ms.ToArray())) { UnityEngine.Object.Destroy(t); return null; }
            return t;
        }
        catch (Exception e)
        {
            Plugin.Escrever("fundo padrao: " + e.Message);
            return null;
        }
    }

    /// <summary>
    /// Imagem embutida no plugin, com transparencia e mipmaps, guardada depois da primeira leitura.
    /// </summary>
    internal static Texture2D Embutida(string nome)
    {
        // Cached by resource name; a texture that has since been destroyed is loaded again.
        if (embutidas.TryGetValue(nome, out var pronta) && pronta != null) return pronta;
        try
        {
            using var fluxo = typeof(Estadios).Assembly.GetManifestResourceStream("FMKitSwitcher." + nome);
            if (fluxo == null) return null;
            using var ms = new MemoryStream();
            fluxo.CopyTo(ms);
            // Mipmaps together with trilinear filtering keep the image smooth when drawn smaller
            // than its size.
            var t = new Texture2D(2, 2, TextureFormat.RGBA32, true) { name = "FMKitSwitcher " + nome };
            t.wrapMode = TextureWrapMode.Clamp;
            t.filterMode = FilterMode.Trilinear;
            t.hideFlags = HideFlags.DontUnloadUnusedAsset;
            if (!ImageConversion.LoadImage(t, ms.ToArray())) { UnityEngine.Object.Destroy(t); return null; }
            return embutidas[nome] = t;
        }
        catch (Exception e) { Plugin.Escrever($"imagem {nome}: {e.Message}"); return null; }
    }

    /// <summary>Bandeira do pais pelo codigo, lida do zip embutido.</summary>
    internal static Texture2D Bandeira(string codigo)
    {
        // Reopens the embedded zip on every call, with no cache; any error quietly returns null.
        if (string.IsNullOrEmpty(codigo)) return null;
        try
        {
            using var fluxo = typeof(Estadios).Assembly.GetManifestResourceStream("FMKitSwitcher.bandeiras.zip");
            using var zip = new System.IO.Compression.ZipArchive(fluxo, System.IO.Compression.ZipArchiveMode.Read);
            // The entry name is the code followed by ".png"; an unknown code returns null.
            var entrada = zip.GetEntry(codigo + ".png");
            if (entrada == null) return null;
            using var s = entrada.Open();
            using var ms = new MemoryStream();
            s.CopyTo(ms);
            var t = new Texture2D(2, 2, TextureFormat.RGBA32, false) { name = "FMKitSwitcher bandeira" };
            if (!ImageConversion.LoadImage(t, ms.ToArray())) { UnityEngine.Object.Destroy(t); return null; }
            return t;
        }
        catch { return null; }
    }
}
