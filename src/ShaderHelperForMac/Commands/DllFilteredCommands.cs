/*
 * Console diagnostics that audit which mod DLL owns which shaders, bundles and materials, reading
 * only the static attribution state kept on Plugin. Each handler takes an optional DLL name from
 * the third console token. The material handlers walk every loaded Material through
 * Resources.FindObjectsOfTypeAll and map its shader name to a DLL through Plugin.ModShaderDlls.
 * Matches go to the BepInEx log line by line, and a one-line summary goes back to the terminal.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ShaderHelperForMac.Commands
{
    internal static class DllFilteredCommands
    {
        // Diagnostic: logs materials whose shader belongs to the given DLL in ModShaderDlls.
        internal static void HandleScan(Plugin instance, Terminal.ConsoleEventArgs args)
        {
            // The third token is the DLL name; the length check keeps a bare "shaderhelper scan"
            // from indexing past the arguments.
            var filter = args.Length > 2 ? args[2] : string.Empty;
            if (string.IsNullOrEmpty(filter))
            {
                args.Context.AddString("Usage: shaderhelper scan <DllName>");
                return;
            }
            int found = 0;
            foreach (var mat in Resources.FindObjectsOfTypeAll<Material>())
            {
                if (mat == null || mat.shader == null) continue;
                // Shaders with no recorded DLL fail TryGetValue and are skipped; the DLL
                // comparison ignores case, so "mymod" matches "MyMod".
                if (Plugin.ModShaderDlls.TryGetValue(mat.shader.name, out var dll) &&
                    dll.Equals(filter, StringComparison.OrdinalIgnoreCase))
                {
                    Plugin.Log.LogInfo($"[Scan] mat='{mat.name}'  shader='{mat.shader.name}'  supported={mat.shader.isSupported}");
                    found++;
                }
            }
            args.Context.AddString($"ShaderHelperForMac: found {found} material(s) from '{filter}'. Check BepInEx/LogOutput.log for details.");
        }

        // Scans materials currently using the transparent shader whose source DLL
        // matches the given filter.  Logs mat names so the modder can add mat:
        // rules to [fallback] to replace them with visible colors.
        internal static void HandleTransparent(Plugin instance, Terminal.ConsoleEventArgs args)
        {
            var trFilter = args.Length > 2 ? args[2] : string.Empty;
            if (string.IsNullOrEmpty(trFilter))
            {
                args.Context.AddString("Usage: shaderhelper transparent <DllName>");
                return;
            }
            // Find the canonical DLL name (case-insensitive match against observed bundles).
            var trCanon = Plugin.ModShaderDlls.Values
                .FirstOrDefault(d => d.Equals(trFilter, StringComparison.OrdinalIgnoreCase));
            // When no attributed DLL matches the filter, the handler switches to show-all mode and
            // keeps the typed filter for the summary text.
            bool trShowAll = trCanon == null;
            if (trShowAll)
            {
                trCanon = trFilter;
                args.Context.AddString($"ShaderHelperForMac: '{trFilter}' not in scan results (large embedded bundle?) — showing all transparent materials with dll='unknown'.");
            }
            var trSeen  = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var trFound = 0;
            foreach (var mat in Resources.FindObjectsOfTypeAll<Material>())
            {
                if (mat == null || mat.shader == null) continue;
                // The plugin's own transparent and fallback materials are excluded so they are not
                // reported as mod materials.
                if (mat == Plugin._transparentMat || mat == Plugin._fallbackMat) continue;
                Plugin.ModShaderDlls.TryGetValue(mat.shader.name, out var trDll);
                // In show-all mode only unattributed materials (trDll null) pass; otherwise the
                // DLL must equal the canonical name, and a null trDll fails Equals and is skipped.
                if (trShowAll ? trDll != null : !trCanon.Equals(trDll, StringComparison.OrdinalIgnoreCase)) continue;
                // Force-replaced materials are always listed as "replaced"; any other material is
                // listed as "pending" only if it needs replacement and no rule gives it an action
                // other than Original.
                bool trAlreadyReplaced = Plugin._forceReplacedMaterialIds.Contains(mat.GetInstanceID());
                if (!trAlreadyReplaced && !Plugin.NeedsReplacement(mat)) continue;
                if (!trAlreadyReplaced && Plugin.GetAction(mat) != ShaderAction.Original) continue;
                var trName = Plugin.StripInstance(mat.name);
                // Names are deduplicated case-insensitively after StripInstance, so several
                // instances of one material log once, with the state of the first one seen.
                if (!trSeen.Add(trName)) continue;
                var trState = trAlreadyReplaced ? "replaced" : "pending";
                Plugin.Log.LogInfo($"[Trans] state={trState}  mat='{trName}'  shader='{mat.shader.name}'  dll='{trDll ?? "unknown"}'");
                trFound++;
            }
            args.Context.AddString($"ShaderHelperForMac: {trFound} transparent material(s) from '{trCanon}'. Add mat: rules to [fallback] to make them visible.");
            args.Context.AddString("Check BepInEx/LogOutput.log for material names.");
        }

        // Diagnostic: logs materials that are shader Standard AND have no matching
        // action rule (i.e. falling through to Original).  These are the ones that
        // actually need a look, as opposed to materials we've explicitly replaced.
        // Optional DLL-name filter as the third token: show only unhandled materials
        // from that DLL.
        internal static void HandleLoaded(Plugin instance, Terminal.ConsoleEventArgs args)
        {
            var ldFilter    = args.Length > 2 ? args[2] : string.Empty;
            var ldHasFilter = !string.IsNullOrEmpty(ldFilter);
            // ldCanon stays null both when no filter is given and when the filter matches no
            // attributed DLL.
            var ldCanon     = ldHasFilter
                ? Plugin.ModShaderDlls.Values.FirstOrDefault(d => d.Equals(ldFilter, StringComparison.OrdinalIgnoreCase))
                : null;
            if (ldHasFilter && ldCanon == null)
            {
                args.Context.AddString($"ShaderHelperForMac: '{ldFilter}' not in scan results (large embedded bundle?) — showing all materials with dll='unknown'.");
            }
            int found = 0;
            foreach (var mat in Resources.FindObjectsOfTypeAll<Material>())
            {
                if (mat == null || mat.shader == null) continue;
                if (mat == Plugin._transparentMat || mat == Plugin._fallbackMat) continue;
                Plugin.ModShaderDlls.TryGetValue(mat.shader.name, out var ldDll);
                // There are three modes: no filter lists everything, a known DLL keeps only its
                // materials, and an unknown filter keeps only materials whose shader has no DLL.
                if (ldHasFilter)
                {
                    if (ldCanon != null)
                    {
                        if (!ldCanon.Equals(ldDll, StringComparison.OrdinalIgnoreCase)) continue;
                    }
                    else if (ldDll != null) continue;
                }
                // Only materials whose shader is named Standard, in any case, are considered.
                if (!mat.shader.name.Equals("Standard", StringComparison.OrdinalIgnoreCase)) continue;
                var name = Plugin.StripInstance(mat.name);
                // Materials whose stripped name is in the baseline set are skipped, so they are
                // never reported as unhandled.
                if (Plugin._baselineMatNames.Contains(name)) continue;
                var action = Plugin.GetAction(mat);
                // Any material that a rule maps to an action other than Original is treated as
                // handled and left out.
                if (action != ShaderAction.Original) continue;
                Plugin.Log.LogInfo($"[Loaded] mat='{mat.name}'  shader='{mat.shader.name}'  supported={mat.shader.isSupported}  action={action}  color={mat.color}  dll='{ldDll ?? "unknown"}'");
                found++;
            }
            var ldSuffix = ldHasFilter ? $" from '{ldFilter}'" : string.Empty;
            args.Context.AddString($"ShaderHelperForMac: logged {found} unhandled material(s){ldSuffix}. Check BepInEx/LogOutput.log.");
        }

        // Diagnostic: logs bundle→DLL attribution (_bundleToDll) and observed
        // shader→DLL mappings (ModShaderDlls) so you can audit which asset
        // bundle and shader each DLL owns.
        internal static void HandleDlls(Plugin instance, Terminal.ConsoleEventArgs args)
        {
            // Sends each line both to the terminal and, with a "[DLLs]" prefix, to the log, so the
            // two outputs match.
            void ddEmit(string line)
            {
                args.Context.AddString(line);
                Plugin.Log.LogInfo("[DLLs] " + line);
            }

            // ---- Third token: DLL name filter ----
            string dlFilter    = args.Length > 2 ? args[2] : string.Empty;
            bool   dlHasFilter = !string.IsNullOrEmpty(dlFilter);
            string dlCanon     = null;
            if (dlHasFilter)
            {
                // Both bundle and shader attributions are searched so a DLL that owns only bundles
                // or only shaders is still found with its stored spelling.
                dlCanon = Plugin._bundleToDll.Values.Concat(Plugin.ModShaderDlls.Values)
                              .FirstOrDefault(d => d.Equals(dlFilter, StringComparison.OrdinalIgnoreCase));
                // An unknown filter is kept as typed, so the sections below simply report that
                // nothing matched it.
                if (dlCanon == null) dlCanon = dlFilter; // preserve as-typed for display
            }

            int dlTocCount  = Plugin._tocAttributedBundles.Count;
            // The load-time count is the remainder after toc-path entries; for example, 10
            // attributions with 3 toc-path bundles report 7 load-time.
            int dlLoadCount = Plugin._bundleToDll.Count - dlTocCount;

            // ---- Bundle -> DLL attribution ----
            ddEmit($"ShaderHelperForMac: _bundleToDll has {Plugin._bundleToDll.Count} bundle→DLL " +
                   $"attribution(s) ({dlLoadCount} load-time, {dlTocCount} toc-path).");
            // Entries are filtered by DLL, grouped case-insensitively, and the groups are sorted
            // by ordinal key, so the output order is stable between runs.
            var ddBundlesByDll = Plugin._bundleToDll
                .Where(kv => !dlHasFilter || kv.Value.Equals(dlCanon, StringComparison.OrdinalIgnoreCase))
                .GroupBy(kv => kv.Value, StringComparer.OrdinalIgnoreCase)
                .OrderBy(g => g.Key, StringComparer.Ordinal)
                .ToList();
            foreach (var ddGroup in ddBundlesByDll)
            {
                ddEmit($"  {ddGroup.Key}  ({ddGroup.Count()} bundle(s)):");
                foreach (var ddBk in ddGroup.OrderBy(k => k.Key, StringComparer.Ordinal))
                {
                    // The source label comes from membership in the toc-attributed set; every
                    // other attribution is shown as load-time.
                    string dlSrc = Plugin._tocAttributedBundles.Contains(ddBk.Key) ? "toc-path" : "load-time";
                    ddEmit($"    bundle: '{ddBk.Key}'  [{dlSrc}]");
                }
            }
            // The empty-result note appears only when a filter was given; unfiltered output with
            // no entries shows just the header.
            if (dlHasFilter && ddBundlesByDll.Count == 0)
                ddEmit($"  (no bundle attributions for '{dlCanon}')");

            // ---- Shader -> DLL attribution ----
            ddEmit($"ShaderHelperForMac: ModShaderDlls has {Plugin.ModShaderDlls.Count} " +
                   $"shader→DLL attribution(s).");
            // The same filter, group and sort steps are applied to the shader-to-DLL map, with
            // shader names sorted inside each group.
            var ddByDll = Plugin.ModShaderDlls
                .Where(kv => !dlHasFilter || kv.Value.Equals(dlCanon, StringComparison.OrdinalIgnoreCase))
                .GroupBy(kv => kv.Value, StringComparer.OrdinalIgnoreCase)
                .OrderBy(g => g.Key, StringComparer.Ordinal)
                .ToList();
            foreach (var ddGroup in ddByDll)
            {
                ddEmit($"  {ddGroup.Key}  ({ddGroup.Count()} shader(s)):");
                foreach (var ddKv in ddGroup.OrderBy(k => k.Key, StringComparer.Ordinal))
                    ddEmit($"    shader: '{ddKv.Key}'");
            }
            // As with bundles, the note appears only for a filter that matched no shader
            // attributions.
            if (dlHasFilter && ddByDll.Count == 0)
                ddEmit($"  (no shader attributions for '{dlCanon}')");
        }
    }
}
