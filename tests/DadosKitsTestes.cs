using Xunit;

namespace Testes;

/// <summary>The game's own kits of both clubs, read through the game's data bindings (DadosKits).</summary>
public class DadosKitsTestes
{
    [Fact]
    public void KitsDoJogoDosDoisClubesPelasLigacoes()
    {
        // No kit files at all: the window offers each club the game's kits, and the plug-in draws
        // them from the bound shirt styles (club 3's home style is 3, club 4's third style 2).
        var pasta = Apoio.PastaCom(Apoio.PastaNova());

        var saida = Apoio.Rodar(pasta, "partida 3:Gamma 4:Delta", "quadros 40", "clicar Kit Switcher", "quadros 5", "tela");

        Assert.Contains("dados: lendo os kits dos dois times da partida", saida);
        // One kit list a club, each of the game's three kits.
        var janela = saida[saida.IndexOf("fmkitswitcher-janela")..];
        Assert.Equal(2, janela.Split("\"3 kits\"").Length - 1);
        Assert.Contains("clube=3 home camisa=3 ", saida);
        Assert.Contains("clube=4 third camisa=2 ", saida);
    }
}
