/*
 * Console command handlers reload the config files, start a material sweep, or write shader and
 * material diagnostics to the BepInEx log. Each handler gets the plugin instance and the terminal
 * arguments, prints a short summary to the console, and sends the per-item detail to Plugin.Log.
 * The diagnostics share Plugin state: ModShaderDlls maps a shader name to its recorded DLL,
 * ValheimShaderNameSet marks Valheim shaders, and GetAction reports how a material is classified.
 * Only the sweep handler checks instance._initialized; the other handlers run at any time.
 */
using System;
using System.Linq;
using UnityEngine;

namespace ShaderHelperForMac.Commands
{
    // ────────────────────────────────────────────────────────────────────────
    // BasicCommands — general-purpose commands.
    //
    //   reload          – re-reads config files from disk
    //   sweep           – reloads config files then re-scans loaded materials
    //   shaders         – logs all loaded shaders
    //   renderers       – logs all non-standard renderer materials
    //   all             – logs every material with a non-standard, non-safe shader
    //   dumpmod <dll>   – lists all shader names recorded for the given mod
    // ────────────────────────────────────────────────────────────────────────
    internal static class BasicCommands
    {
        // ── reload ── reload all config files from disk ───────────────────
        internal static void HandleReload(
            Plugin instance, Terminal.ConsoleEventArgs args)
        {
            // Unlike sweep, reload does not check initialization, so config can be reread before
            // entering a world.
            Plugin.ReloadConfigFiles();
            args.Context.AddString("ShaderHelperForMac: config reloaded.");
        }

        // ── sweep ── reload config files then re-scan ─────────────────────
        internal static void HandleSweep(
            Plugin instance, Terminal.ConsoleEventArgs args)
        {
            // Nothing is reloaded or scanned until the plugin reports _initialized.
            if (!instance._initialized)
            {
                args.Context.AddString(
                    "ShaderHelperForMac: not yet initialized — enter a world first.");
                return;
            }
            // The config is reloaded before the sweep, so the scan uses the settings just read
            // from disk.
            Plugin.ReloadConfigFiles();
            args.Context.AddString("ShaderHelperForMac: running sweep...");
            instance.SweepMaterialsWithNotify();
        }

        // ── dumpmod <DllName> ── list all shaders for a given mod ──────────
        internal static void HandleDumpMod(
            Plugin instance, Terminal.ConsoleEventArgs args)
        {
            // Arguments are indexed so that "shaderhelper dumpmod Foo.dll" puts "Foo.dll" at
            // args[2]. The length check avoids an out-of-range index when the name is omitted.
            string dumpTarget = args.Length > 2 ? args[2] : string.Empty;
            if (string.IsNullOrEmpty(dumpTarget))
            {
                args.Context.AddString("Usage: shaderhelper dumpmod <DllName>");
                return;
            }
            // This is a reverse lookup, since ModShaderDlls is keyed by shader name with the DLL
            // as its value. Matching ignores case, so "foo.DLL" finds the same entries, and with
            // no match the count reads 0.
            var modShaders = Plugin.ModShaderDlls
                .Where(kv => kv.Value.Equals(dumpTarget,
                    StringComparison.OrdinalIgnoreCase))
                .Select(kv => kv.Key)
                .OrderBy(n => n)
                .ToList();
            args.Context.AddString(
                $"ShaderHelperForMac: {modShaders.Count} shader(s) recorded for "
                + $"'{dumpTarget}':");
            // The shader names go only to the log; the console shows just the count.
            foreach (var n in modShaders)
                Plugin.Log.LogInfo($"[DumpMod] '{n}'");
            args.Context.AddString(
                "See BepInEx/LogOutput.log for the full list.");
        }

        // ── shaders ── log all loaded shaders ────────────────────────────────
        internal static void HandleShaders(
            Plugin instance, Terminal.ConsoleEventArgs args)
        {
            int count = 0;
            // FindObjectsOfTypeAll also returns loaded shaders that no scene object uses.
            foreach (var sh in Resources.FindObjectsOfTypeAll<Shader>())
            {
                if (sh == null) continue;
                // Skip hidden shaders other than the internal error shader.
                if (sh.name.StartsWith("Hidden/") &&
                    !sh.name.Contains("InternalError")) continue;
                // GUI/ and UI/ shaders are skipped completely, while Hidden/ shaders are kept only
                // if the name contains InternalError.
                if (sh.name.StartsWith("GUI/") || sh.name.StartsWith("UI/")) continue;

                // When the shader has no recorded DLL, dllName stays null and is logged as
                // "unknown".
                Plugin.ModShaderDlls.TryGetValue(sh.name, out var dllName);
                bool isValheim = Plugin.ValheimShaderNameSet.Contains(sh.name);
                Plugin.Log.LogInfo(
                    $"[Shader] name='{sh.name}'  supported={sh.isSupported}"
                    + $"  dll='{dllName ?? "unknown"}'  valheim={isValheim}");
                count++;
            }
            args.Context.AddString(
                $"ShaderHelperForMac: dumped {count} shader(s). "
                + "Check BepInEx/LogOutput.log.");
        }

        // ── renderers ── log non-standard renderer materials ─────────────────
        internal static void HandleRenderers(
            Plugin instance, Terminal.ConsoleEventArgs args)
        {
            int count = 0;
            foreach (var rend in Resources.FindObjectsOfTypeAll<Renderer>())
            {
                if (rend == null) continue;
                // Each material slot is counted, so a material shared by two renderers adds 2 to
                // the count.
                foreach (var mat in rend.sharedMaterials)
                {
                    if (mat == null || mat.shader == null) continue;
                    if (mat.shader.name == "Standard" ||
                        mat.shader.name == "Sprites/Default") continue;

                    Plugin.ModShaderDlls.TryGetValue(mat.shader.name, out var dllName);
                    // This logs the same classification GetAction gives, so it shows what a sweep
                    // would decide for this material.
                    var action = Plugin.GetAction(mat);
                    Plugin.Log.LogInfo(
                        $"[Rend] go='{rend.gameObject.name}'  mat='{mat.name}'"
                        + $"  shader='{mat.shader.name}'  supported={mat.shader.isSupported}"
                        + $"  action={action}  dll='{dllName ?? "unknown"}'");
                    count++;
                }
            }
            args.Context.AddString(
                $"ShaderHelperForMac: found {count} renderer material(s). "
                + "Check BepInEx/LogOutput.log.");
        }

        // ── all ── log every material with a non-standard, non-safe shader ───
        internal static void HandleAll(
            Plugin instance, Terminal.ConsoleEventArgs args)
        {
            int count = 0;
            // Materials are enumerated directly, so each one is counted once, including those
            // attached to no renderer.
            foreach (var mat in Resources.FindObjectsOfTypeAll<Material>())
            {
                if (mat == null || mat.shader == null) continue;
                // The plugin's own transparent and fallback materials are left out so that
                // replacements it made do not appear.
                if (mat == Plugin._transparentMat) continue;
                if (mat == Plugin._fallbackMat) continue;
                if (mat.shader.name == "Standard") continue;
                if (mat.shader.name == "Sprites/Default") continue;
                // Shaders that ShaderScanner considers likely safe are left out as well, which
                // makes this list narrower than the renderers output.
                if (ShaderScanner.IsLikelySafeShader(mat.shader.name)) continue;

                Plugin.ModShaderDlls.TryGetValue(
                    mat.shader.name, out var dllName);
                var action = Plugin.GetAction(mat);
                Plugin.Log.LogInfo(
                    $"[All] mat='{mat.name}'  shader='{mat.shader.name}'"
                    + $"  supported={mat.shader.isSupported}"
                    + $"  action={action}  dll='{dllName ?? "unknown"}'");
                count++;
            }
            args.Context.AddString(
                $"ShaderHelperForMac: dumped {count} material(s). "
                + "Check BepInEx/LogOutput.log for details.");
        }
    }
}
