/*
 * Checks ball replacement: listing the balls, choosing one per competition, loading it, and
 * putting it into the scene. BolasFeitas writes small balls either as a folder or as a .fmball
 * zip. The program test runs Jogo with a map.txt entry. The unit tests first call PastaBolas to
 * clear Bolas' static state and point the plug-in at a fresh folder. After that, Ler builds Lista,
 * Escolhida applies the map, winter and country rules, and Escolher with Vigiar and Pronta drives
 * the loading.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using FM.Graphics.StadiumBuilder;
using FMKitSwitcher;
using UnityEngine;
using Xunit;

namespace Testes;

/// <summary>Balls made by hand: a .obj of a few faces and a colour image, in a folder or a .fmball zip.</summary>
internal static class BolasFeitas
{
    /// <summary>
    /// Six vertices on the axes make eight triangles. The first four faces name texture coordinates
    /// and the last four use bare vertex indices, so both face forms are read. Indices start at 1.
    /// </summary>
    public const string Obj = "o ball\nv 1 0 0\nv -1 0 0\nv 0 1 0\nv 0 -1 0\nv 0 0 1\nv 0 0 -1\nvt 0 0\nvt 1 0\nvt 0.5 1\n"
        + "f 1/1 3/2 5/3\nf 3/1 2/2 5/3\nf 2/1 4/2 5/3\nf 4/1 1/2 5/3\nf 3 1 6\nf 2 3 6\nf 4 2 6\nf 1 4 6\n";

    /// <summary>A folder ball: ball.obj and the named image of one colour.</summary>
    public static void Pasta(string dir, string imagem, Color32 cor, int lado = 64)
    {
        Apoio.Arquivo(dir, "ball.obj", Obj);
        Figuras.Solida(Path.Combine(dir, imagem), cor, lado, lado);
    }

    /// <summary>A .fmball: ball.obj, the named colour image and, when given, info.txt.</summary>
    public static void Zip(string arquivo, string imagem, Color32 cor, string info = null)
    {
        var itens = new List<(string, byte[])> { ("ball.obj", Encoding.UTF8.GetBytes(Obj)), (imagem, Figuras.Png(64, 64, _ => cor)) };
        if (info != null) itens.Add(("info.txt", Encoding.UTF8.GetBytes(info)));
        Figuras.Zip(arquivo, itens.ToArray());
    }
}

public class BolasProgramaTestes
{
    [Fact]
    public void BolaDoMapaNaBolaDaCenaEADoJogoDeVoltaNoFim()
    {
        var pasta = Apoio.PastaNova();
        BolasFeitas.Pasta(Path.Combine(pasta, "balls", "Hand"), "ball_albedo.png", Figuras.Vermelho);
        File.WriteAllText(Path.Combine(pasta, "balls", "map.txt"), "11=Hand\n");
        string durante = Path.Combine(pasta, "b.png"), depois = Path.Combine(pasta, "f.png");

        // Competition 11 in nation 765. The ball is saved while the match runs and again after
        // "fim" plus 60 more frames.
        var saida = Apoio.Rodar(pasta, "partida 1:A 2:B 11 nacao=765", "quadros 30", "salvar bola " + durante, "fim", "quadros 60", "salvar bola " + depois);

        Assert.Contains("bola: competicao 11", saida);
        Assert.Contains("bola 'Hand' carregada", saida);
        Assert.Contains("bola: escala", saida);                   // our mesh fitted to the game's ball
        Assert.Equal(Figuras.Vermelho, Figuras.Pixel(durante, 10, 10));
        // After the match ends, the game's own ball is back.
        Assert.NotEqual(Figuras.Vermelho, Figuras.Pixel(depois, 10, 10));
    }
}

[Collection("plugin")]
public class BolasTestes
{
    /// <summary>A fresh plug-in folder for the plug-in; returns its balls folder.</summary>
    static string PastaBolas()
    {
        var pasta = Apoio.PastaNova();
        Plugin.Pasta = Path.Combine(pasta, "kits");
        // Bolas keeps static state between tests. Each test therefore clears the competition name,
        // the loaded ball, the session and the winter flag before reading a new folder.
        InfoPartida.NomeCompeticao = "";
        Bolas.Liberar("teste");
        Bolas.EsquecerSessao();
        Bolas.Inverno = false;
        return Path.Combine(pasta, "balls");
    }

    [Fact]
    public void BolasEmPastasEmFmballComInfoESoltas()
    {
        var bolas = PastaBolas();
        BolasFeitas.Pasta(Path.Combine(bolas, "Hand"), "ball_albedo.png", Figuras.Vermelho);
        Figuras.Solida(Path.Combine(bolas, "Hand", "preview.png"), Figuras.Azul);
        BolasFeitas.Pasta(Path.Combine(bolas, "Plain"), "ball.png", Figuras.Verde);   // the one image left is the colour
        // A second image that the asserts show is taken as the normal map.
        Figuras.Solida(Path.Combine(bolas, "Plain", "ball_nrm.png"), Figuras.Azul);
        BolasFeitas.Zip(Path.Combine(bolas, "Pack", "Pack.fmball"), "ball_color.png", Figuras.Ciano, "name=Winter Zip\n");
        BolasFeitas.Zip(Path.Combine(bolas, "Loose.fmball"), "base.png", Figuras.Amarelo);
        // A model without any image, which the assertions expect to be left out.
        Apoio.Arquivo(bolas, "NoImage/ball.obj", BolasFeitas.Obj);

        Bolas.Ler();

        // in file or folder name order (Pack/Pack.fmball before Plain); the folder without an image is left out
        Assert.Equal(new[] { "Hand", "Loose", "Winter Zip", "Plain" }, Bolas.Lista.Select(b => b.Nome));
        var hand = Bolas.Lista[0];
        Assert.Equal(("ball_albedo.png", "preview.png", false), (Path.GetFileName(hand.Cor), Path.GetFileName(hand.Previa), hand.Zip));
        var plain = Bolas.Lista[3];
        Assert.Equal(("ball.png", "ball_nrm.png"), (Path.GetFileName(plain.Cor), Path.GetFileName(plain.Normal)));
        var zip = Bolas.Lista[2];
        Assert.Equal(("ball_color.png", "Pack.fmball", true), (zip.Cor, Path.GetFileName(zip.Pasta), zip.Zip));
        Assert.True(Bolas.Lista[1].Zip);
    }

    [Fact]
    public void MapaInvernoEHerancaDaPrimeiraDivisaoDoPais()
    {
        var bolas = PastaBolas();
        BolasFeitas.Pasta(Path.Combine(bolas, "Hand"), "ball_albedo.png", Figuras.Vermelho);
        BolasFeitas.Pasta(Path.Combine(bolas, "Loose"), "base.png", Figuras.Amarelo);
        BolasFeitas.Pasta(Path.Combine(bolas, "Winter"), "ball_c.png", Figuras.Ciano);
        File.WriteAllText(Path.Combine(bolas, "map.txt"),
            "# competitions\n11=Hand # the league\n 12 = Loose | Winter \n13=*jogo\n14=Nope\n15=\nx=Hand\n16=Hand|Nope\n");
        Bolas.Ler();
        // Sets the competition and the winter flag, then returns the name of the chosen ball, or
        // null.
        string Bola(int comp, bool inverno = false) { Bolas.Competicao = comp; Bolas.Inverno = inverno; return Bolas.Escolhida()?.Nome; }

        Assert.Equal("Hand", Bola(11));
        Assert.Equal("Loose", Bola(12));
        Assert.Equal("Winter", Bola(12, inverno: true));
        Assert.Equal("Hand", Bola(16, inverno: true));     // winter ball not installed: the other one
        Assert.Null(Bola(13));
        Assert.True(Bolas.TemMapa);                         // *jogo: the game's ball by choice
        Assert.Null(Bola(14));
        Assert.Null(Bola(15));
        // An empty value counts as no mapping, unlike *jogo.
        Assert.False(Bolas.TemMapa);
        Assert.Null(Bola(91017));                           // no line and no country yet

        // Makes sure the Harmony patches are in place, so that SetMatchDetails reaches the plug-in
        // with nation 765.
        GanchoArbitros.Garantir();
        new GameObject("placas").AddComponent<AdboardsGenerator>().SetMatchDetails(91017, 91017, 765, 1, 2);

        Assert.Equal("Hand", Bola(91017));                  // the first division of 765 is 11
        Assert.Equal(11, Bolas.OrigemHerdada);
        Bolas.Liberar("teste");
    }

    [Fact]
    public void VoltarABolaCarregadaDescartaACargaDaOutra()
    {
        var bolas = PastaBolas();
        BolasFeitas.Pasta(Path.Combine(bolas, "A"), "a_albedo.png", Figuras.Vermelho);
        // B's image is 1024 pixels square against A's 64, so B is the slower load and the test can
        // switch back before it finishes.
        BolasFeitas.Pasta(Path.Combine(bolas, "B"), "b_albedo.png", Figuras.Azul, 1024);
        Bolas.Ler();
        Bolas.Competicao = 91018;
        var a = Bolas.Lista[0];
        var b = Bolas.Lista[1];
        try
        {
            Bolas.Escolher(0);
            // Up to 300 polls, about 3 seconds. Each Vigiar call moves the load along.
            for (int i = 0; i < 300 && !Bolas.Pronta(a); i++) { Bolas.Vigiar(); Thread.Sleep(10); }
            Assert.True(Bolas.Pronta(a));

            Bolas.Escolher(1);                               // B starts loading
            Assert.False(Bolas.Pronta(b));
            Bolas.Escolher(0);                               // and A again before B is done
            // About a second of polling, long enough for B's load to finish in the background. A
            // must stay ready on every round.
            for (int i = 0; i < 100; i++)
            {
                Bolas.Vigiar();
                Assert.True(Bolas.Pronta(a));                // B's finished load never replaces A
                Thread.Sleep(10);
            }
        }
        finally
        {
            // Clears the session and releases the ball so that later tests in the collection start
            // clean.
            Bolas.EsquecerSessao();
            Bolas.Liberar("teste");
        }
    }
}
