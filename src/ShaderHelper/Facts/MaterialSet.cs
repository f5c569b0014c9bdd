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
    // instance-id membership plus suffix-stripped name membership, reusable by the equipment and piece facts.
    // AddFrom takes every renderer under the root, inactive ones included
    internal sealed class MaterialSet
    {
        private readonly HashSet<int> _ids = new HashSet<int>();
        private readonly HashSet<string> _names = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// the buffers are static and shared by every set, so AddFrom is not reentrant and assumes
        /// a single thread
        /// </summary>
        private static readonly List<Renderer> _renderers = new List<Renderer>();
        private static readonly List<Material> _materials = new List<Material>();

        internal int Count => _ids.Count;

        /// <summary>
        /// Returns how many instance ids were new. Names are added either way. seen receives every
        /// non-null slot, repeats included, so callers dedupe.
        /// </summary>
        internal int AddFrom(GameObject root, List<Material> seen = null)
        {
            if (root == null) return 0;
            int added = 0;
            _renderers.Clear();
            root.GetComponentsInChildren(true, _renderers);
            foreach (var r in _renderers)
            {
                if (r == null) continue;
                _materials.Clear();
                // the .materials accessor instantiates copies
                r.GetSharedMaterials(_materials);
                foreach (var m in _materials)
                {
                    if (m == null) continue;
                    if (_ids.Add(m.GetInstanceID())) ++added;
                    bool copy;
                    _names.Add(Names.MaterialBase(m.name, out copy));
                    seen?.Add(m);
                }
            }
            _renderers.Clear();
            _materials.Clear();
            return added;
        }

        // Non-copy names match by id only, so two distinct originals that share a name are
        // never merged.
        /// <summary>
        /// The name fallback applies only when the queried material is a copy. An original whose id
        /// is unknown never matches by name, even if a copy of it is held.
        /// </summary>
        internal bool Contains(int id, string baseName, bool copy) => _ids.Contains(id) || (copy && _names.Contains(baseName));

        internal void Clear()
        {
            _ids.Clear();
            _names.Clear();
        }

    }
}
