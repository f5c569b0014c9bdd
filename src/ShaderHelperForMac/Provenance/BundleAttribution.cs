using System;
using UnityEngine;

namespace ShaderHelperForMac.Provenance
{
    // SKELETON: to be written by the start-and-sweep work.
    internal static class BundleAttribution
    {
        internal static void EmitBaselineSnapshot(string label) => throw new NotImplementedException();
        internal static void RefreshCanonicalShaderIdsFromLoadedAssets() => throw new NotImplementedException();
        internal static void OnBundleLoadedFromFile(AssetBundle? bundle, string path) => throw new NotImplementedException();
        internal static void OnBundleLoadedFromMemoryOrStream(AssetBundle? bundle) => throw new NotImplementedException();
        internal static void OnLoadAssetResult(AssetBundle bundle, UnityEngine.Object result) => throw new NotImplementedException();
        internal static void RetroactiveBundleSweep(string label) => throw new NotImplementedException();
        internal static bool IsVanillaShaderName(string shaderName) => throw new NotImplementedException();
    }
}
