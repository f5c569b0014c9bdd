using System.Collections.Generic;
using ShaderHelper.Facts;
using UnityEngine;
using UnityEngine.Rendering;

namespace ShaderHelper.Apply
{
    /// <summary>
    /// The shipped render state for a pair-rebound material: when all shipped rows for the
    /// material agree on queue, keywords and blend values, those are applied (blend values
    /// only where the target declares the property); when any row differs, nothing is set.
    /// </summary>
    internal static class ShippedState
    {
        internal static void Apply(Material m, string baseName, Shader target)
        {
            // If there are no rows, or the row list is empty, the material is left as the swap
            // left it.
            if (!VanillaBaseline.TryGetRows(baseName, out var rows) || rows.Count == 0)
            {
                return;
            }
            ShippedRow first = rows[0];
            foreach (ShippedRow r in rows)
            {
                // Keywords are compared as a space-joined string, so the same keywords in a
                // different order count as disagreement.
                if (r.Queue != first.Queue
                    || string.Join(" ", r.Keywords) != string.Join(" ", first.Keywords)
                    || !SameBlend(r.Blend, first.Blend))
                {
                    return;
                }
            }
            // Shipped keywords are only enabled. Keywords already on the material are not
            // disabled.
            foreach (string k in first.Keywords)
            {
                m.EnableKeyword(k);
            }
            foreach (KeyValuePair<string, float> kv in first.Blend)
            {
                // A blend value is written only where the target declares the property.
                if (target.FindPropertyIndex(kv.Key) >= 0)
                {
                    m.SetFloat(kv.Key, kv.Value);
                }
            }
            // The queue is set last, overriding whatever queue the swap produced.
            m.renderQueue = first.Queue;
        }

        private static bool SameBlend(Dictionary<string, float> a, Dictionary<string, float> b)
        {
            if (a.Count != b.Count)
            {
                return false;
            }
            foreach (KeyValuePair<string, float> kv in a)
            {
                if (!b.TryGetValue(kv.Key, out float v) || v != kv.Value)
                {
                    return false;
                }
            }
            return true;
        }
    }
}
