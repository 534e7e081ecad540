/*
 * The second layer of free typing, next to the getter prefixes in TeclasLivres. Those prefixes
 * only stop managed readers of ButtonControl; the game's own shortcuts come through Input System
 * actions, which never call those getters. While a search field has focus, Ligar pauses every
 * enabled action bound to a typing key (the keys TeclasLivres.Escreve accepts), so typed letters
 * reach the field and no game shortcut. Conferir, called each frame while typing, pauses actions
 * the game enabled since; Desligar re-enables exactly the actions it paused.
 */
namespace FMKitSwitcher;

using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;

// Pausa as acoes do jogo presas a teclas de digitacao enquanto o campo de pesquisa tem o foco.
internal static class FiltroDeTeclas
{
    /// <summary>
    /// Actions paused by this filter, re-enabled by Desligar. Actions the game itself had disabled
    /// are never listed, so they stay disabled.
    /// </summary>
    private static readonly List<InputAction> pausadas = new();

    /// <summary>
    /// The text seen at the last scan and the time of the next forced scan: Conferir scans again
    /// when the text changes, and at most every half second otherwise.
    /// </summary>
    private static string ultimoTexto;
    private static float varrerEm;

    /// <summary>
    /// True between Ligar and Desligar.
    /// </summary>
    internal static bool Ligado { get; private set; }

    internal static void Ligar()
    {
        Ligado = true;
        ultimoTexto = null;
        varrerEm = Time.unscaledTime + 0.5f;
        var n = Varrer();
        Plugin.Escrever($"pesquisa: filtro de teclas ligado, {n} acao(oes) do jogo com teclas de digitacao pausada(s)");
    }

    internal static void Desligar()
    {
        var n = 0;
        foreach (var a in pausadas)
        {
            // Uma acao que o jogo ja religou, ou que nao existe mais, fica como esta.
            try { if (a != null && !a.enabled) { a.Enable(); n++; } }
            catch { }
        }
        pausadas.Clear();
        Ligado = false;
        Plugin.Escrever($"pesquisa: filtro de teclas desligado, {n} acao(oes) do jogo religada(s)");
    }

    /// <summary>
    /// Per-frame check while typing, given the field's current text: scans again when the text
    /// changed (a key was typed, and the game may have reacted by enabling an action map) or every
    /// half second, and pauses any typing-key action found enabled.
    /// </summary>
    internal static void Conferir(string texto)
    {
        if (!Ligado) return;
        if (texto == ultimoTexto && Time.unscaledTime < varrerEm) return;
        ultimoTexto = texto;
        varrerEm = Time.unscaledTime + 0.5f;
        var n = Varrer();
        if (n > 0) Plugin.Escrever($"pesquisa: mais {n} acao(oes) do jogo pausada(s) enquanto se digita");
    }

    // Pausa as acoes ligadas que tem alguma tecla de digitacao; devolve quantas pausou agora.
    private static int Varrer()
    {
        var n = 0;
        var ligadas = InputSystem.ListEnabledActions();
        for (var i = 0; i < ligadas.Count; i++)
        {
            var a = ligadas[i];
            try
            {
                if (a == null || !a.enabled || !TemTeclaDeDigitar(a)) continue;
                a.Disable();
                if (!pausadas.Contains(a)) pausadas.Add(a);
                n++;
            }
            catch (Exception e) { Plugin.Escrever($"pesquisa: acao '{a?.name}' nao pausada ({e.Message})"); }
        }
        return n;
    }

    // Se algum dos controles da acao e uma tecla que escreve texto.
    private static bool TemTeclaDeDigitar(InputAction a)
    {
        var controles = a.controls;
        for (var i = 0; i < controles.Count; i++)
        {
            var k = controles[i]?.TryCast<KeyControl>();
            if (k != null && TeclasLivres.Escreve(k.keyCode)) return true;
        }
        return false;
    }
}
