/*
 * Test helper: runs the game stand-in program on a plug-in folder with a script of typed commands,
 * as a user would from the README's start command, and hands back what it printed.
 */
using System;
using System.Diagnostics;
using System.IO;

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
