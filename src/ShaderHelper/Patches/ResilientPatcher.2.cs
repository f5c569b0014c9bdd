using System;
using System.Collections.Generic;
using BepInEx.Logging;
using HarmonyLib;

namespace ShaderHelper.Patches;

// One bad patch class must not void the whole mod: patching class by class lets every other class
// apply, and the skipped ones are counted and named in the log.
internal static class ResilientPatcher
{
    internal static void ApplyAll(Harmony harmony, System.Reflection.Assembly assembly, ManualLogSource log)
    {
        // A null log is allowed; only the Harmony instance and assembly are required.
        if (harmony == null || assembly == null) return;
        int patched = 0;
        List<string> skipped = null;
        // Each type is patched on its own, so an exception from one class skips only that class.
        foreach (var type in AccessTools.GetTypesFromAssembly(assembly))
        {
            try
            {
                var methods = harmony.CreateClassProcessor(type).Patch();
                // Types with no patch attributes yield no methods and are not counted as applied.
                if (methods != null && methods.Count > 0)
                {
                    patched++;
                    log?.LogDebug($"[ShaderHelper] patched {type.Name} ({methods.Count} method(s)).");
                }
            }
            catch (Exception ex)
            {
                (skipped ?? (skipped = new List<string>())).Add(type.Name);
                log?.LogWarning($"[ShaderHelper] SKIP patch class {type.Name}: {ex.Message}");
            }
        }
        if (skipped == null)
        {
            log?.LogInfo($"[ShaderHelper] patches: {patched} applied, 0 skipped.");
            return;
        }
        log?.LogWarning($"[ShaderHelper] patches: {patched} applied, {skipped.Count} skipped ({string.Join(", ", skipped)}). " +
                        "A skipped patch usually means a Valheim update changed a hooked method; that feature is disabled but the mod is still running.");
    }
}
