/*
 * STAND-IN, not the real host. UI Toolkit's inline style (IStyle, a reference type, so nested object
 * initialisers such as `new VisualElement { style = { flexGrow = 1 } }` work), its value types
 * (StyleLength, StyleFloat, StyleColor, StyleEnum<T>, ...) with Unity's implicit conversions, and
 * the enums the plug-in uses. A value whose keyword is Null clears the inline value, as in Unity;
 * an unset property reads back with keyword Null.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine.TextCore.Text;

namespace UnityEngine.UIElements
{
    public enum StyleKeyword { Undefined = 0, Null = 1, Auto = 2, None = 3, Initial = 4 }
    public enum LengthUnit { Pixel = 0, Percent = 1 }
    public enum AngleUnit { Degree = 0, Gradian = 1, Radian = 2, Turn = 3 }
    public enum Position { Relative = 0, Absolute = 1 }
    public enum FlexDirection { Column = 0, ColumnReverse = 1, Row = 2, RowReverse = 3 }
    public enum Align { Auto = 0, FlexStart = 1, Center = 2, FlexEnd = 3, Stretch = 4 }
    public enum Justify { FlexStart = 0, Center = 1, FlexEnd = 2, SpaceBetween = 3, SpaceAround = 4 }
    public enum Wrap { NoWrap = 0, Wrap = 1, WrapReverse = 2 }
    public enum WhiteSpace { Normal = 0, NoWrap = 1 }
    public enum DisplayStyle { Flex = 0, None = 1 }
    public enum Visibility { Visible = 0, Hidden = 1 }
    public enum Overflow { Visible = 0, Hidden = 1 }
    public enum PickingMode { Position = 0, Ignore = 1 }

    /// <summary>What every Style* value has: a keyword; Null means no inline value.</summary>
    internal interface IValorDeEstilo { StyleKeyword keyword { get; } }

    public struct Length : IEquatable<Length>
    {
        public float value { get; set; }
        public LengthUnit unit { get; set; }
        public Length(float value) : this(value, LengthUnit.Pixel) { }
        public Length(float value, LengthUnit unit) { this.value = value; this.unit = unit; }
        public static Length Percent(float value) => new Length(value, LengthUnit.Percent);
        public bool Equals(Length o) => value.Equals(o.value) && unit == o.unit;
        public override bool Equals(object o) => o is Length l && Equals(l);
        public override int GetHashCode() => HashCode.Combine(value, unit);
        public static bool operator ==(Length a, Length b) => a.Equals(b);
        public static bool operator !=(Length a, Length b) => !a.Equals(b);
        /// <summary>
        /// Formats with the current culture and always appends px, so 1.5 pixels can read "1,5px"
        /// and a zero length reads "0px". Unity's Length formats with the invariant culture and
        /// leaves px off a zero pixel length.
        /// </summary>
        public override string ToString() => unit == LengthUnit.Percent ? $"{value}%" : $"{value}px";
    }

    public struct Angle : IEquatable<Angle>
    {
        public float value { get; set; }
        public AngleUnit unit { get; set; }
        public Angle(float value) : this(value, AngleUnit.Degree) { }
        public Angle(float value, AngleUnit unit) { this.value = value; this.unit = unit; }
        public bool Equals(Angle o) => value.Equals(o.value) && unit == o.unit;
        public override bool Equals(object o) => o is Angle a && Equals(a);
        public override int GetHashCode() => HashCode.Combine(value, unit);
        /// <summary>
        /// Appends the enum name to the number, so 90 degrees reads "90Degree". Unity's Angle
        /// writes a CSS unit such as deg instead.
        /// </summary>
        public override string ToString() => $"{value}{unit}";
    }

    public struct Rotate
    {
        public Angle angle { get; set; }
        public Vector3 axis { get; set; }
        public Rotate(Angle angle) { this.angle = angle; axis = new Vector3(0f, 0f, 1f); }
        public override string ToString() => angle.ToString();
    }

    public struct Scale
    {
        public Vector3 value { get; set; }
        public Scale(Vector3 scale) { value = scale; }
        public override string ToString() => $"{value.x} {value.y}";
    }

    public struct Translate
    {
        public Length x { get; set; }
        public Length y { get; set; }
        public float z { get; set; }
        public Translate(Length x, Length y) : this(x, y, 0f) { }
        public Translate(Length x, Length y, float z) { this.x = x; this.y = y; this.z = z; }
        public override string ToString() => $"{x} {y}";
    }

    /// <summary>A background image: a texture, a sprite, a render texture or a vector image.</summary>
    public struct Background : IEquatable<Background>
    {
        public Texture2D texture { get; set; }
        public Sprite sprite { get; set; }
        public RenderTexture renderTexture { get; set; }
        public VectorImage vectorImage { get; set; }
        public static Background FromTexture2D(Texture2D t) => new Background { texture = t };
        public bool Equals(Background o) => ReferenceEquals(texture, o.texture) && ReferenceEquals(sprite, o.sprite) && ReferenceEquals(renderTexture, o.renderTexture) && ReferenceEquals(vectorImage, o.vectorImage);
        public override bool Equals(object o) => o is Background b && Equals(b);
        public override int GetHashCode() => HashCode.Combine(texture, sprite, renderTexture, vectorImage);
        public static bool operator ==(Background a, Background b) => a.Equals(b);
        public static bool operator !=(Background a, Background b) => !a.Equals(b);
    }

    /// <summary>A font, either a legacy Font or a TextCore FontAsset.</summary>
    public struct FontDefinition : IEquatable<FontDefinition>
    {
        public Font font { get; set; }
        public FontAsset fontAsset { get; set; }
        public bool Equals(FontDefinition o) => ReferenceEquals(font, o.font) && ReferenceEquals(fontAsset, o.fontAsset);
        public override bool Equals(object o) => o is FontDefinition f && Equals(f);
        public override int GetHashCode() => HashCode.Combine(font, fontAsset);
    }

    // ---- Style* values: each holds a value and a keyword (Undefined when the value counts) ----

    public struct StyleLength : IValorDeEstilo, IEquatable<StyleLength>
    {
        public Length value { get; set; }
        public StyleKeyword keyword { get; set; }
        public StyleLength(float v) : this(new Length(v), StyleKeyword.Undefined) { }
        public StyleLength(Length v) : this(v, StyleKeyword.Undefined) { }
        public StyleLength(StyleKeyword keyword) : this(default, keyword) { }
        private StyleLength(Length v, StyleKeyword k) { value = v; keyword = k; }
        /// <summary>
        /// None of the Style* types here converts implicitly from StyleKeyword, unlike Unity, where
        /// `style.width = StyleKeyword.Null` compiles. Here a keyword needs the explicit
        /// constructor, as in `new StyleLength(StyleKeyword.Null)`.
        /// </summary>
        public static implicit operator StyleLength(float v) => new StyleLength(v);
        public static implicit operator StyleLength(Length v) => new StyleLength(v);
        public bool Equals(StyleLength o) => keyword == o.keyword && value == o.value;
        public override bool Equals(object o) => o is StyleLength s && Equals(s);
        public override int GetHashCode() => HashCode.Combine(value, keyword);
        public override string ToString() => keyword == StyleKeyword.Undefined ? value.ToString() : keyword.ToString();
    }

    public struct StyleFloat : IValorDeEstilo, IEquatable<StyleFloat>
    {
        public float value { get; set; }
        public StyleKeyword keyword { get; set; }
        public StyleFloat(float v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleFloat(StyleKeyword keyword) { value = 0f; this.keyword = keyword; }
        public static implicit operator StyleFloat(float v) => new StyleFloat(v);
        public bool Equals(StyleFloat o) => keyword == o.keyword && value.Equals(o.value);
        public override bool Equals(object o) => o is StyleFloat s && Equals(s);
        public override int GetHashCode() => HashCode.Combine(value, keyword);
        public override string ToString() => keyword == StyleKeyword.Undefined ? value.ToString() : keyword.ToString();
    }

    public struct StyleInt : IValorDeEstilo, IEquatable<StyleInt>
    {
        public int value { get; set; }
        public StyleKeyword keyword { get; set; }
        /// <summary>
        /// This stub offers only the keyword constructor. Unity's StyleInt also has an int
        /// constructor and an implicit conversion from int.
        /// </summary>
        public StyleInt(StyleKeyword keyword) { value = 0; this.keyword = keyword; }
        public bool Equals(StyleInt o) => keyword == o.keyword && value == o.value;
        public override bool Equals(object o) => o is StyleInt s && Equals(s);
        public override int GetHashCode() => HashCode.Combine(value, keyword);
    }

    public struct StyleColor : IValorDeEstilo, IEquatable<StyleColor>
    {
        public Color value { get; set; }
        public StyleKeyword keyword { get; set; }
        public StyleColor(Color v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleColor(StyleKeyword keyword) { value = new Color(0f, 0f, 0f, 0f); this.keyword = keyword; }
        public static implicit operator StyleColor(Color v) => new StyleColor(v);
        /// <summary>
        /// Compares the four channels exactly. Unity's StyleColor compares with Color ==, which
        /// counts two colours as equal when they differ only by a tiny amount.
        /// </summary>
        public bool Equals(StyleColor o) => keyword == o.keyword && value.r == o.value.r && value.g == o.value.g && value.b == o.value.b && value.a == o.value.a;
        public override bool Equals(object o) => o is StyleColor s && Equals(s);
        public override int GetHashCode() => HashCode.Combine(value.r, value.g, value.b, value.a, keyword);
        public override string ToString() => keyword == StyleKeyword.Undefined ? value.ToString() : keyword.ToString();
    }

    public struct StyleEnum<T> : IValorDeEstilo, IEquatable<StyleEnum<T>> where T : struct, IConvertible
    {
        public T value { get; set; }
        public StyleKeyword keyword { get; set; }
        public StyleEnum(T v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleEnum(StyleKeyword keyword) { value = default; this.keyword = keyword; }
        public static implicit operator StyleEnum<T>(T v) => new StyleEnum<T>(v);
        public bool Equals(StyleEnum<T> o) => keyword == o.keyword && EqualityComparer<T>.Default.Equals(value, o.value);
        public override bool Equals(object o) => o is StyleEnum<T> s && Equals(s);
        public override int GetHashCode() => HashCode.Combine(value, keyword);
        public static bool operator ==(StyleEnum<T> a, StyleEnum<T> b) => a.Equals(b);
        public static bool operator !=(StyleEnum<T> a, StyleEnum<T> b) => !a.Equals(b);
        public override string ToString() => keyword == StyleKeyword.Undefined ? value.ToString() : keyword.ToString();
    }

    public struct StyleBackground : IValorDeEstilo, IEquatable<StyleBackground>
    {
        public Background value { get; set; }
        public StyleKeyword keyword { get; set; }
        public StyleBackground(Background v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleBackground(Texture2D v) : this(Background.FromTexture2D(v)) { }
        public StyleBackground(StyleKeyword keyword) { value = default; this.keyword = keyword; }
        public bool Equals(StyleBackground o) => keyword == o.keyword && value == o.value;
        public override bool Equals(object o) => o is StyleBackground s && Equals(s);
        public override int GetHashCode() => HashCode.Combine(value, keyword);
    }

    public struct StyleFont : IValorDeEstilo, IEquatable<StyleFont>
    {
        public Font value { get; set; }
        public StyleKeyword keyword { get; set; }
        public StyleFont(Font v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleFont(StyleKeyword keyword) { value = null; this.keyword = keyword; }
        public bool Equals(StyleFont o) => keyword == o.keyword && ReferenceEquals(value, o.value);
        public override bool Equals(object o) => o is StyleFont s && Equals(s);
        public override int GetHashCode() => HashCode.Combine(value, keyword);
    }

    public struct StyleFontDefinition : IValorDeEstilo, IEquatable<StyleFontDefinition>
    {
        public FontDefinition value { get; set; }
        public StyleKeyword keyword { get; set; }
        public StyleFontDefinition(FontDefinition v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleFontDefinition(StyleKeyword keyword) { value = default; this.keyword = keyword; }
        public bool Equals(StyleFontDefinition o) => keyword == o.keyword && value.Equals(o.value);
        public override bool Equals(object o) => o is StyleFontDefinition s && Equals(s);
        public override int GetHashCode() => HashCode.Combine(value, keyword);
    }

    public struct StyleRotate : IValorDeEstilo
    {
        public Rotate value { get; set; }
        public StyleKeyword keyword { get; set; }
        public StyleRotate(Rotate v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleRotate(StyleKeyword keyword) { value = default; this.keyword = keyword; }
    }

    public struct StyleScale : IValorDeEstilo
    {
        public Scale value { get; set; }
        public StyleKeyword keyword { get; set; }
        public StyleScale(Scale v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleScale(StyleKeyword keyword) { value = default; this.keyword = keyword; }
    }

    public struct StyleTranslate : IValorDeEstilo
    {
        public Translate value { get; set; }
        public StyleKeyword keyword { get; set; }
        public StyleTranslate(Translate v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleTranslate(StyleKeyword keyword) { value = default; this.keyword = keyword; }
    }

    /// <summary>Stand-in for UI Toolkit's inline style of an element.</summary>
    public interface IStyle
    {
        StyleEnum<Align> alignContent { get; set; }
        StyleEnum<Align> alignItems { get; set; }
        StyleEnum<Align> alignSelf { get; set; }
        StyleColor backgroundColor { get; set; }
        StyleBackground backgroundImage { get; set; }
        StyleColor borderBottomColor { get; set; }
        StyleLength borderBottomLeftRadius { get; set; }
        StyleLength borderBottomRightRadius { get; set; }
        StyleFloat borderBottomWidth { get; set; }
        StyleColor borderLeftColor { get; set; }
        StyleFloat borderLeftWidth { get; set; }
        StyleColor borderRightColor { get; set; }
        StyleFloat borderRightWidth { get; set; }
        StyleColor borderTopColor { get; set; }
        StyleLength borderTopLeftRadius { get; set; }
        StyleLength borderTopRightRadius { get; set; }
        StyleFloat borderTopWidth { get; set; }
        StyleLength bottom { get; set; }
        StyleColor color { get; set; }
        StyleEnum<DisplayStyle> display { get; set; }
        StyleLength flexBasis { get; set; }
        StyleEnum<FlexDirection> flexDirection { get; set; }
        StyleFloat flexGrow { get; set; }
        StyleFloat flexShrink { get; set; }
        StyleEnum<Wrap> flexWrap { get; set; }
        StyleLength fontSize { get; set; }
        StyleLength height { get; set; }
        StyleEnum<Justify> justifyContent { get; set; }
        StyleLength left { get; set; }
        StyleLength letterSpacing { get; set; }
        StyleLength marginBottom { get; set; }
        StyleLength marginLeft { get; set; }
        StyleLength marginRight { get; set; }
        StyleLength marginTop { get; set; }
        StyleLength maxHeight { get; set; }
        StyleLength maxWidth { get; set; }
        StyleLength minHeight { get; set; }
        StyleLength minWidth { get; set; }
        StyleFloat opacity { get; set; }
        StyleEnum<Overflow> overflow { get; set; }
        StyleLength paddingBottom { get; set; }
        StyleLength paddingLeft { get; set; }
        StyleLength paddingRight { get; set; }
        StyleLength paddingTop { get; set; }
        StyleEnum<Position> position { get; set; }
        StyleLength right { get; set; }
        StyleRotate rotate { get; set; }
        StyleScale scale { get; set; }
        StyleLength top { get; set; }
        StyleTranslate translate { get; set; }
        StyleColor unityBackgroundImageTintColor { get; set; }
        StyleFont unityFont { get; set; }
        StyleFontDefinition unityFontDefinition { get; set; }
        StyleEnum<FontStyle> unityFontStyleAndWeight { get; set; }
        StyleEnum<TextAnchor> unityTextAlign { get; set; }
        StyleEnum<Visibility> visibility { get; set; }
        StyleEnum<WhiteSpace> whiteSpace { get; set; }
        StyleLength width { get; set; }
    }

    /// <summary>The inline style object behind VisualElement.style: one value per property set.</summary>
    internal sealed class InlineStyleAccess : IStyle
    {
        private readonly Dictionary<string, object> valores = new Dictionary<string, object>();

        private static class Nulo<T> { public static readonly T Valor = (T)Activator.CreateInstance(typeof(T), StyleKeyword.Null); }

        private T Ler<T>([CallerMemberName] string n = null) where T : struct, IValorDeEstilo
            => valores.TryGetValue(n, out var v) ? (T)v : Nulo<T>.Valor;

        private void Gravar<T>(T v, [CallerMemberName] string n = null) where T : struct, IValorDeEstilo
        {
            if (v.keyword == StyleKeyword.Null) { if (!valores.Remove(n)) return; }
            else if (valores.TryGetValue(n, out var antes) && antes.Equals(v)) return;
            else valores[n] = v;
            VisualElement.Mudou();
        }

        /// <summary>The inline value of a property when it holds a value (not a keyword).</summary>
        internal bool Tem<T>(string n, out T v) where T : struct, IValorDeEstilo
        {
            if (valores.TryGetValue(n, out var o) && o is T t && t.keyword == StyleKeyword.Undefined) { v = t; return true; }
            v = default;
            return false;
        }


        public StyleEnum<Align> alignContent { get => Ler<StyleEnum<Align>>(); set => Gravar(value); }
        public StyleEnum<Align> alignItems { get => Ler<StyleEnum<Align>>(); set => Gravar(value); }
        public StyleEnum<Align> alignSelf { get => Ler<StyleEnum<Align>>(); set => Gravar(value); }
        public StyleColor backgroundColor { get => Ler<StyleColor>(); set => Gravar(value); }
        public StyleBackground backgroundImage { get => Ler<StyleBackground>(); set => Gravar(value); }
        public StyleColor borderBottomColor { get => Ler<StyleColor>(); set => Gravar(value); }
        public StyleLength borderBottomLeftRadius { get => Ler<StyleLength>(); set => Gravar(value); }
        public StyleLength borderBottomRightRadius { get => Ler<StyleLength>(); set => Gravar(value); }
        public StyleFloat borderBottomWidth { get => Ler<StyleFloat>(); set => Gravar(value); }
        public StyleColor borderLeftColor { get => Ler<StyleColor>(); set => Gravar(value); }
        public StyleFloat borderLeftWidth { get => Ler<StyleFloat>(); set => Gravar(value); }
        public StyleColor borderRightColor { get => Ler<StyleColor>(); set => Gravar(value); }
        public StyleFloat borderRightWidth { get => Ler<StyleFloat>(); set => Gravar(value); }
        public StyleColor borderTopColor { get => Ler<StyleColor>(); set => Gravar(value); }
        public StyleLength borderTopLeftRadius { get => Ler<StyleLength>(); set => Gravar(value); }
        public StyleLength borderTopRightRadius { get => Ler<StyleLength>(); set => Gravar(value); }
        public StyleFloat borderTopWidth { get => Ler<StyleFloat>(); set => Gravar(value); }
        public StyleLength bottom { get => Ler<StyleLength>(); set => Gravar(value); }
        public StyleColor color { get => Ler<StyleColor>(); set => Gravar(value); }
        public StyleEnum<DisplayStyle> display { get => Ler<StyleEnum<DisplayStyle>>(); set => Gravar(value); }
        public StyleLength flexBasis { get => Ler<StyleLength>(); set => Gravar(value); }
        public StyleEnum<FlexDirection> flexDirection { get => Ler<StyleEnum<FlexDirection>>(); set => Gravar(value); }
        public StyleFloat flexGrow { get => Ler<StyleFloat>(); set => Gravar(value); }
        public StyleFloat flexShrink { get => Ler<StyleFloat>(); set => Gravar(value); }
        public StyleEnum<Wrap> flexWrap { get => Ler<StyleEnum<Wrap>>(); set => Gravar(value); }
        public StyleLength fontSize { get => Ler<StyleLength>(); set => Gravar(value); }
        public StyleLength height { get => Ler<StyleLength>(); set => Gravar(value); }
        public StyleEnum<Justify> justifyContent { get => Ler<StyleEnum<Justify>>(); set => Gravar(value); }
        public StyleLength left { get => Ler<StyleLength>(); set => Gravar(value); }
        public StyleLength letterSpacing { get => Ler<StyleLength>(); set => Gravar(value); }
        public StyleLength marginBottom { get => Ler<StyleLength>(); set => Gravar(value); }
        public StyleLength marginLeft { get => Ler<StyleLength>(); set => Gravar(value); }
        public StyleLength marginRight { get => Ler<StyleLength>(); set => Gravar(value); }
        public StyleLength marginTop { get => Ler<StyleLength>(); set => Gravar(value); }
        public StyleLength maxHeight { get => Ler<StyleLength>(); set => Gravar(value); }
        public StyleLength maxWidth { get => Ler<StyleLength>(); set => Gravar(value); }
        public StyleLength minHeight { get => Ler<StyleLength>(); set => Gravar(value); }
        public StyleLength minWidth { get => Ler<StyleLength>(); set => Gravar(value); }
        public StyleFloat opacity { get => Ler<StyleFloat>(); set => Gravar(value); }
        public StyleEnum<Overflow> overflow { get => Ler<StyleEnum<Overflow>>(); set => Gravar(value); }
        public StyleLength paddingBottom { get => Ler<StyleLength>(); set => Gravar(value); }
        public StyleLength paddingLeft { get => Ler<StyleLength>(); set => Gravar(value); }
        public StyleLength paddingRight { get => Ler<StyleLength>(); set => Gravar(value); }
        public StyleLength paddingTop { get => Ler<StyleLength>(); set => Gravar(value); }
        public StyleEnum<Position> position { get => Ler<StyleEnum<Position>>(); set => Gravar(value); }
        public StyleLength right { get => Ler<StyleLength>(); set => Gravar(value); }
        public StyleRotate rotate { get => Ler<StyleRotate>(); set => Gravar(value); }
        public StyleScale scale { get => Ler<StyleScale>(); set => Gravar(value); }
        public StyleLength top { get => Ler<StyleLength>(); set => Gravar(value); }
        public StyleTranslate translate { get => Ler<StyleTranslate>(); set => Gravar(value); }
        public StyleColor unityBackgroundImageTintColor { get => Ler<StyleColor>(); set => Gravar(value); }
        public StyleFont unityFont { get => Ler<StyleFont>(); set => Gravar(value); }
        public StyleFontDefinition unityFontDefinition { get => Ler<StyleFontDefinition>(); set => Gravar(value); }
        public StyleEnum<FontStyle> unityFontStyleAndWeight { get => Ler<StyleEnum<FontStyle>>(); set => Gravar(value); }
        public StyleEnum<TextAnchor> unityTextAlign { get => Ler<StyleEnum<TextAnchor>>(); set => Gravar(value); }
        public StyleEnum<Visibility> visibility { get => Ler<StyleEnum<Visibility>>(); set => Gravar(value); }
        public StyleEnum<WhiteSpace> whiteSpace { get => Ler<StyleEnum<WhiteSpace>>(); set => Gravar(value); }
        public StyleLength width { get => Ler<StyleLength>(); set => Gravar(value); }
    }
}

namespace UnityEngine.TextCore.Text
{
    /// <summary>Stand-in for TextCore's SDF font asset (only referenced through FontDefinition).</summary>
    public class FontAsset : UnityEngine.Object { }
}
