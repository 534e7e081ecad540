using System.IO;
using System.Linq;
using Xunit;

namespace Testes;

/// <summary>F9 in a match, from the start command.</summary>
public class DiagnosticoTestes
{
    [Fact]
    public void F9EscreveAPartidaOsDadosEOsEstilos()
    {
        var pasta = Apoio.PastaNova();
        Apoio.Rodar(pasta, "partida 301:Alfa 302:Beta tamanho=32", "tecla F9");

        var kits = Path.Combine(pasta, "kits");
        var texto = File.ReadAllText(Assert.Single(Directory.GetFiles(Path.Combine(kits, "diagnostics"), "match_*.txt")));
        Assert.Contains("== clube 301", texto);
        Assert.Contains("== clube 302", texto);
        Assert.Contains("vaga 0 [Character Kits Array] clube 301 linha", texto);
        Assert.True(File.Exists(Path.Combine(kits, "kit_data.txt")));
        // every shirt style, painted by the game's generic writer as a mask with a green detail
        var estilos = Directory.GetFiles(Path.Combine(kits, "style_dump"), "style_*.png").Select(Path.GetFileName).OrderBy(n => n).ToArray();
        Assert.Equal(58, estilos.Length);
        Assert.Equal(("style_01.png", "style_58.png"), (estilos[0], estilos[^1]));
        Assert.Contains(Figuras.Ler(Path.Combine(kits, "style_dump", "style_02.png")).Px, c => c.r == 0 && c.g == 255 && c.b == 0);
    }
}
