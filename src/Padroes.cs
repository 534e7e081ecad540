using System;
using System.IO;
using System.Collections.Generic;
using System.Threading.Tasks;
using UnityEngine;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace FMKitSwitcher
{
    /// <summary>
    /// Desenha o KIT DO JOGO na tela do ESCANHAO: pega o kit que cada lado esta usando,
    /// pinta o estampado em duas cores, e mostra o escudo do clube no peito.
    /// </summary>
    internal static class Padroes
    {
        private const int N = 1024;                 // FM gera 1024x1024
        private static Dictionary<int, string> estilos;   // numero -> arquivo; null = liso
        /// <summary>
        /// Longest side of the stamped crest in pixels; the other side follows the crest's aspect
        /// ratio.
        /// </summary>
        private const int LadoEscudo = 42;
        /// <summary>
        /// Built once by Regioes and reused for every kit.
        /// </summary>
        private static byte[] regioes;              // 0 = camisa/gola/manga, 1 = calcao, 2 = meiao
        /// <summary>
        /// Centres where the crest is stamped, each pair {x, y} in top-down screen pixels.
        /// </summary>
        private static readonly int[][] Escudos = { new[] { 574, 691 }, new[] { 220, 966 } };

        /// <summary>O estilo 1 (liso) nao tem arquivo: cada parte e uma cor so.</summary>
        private static string MascaraDoEstilo(int estilo)
        {
            if (estilos == null) CarregarEstilos();
            if (estilos.TryGetValue(estilo, out string nome))
                return nome;                                   // null = liso
            // Estilo fora da tabela: style_NN sai do NUMERO.
            if (estilo != 1 && estilo >= 1 && estilo <= 58)
                return "style_" + estilo.ToString("00");
            return null;
        }

        /// <summary>
        /// O txt so diz os estilos que NAO seguem o style_NN.png: linhas "numero=arquivo",
        /// com "plain" ou "liso" para o liso.
        /// </summary>
        private static void CarregarEstilos()
        {
            // The table is created before reading, so a missing or unreadable file leaves it empty
            // and the load is never retried.
            estilos = new Dictionary<int, string>();
            try
            {
                string caminho = Path.Combine(Plugin.Pasta, "..", "patterns", "styles.txt");
                if (!File.Exists(caminho)) return;
                foreach (string linha in File.ReadAllLines(caminho))
                {
                    string[] p = linha.Split('=');
                    // Only lines with exactly one '=' and a numeric key count; a later line for
                    // the same number overwrites an earlier one.
                    if (p.Length == 2 && int.TryParse(p[0].Trim(), out int num))
                        estilos[num] = p[1].Trim() == "plain" || p[1].Trim() == "liso" ? null : p[1].Trim();
                }
            }
            catch (Exception e) { Plugin.Escrever("styles.txt: " + e.Message); }
        }

        private static readonly Dictionary<string, Color32[]> mascaras = new Dictionary<string, Color32[]>();

        /// <summary>A mascara do arquivo como vem: duas cores (G da listra, B do detalhe).</summary>
        private static Color32[] Mascara(string nome)
        {
            if (nome == null) return null;
            // Null results are cached too, so a missing or wrong-sized mask is logged once and
            // never reloaded.
            if (mascaras.TryGetValue(nome, out Color32[] cache)) return cache;
            try
            {
                // PRIMEIRO o patterns/ da pasta; senao o recurso embutido.
                byte[] bytes = null;
                string fora = Path.Combine(Plugin.Pasta, "..", "patterns", nome + ".png");
                if (File.Exists(fora))
                    bytes = File.ReadAllBytes(fora);
                else
                {
                    // FALLBACK embutido.
                    using Stream recurso = typeof(Padroes).Assembly.GetManifestResourceStream("FMKitSwitcher.patterns." + nome + ".png");
                    if (recurso != null)
                    {
                        using var ms = new MemoryStream();
                        recurso.CopyTo(ms);
                        bytes = ms.ToArray();
                    }
                }
                if (bytes == null) { Plugin.Escrever("mascara '" + nome + "' nao encontrada"); return mascaras[nome] = null; }
                var tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                // LoadImage replaces the 2x2 placeholder size with the image's own size, which is
                // checked next.
                ImageConversion.LoadImage(tex, bytes);
                if (tex.width != N || tex.height != N)
                    Plugin.Escrever($"mascara '{nome}' deveria ser {N}x{N} e e {tex.width}x{tex.height}");
                // TEM que ser exatamente 1024x1024: o indice da mascara eh pelo pixel da
                // TELA.
                Color32[] px = tex.width == N && tex.height == N ? tex.GetPixels32() : null;
                // Only the pixel array is kept; the temporary texture is destroyed once its pixels
                // are read.
                UnityEngine.Object.Destroy(tex);
                return mascaras[nome] = px;
            }
            catch (Exception e) { Plugin.Escrever("mascara '" + nome + "': " + e.Message); return mascaras[nome] = null; }
        }

        /// <summary>
        /// Parseia `jogo://{clube}/{side}` e monta a textura. side = "h" ou "a".
        /// </summary>
        internal static Texture2D Gerar(string caminho)
        {
            try
            {
                // jogo://{clube}/h|a, com sufixo gk opcional
                string[] p = caminho.Substring("jogo://".Length).Split('/');
                long clube = long.Parse(p[0]);
                bool gk = p[1].EndsWith("gk");
                string lado = gk ? p[1].Substring(0, p[1].Length - 2) : p[1];

                KitJogo kit = DadosKits.Achar(clube, lado, gk);
                if (kit == null)
                {
                    Plugin.Escrever("kit do jogo nao achado: " + caminho);
                    return null;
                }

                Color32[] mk = Mascara(MascaraDoEstilo(kit.Camisa));
                var sw = System.Diagnostics.Stopwatch.StartNew();

                var px = new Color32[N * N];
                byte[] regioes = Regioes();
                // Read only for its blue channel in Mistura; if it is missing, that check is
                // skipped.
                Color32[] marcas = Mascara("estilo_01");
                Color32[] mCalcao = Mascara(MascaraDoEstilo(kit.Calcao));
                Color32 cf = kit.CalcaoFundo, cd = kit.CalcaoDetalhe;
                Color32[] mMeiao = Mascara(MascaraDoEstilo(kit.Meiao));
                Color32 mf = kit.MeiaoFundo, md = kit.MeiaoDetalhe;

                Color32 fundo = kit.CamisaFundo, detalhe = kit.CamisaDetalhe, contorno = kit.CamisaContorno;
                // Forcing alpha to 255 keeps the whole texture opaque whatever alpha the kit
                // colours carry.
                fundo.a = detalhe.a = contorno.a = cf.a = cd.a = mf.a = md.a = 255;

                // Green weights a pixel toward the detail colour and blue toward the outline
                // colour. Weights of 5 or less give the background, and a weight of 250 or more
                // gives the pure colour, with green checked first. Anything in between is a linear
                // blend: background red 0, detail red 255 and g 128 give red 128. Shorts and socks
                // pass their detail colour as the outline, so their blue also goes to detail.
                Color32 Mistura(Color32[] mk, int i, Color32 f, Color32 d, Color32 o)
                {
                    if (mk == null) return f;
                    Color32 m = mk[i];
                    int g = m.g, b = m.b;
                    // Where estilo_01's blue exceeds 128, the outline weight is cleared and the
                    // pixel keeps only background and stripe.
                    if (b > 0 && marcas != null && marcas[i].b > 128) b = 0;   // ponta da MARCA
                    if (g <= 5 && b <= 5) return f;
                    if (g >= 250) return d;
                    if (b >= 250) return o;
                    Color32 c = new Color32((byte)(f.r + (d.r - f.r) * g / 255),
                                            (byte)(f.g + (d.g - f.g) * g / 255),
                                            (byte)(f.b + (d.b - f.b) * g / 255), 255);
                    if (b > 5) c = new Color32((byte)(c.r + (o.r - c.r) * b / 255),
                                               (byte)(c.g + (o.g - c.g) * b / 255),
                                               (byte)(c.b + (o.b - c.b) * b / 255), 255);
                    return c;
                }

                // Each row writes only its own indices and the masks are only read, so rows run in
                // parallel.
                Parallel.For(0, N, y =>
                {
                    int linha = y * N;
                    for (int x = 0; x < N; x++)
                    {
                        int i = linha + x;

                        // The region map and the masks share the same bottom-up, row-major layout,
                        // so one index serves all of them.
                        byte r = regioes[i];
                        px[i] = r == 2 ? Mistura(mMeiao, i, mf, md, md)                // meiao
                              : r == 1 ? Mistura(mCalcao, i, cf, cd, cd)               // calcao
                              :          Mistura(mk,      i, fundo, detalhe, contorno); // camisa/gola/manga
                    }
                });

                Texture2D escudo = EscudoTela.De(clube);            // o que o FM esta usando AGORA
                string origem = escudo != null ? "tela" : "nenhum";
                // Without an on-screen crest, the club's crest file is tried; origem records which
                // source was used, for the log.
                if (escudo == null)
                {
                    string arq = Catalogo.CaminhoEscudo(clube);
                    if (arq != null && (escudo = Memoria.Carregar(arq)) != null) origem = "arquivo";
                }
                if (escudo != null)
                    foreach (int[] e in Escudos)
                        Carimbar(px, escudo, e[0], e[1]);

                // Created with mipmaps; Apply(true) uploads the pixels and rebuilds the mipmaps.
                var tex = new Texture2D(N, N, TextureFormat.RGBA32, true);
                tex.name = "FMKitSwitcher jogo " + p[0] + " " + p[1];
                tex.SetPixels32(px);
                tex.Apply(true);
                Plugin.Escrever($"kit do jogo gerado em {sw.ElapsedMilliseconds} ms: clube={clube} {p[1]} camisa={kit.Camisa} calcao={kit.Calcao} meiao={kit.Meiao} mascara={MascaraDoEstilo(kit.Camisa) ?? "liso"} escudo={origem}");
                return tex;
            }
            catch (Exception e) { Plugin.Escrever("ERRO ao gerar o kit do jogo: " + e); return null; }
        }

        /// <summary>Cola o escudo centrado em (cx, cy), que eh em pixels da TELA.</summary>
        private static void Carimbar(Color32[] px, Texture2D escudo, int cx, int cy)
        {
            // A wide 200x100 crest gives aspect 2, so w is 42 and h is 21; a tall 100x200 crest
            // gives w 21 and h 42.
            float aspecto = (float)escudo.width / escudo.height;
            int w = aspecto >= 1f ? LadoEscudo : Mathf.RoundToInt(LadoEscudo * aspecto);
            int h = aspecto >= 1f ? Mathf.RoundToInt(LadoEscudo / aspecto) : LadoEscudo;
            for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
            {
                int tx = cx - w / 2 + x, ty = cy - h / 2 + y;
                // Pixels outside the texture are dropped, so a centre near an edge crops the
                // crest.
                if (tx < 0 || tx >= N || ty < 0 || ty >= N) continue;
                // Samples at cell centres, with v flipped so that y 0 reads the crest's top row.
                Color c = escudo.GetPixelBilinear((x + 0.5f) / w, 1f - (y + 0.5f) / h);
                // Nearly transparent crest pixels leave the kit colour untouched.
                if (c.a <= 0.01f) continue;
                // Turns the top-down row into the bottom-up row that the pixel array uses.
                int linha = (N - 1) - ty;   // Unity le de baixo e a textura eh vertical invertida
                Color fundo = px[linha * N + tx];
                // The crest colour is blended over the kit by its alpha; the kit pixel is opaque,
                // so the result stays opaque.
                px[linha * N + tx] = (Color32)Color.Lerp(fundo, new Color(c.r, c.g, c.b, 1f), c.a);
            }
        }

        /// <summary>
        /// As REGIOES da textura 1024x1024: 0 = camisa/gola/manga, 1 = calcao, 2 = meiao.
        /// O que NAO eh calcao nem meiao eh camisa, gola ou manga.
        /// </summary>
        private static byte[] Regioes()
        {
            // The map depends only on Memoria's region lists, so it is built once per process.
            if (regioes != null) return regioes;
            var m = new byte[N * N];
            for (int ty = 0; ty < N; ty++)
            for (int tx = 0; tx < N; tx++)
            {
                int iy = (N - 1) - ty;    // tela vertical invertida
                // Shorts are tested before socks, so a pixel inside both counts as shorts.
                m[ty * N + tx] = (byte)(Dentro(Memoria.RegiaoCalcao, tx, iy) ? 1 : Dentro(Memoria.RegiaoMeiao, tx, iy) ? 2 : 0);
            }
            return regioes = m;
        }

        /// <summary>
        /// Each rectangle is {x, y, width, height} in top-down screen pixels and half-open: {100,
        /// 200, 50, 30} covers x 100 to 149 and y 200 to 229. An empty list gives false, which
        /// makes the pixel shirt.
        /// </summary>
        private static bool Dentro(int[][] regioes, int x, int iy)
        {
            foreach (int[] r in regioes)
                if (x >= r[0] && x < r[0] + r[2] && iy >= r[1] && iy < r[1] + r[3]) return true;
            return false;
        }
    }
}
