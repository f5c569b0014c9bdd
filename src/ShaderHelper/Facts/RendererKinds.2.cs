using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace ShaderHelper.Facts
{
    // What kinds of renderer draw a given material.
    [Flags]
    internal enum RendererKind
    {
        None = 0,
        Mesh = 1,       // MeshRenderer / SkinnedMeshRenderer
        Particle = 2,   // ParticleSystemRenderer / TrailRenderer / LineRenderer
        Other = 4,      // any other renderer
    }

    internal static class RendererKinds
    {
        /// <summary>
        /// Material instance id to the union of kinds of renderer seen drawing it this pass.
        /// </summary>
        private static readonly Dictionary<int, RendererKind> _byId = new Dictionary<int, RendererKind>();
        private static readonly List<Material> _buf = new List<Material>();
        private static readonly List<Renderer> _renderersBuf = new List<Renderer>();
        private static int _renderers;

        // Every Renderer in `root` and its children — active or not.
        internal static void RecordUnder(GameObject root)
        {
            if (root == null) return;
            _renderersBuf.Clear();
            try
            {
                // The true argument includes inactive children; the buffer is reused and cleared
                // in finally so no references outlive the call.
                root.GetComponentsInChildren(true, _renderersBuf);
                foreach (var r in _renderersBuf) Record(r);
            }
            catch (System.Exception) { }
            finally { _renderersBuf.Clear(); }
        }

        internal static void Begin()
        {
            _byId.Clear();
            _renderers = 0;
        }

        internal static void Record(Renderer r)
        {
            try
            {
                if (r == null) return;
                var kind = KindOf(r);
                // Counted before the material read, so a renderer whose materials throw is still
                // counted.
                _renderers++;

                _buf.Clear();
                r.GetSharedMaterials(_buf);
                foreach (var m in _buf)
                {
                    if (m == null) continue;
                    int id = m.GetInstanceID();
                    _byId.TryGetValue(id, out var have);
                    // OR keeps earlier kinds: a material on a mesh and then a particle renderer
                    // reads Mesh | Particle.
                    _byId[id] = have | kind;   // flags: the same material can draw both ways
                }
            }
            catch (System.Exception) { }
            finally { _buf.Clear(); }
        }

        internal static RendererKind Get(int id) => _byId.TryGetValue(id, out var k) ? k : RendererKind.None;

        private static RendererKind KindOf(Renderer r)
        {
            if (r is MeshRenderer || r is SkinnedMeshRenderer) return RendererKind.Mesh;
            if (r is ParticleSystemRenderer || r is TrailRenderer || r is LineRenderer) return RendererKind.Particle;
            return RendererKind.Other;
        }

        internal static string Summary() => $"renderers: {_renderers} -> {_byId.Count} material(s) classified";
    }
}
