/*
 * Maps a material to one of three shader actions (Original, Transparent or Fallback) by walking an
 * ordered list of rules held in the plugin's configured name sets. Resolve checks the
 * material-level rules first. These are force rules, the canonical-shader check, exact names, name
 * suffixes and the pink-color guard. When none of them matches, it hands the shader name to
 * ResolveByShaderName, which applies the shader-name and owning-DLL rules. The first matching rule
 * returns at once, and only that rule writes a step into the optional ResolveTrace. The two prefix
 * helpers are shared by the shader-name path and report which prefix matched, so that prefix can
 * appear in the trace.
 */
using System;
using ShaderHelperForMac.Shaders;
using UnityEngine;

namespace ShaderHelperForMac.Replacement
{
    /// <summary>
    /// Resolves a live <see cref="Material"/> and its <see cref="Shader"/> to a
    /// <see cref="ShaderAction"/> from the configured rules.
    /// </summary>
    internal static class ActionResolver
    {
        /// <summary>
        /// Material-first resolver.
        /// Priority (highest → lowest):
        ///   1. forcetransparent / forcefallback by material name (exact or suffix)
        ///   2. material's shader in the canonical shader set → Original
        ///   3. [original] mat:M_... (explicit exempt)
        ///   4. [transparent] mat:M_... / [fallback] mat:M_...
        ///   5. Suffix scan: [fallback] and [transparent] suffixes, tie decided by IsParticleLike
        ///   6. IsErrorPink (_Color ≈ magenta) → Transparent
        ///   7. ResolveByShaderName(shader.name)
        /// </summary>
        public static ShaderAction Resolve(Material mat, ResolveTrace trace = null)
        {
            // A missing material or shader cannot be classified, so the material is left on its
            // current shader as Original.
            if (mat == null || mat.shader == null)
            {
                trace?.Add("mat/shader is null", ShaderAction.Original);
                return ShaderAction.Original;
            }

            // Every material-name rule below compares this stripped name, so instanced copies of a
            // material match the same rules as the shared asset.
            var strippedMatName = Plugin.StripInstancePublic(mat.name);

            // -------- 1. force-by-material-name rules --------
            if (Plugin._forceTransparentMatNames.Contains(strippedMatName))
            {
                trace?.Add($"forcetransparent mat:'{strippedMatName}' matched", ShaderAction.Transparent);
                return ShaderAction.Transparent;
            }
            if (Plugin._forceFallbackMatNames.Contains(strippedMatName))
            {
                trace?.Add($"forcefallback mat:'{strippedMatName}' matched", ShaderAction.Fallback);
                return ShaderAction.Fallback;
            }
            // The force suffixes are checked after both exact force sets, and the transparent
            // suffixes before the fallback suffixes. A name that ends with one suffix from each
            // set therefore resolves to Transparent.
            foreach (var s in Plugin._forceTransparentMatSuffixes)
                if (strippedMatName.EndsWith(s, StringComparison.OrdinalIgnoreCase))
                {
                    trace?.Add($"forcetransparent suffix:'{s}' matched mat '{strippedMatName}'", ShaderAction.Transparent);
                    return ShaderAction.Transparent;
                }
            foreach (var s in Plugin._forceFallbackMatSuffixes)
                if (strippedMatName.EndsWith(s, StringComparison.OrdinalIgnoreCase))
                {
                    trace?.Add($"forcefallback suffix:'{s}' matched mat '{strippedMatName}'", ShaderAction.Fallback);
                    return ShaderAction.Fallback;
                }

            // -------- 2. canonical-shader fast skip --------
            // A material whose shader is already one of the canonical shaders is left alone.
            if (Plugin.CanonicalShaderIds.Contains(mat.shader.GetInstanceID()))
            {
                // The check compares instance IDs, not names. A different shader object that
                // happens to use a canonical name does not match here and falls through to the
                // later rules.
                trace?.Add($"CanonicalShaderIds contains shader '{mat.shader.name}' (id={mat.shader.GetInstanceID()})", ShaderAction.Original);
                return ShaderAction.Original;
            }

            // -------- 3-4. exact material-name rules (original / transparent / fallback) --------
            if (Plugin._originalMatNames.Contains(strippedMatName))
            {
                // These exact-name rules run only after the force rules and the canonical check. A
                // material listed both here and in a force set follows the force rule.
                trace?.Add($"[original] mat:'{strippedMatName}' matched", ShaderAction.Original);
                return ShaderAction.Original;
            }
            if (Plugin._transparentMatNames.Contains(strippedMatName))
            {
                trace?.Add($"[transparent] mat:'{strippedMatName}' matched", ShaderAction.Transparent);
                return ShaderAction.Transparent;
            }
            if (Plugin._fallbackMatNames.Contains(strippedMatName))
            {
                trace?.Add($"[fallback] mat:'{strippedMatName}' matched", ShaderAction.Fallback);
                return ShaderAction.Fallback;
            }

            // -------- 5. suffix scan: fallback / transparent --------
            bool matchedFallbackSoft = false;
            // Both suffix sets are scanned before any decision is made, and each scan stops at its
            // first hit. A name hit by both sets reaches the tie-breaker below instead of being
            // decided by scan order.
            bool matchedTransparentSoft = false;
            string fallbackSuf = null;
            string transparentSuf = null;
            foreach (var s in Plugin._fallbackMatSuffixes)
                if (strippedMatName.EndsWith(s, StringComparison.OrdinalIgnoreCase))
                {
                    matchedFallbackSoft = true;
                    fallbackSuf = s;
                    break;
                }
            foreach (var s in Plugin._transparentMatSuffixes)
                if (strippedMatName.EndsWith(s, StringComparison.OrdinalIgnoreCase))
                {
                    matchedTransparentSoft = true;
                    transparentSuf = s;
                    break;
                }

            // For example, a name that ends with a configured fallback suffix and also with a
            // configured transparent suffix becomes Transparent when the material is
            // particle-like, and Fallback otherwise.
            if (matchedFallbackSoft && matchedTransparentSoft)
            {
                // Tie-breaker: particle-like materials resolve to Transparent,
                // everything else to Fallback.
                bool isPart = Plugin.IsParticleLikePublic(mat);
                var tie = isPart ? ShaderAction.Transparent : ShaderAction.Fallback;
                trace?.Add($"soft suffix tie: [fallback]suffix:'{fallbackSuf}' AND [transparent]suffix:'{transparentSuf}' — IsParticleLike={isPart} → {tie}", tie);
                return tie;
            }
            if (matchedFallbackSoft)
            {
                trace?.Add($"[fallback] suffix:'{fallbackSuf}' matched mat '{strippedMatName}'", ShaderAction.Fallback);
                return ShaderAction.Fallback;
            }
            if (matchedTransparentSoft)
            {
                trace?.Add($"[transparent] suffix:'{transparentSuf}' matched mat '{strippedMatName}'", ShaderAction.Transparent);
                return ShaderAction.Transparent;
            }

            // -------- color-leak guard --------
            if (Plugin.IsErrorPinkPublic(mat))
            {
                // The pink check is reached only when no name rule matched. An explicit name entry
                // therefore always takes priority over a color guess.
                trace?.Add($"IsErrorPink (color ~magenta) matched", ShaderAction.Transparent);
                return ShaderAction.Transparent;
            }

            // -------- final fallback: shader-name path --------
            return ResolveByShaderName(mat.shader.name, trace);
        }

        /// <summary>
        /// Shader-name-only resolver. Also used as the last step inside <see cref="Resolve"/>.
        /// Order:
        ///   1. Hidden/InternalErrorShader → Fallback (when repair is enabled)
        ///   2. TextMeshPro/* (Surface) variants → Fallback
        ///   3. forcetransparent / forcefallback prefix rules
        ///   4. Known Valheim shader name → Fallback
        ///   5. ModShaderDlls + _useOriginalDlls / _useTransparentDlls / _useFallbackDlls
        ///   6. default → Original
        /// </summary>
        public static ShaderAction ResolveByShaderName(string shaderName, ResolveTrace trace = null)
        {
            // When repair is disabled, the internal error shader skips this step. It then goes
            // through the remaining checks like any other name.
            if (Plugin.RepairInternalErrorShader &&
                shaderName.StartsWith("Hidden/InternalErrorShader", StringComparison.OrdinalIgnoreCase))
            {
                trace?.Add($"shader '{shaderName}' is Hidden/InternalErrorShader", ShaderAction.Fallback);
                return ShaderAction.Fallback;
            }

            // TextMesh Pro surface variants are sent to Fallback.
            if (shaderName.StartsWith("TextMeshPro/", StringComparison.OrdinalIgnoreCase) &&
                shaderName.EndsWith(" (Surface)", StringComparison.OrdinalIgnoreCase))
            {
                trace?.Add($"shader '{shaderName}' is TextMeshPro Surface variant", ShaderAction.Fallback);
                return ShaderAction.Fallback;
            }

            // The transparent prefixes are tested before the fallback prefixes, so a shader name
            // that matches both resolves to Transparent.
            if (IsForceTransparentByName(shaderName, out var ftp))
            {
                trace?.Add($"force-transparent prefix '{ftp}' matched shader '{shaderName}'", ShaderAction.Transparent);
                return ShaderAction.Transparent;
            }
            if (IsForceFallbackByName(shaderName, out var ffp))
            {
                trace?.Add($"force-fallback prefix '{ffp}' matched shader '{shaderName}'", ShaderAction.Fallback);
                return ShaderAction.Fallback;
            }

            // This is an exact-name lookup in the catalog set, unlike the prefix checks above it.
            if (ShaderCatalog.ValheimShaderNameSet.Contains(shaderName))
            {
                trace?.Add($"Valheim shader name '{shaderName}' matched", ShaderAction.Fallback);
                return ShaderAction.Fallback;
            }

            // TryGetValue leaves dll null when the shader has no recorded DLL. All three DLL
            // checks are then skipped, and the final trace shows "unknown".
            Plugin.ModShaderDlls.TryGetValue(shaderName, out var dll);
            if (dll != null && Plugin._useOriginalDlls.Contains(dll))
            {
                // A DLL listed in more than one set is resolved in the order original,
                // transparent, fallback.
                trace?.Add($"[original] dll '{dll}' matched for shader '{shaderName}'", ShaderAction.Original);
                return ShaderAction.Original;
            }
            if (dll != null && Plugin._useTransparentDlls.Contains(dll))
            {
                trace?.Add($"[default]transparent for dll '{dll}' matched shader '{shaderName}'", ShaderAction.Transparent);
                return ShaderAction.Transparent;
            }
            if (dll != null && Plugin._useFallbackDlls.Contains(dll))
            {
                trace?.Add($"[default]fallback for dll '{dll}' matched shader '{shaderName}'", ShaderAction.Fallback);
                return ShaderAction.Fallback;
            }

            // This is the default for a shader that no rule claims: the material keeps its shader.
            trace?.Add($"no rule matched shader '{shaderName}' (dll='{dll ?? "unknown"}') — Original",
                       ShaderAction.Original);
            return ShaderAction.Original;
        }

        /// <summary>Returns true iff <paramref name="shaderName"/> starts (case-insensitive)
        /// with any configured force-transparent prefix. The matched prefix is returned.</summary>
        public static bool IsForceTransparentByName(string shaderName, out string matchedPrefix)
        {
            // When several prefixes match, the one returned depends on the set's enumeration
            // order. The true/false result does not.
            foreach (var p in Plugin._forceTransparentPrefixSet)
            {
                if (shaderName.StartsWith(p, StringComparison.OrdinalIgnoreCase))
                {
                    matchedPrefix = p;
                    return true;
                }
            }
            // The out parameter must be assigned on every path. It is null whenever nothing
            // matched.
            matchedPrefix = null;
            return false;
        }

        /// <summary>Symmetric for fallback prefixes.</summary>
        public static bool IsForceFallbackByName(string shaderName, out string matchedPrefix)
        {
            // This works the same as the transparent helper, using the fallback prefix set.
            // ResolveByShaderName consults it only after the transparent prefixes have failed.
            foreach (var p in Plugin._forceFallbackPrefixSet)
            {
                if (shaderName.StartsWith(p, StringComparison.OrdinalIgnoreCase))
                {
                    matchedPrefix = p;
                    return true;
                }
            }
            matchedPrefix = null;
            return false;
        }
    }
}
