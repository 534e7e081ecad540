/*
 * Builds a full-screen overlay inside a given parent element and runs it: one tab of ball cards,
 * one tab of referee-kit cards, a search field that filters them, a custom scrollbar and a
 * rotatable preview of whichever card is in focus. Abrir builds the element tree once through
 * Montar and fills the grid through Reconstruir. After that the host must call Atualizar every
 * frame; it syncs the search text, repaints cards when the Bolas or Arbitros version counters
 * move, picks the focus target and advances the background loading. Ball thumbnails and referee
 * shirt fronts are read on worker tasks, but meshes and textures are built only on this thread, a
 * few per frame. All state is static, so only one gallery exists at a time, and Fechar releases
 * every mesh, texture and render texture the gallery created.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using BepInEx.Unity.IL2CPP.Utils;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;

namespace FMKitSwitcher
{
    // Galeria de escolha em tela cheia, montada como filha do seletor. Duas abas: as bolas e os árbitros.
    internal static class Galeria
    {
        /// <summary>
        /// The segmented header control reads and writes this value as an integer, so Bolas must
        /// stay 0 and Arbitros 1 to match the order of the labels passed to it.
        /// </summary>
        internal enum Aba { Bolas, Arbitros }

        // ---- estado ----
        private static VisualElement veu, painel, trilho, polegar, linhaCores, limpar, confirmar;
        private static ScrollView rolagem;
        private static TextField busca;
        private static Label titulo, contagem, nomeFoco, subFoco, avisoFoco, dicaBusca;
        private static Image imgBola, imgArb;
        private static RenderTexture rtBola, rtArb;
        /// <summary>
        /// Refresh callback handed back through the out parameter of Pele.Segmentado; Reconstruir
        /// invokes it so the tab control shows the current aba after a switch.
        /// </summary>
        private static Action atualizarAbas;
        /// <summary>
        /// hover is the card under the pointer. focoAtual is the card whose texts the preview last
        /// showed; setting it to null makes Atualizar rewrite the preview texts on the next frame
        /// even if the target is unchanged.
        /// </summary>
        private static Item hover, focoAtual;
        /// <summary>
        /// dotHover is the colour dot under the pointer; dotAnterior is what dotHover was when the
        /// preview texts were last written, so a change in either one triggers a refresh.
        /// </summary>
        private static Arbitros.Uniforme dotHover, dotAnterior;
        private static Aba aba;
        /// <summary>
        /// Rotation offset in degrees from dragging the preview. It is added to the angle of both
        /// the ball and the referee previews and survives focus changes until the grid is rebuilt.
        /// </summary>
        private static float arrasto;
        /// <summary>
        /// Once erro is set by a failing frame, Atualizar keeps only the focus tracking and skips
        /// all other work until Abrir clears it. arrastandoBarra is true while the scrollbar thumb
        /// is held.
        /// </summary>
        private static bool erro, arrastandoBarra;
        /// <summary>
        /// Pointer y and scroll offset captured when the thumb was pressed; the drag is computed
        /// from these start values rather than by summing per-event deltas.
        /// </summary>
        private static float yBarra0, offBarra0;
        private static VisualElement caixaBusca, halo;
        private static Image lupa;
        private static bool pesquisaHover;
        /// <summary>
        /// itens holds one entry per card in build order. That order decides which card
        /// ConfirmarPesquisa applies and which one Selecionado returns first.
        /// </summary>
        private static readonly List<Item> itens = new();
        private static readonly List<Mini> minis = new();
        private static readonly List<Frente> frentes = new();
        /// <summary>
        /// Referee packs with at least one kit, recomputed on every build of the referee tab.
        /// </summary>
        private static List<Arbitros.Pacote> pacotes = new();
        /// <summary>
        /// consulta is the raw search text last seen; Atualizar compares the field against it to
        /// detect edits. consultaNorm is its normalised, trimmed form, used for matching and to
        /// decide whether a search is active.
        /// </summary>
        private static string consulta = "";
        private static string consultaNorm = "";
        /// <summary>
        /// Version counters of Bolas and Arbitros captured at the last build or repaint; -1 before
        /// the first build so nothing is taken as current.
        /// </summary>
        private static int versaoB = -1, versaoA = -1;
        /// <summary>
        /// Animation key for the overlay's opening effect, so Fechar can stop it with Pele.Parar.
        /// </summary>
        private static readonly object dono = new();

        // prévia da bola em foco
        private static int fbIdx = -2;
        /// <summary>
        /// fbDesde is when the pointer started resting on that ball; proxBola is the earliest
        /// unscaled time for the next preview draw.
        /// </summary>
        private static float fbDesde, proxBola;
        private static Task<Bolas.DadosMini> fbTask;
        private static Mesh fbMalha;
        private static Texture2D fbCor;
        /// <summary>
        /// Set when the focused ball's mesh could not be built; it stops further attempts for that
        /// ball and hides the loading notice.
        /// </summary>
        private static bool fbFalhou;

        // frentes dos árbitros lidas ao mesmo tempo
        private const int FrentesJuntas = 3;

        // prévia do árbitro em foco
        private static Texture2D faTex;
        /// <summary>
        /// faUni is the uniform that faTex was built for; a different uniform discards faTex and
        /// restarts the short wait.
        /// </summary>
        private static Arbitros.Uniforme faUni;
        private static float faDesde, proxArb;
        /// <summary>
        /// faSujo asks for a redraw of the referee preview (drag, focus change, new uniform).
        /// faVisivel tells whether the referee image has already faded in, which decides whether a
        /// loading notice is shown.
        /// </summary>
        private static bool faSujo, faVisivel;

        /// <summary>
        /// One card in the grid. Its delegates link it to Bolas or Arbitros, so the grid, filter
        /// and focus code work the same on both tabs.
        /// </summary>
        private class Item
        {
            /// <summary>
            /// Busca is the text the search matches; NovoCartao replaces an empty Busca with
            /// Titulo.
            /// </summary>
            public string Titulo = "", Sub = "", Busca = "";
            /// <summary>
            /// -1 marks a ball card with no folder ball behind it: the competition card, and the
            /// automatic card when its ball is missing or not in the folder list.
            /// </summary>
            public int Bola = -2; // só nos cartões de bola
            /// <summary>
            /// Marks the referee "Do jogo" card, which has no pack, no shirt image and no 3D
            /// preview.
            /// </summary>
            public bool Jogo;
            /// <summary>
            /// Polled on every repaint and every frame to find the chosen card, so it must stay
            /// cheap and have no side effects.
            /// </summary>
            public Func<bool> Escolhido = () => false;
            public Action Escolher = () => { };
            public Action Ativar = () => { };  // o que o clique no cartão faz
            public Action Repintar = () => { }; // atualiza as cores e a marca de "em uso"
            /// <summary>
            /// Referee pack and the kit that represents it on the card; both are null on ball cards
            /// and on the game card.
            /// </summary>
            public Arbitros.Pacote Pac;
            public Arbitros.Uniforme Uni;
            /// <summary>
            /// Written by Filtrar. Hidden cards are skipped by the thumbnail and shirt-front
            /// loaders and by ConfirmarPesquisa, so a search also pauses their loading.
            /// </summary>
            public bool Oculto;
            public VisualElement Raiz;
        }

        // miniatura de bola ainda não mostrada, e onde ela vai aparecer quando chegar.
        private class Mini
        {
            /// <summary>
            /// Card that owns this thumbnail; its Oculto flag pauses the work while the card is
            /// filtered out.
            /// </summary>
            public Item It;
            /// <summary>
            /// Null for the competition card and for the automatic card with no ball; a null B
            /// sends the card down the game-ball drawing path.
            /// </summary>
            public Bolas.Bola B;
            public Image Img;
            public RenderTexture Rt;
            public Task<byte[]> TP;       // prévia pronta em PNG, lida do disco
            public Texture2D Tex;         // a prévia decodificada, pronta pra pôr na UI
            /// <summary>
            /// Worker read of the ball's mesh data; M and C are the mesh and colour texture built
            /// from it on this thread, destroyed once the thumbnail has been drawn.
            /// </summary>
            public Task<Bolas.DadosMini> T;
            public Mesh M;
            public Texture2D C;
            /// <summary>
            /// Count of successful draws into Rt; the image is revealed after the third.
            /// </summary>
            public int Vezes;
            /// <summary>
            /// True once the thumbnail is shown or given up; finished entries are skipped every
            /// frame.
            /// </summary>
            public bool Feito;
        }

        // frente da camisa de um cartão de árbitro.
        private class Frente
        {
            public Item It;
            public Image Img;
            /// <summary>
            /// Texture owned by this entry and destroyed in LimparFrentes.
            /// </summary>
            public Texture2D Tex;
            /// <summary>
            /// Set before the texture is built, so a front that yields nothing is never retried.
            /// </summary>
            public bool Feito;
            public Task<Png.Imagem> Ler; // a leitura do PNG roda em segundo plano, e a montagem da textura na volta
        }

        // ---------------- montagem ----------------

        internal static bool Aberta => veu != null && veu.panel != null;

        /// <summary>
        /// Does nothing if the gallery is already open or the parent is null. The state is static,
        /// so per-session values, including a previous erro, are reset before Montar and
        /// Reconstruir build the new session.
        /// </summary>
        internal static void Abrir(VisualElement pai, Aba inicial)
        {
            if (Aberta || pai == null) return;
            aba = inicial;
            hover = focoAtual = null;
            dotAnterior = dotHover = null;
            arrasto = 0f;
            erro = false;
            consulta = consultaNorm = "";
            Montar(pai);
            Reconstruir();
            Plugin.Escrever($"galeria aberta ({inicial})");
        }

        /// <summary>
        /// Safe to call repeatedly: once veu is null it returns at once. Animations are stopped and
        /// owned GPU resources destroyed before the tree is detached and the fields nulled, so no
        /// animation callback is left touching released objects.
        /// </summary>
        internal static void Fechar()
        {
            if (veu == null) return;
            Pele.Parar(dono);
            foreach (var i in itens) Pele.Parar(i);
            Pele.EsconderDica();
            LimparMinis();
            LimparFrentes();
            LimparFocoBola();
            LimparFocoArb();
            // Atualizar also calls Fechar after the overlay has lost its panel, and a failure here
            // must not stop the cleanup that follows.
            try { veu.RemoveFromHierarchy(); } catch { }
            // Cleared here because the search field whose focus set this flag is going away.
            TeclasLivres.Digitando = false;
            veu = painel = trilho = polegar = linhaCores = limpar = confirmar = null;
            rolagem = null;
            busca = null;
            titulo = contagem = nomeFoco = subFoco = avisoFoco = dicaBusca = null;
            caixaBusca = halo = null;
            lupa = null;
            pesquisaHover = false;
            imgBola = imgArb = null;
            atualizarAbas = null;
            // Release frees the render textures' GPU memory before the objects themselves are
            // destroyed; the Image elements that showed them go with the detached tree.
            foreach (var rt in new[] { rtBola, rtArb })
                if (rt != null)
                {
                    rt.Release();
                    UnityEngine.Object.Destroy(rt);
                }
            rtBola = rtArb = null;
            itens.Clear();
            hover = focoAtual = null;
            dotAnterior = dotHover = null;
            arrastandoBarra = false;
            Plugin.Escrever("galeria fechada");
        }

        /// <summary>
        /// Clicking a card already applies its choice through Item.Ativar, so confirming only logs
        /// and closes.
        /// </summary>
        internal static void Confirmar()
        {
            Plugin.Escrever("galeria: confirmada");
            Fechar();
        }

        // Esc limpa a pesquisa primeiro; com ela vazia fecha a janela.
        internal static void Esc()
        {
            // With text "abc" the first Esc empties the field and the gallery stays open; a second
            // Esc finds it empty and closes.
            if (busca != null && !string.IsNullOrEmpty(busca.value))
            {
                busca.value = "";
                return;
            }
            Fechar();
        }

        /// <summary>
        /// Builds the overlay, a panel with header, body and footer, and attaches it to pai. Must
        /// run before Reconstruir, which relies on rolagem, imgBola, imgArb, avisoFoco and the
        /// other fields set here.
        /// </summary>
        private static void Montar(VisualElement pai)
        {
            var raiz = new VisualElement { name = "fmkitswitcher-galeria" };
            raiz.style.position = Position.Absolute;
            raiz.style.left = raiz.style.right = raiz.style.top = raiz.style.bottom = 0;
            raiz.style.alignItems = Align.Center;
            raiz.style.justifyContent = Justify.Center;
            raiz.style.backgroundColor = new Color(0.020f, 0.030f, 0.070f, 0.78f);
            // Pointer-down events from inside the panel also reach this handler as they bubble,
            // which is why the click position is checked against the panel bounds first.
            raiz.RegisterCallback<PointerDownEvent>(e =>
            {
                // O fundo escuro só fecha quando o clique cai FORA da janela.
                if (painel != null && !painel.worldBound.Contains(new Vector2(e.position.x, e.position.y))) Fechar();
            });
            // Arrastar o polegar da barra de rolagem. Movimento e soltar ficam no fundo da
            // galeria e não no polegar, pra seguir o ponteiro mesmo fora dele.
            raiz.RegisterCallback<PointerMoveEvent>(e =>
            {
                if (!arrastandoBarra) return;
                // Bit 1 of pressedButtons is the primary button; if it was released where no
                // PointerUp reached the overlay, the first move without it ends the drag.
                if ((e.pressedButtons & 1) == 0) { arrastandoBarra = false; return; }
                float vista = rolagem.contentViewport.layout.height;
                float total = rolagem.contentContainer.layout.height;
                float curso = Mathf.Max(1f, trilho.layout.height - polegar.layout.height);
                // Converts thumb pixels into content pixels. With viewport 400, content 1200 and
                // track 380, the thumb is 126.7 tall, the free travel 253.3 and escala 800/253.3 ≈
                // 3.16, so a 50 px drag scrolls about 158 px, clamped to 0..800.
                float escala = (total - vista) / curso;
                rolagem.scrollOffset = new Vector2(0f,
                    Mathf.Clamp(offBarra0 + (e.position.y - yBarra0) * escala, 0f, Mathf.Max(0f, total - vista)));
            });
            // Releasing anywhere over the overlay ends the thumb drag.
            raiz.RegisterCallback<PointerUpEvent>(_ => arrastandoBarra = false);
            veu = raiz;

            painel = new VisualElement();
            painel.style.flexDirection = FlexDirection.Column;
            // The panel takes 62% by 72% of the screen, held between 740×440 and 1060×660 pixels.
            painel.style.width = new Length(62f, LengthUnit.Percent);
            painel.style.height = new Length(72f, LengthUnit.Percent);
            painel.style.minWidth = 740f;
            painel.style.minHeight = 440f;
            painel.style.maxWidth = 1060f;
            painel.style.maxHeight = 660f;
            painel.style.backgroundColor = Pele.Janela;
            Pele.Raio(painel, 16f);
            Pele.Borda(painel, 2f, Pele.Alfa(0.35f));
            // Clipado nos cantos: tudo que encosta na borda, cabeçalho e rodapé, fica dentro dos raios.
            painel.style.overflow = Overflow.Hidden;

            // ---- cabeçalho: abas + título + fechar ----
            var cabecalho = Pele.Linha();
            cabecalho.style.height = 64f;
            cabecalho.style.flexShrink = 0f;
            cabecalho.style.alignItems = Align.Center;
            cabecalho.style.paddingLeft = 24f;
            cabecalho.style.paddingRight = 16f;
            cabecalho.style.backgroundColor = new Color(Pele.Ferramenta.r, Pele.Ferramenta.g, Pele.Ferramenta.b, 0.55f);
            Pele.Borda(cabecalho, Pele.Alfa(0.12f), 0f, 1f, 0, 0);
            titulo = Pele.Texto("", 19, true);
            titulo.style.marginRight = 22f;
            cabecalho.Add(titulo);
            // The getter gives the control the current tab index. The setter clears both the field
            // and the cached query strings, so Atualizar sees no pending edit, then rebuilds the
            // grid for the new tab and gives the search field the keyboard.
            cabecalho.Add(Pele.Segmentado(
                new[] { Textos.Bola, Textos.Arbitro },
                () => (int)aba,
                i =>
                {
                    aba = (Aba)i;
                    if (busca != null) busca.value = "";
                    consulta = consultaNorm = "";
                    Reconstruir();
                    // Focus is wrapped because a failure to move focus must not abort the tab
                    // switch that already happened.
                    try { busca?.Focus(); } catch { }
                }, out atualizarAbas));
            var folga = new VisualElement();
            folga.style.flexGrow = 1f;
            cabecalho.Add(folga);
            var fechar = Pele.BotaoIcone(Icones.Cruz, 36f, 16f, Fechar);
            Pele.Dica(fechar, () => Textos.Fechar + "  (Esc)");
            cabecalho.Add(fechar);
            painel.Add(cabecalho);

            // ---- corpo: grade com pesquisa + prévia ----
            var corpo = Pele.Linha();
            corpo.style.flexGrow = 1f;
            // Sem mínimo zero a grade empurra o rodapé pra fora da janela.
            corpo.style.minHeight = 0f;

            var miolo = new VisualElement();
            miolo.style.flexGrow = 1f;
            // A zero minimum width lets this column shrink, so the preview column keeps its fixed
            // 330 px.
            miolo.style.minWidth = 0f;
            miolo.Add(BarraDePesquisa());

            var areaGrade = new VisualElement();
            areaGrade.style.flexGrow = 1f;
            // The scroll view is positioned absolutely to fill this area, so the grid's content
            // height cannot grow the body; together with the zero minimum height the footer stays
            // inside the panel.
            areaGrade.style.minHeight = 0f;
            rolagem = new ScrollView(ScrollViewMode.Vertical);
            rolagem.style.position = Position.Absolute;
            rolagem.style.left = rolagem.style.right = rolagem.style.top = rolagem.style.bottom = 0;
            rolagem.horizontalScrollerVisibility = ScrollerVisibility.Hidden;
            rolagem.verticalScrollerVisibility = ScrollerVisibility.Hidden; // trocada pela barra própria
            rolagem.contentContainer.style.paddingTop = 4;
            rolagem.contentContainer.style.paddingLeft = 18f;
            rolagem.contentContainer.style.paddingRight = 22f;
            rolagem.contentContainer.style.paddingBottom = 8f;
            areaGrade.Add(rolagem);
            // The custom scrollbar is added after the scroll view so it sits on top of the grid's
            // right edge.
            areaGrade.Add(Barra());
            miolo.Add(areaGrade);
            corpo.Add(miolo);

            corpo.Add(Previa());
            painel.Add(corpo);

            // ---- rodapé: dica + confirmar ----
            var rodape = Pele.Linha();
            rodape.style.height = 60f;
            rodape.style.flexShrink = 0f;
            rodape.style.alignItems = Align.Center;
            rodape.style.paddingLeft = 24f;
            rodape.style.paddingRight = 16f;
            Pele.Borda(rodape, Pele.Alfa(0.12f), 1f, 0, 0, 0);
            rodape.Add(Pele.Texto(Textos.GaleriaDica, 12, false, Pele.Texto3));
            var esp = new VisualElement();
            esp.style.flexGrow = 1f;
            rodape.Add(esp);
            rodape.Add(Pele.Botao(Pele.Tipo.Primario, Textos.ConfirmarEscolha, Icones.Tique, Confirmar, "Enter"));
            painel.Add(rodape);

            raiz.Add(painel);
            pai.Add(raiz);

            // Starts fully transparent and animates over 0.22 s: opacity reaches 1 at p ≈ 0.67
            // because of the 1.5 factor, while the panel grows from 95.5% to full size and rises
            // from 18 px below.
            raiz.style.opacity = 0f;
            Pele.Animar(dono, 0.22f, p =>
            {
                raiz.style.opacity = Mathf.Clamp01(p * 1.5f);
                Pele.Escala(painel, Mathf.Lerp(0.955f, 1f, p));
                Pele.Deslocar(painel, 0f, Mathf.Lerp(18f, 0f, p));
            });
        }

        /// <summary>
        /// Builds the search strip and fills the caixaBusca, halo, lupa, busca, dicaBusca, limpar,
        /// confirmar and contagem fields that RealceBusca and Filtrar update later.
        /// </summary>
        private static VisualElement BarraDePesquisa()
        {
            var faixa = Pele.Linha();
            faixa.style.height = 56f;
            faixa.style.flexShrink = 0f;
            faixa.style.alignItems = Align.Center;
            faixa.style.paddingLeft = 18f;
            faixa.style.paddingRight = 22f;

            // Caixa própria em volta do campo nativo: lupa, campo, sugestão, limpar e confirmar.
            var caixa = Pele.Linha();
            caixa.style.height = 36f;
            caixa.style.flexGrow = 1f;
            caixa.style.maxWidth = 380f;
            caixa.style.alignItems = Align.Center;
            Pele.Raio(caixa, 8f);
            caixaBusca = caixa;

            // Anel de foco em volta da caixa, que o clique atravessa; só aparece com o foco.
            halo = new VisualElement { pickingMode = PickingMode.Ignore };
            halo.style.position = Position.Absolute;
            // Insets of -4 put the ring 4 px outside the box, and its 12 px radius is the box's 8
            // px plus those 4, so the corners stay concentric.
            halo.style.left = halo.style.right = halo.style.top = halo.style.bottom = -4f;
            Pele.Raio(halo, 12f);
            Pele.Borda(halo, 2f, new Color(Pele.Foco.r, Pele.Foco.g, Pele.Foco.b, 0.30f));
            halo.style.display = DisplayStyle.None;
            caixa.Add(halo);

            var icone = Pele.Icone(Icones.Lupa, 16f, Pele.Texto3);
            icone.style.marginRight = 8f;
            caixa.Add(icone);
            lupa = icone;

            // O mouse por cima realça a caixa.
            Pele.Hover(caixa, dentro => { pesquisaHover = dentro; RealceBusca(TeclasLivres.Digitando); });
            // The handler repaints with the current typing state, so hovering never drops the
            // focused look.
            caixa.RegisterCallback<PointerDownEvent>(_ =>
            {
                // Clique em qualquer parte da caixa dá o foco ao campo.
                try { busca?.Focus(); } catch { }
            });

            busca = new TextField();
            busca.style.flexGrow = 1f;
            busca.style.minWidth = 0f;
            busca.style.marginLeft = busca.style.marginRight = busca.style.marginTop = busca.style.marginBottom = 0f;
            // Looks up the inner input element by the name UI Toolkit gives it and makes it
            // transparent and borderless, so the surrounding box supplies all the visuals; if it
            // is not found, the field keeps its default look.
            var entrada = Menu.Achar(busca, e => e.name == "unity-text-input", 0);
            if (entrada != null)
            {
                entrada.AddToClassList("sitext");
                entrada.style.backgroundColor = Pele.Nada;
                entrada.style.borderTopWidth = entrada.style.borderRightWidth = entrada.style.borderBottomWidth = entrada.style.borderLeftWidth = 0f;
                entrada.style.paddingLeft = entrada.style.paddingRight = 0f;
                entrada.style.marginLeft = entrada.style.marginRight = entrada.style.marginTop = entrada.style.marginBottom = 0f;
                entrada.style.color = Pele.Texto1;
                entrada.style.fontSize = 13f;
                entrada.style.unityTextAlign = TextAnchor.MiddleLeft;
            }
            caixa.Add(busca);

            // Sugestão por cima do campo, que o clique atravessa (pickingMode Ignore).
            dicaBusca = Pele.Texto(Textos.Pesquisar, 13, false, Pele.Texto3);
            dicaBusca.style.position = Position.Absolute;
            dicaBusca.style.left = 36f; // depois da lupa
            dicaBusca.pickingMode = PickingMode.Ignore;
            caixa.Add(dicaBusca);

            // Clear button; hidden until Filtrar sees text in the field.
            limpar = new VisualElement();
            limpar.style.width = limpar.style.height = 22f;
            limpar.style.alignItems = Align.Center;
            limpar.style.justifyContent = Justify.Center;
            limpar.style.display = DisplayStyle.None;
            Pele.Raio(limpar, 11f);
            limpar.Add(Pele.Icone(Icones.Cruz, 11f, Pele.Texto2));
            // State 0 is transparent and the other states get a faint fill; the second colour
            // stays transparent in every state.
            Pele.Estados(limpar, s => (s == 0 ? Pele.Nada : Pele.Alfa(0.16f), Pele.Nada));
            // Only the field value changes here; Atualizar notices the new value on the next frame
            // and refilters.
            Pele.Clicavel(limpar, () => { if (busca != null) busca.value = ""; });
            caixa.Add(limpar);

            faixa.Add(caixa);

            // Aplica o primeiro cartão que sobrou na pesquisa, o mesmo que o Enter.
            // Fica apagado enquanto a pesquisa não deixou nenhum cartão.
            confirmar = Pele.BotaoIcone(Icones.Tique, 26f, 13f, ConfirmarPesquisa, true);
            confirmar.style.marginLeft = 4f;
            // Starts dimmed; Filtrar brightens it only while an active search has at least one
            // matching card.
            confirmar.style.opacity = 0.35f;
            Pele.Dica(confirmar, () => Textos.UsarPesquisa + "  (Enter)");
            caixa.Add(confirmar);

            // Paints the unfocused look once, since no focus change has been detected yet.
            RealceBusca(false);

            var esp = new VisualElement();
            esp.style.flexGrow = 1f;
            faixa.Add(esp);

            // Count of visible cards, written by Filtrar with the tab's format string.
            contagem = Pele.Texto("", 12, false, Pele.Texto3);
            faixa.Add(contagem);
            return faixa;
        }

        // Caixa iluminada enquanto está com o foco do teclado.
        private static void RealceBusca(bool foco)
        {
            // Three looks: focused (2 px accent border and a tinted fill), hovered (brighter 1 px
            // border and fill) and idle. Focus wins over hover, and the pointer-hover flag is read
            // from pesquisaHover.
            if (caixaBusca == null) return;
            Pele.Borda(caixaBusca, foco ? 2f : 1f, foco ? Pele.Foco : Pele.Alfa(pesquisaHover ? 0.40f : 0.2f));
            caixaBusca.style.paddingLeft = foco ? 11f : 12f; // a borda mais grossa come um pixel
            caixaBusca.style.paddingRight = foco ? 5f : 6f;
            caixaBusca.style.backgroundColor = foco
                ? new Color(Pele.Roxo.r, Pele.Roxo.g, Pele.Roxo.b, 0.22f)
                : Pele.Alfa(pesquisaHover ? 0.09f : 0.06f);
            if (halo != null) halo.style.display = foco ? DisplayStyle.Flex : DisplayStyle.None;
            if (lupa != null) lupa.tintColor = foco ? Pele.Foco : Pele.Texto3;
            if (dicaBusca != null)
            {
                dicaBusca.text = foco ? Textos.PesquisaAtiva : Textos.Pesquisar;
                dicaBusca.style.color = foco ? Pele.Texto2 : Pele.Texto3;
                // The hint moves one pixel left with the thicker border, matching the padding
                // change above, so the text does not appear to jump.
                dicaBusca.style.left = foco ? 35f : 36f;
            }
        }

        // Barra de rolagem própria, no tema da galeria.
        private static VisualElement Barra()
        {
            // Track laid over the grid's right edge; hidden until AtualizarBarra finds content
            // taller than the viewport.
            trilho = new VisualElement();
            trilho.style.position = Position.Absolute;
            trilho.style.right = 6f;
            trilho.style.top = 4f;
            trilho.style.bottom = 8f;
            trilho.style.width = 6f;
            trilho.style.backgroundColor = Pele.Alfa(0.05f);
            Pele.Raio(trilho, 3f);
            trilho.style.display = DisplayStyle.None;

            polegar = new VisualElement();
            polegar.style.position = Position.Absolute;
            polegar.style.left = polegar.style.right = 0f;
            polegar.style.top = 0f;
            polegar.style.height = 40f;
            polegar.style.backgroundColor = Pele.Alfa(0.28f);
            Pele.Raio(polegar, 3f);
            // The thumb stays bright while it is being dragged, even if the pointer has left it.
            Pele.Hover(polegar, dentro =>
            {
                if (polegar != null) polegar.style.backgroundColor = Pele.Alfa(dentro || arrastandoBarra ? 0.55f : 0.28f);
            });
            // Only records where the drag started; movement and release are handled on the overlay
            // root so the drag keeps working outside the thumb.
            polegar.RegisterCallback<PointerDownEvent>(e =>
            {
                if (e.button != 0) return;
                arrastandoBarra = true;
                yBarra0 = e.position.y;
                offBarra0 = rolagem.scrollOffset.y;
            });
            trilho.Add(polegar);

            // Clique no trilho pula quase uma página na direção do clique.
            trilho.RegisterCallback<PointerDownEvent>(e =>
            {
                if (e.button != 0) return;
                var p = new Vector2(e.position.x, e.position.y);
                // A press on the thumb also bubbles up to the track; it is ignored here because
                // the thumb handler has already started a drag.
                if (polegar.worldBound.Contains(p)) return;
                float vista = rolagem.contentViewport.layout.height;
                float total = rolagem.contentContainer.layout.height;
                // A click above the thumb's centre scrolls up, below it scrolls down, by 90% of
                // the viewport: with a 400 px viewport that is 360 px, clamped to 0..content minus
                // viewport.
                float passo = (p.y < polegar.worldBound.center.y ? -1f : 1f) * vista * 0.9f;
                rolagem.scrollOffset = new Vector2(0f, Mathf.Clamp(rolagem.scrollOffset.y + passo, 0f, Mathf.Max(0f, total - vista)));
            });
            return trilho;
        }

        // O polegar acompanha o scroll; sem nada a rolar, a barra some.
        private static void AtualizarBarra()
        {
            // Runs every frame from Atualizar, so wheel scrolling, thumb drags and filter changes
            // all show up without separate callbacks.
            if (rolagem == null || trilho == null) return;
            float vista = rolagem.contentViewport.layout.height;
            float total = rolagem.contentContainer.layout.height;
            float altura = trilho.layout.height;
            // Layout values are NaN before the first layout pass; the extra pixel of tolerance
            // hides the bar when the content only just fits.
            if (float.IsNaN(vista) || float.IsNaN(total) || vista <= 0f || total <= vista + 1f || altura <= 0f)
            {
                trilho.style.display = DisplayStyle.None;
                return;
            }
            trilho.style.display = DisplayStyle.Flex;
            float folga = total - vista;
            // The thumb is proportional with a 40 px minimum: track 380, viewport 400 and content
            // 1200 give 126.7 px; with content 10000 the 15.2 px result is raised to 40.
            float tam = Mathf.Max(40f, altura * vista / total);
            float off = Mathf.Clamp(rolagem.scrollOffset.y, 0f, folga);
            polegar.style.height = tam;
            // Maps the offset linearly onto the free travel: in the example above, offset 400 of
            // 800 puts the thumb top at (380 − 126.7) × 0.5 ≈ 126.7.
            polegar.style.top = (altura - tam) * off / folga;
        }

        /// <summary>
        /// Builds the right-hand column: title, a stage with the ball and referee images stacked,
        /// the loading notice, the focus texts, the colour row and the rotate hint. It also creates
        /// the two render textures the 3D previews draw into, which Fechar releases.
        /// </summary>
        private static VisualElement Previa()
        {
            var coluna = new VisualElement();
            coluna.style.width = 330f;
            coluna.style.flexShrink = 0f;
            coluna.style.alignItems = Align.Center;
            coluna.style.paddingTop = coluna.style.paddingLeft = coluna.style.paddingRight = coluna.style.paddingBottom = 14f;
            coluna.style.backgroundColor = new Color(Pele.Ferramenta.r, Pele.Ferramenta.g, Pele.Ferramenta.b, 0.55f);
            Pele.Borda(coluna, Pele.Alfa(0.12f), 0f, 0f, 1f, 0f);

            var cab = Pele.Texto(Textos.Previa.ToUpperInvariant(), 10, true, Pele.Texto3);
            cab.style.letterSpacing = 0.6f;
            coluna.Add(cab);

            // Palco da prévia: a bola e o árbitro ficam um sobre o outro, só o da aba aparece.
            var palco = new VisualElement();
            palco.style.width = new Length(100f, LengthUnit.Percent);
            palco.style.flexGrow = 1f;
            palco.style.flexShrink = 1f;
            palco.style.minHeight = 240f;
            palco.style.marginTop = 4f;
            palco.style.alignItems = Align.Center;
            palco.style.justifyContent = Justify.Center;

            // Marked so Unity's unused-asset unloading leaves them alone while the gallery is
            // open; they are destroyed explicitly in Fechar. The ball target is square and shown
            // at 270 px.
            rtBola = new RenderTexture(360, 360, 24, RenderTextureFormat.ARGB32) { antiAliasing = 4, name = "FMKitSwitcher galeria bola", hideFlags = HideFlags.DontUnloadUnusedAsset };
            // Portrait target for the referee figure, stretched over the whole stage and fitted by
            // ScaleToFit.
            rtArb = new RenderTexture(390, 534, 24, RenderTextureFormat.ARGB32) { antiAliasing = 2, name = "FMKitSwitcher galeria arbitro", hideFlags = HideFlags.DontUnloadUnusedAsset };

            imgBola = new Image { image = rtBola, scaleMode = ScaleMode.ScaleToFit };
            imgBola.style.width = 270f;
            imgBola.style.height = 270f;
            imgArb = new Image { image = rtArb, scaleMode = ScaleMode.ScaleToFit };
            imgArb.style.left = imgArb.style.right = imgArb.style.top = imgArb.style.bottom = 0;
            foreach (var im in new[] { imgBola, imgArb })
            {
                im.style.position = Position.Absolute;
                im.style.opacity = 0f;
                im.RegisterCallback<PointerMoveEvent>(e =>
                {
                    // Arrastar com o botão apertado gira a prévia; o botão vem do próprio movimento.
                    if ((e.pressedButtons & 1) == 0) return;
                    // Each pixel dragged turns the preview 0.7° the other way; adding 360 before
                    // the modulo keeps a single step positive: from 5°, a 20 px drag right gives 5
                    // − 14 = −9, then 351.
                    arrasto = ((arrasto - e.deltaPosition.x * 0.7f) + 360f) % 360f;
                    // Marks the referee preview for redraw; the ball preview redraws on its own
                    // schedule.
                    faSujo = true;
                });
                palco.Add(im);
            }

            // Centred over the stage; FocoBola and FocoArbitro use it for the loading and
            // no-preview messages.
            avisoFoco = Pele.Texto("", 13, false, Pele.Texto2);
            avisoFoco.style.position = Position.Absolute;
            avisoFoco.style.display = DisplayStyle.None;
            palco.Add(avisoFoco);

            coluna.Add(palco);

            nomeFoco = Pele.Texto("", 17, true);
            nomeFoco.style.marginTop = 6f;
            nomeFoco.style.whiteSpace = WhiteSpace.Normal;
            nomeFoco.style.unityTextAlign = TextAnchor.MiddleCenter;
            coluna.Add(nomeFoco);

            subFoco = Pele.Texto("", 12, false, Pele.Texto3);
            subFoco.style.marginTop = 4f;
            subFoco.style.whiteSpace = WhiteSpace.Normal;
            subFoco.style.unityTextAlign = TextAnchor.MiddleCenter;
            coluna.Add(subFoco);

            // Linha de cores do árbitro selecionado: "Automático" + um ponto por cor do kit.
            linhaCores = Pele.Linha();
            linhaCores.style.flexWrap = Wrap.Wrap;
            linhaCores.style.justifyContent = Justify.Center;
            linhaCores.style.alignItems = Align.Center;
            linhaCores.style.marginTop = 12f;
            coluna.Add(linhaCores);

            var dica = Pele.Linha();
            dica.style.alignItems = Align.Center;
            dica.style.marginTop = 10f;
            var icone = Pele.Icone(Icones.Girar, 16f, Pele.Texto3);
            icone.style.marginRight = 6f;
            dica.Add(icone);
            dica.Add(Pele.Texto(Textos.Girar, 12, false, Pele.Texto3));
            coluna.Add(dica);
            return coluna;
        }

        // ---------------- grade ----------------

        private static void Reconstruir()
        {
            // Tears down the previous grid before building the new one: loaders, preview resources
            // and card animations are released before the lists are cleared, then focus and
            // rotation are reset and the grid scrolls to the top.
            LimparMinis();
            LimparFrentes();
            LimparFocoBola();
            LimparFocoArb();
            foreach (var i in itens) Pele.Parar(i);
            itens.Clear();
            hover = focoAtual = null;
            dotAnterior = dotHover = null;
            arrasto = 0f;
            var c = rolagem.contentContainer;
            c.Clear();
            rolagem.scrollOffset = Vector2.zero;
            atualizarAbas?.Invoke();

            // Só a prévia da aba atual aparece, e nasce apagada.
            imgBola.style.display = aba == Aba.Bolas ? DisplayStyle.Flex : DisplayStyle.None;
            imgArb.style.display = aba == Aba.Arbitros ? DisplayStyle.Flex : DisplayStyle.None;
            imgBola.style.opacity = 0f;
            imgArb.style.opacity = 0f;
            // Cleared so the referee figure fades in again after the rebuild.
            faVisivel = false;
            avisoFoco.style.display = DisplayStyle.None;

            // Cards flow left to right and wrap, with the wrapped rows packed at the top.
            c.style.flexDirection = FlexDirection.Row;
            c.style.flexWrap = Wrap.Wrap;
            c.style.alignContent = Align.FlexStart;
            if (aba == Aba.Bolas) ConstruirBolas(c);
            else ConstruirArbitros(c);

            titulo.text = aba == Aba.Bolas ? Textos.EscolherBola : Textos.EscolherArbitro;
            // Recording the versions right after the build keeps Atualizar from repainting again
            // on the next frame.
            versaoB = Bolas.Versao;
            versaoA = Arbitros.Versao;
            foreach (var i in itens) i.Repintar();
            // The colour row depends on which card is chosen, so it is rebuilt after the repaint
            // above; the filter then applies the query, which is empty after a tab switch.
            MontarCores();
            Filtrar();
        }

        // A automática primeiro, depois a bola da competição do jogo, depois as da pasta.
        private static void ConstruirBolas(VisualElement c)
        {
            // Builds the 120 px card body with a round backdrop and an invisible image, and
            // registers a Mini for it so Miniaturas fills the image later; this happens for every
            // card, including the two fixed ones.
            void CartaoBola(Item it, Bolas.Bola bola, int ordem)
            {
                var cartao = new VisualElement();
                cartao.style.width = 120f;
                cartao.style.height = 120f;
                cartao.style.alignItems = Align.Center;
                cartao.style.justifyContent = Justify.Center;
                cartao.pickingMode = PickingMode.Ignore;

                var fundo = new VisualElement();
                fundo.style.position = Position.Absolute;
                // Inset by 12 px, the backdrop is a 96 px square whose 54 px radius is more than
                // half its side, so it draws as a circle.
                fundo.style.left = fundo.style.right = fundo.style.top = fundo.style.bottom = 12f;
                fundo.style.backgroundColor = Pele.Alfa(0.05f);
                fundo.pickingMode = PickingMode.Ignore;
                Pele.Raio(fundo, 54f);
                cartao.Add(fundo);

                var img = new Image { scaleMode = ScaleMode.ScaleToFit };
                img.style.position = Position.Absolute;
                img.style.left = img.style.right = img.style.top = img.style.bottom = 0;
                img.style.opacity = 0f;
                img.pickingMode = PickingMode.Ignore;
                cartao.Add(img);

                minis.Add(new Mini { It = it, B = bola, Img = img });

                NovoCartao(it, 150f, 176f, cartao, ordem);
                c.Add(it.Raiz);
            }

            var pasta = Bolas.Lista;
            // When Bolas.TemMapa is true the mapped ball is used and nothing is drawn; otherwise a
            // drawn ball wins over the inherited one. The subtitle below follows the same
            // priority, falling back to the game's own ball text when no ball was found.
            bool temMapa = Bolas.TemMapa;
            Bolas.Bola sorteada = temMapa ? null : Bolas.Sorteada();
            var autoBola = temMapa ? Bolas.DoMapa : sorteada ?? Bolas.Herdada();
            // The automatic card's Bola is the folder index of the ball it resolves to, so
            // FocoBola can preview that ball; it is -1 when there is no ball or it is not in the
            // folder list.
            CartaoBola(new Item
            {
                Bola = autoBola != null ? pasta.IndexOf(autoBola) : -1,
                Titulo = Textos.ArbitroAuto,
                Sub = temMapa ? string.Format(Textos.BolaMapeada, autoBola?.Nome ?? Textos.BolaCompeticao)
                    : sorteada != null ? string.Format(Textos.BolaSorteada, sorteada.Nome)
                    : autoBola != null ? string.Format(Textos.BolaHerdada, Arbitros.NomeDaCompeticao(Bolas.OrigemHerdada), autoBola.Nome)
                    : Textos.BolaAutoJogo,
                Escolhido = () => Bolas.Automatica,
                Escolher = Bolas.EscolherAuto
            }, autoBola, 0);
            // Fixed second card for the competition's own ball; its Mini has no ball, so
            // Miniaturas draws the game's ball mesh for it.
            CartaoBola(new Item
            {
                Bola = -1,
                Titulo = Textos.BolaCompeticao,
                Sub = Textos.BolaDicaJogo,
                Escolhido = () => Bolas.Explicita == "*jogo",
                Escolher = () => Bolas.Escolher(-1)
            }, null, 1);

            for (int n = 0; n < pasta.Count; n++)
            {
                // The for variable is shared by all iterations, so without this copy every
                // Escolher closure would see pasta.Count.
                int idx = n;
                var b = pasta[n];
                CartaoBola(new Item
                {
                    Bola = idx,
                    Titulo = b.Nome,
                    Sub = Textos.BolaDica,
                    Escolhido = () => Bolas.Explicita == b.Nome,
                    Escolher = () => Bolas.Escolher(idx)
                }, b, n + 2);
            }
            // With an empty folder the two fixed cards still appear above this notice.
            if (pasta.Count == 0)
            {
                var aviso = Pele.Texto(Textos.BolaSemPasta, 13, false, Pele.Texto2);
                aviso.style.whiteSpace = WhiteSpace.Normal;
                aviso.style.width = new Length(100f, LengthUnit.Percent);
                aviso.style.marginTop = 8f;
                c.Add(aviso);
            }
        }

        // O cartão "Do jogo" primeiro, depois um cartão por pacote de árbitro com algum kit.
        private static void ConstruirArbitros(VisualElement c)
        {
            // Packs without kits are left out, so every pack card has at least one colour dot to
            // offer.
            pacotes = Arbitros.TodosPacotes().Where(p => p.Kits.Count > 0).ToList();

            // ordem dos cartões, pra escalonar a entrada
            int ordem = 0;

            // Builds a referee card body: a colour disc for the game card, otherwise an invisible
            // image registered as a Frente for Frentes to fill; propria adds a competition badge.
            void CartaoArb(Item it, bool propria)
            {
                var miolo = new VisualElement();
                miolo.style.width = 128f;
                miolo.style.height = 128f;
                miolo.style.alignItems = Align.Center;
                miolo.style.justifyContent = Justify.Center;
                miolo.style.backgroundColor = Pele.Alfa(0.04f); // só aparece enquanto a camisa não veio
                Pele.Raio(miolo, 10f);
                miolo.pickingMode = PickingMode.Ignore;

                if (it.Jogo)
                {
                    // Cartão "Do jogo": um círculo na cor do jogo (ou cinza), com a sigla por cima.
                    Color cor = Arbitros.CorDoJogo ?? new Color(0.45f, 0.47f, 0.55f);
                    var circulo = new VisualElement();
                    circulo.style.width = circulo.style.height = 64f;
                    circulo.style.alignItems = Align.Center;
                    circulo.style.justifyContent = Justify.Center;
                    circulo.style.backgroundColor = cor;
                    Pele.Raio(circulo, 32f);
                    Pele.Borda(circulo, 2f, Pele.Alfa(0.35f));
                    circulo.Add(Pele.Texto("FM", 17, true, Pele.TextoSobre(cor)));
                    circulo.pickingMode = PickingMode.Ignore;
                    miolo.Add(circulo);
                }
                else
                {
                    var img = new Image { scaleMode = ScaleMode.ScaleToFit };
                    img.style.position = Position.Absolute;
                    img.style.left = img.style.right = img.style.top = img.style.bottom = 4f;
                    img.style.opacity = 0f;
                    img.pickingMode = PickingMode.Ignore;
                    miolo.Add(img);
                    frentes.Add(new Frente { It = it, Img = img });
                }

                if (propria)
                {
                    var selo = Pele.Selo(Textos.EstaCompeticao, Pele.Roxo, Pele.Texto1);
                    selo.style.position = Position.Absolute;
                    selo.style.left = 6f;
                    selo.style.bottom = 6f;
                    miolo.Add(selo);
                }

                // ordem increases per card so the entry animation is staggered in build order.
                NovoCartao(it, 150f, 196f, miolo, ordem++);
                c.Add(it.Raiz);
            }

            CartaoArb(new Item
            {
                Jogo = true,
                Titulo = Textos.ArbitroDoJogo,
                Sub = Textos.ArbitroJogoDica,
                Busca = Textos.ArbitroDoJogo,
                Escolhido = () => Arbitros.UniformeDoJogo,
                Escolher = () => Arbitros.Escolher("*jogo", "")
            }, false);
            foreach (var pac in pacotes)
                CartaoArb(new Item
                {
                    Pac = pac,
                    Uni = Arbitros.ParecidoComOJogo(pac),
                    Titulo = pac.Nome,
                    Busca = pac.Nome + " " + pac.Id,
                    Escolhido = () => !Arbitros.UniformeDoJogo && Arbitros.ChaveEmUso == pac.Chave,
                    Escolher = () => Arbitros.Escolher(pac.Chave, "")
                }, pac.Propria);

            if (pacotes.Count == 0)
            {
                var aviso = Pele.Texto(Textos.ArbitroSemPasta, 13, false, Pele.Texto2);
                aviso.style.whiteSpace = WhiteSpace.Normal;
                aviso.style.width = new Length(100f, LengthUnit.Percent);
                aviso.style.marginTop = 10f;
                c.Add(aviso);
            }
        }

        /// <summary>
        /// Wraps a card body into a fixed-size, clipped card with the title, the "em uso" badge,
        /// state colours, hover tracking, the click action and a staggered entry. The card is added
        /// to itens and gets its Raiz here, so callers must call this before adding it.Raiz to the
        /// grid.
        /// </summary>
        private static void NovoCartao(Item it, float larg, float alt, VisualElement miolo, int ordem)
        {
            var cartao = new VisualElement();
            cartao.style.width = larg;
            cartao.style.height = alt;
            cartao.style.marginRight = cartao.style.marginBottom = 10f;
            cartao.style.alignItems = Align.Center;
            cartao.style.paddingTop = 10f;
            cartao.style.paddingLeft = cartao.style.paddingRight = 8f;
            cartao.style.overflow = Overflow.Hidden; // o nome nunca vaza pra fora do cartão
            Pele.Raio(cartao, 12f);
            Pele.Borda(cartao, 2f, Pele.Alfa(0.14f));

            cartao.Add(miolo);

            // The title goes through Modal.Curto with a limit of 26, and the label is capped at 34
            // px high so long names stay inside the card.
            var nome = Pele.Texto(Modal.Curto(it.Titulo, 26), 12, true, Pele.Texto1);
            nome.style.marginTop = 8f;
            nome.style.whiteSpace = WhiteSpace.Normal;
            nome.style.unityTextAlign = TextAnchor.MiddleCenter;
            nome.style.maxHeight = 34f;
            cartao.Add(nome);

            // Selo "em uso" no canto do cartão, só no escolhido.
            var marca = Pele.Selo(Textos.EmUso, Pele.Roxo, Pele.Texto1);
            marca.style.position = Position.Absolute;
            marca.style.top = marca.style.right = 6f;
            cartao.Add(marca);

            // Declared first because Cores captures it, but only assigned from Pele.Estados below;
            // Repintar is not called before that assignment within this method.
            var pintar = default(Action);
            void Cores()
            {
                pintar.Invoke();
                marca.style.display = it.Escolhido() ? DisplayStyle.Flex : DisplayStyle.None;
            }
            it.Repintar = Cores;

            // A chosen card stays purple in every state, a little stronger in state 1; other cards
            // move from a faint fill to brighter fills and borders for states 1 and 2.
            pintar = Pele.Estados(cartao, s =>
            {
                // O escolhido fica roxo, também com o mouse em cima.
                if (it.Escolhido())
                {
                    var rj = Pele.Roxo;
                    return (new Color(rj.r, rj.g, rj.b, s == 1 ? 0.42f : 0.30f), Pele.Foco);
                }
                return s == 1 ? (Pele.Alfa(0.10f), Pele.Alfa(0.5f))
                     : s == 2 ? (Pele.Alfa(0.16f), Pele.Alfa(0.5f))
                     : (Pele.Alfa(0.05f), Pele.Alfa(0.14f));
            });
            Pele.Hover(cartao, dentro =>
            {
                // Leaving clears hover only if it still points at this card, so entering the next
                // card before leaving this one does not lose the new hover.
                if (dentro) hover = it;
                else if (hover == it) hover = null;
            });
            // Clicar aplica a escolha, repinta os cartões e anima o cartão clicado.
            it.Ativar = () =>
            {
                // A failing Escolher is logged rather than thrown, and the repaint below still
                // runs so the cards show whatever state resulted.
                try { it.Escolher(); }
                catch (Exception e) { Plugin.Escrever($"ERRO na galeria ao escolher '{it.Titulo}': {e}"); }
                // Every card is repainted because the selection has moved away from some other
                // card.
                foreach (var p in itens) p.Repintar();
                if (aba == Aba.Arbitros) MontarCores();
                focoAtual = null; // a prévia recarrega com o que ficou valendo
                Pele.Animar(it, 0.28f, p => Pele.Escala(cartao, Mathf.Lerp(0.93f, 1f, p)));
            };
            Pele.Clicavel(cartao, () => it.Ativar());

            if (it.Busca.Length == 0) it.Busca = it.Titulo;
            itens.Add(it);
            it.Raiz = cartao;

            // Entrada escalonada, discreta: aqui é uma lista, e não a tela de entrada.
            cartao.style.opacity = 0f;
            // The delay grows 18 ms per card up to card 28: card 10 waits 0.18 s and any later
            // card waits 0.504 s. The extra millisecond keeps the first card's timer above zero;
            // an empty animation serves as the timer before the 0.26 s fade and slide.
            float atraso = Mathf.Min(ordem, 28) * 0.018f;
            Pele.Animar(it, atraso + 0.001f, _ => { }, () =>
            {
                Pele.Animar(it, 0.26f, p =>
                {
                    cartao.style.opacity = p;
                    Pele.Deslocar(cartao, 0f, 10f * (1f - p));
                });
            });
        }

        // ---------------- filtro ----------------

        // Sem acento e sem caixa, pra comparar a pesquisa com os cartões.
        private static string Normalizar(string s)
        {
            // Lower-cases the text, decomposes accented letters into a base letter plus combining
            // marks and drops the marks, so "Árbitro" and "arbitro" compare equal; null becomes an
            // empty string.
            string d = (s ?? "").ToLowerInvariant().Normalize(System.Text.NormalizationForm.FormD);
            var sb = new System.Text.StringBuilder(d.Length);
            foreach (char ch in d)
                if (System.Globalization.CharUnicodeInfo.GetUnicodeCategory(ch) != System.Globalization.UnicodeCategory.NonSpacingMark)
                    sb.Append(ch);
            return sb.ToString();
        }

        /// <summary>
        /// Plain substring match of the normalised query against each card's Busca; an empty query
        /// shows all cards. A query of only spaces normalises to empty, so all cards show and the
        /// confirm button stays dim, but the clear button appears because the raw text is not
        /// empty.
        /// </summary>
        private static void Filtrar()
        {
            consultaNorm = Normalizar(consulta).Trim();
            int mostrados = 0;
            foreach (var i in itens)
            {
                i.Oculto = consultaNorm.Length > 0 && !Normalizar(i.Busca).Contains(consultaNorm);
                i.Raiz.style.display = i.Oculto ? DisplayStyle.None : DisplayStyle.Flex;
                if (!i.Oculto) mostrados++;
            }
            contagem.text = string.Format(aba == Aba.Bolas ? Textos.QuantasBolas : Textos.NCompeticoes, mostrados);
            if (dicaBusca != null) dicaBusca.style.display = consulta.Length == 0 ? DisplayStyle.Flex : DisplayStyle.None;
            if (limpar != null) limpar.style.display = consulta.Length == 0 ? DisplayStyle.None : DisplayStyle.Flex;
            if (confirmar != null) confirmar.style.opacity = consultaNorm.Length > 0 && mostrados > 0 ? 1f : 0.35f;
            // Back to the top, because cards above the old offset may have been hidden or shown.
            rolagem.scrollOffset = Vector2.zero;
        }

        // Aplica o primeiro cartão que sobrou, o mesmo do Enter; se só sobrou ele, limpa a pesquisa.
        private static void ConfirmarPesquisa()
        {
            // Does nothing without an active query or when nothing matches. The first remaining
            // card in build order is applied; if it was the only match, the field is emptied and
            // Atualizar refilters on the next frame.
            if (consultaNorm.Length == 0) return;
            var sobrou = itens.Where(i => !i.Oculto).ToList();
            if (sobrou.Count == 0) return;
            sobrou[0].Ativar.Invoke();
            if (sobrou.Count == 1 && busca != null) busca.value = "";
        }

        // Se o campo da pesquisa tem o foco do teclado.
        private static bool DigitandoNaBusca()
        {
            // The focused element may be the field itself or its inner input child, hence the
            // Contains test. Comparing Pointer checks for the same native element, since separate
            // managed wrappers can stand for one element; any exception counts as not typing.
            try
            {
                var f = busca?.focusController?.focusedElement?.TryCast<VisualElement>();
                if (f == null) return false;
                return f.Pointer == busca.Pointer || busca.Contains(f);
            }
            catch { return false; }
        }

        // ---------------- atualização (a cada quadro) ----------------

        internal static void Atualizar()
        {
            // If the overlay was detached from outside, this frame only closes it.
            if (veu == null) return;
            if (veu.panel == null) { Fechar(); return; }

            bool dg = DigitandoNaBusca();
            // Acts only on a change, so the box is not repainted and nothing is logged every
            // frame; this runs even after an error so the typing flag stays correct.
            if (dg != TeclasLivres.Digitando)
            {
                TeclasLivres.Digitando = dg;
                RealceBusca(dg);
                Plugin.Escrever("galeria: pesquisa " + (dg ? "com" : "sem") + " foco");
            }
            if (erro) return;
            try
            {
                if (dg)
                {
                    TeclasLivres.Conferir(busca.value ?? "");
                    var teclado = Keyboard.current;
                    // Confirmar closes the gallery and nulls the fields, so the frame must return
                    // right after it.
                    if (teclado != null && (teclado.enterKey.wasPressedThisFrame || teclado.numpadEnterKey.wasPressedThisFrame))
                    {
                        // Sem pesquisa, Enter confirma a galeria; com ela, aplica o primeiro cartão que sobrou.
                        if (consultaNorm.Length == 0) { Confirmar(); return; }
                        ConfirmarPesquisa();
                    }
                }

                // The field is polled instead of watched, so every way of changing it (typing,
                // Esc, the clear button, ConfirmarPesquisa, a tab switch) reaches the filter
                // through this comparison.
                var novo = busca.value ?? "";
                if (novo != consulta)
                {
                    consulta = novo;
                    Filtrar();
                }

                // Se as bolas ou os árbitros mudaram por baixo, os cartões repintam e a prévia é refeita.
                if (versaoB != Bolas.Versao || versaoA != Arbitros.Versao)
                {
                    versaoB = Bolas.Versao;
                    versaoA = Arbitros.Versao;
                    foreach (var i in itens) i.Repintar();
                    if (aba == Aba.Arbitros) MontarCores();
                    focoAtual = null;
                }

                // The hovered card wins; otherwise the chosen card is shown; with neither, alvo is
                // null and the preview keeps its last image.
                var alvo = hover ?? itens.FirstOrDefault(i => i.Escolhido());
                if (alvo != focoAtual || dotHover != dotAnterior)
                {
                    focoAtual = alvo;
                    dotAnterior = dotHover;
                    (string t, string s) = aba == Aba.Arbitros ? TextoArbitro(alvo) : (alvo?.Titulo ?? "", alvo?.Sub ?? "");
                    nomeFoco.text = t;
                    subFoco.text = s;
                    faSujo = true;
                }
                AtualizarBarra();

                // Only the current tab's loaders run, so a hidden tab does no background work.
                if (aba == Aba.Bolas) { Miniaturas(); FocoBola(alvo); }
                else { Frentes(); FocoArbitro(alvo); }
            }
            catch (Exception e)
            {
                // Any exception stops all further per-frame work for this session after one log
                // line, instead of logging every frame.
                erro = true;
                Plugin.Escrever($"ERRO na galeria: {e}");
            }
        }

        // ---- miniaturas das bolas (aos poucos, e só dos cartões visíveis) ----

        private static void Miniaturas()
        {
            // In-flight counts are taken once per frame: started PNG reads not yet decoded (limit
            // 8) and started mesh reads not yet built (limit 2), of visible cards only, since hidden
            // ones are skipped below. liberados allows at most one decode or mesh build per frame
            // across both paths.
            int lendoPv = minis.Count(m => !m.Feito && !m.It.Oculto && m.TP != null && m.Tex == null);
            int lendoMi = minis.Count(m => !m.Feito && !m.It.Oculto && m.T != null && m.M == null);
            bool liberados = false;

            foreach (var min in minis)
            {
                if (min.Feito || min.It.Oculto) continue;

                // 1) A prévia pronta em PNG: lida em segundo plano, até 8 de cada vez, e
                //    decodificada aqui, no máximo uma por quadro.
                if (min.B != null && min.B.Previa != null)
                {
                    // A read starts only when fewer than 8 are in flight; otherwise this card
                    // waits for a later frame.
                    if (min.TP == null)
                    {
                        if (lendoPv < 8)
                        {
                            min.TP = Bolas.LerPrevia(min.B);
                            lendoPv++;
                        }
                    }
                    else if (min.Tex == null && min.TP.IsCompleted && !liberados)
                    {
                        liberados = true;
                        try
                        {
                            // A failed read is rethrown as its base exception so the catch below
                            // treats it like an unreadable image.
                            if (min.TP.IsFaulted) throw min.TP.Exception.GetBaseException();
                            // The 2×2 size is only a starting point; LoadImage resizes the texture
                            // to the PNG's own size.
                            var t = new Texture2D(2, 2, TextureFormat.RGBA32, false) { name = "FMKitSwitcher galeria previa" };
                            t.filterMode = FilterMode.Bilinear;
                            if (!ImageConversion.LoadImage(t, (Il2CppStructArray<byte>)min.TP.Result))
                            {
                                UnityEngine.Object.Destroy(t);
                                throw new Exception("preview.png ilegivel");
                            }
                            min.Tex = t;
                            min.Img.image = t;
                            Revelar(min);
                        }
                        catch (Exception e)
                        {
                            Plugin.Escrever($"galeria: previa da bola '{min.B.Nome}' falhou ({e.Message}): monto em 3D");
                            // Clearing Previa on the ball object sends this card, and any later
                            // card for the same ball object, down the 3D path from the next frame
                            // on.
                            min.B.Previa = null;
                            min.TP = null;
                            // no próximo quadro cai no ramo 3D
                        }
                    }
                    continue;
                }

                // 2) Sem prévia: a bola é desenhada em 3D numa textura própria.
                if (min.Rt == null)
                {
                    // Each card without a PNG preview draws into its own 176 px render texture,
                    // released in LimparMinis.
                    min.Rt = new RenderTexture(176, 176, 24, RenderTextureFormat.ARGB32) { antiAliasing = 2, name = "FMKitSwitcher galeria mini bola", hideFlags = HideFlags.DontUnloadUnusedAsset };
                    min.Img.image = min.Rt;
                }
                if (min.B == null) // o cartão da bola do jogo
                {
                    // The game's mesh and texture come from Bolas and are not stored in the Mini,
                    // so they are drawn each frame until three draws succeed and are never
                    // destroyed here.
                    var (mg, tg) = Bolas.PreviaDoJogo();
                    if (mg != null && tg != null && Boneco3D.DesenharBola(mg, tg, 25f, min.Rt))
                        if (++min.Vezes >= 3) Revelar(min);
                    continue;
                }
                if (min.M == null)
                {
                    if (min.T == null)
                    {
                        // At most two mesh reads run at once; the card waits in this state until a
                        // slot frees up.
                        if (lendoMi < 2)
                        {
                            min.T = Bolas.LerMiniatura(min.B);
                            lendoMi++;
                        }
                        continue;
                    }
                    if (!min.T.IsCompleted || liberados) continue; // no máximo uma malha montada por quadro
                    liberados = true;
                    try
                    {
                        // A failed read goes to the catch below and marks the card done without an
                        // image.
                        if (min.T.IsFaulted) throw min.T.Exception.GetBaseException();
                        (min.M, min.C) = Bolas.CriarMiniatura(min.T.Result, min.B);
                        if (min.M == null) min.Feito = true; // impossível de montar: o cartão fica sem imagem
                    }
                    catch (Exception e)
                    {
                        min.Feito = true;
                        Plugin.Escrever($"galeria: miniatura da bola '{min.B.Nome}' falhou: {e.Message}");
                    }
                    continue;
                }
                // Desenha alguns quadros antes de mostrar; depois a malha é solta.
                if (Boneco3D.DesenharBola(min.M, min.C, 25f, min.Rt))
                    if (++min.Vezes >= 3)
                    {
                        // After three successful draws the mesh and colour texture are no longer
                        // needed; the render texture keeps the last frame shown on the card.
                        UnityEngine.Object.Destroy(min.M);
                        if (min.C != null) UnityEngine.Object.Destroy(min.C);
                        min.M = null;
                        min.C = null;
                        Revelar(min);
                    }
            }
        }

        // Marca a miniatura como pronta e a mostra com uma animação curta.
        private static void Revelar(Mini m)
        {
            // Marking it done first makes Miniaturas skip this card from now on; the animation is
            // keyed by the image, which LimparMinis stops.
            m.Feito = true;
            var img = m.Img;
            Pele.Animar(img, 0.30f, p =>
            {
                img.style.opacity = p;
                Pele.Escala(img, Mathf.Lerp(0.85f, 1f, p));
            });
        }

        /// <summary>
        /// Destroys every mesh, texture and render texture the thumbnails own. Pending read tasks
        /// are simply dropped and their results never used.
        /// </summary>
        private static void LimparMinis()
        {
            foreach (var m in minis)
            {
                Pele.Parar(m.Img);
                if (m.M != null) UnityEngine.Object.Destroy(m.M);
                if (m.C != null) UnityEngine.Object.Destroy(m.C);
                if (m.Tex != null) UnityEngine.Object.Destroy(m.Tex);
                if (m.Rt != null)
                {
                    m.Rt.Release();
                    UnityEngine.Object.Destroy(m.Rt);
                }
            }
            minis.Clear();
        }

        // ---- prévia da bola em foco ----

        private static void FocoBola(Item alvo)
        {
            // With no target the previous image and notice stay as they were.
            if (alvo == null) return;

            Mesh malha = null;
            Texture textura = null;
            bool ainda = false;

            // Escolhida: a bola em uso. Cartão do jogo: a bola do jogo. Outra da pasta: a malha
            // dela, lida depois de o ponteiro parar um instante em cima.
            if (alvo.Escolhido())
            {
                // The chosen ball's preview comes from Bolas.Previa and is not owned here, so any
                // folder-ball preview being loaded is discarded first.
                LimparFocoBola();
                (malha, textura) = Bolas.Previa();
                ainda = malha == null;
            }
            else if (alvo.Bola < 0) // o cartão "Do jogo"
            {
                LimparFocoBola();
                (malha, textura) = Bolas.PreviaDoJogo();
                ainda = malha == null;
            }
            else
            {
                // Moving to another folder ball discards the previous mesh and restarts the 0.12 s
                // wait, so sweeping the pointer across cards starts no reads.
                if (fbIdx != alvo.Bola)
                {
                    LimparFocoBola();
                    fbIdx = alvo.Bola;
                    fbDesde = Time.unscaledTime;
                }
                // The index is checked against the current list length before use; an out-of-range
                // index yields no ball and no preview.
                var b = alvo.Bola < Bolas.Lista.Count ? Bolas.Lista[alvo.Bola] : null;
                if (b != null && !fbFalhou)
                {
                    if (fbTask == null && Time.unscaledTime - fbDesde >= 0.12f) fbTask = Bolas.LerMiniatura(b);
                    if (fbTask != null && fbMalha == null && fbTask.IsCompleted)
                    {
                        try
                        {
                            if (fbTask.IsFaulted) throw fbTask.Exception.GetBaseException();
                            (fbMalha, fbCor) = Bolas.CriarMiniatura(fbTask.Result, b);
                            if (fbMalha == null) fbFalhou = true;
                        }
                        catch (Exception e)
                        {
                            fbFalhou = true;
                            Plugin.Escrever($"galeria: previa da bola '{b.Nome}' falhou: {e.Message}");
                        }
                    }
                }
                malha = fbMalha;
                textura = fbCor;
                // While no failure is recorded the preview is still expected, so the loading
                // notice can show.
                ainda = !fbFalhou;
            }

            // No máximo 30 desenhos por segundo.
            if (Time.unscaledTime < proxBola) return;
            proxBola = Time.unscaledTime + 1f / 30f;

            bool pronta = malha != null && textura != null
                && Boneco3D.DesenharBola(malha, textura, Time.unscaledTime * 30f % 360f + arrasto, rtBola);
            imgBola.style.opacity = pronta ? 1f : 0f;
            avisoFoco.text = Textos.Carregando;
            // The notice shows only while the ball is not drawn and still expected; after a
            // failure both the image and the notice are hidden.
            avisoFoco.style.display = pronta || !ainda ? DisplayStyle.None : DisplayStyle.Flex;
        }

        /// <summary>
        /// Destroys only the folder-ball preview created in FocoBola. A running read is dropped,
        /// and fbIdx returns to -2 so the next folder ball starts its wait afresh.
        /// </summary>
        private static void LimparFocoBola()
        {
            if (fbMalha != null) UnityEngine.Object.Destroy(fbMalha);
            if (fbCor != null) UnityEngine.Object.Destroy(fbCor);
            fbMalha = null;
            fbCor = null;
            fbTask = null;
            fbIdx = -2;
            fbFalhou = false;
        }

        // ---- frentes dos árbitros (uma textura por cartão) ----

        private static void Frentes()
        {
            // Counts reads still running, then starts new ones only while fewer than FrentesJuntas
            // are in flight.
            int lendo = 0;
            foreach (var f in frentes) if (f.Ler != null && !f.Ler.IsCompleted) lendo++;

            int prontos = 0; // no máximo 4 texturas montadas por quadro
            foreach (var f in frentes)
            {
                if (f.Feito || f.It.Oculto) continue;
                // Entries whose item has no kit are marked done at once, and the card keeps its
                // plain background.
                if (f.It.Uni == null) // o cartão "Do jogo", sem imagem
                {
                    f.Feito = true;
                    continue;
                }

                if (f.Ler == null)
                {
                    if (lendo < FrentesJuntas)
                    {
                        // The file name is copied into a local so the worker never touches the
                        // Item; any exception in the read becomes a null result.
                        string arq = f.It.Uni.Arquivo;
                        f.Ler = Task.Run(() =>
                        {
                            try { return Arbitros.LerFrente(arq); }
                            catch { return null; }
                        });
                        lendo++;
                    }
                    continue;
                }
                if (!f.Ler.IsCompleted || prontos >= 4) continue;
                f.Feito = true;
                var imagem = f.Ler.Result;
                f.Ler = null;
                // A null result means the front is built from the kit instead; after one such
                // build the method ends for this frame.
                bool semLeitura = imagem == null;
                // Sem leitura, a frente é montada a partir da própria camisa.
                var textura = imagem != null ? Png.Textura(imagem, "FMKitSwitcher arbitro frente", false, false) : Arbitros.FrenteDaCamisa(f.It.Uni);
                prontos++;
                // With no texture the card simply keeps its faint background.
                if (textura != null)
                {
                    f.Tex = textura;
                    f.Img.image = textura;
                    var img = f.Img;
                    Pele.Animar(img, 0.30f, p =>
                    {
                        img.style.opacity = p;
                        Pele.Escala(img, 0.9f + 0.1f * p);
                    });
                }
                // a montagem pela camisa é mais cara: uma basta por quadro
                if (semLeitura) return;
            }
        }

        /// <summary>
        /// Stops the fade animations and destroys the built fronts; pending reads are dropped and
        /// their results ignored.
        /// </summary>
        private static void LimparFrentes()
        {
            foreach (var f in frentes)
            {
                Pele.Parar(f.Img);
                if (f.Tex != null) UnityEngine.Object.Destroy(f.Tex);
            }
            frentes.Clear();
        }

        // ---- cores do árbitro selecionado, em pontos sob a prévia ----

        private static Item Selecionado() => itens.FirstOrDefault(i => i.Escolhido());

        /// <summary>
        /// Rebuilds the whole row from scratch: an "automatic" chip plus one dot per kit of the
        /// chosen pack, shown only on the referee tab when the chosen card has a pack. Clicking a
        /// chip or dot calls Arbitros.Escolher without rebuilding here; the row is redone when
        /// Atualizar sees Arbitros.Versao change or a card is clicked.
        /// </summary>
        private static void MontarCores()
        {
            if (linhaCores == null) return;
            linhaCores.Clear();
            // The old dots are discarded without their pointer-leave callbacks firing, so a
            // dotHover pointing at them must be cleared here.
            dotHover = null; // os pontos são refeitos
            var sel = aba == Aba.Arbitros ? Selecionado() : null;
            if (sel?.Pac == null)
            {
                linhaCores.style.display = DisplayStyle.None;
                return;
            }
            linhaCores.style.display = DisplayStyle.Flex;

            string chave = sel.Pac.Chave;
            string cor = Arbitros.CorEscolhida;

            var auto = new VisualElement();
            auto.style.height = 22f;
            auto.style.paddingLeft = auto.style.paddingRight = 9f;
            auto.style.justifyContent = Justify.Center;
            auto.style.marginRight = auto.style.marginBottom = 6f;
            Pele.Raio(auto, 11f);
            // An empty CorEscolhida means the automatic colour is in use, which highlights the
            // chip instead of a dot.
            bool emAuto = cor == "";
            auto.style.backgroundColor = emAuto ? Pele.Alfa(0.22f) : Pele.Alfa(0.06f);
            Pele.Borda(auto, emAuto ? 1.5f : 1f, emAuto ? Pele.Texto1 : Pele.Alfa(0.18f));
            auto.Add(Pele.Texto(Textos.ArbitroAuto, 11, true, emAuto ? Pele.Texto1 : Pele.Texto2));
            Pele.Clicavel(auto, () => Arbitros.Escolher(chave, ""));
            Pele.Dica(auto, () => Textos.ArbitroAutoDica);
            linhaCores.Add(auto);

            foreach (var uni in sel.Pac.Kits)
            {
                var ponto = new VisualElement();
                ponto.style.width = ponto.style.height = 22f;
                ponto.style.marginRight = ponto.style.marginBottom = 6f;
                Pele.Raio(ponto, 11f);
                ponto.style.backgroundColor = (Color)Arbitros.CorDoUniforme(uni);
                // The dot whose kit name matches the chosen colour, ignoring case, gets the
                // thicker light border.
                bool este = uni.Nome.Equals(cor, StringComparison.OrdinalIgnoreCase);
                Pele.Borda(ponto, este ? 2f : 1f, este ? Pele.Texto1 : Pele.Alfa(0.3f));
                Pele.Clicavel(ponto, () => Arbitros.Escolher(chave, uni.Nome));
                // Com o mouse em cima, a prévia mostra o uniforme desta cor, sem aplicar.
                Pele.Hover(ponto, dentro =>
                {
                    if (dentro) dotHover = uni;
                    else if (dotHover == uni) dotHover = null;
                });
                Pele.Dica(ponto, () => Textos.NomeCor(uni.Nome));
                linhaCores.Add(ponto);
            }
        }

        // O que dizer do foco: o árbitro, ou o ponto de cor em cima do qual o mouse está.
        private static (string, string) TextoArbitro(Item alvo)
        {
            // Nome da cor reconhecido no nome do arquivo, ou vazio.
            string Cor(string arquivo) => Textos.NomeCorReconhecido(arquivo) ?? "";

            // Priority: a hovered dot shows the chosen pack's title with that dot's colour; then
            // no target; then the game card's own texts; then the chosen card; any other card
            // shows its representative kit's colour. Cor returns an empty string when no colour
            // name is recognised.
            var sel = Selecionado();
            if (dotHover != null) return ((sel?.Titulo ?? ""), Cor(dotHover.Nome));
            if (alvo == null) return ("", "");
            if (alvo.Jogo) return (alvo.Titulo, alvo.Sub);
            if (alvo.Escolhido())
            {
                // Em "Automático" mostra também a cor que ficou valendo.
                string cor = Arbitros.CorEscolhida, quem = cor != "" ? cor : alvo.Uni?.Nome;
                // With an explicit colour only its recognised name is shown. In automatic mode the
                // text is ArbitroAuto, followed by ": " and the representative kit's recognised
                // colour when one is recognised, or ArbitroAuto alone otherwise.
                string sub = cor != "" ? Cor(cor) : Textos.ArbitroAuto + (quem != null && Cor(quem).Length > 0 ? ": " + Cor(quem) : "");
                return (alvo.Titulo, sub);
            }
            return (alvo.Titulo, alvo.Uni != null ? Cor(alvo.Uni.Nome) : "");
        }

        // ---- prévia do boneco do árbitro em foco ----

        private static void FocoArbitro(Item alvo)
        {
            // With no card and no dot in focus, the last image and notice stay as they are.
            if (alvo == null && dotHover == null) return;

            Texture textura = null;
            string aviso = null;

            // Escolhido: a textura em uso. Ponto de cor ou outro cartão: uma textura temporária
            // do uniforme, montada depois de o ponteiro parar um instante. "Do jogo": sem prévia.
            bool escolhido = dotHover == null && alvo != null && alvo.Escolhido();
            // A hovered dot takes priority; otherwise a non-chosen pack card previews its
            // representative kit, and the game card ends with no uniform.
            var uni = dotHover ?? (alvo != null && !escolhido && !alvo.Jogo ? alvo.Uni : null);
            if (escolhido)
            {
                LimparFocoArb();
                // The chosen card uses Arbitros.TexturaPrevia, which is not owned here, so any
                // temporary texture is destroyed first.
                textura = Arbitros.TexturaPrevia();
            }
            else if (uni == null)
            {
                LimparFocoArb();
                aviso = Textos.SemPrevia;
            }
            else
            {
                if (faUni != uni)
                {
                    LimparFocoArb();
                    faUni = uni;
                    faDesde = Time.unscaledTime;
                    faSujo = true;
                }
                // The temporary texture is built only after the pointer has rested 0.12 s on the
                // same uniform, and it is owned here until LimparFocoArb.
                if (faTex == null && Time.unscaledTime - faDesde >= 0.12f) faTex = Arbitros.TexturaTemporaria(uni);
                textura = faTex;
            }

            if (textura == null)
            {
                if (aviso != null)
                {
                    imgArb.style.opacity = 0f;
                    faVisivel = false;
                }
                avisoFoco.text = aviso ?? Textos.Carregando;
                // With no texture yet and the figure already visible, the notice stays hidden and
                // the old figure remains until the new one is drawn; it shows only when nothing is
                // on screen or a message such as the no-preview text applies.
                avisoFoco.style.display = aviso != null || !faVisivel ? DisplayStyle.Flex : DisplayStyle.None;
                return;
            }
            avisoFoco.style.display = DisplayStyle.None;

            // Redesenha só quando mudou algo (ou sempre, para o escolhido), no máximo 30 vezes por segundo.
            if (Time.unscaledTime < proxArb || !(faSujo || escolhido)) return;
            // Dirty previews redraw at up to 30 per second; the chosen card alone also redraws
            // every 0.25 s when nothing changed.
            proxArb = Time.unscaledTime + (faSujo ? 1f / 30f : 0.25f);
            if (Boneco3D.Desenhar(textura, arrasto, rtArb, true, 4))
            {
                // Cleared only when the draw succeeded, so a failed draw is retried on a later
                // frame.
                faSujo = false;
                if (!faVisivel)
                {
                    faVisivel = true;
                    // The animation keeps a local reference, so it still works on this element
                    // even if Fechar sets the static field to null before it finishes.
                    var imgArbLocal = imgArb;
                    Pele.Animar(imgArbLocal, 0.25f, p => imgArbLocal.style.opacity = p);
                }
            }
        }

        /// <summary>
        /// Destroys only the temporary texture built for a hovered uniform; clearing faUni makes
        /// the next uniform start its 0.12 s wait again.
        /// </summary>
        private static void LimparFocoArb()
        {
            if (faTex != null) UnityEngine.Object.Destroy(faTex);
            faTex = null;
            faUni = null;
        }
    }
}
