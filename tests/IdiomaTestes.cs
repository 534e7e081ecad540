/*
 * Checks how Textos picks the window's language. A program run with idioma=pt in config.txt shows
 * the Portuguese button text. The direct tests call Textos.Detectar and read the choice back
 * through Textos.T.
 */
using System.Globalization;
using System.IO;
using FMKitSwitcher;
using Xunit;

namespace Testes;

public class IdiomaProgramaTestes
{
    [Fact]
    public void ConfigComPastaEIdiomaPoeAJanelaEmPortugues()
    {
        var pasta = Apoio.PastaCom(Apoio.KitsFlamengo(), "idioma=pt");

        var saida = Apoio.Rodar(pasta, "partida 322:Flamengo 100:Santos", "quadros 35", "clicar fmkitswitcher-menu", "quadros 5", "tela");

        Assert.Contains("\"Confirmar uniformes\"", saida);
    }
}

[Collection("plugin")]
public class IdiomaTestes
{
    /// <summary>
    /// Each language's code is passed as its own text, so the returned string names the language
    /// chosen.
    /// </summary>
    static string Idioma() => Textos.T("en", "pt", "es", "fr", "de", "it");

    /// <summary>A plug-in folder, with config.txt holding the lines given (none: no file).</summary>
    static void Plugin(params string[] config) =>
        FMKitSwitcher.Plugin.Pasta = Path.Combine(config.Length > 0 ? Apoio.PastaCom(config) : Apoio.PastaNova(), "kits");

    [Fact]
    public void IdiomaDoConfigVenceATela()
    {
        // The idioma line with spaces and capitals still gives pt, which beats the English words
        // passed to Detectar.
        Plugin("/jogo/graphics/Kits", "idioma=xx", "  IDIOMA= PT ");
        Textos.Detectar("Team news: squad, stadium, manager");
        Assert.Equal("pt", Idioma());
    }

    [Fact]
    public void SemIdiomaNoConfigValemAsPalavrasDaTela()
    {
        Plugin("/jogo/graphics/Kits");
        Textos.Detectar("Entrenador: plantilla del equipo");
        Assert.Equal("es", Idioma());
        Textos.Detectar("Estadio Municipal"); // one word each for pt, es and it: the first row wins
        Assert.Equal("pt", Idioma());
    }

    [Fact]
    public void SemPalavrasValeOIdiomaDoSistema()
    {
        Plugin();
        var antes = CultureInfo.CurrentUICulture;
        try
        {
            // With no config and no known words, the UI culture decides; Japanese is not among the
            // six, so the result falls back to en.
            CultureInfo.CurrentUICulture = new CultureInfo("de-DE");
            Textos.Detectar("1 - 0");
            Assert.Equal("de", Idioma());
            CultureInfo.CurrentUICulture = new CultureInfo("ja-JP");
            Textos.Detectar(null);
            Assert.Equal("en", Idioma());
        }
        finally { CultureInfo.CurrentUICulture = antes; }
    }
}
