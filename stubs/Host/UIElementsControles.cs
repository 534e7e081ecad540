/*
 * STAND-IN, not the real host. UI Toolkit's controls that FMKitSwitcher uses: TextElement, Label,
 * Button, Image, TextField (with its inner "unity-text-input"), ScrollView with its viewport,
 * content container and scrollers ("unity-dragger", "unity-tracker", low/high buttons),
 * VectorImage, and UIDocument, whose panel is created on first use of rootVisualElement.
 */
using System;
using System.Text.RegularExpressions;

namespace UnityEngine.UIElements
{
    public partial class TextElement
    {
        private static readonly Regex Marcas = new Regex("<[^>]*>", RegexOptions.Compiled);
        private string texto = "";

        public TextElement() { AddToClassList("unity-text-element"); }

        public virtual string text { get => texto; set { texto = value ?? ""; Mudou(); } }
        public bool enableRichText { get; set; } = true;

        /// <summary>0.55 em a character and 1.3 em a line; Normal white space wraps at the width.</summary>
        internal override Vector2? MedidaPropria(float larguraDisponivel)
        {
            var t = enableRichText ? Marcas.Replace(text, "") : text;
            if (t.Length == 0) return new Vector2(0f, 0f);
            var s = (IResolvedStyle)this;
            float fs = s.fontSize, largura = 0f;
            int linhas = 0;
            foreach (var l in t.Split('\n'))
            {
                float w = l.Length * (fs * 0.55f + s.letterSpacing);
                int n = 1;
                if (s.whiteSpace == WhiteSpace.Normal && !float.IsNaN(larguraDisponivel) && larguraDisponivel > 0f && w > larguraDisponivel)
                {
                    n = (int)Math.Ceiling(w / larguraDisponivel);
                    w = larguraDisponivel;
                }
                largura = Math.Max(largura, w);
                linhas += n;
            }
            return new Vector2(largura, linhas * fs * 1.3f);
        }
    }

    public partial class Label
    {
        public Label() : this(string.Empty) { }
        public Label(string text) { AddToClassList("unity-label"); this.text = text; }
    }

    public partial class Button
    {
        public Button() : this(null) { }
        public Button(Action clickEvent)
        {
            AddToClassList("unity-button");
            focusable = true;
            if (clickEvent != null) clicked += clickEvent;
        }

        /// <summary>Raised when the button is clicked (by Hospedeiro.Interface.Clicar in the stand-in).</summary>
        public event Action clicked;
        /// <summary>
        /// Only this method raises clicked. The stub's Button has no Clickable, so pointer presses
        /// and submit events do nothing. In UI Toolkit, the Clickable manipulator raises clicked.
        /// </summary>
        internal void DispararClique() => clicked?.Invoke();
    }

    /// <summary>A button that repeats while held (the scrollers' arrow buttons).</summary>
    public class RepeatButton : TextElement
    {
        /// <summary>
        /// No click action or repeat timing here. UI Toolkit's RepeatButton takes an action with a
        /// delay and an interval and fires it while held.
        /// </summary>
        public RepeatButton() { AddToClassList("unity-repeat-button"); }
    }

    public partial class Image
    {
        private Texture textura;
        private Sprite figura;
        private VectorImage vetor;

        public Image() { AddToClassList("unity-image"); }

        /// <summary>Each source clears the other two, as in UI Toolkit.</summary>
        public Texture image { get => textura; set { textura = value; if (!(value is null)) { figura = null; vetor = null; } Mudou(); } }
        public Sprite sprite { get => figura; set { figura = value; if (!(value is null)) { textura = null; vetor = null; } Mudou(); } }
        public VectorImage vectorImage { get => vetor; set { vetor = value; if (!(value is null)) { textura = null; figura = null; } Mudou(); } }
        public ScaleMode scaleMode { get; set; } = ScaleMode.ScaleToFit;
        public Color tintColor { get; set; } = new Color(1f, 1f, 1f, 1f);

        /// <summary>
        /// Only a texture gives a size. A sprite or vector image measures 0 by 0 here, while UI
        /// Toolkit sizes it from the sprite's rect or the vector image's size.
        /// </summary>
        internal override Vector2? MedidaPropria(float larguraDisponivel)
            => textura ? new Vector2(textura.width, textura.height) : new Vector2(0f, 0f);
    }

    /// <summary>A vector image asset.</summary>
    public class VectorImage : UnityEngine.Object { }

    public partial class TextField
    {
        private readonly VisualElement entrada;
        private readonly TextElement visor;
        private Label rotulo;
        private string valor = "";
        private string valorAoFocar;

        public TextField() : this(null) { }
        public TextField(string label)
        {
            AddToClassList("unity-base-field");
            AddToClassList("unity-base-text-field");
            AddToClassList("unity-text-field");
            focusable = true;
            delegatesFocus = true;
            entrada = new VisualElement { name = "unity-text-input", focusable = true };
            entrada.AddToClassList("unity-base-text-field__input");
            entrada.AddToClassList("unity-text-field__input");
            entrada.AddToClassList("unity-base-field__input");
            entrada.Folha.flexGrow = 1f;
            visor = new TextElement();
            entrada.hierarchy.Add(visor);
            hierarchy.Add(entrada);
            Folha.flexDirection = FlexDirection.Row;
            this.label = label;
            RegisterCallback<FocusInEvent>(_ => valorAoFocar = valor);
            RegisterCallback<FocusOutEvent>(_ =>
            {
                // A delayed field reports its change when it loses focus.
                if (isDelayed && valorAoFocar != null && valorAoFocar != valor) Avisar(valorAoFocar, valor);
                valorAoFocar = null;
            });
        }

        public string value
        {
            get => valor;
            set
            {
                var antes = valor;
                SetValueWithoutNotify(value);
                if (antes != valor) Avisar(antes, valor);
            }
        }

        public void SetValueWithoutNotify(string newValue)
        {
            newValue ??= "";
            if (maxLength >= 0 && newValue.Length > maxLength) newValue = newValue.Substring(0, maxLength);
            valor = newValue;
            visor.text = isPasswordField ? new string(maskChar, valor.Length) : valor;
        }

        private void Avisar(string antes, string depois)
        {
            if (panel == null) return;
            using var e = ChangeEvent<string>.GetPooled(antes, depois);
            e.target = this;
            SendEvent(e);
        }

        public string label
        {
            get => rotulo?.text;
            set
            {
                if (string.IsNullOrEmpty(value)) { rotulo?.RemoveFromHierarchy(); if (rotulo != null) rotulo.text = value ?? ""; return; }
                if (rotulo == null) { rotulo = new Label(); rotulo.AddToClassList("unity-base-field__label"); }
                rotulo.text = value;
                if (rotulo.hierarchy.parent != this) hierarchy.Insert(0, rotulo);
            }
        }
        public bool isDelayed { get; set; }
        public bool isReadOnly { get; set; }
        public bool isPasswordField { get; set; }
        public char maskChar { get; set; } = '*';
        public int maxLength { get; set; } = -1;

        /// <summary>Whether the field (or its inner input) holds the panel's focus.</summary>
        internal bool Focado => focusController?.focusedElement is VisualElement f && Contains(f);
    }

    public enum ScrollViewMode { Vertical = 0, Horizontal = 1, VerticalAndHorizontal = 2 }
    public enum ScrollerVisibility { Auto = 0, AlwaysVisible = 1, Hidden = 2 }
    public enum SliderDirection { Horizontal = 0, Vertical = 1 }

    public class ScrollView : VisualElement
    {
        /// <summary>The viewport, which shifts its content by the scroll offset.</summary>
        private sealed class Vista : VisualElement
        {
            internal ScrollView Dono;
            internal override Vector2? RolagemDoFilho => Dono.scrollOffset;
        }

        private readonly Vista vista;
        private readonly VisualElement conteudo;
        private Vector2 deslocamento;
        private ScrollViewMode modo;
        private ScrollerVisibility visH, visV;

        public ScrollView(ScrollViewMode scrollViewMode)
        {
            AddToClassList("unity-scroll-view");
            var meio = new VisualElement { name = "unity-content-and-vertical-scroll-container" };
            meio.Folha.flexDirection = FlexDirection.Row;
            meio.Folha.flexGrow = 1f;
            meio.Folha.flexShrink = 1f;
            vista = new Vista { Dono = this, name = "unity-content-viewport" };
            vista.AddToClassList("unity-scroll-view__content-viewport");
            vista.Folha.flexGrow = 1f;
            vista.Folha.overflow = Overflow.Hidden;
            conteudo = new VisualElement { name = "unity-content-container" };
            conteudo.AddToClassList("unity-scroll-view__content-container");
            conteudo.Folha.flexShrink = 0f;
            vista.hierarchy.Add(conteudo);
            verticalScroller = new Scroller(SliderDirection.Vertical) { name = "unity-scroll-view__vertical-scroller" };
            horizontalScroller = new Scroller(SliderDirection.Horizontal) { name = "unity-scroll-view__horizontal-scroller" };
            meio.hierarchy.Add(vista);
            meio.hierarchy.Add(verticalScroller);
            hierarchy.Add(meio);
            hierarchy.Add(horizontalScroller);
            mode = scrollViewMode;
        }

        public override VisualElement contentContainer => conteudo;
        public VisualElement contentViewport => vista;
        public Scroller horizontalScroller { get; }
        public Scroller verticalScroller { get; }

        public ScrollViewMode mode
        {
            get => modo;
            set
            {
                modo = value;
                conteudo.Folha.flexDirection = value == ScrollViewMode.Horizontal ? FlexDirection.Row : FlexDirection.Column;
                Mostrar();
            }
        }
        public ScrollerVisibility horizontalScrollerVisibility { get => visH; set { visH = value; Mostrar(); } }
        public ScrollerVisibility verticalScrollerVisibility { get => visV; set { visV = value; Mostrar(); } }

        /// <summary>Auto shows the scroller of each axis the mode scrolls.</summary>
        private void Mostrar()
        {
            // Auto here shows the scroller of each axis the mode scrolls, even when the content
            // fits. In UI Toolkit, Auto shows it only when the content overflows the viewport.
            bool v = visV == ScrollerVisibility.AlwaysVisible || (visV == ScrollerVisibility.Auto && modo != ScrollViewMode.Horizontal);
            bool h = visH == ScrollerVisibility.AlwaysVisible || (visH == ScrollerVisibility.Auto && modo != ScrollViewMode.Vertical);
            verticalScroller.Folha.display = v ? DisplayStyle.Flex : DisplayStyle.None;
            horizontalScroller.Folha.display = h ? DisplayStyle.Flex : DisplayStyle.None;
        }

        /// <summary>Clamped to the content that does not fit in the viewport.</summary>
        public Vector2 scrollOffset
        {
            get => deslocamento;
            set
            {
                var v = vista.layout;
                var c = conteudo.layout;
                float x = Math.Max(0f, Math.Min(value.x, Math.Max(0f, c.width - v.width)));
                float y = Math.Max(0f, Math.Min(value.y, Math.Max(0f, c.height - v.height)));
                deslocamento = new Vector2(x, y);
                Mudou();
            }
        }
    }

    /// <summary>A scroll bar: low and high buttons around a slider with a tracker and a dragger.</summary>
    public class Scroller : VisualElement
    {
        internal Scroller(SliderDirection direcao)
        {
            direction = direcao;
            AddToClassList("unity-scroller");
            AddToClassList(direcao == SliderDirection.Vertical ? "unity-scroller--vertical" : "unity-scroller--horizontal");
            bool v = direcao == SliderDirection.Vertical;
            Folha.flexDirection = v ? FlexDirection.Column : FlexDirection.Row;
            Folha.flexShrink = 0f;
            if (v) Folha.width = 13f; else Folha.height = 13f;
            lowButton = new RepeatButton { name = "unity-low-button" };
            highButton = new RepeatButton { name = "unity-high-button" };
            foreach (var b in new[] { lowButton, highButton }) { b.Folha.width = 13f; b.Folha.height = 13f; b.Folha.flexShrink = 0f; }
            var slider = new VisualElement { name = "unity-slider" };
            slider.Folha.flexGrow = 1f;
            var arrasto = new VisualElement { name = "unity-drag-container" };
            arrasto.Folha.flexGrow = 1f;
            var tracker = new VisualElement { name = "unity-tracker" };
            tracker.Folha.position = Position.Absolute;
            tracker.Folha.left = 0f; tracker.Folha.right = 0f; tracker.Folha.top = 0f; tracker.Folha.bottom = 0f;
            var dragger = new VisualElement { name = "unity-dragger" };
            dragger.Folha.position = Position.Absolute;
            // The dragger keeps a fixed 20 px length at the start of the track and never follows
            // scrollOffset. UI Toolkit sizes and moves it from the content-to-viewport ratio and
            // the offset.
            if (v) { dragger.Folha.left = 0f; dragger.Folha.right = 0f; dragger.Folha.height = 20f; }
            else { dragger.Folha.top = 0f; dragger.Folha.bottom = 0f; dragger.Folha.width = 20f; }
            arrasto.hierarchy.Add(tracker);
            arrasto.hierarchy.Add(dragger);
            slider.hierarchy.Add(arrasto);
            hierarchy.Add(lowButton);
            hierarchy.Add(slider);
            hierarchy.Add(highButton);
        }

        public SliderDirection direction { get; }
        public RepeatButton lowButton { get; }
        public RepeatButton highButton { get; }
    }

    /// <summary>The component that puts a UI tree on screen: its own panel, with the document's root in it.</summary>
    public partial class UIDocument
    {
        private Painel painel;
        private VisualElement raiz;

        public VisualElement rootVisualElement
        {
            get
            {
                if (destruido) return null;
                if (raiz == null)
                {
                    string nome = gameObject ? gameObject.name : name;
                    // Each document gets its own panel. In UI Toolkit, documents that share a
                    // PanelSettings asset are drawn into one panel.
                    painel = new Painel(this, "PanelSettings");
                    raiz = new VisualElement { name = nome + "-container" };
                    raiz.AddToClassList("unity-ui-document__root");
                    raiz.Folha.position = Position.Absolute;
                    raiz.Folha.left = 0f; raiz.Folha.top = 0f; raiz.Folha.right = 0f; raiz.Folha.bottom = 0f;
                    painel.visualTree.Add(raiz);
                }
                return raiz;
            }
        }

        /// <summary>The panel's visual tree (root of what the document shows), created with the root.</summary>
        internal VisualElement ArvoreDoPainel => rootVisualElement != null ? painel.visualTree : null;

        protected override void Destruir()
        {
            base.Destruir();
            VisualElement.Mudou();
        }
    }
}
