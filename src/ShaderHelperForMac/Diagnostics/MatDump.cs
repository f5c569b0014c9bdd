/*
 * Writes a material's gate flags, replacement record, render queue, every shader property and its
 * keywords as a block of prefixed key lines, and reads such blocks back to compare two saved
 * dumps. EmitMatDumpBlock is the only writer: DumpMatPropertiesIfTargeted sends its output to the
 * log for materials named in BridgeTraceMatNames, and other callers pass their own sinks.
 * RunMatDumpDiff finds files through SanitizeMatDumpLabel, turns each file into name-keyed blocks
 * with ParseDump, and reports added, removed and changed keys per material. The writer and the
 * parser share the marker constants, so they have to change together.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using ShaderHelperForMac.Commands;
using ShaderHelperForMac.Replacement;
using UnityEngine;
using UnityEngine.Rendering;

namespace ShaderHelperForMac.Diagnostics
{
    /// <summary>
    /// Material property dumps: the <c>matdump</c> blocks, their saved files under
    /// <c>matdump/</c> and the diff of two saved files, and the pre/post-swap dumps of the
    /// materials named in Bridge Trace Mat Names.
    /// </summary>
    internal static class MatDump
    {
        /// <summary>
        /// EmitMatDumpBlock writes these markers and ParseDump matches them. Changing one makes
        /// files saved earlier unreadable to the diff.
        /// </summary>
        private const string Prefix = "[MatDump] ";
        private const string BlockStart = "── mat='";
        private const string BlockEnd = "── end ";
        private const string KeySeparator = ": ";

        /// <summary>
        /// Dumps the material to the log when its stripped name is in Bridge Trace Mat Names;
        /// otherwise does nothing.
        /// </summary>
        internal static void DumpMatPropertiesIfTargeted(Material mat, string label)
        {
            if (mat == null) return;
            HashSet<string> targets = Plugin.BridgeTraceMatNames;
            // A null name is treated as empty, and an empty target set returns before the name is
            // stripped.
            if (targets.Count == 0 || !targets.Contains(Plugin.StripInstance(mat.name ?? string.Empty))) return;
            EmitMatDumpBlock(mat, label, new List<Action<string>> { s => Plugin.Log.LogInfo(s) });
        }

        /// <summary>
        /// One block per material, to every sink. The ids stand in the header line only, so two
        /// sessions' dumps of the same material compare line by line.
        /// </summary>
        internal static void EmitMatDumpBlock(Material mat, string label, List<Action<string>> emit)
        {
            // Every line carries Prefix, which is how ParseDump picks dump lines out of a file.
            void Line(string text)
            {
                foreach (Action<string> sink in emit) sink(Prefix + text);
            }
            void Key(string key, object value) => Line("  " + key + KeySeparator + value);

            Shader shader = mat.shader;
            int matId = mat.GetInstanceID();
            string baseName = Plugin.StripInstance(mat.name ?? string.Empty);
            // A material with no shader reports shaderId=0. ParseDump takes the name as the text
            // between BlockStart and "' matId=" and drops the rest of this line, so the ids never
            // enter a diff.
            Line($"{BlockStart}{mat.name}' matId={matId} shaderId={(shader != null ? shader.GetInstanceID() : 0)} label='{label}' ──");
            Key("shader", shader != null ? "'" + shader.name + "'" : "<null>");
            if (shader != null)
            {
                Key("isSupported", shader.isSupported);
                Key("canonical", Plugin.CanonicalShaderIds.Contains(shader.GetInstanceID()));
                Key("shaderVanillaByName", GateAuditCommands.ShaderVanillaByName(shader.name));
            }
            Key("nameInBaseline", Plugin._baselineMatNames.Contains(baseName));
            Key("prefabScoped", Plugin._prefabScopedModMatIds.Contains(matId));
            Key("processed", ReplacementCore._processedMaterialIds.Contains(matId));
            Key("replaced", ReplacementCore._replacedMats.TryGetValue(matId, out var previous)
                ? $"'{previous.Item1}' → {previous.Item2}"
                : "<absent>");
            Key("renderQueue", mat.renderQueue);
            if (shader != null)
            {
                // Properties are walked in the shader's declared order, each keyed as name plus
                // type, for example "_Color (Color)". The same property therefore pairs up across
                // dumps even when its value changes.
                for (int i = 0; i < shader.GetPropertyCount(); i++)
                {
                    string prop = shader.GetPropertyName(i);
                    ShaderPropertyType type = shader.GetPropertyType(i);
                    Key($"{prop} ({type})", FormatProperty(mat, prop, type));
                }
            }
            // A null keyword array prints as [].
            Key("keywords", "[" + string.Join(", ", mat.shaderKeywords ?? Array.Empty<string>()) + "]");
            Line($"{BlockEnd}'{mat.name}' ──");
        }

        private static string FormatProperty(Material mat, string prop, ShaderPropertyType type)
        {
            switch (type)
            {
                case ShaderPropertyType.Color:
                    return mat.GetColor(prop).ToString();
                case ShaderPropertyType.Vector:
                    return mat.GetVector(prop).ToString();
                case ShaderPropertyType.Texture:
                    Texture tex = mat.GetTexture(prop);
                    // Textures are compared by name only, so two different textures with the same
                    // name diff as equal.
                    return tex != null ? "'" + tex.name + "'" : "<none>";
                default:
                    // Every type not listed above, such as Float and Range, is read with GetFloat
                    // and printed with up to three decimals in invariant culture. For example, 0.5
                    // gives "0.5", 2 gives "2" and 1.23456 gives "1.235", so changes smaller than
                    // about 0.0005 vanish from a diff.
                    return mat.GetFloat(prop).ToString("0.###", CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// A file-name-safe label: invalid characters and path separators become '_' and ".."
        /// is dropped. Throws when nothing is left.
        /// </summary>
        internal static string SanitizeMatDumpLabel(string label)
        {
            char[] invalid = Path.GetInvalidFileNameChars();
            StringBuilder sb = new StringBuilder();
            // A null label becomes empty and then throws below. Example: "../a" becomes ".._a"
            // here, then "_a" after the next step.
            foreach (char c in label ?? string.Empty)
                sb.Append(invalid.Contains(c) || c == '/' || c == '\\' ? '_' : c);
            // Replace makes one left-to-right pass, so "..." leaves ".", while ".." or "...."
            // leaves nothing and throws.
            string safe = sb.ToString().Replace("..", string.Empty).Trim();
            if (safe.Length == 0)
                throw new ArgumentException($"matdump label '{label}' has no file-name-safe characters.");
            return safe;
        }

        /// <summary>
        /// Compares two saved dumps material by material (by material name, in the order they
        /// were dumped) and returns the report, or an error text when a dump is missing.
        /// </summary>
        internal static string RunMatDumpDiff(string labelA, string labelB)
        {
            var dumps = new List<List<(string mat, Dictionary<string, string> keys)>>();
            foreach (string label in new[] { labelA, labelB })
            {
                string path;
                // A label that sanitizes to nothing is returned as report text rather than thrown
                // to the console.
                try { path = Path.Combine(Plugin.ConfigDir, "matdump", SanitizeMatDumpLabel(label) + ".txt"); }
                catch (ArgumentException ex) { return "ShaderHelperForMac: matdump diff — " + ex.Message; }
                if (!File.Exists(path))
                    return $"ShaderHelperForMac: matdump diff — no saved dump '{label}' (expected {path}). Save one with `shaderhelper matdump <MatName> --save={label}`.";
                dumps.Add(ParseDump(File.ReadAllLines(path)));
            }
            var a = dumps[0];
            var b = dumps[1];
            StringBuilder report = new StringBuilder();
            report.Append($"ShaderHelperForMac: matdump diff '{labelA}' ({a.Count} mat(s)) → '{labelB}' ({b.Count} mat(s))");
            int changed = 0, same = 0;
            foreach (var (mat, keysA) in a)
            {
                // Pairs blocks by their exact name, including any #n suffix. With no match,
                // FirstOrDefault returns the default tuple, whose keys is null.
                var keysB = b.FirstOrDefault(m => m.mat == mat).keys;
                if (keysB == null)
                {
                    report.Append($"\n  mat '{mat}': only in '{labelA}'");
                    continue;
                }
                List<string> rows = new List<string>();
                foreach (var kv in keysA)
                {
                    // Row markers: '-' is a key only in the first dump, '~' a changed value, '+' a
                    // key only in the second. Values are compared as exact strings.
                    if (!keysB.TryGetValue(kv.Key, out string? vb)) rows.Add($"    - {kv.Key}: {kv.Value}   (only in '{labelA}')");
                    else if (vb != kv.Value) rows.Add($"    ~ {kv.Key}: {kv.Value} → {vb}");
                }
                foreach (var kv in keysB)
                    if (!keysA.ContainsKey(kv.Key)) rows.Add($"    + {kv.Key}: {kv.Value}   (only in '{labelB}')");
                // Materials found in only one dump count as neither changed nor identical.
                if (rows.Count == 0) { same++; continue; }
                changed++;
                report.Append($"\n  mat '{mat}': {rows.Count} difference(s)");
                foreach (string row in rows) report.Append('\n').Append(row);
            }
            // Materials in the second dump with no partner are listed after the pairs, before the
            // totals.
            foreach (var (mat, _) in b)
                if (!a.Any(m => m.mat == mat)) report.Append($"\n  mat '{mat}': only in '{labelB}'");
            report.Append($"\n  {changed} mat(s) changed, {same} identical.");
            return report.ToString();
        }

        // Blocks keyed by material name; a name dumped again gets "#2", "#3", ... so each
        // occurrence pairs with the same occurrence in the other dump.
        private static List<(string mat, Dictionary<string, string> keys)> ParseDump(string[] lines)
        {
            var blocks = new List<(string mat, Dictionary<string, string> keys)>();
            Dictionary<string, string>? current = null;
            foreach (string raw in lines)
            {
                // Only lines that start exactly with Prefix count; every other line in the file is
                // skipped.
                if (!raw.StartsWith(Prefix, StringComparison.Ordinal)) continue;
                string line = raw.Substring(Prefix.Length);
                if (line.StartsWith(BlockStart, StringComparison.Ordinal))
                {
                    string mat = line.Substring(BlockStart.Length, line.IndexOf("' matId=", StringComparison.Ordinal) - BlockStart.Length);
                    // Example: with "Wood" and "Wood#2" already read, a third Wood block gives
                    // seen=2 and is named "Wood#3".
                    int seen = blocks.Count(m => m.mat == mat || m.mat.StartsWith(mat + "#", StringComparison.Ordinal));
                    current = new Dictionary<string, string>(StringComparer.Ordinal);
                    blocks.Add((seen == 0 ? mat : mat + "#" + (seen + 1), current));
                    continue;
                }
                // Because current is null here, key lines after an end marker and before the next
                // header are ignored.
                if (line.StartsWith(BlockEnd, StringComparison.Ordinal)) { current = null; continue; }
                int sep = line.IndexOf(KeySeparator, StringComparison.Ordinal);
                // Keys are cut at the first ": " and trimmed of the two-space indent. A key
                // repeated within a block keeps its last value.
                if (current != null && sep > 0) current[line.Substring(0, sep).Trim()] = line.Substring(sep + KeySeparator.Length);
            }
            return blocks;
        }
    }
}
