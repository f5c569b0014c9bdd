/*
 * Watches every shader assignment reported by the Material.shader setter patch, keeps those onto a
 * shader judged placeholder-shaped, and groups them into bursts. The first kept assignment starts
 * a coroutine that waits until 30 frames pass with no new one, or 300 frames since the burst
 * began. It then logs the burst and asks Evaluator for one pass if the burst holds materials not
 * requested earlier this world. WorldClosed resets per-world totals and the request memory, while
 * ResetPass only drops cached shader verdicts.
 */
using System;
using ShaderHelper.Apply;
using ShaderHelper.Decide;
using ShaderHelper.Diagnostics;
using ShaderHelper.Facts;
using UnityEngine;

namespace ShaderHelper.Scan
{
    internal static class LateShaders
    {
        /// <summary>
        /// Caps the example list per burst; distinct materials beyond it appear only as the "+N
        /// more" count.
        /// </summary>
        private const int ExampleCap = 6;
        private const int QuietFrames = 30;
        private const int MaxBurstFrames = 300;
        private const string PassLabel = "late shader";

        private static int _batchCount, _batchUnseen, _firstFrame, _lastFrame;
        private static bool _batchDuringPass;
        private static int _calls, _worldCount, _passes;
        /// <summary>
        /// Guards against a second ReportWhenQuiet coroutine; it is cleared in that coroutine's
        /// finally and at world close.
        /// </summary>
        private static bool _reporting;

        internal static void OnAssigned(Material m, Shader sh)
        {
            // Counted before any filter, so it includes calls this method ignores and assignments
            // made by this mod.
            _calls++;
            try
            {
                if (m == null || sh == null || ZNetScene.instance == null) return;

                int shaderId = sh.GetInstanceID();
                // Verdicts are cached per shader id, but a shader met before the placeholder is
                // known is not cached and is judged on a later assignment.
                if (!_pink.TryGetValue(shaderId, out bool placeholderShaped))
                {
                    if (!ShaderStructure.PlaceholderKnown) return;                 // too early to judge
                    _pink[shaderId] = placeholderShaped = CatchUp.IsPinkModInstance(sh, shaderId);
                }
                if (!placeholderShaped) return;

                int materialId = m.GetInstanceID();
                int frame = Time.frameCount;
                // A burst's first frame comes from the assignment that finds the batch empty;
                // ClearBatch does not reset the frame fields.
                if (_batchCount == 0) _firstFrame = frame;
                _lastFrame = frame;
                _batchCount++;
                _worldCount++;
                _worldIds.Add(materialId);

                bool unseen = !Coverage.Seen(materialId);
                if (unseen) _batchUnseen++;
                if (Evaluator.IsRunning) _batchDuringPass = true;
                // Each material is listed at most once per burst, and only while fewer than six
                // examples exist.
                if (_batchIds.Add(materialId) && _batchExamples.Count < ExampleCap)
                    _batchExamples.Add($"'{m.name}'#{materialId} on '{Names.Shader(sh.name)}'#{shaderId} {(unseen ? "unseen" : "seen")}");

                // With no plugin instance nothing is scheduled; the batch waits for a later call
                // or for WorldClosed.
                if (!_reporting && ShaderHelperPlugin.Instance != null)
                {
                    _reporting = true;
                    ShaderHelperPlugin.Instance.StartCoroutine(ReportWhenQuiet());
                }
            }
            catch (Exception) { }
        }

        private static readonly System.Collections.Generic.Dictionary<int, bool> _pink = new System.Collections.Generic.Dictionary<int, bool>();
        private static readonly System.Collections.Generic.HashSet<int> _batchIds = new System.Collections.Generic.HashSet<int>();
        private static readonly System.Collections.Generic.List<string> _batchExamples = new System.Collections.Generic.List<string>();
        private static readonly System.Collections.Generic.HashSet<int> _worldIds = new System.Collections.Generic.HashSet<int>();
        private static readonly System.Collections.Generic.HashSet<int> _requested = new System.Collections.Generic.HashSet<int>();

        internal static void ResetPass() => _pink.Clear();  // verdicts go stale

        internal static void WorldClosed()
        {
            try
            {
                // With request false, any pending burst is logged, but no pass is queued for a
                // world that is closing.
                EmitBatch(request: false);
                ShaderHelperPlugin.Log.LogInfo(
                    $"[Eval] late shader totals at world close: {_worldCount} assignment(s) of " +
                    $"{_worldIds.Count} distinct material(s) onto a placeholder-shaped mod instance this world, " +
                    $"{_passes} pass(es) requested; " +
                    $"Material.shader setter calls of any kind (ours included) since the last world close: {_calls}.");
            }
            finally
            {
                // Runs even if the log line throws, so the next world starts from zero totals with
                // no remembered requests.
                _worldIds.Clear();
                _requested.Clear();
                _worldCount = 0;
                _passes = 0;
                _calls = 0;
                _pink.Clear();
                _reporting = false;
            }
        }

        private static System.Collections.IEnumerator ReportWhenQuiet()
        {
            try
            {
                // Waits for a quiet gap or for the burst cap. Example: assignments from frame 1000
                // to 1010 end the wait at frame 1040, 30 frames after the last; an assignment
                // every frame from 1000 ends it at 1300 through the 300-frame cap.
                while (ZNetScene.instance != null &&
                       Time.frameCount - _lastFrame < QuietFrames &&
                       Time.frameCount - _firstFrame < MaxBurstFrames)
                    yield return null;

                // If the world went away while waiting, the batch is dropped without a log line.
                if (ZNetScene.instance != null) EmitBatch(request: true);
                else ClearBatch();
            }
            finally { _reporting = false; }
        }

        private static void EmitBatch(bool request)
        {
            if (_batchCount == 0) return;
            try
            {
                int newIds = 0;
                // Every material in the burst is marked as requested here, whether or not a pass
                // is queued; newIds counts those not marked earlier this world. Example: burst {5,
                // 7} with 5 already marked gives newIds 1 and a queued pass.
                foreach (int id in _batchIds) if (_requested.Add(id)) newIds++;

                bool queuePass = request && newIds > 0 && ZNetScene.instance != null;
                string verdict = queuePass ? "one pass queued"
                    : !request ? "no pass (world closing)"
                    : newIds == 0 ? "no pass (all requested earlier this world)"
                    : "no pass (no world)";

                int more = _batchIds.Count - _batchExamples.Count;
                string line =
                    $"[Eval] late shader burst: {_batchCount} assignment(s) of {_batchIds.Count} " +
                    $"distinct material(s) onto a placeholder-shaped mod instance, {_batchUnseen} of the assignments " +
                    $"onto a material the last pass never saw, frames {_firstFrame}-{_lastFrame}: " +
                    $"{string.Join(" ", _batchExamples)}{(more > 0 ? $" +{more} more" : "")}; " +
                    $"setter calls of any kind so far {_calls}" +
                    (_batchDuringPass ? "; a pass was running during this burst (verdicts and seen/unseen may be stale)" : "") +
                    " -> " + verdict + ".";
                // A burst made only of materials already requested is logged at debug level, which
                // keeps repeats out of the info log.
                if (request && newIds == 0) ShaderHelperPlugin.Log.LogDebug(line);
                else ShaderHelperPlugin.Log.LogInfo(line);

                if (queuePass)
                {
                    _passes++;
                    // At most one pass is requested per burst.
                    Evaluator.RequestPass(PassLabel);
                }
            }
            catch (Exception) { }
            finally { ClearBatch(); }
        }

        private static void ClearBatch()
        {
            _batchIds.Clear();
            _batchExamples.Clear();
            _batchCount = _batchUnseen = 0;
            _batchDuringPass = false;
        }
    }
}
