/*
 * STAND-IN, not the real host. The game's SI.Match types: PlayerKitSetup (the colours and styles a
 * generic kit is painted from) and the match as the screens carry it (MatchReference, whose teams
 * hold their kits under the names the data bindings use: HomeTeam.KitHome.BackgroundColour ...).
 */
using UnityEngine;
using KitType = FM.Graphics.GraphicsUtils.KitType;

namespace SI.Match
{
    /// <summary>The colours and styles of a generic kit.</summary>
    public class PlayerKitSetup : Il2CppSystem.Object
    {
        public int shirtStyle;
        public Color shirtBackgroundColor = Color.white;
        public Color shirtForegroundColor = Color.white;
        public Color shirtOutlineColor = Color.white;
        public int shortsStyle;
        public Color shortsBackgroundColor = Color.white;
        public Color shortsForegroundColor = Color.white;
        public int socksStyle;
        public Color socksBackgroundColor = Color.white;
        public Color socksForegroundColor = Color.white;
        public int backOfShirtType;

        public override string ToString() => $"PlayerKitSetup(shirt {shirtStyle} {(Color32)shirtBackgroundColor}/{(Color32)shirtForegroundColor}, shorts {shortsStyle} {(Color32)shortsBackgroundColor}, socks {socksStyle} {(Color32)socksBackgroundColor})";
    }

    /// <summary>A club's kit as the match data carries it (bound as Team.KitHome.Field ...).</summary>
    public class MatchKit : Il2CppSystem.Object
    {
        /// <summary>The club's id.</summary>
        public int UniqueId { get; set; }
        public string Name { get; set; } = "";
        public int KitShirtStyle { get; set; }
        public int ShortsStyle { get; set; }
        public int SocksStyle { get; set; }
        public Color BackgroundColour { get; set; }
        public Color ForegroundColour { get; set; }
        public Color OutlineColour { get; set; }
        public Color ShortsBackgroundColour { get; set; }
        public Color ShortsForegroundColour { get; set; }
        public Color SocksBackgroundColour { get; set; }
        public Color SocksForegroundColour { get; set; }
        public Color TextBackgroundColour { get; set; }
        public Color TextColour { get; set; }
        /// <summary>Not bound: which kit this is.</summary>
        public KitType Type { get; set; }

        public static MatchKit From(long clubId, string name, KitType type, PlayerKitSetup s, Color textColour) => new MatchKit
        {
            UniqueId = (int)clubId,
            Name = name ?? "",
            Type = type,
            KitShirtStyle = s.shirtStyle,
            ShortsStyle = s.shortsStyle,
            SocksStyle = s.socksStyle,
            BackgroundColour = s.shirtBackgroundColor,
            ForegroundColour = s.shirtForegroundColor,
            OutlineColour = s.shirtOutlineColor,
            ShortsBackgroundColour = s.shortsBackgroundColor,
            ShortsForegroundColour = s.shortsForegroundColor,
            SocksBackgroundColour = s.socksBackgroundColor,
            SocksForegroundColour = s.socksForegroundColor,
            TextBackgroundColour = s.shirtBackgroundColor,
            TextColour = textColour,
        };

        public override string ToString() => $"MatchKit({UniqueId} {Name})";
    }

    /// <summary>One side of a match with the club's kits.</summary>
    public class MatchTeam : Il2CppSystem.Object
    {
        public int UniqueId { get; set; }
        public string Name { get; set; } = "";
        public MatchKit KitHome { get; set; }
        public MatchKit KitAway { get; set; }
        public MatchKit KitThird { get; set; }
        public MatchKit KitHomeGK { get; set; }
        public MatchKit KitAwayGK { get; set; }
        public MatchKit KitThirdGK { get; set; }
        /// <summary>Not bound: the outfield kit this side wears in the match.</summary>
        public KitType KitWorn { get; set; }

        public MatchKit Kit(KitType type) => type switch
        {
            KitType.Home => KitHome,
            KitType.Away => KitAway,
            KitType.Third => KitThird,
            KitType.GoalkeeperHome => KitHomeGK,
            KitType.GoalkeeperAway => KitAwayGK,
            KitType.GoalkeeperThird => KitThirdGK,
            _ => null,
        };

        public override string ToString() => $"MatchTeam({UniqueId} {Name})";
    }

    /// <summary>A match as screens receive it in their arguments.</summary>
    public class MatchReference : Il2CppSystem.Object
    {
        public int UniqueId { get; set; }
        public MatchTeam HomeTeam { get; set; }
        public MatchTeam AwayTeam { get; set; }
        public int CompetitionId { get; set; }
        public string CompetitionName { get; set; } = "";

        public MatchTeam Team(int side) => side == 0 ? HomeTeam : side == 1 ? AwayTeam : null;

        public override string ToString() => $"MatchReference({HomeTeam?.Name} x {AwayTeam?.Name})";
    }
}
