/*
 * STAND-IN, not the real host. The game's FM.Graphics types the plug-in names: the kit types, the kit
 * writers of KitMaterials (licensed texture, generic kit from setup colours, sleeve patch), the ball
 * manager and ball locator, and the stadium's adboards generator. Each hooked method does the plain
 * thing the game does, on the CPU: nothing is rendered, the pixels land in the texture arrays.
 * Game data (licensed kits, patches, balls) comes from Hospedeiro.JogoFM, filled by the game stand-in
 * program.
 */
using System.Collections;
using System.Runtime.CompilerServices;
using FM.Graphics.CharacterBuilder.AssetRegistry;
using SI.Match;
using UnityEngine;
using KitType = FM.Graphics.GraphicsUtils.KitType;

namespace FM.Graphics
{
    public static class GraphicsUtils
    {
        /// <summary>
        /// The kit a character wears. Outfield kits are 0..2 (home, away, third), the order the match
        /// environment uses; goalkeeper kits follow, their names holding "Goalkeeper".
        /// </summary>
        public enum KitType
        {
            Home = 0,
            Away = 1,
            Third = 2,
            GoalkeeperHome = 3,
            GoalkeeperAway = 4,
            GoalkeeperThird = 5,
        }

        public static bool IsGoalkeeperKit(KitType kitType) => kitType >= KitType.GoalkeeperHome;

        /// <summary>The goalkeeper kit worn with an outfield kit (home -> GoalkeeperHome) and back.</summary>
        public static KitType GoalkeeperKitFor(KitType outfield) => IsGoalkeeperKit(outfield) ? outfield : outfield + 3;
        public static KitType OutfieldKitFor(KitType kitType) => IsGoalkeeperKit(kitType) ? kitType - 3 : kitType;

        /// <summary>"home", "away" or "third", as the game's resource names spell it.</summary>
        public static string SlotName(KitType kitType) => OutfieldKitFor(kitType) switch
        {
            KitType.Away => "away",
            KitType.Third => "third",
            _ => "home",
        };
    }
}

namespace FM.Graphics.CharacterBuilder.AssetRegistry
{
    /// <summary>The assets the kit builder draws generic kits with (opaque to the plug-in).</summary>
    public class KitBuilderRegistry : UnityEngine.Object
    {
        public KitBuilderRegistry() { name = "KitBuilderRegistry"; }
    }
}

namespace FM.Graphics.CharacterBuilder.KitCreator
{
    /// <summary>
    /// Writes a character's kit into one slice of a kit texture array: a licensed texture scaled to
    /// the slice, or a generic kit painted from the setup colours; then the back number and the
    /// sleeve patch.
    /// </summary>
    public static class KitMaterials
    {
        /// <summary>The game's licensed kit for a club and kit type; the id is the texture's resource name.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool TryGetLicensedKitTextureResourceID(long teamID, KitType kitType, out string resourceID)
        {
            resourceID = Hospedeiro.JogoFM.IdLicenciado(teamID, kitType);
            return resourceID != null;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void ApplyLicensedKitWithNumberToTextureArray(Texture2D licensedTexture, Texture2D kitNumberTexture, Mesh numberProjectionMesh, RenderTextureDescriptor renderTextureDescriptor, Texture2DArray renderTarget, int kitTextureIndex)
        {
            if (renderTarget == null || licensedTexture == null) return;
            int w = renderTarget.width, h = renderTarget.height;
            var px = Hospedeiro.PixelsFM.Ler(licensedTexture, w, h);
            Hospedeiro.PixelsFM.DesenharNumero(px, w, h, kitNumberTexture, numberProjectionMesh);
            Hospedeiro.PixelsFM.EscreverFatia(renderTarget, kitTextureIndex, px);
        }

        /// <summary>
        /// Paints the kit of the setup: shirt background over the shirt, its foreground in the
        /// style's detail, the outline at the collar; shorts and socks in their regions (the regions
        /// of a 1024 kit layout); then the number. The slice is written before the first yield.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static IEnumerator ApplyGenericKitToTextureArray(PlayerKitSetup playerKitSetup, KitBuilderRegistry kitBuilderRegistry, RenderTextureDescriptor renderTextureDescriptor, Texture2DArray renderTarget, int kitTextureIndex, Texture2D kitNumberTexture, Mesh numberProjectionMesh)
        {
            if (renderTarget == null || playerKitSetup == null) yield break;
            int w = renderTarget.width, h = renderTarget.height;
            var px = Hospedeiro.PixelsFM.KitGenerico(playerKitSetup, w, h);
            Hospedeiro.PixelsFM.DesenharNumero(px, w, h, kitNumberTexture, numberProjectionMesh);
            Hospedeiro.PixelsFM.EscreverFatia(renderTarget, kitTextureIndex, px);
            yield return null;
        }

        /// <summary>Paints the competition patch on the sleeve (a fixed rectangle of the 1024 layout).</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void ApplyKitPatchTexture(Texture2D texture, Texture2DArray renderTarget, int kitTextureIndex)
        {
            if (texture == null || renderTarget == null) return;
            int w = renderTarget.width, h = renderTarget.height;
            var px = Hospedeiro.PixelsFM.LerFatia(renderTarget, kitTextureIndex);
            Hospedeiro.PixelsFM.Colar(px, w, h, texture, Hospedeiro.PixelsFM.RetanguloManga, true);
            Hospedeiro.PixelsFM.EscreverFatia(renderTarget, kitTextureIndex, px);
        }

        /// <summary>The resource key of a competition's sleeve patch, e.g. "sleeve_patch_11" or "sleeve_patch_11_champions".</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string GetSleeveTextureResourceKey(int competitionId, bool areChampions)
            => "sleeve_patch_" + competitionId + (areChampions ? "_champions" : "");
    }
}

namespace FM.Graphics.Props
{
    /// <summary>An asset load in flight: Result is set once IsCompleted.</summary>
    public class AssetLoadHandle<T> : Il2CppSystem.Object where T : class
    {
        public bool IsCompleted { get; internal set; }
        public T Result { get; internal set; }
        public string Key { get; internal set; }
    }

    /// <summary>
    /// Loads the competition's ball textures (colour, normal, occlusion) and puts them on the balls
    /// of the scene through their BallLocator.
    /// </summary>
    public class BallManager : MonoBehaviour
    {
        public AssetLoadHandle<Texture2D> m_albedoResourceHandle;
        public AssetLoadHandle<Texture2D> m_normalResourceHandle;
        public AssetLoadHandle<Texture2D> m_aoResourceHandle;
        public int m_competitionId;
        public bool m_isWinterBall;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void LoadBallAssets(int competitionId, bool isWinterBall)
        {
            m_competitionId = competitionId;
            m_isWinterBall = isWinterBall;
            var (albedo, normal, ao) = Hospedeiro.JogoFM.TexturasDaBola(competitionId, isWinterBall);
            m_albedoResourceHandle = new AssetLoadHandle<Texture2D> { Key = albedo?.name, Result = albedo, IsCompleted = true };
            m_normalResourceHandle = new AssetLoadHandle<Texture2D> { Key = normal?.name, Result = normal, IsCompleted = true };
            m_aoResourceHandle = new AssetLoadHandle<Texture2D> { Key = ao?.name, Result = ao, IsCompleted = true };
        }

        public void ApplyTo(BallLocator locator)
        {
            if (locator == null) return;
            if (m_albedoResourceHandle?.Result != null) locator.SetTexture(m_albedoResourceHandle.Result);
            if (m_normalResourceHandle?.Result != null) locator.SetNormalTexture(m_normalResourceHandle.Result);
            if (m_aoResourceHandle?.Result != null) locator.SetAOTexture(m_aoResourceHandle.Result);
        }
    }

    /// <summary>Marks a ball in the scene; its material takes the textures the ball manager loads.</summary>
    public class BallLocator : MonoBehaviour
    {
        public static int BaseMapProperty = Hospedeiro.PixelsFM.Propriedade("_BaseMap");
        public static int NormalMapProperty = Hospedeiro.PixelsFM.Propriedade("_BumpMap");
        public static int OcclusionMapProperty = Hospedeiro.PixelsFM.Propriedade("_OcclusionMap");

        public Material m_material;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetTexture(Texture2D texture)
        {
            if (m_material != null) m_material.SetTexture(BaseMapProperty, texture);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetNormalTexture(Texture2D texture)
        {
            if (m_material != null) m_material.SetTexture(NormalMapProperty, texture);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetAOTexture(Texture2D texture)
        {
            if (m_material != null) m_material.SetTexture(OcclusionMapProperty, texture);
        }
    }
}

namespace FM.Graphics.StadiumBuilder
{
    /// <summary>Builds the stadium's adboards; SetMatchDetails tells it the competition and country.</summary>
    public class AdboardsGenerator : MonoBehaviour
    {
        public int m_competitionId, m_subCompetitionId, m_nationId;
        public long m_homeTeamId, m_awayTeamId;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetMatchDetails(int competitionId, int subCompetitionId, int nationId, long homeTeamId, long awayTeamId)
        {
            m_competitionId = competitionId;
            m_subCompetitionId = subCompetitionId;
            m_nationId = nationId;
            m_homeTeamId = homeTeamId;
            m_awayTeamId = awayTeamId;
        }
    }
}
