/*
 * Supplies the colour tokens, shape and border helpers, and element builders for the kit
 * switcher's UI Toolkit panel, along with a small animation engine that they all share. Every
 * animation goes into one static tween list, keyed by an owner object. A newer tween from the same
 * owner replaces the older one, and nothing moves unless Atualizar is called repeatedly, usually
 * once per frame. Builders such as Botao, BotaoIcone and Segmentado use Estados for pointer-driven
 * colour transitions, and Clicavel and Hover for event wiring. Dica keeps a single shared tooltip
 * element in the panel's root. Aviso chains three tweens on one owner to slide a notice in, hold
 * it, then remove it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine;
using UnityEngine.UIElements;

namespace FMKitSwitcher
{
    /// <summary>
    /// A pele do FMKit Switcher: tokens visuais + primitivas de construcao e animacao da UI.
    /// Tudo aqui e UI Toolkit construido do zero, com cores, fontes e icones que o plugin embarca.
    /// </summary>
    internal static class Pele
    {
        // ---------------------------------------------------------------
        // Tokens
        // ---------------------------------------------------------------
        internal static readonly Color Ar = Hex("#E6E6FA");
        /// <summary>
        /// Has Ar's RGB with zero alpha, so a transition from Nada to an Alfa(x) colour only fades
        /// the alpha and never passes through a darker hue.
        /// </summary>
        internal static readonly Color Nada = new Color(Ar.r, Ar.g, Ar.b, 0f);
        internal static readonly Color Veu = new Color(0.039f, 0.059f, 0.118f, 0.80f);   // #0A0F1E a 80%
        internal static readonly Color Janela = Hex("#15122C");
        /// <summary>Fundo de card e listbox. Levemente mais escuro que o <see cref="Janela"/>.</summary>
        internal static readonly Color Cartao = Hex("#0F1025");
        internal static readonly Color Ferramenta = Hex("#0A0F1E");
        internal static readonly Color Flutuante = Hex("#232735");
        internal static readonly Color Roxo = Hex("#6E0FD7");
        internal static readonly Color RoxoHover = Hex("#8B3FDF");
        internal static readonly Color RoxoPress = Hex("#5A0CB2");
        internal static readonly Color Foco = Hex("#EB85FF");
        internal static readonly Color Texto1 = Hex("#FAFAFA");
        internal static readonly Color Texto2 = new Color(0.902f, 0.902f, 0.980f, 0.90f);
        internal static readonly Color Texto3 = new Color(0.902f, 0.902f, 0.980f, 0.55f);
        internal static readonly Color Vermelho = Hex("#F2475A");
        internal static readonly Color Verde = Hex("#3DDC97");
        internal static readonly Color Ambar = Hex("#FFB547");

        /// <summary>
        /// The fixed height that Botao gives every primary and secondary button.
        /// </summary>
        internal const float AlturaBotao = 34f;

        // Raios de borda.
        internal const float RaioControle = 8f;   // controles: campos, botoes, caixas
        internal const float RaioCartao = 12f;   // cards, avisos
        internal const float RaioJanela = 16f;   // janelas, paineis, dialogos

        /// <summary>
        /// Ar's tint at any opacity, the base for most borders and hover fills here; for example,
        /// Alfa(0.35f) is the default button outline.
        /// </summary>
        internal static Color Alfa(float a) => new Color(Ar.r, Ar.g, Ar.b, a);

        /// <summary>
        /// The bool result of TryParseHtmlString is ignored, so a string that fails to parse
        /// returns whatever the out parameter holds.
        /// </summary>
        internal static Color Hex(string h)
        {
            ColorUtility.TryParseHtmlString(h, out Color c);
            return c;
        }

        /// <summary>
        /// Cor de acento — sempre opaca e com luminancia percebida de pelo menos 0,22;
        /// abaixo disso e clareada em direcao ao branco.
        /// </summary>
        internal static Color Destaque(Color c)
        {
            // Alpha is forced first, so the result stays opaque even when the input was
            // translucent.
            c.a = 1f;
            // Rec. 709 luma weights on the raw channel values. For example, pure blue (0,0,1)
            // gives 0.0722, which is below 0.22, so it is lerped 55% toward white and becomes
            // (0.55,0.55,1).
            float lum = 0.2126f * c.r + 0.7152f * c.g + 0.0722f * c.b;
            return lum < 0.22f ? Color.Lerp(c, Color.white, 0.55f) : c;
        }

        /// <summary>Rotulo com contraste real sobre o fundo dado.</summary>
        internal static Color TextoSobre(Color fundo)
        {
            float lum = 0.2126f * fundo.r + 0.7152f * fundo.g + 0.0722f * fundo.b;
            // Uses the same luma as Destaque. A mid grey of 0.6 on every channel gives 0.6, which
            // is above 0.55, so the label is dark; darker backgrounds get Texto1.
            return lum > 0.55f ? Hex("#0A0F1E") : Texto1;
        }

        // ================================================================= Movimento — sempre com "dono"
        // Toda animacao carrega um dono: um tween novo do mesmo dono substitui o anterior.
        // Os tweens sao proprios e avancam a cada chamada de Atualizar.

        private sealed class Tw
        {
            /// <summary>
            /// Owner used for replacement; a null owner is never replaced or stopped by Parar.
            /// </summary>
            public object Dono;
            /// <summary>
            /// Ini is the start time in unscaled seconds, and Dur is the length in seconds.
            /// </summary>
            public float Ini, Dur;
            /// <summary>
            /// Passo receives the eased progress in 0..1. Fim runs once after the tween has been
            /// removed.
            /// </summary>
            public Action<float> Passo;
            public Action Fim;
        }

        /// <summary>
        /// Shared by every animation in the panel and only changed on the calling thread, with no
        /// locking.
        /// </summary>
        private static readonly List<Tw> tweens = new List<Tw>();

        /// <summary>A curva padrao de animacao: ease-out cubico.</summary>
        private static float Suave(float p)
        {
            float inv = 1f - p;
            // Cubic ease-out. For example, p=0.5 gives inv=0.5, so the result is 1-0.125=0.875,
            // which means most of the motion happens early.
            return 1f - inv * inv * inv;
        }

        internal static void Animar(object dono, float dur, Action<float> passo, Action fim = null)
        {
            // Drops any running tween of the same owner without calling its Fim, so a tween that
            // is cut short never runs its completion.
            if (dono != null) tweens.RemoveAll(t => t.Dono == dono);
            tweens.Add(new Tw { Dono = dono, Ini = Time.unscaledTime, Dur = dur, Passo = passo, Fim = fim });
            // Applies the starting state at once, so the element doesn't show a stale frame before
            // the next Atualizar; any exception from this first step is swallowed.
            try { passo(0f); } catch { }
        }

        /// <summary>
        /// Stops silently: Fim callbacks of the removed tweens are not invoked.
        /// </summary>
        internal static void Parar(object dono) => tweens.RemoveAll(t => t.Dono == dono);

        /// <summary>Avanca todos os tweens, sempre com o Time.unscaledTime real.</summary>
        internal static void Atualizar()
        {
            // Early exit keeps the per-frame cost near zero when nothing is animating.
            if (tweens.Count == 0) return;
            // Unscaled time keeps animations running while the game's time scale is slowed or
            // paused.
            float agora = Time.unscaledTime;
            // Walks backwards so that removing the current tween doesn't shift the indices still
            // to be visited; tweens added by callbacks go to the end and first advance on the next
            // call.
            for (int i = tweens.Count - 1; i >= 0; i--)
            {
                // A Passo or Fim callback can call Animar or Parar, which may remove other tweens
                // and leave i past the end of the shortened list.
                if (i >= tweens.Count) continue;
                var t = tweens[i];
                // A zero or negative duration counts as already finished, so the tween completes
                // on its first update. Otherwise, with Dur=0.3 and 0.15s elapsed, p=0.5.
                float p = t.Dur <= 0f ? 1f : Mathf.Clamp01((agora - t.Ini) / t.Dur);
                try { t.Passo?.Invoke(Suave(p)); }
                catch { tweens.Remove(t); continue; }
                if (p >= 1f)
                {
                    // Removed before Fim runs, so Fim may start a new tween with the same owner,
                    // as Aviso's chain does, without that tween being wiped.
                    tweens.Remove(t);
                    try { t.Fim?.Invoke(); }
                    catch (Exception ex) { Plugin.Escrever("pele: fim de animacao: " + ex.Message); }
                }
            }
        }

        // ===================================================== Formas
        /// <summary>Raio uniforme.</summary>
        internal static void Raio(VisualElement e, float r) => Raio(e, r, r, r, r);

        /// <summary>
        /// Corners go clockwise from the top left: se top-left, sd top-right, id bottom-right, ie
        /// bottom-left.
        /// </summary>
        internal static void Raio(VisualElement e, float se, float sd, float id, float ie)
        {
            e.style.borderTopLeftRadius = se;
            e.style.borderTopRightRadius = sd;
            e.style.borderBottomRightRadius = id;
            e.style.borderBottomLeftRadius = ie;
        }

        internal static void Borda(VisualElement e, float w, Color c) => Borda(e, c, w, w, w, w);

        /// <summary>
        /// The width order is top, bottom, left, right, unlike the corner order of Raio.
        /// </summary>
        internal static void Borda(VisualElement e, Color c, float topo, float baixo, float esq, float dir)
        {
            e.style.borderTopWidth = topo; e.style.borderBottomWidth = baixo;
            e.style.borderLeftWidth = esq; e.style.borderRightWidth = dir;
            CorBorda(e, c);
        }

        internal static void CorBorda(VisualElement e, Color c)
        {
            e.style.borderTopColor = e.style.borderBottomColor = e.style.borderLeftColor = e.style.borderRightColor = c;
        }

        /// <summary>
        /// Takes the angle in degrees.
        /// </summary>
        internal static void Girar(VisualElement e, float graus) => e.style.rotate = new StyleRotate(new Rotate(new Angle(graus)));

        // =================================================== Links

        /// <summary>Abre a url no navegador padrao; se falhar, tenta pelo Application.OpenURL.</summary>
        internal static void AbrirLink(string url)
        {
            // With UseShellExecute the URL is handed to the operating system shell, which opens it
            // in the default browser.
            try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
            catch (Exception ex)
            {
                Plugin.Escrever("abrir link: " + ex.Message);
                // Second attempt through Unity; if that throws as well, the failure is ignored and
                // nothing more is logged.
                try { Application.OpenURL(url); } catch { }
            }
        }

        /// <summary>
        /// Link de texto: sublinhado que cresce no hover, icone no fim (seta externa por padrao)
        /// e dica com o endereco.
        /// </summary>
        internal static VisualElement Link(string texto, float tamanho, string url, Color? cor = null, Texture2D iconeFim = null)
        {
            var b = Linha();
            b.style.alignItems = Align.Center;
            b.style.flexShrink = 0;
            b.style.paddingTop = b.style.paddingBottom = 2;
            b.AddToClassList("sitext-hover-cursor");

            Color corN = cor ?? Texto3;
            var t = Texto(texto, tamanho, false, corN);
            // Wraps the label so the absolutely positioned underline can be sized to the text's
            // width, not to the whole row with its icon.
            var c = new VisualElement { pickingMode = PickingMode.Ignore };
            c.Add(t);

            var traco = new VisualElement { pickingMode = PickingMode.Ignore };
            traco.style.position = Position.Absolute;
            traco.style.left = 0; traco.style.right = 0;
            // Sits 2px under the text; the row's 2px bottom padding leaves room for it.
            traco.style.bottom = -2;
            traco.style.height = 1;
            traco.style.backgroundColor = Texto1;
            traco.style.opacity = 0f;
            c.Add(traco);
            b.Add(c);

            // With no custom icon, the external-link arrow is drawn 1px smaller than the text, at
            // 60% opacity, and moves on hover; a custom icon is drawn 1px larger and stays still.
            bool seta = iconeFim == null;
            var ic = Icone(iconeFim ?? Icones.Externo, seta ? tamanho - 1f : tamanho + 1f, corN);
            ic.style.marginLeft = seta ? 3 : 6;
            ic.style.opacity = seta ? 0.6f : 1f;
            b.Add(ic);

            // A private owner per link, so quick hover in and out on one link restarts its own
            // animation without touching other links.
            object dono = new object();
            Hover(b, dentro =>
            {
                // Each hover change animates from one end of the range to the other, 0 to 1 on
                // entering and 1 to 0 on leaving.
                float de = dentro ? 0f : 1f, para = dentro ? 1f : 0f;
                Animar(dono, 0.15f, p =>
                {
                    float a = Mathf.Lerp(de, para, p);
                    Color f = Color.Lerp(corN, Texto1, a);
                    t.style.color = f;
                    ic.tintColor = f;
                    if (seta)
                    {
                        ic.style.opacity = Mathf.Lerp(0.6f, 1f, a);
                        // Nudges the arrow up to 2px right and 2px up, toward the top-right
                        // corner.
                        Deslocar(ic, 2f * a, -2f * a);
                    }
                    // The underline grows horizontally from 40% to full width while fading in to
                    // 80% opacity.
                    traco.style.scale = new StyleScale(new Scale(new Vector3(Mathf.Lerp(0.4f, 1f, a), 1f, 1f)));
                    traco.style.opacity = a * 0.8f;
                });
            });
            Dica(b, () => url.Replace("https://", ""));
            Clicavel(b, () => AbrirLink(url));
            return b;
        }

        // =================================================== Estados
        /// <summary>
        /// Transicao de cor por estado do ponteiro. Devolve uma acao que repinta o elemento
        /// no estado atual (por exemplo quando as cores dependem de algo que mudou).
        /// </summary>
        /// <param name="cores">Dado o estado (0 normal, 1 hover, 2 pressionado), devolve (cor de fundo, cor da borda).</param>
        internal static Action Estados(VisualElement alvo, Func<int, (Color fundo, Color borda)> cores)
        {
            // One owner per element, so each new pointer state replaces the transition already in
            // progress.
            object dono = new object();
            int est = 0;
            (Color cf, Color cb) = cores(0);
            alvo.style.backgroundColor = cf;
            CorBorda(alvo, cb);

            // Looks up the target colours for the new state and tweens from the current colours
            // toward them.
            void Ir(int novo, float dur)
            {
                est = novo;
                // Calls cores again on every transition, so colours that depend on outside state,
                // such as Segmentado's active index, are read fresh.
                var (df, db) = cores(est);
                Color de = cf, dbor = cb;
                Animar(dono, dur, p =>
                {
                    cf = Color.Lerp(de, df, p);
                    cb = Color.Lerp(dbor, db, p);
                    alvo.style.backgroundColor = cf;
                    CorBorda(alvo, cb);
                });
            }
            alvo.RegisterCallback<PointerEnterEvent>(_ => Ir(1, 0.15f));
            alvo.RegisterCallback<PointerLeaveEvent>(_ => Ir(0, 0.20f));
            // Pressing is the fastest change, at 0.05s. Release goes back to hover, since the
            // pointer is still over the element.
            alvo.RegisterCallback<PointerDownEvent>(_ => Ir(2, 0.05f));
            alvo.RegisterCallback<PointerUpEvent>(_ => Ir(1, 0.12f));
            return () => Ir(est, 0.15f); // repinta no estado atual
        }

        // ============================================================== Texto e icones

        /// <summary>Texto com as classes USS do jogo (sitext), sem quebra de linha.</summary>
        internal static Label Texto(string t, float tamanho, bool negrito = false, Color? cor = null)
        {
            var l = new Label();
            l.text = t;
            // Clears Label's default classes so that only the game's sitext classes set the font.
            l.ClearClassList();
            foreach (var c in negrito ? ClassesNegrito : ClassesRegular) l.AddToClassList(c);
            l.style.color = cor ?? Texto1;
            l.style.fontSize = tamanho;
            l.style.whiteSpace = WhiteSpace.NoWrap;
            l.style.unityFontStyleAndWeight = negrito ? FontStyle.Bold : FontStyle.Normal;
            l.style.marginTop = 0; l.style.marginBottom = 0; l.style.paddingTop = 0; l.style.paddingBottom = 0;
            // Labels let pointer events through to their parent, so hover and clicks land on the
            // containing button or row.
            l.pickingMode = PickingMode.Ignore;
            return l;
        }

        private static readonly string[] ClassesRegular = { "sitext", "body-regular-14px-regular" };
        private static readonly string[] ClassesNegrito = { "sitext", "heading-small-16px" };

        internal static Image Icone(Texture2D t, float tamanho, Color? cor = null)
        {
            var i = new Image
            {
                image = t, scaleMode = ScaleMode.ScaleToFit,
                style = { width = tamanho, height = tamanho, flexShrink = 0 }
            };
            // Tints the texture with Texto1 when no colour is given.
            i.tintColor = cor ?? Texto1;
            i.pickingMode = PickingMode.Ignore;
            return i;
        }

        // ============================================================== Botoes

        /// <summary>Botao primario ou secundario: fundo, contorno, raio 8, icone e tecla opcionais.</summary>
        internal static VisualElement Botao(Tipo tipo, string texto, Texture2D icone, Action aoClicar, string tecla = null)
        {
            var b = Linha();
            b.style.height = AlturaBotao;
            b.style.flexShrink = 0;
            b.style.alignItems = Align.Center;
            b.style.justifyContent = Justify.Center;
            // Primary buttons get 18px of side padding, and secondary buttons 14px.
            b.style.paddingLeft = b.style.paddingRight = tipo == Tipo.Primario ? 18 : 14;
            Raio(b, RaioControle);
            // Sets border widths. The border colour is overwritten at once by Estados' state-0
            // colours.
            Borda(b, 2, Alfa(0.35f));

            if (icone != null)
            {
                var i = Icone(icone, 16f);
                i.style.marginRight = 8;
                b.Add(i);
            }

            // Only primary button labels are bold.
            var l = Texto(texto, 14f, tipo == Tipo.Primario);
            l.AddToClassList("button-regular");
            b.Add(l);

            if (tecla != null)
            {
                var t = Tecla(tecla, tipo == Tipo.Primario);
                t.style.marginLeft = 10;
                b.Add(t);
            }

            // The repaint action returned by Estados is not kept, since these colours depend only
            // on the pointer state.
            if (tipo == Tipo.Primario) Estados(b, est => est switch
            {
                1 => (RoxoHover, Alfa(0.55f)),
                2 => (RoxoPress, Alfa(0.55f)),
                _ => (Roxo, Alfa(0.35f)),
            });
            else Estados(b, est => est switch
            {
                1 => (Alfa(0.08f), Alfa(0.85f)),
                2 => (Alfa(0.16f), Alfa(0.85f)),
                _ => (Nada, Alfa(0.65f)),
            });

            // Fires on the left button going down, not on release.
            b.RegisterCallback<PointerDownEvent>(e => { if (e.button == 0) aoClicar(); });
            return b;
        }

        /// <summary>Botao de icone quadrado (ou redondo, em destaque).</summary>
        internal static VisualElement BotaoIcone(Texture2D icone, float tamanho, float tamIcone, Action aoClicar, bool destaque = false)
        {
            var b = new VisualElement();
            b.style.width = b.style.height = tamanho;
            b.style.flexShrink = 0;
            b.style.alignItems = Align.Center;
            b.style.justifyContent = Justify.Center;
            // A highlighted button uses half its size as the radius, which makes a circle.
            Raio(b, destaque ? tamanho / 2 : RaioControle);
            Borda(b, destaque ? 2 : 1.5f, Alfa(0.35f));
            b.Add(Icone(icone, tamIcone));

            if (destaque) Estados(b, est => est switch
            {
                1 => (Roxo, Alfa(0.65f)),
                2 => (RoxoPress, Alfa(0.65f)),
                _ => (new Color(Janela.r, Janela.g, Janela.b, 0.72f), Alfa(0.35f)),
            });
            else Estados(b, est => est switch
            {
                1 => (Alfa(0.10f), Alfa(0.85f)),
                2 => (Alfa(0.18f), Alfa(0.85f)),
                _ => (Nada, Alfa(0.35f)),
            });
            b.RegisterCallback<PointerDownEvent>(e => { if (e.button == 0) aoClicar(); });
            return b;
        }

        /// <summary>Tecla de atalho ("CTRL", setas).</summary>
        internal static VisualElement Tecla(string t, bool sobreRoxo = false)
        {
            var k = new VisualElement();
            k.style.minWidth = 20; k.style.height = 20;
            k.style.paddingLeft = k.style.paddingRight = 5;
            k.style.alignItems = Align.Center; k.style.justifyContent = Justify.Center;
            k.style.flexShrink = 0;
            Raio(k, 4);
            Borda(k, 1, sobreRoxo ? Alfa(0.55f) : Alfa(0.35f));
            k.style.backgroundColor = sobreRoxo ? new Color(1, 1, 1, 0.10f) : Alfa(0.06f);
            // Arrow key names are drawn as icons; any other text becomes a 10px bold label.
            if (t == "←" || t == "→")
                k.Add(Icone(t == "←" ? Icones.Esquerda : Icones.Direita, 11, sobreRoxo ? Texto1 : Texto2));
            else
                k.Add(Texto(t, 10, true, sobreRoxo ? Texto1 : Texto2));
            // Never catches the pointer, so a key hint inside a button doesn't block its clicks.
            k.pickingMode = PickingMode.Ignore;
            return k;
        }

        internal enum Tipo { Primario, Secundario, }

        /// <summary>Selo (tarja) com texto em maiusculas.</summary>
        internal static VisualElement Selo(string t, Color fundo, Color texto)
        {
            var s = Linha();
            s.style.height = 18;
            s.style.paddingLeft = s.style.paddingRight = 7;
            s.style.alignItems = Align.Center;
            s.style.flexShrink = 0;
            // A radius of half the 18px height gives round ends.
            Raio(s, 9);
            s.style.backgroundColor = fundo;
            // Upper-cased with the invariant culture, so the result doesn't depend on the player's
            // locale.
            var l = Texto(t.ToUpperInvariant(), 9, true, texto);
            l.style.letterSpacing = 0.6f;
            s.Add(l);
            s.pickingMode = PickingMode.Ignore;
            return s;
        }

        /// <summary>
        /// Seletor segmentado: cada segmento tem a propria cor e curva, e o selecionado
        /// fica roxo, com tique e texto em negrito.
        /// </summary>
        internal static VisualElement Segmentado(string[] rotulos, Func<int> ativo, Action<int> escolher, out Action atualizar)
        {
            var caixa = Linha();
            caixa.style.flexShrink = 0;
            var repintar = new List<Action>();

            for (int i = 0; i < rotulos.Length; i++)
            {
                // Copies the loop index so each closure keeps its own segment number.
                int n = i;
                var seg = Linha();
                seg.style.height = 32;
                seg.style.paddingLeft = seg.style.paddingRight = 14;
                seg.style.alignItems = Align.Center;
                seg.style.flexShrink = 0;
                bool primeiro = (i == 0), ultimo = (i == rotulos.Length - 1);
                seg.style.marginLeft = primeiro ? 0 : 1;
                seg.style.marginRight = ultimo ? 0 : 1;
                // Only the outer ends are rounded: the first segment on its left corners, the last
                // on its right. A single segment is both first and last and gets all four.
                Raio(seg,
                    primeiro ? RaioControle : 0, ultimo ? RaioControle : 0, ultimo ? RaioControle : 0, primeiro ? RaioControle : 0);
                Borda(seg, 1, Alfa(0.20f));

                var check = Icone(Icones.Tique, 14);
                check.style.marginRight = 6;
                seg.Add(check);
                var l = Texto(rotulos[i], 13);
                seg.Add(l);

                var pintarEst = Estados(seg, est =>
                {
                    // The active segment stays purple in every state and only lightens on hover.
                    if (ativo() == n)
                        return (est == 1 ? RoxoHover : Roxo, Alfa(0.35f));
                    // Inactive segments are clear at rest, with an 8% fill on hover and 14% when
                    // pressed. The border brightens from 20% to 35% whenever the pointer
                    // interacts.
                    return (est switch { 1 => Alfa(0.08f), 2 => Alfa(0.14f), _ => Nada },
                            est == 0 ? Alfa(0.20f) : Alfa(0.35f));
                });
                repintar.Add(() =>
                {
                    // Reads ativo() again on every repaint, so the tick, weight and colours follow
                    // the caller's current selection.
                    bool on = ativo() == n;
                    check.style.display = on ? DisplayStyle.Flex : DisplayStyle.None;
                    l.style.color = on ? Texto1 : Texto2;
                    l.style.unityFontStyleAndWeight = on ? FontStyle.Bold : FontStyle.Normal;
                    pintarEst();
                });
                // Clicking the active segment does nothing. escolher does not repaint here, so the
                // caller must run atualizar after changing the selection.
                Clicavel(seg, () => { if (ativo() != n) escolher(n); });
                caixa.Add(seg);
            }
            // Repaints every segment, because a change of selection affects both the old active
            // segment and the new one.
            atualizar = () => { foreach (var a in repintar) a(); };
            atualizar();
            return caixa;
        }

        internal static VisualElement Divisor(bool vertical)
        {
            var d = new VisualElement();
            // Stretch makes the line span the parent's cross axis: full height when vertical, full
            // width when horizontal.
            if (vertical) { d.style.width = 1; d.style.alignSelf = Align.Stretch; }
            else { d.style.height = 1; d.style.alignSelf = Align.Stretch; }
            d.style.flexShrink = 0;
            d.style.backgroundColor = Alfa(0.12f);
            d.pickingMode = PickingMode.Ignore;
            return d;
        }

        /// <summary>
        /// The tooltip element currently shown; at most one exists at a time.
        /// </summary>
        private static VisualElement dica;
        /// <summary>
        /// One owner for every tooltip, so hovering a new target cancels another target's pending
        /// delay or fade-in.
        /// </summary>
        private static readonly object donoDica = new object();

        /// <summary>
        /// Dica de ferramenta: aparece abaixo do alvo apos 0,4s com o cursor em cima,
        /// desliza 4px e surge em 0,15s; some ao tirar o cursor ou ao clicar.
        /// O texto vem no momento de mostrar, para refletir o estado atual.
        /// Vive no visualTree do painel, fora da janela.
        /// </summary>
        internal static void Dica(VisualElement e, Func<string> texto)
        {
            Hover(e, dentro =>
            {
                if (!dentro) { EsconderDica(); return; }
                // The 0.4s delay is a tween with an empty step whose Fim shows the tooltip;
                // leaving, clicking or another hover stops it before it fires.
                Animar(donoDica, 0.40f, _ => { }, () => MostrarDica(e, texto()));
            });
            e.RegisterCallback<PointerDownEvent>(_ => EsconderDica());
        }

        private static void MostrarDica(VisualElement alvo, string texto)
        {
            // Removes any previous tooltip before building the new one.
            EsconderDica();
            VisualElement raizPainel = alvo?.panel?.visualTree;
            // No tooltip is built if the target has left the panel, or if the text is null or
            // empty.
            if (raizPainel == null || string.IsNullOrEmpty(texto)) return;
            var d = new VisualElement { name = "fmkitswitcher-dica" };
            d.pickingMode = PickingMode.Ignore;
            d.style.position = Position.Absolute;
            d.style.maxWidth = 340;
            d.style.paddingLeft = d.style.paddingRight = 10;
            d.style.paddingTop = d.style.paddingBottom = 6;
            d.style.backgroundColor = Flutuante;
            Raio(d, 4);
            Borda(d, 1, Alfa(0.20f));
            var l = Texto(texto, 12, cor: Texto1);
            l.style.whiteSpace = WhiteSpace.Normal;
            d.Add(l);
            Rect r = alvo.worldBound;
            // Places the tooltip 120px left of the target's centre, but never closer than 8px to
            // the left edge. For example, a centre at x=100 gives max(8, -20), which is 8.
            d.style.left = Mathf.Max(8f, r.center.x - 120f);
            d.style.top = r.yMax + 8f;
            d.style.opacity = 0f;
            // Added to the panel's root so it isn't clipped by the window; this relies on
            // worldBound being in the root's coordinates.
            raizPainel.Add(d);
            dica = d;
            // Fades in and drops the last 4px into place over 0.15s.
            Animar(donoDica, 0.15f, p => { d.style.opacity = p; Deslocar(d, 0f, 4f * (1f - p)); });
        }

        internal static void EsconderDica()
        {
            // Also cancels a pending delayed show, so the tooltip can't appear after the pointer
            // has left.
            Parar(donoDica);
            // RemoveFromHierarchy errors are ignored, so hiding never fails.
            try { dica?.RemoveFromHierarchy(); } catch { }
            dica = null;
        }

        /// <summary>
        /// Aviso flutuante: caixa com borda esquerda roxa de 4px e bolinha com tique;
        /// entra deslizando 16px em 0,3s, fica 2,6s e sai em 0,35s, removendo-se da raiz.
        /// </summary>
        internal static void Aviso(VisualElement raiz, string titulo, string detalhe)
        {
            // A null root shows nothing.
            if (raiz == null) return;
            var caixa = Linha();
            caixa.name = "fmkitswitcher-aviso";
            caixa.pickingMode = PickingMode.Ignore;
            caixa.style.position = Position.Absolute;
            // Every notice is anchored at the same bottom-right offset, so notices shown together
            // overlap.
            caixa.style.right = 32;
            caixa.style.bottom = 32;
            caixa.style.maxWidth = 460;
            caixa.style.alignItems = Align.Center;
            caixa.style.paddingLeft = 14; caixa.style.paddingRight = 18;
            caixa.style.paddingTop = caixa.style.paddingBottom = RaioCartao;
            caixa.style.backgroundColor = Flutuante;
            Raio(caixa, RaioCartao);
            // Sets a 1px border on every side first; the left side is then widened and recoloured
            // purple.
            Borda(caixa, Alfa(0.2f), 1f, 1f, 1f, 1f);
            caixa.style.borderLeftWidth = 4;
            caixa.style.borderLeftColor = Roxo;

            var bolinha = new VisualElement();
            bolinha.style.width = bolinha.style.height = 30;
            bolinha.style.flexShrink = 0;
            bolinha.style.alignItems = Align.Center;
            bolinha.style.justifyContent = Justify.Center;
            bolinha.style.backgroundColor = Roxo;
            Raio(bolinha, 15);
            bolinha.style.marginRight = RaioCartao;
            bolinha.Add(Icone(Icones.Tique, RaioJanela));
            caixa.Add(bolinha);

            var txt = new VisualElement();
            txt.style.flexShrink = 1;
            txt.Add(Texto(titulo, 14, true));
            // The detail line is optional, and it wraps while the title stays on one line.
            if (!string.IsNullOrEmpty(detalhe))
            {
                var d = Texto(detalhe, 12, cor: Texto2);
                d.style.marginTop = 3;
                d.style.whiteSpace = WhiteSpace.Normal;
                txt.Add(d);
            }
            caixa.Add(txt);
            raiz.Add(caixa);

            // Each notice has its own owner, so separate notices never cancel each other's
            // animations.
            object dono = new object();
            caixa.style.opacity = 0f;
            // Entrada 0,30s cubic-out.
            Animar(dono, 0.30f, p =>
            {
                caixa.style.opacity = p;
                Deslocar(caixa, 0f, 16f * (1f - p));
            }, () => Animar(dono, 2.6f, _ => { }, () => Animar(dono, 0.35f, p =>
            {
                caixa.style.opacity = 1f - p;
                Deslocar(caixa, 0f, 10f * p);
            }, () => { try { caixa.RemoveFromHierarchy(); } catch { } })));
        }

        /// <summary>Move o conteudo sem reconstruir o layout (translate).</summary>
        internal static void Deslocar(VisualElement e, float x, float y)
            => e.style.translate = new StyleTranslate(new Translate(new Length(x), new Length(y)));

        /// <summary>
        /// Scales evenly on x and y, and leaves z at 1.
        /// </summary>
        internal static void Escala(VisualElement e, float s)
            => e.style.scale = new StyleScale(new Scale(new Vector3(s, s, 1f)));

        /// <summary>
        /// Base row container used by most builders here.
        /// </summary>
        internal static VisualElement Linha()
            => new VisualElement { style = { flexDirection = FlexDirection.Row } };

        /// <summary>
        /// Fires on the left button going down, so the action runs on press, not on release.
        /// </summary>
        internal static void Clicavel(VisualElement e, Action aoClicar)
            => e.RegisterCallback<PointerDownEvent>(ev => { if (ev.button == 0) aoClicar(); });

        /// <summary>Hover contido.</summary>
        internal static void Hover(VisualElement e, Action<bool> aoMudar)
        {
            // Enter and leave events don't bubble from children, so moving between child elements
            // doesn't toggle the state.
            e.RegisterCallback<PointerEnterEvent>(_ => aoMudar(true));
            e.RegisterCallback<PointerLeaveEvent>(_ => aoMudar(false));
        }
    }
}
