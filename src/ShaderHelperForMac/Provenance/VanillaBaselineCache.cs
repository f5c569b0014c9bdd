using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx.Logging;

namespace ShaderHelperForMac.Provenance
{
    /// <summary>
    /// The vanilla baseline cache: the game's material, bundle and shader names and the game
    /// version they were captured for, kept as a text file in the plugin's config folder. One
    /// name a line under a [materials], [bundles] or [shaders] header, after a version= line.
    /// </summary>
    internal static class VanillaBaselineCache
    {
        private const string FileName = "vanilla_baseline.cache";
        private const string ResourceName = "ShaderHelperForMac.vanilla_baseline.cache";

        /// <summary>
        /// The running game's version string, from Valheim's Version class found by reflection
        /// (no compile-time reference). Null when the class or its method can't be reached.
        /// </summary>
        internal static string? GetValheimVersionViaReflection()
        {
            try
            {
                Type? versionType = Type.GetType("Version, assembly_valheim", false);
                MethodInfo? getter = versionType?.GetMethod("GetVersionString", BindingFlags.Public | BindingFlags.Static);
                if (getter == null) return null;
                // Optional parameters take their declared defaults.
                object?[] args = getter.GetParameters().Select(p => p.HasDefaultValue ? p.DefaultValue : null).ToArray();
                return getter.Invoke(null, args) as string;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Writes the baseline shipped inside the plugin to the config folder when no cache file
        /// is there yet. An existing file, such as a user's own capture, is never overwritten.
        /// </summary>
        internal static bool TryExtractEmbeddedBaseline(string configDir, ManualLogSource log)
        {
            string path = Path.Combine(configDir, FileName);
            if (File.Exists(path)) return false;
            try
            {
                using Stream? resource = typeof(VanillaBaselineCache).Assembly.GetManifestResourceStream(ResourceName);
                if (resource == null)
                {
                    log.LogWarning($"[VanillaCache] embedded baseline '{ResourceName}' is missing from the plugin assembly.");
                    return false;
                }
                Directory.CreateDirectory(configDir);
                using (FileStream file = File.Create(path))
                    resource.CopyTo(file);
                log.LogInfo($"[VanillaCache] fresh install: extracted the embedded vanilla baseline to '{path}'.");
                return true;
            }
            catch (Exception ex)
            {
                log.LogWarning($"[VanillaCache] could not extract the embedded baseline to '{path}': {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Adds the cache file's names to the caller's sets. False when the file is missing or
        /// can't be read (the sets are then left as they were), or holds no material and no
        /// shader names: such a baseline can't tell vanilla from mod materials.
        /// </summary>
        internal static bool TryLoad(string configDir, ManualLogSource log, HashSet<string> matNames, HashSet<string> bundleNames,
            HashSet<string> shaderNames, out string? valheimVersion)
        {
            valheimVersion = null;
            string path = Path.Combine(configDir, FileName);
            if (!File.Exists(path)) return false;
            string[] lines;
            try { lines = File.ReadAllLines(path); }
            catch (Exception ex)
            {
                log.LogWarning($"[VanillaCache] could not read '{path}': {ex.Message}");
                return false;
            }

            int matsBefore = matNames.Count, shadersBefore = shaderNames.Count;
            HashSet<string>? target = null;
            foreach (string line in lines)
            {
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("version=", StringComparison.Ordinal)) { valheimVersion = line.Substring("version=".Length); continue; }
                switch (line)
                {
                    case "[materials]": target = matNames; continue;
                    case "[bundles]": target = bundleNames; continue;
                    case "[shaders]": target = shaderNames; continue;
                }
                // Names before the first header belong to no set.
                target?.Add(line);
            }
            if (valheimVersion?.Length == 0) valheimVersion = null;
            if (matNames.Count == matsBefore && shaderNames.Count == shadersBefore)
            {
                log.LogWarning($"[VanillaCache] '{path}' holds no material and no shader names.");
                return false;
            }
            log.LogDebug($"[VanillaCache] read '{path}' (captured for Valheim '{valheimVersion ?? "unknown"}').");
            return true;
        }

        /// <summary>Writes the cache file (capturevanilla); returns its path.</summary>
        internal static string Save(string configDir, ICollection<string> matNames, ICollection<string> bundleNames,
            ICollection<string> shaderNames, string? valheimVersion)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("# ShaderHelperForMac vanilla baseline: the game's own material, bundle and shader names.\n");
            sb.Append("# Written by `shaderhelper capturevanilla` on a clean install; one name a line.\n");
            sb.Append("version=").Append(valheimVersion ?? string.Empty).Append('\n');
            void Section(string header, ICollection<string> names)
            {
                sb.Append(header).Append('\n');
                foreach (string n in names.Where(n => !string.IsNullOrEmpty(n)).Distinct().OrderBy(n => n, StringComparer.Ordinal))
                    sb.Append(n).Append('\n');
            }
            Section("[materials]", matNames);
            Section("[bundles]", bundleNames);
            Section("[shaders]", shaderNames);

            Directory.CreateDirectory(configDir);
            string path = Path.Combine(configDir, FileName);
            File.WriteAllText(path, sb.ToString());
            return path;
        }
    }
}
