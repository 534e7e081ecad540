using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using FMKitSwitcher;
using UnityEngine;
using UnityEngine.UIElements;
using Xunit;

namespace Testes;

/// <summary>The Team News screen and the kit picker window, as a player reaches them from the start command.</summary>
public class JanelaProgramaTestes
{
    /// <summary>A plug-in folder naming a Kits folder: Alpha (101) home red, away blue, third, alt 2, two goalkeeper kits; Beta (202) home, third.</summary>
    internal static string PastaComKits()
    {
        var k = Path.Combine(Apoio.PastaNova(), "Kits");
        foreach (var (rel, r, g, b) in new[] { ("3D/England/Alpha (101)/101_home_3d", 255, 0, 0), ("3D/England/Alpha (101)/101_away_3d", 0, 0, 255),
            ("3D/England/Alpha (101)/101_third_3d", 0, 0, 0), ("Alt/3D/101_2", 128, 128, 128), ("GK/England/Alpha (101)/101_gk_home_3d", 255, 128, 0),
            ("GK/England/Alpha (101)/101_gk_away_3d", 0, 128, 255), ("3D/England/Beta (202)/202_home_3d", 0, 255, 0), ("3D/England/Beta (202)/202_third_3d", 255, 255, 0) })
            Figuras.Solida(Path.Combine(k, rel + ".png"), new Color32((byte)r, (byte)g, (byte)b, 255), 16, 16);
        return Apoio.PastaCom(k);
    }

    [Fact]
    public void ConfirmarNaJanelaGravaASelecaoEVesteAVagaDaCasa()
    {
        var pasta = PastaComKits();
        var vaga = Path.Combine(pasta, "vaga0.png");

        var saida = Apoio.Rodar(pasta, "partida 101:Alpha 202:Beta 5:Premier_Cup tamanho=64", "quadros 400", "tela",
            "clicar fmkitswitcher-menu", "tela", "tecla RightArrow", "tecla Enter", "quadros 60", "salvar vaga 0 " + vaga);

        Assert.Contains("VisualElement #fmkitswitcher-menu", saida);
        Assert.Contains("menu montado para o clube 101", saida);
        var janela = saida[saida.IndexOf("janela aberta (Alpha x Beta)")..];
        foreach (var texto in new[] { "\"ALPHA\"", "\"BETA\"", "\"PREMIER CUP\"" }) Assert.Contains(texto, janela);
        Assert.Equal(4, Regex.Matches(janela[..janela.IndexOf("UIDocument MatchScreen")], "\"Alpha Ground\"|\"Matchday 1\"").Count); // screen and window
        var fora = @"[^|]*/101_away_3d\.png";
        Assert.Matches($@"^101\|{fora}\|{fora}\|{fora}\|\s*$", File.ReadAllText(Path.Combine(pasta, "kits", "selection.txt")));
        Assert.Equal(new Color32(0, 0, 255, 255), Figuras.Pixel(vaga, 31, 18));
        // The crest on screen is stored once a club and the game's generated kits (Beta's goalkeeper) are redone with it.
        Assert.Single(Regex.Matches(saida, @"escudo do clube 202 \(Beta\) lido da tela"));
        var gerados = Regex.Matches(saida, @"kit do jogo gerado .*clube=202 .*escudo=(\w+)").Select(m => m.Groups[1].Value).ToList();
        Assert.Equal("tela", gerados.Last());
        if (gerados[0] != "tela") Assert.Contains("kit(s) do jogo refeito(s) com o escudo (jogo://202/)", saida);
    }

    [Fact]
    public void SetasDasPartesMisturamOsKitsEACruzFechaAplicando()
    {
        var k = Path.Combine(Apoio.PastaNova(), "Kits");
        Figuras.Solida(Path.Combine(k, "3D/England/Alpha (101)/101_home_3d.png"), new Color32(255, 0, 0, 255), 16, 16);
        Figuras.Solida(Path.Combine(k, "3D/England/Alpha (101)/101_away_3d.png"), new Color32(0, 0, 255, 255), 16, 16);
        var jogo = Path.GetDirectoryName(k);
        Figuras.Solida(Path.Combine(jogo, "kits", "101_home.png"), new Color32(255, 0, 0, 255), 16, 16);
        var pasta = Apoio.PastaCom(k);
        var vaga = Path.Combine(pasta, "vaga0.png");

        // The home club's right arrows of the shirt (the 5th "dir" icon) and of the socks (the 7th); the cross closes.
        var saida = Apoio.Rodar(pasta, "jogo " + jogo, "partida 101:Alpha 202:Beta tamanho=256", "quadros 100", "clicar fmkitswitcher-menu", "quadros 30",
            "clicar image:FMKitSwitcher icone dir/5", "clicar image:FMKitSwitcher icone dir/7", "clicar image:FMKitSwitcher icone cruz", "quadros 60",
            "salvar vaga 0 " + vaga);

        var fora = "3D/England/Alpha (101)/101_away_3d.png";
        Assert.Equal($"101|{fora}||{fora}|", File.ReadAllText(Path.Combine(pasta, "kits", "selection.txt")).Trim());
        Assert.Contains("janela fechada", saida);
        // Shirt and socks of the away kit, the shorts of the home kit the game wears.
        foreach (var (x, y, r, b) in new[] { (128, 60, 0, 255), (20, 140, 0, 255), (40, 230, 255, 0) })
            Assert.Equal(new Color32((byte)r, 0, (byte)b, 255), Figuras.Pixel(vaga, x, y));
    }

    [Fact]
    public void EscudoLidoDaTelaChegaAMisturaSobreOKitDoJogo()
    {
        var pasta = PastaComKits();
        var vaga = Path.Combine(pasta, "vaga2.png");
        Apoio.Arquivo(pasta, "kits/selection.txt", "303||3D/England/Alpha (101)/101_away_3d.png||\n");

        var saida = Apoio.Rodar(pasta, "partida 101:Alpha 303:Gamma tamanho=256", "quadros 400", "salvar vaga 2 " + vaga);

        // Gamma has no kit files: its game kit gets the shorts of Alpha's away file, and the mix made before the
        // crest was read is made again with it (the crest's right half, beside the plain shirt).
        Assert.Contains("escudo do clube 303 (Gamma) lido da tela", saida);
        Assert.Equal(new Color32(0, 0, 255, 255), Figuras.Pixel(vaga, 240, 240));
        Assert.NotEqual(Figuras.Pixel(vaga, 135, 170), Figuras.Pixel(vaga, 145, 170));
    }

    [Fact]
    public void SetasDeCadaLadoETabPercorremAsListasDoCatalogo()
    {
        var pasta = PastaComKits();

        var saida = Apoio.Rodar(pasta, "partida 101:Alpha 202:Beta tamanho=64", "quadros 100", "clicar fmkitswitcher-menu",
            "tecla LeftArrow", "esperar 0.5", "tecla RightArrow", "esperar 0.5", "tecla RightArrow", "esperar 0.5",
            "tecla D", "esperar 0.5", "tecla Tab", "tecla RightArrow", "esperar 0.5");

        // Alpha starts on home: left wraps to the last (alt), right walks home, away; Beta (away side,
        // no away kit) starts on home and D gives third; on the goalkeepers tab, the goalkeeper list.
        var passos = Regex.Matches(saida, @"partida: vaga \d clube (\d+) (?:linha|gk) \(gerada\) <- (?:linha|gk)\|([^|\r\n]+)")
            .Select(m => m.Groups[1].Value + " " + Path.GetFileName(m.Groups[2].Value)).ToArray();
        Assert.Equal(new[] { "101 101_2.png", "101 101_home_3d.png", "101 101_away_3d.png", "202 202_third_3d.png", "101 101_gk_away_3d.png" }, passos);
    }
}

[Collection("plugin")]
public class JanelaTestes
{
    /// <summary>A catalogue with Alpha (101), Beta (202) and Gamma (303), home and away each; Partida and the match sides forgotten.</summary>
    static void Catalogo3Clubes()
    {
        var k = Path.Combine(Apoio.PastaNova(), "Kits");
        foreach (var (id, nome) in new[] { (101, "Alpha"), (202, "Beta"), (303, "Gamma") })
            foreach (var tipo in new[] { "home", "away" })
                Apoio.Arquivo(k, $"3D/England/{nome} ({id})/{id}_{tipo}_3d.png");
        Plugin.Pasta = Path.Combine(Apoio.PastaCom(k), "kits");
        Catalogo.Carregar();
        Partida.Esquecer();
        Partida.EsquecerConsultas();
        Fabrica.Reiniciar();
        DadosKits.IdCasa = DadosKits.IdFora = -1;
    }

    /// <summary>A Team News panel on a live document with the two team names and the extra elements given.</summary>
    static VisualElement Painel(string casa, string fora, params VisualElement[] extras)
    {
        var painel = new VisualElement { name = "TeamNewsPanel" };
        new GameObject("TeamNews teste").AddComponent<UIDocument>().rootVisualElement.Add(painel);
        painel.Add(new Label(casa) { name = "HomeTeamName" });
        painel.Add(new Label(fora) { name = "AwayTeamName" });
        foreach (var e in extras) painel.Add(e);
        return painel;
    }

    [Fact]
    public void LerOPainelDaClubesNomesEDetalhesOQueFaltaFicaVazio()
    {
        Catalogo3Clubes();
        var logo = new Texture2D(8, 8) { name = "logo teste" };
        var rodada = new VisualElement { name = "RoundText" };
        rodada.Add(new Label("Matchday 3"));                  // the text of a child counts
        var clima = new Label("Rain") { name = "WeatherText" };
        clima.style.display = DisplayStyle.None;               // hidden: not shown, so not read
        var painel = Painel("Alpha", "Beta", new Label("Premier Cup") { name = "CompetitionName" }, rodada, clima,
            new Image { name = "CompetitionLogo", image = logo });

        var d = InfoPartida.Ler(painel);

        Assert.Equal((101L, 202L, "Alpha", "Beta"), (d.Casa, d.Fora, d.NomeCasa, d.NomeFora));
        Assert.Equal(("Premier Cup", "Matchday 3"), (d.Competicao, d.Rodada));
        Assert.Equal(("", "", "", ""), (d.Estadio, d.Data, d.Hora, d.Clima));
        Assert.Same(logo, d.Logo.Tex);
        Assert.Null(d.IcoEstadio);
        Assert.Null(d.IcoClima);
        Assert.Equal("Premier Cup", InfoPartida.NomeCompeticao);
        var tela = File.ReadAllText(Path.Combine(Plugin.Pasta, "team_news_screen.txt"));
        Assert.StartsWith("casa=101 'Alpha'", tela);
        Assert.Contains("Label 'CompetitionName'", tela);
        Assert.DoesNotContain("WeatherText", tela);

        // Without folders: the game's two looked-up clubs, first at home; one known: the match's other club.
        Partida.Consultar(7);
        Partida.Consultar(8);
        var dois = InfoPartida.Ler(Painel("Delta", "Omega"));
        Assert.Equal((7L, 8L), (dois.Casa, dois.Fora));
        Partida.EsquecerConsultas();
        Partida.Consultar(9);
        Partida.Consultar(202);
        var um = InfoPartida.Ler(Painel("Epsilon", "Beta"));
        Assert.Equal((9L, 202L), (um.Casa, um.Fora));
        Assert.Equal(-1L, InfoPartida.Ler(null).Casa);
    }

    [Fact]
    public void TiposMarcaOsLadosDestaPartidaQueOCatalogoUsa()
    {
        Catalogo3Clubes();

        InfoPartida.Tipos(Painel("Alpha", "Beta"));
        Assert.Equal(new[] { (101L, "home"), (202L, "away") }, Catalogo.TipoPorClube.OrderBy(p => p.Key).Select(p => (p.Key, p.Value)));
        Assert.Equal((101L, 202L), (DadosKits.IdCasa, DadosKits.IdFora));
        Assert.Equal("away", Catalogo.Propria(202, false).Tipo);

        InfoPartida.Tipos(Painel("Beta", "Gamma"));            // the next match: only its sides stay
        Assert.Equal(new[] { (202L, "home"), (303L, "away") }, Catalogo.TipoPorClube.OrderBy(p => p.Key).Select(p => (p.Key, p.Value)));
        Assert.Equal("home", Catalogo.Propria(202, false).Tipo);
        Assert.Equal("away", Catalogo.Propria(303, false).Tipo);
    }
}
