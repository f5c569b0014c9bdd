using System;
using UnityEngine;

namespace ShaderHelper.Facts
{
    /// <summary>
    /// Which shader serves a placeholder material's pass-through role: what the placeholder
    /// stands in for when untouched. Resolved through ShaderStructure: the engine's
    /// pass-through shader is adopted only when its structure is readable and differs from the
    /// placeholder's; otherwise no pass-through target is reported at all.
    /// </summary>
    internal static class PassThroughTarget
    {
        private static Target _target;
        private static int _loaded;

        /// <summary>The resolved target, if one is named and resolvable.</summary>
        internal static bool TryGet(out Target target)
        {
            target = _target;
            // A default Target has a null Shader, so that value alone means no target.
            return _target.Shader != null;
        }

        /// <summary>Drop any held engine target.</summary>
        internal static void Clear()
        {
            _target = default(Target);
        }

        /// <summary>Picks the target if one is named and resolvable.</summary>
        internal static void Resolve(int loaded)
        {
            // The target is cleared first, so every early return below leaves no target and not a
            // stale one.
            _target = default(Target);
            _loaded = loaded;
            Shader bc;
            try { bc = Shader.Find("Hidden/BlitCopy"); }
            catch (Exception) { bc = null; }
            // Without a known placeholder structure, there is nothing to tell the pass-through
            // shader apart from it, so nothing is adopted.
            if (bc == null || !ShaderStructure.PlaceholderKnown) return;
            ShaderShape sh = ShaderStructure.Read(bc);
            // A shader that matches the placeholder's structure would only be the placeholder
            // itself, so it is not adopted.
            if (!ShaderStructure.IsReadable(sh) || ShaderStructure.Equal(sh, ShaderStructure.Placeholder))
                return; // name claim does not hold; nothing to inform
            _target = new Target(bc, bc.GetInstanceID(), TargetTier.Engine, 1);
        }

        internal static string Summary() => "passThrough="
            + (_target.Shader != null ? "#" + _target.InstanceId : "none") + " (loaded x" + _loaded + ")";
    }
}
