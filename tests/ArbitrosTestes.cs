using System.IO;
using FM.Graphics.CharacterBuilder.AssetRegistry;
using FM.Graphics.StadiumBuilder;
using FMKitSwitcher;
using HarmonyLib;
using SI.Match;
using UnityEngine;
using Xunit;
using KitMaterials = FM.Graphics.CharacterBuilder.KitCreator.KitMaterials;

namespace Testes;

/// <summary>The referee hooks (officials' kit writer, match details), patched once for the test process.</summary>
internal static class GanchoArbitros
{
    static GanchoArbitros() => Arbitros.Patches(new Harmony("testes.arbitros"));
    public static void Garantir() { }
}

public class ArbitrosProgramaTestes
{
    [Fact]
    public void KitDaPastaDaCompeticaoNasVagasDosArbitros()
    {
        var pasta = Apoio.PastaNova();
        Figuras.Solida(Path.Combine(pasta, "referees", "11 - Test", "green.png"), Figuras.Verde);
        Figuras.Solida(Path.Combine(pasta, "referees", "11 - Test", "assistant blue.png"), Figuras.Azul);
        string arbitro = Path.Combine(pasta, "r0.png"), assistente = Path.Combine(pasta, "r1.png");

        var saida = Apoio.Rodar(pasta, "partida 1:A 2:B 11 nacao=765", "quadros 60", "salvar arbitro 0 " + arbitro, "salvar arbitro 1 " + assistente);

        Assert.Contains("arbitro: vaga 0 <- '11 - Test/green.png'", saida);
        Assert.Equal(Figuras.Verde, Figuras.Pixel(arbitro, 500, 300));
        Assert.Equal(Figuras.Azul, Figuras.Pixel(assistente, 500, 300));
    }
}

[Collection("plugin")]
public class ArbitrosTestes
{
    static readonly Color32 Preto = new(20, 20, 20, 255), Branco = new(245, 245, 245, 255);

    /// <summary>
    /// The game writes the officials' three slots in its colour for the competition; half a second
    /// later the plug-in's watch has put its kit on them. Returns the shirt colour of each slot.
    /// </summary>
    static Color32[] Partida(int comp, Color32 corDoJogo)
    {
        Bolas.Competicao = comp;
        var arr = new Texture2DArray(64, 64, 3, TextureFormat.RGBA32, false) { name = "Character Kits Array Officials" };
        var setup = new PlayerKitSetup { shirtBackgroundColor = corDoJogo, shortsBackgroundColor = Color.black, socksBackgroundColor = Color.black };
        for (int i = 0; i < 3; i++) Apoio.Conduzir(KitMaterials.ApplyGenericKitToTextureArray(setup, new KitBuilderRegistry(), default, arr, i, null, null));
        Hospedeiro.Motor.Tempo += 1f;
        Arbitros.Vigiar();
        var r = new Color32[3];
        for (int i = 0; i < 3; i++) r[i] = arr.GetPixels32(i)[45 * 64 + 31];
        Object.Destroy(arr);
        return r;
    }

    [Fact]
    public void PastaEscolhidaPelaCompeticaoPaisOuMapaEKitPelaCorMaisPerto()
    {
        GanchoArbitros.Garantir();
        var raiz = Apoio.PastaNova();
        Plugin.Pasta = Path.Combine(raiz, "kits");
        var refs = Path.Combine(raiz, "referees");
        Figuras.Solida(Path.Combine(refs, "91501 - Liga", "preto.png"), Preto);
        Figuras.Solida(Path.Combine(refs, "91501 - Liga", "amarelo.png"), Figuras.Amarelo);
        Figuras.Solida(Path.Combine(refs, "91501 - Liga", "assistant azul.png"), Figuras.Azul);
        Figuras.Solida(Path.Combine(refs, "11 - Primeira", "branco.png"), Branco);
        Figuras.Solida(Path.Combine(refs, "default", "verde.png"), Figuras.Verde);
        Figuras.Solida(Path.Combine(refs, "Sem id", "x.png"), Figuras.Magenta);
        File.WriteAllText(Path.Combine(refs, "map.txt"), "91503=*jogo\n91504=default|verde # named folder and colour\n91506=default|\n");
        Arbitros.Ler();
        Arbitros.EsquecerSessao();
        // own folder: the nearest kit in CIELAB for the referee, the assistant file for slots 1 and 2
        Assert.Equal(new[] { Preto, Figuras.Azul, Figuras.Azul }, Partida(91501, new Color32(40, 30, 30, 255)));
        // no folder, no country: the default folder only when its kit is close to the game's colour
        Assert.Equal(Preto, Partida(91502, Preto)[0]);
        var quaseVerde = new Color32(30, 190, 50, 255);
        Assert.Equal(Figuras.Verde, Partida(91502, quaseVerde)[0]);
        // map.txt: the game's kit; a folder named (with or without a colour) even far from the game's colour
        Assert.Equal(quaseVerde, Partida(91503, quaseVerde)[0]);
        Assert.Equal(Figuras.Verde, Partida(91504, Preto)[0]);
        Assert.Equal(Figuras.Verde, Partida(91506, Preto)[0]);
        // a competition of a country the game told: its first division's folder
        new GameObject("placas").AddComponent<AdboardsGenerator>().SetMatchDetails(91505, 91505, 765, 1, 2);
        Assert.Equal(Branco, Partida(91505, new Color32(235, 235, 230, 255))[0]);

        Assert.DoesNotContain(Arbitros.TodosPacotes(), p => p.Chave == "Sem id");   // a folder name must start with the id
        Assert.Contains("91505=765", File.ReadAllText(Path.Combine(refs, "nations.txt")));
        Assert.Contains("91501 - Liga/amarelo.png|", File.ReadAllText(Path.Combine(refs, "colors.txt")));
    }
}
