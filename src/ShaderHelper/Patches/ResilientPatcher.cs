/*
 * Applies Harmony patches one class at a time across an assembly, catching each class's failure so
 * the rest still patch. It ends with one summary log line that lists any skipped classes.
 */
using System.Collections.Generic;
using HarmonyLib;
using System;
using System.Reflection;

namespace ShaderHelper.Patches
{
    /// <summary>
    /// Enumerates assembly types via AccessTools and patches classes independently,
    /// so one failing patch class cannot stop the rest.
    /// </summary>
    internal static class ResilientPatcher
    {
        internal static void ApplyAll(global::HarmonyLib.Harmony harmony, global::System.Reflection.Assembly assembly, global::BepInEx.Logging.ManualLogSource log)
        {
            // A null harmony or assembly does nothing and logs nothing; a null log only silences
            // logging, since every call goes through the null-conditional operator.
            if (harmony == null || assembly == null) return;

            int applied = 0, skipped = 0;
            List<string> skippedNames = null;
            foreach (global::System.Type type in global::HarmonyLib.AccessTools.GetTypesFromAssembly(assembly))
            {
                try
                {
                    global::HarmonyLib.PatchClassProcessor processor = harmony.CreateClassProcessor(type);
                    List<MethodInfo> done = processor.Patch();
                    // Types with no patch methods come back empty and count as neither applied nor
                    // skipped; applied counts classes, not methods.
                    if (done != null && done.Count > 0)
                    {
                        applied++;
                        log?.LogDebug($"[ShaderHelper] patched {type.Name} ({done.Count} method(s)).");
                    }
                }
                catch (global::System.Exception e)
                {
                    skipped++;
                    (skippedNames ?? (skippedNames = new List<string>())).Add(type.Name);
                    log?.LogWarning($"[ShaderHelper] SKIP patch class {type.Name}: {e.Message}");
                }
            }
            if (skipped == 0)
                log?.LogInfo($"[ShaderHelper] patches: {applied} applied, 0 skipped.");
            else
                log?.LogWarning($"[ShaderHelper] patches: {applied} applied, {skipped} skipped ({string.Join(", ", skippedNames)}). " +
                                 "A skipped patch usually means a Valheim update changed a hooked method; that feature is disabled but the mod is still running.");
        }
    }
}
