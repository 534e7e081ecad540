/*
 * STAND-IN, not the real host. The rest of UnityEngine's core that the plug-in touches:
 * Application, Resources, ColorUtility, Sprite, Font and the small enums shared with UI Toolkit
 * (ScaleMode, TextAnchor, FontStyle). UnityEngine.SceneManagement is only imported by the plug-in.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine
{
    public enum ScaleMode { StretchToFill = 0, ScaleAndCrop = 1, ScaleToFit = 2 }
    public enum TextAnchor { UpperLeft = 0, UpperCenter = 1, UpperRight = 2, MiddleLeft = 3, MiddleCenter = 4, MiddleRight = 5, LowerLeft = 6, LowerCenter = 7, LowerRight = 8 }
    public enum FontStyle { Normal = 0, Bold = 1, Italic = 2, BoldAndItalic = 3 }

    public static partial class Application
    {
        /// <summary>URLs the plug-in asked to open, in order; the stand-in only records and prints them.</summary>
        public static readonly List<string> UrlsAbertas = new List<string>();

        public static void OpenURL(string url)
        {
            lock (UrlsAbertas) UrlsAbertas.Add(url);
            Console.WriteLine("[Application.OpenURL] " + url);
        }
    }

    public static partial class Resources
    {
        /// <summary>Every live object of the type, loaded assets and inactive ones included.</summary>
        public static Il2CppReferenceArray<Object> FindObjectsOfTypeAll(Il2CppSystem.Type type)
        {
            lock (Object.Vivos)
                return new Il2CppReferenceArray<Object>(Object.Vivos.Where(o => !o.destruido && type.Gerenciado.IsInstanceOfType(o)).ToArray());
        }
    }

    public static partial class ColorUtility
    {
        private static readonly Dictionary<string, Color32> nomes = new Dictionary<string, Color32>(StringComparer.OrdinalIgnoreCase)
        {
            ["red"] = new Color32(255, 0, 0, 255), ["cyan"] = new Color32(0, 255, 255, 255), ["blue"] = new Color32(0, 0, 255, 255),
            ["darkblue"] = new Color32(0, 0, 160, 255), ["lightblue"] = new Color32(173, 216, 230, 255), ["purple"] = new Color32(128, 0, 128, 255),
            ["yellow"] = new Color32(255, 255, 0, 255), ["lime"] = new Color32(0, 255, 0, 255), ["fuchsia"] = new Color32(255, 0, 255, 255),
            ["white"] = new Color32(255, 255, 255, 255), ["silver"] = new Color32(192, 192, 192, 255), ["grey"] = new Color32(128, 128, 128, 255),
            ["black"] = new Color32(0, 0, 0, 255), ["orange"] = new Color32(255, 165, 0, 255), ["brown"] = new Color32(165, 42, 42, 255),
            ["maroon"] = new Color32(128, 0, 0, 255), ["green"] = new Color32(0, 128, 0, 255), ["olive"] = new Color32(128, 128, 0, 255),
            ["navy"] = new Color32(0, 0, 128, 255), ["teal"] = new Color32(0, 128, 128, 255), ["aqua"] = new Color32(0, 255, 255, 255),
            ["magenta"] = new Color32(255, 0, 255, 255),
        };

        /// <summary>"#RGB", "#RRGGBB", "#RGBA", "#RRGGBBAA" or one of Unity's colour names; on failure color is default.</summary>
        public static bool TryParseHtmlString(string htmlString, out Color color)
        {
            color = default;
            if (string.IsNullOrEmpty(htmlString)) return false;
            if (htmlString[0] != '#')
            {
                if (!nomes.TryGetValue(htmlString, out var n)) return false;
                color = n;
                return true;
            }
            var h = htmlString.Substring(1);
            if (h.Length is 3 or 4) h = string.Concat(h.Select(c => new string(c, 2)));
            if (h.Length is not (6 or 8) || !uint.TryParse(h, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var v)) return false;
            if (h.Length == 6) v = (v << 8) | 0xFF;
            color = new Color32((byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v);
            return true;
        }
    }

    public partial class Sprite
    {
        private Texture2D textura;
        private Rect retangulo;

        public Texture2D texture => textura != null ? textura : null;
        public Rect textureRect => retangulo;
    }

    public partial class Font : Object { }
}

namespace UnityEngine.SceneManagement
{
    public static partial class SceneManager { }
}
