/*
 * Builds and maintains in-memory lists of kit textures, outfield in Linha and goalkeeper in
 * Goleiros, from a Kits folder and its neighbours in the graphics folder. Carregar does the full
 * scan: PNGs named by pattern under 3D and GK, records in config.xml files, loose textures under
 * pictures\team, 2D images and the Alt folder. It then sorts everything and starts a file watcher.
 * The first scan runs on a background task, and every public reader calls Esperar first so it
 * never sees half-built lists. After that, AplicarPedido, AplicarMudancas and AtualizarAlts
 * rebuild sorted copies and swap them into the static fields. Lookups fall back from files to a
 * targeted rescan, then to config.xml, then to the game's own virtual kits.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Text.RegularExpressions;

namespace FMKitSwitcher;

/// <summary>
/// A pasta de kits do FM Kits Hub (Documentos/Sports Interactive/Football Manager 26/graphics/Kits),
/// compartilhada com o RealisticKitSelection. Lemos pastas e nomes; nao baixamos nada.
/// </summary>
internal static class Catalogo
{
    /// <summary>
    /// Outfield or goalkeeper 3D file name: "322_gk_away_3d.png" gives id 322, goalkeeper (group 2
    /// matched) and type "away"; "322_home_3d.png" gives an outfield home kit.
    /// </summary>
    static readonly Regex Nome = new(@"^(\d+)_(gk_)?(home|away|third)_3d\.png$", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    /// <summary>
    /// Strips a trailing "(digits)" from folder names, so "Flamengo (322)" becomes the club name
    /// "Flamengo".
    /// </summary>
    static readonly Regex SufixoId = new(@"\s*\(\d+\)\s*$", RegexOptions.Compiled);
    /// <summary>
    /// Sort rank of each type in Ordenar: home 0, away 1, third 2; alt kits are ranked 99
    /// separately.
    /// </summary>
    static readonly string[] OrdemTipo = { "home", "away", "third" };

    /// <summary>
    /// Current Kits folder, set by AcharRaiz at the start of every Carregar; empty until the first
    /// load.
    /// </summary>
    internal static string Raiz = "";
    /// <summary>
    /// Per-club saved type, read by TipoDe when the match has no type of its own.
    /// </summary>
    internal static readonly Dictionary<long, string> TipoPorClube = new();
    /// <summary>
    /// Crest path per club id, caching null as well so a club with no crest is not searched again
    /// until Carregar clears it.
    /// </summary>
    static readonly Dictionary<long, string?> escudos = new();
    /// <summary>
    /// Outfield kits; replaced by a new sorted list after each change rather than edited in place,
    /// except while Carregar or AdicionarPorConfig build it.
    /// </summary>
    internal static List<Kit> Linha = new();
    internal static List<Kit> Goleiros = new();
    /// <summary>
    /// Normalised club name to id, filled from 3D folders, config.xml names and, where no 3D name
    /// exists, 2D folders.
    /// </summary>
    static readonly Dictionary<string, long> idPorNome = new();

    // A leitura inicial da pasta roda em segundo plano e quem precisa das listas aguarda nela (Esperar).
    static Task? leitura;
    /// <summary>
    /// Serialises full loads (Carregar) between the background task and AplicarPedido.
    /// </summary>
    static readonly object trava = new();
    /// <summary>
    /// False only while the background load runs; GraphicsRegistrado and AplicarMudancas check it
    /// to postpone their work.
    /// </summary>
    static volatile bool lido = true;
    /// <summary>
    /// Guards the Alt folder reload and its signature so a full load and AtualizarAlts never swap
    /// alts at the same time.
    /// </summary>
    static readonly object altTrava = new();
    /// <summary>
    /// Text built by LerAlts from the accepted, misnamed and duplicate files; an unchanged value
    /// means the Alt folder has not changed.
    /// </summary>
    static string altAssinatura = "";
    /// <summary>
    /// Graphics folders reported during the background load, replayed by it once lido is true.
    /// </summary>
    static readonly List<string> graphicsAdiadas = new();

    // config.xml dos pacotes: cada record com to="...pictures\team\<id>\kit_textures\<tipo>" da o clube e o tipo do PNG em from.
    static readonly Regex Registro = new(@"<record\b([^>]*)/?>", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    /// <summary>
    /// Pulls from and to attribute values out of one record's attribute text, case-insensitively
    /// and in either order.
    /// </summary>
    static readonly Regex AtributoCfg = new(@"\b(from|to)\s*=\s*""([^""]*)""", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    /// <summary>
    /// Accepts a destination like "graphics/pictures/team/322/kit_textures/gk_home" (optional
    /// leading dots and slashes, optional .png), giving club 322 and type "gk_home"; anything else,
    /// such as a crest target, fails to match.
    /// </summary>
    static readonly Regex DestinoCfg = new(@"^[/\\.]*(?:graphics[/\\]+)?pictures[/\\]+team[/\\]+(\d+)[/\\]+kit_textures[/\\]+(gk_home|gk_away|gk_third|home|away|third)(?:\.png)?\s*$", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    /// <summary>
    /// Last LerConfigs result, keyed by full PNG path; set to null by Carregar and AplicarMudancas
    /// so the next use rereads the files.
    /// </summary>
    static Dictionary<string, (long id, string tipo, bool gk)>? mapaCache;
    /// <summary>
    /// Time of the last LerConfigs; Reescanear reuses mapaCache for 30 s after it.
    /// </summary>
    static DateTime mapaEm;

    // Pastas com arquivos mexidos desde a ultima leitura (vigia da pasta Kits), aplicadas no AplicarMudancas.
    static readonly HashSet<string> mudadas = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Time of the latest watcher event; AplicarMudancas waits until 2 s have passed since it.
    /// </summary>
    static DateTime ultimaMudanca;

    // home/away/third soltos em pictures\team\<id>\kit_textures da pasta graphics
    static readonly Regex NomeTextura = new(@"^(gk_)?(home|away|third)\.png$", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    // Kit alternativo: PNG em Kits\Alt\3D ou Kits\Alt\GK, nome <id do clube>_<numero>.png (mesmo modelo dos kits normais).
    // So fica disponivel apos escolher antes da partida; nao entra na rotacao de todos os jogos.
    internal const string PastaAlt = "Alt";
    /// <summary>
    /// Alt file name: "322_2.png" gives club 322 and number 2, shown as "Alt 2".
    /// </summary>
    static readonly Regex NomeAlt = new(@"^(\d+)_(\d+)\.png$", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    /// <summary>
    /// System files skipped silently in Alt so they are not reported as misnamed.
    /// </summary>
    static readonly HashSet<string> LixoAlt = new(StringComparer.OrdinalIgnoreCase) { "Thumbs.db", "desktop.ini", ".DS_Store" };
    /// <summary>
    /// Time of the last Alt read; AtualizarAlts rereads at most once every 10 s.
    /// </summary>
    static DateTime altLidoEm;

    // Kits do Kits Suite: ficam na pasta KitsSuite dentro da pasta Kits.
    internal const string PastaKitsSuite = "KitsSuite";

    // Vigia da pasta Kits: kits novos ou mexidos com o jogo aberto.
    static FileSystemWatcher? vigia;
    /// <summary>
    /// Folder the current watcher was created for; Vigiar keeps the watcher only while this equals
    /// Raiz.
    /// </summary>
    static string vigiaRaiz = "";

    // 2D: <id>_<tipo>_2d.png na pasta Kits\2D, por clube e tipo. O nome da pasta vale como nome do clube
    // quando nenhum kit 3D deu um.
    static readonly Regex Nome2D = new(@"^(\d+)_(home|away|third)_2d\.png$", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    /// <summary>
    /// 2D image path per club id and type; Carregar2D clears and refills it.
    /// </summary>
    static readonly Dictionary<long, Dictionary<string, string>> doisD = new();
    /// <summary>
    /// 2D folder name per club id, used as the display name when no 3D kit gives one; only the
    /// first name seen for an id is kept.
    /// </summary>
    static readonly Dictionary<long, string> nomePor2D = new();

    // Pastas graphics que o jogo entrega. A primeira com pasta Kits, se nada foi lido, vira a raiz (pedido).
    // O config.txt no plugins tem prioridade.
    static readonly List<string> registradas = new();
    /// <summary>
    /// Kits folder taken from a graphics folder the game reported; AcharRaiz uses it when there is
    /// no config.txt.
    /// </summary>
    static string? pastaDoJogo;
    /// <summary>
    /// Set by GraphicsRegistrado and consumed by AplicarPedido, so the rescan happens later on
    /// another call rather than inside the report.
    /// </summary>
    static volatile bool pedido;
    /// <summary>
    /// Last rescan time per club, throttling Reescanear; cleared whenever the lists are rebuilt so
    /// a club can be searched again.
    /// </summary>
    static readonly Dictionary<long, DateTime> buscas = new();

    // Kits virtuais vindos do jogo (DadosKits), com caminho jogo://<id>/<tipo>. Cache para o mesmo objeto a cada chamada.
    static readonly Dictionary<string, Kit> virtuais = new();

    /// <summary>O tipo que vale para o clube: o usado na partida, senao o guardado para o clube, senao home.</summary>
    internal static string TipoDe(long clube) => Partida.TipoUsado(clube) ?? (TipoPorClube.TryGetValue(clube, out var t) ? t : "home");

    /// <summary>O escudo em Logos\&lt;pais&gt;\Clubs\Normal\&lt;id&gt;_club.png.
    /// Acha nas subpastas de primeiro nivel e nas de segundo (Logos\&lt;continente&gt;\&lt;pais&gt;\...).</summary>
    internal static string? CaminhoEscudo(long id)
    {
        // Crests live in a Logos folder beside Kits: with Raiz "...\graphics\Kits" the search root
        // is "...\graphics\Logos".
        Esperar();
        if (escudos.TryGetValue(id, out var c)) return c;
        string? achado = null;
        try
        {
            // TrimEnd makes GetDirectoryName return the graphics folder even if Raiz ends in a
            // separator; an empty parent yields just "Logos", which normally does not exist.
            var logos = Path.Combine(Path.GetDirectoryName(Raiz.TrimEnd('\\', '/')) ?? "", "Logos");
            if (Directory.Exists(logos))
                foreach (var d in Directory.EnumerateDirectories(logos))
                {
                    var p = Path.Combine(d, "Clubs", "Normal", $"{id}_club.png");
                    if (File.Exists(p)) { achado = p; break; }
                    // Second level covers layouts like Logos\<continent>\<country>\Clubs\Normal,
                    // after the direct country folder was checked.
                    foreach (var d2 in Directory.EnumerateDirectories(d))
                    {
                        p = Path.Combine(d2, "Clubs", "Normal", $"{id}_club.png");
                        if (File.Exists(p)) { achado = p; break; }
                    }
                    if (achado != null) break;
                }
        }
        catch { /* pacote de logos em sharing violation ou fora da pasta */ }
        // Stored even when null, so failed searches are cached until the next Carregar.
        escudos[id] = achado;
        return achado;
    }

    /// <summary>
    /// Starts the first full load on a thread-pool task; callers that need the lists block in
    /// Esperar until it finishes.
    /// </summary>
    internal static void CarregarEmSegundoPlano()
    {
        // Cleared before the task starts, so a graphics folder reported at once is deferred
        // instead of acting on empty lists.
        lido = false;
        leitura = Task.Run(() =>
        {
            var t = System.Diagnostics.Stopwatch.StartNew();
            // Errors are logged but do not stop the rest of the task, so lido is still set and
            // deferred folders are still handled.
            try { lock (trava) Carregar(); }
            catch (Exception e) { Plugin.Escrever("catalogo: ERRO na leitura em segundo plano: " + e.Message); }
            Plugin.Escrever($"catalogo: lido em segundo plano em {t.ElapsedMilliseconds} ms");
            List<string> adiadas;
            // Setting lido and taking the deferred list under the same lock as GraphicsRegistrado
            // means each report is either queued here or handled directly, never lost.
            lock (registradas)
            {
                lido = true;
                adiadas = new List<string>(graphicsAdiadas);
                graphicsAdiadas.Clear();
            }
            // Replayed outside the lock; with lido now true each call takes the normal path.
            foreach (var g in adiadas) GraphicsRegistrado(g);
        });
    }

    internal static void Esperar()
    {
        // Reads the field once so a new load started meanwhile does not change which task is
        // checked.
        var t = leitura;
        if (t == null || t.IsCompleted) return;
        // Carregar calls NomeDoClube through AdicionarPorConfig, which calls Esperar; without this
        // check the task would wait on itself forever.
        if (Task.CurrentId == t.Id) return; // a propria leitura nao espera por si mesma
        var sw = System.Diagnostics.Stopwatch.StartNew();
        // A failed load is already logged inside the task, so the exception surfaced by Wait is
        // ignored here.
        try { t.Wait(); }
        catch { }
        Plugin.Escrever($"catalogo: esperei a leitura em segundo plano por {sw.ElapsedMilliseconds} ms");
    }

    // Pasta graphics entregue pelo jogo: enquanto a leitura nao terminou fica adiada; a primeira registrada vale.
    // Se nada foi lido e a pasta Kits dela existe, pede a releitura nela.
    internal static void GraphicsRegistrado(string caminho)
    {
        try
        {
            // Normalises separators and drops trailing ones, so "C:/x/graphics/Kits/" and
            // "C:\x\graphics\Kits" both end in the Kits name.
            var g = (caminho ?? "").Trim().Replace('/', Path.DirectorySeparatorChar).TrimEnd(Path.DirectorySeparatorChar);
            if (g.Length == 0) return;
            string? graphics = null;
            var nome = Path.GetFileName(g);
            // Accepts either the graphics folder itself or its Kits subfolder; any other path is
            // ignored.
            if (nome.Equals("graphics", StringComparison.OrdinalIgnoreCase)) graphics = g;
            else if (nome.Equals("Kits", StringComparison.OrdinalIgnoreCase) &&
                     string.Equals(Path.GetFileName(Path.GetDirectoryName(g) ?? ""), "graphics", StringComparison.OrdinalIgnoreCase))
                graphics = Path.GetDirectoryName(g);
            if (graphics == null) return;
            lock (registradas)
            {
                if (!lido)
                {
                    if (!graphicsAdiadas.Contains(graphics, StringComparer.OrdinalIgnoreCase)) graphicsAdiadas.Add(graphics);
                    return; // aplicada quando a leitura em segundo plano terminar
                }
                // Only the first report of each graphics folder is processed; later duplicates
                // return here.
                if (registradas.Any(r => string.Equals(r, graphics, StringComparison.OrdinalIgnoreCase))) return;
                registradas.Add(graphics);
            }
            var kits = Path.Combine(graphics, "Kits");
            var existe = Directory.Exists(kits);
            Plugin.Escrever($"pasta graphics registrada pelo jogo: {graphics} (Kits: {(existe ? "existe" : "nao existe")})");
            // A switch happens only when nothing has been loaded yet, no game folder was chosen
            // before and this Kits folder exists.
            if (!existe || Linha.Count + Goleiros.Count > 0 || pastaDoJogo != null) return;
            // Skips a request to reload the same folder already in use.
            if (string.Equals(kits.TrimEnd(Path.DirectorySeparatorChar), Raiz.TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase)) return;
            pastaDoJogo = kits;
            pedido = true; // a varredura fica pra proxima volta do Update (sem travar tela nem inicializacao)
        }
        catch (Exception e) { Plugin.Escrever($"graphics registrada: {e.Message}"); }
    }

    /// <summary>
    /// Performs the reload requested by GraphicsRegistrado, on the caller's thread, with AcharRaiz
    /// now returning pastaDoJogo unless config.txt overrides it.
    /// </summary>
    internal static void AplicarPedido()
    {
        if (!pedido) return;
        Esperar(); // espera a leitura em segundo plano antes de reler
        // Cleared before loading so a failed load is not retried on every call.
        pedido = false;
        var t = System.Diagnostics.Stopwatch.StartNew();
        var antiga = Raiz;
        lock (trava) Carregar();
        Plugin.Escrever($"catalogo relido na pasta do jogo (antes: {antiga}) em {t.ElapsedMilliseconds} ms");
    }

    // Clube que nao estava na varredura da inicializacao: procura so os PNGs dele, no maximo uma vez a cada 10 s por clube.
    static bool Reescanear(long clube)
    {
        // Lets each club be searched at most once per 10 s, so a club with no files does not
        // trigger a folder walk on every lookup.
        lock (buscas)
        {
            if (buscas.TryGetValue(clube, out var desde) && (DateTime.UtcNow - desde).TotalSeconds < 10) return false;
            buscas[clube] = DateTime.UtcNow;
        }
        var novos = new List<Kit>();
        try
        {
            // Kits\<tipo>\<pacote>\<pais>\<clube>
            foreach (var tipo in new[] { "3D", "GK" })
            {
                // Only the fixed depth Kits\<type>\<pack>\<country>\<club> is walked here, unlike
                // the recursive walk in Carregar.
                var raizT = Path.Combine(Raiz, tipo);
                if (!Directory.Exists(raizT)) continue;
                foreach (var g in Directory.EnumerateDirectories(raizT))
                foreach (var pais in Directory.EnumerateDirectories(g))
                foreach (var pasta in Directory.EnumerateDirectories(pais))
                {
                    // Checks for a matching file before the full loop, so folders of other clubs
                    // are skipped quickly.
                    if (!Directory.EnumerateFiles(pasta, clube.ToString() + "_*_3d.png").Any()) continue;
                    foreach (var png in Directory.EnumerateFiles(pasta, clube.ToString() + "_*_3d.png"))
                    {
                        var m = Nome.Match(Path.GetFileName(png));
                        // The wildcard also matches names like "3220_x_3d.png"-style mismatches or
                        // odd names; the regex and the id comparison keep only this club's files.
                        if (!m.Success || long.Parse(m.Groups[1].Value) != clube) continue;
                        novos.Add(new Kit { Id = clube, Goleiro = m.Groups[2].Success, Tipo = m.Groups[3].Value.ToLowerInvariant(),
                            Clube = SufixoId.Replace(Path.GetFileName(pasta) ?? "", ""), Pais = Path.GetFileName(pais) ?? "",
                            Caminho = png, Relativo = Path.GetRelativePath(Raiz, png) });
                    }
                }
            }
        }
        catch (Exception e) { Plugin.Escrever($"catalogo: busca do clube {clube} falhou: {e.Message}"); return false; }
        if (novos.Count == 0)
        {
            // Nenhum PNG do clube nas pastas: tenta os config.xml (cache de ate 30 s)
            var cfg = mapaCache != null && (DateTime.UtcNow - mapaEm).TotalSeconds < 30 ? mapaCache : LerConfigs();
            // AdicionarPorConfig appends straight into the current Linha and Goleiros, which are
            // then re-sorted into new lists.
            int n = AdicionarPorConfig(cfg, clube);
            if (n == 0) return false;
            Linha = Ordenar(Linha); Goleiros = Ordenar(Goleiros);
            Plugin.Escrever($"catalogo: clube {clube} achado pelos config.xml depois da inicializacao ({n} kits)");
            return true;
        }
        // File hits are added to copies that are sorted and swapped in, so readers never see a
        // list being changed.
        var mL = new List<Kit>(Linha); var mG = new List<Kit>(Goleiros);
        foreach (var k in novos) (k.Goleiro ? mG : mL).Add(k);
        // The name mapping uses the first new kit's folder name for the whole club.
        idPorNome[Normalizar(novos[0].Clube)] = clube;
        Linha = Ordenar(mL); Goleiros = Ordenar(mG);
        Plugin.Escrever($"catalogo: clube {clube} achado depois da inicializacao ({novos.Count} kits em {novos[0].Clube})");
        return true;
    }


    /// <summary>
    /// Matches club names regardless of accents, case and punctuation, e.g. "São-Paulo" and "sao
    /// paulo" both look up "saopaulo".
    /// </summary>
    internal static long? IdDoClube(string nome)
    {
        Esperar();
        return idPorNome.TryGetValue(Normalizar(nome), out var id) ? id : null;
    }

    /// <summary>
    /// Picks the kit to use for a club: its chosen type, else home, else the first one; alt kits
    /// are never returned here.
    /// </summary>
    internal static Kit? Propria(long clube, bool goleiro)
    {
        Esperar();
        var lista = (goleiro ? Goleiros : Linha).Where(k => k.Id == clube && k.Tipo != "alt").ToList();
        // Clube que nao estava na varredura: procura de novo
        if (lista.Count == 0 && Reescanear(clube))
            lista = (goleiro ? Goleiros : Linha).Where(k => k.Id == clube && k.Tipo != "alt").ToList();
        if (lista.Count == 0) lista = Virtuais(clube, goleiro); // sem arquivo: os kits do jogo
        // For a goalkeeper with only game kits, the first game kit is returned without looking at
        // the type.
        if (goleiro && lista.Count > 0 && lista[0].Caminho.StartsWith("jogo://")) return lista[0];
        return lista.FirstOrDefault(k => k.Tipo == TipoDe(clube)) ?? lista.FirstOrDefault(k => k.Tipo == "home") ?? lista.FirstOrDefault();
    }

    internal static string NomeDoClube(long id)
    {
        Esperar(); // espera a leitura em segundo plano
        // Name from the first non-alt kit in sort order, else the 2D folder name, else the id as
        // text (e.g. "322").
        return (Linha.Concat(Goleiros).FirstOrDefault(k => k.Id == id && k.Tipo != "alt")?.Clube) ?? (nomePor2D.TryGetValue(id, out var n) ? n : id.ToString());
    }

    /// <summary>
    /// List for a picker window: refreshes the Alt folder first, then returns every kit of the club
    /// including alts.
    /// </summary>
    internal static List<Kit> ListaPara(long clube, bool goleiro)
    {
        Esperar();
        AtualizarAlts();
        var lista = (goleiro ? Goleiros : Linha).Where(k => k.Id == clube).ToList();
        if (!lista.Any(k => k.Tipo != "alt") && Reescanear(clube))
            lista = (goleiro ? Goleiros : Linha).Where(k => k.Id == clube).ToList();
        // When the club has only alts or nothing, the game's kits come first, followed by the
        // alts.
        if (!lista.Any(k => k.Tipo != "alt")) return Virtuais(clube, goleiro).Concat(lista).ToList(); // sem arquivo: os do jogo e os alternativos
        return lista;
    }

    /// <summary>Kits do proprio jogo para o clube (DadosKits), um por tipo, com caminho jogo://&lt;id&gt;/&lt;tipo&gt;
    /// (com "gk" no fim para goleiro).</summary>
    static List<Kit> Virtuais(long clube, bool goleiro)
    {
        var r = new List<Kit>();
        foreach (var kj in DadosKits.KitsDe(clube, goleiro, false))
        {
            var rel = $"jogo/{clube}/{kj.Tipo}{(goleiro ? "gk" : "")}";
            if (!virtuais.TryGetValue(rel, out var k))
                virtuais[rel] = k = new Kit { Id = clube, Clube = NomeDoClube(clube), Tipo = kj.Tipo, Goleiro = goleiro, Relativo = rel, Caminho = "jogo://" + rel[5..] };
            r.Add(k);
        }
        return r;
    }

    /// <summary>Kit virtual do jogo com o tipo pedido.</summary>
    internal static Kit? DoJogo(long clube, string tipo, bool goleiro) => Virtuais(clube, goleiro).FirstOrDefault(k => k.Tipo == tipo);

    // Acha o kit pelo caminho relativo a pasta Kits: o mesmo nome de arquivo pode estar em mais de uma pasta.
    internal static Kit? PorRelativo(string rel, bool goleiro)
    {
        if (string.IsNullOrEmpty(rel)) return null;
        Esperar();
        return (goleiro ? Goleiros : Linha).FirstOrDefault(k => string.Equals(k.Relativo, rel, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>Tira os acentos e o que nao for letra ou digito, em caixa baixa.</summary>
    internal static string Normalizar(string? s)
    {
        if (string.IsNullOrEmpty(s)) return "";
        // Decomposition splits letters from accents, e.g. "é" into "e" plus a combining mark, so
        // dropping non-spacing marks removes the accent.
        var d = s.Normalize(System.Text.NormalizationForm.FormD);
        var sb = new System.Text.StringBuilder();
        foreach (var c in d)
            if (System.Globalization.CharUnicodeInfo.GetUnicodeCategory(c) != System.Globalization.UnicodeCategory.NonSpacingMark
                && char.IsLetterOrDigit(c)) sb.Append(char.ToLowerInvariant(c));
        return sb.ToString();
    }

    // Pasta Kits: a linha de config.txt que nao e idioma= ao lado da pasta do plugin tem prioridade; depois a pasta registrada pelo jogo;
    // senao a pasta padrao em Documentos (Application Support no macOS).
    static string AcharRaiz()
    {
        try
        {
            var cfg = Path.Combine(Path.GetDirectoryName(Plugin.Pasta) ?? "", "config.txt");
            // The first non-blank line that is not Textos' idioma= line is the folder; without one the file is treated as absent.
            if (File.Exists(cfg)) { var c = File.ReadAllLines(cfg).Select(l => l.Trim()).FirstOrDefault(l => l.Length > 0 && !l.StartsWith("idioma=", StringComparison.OrdinalIgnoreCase)); if (c != null) return c; }
        }
        catch { }
        if (pastaDoJogo != null) return pastaDoJogo;
        var docs = OperatingSystem.IsMacOS()
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Library", "Application Support")
            : Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
        return Path.Combine(docs, "Sports Interactive", "Football Manager 26", "graphics", "Kits");
    }

    /// <summary>
    /// Full rebuild of every list from Raiz; runs under trava, called from the background task or
    /// AplicarPedido.
    /// </summary>
    internal static void Carregar()
    {
        Raiz = AcharRaiz();
        // Everything derived from the old folder is dropped before the new folder is checked, so a
        // missing folder leaves empty lists.
        Linha.Clear(); Goleiros.Clear(); idPorNome.Clear(); escudos.Clear(); mapaCache = null;
        lock (buscas) buscas.Clear();
        if (!Directory.Exists(Raiz)) { Plugin.Escrever("pasta Kits nao encontrada: " + Raiz); return; }
        // Runs before the scans so the Alt\3D and Alt\GK folders exist when LerAlts reads them.
        PrepararPastaAlt();
        // Read once up front and applied after the file scan, so files found by name take priority
        // over config.xml entries of the same club and type.
        var oficiais = LerConfigs(); // oficiais: pictures\team\<id>\kit_textures\
        foreach (var tipo in new[] { "3D", "GK" })
        {
            var raizTipo = Path.Combine(Raiz, tipo);
            if (!Directory.Exists(raizTipo)) continue;
            // Subpastas em qualquer profundidade: Kits\<tipo>\...\<pais>\<clube>\arquivo.
            IEnumerable<string> pngs;
            // Recursive listing with inaccessible folders skipped; a failure to list one type
            // folder only skips that type.
            try { pngs = Directory.EnumerateFiles(raizTipo, "*.png", new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true }); }
            catch (Exception e) { Plugin.Escrever($"catalogo: nao consegui listar {raizTipo}: {e.Message}"); continue; }
            foreach (var png in pngs)
            {
                try
                {
                    var dir = Path.GetDirectoryName(png)!;
                    var nome = Path.GetFileName(png);
                    // Alt nao entra aqui: vem do LerAlts.
                    if (!Nome.IsMatch(nome) || DentroDeAlt(raizTipo, dir)) continue;
                    var m = Nome.Match(nome);
                    var k = new Kit
                    {
                        Id = long.Parse(m.Groups[1].Value), Goleiro = m.Groups[2].Success, Tipo = m.Groups[3].Value.ToLowerInvariant(),
                        Clube = SufixoId.Replace(Path.GetFileName(dir) ?? "", ""), Pais = Path.GetFileName(Path.GetDirectoryName(dir) ?? "") ?? "",
                        Caminho = png, Relativo = Path.GetRelativePath(Raiz, png)
                    };
                    (k.Goleiro ? Goleiros : Linha).Add(k);
                    // The last kit scanned for a name wins if two clubs normalise to the same
                    // name.
                    idPorNome[Normalizar(k.Clube)] = k.Id;
                }
                catch (Exception e) { Plugin.Escrever($"catalogo: ignorei {png}: {e.Message}"); } // caminho grande demais no Windows
            }
        }
        try
        {
            // Adds config.xml kits for club and type pairs not found by file name, and every
            // existing KitsSuite file not listed yet.
            var extra = AdicionarPorConfig(oficiais); // KitsSuite e clubes so com config.xml
            if (extra > 0) Plugin.Escrever($"catalogo: {extra} kit(s) lidos pelos config.xml (arquivos com o nome do clube)");
        }
        catch (Exception e) { Plugin.Escrever($"catalogo: erro nos config.xml: {e.Message}"); }
        try
        {
            // Adds pictures\team textures only for club and type pairs still missing, so pack kits
            // always win.
            var soltos = AdicionarPorPastaDoJogo(); // pictures\team\<id>\kit_textures com home/away/third sem config.xml
            if (soltos > 0) Plugin.Escrever($"catalogo: {soltos} kit(s) em pictures\\team\\<id>\\kit_textures da pasta graphics");
        }
        catch (Exception e) { Plugin.Escrever($"catalogo: erro em pictures\\team: {e.Message}"); }
        try { Carregar2D(); }
        catch (Exception e) { Plugin.Escrever($"catalogo: erro nos kits 2D: {e.Message}"); }
        try
        {
            lock (altTrava)
            {
                // The timestamp restarts the 10 s throttle of AtualizarAlts after a full load.
                altLidoEm = DateTime.UtcNow;
                // Swaps the alts in and stores the signature so the next AtualizarAlts sees no
                // change.
                TrocarAlts(LerAlts(out altAssinatura, out var avisos));
                foreach (var a in avisos) Plugin.Escrever($"catalogo: {a}");
            }
        }
        catch (Exception e) { Plugin.Escrever($"catalogo: erro na pasta Alt: {e.Message}"); }
        // Ordering is done once at the end, since the steps above append in scan order.
        Linha = Ordenar(Linha); Goleiros = Ordenar(Goleiros);
        Plugin.Escrever($"catalogo: {Linha.Count} kits 3D, {Goleiros.Count} de goleiro ({Raiz})");
        // Keeps the existing watcher if Raiz did not change, otherwise replaces it.
        Vigiar();
    }

    // Le todos os config.xml da pasta Kits e os de fora dela (menos Leftovers): PNG -> id, tipo e goleiro.
    // Fica em cache para o Reescanear.
    static Dictionary<string, (long id, string tipo, bool gk)> LerConfigs()
    {
        var m = new Dictionary<string, (long, string, bool)>(StringComparer.OrdinalIgnoreCase);
        try
        {
            if (Directory.Exists(Raiz))
            {
                var opcoes = new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true, MatchCasing = MatchCasing.CaseInsensitive };
                // Sorted by path so, with TryAdd in LerConfig, the first file in that order wins
                // when two configs map the same PNG.
                var xmls = Directory.EnumerateFiles(Raiz, "config.xml", opcoes).OrderBy(x => x, StringComparer.OrdinalIgnoreCase).ToList();
                // Configs outside Kits are added after the inner ones, so the inner ones take
                // precedence.
                xmls.AddRange(ConfigsForaDaRaiz().Where(x => !xmls.Contains(x, StringComparer.OrdinalIgnoreCase)));
                foreach (var x in xmls)
                    if (x.IndexOf(Path.DirectorySeparatorChar + "Leftovers" + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) < 0)
                        LerConfig(x, m);
            }
        }
        catch (Exception e) { Plugin.Escrever($"catalogo: leitura dos config.xml falhou: {e.Message}"); }
        mapaCache = m; mapaEm = DateTime.UtcNow;
        return m;
    }

    /// <summary>
    /// Adds each kit record of one config.xml to mapa; a bad file is logged and skipped without
    /// stopping the others.
    /// </summary>
    static void LerConfig(string xml, Dictionary<string, (long id, string tipo, bool gk)> mapa)
    {
        try
        {
            if (new FileInfo(xml).Length > 64L * 1024 * 1024) return; // regex em arquivo enorme trava a varredura
            var txt = File.ReadAllText(xml);
            // Files that never mention kit_textures are skipped before any regex runs.
            if (txt.IndexOf("kit_textures", StringComparison.OrdinalIgnoreCase) < 0) return;
            var dir = Path.GetDirectoryName(xml)!;
            foreach (Match r in Registro.Matches(txt))
            {
                string? de = null, para = null;
                foreach (Match a in AtributoCfg.Matches(r.Groups[1].Value))
                    if (a.Groups[1].Value.Equals("from", StringComparison.OrdinalIgnoreCase)) de = a.Groups[2].Value.Trim();
                    else para = a.Groups[2].Value.Trim();
                if (de == null || para == null) continue;
                var m = DestinoCfg.Match(para);
                if (!m.Success) continue; // escudo ou recurso do jogo, nao é kit
                // from is relative to the config's folder: a config in "...\Pack" with
                // from="kits/322_home" gives "...\Pack\kits\322_home.png".
                var png = Path.GetFullPath(Path.Combine(dir, de.Replace('/', Path.DirectorySeparatorChar)));
                if (!png.EndsWith(".png", StringComparison.OrdinalIgnoreCase)) png += ".png";
                // Kits alternativos ficam no Alt
                if (string.Equals(Path.GetFileName(Path.GetDirectoryName(png) ?? ""), PastaAlt, StringComparison.OrdinalIgnoreCase)) continue;
                var tipo = m.Groups[2].Value.ToLowerInvariant();
                var gk = tipo.StartsWith("gk_", StringComparison.Ordinal);
                // "gk_third" becomes type "third" with goalkeeper true; the first entry for a PNG
                // path is kept.
                mapa.TryAdd(png, (long.Parse(m.Groups[1].Value), gk ? tipo[3..] : tipo, gk));
            }
        }
        catch (Exception e) { Plugin.Escrever($"catalogo: {xml}: {e.Message}"); }
    }

    /// <summary>
    /// True when a KitsSuite folder appears as a whole path segment, e.g. "...\Kits\KitsSuite\...".
    /// </summary>
    static bool DoKitsSuite(string caminho) =>
        caminho.IndexOf(Path.DirectorySeparatorChar + PastaKitsSuite + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) >= 0;

    // config.xml fora da pasta Kits: o da pasta graphics e os das pastas irmas da Kits
    static List<string> ConfigsForaDaRaiz()
    {
        var r = new List<string>();
        try
        {
            var raiz = Raiz.TrimEnd('\\', '/');
            var pai = Path.GetDirectoryName(raiz);
            if (string.IsNullOrEmpty(pai) || !Directory.Exists(pai)) return r;
            var na = Path.Combine(pai, "config.xml");
            if (File.Exists(na)) r.Add(na);
            foreach (var d in Directory.EnumerateDirectories(pai).OrderBy(x => x, StringComparer.OrdinalIgnoreCase))
                if (!string.Equals(d.TrimEnd('\\', '/'), raiz, StringComparison.OrdinalIgnoreCase) && File.Exists(Path.Combine(d, "config.xml")))
                    r.Add(Path.Combine(d, "config.xml"));
        }
        catch (Exception e) { Plugin.Escrever($"catalogo: config.xml fora da pasta Kits: {e.Message}"); }
        return r;
    }

    // Vigia a pasta Kits para pegar kits novos com o jogo aberto; as pastas mexidas vao para o AplicarMudancas.
    static void Vigiar()
    {
        try
        {
            // Reused when already watching the current Raiz, so repeated loads do not stack
            // watchers.
            if (string.Equals(vigiaRaiz, Raiz, StringComparison.OrdinalIgnoreCase) && vigia != null) return;
            vigia?.Dispose(); vigia = null; vigiaRaiz = Raiz;
            if (!Directory.Exists(Raiz)) return;
            var novo = new FileSystemWatcher(Raiz)
            {
                IncludeSubdirectories = true,
                InternalBufferSize = 64 * 1024, // estouro do buffer so avisa Error, nao o Changed
                NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite
            };
            novo.Created += (_, e) => Marcar(e.FullPath);
            novo.Changed += (_, e) => Marcar(e.FullPath);
            novo.Deleted += (_, e) => Marcar(e.FullPath);
            // A rename marks both folders, so a file moved between folders is removed from one and
            // added to the other.
            novo.Renamed += (_, e) => { Marcar(e.OldFullPath); Marcar(e.FullPath); };
            novo.Error += (_, e) => { Plugin.Escrever($"catalogo: vigia da pasta Kits perdeu eventos ({e.GetException()?.Message})"); };
            novo.EnableRaisingEvents = true;
            vigia = novo;
            Plugin.Escrever($"catalogo: vigiando {Raiz} (kits novos com o jogo aberto)");
        }
        catch (Exception e) { Plugin.Escrever($"catalogo: vigia da pasta Kits nao iniciou: {e.Message}"); }
    }

    /// <summary>Guarda a pasta de um PNG ou config.xml mexido para o AplicarMudancas.</summary>
    internal static void Marcar(string caminho)
    {
        var nome = Path.GetFileName(caminho ?? "");
        if (!nome.EndsWith(".png", StringComparison.OrdinalIgnoreCase) && !nome.Equals("config.xml", StringComparison.OrdinalIgnoreCase)
            && !nome.Equals("config.xml.off", StringComparison.OrdinalIgnoreCase)) return;
        var pasta = Path.GetDirectoryName(caminho);
        if (string.IsNullOrEmpty(pasta)) return;
        lock (mudadas)
        {
            mudadas.Add(pasta);
            // Every event pushes the quiet period forward, so a batch copy is handled once after
            // it ends.
            ultimaMudanca = DateTime.UtcNow;
        }
    }

    /// <summary>Rele as pastas mexidas (2 s depois da ultima mudanca) e atualiza as listas.</summary>
    internal static void AplicarMudancas()
    {
        List<string> pastas;
        lock (mudadas)
        {
            if (mudadas.Count == 0 || !lido || (DateTime.UtcNow - ultimaMudanca).TotalSeconds < 2) return;
            // Taken and cleared under the lock so events arriving during the rescan are kept for
            // the next call.
            pastas = mudadas.ToList(); mudadas.Clear();
        }
        var sw = System.Diagnostics.Stopwatch.StartNew();
        // Works on copies and swaps them in at the end, so readers keep a consistent list
        // meanwhile.
        var mL = new List<Kit>(Linha); var mG = new List<Kit>(Goleiros);
        var antes = mL.Count + mG.Count;
        Dictionary<string, (long id, string tipo, bool gk)>? configs = null; // lidos uma vez para todas as pastas
        foreach (var pasta in pastas)
        {
            // Drops every non-alt kit whose file sits directly in this folder; alts are left to
            // AtualizarAlts.
            var removidos = mL.RemoveAll(k => string.Equals(Path.GetDirectoryName(k.Caminho), pasta, StringComparison.OrdinalIgnoreCase) && k.Tipo != "alt")
                + mG.RemoveAll(k => string.Equals(Path.GetDirectoryName(k.Caminho), pasta, StringComparison.OrdinalIgnoreCase) && k.Tipo != "alt");
            Memoria.Recarregar(pasta + Path.DirectorySeparatorChar); // cache das texturas dessa pasta
            var novos = 0;
            foreach (var dirKits in new[] { Path.Combine(Raiz, "3D"), Path.Combine(Raiz, "GK") })
            {
                // Files are re-added only for folders under Kits\3D or Kits\GK, scanned without
                // subfolders since each subfolder is marked on its own.
                if (!pasta.StartsWith(dirKits + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) continue;
                // A deleted folder only loses its kits; Alt folders are skipped like in Carregar.
                if (DentroDeAlt(dirKits, pasta) || !Directory.Exists(pasta)) continue;
                foreach (var png in Directory.EnumerateFiles(pasta, "*.png"))
                {
                    var m = Nome.Match(Path.GetFileName(png));
                    if (!m.Success) continue;
                    var k = new Kit { Id = long.Parse(m.Groups[1].Value), Goleiro = m.Groups[2].Success, Tipo = m.Groups[3].Value.ToLowerInvariant(),
                        Clube = SufixoId.Replace(Path.GetFileName(pasta) ?? "", ""), Pais = Path.GetFileName(Path.GetDirectoryName(pasta) ?? "") ?? "",
                        Caminho = png, Relativo = Path.GetRelativePath(Raiz, png) };
                    (k.Goleiro ? mG : mL).Add(k); idPorNome[Normalizar(k.Clube)] = k.Id; novos++;
                }
            }
            // Todos os config.xml, como no Carregar: o de um pacote pode estar numa pasta acima dos PNGs.
            var mapa = configs ??= LerConfigs();
            if (mapa.Count > 0)
            {
                // AdicionarPorConfig writes to the static lists, so the working copies are put
                // there for the call and the originals restored afterwards, even if it throws.
                var saveL = Linha; var saveG = Goleiros; Linha = mL; Goleiros = mG;
                try { novos += AdicionarPorConfig(mapa); } finally { mL = Linha; mG = Goleiros; Linha = saveL; Goleiros = saveG; }
            }
            // Forces the next Reescanear to reread every config.xml.
            mapaCache = null;
            if (removidos + novos > 0) Plugin.Escrever($"catalogo: pasta mudou com o jogo aberto: {pasta} (-{removidos} +{novos} kit(s))");
        }
        Linha = Ordenar(mL); Goleiros = Ordenar(mG);
        // Lets clubs that just failed a rescan be searched again at once with the new files.
        lock (buscas) buscas.Clear();
        if (mL.Count + mG.Count != antes || pastas.Count > 0) Plugin.Escrever($"catalogo: {Linha.Count} kits 3D, {Goleiros.Count} de goleiro depois das mudancas ({sw.ElapsedMilliseconds} ms)");
    }

    /// <summary>
    /// True when any segment of pasta below raiz is an Alt folder: with raiz "Kits\3D",
    /// "Kits\3D\Brazil\Alt\X" is inside; the root itself is not.
    /// </summary>
    static bool DentroDeAlt(string raiz, string? pasta)
    {
        var rel = Path.GetRelativePath(raiz, pasta ?? raiz);
        if (rel == ".") return false;
        return rel.Split(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar).Any(parte => parte.Equals(PastaAlt, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>Kits soltos em pictures\team\&lt;id&gt;\kit_textures da pasta graphics que ainda nao estao nas listas
    /// (mesmo clube e tipo).</summary>
    static int AdicionarPorPastaDoJogo()
    {
        var graphics = Path.GetDirectoryName(Raiz.TrimEnd('\\', '/'));
        if (string.IsNullOrEmpty(graphics)) return 0;
        var teamDir = Path.Combine(graphics, "pictures", "team");
        if (!Directory.Exists(teamDir)) return 0;
        int n = 0;
        foreach (var pasta in Directory.EnumerateDirectories(teamDir))
        {
            // Folders whose name is not a number are not clubs and are skipped.
            if (!long.TryParse(Path.GetFileName(pasta), out var id)) continue;
            var tex = Path.Combine(pasta, "kit_textures");
            if (!Directory.Exists(tex)) continue;
            foreach (var png in Directory.EnumerateFiles(tex, "*.png"))
            {
                var m = NomeTextura.Match(Path.GetFileName(png));
                if (!m.Success) continue;
                var gk = m.Groups[1].Success;
                var tipo = m.Groups[2].Value.ToLowerInvariant();
                var lista = gk ? Goleiros : Linha;
                if (lista.Any(k => k.Id == id && k.Tipo == tipo)) continue;
                lista.Add(new Kit { Id = id, Goleiro = gk, Tipo = tipo, Clube = id.ToString(), Pais = "graphics",
                    Caminho = png, Relativo = Path.GetRelativePath(Raiz, png) });
                n++;
            }
        }
        return n;
    }

    /// <summary>
    /// Adds kits from a config map, optionally only for club so; returns how many were added and
    /// skips PNGs that no longer exist.
    /// </summary>
    static int AdicionarPorConfig(Dictionary<string, (long id, string tipo, bool gk)> mapa, long? so = null)
    {
        int n = 0;
        foreach (var (png, (id, tipo, gk)) in mapa)
        {
            if (so != null && id != so) continue;
            var lista = gk ? Goleiros : Linha;
            if (!File.Exists(png)) continue;
            // KitsSuite files are added even when the club already has that type, and deduplicated
            // only by exact path, so several of them can sit beside the pack kit.
            if (DoKitsSuite(png))
            {
                if (lista.Any(k => string.Equals(k.Caminho, png, StringComparison.OrdinalIgnoreCase))) continue;
                // Takes the club name from a kit with Prioridade above zero if there is one, else
                // NomeDoClube.
                var info = Linha.Concat(Goleiros).FirstOrDefault(k => k.Id == id && k.Prioridade > 0);
                lista.Add(new Kit { Id = id, Goleiro = gk, Tipo = tipo, Clube = info?.Clube ?? NomeDoClube(id),
                    Pais = PastaKitsSuite, Caminho = png, Relativo = Path.GetRelativePath(Raiz, png), Prioridade = 0 });
                n++;
            }
            else if (!lista.Any(k => k.Id == id && k.Tipo == tipo))
            {
                var clube = NomeDoArquivo(png, id);
                lista.Add(new Kit { Id = id, Goleiro = gk, Tipo = tipo, Clube = clube,
                    Pais = Path.GetFileName(Path.GetDirectoryName(png) ?? "") ?? "", Caminho = png, Relativo = Path.GetRelativePath(Raiz, png) });
                idPorNome[Normalizar(clube)] = id;
                n++;
            }
        }
        return n;
    }

    // ---- kit alternativo (Kits\Alt; Alt\3D linha, Alt\GK goleiro; <id do clube>_<numero>.png) ----
    // Um arquivo ruim (nome fora do padrao, repetido) tem que aparecer no log, nao esconder a pasta toda
    static void PrepararPastaAlt()
    {
        try
        {
            var alt = Path.Combine(Raiz, PastaAlt);
            Directory.CreateDirectory(Path.Combine(alt, "3D"));
            Directory.CreateDirectory(Path.Combine(alt, "GK"));
            var como = Path.Combine(alt, "HOW-TO-ADD.txt");
            // The help file is rewritten only when missing or when its text differs from
            // COMO_USAR.
            if (!File.Exists(como) || File.ReadAllText(como) != COMO_USAR)
                File.WriteAllText(como, COMO_USAR);
        }
        catch (Exception e) { Plugin.Escrever($"catalogo: nao consegui preparar a pasta Alt: {e.Message}"); }
    }

    /// <summary>
    /// Help text written to Alt\HOW-TO-ADD.txt; any change to it makes the next load rewrite the
    /// file because the comparison is exact.
    /// </summary>
    const string COMO_USAR = """
FMKitSwitcher - KITS ALTERNATIVOS / ALTERNATE KITS

PT: Kits a mais de cada clube, alem dos de casa, fora e terceiro. Coloque nesta pasta (Kits\Alt):
      3D\<id do clube>_<numero>.png   jogadores de linha   ex.: 3D\322_1.png, 3D\322_2.png
      GK\<id do clube>_<numero>.png   goleiro              ex.: GK\322_1.png
    O id do clube e o mesmo numero dos kits normais dele (ex.: 322_home_3d.png). O numero vira o nome na janela:
    Alt 1, Alt 2...
    Pode criar subpastas para organizar (ex.: 3D\Brazil\Flamengo\322_1.png): vale so o nome do arquivo.
    O PNG e uma textura de kit 3D do FM, como a dos kits de casa e fora (1024 ou 2048).
    O alternativo nunca entra sozinho: escolha na janela do Kit Switcher, antes da partida. A escolha vale so
    para essa partida.
    Arquivo novo aparece ao abrir a janela de novo, sem reiniciar o jogo.
    Arquivo com outro nome fica de fora (o log do BepInEx diz qual). O jogo nao usa esta pasta e o FM Kits Hub
    nao mexe nela.

EN: Extra kits for each club, besides home, away and third. Put them in this folder (Kits\Alt):
      3D\<club id>_<number>.png   outfield players   e.g. 3D\322_1.png, 3D\322_2.png
      GK\<club id>_<number>.png   goalkeeper         e.g. GK\322_1.png
    The club id is the same number as in the club's normal kits (e.g. 322_home_3d.png). The number becomes the
    name in the window: Alt 1, Alt 2...
    You can use subfolders to organise them (e.g. 3D\Brazil\Flamengo\322_1.png): only the file name matters.
    The PNG is an FM 3D kit texture, like the home and away kits (1024 or 2048).
    An alternate kit is never used on its own: pick it in the Kit Switcher window before the match. The choice
    only applies to that match.
    A new file shows up when you open the window again, no need to restart the game.
    Files with any other name are skipped (the BepInEx log says which). The game doesn't use this folder and
    FM Kits Hub doesn't touch it.

FM Kits Hub - https://fmkitshub.com

""";

    /// <summary>
    /// Reads Alt\3D and Alt\GK recursively, keeping only file names; returns the alt kits plus a
    /// signature and log lines listing misnamed and duplicate files.
    /// </summary>
    static List<Kit> LerAlts(out string assinatura, out List<string> avisos)
    {
        var res = new List<Kit>();
        var nomeErrado = new List<string>();
        var repetidos = new List<string>();
        var vistos = new HashSet<string>();
        foreach (var (tipo, ehGk) in new[] { ("3D", false), ("GK", true) })
        {
            var dir = Path.Combine(Raiz, PastaAlt, tipo);
            if (!Directory.Exists(dir)) continue;
            List<string> pngs;
            // Sorted by path so the same file wins among duplicates every time, keeping the
            // signature stable.
            try { pngs = Directory.EnumerateFiles(dir, "*", new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true }).OrderBy(x => x, StringComparer.OrdinalIgnoreCase).ToList(); }
            catch (Exception e) { Plugin.Escrever($"catalogo: nao consegui listar {dir}: {e.Message}"); continue; }
            foreach (var png in pngs)
            {
                var nome = Path.GetFileName(png);
                if (LixoAlt.Contains(nome)) continue; // Thumbs.db, desktop.ini e outros do sistema
                var rel = Path.GetRelativePath(Raiz, png);
                var m = NomeAlt.Match(nome);
                // Names outside <id>_<number>.png, or numbers that do not fit long or int, are
                // listed as misnamed rather than dropped silently.
                if (!m.Success || !long.TryParse(m.Groups[1].Value, out var id) || !int.TryParse(m.Groups[2].Value, out var num)) { nomeErrado.Add(rel); continue; }
                // Mesmo clube e numero duas vezes no mesmo tipo (subpastas): so o primeiro fica
                if (!vistos.Add($"{ehGk}|{id}|{num}")) { repetidos.Add(rel); continue; }
                res.Add(new Kit { Id = id, Goleiro = ehGk, Tipo = "alt", AltNum = num, AltRotulo = "Alt " + num, Clube = id.ToString(), Pais = "", Caminho = png, Relativo = rel });
            }
        }
        // Any added, removed, renamed or duplicated file changes this text; AtualizarAlts compares
        // it to skip an unchanged folder.
        assinatura = string.Join("|", res.Select(k => k.Relativo)) + "#" + string.Join("|", nomeErrado) + "#" + string.Join("|", repetidos);
        avisos = new List<string> { $"{res.Count(k => !k.Goleiro)} alternativo(s) de linha e {res.Count(k => k.Goleiro)} de goleiro em {Path.Combine(Raiz, PastaAlt)} ({res.Select(k => k.Id).Distinct().Count()} clube(s))" };
        // At most ten names are listed, followed by ", ..." when there are more.
        if (nomeErrado.Count > 0) avisos.Add($"{nomeErrado.Count} arquivo(s) em {PastaAlt} fora do padrao <id do clube>_<numero>.png, ignorados: {string.Join(", ", nomeErrado.Take(10))}{(nomeErrado.Count > 10 ? ", ..." : "")}");
        if (repetidos.Count > 0) avisos.Add($"{repetidos.Count} alternativo(s) repetido(s) (mesmo clube e numero), ignorados: {string.Join(", ", repetidos.Take(10))}{(repetidos.Count > 10 ? ", ..." : "")}");
        return res;
    }

    /// <summary>
    /// Replaces all alt kits in both lists with alts, naming each after the club's first normal
    /// kit, else its 2D name, else its id.
    /// </summary>
    static void TrocarAlts(List<Kit> alts)
    {
        var mL = Linha.Where(k => k.Tipo != "alt").ToList();
        var mG = Goleiros.Where(k => k.Tipo != "alt").ToList();
        var nomes = new Dictionary<long, string>();
        foreach (var k in mL.Concat(mG)) nomes.TryAdd(k.Id, k.Clube);
        foreach (var k in alts)
        {
            // Mesmo nome do kit normal; clube sem kit normal fica com o nome do 2D, senao o id
            k.Clube = nomes.TryGetValue(k.Id, out var nome) ? nome : (nomePor2D.TryGetValue(k.Id, out var n2) ? n2 : k.Id.ToString());
            (k.Goleiro ? mG : mL).Add(k);
        }
        Linha = Ordenar(mL); Goleiros = Ordenar(mG);
    }

    static void AtualizarAlts()
    {
        lock (altTrava)
        {
            // Rereads Alt at most once every 10 s, since ListaPara calls this each time a list is
            // requested.
            if ((DateTime.UtcNow - altLidoEm).TotalSeconds < 10) return;
            altLidoEm = DateTime.UtcNow;
            try
            {
                var alts = LerAlts(out var assinatura, out var avisos);
                // Unchanged folder: the lists are not rebuilt, although the 10 s timer has
                // restarted.
                if (assinatura == altAssinatura) return;
                altAssinatura = assinatura;
                TrocarAlts(alts);
                foreach (var a in avisos) Plugin.Escrever($"catalogo: Alt mudou: {a}");
            }
            catch (Exception e) { Plugin.Escrever($"catalogo: erro ao reler Alt: {e.Message}"); }
        }
    }

    // Nome da pasta sem o (id), com espacos no lugar de _ e em Title Case
    static string NomeDaPasta(string pasta, long id)
    {
        // "real_madrid (8)" becomes "real madrid" and then "Real Madrid"; an empty result falls
        // back to the id.
        var nome = SufixoId.Replace(Path.GetFileName(pasta.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)) ?? "", "").Replace('_', ' ').Trim();
        return nome.Length == 0 ? id.ToString() : System.Globalization.CultureInfo.InvariantCulture.TextInfo.ToTitleCase(nome.ToLowerInvariant());
    }

    /// <summary>
    /// Display name from a config.xml PNG: "Flamengo_Home_3D.png" loses "_3D" and then "_Home",
    /// giving "Flamengo"; a name starting with digits and a separator such as "322_home" uses the
    /// folder name instead.
    /// </summary>
    static string NomeDoArquivo(string png, long id)
    {
        var nome = Path.GetFileNameWithoutExtension(png);
        if (Regex.IsMatch(nome, @"^\d+[_\s-]")) return NomeDaPasta(Path.GetDirectoryName(png) ?? "", id); // arquivo numerico cru, sem nome de marca: pasta
        nome = Regex.Replace(nome, @"^\d+[_\s-]+", "");
        nome = Regex.Replace(nome, @"[\s_-]+(3d|2d)$", "", RegexOptions.IgnoreCase);
        nome = Regex.Replace(nome, @"[\s_-]+(home|away|third)$", "", RegexOptions.IgnoreCase);
        nome = Regex.Replace(nome, @"[\s_-]+gk$", "", RegexOptions.IgnoreCase);
        nome = nome.Replace('_', ' ').Trim();
        return nome.Length == 0 ? id.ToString() : System.Globalization.CultureInfo.InvariantCulture.TextInfo.ToTitleCase(nome.ToLowerInvariant());
    }

    // ---------------- 2D ----------------
    // <id>_<tipo>_2d.png em qualquer subpasta de Kits\2D.
    static void Carregar2D()
    {
        // doisD is rebuilt on every load, while nomePor2D keeps names from earlier loads since it
        // is only added to.
        doisD.Clear();
        var dir2 = Path.Combine(Raiz, "2D");
        if (!Directory.Exists(dir2)) return;
        foreach (var png in Directory.EnumerateFiles(dir2, "*.png", SearchOption.AllDirectories))
        {
            var m = Nome2D.Match(Path.GetFileName(png));
            if (!m.Success) continue;
            var id = long.Parse(m.Groups[1].Value);
            if (!doisD.TryGetValue(id, out var porTipo)) doisD[id] = porTipo = new();
            // A second file for the same club and type replaces the earlier path.
            porTipo[m.Groups[2].Value.ToLowerInvariant()] = png;
            // Nome e id do clube pela pasta, quando nenhum kit 3D ja os deu
            var clube = SufixoId.Replace(Path.GetFileName(Path.GetDirectoryName(png)) ?? "", "");
            var norm = Normalizar(clube);
            // Runs after the 3D scan and config.xml, so a 2D folder name never replaces an
            // existing mapping.
            if (norm.Length > 0 && !idPorNome.ContainsKey(norm)) idPorNome[norm] = id;
            nomePor2D.TryAdd(id, clube);
        }
    }

    /// <summary>Caminho do kit 2D do clube: o tipo do clube, senão casa, senão o que tiver.</summary>
    internal static string? Plano(long clube)
    {
        Esperar();
        if (!doisD.TryGetValue(clube, out var porTipo)) return null;
        // Same fallback as Propria: the club's type, else home, else any 2D image the club has.
        return porTipo.TryGetValue(TipoDe(clube), out var p) ? p
            : porTipo.TryGetValue("home", out p) ? p
            : porTipo.Values.FirstOrDefault();
    }

    /// <summary>
    /// Order: Prioridade, then club name ignoring case, then home, away, third, then alts by
    /// number, and finally relative path so ties always sort the same way.
    /// </summary>
    static List<Kit> Ordenar(List<Kit> l) =>
        l.OrderBy(k => k.Prioridade).ThenBy(k => k.Clube, StringComparer.OrdinalIgnoreCase).ThenBy(k => k.Tipo == "alt" ? 99 : Array.IndexOf(OrdemTipo, k.Tipo)).ThenBy(k => k.AltNum).ThenBy(k => k.Relativo, StringComparer.OrdinalIgnoreCase).ToList();
}
