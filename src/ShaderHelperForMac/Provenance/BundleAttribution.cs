using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using BepInEx;
using UnityEngine;
using ShaderHelperForMac.Replacement;

namespace ShaderHelperForMac.Provenance
{
    /// <summary>
    /// Which mod loaded which bundle: the one writer of Plugin._bundleToDll,
    /// _tocAttributedBundles, _prefabRootToDll and _deferredMemoryStreamBundles. A bundle is
    /// attributed from its file path, from the asset paths in its table of contents, from the
    /// assembly that loaded it, or from the shaders the offline scan recorded for one DLL. The
    /// [BindProbe-*] collision lines are written only while 'Diagnostic Probes' is on.
    /// </summary>
    internal static class BundleAttribution
    {
        private static HashSet<string>? _lastSnapshot;
        private static string _lastSnapshotLabel = "<none>";
        private static HashSet<string>? _pluginDllNames;

        /// <summary>
        /// Logs the loaded bundles and what changed since the previous snapshot, so a pair of
        /// snapshots brackets what was loaded between them.
        /// </summary>
        internal static void EmitBaselineSnapshot(string label)
        {
            List<string> names = AssetBundle.GetAllLoadedAssetBundles()
                .Where(b => b != null).Select(b => b.name).OrderBy(n => n, StringComparer.Ordinal).ToList();
            string change = "first snapshot";
            if (_lastSnapshot != null)
            {
                HashSet<string> previous = _lastSnapshot;
                List<string> added = names.Where(n => !previous.Contains(n)).ToList();
                List<string> removed = previous.Where(n => !names.Contains(n)).OrderBy(n => n, StringComparer.Ordinal).ToList();
                change = $"+{added.Count} [{string.Join(", ", added)}] -{removed.Count} [{string.Join(", ", removed)}] since '{_lastSnapshotLabel}'";
            }
            Plugin.Log.LogDebug($"[Baseline] {label}: {names.Count} loaded bundle(s) [{string.Join(", ", names)}] ({change}).");
            _lastSnapshot = new HashSet<string>(names, StringComparer.Ordinal);
            _lastSnapshotLabel = label;

            if (!Plugin.DiagnosticProbes) return;
            // Vanilla shader names with more than one loaded instance: a bundle copy shadows or
            // sits beside the game's shader.
            foreach (IGrouping<string, Shader> same in Resources.FindObjectsOfTypeAll<Shader>()
                         .Where(s => s != null && IsVanillaShaderName(s.name)).GroupBy(s => s.name))
            {
                if (same.Count() > 1)
                    Plugin.Log.LogInfo($"[BindProbe-Baseline] label='{label}' {DescribeInstances(same.Key, same.ToList())}");
            }
        }

        /// <summary>
        /// Adds the ids of the supported shaders with vanilla names that the game's own bundles
        /// hold. Same-named copies in mod bundles are not canonical. The epoch is bumped when the
        /// set grows.
        /// </summary>
        internal static void RefreshCanonicalShaderIdsFromLoadedAssets()
        {
            int added = 0;
            foreach (AssetBundle bundle in AssetBundle.GetAllLoadedAssetBundles())
            {
                if (bundle == null || !Plugin._vanillaBundleNames.Contains(bundle.name) || Plugin._bundleToDll.ContainsKey(bundle.name)) continue;
                foreach (Shader shader in bundle.LoadAllAssets<Shader>())
                {
                    if (shader == null || !shader.isSupported || !IsVanillaShaderName(shader.name)) continue;
                    if (Plugin.CanonicalShaderIds.Add(shader.GetInstanceID())) added++;
                }
            }
            if (added == 0) return;
            Plugin.Log.LogDebug($"[Provenance] {added} canonical shader ID(s) added from the game's loaded bundles (now {Plugin.CanonicalShaderIds.Count}).");
            ReplacementCore.BumpAdmissionEpoch("RefreshCanonicalShaderIdsFromLoadedAssets");
        }

        /// <summary>
        /// A bundle loaded from a file: the game's data folder makes it vanilla; a path under
        /// BepInEx/plugins gives its mod (DLL or folder name); otherwise the loading assembly.
        /// </summary>
        internal static void OnBundleLoadedFromFile(AssetBundle? bundle, string path)
        {
            if (bundle == null || string.IsNullOrEmpty(path)) return;
            string normalized = Path.GetFullPath(path).Replace('\\', '/');
            if (Plugin._valheimDataPath != null && normalized.StartsWith(Plugin._valheimDataPath + "/", StringComparison.OrdinalIgnoreCase))
            {
                Plugin._vanillaBundleNames.Add(bundle.name);
                Plugin.Log.LogDebug($"[Provenance] bundle '{bundle.name}' loaded from the game's data folder: vanilla.");
                return;
            }
            string? owner = ShaderScanner.OwnerOf(path, Paths.PluginPath);
            if (owner != null) Attribute(bundle, owner, false, "file path");
            else AttributeWithoutPath(bundle, CallingModDll());
        }

        /// <summary>
        /// A bundle loaded from memory or a stream. While no vanilla bundle was known at Awake it
        /// could be one of the game's own, so it waits for the sweep at ZNetScene.Awake.
        /// </summary>
        internal static void OnBundleLoadedFromMemoryOrStream(AssetBundle? bundle)
        {
            if (bundle == null) return;
            if (Plugin._awakeVanillaSnapshotEmpty && !Plugin._zNetSceneAwakeFired)
            {
                Plugin._deferredMemoryStreamBundles.Add(bundle);
                Plugin.Log.LogDebug($"[Provenance] memory/stream bundle '{bundle.name}' deferred to the ZNetScene.Awake retroactive sweep.");
                return;
            }
            AttributeWithoutPath(bundle, CallingModDll());
        }

        /// <summary>
        /// One asset loaded from a bundle: a prefab's root is recorded for the bundle's DLL, and
        /// a shader not yet known is recorded in ModShaderDlls. Both LoadAsset overloads report
        /// the same asset, so this may run twice for it.
        /// </summary>
        internal static void OnLoadAssetResult(AssetBundle bundle, UnityEngine.Object result)
        {
            if (bundle == null || result == null) return;
            Plugin._bundleToDll.TryGetValue(bundle.name, out string? dll);
            bool probes = Plugin.DiagnosticProbes;
            if (probes)
                Plugin.Log.LogInfo($"[BindProbe-OnLoadAsset] bundle='{bundle.name}' dll='{dll ?? (Plugin._vanillaBundleNames.Contains(bundle.name) ? "<vanilla>" : "unknown")}' asset='{result.name}' type={result.GetType().Name}");

            switch (result)
            {
                case GameObject go:
                    if (dll != null) Plugin._prefabRootToDll[Plugin.StripCloneSuffix(go.transform.root.name)] = dll;
                    if (probes)
                        foreach (Renderer r in go.GetComponentsInChildren<Renderer>(includeInactive: true))
                            foreach (Material m in r.sharedMaterials)
                                if (m != null) ProbeShader("GameObjectMaterial", $"prefab='{go.name}' renderer='{r.gameObject.name}' mat='{m.name}'", m.shader);
                    break;
                case Material mat:
                    if (probes) ProbeShader("MaterialLoad", $"bundle='{bundle.name}' mat='{mat.name}'", mat.shader);
                    break;
                case Shader shader:
                    if (dll != null && !IsVanillaShaderName(shader.name) && Plugin.ModShaderDlls.TryAdd(shader.name, dll))
                        Plugin.Log.LogDebug($"[Provenance] shader '{shader.name}' → '{dll}' (loaded from bundle '{bundle.name}').");
                    if (probes) ProbeShader("ShaderLoad", $"bundle='{bundle.name}'", shader);
                    break;
            }
        }

        /// <summary>
        /// Attributes the loaded bundles that are neither vanilla nor attributed yet (those loaded
        /// before the patches were in place) and the deferred memory/stream bundles.
        /// </summary>
        internal static void RetroactiveBundleSweep(string label)
        {
            List<AssetBundle> deferred = new List<AssetBundle>(Plugin._deferredMemoryStreamBundles);
            Plugin._deferredMemoryStreamBundles.Clear();
            int attributed = 0, unattributed = 0;
            foreach (AssetBundle bundle in AssetBundle.GetAllLoadedAssetBundles().Concat(deferred).Distinct())
            {
                if (bundle == null || Plugin._vanillaBundleNames.Contains(bundle.name) || Plugin._bundleToDll.ContainsKey(bundle.name)) continue;
                bool done = AttributeWithoutPath(bundle, null);
                if (done) attributed++; else unattributed++;
                if (Plugin.DiagnosticProbes)
                    Plugin.Log.LogInfo($"[BindProbe-RetroactiveSweep] label='{label}' bundle='{bundle.name}' dll='{(done ? Plugin._bundleToDll[bundle.name] : "unknown")}' assets={bundle.GetAllAssetNames().Length}");
            }
            Plugin.Log.LogDebug($"[Provenance] retroactive bundle sweep ({label}): {attributed} bundle(s) attributed, {unattributed} left unattributed, {deferred.Count} deferred memory/stream bundle(s) drained.");
        }

        internal static bool IsVanillaShaderName(string shaderName) =>
            Plugin._vanillaShaderNames.Contains(shaderName) || Plugin.ValheimShaderNameSet.Contains(shaderName);

        // By the asset paths in the bundle's table of contents, then the loading assembly, then
        // the scanned shaders it ships.
        private static bool AttributeWithoutPath(AssetBundle bundle, string? callingDll)
        {
            if (Plugin._vanillaBundleNames.Contains(bundle.name)) return false;
            HashSet<string> mods = PluginDllNames();
            string? byToc = bundle.GetAllAssetNames()
                .SelectMany(asset => asset.Split('/'))
                .Select(segment => mods.TryGetValue(segment, out string? dll) ? dll : null)
                .FirstOrDefault(dll => dll != null);
            if (byToc != null) { Attribute(bundle, byToc, true, "toc-path"); return true; }
            if (callingDll != null) { Attribute(bundle, callingDll, false, "calling assembly"); return true; }
            string? byShader = bundle.LoadAllAssets<Shader>()
                .Where(s => s != null && !IsVanillaShaderName(s.name))
                .Select(s => Plugin.ModShaderDlls.TryGetValue(s.name, out string? dll) ? dll : null)
                .FirstOrDefault(dll => dll != null);
            if (byShader != null) { Attribute(bundle, byShader, true, "toc-shaders"); return true; }
            Plugin.Log.LogDebug($"[Provenance] bundle '{bundle.name}' left unattributed (no plugin path, TOC match, calling mod or scanned shader).");
            return false;
        }

        private static void Attribute(AssetBundle bundle, string dll, bool fromToc, string how)
        {
            Plugin._bundleToDll[bundle.name] = dll;
            if (fromToc) Plugin._tocAttributedBundles.Add(bundle.name);
            else Plugin._tocAttributedBundles.Remove(bundle.name);
            int roots = 0;
            foreach (string asset in bundle.GetAllAssetNames())
            {
                if (!asset.EndsWith(".prefab", StringComparison.OrdinalIgnoreCase)) continue;
                Plugin._prefabRootToDll[Path.GetFileNameWithoutExtension(asset)] = dll;
                roots++;
            }
            Plugin.Log.LogDebug($"[Provenance] bundle '{bundle.name}' → '{dll}' ({how}); {roots} prefab root(s) from its TOC.");
        }

        // The first assembly on the call stack that is a DLL under BepInEx/plugins, other than
        // this plugin.
        private static string? CallingModDll()
        {
            HashSet<string> mods = PluginDllNames();
            foreach (StackFrame frame in new StackTrace().GetFrames())
            {
                System.Reflection.Assembly? asm = frame.GetMethod()?.DeclaringType?.Assembly;
                if (asm == null || asm == typeof(BundleAttribution).Assembly) continue;
                if (mods.TryGetValue(asm.GetName().Name ?? string.Empty, out string? dll)) return dll;
            }
            return null;
        }

        // Base names of the DLLs under BepInEx/plugins, except this plugin's; read once.
        private static HashSet<string> PluginDllNames()
        {
            if (_pluginDllNames != null) return _pluginDllNames;
            HashSet<string> names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (Directory.Exists(Paths.PluginPath))
                foreach (string dll in Directory.GetFiles(Paths.PluginPath, "*.dll", SearchOption.AllDirectories))
                    names.Add(Path.GetFileNameWithoutExtension(dll));
            names.Remove(typeof(BundleAttribution).Assembly.GetName().Name ?? string.Empty);
            return _pluginDllNames = names;
        }

        private static void ProbeShader(string tag, string context, Shader shader)
        {
            if (shader == null || !IsVanillaShaderName(shader.name)) return;
            List<Shader> same = Resources.FindObjectsOfTypeAll<Shader>().Where(s => s != null && s.name == shader.name).ToList();
            Plugin.Log.LogInfo($"[BindProbe-{tag}] {context} boundId={shader.GetInstanceID()} {DescribeInstances(shader.name, same)}");
        }

        private static string DescribeInstances(string shaderName, List<Shader> instances) =>
            $"shader='{shaderName}' instances={instances.Count} [" + string.Join(", ", instances.Select(s =>
                $"id={s.GetInstanceID()} supported={s.isSupported} canonical={Plugin.CanonicalShaderIds.Contains(s.GetInstanceID())}")) + "]";
    }
}
