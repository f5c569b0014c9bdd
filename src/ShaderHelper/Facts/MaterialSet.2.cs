using System;
using System.Collections.Generic;
using UnityEngine;

namespace ShaderHelper.Facts
{
    /// <summary>
    /// A set of materials described by two standards at once: exact identity (instance id)
    /// and the base name (the name without Unity's instance suffixes). Identity alone misses
    /// every copy, so copy names are also matched by base name. Base-name compares are
    /// ordinal, never culture rules.
    /// </summary>
    internal sealed class MaterialSet
    {
        private readonly HashSet<int> _ids = new HashSet<int>();
        private readonly HashSet<string> _names = new HashSet<string>(StringComparer.Ordinal);

        /// <summary>
        /// These scratch lists are static and shared by every set, so AddFrom must not run on two
        /// threads or re-enter itself.
        /// </summary>
        private static readonly List<Renderer> _renderers = new List<Renderer>();
        private static readonly List<Material> _materials = new List<Material>();

        internal int Count { get { return _ids.Count; } }

        /// <summary>Record a materials tree; returns the count new to the set.</summary>
        internal int AddFrom(GameObject root, List<Material> seen = null)
        {
            if (root == null) return 0;
            int added = 0;
            _renderers.Clear();
            // Inactive children are included, so hidden parts of a prefab are still seeded.
            root.GetComponentsInChildren(true, _renderers);
            foreach (Renderer r in _renderers)
            {
                if (r == null) continue;
                _materials.Clear();
                r.GetSharedMaterials(_materials); // the .materials accessor instantiates copies
                foreach (Material m in _materials)
                {
                    if (m == null) continue;
                    if (_ids.Add(m.GetInstanceID())) added++;
                    // The base name is recorded for every material, copy or not, so a later copy
                    // of an original matches it.
                    _names.Add(Names.MaterialBase(m.name, out _));
                    // A material is added to seen even when it was already in the set, so the
                    // caller sees every material held.
                    seen?.Add(m);
                }
            }
            _renderers.Clear();
            _materials.Clear();
            return added;
        }

        /// <summary>Identity, else (copy names only) base-name containment.</summary>
        internal bool Contains(int id, string baseName, bool copy)
        {
            // Non-copy names match by id only, so two distinct originals that share a name are
            // never merged.
            return _ids.Contains(id) || (copy && _names.Contains(baseName));
        }

        internal void Clear()
        {
            _ids.Clear();
            _names.Clear();
        }
    }
}
