using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using ShaderHelperForMac.Commands;
using ShaderHelperForMac.Replacement;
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

        private static bool EndsWithAny(string name, List<string> suffixes) => MatchedSuffix(name, suffixes) != null;

        private static string? MatchedSuffix(string name, List<string> suffixes)
        {
            foreach (string s in suffixes)
                if (name.EndsWith(s, StringComparison.OrdinalIgnoreCase)) return "suffix:" + s;
            return null;
        }

        /// <summary>
        /// An explicit rule names this material exactly: a hard rule or a <c>mat:</c> line in
        /// <c>[fallback]</c>, <c>[transparent]</c> or <c>[original]</c>.
        /// </summary>
        internal static bool IsExplicitMatRule(Material mat)
        {
            if (mat == null) return false;
            string name = Plugin.StripInstance(mat.name ?? string.Empty);
            return IsHardMatRule(mat)
                || Plugin._fallbackMatNames.Contains(name)
                || Plugin._transparentMatNames.Contains(name)
                || Plugin._originalMatNames.Contains(name);
        }

        /// <summary>
        /// The name rules alone, in the order the sweep applies them. False when no name rule matches. A
        /// name on both soft suffix lists is reported as Fallback; at sweep time IsParticleLike
        /// breaks that tie.
        /// </summary>
        internal static bool CheckMatNameRules(string matName, out ShaderAction action, out string? reason)
        {
            string name = Plugin.StripInstance(matName ?? string.Empty);
            (string? match, ShaderAction act, string section)[] rules =
            {
                // TryReplaceMaterial applies a [useshader] rule before it asks the resolver.
                (Plugin._matShaderOverrides.ContainsKey(name) ? "mat:" + name : null, ShaderAction.UseShader, "[useshader]"),
                (Plugin._forceTransparentMatNames.Contains(name) ? "mat:" + name : null, ShaderAction.Transparent, "[forcetransparent]"),
                (Plugin._forceFallbackMatNames.Contains(name) ? "mat:" + name : null, ShaderAction.Fallback, "[forcefallback]"),
                (MatchedSuffix(name, Plugin._forceTransparentMatSuffixes), ShaderAction.Transparent, "[forcetransparent]"),
                (MatchedSuffix(name, Plugin._forceFallbackMatSuffixes), ShaderAction.Fallback, "[forcefallback]"),
                (Plugin._originalMatNames.Contains(name) ? "mat:" + name : null, ShaderAction.Original, "[original]"),
                (Plugin._transparentMatNames.Contains(name) ? "mat:" + name : null, ShaderAction.Transparent, "[transparent]"),
                (Plugin._fallbackMatNames.Contains(name) ? "mat:" + name : null, ShaderAction.Fallback, "[fallback]"),
                (MatchedSuffix(name, Plugin._fallbackMatSuffixes), ShaderAction.Fallback, "[fallback]"),
                (MatchedSuffix(name, Plugin._transparentMatSuffixes), ShaderAction.Transparent, "[transparent]"),
            };
            foreach (var (match, act, section) in rules)
            {
                if (match == null) continue;
                action = act;
                reason = section + " " + match;
                return true;
            }
            action = ShaderAction.Original;
            reason = null;
            return false;
        }

        // ── Patch batches ─────────────────────────────────────────────────────────
        // A batch is a block appended to <ConfigDir>/<Dll>.txt. The markers are comment lines,
        // so the loader reads only the section headers and rule lines between them.
        private const string BatchStartPrefix = "# ─── shaderhelper patch ";
        private const string BatchEndPrefix   = "# ─── end patch ";
        private const string BatchMarkerTail  = " ───";

        /// <summary>
        /// Short enough to type after <c>undo</c>, and not used by any batch already on disk.
        /// </summary>
        internal static string GeneratePatchBatchId()
        {
            HashSet<string> used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var batch in EnumeratePatchBatches()) used.Add(batch.id);
            string id;
            do id = "p" + Guid.NewGuid().ToString("N").Substring(0, 6);
            while (used.Contains(id));
            return id;
        }

        /// <summary>
        /// Appends one batch to the mod's rule file (created if missing) and returns its path.
        /// </summary>
        internal static string AppendPatchBatch(string dllFile, Dictionary<string, List<string>> rulesBySection, string batchId)
        {
            Directory.CreateDirectory(Plugin.ConfigDir);
            string path = Path.Combine(Plugin.ConfigDir, dllFile + ".txt");
            StringBuilder block = new StringBuilder();
            // As with `suggest write`, a separator line only when the file already has content.
            if (File.Exists(path) && new FileInfo(path).Length > 0)
                block.AppendLine();
            block.AppendLine(BatchStartPrefix + batchId + " (" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + ")" + BatchMarkerTail);
            foreach (var section in rulesBySection)
            {
                block.AppendLine("[" + section.Key + "]");
                foreach (string line in section.Value) block.AppendLine(line);
            }
            block.AppendLine(BatchEndPrefix + batchId + BatchMarkerTail);
            File.AppendAllText(path, block.ToString());
            return path;
        }

        /// <summary>
        /// One entry per batch per rule file, in file order. A start marker without its end
        /// marker is not a batch.
        /// </summary>
        internal static List<(string path, string dll, string id, string timestamp, List<string> lines)> EnumeratePatchBatches()
        {
            var batches = new List<(string path, string dll, string id, string timestamp, List<string> lines)>();
            if (!Directory.Exists(Plugin.ConfigDir)) return batches;
            foreach (string path in Directory.GetFiles(Plugin.ConfigDir, "*.txt"))
            {
                string[] lines = File.ReadAllLines(path);
                for (int i = 0; i < lines.Length; i++)
                {
                    if (!TryParseStartMarker(lines[i], out string id, out string timestamp)) continue;
                    int end = FindEndMarker(lines, i + 1, id);
                    if (end < 0) continue;
                    batches.Add((path, Path.GetFileNameWithoutExtension(path), id, timestamp, lines.Skip(i + 1).Take(end - i - 1).ToList()));
                    i = end;
                }
            }
            return batches;
        }

        /// <summary>
        /// Removes the batch's block, markers included, and the separator line written before
        /// it. True if a block was removed.
        /// </summary>
        internal static bool RemovePatchBatch(string filePath, string batchId)
        {
            if (!File.Exists(filePath)) return false;
            List<string> lines = File.ReadAllLines(filePath).ToList();
            for (int i = 0; i < lines.Count; i++)
            {
                if (!TryParseStartMarker(lines[i], out string id, out _) || !id.Equals(batchId, StringComparison.OrdinalIgnoreCase)) continue;
                int end = FindEndMarker(lines, i + 1, id);
                if (end < 0) continue;
                int from = i > 0 && lines[i - 1].Trim().Length == 0 ? i - 1 : i;
                lines.RemoveRange(from, end - from + 1);
                File.WriteAllLines(filePath, lines);
                return true;
            }
            return false;
        }

        private static bool TryParseStartMarker(string line, out string id, out string timestamp)
        {
            id = timestamp = string.Empty;
            line = line.Trim();
            if (!line.StartsWith(BatchStartPrefix, StringComparison.Ordinal) || !line.EndsWith(BatchMarkerTail, StringComparison.Ordinal)) return false;
            string body = line.Substring(BatchStartPrefix.Length, line.Length - BatchStartPrefix.Length - BatchMarkerTail.Length);
            int open = body.IndexOf(" (", StringComparison.Ordinal);
            if (open <= 0 || !body.EndsWith(")", StringComparison.Ordinal)) return false;
            id = body.Substring(0, open);
            timestamp = body.Substring(open + 2, body.Length - open - 3);
            return true;
        }

        private static int FindEndMarker(IList<string> lines, int from, string id)
        {
            for (int i = from; i < lines.Count; i++)
                if (lines[i].Trim() == BatchEndPrefix + id + BatchMarkerTail) return i;
            return -1;
        }

        /// <summary>
        /// The rule <c>patch</c> would add for this material, or null when it is not the plugin's
        /// to patch: the game's own material (baseline name on a vanilla shader), a canonical or
        /// safe shader, or a material that already renders. A material the sweep already swapped
        /// is judged by the shader it came with.
        /// </summary>
        internal static (string section, string materialKey, string bareName, string? bundledDll)? ProposeMatRule(Material mat, float distance, string parentName)
        {
            if (mat == null || mat.shader == null) return null;
            string key = Plugin.StripInstance(mat.name ?? string.Empty);
            bool swapped = IsStillSwapped(mat, out var previous);
            string shaderName = swapped ? previous.Item1 : mat.shader.name;
            bool canonical = !swapped && Plugin.CanonicalShaderIds.Contains(mat.shader.GetInstanceID());
            // Option-3 gate: a vanilla-named material on a vanilla shader is the game's own.
            if (Plugin._baselineMatNames.Contains(key) && (GateAuditCommands.ShaderVanillaByName(shaderName) || canonical)) return null;
            if (canonical || ShaderScanner.IsLikelySafeShader(shaderName)) return null;
            // Swapped to anything but Transparent (kept, Fallback or a named shader), or never swapped and drawn as it is.
            bool renders = swapped
                ? previous.Item2 != ShaderAction.Transparent
                : mat.shader.isSupported && !Plugin.IsErrorPink(mat);
            if (renders) return null;
            bool particleLike = Plugin.IsErrorPink(mat) || Plugin.IsHdrEmission(mat) || Plugin.IsParticleLikeShaderName(shaderName)
                || Plugin._particleRendererMatIdHints.Contains(mat.GetInstanceID());
            string section = particleLike ? "transparent" : "fallback";
            string bareName = $"mat:{key}    # shader='{shaderName}'  parent='{parentName}'  dist={distance:F1}m";
            return (section, key, bareName, OwnerDll(shaderName, parentName));
        }

        /// <summary>
        /// True while the material is on the supported shader the sweep swapped it to;
        /// <paramref name="previous"/> is then the shader it came with and the action taken. A mod
        /// setting an unsupported shader again ends it.
        /// </summary>
        internal static bool IsStillSwapped(Material mat, out (string shaderName, ShaderAction action) previous) =>
            ReplacementCore._replacedMats.TryGetValue(mat.GetInstanceID(), out previous) && mat.shader.isSupported;

        /// <summary>
        /// The mod that owns a material: its shader's DLL from the plugin scan, else the DLL its
        /// renderer's parent (a prefab root) was attributed to.
        /// </summary>
        internal static string? OwnerDll(string shaderName, string parentName)
        {
            if (Plugin.ModShaderDlls.TryGetValue(shaderName, out string? dll)) return dll;
            Plugin._prefabRootToDll.TryGetValue(Plugin.StripCloneSuffix(parentName), out dll);
            return dll;
        }

        /// <summary>
        /// True when the file has a <c>mat:</c> line for this name in any section, read as the
        /// loader reads it (inline comment and one pair of quotes stripped, case ignored). A
        /// <c>[useshader]</c> line counts by its first token.
        /// </summary>
        internal static bool FileAlreadyHasMatRule(string filePath, string matName)
        {
            if (!File.Exists(filePath)) return false;
            foreach (string raw in File.ReadAllLines(filePath))
            {
                string line = raw.Trim();
                if (!line.StartsWith("mat:", StringComparison.OrdinalIgnoreCase)) continue;
                int comment = ConfigLoader.IndexOfInlineComment(line);
                if (comment >= 0) line = line.Substring(0, comment).TrimEnd();
                string value = ConfigLoader.StripSurroundingQuotes(line.Substring(4).Trim());
                if (value.Equals(matName, StringComparison.OrdinalIgnoreCase)
                    || value.StartsWith(matName + " ", StringComparison.OrdinalIgnoreCase)
                    || value.StartsWith("\"" + matName + "\"", StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return false;
        }
    }
}
