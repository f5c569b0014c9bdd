using System.Linq;
using UnityEngine;
using ShaderHelperForMac.Replacement;

namespace ShaderHelperForMac.Shaders
{
    /// <summary>
    /// Material and shader classification predicates.
    /// </summary>
    internal static class MaterialClassifier
    {
        /// <summary>
        /// Exact, case-sensitive names. Surface2 is checked, not "Particles/Standard Surface".
        /// </summary>
        internal static bool IsParticleCapableShaderName(string name) =>
            name == "Particles/Standard Unlit"
            || name == "Legacy Shaders/Particles/Alpha Blended"
            || name == "Particles/Standard Surface2";

        internal static bool NeedsReplacement(Shader shader)
        {
            // Check order matters: the mock exclusion beats every force rule, and the force rules
            // beat isSupported, canonical ids and the safe-prefix gate.
            string name = shader.name;
            // JVLmock_* shaders are mock proxies and are never replaced.
            if (IsJVLMockShader(name)) return false;

            // Force-fallback check is authoritative — applies regardless of shader.isSupported.
            if (Plugin.RepairInternalErrorShader && name.StartsWith("Hidden/InternalErrorShader", System.StringComparison.OrdinalIgnoreCase)) return true;
            // TextMeshPro (Surface) shader class always routes through replacement.
            if (name.StartsWith("TextMeshPro/", System.StringComparison.OrdinalIgnoreCase)
                && name.EndsWith(" (Surface)", System.StringComparison.OrdinalIgnoreCase)) return true;
            if (Plugin.IsForceFallback(name)) return true;
            if (Plugin.IsForceTransparent(name)) return true;

            // A swappable name ignores the three keep-gates below, so a supported Standard or
            // Particles/ shader is still replaced.
            bool swappable = IsAggressivelySwappable(name);
            if (shader.isSupported && !swappable) return false;
            if (Plugin.CanonicalShaderIds.Contains(shader.GetInstanceID()) && !swappable) return false;
            // Safe-prefix gate for unloaded shaders.
            if (ShaderScanner.IsLikelySafeShader(name) && !swappable) return false;
            return true;
        }

        internal static bool IsErrorPink(Material mat)
        {
            // Requires a _Color property, then checks for the magenta error colour.
            if (!mat.HasProperty("_Color")) return false;
            Color c = mat.color;
            // Thresholds only: for example (1, 0, 1) and (0.95, 0.05, 0.75) both count as magenta.
            return c.r > 0.9f && c.g < 0.1f && c.b > 0.7f;
        }

        internal static bool IsMagenta(Color c)
        {
            return c.r > 0.9f && c.g < 0.1f && c.b > 0.7f;
        }

        internal static string ExtractMatSuffix(string name)
        {
            int last = name.LastIndexOf('_');
            // No underscore, or one at the end, gives null. For example "Rock_mossy" gives "mossy"
            // and "Rock_" gives null.
            if (last < 0 || last == name.Length - 1) return null;
            return name.Substring(last + 1);
        }

        internal static bool IsHdrEmission(Material mat)
        {
            if (!mat.HasProperty("_EmissionColor")) return false;
            Color c = mat.GetColor("_EmissionColor");
            // Only values above 1 on a channel count; exactly (1, 1, 1) is not HDR.
            return c.r > 1f || c.g > 1f || c.b > 1f;
        }

        // Emissive-intent override — does this material want to emit light?
        // Triggers: a non-null emission-map slot with a real texture, OR the
        // _EMISSION keyword enabled with a non-zero _EmissionColor, OR HDR
        // emission color (>1 on any channel).
        internal static bool HasEmissiveIntent(Material mat)
        {
            if (mat == null) return false;
            string emissionMapSlot = MaterialBridge.FirstProperty(mat, "_EmissionMap", "_EmissiveMap");
            if (emissionMapSlot != null && mat.GetTexture(emissionMapSlot) != null) return true;
            if (mat.IsKeywordEnabled("_EMISSION") && mat.HasProperty("_EmissionColor"))
            {
                Color em = mat.GetColor("_EmissionColor");
                // The threshold ignores near-black emission, so a colour with a maximum of 0.01 or
                // less does not count.
                if (em.maxColorComponent > 0.01f) return true;
            }
            if (IsHdrEmission(mat)) return true;
            return false;
        }

        internal static Shader GetEmissiveFallbackShader()
        {
            // The cache is only filled on success; a failed lookup is retried on every call.
            if (_emissiveFallbackShader != null) return _emissiveFallbackShader;
            // Custom/Piece is the emissive shader.
            _emissiveFallbackShader = Plugin.FindShaderByNameInternal("Custom/Piece");
            return _emissiveFallbackShader;
        }
        private static Shader _emissiveFallbackShader;

        internal static bool IsParticleLike(Material mat)
        {
            // The shader name is read only after the colour tests. A null shader causes an error
            // here, because mat.shader.name is read without a check.
            if (IsErrorPink(mat)) return true;
            if (IsHdrEmission(mat)) return true;
            string s = mat.shader.name;
            foreach (string keyword in _particleLikeShaderKeywords)
                if (s.IndexOf(keyword, System.StringComparison.OrdinalIgnoreCase) >= 0) return true;
            return false;
        }

        // Shader-name pass for code paths that don't have a Material in hand.
        private static readonly string[] _particleLikeShaderKeywords =
            { "Particle", "Glow", "Trail", "Distort", "ForceField", "Flame", "Smoke", "Fog", "Flare" };

        internal static bool IsParticleLikeShaderName(string shaderName)
        {
            foreach (string keyword in _particleLikeShaderKeywords)
                if (shaderName.IndexOf(keyword, System.StringComparison.OrdinalIgnoreCase) >= 0) return true;
            return false;
        }

        /// <summary>
        /// Error pink counts even when the shader itself would be kept.
        /// </summary>
        internal static bool NeedsReplacement(Material mat) =>
            NeedsReplacement(mat.shader) || IsErrorPink(mat);

        // Valheim's own shaders and mock proxies are never aggressively swapped.
        internal static bool IsAggressivelySwappable(string shaderName)
        {
            // Case-insensitive set lookup. Game shaders win over the Standard, Particles/ and
            // Legacy prefixes.
            if (Plugin.ValheimShaderNameSet.Contains(shaderName)) return false;
            if (IsJVLMockShader(shaderName)) return false;
            return shaderName.StartsWith("Standard", System.StringComparison.OrdinalIgnoreCase)
                || shaderName.StartsWith("Particles/", System.StringComparison.OrdinalIgnoreCase)
                || shaderName.StartsWith("Legacy Shaders/", System.StringComparison.OrdinalIgnoreCase);
        }

        internal static bool IsJVLMockShader(string shaderName) =>
            shaderName.StartsWith("JVLmock_", System.StringComparison.OrdinalIgnoreCase);
    }
}
