/*
 * STAND-IN, not the real host. The game's SI.Bindable types the plug-in uses: TypedValue (a bound
 * value and its text), SIStyleSetter (an element coloured from a bound colour, through setters the
 * plug-in hooks), SIText and Charts.DefaultLegend.
 */
using System;
using System.Globalization;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UIElements;

namespace SI.Bindable
{
    /// <summary>
    /// A value with its field name and type name. AsString gives the game's text, e.g.
    /// "UniqueId: Int32 = 10017" or "BackgroundColour: Color = (210,174,57)". A value wrapping an
    /// object (Get) may name a Fonte: the store path its fields live under.
    /// </summary>
    public class TypedValue : Il2CppSystem.Object
    {
        public string Nome;
        public string Tipo;
        public object Valor;
        /// <summary>Stand-in: when set, "path.Field" below this value resolves as Fonte + ".Field" in the store.</summary>
        public string Fonte;

        public TypedValue(string nome, string tipo, object valor)
        {
            Nome = nome;
            Valor = valor;
            Tipo = tipo ?? TipoDe(valor);
        }

        /// <summary>Stand-in: wraps a game object; fonte, if given, is the store path of its fields.</summary>
        public static TypedValue Objeto(Il2CppSystem.Object obj, string fonte = null)
            => new TypedValue(obj?.GetType().Name, null, obj) { Fonte = fonte };

        public bool IsNull => Valor == null && Fonte == null;

        public Il2CppSystem.Object Get() => Valor as Il2CppSystem.Object;

        public string AsString() => $"{Nome}: {Tipo} = {Formatar(Valor)}";

        public override string ToString() => AsString();

        private static string TipoDe(object v) => v switch
        {
            null => "Null",
            Color or Color32 => "Color",
            Enum e => Enum.GetUnderlyingType(e.GetType()).Name,
            _ => v.GetType().Name,
        };

        private static string Formatar(object v)
        {
            switch (v)
            {
                case null: return "null";
                case Color32 c: return $"({c.r},{c.g},{c.b})";
                case Color c: Color32 b = c; return $"({b.r},{b.g},{b.b})";
                case Enum e: return Convert.ToInt64(e, CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture);
                case bool x: return x ? "True" : "False";
                case IFormattable f: return f.ToString(null, CultureInfo.InvariantCulture);
                default: return v.ToString();
            }
        }
    }

    /// <summary>The store path an SIStyleSetter takes a colour from.</summary>
    public class DataLink : Il2CppSystem.Object
    {
        public string m_path;
        public string Path { get => m_path; set => m_path = value; }
        public DataLink() { }
        public DataLink(string path) { m_path = path; }
    }

    /// <summary>
    /// An element whose colours come from bound data. The game calls one setter per colour it
    /// receives; each sets that colour on the element's style.
    /// </summary>
    public class SIStyleSetter : VisualElement
    {
        public DataLink PrimaryColorDataLink { get; set; } = new DataLink();
        public DataLink SecondaryColorDataLink { get; set; } = new DataLink();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetElementBackgroundColor(Color color) => Fundo(color);
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetElementBackgroundColor32(Color32 color) => Fundo(color);
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void BindColorToForeground(Color color) => Frente(color);
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void BindColorToForeground32(Color32 color) => Frente(color);
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void BindColorToTint(Color color) => Tinta(color);
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void BindColorToTint32(Color32 color) => Tinta(color);
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetElementBorderColor(Color color) => Borda(color);
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetElementBorderColor32(Color32 color) => Borda(color);

        private void Fundo(Color c) => style.backgroundColor = c;
        private void Frente(Color c) => style.color = c;
        private void Tinta(Color c) => style.unityBackgroundImageTintColor = c;
        private void Borda(Color c) => style.borderTopColor = style.borderRightColor = style.borderBottomColor = style.borderLeftColor = c;

        /// <summary>
        /// Stand-in: what the game does when the bound data arrives: the primary link's colour
        /// through SetElementBackgroundColor, the secondary's through BindColorToForeground.
        /// Returns how many of the two it found.
        /// </summary>
        public int AplicarDados(SI.Core.Bindings dados)
        {
            int n = 0;
            if (CorDe(dados, PrimaryColorDataLink, out var p)) { SetElementBackgroundColor(p); n++; }
            if (CorDe(dados, SecondaryColorDataLink, out var s)) { BindColorToForeground(s); n++; }
            return n;
        }

        private static bool CorDe(SI.Core.Bindings dados, DataLink link, out Color cor)
        {
            cor = default;
            var v = string.IsNullOrEmpty(link?.m_path) ? null : dados?.Ler(link.m_path);
            switch (v?.Valor)
            {
                case Color c: cor = c; return true;
                case Color32 c32: cor = c32; return true;
                default: return false;
            }
        }
    }

    /// <summary>The game's text element.</summary>
    public class SIText : TextElement
    {
        public void SetTextColour(Color colour) => style.color = colour;
    }
}

namespace SI.Bindable.Charts
{
    /// <summary>A chart's legend.</summary>
    public class DefaultLegend : VisualElement { }
}
