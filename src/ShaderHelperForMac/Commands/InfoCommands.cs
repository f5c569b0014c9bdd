/*
 * Implements read-only diagnostic console subcommands, plus one that can write to a mod's config
 * file. Each handler takes its options from args starting at the third entry. Each handler
 * inspects Plugin's shared static tables (prefab-root and bundle attribution maps, baseline
 * material and vanilla shader sets, shader-to-DLL map) together with the currently loaded Unity
 * objects, and reports to the in-game terminal, the BepInEx log, or both. The handlers share no
 * state and need no call order between them. HandleSuggest alone touches disk: it appends a block
 * to a mod's .txt and then calls Plugin.ReloadConfigFiles so the new lines take effect.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;

namespace ShaderHelperForMac.Commands
{
    /// <summary>
    /// Console commands that dump state for diagnostics. Each handler reads
    /// its input from args and writes to the in-game terminal and/or the
    /// BepInEx log.
    /// </summary>
    internal static class InfoCommands
    {
        // Scene-wide material classifier histogram. For each Renderer in the
        // scene, count the materials it carries by classifier signal:
        //
        //   errorPink           — IsErrorPinkPublic(mat)
        //   particle-keyword    — IsParticleLikeShaderName(shader.name)
        //   sole-HDR            — IsHdrEmission with neither of the two above
        //   no-signal-Fallback  — none of the three signals
        //
        // Optional `<N>` argument caps the per-material sample-row output and
        // defaults to 50.
        public static void HandleClassify(Plugin self, Terminal.ConsoleEventArgs args)
        {
            // Dual output: in-game terminal + BepInEx log.
            void EmitC(string line)
            {
                // The terminal gets the bare line and the log gets the same line with a
                // "[Classify] " prefix, so both outputs carry identical text in identical order.
                args.Context.AddString(line);
                Plugin.Log.LogInfo("[Classify] " + line);
            }

            // The cap is replaced only when the third argument parses as a positive integer;
            // "abc", "0" or "-5" silently keep the default of 50.
            int sampleCap = 50;
            if (args.Length > 2 && int.TryParse(args[2], out int classifyMax) && classifyMax > 0)
                sampleCap = classifyMax;

            int renderersWalked = 0;
            int materialsProbed = 0;
            int materialsEligible = 0;
            // These twelve counters form a 3×4 grid: renderer family (mesh, particle-system,
            // other) by signal column. Each counter becomes one cell of the histogram table
            // printed after the walk.
            int errorPinkMesh = 0, kwMesh = 0, hdrSoleMesh = 0, passthroughMesh = 0;
            int errorPinkPs = 0, kwPs = 0, hdrSolePs = 0, passthroughPs = 0;
            int errorPinkOther = 0, kwOther = 0, hdrSoleOther = 0, passthroughOther = 0;
            var perMaterialSamples = new List<string>();

            // FindObjectsOfTypeAll returns every loaded Renderer, including inactive ones and
            // those on prefab assets that are not placed in the scene. The counts therefore cover
            // more than what is visible.
            var allRenderers = Resources.FindObjectsOfTypeAll<Renderer>();
            // Material instance IDs are tracked across all renderers. A material shared by several
            // renderers is probed once and counted only under the family of the first renderer
            // that carries it.
            var probedIds = new HashSet<int>();
            foreach (var renderer in allRenderers)
            {
                if (renderer == null) continue;
                renderersWalked++;
                var rendererParent = renderer.transform.parent;
                // The parent and GameObject names are resolved once per renderer and used only in
                // sample rows. A top-level renderer prints parent='(root)'.
                string parentName = rendererParent != null ? rendererParent.name : "(root)";
                string goName = renderer.gameObject != null ? renderer.gameObject.name : "(?)";

                foreach (var mat in renderer.sharedMaterials)
                {
                    // Null slots and materials without a shader are skipped before the ID is
                    // recorded, so they never count as probed.
                    if (mat == null) continue;
                    if (mat.shader == null) continue;
                    int instId = mat.GetInstanceID();
                    if (!probedIds.Add(instId)) continue;
                    materialsProbed++;

                    string matNameStripped = Plugin.StripInstancePublic(mat.name);
                    // A material is excluded only when both tests hold: its stripped name is in
                    // the baseline set, and its shader is vanilla by name or by canonical shader
                    // instance ID. For example, a baseline-named material on a mod shader stays
                    // eligible.
                    bool isMaterialInBaseline = Plugin._baselineMatNames.Contains(matNameStripped);
                    bool isShaderInVanilla = Plugin._vanillaShaderNames.Contains(mat.shader.name)
                        || Plugin.CanonicalShaderIds.Contains(mat.shader.GetInstanceID());
                    bool classifierEligible = !(isMaterialInBaseline && isShaderInVanilla);
                    // Prefab-scoped mod materials are admitted even when both the
                    // material and shader names are vanilla.
                    if (!classifierEligible && Plugin._prefabScopedModMatIds.Contains(instId))
                    {
                        classifierEligible = true;
                    }
                    if (!classifierEligible) continue;
                    materialsEligible++;

                    // The three signals are evaluated independently. errorPink and
                    // particle-keyword can both fire on one material and are counted in both
                    // columns, so a row can sum to more than its eligible materials. Sole-HDR and
                    // no-signal each exclude the other signals.
                    bool isErrorPink = Plugin.IsErrorPinkPublic(mat);
                    bool isPsKw      = Plugin.IsParticleLikeShaderName(mat.shader.name);
                    bool isHdrSole   = Plugin.IsHdrEmission(mat);
                    bool passthrough = !(isErrorPink || isPsKw || isHdrSole);
                    // Sole-HDR-with-no-other-signal: HDR signal present but
                    // no errorPink, no particle-keyword.
                    bool isHdrSoleStrict = isHdrSole && !isErrorPink && !isPsKw;

                    // MeshRenderer and SkinnedMeshRenderer share the mesh row and
                    // ParticleSystemRenderer has its own row. Every other Renderer subclass, such
                    // as a LineRenderer or TrailRenderer, lands in Other.
                    bool isMesh   = renderer is MeshRenderer || renderer is SkinnedMeshRenderer;
                    bool isPsRend = renderer is ParticleSystemRenderer;
                    if (isMesh)
                    {
                        if (isErrorPink) errorPinkMesh++;
                        if (isPsKw)      kwMesh++;
                        if (isHdrSoleStrict) hdrSoleMesh++;
                        if (passthrough) passthroughMesh++;
                    }
                    else if (isPsRend)
                    {
                        if (isErrorPink) errorPinkPs++;
                        if (isPsKw)      kwPs++;
                        if (isHdrSoleStrict) hdrSolePs++;
                        if (passthrough) passthroughPs++;
                    }
                    else
                    {
                        if (isErrorPink) errorPinkOther++;
                        if (isPsKw)      kwOther++;
                        if (isHdrSoleStrict) hdrSoleOther++;
                        if (passthrough) passthroughOther++;
                    }

                    // Per-material sample for the MeshRenderer + sole-HDR slice.
                    // Capped at `sampleCap` rows (default 50).
                    if (isMesh && isHdrSoleStrict && perMaterialSamples.Count < sampleCap)
                    {
                        // The shader name is looked up in ModShaderDlls. A miss leaves dllSrc
                        // null, and the row prints dll='unknown'.
                        Plugin.ModShaderDlls.TryGetValue(mat.shader.name, out string dllSrc);
                        // A material without an _EmissionColor property prints
                        // RGBA(0.000,0.000,0.000,0.000) from default(Color). An all-zero row can
                        // therefore mean the property is absent.
                        var em = mat.HasProperty("_EmissionColor")
                            ? mat.GetColor("_EmissionColor")
                            : default(Color);
                        // Every sole-HDR mesh material adds a row until the cap is reached, so the
                        // list length equals the smaller of hdrSoleMesh and sampleCap.
                        perMaterialSamples.Add(
                            $"  parent='{parentName}' go='{goName}' mat:{matNameStripped}  " +
                            $"shader='{mat.shader.name}'  " +
                            $"emission=RGBA({em.r:F3},{em.g:F3},{em.b:F3},{em.a:F3})  " +
                            $"dll='{dllSrc ?? "unknown"}'");
                    }
                }
            }

            // Eligible histogram per renderer type, then per-material samples.
            EmitC($"=== Classify: scene-wide IsParticleLike signal histogram ===");
            // Materials probed counts unique non-null, shader-bearing materials. Eligible is a
            // subset of probed, after the baseline/vanilla exclusion and the prefab-scope
            // re-admission.
            EmitC($"renderers walked: {renderersWalked}");
            EmitC($"materials probed: {materialsProbed}");
            EmitC($"materials eligible (option-3 admit): {materialsEligible}");
            EmitC("");
            EmitC("Histogram (counts where each signal fires; soleHdr = HDR signal but no errorPink AND no particle-keyword shader name):");
            EmitC($"                       errorPink   particle-kw   sole-HDR   no-signal-Fallback");
            // The alignment widths 9, 11, 8 and 18 right-align each count under its header column.
            EmitC($"  MeshRenderer/SMR:    {errorPinkMesh,9}   {kwMesh,11}   {hdrSoleMesh,8}   {passthroughMesh,18}");
            EmitC($"  ParticleSystemR:     {errorPinkPs,9}   {kwPs,11}   {hdrSolePs,8}   {passthroughPs,18}");
            EmitC($"  Other:               {errorPinkOther,9}   {kwOther,11}   {hdrSoleOther,8}   {passthroughOther,18}");
            EmitC("");
            EmitC($"The 'sole-HDR' column on the MeshRenderer/SMR row is the count of materials at risk of");
            EmitC($"the v2.1.0 auto-default mis-classifying them as Transparent (invisible) when the user wants");
            EmitC($"Fallback (solid). When this number is small (<=10), per-material `mat:` rules under");
            EmitC($"[forcefallback] in the owning mod's <DllName>.txt are the documented remedy. When it is");
            EmitC($"large (>=20), the v2.1.0 classifier itself is the structural failure point — see CHANGELOG");
            EmitC($"v3.0.22 for the cost/benefit of a heuristic refinement vs. additional manual rules.");
            // The sample section appears only when at least one mesh material is sole-HDR.
            // Otherwise the output ends after the explanatory paragraph.
            if (perMaterialSamples.Count > 0)
            {
                EmitC("");
                EmitC($"=== Up to {sampleCap} per-material rows for MeshRenderer + sole-HDR-emission ===");
                foreach (var sample in perMaterialSamples)
                {
                    EmitC(sample);
                }
                // Rows stop at the cap, so the remainder is hdrSoleMesh minus the cap. For
                // example, 63 sole-HDR mesh materials with the default cap print 50 rows and then
                // "... and 13 more".
                if (hdrSoleMesh > perMaterialSamples.Count)
                {
                    EmitC($"  ... and {hdrSoleMesh - perMaterialSamples.Count} more (raise the cap with `shaderhelper classify <N>`)");
                }
            }
        }

        /// <summary>
        /// _prefabRootToDll is read only, with keys printed as prefab-root names and values as DLL
        /// names. The map is never modified here.
        /// </summary>
        public static void HandleDumpPrefabMap(Plugin self, Terminal.ConsoleEventArgs args)
        {
            // Diagnostic: dump the prefab-root → DLL attribution map,
            // grouped by DLL basename. Optional single-arg filter narrows
            // output to one DLL.
            //
            // EmitPrefab writes every line to the in-game terminal and the
            // BepInEx log.
            void EmitPrefab(string line)
            {
                args.Context.AddString(line);
                Plugin.Log.LogInfo("[PrefabMap] " + line);
            }

            // A missing third argument becomes an empty string, which turns the filter off below.
            string pmFilter = args.Length > 2 ? args[2] : string.Empty;

            bool pmHasFilter = !string.IsNullOrEmpty(pmFilter);
            string pmCanon = null;
            if (pmHasFilter)
            {
                // The Where clause compares case-insensitively anyway, so this lookup never
                // changes which entries pass. An unmatched filter keeps the typed text for the "no
                // attributions" message.
                pmCanon = Plugin._prefabRootToDll.Values.FirstOrDefault(d =>
                    string.Equals(d, pmFilter, StringComparison.OrdinalIgnoreCase));
                if (pmCanon == null)
                {
                    pmCanon = pmFilter;
                }
            }

            // This count covers the whole map, before any filter is applied.
            EmitPrefab(string.Format(
                "ShaderHelperForMac: _prefabRootToDll has {0} entry(s).",
                Plugin._prefabRootToDll.Count));

            // Group by DLL basename; deterministic across DLL names.
            var pmGroups = Plugin._prefabRootToDll
                .Where(kv => !pmHasFilter || string.Equals(
                    kv.Value, pmCanon, StringComparison.OrdinalIgnoreCase))
                .GroupBy(kv => kv.Value, StringComparer.OrdinalIgnoreCase)
                .OrderBy(g => g.Key, StringComparer.Ordinal)
                .ToList();

            foreach (var g in pmGroups)
            {
                EmitPrefab(string.Format(
                    "  {0}  ({1} prefab-root(s)):", g.Key, g.Count()));
                // Roots within a group are also sorted ordinally, so two runs over the same map
                // print identical output.
                foreach (var kv in g.OrderBy(k => k.Key, StringComparer.Ordinal))
                {
                    EmitPrefab("    " + kv.Key);
                }
            }

            // This message appears only when filtering. Without a filter, an empty map prints just
            // the count line.
            if (pmHasFilter && pmGroups.Count == 0)
            {
                EmitPrefab("  (no prefab-root attributions for '" + pmCanon + "')");
            }
        }

        
        public static void HandleSuggest(Plugin self, Terminal.ConsoleEventArgs args)
        {
            // Diagnostic: generate a starter [prefab] block for the named mod
            // from the attribution map (_prefabRootToDll). Detects existing
            // [prefab] lines in the mod's .txt and skips already-present
            // entries (idempotent). Only emits prefab root names.
            //
            // Dry-run by default — logs the block without writing. Pass
            // `write` to append the block to <modname>.txt and reload config.
            if (args.Length < 3)
            {
                // Only the DLL name is required. A fourth argument switches to write mode only if
                // it equals "write" in any case; any other value keeps the dry run.
                args.Context.AddString("Usage: shaderhelper suggest <DllName> [write]");
                args.Context.AddString("       (no `write` arg = dry-run; pass `write` to append the block to <DllName>.txt)");
                return;
            }

            // Resolve the user filter against the attribution map first — case-
            // insensitive against all DLL names we've ever seen attributed.
            string sgDllArg = args[2];
            bool sgWriteMode = args.Length > 3 &&
                string.Equals(args[3], "write", StringComparison.OrdinalIgnoreCase);

            // When the typed name matches a captured value ignoring case, the captured spelling is
            // used for the .txt file name and all messages. Typing "mymod" when the map holds
            // "MyMod" targets MyMod.txt.
            string sgDllName = Plugin._prefabRootToDll.Values.FirstOrDefault(d =>
                string.Equals(d, sgDllArg, StringComparison.OrdinalIgnoreCase));
            if (sgDllName == null)
            {
                // Fall through with the typed value.
                sgDllName = sgDllArg;
            }

            // Gather prefab-root names attributed to this DLL.
            List<string> sgFresh = Plugin._prefabRootToDll
                .Where(kv => string.Equals(kv.Value, sgDllName, StringComparison.OrdinalIgnoreCase))
                .Select(kv => kv.Key)
                .OrderBy(n => n, StringComparer.Ordinal)
                .ToList();

            // A name with no attributions, whether typed or resolved, stops here before the config
            // file is read or written.
            if (sgFresh.Count == 0)
            {
                args.Context.AddString("ShaderHelperForMac: no prefab-root attributions for '" + sgDllName + "'.");
                args.Context.AddString("Run 'shaderhelper dumpprefabmap' to see what's currently captured.");
                return;
            }

            // Read existing [prefab] lines from the mod's .txt if present, build
            // a set for fast dedup. Missing mod .txt is fine — empty set.
            string sgCfgPath = Path.Combine(Plugin.ConfigDir, sgDllName + ".txt");
            HashSet<string> sgExisting = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (File.Exists(sgCfgPath))
            {
                string[] sgRaw;
                // A read error leaves the set empty. Every captured root that doesn't collide with
                // a baseline name is then proposed.
                try { sgRaw = File.ReadAllLines(sgCfgPath); }
                catch { sgRaw = Array.Empty<string>(); }
                string sgSection = string.Empty;
                foreach (var rawLine in sgRaw)
                {
                    // Leading whitespace and every leading '#' are stripped first. A commented-out
                    // "# [prefab]" header still opens the section, and a commented-out name under
                    // it still counts as present, so commenting a name out keeps it from being
                    // suggested again.
                    string sgTrim = rawLine.TrimStart().TrimStart('#').TrimStart();
                    if (sgTrim.StartsWith("[") && sgTrim.EndsWith("]"))
                    {
                        // Section names are lower-cased, so "[Prefab]" and "[PREFAB]" both open
                        // the prefab section. Any other bracketed line closes it.
                        sgSection = sgTrim.Substring(1, sgTrim.Length - 2).ToLowerInvariant();
                        continue;
                    }
                    if (!string.Equals(sgSection, "prefab", StringComparison.Ordinal)) continue;
                    string raw = sgTrim;
                    // Inline comment text is cut before trimming, and lines left empty are
                    // ignored. The set is case-insensitive, so "Foo" in the file suppresses a
                    // captured "foo".
                    int inline = Plugin.IndexOfInlineComment(raw);
                    if (inline >= 0) raw = raw.Substring(0, inline);
                    raw = raw.Trim();
                    if (raw.Length > 0) sgExisting.Add(raw);
                }
            }

            // Filter the fresh list: drop vanilla-name collisions and names
            // already present, counting both.
            List<string> sgProposed = new List<string>();
            int sgVanillaNameSkipped = 0;
            int sgAlreadyPresent = 0;
            foreach (var name in sgFresh)
            {
                // The baseline-name check runs first. A root that is both a baseline name and
                // already in the file is counted only as vanilla-name skipped.
                if (Plugin._baselineMatNames.Contains(name))
                {
                    sgVanillaNameSkipped++;
                    continue;
                }
                if (sgExisting.Contains(name))
                {
                    sgAlreadyPresent++;
                    continue;
                }
                sgProposed.Add(name);
            }

            if (sgProposed.Count == 0)
            {
                args.Context.AddString("ShaderHelperForMac: no new [prefab] lines to suggest for '" + sgDllName + "'.");
                // Captured always equals proposed plus already-present plus vanilla-name skipped.
                // Here proposed is zero, so the other two account for every captured root.
                args.Context.AddString($"  Captured: {sgFresh.Count}, already-present: {sgAlreadyPresent}, vanilla-name skipped: {sgVanillaNameSkipped}.");
                return;
            }

            // Emit the proposed lines to both the in-game terminal AND
            // BepInEx/LogOutput.log so the user can copy them either way.
            args.Context.AddString($"ShaderHelperForMac: would add {sgProposed.Count} [prefab] line(s) to '{sgDllName}.txt' " +
                $"(skipped {sgAlreadyPresent} already-present, {sgVanillaNameSkipped} vanilla-name colliding).");
            // The individual names go only to the log, one per line. The terminal gets just the
            // count line above.
            Plugin.Log.LogInfo($"[Suggest] '{sgDllName}': {sgProposed.Count} new [prefab] line(s) proposed:");
            foreach (var name in sgProposed)
            {
                Plugin.Log.LogInfo($"[Suggest]   {name}");
            }

            // A dry run ends here: the file stays untouched and config is not reloaded.
            if (!sgWriteMode)
            {
                args.Context.AddString("Dry-run: nothing written. Re-run with `write` to append:");
                args.Context.AddString("  shaderhelper suggest " + sgDllName + " write");
                return;
            }

            // Write mode: append a delimited block to the mod's .txt, then
            // reload config. Append (not overwrite) so any pre-existing
            // sections survive.
            try
            {
                // CreateDirectory does nothing when the folder already exists. It lets the append
                // succeed on a first run where ConfigDir is absent.
                Directory.CreateDirectory(Plugin.ConfigDir);
                // The local time appears only in the block's header comment and plays no part in
                // parsing.
                string sgTimestamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                var sgBlock = new StringBuilder();
                // A separating blank line is added only when the file already has content. A new
                // or empty file starts directly with the header comment.
                if (File.Exists(sgCfgPath) && new FileInfo(sgCfgPath).Length > 0)
                    sgBlock.AppendLine();
                sgBlock.AppendLine("# ─── shaderhelper suggest (" + sgTimestamp + ") ───");
                sgBlock.AppendLine("# Auto-generated from the v2.1.9 prefab-root → DLL capture map.");
                sgBlock.AppendLine("# Each line below is a GameObject root name observed in this mod's bundle at");
                sgBlock.AppendLine("# load/tag time. Declaring them under [prefab] scopes any subsequent mat:");
                sgBlock.AppendLine("# / suffix: rule to only fire on renderers under these ancestors — the safe");
                sgBlock.AppendLine("# remediation for vanilla-name-collision materials (see CHANGELOG v2.0.17).");
                sgBlock.AppendLine("# Review, delete any false positives, then save — the reload picks it up.");
                // The block opens its own [prefab] header, so the names fall under it whichever
                // section the existing file ended in. Every other line of the block starts with
                // '#'.
                sgBlock.AppendLine("[prefab]");
                foreach (var name in sgProposed)
                {
                    sgBlock.AppendLine(name);
                }
                sgBlock.AppendLine("# ─── end suggest ───");
                // AppendAllText creates the file when missing and leaves existing content in
                // place.
                File.AppendAllText(sgCfgPath, sgBlock.ToString());
                // Reloading makes the new [prefab] lines take effect without a restart. It runs
                // only if the append did not throw.
                Plugin.ReloadConfigFiles();

                args.Context.AddString($"ShaderHelperForMac: appended {sgProposed.Count} [prefab] line(s) to '{sgCfgPath}'.");
                args.Context.AddString("Config reloaded. Lane-5 scope will apply on the next sweep.");
                Plugin.Log.LogInfo($"[Suggest] Wrote {sgProposed.Count} [prefab] line(s) to '{sgCfgPath}' and reloaded config.");
            }
            catch (Exception sgEx)
            {
                // Any exception from creating the directory, appending or reloading lands here.
                // Only the terminal receives the message.
                args.Context.AddString("ShaderHelperForMac: failed to write '" + sgCfgPath + "': " + sgEx.Message);
            }
        }

        public static void HandlePrefab(Plugin self, Terminal.ConsoleEventArgs args)
        {
            // Details go to the log one line per material slot. The terminal receives only usage
            // text, a no-match notice or the final summary.
            if (args.Length < 3)
            {
                args.Context.AddString("Usage: shaderhelper prefab <PrefabName>");
                args.Context.AddString("       (case-insensitive substring match on the GameObject name; (Clone) suffix is stripped before matching)");
                return;
            }
            string query = args[2];

            var matches = new List<GameObject>();
            var seenIds = new HashSet<int>();
            // This covers every loaded GameObject, including inactive objects and prefab assets.
            // An unspawned prefab and its clones can therefore all match.
            var allGOs = Resources.FindObjectsOfTypeAll<GameObject>();
            foreach (var go in allGOs)
            {
                if (go == null) continue;
                string stripped = Plugin.StripCloneSuffix(go.name);
                // Matching is a case-insensitive substring test on the name without its clone
                // suffix. The query "Sword" matches "SwordIron(Clone)" and also a child named
                // "SwordBlade", which is then walked as its own root, so overlapping hierarchies
                // log some renderers twice.
                if (stripped.IndexOf(query, StringComparison.OrdinalIgnoreCase) < 0) continue;
                // Instance IDs keep each GameObject in the match list at most once.
                if (!seenIds.Add(go.GetInstanceID())) continue;
                matches.Add(go);
            }

            if (matches.Count == 0)
            {
                args.Context.AddString($"ShaderHelperForMac: no GameObject matched '{query}'.");
                args.Context.AddString("  Try `shaderhelper dumpprefabmap` for a list of captured mod-owned prefab roots, or use a shorter substring.");
                return;
            }

            // These totals span all matched roots. Because seenMatIds is shared, a material met
            // again counts as a slot but not as unique, and is tagged "(dup)".
            int totalSlots = 0;
            int uniqueMats = 0;
            var seenMatIds = new HashSet<int>();
            foreach (var rootGo in matches)
            {
                string rootName = rootGo.name;
                string rootStripped = Plugin.StripCloneSuffix(rootName);

                // Passing true includes renderers on inactive children.
                var renderers = rootGo.GetComponentsInChildren<Renderer>(true);
                if (renderers == null || renderers.Length == 0)
                {
                    Plugin.Log.LogInfo($"[Prefab] root='{rootName}'  (no renderers in hierarchy)");
                    continue;
                }

                Plugin.Log.LogInfo($"[Prefab] root='{rootName}'  stripped='{rootStripped}'  renderers={renderers.Length}");

                foreach (var renderer in renderers)
                {
                    if (renderer == null) continue;
                    var pathSb = new StringBuilder();
                    // The path is built leaf-first by prepending names until the matched root is
                    // reached. A renderer at rootGo/Body/Mesh gives "Body/Mesh", and a renderer on
                    // the root itself leaves the builder empty, which prints "<root>".
                    for (Transform tr = renderer.transform; tr != null && tr.gameObject != rootGo; tr = tr.parent)
                    {
                        if (pathSb.Length > 0) pathSb.Insert(0, '/');
                        pathSb.Insert(0, tr.name);
                    }
                    string goPath = pathSb.Length == 0 ? "<root>" : pathSb.ToString();
                    string rType = renderer.GetType().Name;
                    var mats = renderer.sharedMaterials;
                    if (mats == null || mats.Length == 0)
                    {
                        Plugin.Log.LogInfo($"[Prefab]   go='{goPath}'  renderer={rType}  (no materials)");
                        continue;
                    }
                    foreach (var mat in mats)
                    {
                        if (mat == null) continue;
                        // Only non-null slots count toward totalSlots.
                        totalSlots++;
                        bool firstTime = seenMatIds.Add(mat.GetInstanceID());
                        if (firstTime) uniqueMats++;

                        // A null shader prints "<null>" with supported=False, and the DLL lookup
                        // is skipped.
                        string shaderName = mat.shader != null ? mat.shader.name : "<null>";
                        bool shaderSupported = mat.shader != null && mat.shader.isSupported;
                        // The action from Plugin.GetAction is printed as-is via its ToString.
                        ShaderAction act = Plugin.GetAction(mat);
                        string dllOrigin = null;
                        // The shader name is looked up in ModShaderDlls. A miss prints
                        // dll='unknown'.
                        if (mat.shader != null && Plugin.ModShaderDlls.TryGetValue(mat.shader.name, out string dllPath))
                            dllOrigin = dllPath;
                        string scopeHit = firstTime ? string.Empty : "  (dup)";

                        Plugin.Log.LogInfo(
                            $"[Prefab]   go='{goPath}'  renderer={rType}  " +
                            $"mat='{mat.name}'  shader='{shaderName}'  supported={shaderSupported}  " +
                            $"action={act}  dll='{dllOrigin ?? "unknown"}'{scopeHit}");
                    }
                }
            }

            // This single terminal line points to the log, where the per-slot lines went.
            args.Context.AddString($"ShaderHelperForMac: prefab '{query}' matched {matches.Count} GameObject(s); " +
                $"logged {totalSlots} material slot(s) ({uniqueMats} unique). " +
                "Check BepInEx/LogOutput.log for [Prefab] lines.");
        }

        public static void HandleModPrefabs(Plugin self, Terminal.ConsoleEventArgs args)
        {
            // Diagnostic: list every prefab-root attributed to a specific mod,
            // with per-renderer and per-material state of the live instance.
            if (args.Length < 3)
            {
                args.Context.AddString("Usage: shaderhelper modprefabs <DllName-or-FolderName>");
                args.Context.AddString("       (case-insensitive; tries the input as both a DLL basename and a BepInEx folder basename — see v3.0.39 CHANGELOG)");
                args.Context.AddString("       Run `shaderhelper dumpprefabmap` first to see which mod identifiers have prefab roots attributed.");
                return;
            }
            string mpQuery = args[2];

            // Empty input means no scope to filter on.
            if (string.IsNullOrEmpty(mpQuery))
            {
                // An empty third argument returns without any message.
                return;
            }

            // 1. Find the canonical DLL name attributed to this input by
            // matching it against the captured attribution table.
            string mpCanon = Plugin._prefabRootToDll.Values.FirstOrDefault(d =>
                string.Equals(d, mpQuery, StringComparison.OrdinalIgnoreCase));

            // Unlike the prefab command's substring search, the input must equal a captured
            // attribution value ignoring case. A partial name ends up in this branch.
            if (mpCanon == null)
            {
                args.Context.AddString("ShaderHelperForMac: no prefab roots attributed to '" + mpQuery + "'.");
                args.Context.AddString("  Run `shaderhelper dumpprefabmap` to see which mod identifiers ARE attributed.");
                args.Context.AddString("  If your mod is missing, the bundle attribution path missed it — please open an issue with");
                args.Context.AddString("  your `shaderhelper dumpprefabmap` output and the mod's BepInEx folder name.");
                return;
            }

            // 2. Pull the prefab-root strings owned by this mod from the map,
            // in deterministic order.
            List<string> mpRoots = Plugin._prefabRootToDll
                .Where(kv => string.Equals(
                    kv.Value, mpCanon, StringComparison.OrdinalIgnoreCase))
                .Select(kv => kv.Key)
                .OrderBy(n => n, StringComparer.Ordinal)
                .ToList();

            // mpCanon came from the map's values under the same comparison, so this branch is
            // reached only if no entry matches it at this point.
            if (mpRoots.Count == 0)
            {
                args.Context.AddString("ShaderHelperForMac: '" + mpCanon + "' has zero prefab-root attributions (unexpected; report as a bug).");
                return;
            }

            // Header line in BepInEx log so readers can scope to this dump.
            Plugin.Log.LogInfo(
                $"[ModPrefabs] mod='{mpCanon}' has {mpRoots.Count} prefab-root(s) attributed.");

            // mpMatched ends equal to the number of captured roots. mpLive counts only roots for
            // which a loaded GameObject was found.
            int mpMatched = 0;
            int mpLive = 0;
            int mpMaterialSlots = 0;
            int mpMaterialUnique = 0;
            var mpSeenMatIds = new HashSet<int>();

            // Pre-build a stripped-name → GameObject index over all loaded
            // GameObjects once, instead of scanning them for every root.
            var mpStripped = new Dictionary<string, List<GameObject>>(StringComparer.OrdinalIgnoreCase);
            var mpAllGOs = Resources.FindObjectsOfTypeAll<GameObject>();
            foreach (var go in mpAllGOs)
            {
                if (go == null) continue;
                string mpS = Plugin.StripCloneSuffix(go.name);
                // Objects whose stripped name is empty are left out of the index.
                if (string.IsNullOrEmpty(mpS)) continue;
                // The index is keyed case-insensitively, so a root captured as "Sword" finds
                // GameObjects named "sword" or "Sword(Clone)".
                if (!mpStripped.TryGetValue(mpS, out var mpBucket))
                {
                    mpBucket = new List<GameObject>();
                    mpStripped[mpS] = mpBucket;
                }
                mpBucket.Add(go);
            }

            // For each captured prefab-root, look up the GameObject(s) carrying
            // that name in memory.
            foreach (var root in mpRoots)
            {
                mpMatched++;
                // The lookup uses the whole stripped name, so there is no substring matching here.
                if (!mpStripped.TryGetValue(root, out var gosOnScene) || gosOnScene.Count == 0)
                {
                    Plugin.Log.LogInfo($"[ModPrefabs]   root='{root}'  (registered in _prefabRootToDll but no live GameObject in memory at command time)");
                    continue;
                }
                mpLive++;

                // Use the first live instance to walk renderers.
                GameObject mpRootGo = gosOnScene[0];
                // Only the first GameObject in the bucket is walked. That is whichever
                // FindObjectsOfTypeAll returned first, either a prefab asset or a clone; other
                // same-named instances are not reported.
                var mpRenderers = mpRootGo.GetComponentsInChildren<Renderer>(true);
                if (mpRenderers == null || mpRenderers.Length == 0)
                {
                    Plugin.Log.LogInfo($"[ModPrefabs]   root='{root}'  (no renderers in hierarchy — sound-only effect or non-rendering prefab)");
                    continue;
                }
                Plugin.Log.LogInfo($"[ModPrefabs]   root='{root}'  renderers={mpRenderers.Length}");

                foreach (var mpRenderer in mpRenderers)
                {
                    if (mpRenderer == null) continue;
                    var mpPathSb = new StringBuilder();
                    // The path is built the same way as in the prefab command, relative to the
                    // walked root, with "<root>" for a renderer on the root itself.
                    for (Transform mpTr = mpRenderer.transform; mpTr != null && mpTr.gameObject != mpRootGo; mpTr = mpTr.parent)
                    {
                        if (mpPathSb.Length > 0) mpPathSb.Insert(0, '/');
                        mpPathSb.Insert(0, mpTr.name);
                    }
                    string mpGoPath = mpPathSb.Length == 0 ? "<root>" : mpPathSb.ToString();
                    string mpRtype = mpRenderer.GetType().Name;
                    var mpMats = mpRenderer.sharedMaterials;
                    if (mpMats == null || mpMats.Length == 0)
                    {
                        Plugin.Log.LogInfo($"[ModPrefabs]     go='{mpGoPath}'  renderer={mpRtype}  (no materials)");
                        continue;
                    }
                    foreach (var mpMat in mpMats)
                    {
                        if (mpMat == null) continue;
                        mpMaterialSlots++;
                        // mpSeenMatIds spans all roots of this mod. A material shared between
                        // roots is counted unique once and marked "(dup)" afterwards.
                        bool mpFirstTime = mpSeenMatIds.Add(mpMat.GetInstanceID());
                        if (mpFirstTime) mpMaterialUnique++;

                        string mpShaderName = mpMat.shader != null ? mpMat.shader.name : "<null>";
                        bool mpShaderSupported = mpMat.shader != null && mpMat.shader.isSupported;
                        ShaderAction mpAct = Plugin.GetAction(mpMat);
                        string mpDllName = null;
                        if (mpMat.shader != null &&
                            Plugin.ModShaderDlls.TryGetValue(mpMat.shader.name, out string mpDllBase))
                            mpDllName = mpDllBase;
                        string mpDupSuffix = mpFirstTime ? string.Empty : "  (dup)";

                        Plugin.Log.LogInfo(
                            $"[ModPrefabs]     go='{mpGoPath}'  renderer={mpRtype}  " +
                            $"mat='{mpMat.name}'  shader='{mpShaderName}'  supported={mpShaderSupported}  " +
                            $"action={mpAct}  dll='{mpDllName ?? "unknown"}'{mpDupSuffix}");
                    }
                }
            }

            // The totals go to the log; the terminal line below repeats the live count and
            // unique-material count.
            Plugin.Log.LogInfo(
                $"[ModPrefabs] Total: {mpLive}/{mpMatched} roots had live GameObjects in memory; " +
                $"{mpMaterialSlots} material slot(s) ({mpMaterialUnique} unique).");
            args.Context.AddString($"ShaderHelperForMac: mod '{mpCanon}' — {mpMatched} prefab-root(s) attributed; " +
                $"{mpLive} live in memory, {mpMaterialUnique} unique material(s) reported. " +
                "Check BepInEx/LogOutput.log for [ModPrefabs] lines.");
        }
        public static void HandleBundles(Plugin self, Terminal.ConsoleEventArgs args)
        {
            // Diagnostic: dump every currently-loaded AssetBundle along with
            // a sample of its asset names and the mod attribution from
            // _bundleToDll (or "<vanilla>" if it matches the _vanillaBundleNames
            // baseline, or "<unknown>" if neither map covers it).
            //
            // Single optional argument — case-insensitive substring filter on
            // the bundle name.
            void EmitB(string line)
            {
                args.Context.AddString(line);
                Plugin.Log.LogInfo("[Bundles] " + line);
            }

            // A missing third argument disables the filter.
            string bundFilter = args.Length > 2 ? args[2] : string.Empty;

            bool bundHasFilter = !string.IsNullOrEmpty(bundFilter);
            EmitB("=== AssetBundle.GetAllLoadedAssetBundles() snapshot ===");
            if (bundHasFilter)
            {
                EmitB("(filtering by case-insensitive substring '" + bundFilter + "')");
            }
            // Null entries are dropped, and the remaining count is the "loaded bundles total" in
            // the summary.
            var bundAll = AssetBundle.GetAllLoadedAssetBundles()
                .Where(ab => ab != null)
                .ToList();
            // Track every name currently loaded so the summary below can spot
            // _bundleToDll entries that no longer match any loaded bundle.
            var bundCurrentNames = new HashSet<string>(StringComparer.Ordinal);
            int bundAttributedCount = 0;
            int bundVanillaCount = 0;
            int bundUnknownCount = 0;
            int bundEmitted = 0;
            foreach (var bundAb in bundAll.OrderBy(ab => ab.name, StringComparer.Ordinal))
            {
                // The name is recorded before the filter check. The orphan count therefore
                // compares against every loaded bundle, even those hidden by the filter.
                bundCurrentNames.Add(bundAb.name);

                // Resolve attribution: vanilla first, then _bundleToDll,
                // then "<unknown>".
                string bundDll;
                // Vanilla takes precedence: a bundle in the vanilla set prints "<vanilla>" even if
                // _bundleToDll also maps it. An empty attribution string counts as unknown. The
                // three counters always sum to the total.
                if (Plugin._vanillaBundleNames.Contains(bundAb.name))
                {
                    bundDll = "<vanilla>";
                    bundVanillaCount++;
                }
                else if (Plugin._bundleToDll.TryGetValue(bundAb.name, out string bundAttr) &&
                         !string.IsNullOrEmpty(bundAttr))
                {
                    bundDll = bundAttr;
                    bundAttributedCount++;
                }
                else
                {
                    bundDll = "<unknown>";
                    bundUnknownCount++;
                }

                // Substring filter applies only to the per-bundle emit; the
                // counts above reflect the full set regardless of filter.
                if (bundHasFilter &&
                    bundAb.name.IndexOf(bundFilter, StringComparison.OrdinalIgnoreCase) < 0)
                {
                    // Filtered-out bundles were already counted and recorded above; only their
                    // output row is skipped.
                    continue;
                }

                // Up to 5 asset names are sampled to keep the line readable.
                int bundAssetCount;
                string bundSample;
                try
                {
                    // Reading a bundle's asset names may throw. The catch below reports that
                    // bundle with assets=-1 instead of aborting the whole snapshot.
                    string[] bundAssetNames = bundAb.GetAllAssetNames();
                    bundAssetCount = bundAssetNames.Length;
                    // At most five names are quoted. With 12 assets, the first five print followed
                    // by ", … +7 more"; 3 assets print all three with no suffix; 0 prints "[]".
                    int bundSampleN = Math.Min(bundAssetNames.Length, 5);
                    if (bundSampleN == 0)
                    {
                        bundSample = "[]";
                    }
                    else
                    {
                        var bundSb = new StringBuilder("[");
                        for (int i = 0; i < bundSampleN; i++)
                        {
                            if (i > 0) bundSb.Append(", ");
                            bundSb.Append("'").Append(bundAssetNames[i]).Append("'");
                        }
                        if (bundAssetNames.Length > bundSampleN)
                            bundSb.Append(", … +").Append(bundAssetNames.Length - bundSampleN).Append(" more");
                        bundSb.Append("]");
                        bundSample = bundSb.ToString();
                    }
                }
                catch (Exception bundEx)
                {
                    // An asset count of -1 marks a failed read, distinct from a genuinely empty
                    // bundle.
                    bundAssetCount = -1;
                    bundSample = "[<TOC read failed: " + bundEx.Message + ">]";
                }

                EmitB(string.Format(
                    "  name='{0}'  assets={1}  attribution='{2}'  tocSample={3}",
                    bundAb.name, bundAssetCount, bundDll, bundSample));
                bundEmitted++;
            }

            // Count _bundleToDll entries whose bundle name isn't currently
            // loaded — bundles that were tagged but have since been unloaded.
            int bundOrphaned = 0;
            // An entry counts as orphaned when its key matches no loaded bundle name, and empty
            // keys are ignored. With four keys of which three are loaded, the count is 1.
            foreach (var bundKv in Plugin._bundleToDll)
            {
                if (string.IsNullOrEmpty(bundKv.Key)) continue;
                if (!bundCurrentNames.Contains(bundKv.Key)) bundOrphaned++;
            }

            EmitB("=== Summary ===");
            EmitB($"loaded bundles total: {bundAll.Count}  (attributed={bundAttributedCount}, vanilla={bundVanillaCount}, unknown={bundUnknownCount})");
            if (bundHasFilter)
            {
                // This line appears only when filtering. bundEmitted counts the rows actually
                // printed.
                EmitB($"loaded bundles matching filter '{bundFilter}': {bundEmitted}");
            }
            EmitB($"_bundleToDll entries with no currently-loaded bundle: {bundOrphaned}");
            EmitB("  (non-zero ⇒ those bundles were tagged at load time but have since been unloaded —");
            EmitB("   common when a mod calls AssetBundle.Unload(false) after extracting prefabs.)");
            EmitB("=== End AssetBundle snapshot ===");
            // The one-line recap goes only to the terminal, after the full snapshot has already
            // reached both outputs through EmitB.
            args.Context.AddString($"ShaderHelperForMac: bundles snapshot — total={bundAll.Count} (attributed={bundAttributedCount}, vanilla={bundVanillaCount}, unknown={bundUnknownCount}); " +
                $"tagged-but-unloaded={bundOrphaned}. Check BepInEx/LogOutput.log for [Bundles] lines.");
        }
    }
}
