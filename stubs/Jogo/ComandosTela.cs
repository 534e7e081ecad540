/*
 * STAND-IN for the game, not the real thing: the player at the screen, typed as commands.
 *   tela                       every live UIDocument's tree as text (Hospedeiro.Interface.Tela), then
 *                              what the tree does not show: "(USS)" lines for colours the game's style
 *                              sheet gives (set -> seen), and the colours the charts and the pass map hold
 *   clicar <nome>              clicks the first visible element of that name (else of that text; or
 *                              #RRGGBB[/n]: by background colour; image:<texture name>[/n]: by image)
 *   tecla <Key> [shift]        the key (UnityEngine.InputSystem.Key name) is pressed in the next frame,
 *                              and that one frame runs
 *   digitar <nome> <texto...>  types the rest of the line into the TextField of that name ("*": the
 *                              first visible TextField), one character a frame
 */
using System;
using System.Linq;
using FM.UI;
using Hospedeiro;
using UnityEngine.InputSystem;

namespace Jogo;

public static partial class Programa
{
    [Comando("tela")]
    private static void ComandoTela(string[] a)
    {
        var texto = Interface.Tela();
        Console.Write(texto.Length > 0 ? texto : "(nenhuma tela)\n");
        // What the tree does not show: the game's style sheet colours, and those the charts and the pass map draw with.
        foreach (var d in Interface.Documentos()) Folha(d.rootVisualElement, d.gameObject ? d.gameObject.name : "");
        if (Interface.Achar(e => e is FMMatchMomentumChart) is FMMatchMomentumChart im)
            Console.WriteLine($"  (FMMatchMomentumChart casa={Hex(im.HomeTeamColour)} fora={Hex(im.AwayTeamColour)})");
        if (Interface.Achar(e => e is FMXGMatchStoryChart) is FMXGMatchStoryChart xg)
            Console.WriteLine($"  (FMXGMatchStoryChart casa={Hex(xg.m_homeColour)} fora={Hex(xg.m_awayColour)} pontos casa=[{string.Join(" ", xg.HomeChartData?.Datapoints.Select(d => Hex(d.Colour)) ?? Enumerable.Empty<string>())}] fora=[{string.Join(" ", xg.AwayChartData?.Datapoints.Select(d => Hex(d.Colour)) ?? Enumerable.Empty<string>())}])");
        if (Interface.Achar(e => e is FMPassMapPanel) is FMPassMapPanel mapa)
            Console.WriteLine($"  (FMPassMapPanel m_colours=[{string.Join(" ", (mapa.m_colours ?? new UnityEngine.Color[0]).Select(Hex))}])");
    }

    /// <summary>Elements coloured at the style sheet level (the game's USS), which the tree above does not show: set and resolved colours.</summary>
    private static void Folha(UnityEngine.UIElements.VisualElement e, string caminho)
    {
        if (e == null) return;
        var nome = string.IsNullOrEmpty(e.name) ? "-" : e.name;
        caminho = caminho.Length == 0 ? nome : caminho + "/" + nome;
        var f = e.estiloDaFolha;
        bool fundo = f.backgroundColor.keyword == UnityEngine.UIElements.StyleKeyword.Undefined;
        bool cor = f.color.keyword == UnityEngine.UIElements.StyleKeyword.Undefined;
        if ((fundo || cor) && e.resolvedStyle.display != UnityEngine.UIElements.DisplayStyle.None)
            Console.WriteLine($"  (USS) {caminho}{(fundo ? $" bg={Hex(f.backgroundColor.value)} -> visto {Hex(e.resolvedStyle.backgroundColor)}" : "")}{(cor ? $" color={Hex(f.color.value)} -> visto {Hex(e.resolvedStyle.color)}" : "")}");
        for (int i = 0; i < e.hierarchy.childCount; i++) Folha(e.hierarchy[i], caminho);
    }

    private static string Hex(UnityEngine.Color c) => Interface.Hex(c);

    [Comando("clicar")]
    private static void ComandoClicar(string[] a)
    {
        if (a.Length < 1) { Console.WriteLine("uso: clicar <nome>"); return; }
        var nome = string.Join(" ", a);
        if (!Interface.Clicar(nome)) Console.WriteLine($"clicar: nada visivel com o nome (ou texto) '{nome}'");
    }

    [Comando("tecla")]
    private static void ComandoTecla(string[] a)
    {
        if (a.Length < 1) { Console.WriteLine("uso: tecla <Key> [shift]"); return; }
        if (!Tecla(a[0], out var tecla)) { Console.WriteLine($"tecla: '{a[0]}' nao e uma Key (ex.: Enter, Escape, Tab, LeftArrow, RightArrow, A, F9)"); return; }
        bool shift = a.Skip(1).Any(x => x.Equals("shift", StringComparison.OrdinalIgnoreCase));
        Entrada.Pressionar(tecla, shift);
        Hospedeiro.Motor.Rodar();
    }

    [Comando("digitar")]
    private static void ComandoDigitar(string[] a)
    {
        if (a.Length < 1) { Console.WriteLine("uso: digitar <nome> <texto...>"); return; }
        var nome = a[0] == "*" ? "" : a[0];
        var texto = string.Join(" ", a.Skip(1));
        if (!Interface.Digitar(nome, texto)) Console.WriteLine($"digitar: nenhum TextField visivel '{a[0]}'");
    }

    private static bool Tecla(string s, out Key tecla)
    {
        switch (s.ToLowerInvariant())
        {
            case "esc": tecla = Key.Escape; return true;
            case "return": tecla = Key.Enter; return true;
            case "left": tecla = Key.LeftArrow; return true;
            case "right": tecla = Key.RightArrow; return true;
            case "up": tecla = Key.UpArrow; return true;
            case "down": tecla = Key.DownArrow; return true;
        }
        if (s.Length == 1 && s[0] >= '0' && s[0] <= '9') { tecla = Entrada.TeclaDe(s[0]).tecla; return true; }
        return Enum.TryParse(s, true, out tecla) && !int.TryParse(s, out _) && tecla != Key.None;
    }
}
