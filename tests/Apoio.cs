/*
 * Test helpers shared by every test file: the game stand-in program run on a plug-in folder with a
 * script of typed commands, as a user would from the README's start command; the folders it reads;
 * small PNG and zip files made in code.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using UnityEngine;

namespace Testes;

public static class Apoio
{
    /// <summary>A fresh, empty plug-in folder under the system's temp folder.</summary>
    public static string PastaNova()
    {
        var p = Path.Combine(Path.GetTempPath(), "fmks-" + Guid.NewGuid().ToString("N")[..8]);
        Directory.CreateDirectory(p);
        return p;
    }

    /// <summary>A fresh plug-in folder whose config.txt holds the lines given (the first that is not idioma= names the user's Kits folder).</summary>
    public static string PastaCom(params string[] config)
    {
        var p = PastaNova();
        File.WriteAllLines(Path.Combine(p, "config.txt"), config);
        return p;
    }

    /// <summary>A fresh user's Kits folder holding only Flamengo's (322) home kit, enough for the menu to show.</summary>
    public static string KitsFlamengo()
    {
        var k = Path.Combine(PastaNova(), "Kits");
        Arquivo(k, "3D/Brazil/Flamengo (322)/322_home_3d.png");
        return k;
    }

    /// <summary>A file at the path below raiz (folders made), empty unless told: the catalogue reads names only.</summary>
    public static string Arquivo(string raiz, string rel, string texto = "")
    {
        var p = Path.Combine(raiz, rel.Replace('/', Path.DirectorySeparatorChar));
        Directory.CreateDirectory(Path.GetDirectoryName(p));
        File.WriteAllText(p, texto);
        return p;
    }

    /// <summary>Runs one of the game's coroutines to its end.</summary>
    public static void Conduzir(IEnumerator e) { while (e.MoveNext()) { } }

    /// <summary>Starts Jogo on the folder, types the commands (then sair) and returns its output.</summary>
    public static string Rodar(string pasta, params string[] comandos) => RodarCom(null, pasta, comandos);

    /// <summary>Rodar with the update address (FMKITSWITCHER_UPDATE_BASE) in the program's environment.</summary>
    public static string RodarCom(string enderecoAtualizacao, string pasta, params string[] comandos)
    {
        var psi = new ProcessStartInfo("dotnet", $"\"{Path.Combine(AppContext.BaseDirectory, "Jogo.dll")}\" \"{pasta}\"")
        {
            RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false,
        };
        if (enderecoAtualizacao != null) psi.Environment["FMKITSWITCHER_UPDATE_BASE"] = enderecoAtualizacao;
        using var p = Process.Start(psi);
        var erro = p.StandardError.ReadToEndAsync();
        var saida = p.StandardOutput.ReadToEndAsync();
        foreach (var c in comandos) p.StandardInput.WriteLine(c);
        p.StandardInput.WriteLine("sair");
        p.StandardInput.Close();
        if (!p.WaitForExit(120_000)) { p.Kill(true); throw new TimeoutException("Jogo nao terminou"); }
        return saida.Result + erro.Result;
    }
}

/// <summary>Small PNGs and zips for test data, written and read back through the stb libraries the stand-in uses.</summary>
internal static class Figuras
{
    public static readonly Color32 Vermelho = new(220, 20, 20, 255), Azul = new(20, 40, 220, 255), Verde = new(20, 200, 40, 255),
        Amarelo = new(240, 220, 10, 255), Ciano = new(10, 220, 230, 255), Magenta = new(230, 20, 200, 255);

    /// <summary>A w x h PNG whose pixel i (row by row from the top-left) has the colour given.</summary>
    public static byte[] Png(int w, int h, Func<int, Color32> cor)
    {
        var px = new byte[w * h * 4];
        for (int i = 0; i < w * h; i++) { var c = cor(i); px[4 * i] = c.r; px[4 * i + 1] = c.g; px[4 * i + 2] = c.b; px[4 * i + 3] = c.a; }
        using var m = new MemoryStream();
        new StbImageWriteSharp.ImageWriter().WritePng(px, w, h, StbImageWriteSharp.ColorComponents.RedGreenBlueAlpha, m);
        return m.ToArray();
    }

    /// <summary>The bytes written at the path (folder made); returns the path.</summary>
    public static string Gravar(string caminho, byte[] dados)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(caminho));
        File.WriteAllBytes(caminho, dados);
        return caminho;
    }

    /// <summary>A w x h PNG of one colour at the path (folder made); returns the path.</summary>
    public static string Solida(string caminho, Color32 c, int w = 64, int h = 64) => Gravar(caminho, Png(w, h, _ => c));

    /// <summary>The pixels of a PNG file, row by row from the top-left, and its width.</summary>
    public static (Color32[] Px, int W) Ler(string caminho)
    {
        var img = StbImageSharp.ImageResult.FromMemory(File.ReadAllBytes(caminho), StbImageSharp.ColorComponents.RedGreenBlueAlpha);
        var d = img.Data;
        return (Enumerable.Range(0, img.Width * img.Height).Select(i => new Color32(d[4 * i], d[4 * i + 1], d[4 * i + 2], d[4 * i + 3])).ToArray(), img.Width);
    }

    /// <summary>The pixel at (x, y), counted from the top-left, of a PNG file.</summary>
    public static Color32 Pixel(string caminho, int x, int y)
    {
        var (px, w) = Ler(caminho);
        return px[y * w + x];
    }

    /// <summary>A readable 64 x 64 texture of one colour, as the game hands the plug-in.</summary>
    public static Texture2D Textura(string nome, Color32 c)
    {
        var t = new Texture2D(64, 64, TextureFormat.RGBA32, false) { name = nome };
        t.SetPixels32(Enumerable.Repeat(c, 64 * 64).ToArray());
        t.Apply(false);
        return t;
    }

    /// <summary>A zip (a .fmball, a .fmbody) of the entries given at the path (folder made).</summary>
    public static void Zip(string caminho, params (string Nome, byte[] Dados)[] itens)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(caminho));
        using var z = ZipFile.Open(caminho, ZipArchiveMode.Create);
        foreach (var (nome, dados) in itens)
            using (var s = z.CreateEntry(nome).Open()) s.Write(dados);
    }
}
