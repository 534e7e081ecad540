/*
 * STAND-IN, not the real host. UI Toolkit's resolved style and layout. The resolved style reads the
 * inline style back, with UI Toolkit's initial values when unset (display Flex, visibility Visible,
 * opacity 1, clear background, white tint) and inheritance for the text properties (color, font,
 * size, alignment, wrapping, visibility; the root text colour is white). The layout is a small flex
 * box: a panel is 1920x1080; children flow in a column or a row with margins, padding, borders,
 * pixel and percent sizes, min/max, grow, shrink, justify and align; absolute children sit at their
 * left/top/right/bottom; text is measured at 0.55 em a character and 1.3 em a line. worldBound adds
 * up the layouts from the root plus the translate, in the panel root's coordinates.
 */
using System;
using System.Collections.Generic;
using UnityEngine.TextCore.Text;

namespace UnityEngine.UIElements
{
    /// <summary>Stand-in for UI Toolkit's resolved (computed) style.</summary>
    public interface IResolvedStyle
    {
        /// <summary>
        /// The interface declares only these properties, while UI Toolkit's IResolvedStyle also
        /// exposes others, such as the flex, margin, position and min/max size values, so code that
        /// reads those cannot compile against this stub.
        /// </summary>
        Color backgroundColor { get; }
        Background backgroundImage { get; }
        float borderBottomLeftRadius { get; }
        float borderBottomRightRadius { get; }
        float borderBottomWidth { get; }
        float borderLeftWidth { get; }
        float borderRightWidth { get; }
        Color borderTopColor { get; }
        float borderTopLeftRadius { get; }
        float borderTopRightRadius { get; }
        float borderTopWidth { get; }
        Color color { get; }
        DisplayStyle display { get; }
        float fontSize { get; }
        float height { get; }
        float letterSpacing { get; }
        float opacity { get; }
        float paddingBottom { get; }
        float paddingLeft { get; }
        float paddingRight { get; }
        float paddingTop { get; }
        Color unityBackgroundImageTintColor { get; }
        Font unityFont { get; }
        FontDefinition unityFontDefinition { get; }
        FontStyle unityFontStyleAndWeight { get; }
        TextAnchor unityTextAlign { get; }
        Visibility visibility { get; }
        WhiteSpace whiteSpace { get; }
        float width { get; }
    }

    public partial class VisualElement
    {
        private static readonly Color Transparente = new Color(0f, 0f, 0f, 0f);
        private static readonly Color Branco = new Color(1f, 1f, 1f, 1f);
        private const float FonteInicial = 12f;

        /// <summary>
        /// What a USS style sheet would give the element (the stand-in controls' own defaults, such
        /// as a scroller's width); the inline style wins over it.
        /// </summary>
        private InlineStyleAccess folha;
        internal IStyle Folha => folha ??= new InlineStyleAccess();
        /// <summary>
        /// Stand-in: the style sheet level (what the game's USS classes give the element, e.g. a
        /// club colour class); the inline style wins over it and clearing the inline value shows it
        /// again. For the game stand-in program.
        /// </summary>
        public IStyle estiloDaFolha => Folha;
        internal bool TemEstilo<T>(string n, out T v) where T : struct, IValorDeEstilo
            => estilo.Tem(n, out v) || (folha != null && folha.Tem(n, out v));
        internal bool Definido(string n) => estilo.Tem<StyleLength>(n, out _) || (folha != null && folha.Tem<StyleLength>(n, out _));

        // ---- reading the style ----
        private E Enum<E>(string n, E inicial) where E : struct, IConvertible
            => TemEstilo<StyleEnum<E>>(n, out var v) ? v.value : inicial;
        private float Float(string n, float inicial)
            => TemEstilo<StyleFloat>(n, out var v) ? v.value : inicial;
        private Color Cor(string n, Color inicial)
            => TemEstilo<StyleColor>(n, out var v) ? v.value : inicial;
        /// <summary>A length in pixels; a percent is taken of <paramref name="base"/>.</summary>
        private float? Comp(string n, float @base)
        {
            if (!TemEstilo<StyleLength>(n, out var v)) return null;
            return v.value.unit == LengthUnit.Percent ? v.value.value * @base / 100f : v.value.value;
        }
        private float Px(string n) => TemEstilo<StyleLength>(n, out var v) && v.value.unit == LengthUnit.Pixel ? v.value.value : 0f;
        private E Herdado<E>(string n, E raiz) where E : struct, IConvertible => Herdado<StyleEnum<E>, E>(n, v => v.value, raiz);

        // An inherited property: the nearest element up the hierarchy that sets it, else raiz.
        private V Herdado<S, V>(string n, Func<S, V> valor, V raiz) where S : struct, IValorDeEstilo
        {
            for (var e = this; e != null; e = e.paiHierarquia)
                if (e.TemEstilo<S>(n, out var v)) return valor(v);
            return raiz;
        }

        Color IResolvedStyle.backgroundColor => Cor("backgroundColor", Transparente);
        Background IResolvedStyle.backgroundImage => TemEstilo<StyleBackground>("backgroundImage", out var b) ? b.value : default;
        float IResolvedStyle.borderBottomLeftRadius => Px("borderBottomLeftRadius");
        float IResolvedStyle.borderBottomRightRadius => Px("borderBottomRightRadius");
        float IResolvedStyle.borderBottomWidth => Float("borderBottomWidth", 0f);
        float IResolvedStyle.borderLeftWidth => Float("borderLeftWidth", 0f);
        float IResolvedStyle.borderRightWidth => Float("borderRightWidth", 0f);
        Color IResolvedStyle.borderTopColor => Cor("borderTopColor", Transparente);
        float IResolvedStyle.borderTopLeftRadius => Px("borderTopLeftRadius");
        float IResolvedStyle.borderTopRightRadius => Px("borderTopRightRadius");
        float IResolvedStyle.borderTopWidth => Float("borderTopWidth", 0f);
        Color IResolvedStyle.color => Herdado<StyleColor, Color>("color", v => v.value, Branco);
        DisplayStyle IResolvedStyle.display => Enum("display", DisplayStyle.Flex);
        float IResolvedStyle.fontSize => TamanhoFonte();
        float IResolvedStyle.height => layout.height;
        float IResolvedStyle.letterSpacing => Herdado<StyleLength, float>("letterSpacing", v => v.value.value, 0f);
        float IResolvedStyle.opacity => Float("opacity", 1f);
        float IResolvedStyle.paddingBottom => Comp("paddingBottom", PaiLargura()) ?? 0f;
        float IResolvedStyle.paddingLeft => Comp("paddingLeft", PaiLargura()) ?? 0f;
        float IResolvedStyle.paddingRight => Comp("paddingRight", PaiLargura()) ?? 0f;
        float IResolvedStyle.paddingTop => Comp("paddingTop", PaiLargura()) ?? 0f;
        Color IResolvedStyle.unityBackgroundImageTintColor => Cor("unityBackgroundImageTintColor", Branco);
        Font IResolvedStyle.unityFont => Herdado<StyleFont, Font>("unityFont", v => v.value, null);
        FontDefinition IResolvedStyle.unityFontDefinition => Herdado<StyleFontDefinition, FontDefinition>("unityFontDefinition", v => v.value, default);
        FontStyle IResolvedStyle.unityFontStyleAndWeight => Herdado("unityFontStyleAndWeight", FontStyle.Normal);
        TextAnchor IResolvedStyle.unityTextAlign => Herdado("unityTextAlign", TextAnchor.UpperLeft);
        Visibility IResolvedStyle.visibility => Herdado("visibility", Visibility.Visible);
        WhiteSpace IResolvedStyle.whiteSpace => Herdado("whiteSpace", WhiteSpace.Normal);
        float IResolvedStyle.width => layout.width;

        private float TamanhoFonte()
        {
            for (var e = this; e != null; e = e.paiHierarquia)
                if (e.TemEstilo<StyleLength>("fontSize", out var v))
                    return v.value.unit == LengthUnit.Percent ? v.value.value * (e.paiHierarquia?.TamanhoFonte() ?? FonteInicial) / 100f : v.value.value;
            return FonteInicial;
        }

        private float PaiLargura() => paiHierarquia?.layout.width ?? 0f;

        // ---- layout ----
        private Rect caixa;
        private int versaoCaixa = -1;

        /// <summary>The element's box relative to its parent, from the stand-in's flex layout.</summary>
        public Rect layout
        {
            get
            {
                var raiz = this;
                while (raiz.paiHierarquia != null) raiz = raiz.paiHierarquia;
                // The layout is computed lazily whenever it is read and the version has changed,
                // and it runs for any tree, even one with no panel. In Unity, layout comes from
                // the panel's layout pass, and an element that has not yet been laid out reports
                // NaN width and height.
                if (raiz.versaoCaixa != Versao) Layout.Arranjar(raiz);
                return caixa;
            }
        }

        /// <summary>The box in the panel root's coordinates, with the translate applied.</summary>
        public Rect worldBound
        {
            get
            {
                var l = layout;
                float x = 0f, y = 0f;
                for (var e = this; e != null; e = e.paiHierarquia)
                {
                    var c = e.caixa;
                    // Only the translate is applied here. Unity's worldBound also applies the
                    // element's scale and rotation.
                    var (dx, dy) = e.Deslocamento(c);
                    x += c.x + dx;
                    y += c.y + dy;
                    if (e.paiHierarquia is VisualElement p && p.RolagemDoFilho is Vector2 r) { x -= r.x; y -= r.y; }
                }
                return new Rect(x, y, l.width, l.height);
            }
        }

        /// <summary>A scroll offset applied to this element's children (a ScrollView's viewport).</summary>
        internal virtual Vector2? RolagemDoFilho => null;

        /// <summary>The intrinsic size of the element's own content (text, image), without children.</summary>
        internal virtual Vector2? MedidaPropria(float larguraDisponivel) => null;

        private (float, float) Deslocamento(Rect c)
        {
            if (!TemEstilo<StyleTranslate>("translate", out var t)) return (0f, 0f);
            float x = t.value.x.unit == LengthUnit.Percent ? t.value.x.value * c.width / 100f : t.value.x.value;
            float y = t.value.y.unit == LengthUnit.Percent ? t.value.y.value * c.height / 100f : t.value.y.value;
            return (x, y);
        }

        /// <summary>The stand-in's flex layout, run over a whole tree when anything changed.</summary>
        private static class Layout
        {
            /// <summary>Max-content sizes measured during the current pass, by element and given width.</summary>
            private static readonly Dictionary<(VisualElement, float), Vector2> medidas = new Dictionary<(VisualElement, float), Vector2>();

            internal static void Arranjar(VisualElement raiz)
            {
                medidas.Clear();
                try { ArranjarTudo(raiz); }
                finally { medidas.Clear(); }
            }

            private static void ArranjarTudo(VisualElement raiz)
            {
                int versao = Versao;
                float w = raiz.TemEstilo<StyleLength>("width", out var lw) && lw.value.unit == LengthUnit.Pixel ? lw.value.value : Medir(raiz, float.NaN).x;
                float h = raiz.TemEstilo<StyleLength>("height", out var lh) && lh.value.unit == LengthUnit.Pixel ? lh.value.value : Medir(raiz, w).y;
                Colocar(raiz, 0f, 0f, w, h, versao);
            }

            private static bool Oculto(VisualElement e) => e.Enum("display", DisplayStyle.Flex) == DisplayStyle.None;
            private static bool Absoluto(VisualElement e) => e.Enum("position", Position.Relative) == Position.Absolute;
            private static bool Linha(VisualElement e)
            {
                // Only the axis is taken from the direction. RowReverse and ColumnReverse lay
                // children out in their normal order, whereas UI Toolkit reverses them along the
                // main axis.
                var d = e.Enum("flexDirection", FlexDirection.Column);
                return d == FlexDirection.Row || d == FlexDirection.RowReverse;
            }
            private static float L(VisualElement e, string n, float b) => e.Comp(n, b) ?? 0f;
            private static float Borda(VisualElement e, string n) => e.Float(n, 0f);
            private static float Horiz(VisualElement e, float b) => L(e, "paddingLeft", b) + L(e, "paddingRight", b) + Borda(e, "borderLeftWidth") + Borda(e, "borderRightWidth");
            private static float Vert(VisualElement e, float b) => L(e, "paddingTop", b) + L(e, "paddingBottom", b) + Borda(e, "borderTopWidth") + Borda(e, "borderBottomWidth");
            private static float Limitar(VisualElement e, float v, string min, string max, float b)
            {
                if (e.Comp(max, b) is float mx && v > mx) v = mx;
                if (e.Comp(min, b) is float mn && v < mn) v = mn;
                return Math.Max(0f, v);
            }

            /// <summary>Max-content size; <paramref name="largura"/> is the width when known (NaN otherwise).</summary>
            internal static Vector2 Medir(VisualElement e, float largura)
            {
                if (medidas.TryGetValue((e, largura), out var feita)) return feita;
                var m = MedirSemCache(e, largura);
                medidas[(e, largura)] = m;
                return m;
            }

            private static Vector2 MedirSemCache(VisualElement e, float largura)
            {
                if (Oculto(e)) return new Vector2(0f, 0f);
                float w = e.TemEstilo<StyleLength>("width", out var lw) && lw.value.unit == LengthUnit.Pixel ? lw.value.value : float.NaN;
                if (!float.IsNaN(largura)) w = largura;
                float h = e.TemEstilo<StyleLength>("height", out var lh) && lh.value.unit == LengthUnit.Pixel ? lh.value.value : float.NaN;
                if (!float.IsNaN(w) && !float.IsNaN(h)) return new Vector2(w, h);
                float ph = Horiz(e, 0f), pv = Vert(e, 0f);
                float cw = 0f, ch = 0f;
                var propria = e.MedidaPropria(float.IsNaN(w) ? float.NaN : Math.Max(0f, w - ph));
                if (propria is Vector2 m) { cw = m.x; ch = m.y; }
                bool linha = Linha(e);
                float interno = float.IsNaN(w) ? float.NaN : Math.Max(0f, w - ph);
                foreach (var f in e.filhos)
                {
                    if (Oculto(f) || Absoluto(f)) continue;
                    float mh = L(f, "marginLeft", 0f) + L(f, "marginRight", 0f), mv = L(f, "marginTop", 0f) + L(f, "marginBottom", 0f);
                    var s = Medir(f, linha || float.IsNaN(interno) || f.Definido("width") ? float.NaN : Math.Max(0f, interno - mh));
                    if (linha) { cw += s.x + mh; ch = Math.Max(ch, s.y + mv); }
                    else { cw = Math.Max(cw, s.x + mh); ch += s.y + mv; }
                }
                if (float.IsNaN(w)) w = Limitar(e, cw + ph, "minWidth", "maxWidth", 0f);
                if (float.IsNaN(h)) h = Limitar(e, ch + pv, "minHeight", "maxHeight", 0f);
                return new Vector2(w, h);
            }

            private static void Colocar(VisualElement e, float x, float y, float w, float h, int versao)
            {
                e.caixa = new Rect(x, y, w, h);
                e.versaoCaixa = versao;
                if (e.filhos.Count == 0) return;
                float bx = Borda(e, "borderLeftWidth"), by = Borda(e, "borderTopWidth");
                float cx = bx + L(e, "paddingLeft", w), cy = by + L(e, "paddingTop", w);
                float cw = Math.Max(0f, w - Horiz(e, w)), ch = Math.Max(0f, h - Vert(e, w));
                bool linha = Linha(e);
                float principal = linha ? cw : ch, cruzado = linha ? ch : cw;
                var alinhar = e.Enum("alignItems", Align.Stretch);

                // flexWrap and alignContent are never read, so all flowing children stay on one
                // line and shrink instead of wrapping, unlike UI Toolkit, which wraps them when
                // flexWrap is set.
                var fluxo = new List<(VisualElement f, float tam, float cruz, float m0, float m1, float c0, float c1, float cresce, float encolhe)>();
                foreach (var f in e.filhos)
                {
                    if (Oculto(f)) { Zerar(f, versao); continue; }
                    if (Absoluto(f)) { ColocarAbsoluto(f, w, h, bx, by, cx, cy, versao); continue; }
                    float ml = L(f, "marginLeft", cw), mr = L(f, "marginRight", cw), mt = L(f, "marginTop", cw), mb = L(f, "marginBottom", cw);
                    var a = f.Enum("alignSelf", Align.Auto);
                    if (a == Align.Auto) a = alinhar;
                    // cross size
                    string nc = linha ? "height" : "width", np = linha ? "width" : "height";
                    float mc = linha ? mt + mb : ml + mr;
                    float? cruzDef = f.Comp(nc, cruzado);
                    float cruz;
                    if (cruzDef is float cd) cruz = cd;
                    else if (a == Align.Stretch) cruz = Math.Max(0f, cruzado - mc);
                    else cruz = linha ? Medir(f, float.NaN).y : Medir(f, float.NaN).x;
                    cruz = linha ? Limitar(f, cruz, "minHeight", "maxHeight", ch) : Limitar(f, cruz, "minWidth", "maxWidth", cw);
                    // main size
                    float tam;
                    if (f.Comp(np, principal) is float pd) tam = pd;
                    else if (f.Comp("flexBasis", principal) is float fb) tam = fb;
                    else tam = linha ? Medir(f, float.NaN).x : Medir(f, cruz).y;
                    float m0 = linha ? ml : mt, m1 = linha ? mr : mb, c0 = linha ? mt : ml, c1 = linha ? mb : mr;
                    fluxo.Add((f, tam, cruz, m0, m1, c0, c1, f.Float("flexGrow", 0f), f.Float("flexShrink", 1f)));
                }

                float usado = 0f, somaCresce = 0f, somaEncolhe = 0f;
                foreach (var i in fluxo) { usado += i.tam + i.m0 + i.m1; somaCresce += i.cresce; somaEncolhe += i.encolhe * i.tam; }
                float livre = principal - usado;
                var tamanhos = new float[fluxo.Count];
                for (int k = 0; k < fluxo.Count; k++)
                {
                    var i = fluxo[k];
                    float t = i.tam;
                    if (livre > 0f && somaCresce > 0f) t += livre * i.cresce / somaCresce;
                    else if (livre < 0f && somaEncolhe > 0f) t += livre * i.encolhe * i.tam / somaEncolhe;
                    tamanhos[k] = linha ? Limitar(i.f, t, "minWidth", "maxWidth", cw) : Limitar(i.f, t, "minHeight", "maxHeight", ch);
                }

                float ocupado = 0f;
                for (int k = 0; k < fluxo.Count; k++) ocupado += tamanhos[k] + fluxo[k].m0 + fluxo[k].m1;
                float sobra = Math.Max(0f, principal - ocupado), inicio = 0f, vao = 0f;
                switch (e.Enum("justifyContent", Justify.FlexStart))
                {
                    case Justify.Center: inicio = sobra / 2f; break;
                    case Justify.FlexEnd: inicio = sobra; break;
                    case Justify.SpaceBetween: vao = fluxo.Count > 1 ? sobra / (fluxo.Count - 1) : 0f; break;
                    case Justify.SpaceAround: vao = fluxo.Count > 0 ? sobra / fluxo.Count : 0f; inicio = vao / 2f; break;
                }

                float pos = inicio;
                for (int k = 0; k < fluxo.Count; k++)
                {
                    var i = fluxo[k];
                    var a = i.f.Enum("alignSelf", Align.Auto);
                    if (a == Align.Auto) a = alinhar;
                    float livreCruz = cruzado - i.cruz - i.c0 - i.c1;
                    float pc = a == Align.Center ? i.c0 + livreCruz / 2f : a == Align.FlexEnd ? i.c0 + livreCruz : i.c0;
                    pos += i.m0;
                    // A relative element is shifted by its left/top (or right/bottom) after the flow.
                    float ox = i.f.Comp("left", cw) ?? -(i.f.Comp("right", cw) ?? 0f);
                    float oy = i.f.Comp("top", ch) ?? -(i.f.Comp("bottom", ch) ?? 0f);
                    if (linha) Colocar(i.f, cx + pos + ox, cy + pc + oy, tamanhos[k], i.cruz, versao);
                    else Colocar(i.f, cx + pc + ox, cy + pos + oy, i.cruz, tamanhos[k], versao);
                    pos += tamanhos[k] + i.m1 + vao;
                }
            }

            private static void ColocarAbsoluto(VisualElement f, float w, float h, float bx, float by, float cx, float cy, int versao)
            {
                float pw = w - bx - Borda(f.paiHierarquia, "borderRightWidth"), ph = h - by - Borda(f.paiHierarquia, "borderBottomWidth");
                float? l = f.Comp("left", pw), r = f.Comp("right", pw), t = f.Comp("top", ph), b = f.Comp("bottom", ph);
                float ml = L(f, "marginLeft", pw), mr = L(f, "marginRight", pw), mt = L(f, "marginTop", pw), mb = L(f, "marginBottom", pw);
                float fw = f.Comp("width", pw) ?? (l.HasValue && r.HasValue ? pw - l.Value - r.Value - ml - mr : float.NaN);
                if (float.IsNaN(fw)) fw = Medir(f, float.NaN).x;
                fw = Limitar(f, fw, "minWidth", "maxWidth", pw);
                float fh = f.Comp("height", ph) ?? (t.HasValue && b.HasValue ? ph - t.Value - b.Value - mt - mb : float.NaN);
                if (float.IsNaN(fh)) fh = Medir(f, fw).y;
                fh = Limitar(f, fh, "minHeight", "maxHeight", ph);
                float x = l.HasValue ? bx + l.Value + ml : r.HasValue ? bx + pw - r.Value - mr - fw : cx + ml;
                float y = t.HasValue ? by + t.Value + mt : b.HasValue ? by + ph - b.Value - mb - fh : cy + mt;
                Colocar(f, x, y, fw, fh, versao);
            }

            private static void Zerar(VisualElement e, int versao)
            {
                e.caixa = new Rect(0f, 0f, 0f, 0f);
                e.versaoCaixa = versao;
                foreach (var f in e.filhos) Zerar(f, versao);
            }
        }
    }
}
