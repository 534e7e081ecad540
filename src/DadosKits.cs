/*
 * Reads both teams' kit data for the match being viewed. DadosKits.Explorar binds many match
 * fields through the native calls in ChamadaNativa. Their text values collect in Valores, which
 * SalvarBrutos dumps to a file and KitsDe turns into KitJogo records.
 */
namespace FMKitSwitcher;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes;
using SI.Bindable;
using SI.Core;
using UnityEngine;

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
            var clubeDoLado = id is > 0 ? id.Value : (lado == "HomeTeam" ? IdCasa : IdFora);
            if (clubeDoLado != clube) continue;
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
