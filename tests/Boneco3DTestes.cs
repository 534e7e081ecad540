using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using FMKitSwitcher;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace Testes;

/// <summary>The 3D figures: body files, their parts, and how the preview camera frames a body or a ball.</summary>
[Collection("plugin")]
public class Boneco3DTestes
{
    /// <summary>The folder becomes the plug-in's (its body/ folder is returned), the match is male and the 2-s rechecks are due.</summary>
    static string Usar(string pasta)
    {
        Plugin.Pasta = Path.Combine(pasta, "kits");
        Fabrica.Feminina = false;
        Hospedeiro.Motor.Tempo += 5f;
        return Path.Combine(pasta, "body");
    }

    /// <summary>Runs Garantir until the condition holds (the bodies load on a worker task).</summary>
    static void Esperar(Func<bool> pronto)
    {
        var fim = DateTime.UtcNow.AddSeconds(10);
        while (!pronto())
        {
            Assert.True(DateTime.UtcNow < fim, "o corpo nao carregou");
            Boneco3D.Garantir();
            Thread.Sleep(2);
        }
    }

    static GameObject Objeto(string nome) => Object.FindObjectsOfType<GameObject>().LastOrDefault(g => g.name == nome);
    static Camera Camera() => Object.FindObjectsOfType<Camera>().Single(c => c.gameObject.name == "FMKitSwitcher camera 3D");

    /// <summary>A box .obj between two corners.</summary>
    static string Caixa(Vector3 a, Vector3 b)
    {
        var s = new StringBuilder("o caixa\nvt 0 0\nvt 1 0\nvt 1 1\nvt 0 1\n");
        for (int i = 0; i < 8; i++) s.Append(FormattableString.Invariant($"v {((i & 1) == 0 ? a.x : b.x)} {((i & 2) == 0 ? a.y : b.y)} {((i & 4) == 0 ? a.z : b.z)}\n"));
        foreach (var f in new[] { "1 2 4 3", "5 7 8 6", "1 5 6 2", "3 4 8 7", "1 3 7 5", "2 6 8 4" })
            s.Append("f ").Append(string.Join(" ", f.Split(' ').Select((v, i) => $"{v}/{i + 1}"))).Append('\n');
        return s.ToString();
    }

    static byte[] Texto(string s) => Encoding.UTF8.GetBytes(s);

    /// <summary>
    /// How far out the points fall in the camera's view of a target of that size: 1 is the edge
    /// (the camera looks down -Z). Every point must also lie between the clip planes.
    /// </summary>
    static float Encaixe(RenderTexture alvo, IEnumerable<Vector3> pontos)
    {
        var c = Camera();
        var olhar = c.transform.rotation * new Vector3(0f, 0f, 1f);
        Assert.True(olhar.z < -0.999f, "a camera deve olhar para -Z");
        float tanV = MathF.Tan(c.fieldOfView * 0.5f * Mathf.Deg2Rad), tanH = tanV * alvo.width / alvo.height, pior = 0f;
        var cam = c.transform.position;
        foreach (var p in pontos)
        {
            var prof = cam.z - p.z;
            Assert.InRange(prof, c.nearClipPlane, c.farClipPlane);
            pior = Math.Max(pior, Math.Max(Math.Abs(p.x - cam.x) / (prof * tanH), Math.Abs(p.y - cam.y) / (prof * tanV)));
        }
        return pior;
    }

    static IEnumerable<Vector3> Cantos(Bounds b) => Enumerable.Range(0, 8).Select(i =>
        new Vector3((i & 1) == 0 ? b.min.x : b.max.x, (i & 2) == 0 ? b.min.y : b.max.y, (i & 4) == 0 ? b.min.z : b.max.z));

    [Fact]
    public void CorpoEmbutidoCarregaEDesenhaOKitNosDoisLados()
    {
        Usar(Apoio.PastaNova());                               // no body/ folder: the one in the DLL
        Esperar(() => Boneco3D.Pronto && Objeto("FMKitSwitcher corpo corpo") != null);

        Assert.False(Boneco3D.Falhou);
        Assert.Equal("FMKitSwitcher corpo kit", Objeto("FMKitSwitcher corpo corpo").GetComponent<MeshRenderer>().sharedMaterial.name);
        Assert.Equal(new[] { (480, 720), (480, 720) }, Boneco3D.Alvos.Select(a => (a.width, a.height)));
        Assert.NotSame(Boneco3D.Alvos[0], Boneco3D.Alvos[1]);
        var kit = new Texture2D(8, 8) { name = "kit teste" };
        int antes = Camera().Renderizacoes;
        Assert.True(Boneco3D.Desenhar(kit, 0f, Boneco3D.Alvos[0], false, FMKitSwitcher.Corpo.Casa));
        Assert.True(Boneco3D.Desenhar(kit, 180f, Boneco3D.Alvos[1], false, FMKitSwitcher.Corpo.Fora));
        Assert.True(Boneco3D.DesenharMini(kit, new RenderTexture(224, 196, 24), 25f));
        Assert.False(Boneco3D.Desenhar(kit, 0f, null, false, FMKitSwitcher.Corpo.Casa));
        Assert.Equal(antes + 3, Camera().Renderizacoes);
    }

    [Fact]
    public void CadaVagaCaiNoCorpoDaPastaOuEmbutidoNaOrdemDoJogo()
    {
        var body = Usar(Apoio.PastaNova());
        string[] Vagas() => Enumerable.Range(0, FMKitSwitcher.Corpo.Vagas).Select(FMKitSwitcher.Corpo.Arquivo).ToArray();
        var antes = Fabrica.Feminina;
        try
        {
            Assert.All(Vagas(), a => Assert.Equal("embutido/body.fmbody", a));
            Directory.CreateDirectory(body);
            foreach (var n in new[] { "body.fmbody", "body_away.fmbody", "body_goalkeeper.fmbody", "body_women.fmbody", "body_women_goalkeeper.fmbody" })
                File.WriteAllText(Path.Combine(body, n), "");

            // home, away, home goalkeeper, away goalkeeper (-> away -> home), referee (-> home); the folder beats the DLL
            Assert.Equal(new[] { "body.fmbody", "body_away.fmbody", "body_goalkeeper.fmbody", "body_away.fmbody", "body.fmbody" }.Select(n => Path.Combine(body, n)), Vagas());
            Fabrica.Feminina = true;                           // no women's referee: the referee keeps the men's chain
            Assert.Equal(new[] { "body_women.fmbody", "body_women.fmbody", "body_women_goalkeeper.fmbody", "body_women.fmbody", "body.fmbody" }.Select(n => Path.Combine(body, n)), Vagas());
            foreach (var n in new[] { "body_women.fmbody", "body_women_goalkeeper.fmbody" }) File.Delete(Path.Combine(body, n));
            Assert.Equal(Path.Combine(body, "body_goalkeeper.fmbody"), FMKitSwitcher.Corpo.Arquivo(FMKitSwitcher.Corpo.GoleiroCasa));
        }
        finally { Fabrica.Feminina = antes; }
    }

    [Fact]
    public void PartesDoFmbodyKitVesteOUniformeERecorteCortaPeloAlfa()
    {
        var body = Usar(Apoio.PastaNova());
        var png = Figuras.Png(4, 4, _ => new Color32(200, 150, 120, 255));
        var obj = Texto(Caixa(new Vector3(-0.2f, 0f, -0.1f), new Vector3(0.2f, 1.7f, 0.1f)));
        Figuras.Zip(Path.Combine(body, "body.fmbody"), ("info.txt", Texto("altura=1.7\r\nparte=pele|pele.obj|pele.png\nparte=camisa|pele.obj||kit\n" +
            "parte=cabelo|pele.obj|pele.png|recorte\nparte=faltando|falta.obj|pele.png\nparte=curta|pele.obj\n")),
            ("pele.obj", obj), ("pele.png", png));

        Esperar(() => Objeto("FMKitSwitcher corpo camisa") != null);

        Material Mat(string parte) => Objeto("FMKitSwitcher corpo " + parte).GetComponent<MeshRenderer>().sharedMaterial;
        Assert.Equal("FMKitSwitcher corpo kit", Mat("camisa").name);
        Assert.Null(Mat("camisa").mainTexture);                // the kit comes with each draw
        Assert.Equal(("Unlit/Texture", 4), (Mat("pele").shader.name, Mat("pele").mainTexture.width));
        Assert.Equal(("Unlit/Transparent Cutout", 2450, 0.5f), (Mat("cabelo").shader.name, Mat("cabelo").renderQueue, Mat("cabelo").GetFloat("_Cutoff")));
        Assert.Same(Mat("pele").mainTexture, Mat("cabelo").mainTexture);   // one texture a PNG
        Assert.Null(Objeto("FMKitSwitcher corpo faltando"));
        Assert.Null(Objeto("FMKitSwitcher corpo curta"));
        var raiz = Objeto("FMKitSwitcher corpo camisa").transform.parent;
        Assert.Equal(3, Object.FindObjectsOfType<GameObject>().Count(g => g.transform.parent == raiz));
    }

    [Fact]
    public void ACameraEnquadraCorpoEBolaPelaCaixaEPeloFormatoDoAlvo()
    {
        // A body off the origin, framed whole: by its height in the window's target, by its width in a narrow one.
        var body = Usar(Apoio.PastaNova());
        Figuras.Zip(Path.Combine(body, "body.fmbody"), ("info.txt", Texto("altura=1.8\nparte=moldura|m.obj||kit\n")),
            ("m.obj", Texto(Caixa(new Vector3(2.5f, 0.4f, -0.3f), new Vector3(3.5f, 2.2f, 0.1f)))));
        Esperar(() => Objeto("FMKitSwitcher corpo moldura") != null);
        var parte = Objeto("FMKitSwitcher corpo moldura").transform;
        var malha = parte.GetComponent<MeshFilter>().sharedMesh;
        foreach (var alvo in new[] { Boneco3D.Alvos[0], new RenderTexture(160, 720, 24) })
        {
            // Turned a quarter, the body keeps its distance (it does not zoom while it turns): its narrow side fills less.
            var encaixes = new[] { 0f, 90f }.Select(angulo =>
            {
                Assert.True(Boneco3D.Desenhar(null, angulo, alvo, true, FMKitSwitcher.Corpo.Casa));
                var raiz = parte.parent;
                return Encaixe(alvo, Cantos(malha.bounds).Select(c => raiz.position + raiz.rotation * (parte.localPosition + c)));
            }).ToList();
            Assert.All(encaixes, e => Assert.InRange(e, 0.3f, 1f));
            Assert.InRange(encaixes.Max(), 0.8f, 1f);
        }

        // A ball off the origin is centred and fills the frame, whichever side of the target is the shorter.
        var bola = Objeto("FMKitSwitcher bola 3D").transform;
        var m = new Mesh { vertices = Cantos(new Bounds(new Vector3(10f, 2f, -3f), new Vector3(0.22f, 0.22f, 0.22f))).ToArray() };
        foreach (var alvo in new[] { new RenderTexture(640, 360, 24), new RenderTexture(72, 96, 24) })
        {
            Assert.True(Boneco3D.DesenharBola(m, null, 30f, alvo));
            Assert.InRange(Encaixe(alvo, Cantos(m.bounds).Select(c => bola.position + bola.rotation * c)), 0.5f, 1f);
        }
    }
}
