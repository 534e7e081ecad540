/*
 * Keeps the kit slots of the match the game is building and puts each club's chosen kit on them.
 * The hooks in Plugin register every slot the game writes (Registrar, RegistrarGenerico,
 * RegistrarPatch) together with the arguments of the game's call, and follow the game's licensed
 * kit lookups (Consultar, TipoConsultado, CorrigirPrimeiraVaga). The licensed-kit hook already
 * swaps the texture through Memoria.Para; Processar, called every frame, does the rest: slots the
 * game filled with a generic kit, and every slot of a club marked by Reaplicar, get the chosen kit
 * through the game's own licensed-kit writer, or the game's own kit back when the choice was
 * cleared, and then the recorded sleeve patches are painted again. Slots the factory did not
 * describe get their club and goalkeeper flag deduced from the kit colours. The match is active
 * while any registered texture array is alive, so Monitor sees it end when the game destroys them.
 * The back number: NumeroParaCamisa redraws the game's number in the colour and outline in force
 * (Numeros' choices, else the game's colours checked against the back of the shirt), the preview
 * gets the same number, and a number choice alone repaints the club's slots with the game's kit.
 * F9 (DiagnosticoCompleto) writes what the match holds to kits/diagnostics and the shirt styles,
 * painted by the game's own generic writer, to kits/style_dump.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using FM.Graphics.CharacterBuilder.AssetRegistry;
using SI.Match;
using UnityEngine;
using KitMaterials = FM.Graphics.CharacterBuilder.KitCreator.KitMaterials;
using KitType = FM.Graphics.GraphicsUtils.KitType;
using Object = UnityEngine.Object;

namespace FMKitSwitcher;

// ---- A PARTIDA EM CURSO ----------------------------------------------------
internal static class Partida
{
    /// <summary>
    /// One kit slot of the match: an index of a texture array the game paints a character's kit
    /// into, with what the game passed to its writer so the slot can be painted again.
    /// </summary>
    internal sealed class Vaga
    {
        public Texture2DArray Arr;
        public int Indice;
        /// <summary>
        /// Club wearing the slot; 0 while unknown. Exato slots take it from the factory, the
        /// others from the lookups and, later, from the kit colours.
        /// </summary>
        public long Time;
        public bool Goleiro;
        /// <summary>
        /// True when the factory said whose character this is, so club, goalkeeper flag and kit
        /// type are not deduced.
        /// </summary>
        public bool Exato;
        /// <summary>
        /// True when the game painted a generic kit from a setup (no licensed texture).
        /// </summary>
        public bool Generico;
        public string TipoKit;
        /// <summary>
        /// Shirt background colour of the generic setup; the colour the deductions compare.
        /// </summary>
        public Color Cor;
        public PlayerKitSetup Setup;
        public string NomeNumero;
        // Os argumentos do jogo: textura licenciada (null no generico), numero, malha e descritor
        public Texture2D Licenciada;
        public Texture2D Numero;
        public Mesh Malha;
        public RenderTextureDescriptor Desc;
        /// <summary>
        /// The game's kit registry from the last generic call on this slot, needed to give a
        /// generic slot its game kit back; null when it was not seen.
        /// </summary>
        public KitBuilderRegistry Registro;
        /// <summary>
        /// Pendente asks Processar to look at the slot once Time.unscaledTime reaches Quando;
        /// Forcar makes it paint again even when the choice on the slot did not change.
        /// </summary>
        public bool Pendente;
        public bool Forcar;
        public float Quando;
        /// <summary>
        /// Key of the choice painted on the slot (see Desejada); null means the game's own kit.
        /// </summary>
        public string Aplicada;
        /// <summary>
        /// The texture last painted by Processar. Memoria owns it, so it may already be destroyed.
        /// </summary>
        public Texture2D Textura;
        /// <summary>
        /// The plug-in's number texture last given for the slot by NumeroParaCamisa; null while the
        /// slot carries the game's number.
        /// </summary>
        public Texture2D NumeroProprio;
    }

    // um kit gerado que o jogo pintou (com ou sem numero): fonte das cores geradas
    private sealed class Gerada
    {
        public Texture2DArray Arr;
        public long Time;
        public string Texto;
    }

    // os patches (manga, escudo) pintados por cima de uma vaga
    private sealed class Marcas
    {
        public Texture2DArray Arr;
        public readonly List<Texture2D> Lista = new List<Texture2D>();
    }

    /// <summary>
    /// A generic slot waits this long after the game's call before Processar paints over it, so
    /// the game's own write (a coroutine) has finished.
    /// </summary>
    private const float Assentar = 0.5f;
    /// <summary>
    /// Slots painted per frame by Processar(false); Processar(true) paints them all.
    /// </summary>
    private const int PorQuadro = 4;

    /// <summary>
    /// Keyed by the array's native pointer and the index: the same array may reach the hooks
    /// through different managed wrappers.
    /// </summary>
    private static readonly Dictionary<(IntPtr, int), Vaga> vagas = new();
    private static readonly Dictionary<(IntPtr, int), Gerada> geradas = new();
    private static readonly Dictionary<(IntPtr, int), Marcas> patches = new();
    // texturas licenciadas do jogo por (clube, goleiro, tipo); sao do jogo, nunca destruidas aqui
    private static readonly Dictionary<(long, bool, string), Texture2D> licenciadas = new();
    // kits licenciados que o jogo diz ter, pelas consultas proprias de Preparar
    private static readonly HashSet<(long, bool, string)> licencas = new();
    private static readonly HashSet<long> preparados = new();
    private static readonly HashSet<string> avisados = new();
    // times consultados, na ordem da primeira consulta
    private static readonly List<long> consultados = new();
    // o tipo que a fabrica diz que cada time de linha veste
    private static readonly Dictionary<long, string> tiposDoJogo = new();
    // previas com numero, uma por lado (feitas pelo trabalho dos numeros)
    private static readonly Texture2D[] previas = new Texture2D[2];
    private static readonly List<Vaga> fila = new();
    private static readonly Regex TipoNoNome = new Regex("(home|away|third)", RegexOptions.IgnoreCase);
    private static readonly Regex PecaNoTexto = new Regex(@"(camisa|calcao|meiao)=[^\[]*\[([^\]]*)\]");

    /// <summary>
    /// The first slot registered in a match before any lookup; the first lookup gives it its club.
    /// </summary>
    private static Vaga primeira;
    /// <summary>
    /// Index passed to LimparPatches; the next registration of that index (which carries the
    /// array) forgets that slot's patches.
    /// </summary>
    private static int limparIndice = -1;
    // o ultimo time cuja consulta nao achou kit licenciado
    private static long semLicenca;
    // a vaga que Partida esta devolvendo ao kit gerado do jogo (o gancho nao a registra de novo)
    private static Vaga repondo;
    private static int erros;

    /// <summary>Last team the game looked a licensed kit up for: the team of the next licensed slot.</summary>
    internal static long UltimoTime;
    /// <summary>Last team whose licensed goalkeeper texture was painted.</summary>
    internal static long UltimoGoleiro;
    /// <summary>Team → home/away/third the game asked for (goalkeeper lookups are skipped).</summary>
    internal static readonly Dictionary<long, string> TipoConsultado = new();
    /// <summary>
    /// Arguments of the last real generic call on a "Character Kits Array":
    /// [registry, setup, descriptor, array, index, number, mesh].
    /// </summary>
    internal static object[] UltimaChamada;
    /// <summary>
    /// True around the plug-in's own calls to the game's licensed writer and patch painter, so the
    /// hooks let them through untouched.
    /// </summary>
    internal static bool Aplicando;
    /// <summary>True while Partida makes its own licensed-kit lookups; the lookup hook ignores them.</summary>
    internal static bool ConsultaPropria { get; private set; }
    /// <summary>
    /// True while Partida itself drives the game's generic writer: the hook then takes no factory
    /// record, keeps UltimaChamada and the patches, and takes the team from TimeDaVagaGerada.
    /// </summary>
    internal static bool DumpEmCurso => repondo != null;

    /// <summary>
    /// Team for a generic slot the factory did not describe: the slot being given back, else the
    /// last team whose lookup found no licensed kit, else the last team looked up.
    /// </summary>
    internal static long TimeDaVagaGerada => repondo != null ? repondo.Time : semLicenca != 0 ? semLicenca : UltimoTime;

    /// <summary>
    /// True from the first registered slot of a match until the game destroys every registered
    /// texture array; destroyed arrays compare equal to null.
    /// </summary>
    internal static bool Ativa
    {
        get
        {
            foreach (var v in vagas.Values) if (v.Arr != null) return true;
            foreach (var g in geradas.Values) if (g.Arr != null) return true;
            return false;
        }
    }

    // ---- consultas do jogo ------------------------------------------------
    /// <summary>
    /// Called on each of the game's lookups before UltimoTime changes. A first slot registered
    /// before any lookup took a stale team; it now gets this one and is looked at again.
    /// </summary>
    internal static void CorrigirPrimeiraVaga(long teamID, bool achou)
    {
        if (!achou) semLicenca = teamID;
        var p = primeira;
        primeira = null;
        if (p == null || p.Exato || p.Arr == null || p.Time == teamID) return;
        Plugin.Escrever($"partida: vaga {p.Indice} registrada antes da consulta: time {p.Time} -> {teamID}");
        p.Time = teamID;
        p.Pendente = true;
        p.Quando = Math.Max(p.Quando, Time.unscaledTime);
    }

    internal static void Consultar(long teamID)
    {
        if (!consultados.Contains(teamID)) consultados.Add(teamID);
        // o clube entra em campo: os arquivos escolhidos ja comecam a ser lidos
        Antecipar(teamID);
    }

    /// <summary>Teams in the order the game first looked them up; a new list.</summary>
    internal static List<long> Consultados() => new List<long>(consultados);

    /// <summary>
    /// The clubs of the match (lookups, factory sides, slots, the kit data's sides), without 0 and
    /// repeats. A new list, so callers may change Partida while walking it.
    /// </summary>
    internal static List<long> Times()
    {
        var r = new List<long>();
        void Por(long t) { if (t > 0 && !r.Contains(t)) r.Add(t); }
        foreach (var t in consultados) Por(t);
        Por(Fabrica.Clube(0));
        Por(Fabrica.Clube(1));
        foreach (var v in vagas.Values) Por(v.Time);
        foreach (var g in geradas.Values) Por(g.Time);
        Por(DadosKits.IdCasa);
        Por(DadosKits.IdFora);
        return r;
    }

    /// <summary>Kit type the factory says an outfield team wears.</summary>
    internal static void TipoDoJogo(long time, string tipo)
    {
        if (time != 0 && !string.IsNullOrEmpty(tipo)) tiposDoJogo[time] = tipo;
    }

    /// <summary>
    /// The type the club wears in this match: the factory's, else a licensed outfield slot's, else
    /// the one the game looked up; null when unknown.
    /// </summary>
    internal static string TipoUsado(long clube)
    {
        if (tiposDoJogo.TryGetValue(clube, out var t)) return t;
        foreach (var v in vagas.Values)
            if (v.Time == clube && !v.Goleiro && v.TipoKit != null) return v.TipoKit;
        return TipoConsultado.TryGetValue(clube, out t) ? t : null;
    }

    // ---- registro das vagas ---------------------------------------------------
    /// <summary>Forgets the patches of that index on the next registration of the index.</summary>
    internal static void LimparPatches(int kitTextureIndex) => limparIndice = kitTextureIndex;

    // a limpeza pedida por LimparPatches, agora que o array da vaga e conhecido
    private static void Anotar(Texture2DArray arr, int idx)
    {
        if (limparIndice != idx) return;
        limparIndice = -1;
        if (patches.TryGetValue((arr.Pointer, idx), out var m)) m.Lista.Clear();
    }

    /// <summary>Records a patch the game painted on a slot, to paint it again after a swap.</summary>
    internal static void RegistrarPatch(Texture2DArray arr, int idx, Texture2D patch)
    {
        if (arr == null || patch == null) return;
        Anotar(arr, idx);
        var chave = (arr.Pointer, idx);
        if (!patches.TryGetValue(chave, out var m)) patches[chave] = m = new Marcas();
        m.Arr = arr;
        if (!m.Lista.Contains(patch)) m.Lista.Add(patch);
    }

    /// <summary>Records the generic setup the game painted on a slot, with or without a number.</summary>
    internal static void RegistrarGenerico(long time, int idx, Texture2DArray arr, string setupStr)
    {
        if (arr == null) return;
        Anotar(arr, idx);
        geradas[(arr.Pointer, idx)] = new Gerada { Arr = arr, Time = time, Texto = setupStr };
    }

    /// <summary>
    /// Creates or updates the slot (arr, idx) with what the game passed to its writer. A licensed
    /// slot already wears the choice (the hook swaps it); a generic one is looked at by Processar
    /// once the game has written it. The hook fills Generico, Cor, Setup, NomeNumero and, from the
    /// factory, Exato, Goleiro and TipoKit afterwards.
    /// </summary>
    internal static Vaga Registrar(Texture2DArray arr, int idx, long time, bool gk, Texture2D licenciada, Texture2D numero, Mesh malha, RenderTextureDescriptor desc)
    {
        if (arr == null) return null;
        var chave = (arr.Pointer, idx);
        vagas.TryGetValue(chave, out var v);
        // a propria devolucao de Partida passando pelo gancho: a vaga fica como esta
        if (v != null && v == repondo) return v;
        Anotar(arr, idx);
        if (v == null)
        {
            vagas[chave] = v = new Vaga { Indice = idx };
            if (consultados.Count == 0 && primeira == null) primeira = v;
        }
        v.Arr = arr;
        v.Time = time;
        v.Goleiro = gk;
        v.Licenciada = licenciada;
        v.Generico = licenciada == null;
        v.Numero = numero;
        v.Malha = malha;
        v.Desc = desc;
        v.Exato = false;
        v.Setup = default;
        v.Cor = default;
        v.NomeNumero = numero != null ? numero.name : null;
        v.Textura = null;
        v.Forcar = false;
        v.Registro = null;
        if (licenciada != null)
        {
            v.TipoKit = TipoDaTextura(licenciada, time, gk);
            // o gancho troca a textura agora mesmo por Memoria.Para: a vaga ja veste a escolha
            v.Aplicada = Desejada(v);
            v.Pendente = false;
        }
        else
        {
            v.TipoKit = null;
            if (UltimaChamada is { Length: > 4 } u && u[3] is Texture2DArray a && a.Pointer == arr.Pointer && u[4] is int i && i == idx)
                v.Registro = u[0] as KitBuilderRegistry;
            v.Aplicada = null;
            v.Pendente = true;
            v.Quando = Time.unscaledTime + Assentar;
            Antecipar(time);
        }
        return v;
    }

    /// <summary>Keeps the game's licensed texture per (team, goalkeeper, type).</summary>
    internal static void GuardarLicenciada(long time, bool gk, Texture2D tex)
    {
        if (time == 0 || tex == null) return;
        licenciadas[(time, gk, TipoDaTextura(tex, time, gk) ?? "home")] = tex;
    }

    // o tipo no nome da textura licenciada; sem ele, o que o jogo consultou para o time (so na linha)
    private static string TipoDaTextura(Texture2D tex, long time, bool gk)
    {
        var m = TipoNoNome.Match(tex.name ?? "");
        return m.Success ? m.Value.ToLowerInvariant() : (!gk && TipoConsultado.TryGetValue(time, out var t) ? t : null);
    }

    /// <summary>
    /// The game's licensed texture of the club, of the type worn when known; null when none was
    /// seen. It belongs to the game: callers must not destroy it.
    /// </summary>
    internal static Texture2D OriginalDoJogo(long clube, bool gk)
    {
        var tipo = TipoUsado(clube);
        if (tipo != null && licenciadas.TryGetValue((clube, gk, tipo), out var t) && t != null) return t;
        foreach (var kv in licenciadas)
            if (kv.Key.Item1 == clube && kv.Key.Item2 == gk && kv.Value != null) return kv.Value;
        return null;
    }

    /// <summary>
    /// A new readable copy of the game's licensed kit of that type, owned by the caller (Memoria
    /// caches and destroys it); null when the game's texture was not seen in this match.
    /// </summary>
    internal static Texture2D CopiaLicenciada(long clube, string tipo, bool gk)
    {
        if (!licenciadas.TryGetValue((clube, gk, tipo), out var tex) || tex == null)
        {
            if (licencas.Contains((clube, gk, tipo)) && avisados.Add($"{clube}/{tipo}{(gk ? "gk" : "")}"))
                Plugin.Escrever($"partida: o kit licenciado {tipo}{(gk ? " gk" : "")} do clube {clube} nao apareceu nesta partida; fica o gerado");
            return null;
        }
        // copia por blit na GPU e leitura de volta, no mesmo tamanho, para que seja legivel (GetPixels)
        var copia = Memoria.Redimensionar(tex, tex.width, tex.height);
        if (copia != null) copia.name = $"FMKitSwitcher jogo {clube}/{tipo}{(gk ? "gk" : "")}";
        return copia;
    }

    /// <summary>
    /// Cheap and repeatable: the first time for a club, asks the game which licensed kits it has
    /// (own lookups); every time, queues the club's chosen files for reading.
    /// </summary>
    internal static void Preparar(long clube)
    {
        if (clube <= 0) return;
        if (preparados.Add(clube)) ConsultarLicencas(clube);
        Antecipar(clube);
    }

    // poe na fila de leitura em segundo plano os arquivos escolhidos para o clube
    private static void Antecipar(long clube)
    {
        if (clube <= 0 || !Selecao.Tem(clube)) return;
        var e = Selecao.De(clube);
        foreach (var k in new[] { e.Camisa, e.Calcao, e.Meiao, e.Goleiro })
            if (k != null) Memoria.Antecipar(k.Caminho);
    }

    private static void ConsultarLicencas(long clube)
    {
        var achados = new List<string>();
        foreach (KitType k in Enum.GetValues(typeof(KitType)))
        {
            var nome = k.ToString().ToLowerInvariant();
            var tipo = TipoNoNome.Match(nome);
            if (!tipo.Success) continue;
            bool gk = nome.Contains("oal") || nome.Contains("gk"), tem;
            ConsultaPropria = true;
            try { tem = KitMaterials.TryGetLicensedKitTextureResourceID(clube, k, out _); }
            catch { tem = false; }
            finally { ConsultaPropria = false; }
            if (tem && licencas.Add((clube, gk, tipo.Value)))
                achados.Add(tipo.Value + (gk ? " gk" : ""));
        }
        Plugin.Escrever($"partida: clube {clube} tem kit licenciado do jogo: {(achados.Count > 0 ? string.Join(", ", achados) : "nenhum")}");
    }

    // ---- troca -------------------------------------------------------------
    /// <summary>Marks the club's slots to be painted again: 0 outfield, 1 goalkeeper, 2 both.</summary>
    internal static void Reaplicar(long clube, int quem)
    {
        int n = 0;
        foreach (var v in vagas.Values)
        {
            if (v.Time != clube || v.Arr == null) continue;
            // vaga gerada sem contexto: o goleiro ainda pode mudar na deducao
            bool duvida = v.Generico && !v.Exato;
            if (quem != 2 && !duvida && v.Goleiro != (quem == 1)) continue;
            v.Pendente = v.Forcar = true;
            // uma vaga que o jogo ainda esta escrevendo espera assentar
            v.Quando = Math.Max(v.Quando, Time.unscaledTime);
            n++;
        }
        Plugin.Escrever($"partida: reaplicar clube {clube} ({(quem == 0 ? "linha" : quem == 1 ? "goleiro" : "linha e goleiro")}): {n} vaga(s)");
    }

    /// <summary>
    /// Paints the pending slots. With agora false it never waits for a file (unread files are
    /// queued and the slot waits), respects each slot's settle time and paints a few slots per
    /// frame; with agora true it paints everything now. Dead slots are dropped first.
    /// </summary>
    internal static void Processar(bool agora)
    {
        if (vagas.Count == 0 && geradas.Count == 0 && patches.Count == 0) return;
        try
        {
            // faxina: o jogo destruiu o array dessas vagas
            vagas.RemoveAll(v => v.Arr == null);
            geradas.RemoveAll(g => g.Arr == null);
            patches.RemoveAll(m => m.Arr == null);
            if (primeira != null && primeira.Arr == null) primeira = null;
            var t = Time.unscaledTime;
            fila.Clear();
            foreach (var v in vagas.Values)
                if (v.Pendente && (agora || t >= v.Quando)) fila.Add(v);
            int feitas = 0;
            foreach (var v in fila)
            {
                if (!agora && feitas >= PorQuadro) break;
                try
                {
                    if (!Aplicar(v, agora, ref feitas)) continue;
                }
                catch (Exception e)
                {
                    Plugin.Escrever($"partida: ERRO na vaga {v.Indice} (clube {v.Time}): {e.Message}");
                }
                v.Pendente = v.Forcar = false;
            }
            fila.Clear();
        }
        catch (Exception e)
        {
            // chamado a cada quadro: nao enche o log
            if (erros++ < 5) Plugin.Escrever("partida: ERRO ao processar: " + e.Message);
        }
    }

    /// <summary>
    /// The key of what the slot should wear: "gk|file" or "linha|shirt|shorts|socks" for the
    /// club's choice, null for the game's own kit.
    /// </summary>
    private static string Desejada(Vaga v)
    {
        if (v.Time == 0 || !Selecao.Tem(v.Time)) return null;
        var e = Selecao.De(v.Time);
        if (v.Goleiro) return e.Goleiro != null ? "gk|" + e.Goleiro.Relativo : null;
        if (e.Camisa == null && e.Calcao == null && e.Meiao == null) return null;
        return "linha|" + e.Chave;
    }

    // false = ainda esperando a leitura de algum arquivo; true = resolvida (pintada ou desistida)
    private static bool Aplicar(Vaga v, bool agora, ref int feitas)
    {
        Deduzir(v);
        var chave = Desejada(v);
        if (chave == null)
        {
            // ja esta com o kit do jogo; forcada, repinta se o numero e (ou era) do plug-in
            if (v.Aplicada == null && !(v.Forcar && (Numeros.TemEscolha(v.Time, v.Goleiro) || v.NumeroProprio != null))) return true;
            Devolver(v);
            feitas++;
            return true;
        }
        if (chave == v.Aplicada && !v.Forcar) return true;
        var e = Selecao.De(v.Time);
        if (!agora && !Prontos(e, v.Goleiro)) return false;
        // base da mistura: a licenciada da vaga; na gerada, o kit do jogo do clube ou a propria camisa
        var original = v.Licenciada;
        if (original == null && !v.Goleiro && (e.Calcao != null || e.Meiao != null)) original = Base(v, e);
        var tex = Memoria.Para(v.Time, original, v.Goleiro);
        if (tex == null)
        {
            Plugin.Escrever($"partida: vaga {v.Indice} do clube {v.Time}: a escolha {chave} nao carregou; fica como esta");
            return true;
        }
        Escrever(v, tex);
        v.Aplicada = chave;
        v.Textura = tex;
        feitas++;
        Plugin.Escrever($"partida: vaga {v.Indice} clube {v.Time} {(v.Goleiro ? "gk" : "linha")}{(v.Generico ? " (gerada)" : "")} <- {chave}");
        return true;
    }

    // os arquivos da escolha ja lidos; os que faltam entram na fila de leitura
    private static bool Prontos(Escolha e, bool gk)
    {
        bool ok = true;
        foreach (var k in gk ? new[] { e.Goleiro } : new[] { e.Camisa, e.Calcao, e.Meiao })
        {
            if (k == null || Memoria.Pronta(k.Caminho)) continue;
            Memoria.Antecipar(k.Caminho);
            ok = false;
        }
        return ok;
    }

    private static Texture2D Base(Vaga v, Escolha e)
    {
        var b = OriginalDoJogo(v.Time, false);
        if (b != null) return b;
        var doJogo = Catalogo.DoJogo(v.Time, v.TipoKit ?? TipoUsado(v.Time) ?? "home", false);
        if (doJogo != null && (b = Memoria.Carregar(doJogo.Caminho)) != null) return b;
        return e.Camisa != null ? Memoria.Carregar(e.Camisa.Caminho) : null;
    }

    // pinta a textura na vaga pelo escritor do jogo, com o numero, e refaz os patches
    private static void Escrever(Vaga v, Texture2D tex)
    {
        var num = NumeroParaCamisa(v, v.Time, v.Goleiro, tex) ?? v.Numero;
        bool antes = Aplicando;
        Aplicando = true;
        try
        {
            KitMaterials.ApplyLicensedKitWithNumberToTextureArray(tex, num, v.Malha, v.Desc, v.Arr, v.Indice);
            RepintarPatches(v);
        }
        finally { Aplicando = antes; }
    }

    private static void RepintarPatches(Vaga v)
    {
        if (!patches.TryGetValue((v.Arr.Pointer, v.Indice), out var m)) return;
        foreach (var p in m.Lista)
            if (p != null) KitMaterials.ApplyKitPatchTexture(p, v.Arr, v.Indice);
    }

    // a escolha saiu: a vaga volta ao kit do jogo
    private static void Devolver(Vaga v)
    {
        if (v.Licenciada != null)
        {
            Escrever(v, v.Licenciada);
        }
        else if (v.Registro != null && v.Numero != null)
        {
            // o gerador do jogo outra vez, com os argumentos guardados; o gancho ve DumpEmCurso
            var antes = repondo;
            repondo = v;
            try
            {
                var en = KitMaterials.ApplyGenericKitToTextureArray(v.Setup, v.Registro, v.Desc, v.Arr, v.Indice, v.Numero, v.Malha);
                for (int i = 0; i <= 1000; i++) if (en == null || !en.MoveNext()) break;
            }
            finally { repondo = antes; }
            bool aplicando = Aplicando;
            Aplicando = true;
            try { RepintarPatches(v); }
            finally { Aplicando = aplicando; }
        }
        else
        {
            Plugin.Escrever($"partida: vaga {v.Indice} do clube {v.Time}: sem os dados do jogo para devolver o kit original");
            return;
        }
        v.Aplicada = null;
        v.Textura = null;
        Plugin.Escrever($"partida: vaga {v.Indice} clube {v.Time} {(v.Goleiro ? "gk" : "linha")} de volta ao kit do jogo");
    }

    /// <summary>
    /// For a generic slot the factory did not describe: the club whose game kits (or exact slots)
    /// have this shirt colour, when only one does; then the goalkeeper flag by DadosKits.EhGoleiro.
    /// </summary>
    private static void Deduzir(Vaga v)
    {
        if (v.Exato || !v.Generico) return;
        var donos = new List<long>();
        foreach (var c in Times())
            if (DadosKits.KitsDe(c, false).Concat(DadosKits.KitsDe(c, true)).Any(k => Bate(k.CamisaFundo, v.Cor)))
                donos.Add(c);
        foreach (var o in vagas.Values)
            if (o.Exato && o.Generico && o.Time != 0 && Bate(o.Cor, v.Cor) && !donos.Contains(o.Time))
                donos.Add(o.Time);
        if (donos.Count == 1 && donos[0] != v.Time)
        {
            Plugin.Escrever($"partida: vaga {v.Indice} pela cor: time {v.Time} -> {donos[0]}");
            v.Time = donos[0];
        }
        if (v.Time != 0) v.Goleiro = DadosKits.EhGoleiro(v.Time, v.Cor);
    }

    // a mesma tolerancia de DadosKits.EhGoleiro: menos de 2 por canal, em 0..255
    private static bool Bate(Color a, Color b) =>
        Mathf.Abs(a.r - b.r) * 255f < 2 && Mathf.Abs(a.g - b.g) * 255f < 2 && Mathf.Abs(a.b - b.b) * 255f < 2;

    /// <summary>
    /// Drops the references to painted textures; Memoria has just destroyed them. The slots keep
    /// their pixels and their keys.
    /// </summary>
    internal static void LimparAplicadas()
    {
        foreach (var v in vagas.Values) v.Textura = null;
    }

    // ---- fim da partida -----------------------------------------------------
    /// <summary>
    /// Forgets slots, patches, generic setups, the game's textures and the last call; destroys the
    /// plug-in's number textures.
    /// </summary>
    internal static void Esquecer()
    {
        vagas.Clear();
        geradas.Clear();
        patches.Clear();
        licenciadas.Clear();
        tiposDoJogo.Clear();
        fila.Clear();
        UltimaChamada = null;
        foreach (var t in numeros.Values) if (t != null) Object.Destroy(t);
        numeros.Clear();
        emVigor.Clear();
        primeira = null;
        repondo = null;
        limparIndice = -1;
        erros = 0;
    }

    /// <summary>Forgets the game's lookups and the own lookups.</summary>
    internal static void EsquecerConsultas()
    {
        UltimoTime = 0;
        UltimoGoleiro = 0;
        semLicenca = 0;
        TipoConsultado.Clear();
        consultados.Clear();
        preparados.Clear();
        licencas.Clear();
        avisados.Clear();
    }

    /// <summary>Destroys the preview textures with a number.</summary>
    internal static void LiberarPrevia()
    {
        for (int i = 0; i < previas.Length; i++)
        {
            if (previas[i] != null) Object.Destroy(previas[i]);
            previas[i] = null;
        }
    }

    // ---- cores -------------------------------------------------------------
    /// <summary>
    /// Main and secondary shirt colours the club wears: an outfield generic slot's setup (exact
    /// ones first), else the game's kit data for the type worn; false when unknown.
    /// </summary>
    internal static bool CorVestida(long clube, out Color p, out Color s)
    {
        p = s = Color.white;
        Vaga achada = null;
        foreach (var v in vagas.Values)
            if (v.Time == clube && v.Generico && !v.Goleiro && (object)v.Setup != null && (achada == null || (v.Exato && !achada.Exato)))
                achada = v;
        if (achada != null)
        {
            p = achada.Setup.shirtBackgroundColor;
            s = achada.Setup.shirtForegroundColor;
            return true;
        }
        var tipo = TipoUsado(clube);
        var k = tipo != null ? DadosKits.Achar(clube, tipo, false) : null;
        if (k == null) return false;
        p = k.CamisaFundo;
        s = k.CamisaDetalhe;
        return true;
    }

    /// <summary>Named colours of every generic setup the game painted in this match.</summary>
    internal static IEnumerable<(string Nome, Color Cor)> CoresGeradas()
    {
        var r = new List<(string, Color)>();
        string[] partes = { "fundo", "detalhe", "contorno" };
        foreach (var g in geradas.Values)
            foreach (Match m in PecaNoTexto.Matches(g.Texto ?? ""))
            {
                var cores = m.Groups[2].Value.Split('|');
                for (int i = 0; i < cores.Length && i < partes.Length; i++)
                {
                    var c = cores[i].Split(',');
                    if (c.Length < 3 || !int.TryParse(c[0], out var vr) || !int.TryParse(c[1], out var vg) || !int.TryParse(c[2], out var vb)) continue;
                    r.Add(($"gerado {g.Time} {m.Groups[1].Value} {partes[i]}", new Color(vr / 255f, vg / 255f, vb / 255f)));
                }
            }
        return r;
    }

    /// <summary>Goalkeeper kits the factory really put on the club in this match, one per type.</summary>
    internal static List<KitJogo> ReaisGk(long clube)
    {
        var r = new List<KitJogo>();
        foreach (var v in vagas.Values)
        {
            if (v.Time != clube || !v.Exato || !v.Goleiro || !v.Generico || (object)v.Setup == null) continue;
            var tipo = v.TipoKit ?? "home";
            if (r.Any(k => k.Tipo == tipo)) continue;
            var s = v.Setup;
            r.Add(new KitJogo
            {
                Tipo = tipo, Goleiro = true,
                Camisa = Inteiro(s.shirtStyle), Calcao = Inteiro(s.shortsStyle), Meiao = Inteiro(s.socksStyle),
                CamisaFundo = s.shirtBackgroundColor, CamisaDetalhe = s.shirtForegroundColor, CamisaContorno = s.shirtOutlineColor,
                CalcaoFundo = s.shortsBackgroundColor, CalcaoDetalhe = s.shortsForegroundColor,
                MeiaoFundo = s.socksBackgroundColor, MeiaoDetalhe = s.socksForegroundColor,
            });
        }
        return r;
    }

    // estilo do setup (enum ou numero) como inteiro; 1 quando nao der
    private static int Inteiro(object o)
    {
        try { return Convert.ToInt32(o, CultureInfo.InvariantCulture); }
        catch { return 1; }
    }

    // ---- numero nas costas --------------------------------------------------
    /// <summary>
    /// Where the back number sits in a 1024 kit layout, { x, y, width, height } top-down. The game
    /// places its number with a projection mesh the plug-in cannot read; the back colours are
    /// measured here and the preview gets its number here.
    /// </summary>
    private static readonly int[] RegiaoNumero = { 600, 110, 240, 220 };
    /// <summary>Below this contrast ratio (Numeros.ContrasteNasCostas) a number reads poorly.</summary>
    private const double Legivel = 2.5;
    /// <summary>Side of the small copy of a kit texture its colours are measured on.</summary>
    private const int LadoMedida = 256;
    /// <summary>Suggestions Sugestoes offers at most (the window's outline row takes up to 5).</summary>
    private const int MaxSugestoes = 5;
    // numeros redesenhados pelo plug-in, pela chave "numero do jogo|cor|borda"; destruidos em Esquecer
    private static readonly Dictionary<string, Texture2D> numeros = new();
    // a ultima cor e borda em vigor calculadas por (clube, goleiro), para o botao da janela
    private static readonly Dictionary<(long, bool), (Color32 Cor, Color32? Borda)> emVigor = new();

    /// <summary>
    /// The number texture to paint with this shirt, or null to keep the game's. A texture of the
    /// plug-in's own is made when the club has a number choice on that tab (Numeros.TemEscolha) or
    /// when the slot wears a chosen kit (not for the game's generated shirt, gerado): the game's
    /// number (v.Numero) redrawn in the colour in force with the outline in force. Colour: the
    /// manual one; else the club's game number colour for the kit type worn (CoresMemoria.Numero),
    /// else dark or light for the chosen kit (Memoria.NumeroEscuro), else the colour of the game's
    /// number; an automatic colour that reads poorly on the back becomes black or white. The back
    /// colours are costas when given, else measured from camisa, else the generic slot's colour.
    /// Outline: none or the colour chosen; automatic, only when the number reads poorly, in black
    /// or white. Textures live until the match ends (Esquecer).
    /// </summary>
    internal static Texture2D NumeroParaCamisa(Vaga v, long time, bool gk, Texture2D camisa, IReadOnlyList<(Color, float)> costas = null, bool gerado = false)
    {
        var num = Numero(v, time, gk, camisa, costas, gerado);
        if (v != null) v.NumeroProprio = num;
        return num;
    }

    // o numero sem anotar na vaga (a previa usa a vaga so como molde)
    private static Texture2D Numero(Vaga v, long time, bool gk, Texture2D camisa, IReadOnlyList<(Color, float)> costas, bool gerado)
    {
        try
        {
            var jogo = v?.Numero;
            if (jogo == null || time <= 0) return null;
            costas ??= camisa != null ? MedirCostas(camisa) : v.Generico ? new[] { (v.Cor, 1f) } : null;
            var r = EmVigor(time, gk, costas, gerado, jogo);
            if (r == null)
            {
                if (CorDoJogo(jogo) is Color32 dele) emVigor[(time, gk)] = (dele, null);
                return null;
            }
            emVigor[(time, gk)] = r.Value;
            return Redesenhar(jogo, r.Value.Cor, r.Value.Borda, time, gk);
        }
        catch (Exception e)
        {
            Plugin.Escrever($"partida: ERRO no numero do clube {time}: {e.Message}");
            return null;
        }
    }

    // a cor e a borda em vigor; null quando nada do plug-in toca o numero (fica o do jogo)
    private static (Color32 Cor, Color32? Borda)? EmVigor(long time, bool gk, IReadOnlyList<(Color, float)> costas, bool gerado, Texture2D jogo)
    {
        var manual = Numeros.Manual(time, gk);
        var escolha = Numeros.Borda(time, gk);
        bool kitProprio = !gerado && KitEscolhido(time, gk);
        if (manual == null && escolha == null && !kitProprio) return null;
        Color32 cor;
        if (manual != null) cor = manual.Value;
        else
        {
            var doJogo = NumeroDoJogo(time, gk);
            bool escuro = false, tem = false;
            if (doJogo == null && kitProprio) escuro = Memoria.NumeroEscuro(time, gk, out tem);
            if (doJogo != null) cor = doJogo.Numero;
            else if (tem) cor = escuro ? Numeros.Paleta[1].Cor : Numeros.Paleta[0].Cor;
            else cor = CorDoJogo(jogo) ?? MaisLegivel(costas);
            cor.a = 255;
            // conferida contra as costas: ilegivel vira preto ou branco
            if (Numeros.ContrasteNasCostas(cor, costas) < Legivel) cor = MaisLegivel(costas);
        }
        Color32? borda = null;
        if (escolha != null) borda = escolha.Value.Sem ? null : escolha.Value.Cor;
        else if (Numeros.ContrasteNasCostas(cor, costas) < Legivel)
        {
            // borda automatica: so quando o numero nao se destaca, na cor que mais se destaca nas costas
            var b = MaisLegivel(costas);
            borda = MesmaCor(b, cor) ? (MesmaCor(b, Numeros.Paleta[0].Cor) ? Numeros.Paleta[1].Cor : Numeros.Paleta[0].Cor) : b;
        }
        return (cor, borda);
    }

    // as cores do numero do jogo para o tipo do kit escolhido, senao para o tipo vestido; null sem elas
    private static CoresMemoria.NumCores NumeroDoJogo(long clube, bool gk)
    {
        var tipo = Memoria.TipoEscolhido(clube, gk);
        if (tipo is not ("home" or "away" or "third")) tipo = TipoUsado(clube);
        return tipo != null ? CoresMemoria.Numero(clube, tipo, gk) : null;
    }

    // o clube veste um kit escolhido nesse papel (camisa para a linha, goleiro para o goleiro)
    private static bool KitEscolhido(long clube, bool gk)
    {
        if (!Selecao.Tem(clube)) return false;
        var e = Selecao.De(clube);
        return (gk ? e.Goleiro : e.Camisa) != null;
    }

    // branco ou preto, o que tiver mais contraste com as costas (empate: branco)
    private static Color32 MaisLegivel(IReadOnlyList<(Color, float)> costas)
    {
        var branco = Numeros.Paleta[0].Cor;
        var preto = Numeros.Paleta[1].Cor;
        return Numeros.ContrasteNasCostas(preto, costas) > Numeros.ContrasteNasCostas(branco, costas) ? preto : branco;
    }

    private static bool MesmaCor(Color32 a, Color32 b) => a.r == b.r && a.g == b.g && a.b == b.b;

    /// <summary>
    /// The game's number redrawn: its alpha is the shape, filled with cor; with an outline, the
    /// shape grown by about a fortieth of the texture's side is filled with borda underneath.
    /// Made once per game number, colour and outline.
    /// </summary>
    private static Texture2D Redesenhar(Texture2D jogo, Color32 cor, Color32? borda, long time, bool gk)
    {
        var chave = $"{jogo.Pointer}|{Numeros.Hex(cor)}|{(borda != null ? Numeros.Hex(borda.Value) : "-")}";
        if (numeros.TryGetValue(chave, out var feito) && feito != null) return feito;
        int w = Math.Max(1, jogo.width), h = Math.Max(1, jogo.height);
        var px = Ler(jogo, w, h);
        if (px == null) return null;
        var forma = new byte[w * h];
        for (int i = 0; i < forma.Length; i++) forma[i] = px[i].a;
        var fora = borda != null ? Dilatar(forma, w, h, Math.Max(1, Math.Min(w, h) / 40)) : forma;
        var b = borda ?? cor;
        for (int i = 0; i < px.Length; i++)
        {
            int a = forma[i], o = Math.Max(a, (int)fora[i]);
            // o numero por cima da borda: a cor visivel mistura as duas pela cobertura de cada uma
            px[i] = o == 0 ? new Color32(cor.r, cor.g, cor.b, 0) : new Color32(
                (byte)((cor.r * a + b.r * (o - a)) / o), (byte)((cor.g * a + b.g * (o - a)) / o), (byte)((cor.b * a + b.b * (o - a)) / o), (byte)o);
        }
        var t = new Texture2D(w, h, TextureFormat.RGBA32, false) { name = $"FMKitSwitcher {jogo.name} {Numeros.Hex(cor)}" };
        t.SetPixels32(px);
        t.Apply(false);
        numeros[chave] = t;
        Plugin.Escrever($"partida: numero {jogo.name} do clube {time} {(gk ? "gk" : "linha")} em {Numeros.Hex(cor)}, borda {(borda != null ? Numeros.Hex(borda.Value) : "nenhuma")}");
        return t;
    }

    // a forma crescida r pixels (maximo numa janela quadrada, em duas passadas)
    private static byte[] Dilatar(byte[] a, int w, int h, int r)
    {
        var meio = new byte[a.Length];
        var fim = new byte[a.Length];
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
            {
                byte m = 0;
                for (int i = Math.Max(0, x - r); i <= Math.Min(w - 1, x + r); i++) m = Math.Max(m, a[y * w + i]);
                meio[y * w + x] = m;
            }
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
            {
                byte m = 0;
                for (int j = Math.Max(0, y - r); j <= Math.Min(h - 1, y + r); j++) m = Math.Max(m, meio[j * w + x]);
                fim[y * w + x] = m;
            }
        return fim;
    }

    // a cor do numero do jogo: a media dos pixels quase opacos; null quando nao da para ler
    private static Color32? CorDoJogo(Texture2D jogo)
    {
        var px = Ler(jogo, Math.Min(64, Math.Max(1, jogo.width)), Math.Min(64, Math.Max(1, jogo.height)));
        if (px == null) return null;
        long r = 0, g = 0, b = 0, n = 0;
        foreach (var p in px)
            if (p.a >= 200) { r += p.r; g += p.g; b += p.b; n++; }
        return n == 0 ? null : new Color32((byte)(r / n), (byte)(g / n), (byte)(b / n), 255);
    }

    // as cores das costas onde fica o numero, com a parte de cada uma
    private static List<(Color, float)> MedirCostas(Texture tex)
    {
        var px = Ler(tex, LadoMedida, LadoMedida);
        return px == null ? new List<(Color, float)>() : Familias(px, LadoMedida, LadoMedida, (x, y) => Dentro(RegiaoNumero, x, y));
    }

    private static bool Dentro(int[] r, int x, int y) => x >= r[0] && x < r[0] + r[2] && y >= r[1] && y < r[1] + r[3];

    /// <summary>
    /// Colour families of the opaque pixels where conta(x, y) holds (x, y in the 1024 layout,
    /// top-down): 16 tones a channel, each family's average colour and its share, largest first,
    /// families under 4% left out, at most 6.
    /// </summary>
    private static List<(Color, float)> Familias(Color32[] px, int w, int h, Func<int, int, bool> conta)
    {
        var d = new Dictionary<int, (long R, long G, long B, int N)>();
        int total = 0;
        for (int y = 0; y < h; y++)
        {
            int yc = (h - 1 - y) * 1024 / h;
            for (int x = 0; x < w; x++)
            {
                var p = px[y * w + x];
                if (p.a < 128 || !conta(x * 1024 / w, yc)) continue;
                int f = (p.r >> 4) << 8 | (p.g >> 4) << 4 | p.b >> 4;
                d.TryGetValue(f, out var s);
                d[f] = (s.R + p.r, s.G + p.g, s.B + p.b, s.N + 1);
                total++;
            }
        }
        if (total == 0) return new List<(Color, float)>();
        return d.Values.OrderByDescending(s => s.N).Where(s => s.N >= total * 0.04f).Take(6)
            .Select(s => ((Color)new Color32((byte)(s.R / s.N), (byte)(s.G / s.N), (byte)(s.B / s.N), 255), s.N / (float)total)).ToList();
    }

    // os pixels de qualquer textura (ou de uma fatia de array) em w x h, lidos de volta pela GPU
    private static Color32[] Ler(Texture src, int w, int h, int fatia = -1)
    {
        RenderTexture rt = null;
        Texture2D t = null;
        var anterior = RenderTexture.active;
        try
        {
            rt = RenderTexture.GetTemporary(w, h, 0, RenderTextureFormat.ARGB32);
            if (fatia >= 0) Graphics.Blit(src, rt, fatia, 0);
            else Graphics.Blit(src, rt);
            RenderTexture.active = rt;
            t = new Texture2D(w, h, TextureFormat.RGBA32, false);
            t.ReadPixels(new Rect(0, 0, w, h), 0, 0, false);
            return t.GetPixels32();
        }
        catch (Exception e)
        {
            Plugin.Escrever($"partida: nao consegui ler {src?.name}: {e.Message}");
            return null;
        }
        finally
        {
            RenderTexture.active = anterior;
            if (rt != null) RenderTexture.ReleaseTemporary(rt);
            if (t != null) Object.Destroy(t);
        }
    }

    /// <summary>
    /// The preview texture with the back number of the club's preview slot drawn in RegiaoNumero:
    /// the plug-in's number when NumeroParaCamisa makes one for this texture, else the game's. One
    /// texture per side, reused while the size holds; LiberarPrevia destroys them. Null when the
    /// club has no slot with a number (the window then shows the plain texture).
    /// </summary>
    internal static Texture PreviaComNumero(int lado, long clube, bool gk, Texture2D tex)
    {
        if (lado < 0 || lado >= previas.Length || tex == null) return null;
        var v = VagaDaPrevia(clube, gk);
        if (v == null) return null;
        try
        {
            var num = Numero(v, clube, gk, tex, null, false) ?? v.Numero;
            int w = Math.Max(1, tex.width), h = Math.Max(1, tex.height);
            var px = Ler(tex, w, h);
            int x0 = RegiaoNumero[0] * w / 1024, rw = Math.Max(1, RegiaoNumero[2] * w / 1024);
            int rh = Math.Max(1, RegiaoNumero[3] * h / 1024), y0 = h - RegiaoNumero[1] * h / 1024 - rh;
            var n = Ler(num, rw, rh);
            if (px == null || n == null) return null;
            for (int j = 0; j < rh; j++)
                for (int i = 0; i < rw; i++)
                {
                    int x = x0 + i, y = y0 + j;
                    if (x < 0 || x >= w || y < 0 || y >= h) continue;
                    var s = n[j * rw + i];
                    ref var d = ref px[y * w + x];
                    int a = s.a, na = 255 - a;
                    d = new Color32((byte)((s.r * a + d.r * na) / 255), (byte)((s.g * a + d.g * na) / 255), (byte)((s.b * a + d.b * na) / 255), Math.Max(s.a, d.a));
                }
            var p = previas[lado];
            if (p == null || p.width != w || p.height != h)
            {
                if (previas[lado] != null) Object.Destroy(previas[lado]);
                previas[lado] = p = new Texture2D(w, h, TextureFormat.RGBA32, true) { name = $"FMKitSwitcher previa com numero {lado}" };
            }
            p.SetPixels32(px);
            p.Apply(true);
            return p;
        }
        catch (Exception e)
        {
            Plugin.Escrever($"partida: ERRO na previa com numero do clube {clube}: {e.Message}");
            return null;
        }
    }

    /// <summary>
    /// The club's slot with a game number for the preview on that tab: an exact one first, then
    /// the lowest index; null when there is none, which hides the window's colour button.
    /// </summary>
    internal static Vaga VagaDaPrevia(long clube, bool gk)
    {
        Vaga achada = null;
        foreach (var v in vagas.Values)
        {
            if (v.Time != clube || v.Goleiro != gk || v.Arr == null || v.Numero == null) continue;
            if (achada == null || (v.Exato && !achada.Exato) || (v.Exato == achada.Exato && v.Indice < achada.Indice)) achada = v;
        }
        return achada;
    }

    /// <summary>The number colour and outline in force, named for the window's tip; "" without a slot.</summary>
    internal static string NomeDaPrevia(long clube, bool gk)
    {
        if (VagaDaPrevia(clube, gk) == null || CorDoNumero(clube, gk) is not Color32 cor) return "";
        static string Nome(Color32 c)
        {
            foreach (var (nome, p) in Numeros.Paleta)
                if (MesmaCor(p, c)) return Textos.NomeCor(nome) + " " + Numeros.Hex(c);
            return Numeros.Hex(c);
        }
        var b = BordaDoNumero(clube, gk);
        return Nome(cor) + (b != null ? " · " + Textos.Borda + " " + Nome(b.Value) : "");
    }

    /// <summary>
    /// The number colour in force: the manual one, else the last one worked out for the club's
    /// number or preview, else the colour of the game's number on the preview slot.
    /// </summary>
    internal static Color32? CorDoNumero(long clube, bool gk)
    {
        if (Numeros.Manual(clube, gk) is Color32 m) return m;
        if (emVigor.TryGetValue((clube, gk), out var ev)) return ev.Cor;
        var v = VagaDaPrevia(clube, gk);
        return v != null ? CorDoJogo(v.Numero) : null;
    }

    /// <summary>The outline in force: the chosen colour, none, or the last automatic one; null for none.</summary>
    internal static Color32? BordaDoNumero(long clube, bool gk)
    {
        if (Numeros.Borda(clube, gk) is { } b) return b.Sem ? null : b.Cor;
        return emVigor.TryGetValue((clube, gk), out var ev) ? ev.Borda : null;
    }

    /// <summary>
    /// Colours offered for the number: the club's game number colour and outline for the type
    /// worn, then the kit's colours (measured on the shirt of tex, else the preview slot's generic
    /// setup, else the colours worn), each snapped to a palette colour it nearly matches, without
    /// repeats, at most MaxSugestoes. Also the back colours measured from tex (from the generic
    /// slot's colour when tex is null), for the window's contrast warning.
    /// </summary>
    internal static (List<Color32> sugestoes, IReadOnlyList<(Color, float)> costas) Sugestoes(long clube, bool gk, Texture2D tex)
    {
        var r = new List<Color32>();
        IReadOnlyList<(Color, float)> costas = Array.Empty<(Color, float)>();
        static bool Perto(Color32 a, Color32 b) => Math.Abs(a.r - b.r) + Math.Abs(a.g - b.g) + Math.Abs(a.b - b.b) <= 24;
        void Por(Color32 c)
        {
            c.a = 255;
            foreach (var (_, p) in Numeros.Paleta)
                if (Perto(p, c)) { c = p; break; }
            if (r.Count < MaxSugestoes && !r.Any(o => Perto(o, c))) r.Add(c);
        }
        try
        {
            var doJogo = NumeroDoJogo(clube, gk);
            if (doJogo != null) { Por(doJogo.Numero); Por(doJogo.Contorno); }
            var px = tex != null ? Ler(tex, LadoMedida, LadoMedida) : null;
            if (px != null)
            {
                costas = Familias(px, LadoMedida, LadoMedida, (x, y) => Dentro(RegiaoNumero, x, y));
                // a camisa: tudo menos calcao e meiao
                foreach (var (c, _) in Familias(px, LadoMedida, LadoMedida, (x, y) => !Memoria.RegiaoCalcao.Concat(Memoria.RegiaoMeiao).Any(q => Dentro(q, x, y))))
                    Por(c);
            }
            else
            {
                var v = VagaDaPrevia(clube, gk);
                if (v != null && v.Generico && (object)v.Setup != null)
                {
                    costas = new[] { (v.Cor, 1f) };
                    Por(v.Setup.shirtBackgroundColor);
                    Por(v.Setup.shirtForegroundColor);
                    Por(v.Setup.shirtOutlineColor);
                }
                else if (!gk && CorVestida(clube, out var p, out var s)) { Por(p); Por(s); }
            }
        }
        catch (Exception e) { Plugin.Escrever($"partida: ERRO nas sugestoes de cor do clube {clube}: {e.Message}"); }
        return (r, costas);
    }

    /// <summary>The crest the Team News screen shows: stored once per club and its generated kits redone (InfoPartida).</summary>
    internal static void AplicarEscudoAutomatico() => InfoPartida.AplicarEscudo();

    // ---- diagnostico (F9) ---------------------------------------------------
    /// <summary>Shirt styles the style dump paints: style_01..style_58, the masks patterns/ reads.</summary>
    private const int Estilos = 58;

    /// <summary>
    /// F9: writes what the match holds (lookups, factory summary, clubs with their kit types,
    /// choices, number colours and the game's kit data, slots with their setups, generated kits,
    /// patches, known colours, the last generic call) to kits/diagnostics/match_*.txt, the raw kit
    /// data to kits/kit_data.txt (DadosKits.SalvarBrutos) and, through the game's generic writer
    /// driven from UltimaChamada, every shirt style to kits/style_dump/style_NN.png.
    /// </summary>
    internal static void DiagnosticoCompleto()
    {
        var pasta = Path.Combine(Plugin.Pasta, "diagnostics");
        Directory.CreateDirectory(pasta);
        var arq = Path.Combine(pasta, $"match_{DateTime.Now:yyyyMMdd_HHmmss}.txt");
        var sb = new StringBuilder();
        string H(Color c) => Numeros.Hex(c);
        void Secao(string titulo, Action a)
        {
            sb.AppendLine().AppendLine("== " + titulo);
            try { a(); }
            catch (Exception e) { sb.AppendLine("ERRO: " + e.Message); }
        }
        var times = Times();
        sb.AppendLine($"FMKitSwitcher: diagnostico da partida {DateTime.Now:yyyy-MM-dd HH:mm:ss}; ativa={Ativa}; {vagas.Count} vaga(s); clubes: {string.Join(", ", times)}");
        Secao("consultas", () =>
        {
            sb.AppendLine($"ultimo time {UltimoTime}, ultimo goleiro {UltimoGoleiro}, sem licenca {semLicenca}, ordem: {string.Join(", ", consultados)}");
            sb.AppendLine("tipos consultados: " + string.Join(", ", TipoConsultado.Select(kv => $"{kv.Key}={kv.Value}")));
            sb.AppendLine("kits licenciados do jogo: " + string.Join(", ", licencas.Select(k => $"{k.Item1} {k.Item3}{(k.Item2 ? " gk" : "")}")));
            sb.AppendLine("texturas licenciadas vistas: " + string.Join(", ", licenciadas.Where(kv => kv.Value != null).Select(kv => $"{kv.Key.Item1} {kv.Key.Item3}{(kv.Key.Item2 ? " gk" : "")}='{kv.Value.name}'")));
        });
        Secao("fabrica", () =>
        {
            sb.AppendLine($"{Fabrica.Resumo}; lados: casa {Fabrica.Clube(0)}, fora {Fabrica.Clube(1)}");
            sb.AppendLine("tipos da fabrica: " + string.Join(", ", tiposDoJogo.Select(kv => $"{kv.Key}={kv.Value}")));
        });
        foreach (var t in times)
            Secao($"clube {t}", () =>
            {
                var e = Selecao.Tem(t) ? Selecao.De(t) : null;
                sb.AppendLine($"tipo vestido: {TipoUsado(t) ?? "?"}; escolha: {(e == null ? "nenhuma" : $"camisa={e.Camisa?.Relativo ?? "-"} calcao={e.Calcao?.Relativo ?? "-"} meiao={e.Meiao?.Relativo ?? "-"} goleiro={e.Goleiro?.Relativo ?? "-"}")}");
                if (CorVestida(t, out var p, out var s)) sb.AppendLine($"cores vestidas: {H(p)} {H(s)}");
                foreach (var gk in new[] { false, true })
                {
                    var m = Numeros.Manual(t, gk);
                    var b = Numeros.Borda(t, gk);
                    var c = CorDoNumero(t, gk);
                    var bv = BordaDoNumero(t, gk);
                    sb.AppendLine($"numero {(gk ? "goleiro" : "linha")}: escolha {(m != null ? Numeros.Hex(m.Value) : "automatica")}, borda {(b == null ? "automatica" : b.Value.Sem ? "sem" : Numeros.Hex(b.Value.Cor))}; em vigor {(c != null ? Numeros.Hex(c.Value) : "?")} borda {(bv != null ? Numeros.Hex(bv.Value) : "nenhuma")}");
                    foreach (var tipo in new[] { "home", "away", "third" })
                        if (CoresMemoria.Numero(t, tipo, gk) is { } n)
                            sb.AppendLine($"  numero do jogo {tipo}{(gk ? " gk" : "")}: {Numeros.Hex(n.Numero)} contorno {Numeros.Hex(n.Contorno)}{(n.TemTexto ? " texto " + Numeros.Hex(n.Texto) : "")}");
                    foreach (var k in DadosKits.KitsDe(t, gk))
                        sb.AppendLine($"  kit do jogo {k.Tipo}{(gk ? " gk" : "")}: estilos {k.Camisa}/{k.Calcao}/{k.Meiao} camisa {Numeros.Hex(k.CamisaFundo)}|{Numeros.Hex(k.CamisaDetalhe)}|{Numeros.Hex(k.CamisaContorno)} calcao {Numeros.Hex(k.CalcaoFundo)}|{Numeros.Hex(k.CalcaoDetalhe)} meiao {Numeros.Hex(k.MeiaoFundo)}|{Numeros.Hex(k.MeiaoDetalhe)}");
                }
            });
        Secao("vagas", () =>
        {
            foreach (var v in vagas.Values.OrderBy(v => v.Arr != null ? v.Arr.name : "").ThenBy(v => v.Indice))
            {
                geradas.TryGetValue(v.Arr != null ? (v.Arr.Pointer, v.Indice) : default, out var g);
                patches.TryGetValue(v.Arr != null ? (v.Arr.Pointer, v.Indice) : default, out var m);
                sb.AppendLine($"vaga {v.Indice} [{(v.Arr != null ? v.Arr.name : "destruida")}] clube {v.Time} {(v.Goleiro ? "gk" : "linha")} {(v.Exato ? "exata" : "deduzida")} {(v.Generico ? "gerada" : "licenciada '" + (v.Licenciada != null ? v.Licenciada.name : "?") + "'")} tipo {v.TipoKit ?? "?"} cor {H(v.Cor)} numero {v.NomeNumero ?? "-"} veste {v.Aplicada ?? "o kit do jogo"}{(v.Pendente ? " (pendente)" : "")} patches {m?.Lista.Count ?? 0}");
                if (g != null) sb.AppendLine("  setup: " + g.Texto);
            }
            foreach (var kv in geradas.Where(kv => !vagas.ContainsKey(kv.Key)))
                sb.AppendLine($"gerado sem numero {kv.Key.Item2} [{(kv.Value.Arr != null ? kv.Value.Arr.name : "destruido")}] clube {kv.Value.Time}: {kv.Value.Texto}");
        });
        Secao("cores conhecidas", () =>
        {
            foreach (var t in times)
                foreach (var (nome, cor) in CoresMemoria.Conhecidas(t)) sb.AppendLine($"{H(cor)} {nome}");
            foreach (var (nome, cor) in CoresGeradas()) sb.AppendLine($"{H(cor)} {nome}");
        });
        Secao("ultima chamada do escritor generico", () =>
        {
            if (UltimaChamada is not { Length: > 6 } u) { sb.AppendLine("nenhuma"); return; }
            sb.AppendLine($"array {(u[3] is Texture2DArray a && a != null ? a.name : "?")} indice {u[4]} numero {(u[5] is Texture2D n && n != null ? n.name : "-")}");
        });
        File.WriteAllText(arq, sb.ToString());
        Plugin.Escrever($"diagnostico: {vagas.Count} vaga(s) de {times.Count} clube(s) em {arq}");
        DadosKits.SalvarBrutos();
        DumparEstilos();
    }

    /// <summary>
    /// Paints each shirt style with the game's generic writer, with UltimaChamada's registry and
    /// descriptor, into a texture array of its own (the match slots are left alone), as a mask:
    /// background black, detail green, outline blue on shirt, shorts and socks; each is saved as
    /// kits/style_dump/style_NN.png. DumpEmCurso is set around the calls, so the hook takes no
    /// factory record and keeps UltimaChamada; no number texture is passed, so no slot is made.
    /// </summary>
    private static void DumparEstilos()
    {
        if (UltimaChamada is not { Length: > 6 } u || u[0] is not KitBuilderRegistry reg || u[2] is not RenderTextureDescriptor desc)
        {
            Plugin.Escrever("diagnostico: o jogo nao pintou kit gerado nesta partida; estilos nao salvos");
            return;
        }
        int w = desc.width > 0 ? desc.width : 1024, h = desc.height > 0 ? desc.height : 1024;
        var pasta = Path.Combine(Plugin.Pasta, "style_dump");
        Directory.CreateDirectory(pasta);
        var cron = System.Diagnostics.Stopwatch.StartNew();
        var arr = new Texture2DArray(w, h, 1, TextureFormat.RGBA32, false, false) { name = "FMKitSwitcher style dump" };
        var antes = repondo;
        repondo = new Vaga { Arr = arr, Indice = 0, Time = TimeDaVagaGerada };
        int feitos = 0;
        Color fundo = Color.black, detalhe = Color.green, contorno = Color.blue;
        try
        {
            for (int e = 1; e <= Estilos; e++)
            {
                var s = new PlayerKitSetup
                {
                    shirtStyle = e, shirtBackgroundColor = fundo, shirtForegroundColor = detalhe, shirtOutlineColor = contorno,
                    shortsStyle = e, shortsBackgroundColor = fundo, shortsForegroundColor = detalhe,
                    socksStyle = e, socksBackgroundColor = fundo, socksForegroundColor = detalhe,
                };
                var en = KitMaterials.ApplyGenericKitToTextureArray(s, reg, desc, arr, 0, null, null);
                for (int i = 0; i <= 1000; i++) if (en == null || !en.MoveNext()) break;
                var px = Ler(arr, w, h, 0);
                if (px == null) continue;
                var t = new Texture2D(w, h, TextureFormat.RGBA32, false);
                try
                {
                    t.SetPixels32(px);
                    t.Apply(false);
                    File.WriteAllBytes(Path.Combine(pasta, $"style_{e:00}.png"), ImageConversion.EncodeToPNG(t));
                    feitos++;
                }
                finally { Object.Destroy(t); }
            }
        }
        catch (Exception ex) { Plugin.Escrever("diagnostico: ERRO nos estilos: " + ex.Message); }
        finally
        {
            repondo = antes;
            geradas.Remove((arr.Pointer, 0));
            Object.Destroy(arr);
        }
        Plugin.Escrever($"diagnostico: {feitos} estilo(s) de camisa em {pasta} ({cron.ElapsedMilliseconds} ms)");
    }
}
