/*
 * Collects the materials held in fields of components on live cameras and logs them, without
 * changing anything. Walk clears the per-pass sets, visits every camera in Camera.allCameras,
 * reads each non-renderer component's Material and Material[] fields by reflection, and passes
 * each material to Note. Note records the material's instance id, and also records it as a blit
 * material when the component's type draws through OnRenderImage or holds a CommandBuffer field.
 * Contains and IsBlit answer from the sets filled by the most recent Walk, so before the first
 * Walk both return false. The per-type reflection caches are never cleared and so outlast every
 * pass.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Logging;
using UnityEngine;
using UnityEngine.Rendering;

namespace ShaderHelper.Facts
{
    /// <summary>
    /// The materials code has put where the material capture never reaches: a component on a
    /// live Camera, whichever field holds the material. Nothing here changes anything. Every
    /// field coming back null or failing to read is the ordinary case, not a reason to stop the
    /// pass: the whole walk is best-effort and the eval goes on without it.
    /// </summary>
    internal static class CameraMaterials
    {
        /// <summary>
        /// Caps the detail lines logged per Walk. Materials past the cap still enter _ids, so with
        /// 30 distinct materials 24 are listed and the summary reports 6 not listed.
        /// </summary>
        private const int LineCap = 24;

        /// <summary>
        /// Keyed by the component's runtime type. A type without material fields caches an empty
        /// array, so ReadComponent returns at once for it on later passes.
        /// </summary>
        private static readonly Dictionary<Type, FieldInfo[]> _fieldsByType
            = new Dictionary<Type, FieldInfo[]>();

        private static readonly Dictionary<Type, bool> _blitsByType = new Dictionary<Type, bool>();
        private static readonly HashSet<int> _ids     = new HashSet<int>();
        private static readonly HashSet<int> _blitIds = new HashSet<int>();
        /// <summary>
        /// Reused buffer for GetComponents. The finally in Walk empties it after each camera so no
        /// component carries over to the next one.
        /// </summary>
        private static readonly List<Component> _comps = new List<Component>();

        /// <summary>
        /// Reset at the start of each Walk. _errorShader counts sightings rather than distinct
        /// materials, because Note returns before the id is added to _ids.
        /// </summary>
        private static int _cameras, _components, _lines, _errorShader;

        internal static bool Contains(int materialId) { return _ids.Contains(materialId); }
        internal static bool IsBlit(int materialId)   { return _blitIds.Contains(materialId); }

        internal static void Walk()
        {
            _ids.Clear();
            _blitIds.Clear();
            _cameras = _components = _lines = _errorShader = 0;
            try
            {
                // There are three catch levels. A failing component skips only that component, a
                // failing camera skips the rest of that camera, and the outer catch ends the pass
                // without logging the summary line.
                foreach (Camera cam in Camera.allCameras)
                {
                    if (cam == null) continue;
                    _cameras++;
                    try
                    {
                        string camName = cam.name;
                        cam.GetComponents(_comps);
                        foreach (Component c in _comps)
                        {
                            if (c == null || c is Renderer) continue; // renderers are walked as renderers
                            _components++;
                            try { ReadComponent(camName, c); }
                            catch (Exception e) { ShaderHelperPlugin.Log.LogDebug(
                                "[Eval] camera walk skipped one component: " + e.GetType().Name); }
                        }
                    }
                    catch (Exception e) { ShaderHelperPlugin.Log.LogDebug(
                        "[Eval] camera walk skipped one camera: " + e.GetType().Name); }
                    finally { _comps.Clear(); }
                }
                // The not-listed figure is distinct materials minus detail lines. Materials on the
                // error shader never reach _ids, so they are reported on their own.
                ShaderHelperPlugin.Log.LogInfo(
                    $"[Eval] camera-held: {_cameras} camera(s), {_components} component(s), {_ids.Count} material(s) "
                    + $"({System.Math.Max(0, _ids.Count - _lines)} not listed, {_errorShader} on the error shader skipped). {PassThroughLine()}");
            }
            catch (Exception e)
            {
                ShaderHelperPlugin.Log.LogWarning(
                    "[Eval] camera walk FAILED (" + e.GetType().Name + "); no camera-held facts this pass.");
            }
        }

        private static void ReadComponent(string camName, Component c)
        {
            FieldInfo[] fields = FieldsOf(c.GetType());
            if (fields.Length == 0) return; // read once per component type and cached
            // A component that is not a Behaviour has no enabled flag and counts as enabled. Its
            // materials are recorded either way; the flag is only logged.
            bool enabled = !(c is Behaviour b) || b.enabled;
            foreach (FieldInfo f in fields)
            {
                object v;
                // A field that throws on read is skipped alone; the remaining fields are still
                // read.
                try { v = f.GetValue(c); }
                catch (Exception) { continue; }
                // Each array element is noted under an indexed field name such as 'mats[2]'. Null
                // elements are dropped in Note.
                if (v is Material m) Note(camName, c, enabled, f.Name, m);
                else if (v is Material[] arr)
                    for (int i = 0; i < arr.Length; i++)
                        Note(camName, c, enabled, f.Name + "[" + i + "]", arr[i]);
            }
        }

        private static void Note(string camName, Component c, bool enabled, string field, Material m)
        {
            if (m == null) return;
            Shader s = m.shader;
            string shaderName = s != null ? s.name : null;
            if (string.Equals(shaderName, UnityBuiltIns.ErrorShaderName, StringComparison.Ordinal))
            {
                _errorShader++;
                return;
            }
            // The blit id is added before the duplicate check. A material held by both a plain
            // component and a blitting one is therefore marked as blit whichever is seen first.
            bool blits = Blits(c.GetType());
            if (blits) _blitIds.Add(m.GetInstanceID());
            if (!_ids.Add(m.GetInstanceID())) return; // a material listed once, though held in several fields
            // Past the cap the material stays counted in _ids but gets no detail line.
            if (_lines >= LineCap) return;
            _lines++;
            string baseName = Names.MaterialBase(m.name ?? "", out _);
            string shaderBase = Names.Shader(shaderName ?? "");
            // Without a shader the id is 0 and instanceKnown is false, so neither lookup runs on a
            // missing shader.
            int sid = s != null ? s.GetInstanceID() : 0;
            bool instanceKnown = s != null
                && (VanillaShaders.IsHarvested(sid) || ValheimPrefabShaders.IsProven(sid));
            ShaderHelperPlugin.Log.LogInfo(
                $"[Eval]   camera-held: camera='{camName}' component='{c.GetType().Name}' enabled={enabled} blits={YesNo(blits)} field='{field}' "
                + $"mat='{m.name}'#{m.GetInstanceID()} kind={RendererKinds.Get(m.GetInstanceID())} shader='{shaderName}'#{sid} "
                + "placeholder=" + YesNo(ShaderStructure.IsPlaceholder(s))
                + " cacheMaterial=" + YesNo(VanillaBaseline.IsVanillaMaterial(baseName))
                + " shippedShader=" + YesNo(VanillaBaseline.ShaderNames.Contains(shaderBase)
                    || VanillaBaseline.ShippedShaderNames.Contains(shaderBase))
                + " " + $"builtin={YesNo(UnityBuiltIns.ShaderNames.Contains(shaderBase))} "
                + $"valheimInstance={YesNo(instanceKnown)} queue={m.renderQueue}");
        }

        /// <summary>
        /// Turns a throwing Shader.Find or a null result into text, so the summary line in Walk is
        /// still written.
        /// </summary>
        private static string PassThroughLine()
        {
            Shader bc;
            try { bc = Shader.Find(UnityBuiltIns.PassThroughShaderName); }
            catch (Exception e) { return "pass-through 'Hidden/BlitCopy': Find threw " + e.GetType().Name; }
            if (bc == null) return "pass-through 'Hidden/BlitCopy': NOT found";
            ShaderShape sh = ShaderStructure.Read(bc);
            return $"pass-through '{UnityBuiltIns.PassThroughShaderName}': found #{bc.GetInstanceID()} {sh} readable={YesNo(ShaderStructure.IsReadable(sh))} "
                + "placeholder=" + YesNo(ShaderStructure.IsPlaceholder(bc))
                + " placeholderKnown=" + YesNo(ShaderStructure.PlaceholderKnown);
        }

        private static FieldInfo[] FieldsOf(Type type)
        {
            // Each type is read at most once per process, even across passes.
            if (_fieldsByType.TryGetValue(type, out FieldInfo[] hit)) return hit;
            var found = new List<FieldInfo>();
            try
            {
                // up the chain, but not into MonoBehaviour (Unity's bookkeeping) or the
                // engine base classes
                for (Type t = type; t != null && t != typeof(MonoBehaviour)
                     && t != typeof(Behaviour) && t != typeof(Component); t = t.BaseType)
                {
                    // DeclaredOnly is applied at each level of the chain. Without it, private
                    // fields of base classes would not be returned, and it keeps each level's
                    // fields from being read more than once. Only fields typed exactly Material or
                    // Material[] match.
                    foreach (FieldInfo f in t.GetFields(BindingFlags.Public | BindingFlags.NonPublic
                        | BindingFlags.Instance | BindingFlags.DeclaredOnly))
                    {
                        try
                        {
                            if (f.FieldType == typeof(Material) || f.FieldType == typeof(Material[]))
                                found.Add(f);
                        }
                        catch (Exception) { }
                    }
                }
            }
            catch (Exception) { found.Clear(); }
            // After a failure the empty result is still cached, so that type is not retried.
            FieldInfo[] arr = found.ToArray();
            _fieldsByType[type] = arr;
            return arr;
        }

        // A component type that draws through OnRenderImage or holds a command buffer.
        private static bool Blits(Type type)
        {
            if (_blitsByType.TryGetValue(type, out bool hit)) return hit;
            bool blits = false;
            try
            {
                // The loop stops at the first hit. OnRenderImage is matched by name alone, with
                // any signature. Then every CommandBuffer field of that level is checked, and the
                // same engine base classes are left out as in FieldsOf.
                for (Type t = type; !blits && t != null && t != typeof(MonoBehaviour)
                     && t != typeof(Behaviour) && t != typeof(Component); t = t.BaseType)
                {
                    foreach (MethodInfo m in t.GetMethods(BindingFlags.Public | BindingFlags.NonPublic
                        | BindingFlags.Instance | BindingFlags.DeclaredOnly))
                        if (m.Name == "OnRenderImage") { blits = true; break; }
                    if (blits) break;
                    foreach (FieldInfo f in t.GetFields(BindingFlags.Public | BindingFlags.NonPublic
                        | BindingFlags.Instance | BindingFlags.DeclaredOnly))
                    {
                        try { if (f.FieldType == typeof(CommandBuffer)) { blits = true; break; } }
                        catch (Exception) { }
                    }
                }
            }
            catch (Exception) { blits = false; }
            // A reflection failure caches false for the type.
            _blitsByType[type] = blits;
            return blits;
        }

        private static string YesNo(bool b) { return b ? "yes" : "no"; }
    }
}
