/*
 * Picks and loads a custom 3D body model for each kit slot, and reads both teams' kit data for the
 * match being viewed. Corpo.Arquivo chooses a model path, either a file from the body folder or
 * one marked as embedded. Leitura then reads and parses that file on a background task, and
 * Avancar turns the parsed data into Unity meshes and textures on the calling thread, a few parts
 * per call. DadosKits.Explorar binds many match fields through the native calls in ChamadaNativa.
 * Their text values collect in Valores, which SalvarBrutos dumps to a file and KitsDe turns into
 * KitJogo records.
 */
namespace FMKitSwitcher;

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using FM.UI;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes;
using SI.Bindable;
using SI.Core;
using UnityEngine;
using Object = UnityEngine.Object;

// Os corpos 3D em .fmbody, lidos da pasta ou embutidos na DLL.
internal static class Corpo
{
    /// <summary>
    /// Slot indices that index both file-name arrays, so their order must match the arrays; Vagas
    /// is the slot count and the upper bound checked in Arquivo.
    /// </summary>
    internal const int Casa = 0, Fora = 1, GoleiroCasa = 2, GoleiroFora = 3, Arbitro = 4, Vagas = 5;

    // Prefixo que marca um modelo embutido na DLL em vez de um arquivo da pasta.
    private const string Embutido = "embutido/";

    /// <summary>
    /// Male file names, indexed by slot constant, so slot 3 (GoleiroFora) reads
    /// body_goalkeeper_away.fmbody.
    /// </summary>
    private static readonly string[] arquivos = { "body.fmbody", "body_away.fmbody", "body_goalkeeper.fmbody", "body_goalkeeper_away.fmbody", "body_referee.fmbody" };

    // A versao feminina de cada vaga, sem uma para o arbitro.
    private static readonly string[] arquivosFem = { "body_women.fmbody", "body_women_away.fmbody", "body_women_goalkeeper.fmbody", "body_women_goalkeeper_away.fmbody", null };

    /// <summary>
    /// Built on the first TemEmbutido call from the assembly's manifest resource names, then reused
    /// for every later lookup.
    /// </summary>
    private static HashSet<string> recursos;

    /// <summary>
    /// The body folder sits in the parent directory of Plugin.Pasta; if that path has no parent,
    /// the folder goes under Plugin.Pasta itself.
    /// </summary>
    private static string Pasta => Path.Combine(Path.GetDirectoryName(Plugin.Pasta) ?? Plugin.Pasta, "body");

    // O genero informado pela fabrica; sem ele, feminino so se o jogo ainda nao informou e nao ha corpo do jogo.
    internal static bool Feminino => Fabrica.Feminina ?? (!Fabrica.JaInformouGenero && Boneco3D.SemCorpoDoJogo);

    /// <summary>
    /// Maps a bare file name to its manifest resource name, so body.fmbody becomes
    /// FMKitSwitcher.body.body.fmbody.
    /// </summary>
    private static string Recurso(string arquivo) => "FMKitSwitcher.body." + arquivo;

    /// <summary>
    /// Checks only whether the resource name exists, without opening the stream.
    /// </summary>
    private static bool TemEmbutido(string arquivo) => (recursos ??= new HashSet<string>(typeof(Corpo).Assembly.GetManifestResourceNames())).Contains(Recurso(arquivo));

    // Prefere uma copia na pasta; senao cai no modelo embutido.
    internal static string Arquivo(int vaga)
    {
        // The referee slot has a null female entry, so it skips straight to the male search;
        // out-of-range slots also skip it.
        if (Feminino && vaga >= 0 && vaga < Vagas && arquivosFem[vaga] is { } fem)
        {
            // Fallback chain: each goalkeeper slot steps down by two to the matching outfield
            // slot, and every other slot steps to Casa. For example, GoleiroFora tries 3, then 1
            // (Fora), then 0 (Casa).
            for (var i = vaga; ; i = i is GoleiroCasa or GoleiroFora ? i - GoleiroCasa : Casa)
            {
                var c = Path.Combine(Pasta, arquivosFem[i]);
                if (File.Exists(c)) return c;
                if (TemEmbutido(arquivosFem[i])) return Embutido + arquivosFem[i];
                // After Casa there is nowhere left to fall back, so a female search that found
                // nothing drops to the male search below.
                if (i == Casa) break;
            }
        }
        // Uses the same fallback chain as the female search, over the male names.
        for (var i = vaga; ; i = i is GoleiroCasa or GoleiroFora ? i - GoleiroCasa : Casa)
        {
            var caminho = Path.Combine(Pasta, arquivos[i]);
            if (File.Exists(caminho)) return caminho;
            if (TemEmbutido(arquivos[i])) return Embutido + arquivos[i];
            // If even Casa is missing, the folder path is returned anyway, so callers can get a
            // path to a file that does not exist; Existe and Disponivel report that case.
            if (i == Casa) return caminho;
        }
    }

    /// <summary>
    /// An embedded path counts as present without checking, because Arquivo only produces that
    /// prefix after TemEmbutido confirmed the resource.
    /// </summary>
    private static bool Existe(string arquivo) => arquivo.StartsWith(Embutido, StringComparison.Ordinal) || File.Exists(arquivo);

    /// <summary>
    /// Embedded paths drop the prefix and open the resource stream as a zip. A missing resource
    /// throws, and leaveOpen false means disposing the archive also closes the stream.
    /// </summary>
    private static ZipArchive Abrir(string arquivo) => arquivo.StartsWith(Embutido, StringComparison.Ordinal)
        ? new ZipArchive(typeof(Corpo).Assembly.GetManifestResourceStream(Recurso(arquivo.Substring(Embutido.Length))) ?? throw new Exception("'" + arquivo + "' nao esta na DLL"), ZipArchiveMode.Read, false)
        : ZipFile.OpenRead(arquivo);

    /// <summary>
    /// Starting at -10 makes the first Disponivel read refresh at once, since any unscaledTime
    /// minus -10 is over 2.
    /// </summary>
    private static float conferidoEm = -10f;
    private static bool existe;

    internal static bool Disponivel
    {
        get
        {
            // Rechecks the disk at most once every 2 seconds of unscaled time; reads in between
            // return the cached existe.
            if (Time.unscaledTime - conferidoEm > 2f)
            {
                conferidoEm = Time.unscaledTime;
                existe = Existe(Arquivo(Casa));
            }
            return existe;
        }
    }

    /// <summary>
    /// One piece of a body: file names from info.txt, plus the Mesh and Texture2D that Avancar
    /// fills in.
    /// </summary>
    internal class Parte
    {
        public string Nome = "", Obj = "", Png = "", Modo = "";
        public Mesh Malha;
        public Texture2D Textura;

        /// <summary>
        /// Kit parts never get their own texture; both reading and building skip the PNG for them.
        /// </summary>
        public bool Kit => Modo == "kit";

        public bool Recorte => Modo == "recorte";
    }

    /// <summary>
    /// What the background task produces for one part: the parsed mesh data, or the message of the
    /// error that stopped it.
    /// </summary>
    private sealed class Bruta
    {
        public Parte Parte;
        public Manequim.Bruta Malha;
        /// <summary>
        /// Set instead of throwing, so one bad part doesn't stop the rest of the file from being
        /// read.
        /// </summary>
        public string Erro;
    }

    // Le os bytes de cada parte numa tarefa de fundo e termina com Unity na thread principal.
    internal sealed class Leitura
    {
        /// <summary>
        /// Only parts that were fully built end up here, so it can hold fewer entries than info.txt
        /// lists.
        /// </summary>
        internal readonly List<Parte> Partes = new();
        internal readonly Stopwatch Relogio = Stopwatch.StartNew();
        internal float Altura;
        internal Exception Erro;
        /// <summary>
        /// Keyed by PNG name, so parts that share an image share one Texture2D. A failed load is
        /// not cached and is retried for the next part that uses it.
        /// </summary>
        private readonly Dictionary<string, Texture2D> cache = new();
        private readonly Task<(List<Bruta>, Dictionary<string, (Png.Imagem, byte[])>, float)> tarefa;
        private readonly List<Object> objetos;
        /// <summary>
        /// Index of the next parsed part to build; it keeps its place between Avancar calls.
        /// </summary>
        private int proxima;

        internal Leitura(string arquivo, List<Object> objetos)
        {
            this.objetos = objetos;
            tarefa = Task.Run(() => LerDados(arquivo));
        }

        // Monta parte por parte ate o orcamento de tempo, para a tela nao travar com um corpo maior.
        internal bool Avancar(long orcamentoMs)
        {
            // While the background task runs, this returns false without doing anything; the
            // caller must keep calling until it returns true.
            if (!tarefa.IsCompleted) return false;
            if (tarefa.IsFaulted)
            {
                Erro = tarefa.Exception?.GetBaseException();
                return true;
            }
            var (brutas, texturas, altura) = tarefa.Result;
            Altura = altura;
            var relogio = Stopwatch.StartNew();
            while (proxima < brutas.Count)
            {
                var bruta = brutas[proxima++];
                var parte = bruta.Parte;
                try
                {
                    // Errors from the background read are thrown again here, so they are logged
                    // and skipped just like errors from building.
                    if (bruta.Erro != null) throw new Exception(bruta.Erro);
                    parte.Malha = Manequim.Malha(bruta.Malha, "FMKitSwitcher corpo " + parte.Nome);
                    parte.Malha.hideFlags = HideFlags.DontUnloadUnusedAsset;
                    objetos.Add(parte.Malha);
                    // Every Mesh and Texture2D created is added to the caller's objetos list.
                    if (!parte.Kit)
                    {
                        // A texture that another part already created is reused and not added to
                        // objetos twice.
                        if (!cache.TryGetValue(parte.Png, out var png))
                        {
                            png = Textura(texturas[parte.Png], parte.Png);
                            if (png != null)
                            {
                                cache[parte.Png] = png;
                                objetos.Add(png);
                            }
                        }
                        parte.Textura = png;
                        // A part whose texture fails is dropped even though its mesh was already
                        // built and added to objetos.
                        if (png == null) throw new Exception("textura ilegivel");
                    }
                    Partes.Add(parte);
                }
                catch (Exception e)
                {
                    Plugin.Escrever($"corpo: parte '{parte.Nome}' ignorada ({e.Message})");
                }
                // The time is checked after each part, so every call builds at least one part even
                // with a budget of 0. With a budget of 4 ms and parts taking 3 ms each, two parts
                // are built per call.
                if (relogio.ElapsedMilliseconds >= orcamentoMs) break;
            }
            // True once every parsed part has been tried, whether it succeeded or not.
            return proxima >= brutas.Count;
        }
    }

    /// <summary>
    /// Runs on a worker thread and makes no Unity calls; it returns parsed mesh data, decoded PNGs
    /// with their raw bytes, and the height.
    /// </summary>
    private static (List<Bruta>, Dictionary<string, (Png.Imagem, byte[])>, float) LerDados(string arquivo)
    {
        float altura = 0;
        var brutas = new List<Bruta>();
        var texturas = new Dictionary<string, (Png.Imagem, byte[])>();
        using (var z = Abrir(arquivo))
        {
            string info;
            using (var reader = new StreamReader((z.GetEntry("info.txt") ?? throw new Exception(".fmbody sem info.txt")).Open()))
                info = reader.ReadToEnd();
            // Trim removes a trailing carriage return, so files with CRLF line endings parse too.
            foreach (var linha in info.Split('\n'))
            {
                var l = linha.Trim();
                // Parsed with the invariant culture, so 1.85 reads the same in every locale; if
                // parsing fails, TryParse leaves altura at 0.
                if (l.StartsWith("altura=")) float.TryParse(l.Substring(7), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out altura);
                else if (l.StartsWith("parte="))
                {
                    var p = l.Substring(6).Split('|');
                    // A line such as parte=torso|torso.obj|torso.png needs at least name, OBJ and
                    // PNG; shorter lines are silently ignored.
                    if (p.Length < 3) continue;
                    // With no fourth field the mode is opaca, so the part is neither a kit part
                    // nor a cutout.
                    var bruta = new Bruta { Parte = new Parte { Nome = p[0], Obj = p[1], Png = p[2], Modo = p.Length > 3 ? p[3] : "opaca" } };
                    var parte = bruta.Parte;
                    try
                    {
                        using (var reader = new StreamReader(new MemoryStream(Bytes(z, parte.Obj))))
                        {
                            // Only the last mesh the parser yields is kept; if it yields none,
                            // Malha stays null and the next line rejects the part.
                            foreach (var malha in Manequim.Analisar(reader).Values) bruta.Malha = malha;
                        }
                        if (bruta.Malha == null) throw new Exception("malha ilegivel");
                        // Each PNG is read and decoded only once, even when several parts name it.
                        if (!parte.Kit && !texturas.ContainsKey(parte.Png))
                        {
                            var png = Bytes(z, parte.Png);
                            texturas[parte.Png] = (Png.Ler(png, false, true), png);
                        }
                    }
                    catch (Exception e)
                    {
                        // A missing info.txt is thrown past this catch, so the whole task faults
                        // and Avancar reports it through Erro.
                        bruta.Erro = e.Message;
                    }
                    brutas.Add(bruta);
                }
            }
        }
        return (brutas, texturas, altura);
    }

    private static byte[] Bytes(ZipArchive z, string item)
    {
        // A missing entry throws with its name, which ends up as the part's Erro.
        using var s = (z.GetEntry(item) ?? throw new Exception("'" + item + "' nao esta no .fmbody")).Open();
        var memoria = new MemoryStream();
        s.CopyTo(memoria);
        return memoria.ToArray();
    }

    /// <summary>
    /// Returns null when neither decoder can read the image; Avancar treats that as an unreadable
    /// texture.
    /// </summary>
    private static Texture2D Textura((Png.Imagem, byte[]) png, string nome)
    {
        // Tries the already-decoded image first; the raw bytes are kept for the fallback below.
        var textura = png.Item1 != null ? Png.Textura(png.Item1, "", false, false) : null;
        if (textura == null)
        {
            // The 2x2 size is only a starting point; LoadImage resizes the texture to the real
            // image, and its true argument makes the texture non-readable afterwards.
            textura = new Texture2D(2, 2, TextureFormat.RGBA32, true);
            if (png.Item2 == null || !ImageConversion.LoadImage(textura, png.Item2, true))
            {
                Object.Destroy(textura);
                return null;
            }
        }
        textura.name = "FMKitSwitcher corpo " + nome;
        textura.wrapMode = TextureWrapMode.Repeat;
        textura.filterMode = FilterMode.Trilinear;
        textura.anisoLevel = 8;
        textura.hideFlags = HideFlags.DontUnloadUnusedAsset;
        return textura;
    }
}

// O uniforme de uma equipe num jogo.
internal class KitJogo
{
    /// <summary>
    /// Tipo is home, away or third, taken from the kit's position in the name arrays.
    /// </summary>
    public string Tipo;
    public bool Goleiro;
    public int Camisa, Calcao, Meiao;
    public Color32 CamisaFundo, CamisaDetalhe, CamisaContorno;
    public Color32 CalcaoFundo, CalcaoDetalhe;
    public Color32 MeiaoFundo, MeiaoDetalhe;
    public Color32? TextoFundo, TextoCor;
}

/// <summary>
/// Binds the viewed match's kit fields, keeps their values as text, and reads them back as kits for
/// a club.
/// </summary>
internal static class DadosKits
{
    private static readonly string[] NomesLinha = { "KitHome", "KitAway", "KitThird" };
    private static readonly string[] NomesGoleiro = { "KitHomeGK", "KitAwayGK", "KitThirdGK" };

    // Os dois lados do jogo, a casa primeiro.
    private static readonly string[] Lados = { "HomeTeam", "AwayTeam" };

    // Outros nomes de kit que tambem sao ligados e entram no relatorio bruto.
    private static readonly string[] NomesExtras = {
        "KitGK", "KitGoalkeeper", "KitGoalKeeper", "KitHomeGoalkeeper", "KitAwayGoalkeeper", "KitThirdGoalkeeper", "KitHomeKeeper", "KitAwayKeeper", "KitThirdKeeper",
        "KitGKHome", "KitGKAway", "KitGKThird", "GKKitHome", "GKKitAway", "GKKitThird", "KitFourth", "KitFourthGK",
        "KitHomeGK2", "KitAwayGK2", "KitHome2", "KitAway2", "KitThird2", "KitHomeGoalKeeper", "KitAwayGoalKeeper", "KitThirdGoalKeeper",
        "GoalkeeperKitHome", "GoalkeeperKitAway", "GoalkeeperKitThird", "GoalkeeperKit1", "GoalkeeperKit2", "GoalkeeperKit3" };
    private static readonly string[] Campos =
        { "UniqueId", "Name", "KitShirtStyle", "ShortsStyle", "SocksStyle", "BackgroundColour", "ForegroundColour", "OutlineColour", "ShortsBackgroundColour", "ShortsForegroundColour", "SocksBackgroundColour", "SocksForegroundColour", "TextBackgroundColour", "TextColour" };

    /// <summary>
    /// Fallback club IDs for each side, used by KitsDe when the bound data has no positive
    /// UniqueId.
    /// </summary>
    internal static long IdCasa = -1, IdFora = -1;

    // As ligacoes do Bindable sao fracas, e guardar os objetos e indispensavel para os valores chegarem.
    private static readonly List<Il2CppObjectBase> Vivos = new();

    // "lado|kit|campo" -> o valor como texto, como o Bindable mandou.
    private static readonly Dictionary<string, string> Valores = new();

    /// <summary>
    /// Generation counter; each exploration gets a new number and a new root name, so callbacks
    /// from earlier explorations can tell they are stale.
    /// </summary>
    private static int contador;

    internal static void SalvarBrutos()
    {
        try
        {
            // Sorted by key, so lines for the same side and kit appear together in the report.
            var relatorio = Valores.OrderBy(kv => kv.Key).Select(kv => kv.Key + " = " + kv.Value).ToList();
            File.WriteAllLines(Path.Combine(Plugin.Pasta, "kit_data.txt"), relatorio);
            Plugin.Escrever($"dados brutos dos kits: {relatorio.Count} valores em kit_data.txt");
        }
        catch (Exception e) { Plugin.Escrever("dados brutos: " + e.Message); }
    }

    // Com a tela da partida aberta: guarda a partida e liga os kits de cada equipe.
    internal static void Explorar()
    {
        try
        {
            // If there is no binding subsystem or no panel history, the method logs and returns
            // before changing anything.
            var dados = GameSubsystems.Get<BindingSubsystem>();
            if (dados == null) { Plugin.Escrever("dados: BindingSubsystem nao encontrado"); return; }
            var h = ManualSingleton<PanelHistoryManagerModule>.Instance?.PanelHistoryManager;
            var historico = h?.m_history;
            int n = historico != null ? historico.Count : 0;
            if (n == 0) { Plugin.Escrever("dados: historico de telas vazio"); return; }
            var ultima = n - 1;
            // Reading the current index may throw; in that case the last history entry is used.
            try { ultima = h.m_current.Value; } catch { }
            // An index outside the history also falls back to the last entry.
            if (ultima < 0 || ultima >= n) ultima = n - 1;
            // A partida vem como um argumento MatchReference da tela atual.
            var args = historico[ultima].Arguments;
            for (var i = 0; args != null && i < args.Count; i++)
            {
                var argumento = args[i].Value;
                var tipo = argumento?.Get()?.GetIl2CppType()?.Name ?? "?";
                if (argumento == null || argumento.IsNull || tipo != "MatchReference") continue;
                // Only the first MatchReference argument is used; the method returns once it has
                // bound that one.
                var geracao = ++contador;
                // Earlier values are cleared, so the report and KitsDe see only this match; the
                // earlier callbacks are let go too, and their weak bindings go with them.
                Valores.Clear();
                Vivos.Clear();
                var raiz = $"FMKitSwitcher.N{geracao}";
                // Places the match under a root name unique to this generation, so paths like
                // FMKitSwitcher.N3.HomeTeam.KitHome.Name resolve against it.
                ChamadaNativa.Set(dados, raiz, argumento);
                // Binds 2 sides × 37 kit names × 14 fields, or 1036 paths, each stored under a key
                // such as HomeTeam|KitHome|Name.
                foreach (var lado in Lados)
                    foreach (var nome in NomesLinha.Concat(NomesGoleiro).Concat(NomesExtras))
                    foreach (var campo in Campos)
                        Ligar(dados, geracao, $"{raiz}.{lado}.{nome}.{campo}", $"{lado}|{nome}|{campo}");
                Plugin.Escrever("dados: lendo os kits dos dois times da partida");
                return;
            }
            Plugin.Escrever("dados: a tela nao traz uma MatchReference");
        }
        catch (Exception e) { Plugin.Escrever($"ERRO dados: {e}"); }
    }

    // Subscreve um campo da partida e guarda o valor como texto.
    private static void Ligar(BindingSubsystem dados, int geracao, string caminho, string chave)
    {
        try
        {
            // Converts the managed lambda into the native callback delegate type that Bind
            // expects.
            Bindings.ValueChangedCallback callback = new Action<Bindings.Key, TypedValue>((_, v) =>
            {
                // A callback from an earlier generation that still fires is ignored here, so an old
                // match can't overwrite the new values.
                if (geracao != contador) return;
                try { if (v != null && !v.IsNull) Valores[chave] = v.AsString(); } catch (Exception e) { Plugin.Escrever("dados: " + caminho + ": " + e.Message); }
            });
            // Vivos holds this generation's callbacks; Explorar empties it for the next one.
            Vivos.Add(callback);
            ChamadaNativa.Bind(dados, caminho, callback);
        }
        catch (Exception e) { Plugin.Escrever("dados: nao liguei " + caminho + ": " + e.Message); }
    }

    // "Name: Int32 = 10017" / "BackgroundColour: Color = (210,174,57)" -> o 10017 e os 210,174,57.
    private static long? Num(string chave)
    {
        // Returns null when the field never arrived or has no number after the equals sign.
        if (!Valores.TryGetValue(chave, out var s)) return null;
        var i = s.IndexOf('=');
        // Text after the first '=' is parsed, and leading spaces are allowed, so "Name: Int32 =
        // 10017" gives 10017; text with no '=' is parsed whole.
        return long.TryParse(i >= 0 ? s.Substring(i + 1) : s, out var n) ? n : (long?)null;
    }
    private static Color32? Cor(string chave)
    {
        if (!Valores.TryGetValue(chave, out var s)) return null;
        var ini = s.IndexOf('(');
        var fim = s.IndexOf(')');
        if (ini < 0 || fim < ini) return null;
        // "Color = (210,174,57)" splits into 210, 174 and 57, and the result is made fully opaque.
        var p = s.Substring(ini + 1, fim - ini - 1).Split(',');
        if (p.Length < 3) return null;
        // A channel that is not a whole number from 0 to 255 makes byte.Parse throw, so the colour
        // counts as missing.
        try { return new Color32(byte.Parse(p[0].Trim()), byte.Parse(p[1].Trim()), byte.Parse(p[2].Trim()), 255); }
        catch { return null; }
    }

    // Os kits de uma equipe lidos da partida; para o goleiro, antes os reais da Partida e depois os de CoresMemoria.
    internal static List<KitJogo> KitsDe(long clube, bool goleiro, bool soDados = false)
    {
        // For goalkeepers, a non-empty list from Partida.ReaisGk wins outright; soDados skips it
        // and the CoresMemoria override at the end.
        if (goleiro && !soDados && Partida.ReaisGk(clube) is { Count: > 0 } r) return r;
        var tudo = new List<KitJogo>();
        // O lado do jogo em que o clube esta; sem id valido nos dados, vale o id guardado do lado.
        foreach (var lado in Lados)
        {
            // The side's club ID comes from the first UniqueId found among KitHome, KitAway and
            // KitHomeGK.
            var id = Num(lado + "|KitHome|UniqueId") ?? (Num(lado + "|KitAway|UniqueId") ?? Num(lado + "|KitHomeGK|UniqueId"));
            // A missing ID or one of zero or less falls back to IdCasa or IdFora for that side.
            var achar = id is > 0 ? id.Value : (lado == "HomeTeam" ? IdCasa : IdFora);
            if (achar != clube) continue;
            var nomes = goleiro ? NomesGoleiro : NomesLinha;
            for (var t = 0; t < nomes.Length; t++)
            {
                var prefixo = lado + "|" + nomes[t] + "|";
                var estilo = Num(prefixo + "KitShirtStyle");
                var fundo = Cor(prefixo + "BackgroundColour");
                // A kit needs both a shirt style and a background colour; without them it is
                // skipped, so home can be missing while away is still returned.
                if (estilo == null || fundo == null) continue;
                // Missing colours fall back to the shirt's own colours, and missing shorts and
                // sock styles default to 1.
                var detalhe = Cor(prefixo + "ForegroundColour") ?? fundo.Value;
                tudo.Add(new KitJogo
                {
                    Tipo = t == 0 ? "home" : (t == 1 ? "away" : "third"),
                    Goleiro = goleiro,
                    Camisa = (int)estilo.Value,
                    Calcao = (int)(Num(prefixo + "ShortsStyle") ?? 1),
                    Meiao = (int)(Num(prefixo + "SocksStyle") ?? 1),
                    CamisaFundo = fundo.Value,
                    CamisaDetalhe = detalhe,
                    CamisaContorno = Cor(prefixo + "OutlineColour") ?? detalhe,
                    CalcaoFundo = Cor(prefixo + "ShortsBackgroundColour") ?? fundo.Value,
                    CalcaoDetalhe = Cor(prefixo + "ShortsForegroundColour") ?? detalhe,
                    MeiaoFundo = Cor(prefixo + "SocksBackgroundColour") ?? fundo.Value,
                    MeiaoDetalhe = Cor(prefixo + "SocksForegroundColour") ?? detalhe,
                    TextoFundo = Cor(prefixo + "TextBackgroundColour"),
                    TextoCor = Cor(prefixo + "TextColour"),
                });
            }
            // Only the first side with a matching club is read, so if both sides match, the home
            // side wins.
            break;
        }
        // The CoresMemoria list replaces the goalkeeper kits when it is non-empty, using the first
        // kit read from the match.
        if (goleiro && !soDados && tudo.Count > 0)
        {
            var mem = CoresMemoria.Kits(clube, tudo[0]);
            if (mem.Count > 0) return mem;
        }
        return tudo;
    }

    // A cor e a de um kit de goleiro do clube e a de nenhum kit de linha.
    internal static bool EhGoleiro(long clube, Color cor)
    {
        // Scales the 0–1 colour to 0–255 and allows a difference under 2 per channel. For example,
        // r 0.5 gives 127.5, which matches a stored 127 or 128.
        bool bate(KitJogo k) => Mathf.Abs(k.CamisaFundo.r - cor.r * 255f) < 2 && Mathf.Abs(k.CamisaFundo.g - cor.g * 255f) < 2 && Mathf.Abs(k.CamisaFundo.b - cor.b * 255f) < 2;
        // Both calls use the full KitsDe path, so the goalkeeper side may come from Partida or
        // CoresMemoria.
        return KitsDe(clube, true).Any(bate) && !KitsDe(clube, false).Any(bate);
    }

    /// <summary>
    /// Returns null when the club has no kit of that type.
    /// </summary>
    internal static KitJogo Achar(long clube, string tipo, bool goleiro) => KitsDe(clube, goleiro).FirstOrDefault(k => k.Tipo == tipo);
}

// Chama os metodos nativos de Bindings pelos ponteiros que o Il2CppInterop gera.
internal static unsafe partial class ChamadaNativa
{
    private const string MetodoBind = "NativeMethodInfoPtr_Bind_Public_Key_byref_ReadOnlySpan_1_Char_ValueChangedCallback_0";
    private const string MetodoSet = "NativeMethodInfoPtr_Set_Public_Key_byref_ReadOnlySpan_1_Char_TypedValue_NodeFlags_SetFlags_0";

    /// <summary>
    /// Calls the native Bind with the path as a character span and the callback, returning the
    /// native result as a 64-bit number.
    /// </summary>
    public static ulong Bind(Bindings dados, string caminho, Bindings.ValueChangedCallback callback)
    {
        var nome = Marshal.StringToHGlobalUni(caminho);
        try
        {
            // The span is built by hand in 16 bytes: a pointer to the UTF-16 text at offset 0 and
            // the character count at offset 8. Its address is passed as the first argument.
            var span = stackalloc byte[16];
            *(nint*)span = nome;
            *(int*)(span + 8) = caminho.Length;
            var argumentos = stackalloc void*[2];
            argumentos[0] = span;
            // Only the callback's native pointer is passed; the managed wrapper stays alive
            // through DadosKits.Vivos.
            argumentos[1] = (void*)IL2CPP.Il2CppObjectBaseToPtrNotNull(callback);
            return Chamar(MetodoBind, dados, argumentos);
        }
        finally
        {
            // The path text is freed as soon as the call returns, so it exists only for the length
            // of the call.
            Marshal.FreeHGlobal(nome);
        }
    }

    /// <summary>
    /// Calls the native Set with the path as a character span and the value, with no node or set
    /// flags, as Bind does.
    /// </summary>
    public static ulong Set(Bindings dados, string caminho, TypedValue valor)
    {
        var nome = Marshal.StringToHGlobalUni(caminho);
        try
        {
            var span = stackalloc byte[16];
            *(nint*)span = nome;
            *(int*)(span + 8) = caminho.Length;
            int nodeFlags = 0, setFlags = 0;
            var argumentos = stackalloc void*[4];
            argumentos[0] = span;
            argumentos[1] = (void*)IL2CPP.Il2CppObjectBaseToPtrNotNull(valor);
            argumentos[2] = &nodeFlags;
            argumentos[3] = &setFlags;
            return Chamar(MetodoSet, dados, argumentos);
        }
        finally { Marshal.FreeHGlobal(nome); }
    }

    /// <summary>
    /// Invokes a native Bindings method on the dados instance, using the method-info pointer found
    /// by field name.
    /// </summary>
    private static ulong Chamar(string metodo, Bindings dados, void** args)
    {
        // The pointer is looked up by reflection on every call, so a changed name gives
        // MissingFieldException and not a crash.
        var campo = typeof(Bindings).GetField(metodo, System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic);
        if (campo == null) throw new MissingFieldException(nameof(Bindings), metodo);
        var endereco = (IntPtr)campo.GetValue(null);
        var excecao = IntPtr.Zero;
        // Any native exception comes back in excecao, and the next line raises it as a managed
        // exception.
        var resultado = IL2CPP.il2cpp_runtime_invoke(endereco, IL2CPP.Il2CppObjectBaseToPtrNotNull(dados), args, ref excecao);
        Il2CppException.RaiseExceptionIfNecessary(excecao);
        // A null result gives 0; otherwise the boxed result is unboxed and its first 8 bytes are
        // read as the return value.
        return resultado == IntPtr.Zero ? 0 : *(ulong*)IL2CPP.il2cpp_object_unbox(resultado);
    }
}
