/*
 * Prints a one-shot summary of the plugin's shared static state to both the console and the log.
 * It first gives counts for the fallback shader, canonical shader IDs, DLL groups, material rules,
 * prefix sets and vanilla caches. It then lists the sorted names in each non-empty DLL group. It
 * only reads Plugin's collections, so the output reflects whatever state was last loaded.
 */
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
    internal static void Handle(Plugin instance, Terminal.ConsoleEventArgs args)
    {
        // Each line goes to the console context and to the log, where it gets a [Status] prefix so
        // the two outputs can be matched line for line.
        void Emit(string line)
        {
            args.Context.AddString(line);
            Log.LogInfo("[Status] " + line);
        }

        Emit("ShaderHelperForMac v3.2.4");
        // A null FallbackShader prints "none" instead of throwing.
        Emit($"  Fallback shader:        {FallbackShader?.name ?? "none"}");
        Emit($"  Canonical IDs:          {CanonicalShaderIds.Count}");
        Emit($"  Transparent DLLs:       {_useTransparentDlls.Count}");
        Emit($"  Fallback DLLs:          {_useFallbackDlls.Count}");
        Emit($"  Original DLLs:          {_useOriginalDlls.Count}");
        Emit($"  Transparent mat rules:  {_transparentMatNames.Count} name(s), {_transparentMatSuffixes.Count} suffix(es)");
        Emit($"  Fallback mat rules:     {_fallbackMatNames.Count} name(s), {_fallbackMatSuffixes.Count} suffix(es)");
        Emit($"  Force-fallback prefixes:    {_forceFallbackPrefixSet.Count}");
        Emit($"  Force-transparent prefixes: {_forceTransparentPrefixSet.Count}");
        Emit($"  Hide-renderer mat rules:    {_hideRendererMatNames.Count} name(s), {_hideRendererMatSuffixes.Count} suffix(es)");
        Emit($"  Vanilla shader names:   {_vanillaShaderNames.Count}  (option-3 shaderVanillaByName input)");
        Emit($"  Baseline mat names:     {_baselineMatNames.Count}  (option-3 nameInBaseline input)");
        // The cache counts as present when either baseline material names or vanilla shader names
        // are non-empty; bundle names are shown but do not affect the choice. For example, mats=0
        // and shaders=12 still prints the "cache (...)" form.
        var vanillaSrcLine = (_baselineMatNames.Count > 0 || _vanillaShaderNames.Count > 0)
            ? $"cache (mats={_baselineMatNames.Count}, shaders={_vanillaShaderNames.Count}, bundles={_vanillaBundleNames.Count})"
            : "missing — name-side veto DISARMED; run `shaderhelper capturevanilla` from a clean install";
        Emit($"  Vanilla source:         {vanillaSrcLine}");

        // Per-group DLL lists. Sorted ordinal for stable diffs across reloads.
        if (_useTransparentDlls.Count + _useFallbackDlls.Count + _useOriginalDlls.Count > 0)
        {
            // Each group is checked separately, so an empty group prints no bracket line even when
            // the other groups have entries.
            if (_useTransparentDlls.Count > 0)
                Emit("    Transparent DLLs: [" + string.Join(", ",
                    _useTransparentDlls.OrderBy(d => d, StringComparer.Ordinal)) + "]");
            if (_useFallbackDlls.Count > 0)
                Emit("    Fallback DLLs:    [" + string.Join(", ",
                    _useFallbackDlls.OrderBy(d => d, StringComparer.Ordinal)) + "]");
            if (_useOriginalDlls.Count > 0)
                Emit("    Original DLLs:    [" + string.Join(", ",
                    _useOriginalDlls.OrderBy(d => d, StringComparer.Ordinal)) + "]");
        }
    }
}
