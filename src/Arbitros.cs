/*
 * Replaces the referee and assistant referee kits in the game's referee kit texture array with
 * image files from per-competition folders in a "referees" folder. Ler scans those folders and
 * loads the caches kept on disk. The choice in force comes from the per-match session entry, then
 * map.txt, then automatic. A Harmony prefix on the game's generic kit writer only records each of
 * the three slots; Vigiar, called every frame, applies the chosen file 0.5s later and once more 3s
 * after that. Kit colours are measured from a chest strip, cached in colors.txt and compared in
 * CIELAB with the game's colour.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using FM.Graphics;
using FM.Graphics.CharacterBuilder.KitCreator;
using FM.Graphics.CharacterBuilder.AssetRegistry;
using FM.Graphics.StadiumBuilder;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using HarmonyLib;
using SI.Match;
using UnityEngine;
using UnityEngine.Experimental.Rendering;

namespace FMKitSwitcher;

// Uniforme dos arbitros e assistentes. Uma pasta por competicao, com o ID da
// competicao no comeco do nome; o seletor da janela escolhe uma entre elas
// para a partida em andamento. O ID corresponde ao que aparece no log: "bola:
// competicao 67".
//
// O motor usa as 3 vagas da textura de kits dos arbitros: vaga 0 = principal,
// 1/2 = assistentes. Arquivos de assistente (Textos.EhAssistente) valem so para as
// vagas dos assistentes.
//
// O modo Automatico mede a cor de cada uniforme (faixa do peito) e aplica na vaga
// o arquivo mais parecido com a cor que o FM ja escolheu para o arbitro.
internal static class Arbitros
{
    // competicao -> escolha lida do map.txt ("<pasta>|<cor>" ou "*jogo")
    private static readonly Dictionary<int, string> mapa = new();
    /// <summary>
    /// Keyed by competition id; an entry here overrides map.txt for that competition until
    /// EsquecerSessao clears it.
    /// </summary>
    private static readonly Dictionary<int, string> sessao = new();    // escolha temporaria por partida
    private static readonly List<PastaComp> pastas = new();
    private static readonly Dictionary<string, UnityEngine.Color32> cacheCores = new(); // PNG -> cor
    /// <summary>
    /// Index equals the game's kitTextureIndex; an entry is dropped once its Texture2DArray no
    /// longer exists.
    /// </summary>
    private static readonly Vaga[] vagas = new Vaga[3];  // retido: Repintar precisa de um renderTarget vivo
    /// <summary>
    /// Keyed by the full file path, shared by every slot using the same file, and destroyed only in
    /// Liberar.
    /// </summary>
    private static readonly Dictionary<string, Texture2D> texturas = new();

    // pais -> primeira divisao dele. Vale quando a competicao nao tem pasta propria:
    // usa a pasta da primeira divisao do pais da competicao.
    private static readonly Dictionary<int, int> PrimeiraDivisao = new()
    {
        [1651] = 102423,
        [765] = 11,
        [796] = 67,
        [776] = 32,
        [771] = 22,
        [769] = 16,
        [784] = 29,
        [788] = 60,
        [757] = 1,
        [793] = 45,
        [799] = 130286,
        [1649] = 102421,
        [1653] = 5260948,
        [1654] = 80000566,
        [116] = 102428,
        [110] = 130931,
        [791] = 130486,
        [798] = 137889,
        [140] = 5624920,
        [802] = 132321,
    };

    /// <summary>
    /// Filled from nations.txt on the first Ler and by DetalhesDaPartida; a later match with
    /// another country for the same competition overwrites the entry.
    /// </summary>
    private static readonly Dictionary<int, int> paisDaComp = new();   // competicao -> pais, lembrado de partidas vistas
    /// <summary>
    /// HashSet.Add returns false for a key already present, so each far-colour log line is written
    /// once per key, and nothing here ever clears the set.
    /// </summary>
    private static readonly HashSet<string> avisados = new();          // avisos do uniforme mais perto (um por competicao/cor)
    internal class Uniforme
    {
        public string Nome = "";          // nome do arquivo sem extensao
        public string Arquivo = "";
        /// <summary>
        /// Set from the file name by Textos.EhAssistente; such files are used only for slots 1 and
        /// 2 and are left out of the colour lists and the packs shown.
        /// </summary>
        public bool Assistente;
        public Color32 Cor;
    }

    // uma pasta da pasta referees: o nome dela comeca com o ID da competicao
    private class PastaComp
    {
        /// <summary>
        /// Stays 0 for the default folder, which is kept in padrao and not in pastas.
        /// </summary>
        public int Id;
        public string Nome = "";          // sem o ID
        public string Caminho = "";
        public readonly List<Uniforme> Kits = new();
    }

    // uma vaga da textura de kits dos arbitros, registrada pelo gancho
    private class Vaga
    {
        public Texture2DArray Arr;
        public int Indice;
        public Color CorJogo;             // cor que o jogo escolheu para o arbitro
        /// <summary>
        /// Setup, Reg and Desc are kept so Repintar can call the game's writer again with the same
        /// arguments.
        /// </summary>
        public PlayerKitSetup Setup;
        public KitBuilderRegistry Reg;
        public RenderTextureDescriptor Desc;
        /// <summary>
        /// Quando is when the slot was recorded or last marked pending; Vigiar waits 0.5s from it
        /// before Aplicar, and Reforco/ReforcoEm schedule the single repeat 3s after that.
        /// </summary>
        public float Quando;
        public bool Pendente;
        public bool Reforco;
        public float ReforcoEm;
        public string Aplicado;           // arquivo aplicado; null = o do jogo
    }

    /// <summary>
    /// Read-only snapshot for the window: Chave is "" for the competition's own pack so it matches
    /// the empty folder part of a choice, and Kits excludes assistant files.
    /// </summary>
    internal sealed class Pacote
    {
        public int Id;              // competicao da pasta
        public string Chave = "";   // nome da pasta (a chave da escolha); "" = a propria competicao
        public string Nome = "";    // mostrado: nome da competicao (sem o id)
        public bool Propria;        // pacote dedicado desta competicao
        public bool Padrao;         // pasta "default"
        public List<Uniforme> Kits = new();
    }

    private static PastaComp padrao;   // pasta "default" (ou "padrao"): cobre as sem pasta propria
    private static Texture2D numeroVazio;
    private static Mesh malhaVazia;
    /// <summary>
    /// Makes Ler load nations.txt and colors.txt only once; later calls only rescan the folders.
    /// </summary>
    private static bool lido;
    private static bool cacheMudou;
    /// <summary>
    /// Raised while Repintar calls the game's writer, so that KitDoJogo ignores that call instead
    /// of recording the slot again.
    /// </summary>
    internal static bool Repintando;
    internal static int Versao;        // muda quando o que esta em vigor muda (o editor/seletor remarca)
    /// <summary>
    /// compDaPartida and paisDaPartida hold the last pair seen by DetalhesDaPartida; compAplicada
    /// is the competition for which Aplicar last ran, int.MinValue when none.
    /// </summary>
    private static int compDaPartida;
    private static int paisDaPartida;
    private static int compAplicada = int.MinValue;

    // previa da vaga principal, copiada da textura do jogo: refeita quando a Versao muda
    // ou no maximo a cada 1s
    private static int versaoPrevia = -1;
    private static Texture2D previa;
    private static float proxPrevia;

    /// <summary>
    /// The folder sits beside the directory of Plugin.Pasta; if that path has no parent directory,
    /// Plugin.Pasta itself is used as the parent.
    /// </summary>
    private static string Pasta => Path.Combine(Path.GetDirectoryName(Plugin.Pasta) ?? Plugin.Pasta, "referees");
    private static string ArquivoMapa => Path.Combine(Pasta, "map.txt");
    // arquivo antigo: apagado na primeira leitura do mapa
    private static string ArquivoPadrao => Path.Combine(Pasta, "default_map.txt");
    private static string ArquivoCores => Path.Combine(Pasta, "colors.txt");               // "<pasta>/<arquivo>|tamanho|data"=r,g,b

    // a competicao em andamento
    internal static int Competicao => Bolas.Competicao;

    internal static void Ler()
    {
        // pastas and padrao are rebuilt from scratch on every call, so a folder removed on disk
        // disappears from the lists; any exception is logged and keeps whatever was built so far.
        pastas.Clear();
        padrao = null;
        try
        {
            Directory.CreateDirectory(Pasta);

            var leia = Path.Combine(Pasta, "HOW-TO-ADD.txt");
            // Rewritten whenever its text differs from Textos.ArbitrosLeiaMe, so a user edit is
            // replaced on the next read.
            if (!File.Exists(leia) || File.ReadAllText(leia) != Textos.ArbitrosLeiaMe)   // garante o que falta
                File.WriteAllText(leia, Textos.ArbitrosLeiaMe);

            // Runs on every call, so edits to map.txt take effect the next time Ler runs.
            LerMapa();
            if (!lido)
            {
                // paises vistos em partidas de outras sessoes (ver DetalhesDaPartida)
                if (File.Exists(ArquivoPaises))
                    foreach (var l in File.ReadAllLines(ArquivoPaises))
                    {
                        // Lines that are not exactly "<int>=<int>" are skipped.
                        var p = l.Split('=');
                        if (p.Length == 2 && int.TryParse(p[0], out var c) && int.TryParse(p[1], out var pa))
                            paisDaComp[c] = pa;
                    }
                // cache da cor medida por arquivo (pasta/nome|tamanho|data = r,g,b): a chave inclui
                // tamanho/data do arquivo, entao pack re-baixado/editado conta como novo
                if (File.Exists(ArquivoCores))
                    foreach (var l in File.ReadAllLines(ArquivoCores))
                    {
                        // Split at the last '=' so the key may itself contain '='; the value must
                        // be three bytes, e.g. "...|5120|<ticks>=200,30,40" gives
                        // Color32(200,30,40,255).
                        var i = l.LastIndexOf('=');
                        var p = i > 0 ? l[(i + 1)..].Split(',') : null;
                        if (p != null && p.Length == 3 && byte.TryParse(p[0], out var r) && byte.TryParse(p[1], out var g) && byte.TryParse(p[2], out var b))
                            cacheCores[l[..i]] = new Color32(r, g, b, 255);
                    }
            }
            lido = true;

            foreach (var pasta in Directory.GetDirectories(Pasta))
            {
                var nome = Path.GetFileName(pasta);
                // Only .png and .jpg files, case-insensitive, sorted by name, so the first main
                // kit of a folder is the alphabetically first one.
                var kits = Directory.GetFiles(pasta)
                    .Where(f => f.EndsWith(".png", StringComparison.OrdinalIgnoreCase) || f.EndsWith(".jpg", StringComparison.OrdinalIgnoreCase))
                    .OrderBy(f => Path.GetFileNameWithoutExtension(f), StringComparer.OrdinalIgnoreCase)
                    .Select(f => new Uniforme
                    {
                        Nome = Path.GetFileNameWithoutExtension(f),
                        Arquivo = f,
                        // assistente pelo nome do arquivo
                        Assistente = Textos.EhAssistente(Path.GetFileNameWithoutExtension(f)),
                    })
                    .ToList();
                // A folder with no images is ignored, the default one included.
                if (kits.Count == 0) continue;

                // Either name, in any case, becomes padrao and is not offered as a competition
                // folder.
                if (nome.Equals("padrao", StringComparison.OrdinalIgnoreCase) || nome.Equals("default", StringComparison.OrdinalIgnoreCase))
                {
                    padrao = new PastaComp { Nome = nome, Caminho = pasta };
                    padrao.Kits.AddRange(kits);
                    continue;
                }

                // comeca com o ID da competicao: "67 - LaLiga", "85 - Serie A"...
                var digitos = new string(nome.TakeWhile(char.IsDigit).ToArray());
                // Example: "12 - Some Cup" gives digits "12" and id 12; a name without leading
                // digits fails TryParse and is skipped.
                if (!int.TryParse(digitos, out var id))
                {
                    Plugin.Escrever($"arbitros: ignorei a pasta '{nome}' (o nome precisa comecar com o id da competicao)");
                    continue;
                }
                // nome da competicao: o resto do nome da pasta
                var nomeComp = nome[digitos.Length..].TrimStart(' ', '-', '_').Trim();
                // The name is whatever follows the digits with leading spaces, '-' and '_'
                // removed; it may be empty, and NomeDaCompeticao then shows "#<id>".
                var comp = new PastaComp { Id = id, Nome = nomeComp, Caminho = pasta };
                comp.Kits.AddRange(kits);
                pastas.Add(comp);
            }
            Plugin.Escrever($"arbitros: {pastas.Count} competicao(oes){(padrao != null ? " + padrao" : "")} em {Pasta}; map.txt com {mapa.Count} competicao(oes)");
        }
        catch (Exception e) { Plugin.Escrever("arbitros: ERRO ao ler a pasta: " + e.Message); }
    }

    // a pasta da propria competicao tem prioridade; na falta dela, a da primeira divisao
    // do mesmo pais, ou outra pasta do mesmo pais; sem nenhuma, a pasta "default".
    private static PastaComp DaCompeticao(int comp)
    {
        // Fallback chain: the folder with this id; else, with a known country, the folder of that
        // country's first division from PrimeiraDivisao, then the first folder whose competition
        // is recorded under that country; else padrao, which may be null. The match in progress
        // takes its country from paisDaPartida, others from paisDaComp; 0 skips the country steps.
        if (!lido) Ler();
        var propria = pastas.FirstOrDefault(p => p.Id == comp);
        if (propria != null) return propria;
        var pais = comp == compDaPartida ? paisDaPartida
                 : paisDaComp.TryGetValue(comp, out var p) ? p : 0;
        if (pais > 0)
        {
            if (PrimeiraDivisao.TryGetValue(pais, out var liga))
                propria = pastas.FirstOrDefault(p => p.Id == liga);
            propria ??= pastas.FirstOrDefault(p => paisDaComp.TryGetValue(p.Id, out var x) && x == pais);
        }
        return propria ?? padrao;
    }

    private static string ArquivoPaises => Path.Combine(Pasta, "nations.txt");
    /// <summary>
    /// Harmony postfix on AdboardsGenerator.SetMatchDetails; the parameter names must match the
    /// patched method's for Harmony to bind them. The same pair arriving again returns early, so
    /// repeated calls for one match neither log nor write. A nationId of 0 or less is kept for the
    /// match but never stored, and a new or changed country rewrites the whole nations.txt.
    /// </summary>
    private static void DetalhesDaPartida(int competitionId, int subCompetitionId, int nationId)
    {
        try
        {
            if (competitionId == compDaPartida && nationId == paisDaPartida) return; // mesma partida, re-aplicacao do jogo
            compDaPartida = competitionId;
            paisDaPartida = nationId;
            Plugin.Escrever($"arbitros: competicao {competitionId} (sub {subCompetitionId}) do pais {nationId}");
            Bolas.PaisAprendido();
            if (nationId > 0 && (!paisDaComp.TryGetValue(competitionId, out var x) || x != nationId))
            {
                paisDaComp[competitionId] = nationId;
                File.WriteAllLines(ArquivoPaises, paisDaComp.Select(x => $"{x.Key}={x.Value}"));
            }
        }
        catch (Exception e) { Plugin.Escrever("arbitros: ERRO no pais da partida: " + e.Message); }
    }

    internal static void LerMapa()
    {
        // Cleared first, so a failed read leaves the map empty instead of holding old entries.
        mapa.Clear();
        try
        {
            // apaga o arquivo antigo (uma vez por execucao)
            if (!sobraApagada)
            {
                sobraApagada = true;
                if (File.Exists(ArquivoPadrao)) File.Delete(ArquivoPadrao);
            }

            if (File.Exists(ArquivoMapa)) LerLinhas(File.ReadAllLines(ArquivoMapa));
        }
        catch (Exception e) { Plugin.Escrever("arbitros: nao li o map.txt (" + e.Message + ")"); }
    }

    private static bool sobraApagada;  // feito uma vez por execucao, na primeira leitura

    // "<id>=<pasta>|<cor>" da competicao; "<id>=*jogo" = o uniforme do jogo
    private static void LerLinhas(IEnumerable<string> linhas)
    {
        // Example: "12=12 - Some Cup|red # note" gives mapa[12] = "12 - Some Cup|red". Only " # "
        // with spaces starts a comment, so a '#' inside a name stays. A later line for the same id
        // replaces the earlier one; lines with no '=', a non-numeric id or an empty value are
        // skipped.
        foreach (var linha in linhas)
        {
            var l = linha.Trim();
            int c = l.IndexOf(" # ", StringComparison.Ordinal);   // comentario no fim da linha
            if (c >= 0) l = l[..c].Trim();
            var i = l.IndexOf('=');
            if (i > 0 && int.TryParse(l[..i].Trim(), out var comp) && l.Length > i + 1)
                mapa[comp] = l[(i + 1)..].Trim();
        }
    }

    // o ultimo uniforme de cada partida, por competicao: vale SO durante a partida. O mapa
    // (map.txt) e a pasta "default" e' que mandam na proxima.
    internal static void EsquecerSessao() { sessao.Clear(); }

    // a escolha em vigor: a desta partida, senao a do mapa
    // ("" = automatico, "*jogo" = o do jogo, "<pasta>|<cor>")
    internal static string Escolha =>
        sessao.TryGetValue(Competicao, out var s) ? s
        : mapa.TryGetValue(Competicao, out var m) ? m
        : Auto;
    /// <summary>
    /// True only for the exact "*jogo" string; an empty choice means automatic, not the game's kit.
    /// </summary>
    internal static bool UniformeDoJogo => Escolha == DoJogo;

    // Forma da escolha:  ""=automatico, "*jogo"=o do jogo, "<pasta>|<cor>" (cor vazia = automatico).
    // pasta vazia = o pacote da propria competicao.
    internal const string DoJogo = "*jogo";
    /// <summary>
    /// Also the value Escolha falls back to when neither sessao nor mapa has the competition.
    /// </summary>
    internal const string Auto = "";

    /// <summary>
    /// Splits at the first '|': "12 - Some Cup|red" gives ("12 - Some Cup", "red"), "|" gives ("",
    /// "") for own pack with automatic colour, and "red" gives ("", "red"). DoJogo gives (null,
    /// null), which callers read as the game's kit.
    /// </summary>
    private static (string pasta, string cor) Partes
    {
        get
        {
            var e = Escolha;
            if (e == DoJogo) return (null, null);
            var i = e.IndexOf('|');
            return i >= 0 ? (e[..i], e[(i + 1)..])
                          : ("", e);   // formato antigo: so a cor (pasta propria)
        }
    }

    // a chave de um pacote: o nome da pasta
    private static string Chave(PastaComp p) => Path.GetFileName(p.Caminho);

    // as pastas que se oferecem: a propria da competicao primeiro, o resto, "padrao" por ultimo.
    private static List<PastaComp> Pacotes()
    {
        // The first entry is whatever DaCompeticao picks, which may be a fallback folder or
        // padrao; Passo maps index 0 to the key "".
        if (!lido) Ler();
        var propria = DaCompeticao(Competicao);
        var lista = new List<PastaComp>();
        if (propria != null) lista.Add(propria);
        lista.AddRange(pastas.Where(p => p != propria).OrderBy(p => p.Nome, StringComparer.OrdinalIgnoreCase));
        if (padrao != null && padrao != propria) lista.Add(padrao);
        return lista;
    }

    // o pacote ja escolhido
    private static PastaComp PacoteEscolhido
    {
        get
        {
            // A stored folder name that no longer matches any pack falls back to the competition's
            // own pack, not to the game's kit.
            var p = Partes.pasta;
            if (p == null) return null;                                     // do jogo
            if (p == "") return DaCompeticao(Competicao);                   // a propria competicao
            return Pacotes().FirstOrDefault(x => Chave(x).Equals(p, StringComparison.OrdinalIgnoreCase))
                   ?? DaCompeticao(Competicao);
        }
    }

    // uniformes do pacote escolhido (arbitro e assistentes)
    internal static List<Uniforme> Opcoes() => PacoteEscolhido?.Kits ?? new();

    /// <summary>
    /// The pack DaCompeticao picks gets the key "" and Propria, even when it is a fallback or the
    /// default folder, so choosing it stores the same value as the own-pack choice.
    /// </summary>
    internal static List<Pacote> TodosPacotes()
    {
        var propria = DaCompeticao(Competicao);
        return Pacotes().Select(p => new Pacote
        {
            Id = p.Id,
            Chave = p == propria ? "" : Chave(p),
            Nome = p == padrao ? Textos.ArbitroPadrao : p.Nome,
            Propria = p == propria,
            Padrao = p == padrao,
            Kits = p.Kits.Where(k => !k.Assistente).ToList(),
        }).ToList();
    }

    // pacote em uso; null = o do jogo (sem pacote). Vazio = o da propria competicao
    internal static string ChaveEmUso
    {
        get
        {
            if (UniformeDoJogo) return null;
            var p = PacoteEscolhido;     // null (raro) = o jogo
            return p == null ? null : p == DaCompeticao(Competicao) ? Auto : Chave(p);
        }
    }

    // escolha feita na janela (so para esta partida)
    internal static void Escolher(string pasta, string cor)
        => Gravar(pasta == DoJogo ? DoJogo : pasta + "|" + cor);

    // o que o Automatico usaria para esta competicao (o editor marca/toca este)
    internal static Uniforme Automatico(string chave)
    {
        // Same nearest-colour pick as Para for slot 0 but with no distance limit: the first main
        // kit while the game has given no colour yet, otherwise the nearest in Lab; null for an
        // unknown key or a pack with no main kits.
        var pacote = chave == Auto ? DaCompeticao(Competicao) : Pacotes().FirstOrDefault(x => Chave(x).Equals(chave, StringComparison.OrdinalIgnoreCase));
        var kits = pacote?.Kits.Where(k => !k.Assistente).ToList();
        if (kits == null || kits.Count == 0) return null;
        var alvo = CorDoJogo;
        return alvo == null ? kits[0] : MaisParecido(kits, alvo.Value);
    }
    /// <summary>
    /// Measures the file on first use, which decodes the image; later calls hit the colour cache.
    /// </summary>
    internal static Color32 CorDoUniforme(Uniforme k) => CorDe(k);

    // o parecido com a cor do jogo de um pacote (dot do editor, marca estrela do seletor)
    internal static Uniforme ParecidoComOJogo(Pacote p)
    {
        // Pacote.Kits already excludes assistant files, so only main kits are compared.
        if (p == null || p.Kits.Count == 0) return null;
        var alvo = CorDoJogo;
        return alvo == null ? p.Kits[0] : MaisParecido(p.Kits, alvo.Value);
    }

    // frente do arbitro no atlas de kit: colunas ~35% a ~67%, do topo ate ~33% da altura
    internal static Png.Imagem LerFrente(string arquivo)
    {
        // Decoding is left to Png.Ler; a null result from it gives null here instead of a crop.
        var img = Png.Ler(File.ReadAllBytes(arquivo), opaca: true, mips: false);
        return img == null ? null : Recortar(img.Dados, img.Largura, img.Altura);
    }

    // corta a frente do arbitro e reduz por media de blocos ate ~256 de largura, com mipmaps
    private static Png.Imagem Recortar(byte[] px, int w, int h)
    {
        // Crop window is x 35.5%..67% and y 1%..33.5%. Example 2048x2048: x0=727, x1=1372, y0=20,
        // y1=686, so 645x666 pixels; escala = 645/256 = 2, giving 322x333 where each pixel
        // averages a 2x2 block. Crops narrower than 512 px keep escala 1 and are copied unscaled;
        // leftover pixels past whole blocks are dropped.
        var x0 = (int)(w * 0.355f); var x1 = (int)(w * 0.670f);
        var y0 = (int)(h * 0.010f); var y1 = (int)(h * 0.335f);
        var larg = x1 - x0; var alt = y1 - y0;
        var escala = Math.Max(1, larg / 256);
        var cw = larg / escala; var ch = alt / escala;
        var d = new byte[cw * ch * 4];
        for (int y = 0; y < ch; y++)
            for (int x = 0; x < cw; x++)
            {
                // media de blocos
                int r = 0, g = 0, b = 0;
                for (int yy = 0; yy < escala; yy++)
                    for (int xx = 0; xx < escala; xx++)
                    {
                        // Assumes 4 bytes per pixel in rows of w pixels, offset to the crop's
                        // corner in buffer order.
                        int i = ((y0 + y * escala + yy) * w + x0 + x * escala + xx) * 4;
                        r += px[i]; g += px[i + 1]; b += px[i + 2];
                    }
                int n = escala * escala, o = (y * cw + x) * 4;
                // Alpha is forced to 255; the source alpha is ignored.
                d[o] = (byte)(r / n); d[o + 1] = (byte)(g / n); d[o + 2] = (byte)(b / n); d[o + 3] = 255;
            }
        return Png.ComMips(cw, ch, d);
    }

    // frente recortada para o seletor
    internal static Texture2D FrenteDaCamisa(Uniforme k)
    {
        // Decodes through Unity, copies GetPixels32 into an RGBA byte buffer and crops it; rows
        // follow Unity's order, bottom row first. The temporary texture is destroyed in finally on
        // every path, the early null return included.
        var tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
        try
        {
            if (!ImageConversion.LoadImage(tex, File.ReadAllBytes(k.Arquivo))) return null;
            var w = tex.width; var h = tex.height;
            var p = tex.GetPixels32();
            var d = new byte[w * h * 4];
            for (int i = 0; i < p.Length; i++)
            { d[i * 4] = p[i].r; d[i * 4 + 1] = p[i].g; d[i * 4 + 2] = p[i].b; d[i * 4 + 3] = p[i].a; }
            return Png.Textura(Recortar(d, w, h), "FMKitSwitcher arbitro frente", false);
        }
        catch (Exception e)
        { Plugin.Escrever($"arbitros: frente da camisa de '{k.Arquivo}' falhou ({e.Message})"); return null; }
        finally { UnityEngine.Object.Destroy(tex); }
    }

    // ----- competicoes (menu da caixa de cor) -------------------------------------------

    // pais da competicao (0 = desconhecido: competicao ainda nao avistada em partida)
    internal static int PaisDe(int comp)
    {
        // Same sources as DaCompeticao: the live pair for the match in progress, otherwise the
        // remembered map, 0 if never seen.
        if (!lido) Ler();
        if (comp != compDaPartida) return paisDaComp.TryGetValue(comp, out var p) ? p : 0;
        return paisDaPartida;
    }

    /// <summary>
    /// 0 when the country has no entry in the table.
    /// </summary>
    internal static int PrimeiraDivisaoDe(int pais)
        => PrimeiraDivisao.TryGetValue(pais, out var p) ? p : 0;

    // competicoes conhecidas de um pais
    internal static List<int> CompeticoesDoPais(int pais)
        => paisDaComp.Where(x => x.Value == pais).Select(x => x.Key).OrderBy(x => x).ToList();

    /// <summary>
    /// Only folders give names; a competition without its own folder, or whose folder name is only
    /// digits, shows as "#&lt;id&gt;".
    /// </summary>
    internal static string NomeDaCompeticao(int id)
    {
        if (!lido) Ler();
        var p = pastas.FirstOrDefault(x => x.Id == id);
        return p != null && p.Nome.Length > 0 ? p.Nome : "#" + id;
    }

    // o seletor e' da competicao EM ANDAMENTO; a pasta padrao tambem conta (e cobre o resto)
    internal static bool TemPacotes => Pacotes().Count > 0;

    // cor propria escolhida (vazio = segue o pacote)
    internal static string CorEscolhida => Partes.cor ?? "";

    // cores disponiveis no pacote escolhido: PNG -> cor da camisa (medida uma vez, via Il2Cpp)
    internal static List<(string nome, Color cor)> Cores()
        => Opcoes().Where(k => !k.Assistente).Select(k => (k.Nome, (Color)CorDe(k))).ToList();

    // grava a escolha desta partida e manda repintar as vagas
    private static void Gravar(string escolha)
    {
        // An empty choice is stored as "|", which Partes reads as own pack with automatic colour.
        // Every recorded slot is marked pending with Quando = -10, so the next Vigiar applies it
        // at once, and Versao++ tells the window to refresh.
        sessao[Competicao] = string.IsNullOrEmpty(escolha) ? "|" : escolha;
        Plugin.Escrever($"arbitro da competicao {Competicao} (so nesta partida): {(escolha == DoJogo ? "o do jogo" : string.IsNullOrEmpty(escolha) || escolha == "|" ? "automatico" : escolha)}");
        foreach (var v in vagas)
            if (v != null) { v.Pendente = true; v.Quando = -10f; }
        Versao++;
    }

    // proximo/anterior pacote (a propria competicao, as outras pastas, o do jogo)
    internal static void Passo(int passo)
    {
        // Cycles over the pack keys plus DoJogo with wrap-around. Example with three packs: keys
        // ["", "B", "C", "*jogo"]; from "" with passo -1 the index is ((0 - 1) % 4 + 4) % 4 = 3,
        // the game's kit. A stored folder not in the list starts from index 0, and the colour part
        // resets to automatic.
        var chaves = Pacotes().Select((p, i) => i == 0 ? "" : Chave(p)).ToList();
        chaves.Add(DoJogo);
        var atual = chaves.IndexOf(Partes.pasta ?? DoJogo);
        if (atual < 0) atual = 0;
        var proxima = chaves[((atual + passo) % chaves.Count + chaves.Count) % chaves.Count];
        Gravar(proxima == DoJogo ? DoJogo : proxima + "|");
    }

    /// <summary>
    /// Keeps the current folder part; with the game's kit in force Partes.pasta is null,
    /// concatenation treats it as empty, and the result "|&lt;cor&gt;" means the own pack.
    /// </summary>
    internal static void EscolherCor(string cor) => Gravar(Partes.pasta + "|" + cor);

    // proxima/anterior cor do pacote ("" = automatico)
    internal static void PassoCor(int passo)
    {
        // Index 0 is the automatic entry; the rest follow Cores in file-name order, with the same
        // wrap-around as Passo.
        var nomes = new List<string> { "" };
        nomes.AddRange(Cores().Select(c => c.nome));
        var atual = nomes.IndexOf(CorEscolhida);
        if (atual < 0) atual = 0;
        EscolherCor(nomes[((atual + passo) % nomes.Count + nomes.Count) % nomes.Count]);
    }

    // nome mostrado do pacote em vigor
    internal static string NomeAtual
    {
        get
        {
            if (UniformeDoJogo) return Textos.ArbitroDoJogo;
            var p = PacoteEscolhido;
            if (p == null) return Textos.ArbitroDoJogo;
            return p == padrao ? Textos.ArbitroPadrao : p.Nome;
        }
    }

    // cor da camisa de um arquivo: media da faixa do peito (5%..20% da altura, 40%..60% da
    // largura, um pixel a cada 3); guardada no cache pela pasta/nome/tamanho/data
    private static Color32 CorDe(Uniforme k)
    {
        // Example: a 1024x1024 image samples rows 51..201 and columns 409..613, every third one,
        // so 51x69 pixels. A file LoadImage rejects returns mid grey 128,128,128 before reaching
        // the cache, so it is tried again next time; an image too small to give any sample also
        // gets that grey, and it is cached.
        var info = new FileInfo(k.Arquivo);
        var chave = $"{Path.GetFileName(Path.GetDirectoryName(k.Arquivo))}/{info.Name}|{info.Length}|{info.LastWriteTimeUtc.Ticks}";
        if (cacheCores.TryGetValue(chave, out var cor)) return cor;
        var tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
        try
        {
            if (!ImageConversion.LoadImage(tex, File.ReadAllBytes(k.Arquivo))) return new Color32(128, 128, 128, 255);
            var px = tex.GetPixels32();
            int w = tex.width, h = tex.height;
            long r = 0, g = 0, b = 0, n = 0;
            for (int y = (int)(h * 0.05f); y < (int)(h * 0.2f); y += 3)
                for (int x = (int)(w * 0.4f); x < (int)(w * 0.6f); x += 3)
                {
                    var p = px[y * w + x];
                    r += p.r; g += p.g; b += p.b;
                    n++;
                }
            cor = n > 0 ? new Color32((byte)(r / n), (byte)(g / n), (byte)(b / n), 255) : new Color32(128, 128, 128, 255);
        }
        finally { UnityEngine.Object.Destroy(tex); }
        cacheCores[chave] = cor;
        cacheMudou = true;
        return cor;
    }

    // sRGB -> CIELAB (D65), para comparar cores como o olho ve
    private static Vector3 Lab(Color c)
    {
        // Undoes the sRGB gamma, converts to XYZ, divides by the D65 white (0.95047, 1, 1.08883),
        // then applies the Lab cube-root curve with its linear part for small values; Euclidean
        // distance in this space is what MaisParecido and Para compare.
        float L(float v) => v <= 0.04045f ? v / 12.92f : Mathf.Pow((v + 0.055f) / 1.055f, 2.4f);
        float F(float t) => t > 0.008856f ? Mathf.Pow(t, 1f / 3f) : 7.787f * t + 16f / 116f;
        float r = L(c.r), g = L(c.g), b = L(c.b);
        float x = (r * 0.4124f + g * 0.3576f + b * 0.1805f) / 0.95047f;
        float y = r * 0.2126f + g * 0.7152f + b * 0.0722f;
        float z = (r * 0.0193f + g * 0.1192f + b * 0.9505f) / 1.08883f;
        return new Vector3(116f * F(y) - 16f, 500f * (F(x) - F(y)), 200f * (F(y) - F(z)));
    }

    private static Uniforme MaisParecido(IEnumerable<Uniforme> kits, Color alvo)
    {
        // Ties keep the earlier kit because OrderBy is stable; an empty list gives null. Each
        // colour goes through CorDe, so the first call on a new pack may decode every image in it.
        var la = Lab(alvo);
        return kits.OrderBy(k => (Lab(CorDe(k)) - la).sqrMagnitude).FirstOrDefault();
    }

    // o uniforme para uma vaga; null = fica o do jogo
    private static Uniforme Para(Vaga v)
    {
        // Decides one slot: game kit gives null; a named colour found among main kits gives that
        // kit, or for slots 1/2 the assistant file nearest to it; otherwise the kit nearest the
        // game's colour, using assistant files for slots 1/2 when the pack has any. A pack chosen
        // by folder name and the competition's own folder always apply; other fallbacks must be
        // close enough.
        if (UniformeDoJogo) return null;
        var pacote = PacoteEscolhido;
        if (pacote == null) return null;
        var (pasta, cor) = Partes;
        // vagas 1/2: os arquivos de assistente da pasta, se houver
        var assistentes = v.Indice > 0 ? pacote.Kits.Where(k => k.Assistente).ToList() : new List<Uniforme>();
        var principais = pacote.Kits.Where(k => !k.Assistente).ToList();
        if (!string.IsNullOrEmpty(cor))
        {
            // A colour name no longer present in the pack falls through to the automatic choice
            // below.
            var escolhido = principais.FirstOrDefault(x => x.Nome.Equals(cor, StringComparison.OrdinalIgnoreCase));
            if (escolhido != null)
                return assistentes.Count > 0 ? MaisParecido(assistentes, CorDe(escolhido)) : escolhido;
        }
        var melhor = MaisParecido(assistentes.Count > 0 ? assistentes : principais, v.CorJogo);
        if (melhor == null) return null;
        if (pasta != "") return melhor;   // pacote escolhido a mao: vale sempre
        var distancia = (Lab(CorDe(melhor)) - Lab(v.CorJogo)).magnitude;
        if (pacote != padrao && pacote.Id == Competicao)
        {
            // pasta propria da competicao: vale mesmo longe da cor do jogo
            if (distancia > 55f && avisados.Add($"{Competicao}|{v.Indice}|{(Color32)v.CorJogo}|propria"))
                Plugin.Escrever($"arbitro: pasta propria '{pacote.Nome}': '{melhor.Nome}' (a {distancia:0} da cor do jogo) vale mesmo assim");
            return melhor;
        }
        // Example: a nearest kit at distance 40 is accepted from a same-country folder (limit 55)
        // but refused from the default folder (limit 25), leaving the game's kit.
        if (distancia > (pacote == padrao ? 25f : 55f))
        {
            if (avisados.Add($"{Competicao}|{v.Indice}|{(Color32)v.CorJogo}"))
                Plugin.Escrever($"arbitro: nenhum uniforme da pasta '{pacote.Nome}' parece com a cor do jogo (o mais perto, '{melhor.Nome}', esta a {distancia:0}): fica o do jogo");
            return null;
        }
        return melhor;
    }

    // ----- o motor: gancho (aviso) + vigia (aplicacao) ----------------------------------

    internal static void Patches(Harmony h)
    {
        // Each patch is installed on its own, so if one fails it is logged and the other still
        // goes in.
        try
        {
            var kit = AccessTools.Method(typeof(KitMaterials), nameof(KitMaterials.ApplyGenericKitToTextureArray));
            h.Patch(kit, prefix: new HarmonyMethod(typeof(Arbitros), nameof(KitDoJogo)));
        }
        catch (Exception e) { Plugin.Registro.LogWarning($"[FMKitSwitcher] arbitros: gancho do kit nao instalado ({e.Message})"); }
        try
        {
            var partida = AccessTools.Method(typeof(AdboardsGenerator), nameof(AdboardsGenerator.SetMatchDetails));
            h.Patch(partida, postfix: new HarmonyMethod(typeof(Arbitros), nameof(DetalhesDaPartida)));
        }
        catch (Exception e) { Plugin.Registro.LogWarning($"[FMKitSwitcher] arbitros: pais da partida nao vigiado ({e.Message})"); }
    }

    // Prefixo do ApplyGenericKitToTextureArray: so registra a vaga (a vigia aplica depois),
    // roda antes do jogo escrever na textura. Assinatura: os 6 parametros do metodo.
    // kitNumberTexture != null e' o caminho do numero: esse a gente nao mexe.
    private static void KitDoJogo(
        PlayerKitSetup playerKitSetup,
        KitBuilderRegistry __1,
        UnityEngine.RenderTextureDescriptor renderTextureDescriptor,
        Texture2DArray renderTarget,
        int kitTextureIndex,
        [HarmonyArgument(5)] Texture2D kitNumberTexture)
    {
        try
        {
            // Skips calls made by Repintar, slots outside 0..2, the number path and arrays whose
            // name does not start with "Character Kits Array". The prefix returns void, so the
            // game's method still runs and writes its kit; the plugin's file goes over it later
            // from Vigiar.
            if (Repintando || kitTextureIndex < 0 || kitTextureIndex > 2 || kitNumberTexture != null) return;
            if (renderTarget == null || !renderTarget.name.StartsWith("Character Kits Array")) return;
            // A new Vaga replaces the old one, so Aplicado starts null: after the game rewrites a
            // slot it counts as the game's kit until Aplicar runs again.
            var v = new Vaga { Arr = renderTarget, Indice = kitTextureIndex, CorJogo = playerKitSetup.shirtBackgroundColor,
                               Setup = playerKitSetup, Reg = __1, Desc = renderTextureDescriptor,
                               Quando = Time.unscaledTime, Pendente = true };
            vagas[kitTextureIndex] = v;
            if (kitTextureIndex == 0)
            {
                var c = (Color32)v.CorJogo;
                Plugin.Escrever($"arbitro: o jogo escolheu a cor {c.r},{c.g},{c.b} (competicao {Competicao})");
                Versao++;   // editor: o uniforme do jogo aparece ja' na partida (ele marca)
            }
        }
        catch (Exception e) { Plugin.Escrever("arbitros: ERRO no gancho: " + e.Message); }
    }

    // ----- aplicacao (vigia) -------------------------------------------------------------

    // chamado do Monitor a cada frame: dispara as vagas que o gancho registrou
    internal static void Vigiar()
    {
        // A competition change while any slot holds a plugin file marks all slots pending at once,
        // so the new competition's choice is applied on this frame.
        var agora = Time.unscaledTime;
        // trocou de competicao com vaga ja aplicada: forca a reaplicacao
        if (compAplicada != Competicao && vagas.Any(v => v != null && v.Aplicado != null))
            foreach (var v in vagas)
                if (v != null) { v.Pendente = true; v.Quando = -10f; }   // dispara na hora (ja passou dos 0.5s ha muito)
        for (int i = 0; i < 3; i++)
        {
            var v = vagas[i];
            if (v == null) continue;
            if (v.Arr == null) { vagas[i] = null; continue; }       // faxina: a textura da vaga foi destruida
            // The 0.5s wait lets the game's own write settle; after Aplicar a single repeat is
            // scheduled 3s later, and it runs only if a plugin file was applied.
            if (v.Pendente && agora - v.Quando >= 0.5f)        // assentou
            { v.Pendente = false; Aplicar(v); v.Reforco = true; v.ReforcoEm = agora + 3f; }

            // o jogo pode reescrever o kit de arbitro logo depois: reaplica 3s depois
            else if (v.Reforco && agora >= v.ReforcoEm)
            {
                v.Reforco = false;
                if (v.Aplicado != null) Aplicar(v, reforco: true);
            }
        }
        // The colour cache is written at most once per frame, after every slot has had a chance to
        // measure new files.
        if (cacheMudou) SalvarCores();
    }

    /// <summary>
    /// Sets compAplicada before deciding, so even a null result counts as handled for this
    /// competition in Vigiar. A null choice restores the game's kit only if a plugin file is on the
    /// slot. Partida.Aplicando is raised around the game call and restored to its previous value
    /// even if the call throws.
    /// </summary>
    private static void Aplicar(Vaga v, bool reforco = false)
    {
        try
        {
            compAplicada = Competicao;
            var k = Para(v);
            if (k == null)
            {
                if (v.Aplicado != null) Repintar(v);   // o dono deixou de ser um arquivo do plugin: volta o uniforme do jogo
                return;
            }
            var tex = Carregar(k);
            if (tex == null) return;
            bool antes = Partida.Aplicando;
            Partida.Aplicando = true;
            // The game's licensed-kit writer gets a fully transparent number texture and an
            // empty-area mesh, so no number is drawn on the referee.
            try { KitMaterials.ApplyLicensedKitWithNumberToTextureArray(tex, NumeroVazio(), MalhaVazia(), v.Desc, v.Arr, v.Indice); }
            finally { Partida.Aplicando = antes; }
            bool mudou = v.Aplicado != k.Arquivo;
            v.Aplicado = k.Arquivo;
            // Reinforcements that keep the same file are not logged; Versao changes only when the
            // file on the slot actually changes.
            if (mudou || !reforco)
                Plugin.Escrever($"arbitro: vaga {v.Indice} <- '{Path.GetFileName(Path.GetDirectoryName(k.Arquivo))}/{Path.GetFileName(k.Arquivo)}'{(reforco ? " (reforco)" : "")}");
            if (mudou) Versao++;   // editor: marca o uniforme aplicado (so quando troca de verdade)
        }
        catch (Exception e) { Plugin.Escrever($"arbitros: ERRO ao aplicar a vaga {v.Indice}: {e.Message}"); }
    }

    // Volta a vaga para o que o jogo decidiu: roda o proprio metodo do jogo para a vaga.
    private static void Repintar(Vaga v)
    {
        // Calls the game's generic writer with the arguments KitDoJogo saved, null for the last
        // two, and drives the returned enumerator synchronously for at most 1001 steps. Repintando
        // stays true throughout so KitDoJogo ignores this call, and finally clears it even on
        // error.
        Repintando = true;
        try
        {
            var en = KitMaterials.ApplyGenericKitToTextureArray(v.Setup, v.Reg, v.Desc, v.Arr, v.Indice, null, null);
            for (int i = 0; i <= 1000; i++) if (en == null || !en.MoveNext()) break;
            v.Aplicado = null;
            Versao++;
            Plugin.Escrever($"arbitro: vaga {v.Indice} de volta ao uniforme do jogo");
        }
        catch (Exception e) { Plugin.Escrever("arbitros: ERRO ao devolver o uniforme do jogo: " + e.Message); }
        finally { Repintando = false; }
    }

    private static void SalvarCores()
    {
        // The flag is cleared before writing, so after a failed write the file is written again
        // only when another colour is measured; each line is "<key>=r,g,b".
        cacheMudou = false;
        try { File.WriteAllLines(ArquivoCores, cacheCores.Select(x => $"{x.Key}={x.Value.r},{x.Value.g},{x.Value.b}")); }
        catch { }
    }

    // Libera as texturas carregadas; as vagas ainda vivas ficam, para repintar ja.
    internal static void Liberar(string motivo)
    {
        // Destroys the loaded kit textures, the preview and the empty number texture and mesh, all
        // recreated on demand. Slots whose array still exists are kept and marked to repaint at
        // once, compAplicada is reset, and Ler rescans the folders, which can change what Para
        // returns.
        var destruidas = texturas.Count + (previa != null ? 1 : 0);
        foreach (var t in texturas.Values) if (t != null) UnityEngine.Object.Destroy(t);
        texturas.Clear();
        if (previa != null) UnityEngine.Object.Destroy(previa); previa = null;
        if (numeroVazio != null) UnityEngine.Object.Destroy(numeroVazio);
        if (malhaVazia != null) UnityEngine.Object.Destroy(malhaVazia);
        numeroVazio = null; malhaVazia = null;
        // so' sai a vaga cuja textura ja foi destruida; as vivas repintam
        int vivas = 0;
        for (int i = 0; i < 3; i++)
        {
            var v = vagas[i];
            if (v?.Arr == null) { vagas[i] = null; continue; }
            v.Pendente = true; v.Quando = -10f;    // repinta ja
            v.Reforco = false;
            vivas++;
        }
        if (vivas > 0) Plugin.Escrever($"arbitros: {vivas} vaga(s) da partida seguinte mantida(s)");
        compAplicada = int.MinValue;
        Versao++;     // o seletor marca o que estiver em vigor
        if (destruidas > 0)
            Plugin.Escrever($"arbitros: {destruidas} textura(s) liberada(s) ({motivo})");
        Ler();
    }

    private static Mesh MalhaVazia()
    {
        // Created once and flagged DontUnloadUnusedAsset so Unity's unused-asset cleanup leaves it
        // in place; all three vertices sit at the origin.
        if (malhaVazia != null) return malhaVazia;
        malhaVazia = new Mesh { name = "FMKitSwitcher arbitro sem numero", hideFlags = HideFlags.DontUnloadUnusedAsset };
        malhaVazia.vertices = new Il2CppStructArray<Vector3>(new Vector3[] { Vector3.zero, Vector3.zero, Vector3.zero });
        malhaVazia.uv = new Il2CppStructArray<Vector2>(new Vector2[] { Vector2.zero, Vector2.zero, Vector2.zero });
        malhaVazia.triangles = new Il2CppStructArray<int>(new[] { 0, 1, 2 });    // triangulo degenerado: nenhum numero desenhado
        return malhaVazia;
    }

    private static Texture2D NumeroVazio()
    {
        // Created once; Apply(false, false) uploads without mipmaps and keeps the texture
        // readable.
        if (numeroVazio != null) return numeroVazio;
        // 4x4 tudo transparente: sem numero
        numeroVazio = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = "FMKitSwitcher arbitro sem numero", hideFlags = HideFlags.DontUnloadUnusedAsset };
        numeroVazio.SetPixels32(new Il2CppStructArray<Color32>(new Color32[16]));
        numeroVazio.Apply(false, false);
        return numeroVazio;
    }

    // cache das texturas pelo caminho do PNG
    private static Texture2D Carregar(Uniforme k)
    {
        // A cached entry whose Unity object was destroyed compares equal to null and is loaded
        // again. Apply(true, true) builds the mipmaps and drops the CPU copy, so these textures
        // cannot be read back. A file LoadImage rejects gives null and is not cached, so it is
        // tried again on the next call.
        if (texturas.TryGetValue(k.Arquivo, out var t) && t != null) return t;
        var bytes = File.ReadAllBytes(k.Arquivo); // lido antes de criar a textura: um erro aqui nao deixa textura para tras
        var tex = new Texture2D(2, 2, TextureFormat.RGBA32, true)
        { name = "FMKitSwitcher arbitro " + k.Nome, hideFlags = HideFlags.DontUnloadUnusedAsset };
        tex.filterMode = FilterMode.Trilinear;
        tex.anisoLevel = 4;
        if (!ImageConversion.LoadImage(tex, bytes))
        { UnityEngine.Object.Destroy(tex); Plugin.Escrever($"arbitros: '{k.Arquivo}' ilegivel"); return null; }
        tex.Apply(true, true);   // com mipmaps
        texturas[k.Arquivo] = tex;
        return tex;
    }

    // textura propria para materiais que ficam CONGELADOS (a galeria le a textura na hora da montagem):
    // a que Carregar guarda e' compartilhada e e' liberada em Liberar.
    internal static Texture2D TexturaTemporaria(Uniforme k)
    {
        // Not cached or tracked here, so only the caller can destroy the returned texture; on a
        // failed read the texture is destroyed and null is returned.
        var tex = new Texture2D(2, 2, TextureFormat.RGBA32, true) { name = "FMKitSwitcher arbitro galeria" };
        tex.filterMode = FilterMode.Trilinear;
        tex.anisoLevel = 4;
        try
        {
            if (ImageConversion.LoadImage(tex, File.ReadAllBytes(k.Arquivo))) { tex.Apply(true, true); return tex; }
        }
        catch (Exception e) { Plugin.Escrever($"arbitros: galeria nao leu '{k.Arquivo}' ({e.Message})"); }
        UnityEngine.Object.Destroy(tex);
        return null;
    }

    // ----- seletor (janela) ---------------------------------------------------------------

    // previa do uniforme principal: copia da vaga 0 da textura do jogo; sem vaga, o PNG escolhido
    internal static Texture TexturaPrevia()
    {
        // The cached preview is reused while Versao is unchanged and less than 1s has passed. The
        // preview texture is recreated only when the array's size or format changes, then
        // CopyTexture copies slice v.Indice, mip 0. Without a slot, or after a failed copy, it
        // shows the chosen colour's file or the first main kit, through the shared Carregar cache.
        if (previa != null && versaoPrevia == Versao && Time.unscaledTime < proxPrevia) return previa;
        versaoPrevia = Versao;
        proxPrevia = Time.unscaledTime + 1f;
        var v = vagas[0];
        if (v?.Arr != null)
        {
            try
            {
                var arr = v.Arr;
                if (previa == null || previa.width != arr.width || previa.height != arr.height || previa.graphicsFormat != arr.graphicsFormat)
                {
                    if (previa != null) UnityEngine.Object.Destroy(previa);
                    previa = new Texture2D(arr.width, arr.height, arr.graphicsFormat, 1, TextureCreationFlags.None)
                    { name = "FMKitSwitcher arbitro previa", hideFlags = HideFlags.DontUnloadUnusedAsset, filterMode = FilterMode.Bilinear };
                }
                UnityEngine.Graphics.CopyTexture(arr, v.Indice, 0, previa, 0, 0);
                return previa;
            }
            catch (Exception e) { Plugin.Escrever("arbitros: previa pela vaga falhou (" + e.Message + "), uso o PNG"); }
        }
        if (UniformeDoJogo) return null;
        var cor = CorEscolhida;
        var k = Opcoes().FirstOrDefault(x => cor != "" ? x.Nome == cor : !x.Assistente);
        return k == null ? null : Carregar(k);
    }

    // a cor que o jogo escolheu para o arbitro (null = ainda sem vaga)
    internal static Color? CorDoJogo => vagas[0]?.CorJogo;
}
