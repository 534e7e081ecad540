/*
 * Tests the kit catalogue in two ways. Whole program runs through Apoio.Rodar have their log
 * searched for the catalogue's count lines. Direct tests in the "plugin" collection set
 * Plugin.Pasta, call Catalogo.Carregar and inspect Linha, Goleiros and the lookups. In the program
 * tests, a background task polls the log until the watcher is on and then changes files, so the
 * reload can be seen in the output.
 */
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using FMKitSwitcher;
using Xunit;

namespace Testes;

/// <summary>The kit catalogue as the program reaches it: config.txt, the game's graphics folder, the watcher.</summary>
public class CatalogoProgramaTestes
{
    /// <summary>
    /// Opens the log with sharing flags that let the running program keep writing or deleting it; a
    /// missing or locked file counts as not containing the text, so the caller just polls again.
    /// </summary>
    static bool NoLog(string pasta, string texto)
    {
        try
        {
            using var f = new FileStream(Path.Combine(pasta, "LogOutput.log"), FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            return new StreamReader(f).ReadToEnd().Contains(texto);
        }
        catch (IOException) { return false; }
    }

    [Fact]
    public async Task KitsDaPastaDoConfigEKitNovoComOJogoAberto()
    {
        var kits = Apoio.KitsFlamengo();
        // A pack: config.xml maps kits/Santos_Home to club 500's home texture, and the image lives
        // in Pack/kits below it.
        Apoio.Arquivo(kits, "Pack/config.xml", """<record from="kits/Santos_Home" to="graphics/pictures/team/500/kit_textures/home"/>""");
        var santos = Apoio.Arquivo(kits, "Pack/kits/Santos_Home.png");
        var pasta = Apoio.PastaCom("", "idioma=pt", kits);   // the folder is the first line that is neither blank nor idioma=
        var novo = Task.Run(() =>
        {
            // Polls up to 600 × 50 ms = 30 s for the watcher line, so the new file and the touched
            // image come after the first scan.
            for (int i = 0; i < 600 && !NoLog(pasta, "catalogo: vigiando"); i++) Thread.Sleep(50);
            Apoio.Arquivo(kits, "3D/Brazil/Flamengo (322)/322_away_3d.png");
            File.AppendAllText(santos, " ");                  // a pack's kit changes: its config.xml sits a folder above
        });

        var saida = Apoio.Rodar(pasta, "esperar 5");           // the change is read 2 s after the last event
        await novo;

        // Two kits before: the pack's Santos kit and the one KitsFlamengo holds. After the reload
        // the new Flamengo away file makes three, while touching the Santos image changes no
        // count.
        Assert.Contains($"catalogo: 2 kits 3D, 0 de goleiro ({kits})", saida);
        Assert.Contains("catalogo: 3 kits 3D, 0 de goleiro depois das mudancas", saida);
    }

    [Fact]
    public async Task PastaGraphicsDoJogoSoValeSemPastaNoConfig()
    {
        var jogo = Apoio.PastaNova();
        var kitsDoJogo = Path.Combine(jogo, "graphics", "Kits");
        Apoio.Arquivo(kitsDoJogo, "3D/England/Arsenal (1)/1_home_3d.png");
        var semPasta = Apoio.PastaCom("idioma=pt");
        var comPasta = Apoio.PastaCom(Apoio.KitsFlamengo());

        // Both runs go in parallel with separate plug-in folders; they differ only in whether
        // config.txt names a Kits folder.
        var saidas = await Task.WhenAll(
            Task.Run(() => Apoio.Rodar(semPasta, "jogo " + jogo, "esperar 2")),
            Task.Run(() => Apoio.Rodar(comPasta, "jogo " + jogo, "esperar 2")));

        // With no folder in config.txt, the game's graphics/Kits is scanned. With one, the game's
        // folder is only logged as registered and the catalogue is not reread.
        Assert.Contains("catalogo relido na pasta do jogo", saidas[0]);
        Assert.Contains($"catalogo: 1 kits 3D, 0 de goleiro ({kitsDoJogo})", saidas[0]);
        Assert.Contains("pasta graphics registrada pelo jogo", saidas[1]);
        Assert.DoesNotContain("catalogo relido", saidas[1]);
    }
}

/// <summary>
/// Shares the "plugin" collection with the other classes that set Plugin.Pasta and the static
/// catalogue, so xUnit runs them one after another.
/// </summary>
[Collection("plugin")]
public class CatalogoTestes
{
    [Fact]
    public void VarreduraJuntaTodasAsFontes()
    {
        var graphics = Path.Combine(Apoio.PastaNova(), "graphics");
        var k = Path.Combine(graphics, "Kits");
        // Writes a file under the Kits folder and returns its full path, for the asserts on
        // Caminho below.
        string a(string rel, string texto = "") => Apoio.Arquivo(k, rel, texto);
        var home = a("3D/Brazil/Flamengo (322)/322_home_3d.png");
        var mini = a("2D/Brazil/Flamengo (322)/322_home_2d.png");
        a("GK/Brazil/Flamengo (322)/322_gk_home_3d.png");
        a("3D/Brazil/Alt/322_third_3d.png");                 // inside an Alt folder: not a normal kit
        a("Alt/3D/Brazil/322_2.png");
        a("Alt/3D/flamengo.png");                            // misnamed alt: left out
        var plano = a("2D/England/Arsenal (1)/1_away_2d.png");
        a("Pack/kits/Santos_Home_3D.png");
        a("Pack/kits/Santos_GK.png");
        // The second record uses a backslash path with its attributes swapped and still yields an
        // away goalkeeper kit; the logo record adds no kit to either list.
        a("Pack/config.xml", """
            <record from="kits/Santos_Home_3D" to="graphics/pictures/team/500/kit_textures/home"/>
            <record to="pictures\team\500\kit_textures\gk_away.png" from="kits/Santos_GK"/>
            <record from="kits/Santos_GK" to="graphics/pictures/logos/team/500"/>
            """);
        var suite = a("KitsSuite/322_home_ks.png");
        a("KitsSuite/config.xml", """<record from="322_home_ks" to="pictures/team/322/kit_textures/home"/>""");
        // A loose texture under pictures/team/322 is listed with source graphics and the id
        // standing in as the club name.
        Apoio.Arquivo(graphics, "pictures/team/322/kit_textures/third.png");
        Apoio.Arquivo(graphics, "pictures/team/322/kit_textures/home.png"); // 322 already has a home kit
        // PastaCom writes a config.txt naming k; Plugin.Pasta points to the kits folder beside it.
        Plugin.Pasta = Path.Combine(Apoio.PastaCom(k), "kits");

        Catalogo.Carregar();

        // Formats a kit as id, club, type (alt kits add their label), then country or source
        // folder; the Alt kit's last field is empty.
        string L(Kit x) => $"{x.Id} {x.Clube} {x.Tipo}{(x.Tipo == "alt" ? x.AltRotulo : "")} {x.Pais}";
        Assert.Equal(new[]
        {
            "322 Flamengo home KitsSuite",                   // KitsSuite first (priority 0)
            "322 322 third graphics", "322 Flamengo home Brazil", "322 Flamengo altAlt 2 ",
            "500 Santos home kits",
        }, Catalogo.Linha.Select(L));
        // Goalkeeper kits go to their own list: the GK folder's Flamengo home kit and the pack's
        // Santos kit, made away by its gk_away target.
        Assert.Equal(new[] { "322 Flamengo home Brazil", "500 Santos away kits" }, Catalogo.Goleiros.Select(L));
        Assert.True(Catalogo.Goleiros.All(x => x.Goleiro) && !Catalogo.Linha.Any(x => x.Goleiro));
        Assert.Equal(suite, Catalogo.Linha[0].Caminho);
        // The 2D file of the same club and type becomes the 3D kit's thumbnail; Arsenal's 2D file,
        // with no 3D partner, comes back from Plano instead.
        Assert.Equal(mini, Catalogo.Linha.Single(x => x.Caminho == home).Miniatura);
        Assert.Equal(plano, Catalogo.Plano(1));
        Assert.Equal("Arsenal", Catalogo.NomeDoClube(1));
        // The id and the lower-case name both resolve through the folder name Arsenal (1).
        Assert.Equal(1, Catalogo.IdDoClube("arsenal"));
    }

    [Fact]
    public void PastaRelidaRefazAsMisturasDosSeusKits()
    {
        var k = Path.Combine(Apoio.PastaNova(), "Kits");
        var casa = Figuras.Solida(Path.Combine(k, "3D/Brazil/Santos (93001)/93001_home_3d.png"), Figuras.Vermelho, 16, 16);
        var fora = Figuras.Solida(Path.Combine(k, "3D/Brazil/Santos (93001)/93001_away_3d.png"), Figuras.Azul, 16, 16);
        Plugin.Pasta = Path.Combine(Apoio.PastaCom(k), "kits");
        Catalogo.Carregar();
        // Shirt from the home file, shorts from the away file: the texture Memoria builds for
        // 93001 is a mix of the two.
        var e = Selecao.De(93001);
        e.Camisa = Catalogo.Linha.Single(x => x.Caminho == casa);
        e.Calcao = Catalogo.Linha.Single(x => x.Caminho == fora);
        var jogo = Figuras.Textura("93001_home", Figuras.Verde);
        try
        {
            Assert.Equal(Figuras.Azul, Memoria.Para(93001, jogo, false).GetPixels32()[0]);   // bottom-left: the shorts
            // Repaints the away file yellow and marks it changed; sleeping 2.1 s passes the 2 s
            // quiet time, so AplicarMudancas rereads it and the mix shows the new shorts.
            Figuras.Solida(fora, Figuras.Amarelo, 16, 16);
            Catalogo.Marcar(fora);
            Thread.Sleep(2100);
            Catalogo.AplicarMudancas();

            Assert.Equal(Figuras.Amarelo, Memoria.Para(93001, jogo, false).GetPixels32()[0]);
        }
        finally { e.Camisa = e.Calcao = null; }
    }
}
