/*
 * Builds a text report of the match interface for checking colours. It first gathers named
 * reference colours from the clubs in the match and from the generated colours. It then walks
 * every UIDocument tree and lists the elements inside scoreboard, continue-panel and
 * commentary-bar subtrees, showing each one's background, text, image tint and border colour. Each
 * colour is tagged with the names of any reference colours it matches. The report goes to a
 * timestamped file and its first lines are echoed to the log. DumparUI fills the shared conhecidas
 * list before Ir and Marca read it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;
using UnityEngine.UIElements;

namespace FMKitSwitcher;

/// <summary>
/// Dump de diagnostico: le, direto da arvore da interface do jogo, a cor de fundo, da letra e da
/// borda de cada elemento, junto com o que esta escrito nele. Cor igual a uma das conhecidas dos
/// clubes da partida e marcada com o nome dela. E o arquivo que mostra por que o colorizador nao
/// pintou uma peca.
/// </summary>
internal static class DiagCores
{
    /// <summary>
    /// Shared by Marca and the walk, and replaced at the start of every dump, so tags always
    /// reflect the current match.
    /// </summary>
    private static List<(string Nome, Color Cor)> conhecidas = new();

    /// <summary>
    /// Rounds each channel to the 0 to 255 range and ignores alpha; Math.Round rounds halves to
    /// even, so r = 0.5 gives 127.5 and prints 128.
    /// </summary>
    private static string Rgb(Color c) => $"[{(int)Math.Round(c.r * 255)},{(int)Math.Round(c.g * 255)},{(int)Math.Round(c.b * 255)}]";

    private static string Marca(Color c)
    {
        // Almost fully transparent colours are never tagged, since their RGB values are not
        // visible.
        if (c.a < 0.02f) return "";
        // A match needs every channel within 0.02, about 5 steps out of 255, with alpha ignored;
        // names are deduplicated and capped at four per colour.
        var hits = conhecidas.Where(k => Math.Abs(k.Cor.r - c.r) < 0.02f && Math.Abs(k.Cor.g - c.g) < 0.02f && Math.Abs(k.Cor.b - c.b) < 0.02f)
                             .Select(k => k.Nome).Distinct().Take(4).ToList();
        return hits.Count == 0 ? "" : " <= " + string.Join(" / ", hits);
    }

    internal static void DumparUI()
    {
        conhecidas = new List<(string, Color)>();
        foreach (var clube in Partida.Times())
        {
            conhecidas.AddRange(CoresMemoria.Conhecidas(clube));
        }
        conhecidas.AddRange(Partida.CoresGeradas());

        var sb = new StringBuilder();
        sb.AppendLine($"times da partida: {string.Join(", ", Partida.Times())} | cores conhecidas: {conhecidas.Count}");
        // Grouping by the rounded RGB text lists each reference colour once, with up to 3 names,
        // for at most 80 colours.
        foreach (var g in conhecidas.GroupBy(k => Rgb(k.Cor)).Take(80))
        {
            sb.AppendLine($"  {g.Key} = {string.Join(" / ", g.Select(x => x.Nome).Take(3))}");
        }

        int linhas = 0;
        foreach (var doc in UnityEngine.Object.FindObjectsOfType<UIDocument>())
        {
            var root = doc.rootVisualElement;
            // A rel of -1 means the walk is not yet inside a subtree of interest.
            if (root != null) Ir(root, 0, -1, sb, ref linhas);
        }
        sb.AppendLine($"elementos listados: {linhas}");
        // A failure in the piece summary is written into the report instead of stopping the dump.
        try { PlacarCores.Resumo(sb); }
        catch (Exception ex) { sb.AppendLine($"resumo das pecas: {ex.Message}"); }

        string pasta = Path.Combine(Plugin.Pasta, "diagnostics");
        Directory.CreateDirectory(pasta);
        // The timestamp has one-second resolution, so two dumps in the same second write to the
        // same file.
        string arq = Path.Combine(pasta, $"ui_colors_{System.DateTime.Now:yyyyMMdd_HHmmss}.txt");
        File.WriteAllText(arq, sb.ToString());
        Plugin.Escrever($"cores ui: {linhas} elementos listados em {arq}");
        // Splitting on '\n' leaves a trailing '\r' on each line, which TrimEnd removes; blank
        // lines are skipped.
        foreach (var ln in sb.ToString().Split('\n').Take(160))
            if (ln.Trim().Length > 0)
                Plugin.Escrever("  " + ln.TrimEnd());
    }

    private static string Nome(VisualElement e)
    {
        var sb = new StringBuilder(string.IsNullOrEmpty(e.name) ? "-" : e.name);
        try
        {
            // The classes are copied into a list so they can be read by index; any failure leaves
            // just the name or "-".
            var cls = new Il2CppSystem.Collections.Generic.List<string>(e.GetClasses());
            for (int i = 0; i < cls.Count; i++) sb.Append(" .").Append(cls[i]);
        }
        catch { }
        return sb.ToString();
    }

    private static void Ir(VisualElement e, int nivel, int rel, StringBuilder sb, ref int linhas)
    {
        // The depth cap of 60 and the cap on listed lines bound the walk on very large trees.
        if (e == null || nivel > 60 || linhas > 900) return;
        string nome = Nome(e);
        // The first element whose name or classes contain one of these words becomes the anchor
        // with rel 0. Each level below it adds one, for example panel 0, child 1, grandchild 2.
        // Because rel is passed by value, siblings share their parent's count. Nested matches do
        // not reset it.
        if (rel < 0 && (nome.IndexOf("score", System.StringComparison.OrdinalIgnoreCase) >= 0
                      || nome.IndexOf("ContinuePanel", System.StringComparison.OrdinalIgnoreCase) >= 0
                      || nome.IndexOf("CommentaryBar", System.StringComparison.OrdinalIgnoreCase) >= 0)) rel = 0;
        else if (rel >= 0) rel++;
        // Only the anchor and up to 30 levels below it are inspected.
        if (rel >= 0 && rel <= 30)
        {
            var rs = e.resolvedStyle;
            var bg = rs.backgroundColor;
            var fg = rs.color;
            var tint = rs.unityBackgroundImageTintColor;
            var border = rs.borderTopColor;
            string txt = e.TryCast<Label>() is Label lb ? lb.text : "";
            bool temIcone = rs.backgroundImage.texture != null || rs.backgroundImage.sprite != null || e.TryCast<Image>()?.image != null;
            // An element is listed if it has a visible fill, text, an image, a visible border, no
            // children, or is the anchor itself.
            if (bg.a > 0.02f || txt.Length > 0 || temIcone || border.a > 0.02f || e.hierarchy.childCount == 0 || rel == 0)
            {
                // Indents two spaces per level, capped at 12 levels so deep lines stay readable.
                var linha = new StringBuilder(new string(' ', Math.Min(rel, 12) * 2));
                linha.Append(rel).Append(':').Append(nome).Append($" [{rs.width:0}x{rs.height:0}]");
                if (bg.a > 0.02f) linha.Append($" | fundo={Rgb(bg)}a{bg.a:0.##}{Marca(bg)}");
                if (txt.Length > 0) linha.Append($" | texto='{txt}' cor={Rgb(fg)}{Marca(fg)}");
                if (temIcone) linha.Append($" | imagem tint={Rgb(tint)}{Marca(tint)}");
                if (border.a > 0.02f) linha.Append($" | borda={Rgb(border)}{Marca(border)}");
                sb.AppendLine(linha.ToString());
                linhas++;
            }
        }
        for (int i = 0; i < e.hierarchy.childCount; i++) Ir(e.hierarchy[i], nivel + 1, rel, sb, ref linhas);
    }
}
