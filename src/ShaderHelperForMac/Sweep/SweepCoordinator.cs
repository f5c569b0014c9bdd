using System;
using System.Collections;
using System.Diagnostics;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using ShaderHelperForMac.Replacement;
using ShaderHelperForMac.Provenance;

namespace ShaderHelperForMac.Sweep
{
    /// <summary>
    /// Long-running sweep coordination: the main per-scene material walk,
    /// the post-init entry, scene-load / console triggers, and the periodic
    /// re-sweep loop.
    /// </summary>
    /// <remarks>
    /// <para>
    /// The sweep walks every loaded <c>Renderer</c> in
    /// <c>Resources.FindObjectsOfTypeAll&lt;Renderer&gt;()</c> and replaces
    /// each shader / material per the current
    /// <see cref="ShaderHelperForMac.Replacement.ReplacementCore"/>
    /// classification. Sweeps run on startup, on scene load, on the
    /// console sweep command, and at the configurable periodic interval.
    /// </para>
    /// </remarks>
    internal static class SweepCoordinator
    {
        // Sweep-run + debounce + skip-cadence state.
        private static int _sweepCounter;
        /// <summary>
        /// Ids recorded during the running sweep; null between sweeps. It is compared against the
        /// previous sweep's set at the end to split the total into new and re-replaced materials.
        /// </summary>
        internal static System.Collections.Generic.HashSet<int> _currentSweepReplacedMatIds;
        private static string _previousSweepTrigger = "<none>";
        private static System.DateTime _previousSweepEndTime = System.DateTime.MinValue;
        private static System.Collections.Generic.HashSet<int> _previousSweepReplacedMatIds = new System.Collections.Generic.HashSet<int>();
        /// <summary>
        /// Admission epoch the last full sweep walked against (taken at its start); periodic and
        /// Location.Awake sweeps skip while the epoch still equals this.
        /// </summary>
        private static int _epochAtLastSweepStart;
        /// <summary>
        /// Stays false until one full sweep has finished, so the first periodic or Location.Awake
        /// trigger can never be skipped.
        /// </summary>
        private static bool _lastSweepSnapshotValid;
        /// <summary>
        /// Caps back-to-back skips: after 10 skipped sweeps one full sweep runs even if the epoch
        /// has not moved, then the count resets.
        /// </summary>
        private const int MaxConsecutivePeriodicSkips = 10;
        /// <summary>
        /// Yield cadence. With 2,350 renderers the walk yields at ri = 0, 100, ..., 2300, which is
        /// 24 frames.
        /// </summary>
        private const int SweepBatchSize = 100;

        internal static void RunSweepMaterials(ShaderHelperForMac.Plugin self)
        {
            // Drops the request while a sweep is active instead of queuing it, so a call made
            // mid-sweep is lost rather than deferred.
            if (self._sweepRunning) return;
            self.StartCoroutine(SweepMaterialsCoroutine(self, "SweepMaterials-api"));
        }

        /// <summary>
        /// Triggered by the [ShaderHelperForMac] "Sweep" console button. Same as
        /// [SweepMaterials] but shows a "Shader sweep complete" toast so the user
        /// gets feedback that the button click registered.
        /// </summary>
        internal static void RunSweepMaterialsWithNotify(ShaderHelperForMac.Plugin self)
        {
            if (self._sweepRunning) return;
            self.StartCoroutine(SweepAndNotifyCoroutine(self));
        }

        internal static IEnumerator SweepAndNotifyCoroutine(ShaderHelperForMac.Plugin self)
        {
            // The toast comes after the nested sweep finishes. If a sweep was already running, the
            // nested call exits at once and the toast shows without a new sweep.
            yield return self.StartCoroutine(SweepMaterialsCoroutine(self, "console-sweep"));
            MessageHud.instance?.ShowMessage(MessageHud.MessageType.Center, "Shader sweep complete");
        }

        internal static IEnumerator InitAfterFrame(ShaderHelperForMac.Plugin self)
        {
            yield return null; // wait one frame so all shader objects are loaded

            Shader[] all = Resources.FindObjectsOfTypeAll<Shader>();
            ShaderHelperForMac.Plugin.Log.LogDebug($"Scanning {all.Length} loaded shader objects for a supported fallback.");

            // Prefer a shader that passes isSupported
            foreach (string name in ShaderHelperForMac.Plugin.FallbackChain)
            {
                // Shader.Find can return a shader that is not supported, so isSupported is checked
                // again below. The loaded-object scan only runs when Find returns null.
                Shader found = Shader.Find(name)
                               ?? all.FirstOrDefault(sh => sh.name == name && sh.isSupported);
                // First pass: take the first chain entry that resolves and is supported. Chain
                // order is the priority order.
                if (found != null && found.isSupported)
                {
                    ShaderHelperForMac.Plugin.FallbackShader = found;
                    ShaderHelperForMac.Plugin.Log.LogDebug($"Using fallback shader (supported): '{name}'  id={ShaderHelperForMac.Plugin.FallbackShader.GetInstanceID()}");
                    break;
                }
            }

            // Last resort: use an unsupported one (creates magenta, but better than error pink in some contexts)
            if (ShaderHelperForMac.Plugin.FallbackShader == null)
            {
                // Second pass runs only when no supported candidate exists. It accepts any shader
                // that resolves, even an unsupported one.
                foreach (string name in ShaderHelperForMac.Plugin.FallbackChain)
                {
                    Shader found = Shader.Find(name)
                                   ?? all.FirstOrDefault(sh => sh.name == name);
                    if (found != null)
                    {
                        ShaderHelperForMac.Plugin.FallbackShader = found;
                        ShaderHelperForMac.Plugin.Log.LogWarning($"Using fallback shader (unsupported, last resort): '{name}'  id={ShaderHelperForMac.Plugin.FallbackShader.GetInstanceID()}");
                        break;
                    }
                }
            }

            // Build the shared Transparent material before PatchAll + first sweep so
            // the transparent-only sweep path below can use it.
            ReplacementCore.BuildTransparentMaterial();

            // Without a fallback shader the plugin only sweeps toward the transparent material. It
            // stays uninitialized, and full init is retried later.
            if (ShaderHelperForMac.Plugin.FallbackShader == null)
            {
                ShaderHelperForMac.Plugin.Log.LogWarning("No fallback shader found — transparent-only sweep running; will retry full init on next scene load.");
                yield return null; // allow scene to load before sweeping
                // Run nested, not through RunSweepMaterials, so this coroutine waits for the sweep
                // before exiting.
                yield return self.StartCoroutine(SweepMaterialsCoroutine(self, "init"));
                yield break; // plugin stays uninitialized; retries on each scene
            }

            // Reclassify the canonical shader ids now that FallbackShader is bound.
            ReplacementCore.CollectCanonicalShaderIds();

            ReplacementCore.BuildReplacementMaterials();
            // Set before patching and before the first full sweep, so the periodic loop and later
            // triggers see a fully built state.
            self._initialized = true;

            // Harmony must also wait for FallbackShader — TryReplaceMaterial
            // is a no-op without it, so patching earlier would cause the sweep
            // to silently skip every shader.
            try
            {
                // PatchAll is reached at most once per successful init path, because this point is
                // only reached when FallbackShader is bound.
                new Harmony(ShaderHelperForMac.Plugin.PluginGuid).PatchAll();
                ShaderHelperForMac.Plugin.Log.LogDebug("Harmony patches installed.");
            }
            catch (System.Exception ex)
            {
                ShaderHelperForMac.Plugin.Log.LogError($"Harmony patching error (some patches may be missing): {ex}");
            }

            // Emit a baseline snapshot now that Harmony is in place.
            BundleAttribution.EmitBaselineSnapshot("PostHarmony");

            // Commands are registered only after a successful init, so the console sweep is not
            // available in the transparent-only state.
            ShaderHelperForMac.Plugin.RegisterCommandsInternal(self);

            // Startup rescue: removes KeepRendererDisabled from particle-only
            // renderers and re-enables their Renderer. Only touches
            // ParticleSystemRenderer instances, leaves MeshRenderer instances untouched.
            try
            {
                int clearedParticle = 0;
                foreach (KeepRendererDisabled krd in Resources.FindObjectsOfTypeAll<KeepRendererDisabled>())
                {
                    if (krd == null) continue;
                    Renderer r = krd.gameObject.GetComponent<Renderer>();
                    // A null renderer also fails this type test, so components on objects with no
                    // Renderer are left alone.
                    if (!(r is ParticleSystemRenderer)) continue;
                    // Destroy is deferred, so the renderer is re-enabled in this same pass rather
                    // than waiting for the component to go away.
                    UnityEngine.Object.Destroy(krd); // takes effect at next frame
                    if (r != null && !r.enabled) r.enabled = true;
                    clearedParticle++;
                }
                if (clearedParticle > 0)
                {
                    ShaderHelperForMac.Plugin.Log.LogDebug($"[StartupRescue] Detached KeepRendererDisabled from {clearedParticle} ParticleSystemRenderer(s) — recovering FX renderers disabled by pre-Path-B sweep sites (b)/(c). See LESSONS_LEARNED.md \"Chalice_bubbles_DO root cause — VALIDATED (v3.0.24)\" for the full mechanism.");
                }
            }
            catch (System.Exception ex)
            {
                ShaderHelperForMac.Plugin.Log.LogWarning($"[StartupRescue] Cleanup pass threw: {ex.Message} — plugin init continuing.");
            }

            yield return null; // let replacement materials settle one frame
            yield return self.StartCoroutine(SweepMaterialsCoroutine(self, "init-post-harmony"));
            // Not awaited: the periodic loop runs for the lifetime of the plugin.
            self.StartCoroutine(PeriodicSweepCoroutine(self));
        }


        internal static IEnumerator PeriodicSweepCoroutine(ShaderHelperForMac.Plugin self)
        {
            while (true)
            {
                float interval = ShaderHelperForMac.Plugin.PeriodicSweepInterval;
                // The interval is re-read each cycle, so a config change takes effect without a
                // restart. A value of zero or less polls every 5 s.
                if (interval <= 0f) { yield return new WaitForSeconds(5f); continue; } // disabled, recheck in 5s
                yield return new WaitForSeconds(interval);
                // Before init, or with no local player, the wait still elapses but no sweep runs.
                if (self._initialized)
                {
                    // Skip when no player is in the scene (e.g. main menu).
                    if (Player.m_localPlayer == null) continue;
                    yield return self.StartCoroutine(SweepMaterialsCoroutine(self, "periodic"));
                }
            }
        }

        internal static IEnumerator SweepAfterFrame(ShaderHelperForMac.Plugin self)
        {
            yield return null; // one frame to let new-scene objects initialise
            yield return self.StartCoroutine(SweepMaterialsCoroutine(self, "scene-load"));
        }

        internal static IEnumerator SweepNextFrameCoroutine_Unused(ShaderHelperForMac.Plugin self)
        {
            yield return null;
            RunSweepMaterials(self);
        }

        /// <summary>
        /// Overload for callers without a trigger. Its "unspecified" label never matches the
        /// skip-when-clean triggers, so it always runs a full sweep.
        /// </summary>
        internal static IEnumerator SweepMaterialsCoroutine(ShaderHelperForMac.Plugin self)
        {
            return SweepMaterialsCoroutine(self, "unspecified");
        }

        internal static IEnumerator SweepMaterialsCoroutine(ShaderHelperForMac.Plugin self, string trigger)
        {
            // Re-checked here because coroutines started before the flag was set can still arrive,
            // for example nested calls.
            if (self._sweepRunning) yield break;
            // Need at least one replacement target.
            if (ShaderHelperForMac.Plugin._transparentMat == null && ShaderHelperForMac.Plugin._fallbackMat == null) yield break;
            // The refusal is logged at Info on every trigger, periodic ones included, while the
            // flag stays set.
            if (ShaderHelperForMac.Plugin._sweepDisabled)
            {
                ShaderHelperForMac.Plugin.Log.LogInfo($"[SweepRefused] trigger='{trigger}' — _sweepDisabled=true (vanilla truth file empty; see [v3.0] warning at Awake).");
                yield break;
            }
            // Every exit after this point clears _sweepRunning, an exception in the walk included
            // (the finally below). Otherwise every later sweep is refused forever.
            self._sweepRunning = true;
            try
            {
                // The index is taken before the skip test, so skipped sweeps still consume a number
                // and full-sweep numbers can jump.
                _sweepCounter++;
                int sweepIndex = _sweepCounter;
                Stopwatch sweepStopwatch = Stopwatch.StartNew();
                Stopwatch batchStopwatch = Stopwatch.StartNew();
                int batchIndex = 0;

                // Sweep-start log line: which scene this is and what triggered it.
                DateTime now = DateTime.UtcNow;
                // The delta is measured from the end of any previous sweep, skipped ones included;
                // "0s" before the first.
                string deltaSinceLast = _previousSweepEndTime == DateTime.MinValue
                    ? "0s"
                    : $"{(now - _previousSweepEndTime).TotalSeconds:F1}s";

                // Skip-when-clean: for periodic/Location.Awake triggers only,
                // bail fast if the admission epoch hasn't moved since the last
                // full sweep's snapshot. Other triggers always run.
                if (trigger == "periodic" || trigger == "Location.Awake")
                {
                    if (_lastSweepSnapshotValid && ReplacementCore._admissionEpoch == _epochAtLastSweepStart
                        && !ShaderHelperForMac.Plugin._forceNextPeriodicSweep
                        && ShaderHelperForMac.Plugin._consecutiveSweepSkips < MaxConsecutivePeriodicSkips)
                    {
                        ShaderHelperForMac.Plugin._consecutiveSweepSkips++;
                        ShaderHelperForMac.Plugin.Log.LogDebug($"[SweepSkip]  trigger='{trigger}' #{sweepIndex} epoch={ReplacementCore._admissionEpoch} no-change (skips={ShaderHelperForMac.Plugin._consecutiveSweepSkips}/{MaxConsecutivePeriodicSkips})");
                        // A skip still updates the previous trigger and end time but not the snapshot,
                        // so the epoch baseline stays at the last full sweep.
                        _previousSweepTrigger = trigger;
                        _previousSweepEndTime = DateTime.UtcNow;
                        yield break;
                    }
                }
                // Reached by every non-skipped sweep, including non-periodic triggers, so any full
                // sweep clears a pending force flag and resets the skip count.
                ShaderHelperForMac.Plugin._forceNextPeriodicSweep = false;
                ShaderHelperForMac.Plugin._consecutiveSweepSkips = 0;

                ShaderHelperForMac.Plugin.Log.LogDebug($"[SweepStart] trigger='{trigger}' #{sweepIndex} (previous='{_previousSweepTrigger}', Δ={deltaSinceLast})");
                // Taken before the walk: an epoch bump in a frame the walk yields counts as a change.
                int epochAtSweepStart = ReplacementCore._admissionEpoch;
                // Created before the walk so replacement code can record ids into it during this
                // sweep.
                _currentSweepReplacedMatIds = new System.Collections.Generic.HashSet<int>();

                int replaced = 0;
                int matsProcessed = 0;

                // Scope sets are rebuilt on every walk.
                ShaderHelperForMac.Plugin._prefabScopedModMatIds.Clear();
                // Cleared, not replaced, so other code holding these sets sees them emptied and
                // refilled during the walk.
                ShaderHelperForMac.Plugin._particleRendererMatIdHints.Clear();

                // Iterate every Renderer so we can rewrite the instance array
                // via `renderer.materials = mats;`.
                Renderer[] allRenderers = Resources.FindObjectsOfTypeAll<Renderer>();
                // Ancestor matching and [hiderenderer] enforcement only happen when at least one
                // prefab root name is configured.
                bool lane5Active = ShaderHelperForMac.Plugin._modPrefabRootNames.Count > 0;
                for (int ri = 0; ri < allRenderers.Length; ri++)
                {
                    Renderer renderer = allRenderers[ri];
                    // FindObjectsOfTypeAll also returns assets and prefabs. Entries can be destroyed
                    // across the frames yielded below, so the null test is needed.
                    if (renderer == null) continue;

                    // Capture particle-attached materials.
                    if (renderer is ParticleSystemRenderer)
                    {
                        foreach (Material particleMat in renderer.sharedMaterials)
                        {
                            if (particleMat == null) continue;
                            ShaderHelperForMac.Plugin._particleRendererMatIdHints.Add(particleMat.GetInstanceID());
                        }
                    }

                    // Scope registration: if this renderer or one of its ancestors has a
                    // name in the prefab-scoped sheet, register its materials.
                    bool ancestorMatch = false;
                    if (lane5Active)
                    {
                        Transform t = renderer.transform;
                        while (t != null)
                        {
                            // Names are compared with the clone suffix stripped, so spawned copies
                            // match the root name of their prefab.
                            string rootName = ShaderHelperForMac.Plugin.StripCloneSuffix(t.name);
                            if (ShaderHelperForMac.Plugin._modPrefabRootNames.Contains(rootName))
                            {
                                ancestorMatch = true;
                                foreach (Material m in renderer.sharedMaterials)
                                {
                                    if (m == null) continue;
                                    ShaderHelperForMac.Plugin._prefabScopedModMatIds.Add(m.GetInstanceID());
                                }
                                // Only the nearest matching ancestor counts. Materials are registered
                                // once per renderer.
                                break;
                            }
                            t = t.parent;
                        }
                    }

                    // [hiderenderer] enforcement for ancestor-matched renderers: disable the
                    // renderer directly and attach KeepRendererDisabled as a backstop.
                    if (ancestorMatch
                        && (ShaderHelperForMac.Plugin._hideRendererMatNames.Count > 0
                        || ShaderHelperForMac.Plugin._hideRendererMatSuffixes.Count > 0))
                    {
                        bool disableThisRenderer = false;
                        // A renderer is hidden if any one of its materials matches an exact name or a
                        // case-insensitive suffix.
                        foreach (Material m in renderer.sharedMaterials)
                        {
                            if (m == null) continue;
                            string stripped = ShaderHelperForMac.Plugin.StripInstance(m.name);
                            if (ShaderHelperForMac.Plugin._hideRendererMatNames.Contains(stripped))
                            {
                                disableThisRenderer = true;
                                break;
                            }
                            foreach (string suffix in ShaderHelperForMac.Plugin._hideRendererMatSuffixes)
                            {
                                if (stripped.EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
                                {
                                    disableThisRenderer = true;
                                    break;
                                }
                            }
                            if (disableThisRenderer) break;
                        }
                        if (disableThisRenderer)
                        {
                            if (renderer.enabled) renderer.enabled = false;
                            // Attach KeepRendererDisabled so subsequent OnEnable events get
                            // re-disabled. Idempotent — only attach if not already present.
                            if (renderer.gameObject.GetComponent<KeepRendererDisabled>() == null)
                            {
                                renderer.gameObject.AddComponent<KeepRendererDisabled>();
                            }
                            ShaderHelperForMac.Plugin.Log.LogDebug($"[HideRenderer] '{renderer.gameObject.name}' — ancestor match + [hiderenderer] mat rule → disabled.");
                            // A hidden renderer skips replacement entirely. It still yields on the
                            // batch boundary, so hidden renderers do not upset the cadence.
                            if (ri % SweepBatchSize != 0) continue; // skip material loop, go to next renderer
                            if (ShaderHelperForMac.Plugin.SweepProgressTrace) { ShaderHelperForMac.Plugin.Log.LogInfo($"[SweepProgress] #{sweepIndex} batch={batchIndex} site=hiderenderer ri={ri} batchMs={batchStopwatch.ElapsedMilliseconds} cumMs={sweepStopwatch.ElapsedMilliseconds} mats={matsProcessed} replaced={replaced}"); }
                            batchIndex++;
                            batchStopwatch.Restart();
                            yield return null;
                            continue;
                        }
                    }

                    // Scan for any instance material that the material-sweep will replace.
                    bool hasReplaceable = false;
                    foreach (Material m in renderer.sharedMaterials)
                    {
                        if (m == null) continue;
                        if (m.shader == null) continue;
                        if (m == ShaderHelperForMac.Plugin._transparentMat) continue; // already ours
                        if (m == ShaderHelperForMac.Plugin._fallbackMat) continue;    // already ours
                        // Per-material check; hard material rules count as well.
                        if ((ShaderHelperForMac.Plugin.NeedsReplacement(m) || ShaderHelperForMac.Plugin.IsHardMatRule(m))
                            && ShaderHelperForMac.Plugin.GetAction(m) != ShaderAction.Original)
                        {
                            hasReplaceable = true;
                            break;
                        }
                    }

                    if (hasReplaceable)
                    {
                        // Replace missing/unsupported shaders in the instance array
                        // and write the array back when anything changed.
                        Material[] arr = renderer.materials;
                        bool arrChanged = false;
                        for (int i = 0; i < arr.Length; i++)
                        {
                            if (arr[i] == null) continue;
                            if (arr[i].shader == null) continue;
                            // Unlike the scan above, this loop checks only NeedsReplacement, so a
                            // material that qualified only through a hard rule is not handled here.
                            if (!ShaderHelperForMac.Plugin.NeedsReplacement(arr[i])) continue;
                            if (ShaderHelperForMac.Plugin.TryReplaceMaterial(arr[i]) > 0)
                            {
                                arrChanged = true;
                                replaced++;
                            }
                        }
                        if (arrChanged)
                        {
                            // Written back only on change, because assigning the array is required for
                            // edits to reach the renderer.
                            renderer.materials = arr;
                            ShaderHelperForMac.Plugin.Log.LogDebug($"[InstanceFix] '{renderer.gameObject.name}' — {arr.Length} instance mat(s) updated.");
                        }
                    }

                    // The shared materials are read again after any write-back, so this pass also
                    // covers the new instance materials.
                    foreach (Material mat in renderer.sharedMaterials)
                    {
                        if (mat == null) continue;
                        replaced += ShaderHelperForMac.Plugin.TryReplaceMaterial(mat);
                        matsProcessed++;
                    }

                    // Sweep yield cadence: every SweepBatchSize renderers, yield a
                    // frame so the main thread breathes.
                    if (ri % SweepBatchSize == 0)
                    {
                        if (ShaderHelperForMac.Plugin.SweepProgressTrace) { ShaderHelperForMac.Plugin.Log.LogInfo($"[SweepProgress] #{sweepIndex} batch={batchIndex} site=loop-end ri={ri} batchMs={batchStopwatch.ElapsedMilliseconds} cumMs={sweepStopwatch.ElapsedMilliseconds} mats={matsProcessed} replaced={replaced}"); }
                        batchIndex++;
                        batchStopwatch.Restart();
                        yield return null;
                    }
                }

                sweepStopwatch.Stop();

                // Sweep-end log line: count of unique materials replaced this sweep,
                // split into first-time and re-replaced.
                int totalReplacedThisSweep = _currentSweepReplacedMatIds?.Count ?? 0;
                int previouslySeenCount = 0;
                if (_currentSweepReplacedMatIds != null)
                {
                    foreach (int id in _currentSweepReplacedMatIds)
                    {
                        if (_previousSweepReplacedMatIds.Contains(id)) previouslySeenCount++;
                    }
                }
                int newlyReplacedCount = totalReplacedThisSweep - previouslySeenCount;

                if (totalReplacedThisSweep > 0)
                {
                    ShaderHelperForMac.Plugin.Log.LogInfo($"[SweepEnd]   trigger='{trigger}' #{sweepIndex} replaced={totalReplacedThisSweep} (new={newlyReplacedCount} re-replaced={previouslySeenCount}) duration={sweepStopwatch.ElapsedMilliseconds}ms");
                }
                else
                {
                    ShaderHelperForMac.Plugin.Log.LogDebug($"[SweepEnd]   trigger='{trigger}' #{sweepIndex} replaced=0 duration={sweepStopwatch.ElapsedMilliseconds}ms");
                }

                // Roll forward the snapshot + record this sweep for the next one.
                _previousSweepReplacedMatIds = _currentSweepReplacedMatIds ?? new System.Collections.Generic.HashSet<int>();
                _currentSweepReplacedMatIds = null;
                _previousSweepTrigger = trigger;
                _previousSweepEndTime = DateTime.UtcNow;
                // Skip-when-clean snapshot: the epoch this sweep walked against,
                // so the next periodic/Location.Awake entry can fast-exit.
                _epochAtLastSweepStart = epochAtSweepStart;
                _lastSweepSnapshotValid = true;

                if (replaced > 0)
                {
                    ShaderHelperForMac.Plugin.Log.LogInfo($"Replaced {replaced} material(s).");
                }
            }
            finally
            {
                self._sweepRunning = false;
            }
        }
    }
}
