/*
 * Hooks the game's UI colour setters, shirt image colour replacement and match chart team-colour
 * handlers so that PlacarCores can recolour what menus show. The setter methods get prefixes, so a
 * colour passed by ref is replaced before the original method applies it. The chart handlers get
 * postfixes, so PlacarCores runs after the chart has already taken its new team colour. Um finds
 * each target by name and logs and skips any that are missing. Every hook swallows its own
 * exceptions, so a failed recolour never stops the game's method.
 */
using System;
using System.Reflection;
using BepInEx.Core.Logging.Interpolation;
using HarmonyLib;
using UnityEngine;

namespace FMKitSwitcher;

/// <summary>
/// Ganchos das cores da camisa que aparece em TELA (estilos, imagens da camisa e graficos de impeto e xG).
/// </summary>
internal static class PatchesCoresUI
{
    internal static void Aplicar(Harmony h)
    {
        Type estilo = typeof(SI.Bindable.SIStyleSetter);
        foreach (string metodo in new[] { "SetElementBackgroundColor", "BindColorToForeground", "BindColorToTint", "SetElementBorderColor" })
        {
            // Each style method has a Color form and a Color32 form named with a "32" suffix. For
            // example, SetElementBackgroundColor gets the Cor hook and SetElementBackgroundColor32
            // gets Cor32.
            Um(h, estilo, metodo, "Cor", false);
            Um(h, estilo, metodo + "32", "Cor32", false);
        }
        Um(h, typeof(SI.UI.Image), "SetupImageColourReplacements", "Camisa", false);
        Um(h, typeof(FM.UI.FMMatchMomentumChart), "OnHomeTeamColourValueChanged", "Impeto", true);
        Um(h, typeof(FM.UI.FMMatchMomentumChart), "OnAwayTeamColourValueChanged", "Impeto", true);
        Um(h, typeof(FM.UI.FMXGMatchStoryChart), "OnHomeTeamColourValueChanged", "Xg", true);
        Um(h, typeof(FM.UI.FMXGMatchStoryChart), "OnAwayTeamColourValueChanged", "Xg", true);
    }

    private static void Um(Harmony h, Type tipo, string metodo, string patch, bool depois)
    {
        try
        {
            // AccessTools.Method returns null when the type declares no method by that name. That
            // case is only logged, while any other failure in resolving or patching ends in the
            // warning below.
            MethodInfo alvo = AccessTools.Method(tipo, metodo);
            if (alvo == null)
            {
                Plugin.Escrever($"cores na fonte: {tipo.Name}.{metodo} nao existe");
                return;
            }
            // HarmonyMethod looks up the hook by its name string within this class, so the names
            // passed to Um must match the private static methods below exactly.
            var gancho = new HarmonyMethod(typeof(PatchesCoresUI), patch);
            // Postfix hooks (depois = true) see the method's finished work, and prefix hooks can
            // rewrite its ref arguments before it runs.
            if (depois)
            {
                h.Patch(alvo, postfix: gancho);
            }
            else
            {
                h.Patch(alvo, prefix: gancho);
            }
        }
        catch (Exception e)
        {
            Plugin.Registro.LogWarning($"[FMKitSwitcher] cores na fonte: {tipo.Name}.{metodo} nao vigiado ({e.Message})");
        }
    }

    private static void Cor(SI.Bindable.SIStyleSetter __instance, ref Color color)
    {
        try
        {
            PlacarCores.NaFonte(__instance, ref color);
        }
        catch { }
    }

    private static void Cor32(SI.Bindable.SIStyleSetter __instance, ref Color32 color)
    {
        try
        {
            // The Color32 value is widened to a float Color for NaFonte. It is written back only
            // when NaFonte returns true, so an unchanged colour keeps its original bytes and never
            // makes a round trip through floats.
            Color cor = color;
            if (PlacarCores.NaFonte(__instance, ref cor))
            {
                color = cor;
            }
        }
        catch { }
    }

    private static void Camisa(SI.UI.Image __instance, ref Color32 redReplacement, ref Color32 greenReplacement, ref Color32 blueReplacement)
    {
        try
        {
            PlacarCores.CamisaNaFonte(__instance, ref redReplacement, ref greenReplacement, ref blueReplacement);
        }
        catch { }
    }

    private static void Impeto(FM.UI.FMMatchMomentumChart __instance)
    {
        try
        {
            // GraficoNaFonte takes either chart type and gets null for the other one. The Xg hook
            // below uses the reverse arrangement.
            PlacarCores.GraficoNaFonte(__instance, null);
        }
        catch { }
    }

    private static void Xg(FM.UI.FMXGMatchStoryChart __instance)
    {
        try
        {
            PlacarCores.GraficoNaFonte(null, __instance);
        }
        catch { }
    }
}
