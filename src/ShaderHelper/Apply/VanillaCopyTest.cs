using System;
using System.Collections.Generic;
using ShaderHelper.Facts;
using UnityEngine;
using UnityEngine.Rendering;

namespace ShaderHelper.Apply
{
    /// <summary>
    /// Diagnostic comparison of a mod material's main texture against the Valheim prefab
    /// material it matches. Nothing is written.
    /// </summary>
    internal static class VanillaCopyTest
    {
        /// <summary>
        /// Results are cached per mod material id for one pass, including the false left by a
        /// failed comparison.
        /// </summary>
        static readonly Dictionary<int, bool> _same = new Dictionary<int, bool>();
        static int _compared, _sameTexture, _differs, _modNone;

        internal static void BeginPass()
        {
            _same.Clear();
            _modNone = _differs = _sameTexture = _compared = 0;
        }

        /// <summary>True when the mod material's main texture, read through a temporary copy
        /// on the Valheim material's shader, equals the Valheim material's. Memoized per pass.</summary>
        internal static bool SameMainTexture(Material mod, int modId, Material valheim)
        {
            if (_same.TryGetValue(modId, out bool same))
            {
                return same;
            }
            bool sameTexture = false;
            Material copy = null;
            try
            {
                string slot = MainTextureSlot(valheim.shader);
                if (slot != null)
                {
                    // The comparison reads from a temporary copy, so the mod material is never
                    // changed. Using the Valheim shader lets both textures be read from the same
                    // slot.
                    copy = new Material(mod) { shader = valheim.shader };
                    var modTex = copy.GetTexture(slot);
                    var valTex = valheim.GetTexture(slot);
                    sameTexture = Same(modTex, valTex, out bool modNone);
                    // Counted only when the shader has a texture slot. With no slot the result is
                    // false and goes into no counter.
                    _compared++;
                    if (sameTexture)
                    {
                        _sameTexture++;
                    }
                    else
                    {
                        _differs++;
                        if (modNone)
                        {
                            _modNone++;   // mod has no texture, Valheim has one
                        }
                    }
                }
            }
            catch (Exception e)
            {
                ShaderHelperPlugin.Log.LogDebug(
                    $"[Eval] vanilla copy test failed for '{mod.name}': {e.GetType().Name}");
            }
            finally
            {
                if (copy != null)
                {
                    // Destroy is deferred by Unity, and the finally block destroys the copy even
                    // when the read throws.
                    UnityEngine.Object.Destroy(copy);
                }
            }
            // A failed comparison is cached as false as well.
            _same[modId] = sameTexture;
            return sameTexture;
        }

        static bool Same(Texture a, Texture b, out bool modNone)
        {
            // modNone is set only when the mod has no texture and Valheim has one.
            modNone = a == null && b != null;
            if (a == null || b == null)
            {
                // Two missing textures count as the same. One missing texture counts as different.
                return a == null && b == null;
            }
            // Empty names never match; otherwise names must match once the mock prefix is
            // removed, and so must the sizes.
            if (string.IsNullOrEmpty(a.name) || string.IsNullOrEmpty(b.name))
            {
                return false;
            }
            string an = Plain(a.name), bn = Plain(b.name);
            return string.Equals(an, bn, System.StringComparison.Ordinal)
                && a.width == b.width && a.height == b.height;
        }

        static string Plain(string n)
        {
            // The prefix is removed before comparing, so "JVLmock_abc" and "abc" compare equal. A
            // null name becomes "".
            return n != null && n.StartsWith(Names.JotunnMockPrefix, StringComparison.Ordinal)
                ? n.Substring(Names.JotunnMockPrefix.Length) : (n ?? "");
        }

        /// <summary>The destination shader's main-map property, or null when it has none.</summary>
        static string MainTextureSlot(Shader s)
        {
            // _MainTex is preferred. Otherwise the first texture property in declaration order is
            // used.
            if (s.FindPropertyIndex("_MainTex") >= 0)
            {
                return "_MainTex";
            }
            int n = s.GetPropertyCount();
            for (int i = 0; i < n; i++)
            {
                if (s.GetPropertyType(i) == ShaderPropertyType.Texture)
                {
                    return s.GetPropertyName(i);
                }
            }
            return null;
        }

        internal static string Summary()
        {
            return $"vanilla copy: {ValheimMaterials.Count} Valheim material name(s) proven by prefabs; "
                + $"main texture compared {_compared}: same {_sameTexture}, different {_differs} "
                + $"(mod none, Valheim set: {_modNone}).";
        }
    }
}
