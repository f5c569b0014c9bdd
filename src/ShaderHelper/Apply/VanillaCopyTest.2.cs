using System;
using System.Collections.Generic;
using ShaderHelper.Facts;
using UnityEngine;

namespace ShaderHelper.Apply
{
    // For vanilla copies: compares the mod material's main texture, read
    // through the Valheim shader, with the Valheim material's own. The
    // answer is memoized per material for the pass. Read-only: the probe
    // copy is destroyed afterwards, nothing is written to either material.
    internal static class VanillaCopyTest
    {
        static readonly Dictionary<int, bool> _same = new Dictionary<int, bool>();

        static int _compared, _sameTexture, _differs, _modNone;

        internal static void BeginPass()
        {
            _same.Clear();
            _compared = _sameTexture = _differs = _modNone = 0;
        }

        internal static bool SameMainTexture(Material mod, int modId,
            Material valheim)
        {
            // The answer is cached per mod material id, including a false left by an exception.
            if (_same.TryGetValue(modId, out var same)) return same;
            same = false;
            Material probe = null;
            try
            {
                string slot = MainTextureSlot(valheim.shader);
                if (slot != null)
                {
                    // The probe is a copy, so the mod material keeps its own shader during the
                    // test.
                    probe = new Material(mod) { shader = valheim.shader };
                    same = Same(probe.GetTexture(slot), valheim.GetTexture(slot),
                        out bool modNone);
                    _compared++;
                    if (same) _sameTexture++;
                    else { _differs++; if (modNone) _modNone++; }
                }
            }
            catch (Exception e)
            {
                ShaderHelperPlugin.Log.LogDebug(
                    $"[Eval] vanilla copy test failed for '{mod.name}': " + e.GetType().Name);
            }
            finally
            {
                // Runs even when the comparison throws, so the probe never outlives the call.
                if (probe != null) UnityEngine.Object.Destroy(probe);
            }
            _same[modId] = same;
            return same;
        }

        // modNone: the mod has no texture in the slot while Valheim has one.
        static bool Same(Texture a, Texture b, out bool modNone)
        {
            modNone = a == null && b != null;
            // Two empty slots match; exactly one empty slot does not.
            if (a == null || b == null) return a == null && b == null;
            // Unnamed textures never match.
            if (string.IsNullOrEmpty(a.name) || string.IsNullOrEmpty(b.name))
                return false;
            // Names must match exactly once the prefix is stripped, and the sizes must be equal
            // too.
            return string.Equals(Plain(a.name), Plain(b.name),
                    StringComparison.Ordinal)
                && a.width == b.width && a.height == b.height;
        }
        /// <summary>
        /// The texture's own name with the JVLmock_ prefix stripped.
        /// </summary>
        static string Plain(string n)
            => n == null ? ""
                : n.StartsWith("JVLmock_", StringComparison.Ordinal)
                    ? n.Substring(8) : n;

        /// <summary>
        /// The first texture slot the target authors, preferring
        /// _MainTex.
        /// </summary>
        static string MainTextureSlot(Shader sh)
        {
            if (sh.FindPropertyIndex("_MainTex") >= 0) return "_MainTex";
            // Falls back to the first texture property in declaration order; null means the
            // comparison is skipped.
            for (int i = sh.GetPropertyCount(), p = 0; p < i; p++)
                if (sh.GetPropertyType(p)
                    == UnityEngine.Rendering.ShaderPropertyType.Texture)
                    return sh.GetPropertyName(p);
            return null;
        }

        internal static string Summary()
            => $"vanilla copy: {ValheimMaterials.Count} Valheim material name(s) "
               + $"proven by prefabs; main texture compared {_compared}: "
               + $"same {_sameTexture}, different {_differs} "
               + $"(mod none, Valheim set: {_modNone}).";
    }
}
