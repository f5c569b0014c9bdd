using System;
using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine;

namespace ShaderHelper.Facts
{
    /// <summary>
    /// Proves which shader instance each vanilla shader name is bound to by walking Valheim's own
    /// prefabs: a material listed on a vanilla prefab row is accepted when its bound shader is the
    /// material's shipped shader, and the instance is recorded per distinct prefab root.
    /// </summary>
    internal static class ValheimPrefabShaders
    {
        /// <summary>
        /// Counters for the summary line; _faulted refuses every target for the rest of the pass
        /// once any walk throws.
        /// </summary>
        private static int _prefabs, _accepted;
        private static bool _faulted;
        private static long _ticks;                 // stopwatch ticks spent in prefab walks this pass

        /// <summary>Distinct prefab roots a sole instance needs before it proves a target; a name bound
        ///  to this many instances or more is refused.</summary>
        private const int MinRoots = 2;

        /// <summary>Resets the proof for a new pass.</summary>
        internal static void Begin()
        {
            // Every per-pass table is cleared together so proofs from an earlier pass never mix
            // with this one.
            _byName.Clear(); _ids.Clear(); _judged.Clear(); _valheimMaterialIds.Clear(); _offPairNames.Clear();
            _prefabs = _accepted = 0; _faulted = false; _ticks = 0;
            ValheimMaterials.Begin();
        }

        /// <summary>Walks one prefab's renderers when the prefab is a listed vanilla prefab.</summary>
        internal static void AddFrom(GameObject prefab)
        {
            // Timed from entry so early returns and faulted walks still count toward the pass
            // total.
            var watchTicks = Stopwatch.GetTimestamp();
            try
            {
                if (prefab == null || !VanillaPrefabs.TryGet(prefab.name, out var rows)) return;
                // _listed is shared scratch state read by Note, so it must hold only this prefab's
                // listed base names before renderers are walked.
                _listed.Clear();
                foreach (var row in rows)
                    foreach (var slot in row.Materials)
                        if (VanillaBaseline.IsVanillaMaterial(slot.Base))
                            _listed.Add(slot.Base);
                // A listed prefab with no vanilla material slots is neither counted nor walked.
                if (_listed.Count == 0) return;
                _prefabs++;
                var prefabName = prefab.name;
                _renderers.Clear();
                // Inactive children are included, so renderers on disabled parts still bind their
                // materials.
                prefab.GetComponentsInChildren(true, _renderers);
                foreach (var renderer in _renderers)
                    if (renderer != null)
                    {
                        _materials.Clear();
                        // Shared materials are read rather than materials, which would create
                        // per-renderer instances and change instance ids.
                        renderer.GetSharedMaterials(_materials);
                        foreach (var material in _materials) Note(material, prefabName);
                    }
            }
            catch (Exception e)
            {
                // A partial walk could leave an instance unseen; no target is proven this pass.
                _faulted = true;
                ShaderHelperPlugin.Log.LogDebug("[Targets] prefab proof skipped a prefab: " + e.GetType().Name + ": " + e.Message);
            }
            finally
            {
                _renderers.Clear(); _materials.Clear();
                // Added in finally so time spent in a faulted walk is still reported.
                _ticks += Stopwatch.GetTimestamp() - watchTicks;
            }
        }

        private static void Note(Material m, string root)
        {
            if (m == null) return;
            // Copies are skipped because a copy's shader may have been changed after
            // instantiation.
            var baseName = Names.MaterialBase(m.name, out var copy);
            if (copy || !_listed.Contains(baseName)) return;             // copies and names not listed on this prefab are skipped
            var mid = m.GetInstanceID();
            _valheimMaterialIds.Add(mid);
            // Judged once per material per pass; later prefabs reuse the first answer, so a
            // material is counted in _accepted only once.
            if (!_judged.TryGetValue(mid, out var target)) _judged[mid] = target = Judge(m, baseName);
            if (!target.HasValue)
            {
                // Unproven: record the base name when its bound shader is off the shipped pair.
                var bound = Names.Shader(m.shader != null ? m.shader.name : "");
                // For a plain pair, any bound shader other than the shipped one counts as
                // off-pair; for an ambiguous name, only a shader matching none of its shipped rows
                // does.
                if (VanillaBaseline.TryGetPair(baseName, out var shipped) ? !string.Equals(bound, shipped, StringComparison.OrdinalIgnoreCase)
                    : VanillaBaseline.IsAmbiguous(baseName) && !VanillaBaseline.TryGetRowsOn(baseName, bound, out _))
                    _offPairNames.Add(baseName);
                return;
            }
            var (shaderName, id) = target.Value;
            if (!_byName.TryGetValue(shaderName, out var ids))
                _byName[shaderName] = ids = new Dictionary<int, HashSet<string>>();
            if (!ids.TryGetValue(id, out var roots))
                ids[id] = roots = new HashSet<string>(StringComparer.Ordinal);
            // Roots are prefab names, so the same prefab walked twice adds no weight toward
            // MinRoots.
            roots.Add(root);
        }

        /// <summary>
        /// A material is accepted only when its bound shader IS the pair's shipped shader
        /// (or one of the shipped rows of an ambiguous name) and this plugin has not written it.
        /// An instance with no match stays out of both answers.
        /// </summary>
        private static (string, int)? Judge(Material m, string baseName)
        {
            var s = m.shader;
            var shaderName = s != null ? s.name : null;
            // A missing shader or Unity's error shader can never prove a target.
            if (string.IsNullOrEmpty(shaderName) || shaderName == UnityBuiltIns.ErrorShaderName) return null;
            var name = Names.Shader(shaderName);
            var shipped = VanillaBaseline.TryGetPair(baseName, out var pair)
                ? string.Equals(name, pair, StringComparison.OrdinalIgnoreCase)
                : VanillaBaseline.IsAmbiguous(baseName) && VanillaBaseline.TryGetRowsOn(baseName, name, out _);
            if (!shipped) return null;
            var instanceId = s.GetInstanceID();
            // A material this plugin wrote is refused, so the proof cannot rest on the plugin's
            // own changes.
            if (ShaderHelper.Apply.ShaderWriter.WasWritten(m.GetInstanceID())) return null;
            // The shader instance is recorded only after every check passes, keeping IsProven
            // limited to accepted bindings.
            _ids.Add(instanceId);
            _accepted++;
            ValheimMaterials.Add(baseName, m);
            return (name, instanceId);
        }

        /// <summary>True when a walk this pass accepted a material bound to this shader instance.</summary>
        internal static bool IsProven(int shaderId) => _ids.Contains(shaderId);

        /// <summary>True for a material seen on a vanilla prefab's listed slots this pass, or for a copy
        ///  whose base name was found off its shipped pair.</summary>
        internal static bool IsValheimMaterial(int materialId, string baseName, bool copy)
            => _valheimMaterialIds.Contains(materialId) || (copy && _offPairNames.Contains(baseName));

        /// <summary>
        /// True only when the name has exactly one instance, seen on at least MinRoots roots, and
        /// that instance is targetId.
        /// </summary>
        internal static bool ProvesTarget(string shaderName, int targetId) => TryGetSole(shaderName, out var id) && id == targetId;

        internal static bool TryGetSole(string shaderName, out int instanceId)
        {
            instanceId = 0;
            // A faulted pass, an unknown name, or a name bound to two or more instances never
            // answers.
            if (_faulted || string.IsNullOrEmpty(shaderName) || !_byName.TryGetValue(shaderName, out var ids) || ids.Count != 1) return false;
            foreach (var kv in ids)
            {
                // With one instance seen on fewer than MinRoots roots, for example one prefab, the
                // name stays unproven.
                if (kv.Value.Count < MinRoots) return false;
                instanceId = kv.Key;
            }
            return true;
        }

        internal static string Summary()
        {
            var hazards = new List<string>();
            // Lists the names refused for having several instances, as '#id x roots' entries such
            // as '#123x4/#456x1'.
            foreach (var kv in _byName)
                if (kv.Value.Count >= MinRoots)
                {
                    // Each instance with its count of distinct prefab roots.
                    var ids = new List<string>();
                    foreach (var on in kv.Value) ids.Add($"#{on.Key}x{on.Value.Count}");
                    hazards.Add($"'{kv.Key}' {string.Join("/", ids)}");
                }
            return $"prefab proof: {_prefabs} Valheim prefab(s) -> {_accepted} material(s) on {_byName.Count} shader name(s); " +
                   $"{hazards.Count} name(s) on {MinRoots}+ instances (refused)" + (_faulted ? "; a prefab walk FAULTED: no target proven this pass" : "") + "; " +
                   $"{ShaderHelper.Diagnostics.WorkMeter.Ms(_ticks):F1} ms" + (hazards.Count > 0 ? ": " + string.Join("; ", hazards) : "");
        }

        private static readonly List<Renderer> _renderers = new List<Renderer>();
        private static readonly List<Material> _materials = new List<Material>();
        private static readonly HashSet<string> _listed = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>shaderName -> bound instance id -> distinct prefab roots. Instances are kept SEPARATE,
        ///  so a name bound to two instances never answers as "sole".</summary>
        private static readonly Dictionary<string, Dictionary<int, HashSet<string>>> _byName
            = new Dictionary<string, Dictionary<int, HashSet<string>>>(StringComparer.OrdinalIgnoreCase);
        private static readonly HashSet<int> _ids = new HashSet<int>();
        /// <summary>mat instance id -> accepted (shaderName, shaderInstanceId), or null when rejected;
        ///  each material is judged once per pass.</summary>
        private static readonly Dictionary<int, (string, int)?> _judged = new Dictionary<int, (string, int)?>();
        /// <summary>Material instances found on a vanilla prefab's listed slots this pass.</summary>
        private static readonly HashSet<int> _valheimMaterialIds = new HashSet<int>();
        /// <summary>Base names found bound off their shipped pair this pass.</summary>
        private static readonly HashSet<string> _offPairNames = new HashSet<string>(StringComparer.Ordinal);
    }
}
