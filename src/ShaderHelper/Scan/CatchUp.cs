/*
 * After a world-load pass, counts loaded materials that the pass never saw and that sit on a
 * placeholder-shaped shader instance which is not vanilla, not prefab-proven and not a target. The
 * evaluator feeds each loaded material to Note. Note drops materials Coverage already marked seen,
 * classifies the bound shader once per instance id, and keeps a running count plus a few examples.
 * Summary turns that count, the caller's timing and whether a catch-up pass was queued into one
 * log line.
 */
using System.Collections.Generic;
using ShaderHelper.Facts;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace ShaderHelper.Scan
{
    // after the pass: loaded materials the pass did not see that are on a
    // placeholder-shaped non-target mod shader instance
    internal sealed class CatchUp
    {
        // shader instance id -> placeholder-shaped mod instance?
        readonly Dictionary<int, bool> _pink = new Dictionary<int, bool>();
        internal int Count { get; private set; }
        readonly List<string> _examples = new List<string>();
        const int ExampleCap = 6;

        internal void Note(Material m)
        {
            if (m == null) return;
            try
            {
                // This relies on Coverage having been filled by the pass that just ran; a material
                // it saw was already handled.
                if (Coverage.Seen(m.GetInstanceID())) return;

                Shader sh = m.shader;
                if (sh == null) return;

                int sid = sh.GetInstanceID();
                // The result is cached per shader instance, so ten materials on one shader run
                // IsPinkModInstance once, and a cached false skips non-placeholder shaders at
                // once.
                if (!_pink.TryGetValue(sid, out bool pink)) _pink[sid] = pink = IsPinkModInstance(sh, sid);
                if (!pink) return;

                // Count grows on every match while examples stop at ExampleCap; with 9 matches
                // Summary prints six examples and '+3 more'.
                Count++;
                if (_examples.Count < ExampleCap)
                    _examples.Add($"'{m.name}' on '{Names.Shader(sh.name)}'#{sid}");
            }
            catch (System.Exception) { /* a diagnostic, not a decision */ }
        }

        // a placeholder-shaped shader that is neither vanilla, prefab-proven nor a target
        internal static bool IsPinkModInstance(Shader sh, int sid)
        {
            string name = sh.name;
            // Neither a nameless shader nor the error shader itself counts as a mod instance.
            if (string.IsNullOrEmpty(name) || string.Equals(name, UnityBuiltIns.ErrorShaderName, System.StringComparison.Ordinal)) return false;

            if (ShaderHelper.Facts.VanillaShaders.IsHarvested(sid) || ShaderHelper.Facts.ValheimPrefabShaders.IsProven(sid)) return false;

            // A target only excludes its own instance: a same-named shader with another instance
            // id still falls through to the structural check.
            if (ShaderHelper.Facts.Targets.TryGet(ShaderHelper.Facts.Names.Shader(name), out var t) && t.InstanceId == sid) return false;
            return ShaderHelper.Facts.ShaderStructure.IsPlaceholder(sh);
        }

        // the check's cost is part of its output
        internal string Summary(int scanned, double ms, int frames, bool queued)
        {
            return $"[Eval] catch-up check: {scanned} loaded material(s); {Count} unseen by the pass on a placeholder-shaped mod instance" +
                   (_examples.Count > 0 ? " (" + string.Join(" ", _examples) +
                    (Count > _examples.Count ? $" +{Count - _examples.Count} more" : "") + ")" : "")
                   + $"; {ms:F1} ms over {frames} frame(s); " +
                   (queued ? "one catch-up pass queued."
                           : (Count > 0
                              ? "no catch-up (a pass is already queued, or the world closed)."
                              : "no catch-up needed."));
        }
    }
}
