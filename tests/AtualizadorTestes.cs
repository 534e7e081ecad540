/*
 * Checks the plug-in's update check in two ways: by running the Jogo program against small local
 * HTTP servers, and by calling Atualizador's private members through reflection. Servidor answers
 * every request with whatever Status and Corpo hold at that moment, and Manifesto builds the JSON
 * body it serves. The unit tests change Atualizador.Estado and the FMKITSWITCHER_UPDATE_BASE
 * variable, which the whole process shares, so they sit in the "plugin" xUnit collection and run
 * one at a time with the other tests there.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using FMKitSwitcher;
using Xunit;

namespace Testes;

public class AtualizadorProgramaTestes
{
    /// <summary>
    /// Wrapped in Task.Run because RodarCom blocks until its process exits, and this is what lets
    /// the three programs run side by side.
    /// </summary>
    static Task<string> Rodar(string pasta, string endereco, params string[] comandos) => Task.Run(() => Apoio.RodarCom(endereco, pasta, comandos));

    [Fact]
    public async Task OsTresDesfechosPeloPrograma()
    {
        using var novo = new AtualizadorTestes.Servidor();
        // The 9.9.9 offer is newer than the running plug-in. Its signature is the class's made-up
        // one, so the check refuses it.
        novo.Corpo = AtualizadorTestes.Manifesto("9.9.9", novo.Base + "FMKitSwitcher-9.9.9.zip");
        using var igual = new AtualizadorTestes.Servidor();
        // Offers the same version the assertions expect the running plug-in to report, so no
        // update should be announced.
        igual.Corpo = AtualizadorTestes.Manifesto("0.2.2", igual.Base + "FMKitSwitcher-0.2.2.zip");
        var kits = Apoio.KitsFlamengo();                   // the menu needs the club
        string[] pastas = { Apoio.PastaCom(kits), Apoio.PastaCom(kits), Apoio.PastaCom(kits) };
        // Leftover .old and .new files that the start is expected to remove.
        Apoio.Arquivo(pastas[0], "FMKitSwitcher.dll.old", "x");
        Apoio.Arquivo(pastas[0], "FMKitSwitcher.dll.new", "x");
        Apoio.Arquivo(pastas[0], "seen_version.txt", "0.2.1");    // updated since the last start
        Apoio.Arquivo(pastas[1], "seen_version.txt", Plugin.Versao); // started before in this version; pastas[2]: first start
        // The check runs 20 s after the start.
        var comandos = new[] { "esperar 22", "partida 322:Flamengo 100:Santos", "quadros 35", "clicar fmkitswitcher-menu", "quadros 40", "tela" };

        // Folder 0 gets a newer but unsigned offer, folder 1 gets the same version, and folder 2
        // gets a loopback address the test expects to fail.
        var s = await Task.WhenAll(
            Rodar(pastas[0], novo.Base, comandos),
            Rodar(pastas[1], igual.Base, comandos),
            Rodar(pastas[2], "http://127.0.0.1:1/", comandos));

        // The menu icon line followed by its coloured VisualElement. A newline after it means the
        // dot shows; " [none]" after it means it is hidden.
        const string Bolinha = @"image:FMKitSwitcher icone\n\s+VisualElement bg=#F2475AFF";
        Assert.Contains("atualizacao 9.9.9 ignorada: assinatura nao confere", s[0]);
        Assert.Matches(Bolinha + "\n", s[0]);
        // The menu still names the refused version.
        Assert.Contains("\"v0.2.2  →  v9.9.9\"", s[0]);
        Assert.Contains("Updated to v0.2.2", s[0]);
        Assert.Empty(Directory.GetFiles(pastas[0], "*.old").Concat(Directory.GetFiles(pastas[0], "*.new")));
        Assert.Equal(Plugin.Versao, File.ReadAllText(Path.Combine(pastas[0], "seen_version.txt"))); // announced once only

        Assert.DoesNotContain("atualizacao", s[1]);
        Assert.Matches(Bolinha + " \\[none\\]", s[1]);
        Assert.Matches("icone tique\n\\s+Label[^\n]*\"v0.2.2\"", s[1]);       // up to date: the tick shows

        Assert.Contains("atualizacao do plugin nao foi feita", s[2]);
        Assert.Matches(Bolinha + " \\[none\\]", s[2]);
        Assert.Matches("icone tique \\[none\\]\n\\s+Label[^\n]*\"v0.2.2\"", s[2]); // no connection: no tick
        Assert.DoesNotContain("Updated to", s[1] + s[2]);       // same version, first start: nothing to announce
    }
}

[Collection("plugin")]
public class AtualizadorTestes
{
    const BindingFlags Priv = BindingFlags.NonPublic | BindingFlags.Static;
    const string Sha = "00000000000000000000000000000000000000000000000000000000000000aa";
    static readonly string Assinatura = Convert.ToBase64String(new byte[64]);

    /// <summary>
    /// The anonymous type's property names become the JSON keys. The defaults give a well-formed
    /// manifest, so each test can break exactly one field.
    /// </summary>
    internal static string Manifesto(string versao, string url, long tamanho = 1000, string sha = Sha, string assinatura = null) =>
        JsonSerializer.Serialize(new { versao, url, sha256 = sha, tamanho_bytes = tamanho, assinatura = assinatura ?? Assinatura });

    /// <summary>A static file server on 127.0.0.1 answering every request with Status and Corpo.</summary>
    internal sealed class Servidor : IDisposable
    {
        readonly HttpListener escuta = new();
        public readonly string Base;
        public int Status = 200;
        public string Corpo = "";
        public Servidor()
        {
            // Port 0 makes the system pick a free port. The TcpListener is stopped so that
            // HttpListener can bind the same port.
            var t = new TcpListener(IPAddress.Loopback, 0); t.Start();
            Base = $"http://127.0.0.1:{((IPEndPoint)t.LocalEndpoint).Port}/"; t.Stop();
            escuta.Prefixes.Add(Base); escuta.Start();
            // Closing the listener in Dispose makes GetContextAsync throw, which ends this loop.
            _ = Task.Run(async () =>
            {
                while (true)
                {
                    HttpListenerContext c;
                    try { c = await escuta.GetContextAsync(); } catch { return; }
                    // Corpo and Status are read for each request, so a test can change them
                    // between calls.
                    var b = Encoding.UTF8.GetBytes(Corpo);
                    c.Response.StatusCode = Status; c.Response.OutputStream.Write(b); c.Response.Close();
                }
            });
        }
        public void Dispose() => escuta.Close();
    }

    static string Motivo(string manifesto)
    {
        // Deserialises into Atualizador's private nested Info type and calls its private static
        // MotivoInvalida, which returns the reason as text.
        var info = JsonSerializer.Deserialize(manifesto, typeof(Atualizador).GetNestedType("Info", BindingFlags.NonPublic));
        return (string)typeof(Atualizador).GetMethod("MotivoInvalida", Priv).Invoke(null, new[] { info });
    }

    [Fact]
    public void UmAnuncioSoPassaInteiro()
    {
        var producao = "https://download.example/kitswitcher/";
        // A hash that is not 64 hex digits.
        Assert.Equal("sha256 invalido", Motivo(Manifesto("9.9.9", producao + "a.zip", sha: "abc")));
        Assert.Equal("endereco inesperado", Motivo(Manifesto("9.9.9", "https://outro.example/a.zip")));
        // One byte over 50 MiB, which is 52,428,801.
        Assert.Equal("tamanho inesperado", Motivo(Manifesto("9.9.9", producao + "a.zip", tamanho: 50L * 1024 * 1024 + 1)));
        // An uppercase hash is normalised, not refused; the made-up signature still is.
        Assert.Equal("assinatura nao confere", Motivo(Manifesto("9.9.9", producao + "a.zip", sha: Sha.ToUpperInvariant())));
        // A signature that is not base64 gives the same refusal instead of an exception.
        Assert.Equal("assinatura nao confere", Motivo(Manifesto("9.9.9", producao + "a.zip", assinatura: "nao e base64!")));
    }

    static async Task<object> Verificar()
    {
        // The task's result type is private to Atualizador, so its Result is read through
        // reflection after the await.
        var t = (Task)typeof(Atualizador).GetMethod("VerificarAsync", Priv).Invoke(null, null);
        await t;
        return t.GetType().GetProperty("Result").GetValue(t);
    }

    [Fact]
    public async Task SoUm404NaoEFaltaDeConexao()
    {
        using var s = new Servidor();
        // Points the check at the local server. It is cleared in finally because the variable is
        // process-wide.
        Environment.SetEnvironmentVariable("FMKITSWITCHER_UPDATE_BASE", s.Base);
        try
        {
            // 404: nothing published yet, the state left for the check to end up to date; any other error: no connection
            foreach (var (status, estado) in new[] { (404, Atualizador.Situacao.Verificando), (503, Atualizador.Situacao.SemConexao) })
            {
                // Reset on each pass, since the assertion reads the state the check leaves behind.
                Atualizador.Estado = Atualizador.Situacao.Verificando;
                s.Status = status;
                Assert.Null(await Verificar());
                Assert.Equal(estado, Atualizador.Estado);
            }
        }
        finally { Environment.SetEnvironmentVariable("FMKITSWITCHER_UPDATE_BASE", null); }
    }
}
