using System;
using System.Collections.Generic;
using UnityEngine;
using ShaderHelperForMac.Provenance;

namespace ShaderHelperForMac.Commands
{
    /// <summary>
    /// `capturevanilla`: rebuilds the vanilla-baseline cache from what is loaded now — material
    /// names, shader names, bundle names and the game's version. Meant for a clean install; the
    /// next launch loads it.
    /// </summary>
    internal static class CaptureVanillaCommand
    {
        internal static void Handle(Plugin instance, Terminal.ConsoleEventArgs args)
        {
            var matNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (Material mat in Resources.FindObjectsOfTypeAll<Material>())
            {
                if (mat == null || mat == Plugin._transparentMat || mat == Plugin._fallbackMat) continue;
                matNames.Add(Plugin.StripInstance(mat.name));
            }
            var shaderNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (Shader shader in Resources.FindObjectsOfTypeAll<Shader>())
                if (shader != null) shaderNames.Add(shader.name);
            var bundleNames = new HashSet<string>(StringComparer.Ordinal);
            foreach (AssetBundle bundle in AssetBundle.GetAllLoadedAssetBundles())
                if (bundle != null) bundleNames.Add(bundle.name);
            string? version = VanillaBaselineCache.GetValheimVersionViaReflection();

            // The scan found mod shaders: this install is not clean, so their names are captured too.
            if (Plugin.ModShaderDlls.Count > 0)
                args.Context.AddString($"ShaderHelperForMac: WARNING — {Plugin.ModShaderDlls.Count} mod shader(s) were found in BepInEx/plugins; " +
                    "their materials are captured as vanilla. Capture from a clean install (only ShaderHelperForMac installed).");
            string path = VanillaBaselineCache.Save(Plugin.ConfigDir, matNames, bundleNames, shaderNames, version);
            string summary = $"ShaderHelperForMac: vanilla baseline captured — {matNames.Count} material(s), {shaderNames.Count} shader(s), " +
                $"{bundleNames.Count} bundle(s), Valheim '{version ?? "unknown"}' → {path}";
            Plugin.Log.LogInfo("[VanillaCache] " + summary);
            args.Context.AddString(summary);
            args.Context.AddString("Quit, restore your mod DLLs and relaunch: the next start loads this cache.");
        }
    }
}
