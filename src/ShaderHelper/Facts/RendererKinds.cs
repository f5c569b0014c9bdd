using System;
using System.Collections.Generic;
using UnityEngine;

namespace ShaderHelper.Facts
{
    // what renderer kinds a material has been seen on: a MeshRenderer or SkinnedMeshRenderer says the
    // shader draws meshes, a particle, trail or line renderer says it draws effects
    internal static class RendererKinds
    {
        /// <summary>
        /// kinds accumulate by bitwise OR, so a material seen on both a mesh and a particle
        /// renderer keeps both; cleared only by Begin
        /// </summary>
        private static readonly Dictionary<int, RendererKind> _byId = new Dictionary<int, RendererKind>();
        private static readonly List<Material> _buf = new List<Material>();
        private static readonly List<Renderer> _renderersBuf = new List<Renderer>();
        /// <summary>
        /// counts every non-null Record call, so the same renderer recorded twice counts twice
        /// </summary>
        private static int _renderers;

        // every renderer under a root, inactive ones included
        internal static void RecordUnder(GameObject root)
        {
            if (root == null) return;
            _renderersBuf.Clear();
            try
            {
                // The true argument includes inactive children; the buffer is reused and cleared
                // in finally so no references outlive the call.
                root.GetComponentsInChildren(true, _renderersBuf);
                // Record catches its own failures; this catch covers the child lookup
                foreach (var r in _renderersBuf) Record(r);
            }
            catch (Exception) { /* dump-only: the seed must never throw into the caller's read path */ }
            finally { _renderersBuf.Clear(); }
        }

        internal static void Begin() { _byId.Clear(); _renderers = 0; }

        internal static void Record(Renderer r)
        {
            try
            {
                if (r == null) return;
                RendererKind kind = KindOf(r);
                // counted before the materials are read, so a renderer whose materials cannot be
                // read still counts
                ++_renderers;
                _buf.Clear();
                r.GetSharedMaterials(_buf);
                foreach (var m in _buf)
                {
                    if (m == null) continue;
                    int id = m.GetInstanceID();
                    // a first sighting ORs onto the enum's zero value
                    _byId.TryGetValue(id, out RendererKind k);
                    _byId[id] = k | kind;
                }
            }
            catch (Exception) { /* dump-only: a renderer that will not tell its materials is not an error */ }
            finally { _buf.Clear(); }
        }

        // mesh renderers draw meshes; particle, trail and line renderers draw effects; anything else is Other
        private static RendererKind KindOf(Renderer r)
        {
            // SkinnedMeshRenderer does not derive from MeshRenderer, hence the two checks
            if (r is MeshRenderer || r is SkinnedMeshRenderer) return RendererKind.Mesh;
            if (r is ParticleSystemRenderer || r is TrailRenderer || r is LineRenderer) return RendererKind.Particle;
            return RendererKind.Other;
        }

        /// <summary>
        /// None for a material id never recorded since Begin
        /// </summary>
        internal static RendererKind Get(int id) => _byId.TryGetValue(id, out var k) ? k : RendererKind.None;

        internal static string Summary()
            => string.Format("renderers: {0} -> {1} material(s) classified", _renderers, _byId.Count);
    }
}
