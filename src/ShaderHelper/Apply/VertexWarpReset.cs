using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using UnityEngine;
using ShaderHelper.Facts;

namespace ShaderHelper.Apply
{
    /// <summary>
    /// Vertex-warp reset on cross-name writes: a warp property the target declares but the
    /// bound shader lacked is set to the target's default after the swap, when the material's
    /// value differs from it. Custom/Creature and Custom/Piece bound shaders are left alone.
    /// </summary>
    internal static class VertexWarpReset
    {
        /// <summary>
        /// Bit i of the mask stands for _props[i]. Read and Apply depend on this order, so the
        /// order must not change.
        /// </summary>
        static readonly string[] _props = { "_RippleDistance", "_ValueNoiseVertex" };
        static readonly Dictionary<string, int> _counts =
            new Dictionary<string, int>(StringComparer.Ordinal);
        static int _failed;

        internal static void BeginPass()
        {
            _counts.Clear();
            _failed = 0;
        }

        /// <summary>Pre-write mask: bit i = _props[i] is declared by the target and missing on
        /// the bound shader. Zero for Custom/Creature and Custom/Piece bound shaders.</summary>
        internal static int Read(Shader bound, Shader target)
        {
            int mask = 0;
            try
            {
                // A bound shader with no properties cannot show which properties it lacks, so
                // nothing is reset.
                if (bound == null || target == null || bound.GetPropertyCount() == 0)
                {
                    return 0;
                }
                string shaderName = Names.Shader(bound.name);
                if (SameName(shaderName, "Custom/Creature") || SameName(shaderName, "Custom/Piece"))
                {
                    return 0;
                }
                for (int i = 0; i < _props.Length; i++)
                {
                    if (target.FindPropertyIndex(_props[i]) >= 0
                        && bound.FindPropertyIndex(_props[i]) < 0)
                    {
                        // For example, if the target declares both properties and the bound shader
                        // has neither, the mask is 3.
                        mask |= 1 << i;
                    }
                }
            }
            catch (Exception)
            {
                // A failure is counted and yields mask 0, so the write goes ahead with no warp
                // reset.
                _failed++;
                return 0;
            }
            return mask;
        }

        /// <summary>Sets each masked property to the target's default where the material's
        /// value differs, and returns the change notes.</summary>
        internal static string Apply(Material m, Shader target, int mask)
        {
            if (mask == 0)
            {
                return "";
            }
            StringBuilder extra = new StringBuilder();
            for (int i = 0; i < _props.Length; i++)
            {
                if ((mask & (1 << i)) == 0)
                {
                    continue;
                }
                try
                {
                    int pi = target.FindPropertyIndex(_props[i]);
                    // The index is looked up again because the default value is read by index.
                    if (pi < 0)
                    {
                        continue;
                    }
                    float def = target.GetPropertyDefaultFloatValue(pi);
                    float before = m.GetFloat(_props[i]);
                    // Exact float comparison. A value already at the default is neither written
                    // nor counted.
                    if (before == def)
                    {
                        continue;
                    }
                    m.SetFloat(_props[i], def);
                    _counts.TryGetValue(_props[i], out var n);
                    _counts[_props[i]] = n + 1;
                    // Invariant culture keeps the notes stable across locales, for example ";
                    // _RippleDistance 0.5->0".
                    extra.Append("; " + _props[i] + " " + before.ToString("0.###", CultureInfo.InvariantCulture)
                        + "->" + def.ToString("0.###", CultureInfo.InvariantCulture));
                }
                catch (Exception)
                {
                    _failed++;
                }
            }
            return extra.ToString();
        }

        internal static string Summary()
        {
            StringBuilder sb = new StringBuilder("[Apply] vertex warp reset on cross-name writes: ");
            sb.Append(_counts.Count == 0
                ? "none"
                : string.Join("; ", _counts.OrderBy(kv => kv.Key, StringComparer.Ordinal)
                    .Select(kv => $"{kv.Key} x{kv.Value}")));
            return sb.Append($"; failed={_failed}").ToString();
        }

        private static bool SameName(string a, string b)
        {
            return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }
    }
}
