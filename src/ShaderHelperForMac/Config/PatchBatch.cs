using System;
using System.Collections.Generic;
using UnityEngine;

namespace ShaderHelperForMac.Config
{
    /// <summary>
    /// Material-name rule tests for the sweep, and the patch batches that <c>patch</c> appends to a
    /// mod's rule file and <c>undo</c> removes.
    /// </summary>
    internal static class PatchBatch
    {
        /// <summary>
        /// Hard rules are the force <c>mat:</c>/<c>suffix:</c> rules and <c>[useshader]</c>: they
        /// apply even where the sweep would otherwise keep a material as it is.
        /// </summary>
        internal static bool IsHardMatRule(Material mat)
        {
            if (mat == null) return false;
            string name = Plugin.StripInstance(mat.name ?? string.Empty);
            return Plugin._forceFallbackMatNames.Contains(name)
                || Plugin._forceTransparentMatNames.Contains(name)
                || Plugin._matShaderOverrides.ContainsKey(name)
                || EndsWithAny(name, Plugin._forceFallbackMatSuffixes)
                || EndsWithAny(name, Plugin._forceTransparentMatSuffixes);
        }

        /// <summary>
        /// Soft rules are the <c>[fallback]</c>, <c>[transparent]</c> and <c>[original]</c> name
        /// rules. On a vanilla material name they are inert unless the material was scoped to a mod
        /// prefab (Lane 5).
        /// </summary>
        internal static bool IsSoftMatRule(Material mat)
        {
            if (mat == null) return false;
            string name = Plugin.StripInstance(mat.name ?? string.Empty);
            bool named = Plugin._fallbackMatNames.Contains(name)
                || Plugin._transparentMatNames.Contains(name)
                || Plugin._originalMatNames.Contains(name)
                || EndsWithAny(name, Plugin._fallbackMatSuffixes)
                || EndsWithAny(name, Plugin._transparentMatSuffixes);
            if (!named) return false;
            return !Plugin._baselineMatNames.Contains(name) || Plugin._prefabScopedModMatIds.Contains(mat.GetInstanceID());
        }

        private static bool EndsWithAny(string name, List<string> suffixes)
        {
            foreach (string s in suffixes)
                if (name.EndsWith(s, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        // ── Written by the commands work (skeleton) ──
        internal static bool IsExplicitMatRule(Material mat) => throw new NotImplementedException();
        internal static bool CheckMatNameRules(string matName, out ShaderAction action, out string? reason) => throw new NotImplementedException();
        internal static string GeneratePatchBatchId() => throw new NotImplementedException();
        internal static string AppendPatchBatch(string dllFile, Dictionary<string, List<string>> rulesBySection, string batchId) => throw new NotImplementedException();
        internal static List<(string path, string dll, string id, string timestamp, List<string> lines)> EnumeratePatchBatches() => throw new NotImplementedException();
        internal static bool RemovePatchBatch(string filePath, string batchId) => throw new NotImplementedException();
        internal static (string section, string materialKey, string bareName, string? bundledDll)? ProposeMatRule(Material mat, float distance, string parentName) => throw new NotImplementedException();
        internal static bool FileAlreadyHasMatRule(string filePath, string matName) => throw new NotImplementedException();
    }
}
