/*
 * Checks that one run over a folder with the older subfolders moves them to the new layout.
 * uniformes becomes kits and its selecao.txt becomes selection.txt. arbitros/escolha.txt becomes
 * referees/map.txt, and bolas is replaced by balls with a HOW-TO-ADD.txt.
 */
using System.IO;
using Xunit;

namespace Testes;

public class CargaTestes
{
    [Fact]
    public void LoadMigraNomesAntigosECriaKits()
    {
        var pasta = Apoio.PastaNova();
        Directory.CreateDirectory(Path.Combine(pasta, "uniformes"));
        File.WriteAllText(Path.Combine(pasta, "uniformes", "selecao.txt"), "x");
        Directory.CreateDirectory(Path.Combine(pasta, "arbitros"));
        File.WriteAllText(Path.Combine(pasta, "arbitros", "escolha.txt"), "11=padrao|\n");
        Directory.CreateDirectory(Path.Combine(pasta, "bolas"));

        var saida = Apoio.Rodar(pasta);

        Assert.Contains("[FMKitSwitcher] carregado em", saida);
        Assert.False(Directory.Exists(Path.Combine(pasta, "uniformes")));
        Assert.Equal("x", File.ReadAllText(Path.Combine(pasta, "kits", "selection.txt")));
        // The map is rewritten, not only moved: padrao becomes default, and the 11=, the trailing
        // bar and the newline stay as they were.
        Assert.Equal("11=default|\n", File.ReadAllText(Path.Combine(pasta, "referees", "map.txt")));
        Assert.True(File.Exists(Path.Combine(pasta, "balls", "HOW-TO-ADD.txt")));
        Assert.False(Directory.Exists(Path.Combine(pasta, "bolas")));
    }
}
