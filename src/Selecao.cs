/*
 * Keeps, per club id, the kits picked in the menu for the four slots, and saves them to
 * selection.txt as one pipe-separated line per club. De hands out a mutable Escolha for callers to
 * fill in. Salvar writes every non-empty choice, and Ler rebuilds choices by looking up each saved
 * relative path in Catalogo. Limpar empties the dictionary and saves at once, leaving the file
 * without entries.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace FMKitSwitcher;

/// <summary>O que esta escolhido agora para um time — pré-seleção, ainda não instalado.</summary>
internal class Escolha
{
    /// <summary>
    /// Any slot may be null, meaning no kit is chosen for it.
    /// </summary>
    public Kit Camisa, Calcao, Meiao, Goleiro;

    public bool Vazia => Camisa == null && Calcao == null && Meiao == null && Goleiro == null;

    /// <summary>Identifica a combinação para saber se faz diferença trocar de camisa.</summary>
    public string Chave => $"{Camisa?.Relativo}|{Calcao?.Relativo}|{Meiao?.Relativo}";
}

internal static class Selecao
{
    /// <remarks>Apaga as SELEÇÕES DO MENU, nunca as kits aplicadas na partida em curso.</remarks>
    internal static void Limpar()
    {
        porClube.Clear();
        // Saving right after clearing makes the file match the emptied dictionary.
        Salvar();
    }

    /// <summary>
    /// May hold entries with every slot null, created by De. Tem and Salvar treat those as having
    /// no choice.
    /// </summary>
    private static readonly Dictionary<long, Escolha> porClube = Ler();
    private static string Arquivo => Path.Combine(Plugin.Pasta, "selection.txt");

    /// <summary>Devolve a escolha do time, criando uma vazia se ele ainda não tiver nenhuma.</summary>
    internal static Escolha De(long clube)
    {
        if (!porClube.TryGetValue(clube, out var esc))
        {
            // The new Escolha is stored before it is returned, so changes the caller makes to it
            // are kept.
            porClube[clube] = esc = new Escolha();
        }
        return esc;
    }

    internal static bool Tem(long clube) => porClube.TryGetValue(clube, out var e) && !e.Vazia;

    /// <summary>Próxima kit da lista, circular; <c>null</c> é a posição "padrão". Aceita
    /// passo negativo para girar para trás.</summary>
    internal static Kit Girar(List<Kit> lista, Kit atual, int passo)
    {
        if (lista.Count == 0) return null;
        // Kits are matched by Relativo. If atual is not in the list, FindIndex gives -1 and it is
        // treated as the default position.
        int pos = atual == null ? -1 : lista.FindIndex(k => k.Relativo == atual.Relativo);
        int n = lista.Count + 1; // inclui "padrão"
        // Positions run from 0 (default) to Count, and the double modulo keeps negative steps in
        // range. With 3 kits: step 1 from default gives lista[0], step 1 from lista[2] gives null,
        // and step -1 from default gives lista[2].
        int novo = (((pos + 1 + passo) % n) + n) % n - 1;
        return novo < 0 ? null : lista[novo];
    }

    /// <summary>
    /// Grava o que está escolhido para cada time que tenha alguma escolha.
    /// Uma linha por time: clube|camisa|calcão|meião|goleiro, caminhos relativos.
    /// </summary>
    internal static void Salvar()
    {
        try
        {
            // A null kit writes an empty field, so every line has five fields.
            File.WriteAllLines(Arquivo, porClube
                .Where(kv => !kv.Value.Vazia)
                .Select(kv => $"{kv.Key}|{kv.Value.Camisa?.Relativo}|{kv.Value.Calcao?.Relativo}" +
                              $"|{kv.Value.Meiao?.Relativo}|{kv.Value.Goleiro?.Relativo}"));
        }
        catch (System.Exception e)
        {
            Plugin.Escrever($"nao consegui salvar a selecao: {e.Message}");
        }
    }

    /// <summary>Relê o que foi salvo, procurando os caminhos relativos no catálogo atual.</summary>
    private static Dictionary<long, Escolha> Ler()
    {
        var lidas = new Dictionary<long, Escolha>();
        try
        {
            if (!File.Exists(Arquivo)) return lidas;
            foreach (var linha in File.ReadAllLines(Arquivo))
            {
                var p = linha.Split('|');
                // Skips lines without exactly five fields or with a non-numeric club id.
                if (p.Length != 5 || !long.TryParse(p[0], out var clube)) continue;
                // A later line for the same club replaces an earlier one.
                lidas[clube] = new Escolha
                {
                    Camisa = Catalogo.PorRelativo(p[1], false),
                    Calcao = Catalogo.PorRelativo(p[2], false),
                    Meiao = Catalogo.PorRelativo(p[3], false),
                    Goleiro = Catalogo.PorRelativo(p[4], true),
                };
            }
        }
        catch { }
        // If reading throws, the clubs parsed before the error are kept. A missing file yields an
        // empty dictionary.
        return lidas;
    }
}
