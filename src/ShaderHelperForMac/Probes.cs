/*
 * Diagnostic Harmony postfixes that log where error-shader or magenta materials show up, plus a
 * small component that keeps a renderer switched off. The EffectList.Create probe checks the
 * instances that call returns, the Attack probe checks the local player and the whole set of
 * loaded renderers and opens a per-frame coroutine window, and the Shader.Find probe reports
 * vanilla shader names that several loaded shader objects share. Static counters and hash sets
 * limit each probe's output for the life of the process. Plugin.Instance runs the window
 * coroutine, and the _windowRunning flag is shared between the postfix and the coroutine so that
 * only one window is open at a time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using HarmonyLib;
using ShaderHelperForMac.Provenance;
using ShaderHelperForMac.Shaders;
using UnityEngine;

namespace ShaderHelperForMac
{
    /// <summary>
    /// Diagnostic probe on EffectList.Create: logs every material in the spawned
    /// instances whose shader is the internal error shader.
    /// </summary>
    [HarmonyPatch]
    internal static class PatchEffectListCreateSwingProbe
    {
        /// <summary>
        /// EffectList.Create(Vector3, Quaternion, Transform, float, int); yields nothing
        /// if that overload cannot be resolved.
        /// </summary>
        private static IEnumerable<System.Reflection.MethodBase> TargetMethods()
        {
            // Giving the exact parameter types selects this one overload; AccessTools returns null
            // when it is missing, and the enumeration is then empty.
            var m = AccessTools.Method(
                typeof(EffectList),
                nameof(EffectList.Create),
                new[] { typeof(Vector3), typeof(Quaternion), typeof(Transform), typeof(float), typeof(int) });
            if (m != null)
                yield return m;
        }

        /// <summary>
        /// Logs each renderer material of the spawned instances whose shader name starts
        /// with "Hidden/InternalErrorShader".
        /// </summary>
        private static void Postfix(UnityEngine.GameObject[] __result)
        {
            // Everything sits inside the try, so a failure in the probe does not travel out of the
            // postfix into the caller of EffectList.Create.
            try
            {
                // Harmony binds __result by its name to the array that the original method
                // returned.
                if (__result == null)
                    return;

                foreach (GameObject instance in __result)
                {
                    if (instance == null)
                        continue;
                    // includeInactive: true also returns renderers on disabled children, which may
                    // only become visible later.
                    foreach (Renderer renderer in instance.GetComponentsInChildren<Renderer>(includeInactive: true))
                    {
                        if (renderer == null)
                            continue;
                        foreach (Material mat in renderer.sharedMaterials)
                        {
                            if (mat == null || mat.shader == null)
                                continue;
                            // This is an ordinal, case-insensitive prefix match, so
                            // "hidden/internalerrorshader" and longer names that begin with the
                            // same text also match.
                            if (!mat.shader.name.StartsWith(
                                    "Hidden/InternalErrorShader",
                                    StringComparison.OrdinalIgnoreCase))
                                continue;
                            // One line is written for each matching material slot, so a material
                            // shared by two renderers gives two lines.
                            Plugin.Log.LogInfo(
                                $"[SwingProbe] EffectList.Create spawned error-shader material: " +
                                $"mat='{mat.name}' shader='{mat.shader.name}' matId={mat.GetInstanceID()} " +
                                $"rendererType={renderer.GetType().Name} go='{renderer.gameObject.name}' " +
                                $"rootGo='{instance.name}' alreadyProcessed={Plugin.IsMaterialProcessedPublic(mat)} " +
                                $"isErrorPink={Plugin.IsErrorPinkPublic(mat)}");
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Exceptions are logged and swallowed, never rethrown.
                Plugin.Log.LogDebug($"[SwingProbe] swallowed exception: {e.GetType().Name}: {e.Message}");
            }
        }
    }

    /// <summary>
    /// Diagnostic probes on Attack.OnAttackTrigger and Attack.DoMeleeAttack:
    ///   (1) error-shader materials under the local player's renderers;
    ///   (2) a bounded scene-wide scan of all renderers for error-shader materials;
    ///   (3) a bounded per-frame window scan of error-pink and trail/line/particle renderers.
    /// Bounded: heartbeat &lt;= 8, scene scan &lt;= 4, window &lt;= 2 per process.
    /// </summary>
    [HarmonyPatch]
    internal static class PatchAttackSwingProbe2
    {
        /// <summary>
        /// These counters are static and never reset, so each cap applies to the whole process and
        /// not to each attack.
        /// </summary>
        private const int HeartbeatCap = 8;
        private static int _heartbeatCount;

        private const int SceneScanCap = 4;
        private static int _sceneScanCount;

        /// <summary>
        /// WindowCap is the total number of windows and WindowFrames is the number of frames each
        /// window scans.
        /// </summary>
        private const int WindowCap = 2;
        private const int WindowFrames = 30;
        private static int _windowCount;
        /// <summary>
        /// Postfix sets this flag before it starts the coroutine, and only the coroutine's final
        /// line clears it.
        /// </summary>
        private static bool _windowRunning;

        /// <summary>
        /// The parameterless Attack.OnAttackTrigger and Attack.DoMeleeAttack, each only if
        /// it resolves. One postfix serves both and branches on __originalMethod.Name.
        /// </summary>
        private static IEnumerable<System.Reflection.MethodBase> TargetMethods()
        {
            // Type.EmptyTypes limits the lookup to the parameterless overload; each method is
            // yielded only if it resolves.
            var onAttackTrigger = AccessTools.Method(typeof(Attack), "OnAttackTrigger", Type.EmptyTypes);
            if (onAttackTrigger != null)
                yield return onAttackTrigger;
            var doMeleeAttack = AccessTools.Method(typeof(Attack), "DoMeleeAttack", Type.EmptyTypes);
            if (doMeleeAttack != null)
                yield return doMeleeAttack;
        }

        /// <summary>
        /// Builds a "/root/.../leaf" path. Names are collected from the leaf up to the root and
        /// then appended in reverse order, with each name passed through Plugin.StripCloneSuffix; a
        /// null transform gives "".
        /// </summary>
        private static string TransformPath(Transform t)
        {
            var sb = new StringBuilder();
            var parts = new List<string>();
            int guard = 0;
            // The guard stops after 64 levels, so in a deeper hierarchy the ancestors nearest the
            // root are left out.
            while (t != null && guard++ < 64)
            {
                parts.Add(Plugin.StripCloneSuffix(t.name));
                t = t.parent;
            }
            for (int i = parts.Count - 1; i >= 0; i--)
                sb.Append('/').Append(parts[i]);
            return sb.ToString();
        }

        /// <summary>
        /// Runs the local-player check, the bounded scene scan, starts the per-frame window
        /// when none is running and the cap allows, and emits a bounded heartbeat.
        /// </summary>
        private static void Postfix(System.Reflection.MethodBase __originalMethod)
        {
            try
            {
                // === PROBE 1: error-shader materials under the local player ===
                var local = Player.m_localPlayer;
                // Without a local player the method returns before any probe runs, so none of the
                // scene, window or heartbeat counters advance.
                if (local == null)
                    return;

                // Harmony injects __originalMethod; its name tells the two hooks apart in the log,
                // with "Attack" used when it is null.
                string hookName = __originalMethod?.Name ?? "Attack";

                int localTotalRenderers = 0;
                int localErrorMatches = 0;
                // includeInactive: true also covers hidden attachments on the player.
                foreach (var r in local.GetComponentsInChildren<Renderer>(includeInactive: true))
                {
                    if (r == null) continue;
                    localTotalRenderers++;
                    foreach (var mat in r.sharedMaterials)
                    {
                        if (mat == null || mat.shader == null)
                            continue;
                        if (!mat.shader.name.StartsWith(
                                "Hidden/InternalErrorShader",
                                StringComparison.OrdinalIgnoreCase))
                            continue;
                        localErrorMatches++;
                        Plugin.Log.LogInfo(
                            $"[SwingProbe2] hook={hookName} error-shader material under local player: " +
                            $"mat='{mat.name}' shader='{mat.shader.name}' matId={mat.GetInstanceID()} " +
                            $"rendererType={r.GetType().Name} go='{r.gameObject.name}' " +
                            $"alreadyProcessed={Plugin.IsMaterialProcessedPublic(mat)} " +
                            $"isErrorPink={Plugin.IsErrorPinkPublic(mat)}");
                    }
                }

                // === PROBE 2 (scene scan) ===
                if (_sceneScanCount < SceneScanCap)
                {
                    // The counter goes up before the scan, so a scan that throws still uses one of
                    // the four slots.
                    _sceneScanCount++;
                    int sceneTotal = 0;
                    int sceneMatches = 0;
                    // FindObjectsOfTypeAll returns every loaded Renderer, including inactive ones
                    // and those on objects outside the scene, so this goes wider than the active
                    // scene.
                    foreach (var r in Resources.FindObjectsOfTypeAll<Renderer>())
                    {
                        if (r == null) continue;
                        sceneTotal++;
                        foreach (var mat in r.sharedMaterials)
                        {
                            if (mat == null || mat.shader == null)
                                continue;
                            if (!mat.shader.name.StartsWith(
                                    "Hidden/InternalErrorShader",
                                    StringComparison.OrdinalIgnoreCase))
                                continue;
                            sceneMatches++;
                            Plugin.Log.LogInfo(
                                $"[SwingProbe2-Scene] scan #{_sceneScanCount}/{SceneScanCap} hook={hookName} " +
                                $"mat='{mat.name}' shader='{mat.shader.name}' matId={mat.GetInstanceID()} " +
                                $"rendererType={r.GetType().Name} path='{TransformPath(r.transform)}' " +
                                $"activeInHierarchy={r.gameObject.activeInHierarchy} rendererEnabled={r.enabled} " +
                                $"alreadyProcessed={Plugin.IsMaterialProcessedPublic(mat)} " +
                                $"isErrorPink={Plugin.IsErrorPinkPublic(mat)}");
                        }
                    }
                    // The summary line is written even when there are no matches, so the log shows
                    // that the scan ran.
                    Plugin.Log.LogInfo(
                        $"[SwingProbe2-Scene] scan #{_sceneScanCount}/{SceneScanCap} hook={hookName} " +
                        $"sceneRenderers={sceneTotal} sceneErrorShaderMatches={sceneMatches}");
                }

                // === PROBE 3 (per-frame window) ===
                if (_windowCount < WindowCap && !_windowRunning && Plugin.Instance != null)
                {
                    // The count and the flag are set before StartCoroutine, so a second attack in
                    // the same frame does not open another window.
                    _windowCount++;
                    _windowRunning = true;
                    Plugin.Instance.StartCoroutine(PerFrameWindowScan(hookName, _windowCount));
                }

                // The heartbeat is written on the first eight calls that get past the local-player
                // check, whether or not anything matched.
                if (_heartbeatCount < HeartbeatCap)
                {
                    _heartbeatCount++;
                    Plugin.Log.LogInfo(
                        $"[SwingProbe2] heartbeat #{_heartbeatCount}/{HeartbeatCap} hook={hookName} " +
                        $"renderersScanned={localTotalRenderers} errorShaderMatches={localErrorMatches}");
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogDebug($"[SwingProbe2] swallowed exception: {e.GetType().Name}: {e.Message}");
            }
        }

        /// <summary>
        /// Per-frame window scan: for up to WindowFrames frames, enumerates every renderer
        /// and logs those that are error-pink by colour or are trail/line/particle
        /// renderers, dumping both shared and instance materials. Rows are deduplicated
        /// per window; trail/line/particle renderers are also checked for magenta colour
        /// sources.
        /// </summary>
        private static System.Collections.IEnumerator PerFrameWindowScan(string hook, int windowIndex)
        {
            Plugin.Log.LogInfo(
                $"[SwingProbe2-Window] window #{windowIndex}/{WindowCap} OPEN hook={hook}" +
                $" — DE-ASSUMED per-frame scan (error-pink-by-color OR trail/line/particle" +
                $" renderer; reads sharedMaterials AND materials) for up to {WindowFrames} frames");

            // Deduplication state for each window: the sets are created anew for each coroutine,
            // so a second window logs its rows again.
            var loggedKeys = new HashSet<string>(StringComparer.Ordinal);
            int distinctLogged = 0;
            // A single MaterialPropertyBlock is reused for every renderer and every frame, and
            // EmitPinkSourceMatch clears it before each read.
            var mpbScratch = new MaterialPropertyBlock();
            var pinkSourceKeys = new HashSet<string>(StringComparer.Ordinal);
            int pinkSourceLogged = 0;
            for (int frame = 0; frame < WindowFrames; frame++)
            {
                // The yield comes first, so frame 0 is scanned at the end of the first rendered
                // frame and not inside the attack call.
                yield return new WaitForEndOfFrame();
                Renderer[] renderers;
                try
                {
                    // If enumeration fails, only that frame is skipped; the loop still counts it
                    // toward WindowFrames.
                    renderers = Resources.FindObjectsOfTypeAll<Renderer>();
                }
                catch (Exception e)
                {
                    Plugin.Log.LogDebug($"[SwingProbe2-Window] enumerate failed frame={frame}: {e.Message}");
                    continue;
                }

                foreach (var r in renderers)
                {
                    if (r == null) continue;
                    // Renderers of these three types are logged whatever their colour; any other
                    // renderer needs a pink material to be logged.
                    bool isTrailLineOrParticle = r is TrailRenderer || r is LineRenderer || r is ParticleSystemRenderer;
                    bool rendererHasPink = false;

                    // sharedMaterials first; materials is only read for candidate renderers.
                    Material[] shared;
                    // A failed read is treated as having no materials, so the rest of the checks
                    // still run.
                    try { shared = r.sharedMaterials; } catch { shared = System.Array.Empty<Material>(); }
                    foreach (var mat in shared)
                    {
                        if (mat == null) continue;
                        bool pink = false;
                        // If the pink check throws, the material counts as not pink.
                        try { pink = Plugin.IsErrorPinkPublic(mat); } catch { }
                        if (pink)
                            rendererHasPink = true;
                        // Skips non-pink materials unless the renderer is trail, line or particle.
                        if (!pink && !isTrailLineOrParticle)
                            continue;
                        EmitWindowMatch(windowIndex, frame, "shared", r, mat, pink, loggedKeys, ref distinctLogged);
                    }

                    // Instance materials are read only for renderers that are trail-family or have
                    // a pink shared material.
                    if (isTrailLineOrParticle || rendererHasPink)
                    {
                        Material[] inst;
                        try { inst = r.materials; } catch { inst = System.Array.Empty<Material>(); }
                        foreach (var mat in inst)
                        {
                            if (mat == null) continue;
                            bool pink = false;
                            try { pink = Plugin.IsErrorPinkPublic(mat); } catch { }
                            // The filter is the same as for shared materials: on an ordinary
                            // renderer, only instance materials that are themselves pink are
                            // logged.
                            if (!pink && !isTrailLineOrParticle)
                                continue;
                            EmitWindowMatch(windowIndex, frame, "instance", r, mat, pink, loggedKeys, ref distinctLogged);
                        }
                    }

                    if (isTrailLineOrParticle)
                    {
                        try
                        {
                            // The magenta-source check is only done for trail, line and particle
                            // renderers, and its exceptions are caught here so the frame scan
                            // carries on.
                            EmitPinkSourceMatch(windowIndex, frame, r, mpbScratch, pinkSourceKeys, ref pinkSourceLogged);
                        }
                        catch (Exception e)
                        {
                            Plugin.Log.LogDebug($"[PinkSourceProbe] swallowed exception: {e.GetType().Name}: {e.Message}");
                        }
                    }
                }
            }

            Plugin.Log.LogInfo(
                $"[SwingProbe2-Window] window #{windowIndex} CLOSED at frame cap ({WindowFrames})" +
                $" — distinctLogged={distinctLogged} (each line is a candidate for what the pink" +
                $" swing arc actually is; 0 means neither error-pink-by-color nor any trail/line/" +
                $" particle material appeared in the window — next probe widens render technique).");
            // Clearing the flag lets a later attack open the next window, as long as WindowCap has
            // not been reached.
            _windowRunning = false;
        }

        private static void EmitWindowMatch(
            int windowIndex,
            int frame,
            string slot,
            Renderer r,
            Material mat,
            bool pink,
            HashSet<string> loggedKeys,
            ref int distinctLogged)
        {
            // A placeholder name keeps the key and the log line well-formed when the shader is
            // null.
            string shaderName = mat.shader != null ? mat.shader.name : "<null-shader>";
            string path;
            try { path = TransformPath(r.transform); } catch { path = "<path-failed>"; }
            // The key leaves out the material name and the frame. For example, two materials using
            // the same shader in the same slot of a renderer at the same path and with the same
            // pinkness give one row for each window.
            string key = $"{r.GetType().Name}|{shaderName}|{path}|{pink}|{slot}";
            // HashSet.Add returns false for a key already seen, so repeated sightings across
            // frames are dropped.
            if (!loggedKeys.Add(key))
                return;
            distinctLogged++;

            string colorStr = "n/a";
            // colorStr stays "n/a" when there is no _Color or reading it throws.
            try { if (mat.HasProperty("_Color")) colorStr = mat.color.ToString(); } catch { }

            Plugin.Log.LogInfo(
                $"[SwingProbe2-Window] window #{windowIndex} frame=+{frame} CANDIDATE slot={slot} " +
                $"mat='{mat.name}' shader='{shaderName}' matId={mat.GetInstanceID()} " +
                $"rendererType={r.GetType().Name} path='{path}' " +
                $"isErrorPinkByColor={pink} color={colorStr} " +
                $"activeInHierarchy={r.gameObject.activeInHierarchy} rendererEnabled={r.enabled} " +
                $"alreadyProcessed={Plugin.IsMaterialProcessedPublic(mat)}");
        }

        /// <summary>
        /// The magenta threshold belongs to MaterialClassifier; this method only delegates to it.
        /// </summary>
        private static bool IsMagenta(Color c)
            => MaterialClassifier.IsMagenta(c);

        /// <summary>
        /// Records every magenta colour source on a trail-family renderer (first material's
        /// colour props, property-block props, particle start colour) and logs it once per
        /// (rendererType, shader, path, source keys). The caller wraps the call in try/catch.
        /// </summary>
        private static void EmitPinkSourceMatch(
            int windowIndex,
            int frame,
            Renderer r,
            MaterialPropertyBlock mpbScratch,
            HashSet<string> pinkSourceKeys,
            ref int pinkSourceLogged)
        {
            // Each candidate pairs a source label with the colour read from it; 4 is only the
            // initial capacity.
            var candidates = new List<(string src, Color col)>(4);
            Material primaryMat = null;
            string matName = "<none>";
            string shaderName = "<none>";

            try
            {
                var shared = r.sharedMaterials;
                if (shared != null)
                {
                    foreach (var m in shared)
                    {
                        if (m == null) continue;
                        primaryMat = m;
                        matName = m.name;
                        shaderName = m.shader != null ? m.shader.name : "<null-shader>";
                        // Each colour property is read only when the shader declares it.
                        if (m.HasProperty("_Color"))
                        {
                            var c = m.color;
                            if (IsMagenta(c)) candidates.Add(("mat._Color", c));
                        }
                        if (m.HasProperty("_TintColor"))
                        {
                            var c = m.GetColor("_TintColor");
                            if (IsMagenta(c)) candidates.Add(("mat._TintColor", c));
                        }
                        if (m.HasProperty("_EmissionColor"))
                        {
                            var c = m.GetColor("_EmissionColor");
                            if (IsMagenta(c)) candidates.Add(("mat._EmissionColor", c));
                        }
                        break; // only the first non-null material is inspected.
                    }
                }
            }
            catch { }

            try
            {
                // Property-block colours are read only when the renderer has a block; Clear resets
                // the shared scratch block first.
                if (r.HasPropertyBlock())
                {
                    mpbScratch.Clear();
                    r.GetPropertyBlock(mpbScratch);
                    // All three names are read whether or not the block sets them, and each value
                    // is kept only if IsMagenta accepts it.
                    var c = mpbScratch.GetColor("_Color");
                    var m = mpbScratch.GetColor("_MainColor");
                    var t = mpbScratch.GetColor("_TintColor");
                    if (IsMagenta(c)) candidates.Add(("mpb._Color", c));
                    if (IsMagenta(m)) candidates.Add(("mpb._MainColor", m));
                    if (IsMagenta(t)) candidates.Add(("mpb._TintColor", t));
                }
            }
            catch { }

            try
            {
                // Only a ParticleSystem on the same GameObject is checked, and only the single
                // .color of its start colour.
                var ps = r.gameObject.GetComponent<ParticleSystem>();
                if (ps != null)
                {
                    var st = ps.main.startColor.color;
                    if (IsMagenta(st)) candidates.Add(("ps.startColor", st));
                }
            }
            catch { }

            // With no magenta source, nothing is logged and the key set stays unchanged.
            if (candidates.Count == 0)
                return;

            string path;
            try { path = TransformPath(r.transform); } catch { path = "<path-failed>"; }
            // Sources are listed in the order they were detected, for example
            // "mat._Color+ps.startColor".
            string srcList = string.Join("+", candidates.ConvertAll<string>(t => t.src));
            // The key leaves out colour values and the frame, so the same sources at the same path
            // log once per window even if their colours change.
            string key = $"{r.GetType().Name}|{shaderName}|{path}|{srcList}";
            if (!pinkSourceKeys.Add(key))
                return;
            pinkSourceLogged++;

            // A colour counts as HDR when any component is above 1; for example RGBA(2, 0, 2, 1)
            // gives anyHDR=True.
            bool anyAboveOne = candidates.Exists(t => t.col.maxColorComponent > 1.0f);
            string colorDump = string.Join("  ", candidates.ConvertAll<string>(
                t => $"{t.src}=RGBA({t.col.r:F2},{t.col.g:F2},{t.col.b:F2},{t.col.a:F2})|HDR={t.col.maxColorComponent > 1.0f}"));

            // matId is 0 when no non-null material was found.
            Plugin.Log.LogInfo(
                $"[PinkSourceProbe] window #{windowIndex} frame=+{frame} MAGENTA-SOURCE={srcList} " +
                $"anyHDR={anyAboveOne} values=[{colorDump}] " +
                $"mat='{matName}' shader='{shaderName}' matId={(primaryMat != null ? primaryMat.GetInstanceID() : 0)} " +
                $"rendererType={r.GetType().Name} path='{path}' " +
                $"activeInHierarchy={r.gameObject.activeInHierarchy} rendererEnabled={r.enabled}");
        }
    }

    /// <summary>
    /// Diagnostic postfix on shader lookup: for each vanilla shader name returned, logs
    /// once per process if other shader instances with the same name exist.
    /// </summary>
    [HarmonyPatch(typeof(Shader), nameof(Shader.Find))]
    internal static class PatchShaderFindBindProbe
    {
        // Vanilla shader names already logged in this process.
        private static readonly HashSet<string> _shaderFindProbeFiredNames =
            new HashSet<string>(StringComparer.Ordinal);

        /// <summary>
        /// Observes the returned shader without altering it. Non-vanilla names and names
        /// without same-named peers are not logged. Exceptions are swallowed.
        /// </summary>
        private static void Postfix(string name, Shader __result)
        {
            try
            {
                if (__result == null) return;
                // A null name is replaced by an empty string, and empty names are skipped before
                // any state changes.
                string rName = __result.name ?? string.Empty;
                if (string.IsNullOrEmpty(rName)) return;
                // Only vanilla shader names are considered.
                if (!Provenance.BundleAttribution.IsVanillaShaderName(rName))
                    return;
                // One line per unique vanilla name for the whole process.
                if (!_shaderFindProbeFiredNames.Add(rName))
                    return;
                // Count other loaded shader instances with the same name (up to 8 ids listed).
                var all = Resources.FindObjectsOfTypeAll<Shader>();
                // A peer is a loaded shader with the same name but a different instance id.
                int peerCount = 0;
                var peerIds = new List<int>();
                int retInstanceId = __result.GetInstanceID();
                foreach (var s in all)
                {
                    if (s == null) continue;
                    if (s.name != rName) continue;
                    if (s.GetInstanceID() == retInstanceId) continue;
                    peerCount++;
                    // At most 8 peer ids are listed, while peerCount keeps counting all of them.
                    if (peerIds.Count < 8) peerIds.Add(s.GetInstanceID());
                }
                // Only emit when at least one peer exists.
                if (peerCount < 1) return;
                string peerIdList = string.Join(",", peerIds);
                // For example, with 10 peers the list holds 8 ids followed by "+2more"; with 8 or
                // fewer the suffix is empty.
                string peerMore = peerCount > peerIds.Count ? "+" + (peerCount - peerIds.Count).ToString() + "more" : string.Empty;
                // Property type of the returned shader's _Color, if present.
                string colorHex = "n/a";
                try
                {
                    // FindPropertyIndex returns a negative index when _Color is absent, giving
                    // "no-_Color"; otherwise the property's type name is stored.
                    int propIdx = __result.FindPropertyIndex("_Color");
                    colorHex = propIdx < 0 ? "no-_Color" : __result.GetPropertyType(propIdx).ToString();
                }
                catch (Exception)
                {
                    // Best effort: on failure the schema stays "n/a".
                }
                // This line is written at most once for each vanilla name, the first time it is
                // found to have peers.
                Plugin.Log.LogInfo(
                    $"[BindProbe-ShaderFind] requestedName='{name}' returnedName='{rName}'" +
                    $" returnedId={retInstanceId} peerCount={peerCount} peerIds=[{peerIdList}{peerMore}]" +
                    $" returnedRQ={__result.renderQueue} returnedIsSupported={__result.isSupported}" +
                    $" schema={colorHex} vanillaName=true");
            }
            catch (Exception e)
            {
                // The exception is logged at debug level only, and the returned shader is left
                // unchanged.
                Plugin.Log.LogDebug($"[BindProbe-ShaderFind] swallowed exception for Find request '{name??"<null>"}': {e.GetType().Name}: {e.Message}");
            }
        }
    }

    /// <summary>
    /// Keeps the Renderer on its own GameObject disabled, re-disabling it every
    /// LateUpdate; runs late in the execution order.
    /// </summary>
    [DefaultExecutionOrder(30000)]
    internal sealed class KeepRendererDisabled : MonoBehaviour
    {
        /// <summary>
        /// The Renderer is cached once in Awake.
        /// </summary>
        private Renderer _renderer;

        private void Awake()
        {
            // If the GameObject has no Renderer at Awake, _renderer stays null and LateUpdate does
            // nothing, even if a renderer is added later.
            _renderer = GetComponent<Renderer>();
        }

        /// <summary>
        /// This runs every frame after Update, so enabling from Update is undone before rendering;
        /// order 30000 places it after scripts with a lower order. It writes only when the renderer
        /// is enabled.
        /// </summary>
        private void LateUpdate()
        {
            if (_renderer != null && _renderer.enabled)
                _renderer.enabled = false;
        }
    }
}
