using System;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

namespace Testes;

/// <summary>
/// The match screens recoloured to the kit a club wears, through the game stand-in: a kit is
/// chosen in the window on Team News (home: Right, away: D, then Enter) and the match screen comes
/// up. Club 1's game home kit is #3360CC with #F5F5F5; club 2's away kit #F5F5F5 with #8CCC33.
/// </summary>
public class PlacarTestes
{
    /// <summary>A plug-in folder whose config.txt names a kits folder holding the given 1024 px kits: one colour, a vertical stripe down the front.</summary>
    static string Pasta(params (string Rel, Color32 Fundo, Color32 Faixa)[] kits)
    {
        var raiz = Path.Combine(Apoio.PastaNova(), "Kits");
        foreach (var k in kits) Figuras.Gravar(Path.Combine(raiz, k.Rel), Figuras.Png(1024, 1024, i => i % 1024 is >= 480 and < 544 ? k.Faixa : k.Fundo));
        return Apoio.PastaCom(raiz);
    }

    static readonly Color32 Vermelho = new(200, 30, 30, 255), Branco = new(240, 240, 240, 255);
    const string KitCasa = "3D/England/Alpha (1)/1_home_3d.png", KitFora = "3D/England/Beta (2)/2_away_3d.png";

    /// <summary>A match of clubs 1 and 2 where the window's keys pick kits on Team News, then 200 frames of the match screen.</summary>
    static string[] Partida(string extra, params string[] teclas) =>
        new[] { "partida 1:Alpha 2:Beta " + extra, "quadros 40", "clicar Kit Switcher", "quadros 5" }
            .Concat(teclas.SelectMany(t => new[] { "tecla " + t, "quadros 5" }))
            .Concat(new[] { "quadros 30", "tecla Enter", "quadros 200", "tela" }).ToArray();

    /// <summary>The last dump of the match screen's document in the output.</summary>
    static string UltimaTela(string saida) => saida[saida.LastIndexOf("UIDocument MatchScreen")..];

    /// <summary>
    /// One run serves the jobs that start alike: club 1 picks its red kit, and the match screen is
    /// dumped in the match, with the tactics screen up, at full time (screen kept) and in the next match.
    /// </summary>
    static readonly Lazy<string> CasaDeVermelho = new(() => Apoio.Rodar(Pasta((KitCasa, Vermelho, Branco)), Partida("", "Right")
        .Concat(new[] { "tatica", "quadros 30", "tela", "fim manter", "quadros 60", "tela", "partida 1:Alpha 2:Beta", "quadros 200", "tela" }).ToArray()));

    [Fact]
    public void KitEscolhidoPintaABarraDoPlacarEOSetterDoKit()
    {
        var tela = CasaDeVermelho.Value.Split("UIDocument MatchScreen")[1];
        Assert.Contains("ScoreBug/TeamBar bg=#3360CC -> visto #DC2121", tela);
        Assert.Contains("SIStyleSetter #HomeTeamKitColours bg=#DC2121FF", tela);
        // The away club chose nothing: its bar and setter keep the game's colours.
        Assert.Contains("ScoreBug/TeamBar bg=#F5F5F5 -> visto #F5F5F5", tela);
        Assert.Contains("SIStyleSetter #AwayTeamKitColours bg=#F5F5F5FF color=#8CCC33FF", tela);
    }

    [Fact]
    public void CamisasDaTaticaMostramOKitEscolhido()
    {
        var saida = CasaDeVermelho.Value;
        int i = saida.IndexOf("UIDocument Tactics");
        var tatica = saida[i..saida.IndexOf("fim: arrays", i)];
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
        var saida = Apoio.Rodar(Pasta((KitFora, Vermelho, Branco)), Partida("placar=cabecalho", "D"));

        var tela = UltimaTela(saida);
        Assert.Contains("AwayTeamColours/ShirtChip bg=#F5F5F5 -> visto #DC2121", tela);
        Assert.Contains("SIStyleSetter #AwayTeamKitColours bg=#DC2121FF", tela);
        Assert.Contains("HomeTeamColours/ShirtChip bg=#3360CC -> visto #3360CC", tela);
        Assert.Contains("SIStyleSetter #HomeTeamKitColours bg=#3360CCFF", tela);
    }

    [Fact]
    public void CorProximaDoJogoFicaADoJogoETextoLegivel()
    {
        var saida = Apoio.Rodar(Pasta((KitCasa, new(250, 215, 40, 255), Branco), (KitFora, new(236, 236, 230, 255), new(140, 200, 60, 255))),
            Partida("", "Right", "D"));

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
        var telas = CasaDeVermelho.Value.Split("UIDocument MatchScreen");
        Assert.Equal(5, telas.Length);
        Assert.Contains("PossessionBar/HomeTeamPossession bg=#3360CC -> visto #DC2121", telas[1]);
        // At full time (screen kept): the loose pieces are given back and the text copies removed.
        Assert.Contains("PossessionBar/HomeTeamPossession bg=#3360CC -> visto #3360CC", telas[3]);
        Assert.DoesNotContain("FMKitSwitcherTxt", telas[3]);
        // The choice was for that match only: the next one shows the game's colours.
        Assert.Contains("ScoreBug/TeamBar bg=#3360CC -> visto #3360CC", telas[4]);
        Assert.Contains("SIStyleSetter #HomeTeamKitColours bg=#3360CCFF", telas[4]);
    }
}
