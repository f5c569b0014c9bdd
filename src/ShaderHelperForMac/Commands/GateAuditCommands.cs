/*
 * Console diagnostics that replay the sweep's gate decisions against live materials and write what
 * they find to the console, the BepInEx log, or both. Each handler reads the plugin's shared name
 * sets, id sets and the replacement record. ShaderVanillaByName and VetoedAsVanilla restate
 * TryReplaceMaterial's vanilla veto, and MatDump reuses the first of them, so a change to that
 * gate has to be mirrored here or the reports drift from the sweep. LiveMaterials feeds pink,
 * explain and checkredesign. Nearby walks renderers instead, so it can measure distance from the
 * player and know each material's parent.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ShaderHelperForMac.Config;
using ShaderHelperForMac.Replacement;
using UnityEngine;

namespace ShaderHelperForMac.Commands
{
    // ────────────────────────────────────────────────────────────────────────
    // GateAuditCommands — how the sweep's gates judge live materials.
    //
    //   pink                        – unhandled pink / unsupported materials
    //   nearby [radius] [Dll|mod]   – materials near the player, with patch=yes/no
    //   checkvanilla <Name> ...     – which vanilla / attribution / rule sets hold each name
    //   explain <MatName>           – the resolver's trace and TryReplaceMaterial's gate inputs
    //   checkredesign               – option-3 gate tally over all live materials; vanilla leaks
    // ────────────────────────────────────────────────────────────────────────
    internal static class GateAuditCommands
    {
        /// <summary>
        /// The option-3 gate's name test for a shader: cached vanilla names, the game's list
        /// and Unity's built-ins, as TryReplaceMaterial reads them.
        /// </summary>
        internal static bool ShaderVanillaByName(string shaderName) =>
            Plugin._vanillaShaderNames.Contains(shaderName)
            || Plugin.ValheimShaderNameSet.Contains(shaderName)
            || Plugin.UnityBuiltInShaderNameSet.Contains(shaderName);

        /// <summary>
        /// TryReplaceMaterial's option-3 veto: a baseline material name on a vanilla-named or
        /// canonical shader, not scoped to a mod prefab, is the game's own and left as it is.
        /// </summary>
        internal static bool VetoedAsVanilla(Material mat) =>
            Plugin._baselineMatNames.Contains(Plugin.StripInstance(mat.name))
            && (ShaderVanillaByName(mat.shader.name) || Plugin.CanonicalShaderIds.Contains(mat.shader.GetInstanceID()))
            && !Plugin._prefabScopedModMatIds.Contains(mat.GetInstanceID());

        // Every live material but the plugin's own two replacement materials.
        private static IEnumerable<Material> LiveMaterials() =>
            Resources.FindObjectsOfTypeAll<Material>().Where(m =>
                m != null && m.shader != null && m != Plugin._transparentMat && m != Plugin._fallbackMat);

        // ── pink ── unhandled pink / unsupported materials ────────────────
        internal static void HandlePink(Plugin instance, Terminal.ConsoleEventArgs args)
        {
            int count = 0;
            foreach (Material mat in LiveMaterials())
            {
                // Pink here means any of three signs: IsErrorPink, a shader the platform cannot
                // run, or Unity's internal error shader by name.
                bool pink = Plugin.IsErrorPink(mat) || !mat.shader.isSupported
                    || mat.shader.name == "Hidden/InternalErrorShader";
                if (!pink) continue;
                // Handled: a rule or the shader name gives it an action the sweep will take, unless
                // TryReplaceMaterial's option-3 gate vetoes it (a baseline name on a vanilla shader).
                bool vetoed = VetoedAsVanilla(mat);
                // Only two kinds are reported: vetoed materials, whatever their action, and
                // unvetoed ones that GetAction leaves as Original. An unsupported mod material
                // that resolves to any other action is skipped as handled.
                if (!vetoed && Plugin.GetAction(mat) != ShaderAction.Original) continue;
                // The return value is ignored. A shader absent from ModShaderDlls leaves dll null,
                // which is printed as 'unknown'.
                Plugin.ModShaderDlls.TryGetValue(mat.shader.name, out string? dll);
                Plugin.Log.LogInfo($"[Pink] mat='{mat.name}'  shader='{mat.shader.name}'  supported={mat.shader.isSupported}" +
                    $"  errorPink={Plugin.IsErrorPink(mat)}  dll='{dll ?? "unknown"}'" + (vetoed ? "  vetoed (vanilla name on a vanilla shader)" : string.Empty));
                count++;
            }
            args.Context.AddString($"ShaderHelperForMac: {count} unhandled pink/unsupported material(s). Check BepInEx/LogOutput.log for [Pink] lines.");
        }

        // ── nearby [radius] [DllName|mod] ── materials near the player ────
        internal static void HandleNearby(Plugin instance, Terminal.ConsoleEventArgs args)
        {
            Player localPlayer = Player.m_localPlayer;
            if (localPlayer == null)
            {
                args.Context.AddString("ShaderHelperForMac: no local player found.");
                return;
            }
            // As for patch: a number is the radius, any other word the filter; the last wins.
            float radius = 15f;
            string? filter = null;
            // Arguments start at index 2, after the command and the subcommand, as the usage texts
            // below show. Example: `nearby 30 mod` and `nearby mod 30` both give radius 30 with
            // filter mod, while `nearby 10 20` gives radius 20 and no filter.
            for (int i = 2; i < args.Length; i++)
            {
                if (ReplacementCore.TryParseFloat(args[i], out float r)) radius = r;
                else filter = args[i];
            }
            // 'mod' in any casing only hides vanilla materials. Any other word is taken as a DLL
            // name and also limits attributed materials to that DLL.
            bool modOnly = filter != null && filter.Equals("mod", StringComparison.OrdinalIgnoreCase);
            string? dllFilter = modOnly ? null : filter;

            int listed = 0, patchable = 0;
            // A material shared by several renderers is listed once, with the distance and parent
            // of the first renderer that reaches it.
            var seen = new HashSet<int>();
            // FindObjectsOfTypeAll also returns inactive renderers, so hidden objects within the
            // radius are included.
            foreach (Renderer renderer in Resources.FindObjectsOfTypeAll<Renderer>())
            {
                if (renderer == null) continue;
                // Distance is measured to the renderer's transform origin, not to its bounds, so a
                // large object whose pivot lies outside the radius is missed.
                float dist = Vector3.Distance(renderer.transform.position, localPlayer.transform.position);
                if (dist > radius) continue;
                // Attribution and rule proposal key on this name: the parent's name, or the
                // object's own name when it has no parent.
                string parentName = renderer.transform.parent != null ? renderer.transform.parent.name : renderer.gameObject.name;
                foreach (Material mat in renderer.sharedMaterials)
                {
                    if (mat == null || mat.shader == null) continue;
                    if (mat == Plugin._transparentMat || mat == Plugin._fallbackMat) continue;
                    if (!seen.Add(mat.GetInstanceID())) continue;
                    // A material already swapped by a patch is judged by the shader it had before
                    // the swap, so the vanilla and owner tests see that shader. The log line still
                    // prints the current one.
                    string shaderName = PatchBatch.IsStillSwapped(mat, out var prev) ? prev.shaderName : mat.shader.name;
                    string key = Plugin.StripInstance(mat.name);
                    // The option-3 test: a baseline name on a vanilla shader is the game's own.
                    bool vanilla = Plugin._baselineMatNames.Contains(key) && ShaderVanillaByName(shaderName);
                    string? owner = vanilla ? null : PatchBatch.OwnerDll(shaderName, parentName);
                    // With any filter, vanilla materials are dropped. With no filter, they are
                    // listed with dll='vanilla'.
                    if ((modOnly || dllFilter != null) && vanilla) continue;
                    // As patch files them: an unattributed material goes under the DllName given.
                    if (dllFilter != null && owner != null && !dllFilter.Equals(owner, StringComparison.OrdinalIgnoreCase)) continue;
                    // patch=yes exactly when `patch` (with this DllName, if given) would write a rule.
                    var rule = PatchBatch.ProposeMatRule(mat, dist, parentName);
                    // The rule's own bundled DLL wins; otherwise the DllName filter is the target.
                    // With neither, patch=no even when a rule is proposed. Example: `nearby
                    // MyMod`, with a rule that has no bundledDll, checks ConfigDir/MyMod.txt for
                    // an existing rule under this material's stripped name.
                    string? target = rule?.bundledDll ?? dllFilter;
                    bool wouldPatch = rule != null && target != null
                        && !PatchBatch.FileAlreadyHasMatRule(Path.Combine(Plugin.ConfigDir, target + ".txt"), key);
                    if (wouldPatch) patchable++;
                    Plugin.Log.LogInfo($"[Nearby] dist={dist:F1}m  parent='{parentName}'  mat='{mat.name}'  shader='{mat.shader.name}'" +
                        $"  supported={mat.shader.isSupported}  action={Plugin.GetAction(mat)}  dll='{owner ?? (vanilla ? "vanilla" : "unknown")}'" +
                        $"  patch={(wouldPatch ? "yes" : "no")}" + (rule != null ? $" [{rule.Value.section}]" : string.Empty));
                    listed++;
                }
            }
            string scope = filter == null ? string.Empty : $" (filter '{filter}')";
            args.Context.AddString($"ShaderHelperForMac: {listed} material(s) within {radius}m{scope}; {patchable} with patch=yes. Check BepInEx/LogOutput.log for [Nearby] lines.");
        }

        // ── checkvanilla <Name> [Name2] ... ── set membership per name ────
        internal static void HandleCheckVanilla(Plugin instance, Terminal.ConsoleEventArgs args)
        {
            // Names start at args[2], so fewer than three arguments means no name was given.
            if (args.Length < 3)
            {
                args.Context.AddString("Usage: shaderhelper checkvanilla <Name> [Name2] ...");
                return;
            }
            for (int a = 2; a < args.Length; a++)
            {
                // Each name goes through StripInstance, as the material keys do in the gates.
                // Every set is then checked, so one name can report several memberships on a
                // single line.
                string name = Plugin.StripInstance(args[a]);
                var sets = new List<string>();
                if (Plugin._baselineMatNames.Contains(name)) sets.Add("baselineMat");
                if (Plugin._vanillaShaderNames.Contains(name)) sets.Add("vanillaShader");
                if (Plugin.ValheimShaderNameSet.Contains(name)) sets.Add("valheimShaderList");
                if (Plugin.UnityBuiltInShaderNameSet.Contains(name)) sets.Add("unityBuiltIn");
                if (Plugin._vanillaBundleNames.Contains(name)) sets.Add("vanillaBundle");
                if (Plugin.ModShaderDlls.TryGetValue(name, out string? shaderDll)) sets.Add($"shader→dll '{shaderDll}'");
                if (Plugin._bundleToDll.TryGetValue(name, out string? bundleDll)) sets.Add($"bundle→dll '{bundleDll}'");
                if (Plugin._prefabRootToDll.TryGetValue(name, out string? prefabDll)) sets.Add($"prefab→dll '{prefabDll}'");
                if (Plugin._modPrefabRootNames.Contains(name)) sets.Add("[prefab] root");
                // When a name rule applies, CheckMatNameRules supplies the matching rule's reason
                // and action.
                if (Plugin.CheckMatNameRules(name, out ShaderAction action, out string? reason)) sets.Add($"rule {reason} → {action}");
                string line = $"[CheckVanilla] '{name}': " + (sets.Count == 0 ? "in no set (not vanilla, not attributed, no rule)" : string.Join(", ", sets));
                Plugin.Log.LogInfo(line);
                args.Context.AddString(line);
            }
        }

        // ── explain <MatName> ── resolver trace + gate inputs ─────────────
        internal static void HandleExplain(Plugin instance, Terminal.ConsoleEventArgs args)
        {
            if (args.Length < 3)
            {
                args.Context.AddString("Usage: shaderhelper explain <MatName>");
                return;
            }
            void Emit(string line)
            {
                args.Context.AddString(line);
                Plugin.Log.LogInfo("[Explain] " + line);
            }
            string baseName = Plugin.StripInstance(args[2]);
            // Computed once from the typed name, then shown on every block and in the no-match
            // message.
            bool isBaseline = Plugin._baselineMatNames.Contains(baseName);
            int matches = 0;
            foreach (Material mat in LiveMaterials())
            {
                // The comparison ignores case, so every live copy with that stripped name, in any
                // casing, gets its own block and is counted in matches.
                if (!Plugin.StripInstance(mat.name).Equals(baseName, StringComparison.OrdinalIgnoreCase)) continue;
                matches++;
                int id = mat.GetInstanceID();
                bool vanillaByName = ShaderVanillaByName(mat.shader.name);
                bool canonical = Plugin.CanonicalShaderIds.Contains(mat.shader.GetInstanceID());
                bool scoped = Plugin._prefabScopedModMatIds.Contains(id);
                Emit($"mat='{mat.name}' id={id}  shader='{mat.shader.name}' (id={mat.shader.GetInstanceID()}, supported={mat.shader.isSupported})");
                // The verdict comes from VetoedAsVanilla itself. The three flags before it are the
                // veto's inputs for this material, while nameInBaseline uses the typed name.
                Emit($"  gate: nameInBaseline={isBaseline}  shaderVanillaByName={vanillaByName}  shaderCanonicalById={canonical}" +
                     $"  prefabScopeOverride={scoped}  → {(VetoedAsVanilla(mat) ? "VETOED (vanilla, left as is)" : "admitted")}");
                Emit($"  rules: hard={Plugin.IsHardMatRule(mat)}  soft={PatchBatch.IsSoftMatRule(mat)}  explicit={PatchBatch.IsExplicitMatRule(mat)}" +
                     $"  forcedByShaderName={Plugin.IsForceTransparent(mat.shader.name) || Plugin.IsForceFallback(mat.shader.name)}" +
                     $"  aggressivelySwappable={Plugin.IsAggressivelySwappable(mat.shader.name)}");
                Emit($"  state: needsReplacement={Plugin.NeedsReplacement(mat)}  processed={Plugin.IsMaterialProcessedPublic(mat)}" +
                     $"  particleRenderer={Plugin._particleRendererMatIdHints.Contains(id)}  forceReplaced={Plugin._forceReplacedMaterialIds.Contains(id)}" +
                     $"  replaced={(ReplacementCore._replacedMats.TryGetValue(id, out var prev) ? $"'{prev.Item1}' → {prev.Item2}" : "no")}");
                // A fresh trace for each material records every step Resolve takes for it.
                var trace = new ResolveTrace();
                ShaderAction action = ActionResolver.Resolve(mat, trace);
                // Format returns one multi-line string. It is split so that each step becomes its
                // own console line and its own [Explain] log line, with blank lines dropped.
                foreach (string step in trace.Format("    ").Split('\n'))
                    if (step.Trim().Length > 0) Emit(step.TrimEnd());
                Emit($"  → action={action}");
            }
            if (matches == 0)
                Emit($"no live material named '{baseName}' (nameInBaseline={isBaseline}). Try `shaderhelper nearby` or `shaderhelper prefab <Name>`.");
        }

        // ── checkredesign ── option-3 gate tally; vanilla leaks ───────────
        internal static void HandleCheckRedesign(Plugin instance, Terminal.ConsoleEventArgs args)
        {
            // The counters satisfy admitted + vetoed = live. scopedOverrides is the part of
            // admitted that is vanilla but prefab-scoped.
            int live = 0, admitted = 0, vetoed = 0, scopedOverrides = 0, replaced = 0, leaks = 0;
            foreach (Material mat in LiveMaterials())
            {
                live++;
                int id = mat.GetInstanceID();
                bool nameInBaseline = Plugin._baselineMatNames.Contains(Plugin.StripInstance(mat.name));
                bool wasReplaced = ReplacementCore._replacedMats.TryGetValue(id, out var prev);
                // A replaced material is judged by the shader it had before the swap.
                bool shaderVanillaLike = wasReplaced
                    ? ShaderVanillaByName(prev.Item1)
                    : ShaderVanillaByName(mat.shader.name) || Plugin.CanonicalShaderIds.Contains(mat.shader.GetInstanceID());
                bool scoped = Plugin._prefabScopedModMatIds.Contains(id);
                bool vanilla = nameInBaseline && shaderVanillaLike;
                // Example: a baseline-named material on a vanilla shader that is prefab-scoped
                // adds to both admitted and scopedOverrides. Without the scope, it adds to vetoed.
                if (!vanilla) admitted++;
                else if (scoped) { admitted++; scopedOverrides++; }
                else vetoed++;
                if (wasReplaced) replaced++;
                // A leak is a material the veto covers that is nevertheless in the replaced
                // record. Each one is logged as a warning with its before and after shaders.
                if (vanilla && !scoped && wasReplaced)
                {
                    leaks++;
                    Plugin.Log.LogWarning($"[CheckRedesign] VANILLA LEAK mat='{mat.name}' id={id}  shader now='{mat.shader.name}'  was='{prev.Item1}' → {prev.Item2}");
                }
            }
            string summary = $"ShaderHelperForMac: checkredesign — live={live}  admitted={admitted} (prefab-scoped overrides={scopedOverrides})" +
                $"  vetoed={vetoed}  replaced={replaced}  vanilla-leaks={leaks}" + (leaks == 0 ? "  (OK)" : "  (should be 0 — see [CheckRedesign] lines)");
            Plugin.Log.LogInfo("[CheckRedesign] " + summary);
            args.Context.AddString(summary);
        }
    }
}
