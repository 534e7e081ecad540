using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using FMKitSwitcher;
using HarmonyLib;
using Hospedeiro;
using UnityEngine.InputSystem;
using Xunit;

namespace Testes;

/// <summary>The gallery of balls, reached from the picker window as a player would.</summary>
public class GaleriaProgramaTestes
{
    /// <summary>For each printed screen, "[none]" when the gallery card of that ball is hidden, else "".</summary>
    static string[] Cartoes(string saida, string nome) =>
        Regex.Matches(saida, $@"([^\n]*)\n\s*VisualElement\s*\n[^\n]*\n[^\n]*galeria mini bola\s*\n[^\n]*""{nome}""")
            .Select(m => m.Groups[1].Value.Contains("[none]") ? "[none]" : "").ToArray();

    [Fact]
    public void PesquisaEEnterEscolhemABolaDaPartida()
    {
        var pasta = JanelaProgramaTestes.PastaComKits();
        BolasFeitas.Pasta(Path.Combine(pasta, "balls", "Moon Ball"), "ball_c.png", Figuras.Ciano);
        BolasFeitas.Pasta(Path.Combine(pasta, "balls", "Zebra Ball"), "ball_c.png", Figuras.Magenta);
        var bola = Path.Combine(pasta, "bola.png");

        var saida = Apoio.Rodar(pasta, "partida 101:Alpha 202:Beta 5:Premier_Cup tamanho=64", "quadros 100",
            "clicar fmkitswitcher-menu", "esperar 1", "clicar Competition ball", "quadros 5", "tela",
            "digitar * zeb", "quadros 3", "tela", "tecla Enter", "esperar 2", "salvar bola " + bola);

        // The window's figures: the body in the DLL, drawn into both figure targets.
        Assert.Contains("boneco: corpo 'embutido/body.fmbody' pronto", saida);
        Assert.Contains("image:FMKitSwitcher boneco 0", saida);
        Assert.Contains("image:FMKitSwitcher boneco 1", saida);
        Assert.DoesNotContain("3D preview", saida);           // neither "Loading 3D preview…" nor "3D preview unavailable"
        // The ball pill opens the gallery with a card a ball; "zeb" leaves one, and the b typed does not step the ball.
        Assert.Contains("galeria aberta (Bolas)", saida);
        Assert.Equal(new[] { "", "[none]" }, Cartoes(saida, "Moon Ball"));
        Assert.Equal(new[] { "", "" }, Cartoes(saida, "Zebra Ball"));
        Assert.Single(Regex.Matches(saida, @"bola da competicao 5 \(so nesta partida\): "));
        Assert.Contains("bola da competicao 5 (so nesta partida): Zebra Ball", saida);
        Assert.Equal(Figuras.Magenta, Figuras.Pixel(bola, 0, 0));
    }
}

[Collection("plugin")]
public class TeclasLivresTestes
{
    static TeclasLivresTestes() => TeclasLivres.Patches(new Harmony("testes.teclas"));

    /// <summary>Presses the key in the next frame and tells whether a reader of the keyboard saw it go down in that frame.</summary>
    static bool Visto(Key tecla)
    {
        bool visto = false;
        void Ler() => visto = Keyboard.current[tecla].wasPressedThisFrame;
        Motor.Depois += Ler;
        try { Entrada.Pressionar(tecla); Motor.Rodar(); }
        finally { Motor.Depois -= Ler; }
        return visto;
    }

    [Fact]
    public void EnquantoSeDigitaAsTeclasQueEscrevemNaoChegamAosAtalhos()
    {
        var atalhoB = new InputAction("atalho b", binding: "<Keyboard>/b");
        var voltar = new InputAction("voltar", binding: "<Keyboard>/escape");
        var doJogoDesligada = new InputAction("atalho j", binding: "<Keyboard>/j");
        int disparosB = 0;
        atalhoB.performed += _ => disparosB++;
        atalhoB.Enable();
        voltar.Enable();
        var nova = new InputAction("atalho a", binding: "<Keyboard>/a");
        try
        {
            TeclasLivres.Digitando = true;
            Assert.True(FiltroDeTeclas.Ligado);
            Assert.False(Visto(Key.B));                        // typed into the field only
            Assert.Equal(0, disparosB);
            Assert.True(Visto(Key.Escape));                    // keys that do not type still reach everyone
            Assert.True(voltar.enabled);
            nova.Enable();                                     // the game turns a shortcut on while typing goes on
            TeclasLivres.Conferir("b");
            Assert.False(nova.enabled);

            TeclasLivres.Digitando = false;
            Assert.False(FiltroDeTeclas.Ligado);
            Assert.True(atalhoB.enabled && nova.enabled);
            Assert.False(doJogoDesligada.enabled);             // what the game had off stays off
            Assert.True(Visto(Key.B));
            Assert.Equal(1, disparosB);
        }
        finally
        {
            TeclasLivres.Digitando = false;
            foreach (var a in new[] { atalhoB, voltar, nova }) a.Disable();
        }
    }
}
