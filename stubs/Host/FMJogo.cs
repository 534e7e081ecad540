/*
 * STAND-IN, not the real host. The game's own data and its match set-up, for the game stand-in
 * program: JogoFM keeps what the game ships (licensed kit textures by club and kit type, 2D kits,
 * sleeve patches, ball textures, each club's kit colours) and plays the game's part of a match in
 * the game's order, one step a frame: the kit look-ups, the character factory creating each side's
 * outfield players and goalkeeper (one a frame) into a "Character Kits Array", the referee and two
 * assistants into their own array, the adboards' match details, the ball manager's assets and a
 * ball in the scene. PixelsFM is the CPU drawing the game's kit writers use.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using FM.Graphics.CharacterBuilder.AssetRegistry;
using FM.Graphics.CharacterBuilder.KitCreator;
using FM.Graphics.Props;
using FM.Graphics.StadiumBuilder;
using FM.Match;
using FM.UI;
using SI.Bindable;
using SI.Match;
using UnityEngine;
using GraphicsUtils = FM.Graphics.GraphicsUtils;
using KitType = FM.Graphics.GraphicsUtils.KitType;
using Object = UnityEngine.Object;

namespace Hospedeiro
{
    /// <summary>What the game program asks for when it starts a match.</summary>
    public sealed class DadosPartida
    {
        public long Casa, Fora;
        public string NomeCasa = "", NomeFora = "";
        /// <summary>The outfield kit each side wears (Home, Away or Third); goalkeepers wear the matching goalkeeper kit.</summary>
        public KitType KitCasa = KitType.Home, KitFora = KitType.Away;
        public int Competicao, SubCompeticao, Nacao;
        public string NomeCompeticao = "";
        public bool Inverno;
        /// <summary>A women's match: the environment's MatchGender and the players' IsMale say so.</summary>
        public bool Feminino;
        /// <summary>Outfield players created per side, each in its own slot with its own number.</summary>
        public int JogadoresDeLinha = 1;
        /// <summary>Width and height of the kit texture arrays.</summary>
        public int Tamanho = 1024;
    }

    /// <summary>One slot written by the factory.</summary>
    public sealed class VagaFM
    {
        /// <summary>0 home, 1 away, -1 officials.</summary>
        public int Lado;
        public bool Goleiro;
        public int Indice;
        public int Numero;
        public long Clube;
        public KitType Tipo;
        public override string ToString() => Lado < 0 ? $"oficial {Indice}" : $"{(Lado == 0 ? "casa" : "fora")} {(Goleiro ? "goleiro" : "linha")} #{Numero} vaga {Indice} ({Clube} {Tipo})";
    }

    /// <summary>A match the game set up: its objects, as they come.</summary>
    public sealed class PartidaFM
    {
        public DadosPartida Dados;
        public MatchReference Referencia;
        public MatchEnvironmentSetup Ambiente;
        public MatchCharacterFactory Fabrica;
        public Mesh MalhaNumero;
        /// <summary>The players' "Character Kits Array" and the officials' own one.</summary>
        public Texture2DArray Kits, KitsOficiais;
        public readonly List<VagaFM> Vagas = new List<VagaFM>();
        public readonly List<GameObject> Personagens = new List<GameObject>();
        public GameObject Estadio;
        public BallManager GerenteDaBola;
        public GameObject Bola;
        public BallLocator Locator;
        /// <summary>Fim has run: the kit arrays are gone.</summary>
        public bool Terminada;
    }

    /// <summary>The game's data and its part in a match.</summary>
    public static class JogoFM
    {
        // ---------------------------------------------------------------- the game's data

        // The game's licensed 3D and 2D (tactics icon) kits of each club: their resource ids are the textures' names.
        private static readonly Dictionary<(long, KitType), string> licenciados = new Dictionary<(long, KitType), string>();
        private static readonly Dictionary<string, Texture2D> recursos = new Dictionary<string, Texture2D>(StringComparer.Ordinal);
        private static readonly Dictionary<(long, KitType), string> kits2D = new Dictionary<(long, KitType), string>();
        private static readonly Dictionary<string, Texture2D> recursos2D = new Dictionary<string, Texture2D>(StringComparer.Ordinal);
        private static readonly Dictionary<(int, bool), (Texture2D, Texture2D, Texture2D)> bolas = new Dictionary<(int, bool), (Texture2D, Texture2D, Texture2D)>();
        private static readonly Dictionary<string, Texture2D> guardadas = new Dictionary<string, Texture2D>(StringComparer.Ordinal);

        /// <summary>
        /// Reads a folder of the game's kits: "&lt;club&gt;_&lt;home|away|third&gt;.png" and
        /// "&lt;club&gt;_gk_&lt;home|away|third&gt;.png" (3D, named after the file without .png), and the same
        /// names ending "_2d.png" (2D icons). Returns how many were registered.
        /// </summary>
        public static int CarregarPastaDeKits(string pasta)
        {
            if (!Directory.Exists(pasta)) return 0;
            int n = 0;
            foreach (var arq in Directory.GetFiles(pasta, "*.png").OrderBy(x => x, StringComparer.Ordinal))
            {
                var nome = Path.GetFileNameWithoutExtension(arq);
                var m = Regex.Match(nome, "^(\\d+)_(gk_)?(home|away|third)(_2d)?$", RegexOptions.IgnoreCase);
                if (!m.Success) continue;
                var tipo = TipoDeNome(m.Groups[3].Value, m.Groups[2].Success);
                var tex = new Texture2D(2, 2, TextureFormat.RGBA32, true) { name = nome };
                if (!ImageConversion.LoadImage(tex, File.ReadAllBytes(arq))) { Object.Destroy(tex); continue; }
                var chave = (long.Parse(m.Groups[1].Value), tipo);
                if (m.Groups[4].Success) { kits2D[chave] = nome; recursos2D[nome] = tex; }
                else
                {
                    tex.hideFlags |= HideFlags.DontUnloadUnusedAsset;
                    licenciados[chave] = nome;
                    recursos[nome] = tex;
                }
                n++;
            }
            return n;
        }

        // ---- what the game's code asks of its data

        public static string IdLicenciado(long clube, KitType tipo) => licenciados.TryGetValue((clube, tipo), out var id) ? id : null;
        public static Texture2D TexturaLicenciada(string id) => id != null && recursos.TryGetValue(id, out var t) && t != null ? t : null;
        public static string IdKit2D(long clube, KitType tipo) => kits2D.TryGetValue((clube, tipo), out var id) ? id : null;
        public static Texture2D TexturaKit2D(string id) => id != null && recursos2D.TryGetValue(id, out var t) && t != null ? t : null;

        /// <summary>The club's colours for a kit: plain colours of the club's own (from its id).</summary>
        public static PlayerKitSetup CoresDe(long clube, KitType tipo)
        {
            float h = (float)((clube * 0.6180339887) % 1.0);
            Color Hsv(float hh, float ss, float vv) => Color.HSVToRGB(((hh % 1f) + 1f) % 1f, ss, vv);
            Color principal = Hsv(h, 0.75f, 0.8f), branco = new Color(0.96f, 0.96f, 0.96f), escuro = Hsv(h + 0.5f, 0.6f, 0.3f);
            return tipo switch
            {
                KitType.Home => Setup((int)(clube % 4), principal, branco, principal * 0.6f, branco, principal, principal, branco),
                KitType.Away => Setup(0, branco, principal, principal, principal, branco, branco, principal),
                KitType.Third => Setup(2, escuro, principal, escuro * 0.6f, escuro, principal, escuro, principal),
                KitType.GoalkeeperHome => Setup(0, Hsv(h + 0.33f, 0.8f, 0.75f), Color.black, Color.black, Color.black, Hsv(h + 0.33f, 0.8f, 0.75f), Hsv(h + 0.33f, 0.8f, 0.75f), Color.black),
                KitType.GoalkeeperAway => Setup(0, new Color(0.95f, 0.85f, 0.1f), Color.black, Color.black, Color.black, Color.black, new Color(0.95f, 0.85f, 0.1f), Color.black),
                _ => Setup(0, new Color(0.3f, 0.3f, 0.3f), Color.white, Color.black, new Color(0.3f, 0.3f, 0.3f), Color.white, new Color(0.3f, 0.3f, 0.3f), Color.white),
            };
        }

        private static PlayerKitSetup Setup(int estilo, Color fundo, Color frente, Color contorno, Color calcao, Color calcaoFrente, Color meiao, Color meiaoFrente) => new PlayerKitSetup
        {
            shirtStyle = estilo, shirtBackgroundColor = fundo, shirtForegroundColor = frente, shirtOutlineColor = contorno,
            shortsStyle = 1, shortsBackgroundColor = calcao, shortsForegroundColor = calcaoFrente,
            socksStyle = 1, socksBackgroundColor = meiao, socksForegroundColor = meiaoFrente,
        };

        /// <summary>The number's colour on a shirt: black on light shirts, white on dark ones.</summary>
        public static Color CorDoNumero(Color camisa) => camisa.grayscale > 0.6f ? Color.black : Color.white;

        /// <summary>The back number the game renders for a player: the digits in the colour on a transparent 128x128 texture.</summary>
        public static Texture2D TexturaDoNumero(int numero, Color cor)
        {
            Color32 c = cor;
            return Guardada($"numero|{numero}|{c.r},{c.g},{c.b}", "kit_number_" + numero, 128, () => PixelsFM.Digitos(numero.ToString(), 128, 128, new Color32(c.r, c.g, c.b, 255)));
        }

        /// <summary>The sleeve patch under the key: the competition's badge (gold for champions).</summary>
        public static Texture2D TexturaDaManga(string chave, int competicao, bool campeao)
        {
            if (chave == null) return null;
            return Guardada("manga|" + chave, chave, 64, () => PixelsFM.Disco(64, campeao ? new Color(0.85f, 0.7f, 0.2f) : Color.HSVToRGB((float)((competicao * 0.381966) % 1.0), 0.7f, 0.7f)));
        }

        /// <summary>A competition's ball textures: a white (winter: orange) ball with dark panels.</summary>
        public static (Texture2D cor, Texture2D normal, Texture2D ao) TexturasDaBola(int competicao, bool inverno)
        {
            if (bolas.TryGetValue((competicao, inverno), out var b) && b.Item1 != null) return b;
            var tex = new Texture2D(256, 256, TextureFormat.RGBA32, true) { name = $"ball_{competicao}{(inverno ? "_winter" : "")}_albedo", hideFlags = HideFlags.DontUnloadUnusedAsset };
            tex.SetPixels32(PixelsFM.Gomos(256, inverno ? new Color32(245, 130, 20, 255) : new Color32(245, 245, 245, 255), new Color32(25, 25, 30, 255)));
            tex.Apply(true);
            b = (tex, Plana("ball_normal", new Color32(128, 128, 255, 255)), Plana("ball_ao", new Color32(255, 255, 255, 255)));
            bolas[(competicao, inverno)] = b;
            return b;
        }

        /// <summary>The 2D kit icon's mask for a style: shirt body red, the style's detail green, outline blue.</summary>
        public static Texture2D MascaraKit2D(string endereco, int estilo)
            => Guardada("mask|" + estilo, "kit2d_mask_" + estilo, 64, () => PixelsFM.Mascara(64, estilo));

        private static Texture2D Plana(string nome, Color32 c) => Guardada("plana|" + nome, nome, 4, () => Enumerable.Repeat(c, 16).ToArray());

        /// <summary>
        /// A small n x n picture the game keeps for the session (not unloaded), made once per key from
        /// its pixels (bottom row first).
        /// </summary>
        public static Texture2D Guardada(string chave, string nome, int n, Func<Color32[]> pixels)
        {
            if (guardadas.TryGetValue(chave, out var t) && t != null) return t;
            t = new Texture2D(n, n, TextureFormat.RGBA32, false) { name = nome, hideFlags = HideFlags.DontUnloadUnusedAsset };
            t.SetPixels32(pixels());
            t.Apply(false);
            return guardadas[chave] = t;
        }

        /// <summary>A readable w x h copy of any texture, read back through a render target (bilinear scaling).</summary>
        public static Texture2D Legivel(Texture fonte, int w, int h)
        {
            var anterior = RenderTexture.active;
            var rt = RenderTexture.GetTemporary(w, h, 0, RenderTextureFormat.ARGB32);
            try
            {
                Graphics.Blit(fonte, rt);
                RenderTexture.active = rt;
                var t = new Texture2D(w, h, TextureFormat.RGBA32, false) { name = fonte.name };
                t.ReadPixels(new Rect(0, 0, w, h), 0, 0, false);
                t.Apply(false);
                return t;
            }
            finally
            {
                RenderTexture.active = anterior;
                RenderTexture.ReleaseTemporary(rt);
            }
        }

        private static KitType TipoDeNome(string slot, bool goleiro)
        {
            var t = slot.ToLowerInvariant() switch { "away" => KitType.Away, "third" => KitType.Third, _ => KitType.Home };
            return goleiro ? GraphicsUtils.GoalkeeperKitFor(t) : t;
        }

        // ---------------------------------------------------------------- the match

        /// <summary>The last match started (also after Fim, until the next one).</summary>
        public static PartidaFM Atual { get; private set; }

        /// <summary>Plays the game's part of a match at once, running one frame (Motor.Rodar) after each step.</summary>
        public static PartidaFM Partida(DadosPartida dados)
        {
            var p = Nova(dados);
            var passos = Passos(p);
            while (passos.MoveNext()) Motor.Rodar();
            return p;
        }

        /// <summary>The match ends: the game destroys its kit arrays and the characters. The ball and the stadium stay until the next match.</summary>
        public static void Fim()
        {
            var p = Atual;
            if (p == null || p.Terminada) return;
            p.Terminada = true;
            foreach (var g in p.Personagens) if (g != null) Object.Destroy(g);
            p.Personagens.Clear();
            if (p.Kits != null) Object.Destroy(p.Kits);
            if (p.KitsOficiais != null) Object.Destroy(p.KitsOficiais);
            if (p.MalhaNumero != null) Object.Destroy(p.MalhaNumero);
            p.Fabrica = null;
        }

        /// <summary>Destroys what the last match left in the scene (stadium, ball manager, ball).</summary>
        public static void RemoverCena()
        {
            var p = Atual;
            if (p == null) return;
            if (p.Bola != null) Object.Destroy(p.Bola);
            if (p.GerenteDaBola != null) Object.Destroy(p.GerenteDaBola.gameObject);
            if (p.Estadio != null) Object.Destroy(p.Estadio);
        }

        private static PartidaFM Nova(DadosPartida d)
        {
            if (d == null) throw new ArgumentNullException(nameof(d));
            Fim();
            RemoverCena();
            var p = new PartidaFM { Dados = d };
            Atual = p;
            return p;
        }

        /// <summary>The game's steps; each is followed by a yield, so the next runs on the next frame.</summary>
        private static IEnumerator Passos(PartidaFM p)
        {
            var d = p.Dados;
            int tam = Math.Max(16, d.Tamanho);
            var gkCasa = GraphicsUtils.GoalkeeperKitFor(d.KitCasa);
            var gkFora = GraphicsUtils.GoalkeeperKitFor(d.KitFora);

            // 1. The match's data and environment; the game looks up each side's kit.
            p.Referencia = Referencia(d);
            KitMaterials.TryGetLicensedKitTextureResourceID(d.Casa, d.KitCasa, out _);
            KitMaterials.TryGetLicensedKitTextureResourceID(d.Fora, d.KitFora, out _);
            p.Ambiente = new MatchEnvironmentSetup
            {
                homeTeamKit = Lado(d.Casa, d.KitCasa, gkCasa),
                awayTeamKit = Lado(d.Fora, d.KitFora, gkFora),
                MatchGender = d.Feminino ? MatchGender.Female : MatchGender.Male,
                competitionId = d.Competicao,
                refereeKitSetup = Setup(0, new Color(0.08f, 0.08f, 0.08f), new Color(0.9f, 0.9f, 0.9f), Color.black, new Color(0.08f, 0.08f, 0.08f), new Color(0.08f, 0.08f, 0.08f), new Color(0.08f, 0.08f, 0.08f), new Color(0.9f, 0.9f, 0.9f)),
            };
            p.Ambiente.assistantKitSetup = p.Ambiente.refereeKitSetup;
            var registro = new KitBuilderRegistry();
            var descritor = new RenderTextureDescriptor(tam, tam, RenderTextureFormat.ARGB32, 0);
            p.MalhaNumero = MalhaDoNumero();
            int linha = Math.Max(1, d.JogadoresDeLinha);
            p.Kits = new Texture2DArray(tam, tam, 2 * (linha + 1), TextureFormat.RGBA32, false, false) { name = "Character Kits Array" };
            p.Fabrica = new MatchCharacterFactory(p.Ambiente, registro, descritor, p.MalhaNumero);
            yield return null;

            // 2. Each side's outfield players, then its goalkeeper: one character a frame.
            int[] numerosLinha = { 10, 7, 8, 9, 11, 4, 5, 6, 2, 3, 14, 15, 16, 17, 18, 19, 20, 21, 22, 23 };
            int indice = 0;
            for (int lado = 0; lado < 2; lado++)
            {
                long clube = lado == 0 ? d.Casa : d.Fora;
                for (int j = 0; j <= linha; j++)
                {
                    if (p.Terminada) yield break;
                    bool gk = j == linha;
                    int numero = gk ? 1 : numerosLinha[j % numerosLinha.Length];
                    var setup = new MatchCharacterSetup
                    {
                        EntityKind = CharacterEntityKind.Player,
                        teamID = lado,
                        IsGoalkeeper = gk,
                        IsMale = !d.Feminino,
                        kitType = gk ? (lado == 0 ? gkCasa : gkFora) : (lado == 0 ? d.KitCasa : d.KitFora),
                        shirtNumber = numero,
                        shirtName = (gk ? "Goalkeeper " : "Player ") + numero,
                    };
                    p.Vagas.Add(new VagaFM { Lado = lado, Goleiro = gk, Indice = indice, Numero = numero, Clube = clube, Tipo = setup.kitType });
                    Conduzir(p.Fabrica.CreateMatchCharacter(setup, p.Kits, indice));
                    indice++;
                    yield return null;
                }
            }

            // 3. The referee and the two assistants, generic kits without numbers, slots 0..2 of their own array.
            if (p.Terminada) yield break;
            p.KitsOficiais = new Texture2DArray(tam, tam, 3, TextureFormat.RGBA32, false, false) { name = "Character Kits Array Officials" };
            for (int i = 0; i < 3; i++)
            {
                var setup = new MatchCharacterSetup
                {
                    EntityKind = i == 0 ? CharacterEntityKind.Referee : CharacterEntityKind.AssistantReferee,
                    teamID = -1,
                    shirtName = i == 0 ? "Referee" : "Assistant " + i,
                };
                p.Vagas.Add(new VagaFM { Lado = -1, Indice = i });
                Conduzir(p.Fabrica.CreateMatchCharacter(setup, p.KitsOficiais, i));
            }
            yield return null;

            // 4. The stadium learns the match details; the ball manager loads the competition's ball.
            p.Estadio = new GameObject("Stadium");
            p.Estadio.AddComponent<AdboardsGenerator>().SetMatchDetails(d.Competicao, d.SubCompeticao, d.Nacao, d.Casa, d.Fora);
            var gerente = new GameObject("Ball Manager");
            p.GerenteDaBola = gerente.AddComponent<BallManager>();
            p.GerenteDaBola.LoadBallAssets(d.Competicao, d.Inverno);
            yield return null;

            // 5. The ball in the scene, textured by the ball manager.
            p.Bola = new GameObject("Match Ball");
            var mf = p.Bola.AddComponent<MeshFilter>();
            mf.sharedMesh = Esfera("match_ball", 0.11f, 16, 24);
            var mat = new Material(Shader.Find("Universal Render Pipeline/Lit")) { name = "Match Ball Material" };
            var mr = p.Bola.AddComponent<MeshRenderer>();
            mr.sharedMaterial = mat;
            p.Locator = p.Bola.AddComponent<BallLocator>();
            p.Locator.m_material = mat;
            p.GerenteDaBola.ApplyTo(p.Locator);
            yield return null;
        }

        private static TeamKitSetup Lado(long clube, KitType tipo, KitType tipoGk)
        {
            var linha = CoresDe(clube, tipo);
            var goleiro = CoresDe(clube, tipoGk);
            return new TeamKitSetup
            {
                teamID = clube,
                kitType = tipo,
                goalkeeperKitType = tipoGk,
                outfieldKitSetup = linha,
                goalkeeperKitSetup = goleiro,
                numberColour = CorDoNumero(linha.shirtBackgroundColor),
                goalkeeperNumberColour = CorDoNumero(goleiro.shirtBackgroundColor),
            };
        }

        private static MatchReference Referencia(DadosPartida d)
        {
            MatchTeam Time(long clube, string nome, KitType worn)
            {
                MatchKit K(KitType t)
                {
                    var s = CoresDe(clube, t);
                    var rotulo = $"{nome} {GraphicsUtils.SlotName(t)}{(GraphicsUtils.IsGoalkeeperKit(t) ? " GK" : "")}".Trim();
                    return MatchKit.From(clube, rotulo, t, s, CorDoNumero(s.shirtBackgroundColor));
                }
                return new MatchTeam
                {
                    UniqueId = (int)clube, Name = nome ?? "", KitWorn = worn,
                    KitHome = K(KitType.Home), KitAway = K(KitType.Away), KitThird = K(KitType.Third),
                    KitHomeGK = K(KitType.GoalkeeperHome), KitAwayGK = K(KitType.GoalkeeperAway), KitThirdGK = K(KitType.GoalkeeperThird),
                };
            }
            return new MatchReference
            {
                UniqueId = (int)((d.Casa * 100003 + d.Fora) & 0x7fffffff),
                HomeTeam = Time(d.Casa, d.NomeCasa, d.KitCasa),
                AwayTeam = Time(d.Fora, d.NomeFora, d.KitFora),
                CompetitionId = d.Competicao,
                CompetitionName = d.NomeCompeticao ?? "",
            };
        }

        /// <summary>The current match as a screen argument carries it (TypedValue of a MatchReference).</summary>
        public static TypedValue ValorDaPartida() => Atual?.Referencia == null ? null : TypedValue.Objeto(Atual.Referencia);

        /// <summary>
        /// A tactics shirt for a player of a side of the current match, bound to the side's kits (the
        /// worn outfield kit and the matching goalkeeper kit), as the tactics screen builds it.
        /// </summary>
        public static FMTacticsShirt CriarCamisaTatica(int lado, bool goleiro, int numero, string nome)
        {
            var time = Atual?.Referencia?.Team(lado);
            var camisa = new FMTacticsShirt { m_isGoalkeeper = goleiro };
            camisa.SetPlayer(numero, nome);
            if (time == null) return camisa;
            var linha = time.Kit(time.KitWorn);
            var gk = time.Kit(GraphicsUtils.GoalkeeperKitFor(time.KitWorn));
            if (linha != null) camisa.OnOutfieldKitDataChanged(TypedValue.Objeto(linha));
            if (gk != null) camisa.OnGoalKeeperDataChanged(TypedValue.Objeto(gk));
            return camisa;
        }

        /// <summary>A copy of one slot of a kit array as a readable texture (e.g. to save it).</summary>
        public static Texture2D CopiaDaVaga(Texture2DArray array, int indice)
        {
            if (array == null || indice < 0 || indice >= array.depth) return null;
            var t = new Texture2D(array.width, array.height, TextureFormat.RGBA32, false) { name = $"{array.name} [{indice}]" };
            t.SetPixels32(array.GetPixels32(indice));
            t.Apply(false);
            return t;
        }

        /// <summary>The base map the scene ball's material holds now.</summary>
        public static Texture BaseDaBola()
        {
            var l = Atual?.Locator;
            return l != null && l.m_material != null ? l.m_material.GetTexture(BallLocator.BaseMapProperty) : null;
        }

        internal static void PersonagemCriado(GameObject personagem)
        {
            var p = Atual;
            if (p != null && !p.Terminada) p.Personagens.Add(personagem);
            else Object.Destroy(personagem);
        }

        // ---------------------------------------------------------------- coroutines

        private static readonly List<IEnumerator> agendados = new List<IEnumerator>();
        private static bool ligado;

        /// <summary>Runs a coroutine one step a frame, at the start of each frame (Motor.Antes).</summary>
        public static void Agendar(IEnumerator passos)
        {
            if (passos == null) return;
            agendados.Add(passos);
            if (!ligado) { Motor.Antes += Passo; ligado = true; }
        }

        private static void Passo()
        {
            foreach (var e in agendados.ToArray())
            {
                bool mais;
                try { mais = e.MoveNext(); }
                catch (Exception ex) { Console.Error.WriteLine("[JogoFM] passo: " + ex); mais = false; }
                if (!mais) agendados.Remove(e);
            }
        }

        /// <summary>Drives a coroutine (and those it yields) to its end now, as the game does inside one frame.</summary>
        private static void Conduzir(IEnumerator e)
        {
            var pilha = new Stack<IEnumerator>();
            pilha.Push(e);
            int passos = 0;
            while (pilha.Count > 0 && passos++ < 100000)
            {
                var topo = pilha.Peek();
                if (!topo.MoveNext()) { pilha.Pop(); continue; }
                if (topo.Current is IEnumerator filho) pilha.Push(filho);
            }
        }

        // ---------------------------------------------------------------- meshes

        private static Mesh MalhaDoNumero()
        {
            var m = new Mesh { name = "Kit Number Projection", hideFlags = HideFlags.DontUnloadUnusedAsset };
            m.vertices = new[] { new Vector3(0, 0, 0), new Vector3(1, 0, 0), new Vector3(0, 1, 0), new Vector3(1, 1, 0) };
            m.uv = new[] { new Vector2(0, 0), new Vector2(1, 0), new Vector2(0, 1), new Vector2(1, 1) };
            m.triangles = new[] { 0, 2, 1, 1, 2, 3 };
            m.RecalculateBounds();
            return m;
        }

        /// <summary>A UV sphere of the given radius (rings x segments).</summary>
        public static Mesh Esfera(string nome, float raio, int aneis, int gomos)
        {
            var v = new List<Vector3>();
            var uv = new List<Vector2>();
            for (int a = 0; a <= aneis; a++)
            {
                float teta = Mathf.PI * a / aneis;
                for (int g = 0; g <= gomos; g++)
                {
                    float fi = 2f * Mathf.PI * g / gomos;
                    v.Add(new Vector3(raio * Mathf.Sin(teta) * Mathf.Cos(fi), raio * Mathf.Cos(teta), raio * Mathf.Sin(teta) * Mathf.Sin(fi)));
                    uv.Add(new Vector2((float)g / gomos, 1f - (float)a / aneis));
                }
            }
            var tri = new List<int>();
            for (int a = 0; a < aneis; a++)
                for (int g = 0; g < gomos; g++)
                {
                    int i0 = a * (gomos + 1) + g, i1 = i0 + 1, i2 = i0 + gomos + 1, i3 = i2 + 1;
                    tri.AddRange(new[] { i0, i1, i2, i1, i3, i2 });
                }
            var m = new Mesh { name = nome };
            m.vertices = v.ToArray();
            m.uv = uv.ToArray();
            m.triangles = tri.ToArray();
            m.RecalculateBounds();
            m.RecalculateNormals();
            return m;
        }
    }

    /// <summary>
    /// The CPU drawing behind the game's kit writers. Rectangles are { x, y, width, height } in
    /// top-down pixels of a 1024 kit layout and are scaled to the texture; pixel arrays are bottom
    /// row first, as Unity's.
    /// </summary>
    internal static class PixelsFM
    {
        /// <summary>Shorts and socks of the 1024 layout (the same regions the plug-in's kit mix uses); the rest is shirt.</summary>
        internal static readonly int[][] RegiaoCalcao = { new[] { 0, 773, 352, 244 }, new[] { 671, 773, 353, 244 } };
        internal static readonly int[][] RegiaoMeiao = { new[] { 0, 431, 236, 275 }, new[] { 789, 431, 235, 275 } };
        /// <summary>Where the back number goes, and the sleeve patch.</summary>
        internal static readonly int[] RetanguloNumero = { 600, 110, 240, 220 };
        internal static readonly int[] RetanguloManga = { 60, 40, 96, 96 };

        internal static int Propriedade(string nome) => Shader.PropertyToID(nome);

        /// <summary>Any texture's picture at w x h (JogoFM.Legivel).</summary>
        internal static Color32[] Ler(Texture fonte, int w, int h)
        {
            var t = JogoFM.Legivel(fonte, w, h);
            try { return t.GetPixels32(); }
            finally { Object.Destroy(t); }
        }

        internal static Color32[] LerFatia(Texture2DArray arr, int indice) => arr.GetPixels32(indice);

        internal static void EscreverFatia(Texture2DArray arr, int indice, Color32[] px)
        {
            arr.SetPixels32(px, indice);
            arr.Apply(false);
        }

        /// <summary>A generic kit: shirt background with the style's detail in the foreground, outline at the collar and cuffs; shorts and socks with their stripe and band.</summary>
        internal static Color32[] KitGenerico(PlayerKitSetup s, int w, int h)
        {
            var px = new Color32[w * h];
            Color32 fundo = Opaca(s.shirtBackgroundColor), frente = Opaca(s.shirtForegroundColor), contorno = Opaca(s.shirtOutlineColor);
            for (int y = 0; y < h; y++)
            {
                int yc = (int)((h - 1 - y) * 1024f / h);   // top-down, 1024 layout
                for (int x = 0; x < w; x++)
                {
                    int xc = (int)(x * 1024f / w);
                    var c = fundo;
                    switch (s.shirtStyle)
                    {
                        case 1: if (xc % 128 < 32) c = frente; break;                 // stripes
                        case 2: if (yc % 128 < 32) c = frente; break;                 // hoops
                        case 3: if (xc >= 512) c = frente; break;                     // halves
                        default: if (yc >= 400 && yc < 431) c = frente; break;         // a band at the hem
                    }
                    if (yc < 16 || (yc >= 415 && yc < 431 && s.shirtStyle != 0)) c = contorno;    // collar and hem
                    px[y * w + x] = c;
                }
            }
            Pintar(px, w, h, RegiaoCalcao, Opaca(s.shortsBackgroundColor), Opaca(s.shortsForegroundColor), lateral: true);
            Pintar(px, w, h, RegiaoMeiao, Opaca(s.socksBackgroundColor), Opaca(s.socksForegroundColor), lateral: false);
            return px;
        }

        // A region filled with the background; its detail as a stripe on the outer side (shorts) or a band at the top (socks).
        private static void Pintar(Color32[] px, int w, int h, int[][] regioes, Color32 fundo, Color32 frente, bool lateral)
        {
            for (int r = 0; r < regioes.Length; r++)
            {
                var (x0, y0, rw, rh) = Escalar(regioes[r], w, h);
                for (int j = 0; j < rh; j++)
                {
                    int yTopo = j;     // from the region's top
                    int y = h - 1 - (y0 + j);
                    if (y < 0 || y >= h) continue;
                    for (int i = 0; i < rw; i++)
                    {
                        int x = x0 + i;
                        if (x < 0 || x >= w) continue;
                        bool detalhe = lateral ? (r == 0 ? i < rw / 10 : i >= rw - rw / 10) : yTopo < rh / 5;
                        px[y * w + x] = detalhe ? frente : fundo;
                    }
                }
            }
        }

        /// <summary>The number texture over its rectangle on the back, alpha-blended; a mesh with no area draws nothing.</summary>
        internal static void DesenharNumero(Color32[] px, int w, int h, Texture2D numero, Mesh malha)
        {
            if (numero == null) return;
            if (malha != null)
            {
                var b = malha.bounds.size;
                if (malha.vertexCount < 3 || (b.x < 1e-6f && b.y < 1e-6f) || (b.x < 1e-6f && b.z < 1e-6f) || (b.y < 1e-6f && b.z < 1e-6f)) return;
            }
            Colar(px, w, h, numero, RetanguloNumero, true);
        }

        /// <summary>Draws a texture scaled into a rectangle of the 1024 layout, alpha-blended or copied.</summary>
        internal static void Colar(Color32[] px, int w, int h, Texture fonte, int[] retangulo1024, bool alfa)
        {
            var (x0, y0, rw, rh) = Escalar(retangulo1024, w, h);
            if (rw <= 0 || rh <= 0) return;
            var src = Ler(fonte, rw, rh);
            int yBase = h - (y0 + rh);
            for (int j = 0; j < rh; j++)
            {
                int y = yBase + j;
                if (y < 0 || y >= h) continue;
                for (int i = 0; i < rw; i++)
                {
                    int x = x0 + i;
                    if (x < 0 || x >= w) continue;
                    var s = src[j * rw + i];
                    ref var d = ref px[y * w + x];
                    if (!alfa || s.a == 255) { d = new Color32(s.r, s.g, s.b, Math.Max(s.a, d.a)); continue; }
                    if (s.a == 0) continue;
                    int a = s.a, na = 255 - a;
                    d = new Color32((byte)((s.r * a + d.r * na + 127) / 255), (byte)((s.g * a + d.g * na + 127) / 255), (byte)((s.b * a + d.b * na + 127) / 255), Math.Max(s.a, d.a));
                }
            }
        }

        private static (int x, int y, int w, int h) Escalar(int[] r, int w, int h)
        {
            int x0 = (int)Math.Floor(r[0] * w / 1024f), y0 = (int)Math.Floor(r[1] * h / 1024f);
            int x1 = (int)Math.Ceiling((r[0] + r[2]) * w / 1024f), y1 = (int)Math.Ceiling((r[1] + r[3]) * h / 1024f);
            x1 = Math.Min(w, Math.Max(x0 + 1, x1));
            y1 = Math.Min(h, Math.Max(y0 + 1, y1));
            return (x0, y0, x1 - x0, y1 - y0);
        }

        private static Color32 Opaca(Color c) { Color32 b = c; b.a = 255; return b; }

        // ---- small pictures the game ships

        private static readonly string[][] Fonte =
        {
            new[] { "01110", "10001", "10011", "10101", "11001", "10001", "01110" },
            new[] { "00100", "01100", "00100", "00100", "00100", "00100", "01110" },
            new[] { "01110", "10001", "00001", "00010", "00100", "01000", "11111" },
            new[] { "11110", "00001", "00001", "01110", "00001", "00001", "11110" },
            new[] { "00010", "00110", "01010", "10010", "11111", "00010", "00010" },
            new[] { "11111", "10000", "11110", "00001", "00001", "10001", "01110" },
            new[] { "00110", "01000", "10000", "11110", "10001", "10001", "01110" },
            new[] { "11111", "00001", "00010", "00100", "01000", "01000", "01000" },
            new[] { "01110", "10001", "10001", "01110", "10001", "10001", "01110" },
            new[] { "01110", "10001", "10001", "01111", "00001", "00010", "01100" },
        };

        /// <summary>The digits of the text, centred, in the colour on transparent.</summary>
        internal static Color32[] Digitos(string texto, int w, int h, Color32 cor)
        {
            var px = new Color32[w * h];
            var dig = texto.Where(char.IsDigit).ToArray();
            if (dig.Length == 0) return px;
            int colunas = dig.Length * 6 - 1;
            int escala = Math.Max(1, Math.Min((w - 8) / colunas, (h - 8) / 7));
            int x0 = (w - colunas * escala) / 2, topo = (h - 7 * escala) / 2;
            for (int n = 0; n < dig.Length; n++)
            {
                var g = Fonte[dig[n] - '0'];
                for (int r = 0; r < 7; r++)
                    for (int c = 0; c < 5; c++)
                    {
                        if (g[r][c] != '1') continue;
                        for (int yy = 0; yy < escala; yy++)
                            for (int xx = 0; xx < escala; xx++)
                            {
                                int x = x0 + (n * 6 + c) * escala + xx;
                                int y = h - 1 - (topo + r * escala + yy);
                                if (x >= 0 && x < w && y >= 0 && y < h) px[y * w + x] = cor;
                            }
                    }
            }
            return px;
        }

        /// <summary>A filled disc with a lighter rim, on transparent.</summary>
        internal static Color32[] Disco(int n, Color cor)
        {
            var px = new Color32[n * n];
            Color32 miolo = Opaca(cor), borda = Opaca(Color.Lerp(cor, Color.white, 0.6f));
            float c = (n - 1) / 2f, r = n / 2f - 1f;
            for (int y = 0; y < n; y++)
                for (int x = 0; x < n; x++)
                {
                    float d = Mathf.Sqrt((x - c) * (x - c) + (y - c) * (y - c));
                    if (d <= r) px[y * n + x] = d > r - Math.Max(2f, n / 12f) ? borda : miolo;
                }
            return px;
        }

        /// <summary>A ball's colour map: the base colour with dark panels.</summary>
        internal static Color32[] Gomos(int n, Color32 baseCor, Color32 gomo)
        {
            var px = new Color32[n * n];
            int passo = Math.Max(4, n / 8);
            for (int y = 0; y < n; y++)
                for (int x = 0; x < n; x++)
                {
                    int cx = x / passo, cy = y / passo;
                    int dx = x % passo - passo / 2, dy = y % passo - passo / 2;
                    bool painel = (cx + 2 * cy) % 5 == 0 && dx * dx + dy * dy < passo * passo / 9;
                    px[y * n + x] = painel ? gomo : baseCor;
                }
            return px;
        }

        /// <summary>The 2D kit icon mask: body red, the style's detail green, outline blue, transparent outside.</summary>
        internal static Color32[] Mascara(int n, int estilo)
        {
            var px = new Color32[n * n];
            float k = n / 64f;
            bool Dentro(int x, int yTopo)
            {
                if (x < 0 || x >= n || yTopo < 0 || yTopo >= n) return false;
                float xs = x / k, ys = yTopo / k;
                bool corpo = xs >= 16 && xs < 48 && ys >= 8 && ys < 60;
                bool mangas = xs >= 4 && xs < 60 && ys >= 8 && ys < 24;
                bool gola = xs >= 26 && xs < 38 && ys < 13;
                return (corpo || mangas) && !gola;
            }
            for (int yTopo = 0; yTopo < n; yTopo++)
                for (int x = 0; x < n; x++)
                {
                    if (!Dentro(x, yTopo)) continue;
                    float xs = x / k, ys = yTopo / k;
                    bool borda = !Dentro(x - 1, yTopo) || !Dentro(x + 1, yTopo) || !Dentro(x, yTopo - 1) || !Dentro(x, yTopo + 1);
                    bool detalhe = estilo switch
                    {
                        1 => xs >= 16 && xs < 48 && ((int)(xs - 16) / 4) % 2 == 1,
                        2 => ys >= 24 && ((int)ys / 6) % 2 == 1,
                        3 => xs >= 32,
                        _ => (xs < 16 || xs >= 48) && ys >= 20,
                    };
                    px[(n - 1 - yTopo) * n + x] = borda ? new Color32(0, 0, 255, 255) : detalhe ? new Color32(0, 255, 0, 255) : new Color32(255, 0, 0, 255);
                }
            return px;
        }
    }
}
