/*
 * STAND-IN for the game and for BepInEx's IL2CPP loader. Given the plug-in folder, it puts the built
 * FMKitSwitcher.dll there, loads it from there, creates the [BepInPlugin] class, gives it a log that
 * writes to the console and to LogOutput.log in that folder, calls Load() and then runs the frame
 * loop while it reads one command a line from standard input. Commands are the static methods of
 * Programa marked [Comando("nome")], in this file and the others beside it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;

namespace Jogo;

[AttributeUsage(AttributeTargets.Method)]
public sealed class ComandoAttribute : Attribute
{
    public readonly string Nome;
    public ComandoAttribute(string nome) { Nome = nome; }
}

public static partial class Programa
{
    /// <summary>The plug-in folder given on the command line.</summary>
    public static string PastaPlugin;
    public static object Plugin;
    private static bool sair;

    public static int Main(string[] args)
    {
        CultureInfo.DefaultThreadCurrentCulture = CultureInfo.InvariantCulture;
        Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;
        if (args.Length < 1) { Console.Error.WriteLine("uso: Jogo <pasta do plug-in>"); return 2; }
        PastaPlugin = Path.GetFullPath(args[0]);
        Directory.CreateDirectory(PastaPlugin);
        var dll = Path.Combine(PastaPlugin, "FMKitSwitcher.dll");
        File.Copy(Path.Combine(AppContext.BaseDirectory, "FMKitSwitcher.dll"), dll, true);
        BepInEx.Paths.PluginPath = PastaPlugin;
        var asm = Assembly.LoadFrom(dll);
        var tipo = asm.GetTypes().First(t => t.GetCustomAttribute<BepInEx.BepInPlugin>() != null);
        var plugin = (BepInEx.Unity.IL2CPP.BasePlugin)Activator.CreateInstance(tipo);
        plugin.Log = new BepInEx.Logging.ManualLogSource(tipo.GetCustomAttribute<BepInEx.BepInPlugin>().Name, Path.Combine(PastaPlugin, "LogOutput.log"));
        Plugin = plugin;
        plugin.Load();
        var comandos = typeof(Programa).GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)
            .SelectMany(m => m.GetCustomAttributes<ComandoAttribute>().Select(a => (a.Nome, m)))
            .ToDictionary(p => p.Nome, p => p.m);
        string linha;
        while (!sair && (linha = Console.ReadLine()) != null)
        {
            var partes = linha.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (partes.Length == 0 || partes[0].StartsWith("#")) continue;
            if (!comandos.TryGetValue(partes[0], out var m)) { Console.WriteLine($"? comando desconhecido: {partes[0]}"); continue; }
            try { m.Invoke(null, new object[] { partes.Skip(1).ToArray() }); }
            catch (TargetInvocationException e) { Console.WriteLine($"! {partes[0]}: {e.InnerException?.Message}"); }
        }
        return 0;
    }

    [Comando("quadros")]
    private static void Quadros(string[] a) { int n = a.Length > 0 ? int.Parse(a[0]) : 1; for (int i = 0; i < n; i++) Hospedeiro.Motor.Rodar(); }

    [Comando("esperar")]
    private static void Esperar(string[] a)
    {
        var fim = DateTime.UtcNow.AddSeconds(double.Parse(a.Length > 0 ? a[0] : "1", CultureInfo.InvariantCulture));
        while (DateTime.UtcNow < fim) { Hospedeiro.Motor.Rodar(); Thread.Sleep(16); }
    }

    [Comando("sair")]
    private static void Sair(string[] a) => sair = true;
}
