using System;
using System.Collections.Generic;
using UnityEngine;

namespace ShaderHelper.Facts
{
    // Loaded materials, keyed by exact name. A name seen with more than one material is ambiguous.
    internal static class ValheimMaterials
    {
        internal static int Count => _byName.Count;

        internal static void Begin()
        {
            _byName.Clear();
        }

        internal static void End() => _byName.Clear();

        internal static void Add(string baseName, Material m)
        {
            if (m == null || string.IsNullOrEmpty(baseName)) return;
            // A name seen once maps to its material; re-adding the same instance changes nothing.
            if (!_byName.TryGetValue(baseName, out var prev))
            {
                _byName[baseName] = m;
                return;
            }
            // A second, different material turns the name to null for good; a later Add cannot
            // revive it, because prev is null.
            if (prev != null && prev.GetInstanceID() != m.GetInstanceID())
                _byName[baseName] = null;
        }

        // The name's single material, or false. Ambiguous and never-observed names both return false.
        internal static bool TryGet(string baseName, out Material m)
        {
            m = null;
            return !string.IsNullOrEmpty(baseName)
                && _byName.TryGetValue(baseName, out m)
                && m != null
                && m.shader != null;
        }

        private static readonly Dictionary<string, Material> _byName =
            new Dictionary<string, Material>(StringComparer.Ordinal);
    }
}
