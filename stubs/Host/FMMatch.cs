/*
 * STAND-IN, not the real host. The game's FM.Match types the plug-in names: the match character
 * factory (built with the match environment, creating each character and its kit as coroutines) and
 * the setups it reads. Fabrica.cs reads these members by name: m_environmentSetup, MatchGender,
 * homeTeamKit/awayTeamKit (teamID = club, kitType), and the iterators' characterSetup (IsGoalkeeper,
 * teamID = side 0/1, EntityKind, IsMale, kitType). FM.Match.Simulation is only imported by the
 * plug-in.
 */
using System.Collections;
using System.Runtime.CompilerServices;
using FM.Graphics.CharacterBuilder.AssetRegistry;
using FM.Graphics.CharacterBuilder.KitCreator;
using SI.Match;
using UnityEngine;
using KitType = FM.Graphics.GraphicsUtils.KitType;

namespace FM.Match
{
    public enum MatchGender { Male = 0, Female = 1 }

    /// <summary>What a character is: a player (goalkeeper or outfield) or a match official.</summary>
    public enum CharacterEntityKind { Player = 0, Referee = 1, AssistantReferee = 2 }

    /// <summary>One side's kit in the match environment: the club and the kit it wears.</summary>
    public class TeamKitSetup : Il2CppSystem.Object
    {
        /// <summary>The club's id.</summary>
        public long teamID;
        /// <summary>The outfield kit worn: Home, Away or Third (0..2).</summary>
        public KitType kitType;
        public KitType goalkeeperKitType;
        /// <summary>Colours of the generic kits, used when the club has no licensed texture.</summary>
        public PlayerKitSetup outfieldKitSetup;
        public PlayerKitSetup goalkeeperKitSetup;
        public Color numberColour = Color.white;
        public Color goalkeeperNumberColour = Color.white;
        /// <summary>The side holds the competition's title (champions' sleeve patch).</summary>
        public bool areChampions;
    }

    /// <summary>The match the characters are built for.</summary>
    public class MatchEnvironmentSetup : Il2CppSystem.Object
    {
        public TeamKitSetup homeTeamKit;
        public TeamKitSetup awayTeamKit;
        public MatchGender MatchGender;
        public int competitionId;
        /// <summary>Generic kits of the officials: the referee's and the assistants'.</summary>
        public PlayerKitSetup refereeKitSetup;
        public PlayerKitSetup assistantKitSetup;

        public TeamKitSetup KitOfSide(int side) => side == 0 ? homeTeamKit : side == 1 ? awayTeamKit : null;
    }

    /// <summary>One character to create.</summary>
    public class MatchCharacterSetup : Il2CppSystem.Object
    {
        public CharacterEntityKind EntityKind;
        /// <summary>The side: 0 home, 1 away (officials: -1).</summary>
        public int teamID;
        public bool IsGoalkeeper;
        public bool IsMale = true;
        public KitType kitType;
        public int shirtNumber;
        public string shirtName = "";

        public override string ToString() => $"{EntityKind} side={teamID} gk={IsGoalkeeper} kit={kitType} #{shirtNumber} {shirtName}";
    }

    /// <summary>
    /// Creates the characters of a match. Each character's kit is written into its slot of a kit
    /// texture array: the club's licensed texture when the game has one for the kit worn, otherwise a
    /// generic kit of the side's setup colours; players get their back number and the competition's
    /// sleeve patch, officials neither.
    /// </summary>
    public class MatchCharacterFactory : Il2CppSystem.Object
    {
        private readonly MatchEnvironmentSetup m_environmentSetup;
        private readonly KitBuilderRegistry m_kitBuilderRegistry;
        private readonly RenderTextureDescriptor m_renderTextureDescriptor;
        private readonly Mesh m_numberProjectionMesh;

        public MatchGender MatchGender => m_environmentSetup != null ? m_environmentSetup.MatchGender : MatchGender.Male;
        public MatchEnvironmentSetup EnvironmentSetup => m_environmentSetup;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public MatchCharacterFactory(MatchEnvironmentSetup environmentSetup, KitBuilderRegistry kitBuilderRegistry, RenderTextureDescriptor renderTextureDescriptor, Mesh numberProjectionMesh)
        {
            m_environmentSetup = environmentSetup;
            m_kitBuilderRegistry = kitBuilderRegistry;
            m_renderTextureDescriptor = renderTextureDescriptor;
            m_numberProjectionMesh = numberProjectionMesh;
        }

        /// <summary>Creates one character: its kit first, in the slot given, then the character itself.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public IEnumerator CreateMatchCharacter(MatchCharacterSetup characterSetup, Texture2DArray renderTarget, int kitTextureIndex)
        {
            if (characterSetup == null) yield break;
            var kit = CreateKitAndCopyToTextureArray(characterSetup, renderTarget, kitTextureIndex);
            while (kit.MoveNext()) yield return kit.Current;
            var personagem = new GameObject(NameOf(characterSetup));
            Hospedeiro.JogoFM.PersonagemCriado(personagem);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public IEnumerator CreateKitAndCopyToTextureArray(MatchCharacterSetup characterSetup, Texture2DArray renderTarget, int kitTextureIndex)
        {
            if (characterSetup == null || renderTarget == null) yield break;
            var env = m_environmentSetup;
            if (characterSetup.EntityKind != CharacterEntityKind.Player)
            {
                var oficial = characterSetup.EntityKind == CharacterEntityKind.Referee ? env?.refereeKitSetup : env?.assistantKitSetup ?? env?.refereeKitSetup;
                var g = KitMaterials.ApplyGenericKitToTextureArray(oficial, m_kitBuilderRegistry, m_renderTextureDescriptor, renderTarget, kitTextureIndex, null, null);
                while (g != null && g.MoveNext()) yield return g.Current;
                yield break;
            }
            var lado = env?.KitOfSide(characterSetup.teamID);
            if (lado == null) yield break;
            bool gk = characterSetup.IsGoalkeeper;
            var tipo = gk ? lado.goalkeeperKitType : lado.kitType;
            var numero = Hospedeiro.JogoFM.TexturaDoNumero(characterSetup.shirtNumber, gk ? lado.goalkeeperNumberColour : lado.numberColour);
            if (KitMaterials.TryGetLicensedKitTextureResourceID(lado.teamID, tipo, out var id) && Hospedeiro.JogoFM.TexturaLicenciada(id) is Texture2D licenciada)
            {
                KitMaterials.ApplyLicensedKitWithNumberToTextureArray(licenciada, numero, m_numberProjectionMesh, m_renderTextureDescriptor, renderTarget, kitTextureIndex);
            }
            else
            {
                var setup = gk ? lado.goalkeeperKitSetup : lado.outfieldKitSetup;
                var g = KitMaterials.ApplyGenericKitToTextureArray(setup, m_kitBuilderRegistry, m_renderTextureDescriptor, renderTarget, kitTextureIndex, numero, m_numberProjectionMesh);
                while (g != null && g.MoveNext()) yield return g.Current;
            }
            var chave = KitMaterials.GetSleeveTextureResourceKey(env.competitionId, lado.areChampions);
            var manga = Hospedeiro.JogoFM.TexturaDaManga(chave, env.competitionId, lado.areChampions);
            if (manga != null) KitMaterials.ApplyKitPatchTexture(manga, renderTarget, kitTextureIndex);
        }

        private static string NameOf(MatchCharacterSetup s) => s.EntityKind switch
        {
            CharacterEntityKind.Referee => "Referee",
            CharacterEntityKind.AssistantReferee => "Assistant Referee",
            _ => (s.teamID == 0 ? "Home " : "Away ") + (s.IsGoalkeeper ? "Goalkeeper" : "Player") + " " + s.shirtNumber,
        };
    }
}

namespace FM.Match.Simulation
{
    /// <summary>The match simulation's state (only its namespace is imported by the plug-in).</summary>
    public class MatchSimulationState : Il2CppSystem.Object { }
}
