/*
 * STAND-IN, not the real host. What the game stand-in program uses to play the player: Entrada
 * presses keys for the next frame of Hospedeiro.Motor, and Interface lists the live UIDocuments,
 * clicks an element by name, types into a TextField one character a frame and prints every
 * document's tree as text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using UnityEngine.UIElements;

namespace Hospedeiro
{
    /// <summary>The player's keyboard: keys pressed here read as pressed during the next Motor frame.</summary>
    public static class Entrada
    {
        private static readonly List<Key> pendentes = new List<Key>();
        private static readonly List<Action> aoComecar = new List<Action>();

        static Entrada() { Motor.Antes += Comecar; }

        /// <summary>
        /// The key (and Shift when asked) reads as pressed (wasPressedThisFrame, isPressed, anyKey)
        /// during exactly the next frame run by Motor.Rodar(), and as released in the frame after.
        /// </summary>
        public static void Pressionar(Key tecla, bool shift = false)
        {
            lock (pendentes)
            {
                pendentes.Add(tecla);
                if (shift) pendentes.Add(Key.LeftShift);
            }
        }

        /// <summary>Runs an action at the start of the next frame, after its keys are down.</summary>
        internal static void NoProximoQuadro(Action a) { lock (pendentes) aoComecar.Add(a); }

        private static void Comecar()
        {
            Key[] teclas;
            Action[] acoes;
            lock (pendentes)
            {
                teclas = pendentes.ToArray();
                pendentes.Clear();
                acoes = aoComecar.ToArray();
                aoComecar.Clear();
            }
            var k = Keyboard.current;
            if (k != null)
                foreach (var t in teclas)
                    if (t != Key.None) k[t].quadro = Motor.Quadro;
            InputAction.DispararTodas();
            foreach (var a in acoes)
            {
                try { a(); }
                catch (Exception e) { Console.Error.WriteLine($"[Entrada] {e}"); }
            }
        }

        /// <summary>The key that types a character on a US keyboard, and whether it needs Shift.</summary>
        public static (Key tecla, bool shift) TeclaDe(char c)
        {
            if (c >= 'a' && c <= 'z') return (Key.A + (c - 'a'), false);
            if (c >= 'A' && c <= 'Z') return (Key.A + (c - 'A'), true);
            if (c >= '1' && c <= '9') return (Key.Digit1 + (c - '1'), false);
            switch (c)
            {
                case '0': return (Key.Digit0, false);
                case ' ': return (Key.Space, false);
                case '\n': return (Key.Enter, false);
                case '\t': return (Key.Tab, false);
                case '`': return (Key.Backquote, false);
                case '~': return (Key.Backquote, true);
                case '\'': return (Key.Quote, false);
                case '"': return (Key.Quote, true);
                case ';': return (Key.Semicolon, false);
                case ':': return (Key.Semicolon, true);
                case ',': return (Key.Comma, false);
                case '<': return (Key.Comma, true);
                case '.': return (Key.Period, false);
                case '>': return (Key.Period, true);
                case '/': return (Key.Slash, false);
                case '?': return (Key.Slash, true);
                case '\\': return (Key.Backslash, false);
                case '|': return (Key.Backslash, true);
                case '[': return (Key.LeftBracket, false);
                case '{': return (Key.LeftBracket, true);
                case ']': return (Key.RightBracket, false);
                case '}': return (Key.RightBracket, true);
                case '-': return (Key.Minus, false);
                case '_': return (Key.Minus, true);
                case '=': return (Key.Equals, false);
                case '+': return (Key.Equals, true);
                case '!': return (Key.Digit1, true);
                case '@': return (Key.Digit2, true);
                case '#': return (Key.Digit3, true);
                case '$': return (Key.Digit4, true);
                case '%': return (Key.Digit5, true);
                case '^': return (Key.Digit6, true);
                case '&': return (Key.Digit7, true);
                case '*': return (Key.Digit8, true);
                case '(': return (Key.Digit9, true);
                case ')': return (Key.Digit0, true);
            }
            // Accented and other letters: the key of their base letter (Normalize FormD), else none.
            var baseDaLetra = c.ToString().Normalize(NormalizationForm.FormD)[0];
            if (baseDaLetra != c && baseDaLetra < 128) return TeclaDe(baseDaLetra);
            return (Key.None, false);
        }
    }

    /// <summary>The player's view of the UI Toolkit screens.</summary>
    public static class Interface
    {
        /// <summary>The live UIDocuments, in creation order.</summary>
        public static List<UIDocument> Documentos() => UnityEngine.Object.FindObjectsOfType<UIDocument>().ToList();

        private static readonly System.Text.RegularExpressions.Regex Marcas = new System.Text.RegularExpressions.Regex("<[^>]*>");

        /// <summary>
        /// The first visible element (display not None up the chain), depth first, whose name is
        /// <paramref name="nome"/>; when none has that name, the first visible text element whose
        /// text (rich-text tags stripped) is <paramref name="nome"/>; for "#RRGGBB" or "#RRGGBB/n", the
        /// first (or n-th) visible element with that background colour, such as a palette dot; for
        /// "image:&lt;texture name&gt;[/n]", as Tela prints it, the first (or n-th) Image showing that texture.
        /// </summary>
        public static VisualElement Achar(string nome)
        {
            var achado = Achar(e => e.name == nome)
                ?? Achar(e => e is TextElement t && !string.IsNullOrEmpty(nome) && Marcas.Replace(t.text, "").Trim() == nome);
            if (achado != null || nome == null || !nome.StartsWith("#") && !nome.StartsWith("image:")) return achado;
            int barra = nome.LastIndexOf('/');
            if (barra < 0 || !int.TryParse(nome[(barra + 1)..], out int n)) { n = 1; barra = nome.Length; }
            var alvo = nome[..barra];
            return Achar(e =>
            {
                if (alvo.StartsWith("image:")) return e is Image img && img.image && "image:" + img.image.name == alvo && --n == 0;
                UnityEngine.Color32 c = e.resolvedStyle.backgroundColor;
                return c.a > 0 && Hex(c).Equals(alvo, StringComparison.OrdinalIgnoreCase) && --n == 0;
            });
        }

        /// <summary>The first visible element, depth first over every document's panel, that passes the test.</summary>
        public static VisualElement Achar(Func<VisualElement, bool> criterio)
        {
            foreach (var d in Documentos())
            {
                var achado = Achar(d.ArvoreDoPainel, criterio);
                if (achado != null) return achado;
            }
            return null;
        }

        private static VisualElement Achar(VisualElement e, Func<VisualElement, bool> criterio)
        {
            if (e == null || e.resolvedStyle.display == DisplayStyle.None) return null;
            if (criterio(e)) return e;
            for (int i = 0; i < e.hierarchy.childCount; i++)
            {
                var a = Achar(e.hierarchy[i], criterio);
                if (a != null) return a;
            }
            return null;
        }

        /// <summary>
        /// Clicks the element: PointerDownEvent then PointerUpEvent (button 0, at the element's
        /// centre, bubbling), then ClickEvent, and clicked for a Button. As with a real pointer, the
        /// events go to the element or, when its pickingMode is Ignore, to the nearest ancestor that
        /// can be picked. Focus moves to the nearest focusable element up the chain, or is cleared.
        /// The element is found by Achar (name, else text, colour or image). False when there is none.
        /// </summary>
        public static bool Clicar(string nome)
        {
            var achado = Achar(nome);
            if (achado == null) return false;
            var e = achado;
            while (e.pickingMode == PickingMode.Ignore && e.hierarchy.parent != null) e = e.hierarchy.parent;
            var r = achado.worldBound;
            var pos = new UnityEngine.Vector3(r.x + r.width / 2f, r.y + r.height / 2f, 0f);
            var baixo = new PointerDownEvent { button = 0, pressedButtons = 1, clickCount = 1, position = pos, localPosition = new UnityEngine.Vector3(pos.x - e.worldBound.x, pos.y - e.worldBound.y, 0f) };
            e.SendEvent(baixo);
            MoverFoco(e);
            var cima = new PointerUpEvent { button = 0, pressedButtons = 0, clickCount = 1, position = pos, localPosition = baixo.localPosition };
            e.SendEvent(cima);
            if (e.panel != null)
            {
                var clique = new ClickEvent { button = 0, clickCount = 1, position = pos, localPosition = baixo.localPosition };
                e.SendEvent(clique);
            }
            if (e is Button b && b.enabledInHierarchy) b.DispararClique();
            return true;
        }

        private static void MoverFoco(VisualElement e)
        {
            var fc = e.focusController;
            if (fc == null) return;
            for (var x = e; x != null; x = x.hierarchy.parent)
            {
                if (x.focusable || x.delegatesFocus)
                {
                    // A click inside the focused element (a TextField's inner input) keeps the focus.
                    if (fc.focusedElement != null && x.Contains(fc.focusedElement)) return;
                    x.Focus();
                    return;
                }
            }
            fc.Definir(null);
        }

        /// <summary>
        /// Focuses the TextField with that name and types the text into it, one character a frame:
        /// in each frame the character's key reads as pressed and the character is appended to the
        /// field's value (with its ChangeEvent). Runs one Motor frame per character, plus one first
        /// for the focus when the field did not have it. An empty name means the first visible
        /// TextField. False when there is no such field.
        /// </summary>
        public static bool Digitar(string nome, string texto)
        {
            var campo = Achar(e => e is TextField && (string.IsNullOrEmpty(nome) || e.name == nome)) as TextField;
            if (campo == null) return false;
            if (!campo.Focado)
            {
                // Focusing takes a frame of its own, as the click into the field would.
                campo.Focus();
                Motor.Rodar();
            }
            foreach (var c in texto ?? "")
            {
                var (tecla, shift) = Entrada.TeclaDe(c);
                if (tecla != Key.None) Entrada.Pressionar(tecla, shift);
                Entrada.NoProximoQuadro(() =>
                {
                    // The text goes to the field only while it holds the focus, as with a real keyboard.
                    if (!campo.Focado || campo.isReadOnly) return;
                    if (campo.isDelayed) campo.SetValueWithoutNotify(campo.value + c);
                    else campo.value += c;
                });
                Motor.Rodar();
            }
            return true;
        }

        /// <summary>
        /// Every live UIDocument's panel as text, one line per element indented two spaces a level:
        /// type, #name, .classes, "text", bg= and color= (when set inline), image, [none] for
        /// display None, [hidden] for visibility Hidden and [focus] on the focused element.
        /// </summary>
        public static string Tela()
        {
            var sb = new StringBuilder();
            foreach (var d in Documentos())
            {
                sb.Append("UIDocument ").Append(d.gameObject ? d.gameObject.name : d.name).Append('\n');
                var arvore = d.ArvoreDoPainel;
                if (arvore != null) Escrever(arvore, 1, sb, arvore.focusController?.focusedElement);
            }
            return sb.ToString();
        }

        private static void Escrever(VisualElement e, int nivel, StringBuilder sb, VisualElement foco)
        {
            sb.Append(' ', nivel * 2);
            var tipo = e.GetType();
            while (!tipo.IsPublic && !tipo.IsNestedPublic) tipo = tipo.BaseType;
            sb.Append(tipo.Name);
            if (!string.IsNullOrEmpty(e.name)) sb.Append(" #").Append(e.name);
            foreach (var c in e.GetClasses()) sb.Append(" .").Append(c);
            if (e is TextElement t && t.text.Length > 0) sb.Append(" \"").Append(t.text.Replace("\n", "\\n")).Append('"');
            if (e is TextField tf) sb.Append(" value=\"").Append(tf.value).Append('"');
            var estilo = e.style;
            if (estilo.backgroundColor.keyword == StyleKeyword.Undefined) sb.Append(" bg=").Append(Hex(estilo.backgroundColor.value, true));
            if (estilo.color.keyword == StyleKeyword.Undefined) sb.Append(" color=").Append(Hex(estilo.color.value, true));
            if (e is Image img)
            {
                string fonte = img.image ? "image:" + img.image.name : img.sprite ? "sprite:" + img.sprite.name : img.vectorImage ? "vector:" + img.vectorImage.name : null;
                if (fonte != null) sb.Append(' ').Append(fonte);
            }
            if (e.resolvedStyle.display == DisplayStyle.None) sb.Append(" [none]");
            if (e.TemEstilo<StyleEnum<Visibility>>("visibility", out var vis) && vis.value == Visibility.Hidden) sb.Append(" [hidden]");
            if (foco != null && e == foco) sb.Append(" [focus]");
            sb.Append('\n');
            for (int i = 0; i < e.hierarchy.childCount; i++) Escrever(e.hierarchy[i], nivel + 1, sb, foco);
        }

        /// <summary>"#RRGGBB" (with alpha: "#RRGGBBAA"), as Tela and Achar write colours.</summary>
        public static string Hex(UnityEngine.Color32 c, bool alfa = false) => $"#{c.r:X2}{c.g:X2}{c.b:X2}" + (alfa ? c.a.ToString("X2") : "");
    }
}
