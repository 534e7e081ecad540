/*
 * While the player types in a search field, Harmony prefixes on ButtonControl's pressed and
 * released getters make text-typing keys read as not pressed, so game hotkeys do not react to
 * them. The Digitando setter switches both this patch and FiltroDeTeclas on and off together. Each
 * check through Conferir also logs, a limited number of times, any typing key that still got
 * through. While that check runs, a flag lets the plugin's own reads bypass the prefix.
 */
using System;
using HarmonyLib;
using Il2CppInterop.Runtime;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;

namespace FMKitSwitcher;

// ---- DIGITACAO LIVRE -------------------------------------------------------
// Enquanto se digita num campo de texto, as leituras das teclas de digitacao
// pelo Input System sao barradas, para os atalhos do jogo nao as tomarem
static class TeclasLivres
{
    /// <summary>
    /// Volatile because the getter prefixes can run outside the code that flips it.
    /// </summary>
    static volatile bool digitando;
    /// <summary>
    /// While set, the prefix passes every read through, so ConferirVazamento sees the real key
    /// state.
    /// </summary>
    static bool lendoProprio;
    static int bloqueiosInput, vazamentosLogados;

    /// <summary>
    /// Liga e desliga a digitacao livre (e o filtro de teclas junto).
    /// </summary>
    internal static bool Digitando
    {
        get { return digitando; }
        set
        {
            // Setting the same value does nothing, so the counters reset only when typing starts.
            if (digitando == value) return;
            digitando = value;
            try
            {
                if (value) { bloqueiosInput = 0; vazamentosLogados = 0; FiltroDeTeclas.Ligar(); }
                else
                {
                    FiltroDeTeclas.Desligar();
                    Plugin.Escrever($"pesquisa: {bloqueiosInput} leitura(s) de tecla barradas nos getters enquanto se digitava");
                }
            }
            catch (Exception e) { Plugin.Escrever("pesquisa: filtro de teclas: " + e.Message); }
        }
    }

    internal static void Conferir(string texto)
    {
        FiltroDeTeclas.Conferir(texto);
        ConferirVazamento();
    }
    // Registra (poucas vezes) as teclas de digitacao que ainda chegaram ao
    //  Input System enquanto se digitava
    static void ConferirVazamento()
    {
        // At most five leaks are logged per typing session, counted from when Digitando turned on.
        if (vazamentosLogados >= 5) return;
        var kb = Keyboard.current;
        if (kb == null) return;
        // Without this flag the prefix would answer false for every typing key and no leak could
        // ever be seen.
        lendoProprio = true;
        try
        {
            if (!kb.anyKey.wasPressedThisFrame) return;
            var tudo = kb.allKeys;
            for (int i = 0; i < tudo.Count; i++)
            {
                var k = tudo[i];
                if (k != null && Escreve(k.keyCode) && k.wasPressedThisFrame)
                {
                    vazamentosLogados++;
                    Plugin.Escrever($"pesquisa: a tecla {k.keyCode} chegou ao Input System enquanto se digitava (filtro {(FiltroDeTeclas.Ligado ? "ligado" : "desligado")})");
                    return;
                }
            }
        }
        catch { }
        finally { lendoProprio = false; }
    }

    // As teclas que escrevem texto: espaco, letras, digitos, pontuacao,
    //  teclado numerico e as teclas OEM
    internal static bool Escreve(Key k)
    {
        // Relies on the order of the Key enum; Digit0 comes after Digit9 there, so Digit1..Digit0
        // covers all ten digit keys.
        return k == Key.Space
            || (k >= Key.A && k <= Key.Z)
            || (k >= Key.Digit1 && k <= Key.Digit0)
            || (k >= Key.Numpad0 && k <= Key.Numpad9)
            || (k >= Key.Backquote && k <= Key.Equals)
            || (k >= Key.NumpadDivide && k <= Key.NumpadEquals)
            || (k >= Key.OEM1 && k <= Key.OEM5);
    }


    /// <summary>
    /// As propriedades sao patchadas no ButtonControl, nao em KeyControl.
    /// </summary>
    internal static void Patches(Harmony h)
    {
        // Each getter is patched on its own, so one failure still leaves the others blocking.
        foreach (var nome in new[] { "wasPressedThisFrame", "isPressed", "wasReleasedThisFrame" })
        {
            try
            {
                var m = AccessTools.PropertyGetter(typeof(ButtonControl), nome);
                h.Patch(m, prefix: new HarmonyMethod(typeof(TeclasLivres), nameof(Prefixo)));
            }
            catch (Exception e)
            {
                Plugin.Registro.LogWarning($"[FMKitSwitcher] pesquisa: atalhos dos outros plugins nao travados em '{nome}' ({e.Message})");
            }
        }
    }


    // Enquanto se digita, as teclas de digitacao leem como nao pressionadas
    static bool Prefixo(ButtonControl __instance, ref bool __result)
    {
        // Returning true runs the real getter; returning false, with __result set to false, skips
        // it.
        if (!digitando || lendoProprio) return true;
        try
        {
            // The IL2CPP cast keeps mouse and gamepad buttons, which are not KeyControls,
            // untouched.
            var kc = __instance.TryCast<KeyControl>();
            if (kc == null || !Escreve(kc.keyCode))
                return true;
            __result = false;
            bloqueiosInput++;
            return false;
        }
        catch { return true; }
    }


}
