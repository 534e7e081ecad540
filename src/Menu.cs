/*
 * Builds a "Kit Switcher" button into the header of the team news screen and keeps its update dot
 * in step with Atualizador.Desatualizado. Atualizar looks through every UIDocument for a visible
 * TeamNewsPanel and waits up to five seconds of real time for it to fill in. It then works out the
 * player's club id from the team names and calls Montar. Montar first tries MontarOficial, which
 * copies the classes, size and colours of the game's own header button, and otherwise builds a
 * self-styled button over a painted texture. Both button styles toggle the modal for the panel
 * stored in painelAtual, and all element lookups go through Achar, a depth-first search over
 * visible elements.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Il2CppSI.Bindable;
using UnityEngine;
using UnityEngine.UIElements;

namespace FMKitSwitcher;

internal class Menu
{
    /// <summary>
    /// Given to the button in both styles; an element with this name inside the header tells
    /// Atualizar that a button is already there.
    /// </summary>
    private const string NomeMenu = "fmkitswitcher-menu";
    private VisualElement menu;
    //  avisar so uma vez que o clube da tela nao foi achado
    private bool avisadoSemClube;
    /// <summary>
    /// Set before Montar runs; the click handlers read it when the button is pressed, so the modal
    /// gets the match data from the panel the button was built on.
    /// </summary>
    private VisualElement painelAtual;
    /// <summary>
    /// Stays -1 until a club id is resolved; the local `clube` in Atualizar shadows this field,
    /// which is why the assignment there uses this.clube.
    /// </summary>
    private long clube = -1L;
    //  desde quando a tela espera ficar pronta (segundos reais); -1 sem espera
    private float esperandoDesde = -1f;
    /// <summary>
    /// Measured in Time.realtimeSinceStartup seconds, so the game's time scale does not change the
    /// wait.
    /// </summary>
    private const float EsperaMaxima = 5f;
    private const int LarguraBotao = 230;
    /// <summary>
    /// This fallback height is used only by MontarOficial; the self-styled button in Montar starts
    /// from its own 38.
    /// </summary>
    private const int AlturaBotao = 38;
    /// <summary>
    /// Strips rich-text tags before names are compared or logged, e.g. "&lt;b&gt;Home&lt;/b&gt;"
    /// becomes "Home".
    /// </summary>
    private static readonly Regex Tags = new Regex("<[^>]+>", RegexOptions.Compiled);
    //  bolinha vermelha de "nova versao" no canto do botao (visivel so quando Atualizador.Desatualizado)
    private VisualElement bolinha;
    /// <summary>
    /// Both textures are cached in static fields, so each is drawn once and shared by every Menu
    /// instance.
    /// </summary>
    private static Texture2D fundoBotao;
    private static Texture2D iconeCamisa;

    /// <summary>
    /// True only while the button is still attached to a live panel; once the screen is rebuilt,
    /// the old element loses its panel and this becomes false.
    /// </summary>
    internal bool Montado => menu != null && menu.panel != null;

    //  procura a tela de team news e monta o menu no cabecalho dela
    internal void Atualizar()
    {
        // Same test as Montado: while the button is attached, a call only syncs the update dot and
        // returns.
        if (menu != null && menu.panel != null)
        {
            //  menu ja montado: so segue o estado da bolinha de nova versao
            if (bolinha != null)
            {
                bolinha.style.display =
                    Atualizador.Desatualizado ? DisplayStyle.Flex : DisplayStyle.None;
            }
            return;
        }
        // Reaching this point means there is no button, or one whose panel is gone, so references
        // to the detached elements are dropped before searching again.
        bolinha = null;
        // The drawn icon is destroyed only when an earlier button existed; IconeCamisa redraws it
        // on the next build.
        if (menu != null && iconeCamisa != null) { UnityEngine.Object.Destroy(iconeCamisa); iconeCamisa = null; }
        menu = null;
        foreach (var doc in UnityEngine.Object.FindObjectsOfType<UIDocument>())
        {
            var raiz = doc.rootVisualElement;
            if (raiz == null) continue;
            // Achar skips hidden branches, so a TeamNewsPanel that is still in the tree but hidden
            // does not match.
            var painel = Achar(raiz, el => el.name == "TeamNewsPanel");
            if (painel == null) continue;
            var cabecalho = Achar(painel, el => el.name == "Header" && el.ClassListContains("team-talk-header"));
            if (cabecalho == null) continue;
            // If a button named NomeMenu is already in this header, the method returns without
            // assigning `menu`, so this check runs again on later calls.
            if (Achar(cabecalho, el => el.name == NomeMenu) != null) return;
            //  tela pronta: nomes dos dois times preenchidos e o cabecalho com um botao nativo
            if (!Pronta(painel, cabecalho))
            {
                float agora = Time.realtimeSinceStartup;
                // Trace: the first not-ready call at 10.0 s stores 10.0; calls up to 14.99 s
                // return early; at 15.0 s the log line is written and the button is built on the
                // panel as it stands.
                if (esperandoDesde < 0f) esperandoDesde = agora;
                if (agora - esperandoDesde < EsperaMaxima) return;
                Plugin.Escrever($"team news: a tela nao ficou pronta em {EsperaMaxima:0} s; montando assim mesmo");
            }
            else if (esperandoDesde >= 0f)
            {
                Plugin.Escrever($"team news: tela pronta depois de {Time.realtimeSinceStartup - esperandoDesde:0.00} s");
            }
            // Cleared on every build path, so the next screen starts a fresh five-second wait.
            esperandoDesde = -1f;
            var clube = ClubeDoJogador(painel);
            // The warning is logged once per Menu instance; after that, calls return silently
            // until a club is found.
            if (clube == null)
            {
                if (!avisadoSemClube)
                    Plugin.Escrever("nao achei o clube da tela no catalogo de kits (nome diferente da pasta?)");
                avisadoSemClube = true;
                return;
            }
            this.clube = clube.Value;
            var sb = new StringBuilder();
            // The criterion always returns false, so Achar walks every visible element while the
            // callback gathers their text, separated by spaces, for Textos.Detectar.
            Achar(painel, el => { sb.Append(Texto(el)).Append(' '); return false; });
            Textos.Detectar(sb.ToString());
            InfoPartida.Tipos(painel);
            painelAtual = painel;
            // painelAtual must already be set here, because both button styles read it in their
            // click handlers.
            Montar(cabecalho);
            Plugin.Escrever($"menu montado para o clube {this.clube}");
            DadosKits.Explorar();
            return;
        }
        // No document held a team news header, so any pending wait is reset.
        esperandoDesde = -1f;
    }

    //  o painel tem os dois times na tela e o cabecalho tem ao menos um botao
    private static bool Pronta(VisualElement painel, VisualElement cabecalho)
    {
        // Texto returns "" for a missing element, so an absent team name counts as not ready.
        if (Texto(Achar(painel, el => el.name == "HomeTeamName")).Length == 0) return false;
        if (Texto(Achar(painel, el => el.name == "AwayTeamName")).Length == 0) return false;
        if (cabecalho.hierarchy.childCount == 0) return false;
        // Only the header's first child is checked; MontarOficial later uses this same element as
        // its model.
        var alvo = cabecalho.hierarchy[0];
        if (alvo.TryCast<Button>() != null) return true;
        return Achar(alvo, el => el.TryCast<Button>() != null) != null;
    }

    /// <summary>
    /// Returns "" for null or for an element that is not a TextElement, and trims what is left
    /// after the tags are stripped.
    /// </summary>
    internal static string Texto(VisualElement e) => Tags.Replace((e?.TryCast<TextElement>()?.text) ?? "", "").Trim();

    //  o TeamBlock mostra o adversario; o clube do jogador é o nome de casa ou de fora que
    //  nao é o adversario. Sem pasta no catalogo, vale o unico time da partida que nao é o rival.
    private static long? ClubeDoJogador(VisualElement painel)
    {
        var casa = Texto(Achar(painel, el => el.name == "HomeTeamName"));
        var fora = Texto(Achar(painel, el => el.name == "AwayTeamName"));
        var bloco = Achar(painel, el => el.name == "TeamBlock");
        // The opponent's name is the first visible TextElement found depth-first in TeamBlock,
        // which can be TeamBlock itself.
        var adversario = bloco == null ? "" : Texto(Achar(bloco, el => el.TryCast<TextElement>() != null));
        var candidatos = new List<string>();
        // Trace: with home "Alpha", away "Beta" and opponent "Beta", only "Alpha" is looked up in
        // the catalogue. With no opponent text, both names are tried, home first.
        if (adversario.Length > 0)
        {
            if (!Igual(casa, adversario)) candidatos.Add(casa);
            if (!Igual(fora, adversario)) candidatos.Add(fora);
        }
        else
        {
            candidatos.Add(casa);
            candidatos.Add(fora);
        }
        foreach (var nome in candidatos)
        {
            var id = Catalogo.IdDoClube(nome);
            if (id != null) return id;
        }
        // If no name maps to a catalogue id, the ids from Partida.Times other than the rival's are
        // used; if exactly one is left, it is the answer.
        var rival = adversario.Length > 0 ? Catalogo.IdDoClube(adversario) : null;
        var outros = Partida.Times().Where(t => t != rival).ToList();
        if (outros.Count == 1) return outros[0];
        var consultados = Partida.Consultados();
        Plugin.Escrever(
            $"clube sem pasta: casa='{casa}' fora='{fora}' adversario='{adversario}' rival={rival} outros=[{string.Join(",", outros)}] consultados=[{string.Join(",", consultados)}]");
        //  dois clubes consultados: o primeiro, salvo se a casa for o adversario
        if (consultados.Count == 2)
            return adversario.Length > 0 && Igual(casa, adversario) ? consultados[1] : consultados[0];
        // Null makes Atualizar log its missing-club warning and try again on a later call.
        return null;
    }

    /// <summary>
    /// Names are compared after Catalogo.Normalizar, not as raw strings.
    /// </summary>
    private static bool Igual(string a, string b) => Catalogo.Normalizar(a) == Catalogo.Normalizar(b);

    //  tenta o modo oficial (copia do botao nativo do cabecalho); se falhar, monta um botao
    //  proprio com textura pintada, icone, titulo, subtitulo e seta
    private void Montar(VisualElement cabecalho)
    {
        // Builds a label that ignores the pointer and carries only the ClassesTexto classes plus
        // inline size, weight and colour; vertical margins and padding are zeroed so the title and
        // subtitle stack tightly.
        Label NovoTexto(string t, int tam, bool negrito, Color cor)
        {
            var l = new Label { text = t };
            l.ClearClassList();
            foreach (var classe in ClassesTexto) l.AddToClassList(classe);
            l.style.fontSize = tam;
            l.style.unityFontStyleAndWeight = negrito ? FontStyle.Bold : FontStyle.Normal;
            l.style.whiteSpace = WhiteSpace.NoWrap;
            l.style.color = cor;
            l.style.marginTop = 0;
            l.style.marginBottom = 0;
            l.style.paddingTop = 0;
            l.style.paddingBottom = 0;
            l.pickingMode = PickingMode.Ignore;
            return l;
        }
        try
        {
            // A false return (no model button) and an exception both fall through to the
            // self-styled button below; an exception only leaves its message in the log.
            if (MontarOficial(cabecalho)) return;
        }
        catch (Exception e)
        {
            Plugin.Escrever("botao oficial: " + e.Message);
        }
        var botao = new Button { name = NomeMenu };
        botao.ClearClassList();
        // Absolute position at 50%/50% plus a translate of -50% centres the button on the header
        // whatever its width and height.
        botao.style.position = Position.Absolute;
        botao.style.left = Length.Percent(50);
        botao.style.top = Length.Percent(50);
        botao.style.translate = new StyleTranslate(new Translate(Length.Percent(-50), Length.Percent(-50)));
        botao.style.flexDirection = FlexDirection.Row;
        botao.style.alignItems = Align.Center;
        botao.style.justifyContent = Justify.FlexStart;
        botao.style.flexShrink = 0;
        //  mesma altura do primeiro filho do cabecalho, se for plausivel
        var altura = 38f;
        if (cabecalho.hierarchy.childCount > 0)
        {
            var h = cabecalho.hierarchy[0].resolvedStyle.height;
            // resolvedStyle.height is NaN before layout; a 44 px first child gives 44, while 80 or
            // NaN keeps 38.
            if (!float.IsNaN(h) && h >= 24f && h <= 60f) altura = h;
        }
        botao.style.width = LarguraBotao;
        botao.style.height = altura;
        botao.style.paddingLeft = 0;
        botao.style.paddingRight = 0;
        botao.style.paddingTop = 0;
        botao.style.paddingBottom = 0;
        botao.style.marginLeft = 0;
        botao.style.marginRight = 0;
        botao.style.marginTop = 0;
        botao.style.marginBottom = 0;
        //  cantos arredondados
        var raio = new StyleLength(10);
        botao.style.borderTopLeftRadius = raio;
        botao.style.borderTopRightRadius = raio;
        botao.style.borderBottomLeftRadius = raio;
        botao.style.borderBottomRightRadius = raio;
        //  borda de 1 px; a cor vem de pintar
        botao.style.borderTopWidth = 1;
        botao.style.borderBottomWidth = 1;
        botao.style.borderLeftWidth = 1;
        botao.style.borderRightWidth = 1;
        //  fundo: a textura pintada em FundoBotao
        botao.style.backgroundImage = new StyleBackground(FundoBotao());
        //  repouso, hover e apertado: tinta do fundo e cor da borda
        var tN = new Color(0.86f, 0.86f, 0.86f, 1f);
        var tH = Color.white;
        var tP = new Color(0.68f, 0.68f, 0.68f, 1f);
        var bordaN = new Color(1f, 1f, 1f, 0.14f);
        var bordaH = new Color(0.45f, 0.78f, 1f, 0.55f);
        void pintar(Color tinta, Color borda)
        {
            botao.style.unityBackgroundImageTintColor = tinta;
            var cor = new StyleColor(borda);
            botao.style.borderTopColor = cor;
            botao.style.borderBottomColor = cor;
            botao.style.borderLeftColor = cor;
            botao.style.borderRightColor = cor;
        }
        // The rest colours are applied at once; the pointer callbacks then switch between rest,
        // hover and pressed, and pointer up goes back to hover because the pointer is still over
        // the button.
        pintar(tN, bordaN);
        botao.RegisterCallback<PointerEnterEvent>(new Action<PointerEnterEvent>(_ => pintar(tH, bordaH)));
        botao.RegisterCallback<PointerLeaveEvent>(new Action<PointerLeaveEvent>(_ => pintar(tN, bordaN)));
        botao.RegisterCallback<PointerDownEvent>(new Action<PointerDownEvent>(_ => pintar(tP, bordaH)));
        botao.RegisterCallback<PointerUpEvent>(new Action<PointerUpEvent>(_ => pintar(tH, bordaH)));
        botao.tooltip = "Kit Switcher";
        //  icone a esquerda, titulo e subtitulo no meio e a seta a direita
        var lado = new VisualElement();
        lado.style.width = 44;
        lado.style.height = Length.Percent(100);
        lado.style.alignItems = Align.Center;
        lado.style.justifyContent = Justify.Center;
        lado.style.flexShrink = 0;
        lado.pickingMode = PickingMode.Ignore;
        var icone = new Image { scaleMode = ScaleMode.ScaleToFit };
        // An embedded icone_ks.png is preferred; the shirt icon is drawn only when
        // Estadios.Embutida returns null.
        icone.image = Estadios.Embutida("icone_ks.png") ?? IconeCamisa();
        icone.tintColor = new Color(0.97f, 0.97f, 0.97f);
        icone.style.width = 26;
        icone.style.height = 26;
        icone.pickingMode = PickingMode.Ignore;
        lado.Add(icone);
        botao.Add(lado);
        var texto = new VisualElement();
        texto.style.flexGrow = 1;
        texto.style.flexDirection = FlexDirection.Column;
        texto.style.justifyContent = Justify.Center;
        texto.style.marginLeft = 10;
        texto.pickingMode = PickingMode.Ignore;
        texto.Add(NovoTexto("Kit Switcher", 15, true, new Color(0.98f, 0.98f, 0.98f)));
        texto.Add(NovoTexto(Textos.BotaoSubtitulo, 11, false, new Color(0.62f, 0.62f, 0.64f)));
        botao.Add(texto);
        var seta = NovoTexto("›", 26, true, new Color(0.5f, 0.5f, 0.52f));
        seta.style.marginRight = 10;
        botao.Add(seta);
        // Each press toggles: an open modal is closed, otherwise a new one opens on the root of
        // this button's panel, with match data read from painelAtual.
        botao.clicked += (Action)(() =>
        {
            if (Modal.Aberta) { Modal.Fechar(); return; }
            //  abre o modal com os dados da partida do painel
            Modal.Abrir(InfoPartida.Ler(painelAtual), botao.panel.visualTree);
        });
        //  entra logo depois do primeiro filho do cabecalho
        cabecalho.hierarchy.Insert(Math.Min(1, cabecalho.hierarchy.childCount), botao);
        // Assigned last, so Montado and the early return in Atualizar apply only once the button
        // is in the header.
        menu = botao;
    }

    //  modo oficial: mesmo modelo de botao do jogo (as classes, o tamanho, o padding e a cor
    //  do texto); sem botao modelo no cabecalho, nao monta
    private bool MontarOficial(VisualElement cabecalho)
    {
        if (cabecalho.hierarchy.childCount == 0) return false;
        var alvo = cabecalho.hierarchy[0];
        // The model is the first child itself when it is a Button, otherwise the first Button
        // found inside it.
        var modelo = alvo.TryCast<Button>() != null
            ? alvo
            : Achar(alvo, el => el.TryCast<Button>() != null);
        if (modelo == null)
        {
            Plugin.Escrever("botao oficial: sem botao modelo em " + Arvore(alvo, 0));
            return false;
        }
        //  a etiqueta nativa do botao modelo
        var rotulo = Achar(modelo, el => el != modelo
            && el.TryCast<TextElement>() != null && Texto(el).Length > 0);
        // The model's resolved values are read once and reused for size, padding, the dot's ring
        // and the state colours.
        var estilos = modelo.resolvedStyle;
        // A plain VisualElement, not a Button, carries the model's classes; clicks are handled
        // through Pele.Clicavel instead.
        var botao = new VisualElement { name = NomeMenu };
        foreach (var classe in Classes(modelo)) botao.AddToClassList(classe);
        botao.style.position = Position.Absolute;
        botao.style.left = Length.Percent(50);
        botao.style.top = Length.Percent(50);
        botao.style.translate = new StyleTranslate(new Translate(Length.Percent(-50), Length.Percent(-50)));
        botao.style.flexDirection = FlexDirection.Row;
        botao.style.alignItems = Align.Center;
        botao.style.justifyContent = Justify.FlexStart;
        botao.style.flexShrink = 0;
        botao.style.marginLeft = 0;
        botao.style.marginRight = 0;
        botao.style.marginTop = 0;
        botao.style.marginBottom = 0;
        // Valido keeps a model value only inside the given range, otherwise the default applies;
        // e.g. a model 90 px wide gives 212, and one 180 px wide gives 180.
        botao.style.width = Valido(estilos.width, 120, 400) ?? 212;
        botao.style.height = Valido(estilos.height, 24, 60) ?? AlturaBotao;
        botao.style.paddingLeft = Valido(estilos.paddingLeft, 4, 40) ?? 16;
        botao.style.paddingRight = Valido(estilos.paddingRight, 4, 40) ?? 12;
        botao.style.paddingTop = 0;
        botao.style.paddingBottom = 0;
        //  a cor do texto da etiqueta nativa (branco sem etiqueta), sempre opaca
        var cor = rotulo?.resolvedStyle.color ?? Color.white;
        // Forced opaque, so the copied text colour and the icon tint show at full strength even
        // when the native label's colour is translucent.
        cor.a = 1f;
        var label = new Label { text = "Kit Switcher" };
        label.ClearClassList();
        //  as classes da etiqueta nativa; sem ela, as classes de texto padrao
        foreach (var classe in (rotulo != null ? Classes(rotulo)
            : new List<string> { "sitext", "white", "fm-universe-extra-small-13px" }))
            label.AddToClassList(classe);
        label.style.whiteSpace = WhiteSpace.NoWrap;
        label.style.unityTextAlign = TextAnchor.MiddleLeft;
        label.style.marginLeft = 0;
        label.style.marginRight = 0;
        label.style.paddingLeft = 0;
        label.style.paddingRight = 0;
        label.pickingMode = PickingMode.Ignore;
        botao.Add(label);
        //  espaco elastico entre o texto e o icone
        var folga = new VisualElement { pickingMode = PickingMode.Ignore };
        folga.style.flexGrow = 1;
        botao.Add(folga);
        //  icone da camisa a direita, na cor do texto
        var lado = new VisualElement { pickingMode = PickingMode.Ignore };
        lado.style.width = 24;
        lado.style.height = 24;
        lado.style.flexShrink = 0;
        var icone = new Image { scaleMode = ScaleMode.ScaleToFit, pickingMode = PickingMode.Ignore };
        icone.image = Estadios.Embutida("icone_ks.png") ?? IconeCamisa();
        // The drawn shirt is white, so its colour comes entirely from this tint, which matches the
        // label.
        icone.tintColor = cor;
        icone.style.width = 24;
        icone.style.height = 24;
        lado.Add(icone);
        //  bolinha vermelha de aviso de nova versao (so aparece quando Atualizador.Desatualizado)
        bolinha = new VisualElement { pickingMode = PickingMode.Ignore };
        bolinha.style.position = Position.Absolute;
        bolinha.style.width = 10;
        bolinha.style.height = 10;
        bolinha.style.right = -4;
        bolinha.style.top = -3;
        bolinha.style.backgroundColor = Pele.Vermelho;
        Pele.Raio(bolinha, 5);
        // The ring uses the model's fill when that fill is mostly opaque, otherwise dark grey, the
        // same choice made for the button's own fill below.
        Pele.Borda(bolinha, 2, estilos.backgroundColor.a > 0.5f ? estilos.backgroundColor : new Color(0.133f, 0.133f, 0.133f));
        bolinha.style.display = Atualizador.Desatualizado ? DisplayStyle.Flex : DisplayStyle.None;
        lado.Add(bolinha);
        botao.Add(lado);
        //  repouso, hover (um pouco mais claro) e apertado (mais escuro), a partir das cores do modelo
        var fundo = estilos.backgroundColor.a > 0.5f ? estilos.backgroundColor : new Color(0.133f, 0.133f, 0.133f);
        var borda = estilos.borderTopColor.a > 0.5f ? estilos.borderTopColor : new Color(0.267f, 0.267f, 0.267f);
        // Trace with the default 0.133 grey fill: state 1 gives 0.133 + 0.867 × 0.06 ≈ 0.185,
        // state 2 gives 0.133 × 0.75 ≈ 0.100, and any other state keeps 0.133.
        Pele.Estados(botao, s => s == 1
            ? (Color.Lerp(fundo, Color.white, 0.06f), Color.Lerp(borda, Color.white, 0.30f))
            : s == 2
                ? (Color.Lerp(fundo, Color.black, 0.25f), Color.Lerp(borda, Color.white, 0.45f))
                : (fundo, borda));
        // The same object is passed to both Pele.Animar calls as their first argument, tying the
        // press and release animations to one owner.
        object donoEscala = new object();
        // Pressing shrinks the button to 97% over 0.06 s, releasing grows it back over 0.14 s, and
        // leaving sets the scale to 1 at once.
        botao.RegisterCallback<PointerDownEvent>(new Action<PointerDownEvent>(_ => Pele.Animar(donoEscala, 0.06f,
            p => Pele.Escala(botao, Mathf.Lerp(1f, 0.97f, p)), null)));
        botao.RegisterCallback<PointerUpEvent>(new Action<PointerUpEvent>(_ => Pele.Animar(donoEscala, 0.14f,
            p => Pele.Escala(botao, Mathf.Lerp(0.97f, 1f, p)), null)));
        botao.RegisterCallback<PointerLeaveEvent>(new Action<PointerLeaveEvent>(_ => Pele.Escala(botao, 1f)));
        // The hint text is empty while no newer version is flagged.
        Pele.Dica(botao, () => Atualizador.Desatualizado ? Textos.NovaVersaoMenu : "");
        // Same toggle as the fallback button: close an open modal, otherwise open one for
        // painelAtual.
        Pele.Clicavel(botao, () =>
        {
            if (Modal.Aberta) { Modal.Fechar(); return; }
            Modal.Abrir(InfoPartida.Ler(painelAtual), botao.panel.visualTree);
        });
        //  entra logo depois do primeiro filho do cabecalho
        cabecalho.hierarchy.Insert(Math.Min(1, cabecalho.hierarchy.childCount), botao);
        menu = botao;
        return true;
    }

    /// <summary>
    /// NaN, as given before layout, returns null, and so does any value outside [min, max].
    /// </summary>
    private static float? Valido(float v, float min, float max) =>
        !float.IsNaN(v) && v >= min && v <= max ? v : null;

    /// <summary>
    /// Copies the element's classes into a managed list; if reading them throws, whatever was
    /// copied so far is returned, possibly nothing.
    /// </summary>
    private static List<string> Classes(VisualElement e)
    {
        var manter = new List<string>();
        try
        {
            var lista = new Il2CppSystem.Collections.Generic.List<string>(e.GetClasses());
            for (var i = 0; i < lista.Count; i++) manter.Add(lista[i]);
        }
        catch { }
        return manter;
    }

    /// <summary>
    /// Builds a one-line description for the log with the type, name, classes, resolved size and
    /// colours and text; children are nested in braces down to two levels below the starting
    /// element.
    /// </summary>
    private static string Arvore(VisualElement e, int nivel)
    {
        if (e == null) return "null";
        var s = e.resolvedStyle;
        var linha = $"{e.GetIl2CppType().Name} '{e.name}' .{string.Join(" .", Classes(e))}" +
            $" [{s.width:0}x{s.height:0} fundo={s.backgroundColor} borda={s.borderTopWidth:0.#}/{s.borderTopColor} cor={s.color}]";
        var texto = Texto(e);
        if (texto.Length > 0) linha += " '" + texto + "'";
        if (nivel < 2)
            for (var i = 0; i < e.hierarchy.childCount; i++) linha += " { " + Arvore(e.hierarchy[i], nivel + 1) + " }";
        return linha;
    }

    private static Texture2D FundoBotao()
    {
        // The first call paints and caches the texture; later calls return the same one.
        if (fundoBotao != null) return fundoBotao;
        const int L = 460, A = 76;
        var tex = new Texture2D(L, A, TextureFormat.RGBA32, false) { filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp, name = "FMKitSwitcher fundo botao", hideFlags = HideFlags.DontUnloadUnusedAsset };
        var px = new Color32[L * A];
        // RC is the corner radius, in texture pixels.
        const float RC = 20f;
        for (var y = 0; y < A; y++)
            for (var x = 0; x < L; x++)
            {
                //  v: 1 em baixo, 0 em cima; h: 0 a esquerda, 1 a direita
                float v = 1f - (y + 0.5f) / A;
                float h = (x + 0.5f) / L;
                //  cobertura da casca arredondada (alfa)
                var dx = Mathf.Max(Mathf.Abs(x + 0.5f - L / 2f) - (L / 2f - RC), 0f);
                var dy = Mathf.Max(Mathf.Abs(y + 0.5f - A / 2f) - (A / 2f - RC), 0f);
                // Gives a soft edge about one pixel wide: the centre pixel has distance 0 and
                // alpha 1, while corner pixel (0,0) has dx = dy = 19.5, length 27.6, so alpha =
                // clamp(0.5 − 7.6) = 0.
                var alfa = Mathf.Clamp01(0.5f - (Mathf.Sqrt(dx * dx + dy * dy) - RC));
                //  gradiente escurecendo para a direita; o azul um pouco acima do cinza
                float cinza = Mathf.Lerp(0.2f, 0.075f, Mathf.Clamp01(h * 1.15f)) + (1f - v) * 0.035f;
                float azul = cinza + 0.008f;
                //  faixa clara inclinada a esquerda, com um filete mais claro no limite
                float t = Mathf.Lerp(0.2f, 0.15f, v);
                float r = (h - t) * L;
                if (r < 0f)
                {
                    // E.g. at h = 0.1 on the bottom row, t = 0.15 and r = −23, so grey becomes
                    // lerp(0.4, 0.3, 0.67) ≈ 0.33.
                    cinza = Mathf.Lerp(0.4f, 0.3f, Mathf.Clamp01(h / t)) + (1f - v) * 0.05f;
                    azul = cinza + 0.01f;
                    // The 2.5 px just inside the edge get +0.1 and the 3 px just outside get
                    // +0.03, which outlines the band.
                    if (r > -2.5f)
                    {
                        cinza += 0.1f;
                        azul += 0.1f;
                    }
                }
                else if (r < 3f)
                {
                    cinza += 0.03f;
                    azul += 0.03f;
                }
                //  listras diagonais suaves no terco direito
                if (h > 0.66f)
                {
                    // campo repeats every 26 px along x and shifts 0.7 px per row, so the stripes
                    // run diagonally and fill the first 13% of each period, about 3.4 px.
                    float campo = (x + y * 0.7f) / 26f % 1f;
                    // Brightness fades in from h = 0.66 to full at 0.78, stays full up to h ≈
                    // 0.97, and drops to 0.3 of full at the right edge.
                    float brilho = Mathf.Clamp01((h - 0.66f) / 0.12f) * Mathf.Clamp01((1f - h) / 0.04f + 0.3f);
                    if (campo < 0.13f)
                    {
                        cinza += 0.035f * brilho;
                        azul += 0.035f * brilho;
                    }
                }
                // Row-major index with row 0 at the bottom, as SetPixels32 expects; red and green
                // both take the grey and blue the slightly higher value.
                px[y * L + x] = new Color32((byte)(Mathf.Clamp01(cinza) * 255f), (byte)(Mathf.Clamp01(cinza) * 255f), (byte)(Mathf.Clamp01(azul) * 255f), (byte)(alfa * 255f));
            }
        tex.SetPixels32(px);
        tex.Apply();
        return fundoBotao = tex;
    }

    private static Texture2D IconeCamisa()
    {
        // Cached in the same way as the background texture.
        if (iconeCamisa != null) return iconeCamisa;
        //  camisa branca com duas setas de troca no canto de baixo a direita
        var camisa = new[]
        {
            (0.12f, 0.96f), (0.26f, 0.96f), (0.38f, 0.82f), (0.50f, 0.96f), (0.62f, 0.96f), (0.76f, 0.96f),
            (0.96f, 0.76f), (0.84f, 0.52f), (0.70f, 0.62f), (0.70f, 0.08f), (0.20f, 0.08f), (0.20f, 0.62f),
            (0.06f, 0.52f), (0.00f, 0.76f),
        };
        var setaDireita = new[] { (0.52f, 0.46f), (0.80f, 0.46f), (0.80f, 0.55f), (1.00f, 0.38f), (0.80f, 0.21f), (0.80f, 0.30f), (0.52f, 0.30f) };
        var setaEsquerda = new[] { (1.00f, 0.20f), (0.72f, 0.20f), (0.72f, 0.29f), (0.52f, 0.12f), (0.72f, -0.05f), (0.72f, 0.04f), (1.00f, 0.04f) };
        //  alfa pela cobertura de 3x3 amostras por pixel
        const int N = 64;
        var pixeis = new byte[N * N * 4];
        for (var j = 0; j < N; j++)
            for (var i = 0; i < N; i++)
            {
                // Nine samples are taken at thirds of each pixel; e.g. 5 of 9 inside gives alpha
                // round(5 × 255 / 9) = 142.
                float cobertura = 0f;
                for (var dj = 0; dj < 3; dj++)
                    for (var di = 0; di < 3; di++)
                    {
                        var px = (i + (di + 0.5f) / 3f) / N;
                        var py = (j + (dj + 0.5f) / 3f) / N;
                        // The arrow polygons are tested first; the shirt polygon is ignored inside
                        // a rectangle at the lower right, so only the arrows can draw there.
                        if (Dentro(setaDireita, px, py) || Dentro(setaEsquerda, px, py)) cobertura += 1;
                        else if (Dentro(camisa, px, py) && !(px > 0.46f && py < 0.60f && py > -0.12f && px < 1.06f)) cobertura += 1;
                    }
                var indice = ((j * N) + i) * 4;
                // Every pixel is white and only alpha carries the shape, so the Image tintColor
                // sets the visible colour.
                pixeis[indice] = pixeis[indice + 1] = pixeis[indice + 2] = 255;
                pixeis[indice + 3] = (byte)MathF.Round(cobertura * 255f / 9f);
            }
        var tex = new Texture2D(N, N, TextureFormat.RGBA32, false) { filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp, name = "FMKitSwitcher icone", hideFlags = HideFlags.DontUnloadUnusedAsset };
        // The RGBA bytes are handed to Png.Subir together with the texture.
        Png.Subir(tex, pixeis);
        return iconeCamisa = tex;
    }

    //  ponto dentro do poligono (0..1 os dois eixos, y de baixo para cima)
    private static bool Dentro((float, float)[] poli, float x, float y)
    {
        var dentro = false;
        // Even-odd rule: j trails i, so each pass looks at the edge from vertex j to vertex i.
        for (int i = 0, j = poli.Length - 1; i < poli.Length; j = i++)
        {
            var (xi, yi) = poli[i];
            var (xj, yj) = poli[j];
            // An edge counts only when it straddles y, which also guarantees yj ≠ yi for the
            // division; each edge crossing to the right of the point flips the result, so an odd
            // count means inside.
            if ((yi > y) != (yj > y) && x < (xj - xi) * (y - yi) / (yj - yi) + xi) dentro = !dentro;
        }
        return dentro;
    }

    //  busca em profundidade (ate 60 niveis); ramos escondidos (display none ou visibility hidden) ficam de fora
    internal static VisualElement Achar(VisualElement el, Func<VisualElement, bool> criterio, int nivel = 0)
    {
        // Depth cap: nothing more than 60 levels below the start is found.
        if (el == null || nivel > 60) return null;
        var estilo = el.resolvedStyle;
        // A hidden element is rejected together with its whole subtree, even when the criterion
        // would match it.
        if (estilo.display == DisplayStyle.None || estilo.visibility == Visibility.Hidden) return null;
        // Pre-order: an element is tested before its children, and the first match in child order
        // is returned.
        if (criterio(el)) return el;
        for (var i = 0; i < el.hierarchy.childCount; i++)
        {
            var achado = Achar(el.hierarchy[i], criterio, nivel + 1);
            if (achado != null) return achado;
        }
        return null;
    }

    //  classes nativas de botao e de texto do jogo
    private static readonly string[] ClassesBotao = { "row-direction-normal", "buttons-button-primary-default", "navigatable-no-cursor" };
    /// <summary>
    /// NovoTexto replaces each label's default classes with exactly these.
    /// </summary>
    private static readonly string[] ClassesTexto = { "sitext", "body-regular-14px-regular", "global-text-primary", "sitext-hover-cursor" };
}
