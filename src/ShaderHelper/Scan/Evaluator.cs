/*
 * Runs the world-load pass as a coroutine hosted by the plugin instance. It seeds facts from the
 * equipment and scene prefab lists, records renderer kinds and camera materials, builds rows from
 * a snapshot of loaded materials, judges every row, and then writes only the in-scope decisions. A
 * Slicer spreads the work over frames: at each due point the pass pauses it, yields and resumes.
 * Requests that arrive during a pass collapse into one rerun, started from the finally block.
 * After a pass not labelled catch-up, a CatchUp check may queue one catch-up pass.
 */
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using ShaderHelper.Apply;
using ShaderHelper.Decide;
using ShaderHelper.Diagnostics;
using ShaderHelper.Facts;
using UnityEngine;
using Debug = UnityEngine.Debug;
using Object = UnityEngine.Object;

namespace ShaderHelper.Scan
{
    // Snapshots the loaded materials, decides each one once and writes the
    // decisions that are in scope.
    internal static class Evaluator
    {
        /// <summary>
        /// True from the start of Pass until its finally; read by RequestPass and reported in
        /// Coverage's log lines.
        /// </summary>
        static bool _running;
        /// <summary>
        /// Set by a request that arrives mid-pass.
        /// </summary>
        static bool _again;
        static string _againLabel;
        const string CatchUpLabel = "catch-up";

        internal static bool IsRunning => _running;

        // Only one pass at a time: a trigger that lands while one is running
        // queues exactly one more
        internal static void RequestPass(string label)
        {
            // Each mid-pass request overwrites _againLabel, so three triggers during one pass give
            // one rerun carrying the third label.
            if (_running) { _again = true; _againLabel = label; return; }
            // Without a plugin instance there is no MonoBehaviour to host the coroutine, so the
            // request is dropped.
            if (ShaderHelperPlugin.Instance == null) return;
            ShaderHelperPlugin.Instance.StartCoroutine(Pass(label));
        }

        /// <summary>
        /// The pass yields inside loops over these lists, so it iterates a copy; a null source,
        /// such as a missing ObjectDB, gives an empty list.
        /// </summary>
        static List<T> Copy<T>(List<T> src) =>
            src != null ? new List<T>(src) : new List<T>();

        // a throwing scan leaves its fact empty rather than aborting the decision
        static T[] FindAll<T>() where T : Object
        {
            try { return Resources.FindObjectsOfTypeAll<T>(); }
            catch (System.Exception e)
            {
                ShaderHelperPlugin.Log.LogWarning($"[Eval] scan of {typeof(T).Name} FAILED ({e.GetType().Name}); that fact is empty this pass.");
                return System.Array.Empty<T>();
            }
        }

        static IEnumerator Pass(string label)
        {
            _running = true;

            try
            {
                // yield a frame before any work
                yield return null;

                // yield break still runs the finally, so _running is cleared and any queued rerun
                // starts.
                if (!VanillaBaseline.Loaded)
                {
                    ShaderHelperPlugin.Log.LogError("[Eval] baseline not loaded; nothing is decided.");
                    yield break;
                }

                var slicer = new Slicer();
                slicer.Resume();

                Targets.Build();
                PropertyMatch.BeginPass();
                ShaderWriter.BeginPass();

                // 1. equipment prefabs from ObjectDB
                EquipmentMaterials.BeginSeed();
                Facts.ArmorMaterials.Begin();
                Facts.ValheimPrefabShaders.Begin();
                foreach (var go in Copy(ObjectDB.instance != null ? ObjectDB.instance.m_items : null))
                {
                    if (slicer.Due(1)) { slicer.Pause(); yield return null; slicer.Resume(); }
                    EquipmentMaterials.SeedFrom(go);
                    Facts.ArmorMaterials.AddFrom(go);
                    Facts.ValheimPrefabShaders.AddFrom(go);
                }
                // In this case the loop above ran over an empty copy; the warning records why the
                // seed is empty.
                if (ObjectDB.instance == null)
                    ShaderHelperPlugin.Log.LogWarning("[Equip] ObjectDB not available at world load; the equipment seed is empty this pass.");

                // 2. scene prefabs
                EquipmentMaterials.EndSeed();
                PieceMaterials.Begin();
                foreach (var go in Copy(ZNetScene.instance != null ? ZNetScene.instance.m_prefabs : null))
                {
                    if (slicer.Due(1)) { slicer.Pause(); yield return null; slicer.Resume(); }
                    PieceMaterials.AddFrom(go);
                    Facts.ValheimPrefabShaders.AddFrom(go);
                }

                // This runs after both prefab loops, so ValheimPrefabShaders holds shaders from
                // both lists.
                Targets.AddPrefabProven();
                LateShaders.ResetPass();

                RendererKinds.Begin();
                foreach (var r in FindAll<Renderer>())
                {
                    if (slicer.Due(Slicer.CheapItems)) { slicer.Pause(); yield return null; slicer.Resume(); }
                    RendererKinds.Record(r);
                }

                CameraMaterials.Walk();

                // 3. every loaded material, scored over every fact
                var materials = FindAll<Material>();

                var rows = new List<MaterialRow>(materials.Length);
                var report = new Report();
                // Coverage starts its record here, so its seen set covers exactly this material
                // snapshot.
                Coverage.BeginPass();
                CopySource.BeginPass();
                ParticleBlend.BeginPass();
                foreach (var m in materials)
                {
                    if (slicer.Due(Slicer.CheapItems)) { slicer.Pause(); yield return null; slicer.Resume(); }
                    // A material destroyed while the pass yielded is counted gone, not seen.
                    if (m == null) { report.CountGone(); continue; }

                    // Noted before TryBuild, so an unreadable material still counts as seen by the
                    // pass even though it gets no verdict.
                    Coverage.NoteSeen(m.GetInstanceID());
                    if (!MaterialRows.TryBuild(m, report, out var row)) continue;

                    rows.Add(row);
                    MaterialRows.CaptureAuthored(in row);
                }

                // 4. judge: nothing else writes from here
                var candidates = new List<(MaterialRow Row, Decision Verdict)>();
                foreach (var row in rows)
                {
                    if (slicer.Due(Slicer.CheapItems)) { slicer.Pause(); yield return null; slicer.Resume(); }
                    // Rechecked because frames may pass between building a row and judging it.
                    if (row.Mat == null || row.Bound == null) { report.CountGone(); continue; }

                    var d = MaterialRows.Record(report, in row);
                    // Every judged verdict is noted for Coverage, but only in-scope ones are kept
                    // for writing.
                    Coverage.NoteDecided(row.Id, d.Verdict);

                    if (ShaderWriter.InScope(d.Verdict))
                        candidates.Add((row, d));
                }
                // the rows are only needed for the judging above
                rows.Clear();

                // 5. write the candidates
                foreach (var (row, d) in candidates)
                {
                    if (slicer.Due(Slicer.CheapItems)) { slicer.Pause(); yield return null; slicer.Resume(); }
                    // A successful write gets an extra Due(1) check on top of the per-item one.
                    if (MaterialRows.Write(in row, d) && slicer.Due(1))
                    { slicer.Pause(); yield return null; slicer.Resume(); }
                }
                candidates.Clear();

                // The slicer is paused before reporting; the report's own time is measured
                // separately and added to WorkMeter.
                slicer.Pause();
                var labelClock = Stopwatch.GetTimestamp();
                MaterialRows.Emit(report, label, materials.Length, slicer);
                WorkMeter.Add(Stopwatch.GetTimestamp() - labelClock);

                // 6. at most one catch-up pass, never from a catch-up pass
                if (!string.Equals(label, CatchUpLabel, System.StringComparison.Ordinal))
                {
                    // A fresh slicer, so the summary's milliseconds and frame count cover only
                    // this check.
                    var catchSlicer = new Slicer();
                    catchSlicer.Resume();

                    // A new snapshot, which can include materials loaded while the pass ran.
                    var loaded = FindAll<Material>();
                    var check = new CatchUp();
                    foreach (var m in loaded)
                    {
                        if (catchSlicer.Due(Slicer.CheapItems))
                        {
                            catchSlicer.Pause();
                            yield return null;
                            catchSlicer.Resume();
                            // ZNetScene is tested only after a yield; if the world has closed, the
                            // check ends early with a partial count.
                            if (ZNetScene.instance == null) break;   // world closed
                        }
                        check.Note(m);
                    }

                    catchSlicer.Pause();

                    // No catch-up when a rerun is already queued, since that pass takes its own
                    // snapshot, or when the world has closed.
                    var queue = check.Count > 0 && !_again
                                && ZNetScene.instance != null;

                    ShaderHelperPlugin.Log.LogInfo(
                        check.Summary(loaded.Length, catchSlicer.WorkMs, catchSlicer.Frames, queue));

                    // _running is still true here, so this only sets _again with the catch-up
                    // label; the finally starts that pass, and the label check above stops it from
                    // queuing another.
                    if (queue) RequestPass(CatchUpLabel);
                }
            }
            finally
            {
                // This must be cleared before the rerun request below, or RequestPass would just
                // queue again instead of starting the coroutine.
                _running = false;

                // Runs after every pass, including one that stopped at the baseline check or
                // threw.
                ValheimMaterials.End();

                if (_again)
                {
                    _again = false;
                    RequestPass(_againLabel);
                }
            }
        }
    }
}
