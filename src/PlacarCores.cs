/*
 * Recolours club-coloured match UI to the chosen kits; Atualizar drives it once per call while a
 * match is active. It re-aligns text copies every call, scans every UIDocument tree on an adaptive
 * 0.4–1.5 s timer so Descer can register bars, header chips, loose pieces, kit-bound style
 * setters, charts and tactics shirts, repaints bars every 30 ms, and every 0.2 s rebuilds the
 * Retrato snapshot and paints the rest. A game colour gets a side and a role by matching it within
 * 0.03 summed RGB distance to that club's game kit colours. NaFonte, CamisaNaFonte and
 * GraficoNaFonte rewrite colours at their source from that snapshot.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using FM.UI;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using SI.Bindable;
using SI.Core;
using UnityEngine;
using UnityEngine.UIElements;
using Image = UnityEngine.UIElements.Image;
using Label = UnityEngine.UIElements.Label;
using Object = UnityEngine.Object;

namespace FMKitSwitcher
{
    // O tom do placar, das faixas de time na tela, dos quadradinhos menores que eles e das
    // letrinhas de ataque/meio/defesa: todos desenhados de saida na cor da casa e da fora,
    // e o jogo nunca mais mexe neles. A varredura procura pelo nome (ScoreBug, TeamBar,
    // SideAway/SideHome, ClubHomeTeamText e afins), joga uma copia do texto por cima (o dono
    // re-renderiza o original sozinho) e so retinge depois, quando o texto, a cor do jogo e
    // a de substituicao ja estao escritos; o normal volta cru se algo disso mudar.
    internal static class PlacarCores
    {
        /// <summary>
        /// Name given to the overlay Image that PintarCamisa inserts as the first child of a
        /// tactics shirt's kit image.
        /// </summary>
        private const string NomeIcone = "FMKitSwitcherCamisa";
        /// <summary>
        /// Name of every Label copy made by Sobrepor. The tree walks (Descer, Procurar, Repintar,
        /// Colorir, TextosEscopo, TextosSobre) return at an element with this name, so a copy is
        /// never registered, recoloured or copied again.
        /// </summary>
        private const string NomeCopia = "FMKitSwitcherTxt";

        // ----- estado ---------------------------------------------------------------
        private static int soltasLogs;
        private static int camisasLogs;
        /// <summary>
        /// Set once VerEscalacao has dumped a pitch tree, so that dump happens at most once per
        /// match; LimparCampo clears it.
        /// </summary>
        private static bool escalacaoVista;
        /// <summary>
        /// EstadoCamisas throttle: the next allowed dump time (4 s apart) and how many dumps were
        /// made, capped at 8 until LimparCampo resets the count.
        /// </summary>
        private static float proxEstadoCamisas;
        private static int estadosCamisas;
        /// <summary>
        /// Earliest unscaled times for the next tree scan and the next bar repaint; a failure
        /// pushes either one 30 s ahead.
        /// </summary>
        private static float proxVarredura;
        private static float proxAplicacao;
        private static int varreduraLogs;
        /// <summary>
        /// The game's own opaque colour of the home and away team bar, taken before the first
        /// repaint (Aplicar) or from a header TeamBar chip (Procurar). PintarLivre and
        /// DistClubeLado use them to recognise a club colour on screen after it has been replaced;
        /// null until seen, emptied when the match ends.
        /// </summary>
        private static Color? origCasa;
        private static Color? origFora;
        private static int textosLogados;
        private static int barraLogs;
        /// <summary>
        /// Next run of the 0.2 s group (snapshot, headers, style setters, loose pieces, shirts);
        /// Atualizar pulls it to the current time after each scan unless an error pushed it more
        /// than 1 s away.
        /// </summary>
        private static float proxCabecalho;
        private static int chipLogs;
        private static int estilosLogs;
        private static int pinturaLogs;
        /// <summary>
        /// One-shot flag so a failing Ligacao read is logged only once.
        /// </summary>
        private static bool ligacaoFalhou;
        /// <summary>
        /// Kit snapshot read by the source hooks; null means NaFonte, CamisaNaFonte and
        /// GraficoNaFonte leave every colour unchanged. It is replaced by a new object on each
        /// rebuild rather than edited, and the hooks read it through a local copy, so each call
        /// sees one whole snapshot.
        /// </summary>
        private static Retrato retrato;
        /// <summary>
        /// Start time of the last scan; PedirVarredura schedules a rescan relative to it.
        /// </summary>
        private static float ultimaVarredura;
        private static int fonteLogs;
        private static int camisaFonteLogs;
        /// <summary>
        /// True only while ReaplicarCamisas re-runs an image's colour replacement; CamisaNaFonte
        /// then keeps the stored game colours instead of recording the ones it receives, and does
        /// not ask for a rescan.
        /// </summary>
        private static bool reaplicando;
        private static int numerosLogs;

        /// <summary>
        /// Loose pieces: club-coloured elements outside the scoreboard and outside any header, kit
        /// style setter, chart or shirt, plus everything under a pass map or legend; PintarSoltas
        /// repaints them every 0.2 s.
        /// </summary>
        private static readonly List<Solta> soltas = new List<Solta>();
        /// <summary>
        /// Pointers of text elements already recoloured through some piece's scope (ColorirEscopo);
        /// PintarTextoSolto skips them so one text is not driven by two pieces, and Devolver
        /// removes them again.
        /// </summary>
        private static readonly HashSet<long> doEscopo = new HashSet<long>();
        /// <summary>
        /// Goalkeeper game kits per club with the time they were read; KitsJogoGk reuses an entry
        /// for 2 s.
        /// </summary>
        private static readonly Dictionary<long, (float At, List<KitJogo> L)> cacheKitGk = new Dictionary<long, (float At, List<KitJogo> L)>();
        private static readonly HashSet<string> zonasLogadas = new HashSet<string>();
        /// <summary>
        /// Near-black used instead of pure black wherever a dark ring or text colour is chosen by
        /// contrast.
        /// </summary>
        private static readonly Color Preto = new Color(0.08f, 0.08f, 0.08f, 1f);

        /// <summary>
        /// State for one loose piece. Pintada and Fundo record what was changed (background when
        /// Fundo, text colour otherwise) so Devolver undoes exactly that; Clube, Gk and Papel keep
        /// the last identification so it can be reused while the game leaves our colour alone.
        /// </summary>
        private sealed class Solta
        {
            internal string Caminho = "";
            internal string Nome = "";
            internal VisualElement El;
            internal VisualElement Sobre;      // a camada com a cor, primeira filha de El
            /// <summary>
            /// Elements named "circle" get a ring around them after painting.
            /// </summary>
            internal bool Bolinha;
            /// <summary>
            /// -1 until Identificar assigns a club.
            /// </summary>
            internal long Clube = -1;
            internal bool Camada;              // a cor vai na camada de cima
            internal bool Pintada;
            internal bool Fundo;
            internal bool Gk;
            /// <summary>
            /// Role from PapelEm: 0 kit background (painted with the primary), 1 kit text colour
            /// (painted with the font colour), 2 kit detail (painted with the secondary).
            /// </summary>
            internal int Papel;
            /// <summary>
            /// The colour we last wrote; a resolved colour within 0.004 of it means the game has
            /// not repainted the piece.
            /// </summary>
            internal Color Posta;
            internal Color CorCamada;
            /// <summary>
            /// How many times the game replaced our inline background; at the third the piece
            /// switches to Camada and is painted through an overlay instead.
            /// </summary>
            internal int Brigas;
            internal float FadeAte;            // enquanto o fade roda o da peça não é briga
            internal bool Logada;
            internal bool Zona;
            /// <summary>
            /// Texts coloured through this piece's scope; Devolver restores them and removes them
            /// from doEscopo.
            /// </summary>
            internal readonly List<VisualElement> Textos = new List<VisualElement>();
        }

        /// <summary>
        /// State for one tactics shirt: the game's drawing captured for restoring, our overlay
        /// Image, and what the kit bindings reported about its club.
        /// </summary>
        private sealed class Camisa
        {
            internal FMTacticsShirt El;
            internal Image Img;
            internal Image Sobre;
            /// <summary>
            /// Binding key "FMKitSwitcher.T{n}" under which LigarCamisa publishes this shirt's kit
            /// data; null until the first bind.
            /// </summary>
            internal string No;
            /// <summary>
            /// The game's drawing and tint at capture time; Restaurar puts back the first non-null
            /// of vector, sprite and texture, then the tint.
            /// </summary>
            internal Texture OrigImagem;
            internal Sprite OrigSprite;
            internal VectorImage OrigVetor;
            internal Color TintOriginal;
            /// <summary>
            /// Capturada: the game drawing was recorded, so PintarCamisa may go on. Aplicada: our
            /// overlay is in place and the game drawing is emptied or hidden.
            /// </summary>
            internal bool Capturada;
            internal bool Aplicada;
            internal bool Gk;
            /// <summary>
            /// Tint-only mode: the game's vector stays on the image with a fully transparent tint
            /// under our overlay, used when the image collapses once its drawing is removed.
            /// </summary>
            internal bool SoTint;
            /// <summary>
            /// Shirt background colour parsed from the BackgroundColour binding; used to identify
            /// the club when no id arrived.
            /// </summary>
            internal Color? CorDado;
            /// <summary>
            /// When the bindings were last set; the fallback "only one team has a choice" waits 1 s
            /// after it so bound values can arrive first.
            /// </summary>
            internal float LigadaEm;
            internal VisualElement Numero;
            internal string Caminho = "";
            /// <summary>
            /// Relativo of the kit now shown; an equal key means nothing needs rebuilding.
            /// </summary>
            internal string Chave = "";
            internal string Modo = "";
            internal long Clube = -1;
            /// <summary>
            /// Club id parsed from the UniqueId binding, -1 until one arrives.
            /// </summary>
            internal long ClubeDado = -1;
        }

        /// <summary>
        /// Tactics shirts found by the scan; PintarCamisas prunes detached ones on each pass.
        /// </summary>
        private static readonly List<Camisa> camisas = new List<Camisa>();
        private static readonly HashSet<string> camisaLogs = new HashSet<string>();
        /// <summary>
        /// Built shirt icons by kit texture path, shared by all shirts with that kit and destroyed
        /// in LimparCampo.
        /// </summary>
        private static readonly Dictionary<string, Texture2D> icones = new Dictionary<string, Texture2D>();
        private static int camisaSeq;
        /// <summary>
        /// Keeps a managed reference to each callback delegate handed to ChamadaNativa.Bind while
        /// its shirts live; LimparCampo empties it with them.
        /// </summary>
        private static readonly List<Il2CppSystem.Object> vivosCamisa = new List<Il2CppSystem.Object>();
        // O contorno da camisinha, em fração do quadro (y de cima para baixo).
        private static readonly Vector2[] Silhueta =
        {
            new Vector2(0.33f, 0.06f), new Vector2(0.42f, 0.06f), new Vector2(0.5f, 0.13f), new Vector2(0.58f, 0.06f), new Vector2(0.67f, 0.06f),
            new Vector2(0.96f, 0.27f), new Vector2(0.86f, 0.47f), new Vector2(0.76f, 0.39f),
            new Vector2(0.76f, 0.94f), new Vector2(0.24f, 0.94f), new Vector2(0.24f, 0.39f),
            new Vector2(0.14f, 0.47f), new Vector2(0.04f, 0.27f),
        };

        // ----- a faixa do jogo: quadradinhos (ScoreBug) ou fundo em cada lado (HUD) ---
        private static readonly List<Faixa> faixas = new List<Faixa>();
        private static readonly HashSet<string> vistos = new HashSet<string>();   // elementos com cor de clube fora do placar, logados 1x
        private static readonly HashSet<string> arvores = new HashSet<string>();  // a árvore de cada faixa livre, logada 1x
        /// <summary>
        /// Limpar strips every tag with it, so the copy Label, which has rich text turned off,
        /// shows only the visible characters.
        /// </summary>
        private static readonly Regex marcas = new Regex(@"<[^>]*>", RegexOptions.Compiled); // <bl><ai>LAL</i></bl>, <cc>...

        /// <summary>
        /// A bar: either fixed to a side (a TeamBar with a home or away team text) and painted
        /// inline, or free (commentary bar, lineup background) and painted through an overlay whose
        /// side is decided from its colour on each pass.
        /// </summary>
        private sealed class Faixa
        {
            /// <summary>
            /// Log label; a label starting with "escalacao" marks a lineup bar whose parent's texts
            /// are coloured too (EhEscalacao).
            /// </summary>
            internal string Rotulo = "";
            internal VisualElement Barra;
            internal VisualElement Texto;
            internal VisualElement Sobre;
            internal bool Casa;
            internal bool Livre;
            internal bool Pintada;
            /// <summary>
            /// Used by fixed bars only: Aplicar records the game's colour once, when the bar is
            /// opaque (alpha at least 0.9) and not yet painted, and only then may Pintar run on it.
            /// </summary>
            internal bool TemOriginal;   // a barra veio opaca: tem uma cor original
            internal Color Original;
            /// <summary>
            /// Last log line written for this bar, so repeats are skipped.
            /// </summary>
            internal string Ultimo = "";
            internal float PintadaEm;    // quando a faixa foi pintada: o texto dela é conferido adiante
            /// <summary>
            /// ConferirTexto logs once per bar.
            /// </summary>
            internal bool TextoLogado;
            internal float SemCorDesde = -1f; // desde quando a faixa está sem cor de clube
        }

        /// <summary>
        /// One hidden original text and the Label copy drawn over it, stored in pares under the
        /// original's pointer.
        /// </summary>
        private sealed class Par
        {
            internal VisualElement Orig;
            internal TextElement Texto;
            internal Label Copia;
            internal Color Cor;     // cor vestida
            internal Color CorOriginal; // a cor do jogo, restaurada ao tirar a cópia
            /// <summary>
            /// Last layout of the original copied onto the copy; TemCaixa stays false until a valid
            /// layout has been seen.
            /// </summary>
            internal Rect Caixa;
            internal bool TemCaixa; // a caixa já veio do layout deste par
            internal Color? CorSI;  // a cor posta no SIText
            /// <summary>
            /// Tag-stripped text last written into the copy, so the copy is only rewritten when the
            /// text changes.
            /// </summary>
            internal string Conteudo = "";
        }
        /// <summary>
        /// Copies by original pointer; an entry whose original lost its panel is dropped by
        /// SincronizarTextos.
        /// </summary>
        private static readonly Dictionary<long, Par> pares = new Dictionary<long, Par>();

        /// <summary>
        /// A header element with a fixed club and a role index into NomesPapel (0 shirt, 1 detail,
        /// 2 shorts, 3 socks), repainted by AplicarChips.
        /// </summary>
        private sealed class Chip
        {
            internal VisualElement El;
            internal long Clube;
            internal int Papel;
        }

        /// <summary>
        /// A style setter whose colour bindings mention a kit, or a momentum or xG chart;
        /// PintarEstilos repaints its subtree and, for charts, the team colours.
        /// </summary>
        private sealed class Estilo
        {
            internal VisualElement El;
            internal SIStyleSetter S;
            internal FMMatchMomentumChart Impeto;
            internal FMXGMatchStoryChart Xg;
            internal bool Logado;
            internal string Primaria = "";
            internal string Secundaria = "";
            internal string Caminho = "";
            /// <summary>
            /// Side hinted by the binding paths: 0 when only "hometeam" appears, 1 when only
            /// "awayteam" does, -1 otherwise.
            /// </summary>
            internal int Dica = -1;
        }

        /// <summary>
        /// Colours measured from a kit texture by Dominantes.
        /// </summary>
        private sealed class Medida
        {
            internal bool Ok;
            /// <summary>
            /// P main cluster, S second cluster, R the second's sample count over the main's (left
            /// at 0 when the second came from the wider fallback area), Camisa up to four
            /// whole-shirt clusters with their share of samples.
            /// </summary>
            internal Color P;
            internal Color S;
            internal float R;
            internal List<(Color Cor, float Fracao)> Camisa = new List<(Color Cor, float Fracao)>();
        }

        /// <summary>
        /// Worn colours of one side: primary, secondary and the text colour chosen by Fonte.
        /// </summary>
        private sealed class Vest
        {
            internal Color P;
            internal Color S;
            internal Color F;
        }

        /// <summary>
        /// Everything the source hooks need about both clubs. L* hold the worn outfield colours,
        /// Sel* the same only when the player chose a shirt, Gk* the chosen goalkeeper colours; K*
        /// and G* are the game's outfield and goalkeeper kits. Assinatura sums it up so a change is
        /// found by one string comparison.
        /// </summary>
        private sealed class Retrato
        {
            internal Vest LC;
            internal Vest LF;
            internal Vest SelC;
            internal Vest SelF;
            internal Vest GkC;
            internal Vest GkF;
            internal long Casa = -1;
            internal long Fora = -1;
            internal List<KitJogo> KC = new List<KitJogo>();
            internal List<KitJogo> KF = new List<KitJogo>();
            internal List<KitJogo> GC = new List<KitJogo>();
            internal List<KitJogo> GF = new List<KitJogo>();
            internal string Assinatura = "";
        }

        /// <summary>
        /// One image seen by CamisaNaFonte: the three colours the game asked to replace, the hex of
        /// the mapping last applied (empty when none), and the text colour for its number and name.
        /// </summary>
        private sealed class Vista
        {
            internal SI.UI.Image Img;
            internal Color32 R;
            internal Color32 G;
            internal Color32 B;
            internal Color? Fonte;
            internal List<VisualElement> Textos;
            internal bool Pintados;
            internal string Aplicada = "";
        }

        /// <summary>
        /// Texture measures by kit path; only successful ones are stored, so a texture that failed
        /// to load or measure is tried again.
        /// </summary>
        private static readonly Dictionary<string, Medida> cachePng = new Dictionary<string, Medida>();
        /// <summary>
        /// Last fixed-bar log line, shared by all fixed bars.
        /// </summary>
        private static string ultimoLog = "";
        /// <summary>
        /// Per club, up to six distinct colours (0.06 apart) seen on free bars, with how many
        /// passes each was seen; EhAlternada and DistClubeLado read it.
        /// </summary>
        private static readonly Dictionary<long, List<(Color Cor, int Vezes)>> histBarra = new Dictionary<long, List<(Color Cor, int Vezes)>>();
        private static readonly List<VisualElement> cabecalhos = new List<VisualElement>();
        private static readonly List<Chip> chips = new List<Chip>();
        /// <summary>
        /// Pointers Procurar has accepted as chips; a rejected element is removed again so a later
        /// pass can look at it when its colour changes.
        /// </summary>
        private static readonly HashSet<long> chipsVistos = new HashSet<long>();
        /// <summary>
        /// Headers and ScoreBugs whose tree was dumped: at most 8 headers and 12 entries in all.
        /// </summary>
        private static readonly HashSet<long> cabDumps = new HashSet<long>();
        private static readonly string[] NomesPapel = { "camisa", "detalhe", "calcao", "meiao" };
        /// <summary>
        /// Dominant shorts or socks colour by kit path plus "|c" or "|m"; a loaded texture with no
        /// measurable colour is stored as null and not measured again.
        /// </summary>
        private static readonly Dictionary<string, Color?> cacheRegiao = new Dictionary<string, Color?>();
        private static readonly HashSet<long> siglasLogadas = new HashSet<long>();
        private static readonly List<Estilo> estilos = new List<Estilo>();
        /// <summary>
        /// Outfield game kits per club, reused for 2 s, with the club's current kit type first.
        /// </summary>
        private static readonly Dictionary<long, (float At, List<KitJogo> L)> cacheKitJogo = new Dictionary<long, (float At, List<KitJogo> L)>();
        /// <summary>
        /// Last background and text colour Repintar wrote per element pointer; an element still
        /// showing that colour is skipped, one the game changed is judged again.
        /// </summary>
        private static readonly Dictionary<long, Color> pintadosFundo = new Dictionary<long, Color>();
        private static readonly Dictionary<long, Color> pintadosTexto = new Dictionary<long, Color>();
        /// <summary>
        /// Texts coloured by Colorir (bars and chips); Repintar leaves them alone so the two
        /// painters do not alternate on one text.
        /// </summary>
        private static readonly HashSet<long> donosTexto = new HashSet<long>();
        private static readonly HashSet<string> nominaisLogados = new HashSet<string>();
        /// <summary>
        /// Three rectangles (x, y, width, height on a 1024 grid) that Dominantes hands to
        /// Histograma for the whole-shirt clusters.
        /// </summary>
        private static readonly int[][] RegiaoCamisa = { new[] { 0, 0, 1024, 431 }, new[] { 236, 431, 553, 342 }, new[] { 352, 773, 319, 251 } };
        /// <summary>
        /// Side hint per style setter pointer for NaFonte: 0 home, 1 away, -1 unknown, -2 not bound
        /// to a kit; kept until LimparFonte.
        /// </summary>
        private static readonly Dictionary<long, int> dicas = new Dictionary<long, int>();
        private static readonly HashSet<string> fonteVistos = new HashSet<string>();
        /// <summary>
        /// Images seen by CamisaNaFonte, at most 600 tracked; detached ones are pruned when the
        /// snapshot is rebuilt.
        /// </summary>
        private static readonly Dictionary<long, Vista> camisasVistas = new Dictionary<long, Vista>();

        /// <summary>
        /// Adds a loose piece once per element pointer. A repeated registration can turn Zona on
        /// but never off; Bolinha is fixed from the name at the first registration.
        /// </summary>
        private static void RegistrarSolta(VisualElement e, string caminho, bool zona = false)
        {
            foreach (var j in soltas)
                if (j.El.Pointer == e.Pointer) { j.Zona |= zona; return; }
            var nome = e.name ?? "";
            soltas.Add(new Solta
            {
                El = e,
                Caminho = caminho,
                Nome = nome,
                Bolinha = nome == "circle",
                Zona = zona,
            });
        }

        // A zona: o mapa de passes e a legenda. Devolve true quando o elemento é uma delas.
        private static bool EZona(VisualElement e, string caminho)
        {
            // Returns true for a pass map panel or chart legend, after which Descer registers
            // every descendant as a zone piece. Its tree and up to eight of the pass map's
            // m_colours are logged once per type and child count, at most 12 times.
            string tipo = null;
            if (e.TryCast<FMPassMapPanel>() != null) tipo = "mapa de passes";
            else if (e.TryCast<SI.Bindable.Charts.DefaultLegend>() != null) tipo = "legenda";
            if (tipo == null) return false;
            if (zonasLogadas.Count < 12 && zonasLogadas.Add(tipo + "|" + e.childCount))
            {
                Plugin.Escrever($"placar: zona ({tipo}): {caminho}/{e.name} [{e.resolvedStyle.width:0}x{e.resolvedStyle.height:0}] arvore:");
                int l = 0;
                ArvoreZona(e, 0, ref l);
                try
                {
                    var cores = e.TryCast<FMPassMapPanel>()?.m_colours;
                    if (cores != null)
                    {
                        var s = new StringBuilder();
                        for (int i = 0; i < cores.Length && i < 8; i++) s.Append(' ').Append(Hex(cores[i]));
                        Plugin.Escrever($"placar: zona ({tipo}): cores do desenho:{s}");
                    }
                }
                catch { }
            }
            return true;
        }

        private static void ArvoreZona(VisualElement e, int nivel, ref int linhas)
        {
            // Depth 9 and 70 lines keep the dump bounded; it walks e.hierarchy, the element's own
            // child list.
            if (e == null || nivel > 9 || linhas > 70) return;
            var r = e.resolvedStyle;
            var tx = e.TryCast<TextElement>()?.text;
            Plugin.Escrever($"placar:   zona {new string(' ', nivel * 2)}{(string.IsNullOrEmpty(e.name) ? "-" : e.name)} [{r.width:0}x{r.height:0}] fundo={Hex(r.backgroundColor)}a{r.backgroundColor.a:0.##} " +
                            $"borda={Hex(r.borderTopColor)}/{r.borderTopWidth:0.#} tom={Hex(r.unityBackgroundImageTintColor)} cor={Hex(r.color)}{(string.IsNullOrEmpty(tx) ? "" : " texto='" + tx + "'")}");
            linhas++;
            for (int i = 0; i < e.hierarchy.childCount; i++) ArvoreZona(e.hierarchy[i], nivel + 1, ref linhas);
        }

        // Peça pequena e quase quadrada (até 64 px).
        private static bool Redonda(VisualElement e)
        {
            // Small near-square: both sides over 2 and at most 64 px, differing by at most 2 px;
            // 20×21 passes, 20×23 and 70×70 do not. Zone pieces that pass may be grey and still
            // painted, and keep their border as a ring.
            float largura = e.resolvedStyle.width, altura = e.resolvedStyle.height;
            return largura > 2f && altura > 2f && largura <= 64f && altura <= 64f && Math.Abs(largura - altura) <= 2f;
        }

        /// <summary>
        /// Prunes detached pieces, finds the home and away clubs from Catalogo.TipoPorClube (the
        /// last entry tagged "home" or "away" wins) and paints each piece. A piece that throws is
        /// logged and dropped, which is why the loop runs over a copy of the list.
        /// </summary>
        private static void PintarSoltas()
        {
            soltas.RemoveAll(x => !Viva(x.El));
            if (soltas.Count == 0) return;
            long casa = -1, fora = -1;
            foreach (var kv in Catalogo.TipoPorClube)
            {
                if (kv.Value == "home") casa = kv.Key;
                else if (kv.Value == "away") fora = kv.Key;
            }
            if (casa < 0 && fora < 0) return;

            // Clash when both sides have worn primaries within 0.3 summed RGB; (1,0,0) and
            // (0.9,0.1,0) are 0.2 apart. Away outfield circles then get a black or white ring so
            // the two sides stay apart.
            bool choque = casa >= 0 && fora >= 0 && Cores(casa, out var pc, out var lixo) && Cores(fora, out var pf, out lixo) && Dist(pc, pf) < 0.3f;
            float agora = Time.unscaledTime;
            foreach (var x in soltas.ToArray())
            {
                try { PintarSolta(x, casa, fora, choque, agora); }
                catch (Exception ex)
                {
                    if (soltasLogs++ < 60) Plugin.Escrever($"placar: ERRO na peca {x.Caminho}/{x.Nome}: {ex.Message}");
                    soltas.Remove(x);
                }
            }
        }

        /// <summary>
        /// Paints one piece's background, or hands it to PintarTextoSolto. The last identification
        /// is reused while the game keeps our colour; otherwise the game's colour is matched again,
        /// and a piece whose background the game keeps resetting moves to an overlay layer.
        /// </summary>
        private static void PintarSolta(Solta x, long casa, long fora, bool choque, float agora)
        {
            var r = x.El.resolvedStyle;
            var orig = r.backgroundColor;
            // Route: a painted piece keeps the route it took (Fundo); an unpainted one takes the
            // background route when it is at least half opaque or already layered, and is treated
            // as text otherwise.
            if (!(x.Pintada ? x.Fundo : orig.a >= 0.5f || x.Camada))
            {
                PintarTextoSolto(x, r, casa, fora);
                return;
            }

            long clube;
            bool gk;
            int papel;
            // Our colour still showing (within 0.004) or a fade still running keeps the last
            // identification; mid-fade the resolved colour is a blend and would otherwise read as
            // the game repainting. Layered pieces never take this branch, since the game's colour
            // under the layer is what identifies them.
            if (!x.Camada && x.Pintada && (Dist(orig, x.Posta) <= 0.004f || agora < x.FadeAte))
            {
                clube = x.Clube; gk = x.Gk; papel = x.Papel;
            }
            else
            {
                // The game repainted our inline background: count it. On the third time the inline
                // colour is cleared so the game's own colour shows, and from then on the piece is
                // identified from that colour and painted through Camada.
                if (!x.Camada && x.Pintada)
                {
                    x.Pintada = false;
                    if (++x.Brigas >= 3)
                    {
                        x.Camada = true;
                        x.El.style.backgroundColor = new StyleColor(StyleKeyword.Null);
                        if (soltasLogs++ < 60) Plugin.Escrever($"placar: peca {x.Caminho}/{x.Nome}: o jogo repinta o fundo; a cor do uniforme vai numa camada por cima");
                    }
                }
                // Give up, undoing earlier work, when the background is under half opaque, when a
                // zone piece is grey (chroma below 0.1) and not a small round marker, or when the
                // colour matches neither club.
                if (orig.a < 0.5f || (x.Zona && Cromo(orig) < 0.1f && !Redonda(x.El)) || !Identificar(x.El, orig, casa, fora, false, out clube, out gk, out papel))
                {
                    if (x.Pintada || x.Camada) Devolver(x);
                    return;
                }
                x.Clube = clube; x.Gk = gk; x.Papel = papel;
            }
            if (!Vestidas(clube, gk, out var primaria, out var secundaria, out var fonte))
            {
                if (x.Pintada) Devolver(x);
                return;
            }
            // Role 1 takes the text colour Fonte chose, role 0 the primary, role 2 the secondary,
            // always opaque. Texts around a role-0 piece take the font colour; around other roles,
            // the primary if it reaches 3.5:1 on the paint, else white or near-black.
            var tinta = papel == 1 ? fonte : papel == 0 ? primaria : secundaria;
            tinta.a = 1f;
            var texto = papel == 0 ? fonte : Texto(tinta, primaria);
            // Layered: the overlay fades from its previous colour when the paint changes, is set
            // outright on first paint, and is left as is otherwise. The fade callback checks the
            // overlay is still attached.
            if (x.Camada)
            {
                var sobre = Camada(x);
                var antes = x.CorCamada;
                if (x.Pintada && Dist(antes, tinta) > 0.004f)
                    Fade(x, antes, tinta, c => { if (sobre.parent != null) sobre.style.backgroundColor = new StyleColor(c); });
                else if (!x.Pintada)
                    sobre.style.backgroundColor = new StyleColor(tinta);
                x.CorCamada = tinta;
            }
            else
            {
                var el = x.El;
                // Inline: the first paint is immediate; a change fades over 0.35 s, and FadeAte is
                // set 0.45 s ahead so the blended mid-fade colours are not counted as the game
                // repainting.
                if (!x.Pintada)
                    el.style.backgroundColor = new StyleColor(tinta);
                else if (Dist(x.Posta, tinta) > 0.004f)
                {
                    Fade(x, x.Posta, tinta, c => { if (el.panel != null) el.style.backgroundColor = new StyleColor(c); });
                    x.FadeAte = agora + 0.45f;
                }
            }
            x.Posta = tinta;
            x.Pintada = true;
            x.Fundo = true;
            // Rings: a clashing away outfield circle gets a 2 px ring, white or near-black,
            // whichever contrasts more with its primary; otherwise a 1.5 px ring in the secondary
            // when it is at least 0.25 from the primary, or none, which clears the inline border.
            // A round zone piece that had a border keeps its width, in the secondary or the paint.
            if (x.Bolinha)
            {
                Color? anel = null;
                float largura = 1.5f;
                if (choque && clube == fora && !gk)
                {
                    anel = Contraste(Color.white, primaria) >= Contraste(Preto, primaria) ? Color.white : Preto;
                    largura = 2f;
                }
                else if (Dist(secundaria, primaria) >= 0.25f) anel = secundaria;
                Anel(x.Camada ? x.Sobre : x.El, anel, largura);
            }
            else if (x.Zona && Redonda(x.El) && r.borderTopWidth > 0.1f)
                Anel(x.Camada ? x.Sobre : x.El, Dist(secundaria, primaria) >= 0.25f ? secundaria : tinta, r.borderTopWidth);
            // Text colour follows the paint into the piece and, when the parent is not much
            // larger, into the parent.
            ColorirEscopo(x, texto);
            // Logged once per paint cycle; Devolver clears Logada, so painting again after a
            // restore logs again.
            if (!x.Logada)
            {
                x.Logada = true;
                if (soltasLogs++ < 60) Plugin.Escrever($"placar: peca {x.Caminho}/{x.Nome}: clube {clube}{(gk ? " goleiro" : "")} {Hex(orig)} -> {Hex(tinta)} (papel {papel}, texto {Hex(texto)}{(x.Camada ? ", camada" : "")})");
            }
        }

        /// <summary>
        /// Recolours a text whose own colour is a club colour. Only exact kit matches count
        /// (soExato), greyish colours (chroma below 0.12) are skipped before matching, and texts
        /// claimed by a piece's scope are left to that piece.
        /// </summary>
        private static void PintarTextoSolto(Solta x, IResolvedStyle r, long casa, long fora)
        {
            if (x.El.TryCast<TextElement>() == null || doEscopo.Contains(x.El.Pointer.ToInt64())) return;
            var atual = r.color;
            // The last identification is reused only while our colour is still the resolved one;
            // any other colour is matched afresh.
            bool valeAntiga = x.Pintada && Dist(atual, x.Posta) <= 0.004f;
            long clube;
            bool gk;
            int papel;
            if (valeAntiga) { clube = x.Clube; gk = x.Gk; papel = x.Papel; }
            else
            {
                if (Cromo(atual) < 0.12f || !Identificar(x.El, atual, casa, fora, true, out clube, out gk, out papel))
                {
                    if (x.Pintada) Devolver(x);
                    return;
                }
                x.Clube = clube; x.Gk = gk; x.Papel = papel;
            }
            if (!Vestidas(clube, gk, out var primaria, out var secundaria, out var fonte))
            {
                if (x.Pintada) Devolver(x);
                return;
            }
            var tinta = papel == 1 ? fonte : papel == 0 ? primaria : secundaria;
            tinta.a = 1f;
            // The copy shows the new colour; the inline colour is set on the hidden original as
            // well.
            Sobrepor(x.El, tinta);
            x.El.style.color = tinta;
            if (!x.Pintada) { if (soltasLogs++ < 60) Plugin.Escrever($"placar: texto {x.Caminho}/{x.Nome}: clube {clube}{(gk ? " goleiro" : "")} {Hex(atual)} -> {Hex(tinta)}"); }
            x.Posta = tinta;
            x.Pintada = true;
            x.Fundo = false;
        }

        // O escurecimento de 0,35s de uma cor para outra.
        private static void Fade(object dono, Color de, Color para, Action<Color> aplicar)
        {
            // The animation is registered under dono, and Devolver stops it with Pele.Parar on the
            // same piece before restoring anything.
            Pele.Animar(dono, 0.35f, t => aplicar(Color.Lerp(de, para, t)), null);
        }

        // A camada com a cor de uma peça cujo fundo o jogo repinta: primeira filha dela, do tamanho dela.
        private static VisualElement Camada(Solta x)
        {
            // A new overlay is made when none exists or the last one was detached; it is inserted
            // first so the piece's other children draw above it.
            if (x.Sobre == null || x.Sobre.parent == null)
            {
                var nova = new VisualElement { name = "FMKitSwitcherCor", pickingMode = PickingMode.Ignore };
                nova.style.position = Position.Absolute;
                x.El.Insert(0, nova);
                x.Sobre = nova;
            }
            var r = x.El.resolvedStyle;
            var st = x.Sobre.style;
            st.display = DisplayStyle.Flex;
            // Negative offsets equal to the border widths stretch the overlay over the border box,
            // and the corner radii are copied so it has the piece's shape; both are redone on
            // every call because the piece's resolved style can change.
            st.left = new StyleLength(-r.borderLeftWidth);
            st.top = new StyleLength(-r.borderTopWidth);
            st.right = new StyleLength(-r.borderRightWidth);
            st.bottom = new StyleLength(-r.borderBottomWidth);
            st.borderTopLeftRadius = new StyleLength(r.borderTopLeftRadius);
            st.borderTopRightRadius = new StyleLength(r.borderTopRightRadius);
            st.borderBottomLeftRadius = new StyleLength(r.borderBottomLeftRadius);
            st.borderBottomRightRadius = new StyleLength(r.borderBottomRightRadius);
            return x.Sobre;
        }

        /// <summary>
        /// Sets all four border sides to one colour and width; null writes StyleKeyword.Null so the
        /// stylesheet's own border applies again.
        /// </summary>
        private static void Anel(VisualElement e, Color? cor, float w)
        {
            if (e == null) return;
            var st = e.style;
            if (cor.HasValue)
            {
                var c = new StyleColor(cor.Value);
                var l = new StyleFloat(w);
                st.borderTopColor = c; st.borderRightColor = c; st.borderBottomColor = c; st.borderLeftColor = c;
                st.borderTopWidth = l; st.borderRightWidth = l; st.borderBottomWidth = l; st.borderLeftWidth = l;
            }
            else
            {
                var nada = new StyleColor(StyleKeyword.Null);
                var zero = new StyleFloat(StyleKeyword.Null);
                st.borderTopColor = nada; st.borderRightColor = nada; st.borderBottomColor = nada; st.borderLeftColor = nada;
                st.borderTopWidth = zero; st.borderRightWidth = zero; st.borderBottomWidth = zero; st.borderLeftWidth = zero;
            }
        }

        /// <summary>
        /// Chooses where text colour goes: the piece itself, or its parent when the parent is at
        /// most 2.5 times the piece in both width and height. A 20×20 piece in a 40×45 parent
        /// colours the parent's texts; in a 60×20 parent it keeps to its own (60 &gt; 50).
        /// </summary>
        private static void ColorirEscopo(Solta x, Color cor)
        {
            var escopo = x.El;
            var pai = x.El.hierarchy.parent;
            var caixa = x.El.worldBound;
            if (pai != null && caixa.width > 1f && caixa.height > 1f)
            {
                var caixaPai = pai.worldBound;
                if (caixaPai.width <= caixa.width * 2.5f && caixaPai.height <= caixa.height * 2.5f) escopo = pai;
            }
            TextosEscopo(escopo, x, cor, 0, false);
        }

        /// <summary>
        /// Under the piece every text is coloured; elsewhere in the scope only texts carrying a
        /// club-colour class. Depth stops at 6, copies and overlays are skipped, and each newly
        /// claimed text is listed on the piece for Devolver.
        /// </summary>
        private static void TextosEscopo(VisualElement e, Solta x, Color cor, int nivel, bool dentro)
        {
            if (e == null || nivel > 6 || e.name == NomeCopia || e.name == "FMKitSwitcherCor") return;
            dentro = dentro || e.Pointer == x.El.Pointer;
            if (e.TryCast<TextElement>() != null)
            {
                if (dentro || e.ClassListContains("fm-club-primary-color") || e.ClassListContains("fm-club-secondary-color") || e.ClassListContains("fm-club-tertiary-color"))
                {
                    Sobrepor(e, cor);
                    e.style.color = new StyleColor(cor);
                    if (doEscopo.Add(e.Pointer.ToInt64())) x.Textos.Add(e);
                }
            }
            for (int i = 0; i < e.hierarchy.childCount; i++) TextosEscopo(e.hierarchy[i], x, cor, nivel + 1, dentro);
        }

        /// <summary>
        /// Undoes a piece: stops its fade, hides the overlay, clears the inline background or the
        /// text copy depending on the route it took, clears rings, and releases every scoped text.
        /// Failures are swallowed so the piece's flags are reset either way.
        /// </summary>
        private static void Devolver(Solta x)
        {
            Pele.Parar(x);
            try
            {
                if (x.Sobre != null && x.Sobre.parent != null)
                    x.Sobre.style.display = DisplayStyle.None;
                // After the switch to a layer the inline background is no longer ours, so only
                // inline pieces clear it.
                if (x.Pintada && x.Fundo && !x.Camada && Viva(x.El))
                    x.El.style.backgroundColor = new StyleColor(StyleKeyword.Null);
                if (x.Pintada && !x.Fundo && Viva(x.El))
                {
                    Desfazer(x.El);
                    x.El.style.color = new StyleColor(StyleKeyword.Null);
                }
                if ((x.Bolinha || x.Zona) && Viva(x.El)) Anel(x.El, null, 0f);
                foreach (var t in x.Textos)
                {
                    doEscopo.Remove(t.Pointer.ToInt64());
                    if (Viva(t)) { Desfazer(t); t.style.color = new StyleColor(StyleKeyword.Null); }
                }
            }
            catch { }
            x.Textos.Clear();
            x.Pintada = false;
            x.Logada = false;
        }

        /// <summary>
        /// Decides which club a colour belongs to. Exact stage: within 0.03 of any colour in a
        /// club's game kits, taking side, goalkeeper flag and role from the nearer club; when both
        /// are within 0.03 and differ by under 0.004, Lado (names, then position) decides and no
        /// answer means no match. Otherwise, unless soExato or the colour is grey, a looser test
        /// applies.
        /// </summary>
        private static bool Identificar(VisualElement el, Color c, long casa, long fora, bool soExato, out long clube, out bool gk, out int papel)
        {
            clube = -1;
            gk = false;
            papel = 0;
            var noCasa = MelhorKit(c, casa);
            var noFora = MelhorKit(c, fora);
            if (Math.Min(noCasa.Dist, noFora.Dist) <= 0.03f)
            {
                int lado;
                if (noCasa.Dist <= 0.03f && noFora.Dist <= 0.03f && Math.Abs(noCasa.Dist - noFora.Dist) < 0.004f)
                {
                    lado = Lado(el);
                    if (lado < 0) return false;
                }
                else lado = noCasa.Dist <= noFora.Dist ? 0 : 1;
                var melhor = lado == 0 ? noCasa : noFora;
                clube = lado == 0 ? casa : fora;
                gk = melhor.Gk;
                papel = melhor.Papel;
                return clube >= 0;
            }
            // Loose stage: the nearer side must be within 0.3 and the other at least 0.2 farther.
            // dc 0.10 with df 0.40 gives home; dc 0.10 with df 0.25 is rejected. This stage always
            // reports outfield and role 0.
            if (soExato || Cromo(c) < 0.1f) return false;
            float dc = casa >= 0 ? DistClubeLado(c, casa, true) : 99f;
            float df = fora >= 0 ? DistClubeLado(c, fora, false) : 99f;
            float menor = Math.Min(dc, df);
            if (menor > 0.3f || Math.Max(dc, df) < menor + 0.2f) return false;
            clube = dc <= df ? casa : fora;
            return true;
        }

        /// <summary>
        /// Nearest of the club's outfield and goalkeeper game kits; outfield wins a tie, and club
        /// -1 gives the 99 sentinel.
        /// </summary>
        private static (float Dist, bool Gk, int Papel) MelhorKit(Color c, long clube)
        {
            if (clube < 0) return (99f, false, 0);
            var linha = PapelEm(c, KitsJogo(clube));
            var goleiro = PapelEm(c, KitsJogoGk(clube));
            if (linha.Dist <= goleiro.Dist) return (linha.Dist, false, linha.Papel);
            return (goleiro.Dist, true, goleiro.Papel);
        }

        /// <summary>
        /// Nearest candidate colour across the kits: text background and shirt background count as
        /// role 0, text colour as 1, shirt detail as 2. A later candidate must be closer by over
        /// 0.0001, so near ties go to the earlier kit and candidate.
        /// </summary>
        private static (float Dist, int Papel) PapelEm(Color c, List<KitJogo> kits)
        {
            float melhor = 99f;
            int papel = 0;
            foreach (var k in kits)
                foreach (var (cor, p) in new (Color32?, int)[] { (k.TextoFundo, 0), (k.CamisaFundo, 0), (k.TextoCor, 1), (k.CamisaDetalhe, 2) })
                {
                    if (!cor.HasValue) continue;
                    float d = Dist(c, cor.Value);
                    if (d < melhor - 0.0001f) { melhor = d; papel = p; }
                }
            return (melhor, papel);
        }

        private static List<KitJogo> KitsJogoGk(long clube)
        {
            float agora = Time.unscaledTime;
            // Reuse within 2 s; a failed read stores an empty list, which is also reused for 2 s.
            if (cacheKitGk.TryGetValue(clube, out var guardado) && agora - guardado.At < 2f) return guardado.L;
            List<KitJogo> lista;
            try { lista = DadosKits.KitsDe(clube, true, false).ToList(); }
            catch { lista = new List<KitJogo>(); }
            cacheKitGk[clube] = (agora, lista);
            return lista;
        }

        /// <summary>
        /// Like DistClube, but also against this side's captured bar colour and every colour seen
        /// on free bars for the club, keeping the smallest distance.
        /// </summary>
        private static float DistClubeLado(Color c, long clube, bool casa)
        {
            float d = DistClube(c, clube);
            var orig = casa ? origCasa : origFora;
            if (orig.HasValue) d = Math.Min(d, Dist(c, orig.Value));
            if (histBarra.TryGetValue(clube, out var hist))
                foreach (var h in hist) d = Math.Min(d, Dist(c, h.Cor));
            return d;
        }

        /// <summary>
        /// Worn colours for a club. Outfield goes through Cores (chosen kit, then
        /// Partida.CorVestida, then own kit); goalkeeper only when the player chose a goalkeeper
        /// kit. On failure it returns false with all three left white.
        /// </summary>
        private static bool Vestidas(long clube, bool gk, out Color p, out Color s, out Color fonte)
        {
            p = s = fonte = Color.white;
            if (clube < 0) return false;
            if (!gk)
            {
                if (!Cores(clube, out p, out s)) return false;
                fonte = Fonte(clube, p, s, false);
                return true;
            }
            Escolha escolha = Selecao.Tem(clube) ? Selecao.De(clube) : null;
            if (escolha?.Goleiro == null || !DoKit(clube, escolha.Goleiro, out p, out s)) return false;
            fonte = Fonte(clube, p, s, true);
            return true;
        }

        // ----- as camisinhas da tática ---------------------------------------------
        private static bool RegistrarCamisa(VisualElement e, string caminho)
        {
            // Registers a tactics shirt once per element pointer; returns true for any tactics
            // shirt, registered now or before.
            var camisa = e.TryCast<FMTacticsShirt>();
            if (camisa == null) return false;
            foreach (var c in camisas)
                if (c.El.Pointer == e.Pointer) return true;
            camisas.Add(new Camisa { El = camisa, Caminho = caminho });
            // Only the first shirt ever registered is dumped.
            if (camisaLogs.Add("diag")) DiagCamisa(camisa, caminho);
            return true;
        }

        private static void DiagCamisa(FMTacticsShirt camisa, string caminho)
        {
            try
            {
                Image img = camisa.m_kitImage;
                var s = new StringBuilder("tatica: camisinha " + caminho + ": imagem=" + (img == null ? "nenhuma" : img.name));
                if (img != null)
                    s.Append($" textura={(img.image != null ? img.image.name : "-")} sprite={(img.sprite != null ? img.sprite.name : "-")} vetor={(img.vectorImage != null ? img.vectorImage.name : "-")} tint={Hex(img.tintColor)}");
                s.Append($" goleiro={camisa.m_isGoalkeeper}");
                Plugin.Escrever(s.ToString());
            }
            catch (Exception ex)
            {
                Plugin.Escrever("tatica: diagnostico da camisinha falhou: " + ex.Message);
            }
        }

        /// <summary>
        /// Same club lookup as the other painters, a throttled state dump, then each shirt; a shirt
        /// that throws is restored and dropped.
        /// </summary>
        private static void PintarCamisas()
        {
            camisas.RemoveAll(c => !Viva(c.El));
            if (camisas.Count == 0) return;
            long casa = -1, fora = -1;
            foreach (var kv in Catalogo.TipoPorClube)
            {
                if (kv.Value == "home") casa = kv.Key;
                else if (kv.Value == "away") fora = kv.Key;
            }
            if (casa < 0 && fora < 0) return;
            try { EstadoCamisas(); } catch { }
            foreach (var c in camisas.ToArray())
            {
                try { PintarCamisa(c, casa, fora); }
                catch (Exception ex)
                {
                    if (camisasLogs++ < 30) Plugin.Escrever("tatica: ERRO na camisinha " + c.Caminho + ": " + ex.Message);
                    try { Restaurar(c); } catch { }
                    camisas.Remove(c);
                }
            }
        }

        /// <summary>
        /// Puts the chosen kit's picture over one tactics shirt and colours its number. Each pass
        /// first checks whether the game drew the shirt again, then picks the club, then rebuilds
        /// the overlay only when the kit changed.
        /// </summary>
        private static void PintarCamisa(Camisa c, long casa, long fora)
        {
            var img = c.Img ??= c.El.m_kitImage;
            if (img == null) return;
            // In tint-only mode the game's vector is still on the image by our own doing; while it
            // is the same vector under our transparent tint it is not a new game drawing.
            bool soTintIntacta = c.SoTint && c.Aplicada && img.tintColor.a < 0.01f && img.vectorImage != null && c.OrigVetor != null && img.vectorImage.Pointer == c.OrigVetor.Pointer;
            // Any drawing on the image that is not ours means the game drew the shirt again:
            // record it, mark the overlay stale and bind the kit data again.
            if (!soTintIntacta && (img.vectorImage != null || img.sprite != null || img.image != null && !EhNossa(img.image)))
            {
                c.OrigVetor = img.vectorImage;
                c.OrigSprite = img.sprite;
                c.OrigImagem = img.image;
                c.TintOriginal = img.tintColor;
                c.Capturada = true;
                c.Aplicada = false;
                c.Chave = "";
                c.Gk = c.El.m_isGoalkeeper;
                LigarCamisa(c);
            }
            if (!c.Capturada) return;

            // Club, in order of trust: the bound club id if it is one of the two teams; then the
            // bound background colour run through Identificar; then, 1 s after binding, the only
            // team with a choice for this slot (goalkeeper or shirt). If neither or both teams
            // have one, no club.
            long clube = c.ClubeDado >= 0 && (c.ClubeDado == casa || c.ClubeDado == fora) ? c.ClubeDado : -1;
            if (clube < 0 && c.CorDado.HasValue && Identificar(c.El, c.CorDado.Value, casa, fora, false, out var peloDado, out _, out _))
                clube = peloDado;
            if (clube < 0 && Time.unscaledTime - c.LigadaEm > 1f)
            {
                var comEscolha = new[] { casa, fora }.Where(t => t >= 0 && Selecao.Tem(t) && (c.Gk ? Selecao.De(t).Goleiro : Selecao.De(t).Camisa) != null).ToList();
                if (comEscolha.Count == 1) clube = comEscolha[0];
            }
            if (clube < 0)
            {
                if (c.Aplicada) Restaurar(c);
                return;
            }
            c.Clube = clube;
            Escolha escolha = Selecao.Tem(clube) ? Selecao.De(clube) : null;
            var kit = c.Gk ? escolha?.Goleiro : escolha?.Camisa;
            if (kit == null)
            {
                if (c.Aplicada) Restaurar(c);
                return;
            }
            var chave = kit.Relativo;
            // Same kit already shown over a live overlay: only handle the image collapsing, then
            // refresh the number.
            if (c.Aplicada && chave == c.Chave && c.Sobre != null && c.Sobre.parent != null && c.Sobre.image != null)
            {
                // A width not above 2 px (or NaN) with our drawing in place means the image
                // collapses without the game's drawing; the game's vector goes back once, under a
                // fully transparent tint, to keep its size.
                if (!c.SoTint && !(img.resolvedStyle.width > 2f) && c.OrigVetor != null)
                {
                    c.SoTint = true;
                    img.vectorImage = c.OrigVetor;
                    img.tintColor = new Color(1f, 1f, 1f, 0f);
                    Plugin.Escrever("tatica: a camisinha encolhe sem o desenho do jogo; ele fica, transparente, por baixo da nossa");
                }
                NumeroDaCamisa(c);
                return;
            }

            // Picture source: the kit's Miniatura file when it differs from the kit's main path
            // (ignoring case) and exists, shown as 2D art; otherwise an icon built from the kit
            // texture by Icone.
            string modo = "arte 2D";
            Texture2D tex = null;
            var miniatura = kit.Miniatura;
            if (!string.Equals(miniatura, kit.Caminho, StringComparison.OrdinalIgnoreCase) && File.Exists(miniatura))
                tex = Memoria.Carregar(miniatura);
            if (tex == null)
            {
                tex = Icone(kit);
                modo = "molde 3D";
            }
            if (tex == null)
            {
                if (camisaLogs.Add("semicone|" + kit.Relativo)) Plugin.Escrever("tatica: nao consegui montar a camisinha de " + kit.Rotulo);
                return;
            }
            // The overlay is an absolutely positioned Image filling the kit image, inserted as its
            // first child, scaled to fit and not pickable.
            if (c.Sobre == null || c.Sobre.parent == null)
            {
                var sobre = new Image { name = NomeIcone, pickingMode = PickingMode.Ignore, scaleMode = ScaleMode.ScaleToFit };
                sobre.style.position = Position.Absolute;
                sobre.style.left = new StyleLength(0f);
                sobre.style.top = new StyleLength(0f);
                sobre.style.right = new StyleLength(0f);
                sobre.style.bottom = new StyleLength(0f);
                img.Insert(0, sobre);
                c.Sobre = sobre;
            }
            c.Sobre.image = tex;
            c.Sobre.style.display = DisplayStyle.Flex;
            // Tint-only shirts keep the game vector hidden by a transparent tint; others have all
            // three drawing slots emptied, which the capture test above then reads as our own
            // state.
            if (c.SoTint && c.OrigVetor != null)
                img.tintColor = new Color(1f, 1f, 1f, 0f);
            else
            {
                img.vectorImage = null;
                img.sprite = null;
                img.image = null;
            }
            c.Aplicada = true;
            c.Chave = chave;
            c.Modo = modo;
            // Logged once per club, goalkeeper flag and kit, with the way the club was found.
            if (camisaLogs.Add($"{clube}|{c.Gk}|{kit.Relativo}"))
                Plugin.Escrever($"tatica: camisinhas do clube {clube}{(c.Gk ? " (goleiro)" : "")} -> {kit.Rotulo} ({modo}; time pelo {(c.ClubeDado >= 0 ? "dado do kit" : c.CorDado.HasValue ? "cor do kit" : "unico com escolha")})");
            NumeroDaCamisa(c);
        }

        /// <summary>
        /// Whether a texture is one of the icons this class built, compared by native pointer.
        /// </summary>
        private static bool EhNossa(Texture t)
        {
            foreach (var icone in icones.Values)
                if (icone != null && icone.Pointer == t.Pointer) return true;
            return false;
        }

        /// <summary>
        /// Publishes the shirt's goalkeeper or outfield data under the key c.No through
        /// ChamadaNativa.Set. Only on the first call are callbacks bound to c.No + ".UniqueId" and
        /// c.No + ".BackgroundColour"; later captures call Set again without binding twice. The
        /// callbacks write into the shirt's state, which PintarCamisa reads on later passes.
        /// </summary>
        private static void LigarCamisa(Camisa c)
        {
            c.LigadaEm = Time.unscaledTime;
            try
            {
                var dado = c.Gk ? c.El.m_goalkeeperData : c.El.m_outfieldData;
                if (dado == null || dado.IsNull) return;
                var ligacoes = GameSubsystems.Get<BindingSubsystem>();
                if (ligacoes == null) return;
                bool primeira = c.No == null;
                c.No ??= $"FMKitSwitcher.T{++camisaSeq}";
                ChamadaNativa.Set(ligacoes, c.No, dado);
                if (!primeira) return;
                var porId = (Bindings.ValueChangedCallback)new Action<Bindings.Key, TypedValue>((_, val) =>
                {
                    try
                    {
                        if (val == null || val.IsNull) return;
                        var texto = val.AsString();
                        // The value may be "name=id"; the part after the first '=' is parsed, so
                        // "Id=42" and a bare "42" both give 42, and anything non-numeric leaves
                        // ClubeDado unchanged.
                        int igual = texto.IndexOf('=');
                        if (long.TryParse(igual >= 0 ? texto.Substring(igual + 1) : texto, out var id)) c.ClubeDado = id;
                    }
                    catch { }
                });
                var porCor = (Bindings.ValueChangedCallback)new Action<Bindings.Key, TypedValue>((_, val) =>
                {
                    try
                    {
                        if (val != null && !val.IsNull) c.CorDado = LerCor(val.AsString());
                    }
                    catch { }
                });
                vivosCamisa.Add(porId);
                vivosCamisa.Add(porCor);
                ChamadaNativa.Bind(ligacoes, c.No + ".UniqueId", porId);
                ChamadaNativa.Bind(ligacoes, c.No + ".BackgroundColour", porCor);
            }
            catch (Exception ex)
            {
                if (camisaLogs.Add("ligar")) Plugin.Escrever("tatica: nao li o kit da camisinha: " + ex.Message);
            }
        }

        /// <summary>
        /// Reads the first three comma-separated integers inside the first parentheses as 0–255
        /// channels: "(12, 34, 56, 255)" gives 12/255, 34/255, 56/255 with alpha 1. A value outside
        /// 0–255, a non-integer or fewer than three parts gives null.
        /// </summary>
        private static Color? LerCor(string t)
        {
            int abre = t.IndexOf('(');
            int fecha = t.IndexOf(')');
            if (abre < 0 || fecha < abre) return null;
            var partes = t.Substring(abre + 1, fecha - abre - 1).Split(',');
            if (partes.Length < 3) return null;
            try
            {
                return new Color(byte.Parse(partes[0].Trim()) / 255f, byte.Parse(partes[1].Trim()) / 255f, byte.Parse(partes[2].Trim()) / 255f, 1f);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Even-odd crossing test of the point against the Silhueta polygon: each edge crossed by
        /// the horizontal ray to the right of the point flips the result.
        /// </summary>
        private static bool DentroSilhueta(float x, float y)
        {
            bool dentro = false;
            for (int i = 0, j = Silhueta.Length - 1; i < Silhueta.Length; j = i++)
            {
                var a = Silhueta[i];
                var b = Silhueta[j];
                if (a.y > y != b.y > y && x < (b.x - a.x) * (y - a.y) / (b.y - a.y) + a.x) dentro = !dentro;
            }
            return dentro;
        }

        // A camisinha de 96x96 montada da textura do kit: a frente amostrada dentro da silhueta, com contorno.
        private static Texture2D Icone(Kit kit)
        {
            // Icons are cached by kit texture path; a missing or unreadable texture yields null,
            // and PintarCamisa then logs it once and skips the shirt.
            if (icones.TryGetValue(kit.Caminho, out var pronto) && pronto != null) return pronto;
            var tex = Memoria.Carregar(kit.Caminho);
            if (tex == null || !tex.isReadable) return null;
            int w = tex.width, h = tex.height;
            var px = tex.GetPixels32();
            // Samples the texture at a point on a 1024-unit grid with y from the top; GetPixels32
            // starts at the bottom row, hence the flip.
            Color Amostra(float u, float v)
            {
                int ix = Mathf.Clamp((int)(u * w / 1024f), 0, w - 1);
                int iy = Mathf.Clamp((int)(v * h / 1024f), 0, h - 1);
                var p = px[(h - 1 - iy) * w + ix];
                return new Color(p.r / 255f, p.g / 255f, p.b / 255f, 1f);
            }
            if (px == null || px.Length < w * h) return null;

            // Each icon pixel averages up to nine sub-samples (3×3) that fall inside the
            // silhouette; alpha is the inside share, so an edge pixel with four of nine inside
            // gets alpha 0.44.
            var cores = new Color[96 * 96];
            for (int lin = 0; lin < 96; lin++)
                for (int col = 0; col < 96; col++)
                {
                    var soma = new Color(0f, 0f, 0f, 0f);
                    int n = 0;
                    for (int sy = 0; sy < 3; sy++)
                        for (int sx = 0; sx < 3; sx++)
                        {
                            float x = (col + (sx + 0.5f) / 3f) / 96f;
                            float y = (lin + (sy + 0.5f) / 3f) / 96f;
                            if (!DentroSilhueta(x, y)) continue;
                            // Silhouette height 0.06–0.94 maps to texture v 548–1004. Across, body
                            // x 0.24–0.76 maps to u 354–674, left sleeve x 0.04–0.24 to u 356–378
                            // and right sleeve x 0.76–0.96 to u 650–672; sleeve samples are
                            // darkened by 7%.
                            float fy = Mathf.Clamp01((y - 0.06f) / 0.88f);
                            float u;
                            if (x < 0.24f) u = 356f + (x - 0.04f) / 0.2f * 22f;
                            else if (x > 0.76f) u = 672f - (0.96f - x) / 0.2f * 22f;
                            else u = 354f + (x - 0.24f) / 0.52f * 320f;
                            float v = 548f + fy * 456f;
                            var cor = Amostra(u, v);
                            if (x < 0.24f || x > 0.76f) cor *= 0.93f;
                            soma += cor;
                            n++;
                        }
                    if (n != 0)
                    {
                        var media = soma / n;
                        media.a = n / 9f;
                        // Stored upside down because SetPixels starts at the bottom row; the
                        // outline pass below only compares neighbours, so the flip does not affect
                        // it.
                        cores[(95 - lin) * 96 + col] = media;
                    }
                }

            // Outline: a visible pixel (alpha at least 0.05) with any 8-neighbour off the grid or
            // under half covered is redrawn 45% toward black when light (luminance over 0.5) or
            // 30% toward white when dark, keeping its alpha. Reading from cores while writing to
            // saida keeps earlier changes out of later tests.
            var saida = (Color[])cores.Clone();
            for (int lin = 0; lin < 96; lin++)
                for (int col = 0; col < 96; col++)
                {
                    var cor = cores[lin * 96 + col];
                    if (cor.a < 0.05f) continue;
                    bool borda = false;
                    for (int dy = -1; dy <= 1 && !borda; dy++)
                        for (int dx = -1; dx <= 1; dx++)
                        {
                            int nx = col + dx, ny = lin + dy;
                            if (nx < 0 || ny < 0 || nx >= 96 || ny >= 96 || cores[ny * 96 + nx].a < 0.5f) { borda = true; break; }
                        }
                    if (borda)
                    {
                        var contorno = Lum(cor) > 0.5f ? Color.Lerp(cor, Color.black, 0.45f) : Color.Lerp(cor, Color.white, 0.3f);
                        contorno.a = cor.a;
                        saida[lin * 96 + col] = contorno;
                    }
                }

            var icone = new Texture2D(96, 96, TextureFormat.RGBA32, false) { name = "FMKitSwitcher camisinha" };
            icone.filterMode = FilterMode.Bilinear;
            icone.wrapMode = TextureWrapMode.Clamp;
            icone.SetPixels(saida);
            icone.Apply(false, false);
            icones[kit.Caminho] = icone;
            return icone;
        }

        /// <summary>
        /// Colours the shirt number with the worn font colour for the shirt's club and role through
        /// a text copy; Restaurar undoes it.
        /// </summary>
        private static void NumeroDaCamisa(Camisa c)
        {
            VisualElement numero = null;
            try { numero = c.El.m_shirtNumberText; } catch { }
            if (numero == null || !Vestidas(c.Clube, c.Gk, out _, out _, out var fonte)) return;
            c.Numero = numero;
            Sobrepor(numero, fonte);
            numero.style.color = new StyleColor(fonte);
        }

        /// <summary>
        /// Removes the overlay, puts back the first recorded drawing (vector, then sprite, then
        /// texture) and the tint, and releases the number's copy; errors are swallowed so the
        /// fields are reset either way.
        /// </summary>
        private static void Restaurar(Camisa c)
        {
            try
            {
                if (c.Sobre != null && c.Sobre.parent != null) c.Sobre.RemoveFromHierarchy();
                var img = c.Img;
                if (img != null && Viva(img) && c.Aplicada)
                {
                    if (c.OrigVetor != null) img.vectorImage = c.OrigVetor;
                    else if (c.OrigSprite != null) img.sprite = c.OrigSprite;
                    else if (c.OrigImagem != null) img.image = c.OrigImagem;
                    img.tintColor = c.TintOriginal;
                }
                if (c.Numero != null && Viva(c.Numero))
                {
                    Desfazer(c.Numero);
                    c.Numero.style.color = new StyleColor(StyleKeyword.Null);
                }
            }
            catch { }
            c.Sobre = null;
            c.Aplicada = false;
            c.Chave = "";
        }

        /// <summary>
        /// Restores every loose piece and tactics shirt, destroys the built icons and empties the
        /// lists and caches they use.
        /// </summary>
        private static void LimparCampo()
        {
            foreach (var x in soltas) Devolver(x);
            soltas.Clear();
            doEscopo.Clear();
            cacheKitGk.Clear();
            foreach (var c in camisas) Restaurar(c);
            camisas.Clear();
            vivosCamisa.Clear();
            foreach (var icone in icones.Values)
                if (icone != null) Object.Destroy(icone);
            icones.Clear();
            escalacaoVista = false;
            estadosCamisas = 0;
        }

        /// <summary>
        /// One-time diagnostic: an element over 50×50 px containing a "Pitch" descendant with at
        /// least 20 elements has that pitch tree dumped.
        /// </summary>
        private static void VerEscalacao(VisualElement e, string caminho)
        {
            if (escalacaoVista) return;
            var r = e.resolvedStyle;
            if (!(r.width > 50f) || !(r.height > 50f)) return;
            var campo = Achar(e, "Pitch", 0);
            if (campo == null || Contar(campo, 0) < 20) return;
            escalacaoVista = true;
            Plugin.Escrever($"placar: escalacao visivel: {caminho}/{e.name} [{r.width:0}x{r.height:0}], campo com {Contar(campo, 0)} elementos; arvore do campo:");
            int l = 0;
            ArvoreTipo(campo, 0, ref l);
        }

        /// <summary>
        /// Depth-first search by exact name, 40 levels deep; the first match in child order wins.
        /// </summary>
        private static VisualElement Achar(VisualElement e, string nome, int nivel)
        {
            if (e == null || nivel > 40) return null;
            if (e.name == nome) return e;
            for (int i = 0; i < e.hierarchy.childCount; i++)
            {
                var achado = Achar(e.hierarchy[i], nome, nivel + 1);
                if (achado != null) return achado;
            }
            return null;
        }

        /// <summary>
        /// Counts the element and its descendants, 40 levels deep.
        /// </summary>
        private static int Contar(VisualElement e, int nivel)
        {
            if (e == null || nivel > 40) return 0;
            int n = 1;
            for (int i = 0; i < e.hierarchy.childCount; i++) n += Contar(e.hierarchy[i], nivel + 1);
            return n;
        }

        /// <summary>
        /// Dump line per element: name, native type, classes, size and position, colours, image
        /// sources and text; at most 30 levels and 260 lines.
        /// </summary>
        private static void ArvoreTipo(VisualElement e, int nivel, ref int linhas)
        {
            if (e == null || nivel > 30 || linhas > 260) return;
            var classes = new StringBuilder();
            try
            {
                var lista = new Il2CppSystem.Collections.Generic.List<string>(e.GetClasses());
                for (int i = 0; i < lista.Count; i++) classes.Append(" .").Append(lista[i]);
            }
            catch { }
            var r = e.resolvedStyle;
            var caixa = e.worldBound;
            string tipo = "";
            try { tipo = e.GetIl2CppType().Name; } catch { }
            string extra = "";
            var img = e.TryCast<Image>();
            if (img != null)
                extra = $" img(textura={(img.image != null ? img.image.name : "-")} sprite={(img.sprite != null ? img.sprite.name : "-")} vetor={(img.vectorImage != null ? img.vectorImage.name : "-")} tint={Hex(img.tintColor)})";
            var fundoImg = r.backgroundImage;
            if (fundoImg.texture != null || fundoImg.sprite != null || fundoImg.vectorImage != null)
                extra = extra + " fundoImg(tint=" + Hex(r.unityBackgroundImageTintColor) + ")";
            var tx = e.TryCast<TextElement>()?.text;
            Plugin.Escrever($"placar:   campo {new string(' ', Math.Min(nivel, 20) * 2)}{(string.IsNullOrEmpty(e.name) ? "-" : e.name)} <{tipo}>{classes} [{r.width:0}x{r.height:0}@{caixa.x:0},{caixa.y:0}] fundo={Hex(r.backgroundColor)}a{r.backgroundColor.a:0.##} cor={Hex(r.color)}{extra}{(string.IsNullOrEmpty(tx) ? "" : " texto='" + tx + "'")}");
            linhas++;
            for (int i = 0; i < e.hierarchy.childCount; i++) ArvoreTipo(e.hierarchy[i], nivel + 1, ref linhas);
        }

        /// <summary>
        /// Groups shirts with identical state lines so many alike shirts make one log line with a
        /// count; up to 12 groups per dump.
        /// </summary>
        private static void EstadoCamisas()
        {
            if (camisas.Count == 0 || estadosCamisas >= 8 || Time.unscaledTime < proxEstadoCamisas) return;
            proxEstadoCamisas = Time.unscaledTime + 4f;
            estadosCamisas++;
            var grupos = camisas.GroupBy(c =>
            {
                var img = c.Img;
                string desenho = img?.sprite != null ? img.sprite.name : img?.vectorImage != null ? "vetor" : img?.image != null ? img.image.name : "-";
                string nossa = c.Sobre != null && c.Sobre.parent != null ? $"{c.Sobre.resolvedStyle.width:0}x{c.Sobre.resolvedStyle.height:0}" : "sem";
                string tamanho = img != null ? $"{img.resolvedStyle.width:0}x{img.resolvedStyle.height:0}" : "?";
                return $"{c.Caminho} gk={c.Gk} dado={c.ClubeDado} cor={(c.CorDado.HasValue ? Hex(c.CorDado.Value) : "-")} clube={c.Clube} aplicada={c.Aplicada} modo={c.Modo} desenho={desenho} img={tamanho} nossa={nossa}";
            }).Take(12);
            foreach (var g in grupos)
                Plugin.Escrever($"tatica: estado x{g.Count()}: {g.Key}");
        }

        /// <summary>
        /// Appends counts and up to 60 grouped piece states, then shirts grouped by club,
        /// goalkeeper flag and mode, each described by the first of its group.
        /// </summary>
        internal static void Resumo(StringBuilder sb)
        {
            sb.AppendLine($"pecas com cor de clube: {soltas.Count} (pintadas {soltas.Count(x => x.Pintada)}, em camada {soltas.Count(x => x.Camada)})");
            foreach (var g in soltas.GroupBy(x => x.Caminho + "/" + x.Nome).Take(60))
            {
                var f = g.First();
                var troca = f.Pintada ? $"clube {f.Clube}{(f.Gk ? " goleiro" : "")} -> {Hex(f.Posta)}" : "sem troca";
                sb.AppendLine($"  {g.Key} x{g.Count()}: {troca}");
            }
            sb.AppendLine($"camisinhas da tatica: {camisas.Count}");
            foreach (var g in camisas.GroupBy(c => $"{c.Clube}|{c.Gk}|{c.Modo}"))
            {
                var f = g.First();
                sb.AppendLine($"  clube {f.Clube}{(f.Gk ? " goleiro" : "")}: {g.Count()} ({(string.IsNullOrEmpty(f.Modo) ? "sem troca" : f.Modo)}, kit do dado {f.ClubeDado})");
            }
        }

        /// <summary>
        /// Entry point, called repeatedly. Outside a match it undoes the recolouring and empties
        /// all state. In a match it runs the timed jobs below; each catches its own exceptions,
        /// logs them and backs off 30 s, so one failure does not stop the others.
        /// </summary>
        internal static void Atualizar()
        {
            // Outside a match, copies, loose pieces, shirts and the snapshot go through their
            // restore methods, and every list and cache is emptied so the next match starts from
            // nothing.
            if (!Partida.Ativa)
            {
                if (faixas.Count > 0) faixas.Clear();
                if (pares.Count > 0) LimparTextos();
                if (cabecalhos.Count > 0) cabecalhos.Clear();
                if (chips.Count > 0)
                {
                    chips.Clear();
                    chipsVistos.Clear();
                    siglasLogadas.Clear();
                }
                if (estilos.Count > 0) estilos.Clear();
                donosTexto.Clear();
                if (soltas.Count > 0 || camisas.Count > 0) LimparCampo();
                if (retrato != null) LimparFonte();
                pintadosFundo.Clear();
                pintadosTexto.Clear();
                cacheKitJogo.Clear();
                histBarra.Clear();
                origCasa = origFora = null;
                return;
            }
            // Copies follow their originals on every call; on failure every pair is restored and
            // dropped.
            try { SincronizarTextos(); }
            catch (Exception ex)
            {
                Plugin.Escrever("ERRO ao sincronizar textos do placar: " + ex.Message);
                LimparTextos();
            }
            float agora = Time.unscaledTime;
            // The scan interval follows its cost: 0.04 s per millisecond taken, kept between 0.4
            // and 1.5 s. A 20 ms scan waits 0.8 s, a 5 ms one 0.4 s, a 60 ms one 1.5 s.
            if (agora >= proxVarredura)
            {
                proxVarredura = agora + 1.5f;
                ultimaVarredura = agora;
                var relogio = Stopwatch.StartNew();
                try
                {
                    Varrer();
                    // Newly found elements are painted in this same call: the 0.2 s group is
                    // brought forward unless an error pushed it more than 1 s out.
                    if (proxCabecalho - agora < 1f) proxCabecalho = agora;
                    float ms = (float)relogio.Elapsed.TotalMilliseconds;
                    proxVarredura = agora + Mathf.Clamp(ms * 0.04f, 0.4f, 1.5f);
                    if (varreduraLogs < 3 || ms > 40f && varreduraLogs < 10)
                    {
                        varreduraLogs++;
                        Plugin.Escrever($"placar: varredura em {ms:0.0} ms; proxima em {proxVarredura - agora:0.00} s");
                    }
                }
                catch (Exception ex)
                {
                    Plugin.Escrever("ERRO ao varrer o placar: " + ex.Message);
                    proxVarredura = agora + 30f;
                }
            }
            if (agora >= proxAplicacao)
            {
                // Bars are repainted every 30 ms, since the game can reset them at any time.
                proxAplicacao = agora + 0.03f;
                try { Aplicar(); }
                catch (Exception ex)
                {
                    Plugin.Escrever("ERRO ao pintar o placar: " + ex.Message);
                    proxAplicacao = agora + 30f;
                }
            }
            if (agora >= proxCabecalho)
            {
                // The snapshot is rebuilt first so the painters and the source hooks see the same
                // worn colours; a failure here just clears it.
                proxCabecalho = agora + 0.2f;
                try
                {
                    long casa = -1, fora = -1;
                    foreach (var kv in Catalogo.TipoPorClube)
                    {
                        if (kv.Value == "home") casa = kv.Key;
                        else if (kv.Value == "away") fora = kv.Key;
                    }
                    AtualizarRetrato(casa, fora);
                }
                catch (Exception ex)
                {
                    Plugin.Escrever("ERRO ao montar as cores na fonte: " + ex.Message);
                    retrato = null;
                }
                // Each painter has its own try; any failure delays the whole 0.2 s group by 30 s.
                try { PintarCabecalhos(); }
                catch (Exception ex)
                {
                    Plugin.Escrever("ERRO ao pintar o cabecalho da partida: " + ex.Message);
                    proxCabecalho = agora + 30f;
                }
                try { PintarEstilos(); }
                catch (Exception ex)
                {
                    Plugin.Escrever("ERRO ao pintar as cores do kit: " + ex.Message);
                    proxCabecalho = agora + 30f;
                }
                try { PintarSoltas(); }
                catch (Exception ex)
                {
                    Plugin.Escrever("ERRO ao pintar as pecas soltas: " + ex.Message);
                    proxCabecalho = agora + 30f;
                }
                try { PintarCamisas(); }
                catch (Exception ex)
                {
                    Plugin.Escrever("ERRO ao pintar as camisas da tatica: " + ex.Message);
                    proxCabecalho = agora + 30f;
                }
            }
        }

        /// <summary>
        /// Alive means attached to a panel; every list drops detached elements.
        /// </summary>
        private static bool Viva(VisualElement e)
        {
            return e != null && e.panel != null;
        }

        /// <summary>
        /// Walks every UIDocument's root from level 0 with no flags set.
        /// </summary>
        private static void Varrer()
        {
            foreach (var doc in Object.FindObjectsOfType<UIDocument>())
            {
                var raiz = doc.rootVisualElement;
                if (raiz != null) Descer(raiz, 0, false, "", false, false);
            }
        }

        /// <summary>
        /// Like Achar but only 12 levels deep.
        /// </summary>
        private static VisualElement PorNome(VisualElement e, string nome, int nivel = 0)
        {
            if (e == null || nivel > 12) return null;
            if (e.name == nome) return e;
            for (int i = 0; i < e.hierarchy.childCount; i++)
            {
                var achado = PorNome(e.hierarchy[i], nome, nivel + 1);
                if (achado != null) return achado;
            }
            return null;
        }

        /// <summary>
        /// Direct children only.
        /// </summary>
        private static VisualElement FilhoDe(VisualElement pai, string nome)
        {
            if (pai == null) return null;
            for (int i = 0; i < pai.hierarchy.childCount; i++)
                if (pai.hierarchy[i].name == nome) return pai.hierarchy[i];
            return null;
        }

        /// <summary>
        /// Registers a bar once per element pointer; a repeat only updates its text element,
        /// keeping the side, freedom and label from the first registration.
        /// </summary>
        private static Faixa Registrar(VisualElement barra, VisualElement texto, bool casa, bool livre, string rotulo)
        {
            foreach (var f in faixas)
                if (f.Barra.Pointer == barra.Pointer) { f.Texto = texto; return f; }
            var nova = new Faixa { Barra = barra, Texto = texto, Casa = casa, Livre = livre, Rotulo = rotulo };
            faixas.Add(nova);
            Plugin.Escrever("placar: faixa encontrada: " + rotulo);
            return nova;
        }

        /// <summary>
        /// Recursive scan. noPlacar marks the subtree under ScoreBug; zona the subtree under a pass
        /// map or legend, whose every descendant becomes a zone piece; coberto the subtree under a
        /// kit style setter, chart, tactics shirt, header or free bar, where no other loose pieces
        /// are registered because another painter handles it.
        /// </summary>
        private static void Descer(VisualElement e, int nivel, bool noPlacar, string caminho, bool coberto, bool zona = false)
        {
            // Depth stops at 60; copies and colour overlays are never entered.
            if (e == null || nivel > 60 || e.name == NomeCopia || e.name == "FMKitSwitcherCor") return;
            var nome = e.name ?? "";
            if (nome == "ScoreBug") noPlacar = true;
            if (zona && !noPlacar) RegistrarSolta(e, caminho, true);
            else if (!noPlacar && EZona(e, caminho)) zona = true;
            if (RegistrarEstilo(e, caminho)) coberto = true;
            if (RegistrarCamisa(e, caminho)) coberto = true;
            // Headers: the scoreboard, elements with the fm-scoreboard class, and a NonPhone
            // element whose path ends in ContinuePanel/BindingRoot/-.
            if (nome == "NonPhone" && caminho.EndsWith("/ContinuePanel/BindingRoot/-", StringComparison.Ordinal) || nome == "ScoreBug" || e.ClassListContains("fm-scoreboard"))
            {
                RegistrarCabecalho(e, caminho);
                coberto = true;
            }
            // A TeamBar holding a home team text is a home bar, otherwise one holding an away text
            // is an away bar; its subtree is not scanned further when it is inside the scoreboard
            // or one of the texts was found.
            if (nome == "TeamBar")
            {
                var textoCasa = PorNome(e, "ClubHomeTeamText");
                var textoFora = PorNome(e, "ClubAwayTeamText");
                if (textoCasa != null) Registrar(e, textoCasa, true, false, noPlacar ? "placar casa" : "faixa de equipe casa (" + caminho + ")");
                else if (textoFora != null) Registrar(e, textoFora, false, false, noPlacar ? "placar fora" : "faixa de equipe fora (" + caminho + ")");
                if (noPlacar || textoCasa != null || textoFora != null) return;
            }
            bool primaria = e.ClassListContains("fm-club-primary-color");
            bool livre = false;
            // Free bars outside the scoreboard: the commentary bar, and a lineup panel's
            // primary-coloured Background, whose text is the sibling named SIText.
            if (primaria && !noPlacar)
            {
                if (nome == "CommentaryBar")
                {
                    Registrar(e, e, false, true, "barra de comentario");
                    livre = true;
                }
                else if (nome == "Background" && caminho.Contains("/TeamLineupPanel"))
                {
                    Registrar(e, FilhoDe(e.parent, "SIText"), false, true, "escalacao (" + caminho + ")");
                    livre = true;
                }
            }
            // Remaining club-coloured elements outside the scoreboard, not covered and not free
            // bars, become loose pieces; the document roots (level 0) never do.
            bool deClube = primaria || e.ClassListContains("fm-club-secondary-color") || e.ClassListContains("fm-club-tertiary-color");
            if (deClube && !noPlacar && !coberto && !livre && nivel > 0) RegistrarSolta(e, caminho, false);
            if (livre) coberto = true;
            // Up to 60 distinct path, colour and text combinations are logged for diagnosis.
            if (!noPlacar && vistos.Count < 60 && deClube)
            {
                var fundo = e.resolvedStyle.backgroundColor;
                var cor = e.resolvedStyle.color;
                var rotulo = e.TryCast<Label>();
                var chave = $"{caminho}/{nome}|{(int)(fundo.r * 255f)},{(int)(fundo.g * 255f)},{(int)(fundo.b * 255f)}|{rotulo?.text}";
                if (vistos.Add(chave))
                    Plugin.Escrever($"placar: elemento com cor de clube fora do placar: {caminho}/{nome} [{e.resolvedStyle.width:0}x{e.resolvedStyle.height:0}] primaria={primaria} secundaria={e.ClassListContains("fm-club-secondary-color")} " +
                                    $"fundo=[{(int)(fundo.r * 255f)},{(int)(fundo.g * 255f)},{(int)(fundo.b * 255f)}]a{fundo.a:0.##} cor=[{(int)(cor.r * 255f)},{(int)(cor.g * 255f)},{(int)(cor.b * 255f)}] texto='{rotulo?.text}'");
            }
            // Paths only grow for the first seven levels, which keeps them short; unnamed elements
            // appear as "-".
            var prox = nivel < 7 ? caminho + "/" + (nome.Length > 0 ? nome : "-") : caminho;
            for (int i = 0; i < e.hierarchy.childCount; i++)
                Descer(e.hierarchy[i], nivel + 1, noPlacar, prox, coberto, zona);
        }

        /// <summary>
        /// Repaints bars: fixed ones to their side's primary once their original is known, free
        /// ones through PintarLivre. A bar that throws is dropped.
        /// </summary>
        private static void Aplicar()
        {
            faixas.RemoveAll(f => !Viva(f.Barra));
            if (faixas.Count == 0) return;
            long casa = -1, fora = -1;
            foreach (var kv in Catalogo.TipoPorClube)
            {
                if (kv.Value == "home") casa = kv.Key;
                else if (kv.Value == "away") fora = kv.Key;
            }
            foreach (var f in faixas)
            {
                if (f.Livre || f.TemOriginal || f.Pintada) continue;
                var cor = f.Barra.resolvedStyle.backgroundColor;
                // Originals are taken only from an opaque (at least 0.9) unpainted bar, so the
                // recorded colour is the game's and not ours.
                if (cor.a < 0.9f) continue;
                f.Original = cor;
                f.TemOriginal = true;
                if (f.Casa) origCasa = cor;
                else origFora = cor;
            }
            foreach (var f in faixas.ToArray())
            {
                try
                {
                    if (!f.Livre)
                    {
                        if (f.TemOriginal) Pintar(f, f.Casa ? casa : fora);
                    }
                    else PintarLivre(f, casa, fora);
                }
                catch (Exception ex)
                {
                    Plugin.Escrever("ERRO na faixa " + f.Rotulo + ": " + ex.Message);
                    f.Livre = false;
                    f.TemOriginal = false;
                    faixas.Remove(f);
                }
            }
        }

        /// <summary>
        /// Fixed bar: the inline background is set to the primary when any channel differs by over
        /// 0.004, then every text inside, except primary-classed descendants, takes the font
        /// colour. The log line is written only when it differs from the last one logged.
        /// </summary>
        private static void Pintar(Faixa f, long clube)
        {
            if (clube < 0 || !Cores(clube, out var p, out var s)) return;
            var atual = f.Barra.resolvedStyle.backgroundColor;
            var texto = Fonte(clube, p, s, false);
            if (MathF.Abs(atual.r - p.r) > 0.004f || MathF.Abs(atual.g - p.g) > 0.004f || MathF.Abs(atual.b - p.b) > 0.004f)
            {
                f.Barra.style.backgroundColor = new StyleColor(p);
                var linha = $"{clube}: {f.Rotulo} {Hex(atual)} -> {Hex(p)}";
                if (linha != ultimoLog)
                {
                    ultimoLog = linha;
                    Plugin.Escrever("placar: " + linha);
                }
            }
            if (!f.Pintada) f.PintadaEm = Time.unscaledTime;
            f.Pintada = true;
            int n = Colorir(f.Barra, texto, null, 0, true, false);
            ConferirTexto(f, texto, n);
        }

        /// <summary>
        /// Free bar: decide the side from its current colour, then show the overlay in that club's
        /// primary or, when this colour is not the one most seen for the club, an alternate. The
        /// game's colour stays on the bar under the overlay, so each pass can judge it again.
        /// </summary>
        private static void PintarLivre(Faixa f, long casa, long fora)
        {
            // With both originals known the bar's colour is matched to them (within 0.06);
            // otherwise to each club's known kit colours (within 0.15).
            bool pelaOriginal = origCasa.HasValue && origFora.HasValue;
            var fundo = f.Barra.resolvedStyle.backgroundColor;
            // A transparent bar is hidden at once.
            if (fundo.a < 0.5f)
            {
                Esconder(f);
                return;
            }
            float dc = pelaOriginal ? Dist(fundo, origCasa.Value) : DistClube(fundo, casa);
            float df = pelaOriginal ? Dist(fundo, origFora.Value) : DistClube(fundo, fora);
            // Both 99-sentinel distances mean neither club has any known colour: the bar is left
            // as it is.
            if (!pelaOriginal && dc >= 50f && df >= 50f) return;
            // If neither original is close, kit colours within 0.15 take over. With originals red
            // (1,0,0) and blue, a bar at (0.95,0.05,0.05) is 0.15 from red, over 0.06, so the kits
            // decide.
            if (pelaOriginal && Math.Min(dc, df) > 0.06f)
            {
                float kc = DistClube(fundo, casa);
                float kf = DistClube(fundo, fora);
                if (Math.Min(kc, kf) <= 0.15f)
                {
                    dc = kc;
                    df = kf;
                    pelaOriginal = false;
                }
            }
            long clube = dc <= df ? casa : fora;
            if (Math.Min(dc, df) > (pelaOriginal ? 0.06f : 0.15f) || clube < 0 || !Cores(clube, out var p, out var s))
            {
                float agora = Time.unscaledTime;
                // A painted bar that loses its club colour is hidden only after 0.5 s without it;
                // an unpainted one has nothing to hide.
                if (f.Pintada && f.SemCorDesde < 0f) f.SemCorDesde = agora;
                if (!f.Pintada || agora - f.SemCorDesde >= 0.5f) Esconder(f);
                return;
            }
            f.SemCorDesde = -1f;
            bool alternada = EhAlternada(clube, fundo);
            if (f.Sobre == null || f.Sobre.parent == null)
            {
                var sobre = new VisualElement { name = "FMKitSwitcherCor", pickingMode = PickingMode.Ignore };
                sobre.style.position = Position.Absolute;
                var r = f.Barra.resolvedStyle;
                sobre.style.left = new StyleLength(-r.borderLeftWidth);
                sobre.style.top = new StyleLength(-r.borderTopWidth);
                sobre.style.right = new StyleLength(-r.borderRightWidth);
                sobre.style.bottom = new StyleLength(-r.borderBottomWidth);
                sobre.style.borderTopLeftRadius = new StyleLength(r.borderTopLeftRadius);
                sobre.style.borderTopRightRadius = new StyleLength(r.borderTopRightRadius);
                sobre.style.borderBottomLeftRadius = new StyleLength(r.borderBottomLeftRadius);
                sobre.style.borderBottomRightRadius = new StyleLength(r.borderBottomRightRadius);
                f.Barra.Insert(0, sobre);
                f.Sobre = sobre;
            }
            f.Sobre.style.display = DisplayStyle.Flex;
            var cor = p;
            var texto = Fonte(clube, p, s, false);
            // Alternate: the secondary if it is at least 0.25 from the primary, else near-black on
            // a light primary (luminance over 0.4) or white; the text then takes the primary if it
            // reaches 3.5:1 on it, else white or near-black.
            if (alternada)
            {
                cor = Dist(s, p) >= 0.25f ? s : Lum(p) > 0.4f ? Preto : Color.white;
                texto = Texto(cor, p);
            }
            f.Sobre.style.backgroundColor = new StyleColor(cor);
            int n = Colorir(f.Texto, texto, f.Sobre, 0, true, false);
            // Lineup bars also colour the parent's secondary-classed texts; the root is not
            // forced, and the overlay is skipped.
            if (EhEscalacao(f) && f.Barra.parent != null)
                n += Colorir(f.Barra.parent, texto, f.Sobre, 0, false, false);
            // The border takes the overlay colour too; Esconder clears it.
            Borda(f.Barra, cor);
            if (!f.Pintada) f.PintadaEm = Time.unscaledTime;
            f.Pintada = true;
            ConferirTexto(f, texto, n);
            var linha = $"{f.Rotulo}: {(dc <= df ? "casa" : "fora")} {clube} {Hex(fundo)} -> {Hex(cor)}{(alternada ? " (alternada)" : "")}";
            if (linha != f.Ultimo)
            {
                f.Ultimo = linha;
                if (barraLogs++ < 150) Plugin.Escrever("placar: " + linha);
            }
        }

        // A cor da barra que não é a mais vista do clube é a alternada.
        private static bool EhAlternada(long clube, Color bg)
        {
            // Counts the colour in this club's history (within 0.06 of an entry) and says whether
            // it is not the most counted one. With red×5, white×2 and a white bar, white is entry
            // 1 and the most seen is 0, so alternate. A seventh distinct colour is not stored and
            // counts as not alternate; one entry is never alternate; ties favour the earlier
            // entry.
            if (!histBarra.TryGetValue(clube, out var hist))
                histBarra[clube] = hist = new List<(Color Cor, int Vezes)>();
            int i = hist.FindIndex(x => Dist(x.Cor, bg) < 0.06f);
            if (i < 0)
            {
                if (hist.Count >= 6) return false;
                hist.Add((bg, 1));
                i = hist.Count - 1;
            }
            else hist[i] = (hist[i].Cor, hist[i].Vezes + 1);
            int mais = 0;
            for (int j = 1; j < hist.Count; j++)
                if (hist[j].Vezes > hist[mais].Vezes) mais = j;
            return hist.Count > 1 && i != mais;
        }

        /// <summary>
        /// Undoes a free bar: hides the overlay, releases its texts and the lineup parent's texts,
        /// clears the border. Acts only on a painted bar.
        /// </summary>
        private static void Esconder(Faixa f)
        {
            if (!f.Pintada) return;
            f.Pintada = false;
            f.Ultimo = "";
            if (f.Sobre != null && f.Sobre.parent != null) f.Sobre.style.display = DisplayStyle.None;
            Colorir(f.Texto, null, f.Sobre, 0, true, false);
            if (EhEscalacao(f) && Viva(f.Barra.parent))
                Colorir(f.Barra.parent, null, f.Sobre, 0, false, false);
            Borda(f.Barra, null);
        }

        private static bool EhEscalacao(Faixa f)
        {
            return f.Rotulo.StartsWith("escalacao", StringComparison.Ordinal);
        }

        /// <summary>
        /// Registers a header once per pointer.
        /// </summary>
        private static void RegistrarCabecalho(VisualElement e, string caminho)
        {
            foreach (var c in cabecalhos)
                if (c.Pointer == e.Pointer) return;
            cabecalhos.Add(e);
            Plugin.Escrever($"placar: cabecalho encontrado: {caminho}/{e.name} [{e.resolvedStyle.width:0}x{e.resolvedStyle.height:0}]");
        }

        /// <summary>
        /// Header pass: runs only when there is no fixed bar. Dumps a few trees, then registers new
        /// club-coloured elements in each visible header as chips (Procurar) and repaints all
        /// chips.
        /// </summary>
        private static void PintarCabecalhos()
        {
            cabecalhos.RemoveAll(c => !Viva(c));
            chips.RemoveAll(c => !Viva(c.El));
            if (cabecalhos.Count == 0) return;
            if (faixas.Any(f => !f.Livre)) return;
            long casa = -1, fora = -1;
            foreach (var kv in Catalogo.TipoPorClube)
            {
                if (kv.Value == "home") casa = kv.Key;
                else if (kv.Value == "away") fora = kv.Key;
            }
            if (casa < 0 && fora < 0) return;
            foreach (var cab in cabecalhos.ToArray())
            {
                var r = cab.resolvedStyle;
                if (!(r.width > 1f) || !(r.height > 1f)) continue;
                if (cabDumps.Count < 8 && cabDumps.Add(cab.Pointer.ToInt64()))
                {
                    Plugin.Escrever($"placar: cabecalho visivel: {cab.name} [{r.width:0}x{r.height:0}] arvore:");
                    int l = 0;
                    Arvore(cab, 0, ref l, 150, 14);
                }
                var bug = PorNome(cab, "ScoreBug");
                if (bug != null && bug.resolvedStyle.width > 1f && cabDumps.Count < 12 && cabDumps.Add(bug.Pointer.ToInt64()))
                {
                    Plugin.Escrever($"placar: ScoreBug visivel [{bug.resolvedStyle.width:0}x{bug.resolvedStyle.height:0}] arvore:");
                    int l = 0;
                    Arvore(bug, 0, ref l, 150, 14);
                }
                var textoCasa = PorNome(cab, "HomeTeamText") ?? PorNome(cab, "ClubHomeTeamText") ?? PorNome(cab, "NationHomeTeamText");
                var textoFora = PorNome(cab, "AwayTeamText") ?? PorNome(cab, "ClubAwayTeamText") ?? PorNome(cab, "NationAwayTeamText");
                // The side split is the midpoint between the home and away team texts, or the
                // header's centre when either is missing.
                float meio = textoCasa != null && textoFora != null ? (textoCasa.worldBound.center.x + textoFora.worldBound.center.x) / 2f : cab.worldBound.center.x;
                Procurar(cab, 0, meio, casa, fora);
            }
            AplicarChips();
        }

        /// <summary>
        /// Walks a header (16 levels) for club-classed elements not seen before. The side comes
        /// from names, else from the element's centre against the split; the role from the game kit
        /// colours. Transparent elements and ones matching no role are forgotten so later passes
        /// retry them.
        /// </summary>
        private static void Procurar(VisualElement e, int nivel, float meio, long casa, long fora)
        {
            if (e == null || nivel > 16 || e.name == NomeCopia || e.name == "FMKitSwitcherCor") return;
            if ((e.ClassListContains("fm-club-primary-color") || e.ClassListContains("fm-club-secondary-color") || e.ClassListContains("fm-club-tertiary-color"))
                && chipsVistos.Add(e.Pointer.ToInt64()))
            {
                var fundo = e.resolvedStyle.backgroundColor;
                if (fundo.a >= 0.5f)
                {
                    int lado = LadoPorNome(e);
                    bool ehCasa = lado >= 0 ? lado == 0 : e.worldBound.center.x < meio;
                    long clube = ehCasa ? casa : fora;
                    int papel = clube < 0 ? -1 : PapelDe(clube, fundo);
                    bool pelaPosicao = false;
                    // A primary-classed TeamBar that matches no kit colour is taken as the shirt
                    // colour anyway, by its place in the header.
                    if (papel < 0 && clube >= 0 && e.name == "TeamBar" && e.ClassListContains("fm-club-primary-color"))
                    {
                        papel = 0;
                        pelaPosicao = true;
                    }
                    if (papel >= 0)
                    {
                        chips.Add(new Chip { El = e, Clube = clube, Papel = papel });
                        if (papel == 0 && e.name == "TeamBar")
                        {
                            // A header TeamBar's colour fills a missing bar original; one already
                            // captured is kept.
                            if (ehCasa) origCasa ??= fundo;
                            else origFora ??= fundo;
                        }
                        if (chipLogs++ < 40)
                            Plugin.Escrever($"placar: cabecalho: quadradinho '{e.name}' [{e.resolvedStyle.width:0}x{e.resolvedStyle.height:0}] do clube {clube} {Hex(fundo)} = {NomesPapel[papel]} {(pelaPosicao ? "(cor do time, reconhecida pela posicao)" : "do kit do jogo")}");
                    }
                    else chipsVistos.Remove(e.Pointer.ToInt64());
                }
                else chipsVistos.Remove(e.Pointer.ToInt64());
            }
            for (int i = 0; i < e.hierarchy.childCount; i++) Procurar(e.hierarchy[i], nivel + 1, meio, casa, fora);
        }

        /// <summary>
        /// The club's current kit from the game, or its first outfield kit: shirt background, shirt
        /// detail, shorts, socks, in NomesPapel order.
        /// </summary>
        private static Color[] CoresJogo(long clube)
        {
            var kit = DadosKits.Achar(clube, Catalogo.TipoDe(clube), false) ?? DadosKits.KitsDe(clube, false, false).FirstOrDefault();
            if (kit == null) return null;
            return new[] { Cor32(kit.CamisaFundo), Cor32(kit.CamisaDetalhe), Cor32(kit.CalcaoFundo), Cor32(kit.MeiaoFundo) };
        }

        /// <summary>
        /// First role whose colour is within 0.06 of the background; a colour repeating an earlier
        /// role (within 0.02) is skipped, so with white shirt and white shorts a white chip is the
        /// shirt. -1 when nothing matches.
        /// </summary>
        private static int PapelDe(long clube, Color bg)
        {
            var cores = CoresJogo(clube);
            if (cores == null) return -1;
            for (int i = 0; i < 4; i++)
            {
                bool repetida = false;
                for (int j = 0; j < i; j++)
                    if (Dist(cores[j], cores[i]) < 0.02f) repetida = true;
                if (!repetida && Dist(bg, cores[i]) <= 0.06f) return i;
            }
            return -1;
        }

        /// <summary>
        /// Worn colour for a chip role: shirt primary or secondary from Cores, or, for shorts (2)
        /// and socks (3), the chosen shorts or socks kit, falling back to the chosen shirt kit.
        /// Game kits give their stored colour; texture kits are measured in the shorts or socks
        /// region and snapped to a same-family game shorts or socks colour (background or detail).
        /// Any failure gives null.
        /// </summary>
        private static Color? Vestida(long clube, int papel)
        {
            try
            {
                if (!Cores(clube, out var p, out var s)) return null;
                if (papel == 0) return p;
                if (papel == 1) return s;
                if (!Selecao.Tem(clube)) return null;
                var escolha = Selecao.De(clube);
                bool calcao = papel == 2;
                var kit = calcao ? escolha.Calcao ?? escolha.Camisa : escolha.Meiao ?? escolha.Camisa;
                if (kit == null) return null;
                if (kit.Caminho.StartsWith("jogo://", StringComparison.Ordinal))
                {
                    var doJogo = DadosKits.KitsDe(clube, false, false).FirstOrDefault(x => x.Tipo == kit.Tipo);
                    if (doJogo == null) return null;
                    Color cor = calcao ? doJogo.CalcaoFundo : doJogo.MeiaoFundo;
                    cor.a = 1f;
                    return cor;
                }
                var chave = kit.Caminho + (calcao ? "|c" : "|m");
                if (!cacheRegiao.TryGetValue(chave, out var medida))
                {
                    var tex = Memoria.Carregar(kit.Caminho);
                    medida = tex != null ? DominanteRegiao(tex, calcao ? Memoria.RegiaoCalcao : Memoria.RegiaoMeiao) : null;
                    if (tex != null) cacheRegiao[chave] = medida;
                }
                if (!medida.HasValue) return null;
                var banco = DadosKits.KitsDe(clube, false, false).SelectMany(x => calcao
                    ? new[] { Cor32(x.CalcaoFundo), Cor32(x.CalcaoDetalhe) }
                    : new[] { Cor32(x.MeiaoFundo), Cor32(x.MeiaoDetalhe) });
                return Nominal(medida.Value, banco);
            }
            catch
            {
                return null;
            }
        }

        private static Color? DominanteRegiao(Texture2D tex, int[][] regioes)
        {
            int w = tex.width, h = tex.height;
            var px = tex.GetPixels32();
            if (px == null || px.Length < w * h) return null;
            // Dominant colour: the largest cluster of the region histogram, with nothing excluded.
            var grupo = new Histograma(px, w, h, regioes).Grupo(null, 1);
            if (grupo.N <= 0) return null;
            return grupo.Cor;
        }

        /// <summary>
        /// Colours the club abbreviation in a TeamBar chip: Fonte picks a readable colour for the
        /// chip's new background, and only secondary-classed texts inside it receive it.
        /// </summary>
        private static void SiglaDaFaixa(Chip ch, Color fundo)
        {
            if (!Cores(ch.Clube, out _, out var detalhe)) return;
            var sigla = Fonte(ch.Clube, fundo, detalhe, false);
            int n = Colorir(ch.El, sigla, null, 0, false, false);
            if (n > 0 && siglasLogadas.Add(ch.Clube))
                Plugin.Escrever($"placar: cabecalho: sigla do clube {ch.Clube} {Hex(sigla)} sobre {Hex(fundo)} (contraste {Contraste(sigla, fundo):0.0}:1, {n} elemento(s))");
        }

        /// <summary>
        /// For each chip with a worn colour: refresh the TeamBar abbreviation, then set the
        /// background only when it differs by over 0.004.
        /// </summary>
        private static void AplicarChips()
        {
            foreach (var ch in chips)
            {
                var vestida = Vestida(ch.Clube, ch.Papel);
                if (!vestida.HasValue) continue;
                if (ch.Papel == 0 && ch.El.name == "TeamBar") SiglaDaFaixa(ch, vestida.Value);
                var atual = ch.El.resolvedStyle.backgroundColor;
                if (Dist(atual, vestida.Value) <= 0.004f) continue;
                ch.El.style.backgroundColor = new StyleColor(vestida.Value);
                if (chipLogs++ < 80)
                    Plugin.Escrever($"placar: cabecalho: clube {ch.Clube} {NomesPapel[ch.Papel]} {Hex(atual)} -> {Hex(vestida.Value)}");
            }
        }

        /// <summary>
        /// Registers a style setter only when one of its two colour bindings mentions "kit" (any
        /// case), or a momentum or xG chart; true for those tells Descer the subtree is covered.
        /// </summary>
        private static bool RegistrarEstilo(VisualElement e, string caminho)
        {
            var setter = e.TryCast<SIStyleSetter>();
            FMMatchMomentumChart impeto = null;
            FMXGMatchStoryChart xg = null;
            if (setter == null)
            {
                impeto = e.TryCast<FMMatchMomentumChart>();
                if (impeto == null) xg = e.TryCast<FMXGMatchStoryChart>();
                if (impeto == null && xg == null) return false;
            }
            foreach (var x in estilos)
                if (x.El.Pointer == e.Pointer) return true;
            var estilo = new Estilo { El = e, S = setter, Impeto = impeto, Xg = xg, Caminho = caminho };
            if (setter != null)
            {
                estilo.Primaria = Ligacao(setter, true);
                estilo.Secundaria = Ligacao(setter, false);
                if (estilo.Primaria.IndexOf("kit", StringComparison.OrdinalIgnoreCase) < 0 && estilo.Secundaria.IndexOf("kit", StringComparison.OrdinalIgnoreCase) < 0)
                    return false;
                var ligacoes = (estilo.Primaria + " " + estilo.Secundaria).ToLowerInvariant();
                bool daCasa = ligacoes.Contains("hometeam");
                bool daFora = ligacoes.Contains("awayteam");
                estilo.Dica = daCasa && !daFora ? 0 : daFora && !daCasa ? 1 : -1;
            }
            estilos.Add(estilo);
            if (estilosLogs++ < 80)
                Plugin.Escrever($"placar: cor do kit: {caminho}/{e.name} " + (setter != null ? $"setter primaria='{estilo.Primaria}' secundaria='{estilo.Secundaria}'" : impeto != null ? "grafico de impeto" : "grafico de xG"));
            return true;
        }

        /// <summary>
        /// Path of the primary or secondary colour data link, trying the Path property and then the
        /// m_path field; empty when missing or unreadable.
        /// </summary>
        private static string Ligacao(SIStyleSetter s, bool primaria)
        {
            try
            {
                var caminho = primaria ? s.PrimaryColorDataLink : s.SecondaryColorDataLink;
                if (caminho == null) return "";
                try { return caminho.Path ?? ""; }
                catch { return caminho.m_path ?? ""; }
            }
            catch (Exception ex)
            {
                if (!ligacaoFalhou)
                {
                    ligacaoFalhou = true;
                    Plugin.Escrever("placar: nao li a ligacao de cor do setter: " + ex.Message);
                }
                return "";
            }
        }

        /// <summary>
        /// For each registered setter or chart: chart team colours first, then every matching
        /// colour in the subtree through Repintar with the setter's side hint. Logs once per entry
        /// that changed something.
        /// </summary>
        private static void PintarEstilos()
        {
            estilos.RemoveAll(x => !Viva(x.El));
            if (estilos.Count == 0) return;
            long casa = -1, fora = -1;
            foreach (var kv in Catalogo.TipoPorClube)
            {
                if (kv.Value == "home") casa = kv.Key;
                else if (kv.Value == "away") fora = kv.Key;
            }
            if (casa < 0 && fora < 0) return;
            foreach (var x in estilos)
            {
                int n = 0;
                try
                {
                    if (x.Impeto != null || x.Xg != null) n += PintarGrafico(x, casa, fora);
                    n += Repintar(x.El, 0, x.Dica, casa, fora);
                }
                catch (Exception ex)
                {
                    if (pinturaLogs++ < 80) Plugin.Escrever($"placar: ERRO na cor do kit em {x.Caminho}/{x.El.name}: {ex.Message}");
                }
                if (n > 0 && !x.Logado)
                {
                    x.Logado = true;
                    if (pinturaLogs++ < 80) Plugin.Escrever($"placar: cor do kit trocada em {x.Caminho}/{x.El.name}: {n} peca(s)");
                }
            }
        }

        /// <summary>
        /// Charts take each side's worn primary; a side without one keeps the game's colour.
        /// </summary>
        private static int PintarGrafico(Estilo x, long casa, long fora)
        {
            Color? nc = casa >= 0 && Cores(casa, out var pc, out _) ? pc : (Color?)null;
            Color? nf = fora >= 0 && Cores(fora, out var pf, out _) ? pf : (Color?)null;
            return PintarGraficoCom(x.Impeto, x.Xg, nc, nf);
        }

        /// <summary>
        /// Writes a team colour only when it differs by over 0.004, keeping the chart's alpha. The
        /// xG chart's existing data points are recoloured too, and the chart is marked for repaint
        /// when anything changed. Returns how many colours changed.
        /// </summary>
        private static int PintarGraficoCom(FMMatchMomentumChart impeto, FMXGMatchStoryChart xg, Color? nc, Color? nf)
        {
            int n = 0;
            if (impeto != null)
            {
                if (nc.HasValue && Dist(impeto._HomeTeamColour_k__BackingField, nc.Value) > 0.004f)
                {
                    impeto._HomeTeamColour_k__BackingField = Alfa(nc.Value, impeto._HomeTeamColour_k__BackingField.a);
                    n++;
                }
                if (nf.HasValue && Dist(impeto._AwayTeamColour_k__BackingField, nf.Value) > 0.004f)
                {
                    impeto._AwayTeamColour_k__BackingField = Alfa(nf.Value, impeto._AwayTeamColour_k__BackingField.a);
                    n++;
                }
            }
            else if (xg != null)
            {
                if (nc.HasValue && Dist(xg.m_homeColour, nc.Value) > 0.004f)
                {
                    var cor = Alfa(nc.Value, xg.m_homeColour.a);
                    xg.m_homeColour = cor;
                    n++;
                    try
                    {
                        if (xg.HomeChartData != null) xg.UpdateDatapointsWithColourChange(xg.HomeChartData, cor);
                    }
                    catch { }
                }
                if (nf.HasValue && Dist(xg.m_awayColour, nf.Value) > 0.004f)
                {
                    var cor = Alfa(nf.Value, xg.m_awayColour.a);
                    xg.m_awayColour = cor;
                    n++;
                    try
                    {
                        if (xg.AwayChartData != null) xg.UpdateDatapointsWithColourChange(xg.AwayChartData, cor);
                    }
                    catch { }
                }
            }
            if (n > 0)
            {
                VisualElement grafico = impeto;
                if (grafico == null) grafico = xg;
                grafico?.MarkDirtyRepaint();
            }
            return n;
        }

        /// <summary>
        /// Keeps the given alpha, except that 0 becomes 1 so the colour is visible.
        /// </summary>
        private static Color Alfa(Color c, float a)
        {
            c.a = a > 0f ? a : 1f;
            return c;
        }

        /// <summary>
        /// Replacement for one colour in a setter's subtree: exact outfield kit match within 0.03,
        /// side by nearer distance, a near tie settled by the setter hint and then Lado. Role 1
        /// takes the font colour, 0 the primary, 2 the secondary, keeping the original alpha. True
        /// only when the result differs by over 0.004.
        /// </summary>
        private static bool Trocar(VisualElement el, Color orig, int dica, long casa, long fora, out Color nova, out long clube)
        {
            nova = orig;
            clube = -1;
            if (orig.a < 0.5f) return false;
            var noCasa = PapelJogo(orig, casa);
            var noFora = PapelJogo(orig, fora);
            if (noCasa.Dist > 0.03f && noFora.Dist > 0.03f) return false;
            int lado;
            if (noCasa.Dist <= 0.03f && noFora.Dist <= 0.03f && Math.Abs(noCasa.Dist - noFora.Dist) < 0.004f)
            {
                lado = dica >= 0 ? dica : Lado(el);
                if (lado < 0) return false;
            }
            else lado = noCasa.Dist <= noFora.Dist ? 0 : 1;
            clube = lado == 0 ? casa : fora;
            int papel = lado == 0 ? noCasa.Papel : noFora.Papel;
            if (clube < 0 || !Cores(clube, out var p, out var s)) return false;
            nova = papel == 1 ? Fonte(clube, p, s, false) : papel == 0 ? p : s;
            nova.a = orig.a;
            return Dist(nova, orig) > 0.004f;
        }

        /// <summary>
        /// Side from the element: names first (LadoPorNome); otherwise the first ancestor at least
        /// 1.8 times as wide decides by halves. Centre x 100 in a 400 px ancestor centred at 300 is
        /// home (0). -1 for a zero-width element or when no such ancestor exists.
        /// </summary>
        private static int Lado(VisualElement e)
        {
            int porNome = LadoPorNome(e);
            if (porNome >= 0) return porNome;
            var caixa = e.worldBound;
            if (!(caixa.width > 0f)) return -1;
            for (var pai = e.hierarchy.parent; pai != null; pai = pai.hierarchy.parent)
            {
                var caixaPai = pai.worldBound;
                if (caixaPai.width >= caixa.width * 1.8f)
                    return caixa.center.x < caixaPai.center.x ? 0 : 1;
            }
            return -1;
        }

        /// <summary>
        /// Same as PapelEm over the outfield game kits, except the role stays -1 when nothing was
        /// compared.
        /// </summary>
        private static (float Dist, int Papel) PapelJogo(Color c, long clube)
        {
            float melhor = 99f;
            int papel = -1;
            if (clube < 0) return (melhor, papel);
            foreach (var k in KitsJogo(clube))
                foreach (var (cor, p) in new (Color32?, int)[] { (k.TextoFundo, 0), (k.CamisaFundo, 0), (k.TextoCor, 1), (k.CamisaDetalhe, 2) })
                {
                    if (!cor.HasValue) continue;
                    float d = Dist(c, cor.Value);
                    if (d < melhor - 0.0001f) { melhor = d; papel = p; }
                }
            return (melhor, papel);
        }

        /// <summary>
        /// Outfield game kits with the club's current type first, so on equal distances the current
        /// kit wins; a failed read gives an empty list, cached for 2 s.
        /// </summary>
        private static List<KitJogo> KitsJogo(long clube)
        {
            float agora = Time.unscaledTime;
            if (cacheKitJogo.TryGetValue(clube, out var guardado) && agora - guardado.At < 2f) return guardado.L;
            var lista = new List<KitJogo>();
            try
            {
                var kits = DadosKits.KitsDe(clube, false, true);
                var tipo = Catalogo.TipoDe(clube);
                lista.AddRange(kits.Where(k => k.Tipo == tipo));
                lista.AddRange(kits.Where(k => k.Tipo != tipo));
            }
            catch { }
            cacheKitJogo[clube] = (agora, lista);
            return lista;
        }

        /// <summary>
        /// Recolours a setter's subtree (10 levels): backgrounds at least half opaque and text
        /// colours that match a kit colour. Stops at a nested style setter and at a TeamBar inside
        /// a header, skips registered bars and chips, and never changes the root itself. Returns
        /// how many were changed.
        /// </summary>
        private static int Repintar(VisualElement e, int nivel, int dica, long casa, long fora)
        {
            if (e == null || nivel > 10 || e.name == NomeCopia || e.name == "FMKitSwitcherCor") return 0;
            if (nivel > 0 && e.TryCast<SIStyleSetter>() != null) return 0;
            if (e.name == "TeamBar" && DentroDeCabecalho(e)) return 0;
            int n = 0;
            if (nivel > 0 && !faixas.Any(f => f.Barra.Pointer == e.Pointer) && !chips.Any(ch => ch.El.Pointer == e.Pointer))
            {
                long id = e.Pointer.ToInt64();
                var r = e.resolvedStyle;
                var fundo = r.backgroundColor;
                if (fundo.a >= 0.5f)
                {
                    // Skip when our last colour is still resolved; otherwise judge whatever is
                    // there now.
                    if (!pintadosFundo.TryGetValue(id, out var posto) || !(Dist(posto, fundo) <= 0.004f))
                    {
                        if (Trocar(e, fundo, dica, casa, fora, out var nova, out _))
                        {
                            e.style.backgroundColor = new StyleColor(nova);
                            pintadosFundo[id] = nova;
                            n++;
                        }
                    }
                }
                // Texts coloured by Colorir are left alone; others change through a copy, made
                // opaque.
                if (e.TryCast<TextElement>() != null && !donosTexto.Contains(id))
                {
                    var cor = r.color;
                    if (!pintadosTexto.TryGetValue(id, out var posta) || !(Dist(posta, cor) <= 0.004f))
                    {
                        if (Trocar(e, cor, dica, casa, fora, out var nova, out _))
                        {
                            nova.a = 1f;
                            Sobrepor(e, nova);
                            e.style.color = new StyleColor(nova);
                            pintadosTexto[id] = nova;
                            n++;
                        }
                    }
                }
            }
            for (int i = 0; i < e.hierarchy.childCount; i++)
                n += Repintar(e.hierarchy[i], nivel + 1, dica, casa, fora);
            return n;
        }

        /// <summary>
        /// Whether a registered header is among the first 24 ancestors.
        /// </summary>
        private static bool DentroDeCabecalho(VisualElement e)
        {
            int passos = 0;
            for (var pai = e.hierarchy.parent; pai != null && passos < 24; pai = pai.hierarchy.parent, passos++)
                foreach (var c in cabecalhos)
                    if (c.Pointer == pai.Pointer) return true;
            return false;
        }

        /// <summary>
        /// Walks the element and up to nine ancestors for a name containing exactly one of
        /// "HomeTeam" and "AwayTeam"; the first such name gives 0 or 1, otherwise -1.
        /// </summary>
        private static int LadoPorNome(VisualElement e)
        {
            int passos = 0;
            for (var atual = e; atual != null && passos < 10; atual = atual.hierarchy.parent, passos++)
            {
                var nome = atual.name ?? "";
                bool daCasa = nome.Contains("HomeTeam", StringComparison.Ordinal);
                bool daFora = nome.Contains("AwayTeam", StringComparison.Ordinal);
                if (daCasa != daFora) return daCasa ? 0 : 1;
            }
            return -1;
        }

        /// <summary>
        /// Smallest distance from a colour to the club's remembered colours keyed
        /// "{clube}.home.camisa." and its outfield game kit colours. When all are missing (still at
        /// least 50), the shirt colours of a "home" kit from DadosKits are tried. 99 means nothing
        /// is known.
        /// </summary>
        private static float DistClube(Color bg, long clube)
        {
            if (clube < 0) return 99f;
            float d = 99f;
            var prefixo = $"{clube}.home.camisa.";
            foreach (var (chave, cor) in CoresMemoria.Conhecidas(clube))
            {
                if (!chave.StartsWith(prefixo, StringComparison.Ordinal)) continue;
                var c = cor;
                c.a = 1f;
                d = Math.Min(d, Dist(bg, c));
            }
            d = Math.Min(d, PapelJogo(bg, clube).Dist);
            if (d >= 50f)
            {
                try
                {
                    var casa = DadosKits.KitsDe(clube, false, false).FirstOrDefault(x => x.Tipo == "home");
                    if (casa != null)
                        foreach (var c32 in new[] { casa.CamisaFundo, casa.CamisaDetalhe })
                        {
                            Color c = c32;
                            c.a = 1f;
                            d = Math.Min(d, Dist(bg, c));
                        }
                }
                catch { }
            }
            return d;
        }

        /// <summary>
        /// Sets all four border colours, or clears them with null.
        /// </summary>
        private static void Borda(VisualElement e, Color? cor)
        {
            var c = cor.HasValue ? new StyleColor(cor.Value) : new StyleColor(StyleKeyword.Null);
            e.style.borderTopColor = c;
            e.style.borderRightColor = c;
            e.style.borderBottomColor = c;
            e.style.borderLeftColor = c;
        }

        /// <summary>
        /// Colours texts under e through copies; null restores them. The root is painted when
        /// forcar; below it an element is painted when its parent was or it has the club-secondary
        /// class, but a club-primary-classed descendant never is. The ignorar element and copies
        /// are skipped, depth stops at 8, painted elements go into donosTexto. Returns how many
        /// were touched.
        /// </summary>
        private static int Colorir(VisualElement e, Color? cor, VisualElement ignorar, int nivel, bool forcar = true, bool dentro = false)
        {
            if (e == null || nivel > 8 || (ignorar != null && e.Pointer == ignorar.Pointer) || e.name == NomeCopia) return 0;
            int n = 0;
            bool pinta = !(nivel > 0 && e.ClassListContains("fm-club-primary-color")) && (nivel == 0 && forcar || dentro || e.ClassListContains("fm-club-secondary-color"));
            if (pinta)
            {
                if (cor.HasValue)
                {
                    Sobrepor(e, cor.Value);
                    e.style.color = new StyleColor(cor.Value);
                    donosTexto.Add(e.Pointer.ToInt64());
                }
                else
                {
                    Desfazer(e);
                    e.style.color = new StyleColor(StyleKeyword.Null);
                    donosTexto.Remove(e.Pointer.ToInt64());
                }
                n++;
            }
            for (int i = 0; i < e.hierarchy.childCount; i++)
                n += Colorir(e.hierarchy[i], cor, ignorar, nivel + 1, false, pinta);
            return n;
        }

        /// <summary>
        /// Tags removed and whitespace trimmed; null or empty gives an empty string.
        /// </summary>
        private static string Limpar(string s)
        {
            return string.IsNullOrEmpty(s) ? "" : marcas.Replace(s, "").Trim();
        }

        // O texto ganha uma cópia por cima na cor pedida; o original fica escondido embaixo.
        private static void Sobrepor(VisualElement e, Color cor)
        {
            // Only text elements get a copy; the inline colour set by callers on other elements is
            // inherited by their texts.
            var texto = e.TryCast<TextElement>();
            if (texto == null) return;
            long id = e.Pointer.ToInt64();
            pares.TryGetValue(id, out var par);
            // A new copy is made when none exists, the copy was detached or the original left its
            // panel; a still-attached old copy is removed first. The element's colour at this
            // moment is kept for restoring.
            if (par == null || par.Copia == null || par.Copia.parent == null || par.Orig == null || par.Orig.panel == null)
            {
                var pai = e.hierarchy.parent;
                if (pai == null) return;
                if (par?.Copia != null && par.Copia.parent != null) par.Copia.RemoveFromHierarchy();
                var copia = new Label { name = NomeCopia, pickingMode = PickingMode.Ignore };
                copia.enableRichText = false;
                par = new Par { Orig = e, Texto = texto, Copia = copia, CorOriginal = e.resolvedStyle.color };
                pares[id] = par;
                CopiarEstilo(e, copia);
                // Inserted right after the original in the same parent, so it draws on top;
                // SincronizarTextos then places it over the original's box.
                pai.Insert(pai.IndexOf(e) + 1, copia);
                if (textosLogados++ < 24)
                {
                    var t = texto.text ?? "";
                    // '<' becomes '{' in the log line, so tags show as plain text.
                    var mostrado = t.Replace('<', '{');
                    var corJogo = e.resolvedStyle.color;
                    Plugin.Escrever($"placar: texto sobreposto '{mostrado}' (marcas={Limpar(t) != t.Trim()}, SIText={e.TryCast<SIText>() != null}) " +
                                    $"cor do jogo {Hex(corJogo)}a{corJogo.a:0.##} -> {Hex(cor)}");
                }
            }
            par.Cor = cor;
            par.Copia.style.color = new StyleColor(cor);
            // Hidden, not removed: the original keeps its layout, which the copy follows.
            e.style.visibility = Visibility.Hidden;
            // SIText also receives the colour, only when it changed by over 0.004 from the last
            // one given.
            if (!par.CorSI.HasValue || Dist(par.CorSI.Value, cor) > 0.004f)
            {
                par.CorSI = cor;
                try { e.TryCast<SIText>()?.SetTextColour(cor); } catch { }
            }
        }

        /// <summary>
        /// Removes the pair for e, if any, and restores it.
        /// </summary>
        private static void Desfazer(VisualElement e)
        {
            long id = e.Pointer.ToInt64();
            if (!pares.TryGetValue(id, out var par)) return;
            pares.Remove(id);
            Soltar(par);
        }

        /// <summary>
        /// Removes the copy, makes the original visible again and, when its SIText colour was
        /// changed, puts back the colour saved when the copy was made.
        /// </summary>
        private static void Soltar(Par p)
        {
            try
            {
                if (p.Copia != null && p.Copia.parent != null) p.Copia.RemoveFromHierarchy();
            }
            catch { }
            try
            {
                if (p.Orig != null && p.Orig.panel != null)
                {
                    p.Orig.style.visibility = new StyleEnum<Visibility>(StyleKeyword.Null);
                    if (p.CorSI.HasValue) p.Orig.TryCast<SIText>()?.SetTextColour(p.CorOriginal);
                }
            }
            catch { }
        }

        /// <summary>
        /// Restores every copy and forgets all pairs.
        /// </summary>
        private static void LimparTextos()
        {
            foreach (var p in pares.Values) Soltar(p);
            pares.Clear();
        }

        /// <summary>
        /// Keeps every copy matching its original: drops pairs whose original is gone, rewrites the
        /// tag-stripped text when it changes, and re-places the copy when the original's layout
        /// changes.
        /// </summary>
        private static void SincronizarTextos()
        {
            if (pares.Count == 0) return;
            List<long> mortos = null;
            foreach (var kv in pares)
            {
                var p = kv.Value;
                if (p.Orig == null || p.Orig.panel == null || p.Copia == null)
                {
                    (mortos ??= new List<long>()).Add(kv.Key);
                    continue;
                }
                // A copy detached elsewhere is left until Sobrepor makes a new one.
                if (p.Copia.parent == null) continue;
                var conteudo = Limpar(p.Texto.text);
                if (conteudo != p.Conteudo)
                {
                    p.Conteudo = conteudo;
                    p.Copia.text = conteudo;
                }
                var caixa = p.Orig.layout;
                // A NaN or zero-width layout is not ready yet.
                if (float.IsNaN(caixa.width) || float.IsNaN(caixa.height) || caixa.width <= 0f) continue;
                if (p.TemCaixa && caixa == p.Caixa) continue;
                p.Caixa = caixa;
                p.TemCaixa = true;
                var pai = p.Copia.parent.resolvedStyle;
                var st = p.Copia.style;
                // Both share the parent, so the original's layout offsets are reused after
                // subtracting the parent's left and top border widths.
                st.left = new StyleLength(caixa.x - pai.borderLeftWidth);
                st.top = new StyleLength(caixa.y - pai.borderTopWidth);
                st.width = new StyleLength(caixa.width);
                st.height = new StyleLength(caixa.height);
            }
            if (mortos == null) return;
            foreach (var id in mortos)
            {
                if (pares.TryGetValue(id, out var p))
                {
                    try
                    {
                        if (p.Copia != null && p.Copia.parent != null) p.Copia.RemoveFromHierarchy();
                    }
                    catch { }
                }
                pares.Remove(id);
            }
        }

        /// <summary>
        /// Gives the copy the original's classes, except the fm-club ones, and its resolved text
        /// styles (padding, font size, spacing, alignment, weight, wrapping, opacity, font).
        /// Margins are zeroed because the copy is placed absolutely on the original's box.
        /// </summary>
        private static void CopiarEstilo(VisualElement e, Label c)
        {
            var r = e.resolvedStyle;
            var st = c.style;
            try
            {
                var classes = new Il2CppSystem.Collections.Generic.List<string>(e.GetClasses());
                for (int i = 0; i < classes.Count; i++)
                    if (!classes[i].StartsWith("fm-club-", StringComparison.Ordinal)) c.AddToClassList(classes[i]);
            }
            catch { }
            st.position = Position.Absolute;
            st.marginLeft = new StyleLength(0f);
            st.marginRight = new StyleLength(0f);
            st.marginTop = new StyleLength(0f);
            st.marginBottom = new StyleLength(0f);
            st.paddingLeft = new StyleLength(r.paddingLeft);
            st.paddingRight = new StyleLength(r.paddingRight);
            st.paddingTop = new StyleLength(r.paddingTop);
            st.paddingBottom = new StyleLength(r.paddingBottom);
            st.fontSize = new StyleLength(r.fontSize);
            st.letterSpacing = new StyleLength(r.letterSpacing);
            st.unityTextAlign = new StyleEnum<TextAnchor>(r.unityTextAlign);
            st.unityFontStyleAndWeight = new StyleEnum<FontStyle>(r.unityFontStyleAndWeight);
            st.whiteSpace = new StyleEnum<WhiteSpace>(r.whiteSpace);
            st.opacity = new StyleFloat(r.opacity);
            try
            {
                var fonte = r.unityFont;
                if (fonte != null) st.unityFont = new StyleFont(fonte);
            }
            catch { }
            try
            {
                var definicao = r.unityFontDefinition;
                if (definicao.font != null || definicao.fontAsset != null) st.unityFontDefinition = new StyleFontDefinition(definicao);
            }
            catch { }
        }

        /// <summary>
        /// Logs once per bar, at least 0.5 s after its first paint, the requested text colour
        /// against the resolved one; a free bar's surrounding tree is dumped once per label.
        /// </summary>
        private static void ConferirTexto(Faixa f, Color pedida, int n)
        {
            if (f.TextoLogado || Time.unscaledTime < f.PintadaEm + 0.5f || f.Texto == null || !Viva(f.Texto)) return;
            f.TextoLogado = true;
            Plugin.Escrever($"placar: {f.Rotulo}: texto pedido {Hex(pedida)} em {n} elementos; cor resolvida do texto {Hex(f.Texto.resolvedStyle.color)}");
            if (f.Livre && arvores.Add(f.Rotulo))
            {
                int l = 0;
                Arvore(f.Barra.parent ?? f.Barra, 0, ref l, 40, 5);
            }
        }

        /// <summary>
        /// Generic tree dump with line and depth caps.
        /// </summary>
        private static void Arvore(VisualElement e, int nivel, ref int linhas, int maxLinhas = 40, int maxNivel = 5)
        {
            if (e == null || nivel > maxNivel || linhas > maxLinhas) return;
            var classes = new StringBuilder();
            try
            {
                var lista = new Il2CppSystem.Collections.Generic.List<string>(e.GetClasses());
                for (int i = 0; i < lista.Count; i++) classes.Append(" .").Append(lista[i]);
            }
            catch { }
            var tx = e.TryCast<TextElement>()?.text;
            var r = e.resolvedStyle;
            var caixa = e.worldBound;
            Plugin.Escrever($"placar:   arvore {new string(' ', nivel * 2)}{(string.IsNullOrEmpty(e.name) ? "-" : e.name)}{classes} [{r.width:0}x{r.height:0}@{caixa.x:0},{caixa.y:0}] cor={Hex(r.color)} fundo={Hex(r.backgroundColor)}a{r.backgroundColor.a:0.##}{(string.IsNullOrEmpty(tx) ? "" : " texto='" + tx + "'")}");
            linhas++;
            for (int i = 0; i < e.hierarchy.childCount; i++) Arvore(e.hierarchy[i], nivel + 1, ref linhas, maxLinhas, maxNivel);
        }

        // ----- contas de cor -------------------------------------------------------
        private static float Cromo(Color c)
        {
            // Chroma: spread between the largest and smallest channel. (0.9,0.1,0.1) gives 0.8;
            // any grey gives 0.
            return MathF.Max(c.r, MathF.Max(c.g, c.b)) - MathF.Min(c.r, MathF.Min(c.g, c.b));
        }

        private static float Dist(Color a, Color b)
        {
            // Summed absolute RGB difference, alpha ignored, from 0 to 3. The 0.004 threshold used
            // throughout is about one 8-bit step (1/255) in one channel.
            return MathF.Abs(a.r - b.r) + MathF.Abs(a.g - b.g) + MathF.Abs(a.b - b.b);
        }

        private static string Hex(Color c)
        {
            // #RRGGBB for logs and signatures; alpha is left out.
            return $"#{(int)Math.Round(c.r * 255f):X2}{(int)Math.Round(c.g * 255f):X2}{(int)Math.Round(c.b * 255f):X2}";
        }

        private static float Lum(Color c)
        {
            // Relative luminance: each sRGB channel linearised, then weighted 0.2126, 0.7152,
            // 0.0722.
            float L(float v) => v <= 0.03928f ? v / 12.92f : MathF.Pow((v + 0.055f) / 1.055f, 2.4f);
            return 0.2126f * L(c.r) + 0.7152f * L(c.g) + 0.0722f * L(c.b);
        }

        private static float Contraste(Color a, Color b)
        {
            float la = Lum(a), lb = Lum(b);
            // Contrast ratio (lighter + 0.05)/(darker + 0.05), from 1 to 21; white on black is
            // 1.05/0.05 = 21.
            return (MathF.Max(la, lb) + 0.05f) / (MathF.Min(la, lb) + 0.05f);
        }

        private static Color Texto(Color fundo, Color detalhe)
        {
            // The detail colour if it reaches 3.5:1 against the background, else white or
            // near-black, whichever contrasts more.
            if (Contraste(detalhe, fundo) >= 3.5f) return detalhe;
            var branco = Color.white;
            return Contraste(branco, fundo) >= Contraste(Preto, fundo) ? branco : Preto;
        }

        // A cor da letra sobre o fundo: a do número do kit, o detalhe, as do banco do jogo; a primeira que lê bem.
        private static Color Fonte(long clube, Color fundo, Color detalhe, bool goleiro = false)
        {
            // Candidates tried in order until one reaches 3:1 on the background: the number's
            // outline when the number is grey and the outline strongly coloured and distinct from
            // the background, the number, the outline, the detail, then this kit type's game text,
            // detail, outline, shorts and socks colours when that kit's shirt or text background
            // is the background's family. If none reads, Texto decides.
            var candidatas = new List<Color>();
            try
            {
                Escolha escolha = Selecao.Tem(clube) ? Selecao.De(clube) : null;
                string tipo = goleiro ? escolha?.Goleiro?.Tipo : escolha?.Camisa?.Tipo;
                // Without a chosen kit, the club's own kit type is used.
                if (tipo == null) tipo = Catalogo.Propria(clube, goleiro)?.Tipo;
                var numero = tipo != null ? CoresMemoria.Numero(clube, tipo, goleiro) : null;
                if (numero != null)
                {
                    Color n = numero.Numero;
                    n.a = 1f;
                    Color contorno = numero.Contorno;
                    contorno.a = 1f;
                    if (Cromo(n) < 0.2f && Cromo(contorno) >= 0.35f && Dist(contorno, fundo) >= 0.1f) candidatas.Add(contorno);
                    candidatas.Add(n);
                    candidatas.Add(contorno);
                }
                candidatas.Add(detalhe);
                var jogo = tipo != null ? DadosKits.Achar(clube, tipo, goleiro) : null;
                if (jogo != null && (MesmaFamilia(fundo, Cor32(jogo.CamisaFundo)) || jogo.TextoFundo.HasValue && MesmaFamilia(fundo, Cor32(jogo.TextoFundo.Value))))
                {
                    if (jogo.TextoCor.HasValue) candidatas.Add(Cor32(jogo.TextoCor.Value));
                    candidatas.Add(Cor32(jogo.CamisaDetalhe));
                    candidatas.Add(Cor32(jogo.CamisaContorno));
                    candidatas.Add(Cor32(jogo.CalcaoFundo));
                    candidatas.Add(Cor32(jogo.CalcaoDetalhe));
                    candidatas.Add(Cor32(jogo.MeiaoFundo));
                }
            }
            catch { }
            foreach (var c in candidatas)
                if (Contraste(c, fundo) >= 3f) return c;
            return Texto(fundo, detalhe);
        }

        private static Color Cor32(Color32 c)
        {
            Color cor = c;
            cor.a = 1f;
            return cor;
        }

        /// <summary>
        /// Same colour family in HSV: two greys (saturation under 0.15) when their values are
        /// within 0.2; a grey and a colour only when both are very dark (value under 0.2); two
        /// colours when hue is within 0.045 around the circle, saturation within 0.35 and value
        /// within 0.3.
        /// </summary>
        private static bool MesmaFamilia(Color a, Color b)
        {
            Color.RGBToHSV(a, out var ha, out var sa, out var va);
            Color.RGBToHSV(b, out var hb, out var sb, out var vb);
            if (sa < 0.15f && sb < 0.15f) return MathF.Abs(va - vb) <= 0.2f;
            if (sa < 0.15f || sb < 0.15f) return va < 0.2f && vb < 0.2f;
            float dh = MathF.Abs(ha - hb);
            // Hue wraps around: 0.98 and 0.02 are 0.04 apart.
            if (dh > 0.5f) dh = 1f - dh;
            return dh <= 0.045f && MathF.Abs(sa - sb) <= 0.35f && MathF.Abs(va - vb) <= 0.3f;
        }

        // A cor medida vira a do banco da mesma família; sem nenhuma, só clareia um pouco.
        private static Color Nominal(Color medida, IEnumerable<Color> banco)
        {
            // Closest bank colour of the same family by summed RGB distance; with none, the
            // measured colour with its value raised 10% (capped at 1) unless the value is 0.2 or
            // less.
            Color? melhor = null;
            float menor = 99f;
            foreach (var c in banco)
            {
                if (!MesmaFamilia(medida, c)) continue;
                float d = Dist(medida, c);
                if (d < menor)
                {
                    menor = d;
                    melhor = c;
                }
            }
            if (melhor.HasValue) return melhor.Value;
            Color.RGBToHSV(medida, out var h, out var s, out var v);
            if (v > 0.2f) v = Mathf.Min(1f, v * 1.1f);
            var clara = Color.HSVToRGB(h, s, v);
            clara.a = 1f;
            return clara;
        }

        /// <summary>
        /// Worn primary and secondary: the chosen shirt kit; else what Partida.CorVestida reports;
        /// else the club's own kit. False when none gives colours.
        /// </summary>
        private static bool Cores(long clube, out Color p, out Color s)
        {
            p = s = Color.white;
            Escolha escolha = Selecao.Tem(clube) ? Selecao.De(clube) : null;
            if (escolha?.Camisa != null) return DoKit(clube, escolha.Camisa, out p, out s);
            if (Partida.CorVestida(clube, out p, out s)) return true;
            var propria = Catalogo.Propria(clube, false);
            return propria != null && DoKit(clube, propria, out p, out s);
        }

        private static bool DoKit(long clube, Kit kit, out Color p, out Color s)
        {
            p = s = Color.white;
            if (kit.Caminho.StartsWith("jogo://", StringComparison.Ordinal))
            {
                var doJogo = DadosKits.KitsDe(clube, kit.Goleiro, false).FirstOrDefault(x => x.Tipo == kit.Tipo);
                if (doJogo == null) return false;
                Color fundo = doJogo.CamisaFundo;
                Color detalhe = doJogo.CamisaDetalhe;
                fundo.a = detalhe.a = 1f;
                p = fundo;
                s = detalhe;
                return true;
            }
            if (!cachePng.TryGetValue(kit.Caminho, out var medida))
            {
                medida = Dominantes(kit.Caminho);
                if (medida.Ok) cachePng[kit.Caminho] = medida;
            }
            p = medida.P;
            s = medida.S;
            if (!medida.Ok) return false;
            // When the second cluster is at least 40% the size of the main one and closer (under
            // 0.45) to the game shirt colour than the main, they swap: main white, second red and
            // a red game shirt make red the primary.
            if (medida.R >= 0.4f)
            {
                var jogo = DadosKits.Achar(clube, kit.Tipo, kit.Goleiro);
                if (jogo != null)
                {
                    Color v = jogo.CamisaFundo;
                    v.a = 1f;
                    if (Dist(s, v) < 0.45f && Dist(s, v) < Dist(p, v))
                    {
                        var troca = p;
                        p = s;
                        s = troca;
                    }
                }
            }
            // If the primary is still far (0.45 or more, other family) from the game shirt colour,
            // a whole-shirt cluster within 0.45 of it wins when it covers at least 35% and more
            // than the clusters within 0.3 of the primary, e.g. 50% against 30%. The secondary
            // becomes whichever measured colour contrasts more with it.
            var achado = DadosKits.Achar(clube, kit.Tipo, kit.Goleiro);
            if (achado != null && medida.Camisa.Count > 0)
            {
                var f = Cor32(achado.CamisaFundo);
                if (Dist(p, f) >= 0.45f && !MesmaFamilia(p, f))
                {
                    var perto = medida.Camisa.Where(g => Dist(g.Cor, f) < 0.45f).OrderBy(g => Dist(g.Cor, f)).FirstOrDefault();
                    var meio = p;
                    float cobreMeio = medida.Camisa.Where(g => Dist(g.Cor, meio) < 0.3f).Sum(g => g.Fracao);
                    if (perto.Fracao >= 0.35f && perto.Fracao > cobreMeio)
                    {
                        if (nominaisLogados.Add($"{clube}|{kit.Caminho}|camisa"))
                            Plugin.Escrever($"placar: cor do kit {kit.Relativo}: o meio da camisa e {Hex(p)}, mas {Hex(perto.Cor)} cobre {perto.Fracao:P0} da camisa e e a cor do jogo ({Hex(f)}): vale ela");
                        var mp = medida.P;
                        var ms = medida.S;
                        p = perto.Cor;
                        s = Contraste(mp, p) >= Contraste(ms, p) ? mp : ms;
                    }
                }
            }
            // Snap: the primary moves to the nearest same-family shirt background among the club's
            // kits, this type first. If it landed on a kit's colour (banco), that kit's detail,
            // outline and text colours lead the secondary candidates; candidates within 0.25 of
            // the primary are dropped.
            var kits = DadosKits.KitsDe(clube, kit.Goleiro, false);
            var ordem = kits.Where(x => x.Tipo == kit.Tipo).Concat(kits.Where(x => x.Tipo != kit.Tipo)).ToList();
            var medido = p;
            var pn = Nominal(medido, ordem.Select(x => Cor32(x.CamisaFundo)));
            p = pn;
            var banco = ordem.FirstOrDefault(x => Dist(Cor32(x.CamisaFundo), pn) < 0.004f);
            var detalhes = (banco != null ? new[] { banco } : Array.Empty<KitJogo>()).Concat(ordem)
                .SelectMany(x => new[] { Cor32(x.CamisaDetalhe), Cor32(x.CamisaContorno) }
                    .Concat(x.TextoCor.HasValue ? new[] { Cor32(x.TextoCor.Value) } : Array.Empty<Color>()))
                .Where(c => Dist(c, pn) >= 0.25f)
                .ToList();
            // A secondary equal to the measured primary means there was no second colour: take the
            // first candidate when the primary landed on a kit, else near-black on a light primary
            // (luminance over 0.4) or white. Otherwise the secondary snaps to its family among the
            // candidates.
            if (Dist(s, medido) < 0.004f)
                s = banco != null && detalhes.Count > 0 ? detalhes[0] : Lum(p) > 0.4f ? Preto : Color.white;
            else
                s = Nominal(s, detalhes);
            var chave = $"{clube}|{kit.Caminho}|{banco != null}";
            if (nominaisLogados.Add(chave))
                Plugin.Escrever($"placar: cor do kit {kit.Relativo}: textura {Hex(medido)}/{Hex(medida.S)} -> {Hex(p)}{(banco != null ? " (banco, " + banco.Tipo + ")" : " (clareada)")} / {Hex(s)}");
            return true;
        }

        /// <summary>
        /// Measures a kit texture: the largest cluster in the front rectangle is the primary, and a
        /// second cluster at least 0.5 away and at least 1/12 its size is the secondary, with R
        /// their size ratio. Failing that, a wider area is searched with 1/40 of its samples as the
        /// minimum; if that also fails, the secondary equals the primary. Ok is false when nothing
        /// opaque was read.
        /// </summary>
        private static Medida Dominantes(string caminho)
        {
            var tex = Memoria.Carregar(caminho);
            if (tex == null) return new Medida();
            int w = tex.width, h = tex.height;
            var px = tex.GetPixels32();
            if (px == null || px.Length < w * h) return new Medida();
            var frente = new Histograma(px, w, h, new[] { new[] { 356, 150, 314, 850 } });
            var principal = frente.Grupo(null, 1);
            if (principal.N == 0) return new Medida();
            var camisa = new Histograma(px, w, h, RegiaoCamisa);
            var medida = new Medida { Ok = true, P = principal.Cor, Camisa = camisa.Grupos(4) };
            var segunda = frente.Grupo(principal, Math.Max(1, principal.N / 12));
            if (segunda.N > 0)
            {
                medida.S = segunda.Cor;
                medida.R = (float)segunda.N / principal.N;
                return medida;
            }
            var toda = new Histograma(px, w, h, new[] { new[] { 0, 0, 1024, 770 } });
            var outra = toda.Grupo(principal, Math.Max(1, toda.Total / 40));
            medida.S = outra.N > 0 ? outra.Cor : principal.Cor;
            return medida;
        }

        // ----- cores na fonte: o retrato dos uniformes da partida -------------------
        private static void LimparFonte()
        {
            // Dropping the snapshot turns the source hooks off; setter hints and seen images are
            // forgotten with it.
            retrato = null;
            dicas.Clear();
            camisasVistas.Clear();
        }

        /// <summary>
        /// Rebuilds the snapshot from current data on every run; images are reapplied only when the
        /// signature changed, otherwise detached images are pruned. Shirt numbers are coloured
        /// afterwards.
        /// </summary>
        private static void AtualizarRetrato(long casa, long fora)
        {
            var novo = new Retrato { Casa = casa, Fora = fora };
            if (casa >= 0)
            {
                novo.KC = KitsJogo(casa);
                novo.GC = KitsJogoGk(casa);
                novo.LC = VestDe(casa, false);
                novo.GkC = VestDe(casa, true);
                novo.SelC = Escolheu(casa) ? novo.LC : null;
            }
            if (fora >= 0)
            {
                novo.KF = KitsJogo(fora);
                novo.GF = KitsJogoGk(fora);
                novo.LF = VestDe(fora, false);
                novo.GkF = VestDe(fora, true);
                novo.SelF = Escolheu(fora) ? novo.LF : null;
            }
            // Covers both ids, every worn colour set as hex, and the kit list sizes; any change
            // there can change how images map.
            novo.Assinatura = $"{casa}|{fora}|{Sig(novo.LC)}|{Sig(novo.LF)}|{Sig(novo.SelC)}|{Sig(novo.SelF)}|{Sig(novo.GkC)}|{Sig(novo.GkF)}|{novo.KC.Count}|{novo.KF.Count}|{novo.GC.Count}|{novo.GF.Count}";
            bool mudou = retrato == null || retrato.Assinatura != novo.Assinatura;
            retrato = novo;
            if (mudou) ReaplicarCamisas();
            else if (camisasVistas.Count > 0)
                DicionarioExt.RemoveAll(camisasVistas, v => v.Img == null || v.Img.panel == null);
            try { NumerosCamisas(); }
            catch (Exception ex)
            {
                if (camisaFonteLogs++ < 30) Plugin.Escrever("cores na fonte: ERRO nos numeros das camisinhas: " + ex.Message);
            }
        }

        /// <summary>
        /// Three hex colours, or "-" for a missing set.
        /// </summary>
        private static string Sig(Vest v)
        {
            return v != null ? Hex(v.P) + Hex(v.S) + Hex(v.F) : "-";
        }

        /// <summary>
        /// True when the player chose a shirt for the club.
        /// </summary>
        private static bool Escolheu(long clube)
        {
            return Selecao.Tem(clube) && Selecao.De(clube).Camisa != null;
        }

        /// <summary>
        /// Worn colours as a Vest; null when unavailable.
        /// </summary>
        private static Vest VestDe(long clube, bool gk)
        {
            if (!Vestidas(clube, gk, out var p, out var s, out var f)) return null;
            return new Vest { P = p, S = s, F = f };
        }

        /// <summary>
        /// Brings the next scan to 0.3 s after the last one started, never later than already
        /// planned; called after a source hook changes a colour.
        /// </summary>
        private static void PedirVarredura()
        {
            float quando = ultimaVarredura + 0.3f;
            if (quando < proxVarredura) proxVarredura = quando;
        }

        /// <summary>
        /// Source hook for a style setter's colour: replaces c in place and returns true when it
        /// changed. Ignores faint colours (alpha under 0.5) and setters whose bindings do not
        /// mention a kit; the side hint is read once per setter and cached.
        /// </summary>
        internal static bool NaFonte(SIStyleSetter s, ref Color c)
        {
            var rt = retrato;
            if (rt == null || s == null || c.a < 0.5f) return false;
            long id = s.Pointer.ToInt64();
            if (!dicas.TryGetValue(id, out var dica))
            {
                var ligacoes = (Ligacao(s, true) + " " + Ligacao(s, false)).ToLowerInvariant();
                if (!ligacoes.Contains("kit")) dica = -2;
                else
                {
                    bool daCasa = ligacoes.Contains("hometeam");
                    bool daFora = ligacoes.Contains("awayteam");
                    dica = daCasa && !daFora ? 0 : daFora && !daCasa ? 1 : -1;
                }
                dicas[id] = dica;
            }
            if (dica == -2) return false;
            if (!TrocarRetrato(rt, s, c, dica, out var nova)) return false;
            if (fonteLogs < 40 && fonteVistos.Add(Hex(c) + ">" + Hex(nova)))
            {
                fonteLogs++;
                Plugin.Escrever($"cores na fonte: setter {s.name} {Hex(c)} -> {Hex(nova)}");
            }
            c = nova;
            PedirVarredura();
            return true;
        }

        /// <summary>
        /// Like Trocar but against the snapshot: outfield game kits and each side's worn outfield
        /// colours, chosen or not. A near tie needs the hint or Lado; a side without worn colours,
        /// or an unchanged result, returns false.
        /// </summary>
        private static bool TrocarRetrato(Retrato r, VisualElement el, Color orig, int dica, out Color nova)
        {
            nova = orig;
            var noCasa = PapelEm(orig, r.KC);
            var noFora = PapelEm(orig, r.KF);
            if (noCasa.Dist > 0.03f && noFora.Dist > 0.03f) return false;
            int lado;
            if (noCasa.Dist <= 0.03f && noFora.Dist <= 0.03f && Math.Abs(noCasa.Dist - noFora.Dist) < 0.004f)
            {
                lado = dica >= 0 ? dica : Lado(el);
                if (lado < 0) return false;
            }
            else lado = noCasa.Dist <= noFora.Dist ? 0 : 1;
            var vest = lado == 0 ? r.LC : r.LF;
            if (vest == null) return false;
            int papel = lado == 0 ? noCasa.Papel : noFora.Papel;
            nova = papel == 1 ? vest.F : papel == 0 ? vest.P : vest.S;
            nova.a = orig.a;
            return Dist(nova, orig) > 0.004f;
        }

        /// <summary>
        /// Source hook for an image's three replacement colours: records them (except while
        /// reapplying), maps them to the chosen kit and changes them in place. The font colour
        /// saved here later colours the shirt's number and name.
        /// </summary>
        internal static void CamisaNaFonte(SI.UI.Image img, ref Color32 r, ref Color32 g, ref Color32 b)
        {
            var rt = retrato;
            if (rt == null || img == null) return;
            long id = img.Pointer.ToInt64();
            if (!camisasVistas.TryGetValue(id, out var vista))
            {
                vista = new Vista { Img = img };
                // Tracking stops at 600 images; later ones are still mapped but neither reapplied
                // nor numbered.
                if (camisasVistas.Count < 600) camisasVistas[id] = vista;
            }
            if (!reaplicando)
            {
                vista.R = r;
                vista.G = g;
                vista.B = b;
            }
            // No mapping clears the applied state, so NumerosCamisas restores that image's texts.
            if (!Mapear(rt, r, g, b, out var nr, out var ng, out var nb, out var rotulo, out var vest))
            {
                vista.Aplicada = "";
                vista.Fonte = null;
                if (camisaFonteLogs < 30 && fonteVistos.Add("cam?" + Hex(r) + Hex(g) + Hex(b)))
                {
                    camisaFonteLogs++;
                    Plugin.Escrever($"cores na fonte: camisinha {img.name} {Hex(r)}/{Hex(g)}/{Hex(b)}: {rotulo}");
                }
                return;
            }
            if (camisaFonteLogs < 30 && fonteVistos.Add("cam" + Hex(r) + Hex(g) + Hex(b) + Hex(nr)))
            {
                camisaFonteLogs++;
                Plugin.Escrever($"cores na fonte: camisinha {img.name} {Hex(r)}/{Hex(g)}/{Hex(b)} -> {Hex(nr)}/{Hex(ng)}/{Hex(nb)} ({rotulo})");
            }
            r = nr;
            g = ng;
            b = nb;
            vista.Aplicada = Hex(nr) + Hex(ng) + Hex(nb);
            vista.Fonte = vest.F;
            if (!reaplicando) PedirVarredura();
        }

        /// <summary>
        /// Finds the game kit of either club, outfield or goalkeeper, that best explains the three
        /// colours, then maps each matched colour to the chosen one. Only kits with the shirt
        /// background among the matches count; more matches win, then a smaller summed distance; an
        /// equal score from the other club makes it ambiguous.
        /// </summary>
        private static bool Mapear(Retrato rt, Color32 r, Color32 g, Color32 b, out Color32 nr, out Color32 ng, out Color32 nb, out string rotulo, out Vest vest)
        {
            nr = r;
            ng = g;
            nb = b;
            rotulo = "";
            vest = null;
            Vest v = null;
            var cs = new Color[] { r, g, b };
            KitJogo melhor = null;
            long clube = -1;
            bool gk = false;
            int acertos = 0;
            float soma = 99f;
            bool empate = false;

            void Testar(List<KitJogo> kits, long time, bool goleiro)
            {
                if (time < 0) return;
                foreach (var kit in kits)
                {
                    int bate = 0;
                    float dist = 0f;
                    bool temFundo = false;
                    foreach (var cor in cs)
                    {
                        var (d, papel) = PapelNaCamisa(cor, kit);
                        // E.g. r 0.01 from a home kit's background, g 0.02 from its detail, b
                        // matching nothing: 2 matches, sum 0.03.
                        if (d > 0.03f) continue;
                        bate++;
                        dist += d;
                        if (papel == 0) temFundo = true;
                    }
                    if (!temFundo) continue;
                    if (bate > acertos || bate == acertos && dist < soma - 0.001f)
                    {
                        melhor = kit;
                        clube = time;
                        gk = goleiro;
                        acertos = bate;
                        soma = dist;
                        empate = false;
                    }
                    else if (bate == acertos && Math.Abs(dist - soma) <= 0.001f && time != clube) empate = true;
                }
            }

            // Maps one colour by its role in the best kit: detail to secondary, background to
            // primary, outline to primary when that kit's outline equals its background (within
            // 0.03) and to secondary otherwise. Unmatched colours stay, and alpha is always kept.
            Color32 Um(Color cor, Color32 orig)
            {
                var (d, papel) = PapelNaCamisa(cor, melhor);
                if (d > 0.03f) return orig;
                Color nova = papel == 1 ? v.S : papel == 0 ? v.P : Dist(melhor.CamisaContorno, melhor.CamisaFundo) <= 0.03f ? v.P : v.S;
                Color32 saida = nova;
                saida.a = orig.a;
                return saida;
            }

            // Order matters for ties: home outfield, home goalkeeper, away outfield, away
            // goalkeeper; a later kit takes over only when strictly better.
            Testar(rt.KC, rt.Casa, false);
            Testar(rt.GC, rt.Casa, true);
            Testar(rt.KF, rt.Fora, false);
            Testar(rt.GF, rt.Fora, true);
            if (melhor == null)
            {
                rotulo = "nao e kit dos times da partida";
                return false;
            }
            if (empate)
            {
                rotulo = "os dois times tem essas cores";
                return false;
            }
            bool ehCasa = clube == rt.Casa;
            // Outfield uses colours only when the player chose a shirt (Sel*), so unchosen kits
            // keep the game's colours; goalkeepers use the chosen goalkeeper colours.
            v = gk ? (ehCasa ? rt.GkC : rt.GkF) : (ehCasa ? rt.SelC : rt.SelF);
            rotulo = $"clube {clube}{(gk ? " goleiro" : "")} {melhor.Tipo}";
            if (v == null)
            {
                rotulo = rotulo + ": sem escolha, fica a do jogo";
                return false;
            }
            nr = Um(cs[0], r);
            ng = Um(cs[1], g);
            nb = Um(cs[2], b);
            vest = v;
            // True only when at least one colour changed.
            return !nr.Equals(r) || !ng.Equals(g) || !nb.Equals(b);
        }

        /// <summary>
        /// Nearest of a kit's shirt background (0), detail (1) and outline (2); a later one must be
        /// closer by over 0.0001.
        /// </summary>
        private static (float Dist, int Papel) PapelNaCamisa(Color c, KitJogo k)
        {
            float melhor = Dist(c, k.CamisaFundo);
            int papel = 0;
            float d = Dist(c, k.CamisaDetalhe);
            if (d < melhor - 0.0001f)
            {
                melhor = d;
                papel = 1;
            }
            d = Dist(c, k.CamisaContorno);
            if (d < melhor - 0.0001f)
            {
                melhor = d;
                papel = 2;
            }
            return (melhor, papel);
        }

        /// <summary>
        /// After the snapshot changed, every tracked image whose mapping would now differ from what
        /// was applied is given its stored game colours again and reapplied.
        /// </summary>
        private static void ReaplicarCamisas()
        {
            DicionarioExt.RemoveAll(camisasVistas, v => v.Img == null || v.Img.panel == null);
            var rt = retrato;
            if (rt == null || camisasVistas.Count == 0) return;
            int refeitas = 0;
            foreach (var vista in camisasVistas.Values)
            {
                var agora = Mapear(rt, vista.R, vista.G, vista.B, out var nr, out var ng, out var nb, out _, out _) ? Hex(nr) + Hex(ng) + Hex(nb) : "";
                if (agora == vista.Aplicada) continue;
                // reaplicando is set around the two calls and cleared in finally, even when they
                // throw.
                reaplicando = true;
                try
                {
                    vista.Img.SetupImageColourReplacements(vista.R, vista.G, vista.B);
                    vista.Img.ReapplyImageFromAddressableID();
                    refeitas++;
                }
                catch (Exception ex)
                {
                    if (camisaFonteLogs++ < 30) Plugin.Escrever("cores na fonte: ERRO ao refazer camisinha: " + ex.Message);
                }
                finally
                {
                    reaplicando = false;
                }
            }
            if (refeitas > 0) Plugin.Escrever($"cores na fonte: {refeitas} camisinha(s) refeitas com o uniforme vestido");
        }

        /// <summary>
        /// Images with a mapping get their number and name texts coloured with the saved font
        /// colour, the texts found again when any is gone; images that lost their mapping have
        /// those texts restored once.
        /// </summary>
        private static void NumerosCamisas()
        {
            if (camisasVistas.Count == 0) return;
            foreach (var vista in camisasVistas.Values)
            {
                if (vista.Img == null || vista.Img.panel == null) continue;
                if (vista.Fonte.HasValue)
                {
                    if (vista.Textos == null || vista.Textos.Count == 0 || vista.Textos.Exists(t => t == null || t.panel == null))
                        vista.Textos = TextosDaCamisa(vista.Img);
                    if (vista.Textos.Count == 0) continue;
                    foreach (var t in vista.Textos) Sobrepor(t, vista.Fonte.Value);
                    if (!vista.Pintados && numerosLogs < 12 && fonteVistos.Add("num" + vista.Img.name + Hex(vista.Fonte.Value)))
                    {
                        numerosLogs++;
                        Plugin.Escrever($"cores na fonte: numero/nome da camisinha {vista.Img.name} ({vista.Textos.Count} texto(s)) -> {Hex(vista.Fonte.Value)}");
                    }
                    vista.Pintados = true;
                }
                else if (vista.Pintados)
                {
                    if (vista.Textos != null)
                        foreach (var t in vista.Textos)
                            if (t != null && t.panel != null) Desfazer(t);
                    vista.Pintados = false;
                }
            }
        }

        /// <summary>
        /// Number and name texts: those of the nearest tactics shirt among the image and four
        /// ancestors; otherwise up to four SIText elements whose centre lies inside the image's
        /// box, searched below the parent and inside the image.
        /// </summary>
        private static List<VisualElement> TextosDaCamisa(SI.UI.Image img)
        {
            var lista = new List<VisualElement>();
            VisualElement atual = img;
            for (int i = 0; i < 5 && atual != null; i++, atual = atual.hierarchy.parent)
            {
                var camisa = atual.TryCast<FMTacticsShirt>();
                if (camisa == null) continue;
                try
                {
                    if (camisa.m_shirtNumberText != null) lista.Add(camisa.m_shirtNumberText);
                }
                catch { }
                try
                {
                    if (camisa.m_shirtNameText != null) lista.Add(camisa.m_shirtNameText);
                }
                catch { }
                return lista;
            }
            var caixa = img.worldBound;
            if (!(caixa.width > 2f) || !(caixa.height > 2f)) return lista;
            var pai = img.hierarchy.parent;
            if (pai != null) TextosSobre(pai, caixa, lista, 0);
            TextosSobre(img, caixa, lista, 1);
            return lista;
        }

        /// <summary>
        /// Descent stops at the first SIText on a branch; depth stops at 4.
        /// </summary>
        private static void TextosSobre(VisualElement e, Rect caixa, List<VisualElement> l, int nivel)
        {
            if (e == null || nivel > 4 || e.name == NomeCopia || l.Count >= 4) return;
            if (nivel > 0 && e.TryCast<SIText>() != null)
            {
                var centro = e.worldBound.center;
                if (caixa.Contains(centro) && !l.Exists(x => x.Pointer == e.Pointer)) l.Add(e);
                return;
            }
            for (int i = 0; i < e.hierarchy.childCount; i++) TextosSobre(e.hierarchy[i], caixa, l, nivel + 1);
        }

        /// <summary>
        /// Source hook for charts: applies the snapshot's worn outfield primaries and logs the
        /// first change of each chart kind.
        /// </summary>
        internal static void GraficoNaFonte(FMMatchMomentumChart im, FMXGMatchStoryChart xg)
        {
            var rt = retrato;
            if (rt == null) return;
            if (PintarGraficoCom(im, xg, rt.LC?.P, rt.LF?.P) > 0 && fonteLogs < 40 && fonteVistos.Add(im != null ? "impeto" : "xg"))
            {
                fonteLogs++;
                Plugin.Escrever("cores na fonte: grafico de " + (im != null ? "impeto" : "xG") + " com as cores dos uniformes");
            }
        }

        // Histograma de cores da textura (4 bits por canal) nas regiões pedidas, em coordenadas de 1024.
        internal sealed class Histograma
        {
            /// <summary>
            /// Total counts opaque samples; 4096 bins, 16 levels per channel, each with a sample
            /// count and channel sums.
            /// </summary>
            internal int Total;
            private readonly int[] conta = new int[4096];
            private readonly long[] somaR = new long[4096];
            private readonly long[] somaG = new long[4096];
            private readonly long[] somaB = new long[4096];

            internal Histograma(Il2CppStructArray<Color32> px, int w, int h, int[][] regioes)
            {
                // Samples every passo-th pixel both ways: 1 for textures under 512 wide, 4 for
                // 1024.
                int passo = Math.Max(1, w / 256);
                foreach (var r in regioes)
                {
                    // Region scaled from the 1024 grid; on a 2048-wide texture x 356 becomes pixel
                    // 712. The far edges are clamped to the texture.
                    int x0 = r[0] * w / 1024;
                    int y0 = r[1] * h / 1024;
                    int x1 = Math.Min(w, (r[0] + r[2]) * w / 1024);
                    int y1 = Math.Min(h, (r[1] + r[3]) * h / 1024);
                    for (int y = y0; y < y1; y += passo)
                    {
                        // y counts from the top; rows are read from the bottom-up pixel array.
                        int linha = (h - 1 - y) * w;
                        for (int x = x0; x < x1; x += passo)
                        {
                            var c = px[linha + x];
                            // Samples under half opaque are ignored.
                            if (c.a < 128) continue;
                            // Bin from the top 4 bits of each channel: (200, 100, 50) goes to
                            // 12·256 + 6·16 + 3 = 3171.
                            int caixa = c.r >> 4 << 8 | c.g >> 4 << 4 | c.b >> 4;
                            conta[caixa]++;
                            somaR[caixa] += c.r;
                            somaG[caixa] += c.g;
                            somaB[caixa] += c.b;
                            Total++;
                        }
                    }
                }
            }

            /// <summary>
            /// Mean colour of one bin; callers only ask for non-empty bins.
            /// </summary>
            private Color Media(int caixa)
            {
                return new Color((float)somaR[caixa] / conta[caixa] / 255f, (float)somaG[caixa] / conta[caixa] / 255f, (float)somaB[caixa] / conta[caixa] / 255f, 1f);
            }

            /// <summary>
            /// One cluster: the fullest bin with at least minimo samples (and, given fora, at least
            /// 0.5 from it) seeds a running mean; every other bin within 0.2 of the current mean
            /// joins, unless within 0.3 of fora, and moves the mean. Bins are visited from fullest
            /// to emptiest, so the result depends on that order. N is 0 when no seed qualifies.
            /// </summary>
            internal Resultado Grupo(Resultado fora, int minimo)
            {
                var ordem = Enumerable.Range(0, 4096).Where(i => conta[i] > 0).OrderByDescending(i => conta[i]).ToList();
                int semente = ordem.FirstOrDefault(i => conta[i] >= minimo && (fora == null || Dist(Media(i), fora.Cor) >= 0.5f), -1);
                if (semente < 0) return new Resultado();
                var cor = Media(semente);
                long n = conta[semente];
                double r = cor.r * n, g = cor.g * n, b = cor.b * n;
                foreach (var i in ordem)
                {
                    if (i == semente) continue;
                    var m = Media(i);
                    if (Dist(m, cor) >= 0.2f) continue;
                    if (fora != null && Dist(m, fora.Cor) < 0.3f) continue;
                    r += m.r * conta[i];
                    g += m.g * conta[i];
                    b += m.b * conta[i];
                    n += conta[i];
                    cor = new Color((float)(r / n), (float)(g / n), (float)(b / n), 1f);
                }
                return new Resultado { Cor = cor, N = (int)n };
            }

            /// <summary>
            /// Up to maximo clusters by the same growth rule, each seeded by the fullest remaining
            /// bin while it holds at least 1/40 of all samples (100 of 4000). After each, its
            /// members and any bin within 0.3 of its final colour are removed; fractions are of
            /// Total.
            /// </summary>
            internal List<(Color Cor, float Fracao)> Grupos(int maximo)
            {
                var grupos = new List<(Color Cor, float Fracao)>();
                if (Total == 0) return grupos;
                var ordem = Enumerable.Range(0, 4096).Where(i => conta[i] > 0).OrderByDescending(i => conta[i]).ToList();
                int minimo = Math.Max(1, Total / 40);
                while (grupos.Count < maximo && ordem.Count > 0 && conta[ordem[0]] >= minimo)
                {
                    int semente = ordem[0];
                    var cor = Media(semente);
                    long n = conta[semente];
                    double r = cor.r * n, g = cor.g * n, b = cor.b * n;
                    var membros = new HashSet<int> { semente };
                    foreach (var i in ordem)
                    {
                        if (i == semente) continue;
                        var m = Media(i);
                        if (Dist(m, cor) >= 0.2f) continue;
                        r += m.r * conta[i];
                        g += m.g * conta[i];
                        b += m.b * conta[i];
                        n += conta[i];
                        membros.Add(i);
                        cor = new Color((float)(r / n), (float)(g / n), (float)(b / n), 1f);
                    }
                    grupos.Add((cor, (float)n / Total));
                    var final = cor;
                    ordem.RemoveAll(i => membros.Contains(i) || Dist(Media(i), final) < 0.3f);
                }
                return grupos;
            }

            /// <summary>
            /// Cluster mean and sample count; N 0 means no cluster.
            /// </summary>
            internal sealed class Resultado
            {
                internal Color Cor;
                internal int N;
            }
        }
    }
}
