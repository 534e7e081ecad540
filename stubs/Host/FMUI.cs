/*
 * STAND-IN, not the real host. The game's FM.UI types the plug-in names: the tactics shirt (a kit
 * icon with number and name, redrawn when its bound kit data changes, through KitConvertor and
 * DatabaseObjectImageHelpers), the pass map panel, the momentum and xG charts with their team-colour
 * handlers. FM.UI.Elements, FM.UI.GameElements and FM.Menu.Community are only imported by the
 * plug-in.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using FM.UI.Utility;
using SI.Bindable;
using SI.Match;
using UnityEngine;
using UnityEngine.UIElements;
using KitType = FM.Graphics.GraphicsUtils.KitType;

namespace FM.UI
{
    /// <summary>
    /// A player's shirt on the tactics screen: the kit icon (m_kitImage), the number and the name.
    /// The kit comes from bound data (a MatchKit): the outfield kit or, for the goalkeeper, the
    /// goalkeeper kit. A licensed 2D kit is shown as it is; otherwise the icon's mask is coloured
    /// with the kit's background, foreground and outline.
    /// </summary>
    public class FMTacticsShirt : VisualElement
    {
        public SI.UI.Image m_kitImage;
        public bool m_isGoalkeeper;
        public TypedValue m_goalkeeperData;
        public TypedValue m_outfieldData;
        public SIText m_shirtNumberText;
        public SIText m_shirtNameText;

        public FMTacticsShirt()
        {
            name = "FMTacticsShirt";
            AddToClassList("fm-tactics-shirt");
            m_kitImage = new SI.UI.Image { name = "KitImage" };
            m_shirtNumberText = new SIText { name = "ShirtNumber" };
            m_shirtNameText = new SIText { name = "ShirtName" };
            Add(m_kitImage);
            m_kitImage.Add(m_shirtNumberText);
            Add(m_shirtNameText);
        }

        public void SetPlayer(int shirtNumber, string shirtName)
        {
            m_shirtNumberText.text = shirtNumber > 0 ? shirtNumber.ToString() : "";
            m_shirtNameText.text = shirtName ?? "";
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnOutfieldKitDataChanged(TypedValue value)
        {
            m_outfieldData = value;
            if (!m_isGoalkeeper) Redraw();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnGoalKeeperDataChanged(TypedValue value)
        {
            m_goalkeeperData = value;
            if (m_isGoalkeeper) Redraw();
        }

        private void Redraw()
        {
            var dado = m_isGoalkeeper ? m_goalkeeperData : m_outfieldData;
            if (dado == null || dado.IsNull || m_kitImage == null) return;
            var convertor = new KitConvertor(dado, m_isGoalkeeper);
            if (!convertor.IsValid) return;
            var licenciado = DatabaseObjectImageHelpers.GetLicensedKit2DResourceID(convertor.TeamId, convertor.KitType);
            var licenciada = licenciado != null ? Hospedeiro.JogoFM.TexturaKit2D(licenciado) : null;
            if (licenciada != null)
            {
                m_kitImage.Mascara = null;
                m_kitImage.image = licenciada;
                m_kitImage.tintColor = Color.white;
            }
            else
            {
                var referencia = DatabaseObjectImageHelpers.GetKit2DResourceID(convertor);
                var endereco = DatabaseObjectImageHelpers.ConvertDynamicReferenceToAddressableID(referencia, convertor.TeamId, (int)convertor.KitType, 64, 64);
                m_kitImage.Mascara = Hospedeiro.JogoFM.MascaraKit2D(endereco, convertor.ShirtStyle);
                m_kitImage.image = m_kitImage.Mascara;
                m_kitImage.tintColor = Color.white;
                m_kitImage.SetupImageColourReplacements(convertor.BackgroundColour, convertor.ForegroundColour, convertor.OutlineColour);
                m_kitImage.ReapplyImageFromAddressableID();
            }
            if (m_shirtNumberText != null) m_shirtNumberText.style.color = new StyleColor(convertor.TextColour);
        }
    }

    /// <summary>The pass map: m_colours holds the colours its lines are drawn with (home, away ...).</summary>
    public class FMPassMapPanel : VisualElement
    {
        public Color[] m_colours = new Color[0];

        public FMPassMapPanel() { name = "FMPassMapPanel"; }

        public void SetTeamColours(Color home, Color away)
        {
            m_colours = new[] { home, away, Color.Lerp(home, Color.white, 0.5f), Color.Lerp(away, Color.white, 0.5f) };
            MarkDirtyRepaint();
        }
    }

    /// <summary>The momentum chart, drawn in the two team colours.</summary>
    public class FMMatchMomentumChart : VisualElement
    {
        /// <summary>The auto-properties' storage, under the names the interop gives them.</summary>
        public Color _HomeTeamColour_k__BackingField { get; set; } = Color.white;
        public Color _AwayTeamColour_k__BackingField { get; set; } = Color.white;

        public Color HomeTeamColour { get => _HomeTeamColour_k__BackingField; set => _HomeTeamColour_k__BackingField = value; }
        public Color AwayTeamColour { get => _AwayTeamColour_k__BackingField; set => _AwayTeamColour_k__BackingField = value; }

        public FMMatchMomentumChart() { name = "FMMatchMomentumChart"; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnHomeTeamColourValueChanged(Color colour)
        {
            HomeTeamColour = colour;
            MarkDirtyRepaint();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnAwayTeamColourValueChanged(Color colour)
        {
            AwayTeamColour = colour;
            MarkDirtyRepaint();
        }
    }

    /// <summary>One point of the xG story chart.</summary>
    public class MatchStoryDatapoint : Il2CppSystem.Object
    {
        public float Minute;
        public float Value;
        public Color Colour;
    }

    /// <summary>One team's line of the xG story chart.</summary>
    public class MatchStoryChartData : Il2CppSystem.Object
    {
        public readonly List<MatchStoryDatapoint> Datapoints = new List<MatchStoryDatapoint>();
    }

    /// <summary>The xG story chart: each team's line and its points in the team's colour.</summary>
    public class FMXGMatchStoryChart : VisualElement
    {
        public Color m_homeColour = Color.white;
        public Color m_awayColour = Color.white;
        public MatchStoryChartData HomeChartData { get; set; } = new MatchStoryChartData();
        public MatchStoryChartData AwayChartData { get; set; } = new MatchStoryChartData();

        public FMXGMatchStoryChart() { name = "FMXGMatchStoryChart"; }

        public void UpdateDatapointsWithColourChange(MatchStoryChartData chartData, Color colour)
        {
            if (chartData == null) return;
            foreach (var p in chartData.Datapoints) p.Colour = colour;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnHomeTeamColourValueChanged(Color colour)
        {
            m_homeColour = colour;
            UpdateDatapointsWithColourChange(HomeChartData, colour);
            MarkDirtyRepaint();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnAwayTeamColourValueChanged(Color colour)
        {
            m_awayColour = colour;
            UpdateDatapointsWithColourChange(AwayChartData, colour);
            MarkDirtyRepaint();
        }
    }

    /// <summary>Image ids of database objects (kits) for the 2D screens.</summary>
    public static class DatabaseObjectImageHelpers
    {
        /// <summary>The generic 2D kit's dynamic reference: style and colours.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string GetKit2DResourceID(KitConvertor kit)
        {
            if (kit == null) return null;
            return $"dynamic://kit2d/{kit.ShirtStyle}/{Hex(kit.BackgroundColour)}/{Hex(kit.ForegroundColour)}/{Hex(kit.OutlineColour)}";
        }

        /// <summary>The club's licensed 2D kit, or null when the game has none.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string GetLicensedKit2DResourceID(long teamId, KitType kitType)
            => Hospedeiro.JogoFM.IdKit2D(teamId, kitType);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string ConvertDynamicReferenceToAddressableID(string dynamicReference, long objectId, int objectVariant, int width, int height)
        {
            if (string.IsNullOrEmpty(dynamicReference)) return null;
            var semEsquema = dynamicReference.StartsWith("dynamic://") ? dynamicReference.Substring("dynamic://".Length) : dynamicReference;
            return $"addressable/{semEsquema}@{objectId}.{objectVariant}/{width}x{height}";
        }

        private static string Hex(Color c)
        {
            Color32 b = c;
            return $"{b.r:X2}{b.g:X2}{b.b:X2}";
        }
    }
}

namespace FM.UI.Utility
{
    /// <summary>Reads a bound kit (a MatchKit) into what the 2D kit icon needs.</summary>
    public class KitConvertor : Il2CppSystem.Object
    {
        public bool IsValid { get; }
        public bool IsGoalkeeper { get; }
        public long TeamId { get; }
        public KitType KitType { get; }
        public int ShirtStyle { get; }
        public Color32 BackgroundColour { get; }
        public Color32 ForegroundColour { get; }
        public Color32 OutlineColour { get; }
        public Color TextColour { get; } = Color.white;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public KitConvertor(TypedValue kitData, bool isGoalkeeper)
        {
            IsGoalkeeper = isGoalkeeper;
            if (kitData?.Get() is not MatchKit kit) return;
            IsValid = true;
            TeamId = kit.UniqueId;
            KitType = kit.Type;
            ShirtStyle = kit.KitShirtStyle;
            BackgroundColour = kit.BackgroundColour;
            ForegroundColour = kit.ForegroundColour;
            OutlineColour = kit.OutlineColour;
            TextColour = kit.TextColour;
        }

        public override string ToString() => IsValid ? $"KitConvertor({TeamId} {KitType} style {ShirtStyle})" : "KitConvertor(empty)";
    }
}

namespace FM.UI.Elements
{
    /// <summary>A game panel with tabs (only its namespace is imported by the plug-in).</summary>
    public class FMTabbedPanel : VisualElement { }
}

namespace FM.UI.GameElements
{
    /// <summary>A club badge element (only its namespace is imported by the plug-in).</summary>
    public class FMClubBadge : VisualElement { }
}

namespace FM.Menu.Community
{
    /// <summary>The community menu (only its namespace is imported by the plug-in).</summary>
    public class CommunityMenuPanel : VisualElement { }
}
