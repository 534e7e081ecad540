/*
 * The back-number choices made in the picker window, per club and per goalkeeper flag: the manual
 * number colour (null means automatic) and the outline choice (null automatic, (true, _) no
 * outline, (false, c) outline in colour c). They live for the session only: selection.txt does not
 * carry them, and LimparManual drops them all when the match ends. Also holds the fixed palette the
 * window offers (white first, black second, names that Textos.NomeCor translates), the contrast
 * ratio of a colour against the colours on the back of the shirt and their shares (WCAG relative
 * luminance, 1 to 21; under 2.5 reads poorly) and the #RRGGBB form used in the log.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace FMKitSwitcher;

// A cor e a borda do numero nas costas escolhidas na janela, por clube e por goleiro.
internal static class Numeros
{
    /// <summary>
    /// The fixed colours of the window's palette, in the order shown. Entry 0 is white and entry 1
    /// is black (Modal offers them first as outline colours). Names are colour keys that
    /// Textos.NomeCor translates.
    /// </summary>
    internal static readonly IReadOnlyList<(string Nome, Color32 Cor)> Paleta = new (string, Color32)[]
    {
        ("branco", new Color32(255, 255, 255, 255)),
        ("preto", new Color32(0, 0, 0, 255)),
        ("amarelo", new Color32(255, 214, 0, 255)),
        ("dourado", new Color32(201, 162, 39, 255)),
        ("laranja", new Color32(255, 122, 0, 255)),
        ("vermelho", new Color32(210, 16, 36, 255)),
        ("grena", new Color32(122, 22, 44, 255)),
        ("rosa", new Color32(240, 110, 170, 255)),
        ("roxo", new Color32(98, 44, 150, 255)),
        ("azul", new Color32(0, 82, 204, 255)),
        ("marinho", new Color32(16, 30, 72, 255)),
        ("celeste", new Color32(110, 180, 235, 255)),
        ("verde", new Color32(0, 140, 70, 255)),
        ("cinza", new Color32(150, 150, 150, 255)),
    };

    // As escolhas da sessao; a chave e (clube, goleiro). Sem entrada: automatico.
    private static readonly Dictionary<(long, bool), Color32> manuais = new();
    private static readonly Dictionary<(long, bool), (bool Sem, Color32 Cor)> bordas = new();

    /// <summary>The manual number colour, or null when the number is automatic.</summary>
    internal static Color32? Manual(long clube, bool goleiro) =>
        manuais.TryGetValue((clube, goleiro), out var c) ? c : null;

    /// <summary>Stores the manual number colour; null returns the number to automatic.</summary>
    internal static void DefinirManual(long clube, bool goleiro, Color32? cor)
    {
        if (cor is null) manuais.Remove((clube, goleiro));
        else manuais[(clube, goleiro)] = cor.Value;
    }

    /// <summary>
    /// The outline choice: null automatic, Sem true for no outline (Cor then means nothing), Sem
    /// false for an outline in Cor.
    /// </summary>
    internal static (bool Sem, Color32 Cor)? Borda(long clube, bool goleiro) =>
        bordas.TryGetValue((clube, goleiro), out var b) ? b : null;

    /// <summary>Stores the outline choice; null returns the outline to automatic.</summary>
    internal static void DefinirBorda(long clube, bool goleiro, (bool Sem, Color32 Cor)? borda)
    {
        if (borda is null) bordas.Remove((clube, goleiro));
        else bordas[(clube, goleiro)] = borda.Value;
    }

    /// <summary>True when the club has a manual colour or an outline choice on that tab.</summary>
    internal static bool TemEscolha(long clube, bool goleiro) =>
        manuais.ContainsKey((clube, goleiro)) || bordas.ContainsKey((clube, goleiro));

    /// <summary>
    /// Forgets every manual colour and outline choice of every club. Called when the match ends,
    /// so the next match starts automatic.
    /// </summary>
    internal static void LimparManual()
    {
        manuais.Clear();
        bordas.Clear();
    }

    /// <summary>
    /// The contrast ratio of the colour against the back of the shirt, where costas holds the back
    /// colours with their share of the back (Partida.Sugestoes measures them; a plain setup colour
    /// comes with share 1). The answer is the lowest ratio against any back colour that covers at
    /// least a tenth of the summed shares, since the number has to read on all of them; specks
    /// below that are ignored. Ratios follow the web's formula, (lighter + 0.05) / (darker + 0.05)
    /// over relative luminance, from 1 (same luminance) to 21 (black on white). With no back
    /// colours (null or empty) there is nothing to clash with and the answer is 21. Alpha is
    /// ignored.
    /// </summary>
    internal static double ContrasteNasCostas(Color32 cor, IReadOnlyList<(Color Cor, float Peso)> costas)
    {
        double menor = 21.0;
        if (costas is null || costas.Count == 0) return menor;
        double total = 0;
        foreach (var c in costas) total += Math.Max(c.Peso, 0f);
        double l = Luminancia(cor.r / 255.0, cor.g / 255.0, cor.b / 255.0);
        foreach (var c in costas)
        {
            // Com pesos todos zerados, todas as cores contam.
            if (total > 0 && c.Peso < total * 0.1) continue;
            double m = Luminancia(c.Cor.r, c.Cor.g, c.Cor.b);
            menor = Math.Min(menor, (Math.Max(l, m) + 0.05) / (Math.Min(l, m) + 0.05));
        }
        return menor;
    }

    /// <summary>#RRGGBB, alpha left out.</summary>
    internal static string Hex(Color32 c) => $"#{c.r:X2}{c.g:X2}{c.b:X2}";

    // luminancia relativa: cada canal sRGB (0..1) linearizado, pesos 0.2126, 0.7152 e 0.0722
    private static double Luminancia(double r, double g, double b)
    {
        static double L(double x)
        {
            x = Math.Clamp(x, 0.0, 1.0);
            return x <= 0.03928 ? x / 12.92 : Math.Pow((x + 0.055) / 1.055, 2.4);
        }
        return 0.2126 * L(r) + 0.7152 * L(g) + 0.0722 * L(b);
    }
}
