/*
 * STAND-IN, not the real host. UI Toolkit's element tree (UnityEngine.UIElements.VisualElement and
 * its panel, focus and hierarchy), only the members FMKitSwitcher calls. The tree is real state:
 * children, logical and hierarchy parents, classes, inline style, callbacks and focus. An element
 * has a panel while its root is the visual tree of a live UIDocument's panel.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.UIElements
{
    /// <summary>Stand-in for UI Toolkit's base element.</summary>
    public partial class VisualElement : IEventHandler, IResolvedStyle
    {
        /// <summary>Bumped on every change of style, tree or text; the layout cache keys on it.</summary>
        internal static int Versao;
        internal static void Mudou() => Versao++;

        private readonly List<VisualElement> filhos = new List<VisualElement>();
        private readonly List<string> classes = new List<string>();
        private VisualElement paiHierarquia, paiLogico;
        private readonly InlineStyleAccess estilo;
        private string nome = "";
        /// <summary>Set only on a panel's visual tree.</summary>
        internal Painel PainelDaRaiz;

        public VisualElement() { estilo = new InlineStyleAccess(); }

        public string name { get => nome; set { nome = value ?? ""; Mudou(); } }
        public IStyle style => estilo;
        public IResolvedStyle resolvedStyle => this;
        public PickingMode pickingMode { get; set; } = PickingMode.Position;
        public string tooltip { get; set; } = "";
        public bool focusable { get; set; }
        /// <summary>Focus goes to the first focusable child (TextField's inner input).</summary>
        public bool delegatesFocus { get; set; }
        public bool enabledSelf { get; private set; } = true;
        public bool enabledInHierarchy => enabledSelf && (paiHierarquia == null || paiHierarquia.enabledInHierarchy);
        /// <summary>
        /// Empty in this stub, so nothing is queued. In UI Toolkit this asks the panel to repaint
        /// the element on a later frame.
        /// </summary>
        public void MarkDirtyRepaint() { }

        // ---- panel ----
        public IPanel panel
        {
            get
            {
                var e = this;
                while (e.paiHierarquia != null) e = e.paiHierarquia;
                var p = e.PainelDaRaiz;
                return p != null && p.Vivo ? p : null;
            }
        }
        public FocusController focusController => (panel as Painel)?.focusController;

        // ---- hierarchy ----
        public Hierarchy hierarchy => new Hierarchy(this);
        /// <summary>The logical parent: the element whose Add put this one in the tree.</summary>
        public VisualElement parent => paiLogico;
        public virtual VisualElement contentContainer => this;
        public int childCount => contentContainer == this ? filhos.Count : contentContainer.childCount;
        public int IndexOf(VisualElement element) => contentContainer == this ? filhos.IndexOf(element) : contentContainer.IndexOf(element);

        public void Add(VisualElement child)
        {
            if (child == null) throw new ArgumentException("Cannot add null child");
            var alvo = contentContainer;
            if (alvo == this) { hierarchy.Add(child); return; }
            alvo.Add(child);
            child.paiLogico = this;
        }

        public void Insert(int index, VisualElement element)
        {
            if (element == null) throw new ArgumentException("Cannot insert null element");
            var alvo = contentContainer;
            if (alvo == this) { hierarchy.Insert(index, element); return; }
            alvo.Insert(index, element);
            element.paiLogico = this;
        }

        public void Clear()
        {
            var alvo = contentContainer;
            if (alvo == this) hierarchy.Clear(); else alvo.Clear();
        }

        public void RemoveFromHierarchy() => paiHierarquia?.hierarchy.Remove(this);

        /// <summary>True when child is a direct or indirect child of this element.</summary>
        public bool Contains(VisualElement child)
        {
            for (var e = child; e != null; e = e.paiHierarquia)
                if (e == this) return true;
            return false;
        }

        /// <summary>Stand-in for VisualElement.Hierarchy: the physical children, ignoring contentContainer.</summary>
        public struct Hierarchy
        {
            private readonly VisualElement dono;
            internal Hierarchy(VisualElement d) { dono = d; }

            public VisualElement parent => dono.paiHierarquia;
            public int childCount => dono.filhos.Count;
            public VisualElement this[int key] => dono.filhos[key];

            public void Add(VisualElement child) => Insert(dono.filhos.Count, child);

            public void Insert(int index, VisualElement child)
            {
                if (child == null) throw new ArgumentException("Cannot insert null child");
                if (child == dono || child.Contains(dono)) throw new ArgumentException("Cannot insert an element into itself or into one of its children");
                if (index < 0 || index > dono.filhos.Count) throw new ArgumentOutOfRangeException(nameof(index));
                if (child.paiHierarquia == dono)
                {
                    int i = dono.filhos.IndexOf(child);
                    dono.filhos.RemoveAt(i);
                    if (i < index) index--;
                }
                else child.paiHierarquia?.hierarchy.Remove(child);
                dono.filhos.Insert(index, child);
                child.paiHierarquia = dono;
                child.paiLogico = dono;
                Mudou();
            }

            public void Remove(VisualElement child)
            {
                if (child == null) throw new ArgumentException("Cannot remove null child");
                if (child.paiHierarquia != dono) throw new ArgumentException("This VisualElement is not my child");
                var foco = dono.focusController;
                dono.filhos.Remove(child);
                child.paiHierarquia = null;
                child.paiLogico = null;
                if (foco?.focusedElement != null && child.Contains(foco.focusedElement)) foco.Definir(null);
                Mudou();
            }

            public void Clear()
            {
                foreach (var f in dono.filhos.ToArray()) Remove(f);
            }
        }

        // ---- classes ----
        public void AddToClassList(string className)
        {
            if (string.IsNullOrEmpty(className) || classes.Contains(className)) return;
            classes.Add(className);
            Mudou();
        }
        public bool ClassListContains(string cls) => classes.Contains(cls);
        public void ClearClassList() { classes.Clear(); Mudou(); }
        public IEnumerable<string> GetClasses() => classes.ToArray();

        // ---- focus ----
        public void Focus()
        {
            var p = panel as Painel;
            if (p == null) return;
            var alvo = this;
            if (delegatesFocus)
                alvo = PrimeiroFocavel(this) ?? (focusable ? this : null);
            else if (!focusable) alvo = null;
            // Only focusable and delegatesFocus are checked here, so a disabled or undisplayed
            // element still takes focus. UI Toolkit's Focus first requires the element to be able
            // to grab focus, which also needs it enabled in the hierarchy and displayed.
            if (alvo != null) p.focusController.Definir(alvo);
        }

        private static VisualElement PrimeiroFocavel(VisualElement e)
        {
            foreach (var f in e.filhos)
            {
                if (f.focusable && !f.delegatesFocus) return f;
                var a = PrimeiroFocavel(f);
                if (a != null) return a;
            }
            return null;
        }

        public override string ToString() => $"{GetType().Name} {name} ({string.Join(" ", classes)})";
    }

    /// <summary>Stand-in for UI Toolkit's panel: the visual tree and the focus controller.</summary>
    public interface IPanel
    {
        VisualElement visualTree { get; }
    }

    /// <summary>One panel per UIDocument: its visual tree holds the document's root and whatever
    /// the code adds at the panel's root (windows, tooltips).</summary>
    internal sealed class Painel : IPanel
    {
        internal readonly UIDocument Documento;
        public VisualElement visualTree { get; }
        public FocusController focusController { get; }
        internal bool Vivo => Documento is null || (bool)Documento;

        internal Painel(UIDocument doc, string nome)
        {
            Documento = doc;
            visualTree = new VisualElement { name = nome };
            visualTree.PainelDaRaiz = this;
            // Every panel here has a fixed size of 1920 by 1080, whatever the screen. In UI
            // Toolkit a runtime panel's size follows the screen resolution and its panel settings'
            // scale mode.
            visualTree.style.width = 1920;
            visualTree.style.height = 1080;
            focusController = new FocusController(this);
        }
    }

    /// <summary>Stand-in for UI Toolkit's focus controller.</summary>
    public class FocusController : Il2CppSystem.Object
    {
        internal readonly IPanel Painel;
        public VisualElement focusedElement { get; private set; }
        internal FocusController(IPanel p) { Painel = p; }

        internal void Definir(VisualElement novo)
        {
            if (focusedElement == novo) return;
            var velho = focusedElement;
            focusedElement = novo;
            if (velho != null && velho.panel != null)
                velho.SendEvent(new FocusOutEvent { relatedTarget = novo });
            if (novo != null)
                novo.SendEvent(new FocusInEvent { relatedTarget = velho });
        }
    }
}
