using System.Collections.Generic;
using ShaderHelper.Facts;
using UnityEngine;

namespace ShaderHelper.Apply
{
    /// <summary>
    /// Applies the shipped state of a material's rows: its keywords, the
    /// blend floats the target knows, and its render queue. Every row
    /// must agree on all three before anything is applied.
    /// </summary>
    internal static class ShippedState
    {
        internal static void Apply(Material m, string baseName, Shader target)
        {
            if (!VanillaBaseline.TryGetRows(baseName, out var rows)
                || rows.Count == 0) return;
            // The first row is the reference; any row that differs in queue, keywords or blend
            // stops the whole apply.
            var first = rows[0];
            foreach (var r in rows)
            {
                if (r.Queue != first.Queue
                    || string.Join(" ", r.Keywords)
                        != string.Join(" ", first.Keywords)
                    || !SameBlend(r.Blend, first.Blend))
                    return;
            }
            // Keywords are only enabled; keywords already on the material stay as they were.
            foreach (var k in first.Keywords) m.EnableKeyword(k);
            foreach (var kv in first.Blend)
                if (target.FindPropertyIndex(kv.Key) >= 0)
                    m.SetFloat(kv.Key, kv.Value);
            m.renderQueue = first.Queue;
        }

        static bool SameBlend(Dictionary<string, float> a,
            Dictionary<string, float> b)
        {
            // Equal counts plus every key of a found in b with an equal value make the two maps
            // equal.
            if (a.Count != b.Count) return false;
            foreach (var kv in a)
                if (!b.TryGetValue(kv.Key, out var v) || v != kv.Value)
                    return false;
            return true;
        }
    }
}
