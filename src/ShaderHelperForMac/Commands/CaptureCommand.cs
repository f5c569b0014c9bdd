/*
 * Records every material drawn by renderers near the local player, frame by frame, between a start
 * and a stop command, then writes one summary line per material to the log. HandleStart resets the
 * shared static state and starts a coroutine on Plugin.Instance. Each frame, the coroutine sweeps
 * all renderers and folds each material into a per-material MatSample. The capture ends through
 * HandleStop, through the player disappearing, or through the 60-second ceiling. Every ending path
 * clears the active flag, calls EmitSummary, then replaces the sample dictionary, so only one
 * capture can run at a time.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using ShaderHelperForMac.Replacement;
using UnityEngine;

namespace ShaderHelperForMac.Commands
{
    internal static class CaptureCommand
    {
        // Hard ceiling so we don't log forever if a user forgets to stop. One minute is long
        // enough for any single weapon swing / raid wave / multi-spell sequence we care about.
        private const float MaxCaptureDurationSeconds = 60f;

        /// <summary>
        /// Single guard against concurrent captures; the coroutine's loop condition reads it every
        /// frame, so clearing it also ends the loop.
        /// </summary>
        private static bool _captureActive;
        /// <summary>
        /// Kept only so HandleStop can stop the coroutine; every path that ends a capture sets it
        /// back to null.
        /// </summary>
        private static Coroutine _captureCoroutine;
        /// <summary>
        /// Fixed for the whole capture; it is compared against each renderer's transform position,
        /// not its bounds.
        /// </summary>
        private static float _captureRadius;
        /// <summary>
        /// Baseline for the relative frame numbers printed in the summary.
        /// </summary>
        private static int _captureStartFrame;
        /// <summary>
        /// Real time rather than scaled game time, so the 60-second ceiling still fires while the
        /// game's timeScale is changed or zero.
        /// </summary>
        private static float _captureStartRealtime;
        /// <summary>
        /// Keyed by material instance ID, so two materials with the same name are tracked
        /// separately; it is replaced, not cleared, after each summary.
        /// </summary>
        private static Dictionary<int, MatSample> _activeSamples = new Dictionary<int, MatSample>();

        internal static void HandleStart(Plugin instance, Terminal.ConsoleEventArgs args)
        {
            if (Player.m_localPlayer == null)
            {
                args.Context.AddString("ShaderHelperForMac: no local player found.");
                return;
            }
            if (_captureActive)
            {
                args.Context.AddString("ShaderHelperForMac: capture already running. Stop it first with `shaderhelper capture stop`, or accept it auto-stopping.");
                Plugin.Log.LogWarning("[Capture] start requested while capture already active — ignoring.");
                return;
            }
            // Arguments are shaderhelper, capture, start, then an optional radius; an absent or
            // unparseable args[3] keeps 30, and "... start 50" gives 50.
            float radius = 30f;
            if (args.Length > 3 && ReplacementCore.TryParseFloat(args[3], out float parsed)) radius = parsed;

            _captureRadius = radius;
            _captureStartFrame = Time.frameCount;
            _captureStartRealtime = Time.realtimeSinceStartup;
            _activeSamples = new Dictionary<int, MatSample>();
            // Must be set before StartCoroutine, because Unity runs the coroutine up to its first
            // yield immediately and the while loop would otherwise exit at once.
            _captureActive = true;
            _captureCoroutine = Plugin.Instance.StartCoroutine(CaptureCoroutine());
            Plugin.Log.LogInfo($"[Capture] BEGIN  radius={radius:F0}  startFrame={_captureStartFrame}  maxDuration={MaxCaptureDurationSeconds:F0}s — trigger your event(s) now, then run `shaderhelper capture stop`.");
            args.Context.AddString($"ShaderHelperForMac: capture started (radius={radius:F0}, max {MaxCaptureDurationSeconds:F0}s). Trigger your weapon swing / FX now, then run `shaderhelper capture stop`.");
        }

        internal static void HandleStop(Plugin instance, Terminal.ConsoleEventArgs args)
        {
            if (!_captureActive)
            {
                args.Context.AddString("ShaderHelperForMac: no capture is currently running.");
                return;
            }
            // The null check is needed because the coroutine clears the handle itself when it ends
            // on its own.
            if (_captureCoroutine != null)
            {
                Plugin.Instance.StopCoroutine(_captureCoroutine);
                _captureCoroutine = null;
            }
            _captureActive = false;
            // The coroutine is stopped before the summary, so no further sweep can change the
            // samples while they are printed.
            EmitSummary("user-stop");
            _activeSamples = new Dictionary<int, MatSample>();
            args.Context.AddString("ShaderHelperForMac: capture stopped — see [Capture] block in BepInEx/LogOutput.log.");
        }

        private static IEnumerator CaptureCoroutine()
        {
            while (_captureActive)
            {
                // Player could be gone (logout, scene was reloaded, …).
                var localPlayer = Player.m_localPlayer;
                if (localPlayer == null)
                {
                    _captureActive = false;
                    EmitSummary("player-lost");
                    _activeSamples = new Dictionary<int, MatSample>();
                    _captureCoroutine = null;
                    yield break;
                }
                // Wall-clock ceiling measured from HandleStart, checked once per frame before
                // sweeping.
                if (Time.realtimeSinceStartup - _captureStartRealtime > MaxCaptureDurationSeconds)
                {
                    _captureActive = false;
                    EmitSummary("auto-stop (max duration)");
                    _activeSamples = new Dictionary<int, MatSample>();
                    _captureCoroutine = null;
                    yield break;
                }

                int frame = Time.frameCount;
                var playerPos = localPlayer.transform.position;
                // Shared by all three sweeps: TrailRenderer and LineRenderer derive from Renderer,
                // so the first array already contains them, and this set keeps each renderer to
                // one visit per frame.
                var renderersThisFrame = new HashSet<int>();

                // FindObjectsOfTypeAll also returns inactive and non-scene objects; only the
                // radius test filters them.
                CaptureSweepRenderers(UnityEngine.Resources.FindObjectsOfTypeAll<Renderer>(), frame, playerPos, renderersThisFrame);
                CaptureSweepRenderers(UnityEngine.Resources.FindObjectsOfTypeAll<TrailRenderer>(), frame, playerPos, renderersThisFrame);
                CaptureSweepRenderers(UnityEngine.Resources.FindObjectsOfTypeAll<LineRenderer>(), frame, playerPos, renderersThisFrame);

                yield return null;  // one frame, then repeat
            }
        }

        /// <summary>
        /// Folds every material of each unvisited renderer within the capture radius into
        /// _activeSamples, creating a sample on first sight.
        /// </summary>
        private static void CaptureSweepRenderers(Renderer[] renderers, int frame, Vector3 playerPos, HashSet<int> renderersThisFrame)
        {
            foreach (var r in renderers)
            {
                if (r == null) continue;
                int rid = r.GetInstanceID();
                if (!renderersThisFrame.Add(rid)) continue;

                float dist = Vector3.Distance(r.transform.position, playerPos);
                if (dist > _captureRadius) continue;

                string rType = r.GetType().Name;
                string parent = r.transform.parent != null ? r.transform.parent.name : "(root)";
                string goName = r.gameObject.name;

                // sharedMaterials is read rather than materials, which avoids creating
                // per-renderer material copies.
                var mats = r.sharedMaterials;
                for (int i = 0; i < mats.Length; i++)
                {
                    var mat = mats[i];
                    if (mat == null || mat.shader == null) continue;
                    // The plugin's own replacement materials are skipped so the log shows only
                    // materials being judged.
                    if (mat == Plugin._transparentMat || mat == Plugin._fallbackMat) continue;
                    int matKey = mat.GetInstanceID();
                    if (!_activeSamples.TryGetValue(matKey, out var sample))
                    {
                        sample = new MatSample
                        {
                            BaseName = Plugin.StripInstance(mat.name),
                            ShaderName = mat.shader.name ?? "<null>",
                            ShaderSupported = mat.shader.isSupported,
                            ParticleCapable = Plugin.IsParticleCapableShaderName(mat.shader.name ?? string.Empty),
                            FirstFrame = frame
                        };
                        // Resolve the owner DLL once, when the material is first seen.
                        Plugin.ModShaderDlls.TryGetValue(mat.shader.name ?? string.Empty, out sample.Dll);
                        _activeSamples[matKey] = sample;
                    }
                    sample.LastFrame = frame;
                    // Counts renderer appearances, not distinct frames: a material on two
                    // renderers for 10 frames ends with 20.
                    sample.FramesSeen++;
                    sample.LastAction = Plugin.GetAction(mat);
                    sample.LastColor = mat.HasProperty("_Color") ? mat.color.ToString() : "n/a";
                    sample.LastParent = parent;
                    sample.LastGo = goName;
                    // MinDist and MaxDist start at the float extremes, so the first observation
                    // sets both.
                    if (dist < sample.MinDist) sample.MinDist = dist;
                    if (dist > sample.MaxDist) sample.MaxDist = dist;
                    // Count renderer TYPE distribution this material appeared on.
                    if (sample.RendererTypeCounts.TryGetValue(rType, out int n))
                        sample.RendererTypeCounts[rType] = n + 1;
                    else
                        sample.RendererTypeCounts[rType] = 1;
                }
            }
        }

        /// <summary>
        /// Writes a header with the stop reason and totals, then one line per sampled material with
        /// the most-seen materials first.
        /// </summary>
        private static void EmitSummary(string stopReason)
        {
            // The frame and time spans are measured up to the moment of the summary, whichever way
            // the capture ended.
            int frames = Time.frameCount - _captureStartFrame;
            float secs = Time.realtimeSinceStartup - _captureStartRealtime;
            Plugin.Log.LogInfo($"[Capture] END    reason='{stopReason}'  frames={frames}  wallSec={secs:F1}  distinctMats={_activeSamples.Count}  radius={_captureRadius:F0}");
            if (_activeSamples.Count == 0)
            {
                Plugin.Log.LogInfo("[Capture]   (no materials sampled — player may have been out of range, or the capture window was a single frame)");
                return;
            }
            // Sort: by frames-observed desc, then by base name. Hot materials first
            // since they're the ones we care about for config authoring.
            var entries = new List<KeyValuePair<int, MatSample>>(_activeSamples);
            // Ties on the count fall back to a case-insensitive name order, which keeps the output
            // stable between runs.
            entries.Sort((a, b) =>
            {
                int c = b.Value.FramesSeen.CompareTo(a.Value.FramesSeen);
                if (c != 0) return c;
                return string.Compare(a.Value.BaseName, b.Value.BaseName, StringComparison.OrdinalIgnoreCase);
            });

            foreach (var entry in entries)
            {
                var s = entry.Value;
                // Flatten the per-type count dict into a single "Mesh:9 Trail:6" string.
                string rendererTypes;
                if (s.RendererTypeCounts.Count == 0)
                {
                    rendererTypes = "(none)";
                }
                else
                {
                    var pairs = new List<string>(s.RendererTypeCounts.Count);
                    foreach (var kv in s.RendererTypeCounts) pairs.Add($"{kv.Key}:{kv.Value}");
                    rendererTypes = string.Join(" ", pairs);
                }
                // Frame numbers are relative to the start: with a start frame of 1000, first seen
                // at 1003 and last at 1040, this prints (3..40).
                int firstRel = s.FirstFrame - _captureStartFrame;
                int lastRel  = s.LastFrame  - _captureStartFrame;
                Plugin.Log.LogInfo(
                    $"[Capture]   frames={s.FramesSeen,4} ({firstRel}..{lastRel})  "
                  + $"mat='{s.BaseName}'  shader='{s.ShaderName}' supp={s.ShaderSupported} pCap={s.ParticleCapable}  "
                  + $"action={s.LastAction}  dist={s.MinDist:F1}..{s.MaxDist:F1}  "
                  + $"renderers=[{rendererTypes}]  parent='{s.LastParent}' go='{s.LastGo}'  "
                  + $"color={s.LastColor}  dll='{s.Dll ?? "unknown"}'");
            }
        }

        /// <summary>
        /// A class rather than a struct, so the field updates made through the dictionary's
        /// reference persist.
        /// </summary>
        private sealed class MatSample
        {
            public string BaseName = "";
            public string ShaderName = "";
            public bool ShaderSupported;
            public bool ParticleCapable;
            public ShaderAction LastAction;
            public string Dll;
            public float MinDist = float.MaxValue;
            public float MaxDist = float.MinValue;
            public string LastColor = "n/a";
            public Dictionary<string, int> RendererTypeCounts = new Dictionary<string, int>();
            public string LastParent = "(root)";
            public string LastGo = "";
            public int FirstFrame;
            public int LastFrame;
            public int FramesSeen;
        }
    }
}
