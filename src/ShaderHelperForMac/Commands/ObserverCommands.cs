/*
 * Starts timed observer coroutines from console commands and logs what they see. HandleWatch and
 * HandleWatchr parse and clamp their arguments, then start WatchMaterialCoroutine or
 * WatchRenderersCoroutine on Plugin.Instance. Each coroutine rescans live objects on every
 * iteration, so objects created or destroyed during the watch are picked up. Materials are matched
 * by instance-stripped name, and renderers by any ancestor whose clone-stripped name equals the
 * root. The renderer watch keeps per-path dictionaries keyed by the string from BuildRendererPath,
 * compares each sample with the previous one to count transitions, and prints the totals in a
 * closing end line.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using ShaderHelperForMac.Replacement;
using System.Linq;
using UnityEngine;

namespace ShaderHelperForMac.Commands
{
    // The watch / watchr observer commands. Two coroutines plus their
    // helpers: hierarchic GameObject path building and per-frame
    // material/renderer sampling, all logged as [Watch] / [WatchR] lines.
    internal static class ObserverCommands
    {
        /// <summary>
        /// Positional arguments start at index 2, so fewer than three entries means no material
        /// name was given, and the command prints usage and returns without starting anything.
        /// </summary>
        public static void HandleWatch(Plugin self, Terminal.ConsoleEventArgs args)
        {
            if (args.Length < 3)
            {
                args.Context.AddString("Usage: shaderhelper watch <MatName> [seconds]");
                args.Context.AddString("Logs per-frame material state for N seconds (default 5, max 30) — diagnoses flicker classes invisible to `explain`.");
                return;
            }

            string matName = args[2];
            float duration = 5f;
            // A seconds value that does not parse keeps the 5s default instead of failing. After
            // the clamps below, '0.5' becomes 1, '60' becomes 30 and 'abc' stays 5.
            if (args.Length > 3 && ReplacementCore.TryParseFloat(args[3], out float parsed))
            {
                duration = parsed;
            }
            if (duration < 1f) duration = 1f;
            if (duration > 30f) duration = 30f;

            // A coroutine needs a MonoBehaviour host, so without Plugin.Instance the watch cannot
            // run, and the command reports that instead.
            if (Plugin.Instance == null)
            {
                args.Context.AddString("ShaderHelperForMac: plugin not initialized; cannot start watch coroutine.");
                return;
            }

            // StartCoroutine returns after the coroutine's first step, so the console confirmation
            // is printed while sampling continues over later frames.
            Plugin.Instance.StartCoroutine(WatchMaterialCoroutine(matName, duration));
            args.Context.AddString($"ShaderHelperForMac: watching '{matName}' for {duration:F1}s — see BepInEx/LogOutput.log for per-frame [Watch] lines.");
        }

        /// <summary>
        /// Same argument and host rules as HandleWatch, except that the tokens after the root name
        /// may come in any order.
        /// </summary>
        public static void HandleWatchr(Plugin self, Terminal.ConsoleEventArgs args)
        {
            if (args.Length < 3)
            {
                args.Context.AddString("Usage: shaderhelper watchr <GameObjectName> [seconds] [--light]");
                args.Context.AddString("Logs per-frame RENDERER state for N seconds (default 5, max 30) — diagnoses flicker classes invisible to `watch`. Add --light for a throttled, dedup'd, FPS-friendly mode that stays playable enough to swing a weapon (use it to NAME a transient swing-trail material).");
                return;
            }

            string rootName = args[2];
            float duration = 5f;
            bool lightMode = false;
            // Parse remaining positional/flag args after the root GameObject name:
            // optional <seconds> float and/or the --light flag (either or both,
            // any order).
            for (int i = 3; i < args.Length; i++)
            {
                if (string.Equals(args[i], "--light", StringComparison.OrdinalIgnoreCase))
                {
                    lightMode = true;
                    continue;
                }
                // A later token that parses as a float overrides an earlier one, so 'watchr X 3
                // 10' watches for 10s. Tokens that are neither --light nor a number are ignored
                // silently.
                if (ReplacementCore.TryParseFloat(args[i], out float parsedDuration))
                {
                    duration = parsedDuration;
                }
            }
            // These clamps apply after the loop, so 'watchr X 0 --light' still runs for 1s.
            if (duration < 1f) duration = 1f;
            if (duration > 30f) duration = 30f;

            if (Plugin.Instance == null)
            {
                args.Context.AddString("ShaderHelperForMac: plugin not initialized; cannot start watchr coroutine.");
                return;
            }

            Plugin.Instance.StartCoroutine(WatchRenderersCoroutine(rootName, duration, lightMode));
            string lightNote = lightMode ? " (--light: throttled 0.1s sampling, dedup'd, no overlap pass)" : "";
            args.Context.AddString($"ShaderHelperForMac: watching renderers under '{rootName}' for {duration:F1}s{lightNote} — see BepInEx/LogOutput.log for [WatchR] lines.");
        }

        /// <summary>
        /// The query name is stripped once, and the first scan decides whether to watch at all. If
        /// that scan finds nothing, the end line is written with frames=0 and no frame is ever
        /// yielded.
        /// </summary>
        internal static IEnumerator WatchMaterialCoroutine(string matName, float duration)
        {
            if (string.IsNullOrEmpty(matName)) yield break;
            string qBase = Plugin.StripInstance(matName);
            var targets = FindMatchingMaterials(qBase);

            int beginFrame = Time.frameCount;
            Plugin.Log.LogInfo($"[Watch] begin  mat='{qBase}'  duration={duration:F1}s  matches={targets.Count}  frame={beginFrame}");
            if (targets.Count == 0)
            {
                Plugin.Log.LogInfo($"[Watch] end    mat='{qBase}'  frames=0  distinctShaderIds=0  distinctMatIds=0  shaders=[]  (no matching materials found — nothing to watch)");
                yield break;
            }

            // These sets grow across every frame, so the end line reports how many distinct
            // material and shader objects the name resolved to over the whole window, not only in
            // the last frame.
            var distinctShaderIds = new HashSet<int>();
            var distinctMatIds = new HashSet<int>();
            // Each row includes the supported flag, so one shader id logged with both flag values
            // appears as two rows.
            var distinctShaderNameRows = new HashSet<string>(StringComparer.Ordinal);
            int frameCount = 0;

            // The deadline is measured in real time, so timeScale or a pause does not stretch the
            // watch. Each iteration yields null once, so frameCount counts the frames that were
            // sampled.
            float endTime = Time.realtimeSinceStartup + duration;
            while (Time.realtimeSinceStartup < endTime)
            {
                frameCount++;
                int frame = Time.frameCount;
                // The scan runs again each frame instead of reusing targets, so a material created
                // after the start is logged, and one destroyed mid-watch drops out.
                foreach (Material m in FindMatchingMaterials(qBase))
                {
                    if (m == null || m.shader == null) continue;
                    int matId = m.GetInstanceID();
                    int shaderId = m.shader.GetInstanceID();
                    string shaderName = m.shader.name ?? "<null>";
                    // Membership is tested by instance id, so the flag marks the exact shader
                    // object; a different shader with the same name reads false.
                    bool isCanonical = Plugin.CanonicalShaderIds.Contains(shaderId);
                    bool supported = m.shader.isSupported;
                    // Material.color reads the _Color property, so the call is guarded by
                    // HasProperty, and materials without that property log n/a.
                    string color = m.HasProperty("_Color") ? m.color.ToString() : "n/a";
                    int queue = m.renderQueue;
                    string[] keywords = m.shaderKeywords;
                    string kwJoined = keywords == null || keywords.Length == 0 ? "<none>" : string.Join("|", keywords);

                    distinctMatIds.Add(matId);
                    distinctShaderIds.Add(shaderId);
                    distinctShaderNameRows.Add($"('{shaderName}', {shaderId}, supported={supported})");

                    Plugin.Log.LogInfo(
                        $"[Watch] frame={frame}  matId={matId}  shaderId={shaderId}  shaderName='{shaderName}'" +
                        $"  canonical={isCanonical}  supported={supported}  color={color}  queue={queue}" +
                        $"  keywords={kwJoined}");
                }

                yield return null;
            }

            int endFrame = Time.frameCount;
            // An ordinal sort makes the list order deterministic, independent of HashSet
            // enumeration order.
            string shaderList = distinctShaderNameRows.Count == 0
                ? "[]"
                : "[" + string.Join(", ", distinctShaderNameRows.OrderBy(s => s, StringComparer.Ordinal)) + "]";
            Plugin.Log.LogInfo(
                $"[Watch] end    mat='{qBase}'  frames={frameCount}  distinctShaderIds={distinctShaderIds.Count}" +
                $"  distinctMatIds={distinctMatIds.Count}  startFrame={beginFrame}  endFrame={endFrame}  shaders={shaderList}");
        }

        // Every live material (excluding the plugin's own transparent/fallback
        // materials) whose stripped name equals <qBase> OrdinalIgnoreCase.
        private static List<Material> FindMatchingMaterials(string qBase)
        {
            // Resources.FindObjectsOfTypeAll returns every loaded Material, including ones no
            // active renderer uses, so a match here does not mean the material is on screen.
            var targets = new List<Material>();
            foreach (Material m in Resources.FindObjectsOfTypeAll<Material>())
            {
                if (m == null) continue;
                if (m.shader == null) continue;
                if (m == Plugin._transparentMat) continue;
                if (m == Plugin._fallbackMat) continue;
                // The query and each candidate both pass through StripInstance, so whatever suffix
                // handling it applies is symmetric on both sides.
                string mBase = Plugin.StripInstance(m.name);
                if (mBase.Equals(qBase, StringComparison.OrdinalIgnoreCase))
                {
                    targets.Add(m);
                }
            }
            return targets;
        }

        // Build a fully-qualified GameObject path by walking up the parent chain
        // and stripping the runtime-instance ``(Clone)`` suffix at each level.
        // Climbs to the root so the per-frame [WatchR] log distinguishes shared
        // root names.
        internal static string BuildRendererPath(Transform t)
        {
            // Names are collected leaf-first, then reversed. For example, Blade under Sword(Clone)
            // under Player gives 'Player/Sword/Blade'. Sibling objects with the same names yield
            // identical paths.
            if (t == null) return "<null>";
            var parts = new List<string>();
            Transform? cur = t;
            while (cur != null)
            {
                parts.Add(Plugin.StripCloneSuffix(cur.name));
                cur = cur.parent;
            }
            parts.Reverse();
            return string.Join("/", parts);
        }

        // True iff some ancestor of <renderer> (including itself) has a name
        // that, after StripCloneSuffix, equals *<rootName>* OrdinalIgnoreCase.
        private static bool RendererMatchesRoot(Renderer r, RendererWatchState watch)
        {
            // The walk starts at the renderer's own transform, so a renderer on the root object
            // itself matches. It returns at the first matching ancestor, so its cost is at most
            // the hierarchy depth.
            if (r == null) return false;
            Transform? cur = r.transform;
            while (cur != null)
            {
                string candidate = Plugin.StripCloneSuffix(cur.name);
                if (candidate.Equals(watch.rootName, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
                cur = cur.parent;
            }
            return false;
        }

        // Walk-based renderer discovery: every renderer from
        // Resources.FindObjectsOfTypeAll<Renderer>() that sits under an ancestor
        // named like the root.
        private static List<Renderer> FindRenderersByAncestorNameWalk(RendererWatchState watch)
        {
            // Every loaded Renderer is checked, and each check walks its parent chain. The full
            // watch calls this once per frame, and light mode once per 0.1s sample, so its cost
            // scales with total renderer count times depth.
            var union = new List<Renderer>();
            Renderer[] all = Resources.FindObjectsOfTypeAll<Renderer>();
            foreach (Renderer r in all)
            {
                if (r == null) continue;
                if (RendererMatchesRoot(r, watch)) union.Add(r);
            }
            return union;
        }

        /// <summary>
        /// light defaults to false, so callers that omit it get the full per-frame analysis with
        /// bounds, overlaps and transition counters.
        /// </summary>
        internal static IEnumerator WatchRenderersCoroutine(string rootName, float duration, bool light = false)
        {
            var watch = new RendererWatchState { rootName = rootName };
            // An empty root name ends the coroutine before any log line is written.
            if (string.IsNullOrEmpty(watch.rootName)) yield break;

            // Only this first scan gates the watch. If it finds nothing, the coroutine ends at
            // once and does not wait for matching renderers to appear later.
            var initialRenderers = FindRenderersByAncestorNameWalk(watch);

            int beginFrame = Time.frameCount;
            Plugin.Log.LogInfo($"[WatchR] begin  root='{watch.rootName}'  duration={duration:F1}s  matches={initialRenderers.Count}  frame={beginFrame}");
            if (initialRenderers.Count == 0)
            {
                Plugin.Log.LogInfo($"[WatchR] end    root='{watch.rootName}'  frames=0  renderer-count=0  (no matching renderers found — nothing to watch)");
                yield break;
            }

            // --light (watchr-light): a throttled, dedup'd, FPS-friendly sampling path
            // that reuses the SAME walk-based renderer discovery above but takes NONE
            // of the heavy per-frame work below. It streams ONLY on transition:
            // when a sample's signature (go path + sharedMaterial names) is not one
            // already seen this session, emit a single aligned [WatchR-light] line
            // naming the renderer and its sharedMaterial(s) RIGHT THEN. Sampling:
            // fixed 0.1s real-time cadence via WaitForSecondsRealtime(0.1f); no
            // overlap/bounds work, no dedup beyond the global seen-signature HashSet.
            if (light)
            {
                // Signatures persist for the whole run, so a renderer that cycles through material
                // sets A, B and back to A logs only two lines.
                var seenSignatures = new HashSet<string>(StringComparer.Ordinal);
                int sampleCount = 0;
                int newLineCount = 0;
                float lightEndTime = Time.realtimeSinceStartup + duration;
                while (Time.realtimeSinceStartup < lightEndTime)
                {
                    sampleCount++;
                    int lightFrame = Time.frameCount;
                    var lightFound = FindRenderersByAncestorNameWalk(watch);
                    foreach (Renderer r in lightFound)
                    {
                        if (r == null) continue;
                        Material[] lSharedMats = r.sharedMaterials;
                        if (lSharedMats == null) continue;
                        var lMatStrList = new List<string>(lSharedMats.Length);
                        for (int i = 0; i < lSharedMats.Length; i++)
                        {
                            if (lSharedMats[i] == null)
                            {
                                lMatStrList.Add("null");
                            }
                            else
                            {
                                lMatStrList.Add($"'{Plugin.StripInstance(lSharedMats[i].name)}'({lSharedMats[i].shader?.name ?? "<null>"})");
                            }
                        }
                        // Renderers with an empty sharedMaterials array never form a signature, so
                        // they never produce a light line.
                        if (lMatStrList.Count == 0) continue;
                        string lMatList = string.Join(", ", lMatStrList);
                        string lGoPath = BuildRendererPath(r.transform);
                        // The signature uses stripped names and shader names, not instance ids, so
                        // two distinct material objects with the same stripped name and shader
                        // collapse into one line.
                        string lSignature = $"{lGoPath} :: {lMatList}";
                        if (seenSignatures.Add(lSignature))
                        {
                            newLineCount++;
                            Plugin.Log.LogInfo(
                                $"[WatchR-light]  frame={lightFrame}  type={r.GetType().Name}  go='{BuildRendererPath(r.transform)}'" +
                                $"  enabled={r.enabled}  sharedMats=[{lMatList}]");
                        }
                    }
                    // Real time, like the end check, so a paused or slowed game still samples and ends.
                    yield return new WaitForSecondsRealtime(0.1f);
                }
                // distinctNewLines equals the final size of seenSignatures, and samples counts
                // loop passes, which are roughly duration divided by 0.1s.
                Plugin.Log.LogInfo(
                    $"[WatchR-light] end    root='{watch.rootName}'  samples={sampleCount}  distinctNewLines={newLineCount}" +
                    $"  (0.1s throttled, dedup'd by go-path+sharedMats name-set; per-frame transition counters intentionally omitted in light mode)");
                yield break;
            }

            // All five maps are keyed by GameObject path, so renderers that share a path share one
            // entry. Alternating between their values within one frame counts as transitions.
            var goPathSnapshot = new Dictionary<string, bool>(StringComparer.Ordinal);
            var goSharedMatIdsSnapshot = new Dictionary<string, string>(StringComparer.Ordinal);
            var goInstanceMatIdSnapshot = new Dictionary<string, int>(StringComparer.Ordinal);
            var goSharedMatIdSetEver = new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);
            var goInstanceMatIdSetEver = new Dictionary<string, HashSet<int>>(StringComparer.Ordinal);
            // A counter increases only when a path already has a snapshot from an earlier visit.
            // The first sighting of a path only seeds its snapshot.
            int enabledTransitionCount = 0;
            int sharedMatIdTransitionCount = 0;
            int instMatTransitionCount = 0;
            bool hadMpbSeen = false;
            bool hadKeepDisabledSeen = false;
            int frameCount = 0;
            int overlapFrames = 0;

            float endTime = Time.realtimeSinceStartup + duration;
            while (Time.realtimeSinceStartup < endTime)
            {
                frameCount++;
                int frame = Time.frameCount;
                var found = FindRenderersByAncestorNameWalk(watch);
                // These arrays are rebuilt every frame and indexed like found, so index i refers
                // to the same renderer in bounds, centers, overlaps and the r= field of its log
                // line.
                var bounds = new Bounds[found.Count];
                var hasBound = new bool[found.Count];
                var centers = new Vector3[found.Count];
                for (int i = 0; i < found.Count; i++)
                {
                    Renderer smp = found[i];
                    if (smp == null) continue;
                    centers[i] = smp.transform.position;
                    // A failed bounds read only marks that renderer as unbounded. It is then left
                    // out of the overlap tests and logs bounds=n/a, while the rest of the frame
                    // still runs.
                    try
                    {
                        bounds[i] = smp.bounds;
                        hasBound[i] = true;
                    }
                    catch
                    {
                        hasBound[i] = false;
                    }
                }

                var overlaps = new List<int>[found.Count];
                bool anyOverlap = false;
                for (int i = 0; i < found.Count; i++)
                {
                    overlaps[i] = new List<int>();
                }
                // Each unordered pair is tested once (j > i) and recorded on both sides. With
                // three mutually intersecting renderers, index 0 lists [1,2], index 1 lists [0,2]
                // and index 2 lists [0,1]. Bounds.Intersects compares axis-aligned boxes, so
                // touching boxes count even if the meshes do not touch.
                for (int i = 0; i < found.Count; i++)
                {
                    if (!hasBound[i]) continue;
                    for (int j = i + 1; j < found.Count; j++)
                    {
                        if (!hasBound[j]) continue;
                        if (bounds[i].Intersects(bounds[j]))
                        {
                            overlaps[i].Add(j);
                            overlaps[j].Add(i);
                            anyOverlap = true;
                        }
                    }
                }
                // This counts frames, not pairs: a frame with any number of intersecting pairs
                // adds exactly one.
                if (anyOverlap) overlapFrames++;

                Plugin.Log.LogInfo($"[WatchR] frame={frame}  renderer-count={found.Count}  anyOverlap={anyOverlap}");

                for (int i = 0; i < found.Count; i++)
                {
                    Renderer smp = found[i];
                    if (smp == null) continue;
                    string goPath = BuildRendererPath(smp.transform);
                    string goType = smp.GetType().Name;
                    bool enabled = smp.enabled;
                    // HasPropertyBlock is recorded per renderer. hadMpbSeen latches true once any
                    // sampled renderer reports one and never resets.
                    bool hasMpb = smp.HasPropertyBlock();
                    if (hasMpb) hadMpbSeen = true;
                    Material[] sharedMats = smp.sharedMaterials;
                    // BuildString-style scan: avoid LINQ allocations in this hot per-frame path.
                    var sharedMatIdParts = new List<string>(sharedMats?.Length ?? 0);
                    var sharedMatNameParts = new List<string>(sharedMats?.Length ?? 0);
                    if (sharedMats != null)
                    {
                        for (int k = 0; k < sharedMats.Length; k++)
                        {
                            // Null slots stay in place as 'null', so slot positions remain
                            // aligned. For example, slots [id 120, empty] give sharedMatId
                            // '120,null', which differs from '120' for a one-slot renderer.
                            sharedMatIdParts.Add(sharedMats[k] == null ? "null" : sharedMats[k].GetInstanceID().ToString());
                            if (sharedMats[k] == null)
                            {
                                sharedMatNameParts.Add("null");
                            }
                            else
                            {
                                sharedMatNameParts.Add($"'{Plugin.StripInstance(sharedMats[k].name)}'({sharedMats[k].shader?.name ?? "<null>"})");
                            }
                        }
                    }
                    string sharedMatId = string.Join(",", sharedMatIdParts);
                    string sharedMatNames = sharedMatNameParts.Count > 0 ? string.Join(", ", sharedMatNameParts) : "(none)";
                    // instMatId stays 0, and logs as 'shared', unless sharedMaterial resolves to a
                    // different object than slot 0. Zero is also the value stored in the snapshot
                    // and id-set in that case.
                    int instMatId = 0;
                    string instMatIdStr = "shared";
                    if (sharedMats != null && sharedMats.Length > 0 && sharedMats[0] != null)
                    {
                        Material instMat = smp.sharedMaterial;
                        if (instMat != null && instMat.GetInstanceID() != sharedMats[0].GetInstanceID())
                        {
                            instMatId = instMat.GetInstanceID();
                            instMatIdStr = instMatId.ToString();
                        }
                    }
                    // Records whether the game's KeepRendererDisabled component sits on
                    // this renderer, logged per renderer and summarized at the end.
                    bool componentOnRenderer = smp.GetComponent<KeepRendererDisabled>() != null;
                    if (componentOnRenderer) hadKeepDisabledSeen = true;

                    // The read happens before the write, so the comparison is against the previous
                    // visit to this path: true then false adds one transition.
                    if (goPathSnapshot.TryGetValue(goPath, out bool lastEnabled))
                    {
                        if (lastEnabled != enabled) enabledTransitionCount++;
                    }
                    goPathSnapshot[goPath] = enabled;

                    if (goSharedMatIdsSnapshot.TryGetValue(goPath, out string lastSharedMatId))
                    {
                        if (!string.Equals(lastSharedMatId, sharedMatId, StringComparison.Ordinal))
                        {
                            sharedMatIdTransitionCount++;
                        }
                    }
                    goSharedMatIdsSnapshot[goPath] = sharedMatId;

                    // The ever-sets keep each distinct value per path for the whole watch. The end
                    // line counts paths whose set holds more than one entry, so an A, B, A
                    // sequence counts once there but adds two transitions.
                    if (!goSharedMatIdSetEver.TryGetValue(goPath, out HashSet<string> sharedIdsEver))
                    {
                        sharedIdsEver = new HashSet<string>(StringComparer.Ordinal);
                        goSharedMatIdSetEver[goPath] = sharedIdsEver;
                    }
                    sharedIdsEver.Add(sharedMatId);

                    if (goInstanceMatIdSnapshot.TryGetValue(goPath, out int lastInstId))
                    {
                        if (lastInstId != instMatId)
                        {
                            instMatTransitionCount++;
                        }
                    }
                    goInstanceMatIdSnapshot[goPath] = instMatId;

                    if (!goInstanceMatIdSetEver.TryGetValue(goPath, out HashSet<int> instIdsEver))
                    {
                        instIdsEver = new HashSet<int>();
                        goInstanceMatIdSetEver[goPath] = instIdsEver;
                    }
                    instIdsEver.Add(instMatId);

                    // Positions are formatted to two decimals, so movements under 0.005 units do
                    // not show in the log.
                    string centerStr = string.Format("({0:F2},{1:F2},{2:F2})", centers[i].x, centers[i].y, centers[i].z);
                    string boundsStr;
                    if (hasBound[i])
                    {
                        var c = bounds[i].center;
                        var s = bounds[i].size;
                        boundsStr = string.Format("(c=({0:F2},{1:F2},{2:F2}) s=({3:F2},{4:F2},{5:F2}))", c.x, c.y, c.z, s.x, s.y, s.z);
                    }
                    else
                    {
                        boundsStr = "n/a";
                    }

                    string overlapStr = overlaps[i].Count == 0 ? "[]" : "[" + string.Join(",", overlaps[i]) + "]";

                    Plugin.Log.LogInfo(
                        $"[WatchR]   r={i}  type={goType}  go='{goPath}'  enabled={enabled}  hasMPB={hasMpb}" +
                        $"  sharedMatIds=[{sharedMatId}]  sharedMats=[{sharedMatNames}]  instMatId={instMatIdStr}  keepDisabled={componentOnRenderer}" +
                        $"  pos={centerStr}  bounds={boundsStr}  overlaps={overlapStr}");
                }

                yield return null;
            }

            // distinctPaths is the number of unique paths seen at any sample, which can differ
            // from the renderer count of any single frame.
            int endFrame = Time.frameCount;
            int distinctPathsSeen = goPathSnapshot.Count;
            int goPathsWithMultipleSharedMatIdSets = 0;
            int goPathsWithMultipleInstMatIds = 0;
            foreach (KeyValuePair<string, HashSet<string>> kv in goSharedMatIdSetEver)
            {
                if (kv.Value.Count > 1) goPathsWithMultipleSharedMatIdSets++;
            }
            foreach (KeyValuePair<string, HashSet<int>> kv in goInstanceMatIdSetEver)
            {
                if (kv.Value.Count > 1) goPathsWithMultipleInstMatIds++;
            }
            Plugin.Log.LogInfo(
                $"[WatchR] end    root='{watch.rootName}'  frames={frameCount}  startFrame={beginFrame}  endFrame={endFrame}" +
                $"  distinctPaths={distinctPathsSeen}" +
                $"  distinctEnabledTransitions={enabledTransitionCount}" +
                $"  distinctSharedMatIdSetTransitions={sharedMatIdTransitionCount}" +
                $"  pathsWithMultipleSharedMatIdSets={goPathsWithMultipleSharedMatIdSets}" +
                $"  distinctInstMatIdTransitions={instMatTransitionCount}" +
                $"  pathsWithMultipleInstMatIds={goPathsWithMultipleInstMatIds}" +
                $"  hadMPB={hadMpbSeen}  keepDisabledEverSeen={hadKeepDisabledSeen}" +
                $"  framesWithOverlap={overlapFrames}");
        }

        /// <summary>
        /// Carries the watch target into the discovery helpers. As a struct it is passed by value,
        /// so each helper receives its own copy of rootName.
        /// </summary>
        private struct RendererWatchState
        {
            public string rootName;
        }
    }
}
