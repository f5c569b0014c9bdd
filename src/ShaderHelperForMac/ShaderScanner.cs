using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection.Metadata;
using System.Reflection.PortableExecutable;
using AssetsTools.NET;
using AssetsTools.NET.Extra;
using BepInEx.Logging;
using ShaderHelperForMac.Provenance;

namespace ShaderHelperForMac
{
    /// <summary>
    /// Offline scan of the mods under BepInEx/plugins: the shader names each mod ships, read from
    /// its bundle files and from the bundles its DLL embeds, without loading either. Also the
    /// safe-prefix list of shader families that are left alone.
    /// </summary>
    internal static class ShaderScanner
    {
        /// <summary>
        /// Bundles larger than this are skipped, so startup stays quick; their shaders are then
        /// missing from the scan results and the commands ask for the DLL name instead.
        /// </summary>
        private const long MaxBundleBytes = 64L * 1024 * 1024;

        // Shader families that Unity or the UI draws itself.
        private static readonly string[] SafeShaderPrefixes =
        {
            "Hidden/", "GUI/", "UI/", "Sprites/", "Skybox/", "TextMeshPro/",
        };

        /// <summary>
        /// Records shaderName → DLL base name for every shader found, except the game's own names
        /// (a mod's copy of one does not make the name the mod's). The first DLL to ship a name
        /// keeps it. Returns how many names were recorded.
        /// </summary>
        internal static int ScanPlugins(string pluginPath, Dictionary<string, string> modShaderDlls, ManualLogSource log)
        {
            if (!Directory.Exists(pluginPath)) return 0;
            int recorded = 0;
            AssetsManager manager = new AssetsManager();
            foreach (string file in Directory.GetFiles(pluginPath, "*", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal))
            {
                string relative = Path.GetRelativePath(pluginPath, file);
                List<(string source, Func<Stream> open)> bundles = new();
                string? dll;
                if (file.EndsWith(".dll", StringComparison.OrdinalIgnoreCase))
                {
                    dll = Path.GetFileNameWithoutExtension(file);
                    foreach ((string name, byte[] data) in EmbeddedResources(file, log))
                        bundles.Add(($"{relative}!{name}", () => new MemoryStream(data)));
                }
                else
                {
                    dll = OwnerOf(file, pluginPath);
                    if (dll == null) continue;
                    long size = new FileInfo(file).Length;
                    if (size > MaxBundleBytes)
                    {
                        log.LogDebug($"[Scan] skipped '{relative}' ({size / (1024 * 1024)} MB, over the {MaxBundleBytes / (1024 * 1024)} MB scan limit).");
                        continue;
                    }
                    bundles.Add((relative, () => File.OpenRead(file)));
                }

                foreach ((string source, Func<Stream> open) in bundles)
                {
                    List<string>? shaders = ReadShaderNames(manager, open(), source);
                    if (shaders == null) continue;
                    foreach (string shader in shaders)
                        if (!BundleAttribution.IsVanillaShaderName(shader) && modShaderDlls.TryAdd(shader, dll)) recorded++;
                    log.LogDebug($"[Scan] '{dll}': bundle '{source}' ships {shaders.Count} shader(s){(shaders.Count > 0 ? ": " + string.Join(", ", shaders) : "")}.");
                }
            }
            manager.UnloadAll();
            return recorded;
        }

        /// <summary>The shader names in a bundle; null when the data is not a bundle.</summary>
        private static List<string>? ReadShaderNames(AssetsManager manager, Stream data, string source)
        {
            try
            {
                BundleFileInstance bundle = manager.LoadBundleFile(data, source);
                AssetsFileInstance assets = manager.LoadAssetsFileFromBundle(bundle, 0);
                return assets.file.GetAssetsOfType(AssetClassID.Shader)
                    .Select(info => manager.GetBaseField(assets, info)["m_ParsedForm"]["m_Name"].AsString)
                    .ToList();
            }
            catch (Exception)
            {
                return null;
            }
            finally
            {
                data.Dispose();
            }
        }

        /// <summary>
        /// The resources embedded in a .NET assembly, read from its file through the metadata
        /// tables; the assembly is not loaded. Resources over the size limit are skipped.
        /// </summary>
        private static List<(string name, byte[] data)> EmbeddedResources(string dllPath, ManualLogSource log)
        {
            List<(string, byte[])> found = new();
            try
            {
                using FileStream stream = File.OpenRead(dllPath);
                using PEReader pe = new PEReader(stream);
                CorHeader? cor = pe.PEHeaders.CorHeader;
                if (cor == null || cor.ResourcesDirectory.Size == 0) return found;
                MetadataReader metadata = pe.GetMetadataReader();
                PEMemoryBlock block = pe.GetSectionData(cor.ResourcesDirectory.RelativeVirtualAddress);
                foreach (ManifestResourceHandle handle in metadata.ManifestResources)
                {
                    ManifestResource resource = metadata.GetManifestResource(handle);
                    // Only resources stored in this file; linked ones live elsewhere.
                    if (!resource.Implementation.IsNil) continue;
                    string name = metadata.GetString(resource.Name);
                    BlobReader reader = block.GetReader((int)resource.Offset, block.Length - (int)resource.Offset);
                    int length = reader.ReadInt32();
                    if (length > MaxBundleBytes)
                    {
                        log.LogDebug($"[Scan] skipped resource '{name}' in '{Path.GetFileName(dllPath)}' ({length / (1024 * 1024)} MB, over the scan limit).");
                        continue;
                    }
                    found.Add((name, reader.ReadBytes(length)));
                }
            }
            catch (BadImageFormatException)
            {
                // Not a .NET assembly (a native library): nothing embedded to read.
            }
            return found;
        }

        /// <summary>
        /// The mod a file under the plugin folder belongs to: the DLL in the nearest folder above
        /// it that holds DLLs (the one named like that folder, else the first by name), else the
        /// name of its top folder under plugins. Null for a file outside the plugin folder or loose
        /// in it.
        /// </summary>
        internal static string? OwnerOf(string filePath, string pluginPath)
        {
            string root = Path.GetFullPath(pluginPath).TrimEnd('/', '\\');
            string? dir = Path.GetDirectoryName(Path.GetFullPath(filePath));
            string? top = null;
            while (dir != null && dir.Length > root.Length + 1
                   && dir.StartsWith(root, StringComparison.OrdinalIgnoreCase) && (dir[root.Length] == '/' || dir[root.Length] == '\\'))
            {
                string folder = Path.GetFileName(dir);
                string[] dlls = Directory.Exists(dir) ? Directory.GetFiles(dir, "*.dll") : Array.Empty<string>();
                if (dlls.Length > 0)
                {
                    string chosen = dlls.FirstOrDefault(d => Path.GetFileNameWithoutExtension(d).Equals(folder, StringComparison.OrdinalIgnoreCase))
                                    ?? dlls.OrderBy(d => d, StringComparer.Ordinal).First();
                    return Path.GetFileNameWithoutExtension(chosen);
                }
                top = folder;
                dir = Path.GetDirectoryName(dir);
            }
            return top;
        }

        /// <summary>
        /// True for a shader name in a family that Unity or the UI draws itself (for example
        /// 'Hidden/'), which the sweep leaves on its own shader.
        /// </summary>
        internal static bool IsLikelySafeShader(string shaderName)
        {
            foreach (string prefix in SafeShaderPrefixes)
                if (shaderName.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }
    }
}
