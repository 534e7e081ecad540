/*
 * Builds and runs the pre-match picker window in Unity UI Toolkit. Abrir prepares both clubs and
 * assembles the card: header, two turning 3D figures around a match-up column, the two kit panels
 * and a footer. Atualizar then runs every frame to handle keys, redraw the figures, draw the kit
 * thumbnails a few at a time and flush queued reapplications. Every pick goes through Selecao, is
 * saved, queued per club by Agendar and pushed to the match by Partida.Reaplicar 0.25 s later or
 * at Fechar. Shared state lives in static fields and the two Lado records, and the closures in
 * redesenhos rebuild the kit panels after each change.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.UIElements;

namespace FMKitSwitcher
{
    // A janela do seletor: bonecos 3D dos dois times, os kits de cada um, a bola e o arbitro.
    internal static class Modal
    {
        // ---- miniatura 3D desenhada num RenderTexture que o UI Toolkit mostra como Image ----
        private class Mini
        { public Kit Kit; public RenderTexture Rt; public readonly List<UnityEngine.UIElements.Image> Imgs = new List<UnityEngine.UIElements.Image>(); public int Vezes; }

        /// <summary>
        /// Thumbnails are keyed by Kit.Relativo, so a kit listed in both panels, or shown again
        /// after a rebuild, reuses one RenderTexture. Each Mini holds the kit, its render target,
        /// the Image elements waiting to fade in, and Vezes, the count of successful draws.
        /// pendentes holds the minis still being drawn. Atualizar removes one after three draws, or
        /// at once when its kit fails to load, and Fechar releases them all.
        /// </summary>
        private static readonly Dictionary<string, Mini> minis = new Dictionary<string, Mini>();
        private static readonly List<Mini> pendentes = new List<Mini>();

        private const string NomeJanela = "fmkitswitcher-janela";
        /// <summary>
        /// AnguloFrente is the yaw every figure resets to on Abrir. AlturaTopo sets the header
        /// height, and the selector pills use it minus 12, which is 60 px.
        /// </summary>
        private const float AnguloFrente = 0f;
        private const float AlturaTopo = 72f;

        /// <summary>
        /// janela is the full-screen veil that holds the card and is null while the window is
        /// closed. texFundo is not destroyed by Fechar, so later openings reuse the background.
        /// </summary>
        private static VisualElement janela;
        private static Texture2D texFundo;

        // estado do seletor
        private class Lado
        {
            /// <summary>
            /// Per-team state for one side, with N 0 for home and 1 for away. A Clube below zero
            /// means there is no club, and every club-dependent step checks for that. TexturaSuja
            /// asks Atualizar to fetch the preview texture again, and DesenhoSujo asks it to redraw
            /// the figure into Boneco3D.Alvos[N]. Refeitas counts retries while the texture is
            /// missing, and Angulo is the yaw in degrees, kept within 0–360. Giro owns the turn
            /// animations, apart from the Lado itself, which owns the fade-in.
            /// </summary>
            public int N;
            public long Clube = -1;
            public string Nome = "";
            public readonly object Giro = new object();
            public Color Cor = Pele.Alfa(0.85f);
            public bool Plano;
            public Image Imagem;
            public VisualElement Coluna;
            public int Extra;                               // quadros de bonus depois que o desenho fica pronto
            public Label Aviso;
            public Image Degrade;
            public Texture2D TexDegrade;
            public bool TexturaSuja = true;
            public Texture2D Textura;
            public float Angulo;
            public bool Tingido;
            public int Refeitas;
            public bool DesenhoSujo = true;
            public Texture Desenho;                             // a previa com o numero nas costas
            public VisualElement BotaoCor;
            public VisualElement BolinhaCor;
            public VisualElement Paleta;
            public Label TextoCor;
        }

        /// <summary>
        /// The part a selector edits. Camisa also stands for the whole outfield kit when comparing
        /// and stepping, and Goleiro is used only on the goalkeeper tab.
        /// </summary>
        private enum Parte { Camisa, Calcao, Meiao, Goleiro }

        /// <summary>
        /// lados[0] is home: left column, arrow keys and left panel. lados[1] is away and uses A/D.
        /// Both objects outlive the window, which is why Abrir and Fechar reset their fields.
        /// </summary>
        private static readonly Lado[] lados = { new Lado { N = 0 }, new Lado { N = 1 } };
        /// <summary>
        /// abaGoleiro is the tab shared by both sides. redesenhos collects the closures that
        /// rebuild the kit panels and the tab control, and it is cleared on every open and close.
        /// donoAbrir owns the opening animation so Fechar can stop it. etapas and etapa time the
        /// build steps for the log, and tempoJit adds up compile time across frames.
        /// </summary>
        private static bool abaGoleiro;
        private static bool preaquecida;
        private static readonly List<Action> redesenhos = new List<Action>();
        private static readonly object donoAbrir = new object();
        private static readonly System.Text.StringBuilder etapas = new System.Text.StringBuilder();
        private static readonly System.Diagnostics.Stopwatch etapa = new System.Diagnostics.Stopwatch();
        private static readonly System.Diagnostics.Stopwatch tempoJit = new System.Diagnostics.Stopwatch();

        /// <summary>
        /// This turns false as soon as the window is detached from its panel, even before Fechar
        /// runs. Atualizar checks for that case and calls Fechar itself.
        /// </summary>
        internal static bool Aberta => janela != null && janela.panel != null;

        /// <summary>
        /// Returns at once when the window is already open or there is no root. Both clubs are
        /// prepared before the build, skipping ids below zero, so the previews and panels can read
        /// their state.
        /// </summary>
        internal static void Abrir(Dados d, VisualElement raiz)
        {
            if (Aberta || raiz == null) return;
            abaGoleiro = false; redesenhos.Clear();
            if (d.Casa >= 0) Partida.Preparar(d.Casa);
            if (d.Fora >= 0) Partida.Preparar(d.Fora);
            lados[0].Clube = d.Casa; lados[0].Nome = d.NomeCasa;
            lados[1].Clube = d.Fora; lados[1].Nome = d.NomeFora;
            // Each side starts facing front, with both dirty flags set, no texture, five bonus
            // draws, and the tint flag and retry count cleared, so nothing from a previous opening
            // carries over.
            foreach (var l in lados) { l.Angulo = AnguloFrente; l.TexturaSuja = l.DesenhoSujo = true; l.Textura = null; l.Extra = 5; l.Tingido = false; l.Refeitas = 0; }
            var sw = System.Diagnostics.Stopwatch.StartNew();
            etapas.Clear(); etapa.Restart();
            // Boneco3D.Garantir runs before the tree is built, and its time is logged as the
            // "boneco" step. sw times the whole opening, while etapas holds each step's own share.
            Boneco3D.Garantir();
            Etapa("boneco");
            Montar(raiz, d);
            Plugin.Escrever($"janela aberta ({d.NomeCasa} x {d.NomeFora}) em {sw.ElapsedMilliseconds} ms ({etapas.ToString().Trim()})");
            // The update notice shows once: the flag is cleared first. An empty 0.6 s animation on
            // a fresh owner then acts as a delay, and its completion callback shows the notice
            // after the window has begun to fade in.
            if (Atualizador.AcabouDeAtualizar)
            {
                Atualizador.AcabouDeAtualizar = false;
                Pele.Animar(new object(), 0.6f, _ => { }, () =>
                    Pele.Aviso(raiz, string.Format(Textos.AtualizadoPara, Plugin.Versao), Textos.AtualizadoDetalhe));
            }
        }

        // Marca o tempo de cada etapa da montagem para o log.
        private static void Etapa(string nome)
        {
            // Appends " name=ms", measured since the previous call, and restarts the stopwatch, so
            // each entry is the time of that step alone.
            etapas.Append(' ').Append(nome).Append('=').Append(etapa.ElapsedMilliseconds);
            etapa.Restart();
        }

        // Na primeira chamada aquece o fundo, a logo e os icones; nas seguintes compila os
        // metodos da janela aos poucos. Devolve true se ainda falta algo, para a proxima volta continuar.
        private static Queue<MethodInfo> aCompilar;
        private static int compilados;

        /// <summary>
        /// Lists every method with a body that is declared on Modal, Pele, Icones, Galeria and all
        /// their nested types, which are visited recursively. DeclaredOnly keeps inherited members
        /// from being listed again under each type. Open generic types and methods are skipped
        /// because they cannot be prepared without type arguments. A type whose GetMethods throws
        /// is skipped as a whole.
        /// </summary>
        private static IEnumerable<MethodInfo> MetodosDaJanela()
        {
            const BindingFlags Todos = BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
            var tipos = new List<Type>();
            void Visitar(Type t) { tipos.Add(t); foreach (var n in t.GetNestedTypes(Todos)) Visitar(n); }
            foreach (var t in new[] { typeof(Modal), typeof(Pele), typeof(Icones), typeof(Galeria) }) Visitar(t);
            foreach (var t in tipos)
            {
                if (t.ContainsGenericParameters) continue;
                MethodInfo[] ms; try { ms = t.GetMethods(Todos); } catch { continue; }
                foreach (var m in ms)
                    if (!m.IsAbstract && !m.ContainsGenericParameters && m.GetMethodBody() != null) yield return m;
            }
        }

        /// <summary>
        /// Meant to be called once per frame until it returns false. The first call only loads the
        /// background, logo and icons and fills the queue, and the background is flagged
        /// DontUnloadUnusedAsset so unused-asset unloading keeps it. Later calls drain the queue.
        /// Once it is empty the queue is set to null, and later calls return false at once.
        /// preaquecida is never reset, so warming happens once per process.
        /// </summary>
        internal static bool Preaquecer()
        {
            if (!preaquecida)
            {
                preaquecida = true;
                var sw = System.Diagnostics.Stopwatch.StartNew();
                if (texFundo == null)
                {
                    texFundo = Estadios.FundoPadrao();
                    if (texFundo != null) texFundo.hideFlags = HideFlags.DontUnloadUnusedAsset;
                }
                Estadios.Embutida("logo_ks.png");
                Icones.Aquecer();
                aCompilar = new Queue<MethodInfo>(MetodosDaJanela());
                Plugin.Escrever($"janela pre-aquecida (fundo, logo e icones) em {sw.ElapsedMilliseconds} ms; {aCompilar.Count} metodo(s) para compilar");
                return true;
            }
            if (aCompilar == null) return false;
            // Compila os metodos da janela, gastando no maximo ~4 ms por quadro para o jogo
            // nao travar. O tempo vai para o preaquecimento (antes do menu), nao para o clique.
            var swQuadro = System.Diagnostics.Stopwatch.StartNew(); tempoJit.Start();
            // The budget is checked before each method, so one slow method can run past 4 ms. For
            // example, 400 queued methods at about 0.1 ms each give roughly 40 per frame, about
            // ten frames in all. RuntimeHelpers.PrepareMethod forces compilation now, and failures
            // are ignored and not counted.
            while (aCompilar.Count > 0 && swQuadro.Elapsed.TotalMilliseconds < 4)
            {
                var m = aCompilar.Dequeue();
                try { System.Runtime.CompilerServices.RuntimeHelpers.PrepareMethod(m.MethodHandle); compilados++; }
                catch { }
            }
            tempoJit.Stop();
            if (aCompilar.Count > 0) return true;
            aCompilar = null;
            // compilados counts only successful preparations. tempoJit covers only the time spent
            // inside these loops, not the frames between them.
            Plugin.Escrever($"janela: {compilados} metodo(s) compilados antes do clique em {tempoJit.ElapsedMilliseconds} ms (aos poucos)");
            return false;
        }

        // Trocas feitas na janela esperam 0,25 s na fila antes de reaplicar no jogo;
        // ao fechar, o que ficou na fila e aplicado na hora.
        private static readonly Dictionary<long, int> reaplicarPend = new Dictionary<long, int>();
        /// <summary>
        /// The last Boneco3D generation, ball version and referee version painted. -1 never matches
        /// a real value, so setting one of them to -1 makes the next Atualizar repaint that part.
        /// </summary>
        private static int geracaoBoneco = -1, versaoBola = -1, versaoArbitro = -1;

        /// <summary>
        /// Order matters here. Queued reapplications are flushed first, while lados and the
        /// selections are still intact, and Partida.Processar(true) then runs even if the queue was
        /// empty. Only after that are the tooltip, animations, gallery and element torn down and
        /// every field pointing into the old tree nulled, so Atualizar, which checks janela first,
        /// stops touching it. Render textures are released before Destroy, and the selectors create
        /// new ones on the next opening.
        /// </summary>
        internal static void Fechar()
        {
            ReaplicarPendentes(true);       // aplica o que ficou na fila
            Partida.Processar(true);
            Pele.EsconderDica();
            Pele.Parar(donoAbrir);
            Galeria.Fechar();
            // Removal is wrapped because the window may already be detached when Fechar is reached
            // from Atualizar.
            try { janela?.RemoveFromHierarchy(); } catch { }
            janela = null; selo = null; seloIcone = null; seloTexto = null;
            imgBola = null; nomeBola = null; imgArbitro = null; nomeArbitro = null;
            pilulaArbitro = null; pilulaBola = null; linhaCores = null; FecharCartao();
            foreach (var r in new[] { rtArbitro, rtArbitroCorpo, rtBolaGrande })
                if (r != null) { r.Release(); UnityEngine.Object.Destroy(r); }
            rtBolaGrande = rtArbitroCorpo = null; rtArbitro = null;
            if (rtBola != null) { rtBola.Release(); UnityEngine.Object.Destroy(rtBola); rtBola = null; }
            if (texCalendario != null) { UnityEngine.Object.Destroy(texCalendario); texCalendario = null; }
            if (texRelogio != null) { UnityEngine.Object.Destroy(texRelogio); texRelogio = null; }
            // Each side stops both its fade owner and its Giro turn, because those callbacks write
            // into the Image and into Angulo. The gradient texture is destroyed here and rebuilt
            // by ColunaBoneco.
            foreach (var l in lados)
            {
                Pele.Parar(l); Pele.Parar(l.Giro);
                l.Textura = null; l.Desenho = null; l.Imagem = null; l.Aviso = null; l.Coluna = null; l.Degrade = null;
                l.BotaoCor = l.BolinhaCor = null; l.Paleta = null; l.TextoCor = null;
                if (l.TexDegrade != null) { UnityEngine.Object.Destroy(l.TexDegrade); l.TexDegrade = null; }
            }
            // O fundo e a logo ficam para a proxima abertura; as miniaturas
            // dos kits vao embora.
            foreach (var m in minis.Values) if (m.Rt != null) { m.Rt.Release(); UnityEngine.Object.Destroy(m.Rt); }
            // pendentes and redesenhos refer to minis and closures of the removed tree, so they
            // are emptied along with the thumbnails.
            minis.Clear(); pendentes.Clear(); redesenhos.Clear();
            FMKitSwitcher.Memoria.Liberar("janela fechada");
            Partida.LimparAplicadas();
            Plugin.Escrever("janela fechada");
        }

        /// <summary>
        /// Per-frame driver that does nothing while the window is closed. If the host detached the
        /// window, Fechar runs here so pending choices and resources are still handled. Keys come
        /// first because Esc or Enter may close the window, and nothing else may run after that.
        /// Ball and referee previews are wrapped separately: a failure is logged and nulls that
        /// image, so later frames skip that preview.
        /// </summary>
        internal static void Atualizar()
        {
            if (janela == null) return;
            if (janela.panel == null) { Fechar(); return; }
            if (Teclas()) return;
            PintarSelo();
            ReaplicarPendentes(false);
            Boneco3D.RevalidarAlvos();
            // A new Boneco3D generation replaces the render targets. Once the renderer is ready,
            // both images are pointed at the new Alvos and redrawn with five bonus passes.
            if (geracaoBoneco != Boneco3D.Geracao && Boneco3D.Pronto)
            {
                geracaoBoneco = Boneco3D.Geracao;
                foreach (var l in lados)
                    if (l.Imagem != null)
                    {
                        l.Imagem.image = Boneco3D.Alvos[l.N];
                        l.DesenhoSujo = true; l.Extra = 5;
                    }
            }
            Galeria.Atualizar();
            try { DesenharBola(); } catch (Exception e) { Plugin.Escrever("ERRO na previa da bola: " + e.Message); imgBola = null; }
            try { AtualizarArbitro(); } catch (Exception e) { Plugin.Escrever("ERRO no seletor do arbitro: " + e.Message); imgArbitro = null; }
            // Until the figure renderer is ready, the side loop and the thumbnails are skipped. On
            // failure, any loading notice still present changes to the unavailable text.
            if (!Boneco3D.Pronto)
            {
                if (Boneco3D.Falhou)
                    foreach (var l in lados)
                        if (l.Aviso != null) l.Aviso.text = Textos.PreviaIndisponivel;
                return;
            }
            foreach (var l in lados)
            {
                if (l.Imagem == null) continue;
                // On the first ready frame the loading label is removed and the image is bound to
                // its target, so this runs once per side per opening.
                if (l.Aviso != null) { l.Aviso.RemoveFromHierarchy(); l.Aviso = null; l.Imagem.image = Boneco3D.Alvos[l.N]; }
                if (!l.Tingido) { l.Imagem.tintColor = Boneco3D.TomUI; l.Tingido = true; }
                // Sem textura ainda: pede de novo, ate 4 tentativas.
                if (!l.TexturaSuja && l.Clube >= 0 && l.Textura == null && l.Refeitas < 4)
                {
                    // Example: a club whose preview is not in memory yet is asked for again on
                    // four later frames after the first try, then stays without a texture.
                    // Refeitas resets only in Abrir.
                    l.Refeitas++;
                    l.TexturaSuja = true;
                }
                // The refresh fetches the plain preview for the current tab. When there is a club
                // and a texture, it also fetches the version with the back number from Partida.
                // The colour button is updated because the number slot can differ between tabs.
                // The result is logged with its size, and the figure is marked for redraw and
                // fades in from 25% opacity and 97% scale over 0.35 s.
                if (l.TexturaSuja)
                {
                    l.TexturaSuja = false;
                    l.Textura = l.Clube >= 0 ? FMKitSwitcher.Memoria.Previa(l.Clube, abaGoleiro) : null;
                    l.Desenho = l.Clube >= 0 && l.Textura != null ? Partida.PreviaComNumero(l.N, l.Clube, abaGoleiro, l.Textura) : null;
                    AtualizarBotaoCor(l);
                    Plugin.Escrever($"previa lado {l.N} clube {l.Clube} goleiro={abaGoleiro}: " +
                        (l.Textura != null ? $"{l.Textura.name} {l.Textura.width}x{l.Textura.height}" : "SEM TEXTURA") + $" (tentativa {l.Refeitas})");
                    l.DesenhoSujo = true; l.Extra = 5;
                    var img = l.Imagem;
                    Pele.Animar(l, 0.35f, p => { img.style.opacity = Mathf.Lerp(0.25f, 1f, p); Pele.Escala(img, Mathf.Lerp(0.97f, 1f, p)); });
                }
                if (l.Plano) { l.Plano = false; l.Imagem.image = Boneco3D.Alvos[l.N]; l.Imagem.tintColor = Boneco3D.TomUI; l.DesenhoSujo = true; }
                // The numbered drawing is preferred over the plain texture. Desenhar returning
                // false leaves the flag set, so the draw is tried again next frame. The last
                // argument is 0–1 on the outfield tab and 2–3 on the goalkeeper tab, so each side
                // and tab passes its own value.
                if (l.DesenhoSujo && Boneco3D.Desenhar(l.Desenho != null ? l.Desenho : l.Textura, l.Angulo, Boneco3D.Alvos[l.N], false, l.N + (abaGoleiro ? 2 : 0)))
                {
                    // After each successful draw, Extra counts down first. Starting from 5, the
                    // figure is drawn six times in all before DesenhoSujo clears.
                    if (l.Extra > 0) l.Extra--; else l.DesenhoSujo = false;
                }
            }
            // As miniaturas dos kits sao desenhadas aos poucos, no maximo ~10 ms por quadro.
            if (pendentes.Count > 0)
            {
                // Minis are handled in list order within a 10 ms budget. i moves past only the
                // entries that stay in the list, so RemoveAt never skips the next entry.
                var swm = System.Diagnostics.Stopwatch.StartNew(); int i = 0;
                // Ate 3 quadros por miniatura; so depois disso ela aparece.
                while (i < pendentes.Count && swm.ElapsedMilliseconds < 10)
                {
                    var m = pendentes[i];
                    // Download em andamento: nao mostra nada incompleto.
                    if (!FMKitSwitcher.Memoria.Pronta(m.Kit.Caminho)) { FMKitSwitcher.Memoria.Antecipar(m.Kit.Caminho); i++; continue; }
                    var kit = FMKitSwitcher.Memoria.Carregar(m.Kit.Caminho);
                    // A kit that fails to load is dropped and revealed anyway, so its tiles fade
                    // in instead of staying hidden; counted as drawn, its tiles on later rebuilds
                    // show at once.
                    if (kit == null) { m.Vezes = 3; pendentes.RemoveAt(i); Revelar(m); continue; }
                    if (!Boneco3D.DesenharMini(kit, m.Rt, 0f)) break;      // tenta no proximo quadro
                    // i moves on after every draw, so each mini is drawn at most once per frame
                    // and needs at least three frames. Example: with ten ready kits inside the
                    // budget, all ten are drawn once per frame and revealed together on the third
                    // frame.
                    if (++m.Vezes >= 3) { pendentes.RemoveAt(i); Revelar(m); }
                    else i++;
                }
            }
        }

        // Atalhos do teclado. Devolve true quando a janela fechou.
        private static bool Teclas()
        {
            // Reads the Input System keyboard directly, and does nothing when there is no
            // keyboard. Only one shortcut acts per frame, because the checks form an else-if
            // chain.
            var k = UnityEngine.InputSystem.Keyboard.current;
            if (k == null) return false;

            // A galeria aberta tem as teclas dela.
            if (Galeria.Aberta)
            {
                // Esc always goes to the gallery. Enter is ignored while TeclasLivres reports
                // typing, so typed text does not also trigger a confirm.
                if (k.escapeKey.wasPressedThisFrame) Galeria.Esc();
                else if (!TeclasLivres.Digitando && (k.enterKey.wasPressedThisFrame || k.numpadEnterKey.wasPressedThisFrame))
                    Galeria.Confirmar();
                return false;        // fica aberto
            }

            if (k.escapeKey.wasPressedThisFrame) { Fechar(); return true; }
            // Both Esc and Confirmar close the window, so true is returned and Atualizar stops for
            // this frame.
            if (k.enterKey.wasPressedThisFrame || k.numpadEnterKey.wasPressedThisFrame) { Confirmar(); return true; }

            // The arrow keys step the home kit, A/D step the away kit, and Tab switches tabs.
            // Holding Shift reverses B, J and K, stepping back through balls, referee outfits and
            // referee colours.
            if (k.leftArrowKey.wasPressedThisFrame) TrocarKitInteiro(lados[0], -1);
            else if (k.rightArrowKey.wasPressedThisFrame) TrocarKitInteiro(lados[0], +1);
            else if (k.aKey.wasPressedThisFrame) TrocarKitInteiro(lados[1], -1);
            else if (k.dKey.wasPressedThisFrame) TrocarKitInteiro(lados[1], +1);
            else if (k.tabKey.wasPressedThisFrame) MudarAba(!abaGoleiro);
            else if (k.bKey.wasPressedThisFrame) MudarBola(k.shiftKey.isPressed ? -1 : 1);
            else if (k.jKey.wasPressedThisFrame) MudarArbitro(k.shiftKey.isPressed ? -1 : 1);
            else if (k.kKey.wasPressedThisFrame) MudarCorArbitro(k.shiftKey.isPressed ? -1 : 1);
            return false;
        }

        // Miniatura 3D de um kit: criada uma vez por janela e desenhada aos poucos no Atualizar.
        private static Mini Miniatura3D(Kit kit)
        {
            // Called for every tile on every panel rebuild. Only the first call per kit creates
            // the target and queues it, and later calls return the same Mini, whether drawn or
            // still pending. The target has a 24-bit depth buffer for the 3D draw and no
            // multisampling.
            if (!minis.TryGetValue(kit.Relativo, out var m))
            { m = new Mini { Kit = kit, Rt = new RenderTexture(224, 196, 24, RenderTextureFormat.ARGB32) { antiAliasing = 1, filterMode = FilterMode.Bilinear, name = "FMKitSwitcher miniatura" } }; minis[kit.Relativo] = m; pendentes.Add(m); }
            return m;
        }
        // Fade-in da miniatura que ficou pronta, se ela ainda estiver na tela.
        private static void Revelar(Mini m)
        {
            // Only images still attached to a panel fade in: opacity 0 to 1 and scale 0.92 to 1
            // over 0.3 s. Images from rebuilt panels are dropped, and the list is cleared.
            foreach (var img in m.Imgs)
                if (img.panel != null) Pele.Animar(img, 0.3f, p => { img.style.opacity = p; Pele.Escala(img, Mathf.Lerp(0.92f, 1f, p)); });
            m.Imgs.Clear();
        }

        // ---- janela ----
        private static void Montar(VisualElement raiz, Dados d)
        {
            // Builds the tree top to bottom. A full-screen veil centres a card at 95% of the root,
            // capped at 1600x900, with a faint stadium background behind the header, stage, kit
            // row and footer. Etapa after each piece splits the build time in the log.
            janela = new VisualElement { name = NomeJanela };
            Preencher(janela);
            janela.style.backgroundColor = Pele.Veu;
            janela.style.alignItems = Align.Center; janela.style.justifyContent = Justify.Center;

            var cartao = new VisualElement();
            cartao.style.flexDirection = FlexDirection.Column;
            cartao.style.width = Percentual(95f); cartao.style.height = Percentual(95f);
            cartao.style.maxWidth = 1600; cartao.style.maxHeight = 900;
            cartao.style.backgroundColor = Pele.Janela;
            Pele.Raio(cartao, Pele.RaioJanela); Pele.Borda(cartao, 2f, Pele.Alfa(0.35f));
            cartao.style.overflow = Overflow.Hidden;

            // Normally set by Preaquecer. It is loaded here when the window opens first, with the
            // same flag so unused-asset unloading leaves it for later openings.
            if (texFundo == null)
            {
                texFundo = Estadios.FundoPadrao();
                if (texFundo != null) texFundo.hideFlags = HideFlags.DontUnloadUnusedAsset;
            }
            if (texFundo != null)
            {
                var fundo = new Image { image = texFundo, scaleMode = ScaleMode.ScaleAndCrop };
                Preencher(fundo);
                fundo.pickingMode = PickingMode.Ignore;
                // A slight blue tint at 16% alpha keeps the background faint. Picking is off so it
                // never catches pointer events.
                fundo.tintColor = new Color(0.75f, 0.75f, 1f, 0.16f);
                cartao.Add(fundo);
            }
            Etapa("fundo");
            cartao.Add(Topo(d));
            Etapa("topo");

            // palco: boneco da casa, confronto no meio, boneco de fora
            var palco = Pele.Linha();
            // minHeight 0 lets the stage shrink below its content, so the kit row and the footer
            // keep their fixed heights.
            palco.style.flexGrow = 1; palco.style.minHeight = 0;
            palco.Add(ColunaBoneco(lados[0]));
            palco.Add(Confronto(d));
            palco.Add(ColunaBoneco(lados[1]));
            cartao.Add(palco);
            Etapa("palco");

            var kits = Pele.Linha();
            // flexShrink 0 fixes the kit row at 300 px, and the stage takes the height that is
            // left.
            kits.style.height = 300; kits.style.flexShrink = 0;
            kits.style.backgroundColor = new Color(Pele.Ferramenta.r, Pele.Ferramenta.g, Pele.Ferramenta.b, 0.72f);
            Pele.Borda(kits, Pele.Alfa(0.12f), 1f, 0f, 0f, 0f);
            kits.Add(PainelTime(lados[0]));
            kits.Add(Pele.Divisor(true));
            kits.Add(PainelTime(lados[1]));
            cartao.Add(kits);
            Etapa("kits");

            cartao.Add(Rodape());
            Etapa("rodape");
            janela.Add(cartao);
            raiz.Add(janela);

            // Both panels are empty until their closures run. Running them here fills the panels
            // and sets the tab control, the same calls made after every later change.
            foreach (var f in redesenhos) f();
            Etapa("redesenhos");
            janela.style.opacity = 0f;
            Pele.Animar(donoAbrir, 0.28f, p =>
            {
                // Opacity reaches 1 at p = 0.625 (1/1.6), while the scale and the 14 px upward
                // slide go on until p = 1, so the card settles after it is fully visible.
                janela.style.opacity = Mathf.Clamp01(p * 1.6f);
                Pele.Escala(cartao, Mathf.Lerp(0.965f, 1f, p));
                Pele.Deslocar(cartao, 0, Mathf.Lerp(14f, 0f, p));
            });
        }

        // ---- topo ----
        // ---- selo de versao: pinta o estado do atualizador ----
        private static VisualElement selo;
        /// <summary>
        /// The version badge's elements, rebuilt on each opening and nulled by Fechar. seloPintado
        /// is the updater state last painted, with null meaning nothing has been painted yet.
        /// </summary>
        private static Image seloIcone;
        private static Label seloTexto;
        private static Atualizador.Situacao? seloPintado;

        /// <summary>
        /// Resetting seloPintado lets the PintarSelo call below style the new elements for the
        /// current state without the pulse. The tooltip is a function, so its text follows
        /// Atualizador.Estado each time it shows. Clicking does something only in the Falhou state,
        /// where it opens the mod page.
        /// </summary>
        private static VisualElement SeloVersao()
        {
            selo = Pele.Linha();
            selo.style.height = 22; selo.style.paddingLeft = 7; selo.style.paddingRight = 9;
            selo.style.alignItems = Align.Center; selo.style.flexShrink = 0;
            Pele.Raio(selo, 11f); Pele.Borda(selo, 1f, Pele.Alfa(0.16f));

            seloIcone = Pele.Icone(Icones.Tique, 11f);
            seloIcone.style.marginRight = 5;
            selo.Add(seloIcone);

            seloTexto = Pele.Texto("v" + Plugin.Versao, 10, true, Pele.Texto2);
            seloTexto.style.letterSpacing = 0.5f;
            selo.Add(seloTexto);

            seloPintado = null;
            Pele.Dica(selo, () => Atualizador.Estado switch
            {
                Atualizador.Situacao.EmDia => Textos.VersaoEmDia,
                Atualizador.Situacao.Verificando => Textos.VersaoVerificando,
                Atualizador.Situacao.SemConexao => Textos.VersaoSemConexao,
                Atualizador.Situacao.Baixando => string.Format(Textos.BaixandoVersao, Atualizador.Nova),
                Atualizador.Situacao.Instalada => string.Format(Textos.AtualizacaoPronta, Atualizador.Nova),
                _ => string.Format(Textos.Desatualizada, Atualizador.Nova),
            });
            Pele.Clicavel(selo, () =>
            {
                if (Atualizador.Estado == Atualizador.Situacao.Falhou) Pele.AbrirLink("https://modportal.example");
            });
            PintarSelo();
            return selo;
        }

        // Desenha o estado da verificacao. So mexe no visual quando o estado muda; o giro do
        // "baixando" e o pisca do "falhou"/"instalada" rodam a cada quadro.
        private static void PintarSelo()
        {
            // Called every frame from Atualizar and once during the build. Restyling happens only
            // when Atualizador.Estado changes: the icon's rotation is reset and it is shown, then
            // each case may hide it again. Instalada and Falhou share the red style, with text
            // going from the current version to the new one.
            if (selo == null) return;
            var st = Atualizador.Estado;
            var mudou = seloPintado != st;
            if (mudou)
            {
                // pulso is false on the first paint after a build, so only later changes bounce.
                // The bounce scale is 1 + 0.18·(1−p)·sin(2.5πp): it is about 1.144 at p = 0.2 and
                // exactly 1 at p = 1.
                bool pulso = seloPintado != null;
                seloPintado = st;
                Pele.Girar(seloIcone, 0f);
                seloIcone.style.display = DisplayStyle.Flex;

                switch (st)
                {
                    case Atualizador.Situacao.EmDia:
                        Cores(Pele.Verde, 0.14f, 0.40f, Pele.Texto1);
                        seloIcone.image = Icones.Tique;
                        seloTexto.text = "v" + Plugin.Versao;
                        break;
                    case Atualizador.Situacao.Baixando:
                        Cores(Pele.Ambar, 0.14f, 0.45f, Pele.Texto1);
                        seloIcone.image = Icones.Anel;
                        seloTexto.text = Textos.Atualizando.ToUpperInvariant();
                        break;
                    case Atualizador.Situacao.Instalada:
                    case Atualizador.Situacao.Falhou:
                        Cores(Pele.Vermelho, 0.22f, 0.85f, Pele.Texto1);
                        seloIcone.image = Icones.Direita;
                        seloIcone.style.display = DisplayStyle.None;
                        seloTexto.text = $"v{Plugin.Versao}  →  v{Atualizador.Nova}";
                        break;
                    default:                                    // verificando / sem conexao / desatualizada
                        Cores(Pele.Ar, 0.10f, 0.16f, Pele.Texto2);
                        seloIcone.style.display = DisplayStyle.None;
                        seloTexto.text = "v" + Plugin.Versao;
                        break;
                }

                // Pulso quando o estado muda depois da primeira pintura.
                if (pulso)
                    Pele.Animar(selo, 0.35f, p => Pele.Escala(selo, 1f + 0.18f * (1f - p) * Mathf.Sin(p * Mathf.PI * 2.5f)));
            }

            // These effects use unscaled time, so a paused or slowed game does not stop them.
            // Baixando spins the icon one full turn per second. Falhou and Instalada blink, with k
            // going 0 to 1 and back about 0.9 times a second, moving the background alpha between
            // 0.20 and 0.42 and the border alpha between 0.65 and 1.
            float t = Time.unscaledTime;
            if (st == Atualizador.Situacao.Baixando)
                Pele.Girar(seloIcone, -t * 360f % 360f);
            else if (st is Atualizador.Situacao.Falhou or Atualizador.Situacao.Instalada)
            {
                float k = 0.5f + 0.5f * Mathf.Sin(t * Mathf.PI * 1.8f);
                selo.style.backgroundColor = new Color(Pele.Vermelho.r, Pele.Vermelho.g, Pele.Vermelho.b, Mathf.Lerp(0.20f, 0.42f, k));
                Pele.CorBorda(selo, new Color(Pele.Vermelho.r, Pele.Vermelho.g, Pele.Vermelho.b, Mathf.Lerp(0.65f, 1f, k)));
            }
        }

        /// <summary>
        /// One hue is applied at two alphas, to the background and the border, and at full opacity
        /// to the icon tint. For example, EmDia uses green at 0.14 and 0.40.
        /// </summary>
        private static void Cores(Color c, float fundo, float borda, Color texto)
        {
            selo.style.backgroundColor = new Color(c.r, c.g, c.b, fundo);
            Pele.CorBorda(selo, new Color(c.r, c.g, c.b, borda));
            seloIcone.tintColor = new Color(c.r, c.g, c.b);
            seloTexto.style.color = texto;
        }

        /// <summary>
        /// Header of fixed height AlturaTopo: brand on the left, competition in the middle, close
        /// button on the right. All three groups use flexGrow 1 with basis 0, so they share the
        /// width equally and the centre stays centred whatever the brand's width.
        /// </summary>
        private static VisualElement Topo(Dados d)
        {
            var topo = Pele.Linha();
            topo.style.height = AlturaTopo;
            topo.style.flexShrink = 0;
            topo.style.alignItems = Align.Center;
            topo.style.paddingLeft = topo.style.paddingRight = 20;
            Pele.Borda(topo, Pele.Alfa(0.12f), 0f, 1f, 0f, 0f);

            var marca = Pele.Linha();
            marca.style.flexGrow = 1; marca.style.flexBasis = 0; marca.style.alignItems = Align.Center;
            var logo = Estadios.Embutida("logo_ks.png");
            if (logo != null)
            {
                var img = new Image { image = logo, scaleMode = ScaleMode.ScaleToFit };
                img.style.width = img.style.height = 44; img.style.marginRight = 12;
                img.tintColor = Pele.Texto1;
                img.pickingMode = PickingMode.Ignore;
                marca.Add(img);
            }
            var titulo = new VisualElement();
            var tituloLinha = Pele.Linha();
            tituloLinha.style.alignItems = Align.Center;
            var nomeApp = Pele.Texto("KIT SWITCHER", 18, true);
            nomeApp.style.letterSpacing = 1.4f;
            tituloLinha.Add(nomeApp);
            // This local shadows the static selo, but SeloVersao has already stored the same
            // element there for PintarSelo.
            var selo = SeloVersao();          // versao + verificador de atualizacao
            selo.style.marginLeft = 10;
            tituloLinha.Add(selo);
            titulo.Add(tituloLinha);
            var subtitulo = Pele.Link("Mod Portal", 11, "https://modportal.example");
            subtitulo.style.marginTop = 1;
            subtitulo.style.alignSelf = Align.FlexStart;
            titulo.Add(subtitulo);
            marca.Add(titulo);
            topo.Add(marca);

            var centro = Pele.Linha();
            centro.style.alignItems = Align.Center;
            centro.style.justifyContent = Justify.Center;
            centro.style.flexGrow = 1; centro.style.flexBasis = 0;
            if (d.Logo != null)
            {
                var logoC = d.Logo.Criar(44f);
                logoC.style.marginRight = 14;
                centro.Add(logoC);
            }
            var textos = new VisualElement();
            if (!string.IsNullOrEmpty(d.Competicao))
                textos.Add(Pele.Texto(d.Competicao.ToUpperInvariant(), 17, true, Pele.Texto1));
            if (!string.IsNullOrEmpty(d.Rodada))
            {
                var rodada = Pele.Texto(d.Rodada, 12, false, Pele.Texto2);
                rodada.style.marginTop = 2;
                textos.Add(rodada);
            }
            centro.Add(textos);
            topo.Add(centro);

            var direita = Pele.Linha();
            direita.style.flexGrow = 1; direita.style.flexBasis = 0;
            direita.style.justifyContent = Justify.FlexEnd;       // o Fechar sempre no canto
            direita.style.alignItems = Align.Center;
            // The close button calls Fechar directly, the same path as Esc, so queued picks are
            // still applied.
            var botaoFechar = Pele.BotaoIcone(Icones.Cruz, 36, 16f, Fechar);
            Pele.Dica(botaoFechar, () => Textos.Fechar + "  (Esc)");
            direita.Add(botaoFechar);
            topo.Add(direita);

            return topo;
        }

        // ---- seletor da bola ----
        // Previa 3D girando da bola da partida. Clicar na pilula abre a galeria com todas as bolas.
        private static RenderTexture rtBola;
        /// <summary>
        /// rtBola is the 96x96 spinning preview, created by the first SeletorBola and destroyed by
        /// Fechar. bolaIcone records whether imgBola currently shows the static icon instead, and
        /// proxBola is the unscaled time before which the preview is not redrawn.
        /// </summary>
        private static Image imgBola;
        private static bool bolaIcone;
        private static Label nomeBola;
        private static float proxBola;

        /// <summary>
        /// The preview starts invisible, and DesenharBola shows it once a draw succeeds. Hovering
        /// opens the floating card with a 256x256 target, created on first hover and kept until
        /// Fechar, and its tip changes when Bolas.Lista is empty. Leaving closes the card only if
        /// this pill owns it, so moving straight onto the referee pill does not close that pill's
        /// new card.
        /// </summary>
        private static VisualElement SeletorBola()
        {
            var pilula = Pilula();
            var esq = Seta(Icones.Esquerda, () => MudarBola(-1));
            pilula.Add(esq);

            if (rtBola == null)
                rtBola = new RenderTexture(96, 96, 24, RenderTextureFormat.ARGB32) { antiAliasing = 2, name = "FMKitSwitcher bola", hideFlags = HideFlags.DontUnloadUnusedAsset };
            imgBola = new Image { image = rtBola, scaleMode = ScaleMode.ScaleToFit };
            bolaIcone = false;
            imgBola.style.width = imgBola.style.height = 44;
            imgBola.style.marginLeft = 2; imgBola.style.marginRight = 6;
            imgBola.style.opacity = 0;
            imgBola.pickingMode = PickingMode.Ignore;       // o hover e o clique ficam com a pilula
            pilula.Add(imgBola);

            var textos = new VisualElement { style = { flexGrow = 1, minWidth = 0 }, pickingMode = PickingMode.Ignore };
            var sup = Pele.Texto(Textos.Bola.ToUpperInvariant(), 10, true, Pele.Texto3);
            sup.style.letterSpacing = 0.6f;
            textos.Add(sup);
            // The pill shows at most 16 characters, while the card shows the full name.
            nomeBola = Pele.Texto(Curto(Bolas.NomeAtual, 16), 13, true);
            nomeBola.style.marginTop = 1;
            textos.Add(nomeBola);
            pilula.Add(textos);

            var dir = Seta(Icones.Direita, () => MudarBola(+1));
            pilula.Add(dir);
            pilulaBola = pilula;

            AbrirGaleriaAoClicar(pilula, Galeria.Aba.Bolas, esq, dir);

            Pele.Hover(pilula, dentro =>
            {
                if (!dentro) { if (donoCartao == pilula) FecharCartao(); return; }
                if (rtBolaGrande == null)
                    rtBolaGrande = new RenderTexture(256, 256, 24, RenderTextureFormat.ARGB32) { antiAliasing = 4, name = "FMKitSwitcher bola grande", hideFlags = HideFlags.DontUnloadUnusedAsset };
                var c = AbrirCartao(pilula, Textos.Bola, rtBolaGrande, 150f, 150f,
                    Bolas.Lista.Count == 0 ? Textos.BolaSemPasta : Textos.BolaDica + "  (B)  ·  " + Textos.VerTodas);
                if (c != null) c.Nome.text = Bolas.NomeAtual;
            });
            versaoBola = -1; // a pilula precisa ser pintada na primeira passada do Atualizar
            return pilula;
        }

        // Clicar na pilula (fora das setas) abre a galeria na aba pedida; as setas trocam direto.
        private static void AbrirGaleriaAoClicar(VisualElement pilula, Galeria.Aba aba, VisualElement setaEsq, VisualElement setaDir)
        {
            // Only the primary button counts. A press on an arrow also reaches the pill as it
            // bubbles up, so its position is tested against both arrows' bounds and ignored there,
            // and the arrow's own click does the stepping. The card and tooltip close before the
            // gallery opens, and any failure is logged.
            pilula.RegisterCallback<PointerDownEvent>(e =>
            {
                if (e.button != 0) return;
                var p = new Vector2(e.position.x, e.position.y);
                if (setaEsq.worldBound.Contains(p) || setaDir.worldBound.Contains(p)) return;
                FecharCartao(); Pele.EsconderDica();
                try { Galeria.Abrir(janela, aba); }
                catch (Exception ex) { Plugin.Escrever($"ERRO ao abrir a galeria: {ex}"); }
            }, TrickleDown.NoTrickleDown);
        }

        // Pilula neutra dos seletores da bola e do arbitro.
        private static VisualElement Pilula()
        {
            // Fixed at 224 px wide and AlturaTopo − 12 = 60 px tall, so the ball and referee pills
            // match.
            var p = Pele.Linha();
            p.style.height = AlturaTopo - 12f;
            p.style.width = 224;
            p.style.alignItems = Align.Center;
            p.style.paddingLeft = p.style.paddingRight = 4;
            p.style.flexShrink = 0;
            p.style.backgroundColor = Pele.Alfa(0.06f);
            Pele.Raio(p, 8f); Pele.Borda(p, 1f, Pele.Alfa(0.16f));
            return p;
        }

        // ---- seletor do arbitro ----
        // Mesma pilula da bola, com a miniatura 3D do uniforme do arbitro.
        // Clicar abre a galeria com todos os trajes; J/K trocam o traje e a cor.
        private static VisualElement SeletorArbitro()
        {
            // The referee pill sits in a column with the colour row below it. The 72x96 target is
            // drawn into a 36x48 image, twice its size. Hovering uses a separate 300x410 target
            // for the whole body.
            var wrap = new VisualElement { style = { alignItems = Align.Center } };

            var pilula = Pilula();
            pilulaArbitro = pilula;
            wrap.Add(pilula);
            var esq = Seta(Icones.Esquerda, () => MudarArbitro(-1));
            pilula.Add(esq);

            if (rtArbitro == null)
                rtArbitro = new RenderTexture(72, 96, 24, RenderTextureFormat.ARGB32) { antiAliasing = 2, name = "FMKitSwitcher arbitro", hideFlags = HideFlags.DontUnloadUnusedAsset };
            imgArbitro = new Image { image = rtArbitro, scaleMode = ScaleMode.ScaleToFit };
            imgArbitro.style.width = 36; imgArbitro.style.height = 48;
            imgArbitro.style.marginLeft = 2; imgArbitro.style.marginRight = 6;
            imgArbitro.style.opacity = 0;
            imgArbitro.pickingMode = PickingMode.Ignore;
            pilula.Add(imgArbitro);

            var textos = new VisualElement { style = { flexGrow = 1, minWidth = 0 }, pickingMode = PickingMode.Ignore };
            var sup = Pele.Texto(Textos.Arbitro.ToUpperInvariant(), 10, true, Pele.Texto3);
            sup.style.letterSpacing = 0.6f;
            textos.Add(sup);
            nomeArbitro = Pele.Texto("", 13, true);
            nomeArbitro.style.marginTop = 1;
            textos.Add(nomeArbitro);
            pilula.Add(textos);

            var dir = Seta(Icones.Direita, () => MudarArbitro(+1));
            pilula.Add(dir);

            AbrirGaleriaAoClicar(pilula, Galeria.Aba.Arbitros, esq, dir);

            // Com o mouse por cima, o cartao mostra o corpo inteiro do arbitro.
            Pele.Hover(pilula, dentro =>
            {
                if (!dentro) { if (donoCartao == pilula) FecharCartao(); return; }
                if (rtArbitroCorpo == null)
                    rtArbitroCorpo = new RenderTexture(300, 410, 24, RenderTextureFormat.ARGB32) { antiAliasing = 2, name = "FMKitSwitcher arbitro corpo", hideFlags = HideFlags.DontUnloadUnusedAsset };
                AbrirCartao(pilula, Textos.Arbitro, rtArbitroCorpo, 150f, 205f,
                    Arbitros.TemPacotes ? Textos.ArbitroDica + "  (J / K)  ·  " + Textos.VerTodas : Textos.ArbitroSemPasta);
                versaoArbitro = -1; proxArbitro = 0; // repinta no proprio quadro
            });

            linhaCores = Pele.Linha();
            linhaCores.style.marginTop = 6;
            linhaCores.style.height = 20;
            linhaCores.style.alignItems = Align.Center;
            linhaCores.style.justifyContent = Justify.Center;
            wrap.Add(linhaCores);
            versaoArbitro = -1; // a pilula precisa ser pintada na primeira passada do Atualizar
            return wrap;
        }

        /// <summary>
        /// Rebuilt from scratch whenever the referee version changes. With the game's own outfit
        /// there is nothing to pick, so the row stays empty. The Auto chip passes an empty name and
        /// counts as selected when CorEscolhida is empty. The other chips compare names ignoring
        /// case, and each closure captures its own copy n of the name.
        /// </summary>
        private static void MontarCores()
        {
            if (linhaCores == null) return;
            linhaCores.Clear();
            if (Arbitros.UniformeDoJogo) return;   // uniforme do proprio jogo: sem escolha de cor
            var atual = Arbitros.CorEscolhida;

            // "Automatico": nenhuma cor escolhida.
            var auto = new VisualElement();
            auto.style.height = 18; auto.style.paddingLeft = auto.style.paddingRight = 7;
            auto.style.justifyContent = Justify.Center;
            Pele.Raio(auto, 9f);
            bool aSel = atual == "";
            auto.style.backgroundColor = aSel ? Pele.Alfa(0.22f) : Pele.Alfa(0.06f);
            Pele.Borda(auto, aSel ? 1.5f : 1f, aSel ? Pele.Texto1 : Pele.Alfa(0.18f));
            auto.Add(Pele.Texto(Textos.ArbitroAuto, 10, true, aSel ? Pele.Texto1 : Pele.Texto2));
            Pele.Clicavel(auto, () => EscolherCorArbitro(""));
            Pele.Dica(auto, () => Textos.ArbitroAutoDica);
            linhaCores.Add(auto);

            foreach (var (nome, cor) in Arbitros.Cores())
            {
                var bola = new VisualElement();
                bola.style.width = bola.style.height = 18;
                bola.style.marginLeft = 6;
                Pele.Raio(bola, 9f);
                bola.style.backgroundColor = cor;
                bool sel = nome.Equals(atual, StringComparison.OrdinalIgnoreCase);
                Pele.Borda(bola, sel ? 2f : 1f, sel ? Pele.Texto1 : Pele.Alfa(0.3f));
                string n = nome;
                Pele.Clicavel(bola, () => EscolherCorArbitro(n));
                Pele.Dica(bola, () => Textos.NomeCor(n) + "  (K)");
                linhaCores.Add(bola);
            }
        }

        /// <summary>
        /// The three referee actions share one shape: call Arbitros, log any exception so it does
        /// not escape the click or key handler, then call Pulsar, which runs even when the change
        /// failed.
        /// </summary>
        private static void EscolherCorArbitro(string cor)
        {
            try { Arbitros.EscolherCor(cor); }
            catch (Exception e) { Plugin.Escrever($"ERRO ao trocar a cor do arbitro: {e}"); }
            Pulsar();
        }
        private static void MudarArbitro(int passo)
        {
            try { Arbitros.Passo(passo); }
            catch (Exception e) { Plugin.Escrever($"ERRO ao trocar o arbitro: {e}"); }
            Pulsar();
        }
        private static void MudarCorArbitro(int passo)
        {
            try { Arbitros.PassoCor(passo); }
            catch (Exception e) { Plugin.Escrever($"ERRO ao trocar a cor do arbitro: {e}"); }
            Pulsar();
        }
        // Pulo curto nas miniaturas do arbitro (pilula e cartao) e repintura no proximo quadro.
        private static void Pulsar()
        {
            // Clearing proxArbitro lets the next AtualizarArbitro redraw at once despite its 0.25
            // s throttle. The pill image bounces from scale 0.8, and the card image bounces from
            // 0.9 only when the card belongs to the referee pill.
            proxArbitro = 0f;
            if (imgArbitro != null) { var im = imgArbitro; Pele.Animar(im, 0.25f, p => Pele.Escala(im, Mathf.Lerp(0.8f, 1f, p))); }
            if (cartao != null && donoCartao == pilulaArbitro)
            { var im = cartao.Img; Pele.Animar(im, 0.3f, p => Pele.Escala(im, Mathf.Lerp(0.9f, 1f, p))); }
        }

        /// <summary>
        /// A version change refreshes the short name, rebuilds the colour row and clears the
        /// throttle; otherwise the previews redraw at most every 0.25 s. The pill image is hidden
        /// whenever the texture or the draw is missing. The card passes 4 as Desenhar's last
        /// argument, apart from the 0–3 used by the team figures.
        /// </summary>
        private static void AtualizarArbitro()
        {
            if (imgArbitro == null) return;
            bool grande = cartao != null && donoCartao == pilulaArbitro;
            if (versaoArbitro != Arbitros.Versao)
            {
                versaoArbitro = Arbitros.Versao;
                if (nomeArbitro != null) nomeArbitro.text = Curto(Arbitros.NomeAtual, 18);
                MontarCores();
                proxArbitro = 0f;
            }
            if (grande) cartao.Nome.text = Arbitros.NomeAtual;
            if (Time.unscaledTime < proxArbitro) return;
            proxArbitro = Time.unscaledTime + 0.25f;
            var tx = Arbitros.TexturaPrevia();
            bool ok = tx != null && Boneco3D.DesenharMini(tx, rtArbitro, 0f);
            imgArbitro.style.opacity = ok ? 1f : 0f;
            // O cartao mostra o corpo inteiro.
            if (grande && tx != null && Boneco3D.Desenhar(tx, 0f, rtArbitroCorpo, true, 4))
                cartao.Img.style.opacity = 1f;
        }

        // Troca a bola e da um pulo na miniatura.
        private static void MudarBola(int passo)
        {
            try { Bolas.Passo(passo); }
            catch (Exception e) { Plugin.Escrever($"ERRO ao trocar a bola: {e}"); }
            if (imgBola != null) { var im = imgBola; Pele.Animar(im, 0.25f, p => Pele.Escala(im, Mathf.Lerp(0.8f, 1f, p))); }
        }

        /// <summary>
        /// The name updates when the version changes, and drawing is capped at 30 times per second.
        /// The angle is computed from time, 30 degrees per unscaled second or one turn every 12 s,
        /// so the pill and the card stay in step. When a draw fails and Bolas.SoIcone holds, the
        /// pill switches to the grey ball icon and logs the switch once. It switches back as soon
        /// as a draw succeeds, and any other failure hides the image.
        /// </summary>
        private static void DesenharBola()
        {
            if (imgBola == null) return;
            if (versaoBola != Bolas.Versao && nomeBola != null)
            {
                versaoBola = Bolas.Versao;
                nomeBola.text = Curto(Bolas.NomeAtual, 16);
            }
            if (Time.unscaledTime < proxBola) return;
            proxBola = Time.unscaledTime + 1f / 30f;
            var (mesh, tex) = Bolas.Previa();
            // Giro continuo, para a bola nao ficar chapada.
            bool ok = mesh != null && tex != null && Boneco3D.DesenharBola(mesh, tex, Time.unscaledTime * 30f % 360f, rtBola);
            bool soIcone = !ok && Bolas.SoIcone;
            if (soIcone != bolaIcone)
            {
                bolaIcone = soIcone;
                imgBola.image = soIcone ? Icones.Bola : rtBola;
                imgBola.tintColor = soIcone ? Pele.Texto2 : Color.white;
                if (soIcone) Plugin.Escrever("bola: sem malha de bola do jogo na memoria, a pilula mostra o icone");
            }
            imgBola.style.opacity = ok || soIcone ? 1f : 0f;
            // Com o cartao aberto, a bola grande gira junto.
            if (cartao != null && donoCartao == pilulaBola)
            {
                cartao.Nome.text = Bolas.NomeAtual;
                if (mesh != null && tex != null && Boneco3D.DesenharBola(mesh, tex, Time.unscaledTime * 30f % 360f, rtBolaGrande))
                    cartao.Img.style.opacity = 1f;
            }
        }

        /// <summary>
        /// donoCartao is the pill that owns the open card, and the selectors compare it with
        /// pilulaBola or pilulaArbitro before feeding the card. proxArbitro throttles referee
        /// redraws. reaplicarEm is the unscaled time after which queued reapplications run.
        /// </summary>
        private static Cartao cartao;
        private static VisualElement donoCartao;
        private static Image imgArbitro;
        private static Label nomeArbitro;
        private static RenderTexture rtArbitro, rtArbitroCorpo, rtBolaGrande;
        private static VisualElement pilulaArbitro, pilulaBola, linhaCores;
        private static float proxArbitro;
        private static float reaplicarEm;

        // ---- cartao flutuante que aparece com o mouse sobre a pilula ----
        private class Cartao { public VisualElement Raiz; public Image Img; public Label Nome; }

        /// <summary>
        /// Any open card is closed first, so only one exists at a time. The card goes on the
        /// panel's visual tree root rather than inside the window, is placed absolutely and ignores
        /// picking, so it never takes hover from the pill below. It returns null and opens nothing
        /// while the pill is not in a panel.
        /// </summary>
        private static Cartao AbrirCartao(VisualElement pilula, string titulo, RenderTexture rt, float imgL, float imgA, string dica)
        {
            FecharCartao();
            var raizPainel = pilula?.panel?.visualTree; // o cartao fica na raiz do painel, por cima de tudo
            if (raizPainel == null) return null;

            var caixa = new VisualElement { name = "fmkitswitcher-cartao" };
            caixa.pickingMode = PickingMode.Ignore;
            caixa.style.position = Position.Absolute;
            caixa.style.width = 210;
            caixa.style.alignItems = Align.Center;
            caixa.style.paddingTop = 10; caixa.style.paddingBottom = 12;
            caixa.style.paddingLeft = caixa.style.paddingRight = 12;
            caixa.style.backgroundColor = Pele.Flutuante;
            Pele.Raio(caixa, Pele.RaioCartao); Pele.Borda(caixa, 1f, Pele.Alfa(0.20f));

            var label = Pele.Texto(titulo.ToUpperInvariant(), 10, true, Pele.Texto3);
            label.style.letterSpacing = 0.6f;
            caixa.Add(label);

            var img = new Image { image = rt, scaleMode = ScaleMode.ScaleToFit };
            img.style.width = imgL; img.style.height = imgA;
            img.style.marginTop = 6;
            img.style.opacity = 0;
            img.pickingMode = PickingMode.Ignore;
            caixa.Add(img);

            // Nome inteiro abaixo da miniatura
            var nome = Pele.Texto("", 15, true);
            nome.style.marginTop = 6;
            nome.style.unityTextAlign = TextAnchor.MiddleCenter;
            nome.style.whiteSpace = WhiteSpace.Normal;
            caixa.Add(nome);

            var dicaLabel = Pele.Texto(dica, 11, false, Pele.Texto3);
            dicaLabel.style.whiteSpace = WhiteSpace.Normal;
            dicaLabel.style.unityTextAlign = TextAnchor.MiddleCenter;
            dicaLabel.style.marginTop = 8;
            caixa.Add(dicaLabel);

            // The card is 210 px wide, so left = pill centre − 105 centres it. bottom is measured
            // from the panel's lower edge, so panel height − pill top + 10 puts the card's lower
            // edge 10 px above the pill. Example: panel 1080 and pill top 700 give bottom 390.
            var r = pilula.worldBound;
            caixa.style.left = r.center.x - 105f;
            caixa.style.bottom = (raizPainel.worldBound.height - r.yMin) + 10f;
            caixa.style.opacity = 0;
            raizPainel.Add(caixa);
            donoCartao = pilula;
            cartao = new Cartao { Raiz = caixa, Img = img, Nome = nome };
            Pele.Animar(caixa, 0.18f, p =>
            {
                caixa.style.opacity = p;
                Pele.Deslocar(caixa, 0, 6f * (1f - p));
                Pele.Escala(caixa, Mathf.Lerp(0.96f, 1f, p));
            });
            return cartao;
        }

        private static void FecharCartao()
        {
            // The entrance animation is stopped before removal so its callback does not write into
            // a detached element. Removal is wrapped because the panel may already be gone.
            // Clearing donoCartao stops the selectors from feeding the card.
            if (cartao != null) { Pele.Parar(cartao.Raiz); try { cartao.Raiz.RemoveFromHierarchy(); } catch { } }
            cartao = null; donoCartao = null;
        }

        /// <summary>
        /// Fixed 460 px middle column. The tab control reads abaGoleiro through its getter and
        /// registers its redraw in redesenhos, so MudarAba refreshes it even when Tab makes the
        /// change. Venue lines are added only for non-empty values, and the box only when at least
        /// one line was added.
        /// </summary>
        private static VisualElement Confronto(Dados d)
        {
            var coluna = new VisualElement();
            coluna.style.width = 460; coluna.style.flexShrink = 0;
            coluna.style.alignItems = Align.Center; coluna.style.justifyContent = Justify.Center;

            // A troca de aba fica no meio do confronto.
            var abas = Pele.Segmentado(
                new[] { Textos.SegCampo, Textos.SegGoleiros },
                () => abaGoleiro ? 1 : 0,
                i => MudarAba(i == 1), out var redesenhoAba);
            abas.style.marginBottom = 26;
            Pele.Dica(abas, () => "Tab");
            redesenhos.Add(redesenhoAba);
            coluna.Add(abas);

            var linha = Pele.Linha();
            linha.style.alignItems = Align.FlexStart;
            linha.Add(TimeNoPalco(d.Casa, d.NomeCasa));
            var vs = Pele.Texto("VS", 40, true, Pele.Alfa(0.3f));
            vs.style.marginTop = 18;
            vs.style.marginLeft = vs.style.marginRight = 6;
            linha.Add(vs);
            linha.Add(TimeNoPalco(d.Fora, d.NomeFora));
            coluna.Add(linha);

            var local = new VisualElement();
            local.style.alignItems = Align.Center;
            local.style.marginTop = 18;
            local.style.paddingLeft = local.style.paddingRight = 16;
            local.style.paddingTop = local.style.paddingBottom = 10;
            local.style.backgroundColor = new Color(Pele.Ferramenta.r, Pele.Ferramenta.g, Pele.Ferramenta.b, 0.55f);
            Pele.Raio(local, 12f);
            Pele.Borda(local, 1f, Pele.Alfa(0.10f));

            int infos = 0;
            infos += LinhaInfo(local, d.IcoEstadio?.Criar(16f), d.Estadio, destaque: true);
            // The calendar and clock icons are drawn in code, cached, and built only when their
            // text is present.
            infos += LinhaInfo(local, string.IsNullOrEmpty(d.Data) ? null : IconeTex(TexCalendario()), d.Data);
            infos += LinhaInfo(local, string.IsNullOrEmpty(d.Hora) ? null : IconeTex(TexRelogio()), d.Hora);
            infos += LinhaInfo(local, d.IcoClima?.Criar(16f), d.Clima);

            if (infos > 0) coluna.Add(local);

            var dica = Pele.Linha();
            dica.style.alignItems = Align.Center;
            dica.style.marginTop = 16;
            var cursor = Pele.Icone(Icones.Girar, 18f, Pele.Texto3);
            cursor.style.marginRight = 6;
            dica.Add(cursor);
            dica.Add(Pele.Texto(Textos.Girar, 12, false, Pele.Texto3));
            coluna.Add(dica);

            // bola e arbitro lado a lado, alinhados pelo topo
            var abaixo = Pele.Linha();
            abaixo.style.marginTop = 14;
            abaixo.style.justifyContent = Justify.Center;
            abaixo.style.alignItems = Align.FlexStart;

            abaixo.Add(SeletorBola());
            var arb = SeletorArbitro();
            arb.style.marginLeft = 12;
            abaixo.Add(arb);
            coluna.Add(abaixo);

            return coluna;
        }

        // Escudo e nome do time no palco
        private static VisualElement TimeNoPalco(long clube, string nome)
        {
            var coluna = new VisualElement { style = { width = 196, flexShrink = 0, alignItems = Align.Center } };
            coluna.Add(Escudo(clube));

            var n = (nome ?? "").ToUpperInvariant();
            // The name size shrinks with length to fit the 196 px column: 225 / (length × 0.68),
            // clamped to 13–22. Nine letters give 36.8, so 22; twenty letters give 16.5, so 16;
            // thirty letters give 11.0, so 13. An empty or null name counts as length 1.
            var titulo = Pele.Texto(n, (int)Mathf.Clamp(225f / (Mathf.Max(n.Length, 1) * 0.68f), 13f, 22f), true);
            titulo.style.marginTop = 10;
            titulo.style.flexShrink = 0;
            titulo.style.unityTextAlign = TextAnchor.MiddleCenter;
            coluna.Add(titulo);
            return coluna;
        }

        /// <summary>
        /// Returns 1 when it adds a line and 0 for empty text, which lets the caller count lines.
        /// The first line has no top margin, and later lines get 5 px.
        /// </summary>
        private static int LinhaInfo(VisualElement pai, Image icone, string texto, bool destaque = false)
        {
            if (string.IsNullOrEmpty(texto)) return 0;
            var linha = Pele.Linha();
            linha.style.alignItems = Align.Center;
            linha.style.marginTop = pai.childCount > 0 ? 5 : 0;
            if (icone != null)
            {
                icone.style.width = 16; icone.style.height = 16;
                icone.style.marginRight = 8;
                icone.tintColor = Pele.Texto2;
                icone.pickingMode = PickingMode.Ignore;
                linha.Add(icone);
            }
            linha.Add(Pele.Texto(texto, 13, destaque, destaque ? Pele.Texto1 : Pele.Texto2));
            pai.Add(linha);
            return 1;
        }

        private static Image IconeTex(Texture2D t) => new Image { image = t, scaleMode = ScaleMode.ScaleToFit };

        // Desenha um icone vetorial numa textura pequena, com 3x3 amostras por pixel
        // para a borda sair suave.
        private static Texture2D Rasterizar(Func<float, float, bool> dentro, string nome)
        {
            // Each of the 64x64 pixels tests 3x3 sample points at sub-pixel centres, u = (x + (sx
            // + 0.5)/3)/64. The colour is always white and the alpha is the rounded share of hits,
            // (hits·255 + 4)/9: 9 hits give 255, 5 give 142 and 0 give 0. The Image showing it
            // supplies the tint.
            const int LADO = 64, SS = 3;
            var tex = new Texture2D(LADO, LADO, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear, name = nome };
            var px = new byte[LADO * LADO * 4];
            for (int y = 0; y < LADO; y++)
                for (int x = 0; x < LADO; x++)
                {
                    int acertos = 0;
                    for (int sy = 0; sy < SS; sy++)
                        for (int sx = 0; sx < SS; sx++)
                        {
                            float u = (x + (sx + .5f) / SS) / LADO;
                            float v = (y + (sy + .5f) / SS) / LADO;
                            if (dentro(u, v)) acertos++;
                        }
                    int p = (y * LADO + x) * 4;
                    px[p] = px[p + 1] = px[p + 2] = 255;
                    px[p + 3] = (byte)((acertos * 255 + SS * SS / 2) / (SS * SS));
                }
            Png.Subir(tex, px);
            return tex;
        }

        /// <summary>
        /// True when (x, y) lies in the rectangle x0..x1, y0..y1 with corner radius r. The point is
        /// clamped into the rectangle shrunk by r, so inside that core the distance is 0, and near
        /// a corner it is the distance to the corner circle's centre. Example: r = 0.1 with the
        /// corner at (0,0): the point (0.02, 0.02) is 0.113 from (0.1, 0.1), so it is outside.
        /// </summary>
        private static bool RetArred(float x, float y, float x0, float y0, float x1, float y1, float r)
        {
            if (x < x0 || x > x1 || y < y0 || y > y1) return false;
            float cx = Math.Clamp(x, x0 + r, x1 - r), cy = Math.Clamp(y, y0 + r, y1 - r);
            return (x - cx) * (x - cx) + (y - cy) * (y - cy) <= r * r;
        }

        /// <summary>
        /// Distance from (x, y) to the segment a–b. t is the projection onto the segment clamped to
        /// 0..1, so points beyond either end are measured to that endpoint. Example: a = (0,0), b =
        /// (1,0) and the point (2,1) give t = 1 and a distance of √2.
        /// </summary>
        private static float DistSeg(float x, float y, float ax, float ay, float bx, float by)
        {
            float vx = bx - ax, vy = by - ay;
            float t = Math.Clamp(((x - ax) * vx + (y - ay) * vy) / (vx * vx + vy * vy), 0f, 1f);
            float dx = ax + t * vx - x, dy = ay + t * vy - y;
            return MathF.Sqrt(dx * dx + dy * dy);
        }

        /// <summary>
        /// Cached icon textures, destroyed by Fechar and rebuilt the next time they are needed.
        /// </summary>
        private static Texture2D texCalendario;
        private static Texture2D texRelogio;

        // Calendario: moldura arredondada, faixa no alto, argolas e dias
        private static Texture2D TexCalendario() => texCalendario != null ? texCalendario : texCalendario = Rasterizar((x, y) =>
        {
            bool Ponto(float cx, float cy) => MathF.Abs(x - cx) <= 0.06f && MathF.Abs(y - cy) <= 0.05f;
            // The shape is a union of four parts: a rim made of the rounded body minus a smaller
            // rounded inner area, a band across the body from y 0.60 up, two ring bars at x 0.30
            // and 0.70 reaching past the body, and five small day dots.
            bool corpo = RetArred(x, y, 0.08f, 0.08f, 0.92f, 0.84f, 0.12f);
            bool moldura = corpo && !RetArred(x, y, 0.15f, 0.15f, 0.85f, 0.77f, 0.06f);
            bool faixa = corpo && y >= 0.60f;
            bool anel = y >= 0.74f && y <= 0.96f && (MathF.Abs(x - 0.30f) <= 0.05f || MathF.Abs(x - 0.70f) <= 0.05f);
            bool pontos = Ponto(0.30f, 0.45f) || Ponto(0.50f, 0.45f)
                       || Ponto(0.70f, 0.45f) || Ponto(0.30f, 0.28f)
                       || Ponto(0.50f, 0.28f);
            return moldura || faixa || anel || pontos;
        }, "FMKitSwitcher icone calendario");

        // Relogio de parede
        private static Texture2D TexRelogio() => texRelogio != null ? texRelogio : texRelogio = Rasterizar((x, y) =>
        {
            // r is the distance from the centre, and the rim keeps 0.35 ≤ r ≤ 0.44. The two hands
            // run from the centre to (0.5, 0.76) and to (0.68, 0.5), each extending 0.04 to either
            // side of its line.
            float r = MathF.Sqrt((x - 0.5f) * (x - 0.5f) + (y - 0.5f) * (y - 0.5f));
            bool aro = r <= 0.44f && r >= 0.35f;
            bool ponteiros = DistSeg(x, y, 0.5f, 0.5f, 0.5f, 0.76f) <= 0.04f
                          || DistSeg(x, y, 0.5f, 0.5f, 0.68f, 0.50f) <= 0.04f;
            return aro || ponteiros;
        }, "FMKitSwitcher icone relogio");

        /// <summary>
        /// A club id below zero gives an empty 76x76 image. Otherwise the crest the game shows on
        /// screen is preferred, and the catalogue file is loaded through Memoria only when that
        /// crest is missing. If both fail, the image stays empty.
        /// </summary>
        private static VisualElement Escudo(long clube)
        {
            var img = new Image { scaleMode = ScaleMode.ScaleToFit };
            img.style.width = 76; img.style.height = 76;
            // O escudo que o jogo mostra na tela; sem ele, o arquivo do catalogo.
            Texture2D tex = clube >= 0 ? EscudoTela.De(clube) : null;
            string caminho = tex == null && clube >= 0 ? Catalogo.CaminhoEscudo(clube) : null;
            if (tex != null) img.image = tex;
            else if (caminho != null) img.image = Memoria.Carregar(caminho);
            return img;
        }

        // ---- coluna de um time ----
        private static VisualElement ColunaBoneco(Lado l)
        {
            // Grow 1 with basis 0 gives the two team columns equal widths around the fixed middle.
            // The column stacks the gradient, the figure, the two kit arrows, the number-colour
            // button and the loading notice. All of these except the figure are placed absolutely.
            var coluna = new VisualElement();
            coluna.style.flexGrow = 1; coluna.style.flexBasis = 0; coluna.style.minWidth = 0;
            coluna.style.alignItems = Align.Center;
            coluna.style.justifyContent = Justify.Center;
            l.Coluna = coluna;

            // Degrade na cor do time, forte na borda de fora e sumindo para o meio
            if (l.TexDegrade != null) UnityEngine.Object.Destroy(l.TexDegrade);
            const int L = 256; var deg = new Texture2D(L, 1, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear, name = "FMKitSwitcher degrade" };
            var dpx = new byte[L * 4];
            // A single 256x1 white strip whose alpha falls with the square of t = 1 − i/255: 107
            // at i = 0, about 27 at i = 128 and 0 at i = 255. Home writes it left to right and
            // away writes it mirrored, so each side is strongest at its outer edge. Because it is
            // white, it takes the shirt colour that PainelTime sets as its tint.
            for (int i = 0; i < L; i++) { float t = 1f - i / (L - 1f); int hi = (l.N == 0 ? i : (L - 1 - i)) * 4; dpx[hi] = dpx[hi + 1] = dpx[hi + 2] = 255; dpx[hi + 3] = (byte)MathF.Round(107.1f * t * t); }
            Png.Subir(deg, dpx); l.TexDegrade = deg; var img = new Image { image = deg, scaleMode = ScaleMode.StretchToFill };
            Preencher(img);
            img.pickingMode = PickingMode.Ignore;
            // top −72, the header height, stretches the gradient 72 px above the column.
            img.style.top = -AlturaTopo; l.Degrade = img; coluna.Add(img);

            var boneco = new Image { scaleMode = ScaleMode.ScaleToFit };
            boneco.style.width = Percentual(100f);
            boneco.style.flexGrow = 1; boneco.style.minHeight = 0;
            // Dragging with the primary button held (bit 1 of pressedButtons) turns the figure
            // 0.7° per pixel, so moving 10 px right lowers Angulo by 7. Adding 360 before the
            // modulo keeps the result non-negative for a move under about 514 px. Example: 350°
            // dragged 30 px left becomes 11°.
            boneco.RegisterCallback<PointerMoveEvent>(e =>
            {
                if ((e.pressedButtons & 1) == 0) return;
                l.Angulo = (l.Angulo - e.deltaPosition.x * 0.7f + 360f) % 360f;
                l.DesenhoSujo = true;
            });
            l.Imagem = boneco;
            coluna.Add(boneco);

            // Setas para trocar o kit inteiro
            coluna.Add(SetaKit(l, anterior: true));
            coluna.Add(SetaKit(l, anterior: false));

            // Botao da cor do numero nas costas
            coluna.Add(BotaoCorNumero(l));

            var aviso = Pele.Texto(Textos.CarregandoPrevia, 14, false, Pele.Texto2);
            aviso.style.position = Position.Absolute;
            l.Aviso = aviso;
            coluna.Add(aviso);
            return coluna;
        }

        // ---- cor do numero + borda do numero ----
        // Botao que abre a paleta da cor e da borda do numero nas costas.
        private static VisualElement BotaoCorNumero(Lado l)
        {
            // The wrapper spans the bottom of the column but ignores picking, so drags on the
            // figure still reach it, and only the palette and button inside take clicks. The
            // palette starts hidden. The tooltip says whether the number colour was chosen or is
            // automatic, and adds the preview's name from Partida when there is one.
            var wrap = new VisualElement { style = { position = Position.Absolute, left = 0, right = 0, bottom = 14, alignItems = Align.Center }, pickingMode = PickingMode.Ignore };

            var paleta = new VisualElement();
            paleta.style.flexDirection = FlexDirection.Row; paleta.style.flexWrap = Wrap.Wrap;
            paleta.style.justifyContent = Justify.Center;
            paleta.style.flexDirection = FlexDirection.Column;  // titulos e linhas um abaixo do outro
            paleta.style.width = 300;
            paleta.style.paddingLeft = paleta.style.paddingRight = 8;
            paleta.style.paddingTop = paleta.style.paddingBottom = 8;
            paleta.style.marginBottom = 8;
            paleta.style.backgroundColor = new Color(0.07f, 0.08f, 0.12f, 0.94f);
            Pele.Raio(paleta, 12f); Pele.Borda(paleta, 1f, Pele.Alfa(0.16f));
            paleta.style.display = DisplayStyle.None;
            l.Paleta = paleta;
            wrap.Add(paleta);

            var botao = new VisualElement();
            botao.style.flexDirection = FlexDirection.Row;
            botao.style.alignItems = Align.Center;
            botao.style.height = 28; botao.style.paddingLeft = 6; botao.style.paddingRight = 12;
            Pele.Raio(botao, 14f);
            Pele.Estados(botao, st => (st == 1 ? Pele.Alfa(0.16f) : st == 0 ? Pele.Alfa(0.08f) : Pele.Alfa(0.22f),
                st == 0 ? Pele.Alfa(0.18f) : Pele.Alfa(0.32f)));
            botao.style.borderLeftWidth = botao.style.borderRightWidth = botao.style.borderBottomWidth = botao.style.borderTopWidth = 1f;
            var bolinha = new VisualElement();
            bolinha.style.width = bolinha.style.height = 18; bolinha.style.marginRight = 7;
            Pele.Raio(bolinha, 9f); Pele.Borda(bolinha, 1.5f, Pele.Alfa(0.55f));
            bolinha.pickingMode = PickingMode.Ignore;
            var rotulo = Pele.Texto(Textos.CorDoNumero, 12, true, Pele.Texto1);
            rotulo.pickingMode = PickingMode.Ignore;
            botao.Add(bolinha); botao.Add(rotulo);
            Pele.Clicavel(botao, () => AlternarPaleta(l));
            Pele.Dica(botao, () =>
            {
                var tom = l.Clube >= 0 ? Partida.NomeDaPrevia(l.Clube, abaGoleiro) : "";
                var fonte = Numeros.TemEscolha(l.Clube, abaGoleiro) ? Textos.CorEscolhida : Textos.ArbitroAuto;
                return Textos.CorDoNumeroDica + "  (" + fonte + ")" + (tom.Length > 0 ? "\n" + tom : "");
            });
            l.BotaoCor = botao; l.BolinhaCor = bolinha; l.TextoCor = rotulo;
            wrap.Add(botao);

            AtualizarBotaoCor(l);
            return wrap;
        }

        /// <summary>
        /// The button shows only when Partida has a number slot for this club's preview on the
        /// current tab; otherwise it hides and closes the palette. The dot fills with the number
        /// colour, faint when there is none. Its ring turns thick and coloured when there is an
        /// outline colour. An open palette is rebuilt so its selection follows.
        /// </summary>
        private static void AtualizarBotaoCor(Lado l)
        {
            if (l.BotaoCor == null) return;
            bool tem = l.Clube >= 0 && Partida.VagaDaPrevia(l.Clube, abaGoleiro) != null;
            l.BotaoCor.style.display = tem ? DisplayStyle.Flex : DisplayStyle.None;
            if (!tem) { FecharPaleta(l); return; }
            var c = Partida.CorDoNumero(l.Clube, abaGoleiro);
            l.BolinhaCor.style.backgroundColor = c != null ? (Color)c.Value : Pele.Alfa(0.2f);
            var b = Partida.BordaDoNumero(l.Clube, abaGoleiro);
            Pele.Borda(l.BolinhaCor, b != null ? 3f : 1.5f, b != null ? (Color)b.Value : Pele.Alfa(0.55f));
            if (l.Paleta != null && l.Paleta.style.display == DisplayStyle.Flex) MontarPaleta(l);
        }

        /// <summary>
        /// Opening closes the other side's palette, rebuilds this one, slides it in over 0.2 s and
        /// turns the figure to 180° so the back number shows. Closing turns the figure back to the
        /// front.
        /// </summary>
        private static void AlternarPaleta(Lado l)
        {
            if (l.Paleta == null) return;
            if (l.Paleta.style.display == DisplayStyle.Flex) { FecharPaleta(l); GirarPara(l, 0f); return; }
            foreach (var o in lados) if (o != l) FecharPaleta(o);
            MontarPaleta(l);
            l.Paleta.style.display = DisplayStyle.Flex;
            var pal = l.Paleta;
            Pele.Animar(pal, 0.2f, t => { pal.style.opacity = t; Pele.Deslocar(pal, 0, (1f - t) * 8f); });
            GirarPara(l, 180f);
        }

        private static void FecharPaleta(Lado l) { if (l.Paleta != null) l.Paleta.style.display = DisplayStyle.None; }

        // As cores do kit viram sugestao no primeiro lugar, a paleta fixa fica logo atras
        // (sem repetir) e a borda oferece preto, branco e as cores do kit.
        private static void MontarPaleta(Lado l)
        {
            // Rebuilt from scratch on every open and every pick. manual and borda are the stored
            // choices, with null meaning automatic, and the first item of the border tuple means
            // no outline. Colour matches compare RGB only and ignore alpha.
            var paleta = l.Paleta;
            if (paleta == null) return;
            paleta.Clear();
            var manual = Numeros.Manual(l.Clube, abaGoleiro);
            var borda = Numeros.Borda(l.Clube, abaGoleiro);
            var (sugestoes, costas) = Partida.Sugestoes(l.Clube, abaGoleiro, l.Textura);

            paleta.Add(Titulo(Textos.Numero));
            var doKit = Linha();
            doKit.Add(Chip(Textos.ArbitroAuto, manual == null, () => EscolherCorNumero(l, null), () => Textos.CorDoNumeroAutoDica));
            foreach (var c in sugestoes)
                doKit.Add(Bola(c, manual != null && MesmaCor(manual.Value, c), PoucoContraste(c),
                    () => EscolherCorNumero(l, c), () => ComAviso(Textos.DoKit + " " + Hex(c), c)));
            paleta.Add(doKit);

            var fixas = Linha();
            foreach (var (nome, cor) in Numeros.Paleta)
            {
                // A fixed colour equal to one of the kit suggestions is skipped, so each colour
                // appears once.
                if (sugestoes.Any(s => MesmaCor(s, cor))) continue;
                fixas.Add(Bola(cor, manual != null && MesmaCor(manual.Value, cor), PoucoContraste(cor),
                    () => EscolherCorNumero(l, cor), () => ComAviso(Textos.NomeCor(nome), cor)));
            }
            paleta.Add(fixas);

            paleta.Add(Titulo(Textos.Borda));
            var bordas = Linha();
            bordas.Add(Chip(Textos.ArbitroAuto, borda == null, () => EscolherBorda(l, null), () => Textos.BordaAutoDica));
            bordas.Add(Chip(Textos.SemBorda, borda != null && borda.Value.Item1, () => EscolherBorda(l, (true, default(Color32))), () => Textos.SemBordaDica));
            // Outline choices start with fixed palette entries 1 and 0, in that order, then add
            // distinct kit suggestions until there are seven. With five new suggestions all of
            // them fit; with eight, only the first five are added.
            var coresBorda = new List<Color32> { Numeros.Paleta[1].Item2, Numeros.Paleta[0].Item2 };
            foreach (var s in sugestoes)
                if (coresBorda.Count < 7 && !coresBorda.Any(o => MesmaCor(o, s))) coresBorda.Add(s);
            // An outline colour chip counts as selected only when an outline colour is stored, not
            // "no outline", and it matches.
            foreach (var c in coresBorda)
                bordas.Add(Bola(c, borda != null && !borda.Value.Item1 && MesmaCor(borda.Value.Item2, c), false,
                    () => EscolherBorda(l, (false, c)), () => Textos.Borda + " " + Hex(c)));
            paleta.Add(bordas);

            // Titulos dentro da paleta
            VisualElement Titulo(string t)
            {
                var label = Pele.Texto(t.ToUpperInvariant(), 10, true, Pele.Texto2);
                label.style.marginLeft = 4; label.style.marginTop = 2; label.style.marginBottom = 1;
                return label;
            }

            // Linha que quebra, para varias bolinhas
            VisualElement Linha() => new VisualElement { style = { flexDirection = FlexDirection.Row, flexWrap = Wrap.Wrap, alignItems = Align.Center } };

            VisualElement Chip(string texto, bool sel, Action clicar, Func<string> dica)
            {
                var chip = new VisualElement();
                chip.style.height = 22;
                chip.style.paddingLeft = chip.style.paddingRight = 9;
                chip.style.marginLeft = chip.style.marginRight = chip.style.marginTop = chip.style.marginBottom = 3;
                chip.style.justifyContent = Justify.Center;
                Pele.Raio(chip, 11f);
                chip.style.backgroundColor = sel ? Pele.Alfa(0.22f) : Pele.Alfa(0.06f);
                Pele.Borda(chip, sel ? 1.5f : 1f, sel ? Pele.Texto1 : Pele.Alfa(0.18f));
                chip.Add(Pele.Texto(texto, 11, true, sel ? Pele.Texto1 : Pele.Texto2));
                Pele.Clicavel(chip, clicar);
                Pele.Dica(chip, dica);
                return chip;
            }

            VisualElement Bola(Color32 cor, bool sel, bool apagada, Action clicar, Func<string> dica)
            {
                var bola = new VisualElement();
                bola.style.width = bola.style.height = 22;
                bola.style.marginLeft = bola.style.marginRight = bola.style.marginTop = bola.style.marginBottom = 3;
                Pele.Raio(bola, 11f);
                bola.style.backgroundColor = (Color)cor;
                Pele.Borda(bola, sel ? 2.5f : 1f, sel ? Pele.Texto1 : Pele.Alfa(0.3f));
                if (apagada && !sel) bola.style.opacity = 0.35f;
                Pele.Clicavel(bola, clicar);
                Pele.Dica(bola, dica);
                return bola;
            }

            // Pouco contraste com as cores das costas: a bolinha fica apagada e a dica avisa
            bool PoucoContraste(Color32 c) => Numeros.ContrasteNasCostas(c, costas) < 2.5;
            // A colour whose contrast with the back colours is below 2.5 is dimmed to 35% unless
            // selected, and its tip adds the low-contrast note, but it stays clickable. Outline
            // chips are never dimmed.
            string ComAviso(string nome, Color32 c) => !PoucoContraste(c) ? nome : nome + "  (" + Textos.PoucoContraste + ")";

            static bool MesmaCor(Color32 a, Color32 b) => a.r == b.r && a.g == b.g && a.b == b.b;
            static string Hex(Color32 c) => Numeros.Hex(c);
        }

        /// <summary>
        /// Does nothing without a club. The choice is stored for the current tab and queued with 0
        /// for outfield or 1 for goalkeeper. The palette is rebuilt to move the selection ring, and
        /// the figure turns to show the back. Errors are logged instead of escaping the click
        /// handler.
        /// </summary>
        private static void EscolherBorda(Lado l, (bool Sem, Color32 Cor)? borda)
        {
            try
            {
                if (l.Clube < 0) return;
                Numeros.DefinirBorda(l.Clube, abaGoleiro, borda);
                Plugin.Escrever($"borda do numero: clube {l.Clube} gk={abaGoleiro} -> {(borda == null ? "automatica" : borda.Value.Sem ? "sem" : Numeros.Hex(borda.Value.Cor))}");
                Agendar(l.Clube, abaGoleiro ? 1 : 0);
                l.TexturaSuja = true;   // a previa precisa do numero com a borda nova
                MontarPaleta(l);
                GirarPara(l, 180f);
            }
            catch (Exception e) { Plugin.Escrever($"ERRO ao escolher a borda do numero: {e}"); }
        }

        /// <summary>
        /// Same steps as EscolherBorda, for the number colour. A null colour returns the number to
        /// automatic.
        /// </summary>
        private static void EscolherCorNumero(Lado l, Color32? cor)
        {
            try
            {
                if (l.Clube < 0) return;
                Numeros.DefinirManual(l.Clube, abaGoleiro, cor);
                Plugin.Escrever($"cor do numero: clube {l.Clube} gk={abaGoleiro} -> {(cor == null ? "automatica" : Numeros.Hex(cor.Value))}");
                Agendar(l.Clube, abaGoleiro ? 1 : 0);
                l.TexturaSuja = true;   // a previa atual nao tem o numero desta cor
                MontarPaleta(l);
                GirarPara(l, 180f);
            }
            catch (Exception e) { Plugin.Escrever($"ERRO ao escolher a cor do numero: {e}"); }
        }

        /// <summary>
        /// Turns the shortest way: delta = ((alvo − ini) mod 360 + 540) mod 360 − 180 falls in
        /// −180..180. From 350° to 180° this gives −170, and from 10° to 180° it gives +170. Under
        /// half a degree nothing animates. The 0.45 s turn runs on l.Giro and marks the figure
        /// dirty at every step.
        /// </summary>
        private static void GirarPara(Lado l, float alvo)
        {
            var ini = l.Angulo;
            var delta = ((alvo - ini) % 360f + 540f) % 360f - 180f;
            if (Mathf.Abs(delta) < 0.5f) return;
            Pele.Animar(l.Giro, 0.45f, t => { l.Angulo = (ini + delta * t + 360f) % 360f; l.DesenhoSujo = true; });
        }

        // ---- troca do kit inteiro: uma seta de cada lado do boneco ----
        private static VisualElement SetaKit(Lado l, bool anterior)
        {
            // 48 px arrow buttons placed at 45% of the column height, 28 px in from the edges. The
            // key in each tooltip matches that side's shortcut in Teclas.
            var seta = Pele.BotaoIcone(anterior ? Icones.Esquerda : Icones.Direita, 48, 22f, () => TrocarKitInteiro(l, anterior ? -1 : 1), true);
            seta.style.position = Position.Absolute;
            seta.style.top = Percentual(45f);
            if (anterior) seta.style.left = 28; else seta.style.right = 28;
            // Dica com a tecla de atalho do lado
            string teclas = l.N == 0 ? (anterior ? "←" : "→") : (anterior ? "A" : "D");
            Pele.Dica(seta, () => (anterior ? Textos.Anterior : Textos.Proximo) + $"  ({teclas})");
            return seta;
        }

        // A aba decide o que troca: no campo, camisa, calcao e meiao juntos; no goleiro, so o goleiro
        private static void TrocarKitInteiro(Lado l, int passo)
        {
            // Steps through the club's list for the current tab, starting from the kit in use (the
            // shirt on the outfield tab), and wraps in both directions. Escolher then applies the
            // new kit to every part of that tab. Errors are logged.
            try
            {
                if (l.Clube < 0) return;
                var lista = Catalogo.ListaPara(l.Clube, abaGoleiro);
                if (lista.Count == 0) return;
                var atual = Atual(l, abaGoleiro ? Parte.Goleiro : Parte.Camisa);
                int ix = atual == null ? -1 : lista.FindIndex(k => k.Relativo == atual.Relativo);
                if (ix < 0 && passo < 0) ix = 0;   // sem kit atual, voltar leva ao ultimo
                // Example with 5 kits: from index 4, +1 gives (5 mod 5 + 5) mod 5 = 0. With no
                // current kit, forward gives −1 + 1 = 0, the first kit, and back starts from 0,
                // giving (−1 mod 5 + 5) mod 5 = 4.
                Escolher(l, lista[((ix + passo) % lista.Count + lista.Count) % lista.Count]);
            }
            catch (Exception e) { Plugin.Escrever($"ERRO ao trocar o kit inteiro: {e}"); }
        }

        /// <summary>
        /// Does nothing when the tab is unchanged. Both previews are fetched again for the new tab,
        /// and the closures rebuild the panels and the tab control.
        /// </summary>
        private static void MudarAba(bool goleiro)
        {
            if (abaGoleiro == goleiro) return;
            abaGoleiro = goleiro;
            // a paleta aberta era da aba anterior
            foreach (var o in lados) FecharPaleta(o);
            foreach (var l in lados) l.TexturaSuja = true;            // a previa muda com a aba
            foreach (var f in redesenhos) f();
        }

        /// <summary>
        /// True when shirt, shorts and socks are not all the same kit. Igual treats a missing kit
        /// as different, so a part with neither a choice nor a club default also counts as mixed.
        /// </summary>
        private static bool Misturado(Lado l)
        {
            var cam = Atual(l, Parte.Camisa); var cal = Atual(l, Parte.Calcao); var mei = Atual(l, Parte.Meiao);
            return !Igual(cam, cal) || !Igual(cal, mei);
        }

        // Os kits do lado escolhido, embaixo do boneco do mesmo lado
        private static VisualElement PainelTime(Lado l)
        {
            var raiz = new VisualElement();
            raiz.style.flexGrow = 1; raiz.style.flexBasis = 0;
            raiz.style.flexDirection = FlexDirection.Column;
            raiz.style.minWidth = 0;
            raiz.style.paddingLeft = raiz.style.paddingRight = 20;
            raiz.style.paddingTop = 16;

            // The whole panel is rebuilt on each run: after every pick, tab change or reset. The
            // accent colour comes from the shirt in use, or the goalkeeper kit on that tab, made
            // opaque. It colours the title bar and the in-use tile, and tints the column gradient.
            redesenhos.Add(() =>
            {
                raiz.Clear();
                var lista = l.Clube >= 0 ? Catalogo.ListaPara(l.Clube, abaGoleiro) : new List<Kit>();
                var mix = !abaGoleiro && Misturado(l);
                // A cor da camisa atual vira o acento do time em toda a tela.
                var crBase = Memoria.CorDaCamisa(Atual(l, abaGoleiro ? Parte.Goleiro : Parte.Camisa));
                crBase.a = 1f; l.Cor = Pele.Destaque(crBase);
                if (l.Degrade != null) l.Degrade.tintColor = crBase;

                var titulo = Pele.Linha();
                titulo.style.alignItems = Align.Center;
                titulo.style.flexShrink = 0;
                var barra = new VisualElement();
                barra.style.width = 4; barra.style.height = 18;
                barra.style.backgroundColor = l.Cor;
                Pele.Raio(barra, 2f);
                barra.style.marginRight = 10;
                titulo.Add(barra);
                titulo.Add(Pele.Texto((l.Nome ?? "").ToUpperInvariant(), 15, true));
                if (mix)
                {
                    var selo = Pele.Selo(Textos.PersonalizadoCurto, Pele.Alfa(0.12f), Pele.Texto2);
                    selo.style.marginLeft = 10;
                    titulo.Add(selo);
                }
                var folga = new VisualElement();
                folga.style.flexGrow = 1;
                titulo.Add(folga);
                if (lista.Count > 0)
                    titulo.Add(Pele.Texto(string.Format(Textos.QuantosKits, lista.Count), 12, false, Pele.Texto3));
                raiz.Add(titulo);

                if (lista.Count == 0)
                {
                    var vazio = Pele.Texto(Textos.SemKits, 13, false, Pele.Texto2);
                    vazio.style.marginTop = 14;
                    vazio.style.whiteSpace = WhiteSpace.Normal;
                    raiz.Add(vazio);
                    return;
                }

                var conteudo = Pele.Linha();
                conteudo.style.marginTop = 14;
                conteudo.style.flexGrow = 1; conteudo.style.minHeight = 0;

                // Mais de seis kits: grade com rolagem.
                if (lista.Count > 6)
                {
                    // More than six kits go into a vertical scroll view. The 354 px content holds
                    // three 110 px tiles with 8 px right margins (3 × 118). The view is 372 px
                    // wide, leaving room for the 6 px scrollbar and its 8 px gap.
                    var grade = new ScrollView(ScrollViewMode.Vertical);
                    grade.style.width = 372; grade.style.flexShrink = 0;
                    grade.horizontalScrollerVisibility = ScrollerVisibility.Hidden;
                    grade.contentContainer.style.flexDirection = FlexDirection.Row;
                    grade.contentContainer.style.flexWrap = Wrap.Wrap;
                    grade.contentContainer.style.alignContent = Align.FlexStart;
                    grade.contentContainer.style.width = 354;
                    grade.contentContainer.style.paddingTop = 4;
                    foreach (var kit in lista) grade.Add(Azulejo(l, kit, mix));
                    EstilizarBarra(grade);
                    conteudo.Add(grade);
                }
                else
                {
                    var fileira = Pele.Linha();
                    fileira.style.flexWrap = Wrap.Wrap;
                    fileira.style.alignContent = Align.FlexStart;
                    fileira.style.width = 354; fileira.style.flexShrink = 0;
                    fileira.style.paddingTop = 4;
                    foreach (var kit in lista) fileira.Add(Azulejo(l, kit, mix));
                    conteudo.Add(fileira);
                }

                var folgaKit = new VisualElement();
                folgaKit.style.flexGrow = 1; folgaKit.style.minWidth = 12;
                conteudo.Add(folgaKit);

                // The part selectors on the right may shrink to 150 px. The outfield tab lists
                // shirt, shorts and socks separately, and the goalkeeper tab has a single row.
                var painel = new VisualElement();
                painel.style.width = 196; painel.style.flexShrink = 1; painel.style.minWidth = 150; painel.style.paddingTop = 4;
                if (abaGoleiro)
                    LinhaParte(painel, l, Parte.Goleiro, Textos.Goleiro);
                else
                {
                    LinhaParte(painel, l, Parte.Camisa, Textos.Camisa);
                    LinhaParte(painel, l, Parte.Calcao, Textos.Calcao);
                    LinhaParte(painel, l, Parte.Meiao, Textos.Meiao);
                    if (mix)
                    {
                        var aviso = Pele.Texto(Textos.Personalizada, 11, false, Pele.Texto3);
                        aviso.style.marginTop = 4;
                        aviso.style.whiteSpace = WhiteSpace.Normal;
                        painel.Add(aviso);
                    }
                }
                conteudo.Add(painel);
                raiz.Add(conteudo);
            });
            return raiz;
        }

        // Barra de rolagem fina: so o polegar, sem os botoes de seta.
        internal static void EstilizarBarra(UnityEngine.UIElements.ScrollView sv)
        {
            // Restyles the vertical scroller: 6 px wide with an 8 px gap and no arrow buttons. The
            // dragger and tracker are found by their UI Toolkit element names and restyled only if
            // present. Any exception is logged and the default look stays.
            try
            {
                var v = sv.verticalScroller;
                // Mais fina e com 8 de vao para nao colar no card
                v.style.width = 6; v.style.marginLeft = 8;
                v.style.backgroundColor = Pele.Alfa(0.06f); Pele.Raio(v, 3f);
                v.lowButton.style.display = DisplayStyle.None; v.highButton.style.display = DisplayStyle.None;
                var semBorda = new StyleFloat(0f);
                var dragger = Menu.Achar(v, c => c.name == "unity-dragger");
                if (dragger != null)
                {
                    dragger.style.backgroundColor = Pele.Alfa(0.35f); Pele.Raio(dragger, 3f);
                    dragger.style.borderTopWidth = dragger.style.borderBottomWidth =
                        dragger.style.borderLeftWidth = dragger.style.borderRightWidth = semBorda;
                    dragger.style.marginLeft = dragger.style.marginRight = 0;
                }
                var tracker = Menu.Achar(v, c => c.name == "unity-tracker");
                if (tracker != null)
                {
                    tracker.style.backgroundColor = Pele.Nada;
                    tracker.style.borderTopWidth = tracker.style.borderBottomWidth =
                        tracker.style.borderLeftWidth = tracker.style.borderRightWidth = semBorda;
                }
            }
            catch (Exception e) { Plugin.Escrever("barra de rolagem: " + e.Message); }
        }

        private static VisualElement Azulejo(Lado l, Kit kit, bool custom)
        {
            // On the outfield tab a tile is in use only when the kit is not mixed and the shirt
            // matches, so a mixed kit marks no tile. On the goalkeeper tab the goalkeeper kit is
            // compared.
            bool sel = abaGoleiro ? Igual(Atual(l, Parte.Goleiro), kit) : !custom && Igual(Atual(l, Parte.Camisa), kit);

            var cartao = new VisualElement();
            cartao.style.width = 110; cartao.style.height = 128;
            cartao.style.marginRight = 8; cartao.style.marginBottom = 8;
            cartao.style.alignItems = Align.Center; cartao.style.justifyContent = Justify.Center;
            Pele.Raio(cartao, Pele.RaioCartao);
            Pele.Borda(cartao, 2f, sel ? l.Cor : Pele.Alfa(0.14f));
            cartao.style.backgroundColor = sel ? Pele.Alfa(0.12f) : Pele.Alfa(0.05f);

            var m = Miniatura3D(kit);
            var img = new Image { image = m.Rt, scaleMode = ScaleMode.ScaleToFit };
            img.style.width = 102; img.style.height = 94;
            img.pickingMode = PickingMode.Ignore;
            if (m.Vezes < 3) // ja pintadas aparecem de uma, no mesmo quadro
            {
                img.style.opacity = 0;
                // Aparece quando a miniatura fica pronta (Revelar); as que sairam da tela saem da lista.
                m.Imgs.RemoveAll(x => x.panel == null);
                m.Imgs.Add(img);
            }
            cartao.Add(img);

            var nome = Pele.Texto(Nome(kit), 12, sel, sel ? Pele.Texto1 : Pele.Texto2);
            nome.style.marginTop = 2;
            cartao.Add(nome);

            if (sel)
            {
                var chip = Pele.Selo(Textos.EmUso, l.Cor, Pele.TextoSobre(l.Cor));
                chip.style.position = Position.Absolute;
                chip.style.top = 6; chip.style.left = 6;
                cartao.Add(chip);
            }
            if (!sel)
            {
                // Each tile has its own animation owner, so tiles lift independently. The in-use
                // tile gets no hover colours and no lift, but it is still clickable.
                var dono = new object();
                // Fora de uso: muda de cor com o mouse e o cartao sobe 3 px.
                Pele.Estados(cartao, st => st == 1
                    ? (Pele.Alfa(0.10f), Pele.Alfa(0.40f))
                    : st == 2 ? (Pele.Alfa(0.16f), Pele.Alfa(0.55f)) : (Pele.Alfa(0.05f), Pele.Alfa(0.14f)));
                Pele.Hover(cartao, dentro =>
                {
                    float de = dentro ? 0f : -3f, para = dentro ? -3f : 0f;
                    Pele.Animar(dono, 0.18f, p => Pele.Deslocar(cartao, 0, Mathf.Lerp(de, para, p)));
                });
            }
            Pele.Clicavel(cartao, () => Escolher(l, kit));
            return cartao;
        }

        private static void LinhaParte(VisualElement pai, Lado l, Parte parte, string nome)
        {
            // Label, arrows that call Mudar for this part only, and the current kit name. The name
            // is read when the row is built, and every change rebuilds the panel, so it stays
            // current.
            var linha = Pele.Linha();
            linha.style.alignItems = Align.Center;
            linha.style.marginBottom = 8;

            var rotulo = Pele.Texto(nome.ToUpperInvariant(), 10, true, Pele.Texto3);
            rotulo.style.width = 58;
            rotulo.style.letterSpacing = 0.6f;
            linha.Add(rotulo);

            var seletor = Pele.Linha();
            seletor.style.flexGrow = 1; seletor.style.height = 32;
            seletor.style.alignItems = Align.Center;
            seletor.style.paddingLeft = seletor.style.paddingRight = 2;
            seletor.style.backgroundColor = Pele.Alfa(0.06f);
            Pele.Raio(seletor, 8f); Pele.Borda(seletor, 1f, Pele.Alfa(0.16f));
            seletor.Add(Seta(Icones.Esquerda, () => Mudar(l, parte, -1)));
            var nomeKit = Pele.Texto(Nome(Atual(l, parte)), 13, true);
            nomeKit.style.flexGrow = 1;
            nomeKit.style.unityTextAlign = TextAnchor.MiddleCenter;
            seletor.Add(nomeKit);
            seletor.Add(Seta(Icones.Direita, () => Mudar(l, parte, +1)));
            linha.Add(seletor);

            pai.Add(linha);
        }

        private static VisualElement Seta(Texture2D icone, Action aoClicar)
        {
            // A 26 px borderless icon button that only shows a faint background on hover or press.
            // It is shared by the part rows and both pills.
            var caixa = new VisualElement();
            caixa.style.width = 26; caixa.style.height = 26;
            caixa.style.alignItems = Align.Center; caixa.style.justifyContent = Justify.Center;
            Pele.Raio(caixa, 6f);
            caixa.style.borderLeftWidth = caixa.style.borderRightWidth = caixa.style.borderBottomWidth = caixa.style.borderTopWidth = 0f;
            caixa.Add(Pele.Icone(icone, 14f, Pele.Texto2));
            Pele.Estados(caixa, st => st == 1
                ? (Pele.Alfa(0.14f), Pele.Nada)
                : st == 2 ? (Pele.Alfa(0.22f), Pele.Nada) : (Pele.Nada, Pele.Nada));
            Pele.Clicavel(caixa, aoClicar);
            return caixa;
        }

        // ---- rodape: credito, aviso, atalhos e os botoes de restaurar e confirmar ----
        private static VisualElement Rodape()
        {
            // Fixed 68 px footer: credit link, the note that choices apply to this match only,
            // flexible space, key legend, then Restore and Confirm. The legend may shrink and
            // clips what overflows, while each key group keeps its own size.
            var rodape = Pele.Linha();
            rodape.style.height = 68;
            rodape.style.flexShrink = 0;
            rodape.style.alignItems = Align.Center;
            rodape.style.paddingLeft = rodape.style.paddingRight = 20;
            rodape.style.backgroundColor = new Color(Pele.Ferramenta.r, Pele.Ferramenta.g, Pele.Ferramenta.b, 0.92f);
            Pele.Borda(rodape, Pele.Alfa(0.12f), 1f, 0f, 0f, 0f);
            rodape.Add(Pele.Link("by: exampleuser", 12, "https://x.com/exampleuser", Pele.Texto3, Icones.LogoX));

            var divisor = Pele.Divisor(true);
            divisor.style.height = 14;
            divisor.style.alignSelf = Align.Center;
            divisor.style.marginLeft = 14;
            rodape.Add(divisor);

            var aviso = Pele.Texto(Textos.ValeSoPartida, 12, false, Pele.Texto3);
            aviso.style.marginLeft = 14;
            aviso.style.flexShrink = 1;
            rodape.Add(aviso);

            var folga = new VisualElement();
            folga.style.flexGrow = 1; folga.style.minWidth = 12;
            rodape.Add(folga);

            var atalhos = Pele.Linha();
            atalhos.style.alignItems = Align.Center;
            atalhos.style.marginRight = 18;
            atalhos.style.flexShrink = 1;
            atalhos.style.overflow = Overflow.Hidden;
            // Team names in the legend are cut to 14 characters by Curto.
            Atalho(Curto(lados[0].Nome, 14), new[] { "←", "→" });
            Atalho(Curto(lados[1].Nome, 14), new[] { "A", "D" });
            Atalho(Textos.SegGoleiros, new[] { "Tab" });
            Atalho(Textos.Bola, new[] { "B" });
            Atalho(Textos.Arbitro, new[] { "J", "K" });
            rodape.Add(atalhos);

            var restaurar = Pele.Botao(Pele.Tipo.Secundario, Textos.RestaurarTudo, Icones.Desfazer, RestaurarTudo, null);
            Pele.Dica(restaurar, () => Textos.Restaurar);
            rodape.Add(restaurar);

            var confirmar = Pele.Botao(Pele.Tipo.Primario, Textos.Confirmar, Icones.Tique, Confirmar, "Enter");
            confirmar.style.marginLeft = 10;
            rodape.Add(confirmar);
            return rodape;

            // Teclas do atalho seguidas da legenda
            void Atalho(string legenda, string[] teclas)
            {
                var grupo = Pele.Linha();
                grupo.style.alignItems = Align.Center;
                grupo.style.marginLeft = 14;
                grupo.style.flexShrink = 0;
                foreach (var t in teclas)
                {
                    var tecla = Pele.Tecla(t, false);
                    tecla.style.marginRight = 3;
                    grupo.Add(tecla);
                }
                var texto = Pele.Texto(legenda, 11, false, Pele.Texto3);
                texto.style.marginLeft = 4;
                grupo.Add(texto);
                atalhos.Add(grupo);
            }
        }

        /// <summary>
        /// Trims, then shortens to at most max characters including the ellipsis. A 22-character
        /// name with max 14 keeps its first 13 characters, drops any trailing space and adds "…".
        /// Null becomes empty.
        /// </summary>
        internal static string Curto(string nome, int max = 14)
        {
            nome = (nome ?? "").Trim();
            if (nome.Length > max) return nome.Substring(0, max - 1).TrimEnd() + "…";
            return nome;
        }

        // O kit escolhido para a parte, ou o proprio do clube se nada foi escolhido
        private static Kit Atual(Lado l, Parte p)
        {
            // Selecao.De gives the club's stored choices. A part with no choice falls back to the
            // club's own kit from the catalogue, outfield or goalkeeper. Calcao, Meiao and Goleiro
            // read their own fields, and any other part reads the shirt.
            var escolha = Selecao.De(l.Clube);
            Kit kit = p switch
            {
                Parte.Calcao => escolha.Calcao,
                Parte.Meiao => escolha.Meiao,
                Parte.Goleiro => escolha.Goleiro,
                _ => escolha.Camisa,
            };
            return kit ?? Catalogo.Propria(l.Clube, p == Parte.Goleiro);
        }

        /// <summary>
        /// Kits match by relative path. A null kit never matches, not even another null.
        /// </summary>
        private static bool Igual(Kit a, Kit b) => a != null && b != null && a.Relativo == b.Relativo;

        private static string Nome(Kit k)
        {
            // A null kit shows a dash, and "alt" kits show their AltRotulo. Other types use the
            // localised type name with its first letter upper-cased, and an empty name stays
            // empty.
            if (k == null) return "—";
            if (k.Tipo == "alt") return k.AltRotulo;
            var t = Textos.Tipo(k.Tipo);
            if (t.Length != 0) return char.ToUpperInvariant(t[0]) + t.Substring(1);
            return t;
        }

        /// <summary>
        /// On the goalkeeper tab only the goalkeeper kit changes. Otherwise one kit replaces shirt,
        /// shorts and socks together, which ends any mix. Depois then saves and refreshes.
        /// </summary>
        private static void Escolher(Lado l, Kit kit)
        {
            try
            {
                var escolha = Selecao.De(l.Clube);
                if (abaGoleiro) escolha.Goleiro = kit;
                else escolha.Camisa = escolha.Calcao = escolha.Meiao = kit;
                Depois(l);
            }
            catch (Exception e) { Plugin.Escrever($"ERRO ao escolher: {e}"); }
        }

        /// <summary>
        /// Steps one part through the list for its kind and wraps with the double modulo, so
        /// negative steps stay in range. Example: 5 kits, index 0, step −1 gives (−1 mod 5 + 5) mod
        /// 5 = 4. Errors are logged.
        /// </summary>
        private static void Mudar(Lado l, Parte parte, int passo)
        {
            try
            {
                var lista = Catalogo.ListaPara(l.Clube, parte == Parte.Goleiro);
                if (lista.Count == 0) return;
                var atual = Atual(l, parte);
                int ix = atual == null ? -1 : lista.FindIndex(k => k.Relativo == atual.Relativo);
                var novo = lista[((ix + passo) % lista.Count + lista.Count) % lista.Count];
                var escolha = Selecao.De(l.Clube);
                switch (parte)
                {
                    case Parte.Camisa: escolha.Camisa = novo; break;
                    case Parte.Calcao: escolha.Calcao = novo; break;
                    case Parte.Meiao: escolha.Meiao = novo; break;
                    default: escolha.Goleiro = novo; break;
                }
                Depois(l);
            }
            catch (Exception e) { Plugin.Escrever($"ERRO ao trocar: {e}"); }
        }

        // Poe o clube na fila de reaplicacao; campo e goleiro juntos viram 2 (os dois).
        private static void Agendar(long clube, int quem)
        {
            // A club already queued for the other kind becomes 2, and once it is 2 it stays 2,
            // since any new value differs. Example: an outfield pick (0) followed by a goalkeeper
            // pick (1) gives 2. Every call moves the deadline to 0.25 s from now, so quick
            // successive picks are applied together once they stop.
            reaplicarPend[clube] = reaplicarPend.TryGetValue(clube, out var antes) && antes != quem ? 2 : quem;
            reaplicarEm = Time.unscaledTime + 0.25f;
        }

        /// <summary>
        /// Runs when forced, or once the deadline has passed. The queue is copied and cleared
        /// before reapplying, so each club is applied once per flush. A forced flush also processes
        /// the result at once.
        /// </summary>
        private static void ReaplicarPendentes(bool agora)
        {
            if (reaplicarPend.Count == 0 || (!agora && Time.unscaledTime < reaplicarEm)) return;
            var fila = reaplicarPend.ToList();
            reaplicarPend.Clear();
            foreach (var p in fila) Partida.Reaplicar(p.Key, p.Value);
            if (agora) Partida.Processar(true);
        }

        /// <summary>
        /// Clears every stored part for both clubs, skipping ids below zero. Each club is queued
        /// for both kinds (2) and its preview is marked for refetch. Then it saves once and
        /// rebuilds the panels.
        /// </summary>
        private static void RestaurarTudo()
        {
            foreach (var l in lados)
            {
                if (l.Clube < 0) continue;
                var escolha = Selecao.De(l.Clube);
                escolha.Goleiro = null;
                escolha.Camisa = escolha.Calcao = escolha.Meiao = null;
                Agendar(l.Clube, 2);
                l.TexturaSuja = true;
            }
            Selecao.Salvar();
            foreach (var f in redesenhos) f();
        }

        private static void Confirmar()
        {
            // The parent is read before Fechar, which detaches the window and nulls janela, so the
            // notice can still be shown there. The summary gives each club with its shirt name, or
            // the custom label when mixed.
            var raiz = janela?.parent;
            var resumo = string.Join("   ·   ", lados.Where(l => l.Clube >= 0)
                .Select(l => l.Nome + ": " + (Misturado(l) ? Textos.PersonalizadoCurto : Nome(Atual(l, Parte.Camisa)))));
            Selecao.Salvar();
            Fechar();
            try { Pele.Aviso(raiz, Textos.Confirmados, resumo); }
            catch (Exception e) { Plugin.Escrever("aviso: " + e.Message); }
        }

        /// <summary>
        /// Common tail of every kit change: save, fetch the preview again, queue a reapply for the
        /// current tab and rebuild the panels so selection marks and names follow.
        /// </summary>
        private static void Depois(Lado l)
        {
            Selecao.Salvar();
            l.TexturaSuja = true;
            Agendar(l.Clube, abaGoleiro ? 1 : 0);
            foreach (var f in redesenhos) f();
        }

        /// <summary>
        /// Makes an element cover its parent completely, absolutely placed on all four edges. Used
        /// for the veil and the full-size background images.
        /// </summary>
        private static void Preencher(VisualElement e)
        {
            e.style.position = Position.Absolute;
            e.style.left = 0; e.style.right = 0; e.style.top = 0; e.style.bottom = 0;
            e.style.flexDirection = FlexDirection.Column;
        }

        private static StyleLength Percentual(float v) => new StyleLength(new Length(v, LengthUnit.Percent));
    }
}
