/*
 * Replaces the match ball's mesh and textures in the scene with an installed ball chosen for each
 * competition. A Harmony postfix on BallManager.LoadBallAssets records the competition and the
 * winter flag, rereads the balls folder and map.txt, and starts loading the chosen ball. Prefixes
 * on the three BallLocator texture setters swap in our textures and mesh whenever the game applies
 * its own. Files are read and decoded on a worker task (LerDados), then Andar uploads them to
 * Unity in stages under a per-frame time budget, driven from Vigiar every frame. The statics atual
 * (loaded ball), pedido (load in flight), alvos (scene balls with their originals) and aplicando
 * (mutes the hooks) are shared by all paths, and Liberar must run when a match ends to restore the
 * originals and free the assets.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;
using FM.Graphics.Props;
using HarmonyLib;
using Il2CppInterop.Runtime;
using UnityEngine;
using Object = UnityEngine.Object;
using Random = System.Random;

namespace FMKitSwitcher;

// A bola da competicao: cada competicao pode ter a propria (balls/map.txt, no formato do FM Ball
// Converter: 'id=*jogo' para a do jogo, 'id=nome' para a de uma pasta, 'id=bola|inverno' quando o FM
// usa a bola de inverno). Sem linha ou sem arquivo: o jogo decide sozinho, como sempre. Numa partida
// de uma competicao sem bola no mapa, a bola herda a da competicao da primeira divisao do pais. A
// escolha na janela nao vale de uma competicao para a outra.
//
// A bola vem da pasta balls\: cada uma fica na sua pasta, com o nome da bola (balls\<nome da bola>\
// <nome da bola>.fmball - o app FM Ball Converter grava assim); um .fmball solto na pasta tambem
// vale. A bola feita a mao e uma pasta com o modelo (.obj) e as texturas (.png ou .jpg): cor (nome
// com 'albedo', 'color', 'base' ou '_c'), normal (nome com 'normal' ou 'nrm') e oclusao (nome com
// '_ao' ou 'occlusion'); sem malha e textura de cor, a pasta e ignorada.
//
// Fica no lugar da bola do jogo: troca a malha (encaixando no tamanho da original) e as texturas do
// material (o BallLocator tem SetTexture, SetNormalTexture e SetAOTexture). O jogo carrega as texturas
// da competicao toda vez que comeca a partida (BallManager.LoadBallAssets) e as aplica nas bolas da
// cena, entao o plugin intercepta essas aplicacoes e poe a bola escolhida por cima.
//
// A vigia (Vigiar, de meio em meio segundo) procura as bolas do jogo na cena (BallLocator) e repoe a
// nossa quando o jogo troca a malha ou a textura de volta. Bolas que nao sao redondas nao sao tocadas.
// Acabar a partida (Liberar) devolve as originais e descarta as malhas e texturas carregadas.

internal static class Bolas
{
    // sentinela em map.txt: usa a bola do jogo
    internal const string DoJogo = "*jogo";

    /// <summary>
    /// Help text written to HOW-TO-ADD.txt. Ler rewrites that file whenever its contents differ, so
    /// any edit made to the file on disk is replaced on the next read.
    /// </summary>
    private const string ComoAdicionar = "FMKitSwitcher - BOLAS / BALLS\r\n\r\nPT: Cada bola fica numa pasta propria, com o nome da bola:\r\n      <nome da bola>\\<nome da bola>.fmball   a bola (o app 'FM Ball Converter' grava assim)\r\n      <nome da bola>\\preview.png             so para voce ver qual e a bola no Explorer (o plugin nao precisa dela)\r\n    Um .fmball solto nesta pasta tambem vale.\r\n    Bola feita a mao: uma pasta com o modelo (.obj) e as texturas (.png ou .jpg); o nome da pasta e o nome da bola:\r\n      - cor:    nome com 'albedo', 'color', 'base' ou '_c'          (PES: ballXXX_c_bsm_alp.png)\r\n      - normal: nome com 'normal' ou 'nrm'                          (PES: ballXXX_n_nrm.png)\r\n      - ao (opcional): nome com '_ao' ou 'occlusion'\r\n    O tamanho do modelo e ajustado sozinho ao da bola do jogo.\r\n\r\n    map.txt (nesta pasta): a bola de cada competicao. Ja vem configurado no pacote de bolas; baixar o pacote de\r\n    novo substitui este arquivo (guarde uma copia se mudar algo). Uma linha por competicao (a aba 'Mapa das\r\n    competicoes' do FM Ball Converter edita este arquivo pelo nome de cada competicao):\r\n      <id da competicao>=<nome da bola>      ex.: 11=Puma Stellar Nitro Ultimate EPL 26-27\r\n      <id>=<bola>|<bola de inverno>           (a segunda vale quando o FM usa a bola de inverno)\r\n      <id da competicao>=*jogo                 (usa a bola do jogo)\r\n    O id aparece no log: 'bola: competicao 11'. Competicao sem linha herda a bola do pais dela.\r\n    A bola escolhida na janela vale so para a partida em andamento: nada e salvo.\r\n\r\n    Bola do PES 2020/2021: use o app 'FM Ball Converter'. Ele converte, salva aqui (pasta da bola + .fmball +\r\n    preview.png) e, na aba 'Mapa das competicoes', escolhe a bola de cada competicao pelo nome e grava o map.txt.\r\n\r\nEN: Each ball has its own folder, named after the ball:\r\n      <ball name>\\<ball name>.fmball   the ball (the 'FM Ball Converter' app saves it like this)\r\n      <ball name>\\preview.png         only so you can see which ball it is in Explorer (the plugin doesn't need it)\r\n    A loose .fmball in this folder also works.\r\n    Hand-made ball: a folder with the model (.obj) and the textures (.png or .jpg); the folder name is the ball name:\r\n      - colour: name with 'albedo', 'color', 'base' or '_c'           (PES: ballXXX_c_bsm_alp.png)\r\n      - normal: name with 'normal' or 'nrm'                           (PES: ballXXX_n_nrm.png)\r\n      - ao (optional): name with '_ao' or 'occlusion'\r\n    The model is scaled to the game's ball automatically.\r\n\r\n    map.txt (in this folder): the ball of each competition. It comes configured in the balls pack; downloading the\r\n    pack again replaces this file (keep a copy if you change it). One line per competition (the FM Ball Converter's\r\n    'Competition map' tab edits this file by competition name):\r\n      <competition id>=<ball name>      e.g. 11=Puma Stellar Nitro Ultimate EPL 26-27\r\n      <id>=<ball>|<winter ball>           (the second one is used when FM uses its winter ball)\r\n      <competition id>=*jogo              (uses the game's ball)\r\n    The id is in the log: 'bola: competicao 11'. A competition with no line inherits its country's ball.\r\n    A ball chosen in the window only applies to the match in progress: nothing is saved.\r\n\r\n    PES 2020/2021 ball: use the 'FM Ball Converter' app. It converts the ball, saves it here (ball folder + .fmball +\r\n    preview.png) and, in the 'Competition map' tab, picks each competition's ball by name and writes map.txt.\r\n\r\nBall Pack Corner - https://ballpack.example\r\n";

    // a competicao da partida, como o jogo a passou em LoadBallAssets
    internal static int Competicao;

    // a bola carregada (malha e texturas) da bola escolhida
    private static Carregada? atual;
    /// <summary>
    /// Explicita, TemMapa, Escolhida and Escolher call Ler lazily until this is set. It is only set
    /// after LerMapa returns inside Ler's try, so a failed folder read is retried on the next
    /// access.
    /// </summary>
    private static bool lido; // a pasta ja foi lida uma vez
    /// <summary>
    /// Set around the SetTexture, SetNormalTexture and SetAOTexture calls made by Trocar and
    /// Devolver. The prefixes return at once while it is set, so they never record our own textures
    /// as the game's and never re-enter the swap.
    /// </summary>
    private static bool aplicando; // nossas chamadas ao SetTexture & cia: os ganchos nao mexem
    /// <summary>
    /// Time.unscaledTime thresholds: Vigiar runs its checks at most every 0.5 s and scene searches
    /// at most every 2 s. Unscaled time keeps the checks running while the game is paused with
    /// timeScale 0.
    /// </summary>
    private static float proxVigia;
    private static float proxBusca;
    /// <summary>
    /// Created once by Branca. It is passed to SetAOTexture for balls without an occlusion map, so
    /// the game's own occlusion map never darkens our ball.
    /// </summary>
    private static Texture2D? branca; // oclusao neutra para bolas sem textura de ao

    // competicao com bola de inverno
    internal static bool Inverno;

    // muda a cada escolha, competicao ou carga: a janela repinta quando muda
    internal static int Versao;

    // competicao de onde veio a bola herdada do pais; 0 quando a bola nao e herdada
    internal static int OrigemHerdada;

    /// <summary>
    /// Holds the ball's name, not the Bola, so the same ball is found again after Ler rebuilds
    /// Lista. EsquecerSessao clears it.
    /// </summary>
    private static string? sorteada; // amistoso: a bola sorteada para esta partida
    /// <summary>
    /// Counts map lines that produced an entry. Repeated ids are counted every time, although mapa
    /// keeps only the last value.
    /// </summary>
    private static int mapaLinhas; // linhas validas do map.txt na ultima leitura do arquivo
    /// <summary>
    /// Makes LerMapa try to delete default_map.txt at most once per process.
    /// </summary>
    private static bool sobraApagada; // o default_map.txt foi apagado se ainda existia

    /// <summary>
    /// Carregar returns null at once for a ball whose Pasta matches this one, so a broken file is
    /// not decoded again every frame. Ler resets it.
    /// </summary>
    private static Bola? falhou; // bola cujo arquivo falhou: uma tentativa por bola
    /// <summary>
    /// Andar checks this after each stage, so at least one stage always runs per call and a single
    /// stage can take longer than the budget.
    /// </summary>
    private const long OrcamentoCarga = 8; // ms por quadro para subir a bola carregada para o Unity

    /// <summary>
    /// At most one load exists at a time. Starting another one calls Abandonar, which destroys the
    /// partly built Carregada of the previous load.
    /// </summary>
    private static Pedido? pedido; // carga da bola escolhida numa tarefa (uma por vez); nula quando nada esta em voo
    /// <summary>
    /// Set by Andar when the last stage finishes. Vigiar clears it on the next frame and calls
    /// Aplicar, so every scene ball gets the new ball.
    /// </summary>
    private static bool entrar; // a carga terminou: aplicar no proximo quadro

    /// <summary>
    /// Kept by the LoadBallAssets postfix. TexDaCompeticao reads the competition's albedo from it
    /// for the preview.
    /// </summary>
    private static BallManager? gerente; // o ultimo BallManager que carregou a bola da competicao
    private static bool avisouGerente;
    /// <summary>
    /// Cached by PreviaDoJogo and MalhaDoJogo. avisouMalha and avisouGerente each limit their log
    /// message to one, and proxMalha spaces out the costly search for loaded meshes.
    /// </summary>
    private static Mesh? malhaJogo; // malha da bola do jogo para a previa
    private static float proxMalha;
    private static bool avisouMalha;

    /// <summary>A pasta balls\ do jogo (map.txt e bolas), ao lado da pasta do plugin.</summary>
    private static string PastaBolas => Path.Combine(Path.GetDirectoryName(Plugin.Pasta) ?? Plugin.Pasta, "balls");

    /// <summary>
    /// One line per competition: "id=ball", "id=ball|winter ball" or "id=*jogo". Parsed by
    /// LerLinhas.
    /// </summary>
    private static string ArquivoMapa => Path.Combine(PastaBolas, "map.txt");

    /// <summary>
    /// A file that LerMapa deletes if it still exists. Nothing in this class reads it.
    /// </summary>
    private static string ArquivoPadrao => Path.Combine(PastaBolas, "default_map.txt");

    /// <summary>As bolas instaladas, em ordem de nome.</summary>
    internal static readonly List<Bola> Lista = [];

    // id da competicao -> nome da bola (map.txt)
    private static readonly Dictionary<int, string> mapa = [];

    // id da competicao -> bola escolhida na janela (so nesta partida)
    private static readonly Dictionary<int, string> sessao = [];

    /// <summary>
    /// One entry per BallLocator seen, matched by native Pointer. Unity reports a destroyed locator
    /// as == null, so entries are pruned with a.L == null before use.
    /// </summary>
    private static readonly List<Alvo> alvos = [];
    private static readonly Random sorteio = new();

    // trechos do nome da competicao (normalizado) que marcam um amistoso
    private static readonly string[] PalavrasAmistoso = ["friendl", "amistos", "amical", "freundschaft", "testspiel", "amichevol", "jogoparticular", "vriendschap", "towarzysk"];

    /// <summary>
    /// For a ball inside a .fmball, Obj, Cor, Normal, Ao and Previa are entry names and Pasta is
    /// the .fmball path. For a hand-made ball they are full file paths and Pasta is the folder.
    /// Pasta identifies the ball in Carregar and Pronta, and Nome is unique within Lista.
    /// </summary>
    internal class Bola
    {
        public string Obj = null!;
        public string Cor = null!;
        public string? Normal = null;
        public string? Ao = null;
        public string? Previa = null; // preview.png da bola
        /// <summary>
        /// Marks Pasta as a zip: Bytes then reads entries from a newly opened archive instead of
        /// files.
        /// </summary>
        public bool Zip; // dentro de um .fmball: a leitura usa o arquivo aberto
        public string Nome = "";
        public string Pasta = "";
    }

    /// <summary>
    /// The Unity objects built for one ball. They stay alive through DontUnloadUnusedAsset until
    /// Destruir frees the mesh, every fitted copy and the textures.
    /// </summary>
    private class Carregada
    {
        public Bola B = null!; // a bola dona
        public Mesh Malha = null!;
        /// <summary>
        /// Crus and Caixa keep the unscaled positions and bounds, so each fitted copy in Encaixar
        /// is computed from the source and not from a copy that is already scaled.
        /// </summary>
        public Vector3[] Crus = null!; // vertices da malha original
        public Bounds Caixa; // caixa da malha original
        public Texture2D Cor = null!;
        public Texture2D? Normal, Ao;
        /// <summary>
        /// Key built from the target ball's size and centre: scene balls of the same size share one
        /// copy.
        /// </summary>
        public readonly Dictionary<string, Mesh> Copias = []; // malhas encaixadas no tamanho de cada bola do jogo
    }

    /// <summary>
    /// A scene ball and what it had before our swap. Devolver uses these values to put the game's
    /// ball back.
    /// </summary>
    private class Alvo
    {
        public BallLocator L = null!;
        /// <summary>
        /// True once MalhaOriginal and MatOriginal have been captured. Trocar only captures them
        /// while this is false, so our mesh is never stored as the original.
        /// </summary>
        public bool Nossa; // a bola esta com a nossa malha
        /// <summary>
        /// Decided once, on first sight, by AlvoDe. Non-round balls are never touched.
        /// </summary>
        public bool Esfera; // true: e bola redonda e entra na troca
        public Mesh? MalhaOriginal;
        public Material? MatOriginal;
        /// <summary>
        /// Filled in by the prefix hooks every time the game applies a texture, so Devolver and the
        /// preview always see the game's latest textures.
        /// </summary>
        public Texture2D? TexJogo, NormalJogo, AoJogo; // as texturas que o jogo aplicou por ultimo
    }

    /// <summary>
    /// Built on the worker thread with no Unity objects. Each image is kept both as our decoded
    /// image and as its raw bytes, so Textura can fall back to Unity's decoder.
    /// </summary>
    private sealed class Dados
    {
        public Manequim.Bruta Malha = null!;
        public bool TemNormais;
        public (Png.Imagem?, byte[]?) Cor, Normal, Ao;
    }

    private sealed class Pedido
    {
        public Bola B = null!;
        public Task<Dados> Tarefa = null!;
        public Carregada C = null!;
        /// <summary>
        /// Andar increments this as each stage runs and resumes from it on the next frame. At 4
        /// every stage is done.
        /// </summary>
        public int Etapa; // 0 malha 1 cor 2 normal 3 ao
        public Stopwatch? Cron;
    }

    /// <summary>
    /// A lighter form of Dados for thumbnails: only the mesh and the colour image.
    /// </summary>
    internal sealed class DadosMini
    {
        public Manequim.Bruta Malha = null!;
        public bool TemNormais;
        public (Png.Imagem?, byte[]?) Cor;
    }

    /// <summary>
    /// Rebuilds Lista from the balls folder, then rereads map.txt and logs every mapped ball name
    /// that is not installed. A mapped name that is missing makes Escolhida return null, which
    /// means the game's ball.
    /// </summary>
    internal static void Ler()
    {
        Lista.Clear();
        falhou = null;
        try
        {
            Directory.CreateDirectory(PastaBolas);
            var leia = Path.Combine(PastaBolas, "HOW-TO-ADD.txt");
            if (!File.Exists(leia) || File.ReadAllText(leia) != ComoAdicionar) File.WriteAllText(leia, ComoAdicionar);

            var itens = new List<string>();
            // A subfolder that holds any .fmball files contributes those packages. Without one,
            // the subfolder itself is a hand-made ball. Example: balls\A\A.fmball becomes a
            // package, and balls\B\ holding b.obj and b_c.png becomes a folder ball.
            foreach (var dir in Directory.GetDirectories(PastaBolas))
            {
                var pacotes = Directory.GetFiles(dir, "*.fmball");
                if (pacotes.Length != 0) itens.AddRange(pacotes);
                else itens.Add(dir);
            }
            itens.AddRange(Directory.GetFiles(PastaBolas, "*.fmball"));
            // Sorted by file or folder name without extension, not by the Nome read from info.txt.
            // When two items produce the same Nome, the first in this order wins.
            foreach (var item in itens.OrderBy(d => Path.GetFileNameWithoutExtension(d), StringComparer.OrdinalIgnoreCase))
            {
                var rel = Path.GetRelativePath(PastaBolas, item);
                Bola? b = null;
                // An exception means unreadable and null means no mesh or colour map. Both are
                // logged and the item is skipped.
                try { b = item.EndsWith(".fmball", StringComparison.OrdinalIgnoreCase) ? Pacote(item) : Montar(item); }
                catch (Exception e) { Plugin.Escrever($"bola: '{rel}' ilegivel ({e.Message})"); }
                if (b is null) Plugin.Escrever($"bola: ignorei '{rel}' (precisa de um .obj e da textura de cor)");
                else if (Lista.Any(x => x.Nome == b.Nome)) Plugin.Escrever($"bola: ignorei '{rel}' (ja tem uma bola chamada '{b.Nome}')");
                else Lista.Add(b);
            }
            LerMapa();
            lido = true;
            Plugin.Escrever($"bolas: {Lista.Count} em {PastaBolas}" + (Lista.Count > 0 ? ": " + string.Join(", ", Lista.Select(x => x.Nome)) : ""));
            // Both halves of "ball|winter" are checked, and the sentinel and empty halves are left
            // out.
            var fora = mapa.Values.SelectMany(v => v.Split('|')).Select(v => v.Trim())
                .Where(v => v.Length > 0 && v != DoJogo && !Lista.Any(x => x.Nome == v)).Distinct().ToList();
            Plugin.Escrever($"bolas: map.txt com {mapa.Count} competicao(oes){(File.Exists(ArquivoMapa) ? "" : " (sem map.txt na pasta)")}"
                + (fora.Count > 0 ? $"; {fora.Count} bola(s) do mapa fora da pasta (vale a do jogo): {string.Join(", ", fora)}" : ""));
        }
        catch (Exception e) { Plugin.Escrever("bolas: ERRO ao ler a pasta: " + e.Message); }
    }

    /// <summary>
    /// Names the ball after the .fmball file name unless info.txt has a "name=" or "nome=" line;
    /// the last such line wins. The archive is closed on return, so LerDados opens it again later.
    /// </summary>
    private static Bola? Pacote(string arquivo)
    {
        using var zip = ZipFile.OpenRead(arquivo);
        var b = Papeis(zip.Entries.Select(e => e.FullName).ToArray(), arquivo, Path.GetFileNameWithoutExtension(arquivo));
        if (b is null) return null;
        b.Zip = true;
        var info = zip.GetEntry("info.txt");
        if (info is not null)
        {
            using var r = new StreamReader(info.Open());
            string? linha;
            while ((linha = r.ReadLine()) is not null)
            {
                // The length check makes sure something follows the five-character prefix.
                if ((linha.StartsWith("name=") || linha.StartsWith("nome=")) && linha.Length > 5) b.Nome = linha.Substring(5).Trim();
            }
        }
        return b;
    }

    /// <summary>
    /// Only files directly inside the folder are considered. Subfolders are not searched.
    /// </summary>
    private static Bola? Montar(string dir) => Papeis(Directory.GetFiles(dir), dir, Path.GetFileName(dir));

    /// <summary>
    /// With no archive, item is a file path. Otherwise it is an entry name, and a missing entry
    /// throws with the name in the message.
    /// </summary>
    private static byte[] Bytes(ZipArchive? z, string item)
    {
        if (z is null) return File.ReadAllBytes(item);
        using var s = (z.GetEntry(item) ?? throw new Exception("'" + item + "' nao esta no .fmball")).Open();
        var ms = new MemoryStream();
        s.CopyTo(ms);
        return ms.ToArray();
    }

    // separa os arquivos da bola: malha, cor, normal, oclusao e previa
    private static Bola? Papeis(string[] arquivos, string pasta, string nome)
    {
        var obj = arquivos.FirstOrDefault(a => a.EndsWith(".obj", StringComparison.OrdinalIgnoreCase));
        var imgs = arquivos.Where(a => a.EndsWith(".png", StringComparison.OrdinalIgnoreCase)
            || a.EndsWith(".jpg", StringComparison.OrdinalIgnoreCase)
            || a.EndsWith(".jpeg", StringComparison.OrdinalIgnoreCase)).ToList();
        // An image named "preview" is removed before any matching, so it can never be taken as the
        // colour map.
        var previa = imgs.FirstOrDefault(a => Path.GetFileNameWithoutExtension(a).Equals("preview", StringComparison.OrdinalIgnoreCase));
        if (previa is not null) imgs.Remove(previa);

        string? Com(params string[] chaves) => imgs.FirstOrDefault(a =>
        {
            var n = Path.GetFileNameWithoutExtension(a).ToLowerInvariant();
            return chaves.Any(n.Contains);
        });

        var normal = Com("nrm", "normal");
        // The substring keys come first, and a file named exactly "ao" is the fallback.
        var ao = Com("_ao", "-ao", "occlusion", "oclusao")
            ?? imgs.FirstOrDefault(a => Path.GetFileNameWithoutExtension(a).Equals("ao", StringComparison.OrdinalIgnoreCase));
        // The normal and AO images are excluded first, so a name such as "ball_c_nrm" stays the
        // normal map.
        var cor = imgs.Where(a => a != normal && a != ao).FirstOrDefault(a =>
        {
            var n = Path.GetFileNameWithoutExtension(a).ToLowerInvariant();
            return n.Contains("bsm") || n.Contains("albedo") || n.Contains("_c") || n.Contains("cor") || n.Contains("color")
                || n.Contains("colour") || n.Contains("base") || n.Contains("diffuse");
        });
        // Example: a folder with ball.png and ball_nrm.png. ball_nrm is the normal map, "ball"
        // matches no colour key, and the one image left, ball.png, becomes the colour map.
        if (cor is null)
        {
            // sem nome de cor: vale a unica imagem que sobra
            var resto = imgs.Where(a =>
            {
                var n = Path.GetFileNameWithoutExtension(a).ToLowerInvariant();
                return a != normal && a != ao && !n.Contains("srm") && !n.Contains("miniatura") && !n.Contains("thumbnail");
            }).ToList();
            if (resto.Count == 1) cor = resto[0];
        }
        // A mesh and a colour map are both required. Normal and AO are optional.
        if (obj is null || cor is null) return null;
        return new Bola { Nome = nome, Pasta = pasta, Obj = obj, Cor = cor, Normal = normal, Ao = ao, Previa = previa };
    }

    internal static void LerMapa()
    {
        mapa.Clear();
        mapaLinhas = 0;
        try
        {
            // Only the first call in a process tries the delete. Later calls skip it even if the
            // file appears again.
            if (!sobraApagada)
            {
                sobraApagada = true;
                if (File.Exists(ArquivoPadrao)) File.Delete(ArquivoPadrao);
            }
            // With no map.txt, mapa stays empty, and every competition falls through to the random
            // or inherited ball.
            if (File.Exists(ArquivoMapa)) mapaLinhas = LerLinhas(File.ReadAllLines(ArquivoMapa));
        }
        catch (Exception e) { Plugin.Escrever("bolas: nao li o map.txt (" + e.Message + ")"); }
    }

    /// <summary>
    /// Parses "id=value", with an optional trailing comment that needs spaces around the #.
    /// Example: "11=Ball X # league" gives mapa[11] = "Ball X". Lines with an empty key, a
    /// non-integer key or an empty value are ignored, and a repeated id keeps its last value.
    /// </summary>
    private static int LerLinhas(IEnumerable<string> linhas)
    {
        int n = 0;
        foreach (var bruta in linhas)
        {
            var l = bruta.Trim();
            int comentario = l.IndexOf(" # ", StringComparison.Ordinal);
            if (comentario >= 0) l = l.Substring(0, comentario).Trim();
            int igual = l.IndexOf('=');
            if (igual > 0 && int.TryParse(l.Substring(0, igual).Trim(), out var id))
            {
                var v = l.Substring(igual + 1).Trim();
                if (v.Length != 0)
                {
                    mapa[id] = v;
                    n++;
                }
            }
        }
        return n;
    }

    // 'bola|inverno': a de inverno quando o jogo usa a bola de inverno e ela esta instalada
    private static string DaVez(string v)
    {
        int barra = v.IndexOf('|');
        if (barra < 0) return v;
        var normal = v.Substring(0, barra).Trim();
        var inverno = v.Substring(barra + 1).Trim();
        if (!Inverno || inverno.Length <= 0 || !Lista.Any(b => b.Nome == inverno)) return normal;
        return inverno;
    }

    /// <summary>
    /// Drops the per-match window choices here and in Arbitros, and the friendly's random draw.
    /// Both version counters are bumped so the window repaints.
    /// </summary>
    internal static void EsquecerSessao()
    {
        if (sessao.Count > 0) Plugin.Escrever("bola e arbitro: escolhas da janela descartadas (valiam so para a partida)");
        sessao.Clear();
        sorteada = null;
        Arbitros.EsquecerSessao();
        Versao++;
        Arbitros.Versao++;
    }

    /// <summary>A bola escolhida na janela para a competicao atual, ou null.</summary>
    internal static string? Explicita
    {
        // The stored value may be the sentinel, which means the game's ball was chosen explicitly.
        get
        {
            if (!lido) Ler();
            return sessao.TryGetValue(Competicao, out var n) ? n : null;
        }
    }

    internal static bool Automatica => Explicita is null;

    /// <summary>
    /// True as soon as the competition has a line in the map, even when that ball is not installed.
    /// </summary>
    internal static bool TemMapa
    {
        get
        {
            if (!lido) Ler();
            return mapa.ContainsKey(Competicao);
        }
    }

    /// <summary>
    /// Does not call Ler. Returns null for a sentinel line, an uninstalled name or no line at all.
    /// </summary>
    internal static Bola? DoMapa
    {
        get
        {
            if (!mapa.TryGetValue(Competicao, out var n)) return null;
            n = DaVez(n);
            if (n == DoJogo) return null;
            return Lista.FirstOrDefault(b => b.Nome == n);
        }
    }

    /// <summary>A bola escolhida: a da sessao, ou senao a da competicao no mapa (ou a do jogo); num
    /// amistoso sem escolha, uma sorteada; senao a herdada do pais.</summary>
    internal static Bola? Escolhida()
    {
        if (!lido) Ler();
        var n = Explicita;
        if (n is null && mapa.TryGetValue(Competicao, out var m)) n = DaVez(m);
        if (n is not null) return n == DoJogo ? null : Lista.FirstOrDefault(b => b.Nome == n);
        var s = Sorteada();
        if (s is not null)
        {
            OrigemHerdada = 0;
            return s;
        }
        return Herdada();
    }

    /// <summary>
    /// The name is normalized first, so matching is by substring: "friendl" matches both "Friendly"
    /// and "Friendlies". An empty name is never a friendly.
    /// </summary>
    internal static bool EAmistoso(string nome)
    {
        var n = Catalogo.Normalizar(nome);
        return n.Length > 0 && PalavrasAmistoso.Any(p => n.Contains(p));
    }

    internal static bool Amistoso => EAmistoso(InfoPartida.NomeCompeticao);

    // sorteio dos amistosos: a bola fica a partida inteira
    internal static Bola? Sorteada()
    {
        if (!Amistoso || Lista.Count == 0) return null;
        var b = sorteada is not null ? Lista.FirstOrDefault(x => x.Nome == sorteada) : null;
        if (b is null)
        {
            b = Lista[sorteio.Next(Lista.Count)];
            sorteada = b.Nome;
            Plugin.Escrever($"bola: amistoso ('{InfoPartida.NomeCompeticao}'): sorteada '{b.Nome}' para esta partida");
        }
        return b;
    }

    /// <summary>
    /// Re-resolves once the competition's name is known, because the friendly check depends on it.
    /// A window choice or a map line does not depend on the name, so these cases return early. The
    /// load does not block.
    /// </summary>
    internal static void CompeticaoNomeada()
    {
        try
        {
            if (!Automatica || TemMapa) return;
            var b = Escolhida();
            if (b is not null) Carregar(b, false);
            Versao++;
        }
        catch (Exception e) { Plugin.Escrever("bola: ERRO na bola do amistoso: " + e.Message); }
    }

    // a bola da primeira divisao do pais (ou de outra competicao do pais com bola no mapa)
    internal static Bola? Herdada()
    {
        OrigemHerdada = 0;
        int pais = Arbitros.PaisDe(Competicao);
        if (pais <= 0) return null;
        var candidatas = new List<int>();
        int primeira = Arbitros.PrimeiraDivisaoDe(pais);
        if (primeira > 0) candidatas.Add(primeira);
        candidatas.AddRange(Arbitros.CompeticoesDoPais(pais));
        foreach (var id in candidatas)
        {
            if (id == Competicao || !mapa.TryGetValue(id, out var n)) continue;
            n = DaVez(n);
            if (n == DoJogo) return null;
            var b = Lista.FirstOrDefault(x => x.Nome == n);
            if (b is not null)
            {
                OrigemHerdada = id;
                return b;
            }
        }
        return null;
    }

    /// <summary>
    /// Called once the country becomes known, so inheritance can now resolve. Only acts while no
    /// window choice is set.
    /// </summary>
    internal static void PaisAprendido()
    {
        try
        {
            if (!Automatica) return;
            var b = Escolhida();
            if (b is not null) Carregar(b, false);
            Versao++;
        }
        catch (Exception e) { Plugin.Escrever("bola: ERRO ao herdar a bola do pais: " + e.Message); }
    }

    /// <summary>
    /// -1 stands for the game's ball in the window.
    /// </summary>
    internal static int IndiceEscolhido
    {
        get
        {
            var b = Escolhida();
            return b is not null ? Lista.IndexOf(b) : -1;
        }
    }

    /// <summary>
    /// An out-of-range index stores the sentinel, so the game's ball becomes an explicit choice
    /// that overrides the map and inheritance for this competition.
    /// </summary>
    internal static void Escolher(int indice)
    {
        if (!lido) Ler();
        var b = indice >= 0 && indice < Lista.Count ? Lista[indice] : null;
        sessao[Competicao] = b is null ? DoJogo : b.Nome;
        Plugin.Escrever($"bola da competicao {Competicao} (so nesta partida): {(b is null ? "a do jogo" : b.Nome)}");
        Aplicar();
    }

    /// <summary>
    /// Removing the session entry hands the choice back to Escolhida. The log line shows whether
    /// the result comes from the map or from inheritance.
    /// </summary>
    internal static void EscolherAuto()
    {
        if (!lido) Ler();
        sessao.Remove(Competicao);
        var b = Escolhida();
        Plugin.Escrever($"bola da competicao {Competicao}: padrao ({(b is null ? "a do jogo" : TemMapa ? b.Nome + ", do map.txt" : $"{b.Nome}, herdada da competicao {OrigemHerdada}")})");
        Aplicar();
    }

    // -1 (a do jogo) e as bolas da lista, em roda
    internal static void Passo(int passo)
    {
        if (!lido) Ler();
        int n = Lista.Count + 1;
        Escolher(((IndiceEscolhido + 1 + passo) % n + n) % n - 1);
    }

    /// <summary>
    /// Returns the loaded ball when it is already current. Returns null for a ball that failed
    /// before, and also while its load is still running. With esperar set it blocks the calling
    /// thread until decoding ends and uploads every stage regardless of the budget.
    /// </summary>
    private static Carregada? Carregar(Bola b, bool esperar)
    {
        if (atual is not null && atual.B.Pasta == b.Pasta && atual.Malha != null && atual.Cor != null) { Abandonar(); return atual; }
        if (falhou is not null && falhou.Pasta == b.Pasta) return null;
        if (pedido is null || pedido.B.Pasta != b.Pasta)
        {
            Abandonar();
            // A load for a different ball is dropped first, so only one is ever in flight.
            pedido = new Pedido { B = b, C = new Carregada { B = b }, Cron = Stopwatch.StartNew(), Tarefa = Task.Run(() => LerDados(b)) };
        }
        if (esperar) ((IAsyncResult)pedido.Tarefa).AsyncWaitHandle.WaitOne();
        if (!Andar(esperar ? long.MaxValue : OrcamentoCarga)) return null;
        return atual;
    }

    // sobe os dados lidos para o Unity, uma etapa por vez dentro do orcamento
    private static bool Andar(long orcamento)
    {
        var p = pedido;
        if (p is null || !p.Tarefa.IsCompleted) return false;
        var b = p.B;
        var c = p.C;
        try
        {
            // A faulted task is rethrown with its inner exception, so the catch logs the real
            // cause.
            if (p.Tarefa.IsFaulted) throw p.Tarefa.Exception!.GetBaseException();
            var d = p.Tarefa.Result;
            var cron = Stopwatch.StartNew();
            while (p.Etapa < 4)
            {
                // The post-increment means a stage counts as done even if it throws. The catch
                // discards the whole load anyway.
                switch (p.Etapa++)
                {
                    case 0:
                        c.Malha = Manequim.Malha(d.Malha, "FMKitSwitcher bola " + b.Nome);
                        c.Malha.hideFlags = HideFlags.DontUnloadUnusedAsset;
                        // Normals are recomputed only when the .obj had none, as found by
                        // LerDados. Tangents are always recomputed because the normal map needs
                        // them.
                        if (!d.TemNormais) c.Malha.RecalculateNormals();
                        c.Malha.RecalculateTangents();
                        c.Crus = d.Malha.Pos;
                        c.Caixa = c.Malha.bounds;
                        break;
                    case 1:
                        // The colour map is mandatory and a null fails the load. Normal and AO
                        // quietly stay null when they cannot be decoded.
                        c.Cor = Textura(d.Cor, b.Cor, false, true) ?? throw new Exception("textura de cor ilegivel");
                        break;
                    case 2:
                        if (b.Normal is not null) c.Normal = Textura(d.Normal, b.Normal, true, false);
                        break;
                    case 3:
                        if (b.Ao is not null) c.Ao = Textura(d.Ao, b.Ao, true, false);
                        break;
                }
                if (cron.ElapsedMilliseconds >= orcamento) break;
            }
            if (p.Etapa < 4) return false;
        }
        catch (Exception e)
        {
            Plugin.Escrever("bola '" + b.Nome + "': ERRO ao carregar: " + e.Message);
            falhou = b;
            Abandonar();
            entrar = true; // a carga terminou, mal: o Aplicar devolve a bola do jogo
            return false;
        }
        pedido = null;
        // The scene is restored before the old ball is destroyed, because scene balls still point
        // at the old fitted copies and textures.
        if (atual is not null)
        {
            var velha = atual;
            atual = null;
            Restaurar(false);
            Destruir(velha);
        }
        atual = c;
        entrar = true;
        Versao++;
        var normal = c.Normal != null ? $"{c.Normal.width}x{c.Normal.height}" : "nao";
        Plugin.Escrever($"bola '{b.Nome}' carregada em {p.Cron!.ElapsedMilliseconds} ms: {c.Malha.vertexCount} vertices, tamanho {c.Caixa.size.x:0.###}, cor {c.Cor.width}x{c.Cor.height}, normal {normal}, ao {(c.Ao != null ? "sim" : "nao")}");
        return true;
    }

    /// <summary>
    /// Only the Unity objects built so far are freed. The worker task keeps running, and its result
    /// is ignored once pedido no longer points to it.
    /// </summary>
    private static void Abandonar()
    {
        if (pedido is null) return;
        Destruir(pedido.C);
        pedido = null;
    }

    // roda fora do quadro: le a malha e decodifica as imagens
    private static Dados LerDados(Bola b)
    {
        var z = b.Zip ? ZipFile.OpenRead(b.Pasta) : null;
        (Png.Imagem?, byte[]?) Img(string? item, bool opaca)
        {
            if (item is null) return default;
            var bytes = Bytes(z, item);
            return (Png.Ler(bytes, opaca, true), bytes);
        }
        try
        {
            var d = new Dados();
            // The .obj parts are merged into one mesh. A file with no vertices gives null, which
            // becomes the "no faces" error.
            using (var r = new StreamReader(new MemoryStream(Bytes(z, b.Obj))))
                d.Malha = Juntar(Manequim.Analisar(r).Values)!;
            if (d.Malha is null) throw new Exception("o .obj nao tem faces");
            // An .obj counts as having normals as soon as one normal is longer than 0.01 (squared
            // length 0.0001). All-zero normals mean none were given.
            foreach (var n in d.Malha.Nor)
            {
                if (n.x * n.x + n.y * n.y + n.z * n.z > 0.0001f) { d.TemNormais = true; break; }
            }
            d.Cor = Img(b.Cor, true);
            d.Normal = Img(b.Normal, false);
            d.Ao = Img(b.Ao, false);
            return d;
        }
        finally
        {
            z?.Dispose();
        }
    }

    /// <summary>
    /// Previa must be non-null. Callers have to check it before calling.
    /// </summary>
    internal static Task<byte[]> LerPrevia(Bola b) => Task.Run(() =>
    {
        using var z = b.Zip ? ZipFile.OpenRead(b.Pasta) : null;
        return Bytes(z, b.Previa!);
    });

    /// <summary>
    /// Same parsing as LerDados but with the colour map only. Errors surface through the returned
    /// task.
    /// </summary>
    internal static Task<DadosMini> LerMiniatura(Bola b) => Task.Run(() =>
    {
        using var z = b.Zip ? ZipFile.OpenRead(b.Pasta) : null;
        var d = new DadosMini();
        using (var r = new StreamReader(new MemoryStream(Bytes(z, b.Obj))))
            d.Malha = Juntar(Manequim.Analisar(r).Values)!;
        if (d.Malha is null) throw new Exception("o .obj nao tem faces");
        foreach (var n in d.Malha.Nor)
        {
            if (n.x * n.x + n.y * n.y + n.z * n.z > 0.0001f) { d.TemNormais = true; break; }
        }
        var cor = Bytes(z, b.Cor);
        d.Cor = (Png.Ler(cor, true, true), cor);
        return d;
    });

    /// <summary>
    /// Must run on the main thread. The caller owns the returned mesh and texture, and the mesh is
    /// destroyed when the texture cannot be built.
    /// </summary>
    internal static (Mesh?, Texture2D?) CriarMiniatura(DadosMini d, Bola b)
    {
        var malha = Manequim.Malha(d.Malha, "FMKitSwitcher mini " + b.Nome);
        if (!d.TemNormais) malha.RecalculateNormals();
        var tex = Textura(d.Cor, b.Cor, false, true);
        if (tex == null)
        {
            Object.Destroy(malha);
            return (null, null);
        }
        tex.name = "FMKitSwitcher mini " + b.Nome;
        return (malha, tex);
    }

    // junta as partes do .obj numa malha so
    private static Manequim.Bruta? Juntar(ICollection<Manequim.Bruta> partes)
    {
        int total = partes.Sum(p => p.Pos.Length);
        if (total == 0) return null;
        var r = new Manequim.Bruta { Pos = new Vector3[total], Nor = new Vector3[total], Uv = new Vector2[total] };
        int i = 0;
        foreach (var p in partes)
        {
            p.Pos.CopyTo(r.Pos, i);
            p.Nor.CopyTo(r.Nor, i);
            p.Uv.CopyTo(r.Uv, i);
            i += p.Pos.Length;
        }
        return r;
    }

    /// <summary>
    /// Tries our decoded image first and falls back to Unity's decoder using the raw bytes. Normal
    /// and AO are linear, and colour is not. DontUnloadUnusedAsset keeps Unity's unused-asset
    /// cleanup from freeing the texture, so only Destruir frees it.
    /// </summary>
    private static Texture2D? Textura((Png.Imagem?, byte[]?) dados, string caminho, bool linear, bool opaca)
    {
        Texture2D? t = dados.Item1 is not null ? Png.Textura(dados.Item1, "", linear, false) : null;
        if (t == null) t = TexturaUnity(dados.Item2, linear, opaca);
        if (t == null) return null;
        t.name = "FMKitSwitcher bola " + Path.GetFileNameWithoutExtension(caminho);
        t.wrapMode = TextureWrapMode.Repeat;
        t.filterMode = FilterMode.Trilinear;
        t.anisoLevel = 8;
        t.hideFlags = HideFlags.DontUnloadUnusedAsset;
        return t;
    }

    // o decodificador do Unity, quando o nosso nao le a imagem
    private static Texture2D? TexturaUnity(byte[]? dados, bool linear, bool opaca)
    {
        if (dados is null) return null;
        var tmp = new Texture2D(2, 2, TextureFormat.RGBA32, false);
        try
        {
            if (!ImageConversion.LoadImage(tmp, dados)) return null;
            Color32[] px = tmp.GetPixels32();
            if (opaca)
            {
                // For the colour map every alpha is forced to 255, so transparent areas in the
                // source do not show through the ball.
                for (int i = 0; i < px.Length; i++) px[i].a = 255;
            }
            var t = new Texture2D(tmp.width, tmp.height, TextureFormat.RGBA32, true, linear);
            t.SetPixels32(px);
            // Builds the mipmaps and drops the CPU-side copy, so the texture can no longer be
            // read.
            t.Apply(true, true);
            return t;
        }
        finally
        {
            Object.Destroy(tmp);
        }
    }

    /// <summary>
    /// AO of full white means no occlusion, so a ball without an AO map is shaded as if fully lit.
    /// </summary>
    private static Texture2D Branca()
    {
        if (branca != null) return branca;
        branca = new Texture2D(4, 4, TextureFormat.RGBA32, false, true) { name = "FMKitSwitcher bola ao branca", hideFlags = HideFlags.DontUnloadUnusedAsset };
        var px = new Color32[16];
        for (int i = 0; i < px.Length; i++) px[i] = new Color32(255, 255, 255, 255);
        branca.SetPixels32(px);
        branca.Apply(false, true);
        return branca;
    }

    /// <summary>
    /// Also clears the fields, so Pronta and Carregar's check for an already loaded ball fail for a
    /// destroyed Carregada.
    /// </summary>
    private static void Destruir(Carregada? c)
    {
        if (c is null) return;
        if (c.Malha != null) Object.Destroy(c.Malha);
        foreach (var m in c.Copias.Values)
        {
            if (m != null) Object.Destroy(m);
        }
        c.Copias.Clear();
        if (c.Cor != null) Object.Destroy(c.Cor);
        if (c.Normal != null) Object.Destroy(c.Normal);
        if (c.Ao != null) Object.Destroy(c.Ao);
        c.Malha = null!;
        c.Cor = null!;
        c.Normal = null;
        c.Ao = null;
    }

    /// <summary>
    /// Locators are compared by native Pointer because two wrappers can refer to the same native
    /// object. A locator counts as round if its mesh is round or is already one of our fitted
    /// copies.
    /// </summary>
    private static Alvo AlvoDe(BallLocator l)
    {
        alvos.RemoveAll(a => a.L == null);
        var alvo = alvos.FirstOrDefault(x => x.L.Pointer == l.Pointer);
        if (alvo is null)
        {
            var malha = l.GetComponent<MeshFilter>()?.sharedMesh;
            alvo = new Alvo { L = l, Esfera = Redonda(malha) || Nossa(atual, malha) };
            alvos.Add(alvo);
            Plugin.Escrever($"bola do jogo encontrada: '{l.gameObject.name}' ({(alvo.Esfera ? "bola" : "nao e bola redonda: fica como esta")})");
        }
        return alvo;
    }

    // copia da nossa malha no tamanho e no centro da bola do jogo
    private static Mesh Encaixar(Carregada c, Bounds alvo)
    {
        var chave = $"{alvo.size.x:0.####}|{alvo.center.x:0.####}|{alvo.center.y:0.####}|{alvo.center.z:0.####}";
        if (c.Copias.TryGetValue(chave, out var pronta) && pronta != null) return pronta;
        float nosso = Mathf.Max(Mathf.Max(c.Caixa.size.x, c.Caixa.size.y), c.Caixa.size.z);
        float deles = Mathf.Max(Mathf.Max(alvo.size.x, alvo.size.y), alvo.size.z);
        float escala = nosso > 1e-06f && deles > 1e-06f ? deles / nosso : 1f;
        var v = new Vector3[c.Crus.Length];
        for (int i = 0; i < v.Length; i++) v[i] = (c.Crus[i] - c.Caixa.center) * escala + alvo.center;
        var m = Object.Instantiate(c.Malha);
        m.name = c.Malha.name;
        m.hideFlags = HideFlags.DontUnloadUnusedAsset;
        m.vertices = v;
        m.RecalculateBounds();
        c.Copias[chave] = m;
        Plugin.Escrever($"bola: escala {escala:0.####} para o tamanho da original ({deles:0.###})");
        return m;
    }

    /// <summary>
    /// Only the fitted copies count. The unscaled Malha does not.
    /// </summary>
    private static bool Nossa(Carregada? c, Mesh? m) => m != null && c is not null && c.Copias.Values.Any(x => x == m);

    /// <summary>
    /// A mesh is round when its smallest half-extent is more than 0.8 of its largest. Extents of
    /// 0.11, 0.11 and 0.10 give 0.91, round. Extents of 0.3, 0.05 and 0.3 give 0.17, not round.
    /// </summary>
    private static bool Redonda(Mesh? m)
    {
        if (m == null) return false;
        var e = m.bounds.extents;
        float menor = Mathf.Min(Mathf.Min(e.x, e.y), e.z);
        float maior = Mathf.Max(Mathf.Max(e.x, e.y), e.z);
        return maior > 1e-06f && menor / maior > 0.8f;
    }

    /// <summary>
    /// Captures the originals the first time only. It then puts the fitted mesh in place and forces
    /// the renderer onto the locator's m_material, and sets our textures through the locator with
    /// the hooks muted.
    /// </summary>
    private static bool Trocar(Alvo a, Carregada c)
    {
        if (!a.Esfera) return false;
        var go = a.L.gameObject;
        var mf = go.GetComponent<MeshFilter>();
        var mr = go.GetComponent<MeshRenderer>();
        if (mf == null || mr == null)
        {
            Plugin.Escrever("bola: a bola do jogo nao tem MeshFilter/MeshRenderer");
            return false;
        }
        if (!a.Nossa)
        {
            a.MalhaOriginal = mf.sharedMesh;
            a.MatOriginal = mr.sharedMaterial;
            if (a.MalhaOriginal == null) return false;
            a.Nossa = true;
        }
        if (a.MalhaOriginal == null) return false;
        mf.sharedMesh = Encaixar(c, a.MalhaOriginal.bounds);
        var m = a.L.m_material;
        if (m != null && mr.sharedMaterial != m) mr.sharedMaterial = m;
        aplicando = true;
        try
        {
            a.L.SetTexture(c.Cor);
            // The base map is also written straight to the material whenever the locator's call
            // did not leave our colour map there.
            if (m != null && m.GetTexture(BallLocator.BaseMapProperty) != c.Cor) m.SetTexture(BallLocator.BaseMapProperty, c.Cor);
            if (c.Normal != null) a.L.SetNormalTexture(c.Normal);
            a.L.SetAOTexture(c.Ao != null ? c.Ao : Branca());
        }
        finally
        {
            aplicando = false;
        }
        return true;
    }

    // devolve a malha, o material e as texturas do jogo
    private static void Devolver(Alvo a)
    {
        if (!a.Nossa || a.L == null)
        {
            a.Nossa = false;
            return;
        }
        var go = a.L.gameObject;
        var mf = go.GetComponent<MeshFilter>();
        var mr = go.GetComponent<MeshRenderer>();
        if (mf != null && a.MalhaOriginal != null) mf.sharedMesh = a.MalhaOriginal;
        if (mr != null && a.MatOriginal != null) mr.sharedMaterial = a.MatOriginal;
        aplicando = true;
        try
        {
            if (a.TexJogo != null) a.L.SetTexture(a.TexJogo);
            if (a.NormalJogo != null) a.L.SetNormalTexture(a.NormalJogo);
            if (a.AoJogo != null) a.L.SetAOTexture(a.AoJogo);
        }
        finally
        {
            aplicando = false;
        }
        a.Nossa = false;
    }

    /// <summary>
    /// Each ball is restored in its own try, so one failure does not leave the others swapped.
    /// </summary>
    private static void Restaurar(bool log)
    {
        foreach (var a in alvos)
        {
            try { Devolver(a); }
            catch (Exception e) { Plugin.Escrever("bola: ERRO ao devolver a original: " + e.Message); }
        }
        if (log) Plugin.Escrever("bola: de volta a bola da competicao");
    }

    /// <summary>
    /// Brings the scene in line with the current choice. No ball means restore and free everything.
    /// A ball still loading leaves the scene as it is, and entrar calls this again when the load
    /// finishes. A failed load, which leaves no pending request, restores the game's ball and frees
    /// the ball loaded before, so Vigiar does not put it back.
    /// </summary>
    internal static void Aplicar()
    {
        try
        {
            if (alvos.Count == 0) Buscar();
            var b = Escolhida();
            if (b is null)
            {
                Abandonar();
                Restaurar(alvos.Any(a => a.Nossa));
                if (atual is not null) { Destruir(atual); atual = null; }
                Versao++;
                return;
            }
            var c = Carregar(b, false);
            if (c is null)
            {
                if (pedido is null) { Restaurar(alvos.Any(a => a.Nossa)); if (atual is not null) { Destruir(atual); atual = null; } }
                Versao++;
                return;
            }
            foreach (var a in alvos)
            {
                if (a.L != null) Trocar(a, c);
            }
            Versao++;
        }
        catch (Exception e) { Plugin.Escrever($"bola: ERRO ao aplicar: {e}"); }
    }

    /// <summary>
    /// Registers every BallLocator in the scene through AlvoDe, which logs each one the first time
    /// it is seen.
    /// </summary>
    private static void Buscar()
    {
        try
        {
            foreach (var o in Object.FindObjectsOfType(Il2CppType.Of<BallLocator>()))
            {
                var l = o.TryCast<BallLocator>();
                if (l != null) AlvoDe(l);
            }
        }
        catch (Exception e) { Plugin.Escrever("bola: busca falhou: " + e.Message); }
    }

    /// <summary>Chamado a cada quadro: termina a carga e repoe a nossa bola onde o jogo a trocou.</summary>
    internal static void Vigiar()
    {
        if (pedido is not null) Andar(OrcamentoCarga);
        if (entrar)
        {
            entrar = false;
            Aplicar();
        }
        if (Time.unscaledTime < proxVigia) return;
        proxVigia = Time.unscaledTime + 0.5f;
        if (Escolhida() is null) return;
        alvos.RemoveAll(a => a.L == null);
        if (alvos.Count == 0)
        {
            if (Partida.Ativa && Time.unscaledTime >= proxBusca)
            {
                proxBusca = Time.unscaledTime + 2f;
                Buscar();
            }
            if (alvos.Count == 0) return;
        }
        // No loaded ball yet while one is chosen, so Aplicar starts or continues the load.
        if (atual is null)
        {
            Aplicar();
            return;
        }
        foreach (var a in alvos)
        {
            if (!a.Esfera) continue;
            try
            {
                var mf = a.L.GetComponent<MeshFilter>();
                var mr = a.L.GetComponent<MeshRenderer>();
                var m = a.L.m_material;
                var tex = m != null ? m.GetTexture(BallLocator.BaseMapProperty) : null;
                // A ball is skipped when it already shows our fitted mesh, its material's base map
                // is our colour map and its renderer uses that material.
                if (mf == null || Nossa(atual, mf.sharedMesh) && (m == null || tex == atual.Cor && (mr == null || mr.sharedMaterial == m))) continue;
                // The game put a different mesh on a ball we had swapped. That mesh becomes the
                // new original, so a later restore returns the game's latest ball.
                if (!Nossa(atual, mf.sharedMesh) && mf.sharedMesh != null && a.Nossa)
                {
                    a.MalhaOriginal = mf.sharedMesh;
                    if (mr != null) a.MatOriginal = mr.sharedMaterial;
                    Plugin.Escrever("bola: outra troca na bola ('" + mf.sharedMesh.name + "'), aplicando a nossa de novo");
                }
                Trocar(a, atual);
            }
            catch (Exception e) { Plugin.Escrever("bola: vigia: " + e.Message); }
        }
    }

    /// <summary>
    /// Cancels any pending load and resets the preview-mesh search. The scene balls are restored
    /// before the loaded assets are destroyed, and alvos is cleared so the next match finds its
    /// balls again.
    /// </summary>
    internal static void Liberar(string motivo)
    {
        Abandonar();
        entrar = false;
        avisouMalha = false;
        proxMalha = 0f;
        if (atual is null && alvos.Count == 0) return;
        try { Restaurar(false); }
        catch { }
        alvos.Clear();
        if (atual is not null)
        {
            Destruir(atual);
            atual = null;
            Plugin.Escrever("bola: texturas e malha liberadas (" + motivo + ")");
        }
        Versao++;
    }

    /// <summary>Malha e textura para a previa da janela.</summary>
    internal static (Mesh?, Texture?) Previa()
    {
        var b = Escolhida();
        if (b is not null)
        {
            var c = Carregar(b, false);
            if (c is not null) return (c.Malha, c.Cor);
            if (pedido is not null)
            {
                if (atual is not null) return (atual.Malha, atual.Cor);
                return (null, null);
            }
        }
        return PreviaDoJogo();
    }

    /// <summary>
    /// Returns the albedo that the last BallManager finished loading. A read failure is logged only
    /// once.
    /// </summary>
    private static Texture? TexDaCompeticao()
    {
        try
        {
            var g = gerente;
            if (g is null) return null;
            var h = g.m_albedoResourceHandle;
            if (h is null || !h.IsCompleted) return null;
            var t = h.Result;
            return t != null ? t : null;
        }
        catch (Exception e)
        {
            if (!avisouGerente)
            {
                avisouGerente = true;
                Plugin.Escrever("bola: textura da competicao no BallManager ilegivel (" + e.Message + "); fica a das bolas da cena");
            }
            return null;
        }
    }

    /// <summary>
    /// Uses each scene ball's original mesh and the game's texture, never ours. The first round
    /// ball with a game mesh is returned, preferring the competition's albedo. Failing that, any
    /// texture found is paired with the largest ball mesh the game has loaded.
    /// </summary>
    internal static (Mesh?, Texture?) PreviaDoJogo()
    {
        alvos.RemoveAll(x => x.L == null);
        if (alvos.Count == 0 && Time.unscaledTime >= proxBusca)
        {
            proxBusca = Time.unscaledTime + 2f;
            Buscar();
        }
        var daCompeticao = TexDaCompeticao();
        Texture? qualquer = null;
        foreach (var a in alvos)
        {
            var malha = a.Nossa ? a.MalhaOriginal : a.L.GetComponent<MeshFilter>()?.sharedMesh;
            Texture? tex = a.Nossa ? a.TexJogo : a.L.m_material != null ? a.L.m_material.GetTexture(BallLocator.BaseMapProperty) : null;
            if (tex == null || atual is not null && tex == atual.Cor) tex = a.TexJogo;
            if (a.Esfera && malha != null && !Nossa(atual, malha))
            {
                malhaJogo = malha;
                tex = daCompeticao ?? tex;
                if (tex != null) return (malha, tex);
            }
            if (tex != null && qualquer is null) qualquer = tex;
        }
        qualquer = daCompeticao ?? qualquer;
        if (qualquer == null) return (null, null);
        var m = MalhaDoJogo();
        if (m == null) return (null, null);
        return (m, qualquer);
    }

    /// <summary>
    /// True only when the game's ball is in use, no game ball mesh has been found yet, but the
    /// competition's texture is available.
    /// </summary>
    internal static bool SoIcone => Escolhida() is null && malhaJogo == null && TexDaCompeticao() != null;

    // a maior malha redonda de bola que o jogo tem carregada
    private static Mesh? MalhaDoJogo()
    {
        if (malhaJogo != null) return malhaJogo;
        if (Time.unscaledTime < proxMalha) return null;
        proxMalha = Time.unscaledTime + 5f;
        try
        {
            Mesh? melhor = null;
            int melhorN = -1;
            foreach (var o in Resources.FindObjectsOfTypeAll(Il2CppType.Of<Mesh>()))
            {
                var m = o.TryCast<Mesh>();
                if (m == null || Nossa(atual, m)) continue;
                if (atual is not null && m == atual.Malha) continue;
                var nome = m.name ?? "";
                // Candidates must have "ball" in the name but not "bag" or our prefix, be round,
                // and have at least 100 vertices. The one with the most vertices wins.
                if (nome.StartsWith("FMKitSwitcher") || nome.IndexOf("ball", StringComparison.OrdinalIgnoreCase) < 0
                    || nome.IndexOf("bag", StringComparison.OrdinalIgnoreCase) >= 0 || !Redonda(m) || m.vertexCount < 100) continue;
                int n = m.vertexCount;
                if (n > melhorN)
                {
                    melhor = m;
                    melhorN = n;
                }
            }
            if (melhor != null)
            {
                malhaJogo = melhor;
                Plugin.Escrever($"bola: previa da bola da competicao com a malha '{melhor.name}' ({melhor.vertexCount} vertices, tamanho {melhor.bounds.size.x:0.###})");
            }
            else if (!avisouMalha)
            {
                avisouMalha = true;
                Plugin.Escrever("bola: nenhuma malha de bola do jogo carregada ainda (a previa da bola da competicao aparece quando houver)");
            }
        }
        catch (Exception e)
        {
            Plugin.Escrever("bola: busca da malha do jogo falhou: " + e.Message);
            proxMalha = Time.unscaledTime + 30f;
        }
        return malhaJogo;
    }

    internal static string NomeAtual => Escolhida()?.Nome ?? Textos.BolaCompeticao;

    /// <summary>A bola esta carregada (malha e textura de cor prontas).</summary>
    internal static bool Pronta(Bola? b) => b is not null && atual is not null && atual.B.Pasta == b.Pasta && atual.Malha != null && atual.Cor != null;

    /// <summary>
    /// Each patch is applied on its own, so a missing or failing method only disables that hook.
    /// Priority.Last runs our prefix after the other prefixes, so the texture we substitute is the
    /// one the original method receives.
    /// </summary>
    internal static void Patches(Harmony h)
    {
        void Um(Type tipo, string metodo, string gancho, bool depois)
        {
            try
            {
                var orig = AccessTools.Method(tipo, metodo);
                if (orig is null) { Plugin.Escrever($"bolas: {tipo.Name}.{metodo} nao existe"); return; }
                var g = new HarmonyMethod(typeof(Bolas), gancho) { priority = Priority.Last };
                if (depois) h.Patch(orig, postfix: g);
                else h.Patch(orig, prefix: g);
            }
            catch (Exception e) { Plugin.Registro.LogWarning($"[FMKitSwitcher] bolas: {tipo.Name}.{metodo} nao vigiado ({e.Message})"); }
        }
        Um(typeof(BallManager), nameof(BallManager.LoadBallAssets), nameof(CompeticaoCarregada), true);
        Um(typeof(BallLocator), nameof(BallLocator.SetTexture), nameof(CorDoJogo), false);
        Um(typeof(BallLocator), nameof(BallLocator.SetNormalTexture), nameof(NormalDoJogo), false);
        Um(typeof(BallLocator), nameof(BallLocator.SetAOTexture), nameof(AoDoJogo), false);
    }

    // o jogo carregou a bola da competicao: a escolha da janela vale so para uma competicao
    private static void CompeticaoCarregada(BallManager __instance, int competitionId, bool isWinterBall)
    {
        gerente = __instance;
        try
        {
            if (Competicao != competitionId || Inverno != isWinterBall)
            {
                Plugin.Escrever($"bola: competicao {competitionId} (inverno: {isWinterBall})");
                Versao++;
                Arbitros.Versao++;
            }
            if (Competicao != competitionId) EsquecerSessao();
            Competicao = competitionId;
            Inverno = isWinterBall;
            Ler();
            Arbitros.LerMapa();
            var b = Escolhida();
            if (b is not null) Carregar(b, false);
            else if (atual is not null || (pedido is not null))
            {
                Abandonar();
                Restaurar(false);
                if (atual is not null) { Destruir(atual); atual = null; }
            }
        }
        catch (Exception e) { Plugin.Escrever($"bola: ERRO na competicao: {e.Message}"); }
    }

    // o jogo aplica a textura dele: guardamos a dele e pomos a nossa no lugar, com a nossa malha
    private static void CorDoJogo(BallLocator __instance, ref Texture2D texture)
    {
        if (aplicando) return;
        try
        {
            var a = AlvoDe(__instance);
            a.TexJogo = texture;
            var b = Escolhida();
            if (b is null || !a.Esfera) return;
            var c = Carregar(b, true);
            if (c is null) return;
            texture = c.Cor;
            var go = __instance.gameObject;
            var mf = go.GetComponent<MeshFilter>();
            var mr = go.GetComponent<MeshRenderer>();
            if (mf != null && mr != null)
            {
                if (!a.Nossa && mf.sharedMesh != null) { a.MalhaOriginal = mf.sharedMesh; a.MatOriginal = mr.sharedMaterial; a.Nossa = true; }
                if (a.MalhaOriginal != null) mf.sharedMesh = Encaixar(c, a.MalhaOriginal.bounds);
                var m = __instance.m_material;
                if (m != null && mr.sharedMaterial != m) mr.sharedMaterial = m;
            }
            Versao++;
        }
        catch (Exception e) { Plugin.Escrever($"bola: ERRO na textura do jogo: {e.Message}"); }
    }

    /// <summary>
    /// Keeps the game's normal map when our ball has none. The game's normal map is still recorded
    /// for Devolver.
    /// </summary>
    private static void NormalDoJogo(BallLocator __instance, ref Texture2D texture)
    {
        if (aplicando) return; // nossas, de dentro da Trocar
        try
        {
            var a = AlvoDe(__instance);
            a.NormalJogo = texture;
            var b = Escolhida();
            if (b is null || !a.Esfera) return;
            var c = Carregar(b, true);
            if (c is not null && c.Normal != null) texture = c.Normal;
        }
        catch (Exception e) { Plugin.Escrever($"bola: ERRO no normal do jogo: {e.Message}"); }
    }

    /// <summary>
    /// With no AO map, the white texture replaces the game's occlusion map so it does not darken
    /// our ball.
    /// </summary>
    private static void AoDoJogo(BallLocator __instance, ref Texture2D texture)
    {
        if (aplicando) return;
        try
        {
            var a = AlvoDe(__instance);
            a.AoJogo = texture;
            var b = Escolhida();
            if (b is null || !a.Esfera) return;
            var c = Carregar(b, true);
            if (c is not null) texture = c.Ao != null ? c.Ao : Branca();
        }
        catch (Exception e) { Plugin.Escrever($"bola: ERRO na oclusao do jogo: {e.Message}"); }
    }
}
