/*
 * STAND-IN, not the real host. BepInEx's Harmony fork (HarmonyX) has Harmony.PatchAll(Type); the
 * real Lib.Harmony used here does not, so this extension gives the plug-in's calls the same effect:
 * patch the one class given. The instance PatchAll() and PatchAll(Assembly) take no Type, so C#
 * picks this extension for PatchAll(typeof(...)).
 *
 * Lib.Harmony's net6.0 build keeps its patch records with BinaryFormatter unless the runtime switch
 * below says it is off; on the newer runtimes this program rolls forward to, BinaryFormatter always
 * throws. So when this library loads it turns the switch off (unless the program set it), and
 * Harmony keeps them as JSON.
 */
using System;
using System.Runtime.CompilerServices;

namespace HarmonyLib
{
    public static class HarmonyExtensao
    {
        public static void PatchAll(this Harmony h, Type t) => h.CreateClassProcessor(t).Patch();

#pragma warning disable CA2255 // a library initializer on purpose: it must run before any patch
        [ModuleInitializer]
        internal static void SemBinaryFormatter()
        {
            const string chave = "System.Runtime.Serialization.EnableUnsafeBinaryFormatterSerialization";
            if (!AppContext.TryGetSwitch(chave, out _)) AppContext.SetSwitch(chave, false);
        }
#pragma warning restore CA2255
    }
}
