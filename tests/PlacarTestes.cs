using System.IO;
using System.Linq;
using Xunit;

namespace Testes;

/// <summary>
/// The match screens recoloured to the kit a club wears, through the game stand-in: a kit is
/// chosen in the window on Team News (home: Right, away: D, then Enter) and the match screen comes
/// up. Club 1's game home kit is #3360CC with #F5F5F5; club 2's away kit #F5F5F5 with #8CCC33.
/// </summary>
public class PlacarTestes
{
    /// <summary>A 1024 px kit texture in the user's kits folder: one colour, a vertical stripe down the front.</summary>
    internal static void Kit(string kits, string rel, (byte r, byte g, byte b) fundo, (byte r, byte g, byte b) faixa)
    {
        const int n = 1024;
        var px = new byte[n * n * 4];
        for (int i = 0; i < n * n; i++)
        {
            var c = i % n is >= 480 and < 544 ? faixa : fundo;
            px[4 * i] = c.r; px[4 * i + 1] = c.g; px[4 * i + 2] = c.b; px[4 * i + 3] = 255;
        }
        var p = Path.Combine(kits, rel);
        Directory.CreateDirectory(Path.GetDirectoryName(p));
        using var f = File.Create(p);
        new StbImageWriteSharp.ImageWriter().WritePng(px, n, n, StbImageWriteSharp.ColorComponents.RedGreenBlueAlpha, f);
    }

    /// <summary>A plug-in folder whose config.txt names a kits folder holding the given kits.</summary>
    static string Pasta(params (string rel, (byte, byte, byte) fundo, (byte, byte, byte) faixa)[] kits)
    {
        var pasta = Apoio.PastaNova();
        var raiz = Path.Combine(Apoio.PastaNova(), "Kits");
        foreach (var k in kits) Kit(raiz, k.rel, k.fundo, k.faixa);
        File.WriteAllText(Path.Combine(pasta, "config.txt"), raiz + "\n");
        return pasta;
    }

    const string KitCasa = "3D/England/Alpha (1)/1_home_3d.png";

    /// <summary>A match of clubs 1 and 2 where the window's keys pick kits on Team News, then 200 frames of the match screen.</summary>
    static string[] Partida(string extra, params string[] teclas) =>
        new[] { "partida 1:Alpha 2:Beta " + extra, "quadros 40", "clicar Kit Switcher", "quadros 5" }
            .Concat(teclas.SelectMany(t => new[] { "tecla " + t, "quadros 5" }))
            .Concat(new[] { "quadros 30", "tecla Enter", "quadros 200", "tela" }).ToArray();

    /// <summary>The last dump of the match screen's document in the output.</summary>
    static string UltimaTela(string saida) => saida[saida.LastIndexOf("UIDocument MatchScreen")..];

    [Fact]
    public void KitEscolhidoPintaABarraDoPlacarEOSetterDoKit()
    {
        var saida = Apoio.Rodar(Pasta((KitCasa, (200, 30, 30), (240, 240, 240))), Partida("", "Right"));

        var tela = UltimaTela(saida);
        Assert.Contains("ScoreBug/TeamBar bg=#3360CC -> visto #DC2121", tela);
        Assert.Contains("SIStyleSetter #HomeTeamKitColours bg=#DC2121FF", tela);
        // The away club chose nothing: its bar and setter keep the game's colours.
        Assert.Contains("ScoreBug/TeamBar bg=#F5F5F5 -> visto #F5F5F5", tela);
        Assert.Contains("SIStyleSetter #AwayTeamKitColours bg=#F5F5F5FF color=#8CCC33FF", tela);
    }

    [Fact]
    public void CamisasDaTaticaMostramOKitEscolhido()
    {
        var saida = Apoio.Rodar(Pasta((KitCasa, (200, 30, 30), (240, 240, 240))),
            Partida("", "Right").Concat(new[] { "tatica", "quadros 30", "tela" }).ToArray());

        var tatica = saida[saida.LastIndexOf("UIDocument Tactics")..];
        int fora = tatica.IndexOf("#AwayFormation");
        var casa = tatica[..fora];
        // The ten home outfield shirts show our shirt, numbered in the chosen kit's colour; the
        // goalkeeper (no goalkeeper kit chosen) and the away shirts keep the game's drawing.
        Assert.Equal(10, casa.Split("Image #FMKitSwitcherCamisa").Length - 1);
        Assert.Contains("Label #FMKitSwitcherTxt .unity-text-element .unity-label \"7\" color=#F5F5F5FF", casa);
        Assert.DoesNotContain("FMKitSwitcherCamisa", tatica[fora..]);
        Assert.Contains("SIText #ShirtNumber .unity-text-element \"7\" color=#000000FF", tatica[fora..]);
    }

    [Fact]
    public void LadoDoClubeQueEscolheu()
    {
        // Only the away club has a kit and chooses it; the screen has the header chips, no ScoreBug.
        var saida = Apoio.Rodar(Pasta(("3D/England/Beta (2)/2_away_3d.png", (200, 30, 30), (240, 240, 240))), Partida("placar=cabecalho", "D"));

        var tela = UltimaTela(saida);
        Assert.Contains("AwayTeamColours/ShirtChip bg=#F5F5F5 -> visto #DC2121", tela);
        Assert.Contains("SIStyleSetter #AwayTeamKitColours bg=#DC2121FF", tela);
        Assert.Contains("HomeTeamColours/ShirtChip bg=#3360CC -> visto #3360CC", tela);
        Assert.Contains("SIStyleSetter #HomeTeamKitColours bg=#3360CCFF", tela);
    }

    [Fact]
    public void CorProximaDoJogoFicaADoJogoETextoLegivel()
    {
        var saida = Apoio.Rodar(Pasta(
            (KitCasa, (250, 215, 40), (240, 240, 240)),
            ("3D/England/Beta (2)/2_away_3d.png", (236, 236, 230), (140, 200, 60))), Partida("", "Right", "D"));

        var tela = UltimaTela(saida);
        // Yellow is no colour of club 1's: shown a little lighter. Neither white (the kit's
        // detail) nor the game's text reads on it, so the bar's text turns near-black.
        Assert.Contains("ScoreBug/TeamBar bg=#3360CC -> visto #FFDB29", tela);
        Assert.Contains("ScoreBug/TeamBar/ClubHomeTeamText color=#FFFFFF -> visto #141414", tela);
        // Club 2's off-white and green are within the family of its game away kit: the game's
        // own #F5F5F5 and #8CCC33 are shown.
        Assert.Contains("ScoreBug/TeamBar bg=#F5F5F5 -> visto #F5F5F5", tela);
        Assert.Contains("SIStyleSetter #AwayTeamKitColours bg=#F5F5F5FF color=#8CCC33FF", tela);
    }

    [Fact]
    public void FimDaPartidaDevolveAsCoresDoJogo()
    {
        var saida = Apoio.Rodar(Pasta((KitCasa, (200, 30, 30), (240, 240, 240))),
            Partida("", "Right").Concat(new[] { "fim manter", "quadros 60", "tela", "partida 1:Alpha 2:Beta", "quadros 200", "tela" }).ToArray());

        var telas = saida.Split("UIDocument MatchScreen");
        Assert.Equal(4, telas.Length);
        Assert.Contains("PossessionBar/HomeTeamPossession bg=#3360CC -> visto #DC2121", telas[1]);
        // At full time (screen kept): the loose pieces are given back and the text copies removed.
        Assert.Contains("PossessionBar/HomeTeamPossession bg=#3360CC -> visto #3360CC", telas[2]);
        Assert.DoesNotContain("FMKitSwitcherTxt", telas[2]);
        // The choice was for that match only: the next one shows the game's colours.
        Assert.Contains("ScoreBug/TeamBar bg=#3360CC -> visto #3360CC", telas[3]);
        Assert.Contains("SIStyleSetter #HomeTeamKitColours bg=#3360CCFF", telas[3]);
    }
}
