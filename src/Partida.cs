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
 * The back-number members are placeholders that keep the game's number for now.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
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
    private static readonly Texture[] previas = new Texture[2];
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
            var m = TipoNoNome.Match(licenciada.name ?? "");
            v.TipoKit = m.Success ? m.Value.ToLowerInvariant() : (!gk && TipoConsultado.TryGetValue(time, out var t) ? t : null);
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
        var m = TipoNoNome.Match(tex.name ?? "");
        var tipo = m.Success ? m.Value.ToLowerInvariant() : (!gk && TipoConsultado.TryGetValue(time, out var t) ? t : "home");
        licenciadas[(time, gk, tipo)] = tex;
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
        return Copiar(tex, $"FMKitSwitcher jogo {clube}/{tipo}{(gk ? "gk" : "")}");
    }

    // copia por blit na GPU e leitura de volta, para que a copia seja legivel (GetPixels)
    private static Texture2D Copiar(Texture2D src, string nome)
    {
        RenderTexture rt = null;
        var anterior = RenderTexture.active;
        try
        {
            rt = RenderTexture.GetTemporary(src.width, src.height, 0, RenderTextureFormat.ARGB32);
            Graphics.Blit(src, rt);
            RenderTexture.active = rt;
            var copia = new Texture2D(src.width, src.height, TextureFormat.RGBA32, true) { name = nome };
            copia.ReadPixels(new Rect(0, 0, src.width, src.height), 0, 0);
            copia.Apply(updateMipmaps: true);
            return copia;
        }
        catch (Exception e)
        {
            Plugin.Escrever($"partida: nao consegui copiar {src.name}: {e.Message}");
            return null;
        }
        finally
        {
            RenderTexture.active = anterior;
            if (rt != null) RenderTexture.ReleaseTemporary(rt);
        }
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
            if (v.Aplicada == null) return true; // ja esta com o kit do jogo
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
    /// <summary>Forgets slots, patches, generic setups, the game's textures and the last call.</summary>
    internal static void Esquecer()
    {
        vagas.Clear();
        geradas.Clear();
        patches.Clear();
        licenciadas.Clear();
        tiposDoJogo.Clear();
        fila.Clear();
        UltimaChamada = null;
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

    // ---- para trabalhos seguintes (numero, escudo, diagnostico) ------------------
    /// <summary>
    /// Number texture to paint with this shirt; null keeps the game's number.
    /// </summary>
    internal static Texture2D NumeroParaCamisa(Vaga v, long time, bool gk, Texture2D camisa, IReadOnlyList<(Color, float)> costas = null, bool gerado = false) => null;

    /// <summary>The preview with the back number drawn on it; null when there is none.</summary>
    internal static Texture PreviaComNumero(int lado, long clube, bool gk, Texture2D tex) => null;

    /// <summary>The club's slot with a number texture for the preview; null hides the colour button.</summary>
    internal static Vaga VagaDaPrevia(long clube, bool gk) => null;

    internal static string NomeDaPrevia(long clube, bool gk) => "";

    internal static Color32? CorDoNumero(long clube, bool gk) => null;

    internal static Color32? BordaDoNumero(long clube, bool gk) => null;

    /// <summary>Kit colours offered for the number, and the back colours measured from tex.</summary>
    internal static (List<Color32> sugestoes, IReadOnlyList<(Color, float)> costas) Sugestoes(long clube, bool gk, Texture2D tex) =>
        (new List<Color32>(), Array.Empty<(Color, float)>());

    /// <summary>The crest the Team News screen shows: stored once per club and its generated kits redone (InfoPartida).</summary>
    internal static void AplicarEscudoAutomatico() => InfoPartida.AplicarEscudo();

    internal static void DiagnosticoCompleto()
    {
        Plugin.Escrever($"diagnostico completo ainda nao disponivel ({vagas.Count} vaga(s), times: {string.Join(", ", Times())})");
    }
}
