/*
 * Picks and loads a custom 3D body model for each kit slot. Corpo.Arquivo chooses a model path,
 * either a file from the body folder or one marked as embedded. Leitura then reads and parses that
 * file on a background task, and Avancar turns the parsed data into Unity meshes and textures on
 * the calling thread, a few parts per call.
 */
namespace FMKitSwitcher;

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Threading.Tasks;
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
        if (Feminino && vaga >= 0 && vaga < Vagas && arquivosFem[vaga] is { })
        {
            // Fallback chain: each goalkeeper slot steps down by two to the matching outfield
            // slot, and every other slot steps to Casa. For example, GoleiroFora tries 3, then 1
            // (Fora), then 0 (Casa).
            for (var i = vaga; ; i = i is GoleiroCasa or GoleiroFora ? i - GoleiroCasa : Casa)
            {
                var caminho = Path.Combine(Pasta, arquivosFem[i]);
                if (File.Exists(caminho)) return caminho;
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
