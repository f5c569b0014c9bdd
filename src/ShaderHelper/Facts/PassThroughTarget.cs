using System;
using UnityEngine;

namespace ShaderHelper.Facts
{
    // the engine's Hidden/BlitCopy as a pass-through target, taken only when the placeholder shape is known
    // and the found shader reads as something other than the placeholder
    internal static class PassThroughTarget
    {
        private static Target _target;
        private static int _loaded;

        /// <summary>
        /// true only after Resolve accepted a shader this pass
        /// </summary>
        internal static bool TryGet(out Target target) { target = _target; return _target.Shader != null; }

        internal static void Clear() { _target = default; }

        /// <summary>
        /// the load count is kept for the summary even when no target is taken
        /// </summary>
        internal static void Resolve(int loaded)
        {
            // recomputed on every call, so a previous world's target is never carried forward
            _target = default; _loaded = loaded;
            Shader found;
            try { found = Shader.Find(UnityBuiltIns.PassThroughShaderName); }
            catch (Exception) { return; }
            // with no known placeholder shape, a real BlitCopy cannot be told from the
            // placeholder, so no target is taken
            if (found == null || !ShaderStructure.PlaceholderKnown) return;
            var shape = ShaderStructure.Read(found);
            // A shader that matches the placeholder's structure would only be the placeholder
            // itself, so it is not adopted.
            if (!ShaderStructure.IsReadable(shape) || ShaderStructure.Equal(shape, ShaderStructure.Placeholder)) return;
            _target = new Target(found, found.GetInstanceID(), TargetTier.Engine, 1);
        }

        internal static string Summary() => string.Format("passThrough={0} (loaded x{1})", _target.Shader != null ? "#" + _target.InstanceId : "none", _loaded);
    }
}
