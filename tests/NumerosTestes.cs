using System.Linq;
using FM.Graphics.CharacterBuilder.KitCreator;
using FMKitSwitcher;
using Hospedeiro;
using UnityEngine;
using Xunit;

namespace Testes;

/// <summary>The back number: a colour picked reaching the match slot, and the rules the number follows.</summary>
[Collection("plugin")]
public class NumerosTestes
{
    static readonly Color32 Branco = new(255, 255, 255, 255), Preto = new(0, 0, 0, 255), Vermelho = new(210, 16, 36, 255);

    static bool Escura(Color32 c) => c.r < 60 && c.g < 60 && c.b < 60;
    static string Hex(Color32? c) => c == null ? "nenhuma" : Numeros.Hex(c.Value);

    /// <summary>
    /// The number the plug-in gives a generated shirt of that colour, whose game number is in
    /// numeroDoJogo: the colour of its digits and of its outline (pixels the game's number leaves
    /// clear), null when there is none.
    /// </summary>
    static (Color32? Cor, Color32? Borda) Numero(long clube, Color32 camisa, Color32 numeroDoJogo)
    {
        var jogo = JogoFM.TexturaDoNumero(10, numeroDoJogo);
        var v = new Partida.Vaga { Time = clube, Generico = true, Cor = camisa, Numero = jogo };
        var t = Partida.NumeroParaCamisa(v, clube, false, null, new (Color, float)[] { (camisa, 1f) }, true);
        if (t == null) return (null, null);
        Color32[] forma = jogo.GetPixels32(), px = t.GetPixels32();
        var digito = Enumerable.Range(0, px.Length).Where(i => forma[i].a == 255).Select(i => px[i]).FirstOrDefault();
        var borda = Enumerable.Range(0, px.Length).Where(i => forma[i].a == 0 && px[i].a == 255).Select(i => (Color32?)px[i]).FirstOrDefault();
        return (digito, borda);
    }

    [Fact]
    public void CorEscolhidaChegaAVagaDaPartida()
    {
        const long clube = 9101;
        var arr = new Texture2DArray(64, 64, 1, TextureFormat.RGBA32, false, false) { name = "Character Kits Array" };
        var desc = new RenderTextureDescriptor(64, 64);
        var camisa = Figuras.Textura(clube + "_home", Branco);
        var numero = JogoFM.TexturaDoNumero(10, Color.white);
        // the game writes its licensed kit with a white number: nothing dark on the slot
        Partida.Registrar(arr, 0, clube, false, camisa, numero, null, desc);
        KitMaterials.ApplyLicensedKitWithNumberToTextureArray(camisa, numero, null, desc, arr, 0);
        Assert.DoesNotContain((Color32[])arr.GetPixels32(0), Escura);
        try
        {
            // what the window does on a pick: store the colour, reapply the club, process
            Numeros.DefinirManual(clube, false, Preto);
            Partida.Reaplicar(clube, 0);
            Partida.Processar(true);
            Assert.Contains((Color32[])arr.GetPixels32(0), Escura);
        }
        finally { Numeros.LimparManual(); }
    }

    [Theory]
    [InlineData(255, 255, 255, 255, "#000000")]   // white number of the game on a white shirt: dark
    [InlineData(16, 30, 72, 0, "#FFFFFF")]        // black number of the game on a navy shirt: light
    public void CorAutomaticaFicaLegivelNaCamisa(byte r, byte g, byte b, byte numeroDoJogo, string esperada)
    {
        const long clube = 9102;
        try
        {
            Numeros.DefinirBorda(clube, false, (true, default));   // a choice, the colour left automatic
            var (cor, _) = Numero(clube, new Color32(r, g, b, 255), new Color32(numeroDoJogo, numeroDoJogo, numeroDoJogo, 255));
            Assert.Equal(esperada, Hex(cor));
        }
        finally { Numeros.LimparManual(); }
    }

    [Fact]
    public void BordaSemCorOuAutomatica()
    {
        const long clube = 9103;
        try
        {
            Numeros.DefinirManual(clube, false, Branco);
            Numeros.DefinirBorda(clube, false, (true, default));
            Assert.Equal("nenhuma", Hex(Numero(clube, Branco, Branco).Borda));
            Numeros.DefinirBorda(clube, false, (false, Vermelho));
            Assert.Equal("#D21024", Hex(Numero(clube, Branco, Branco).Borda));
            // automatic: only when the number reads poorly, in the colour that stands out on the back
            Numeros.DefinirBorda(clube, false, null);
            Assert.Equal("#000000", Hex(Numero(clube, Branco, Branco).Borda));
            Numeros.DefinirManual(clube, false, Preto);
            Assert.Equal("nenhuma", Hex(Numero(clube, Branco, Branco).Borda));
        }
        finally { Numeros.LimparManual(); }
    }

    [Fact]
    public void ContrasteNasCostasPelaFormulaDaWebSemManchas()
    {
        Assert.Equal(5.47, Numeros.ContrasteNasCostas(Vermelho, new (Color, float)[] { (Branco, 1f) }), 2);
        // the lowest ratio over the colours that cover a tenth of the back; a speck is left out
        Assert.Equal(21.0, Numeros.ContrasteNasCostas(Preto, new (Color, float)[] { (Branco, 0.95f), (Preto, 0.05f) }), 2);
        Assert.Equal(1.0, Numeros.ContrasteNasCostas(Preto, new (Color, float)[] { (Branco, 0.7f), (Preto, 0.3f) }), 2);
    }

    [Fact]
    public void PaletaBrancoEPretoPrimeiroComNomesConhecidos()
    {
        Assert.Equal(new[] { "#FFFFFF", "#000000" }, Numeros.Paleta.Take(2).Select(p => Numeros.Hex(p.Cor)));
        Assert.All(Numeros.Paleta, p => Assert.NotNull(Textos.NomeCorReconhecido(p.Nome)));
        Assert.Equal(Numeros.Paleta.Count, Numeros.Paleta.Select(p => Numeros.Hex(p.Cor)).Distinct().Count());
    }
}
