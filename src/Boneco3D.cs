/*
 * Draws the 3D previews of the picker window and the gallery: the team figures in their kits, the
 * kit thumbnails, the referee and the match ball. The bodies come from .fmbody files through Corpo:
 * Garantir picks one file per slot with Corpo.Arquivo, starts a Corpo.Leitura for each distinct
 * file and advances it a few milliseconds per call, then turns the built parts into hidden scene
 * objects on a layer of their own. Each draw shows one body (or the ball), places an off-screen
 * camera that frames it by its bounds and the target's aspect ratio, renders once into the
 * caller's RenderTexture over a transparent background and hides everything again. The two
 * figure targets (Alvos) belong to this class; RevalidarAlvos remakes them when the GPU loses them
 * and bumps Geracao so the window rebinds its images.
 */
namespace FMKitSwitcher;

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Il2CppInterop.Runtime;
using UnityEngine;
using Object = UnityEngine.Object;

// O desenhista 3D da janela e da galeria: corpos .fmbody, camera propria e os alvos das figuras.
internal static class Boneco3D
{
    /// <summary>
    /// Layer that only the preview camera renders. The objects also stay inactive outside a draw,
    /// so a game camera that renders every layer never sees them.
    /// </summary>
    private const int Camada = 31;

    /// <summary>
    /// Vertical field of view, in degrees, of the preview camera. A narrow angle keeps the body
    /// close to an orthographic look without flattening it.
    /// </summary>
    private const float Campo = 20f;

    /// <summary>
    /// Size of each figure target: portrait, like the window's figure columns, with 4x
    /// multisampling.
    /// </summary>
    private const int LarguraAlvo = 480, AlturaAlvo = 720;

    /// <summary>
    /// Milliseconds of body building allowed per Garantir call, so opening the window or a warm-up
    /// frame never stalls.
    /// </summary>
    private const long Orcamento = 4;

    // Longe da cena do jogo; a camera e os objetos ficam aqui.
    private static readonly Vector3 Origem = new Vector3(0f, -5000f, 0f);

    /// <summary>
    /// One body file: its reader and the scene objects built from its parts once the reader
    /// finished. Bodies are kept for the session.
    /// </summary>
    private sealed class Modelo
    {
        public string Arquivo;
        public Corpo.Leitura Leitura;
        public bool Terminado;
        public GameObject Raiz;
        /// <summary>
        /// Foot of the body (bounds minimum y), the height used for framing and the horizontal
        /// radius around the vertical axis the body turns around.
        /// </summary>
        public float Base, Altura, Raio;
        public int Pecas;
        public bool Valido => Terminado && Leitura.Erro == null && Pecas > 0 && Raiz != null;
    }

    // Um modelo por arquivo; varias vagas podem apontar para o mesmo (todas caem no body.fmbody).
    private static readonly Dictionary<string, Modelo> modelos = new();

    /// <summary>
    /// The file each slot resolved to at the last check, and the body each slot draws with. A slot
    /// keeps its current body while a newly resolved file is still loading.
    /// </summary>
    private static readonly string[] arquivoDaVaga = new string[Corpo.Vagas];
    private static readonly Modelo[] ativo = new Modelo[Corpo.Vagas];
    private static float conferirEm;

    private static GameObject objCamera;
    private static Camera camera;
    private static GameObject objBola;
    private static MeshFilter filtroBola;
    private static Material matKit, matBola;
    private static Shader shaderOpaco, shaderRecorte;
    private static bool semShader, avisouIndisponivel, aquecido;

    /// <summary>
    /// The two figure targets, index 0 home and 1 away. Created by Garantir and remade by
    /// RevalidarAlvos; the window binds its figure images to them.
    /// </summary>
    internal static readonly RenderTexture[] Alvos = new RenderTexture[2];

    /// <summary>
    /// Bumped every time a target in Alvos is created or recreated, so the window knows to rebind
    /// and redraw.
    /// </summary>
    internal static int Geracao { get; private set; }

    /// <summary>
    /// True once the camera, both targets and at least one body are ready.
    /// </summary>
    internal static bool Pronto { get; private set; }

    /// <summary>
    /// True when no body can be had: no .fmbody in the folder or in the DLL, every file that was
    /// read failed or had no usable part, or no shader to draw with.
    /// </summary>
    internal static bool Falhou { get; private set; }

    /// <summary>
    /// Tint for the Images that show the figures. The render already has the final colours, so
    /// it is plain white.
    /// </summary>
    internal static Color TomUI => Color.white;

    private static float corpoDoJogoEm = -10f;
    private static bool semCorpoDoJogo;

    /// <summary>
    /// True when the game has no skinned body of its own on the scene (no SkinnedMeshRenderer is
    /// alive), rechecked at most every 2 s. Corpo.Feminino reads it, so it must not read Corpo.
    /// </summary>
    internal static bool SemCorpoDoJogo
    {
        get
        {
            if (Time.unscaledTime - corpoDoJogoEm > 2f)
            {
                corpoDoJogoEm = Time.unscaledTime;
                try { semCorpoDoJogo = Object.FindObjectsOfType(Il2CppType.Of<SkinnedMeshRenderer>()).Length == 0; }
                catch { semCorpoDoJogo = true; }
            }
            return semCorpoDoJogo;
        }
    }

    // ---------------- carga ----------------

    /// <summary>
    /// Idempotent and incremental: the first call resolves the slot files and starts their
    /// readers; every call then builds parts for at most Orcamento ms and updates Pronto and
    /// Falhou. The slot files are resolved again every 2 s, so a body dropped into the folder or a
    /// gender reported later is picked up.
    /// </summary>
    internal static void Garantir()
    {
        if (Time.unscaledTime >= conferirEm)
        {
            conferirEm = Time.unscaledTime + 2f;
            ConferirArquivos();
        }
        if (!Rig()) { Pronto = false; Falhou = true; return; }
        for (var i = 0; i < Alvos.Length; i++) Alvo(i);

        // Avanca as leituras pendentes dentro do orcamento do quadro.
        var relogio = Stopwatch.StartNew();
        foreach (var m in modelos.Values)
        {
            if (m.Terminado) continue;
            if (relogio.ElapsedMilliseconds >= Orcamento) break;
            if (!m.Leitura.Avancar(Math.Max(0, Orcamento - relogio.ElapsedMilliseconds))) continue;
            m.Terminado = true;
            Montar(m);
        }

        // Cada vaga passa para o arquivo resolvido assim que ele fica pronto; um arquivo que falhou
        // deixa a vaga com o corpo que ela ja tinha.
        var pendente = false;
        for (var v = 0; v < Corpo.Vagas; v++)
        {
            if (arquivoDaVaga[v] == null || !modelos.TryGetValue(arquivoDaVaga[v], out var m)) continue;
            if (m.Valido) ativo[v] = m;
            else if (!m.Terminado && ativo[v] == null) pendente = true;
        }
        var algum = ativo.Any(m => m != null && m.Valido);
        Pronto = algum && !pendente && Alvos.All(a => a != null);
        Falhou = !Pronto && !pendente && !algum;
        if (Falhou && !avisouIndisponivel)
        {
            avisouIndisponivel = true;
            Plugin.Escrever("boneco: nenhum corpo 3D disponivel (previas desligadas)");
        }
        if (!Falhou) avisouIndisponivel = false;
    }

    // Resolve o arquivo de cada vaga e comeca a ler os que ainda nao tem leitura.
    private static void ConferirArquivos()
    {
        // Sem nenhum arquivo, Corpo.Arquivo devolveria um caminho que nao existe.
        if (!Corpo.Disponivel)
        {
            for (var v = 0; v < Corpo.Vagas; v++) arquivoDaVaga[v] = null;
            return;
        }
        for (var v = 0; v < Corpo.Vagas; v++)
        {
            var arquivo = Corpo.Arquivo(v);
            arquivoDaVaga[v] = arquivo;
            if (modelos.ContainsKey(arquivo)) continue;
            // Os objetos que a leitura cria ficam a sessao inteira, como o corpo: a lista nao e guardada.
            modelos[arquivo] = new Modelo { Arquivo = arquivo, Leitura = new Corpo.Leitura(arquivo, new List<Object>()) };
            Plugin.Escrever($"boneco: lendo o corpo '{arquivo}' (vaga {v})");
        }
    }

    /// <summary>
    /// Turns a finished reader into hidden scene objects: one child per part under a root that
    /// the draws move and turn. Kit parts share the kit material; the others get a material per
    /// texture, opaque or cut out by alpha.
    /// </summary>
    private static void Montar(Modelo m)
    {
        var l = m.Leitura;
        if (l.Erro != null)
        {
            Plugin.Escrever($"boneco: corpo '{m.Arquivo}' ilegivel ({l.Erro.Message})");
            return;
        }
        if (l.Partes.Count == 0)
        {
            Plugin.Escrever($"boneco: corpo '{m.Arquivo}' sem partes utilizaveis");
            return;
        }
        // O corpo gira em torno do eixo vertical que passa pelo centro da caixa de todas as
        // partes; o raio cobre os cantos da caixa em qualquer angulo.
        var caixa = l.Partes[0].Malha.bounds;
        foreach (var parte in l.Partes) caixa.Encapsulate(parte.Malha.bounds);
        m.Base = caixa.min.y;
        m.Altura = l.Altura > 0f ? l.Altura : caixa.size.y;
        var eixo = new Vector3(caixa.center.x, 0f, caixa.center.z);
        m.Raio = Mathf.Sqrt(caixa.extents.x * caixa.extents.x + caixa.extents.z * caixa.extents.z);

        m.Raiz = Objeto("FMKitSwitcher corpo " + System.IO.Path.GetFileName(m.Arquivo));
        var materiais = new Dictionary<(Texture2D, bool), Material>();
        foreach (var parte in l.Partes)
        {
            Material mat;
            if (parte.Kit) mat = matKit;
            else if (!materiais.TryGetValue((parte.Textura, parte.Recorte), out mat))
            {
                mat = NovoMaterial(parte.Recorte ? shaderRecorte : shaderOpaco, "FMKitSwitcher corpo " + parte.Png, parte.Recorte);
                mat.mainTexture = parte.Textura;
                materiais[(parte.Textura, parte.Recorte)] = mat;
            }
            var go = Objeto("FMKitSwitcher corpo " + parte.Nome);
            go.transform.SetParent(m.Raiz.transform, false);
            go.transform.localPosition = -eixo;
            go.AddComponent<MeshFilter>().sharedMesh = parte.Malha;
            go.AddComponent<MeshRenderer>().sharedMaterial = mat;
            go.SetActive(true);   // so a raiz liga e desliga o corpo
            m.Pecas++;
        }
        Plugin.Escrever($"boneco: corpo '{m.Arquivo}' pronto: {m.Pecas} parte(s), altura {m.Altura:0.##}, em {l.Relogio.ElapsedMilliseconds} ms");
    }

    // Camera, materiais e a bola: criados uma vez e guardados entre partidas.
    private static bool Rig()
    {
        if (semShader) return false;
        if (shaderOpaco == null)
        {
            // Os nomes vao dos unlit classicos, que todo pipeline desenha, aos que o jogo sempre inclui.
            shaderOpaco = AcharShader("Unlit/Texture", "Universal Render Pipeline/Unlit", "HDRP/Unlit", "UI/Default", "Sprites/Default");
            shaderRecorte = AcharShader("Unlit/Transparent Cutout", "Universal Render Pipeline/Unlit", "HDRP/Unlit", "Sprites/Default", "UI/Default") ?? shaderOpaco;
            if (shaderOpaco == null)
            {
                semShader = true;
                Plugin.Escrever("boneco: nenhum shader para desenhar os corpos");
                return false;
            }
        }
        if (matKit == null) matKit = NovoMaterial(shaderOpaco, "FMKitSwitcher corpo kit", false);
        if (matBola == null) matBola = NovoMaterial(shaderOpaco, "FMKitSwitcher bola", false);
        if (camera == null)
        {
            if (objCamera != null) Object.Destroy(objCamera);
            objCamera = Objeto("FMKitSwitcher camera 3D");
            objCamera.SetActive(true);
            camera = objCamera.AddComponent<Camera>();
            // Desligada: so desenha quando Render() e chamado, e so a camada propria.
            camera.enabled = false;
            camera.clearFlags = CameraClearFlags.SolidColor;
            camera.backgroundColor = new Color(0f, 0f, 0f, 0f);
            camera.cullingMask = 1 << Camada;
            camera.orthographic = false;
            camera.fieldOfView = Campo;
            camera.allowHDR = false;
            camera.allowMSAA = true;
        }
        if (objBola == null)
        {
            objBola = Objeto("FMKitSwitcher bola 3D");
            filtroBola = objBola.AddComponent<MeshFilter>();
            objBola.AddComponent<MeshRenderer>().sharedMaterial = matBola;
        }
        return true;
    }

    private static Shader AcharShader(params string[] nomes)
    {
        foreach (var n in nomes)
        {
            var s = Shader.Find(n);
            if (s != null) return s;
        }
        return null;
    }

    /// <summary>
    /// A cut-out material discards pixels under half alpha: _Cutoff for the classic shaders,
    /// _AlphaClip with its keyword for the pipeline ones. Missing properties are ignored by Unity.
    /// </summary>
    private static Material NovoMaterial(Shader shader, string nome, bool recorte)
    {
        var m = new Material(shader) { name = nome, hideFlags = HideFlags.HideAndDontSave };
        if (recorte)
        {
            m.SetFloat("_Cutoff", 0.5f);
            m.SetFloat("_AlphaClip", 1f);
            m.EnableKeyword("_ALPHATEST_ON");
            m.renderQueue = 2450;
        }
        return m;
    }

    // Objeto escondido, na camada propria, que sobrevive a troca de cena e comeca desligado.
    private static GameObject Objeto(string nome)
    {
        var go = new GameObject(nome) { hideFlags = HideFlags.HideAndDontSave, layer = Camada };
        Object.DontDestroyOnLoad(go);
        go.SetActive(false);
        return go;
    }

    // ---------------- alvos ----------------

    // Cria (ou recria) o alvo de um lado; devolve true quando precisou refazer.
    private static bool Alvo(int lado)
    {
        var rt = Alvos[lado];
        if (rt != null && rt.IsCreated()) return false;
        if (rt == null)
        {
            rt = new RenderTexture(LarguraAlvo, AlturaAlvo, 24, RenderTextureFormat.ARGB32)
            {
                antiAliasing = 4, filterMode = FilterMode.Bilinear,
                name = "FMKitSwitcher boneco " + lado, hideFlags = HideFlags.DontUnloadUnusedAsset,
            };
            Alvos[lado] = rt;
        }
        rt.Create();
        Geracao++;
        return true;
    }

    /// <summary>
    /// Called every frame while the window is open: remakes a target that was destroyed or lost
    /// its GPU memory (Geracao goes up, so the window rebinds and redraws). The open window calls
    /// only this each frame, so it also keeps the body load going until Pronto.
    /// </summary>
    internal static void RevalidarAlvos()
    {
        var refeito = false;
        for (var i = 0; i < Alvos.Length; i++)
            if (Alvo(i)) refeito = true;   // um alvo destruido conta como nulo e e refeito
        if (refeito) Plugin.Escrever($"boneco: alvos refeitos (geracao {Geracao})");
        if (!Pronto) Garantir();
    }

    /// <summary>
    /// One draw of every loaded body into a figure target, so meshes, textures and shaders are on
    /// the GPU before the first opening. Runs once; later calls return at once.
    /// </summary>
    internal static void Aquecer()
    {
        if (aquecido || !Pronto) return;
        aquecido = true;
        var sw = Stopwatch.StartNew();
        foreach (var m in ativo.Distinct())
            if (m != null && m.Valido) DesenharCorpo(m, null, 0f, Alvos[0], Moldura.Inteiro);
        Plugin.Escrever($"boneco: aquecido em {sw.ElapsedMilliseconds} ms");
    }

    /// <summary>
    /// End of a match: forgets the cached scene check and resolves the slot files again on the
    /// next Garantir (the next match may have another gender). Every draw already lets go of the
    /// kit, ball mesh, texture and target it was given, so nothing of the match is held. The
    /// bodies, camera and targets stay.
    /// </summary>
    internal static void LiberarEkit()
    {
        corpoDoJogoEm = -10f;
        conferirEm = 0f;
        Plugin.Escrever("boneco: liberado o que a partida deixou (corpos mantidos)");
    }

    // ---------------- desenho ----------------

    // Como enquadrar o corpo: inteiro, figura (da canela para cima) ou miniatura (o tronco).
    private enum Moldura { Inteiro, Figura, Miniatura }

    /// <summary>
    /// Draws the body of slot vaga (Corpo.Casa..Corpo.Arbitro; out of range means Casa) wearing
    /// kit, turned anguloGraus (0 front, 180 back), into alvo. inteiro frames head to feet;
    /// otherwise the figure is framed from the shins up. False while the bodies are not ready or
    /// without a target, so the caller retries.
    /// </summary>
    internal static bool Desenhar(Texture kit, float anguloGraus, RenderTexture alvo, bool inteiro, int vaga)
    {
        if (!Pronto) Garantir();
        if (!Pronto || alvo == null) return false;
        var m = CorpoDaVaga(vaga);
        return m != null && DesenharCorpo(m, kit, anguloGraus, alvo, inteiro ? Moldura.Inteiro : Moldura.Figura);
    }

    /// <summary>
    /// Kit thumbnail: the home outfield body, framed on the torso. False only while the bodies
    /// are loading (or with no target), which the thumbnail queue treats as "next frame".
    /// </summary>
    internal static bool DesenharMini(Texture kit, RenderTexture alvo, float anguloGraus)
    {
        if (!Pronto) Garantir();
        if (!Pronto || alvo == null) return false;
        var m = CorpoDaVaga(Corpo.Casa);
        return m != null && DesenharCorpo(m, kit, anguloGraus, alvo, Moldura.Miniatura);
    }

    /// <summary>
    /// Draws a ball mesh with its texture, spun anguloGraus around the vertical and tipped a
    /// little towards the camera, framed by the sphere around the mesh's bounds. Needs no body.
    /// The mesh and texture are not kept after the call.
    /// </summary>
    internal static bool DesenharBola(Mesh malha, Texture cor, float anguloGraus, RenderTexture alvo)
    {
        if (malha == null || alvo == null || !Rig()) return false;
        var b = malha.bounds;
        var raio = Mathf.Max(b.extents.magnitude, 0.0001f);
        var giro = Quaternion.Euler(15f, 0f, 0f) * Quaternion.Euler(0f, anguloGraus, 0f);
        // O centro da caixa cai na origem, para a bola girar no lugar.
        objBola.transform.rotation = giro;
        objBola.transform.position = Origem - giro * b.center;
        filtroBola.sharedMesh = malha;
        matBola.mainTexture = cor;
        // A esfera cabe no menor dos dois angulos de visao (o vertical ou o horizontal).
        var aspecto = alvo.width / (float)alvo.height;
        var tanV = MathF.Tan(Campo * 0.5f * Mathf.Deg2Rad);
        var meio = MathF.Atan(Mathf.Min(tanV, tanV * aspecto));
        var d = raio * 1.04f / MathF.Sin(meio);
        objBola.SetActive(true);
        try { Fotografar(alvo, Origem + new Vector3(0f, 0f, d), d - raio, d + raio); }
        finally
        {
            objBola.SetActive(false);
            filtroBola.sharedMesh = null;
            matBola.mainTexture = null;
        }
        return true;
    }

    // O corpo da vaga; uma vaga sem corpo proprio usa o da casa ou qualquer um que carregou.
    private static Modelo CorpoDaVaga(int vaga)
    {
        if (vaga < 0 || vaga >= Corpo.Vagas) vaga = Corpo.Casa;
        var m = ativo[vaga];
        if (m != null && m.Valido) return m;
        if (ativo[Corpo.Casa] is { Valido: true } casa) return casa;
        return ativo.FirstOrDefault(x => x != null && x.Valido);
    }

    /// <summary>
    /// Turns the body around its axis at the origin and frames a band of its height: the camera
    /// backs off until the band fits the vertical view and, for the whole body and the figure, the
    /// body's radius fits the horizontal view of the target's aspect ratio.
    /// </summary>
    private static bool DesenharCorpo(Modelo m, Texture kit, float anguloGraus, RenderTexture alvo, Moldura moldura)
    {
        if (m.Raiz == null) return false;
        var (de, ate, margem) = moldura switch
        {
            Moldura.Inteiro => (0f, 1f, 1.06f),
            Moldura.Figura => (0.18f, 1f, 1.04f),
            _ => (0.40f, 0.86f, 1f),
        };
        var y0 = m.Base + m.Altura * de;
        var y1 = m.Base + m.Altura * ate;
        var aspecto = alvo.width / (float)alvo.height;
        var tanV = MathF.Tan(Campo * 0.5f * Mathf.Deg2Rad);
        var d = (y1 - y0) * 0.5f * margem / tanV;
        if (moldura != Moldura.Miniatura) d = Mathf.Max(d, m.Raio * margem / (tanV * aspecto));
        // Medida ate o eixo; somar o raio enquadra a frente do corpo, que fica mais perto.
        d += moldura == Moldura.Miniatura ? m.Raio * 0.3f : m.Raio;

        m.Raiz.transform.position = Origem;
        m.Raiz.transform.rotation = Quaternion.Euler(0f, anguloGraus, 0f);
        matKit.mainTexture = kit;
        m.Raiz.SetActive(true);
        try { Fotografar(alvo, Origem + new Vector3(0f, (y0 + y1) * 0.5f, d), d - m.Raio * 1.5f, d + m.Raio * 1.5f); }
        finally
        {
            m.Raiz.SetActive(false);
            matKit.mainTexture = null;
        }
        return true;
    }

    /// <summary>
    /// Places the camera at posicao looking down -Z (the body's front faces +Z), fits the clip
    /// planes around the subject and renders once into alvo, cleared to transparent.
    /// </summary>
    private static void Fotografar(RenderTexture alvo, Vector3 posicao, float perto, float longe)
    {
        if (!alvo.IsCreated()) alvo.Create();
        camera.transform.position = posicao;
        camera.transform.rotation = Quaternion.Euler(0f, 180f, 0f);
        camera.nearClipPlane = Mathf.Max(0.01f, perto * 0.5f);
        camera.farClipPlane = Mathf.Max(camera.nearClipPlane + 0.1f, longe * 1.5f);
        camera.targetTexture = alvo;
        camera.aspect = alvo.width / (float)alvo.height;
        try { camera.Render(); }
        finally { camera.targetTexture = null; }
    }
}
