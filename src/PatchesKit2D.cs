/*
 * Attaches one shared logging postfix to kit-related game methods that are found by type name at
 * runtime. Aplicar steps through the lazy iterator from TargetMethods one method at a time. A
 * lookup or enumeration error stops patching with a warning but keeps the hooks already attached.
 * All hooked methods share one set of seen lines, so each distinct call is logged once.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;

namespace FMKitSwitcher;

[HarmonyPatch]
internal static class PatchesKit2D
{
    internal static void Aplicar(Harmony h)
    {
        var comResultado = new HarmonyMethod(typeof(PatchesKit2D), nameof(Depois));
        // Harmony refuses __result on constructors and void methods: those get the postfix without it.
        var semResultado = new HarmonyMethod(typeof(PatchesKit2D), nameof(DepoisSemResultado));
        IEnumerator<MethodBase> metodos;
        try { metodos = TargetMethods().GetEnumerator(); }
        catch (System.Exception e) { Plugin.Registro.LogWarning($"[FMKitSwitcher] kit2d nao aplicado: {e.Message}"); return; }
        while (true)
        {
            MethodBase m;
            // MoveNext is guarded apart from Patch, because it runs the iterator body. An error
            // there ends the loop, while a refused patch below only skips that method.
            try
            {
                if (!metodos.MoveNext()) break;
                m = metodos.Current;
            }
            catch (System.Exception e) { Plugin.Registro.LogWarning($"[FMKitSwitcher] kit2d: {e.Message}"); break; }
            try { h.Patch(m, postfix: m is MethodInfo mi && mi.ReturnType != typeof(void) ? comResultado : semResultado); }
            catch (System.Exception e) { Plugin.Registro.LogWarning($"[FMKitSwitcher] kit2d: {m.DeclaringType?.Name}.{m.Name} nao vigiado ({e.Message})"); }
        }
    }

    private static IEnumerable<MethodBase> TargetMethods()
    {
        var dboih = AccessTools.TypeByName("FM.UI.DatabaseObjectImageHelpers");
        var kc = AccessTools.TypeByName("FM.UI.Utility.KitConvertor");
        // Only KitConvertor constructors taking exactly two parameters are hooked.
        if (kc != null)
            foreach (var ctor in kc.GetConstructors())
                if (ctor.GetParameters().Length == 2)
                {
                    Plugin.Escrever("kit2d: vigiando KitConvertor.ctor");
                    yield return ctor;
                }
        var shirt = AccessTools.TypeByName("FM.UI.FMTacticsShirt");
        if (shirt != null)
            foreach (var nome in new[] { "OnOutfieldKitDataChanged", "OnGoalKeeperDataChanged" })
            {
                var m = AccessTools.Method(shirt, nome);
                if (m != null) { Plugin.Escrever("kit2d: vigiando FMTacticsShirt." + nome); yield return m; }
            }
        // DeclaredOnly leaves out inherited statics. Every overload of the two GetKit2D names is
        // hooked, but only the five-parameter ConvertDynamicReferenceToAddressableID.
        foreach (var metodo in dboih.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
            if (metodo.Name == "GetKit2DResourceID" || metodo.Name == "GetLicensedKit2DResourceID"
                || (metodo.Name == "ConvertDynamicReferenceToAddressableID" && metodo.GetParameters().Length == 5))
            {
                Plugin.Escrever($"kit2d: vigiando {metodo.Name}({metodo.GetParameters().Length})");
                yield return metodo;
            }
    }

    private static readonly HashSet<string> vistos = [];

    private static void DepoisSemResultado(MethodBase __originalMethod, object[] __args) => Depois(__originalMethod, __args, null);

    [HarmonyPostfix]
    private static void Depois(MethodBase __originalMethod, object[] __args, object __result)
    {
        try
        {
            // For example, arguments (7, null) with result abc on T.M give "kit2d T.M: 7 | null ->
            // abc". A repeat call with the same values adds nothing.
            string linha = $"kit2d {__originalMethod.DeclaringType?.Name}.{__originalMethod.Name}: "
                + string.Join(" | ", __args.Select(a => a?.ToString() ?? "null")) + $" -> {__result}";
            // só a primeira vez de cada linha distinta (método, argumentos e resultado)
            if (vistos.Add(linha)) Plugin.Escrever(linha);
        }
        catch (System.Exception e) { Plugin.Escrever("ERRO kit2d: " + e.Message); }
    }
}
