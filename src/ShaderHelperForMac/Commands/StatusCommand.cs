namespace ShaderHelperForMac.Commands;

using System;
using System.Linq;
using static ShaderHelperForMac.Plugin;

/// <summary>
/// Diagnostic summary of mod state: DLL-override counts, mat-rule counts,
/// prefix-force counts, vanilla cache population, baseline cache state.
/// </summary>
internal static class StatusCommand
{
    /// <summary>
    /// Prints counts only. Nothing is changed, so it can be run at any time.
    /// </summary>
    internal static void Handle(Plugin instance, Terminal.ConsoleEventArgs args)
    {
        void ml(string line)
        {
            args.Context.AddString(line);
            Log.LogInfo("[Status] " + line);
        }

        ml("ShaderHelperForMac v3.2.4");
        ml($"  Fallback shader:        {FallbackShader?.name ?? "none"}");
        ml($"  Canonical IDs:          {CanonicalShaderIds.Count}");
        ml($"  Transparent DLLs:       {_useTransparentDlls.Count}");
        ml($"  Fallback DLLs:          {_useFallbackDlls.Count}");
        ml($"  Original DLLs:          {_useOriginalDlls.Count}");
        ml($"  Transparent mat rules:  {_transparentMatNames.Count} name(s), {_transparentMatSuffixes.Count} suffix(es)");
        ml($"  Fallback mat rules:     {_fallbackMatNames.Count} name(s), {_fallbackMatSuffixes.Count} suffix(es)");
        ml($"  Force-fallback prefixes:    {_forceFallbackPrefixSet.Count}");
        ml($"  Force-transparent prefixes: {_forceTransparentPrefixSet.Count}");
        ml($"  Hide-renderer mat rules:    {_hideRendererMatNames.Count} name(s), {_hideRendererMatSuffixes.Count} suffix(es)");
        ml($"  Vanilla shader names:   {_vanillaShaderNames.Count}  (option-3 shaderVanillaByName input)");
        ml($"  Baseline mat names:     {_baselineMatNames.Count}  (option-3 nameInBaseline input)");
        // With both the baseline and the vanilla-name caches empty, the name-based veto has no
        // input, so the status line points to capturevanilla.
        var vanillaSrcLine = (_baselineMatNames.Count > 0 || _vanillaShaderNames.Count > 0)
            ? $"cache (mats={_baselineMatNames.Count}, shaders={_vanillaShaderNames.Count}, bundles={_vanillaBundleNames.Count})"
            : "missing — name-side veto DISARMED; run `shaderhelper capturevanilla` from a clean install";
        ml($"  Vanilla source:         {vanillaSrcLine}");

        // Per-group DLL lists. Sorted ordinal for stable diffs across reloads.
        if (_useTransparentDlls.Count + _useFallbackDlls.Count + _useOriginalDlls.Count > 0)
        {
            if (_useTransparentDlls.Count > 0)
                ml("    Transparent DLLs: [" + string.Join(", ",
                    _useTransparentDlls.OrderBy(d => d, StringComparer.Ordinal)) + "]");
            if (_useFallbackDlls.Count > 0)
                ml("    Fallback DLLs:    [" + string.Join(", ",
                    _useFallbackDlls.OrderBy(d => d, StringComparer.Ordinal)) + "]");
            if (_useOriginalDlls.Count > 0)
                ml("    Original DLLs:    [" + string.Join(", ",
                    _useOriginalDlls.OrderBy(d => d, StringComparer.Ordinal)) + "]");
        }
    }
}
