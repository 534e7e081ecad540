/*
 * Tests how Fabrica follows the game's MatchCharacterFactory. One program run logs the club, side
 * and kit type tied to each generic kit slot. The direct tests patch the factory with Harmony,
 * build it from a MatchEnvironmentSetup and call its methods. Fabrica.Usar hands out what the last
 * created character recorded, and Fabrica.Reiniciar clears that record and the gender between
 * tests.
 */
using FM.Graphics.CharacterBuilder.AssetRegistry;
using FM.Match;
using FMKitSwitcher;
using HarmonyLib;
using Xunit;
using KitType = FM.Graphics.GraphicsUtils.KitType;

namespace Testes;

public class FabricaProgramaTestes
{
    [Fact]
    public void CadaJogadorDaPartidaVemComClubeLadoEKit()
    {
        var saida = Apoio.Rodar(Apoio.PastaNova(), "partida 322:Flamengo 100:Santos kitfora=third");

        Assert.Contains("fabrica: partida masculina", saida);
        // kitfora=third gives the away club's outfield and goalkeeper slots the third type; the
        // officials' array gets no factory data.
        Assert.Matches(@"kit generico: indice=0 array=Character Kits Array .* fabrica=322/linha/home ", saida);
        Assert.Matches(@"kit generico: indice=1 array=Character Kits Array .* fabrica=322/gk/home ", saida);
        Assert.Matches(@"kit generico: indice=2 array=Character Kits Array .* fabrica=100/linha/third ", saida);
        Assert.Matches(@"kit generico: indice=3 array=Character Kits Array .* fabrica=100/gk/third ", saida);
        Assert.Matches(@"kit generico: indice=0 array=Character Kits Array Officials .* fabrica=nao ", saida);
    }
}

[Collection("plugin")]
public class FabricaTestes
{
    /// <summary>
    /// The static constructor applies the patches once for the class, before any test here creates
    /// a character.
    /// </summary>
    static FabricaTestes() => Fabrica.Patches(new Harmony("testes.fabrica"));

    /// <summary>
    /// Home club 322 wears Home; away club 100 wears Third, with GoalkeeperThird for its keeper.
    /// </summary>
    static MatchCharacterFactory Nova(bool feminina = false) => new(new MatchEnvironmentSetup
    {
        homeTeamKit = new TeamKitSetup { teamID = 322, kitType = KitType.Home },
        awayTeamKit = new TeamKitSetup { teamID = 100, kitType = KitType.Third, goalkeeperKitType = KitType.GoalkeeperThird },
        MatchGender = feminina ? MatchGender.Female : MatchGender.Male,
    }, new KitBuilderRegistry(), default, null);

    /// <summary>
    /// lado goes into teamID: 0 is the home side and 1 the away side, as the asserted clubs show.
    /// </summary>
    static MatchCharacterSetup Jogador(int lado, bool goleiro, bool homem = true) =>
        new() { EntityKind = CharacterEntityKind.Player, teamID = lado, IsGoalkeeper = goleiro, IsMale = homem };

    [Fact]
    public void OPersonagemValeSoNoQuadroEmQueFoiCriadoEUmaVez()
    {
        Fabrica.Reiniciar();
        var f = Nova();
        f.CreateMatchCharacter(Jogador(1, true), null, 3);
        var p = Fabrica.Usar();
        // Side 1 as goalkeeper: club 100 with the away setup's type, third.
        Assert.Equal((100L, 1, "third", true), (p.Clube, p.Lado, p.Tipo, p.Goleiro));
        // Taking the record once uses it up.
        Assert.Null(Fabrica.Usar());

        f.CreateKitAndCopyToTextureArray(Jogador(0, false), null, 0);
        // A record made in an earlier frame is not handed out.
        Hospedeiro.Motor.Quadro++;
        Assert.Null(Fabrica.Usar());

        // Two characters in one frame with nothing taken between them: neither is trusted.
        f.CreateMatchCharacter(Jogador(0, false), null, 0);
        f.CreateMatchCharacter(Jogador(1, false), null, 1);
        Assert.Null(Fabrica.Usar());

        // A referee with teamID -1 leaves nothing to take.
        f.CreateMatchCharacter(new MatchCharacterSetup { EntityKind = CharacterEntityKind.Referee, teamID = -1 }, null, 0);
        Assert.Null(Fabrica.Usar());
    }

    [Fact]
    public void OGeneroVemDaPartidaEDepoisDosJogadores()
    {
        Fabrica.Reiniciar();
        Nova(feminina: true);
        Assert.True(Fabrica.Feminina);
        // With no player yet, the match's gender is taken and counted as told.
        Assert.True(Fabrica.JaInformouGenero);

        var f = Nova(feminina: true);
        f.CreateMatchCharacter(Jogador(0, false, homem: true), null, 0);
        Assert.False(Fabrica.Feminina);
        Nova(feminina: true); // once a player told, the match setting no longer overrides it
        Assert.False(Fabrica.Feminina);

        Fabrica.Reiniciar();
        // After Reiniciar the gender is unknown again.
        Assert.Null(Fabrica.Feminina);
    }
}
