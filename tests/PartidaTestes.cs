/*
 * Tests Partida, which paints a club's chosen kit files over the slots the game writes in its kit
 * texture array, and gives the game's kit back when the choice is cleared. PartidaProgramaTestes
 * drives the whole host program through commands and checks the saved slot images. PartidaTestes
 * calls Partida directly on a small array. Choices live in Selecao.De(clube), and Partida keeps
 * registered slots between calls. For that reason PartidaTestes are in the "plugin" collection,
 * which xUnit does not run in parallel, and they clear that state before and after each test.
 */
using System.IO;
using System.Linq;
using System.Threading;
using FM.Graphics.CharacterBuilder.AssetRegistry;
using FMKitSwitcher;
using SI.Match;
using UnityEngine;
using Xunit;
using KitMaterials = FM.Graphics.CharacterBuilder.KitCreator.KitMaterials;

namespace Testes;

public class PartidaProgramaTestes
{
    [Fact]
    public void EscolhaDoClubeVestidaNaPartidaComCalcaoDeOutroKitEFimLibera()
    {
        var jogo = Apoio.PastaNova();
        Figuras.Solida(Path.Combine(jogo, "kits", "1_home.png"), Figuras.Azul);
        Figuras.Solida(Path.Combine(jogo, "kits", "2_away.png"), Figuras.Verde);
        var kits = Path.Combine(Apoio.PastaNova(), "Kits");
        var camisa = Path.Combine("3D", "England", "Club A (1)", "1_home_3d.png");
        var calcao = Path.Combine("3D", "England", "Club C (3)", "3_home_3d.png");
        Figuras.Solida(Path.Combine(kits, camisa), Figuras.Vermelho);
        Figuras.Solida(Path.Combine(kits, calcao), Figuras.Amarelo);
        var pasta = Apoio.PastaCom(kits);
        // Club 1 picks its shirt from Club A's file and its shorts from Club C's file. The
        // remaining fields are empty, so the socks stay the game's.
        Apoio.Arquivo(pasta, "kits/selection.txt", $"1|{camisa}|{calcao}||\n");
        string casa = Path.Combine(pasta, "casa.png"), fora = Path.Combine(pasta, "fora.png");

        // Slot 0 is home club 1 and slot 2 is away club 2. After fim, 60 frames run before the
        // output is checked for the end-of-match line.
        var saida = Apoio.Rodar(pasta, "jogo " + jogo, "partida 1:A 2:B", "quadros 120",
            "salvar vaga 0 " + casa, "salvar vaga 2 " + fora, "fim", "quadros 60");

        Assert.Equal(Figuras.Vermelho, Figuras.Pixel(casa, 500, 300)); // shirt: the chosen kit
        Assert.Equal(Figuras.Amarelo, Figuras.Pixel(casa, 100, 900));  // shorts region: the other kit
        Assert.Equal(Figuras.Azul, Figuras.Pixel(casa, 100, 500));     // socks region: nothing chosen, the game's
        Assert.Equal(Figuras.Verde, Figuras.Pixel(fora, 500, 300));    // no choice: the game's kit
        Assert.Contains("(fim da partida)", saida);
    }
}

[Collection("plugin")]
public class PartidaTestes
{
    /// <summary>
    /// Three 64x64 slices, enough for slots 0 to 2.
    /// </summary>
    static Texture2DArray Arranjo() => new(64, 64, 3, TextureFormat.RGBA32, false) { name = "Character Kits Array" };

    static Kit Arquivo(Color32 c, bool gk = false)
    {
        var p = Figuras.Solida(Path.Combine(Apoio.PastaNova(), "kit_3d.png"), c);
        return new Kit { Caminho = p, Relativo = p, Goleiro = gk };
    }

    /// <summary>
    /// Index 64*32+10 = 2058 is row 32, column 10, a point mid-slice. Every file here is one solid
    /// colour, so one pixel is enough.
    /// </summary>
    static Color32 Pixel(Texture2DArray a, int i) => a.GetPixels32(i)[64 * 32 + 10];
    /// <summary>
    /// A full copy of the slice, for comparing whole slices before and after.
    /// </summary>
    static Color32[] Fatia(Texture2DArray a, int i) => a.GetPixels32(i).ToArray();

    // the game writing its licensed kit on a slot, as the licensed-kit hook registers it
    static void Licenciado(Texture2DArray a, int i, long clube, bool gk, Texture2D tex)
    {
        // Registers the slot first, then performs the game's own write with no number texture.
        Partida.Registrar(a, i, clube, gk, tex, null, null, default);
        KitMaterials.ApplyLicensedKitWithNumberToTextureArray(tex, null, null, default, a, i);
    }

    static void Limpar(long clube)
    {
        var e = Selecao.De(clube);
        // Clears all four choices and has Partida forget its registered slots and queries. This
        // keeps one test's choice from carrying into another through the shared static state.
        e.Camisa = e.Calcao = e.Meiao = e.Goleiro = null;
        Partida.Esquecer();
        Partida.EsquecerConsultas();
    }

    [Fact]
    public void ReaplicarPintaSoAsVagasPedidasEDevolveOKitDoJogoAoLimpar()
    {
        const long clube = 91001;
        Limpar(clube);
        var arr = Arranjo();
        Licenciado(arr, 0, clube, false, Figuras.Textura("91001_home", Figuras.Azul));
        Licenciado(arr, 1, clube, true, Figuras.Textura("91001_gk_home", Figuras.Ciano));
        Assert.True(Partida.Ativa);
        var e = Selecao.De(clube);
        e.Camisa = Arquivo(Figuras.Vermelho);
        e.Goleiro = Arquivo(Figuras.Magenta, gk: true);
        try
        {
            // The second argument picks the slots. 1 repaints only the goalkeeper slot and 0 only
            // the outfield slot. With 2, both are given back, as the asserts below show.
            Partida.Reaplicar(clube, 1);
            Partida.Processar(true);
            Assert.Equal(Figuras.Azul, Pixel(arr, 0));     // outfield slot not asked for
            Assert.Equal(Figuras.Magenta, Pixel(arr, 1));  // goalkeeper slot: the goalkeeper file, not the shirt

            Partida.Reaplicar(clube, 0);
            Partida.Processar(true);
            Assert.Equal(Figuras.Vermelho, Pixel(arr, 0));

            e.Camisa = e.Goleiro = null;
            Partida.Reaplicar(clube, 2);
            Partida.Processar(true);
            Assert.Equal(Figuras.Azul, Pixel(arr, 0));
            Assert.Equal(Figuras.Ciano, Pixel(arr, 1));

            // Destroying the array ends the match, so Partida.Ativa turns false.
            Object.Destroy(arr);                           // the game ends the match
            Assert.False(Partida.Ativa);
        }
        finally { Limpar(clube); }
    }

    [Fact]
    public void VagaGeradaEsperaAssentarRecebeAEscolhaEVoltaAoKitGeradoDoJogo()
    {
        const long clube = 91002;
        Limpar(clube);
        var arr = Arranjo();
        var setup = new PlayerKitSetup
        {
            shirtStyle = 1, shirtBackgroundColor = new Color(0.1f, 0.5f, 0.1f), shirtForegroundColor = Color.white,
            shortsStyle = 1, shortsBackgroundColor = Color.black, socksStyle = 1, socksBackgroundColor = Color.white,
        };
        var reg = new KitBuilderRegistry();
        var numero = Figuras.Textura("kit_number_9", new Color32(0, 0, 0, 0));
        // the game's generic write, with the arguments the generic-kit hook keeps and registers
        Partida.UltimaChamada = [reg, setup, default(RenderTextureDescriptor), arr, 0, numero, null];
        Apoio.Conduzir(KitMaterials.ApplyGenericKitToTextureArray(setup, reg, default, arr, 0, numero, null));
        var v = Partida.Registrar(arr, 0, clube, false, null, numero, null, default);
        // Marks the slot as a generic kit and fills in its setup and shirt background colour, as
        // the hook does.
        v.Generico = v.Exato = true;
        v.Setup = setup;
        v.Cor = setup.shirtBackgroundColor;
        var doJogo = Fatia(arr, 0);
        var escolha = Selecao.De(clube).Camisa = Arquivo(Figuras.Vermelho);
        Memoria.Carregar(escolha.Caminho);                // the file is read: only the settle time holds it back
        try
        {
            Partida.Processar(false);
            Assert.Equal(doJogo, Fatia(arr, 0));          // the game's write has not settled yet

            // Advancing the host clock by one second lets the game's write settle. The loop then
            // processes up to 200 times, 10 ms apart (about two seconds), until the chosen file
            // shows.
            Hospedeiro.Motor.Tempo += 1f;
            for (int i = 0; i < 200 && !Pixel(arr, 0).Equals(Figuras.Vermelho); i++) { Partida.Processar(false); Thread.Sleep(10); }
            Assert.Equal(Figuras.Vermelho, Pixel(arr, 0));

            Selecao.De(clube).Camisa = null;
            // With the choice cleared, reapplying gives the slot back to the game's generic kit.
            Partida.Reaplicar(clube, 0);
            Partida.Processar(true);
            Assert.Equal(doJogo, Fatia(arr, 0));          // the game's own generic kit, through its writer
        }
        finally { Limpar(clube); Object.Destroy(arr); }
    }
}
