/*
 * Console commands that write material rules into per-DLL config files from what is near the
 * player, list those writes, and remove them. HandlePatch scans renderers within a radius and asks
 * Plugin.ProposeMatRule about each material. It groups the accepted names by owning DLL and
 * section, dropping duplicates and keys the file already has, and appends them all under one batch
 * id. HandlePatches reports each batch found by Plugin.EnumeratePatchBatches. HandleUndo picks
 * batches by "all", "last" or id and removes them. HandlePatch and HandleUndo both reload the
 * config, then re-sweep materials when the plugin is initialized.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using ShaderHelperForMac.Replacement;
using UnityEngine;

namespace ShaderHelperForMac.Commands
{
    // The three commands that AUTHOR config files via the live world:
    //
    //   shaderhelper patch [radius] [dll]    — group nearby mod materials by owning DLL,
    //                                          write a batch into each owner's .txt
    //   shaderhelper patches                  — list every batch ever written, grouped
    //   shaderhelper undo [all | last | <id>] — strip one or more batches back out
    internal static class ConfigAuthoringCommands
    {
        public static void HandlePatch(Plugin self, Terminal.ConsoleEventArgs args)
        {
            var localPlayer = Player.m_localPlayer;
            if (localPlayer == null)
            {
                args.Context.AddString("ShaderHelperForMac: no local player found.");
                return;
            }
            // Arguments from index 2 are read in order: any numeric one sets the radius and any
            // other sets the DLL name, so the last of each wins; "patch 20 OdinPlus" gives 20 and
            // OdinPlus.
            float radius = 15f;
            string forceDll = null;
            for (int i = 2; i < args.Length; i++)
            {
                if (ReplacementCore.TryParseFloat(args[i], out float r)) radius = r;
                else forceDll = args[i];
            }
            // If the user passed a DLL that matches a known mod shader DLL case-insensitively,
            // use the canonical on-disk name (so we don't write a bogus `OdinPlus.txt` vs `OdinPlus.TXT`).
            if (forceDll != null)
            {
                // Only names already known as owners of a mod shader are canonicalized; any other
                // name is used exactly as typed.
                var resolved = Plugin.ModShaderDlls.Values.FirstOrDefault(d =>
                    d.Equals(forceDll, StringComparison.OrdinalIgnoreCase));
                if (resolved != null) forceDll = resolved;
            }
            // For each mod DLL that needs rules: [section] → [bareName] → mat-only key list.
            var rulesByDll = new Dictionary<string, Dictionary<string, List<string>>>(StringComparer.OrdinalIgnoreCase);
            // For dedupe within the same patch run: per-DLL set of key strings already accepted.
            var seenKeysByDll = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
            // These three counters feed the empty-result diagnostics and the closing messages.
            int skippedUnattributed = 0;
            int alreadyRuled = 0;
            int skippedIneligible = 0;
            var renderers = UnityEngine.Resources.FindObjectsOfTypeAll<Renderer>();
            foreach (var renderer in renderers)
            {
                if (renderer == null) continue;
                float dist = Vector3.Distance(renderer.transform.position, localPlayer.transform.position);
                if (dist > radius) continue;
                // Root renderers have no parent, so their own GameObject name is used for the rule
                // proposal.
                var parentName = renderer.transform.parent != null ? renderer.transform.parent.name : renderer.gameObject.name;
                var mats = renderer.sharedMaterials;
                for (int i = 0; i < mats.Length; i++)
                {
                    var mat = mats[i];
                    if (mat == null || mat.shader == null) continue;
                    if (mat == Plugin._transparentMat || mat == Plugin._fallbackMat) continue;
                    var rule = Plugin.ProposeMatRule(mat, dist, parentName);
                    if (rule == null) { skippedIneligible++; continue; }
                    var (section, materialKey, bareName, bundledDll) = rule.Value;
                    // A DLL attributed from the shader's bundle always wins; the forced name only
                    // fills in materials with no known owner.
                    var dll = bundledDll ?? forceDll;
                    if (dll == null)
                    {
                        Plugin.Log.LogInfo($"[Patch] unattributed — paste into the owning mod's .txt under [{section}]:");
                        Plugin.Log.LogInfo($"[Patch]   mat:{materialKey}    # shader='{mat.shader.name}'  parent='{parentName}'  dist={dist:F1}m");
                        Plugin.Log.LogInfo($"[Patch]   (or re-run: shaderhelper patch {radius.ToString(CultureInfo.InvariantCulture)} <DllName>  to auto-write to that file)");
                        skippedUnattributed++;
                        continue;
                    }
                    // Dedupe: same shader can appear on many renderers with same material identity.
                    if (!seenKeysByDll.TryGetValue(dll, out var seenForDll))
                    {
                        seenForDll = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                        seenKeysByDll[dll] = seenForDll;
                    }
                    // Case-insensitive, so the same key found on many renderers yields a single
                    // rule per DLL in this run.
                    if (!seenForDll.Add(materialKey)) continue;
                    // Keys already present in the target file count as already-ruled and are never
                    // written a second time.
                    if (Plugin.FileAlreadyHasMatRule(Path.Combine(Plugin.ConfigDir, dll + ".txt"), materialKey))
                    {
                        alreadyRuled++;
                        continue;
                    }
                    if (!rulesByDll.TryGetValue(dll, out var sections))
                    {
                        sections = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
                        rulesByDll[dll] = sections;
                    }
                    if (!sections.TryGetValue(section, out var bareNames))
                    {
                        bareNames = new List<string>();
                        sections[section] = bareNames;
                    }
                    bareNames.Add(bareName);
                }
            }
            // Nothing was collected, so nothing is written and the config is not reloaded; the
            // counts explain why instead.
            if (rulesByDll.Count == 0)
            {
                // Diagnostics: tell the player WHY nothing was found so they can adjust
                // their radius / sweep state instead of guessing.
                int totalInScene = 0, inRange = 0;
                // This recount ignores material eligibility and counts renderers only, to separate
                // "nothing in range" from "nothing eligible".
                foreach (var r in renderers)
                {
                    if (r == null) continue;
                    totalInScene++;
                    if (Vector3.Distance(r.transform.position, localPlayer.transform.position) <= radius) inRange++;
                }
                args.Context.AddString($"ShaderHelperForMac: no rules to add within {radius}m.");
                args.Context.AddString($"  Renderers in scene: {totalInScene}  within {radius}m: {inRange}");
                args.Context.AddString($"  Skipped: {skippedIneligible} ineligible, {skippedUnattributed} unattributed, {alreadyRuled} already-ruled");
                // Only the first matching hint is shown; when ineligible and already-ruled skips
                // mix with no unattributed ones, no hint appears.
                if (inRange == 0)
                    args.Context.AddString("  (no renderers in range — move closer to the mod objects you want to patch)");
                else if (skippedIneligible > 0 && skippedUnattributed == 0 && alreadyRuled == 0)
                    args.Context.AddString("  (every in-range material was vanilla/canonical/safe — nothing mod-owned here to patch)");
                else if (skippedUnattributed > 0)
                    args.Context.AddString($"  (re-run with a DllName arg to auto-write the {skippedUnattributed} unattributed; see BepInEx/LogOutput.log for copy-paste hints)");
                return;
            }
            // One id for the whole batch; `shaderhelper undo <id>` removes every rule tagged with it.
            string batchId = Plugin.GeneratePatchBatchId();
            int totalAdded = 0;
            foreach (var dllEntry in rulesByDll)
            {
                var dll = dllEntry.Key;
                var sections = dllEntry.Value;
                // Each DLL gets one append containing all its sections; the returned path is used
                // only for logging.
                var filePath = Plugin.AppendPatchBatch(dll, sections, batchId);
                int perDllCount = 0;
                foreach (var bareNames in sections.Values) perDllCount += bareNames.Count;
                totalAdded += perDllCount;
                Plugin.Log.LogInfo($"[Patch] {batchId}: wrote {perDllCount} rule(s) to {filePath}");
                foreach (var sectionEntry in sections)
                {
                    foreach (var bareName in sectionEntry.Value)
                        Plugin.Log.LogInfo($"[Patch]   [{sectionEntry.Key}] {bareName}");
                }
            }
            // Live-apply the new rules without a restart.
            Plugin.ReloadConfigFiles();
            if (self._initialized)
                self.SweepMaterialsWithNotify();
            args.Context.AddString($"Patch {batchId}: added {totalAdded} rule(s) across {rulesByDll.Count} mod(s).");
            if (skippedUnattributed > 0)
                args.Context.AddString($"Skipped {skippedUnattributed} unattributed (see log for manual-add hints).");
            if (alreadyRuled > 0)
                args.Context.AddString($"Skipped {alreadyRuled} already-ruled.");
            args.Context.AddString("Run 'shaderhelper patches' to review or 'shaderhelper undo' to revert.");
        }

        /// <summary>
        /// Lists each batch on the console with its rule count, and logs its section headers and
        /// mat: lines.
        /// </summary>
        public static void HandlePatches(Plugin self, Terminal.ConsoleEventArgs args)
        {
            var batches = Plugin.EnumeratePatchBatches();
            if (batches.Count == 0)
            {
                args.Context.AddString("ShaderHelperForMac: no patch batches found.");
                return;
            }
            // Newest first, by ordinal compare on the timestamp.
            batches.Sort((a, b) => string.Compare(b.timestamp, a.timestamp, StringComparison.Ordinal));
            args.Context.AddString($"ShaderHelperForMac: {batches.Count} patch batch(es):");
            foreach (var (path, dll, id, ts, lines) in batches)
            {
                // Only lines starting with mat: after leading whitespace count as rules; section
                // headers and other lines do not.
                int matRuleCount = 0;
                foreach (var l in lines)
                {
                    if (l.TrimStart().StartsWith("mat:", StringComparison.OrdinalIgnoreCase)) matRuleCount++;
                }
                var summary = $"  {id}  {ts}  {dll}.txt  {matRuleCount} rule(s)";
                args.Context.AddString(summary);
                Plugin.Log.LogInfo($"[Patches] {id}  {ts}  {path}  {matRuleCount} rule(s)");
                foreach (var l in lines)
                {
                    var trimmed = l.TrimStart();
                    if (trimmed.StartsWith("mat:", StringComparison.OrdinalIgnoreCase) || trimmed.StartsWith("[", StringComparison.Ordinal))
                        Plugin.Log.LogInfo($"  {l}");
                }
            }
        }

        /// <summary>
        /// Resolves which batch entries to remove, removes each from its file, then reloads the
        /// config even when nothing was removed.
        /// </summary>
        public static void HandleUndo(Plugin self, Terminal.ConsoleEventArgs args)
        {
            // With no argument the newest batch is undone.
            string arg = args.Length > 2 ? args[2] : "last";
            var batches = Plugin.EnumeratePatchBatches();
            if (batches.Count == 0)
            {
                args.Context.AddString("ShaderHelperForMac: no patch batches to undo.");
                return;
            }
            // Resolve which batches to remove.
            var toRemove = new List<(string filePath, string dll, string id)>();
            if (arg.Equals("all", StringComparison.OrdinalIgnoreCase))
            {
                foreach (var (path, dll, id, _, _) in batches) toRemove.Add((path, dll, id));
            }
            else if (arg.Equals("last", StringComparison.OrdinalIgnoreCase))
            {
                // One batch id can appear in several DLL files, so every entry sharing the newest
                // id is collected, not just the first.
                batches.Sort((a, b) => string.Compare(b.timestamp, a.timestamp, StringComparison.Ordinal));
                var newestId = batches[0].id;
                foreach (var (path, dll, id, _, _) in batches)
                    if (id.Equals(newestId, StringComparison.Ordinal)) toRemove.Add((path, dll, id));
            }
            else
            {
                // Explicit ids match case-insensitively; with no match the command returns before
                // reloading anything.
                foreach (var (path, dll, id, _, _) in batches)
                    if (id.Equals(arg, StringComparison.OrdinalIgnoreCase)) toRemove.Add((path, dll, id));
                if (toRemove.Count == 0)
                {
                    args.Context.AddString($"ShaderHelperForMac: no batch with id '{arg}'.");
                    return;
                }
            }
            // removed counts files and batchesRemoved counts distinct ids: one batch written to
            // two DLL files reports 1 batch across 2 files.
            int removed = 0;
            var batchesRemoved = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var (filePath, _, id) in toRemove)
            {
                if (Plugin.RemovePatchBatch(filePath, id))
                {
                    removed++;
                    batchesRemoved.Add(id);
                    Plugin.Log.LogInfo($"[Undo] removed {id} from {filePath}");
                }
            }
            // Live-apply: reload the config and re-sweep.
            Plugin.ReloadConfigFiles();
            if (self._initialized)
                self.SweepMaterialsWithNotify();
            args.Context.AddString($"Undo: removed {batchesRemoved.Count} batch(es) across {removed} file(s).");
            args.Context.AddString("Config reloaded and sweep running.");
        }
    }
}
