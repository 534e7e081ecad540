/*
 * Keeps every kit texture the plugin uses and decides which one a club's material gets. Para picks
 * the chosen kit for a club or builds a mix of shirt, shorts and socks; Misturar builds it on the
 * GPU when it can and on the CPU otherwise, and caches the result. Carregar is the only way
 * textures enter the cache. Antecipar and Bombear start background PNG reads, and Carregar later
 * turns them into textures on the calling thread. AquecerProximo uses the same path to preload one
 * kit per call. Recarregar, Esquecer and Liberar destroy what was cached so it is loaded again.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using UnityEngine;

namespace FMKitSwitcher;

// ---- USO DA MEMORIA DO JOGO -----------------------------------------------
static class Memoria
{
    //  Teto de leituras de arquivo no ar ao mesmo tempo
    const int LeiturasJuntas = 3;

    static readonly Dictionary<string, Texture2D> carregadas = new Dictionary<string, Texture2D>();
    /// <summary>
    /// Measured shirt colours keyed by kit.Relativo, not by path, so the same relative kit shares
    /// one measurement.
    /// </summary>
    static readonly Dictionary<string, Color> cores = new Dictionary<string, Color>();
    // Leituras em segundo plano: caminho -> resultado da leitura
    static readonly Dictionary<string, Task<Png.Imagem>> lendo = new Dictionary<string, Task<Png.Imagem>>();
    /// <summary>
    /// Paths waiting for a free read slot, first in first out; a path is never both here and in
    /// lendo.
    /// </summary>
    static readonly List<string> naFila = new List<string>();
    //  Kits ja aquecidos (aquecer um por vez em vez de todos de uma vez)
    static readonly HashSet<string> aquecidos = new HashSet<string>();

    /// <summary>
    /// Shorts rectangles as { x, y, width, height } in top-down pixels of a 1024 layout, one on
    /// each side; 671 + 353 reaches the right edge at 1024.
    /// </summary>
    internal static readonly int[][] RegiaoCalcao = new[] {
        new[] { 0, 773, 352, 244 },
        new[] { 671, 773, 353, 244 }
    };
    /// <summary>
    /// Socks rectangles in the same form; the second one also ends at 789 + 235 = 1024.
    /// </summary>
    internal static readonly int[][] RegiaoMeiao = new[] {
        new[] { 0, 431, 236, 275 },
        new[] { 789, 431, 235, 275 }
    };

    // Entrega a textura a ser posta no material: a do kit escolhido ou a
    //  mistura (null quando for para deixar a original como esta)
    internal static Texture2D Para(long clube, Texture2D original, bool goleiro)
    {
        // A null return tells the caller to keep the game's texture, so clubs with no choice are
        // left alone.
        if (!Selecao.Tem(clube)) return null;
        var e = Selecao.De(clube);

        // Goalkeeper kits are never mixed; only a whole goalkeeper file replaces the texture.
        if (goleiro)
        {
            return e.Goleiro != null ? Carregar(e.Goleiro.Caminho) : null;
        }
        // With only a shirt chosen, the kit's file is used whole and nothing is composed.
        if (e.Camisa == null && e.Calcao == null && e.Meiao == null) return null;
        if (e.Calcao == null && e.Meiao == null) return Carregar(e.Camisa.Caminho);
        return Misturar(original, e);
    }

    // A textura para a previa: o kit proprio do clube (ou o original do jogo)
    //  com a escolha aplicada por cima
    internal static Texture2D Previa(long clube, bool goleiro)
    {
        var propria = Catalogo.Propria(clube, goleiro);
        // Base priority: the club's own kit file from the catalogue, else the game's original
        // texture.
        var basica = propria != null ? Carregar(propria.Caminho) : Partida.OriginalDoJogo(clube, goleiro);
        var e = Selecao.De(clube);
        if (goleiro)
        {
            return e.Goleiro == null ? basica : Carregar(e.Goleiro.Caminho);
        }
        // Para receives the base as 'original', so parts not chosen in the preview come from the
        // base.
        return Para(clube, basica, false) ?? basica;
    }

    // Monta a camisa de um kit com o calcao e o meiao de outros; onde nao
    //  houver escolha, fica a original. A mistura fica no cache pela chave
    //  da escolha.
    private static Texture2D Misturar(Texture2D original, Escolha e)
    {
        if (original == null) return null;
        // The key ties the mix to both the base texture and the choice; a different base texture
        // builds a new mix.
        var chaveMix = original.name + "|" + e.Chave;
        if (carregadas.TryGetValue(chaveMix, out var feita) && feita != null) return feita;

        // as texturas auxiliares da mistura (as partes com a resolucao do
        //  kit de camisa, quando diferem) vivem o tempo da mistura e saem
        var temporarias = new List<Texture2D>();
        try
        {
            var parteCamisa = e.Camisa != null ? Carregar(e.Camisa.Caminho) : original;
            var parteCalcao = e.Calcao != null ? Carregar(e.Calcao.Caminho) : original;
            var parteMeiao = e.Meiao != null ? Carregar(e.Meiao.Caminho) : original;
            // Any part that fails to load cancels the mix, and the caller keeps the original.
            if (parteCamisa == null || parteCalcao == null || parteMeiao == null) return null;

            // The shirt kit's resolution rules: shorts and socks are rescaled to it, never the
            // other way round.
            int w = parteCamisa.width, h = parteCamisa.height;
            Texture2D NaResolucao(Texture2D p)
            {
                if (p.width == w && p.height == h) return p;
                var r = Redimensionar(p, w, h);
                if (r != null) temporarias.Add(r);
                return r;
            }
            var calcao = NaResolucao(parteCalcao);
            // When both shorts and socks fall back to the same texture, one rescale serves both.
            var meiao = ReferenceEquals(parteMeiao, parteCalcao) ? calcao : NaResolucao(parteMeiao);
            if (calcao == null || meiao == null) return null;
            if (w != parteCalcao.width || h != parteCalcao.height
                || w != parteMeiao.width || h != parteMeiao.height)
            {
                Plugin.Escrever($"mistura: partes redimensionadas para {w}x{h} "
                    + $"(camisa {parteCamisa.name}, calcao {parteCalcao.width}x{parteCalcao.height}, "
                    + $"meiao {parteMeiao.width}x{parteMeiao.height})");
            }
            // Regions are scaled to the shirt's resolution because every part now has that size.
            var regCalcao = Escalar(RegiaoCalcao, w, h);
            var regMeiao = Escalar(RegiaoMeiao, w, h);

            var mix = new Texture2D(w, h, TextureFormat.RGBA32, true) { name = "FMKitSwitcher mistura" };
            temporarias.Add(mix); // sai no finally se a mistura falhar

            // The CPU path copies the shirt pixels, pastes the regions and rebuilds the mipmaps;
            // it runs only when the GPU copy is refused or fails.
            if (!MisturarNaGpu(mix, parteCamisa, calcao, meiao, regCalcao, regMeiao))
            {
                mix.SetPixels(parteCamisa.GetPixels());
                Colar(mix, calcao, regCalcao);
                Colar(mix, meiao, regMeiao);
                mix.Apply(updateMipmaps: true);
            }

            // Only successful mixes are cached; a null or an exception leads to a new attempt on
            // the next call.
            temporarias.Remove(mix);
            carregadas[chaveMix] = mix;
            return mix;
        }
        catch (Exception ex)
        {
            Plugin.Escrever("ERRO ao misturar: " + ex.Message);
            return null;
        }
        finally
        {
            // The rescaled parts can go here because their pixels were already copied into the
            // mix; a mix that failed halfway goes with them.
            foreach (var t in temporarias)
                if (t != null) UnityEngine.Object.Destroy(t);
        }
    }

    //  As regioes de 1024 px ampliadas para a resolucao da textura de
    //  destino. Cada retangulo vira { x, y, largura, altura } em pixels
    //  dessa resolucao
    static int[][] Escalar(int[][] regioes, int largura, int altura)
    {
        // At 1024 the shared arrays are returned as they are, so callers must not change them.
        if (largura == 1024 && altura == 1024) return regioes;
        float fx = largura / 1024f, fy = altura / 1024f;
        var resultado = new int[regioes.Length][];
        for (int i = 0; i < regioes.Length; i++)
        {
            int[] r = regioes[i];
            // Start is floored and end is ceiled, so the rectangle never shrinks; at 512 the {671,
            // 773, 353, 244} rectangle gives x 335..512 and y 386..509, that is {335, 386, 177,
            // 123}.
            int x0 = Mathf.Clamp(Mathf.FloorToInt(r[0] * fx), 0, largura - 1);
            int y0 = Mathf.Clamp(Mathf.FloorToInt(r[1] * fy), 0, altura - 1);
            // The end is kept at least one pixel past the start and inside the texture, so width
            // and height stay at least 1.
            int x1 = Mathf.Clamp(Mathf.CeilToInt((r[0] + r[2]) * fx), x0 + 1, largura);
            int y1 = Mathf.Clamp(Mathf.CeilToInt((r[1] + r[3]) * fy), y0 + 1, altura);
            resultado[i] = new[] { x0, y0, x1 - x0, y1 - y0 };
        }
        return resultado;
    }

    //  Redimensiona uma textura por blit na GPU (bilinear). Devolve null se
    //  falhar
    internal static Texture2D Redimensionar(Texture2D src, int w, int h)
    {
        RenderTexture rt = null;
        // The active render target is saved and restored in finally, so rendering elsewhere is not
        // affected.
        var anterior = RenderTexture.active;
        try
        {
            // Temporary targets come from Unity's pool and are released in finally even when
            // reading fails.
            rt = RenderTexture.GetTemporary(w, h, 0, RenderTextureFormat.ARGB32);
            Graphics.Blit(src, rt);
            RenderTexture.active = rt;
            var saida = new Texture2D(w, h, TextureFormat.RGBA32, true) { name = "FMKitSwitcher redimensionada" };
            saida.ReadPixels(new Rect(0, 0, w, h), 0, 0);
            saida.Apply(updateMipmaps: true);
            return saida;
        }
        catch (Exception ex)
        {
            Plugin.Escrever($"nao consegui redimensionar {src.name} ({src.width}x{src.height}) para {w}x{h}: {ex.Message}");
            return null;
        }
        finally
        {
            RenderTexture.active = anterior;
            if (rt != null) RenderTexture.ReleaseTemporary(rt);
        }
    }

    //  Monta a mistura na GPU: a camisa inteira e copiada para a textura nova
    //  (todos os mipmaps, por CopyTexture) e, por cima, as regioes do calcao
    //  e do meiao. Devolve false quando nao foi possivel (tamanho, formato
    //  ou mipmaps divergentes, ou erro), caso em que o chamador pinta tudo
    //  na CPU
    static bool MisturarNaGpu(Texture2D mix, Texture2D camisa, Texture2D calcao, Texture2D meiao,
        int[][] regCalcao, int[][] regMeiao)
    {
        try
        {
            // CopyTexture needs the same size, format and mip count; one mismatch sends the caller
            // to the CPU path.
            foreach (var origem in new[] { camisa, calcao, meiao })
                if (origem.width != mix.width || origem.height != mix.height
                    || origem.format != mix.format || origem.mipmapCount != mix.mipmapCount)
                    return false;

            // Copies every mip level of the shirt at once, so the mix needs no mipmap rebuild.
            Graphics.CopyTexture(camisa, mix);
            CopiarRegioes(mix, calcao, regCalcao);
            CopiarRegioes(mix, meiao, regMeiao);
            return true;
        }
        catch (Exception ex)
        {
            Plugin.Escrever("mistura na GPU falhou, usando a CPU: " + ex.Message);
            return false;
        }
    }

    //  Regioes em coordenadas de cima para baixo viram copias por mipmap na
    //  textura de destino
    static void CopiarRegioes(Texture2D destino, Texture2D origem, int[][] regioes)
    {
        // Each mip level is patched separately, because CopyTexture of a region touches one level
        // only.
        for (int m = 0; m < destino.mipmapCount; m++)
        {
            int larg = Math.Max(1, destino.width >> m), alt = Math.Max(1, destino.height >> m);
            foreach (var r in regioes)
            {
                int x = r[0] >> m;
                // Converts a top-down y into a bottom-up y, then halves it per level; shorts at
                // 1024 have y 773 and height 244, giving 7 at level 0 and 3 at level 1.
                int yDeBaixo = (destino.height - r[1] - r[3]) >> m;
                // Widths and heights are at least 1 and are cut at the level's edge, so small
                // levels copy a thin strip or are skipped.
                int cw = Math.Min(Math.Max(1, r[2] >> m), larg - x);
                int ch = Math.Min(Math.Max(1, r[3] >> m), alt - yDeBaixo);
                if (cw <= 0 || ch <= 0) continue;
                Graphics.CopyTexture(origem, 0, m, x, yDeBaixo, cw, ch, destino, 0, m, x, yDeBaixo);
            }
        }
    }

    // A cor da camisa do kit, medida numa area do peito: os pixels sao
    //  agrupados em familias de cor e a maior familia da a leitura
    internal static Color CorDaCamisa(Kit kit)
    {
        // A neutral grey is returned when there is no kit, and also kept when measuring fails.
        if (kit == null) return new Color(0.30f, 0.30f, 0.30f);
        if (cores.TryGetValue(kit.Relativo, out var ja)) return ja;
        var cor = new Color(0.30f, 0.30f, 0.30f);
        // Mesma regiao em qualquer resolucao da imagem
        try
        {
            var t = Carregar(kit.Caminho);
            if (t != null)
            {
                float k = t.width / 1024f;
                // At 1024 the sample covers x 354..673 and rows 34..323 counted from the bottom,
                // which is top-down 700..989; k keeps the same place at other widths.
                int x0 = (int)(354 * k), y0 = t.height - (int)(990 * k);
                int lw = (int)(320 * k), lh = (int)(290 * k);
                var fatia = t.GetPixels(x0, y0, lw, lh);
                // familias pela quantizacao em 8 tons por canal
                var familias = new Dictionary<int, (float, float, float, int)>();
                foreach (var p in fatia)
                {
                    // Each channel becomes 0..7 and fills three bits, giving 512 families; pure
                    // red (1, 0, 0) goes to family 7 << 6 = 448.
                    int f = ((int)(p.r * 7.99f) << 6) | ((int)(p.g * 7.99f) << 3) | (int)(p.b * 7.99f);
                    familias.TryGetValue(f, out var acc);
                    // Sums are kept alongside the count, so the result is the average real colour
                    // of the largest family, not its quantized centre.
                    familias[f] = (acc.Item1 + p.r, acc.Item2 + p.g, acc.Item3 + p.b, acc.Item4 + 1);
                }
                var top = familias.Values.OrderByDescending(v => v.Item4).First();
                cor = new Color(top.Item1 / top.Item4, top.Item2 / top.Item4, top.Item3 / top.Item4);
            }
        }
        catch (Exception ex) { Plugin.Escrever("nao consegui medir a cor da camisa: " + ex.Message); }
        // Failures are cached too, so a kit whose reading failed stays grey until Liberar clears
        // the colours.
        cores[kit.Relativo] = cor;
        return cor;
    }

    // O tipo do kit escolhido para a camisa (ou o do goleiro)
    internal static string TipoEscolhido(long clube, bool goleiro)
    {
        var e = Selecao.De(clube);
        var k = goleiro ? e.Goleiro : e.Camisa;
        return k?.Tipo;
    }

    /// <summary>
    /// Returns true when a dark number would stand out more than a light one; tem reports whether a
    /// kit is chosen at all.
    /// </summary>
    internal static bool NumeroEscuro(long clube, bool goleiro, out bool tem)
    {
        var e = Selecao.De(clube);
        var kit = goleiro ? e.Goleiro : e.Camisa;
        tem = kit != null;
        if (!tem) return false;
        var c = CorDaCamisa(kit);
        // luminancia relativa, pela formula de contraste da web
        float l(float v) => v <= 0.03928f ? v / 12.92f : Mathf.Pow((v + 0.055f) / 1.055f, 2.4f);
        float lum = 0.2126f * l(c.r) + 0.7152f * l(c.g) + 0.0722f * l(c.b);
        // Contrast against black is compared with contrast against white; a white shirt (lum 1)
        // gives 21 against 1, so true, and a black one gives 1 against 21, so false.
        return (lum + 0.05f) / 0.05f > 1.05f / (lum + 0.05f);
    }

    // Cola a 'origem' na 'destino' nas regioes dadas (de cima para baixo)
    static void Colar(Texture2D destino, Texture2D origem, int[][] regioes)
    {
        // so cola quando a resolucao das duas e igual
        if (origem.width != destino.width || origem.height != destino.height) return;
        int altura = destino.height;
        foreach (var r in regioes)
        {
            // The same top-down to bottom-up conversion as CopiarRegioes, used on the CPU at level
            // 0.
            int yTex = altura - r[1] - r[3];
            destino.SetPixels(r[0], yTex, r[2], r[3],
                origem.GetPixels(r[0], yTex, r[2], r[3]));
        }
    }

    // ---- carregamento e descarte -----------------------------------------
    //  jogo://<clube>/<tipo> aponta para a copia de um kit do jogo; tipo
    //  terminado em 'gk' e o do goleiro
    static Texture2D CopiaLicenciadaDe(string caminho)
    {
        try
        {
            var p = caminho.Substring("jogo://".Length).Split('/');
            if (p.Length < 2 || !long.TryParse(p[0], out long clube)) return null;
            bool gk = p[1].EndsWith("gk");
            return Partida.CopiaLicenciada(clube, gk ? p[1].Substring(0, p[1].Length - 2) : p[1], gk);
        }
        catch { return null; }
    }
    /// <summary>
    /// Returns a cached texture when one exists; a failed load is never cached, so it is tried
    /// again on the next call.
    /// </summary>
    internal static Texture2D Carregar(string caminho)
    {
        if (carregadas.TryGetValue(caminho, out var ja) && ja != null) return ja;

        if (caminho.StartsWith("jogo://", StringComparison.Ordinal))
        {
            // A generated kit stands in when the licensed copy cannot be made; either way the
            // result is cached.
            var doJogo = CopiaLicenciadaDe(caminho) ?? Padroes.Gerar(caminho);
            if (doJogo != null) carregadas[caminho] = doJogo;
            return doJogo;
        }

        // Removing the path from the queue stops Bombear from starting a read whose result this
        // call no longer needs.
        naFila.Remove(caminho);
        // A read already started is waited for here, because Result blocks the calling thread
        // until the task ends.
        if (lendo.TryGetValue(caminho, out var leitura))
        {
            // a leitura em segundo plano ja saiu ou termina aqui
            lendo.Remove(caminho);
            Png.Imagem img = null;
            // A read that throws counts as a failure, and the synchronous path below takes over.
            try { img = leitura.Result; } catch { }
            var tex = img != null
                ? Png.Textura(img, "FMKitSwitcher " + Path.GetFileName(caminho), linear: false)
                : null;
            if (tex != null) { carregadas[caminho] = tex; return tex; }
        }
        // leitura falhou ou nao houve: le o arquivo aqui mesmo
        if (!File.Exists(caminho)) { Plugin.Escrever("arquivo nao existe: " + caminho); return null; }
        var bytes = File.ReadAllBytes(caminho);
        var doArquivo = new Texture2D(2, 2, TextureFormat.RGBA32, true) { name = "FMKitSwitcher " + Path.GetFileName(caminho) };
        // LoadImage resizes the 2x2 placeholder to the file's real size; on failure the
        // placeholder is destroyed so it is not left behind.
        if (!ImageConversion.LoadImage(doArquivo, bytes))
        {
            UnityEngine.Object.Destroy(doArquivo);
            Plugin.Escrever("nao consegui ler " + caminho);
            return null;
        }
        carregadas[caminho] = doArquivo;
        return doArquivo;
    }

    //  Poe o arquivo na fila de leitura em segundo plano
    internal static void Antecipar(string caminho)
    {
        if (string.IsNullOrEmpty(caminho) || caminho.StartsWith("jogo://", StringComparison.Ordinal)) return;
        // Paths that are already loaded, in flight or queued are not queued twice, but the queue
        // still gets a pump.
        if ((carregadas.TryGetValue(caminho, out var ja) && ja != null)
            || lendo.ContainsKey(caminho) || naFila.Contains(caminho)) { Bombear(); return; }
        naFila.Add(caminho);
        Bombear();
    }

    /// <summary>
    /// Must be called on each Antecipar, because finished reads do not start the next ones by
    /// themselves.
    /// </summary>
    static void Bombear()
    {
        // tira da fila enquanto houver vaga entre as leituras no ar
        while (naFila.Count > 0 && EmLeitura() < LeiturasJuntas)
        {
            var caminho = naFila[0];
            naFila.RemoveAt(0);
            // Finished tasks stay in lendo until Carregar takes them, so a decoded image waits
            // there for the calling thread.
            lendo[caminho] = Task.Run(() =>
            {
                try { return File.Exists(caminho) ? Png.Ler(File.ReadAllBytes(caminho), false, true) : null; }
                catch { return null; }
            });
        }
    }

    internal static bool Pronta(string caminho)
    {
        if (caminho.StartsWith("jogo://", StringComparison.Ordinal)) return true;
        if (carregadas.TryGetValue(caminho, out var ja) && ja != null) return true;
        // A path that is only queued, or not known at all, is not ready.
        return lendo.TryGetValue(caminho, out var t) && t.IsCompleted;
    }

    static int EmLeitura()
    {
        int n = 0;
        // Only unfinished tasks use up a slot; finished ones waiting for Carregar do not.
        foreach (var t in lendo.Values) if (!t.IsCompleted) n++;
        return n;
    }

    //  Aquece um kit por chamada (textura e cor da camisa). Devolve true
    //  enquanto houver kit aquecido agora ou ainda sendo lido
    internal static bool AquecerProximo()
    {
        // Set when some kit still needs its read, so the caller keeps calling until everything is
        // warmed.
        bool faltou = false;
        foreach (var clube in Partida.Times())
        {
            // Club 0 is skipped, and so are clubs with no kits in any of the three lists checked.
            if (clube == 0) continue;
            if (DadosKits.KitsDe(clube, false, false).Count == 0
                && DadosKits.KitsDe(clube, true, true).Count == 0
                && Catalogo.ListaPara(clube, false).Count == 0) continue;
            Partida.Preparar(clube);
            foreach (var gk in new[] { false, true })
                foreach (var kit in Catalogo.ListaPara(clube, gk))
                {
                    if (aquecidos.Contains(kit.Caminho)) continue;
                    // Kits not yet read are only queued, so this call never waits on disk for
                    // them.
                    if (!Pronta(kit.Caminho))
                    {
                        Antecipar(kit.Caminho);
                        faltou = true;
                    }
                    else
                    {
                        aquecidos.Add(kit.Caminho);
                        var sw = Stopwatch.StartNew();
                        Carregar(kit.Caminho);
                        CorDaCamisa(kit);
                        if (sw.ElapsedMilliseconds > 15)
                            Plugin.Escrever($"aquecimento: {kit.Relativo} em {sw.ElapsedMilliseconds} ms");
                        // Returns after a single kit so the load and colour measurement are spread
                        // over many calls.
                        return true;
                    }
                }
        }
        return faltou;
    }

    //  Descarta as texturas e leituras dos caminhos com este prefixo, para
    //  que sejam lidas de novo
    internal static void Recarregar(string prefixo)
    {
        // Prefixes are matched case-insensitively here, unlike Esquecer; the matching warm marks
        // are dropped too so those kits are warmed again.
        //  As misturas com uma parte desta pasta (a chave traz o Relativo de cada parte) ou feitas
        //  sobre uma textura dela saem junto, e as cores medidas dos kits dela tambem
        var rel = Path.GetRelativePath(Catalogo.Raiz, prefixo);
        foreach (var c in cores.Keys.Where(c => c.StartsWith(rel, StringComparison.OrdinalIgnoreCase)).ToList()) cores.Remove(c);
        var daPasta = carregadas.Keys.Where(k => k.StartsWith(prefixo, StringComparison.OrdinalIgnoreCase)).ToList();
        foreach (var k in daPasta.Union(MisturasSobre(daPasta)).Union(carregadas.Keys.Where(k => k.Contains("|" + rel, StringComparison.OrdinalIgnoreCase))).ToList())
        {
            if (carregadas[k] != null) UnityEngine.Object.Destroy(carregadas[k]);
            carregadas.Remove(k);
            aquecidos.Remove(k);
        }
        // Reads in flight are not stopped; they are only forgotten, so their results are never
        // used.
        foreach (var k in lendo.Keys.Where(k => k.StartsWith(prefixo, StringComparison.OrdinalIgnoreCase)).ToList())
            lendo.Remove(k);
        naFila.RemoveAll(k => k.StartsWith(prefixo, StringComparison.OrdinalIgnoreCase));
    }

    //  As chaves das misturas feitas sobre estas texturas: a chave da mistura
    //  comeca pelo nome da base
    static List<string> MisturasSobre(List<string> chaves)
    {
        var bases = chaves.Where(k => carregadas[k] != null).Select(k => carregadas[k].name + "|").ToList();
        return carregadas.Keys.Where(k => bases.Any(b => k.StartsWith(b, StringComparison.Ordinal))).ToList();
    }

    // Descarta as texturas ja carregadas com este prefixo, para serem
    //  refeitas
    internal static void Esquecer(string prefixo)
    {
        var velhos = new List<string>();
        foreach (var k in carregadas.Keys)
            if (k.StartsWith(prefixo, StringComparison.Ordinal)) velhos.Add(k);
        // as misturas feitas sobre uma textura descartada saem com ela (a textura refeita mantem o nome)
        velhos.AddRange(MisturasSobre(velhos));
        foreach (var k in velhos)
        {
            if (carregadas[k] != null) UnityEngine.Object.Destroy(carregadas[k]);
            carregadas.Remove(k);
            aquecidos.Remove(k);
        }
        if (velhos.Count > 0)
            Plugin.Escrever($"{velhos.Count} kit(s) do jogo refeito(s) com o escudo ({prefixo})");
    }


    // Destroi todas as texturas carregadas e esquece leituras e cores
    internal static void Liberar(string motivo)
    {
        aquecidos.Clear();
        lendo.Clear();
        naFila.Clear();
        // Queues and warm marks are always cleared; the early return leaves only the textures and
        // colours, when there are no textures to destroy.
        if (carregadas.Count == 0) return;
        foreach (var t in carregadas.Values)
            if (t != null) UnityEngine.Object.Destroy(t);
        Plugin.Escrever($"{carregadas.Count} textura(s) destruida(s) ({motivo})");
        carregadas.Clear();
        cores.Clear();
    }
}
