/*
 * Acts as the BepInEx entry point and the shared static state for the shader-replacement plugin.
 * That state includes the rule sets read from the per-mod text files, the tables that tie bundles,
 * shaders and prefab roots to the mod DLLs that loaded them, the vanilla baseline sets, and the
 * config entries, which are exposed as static properties with built-in fallbacks. Awake fills this
 * state in a fixed order: bind config, snapshot the bundles already loaded, merge the cached
 * baseline, decide whether sweeps are disabled, scan plugins for mod shaders, load the rule files,
 * start a file watcher, and hook scene loads. Each scene load then starts either the one-time init
 * coroutine or a sweep coroutine on this component. Most other members delegate directly to
 * ReplacementCore, MaterialClassifier, ActionResolver, BundleAttribution, PatchBatch, ConfigLoader
 * and SweepCoordinator, which read and write the static fields declared here.
 */
using System;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;
using ShaderHelperForMac.Config;
using ShaderHelperForMac.Shaders;
using ShaderHelperForMac.Sweep;
using ShaderHelperForMac.Provenance;
using ShaderHelperForMac.Replacement;
using ShaderHelperForMac.Diagnostics;
using ShaderHelperForMac.Commands;

namespace ShaderHelperForMac
{
/// <summary>
/// BepInEx reads these three constants to identify and load the plugin, so they must stay
/// compile-time constants.
/// </summary>
[BepInPlugin(PluginGuid, PluginName, PluginVersion)]
public class Plugin : BaseUnityPlugin
{
    /// <summary>
    /// BepInEx names this plugin's .cfg file after the GUID, so changing the GUID starts users on a
    /// fresh config file with every entry back at its default.
    /// </summary>
    public const string PluginGuid    = "aaa.jalvalix.shaderhelperformac";
    /// <summary>
    /// Also names the config subdirectory through ConfigDir, so renaming the plugin moves where the
    /// rule .txt files and the baseline cache are read from.
    /// </summary>
    public const string PluginName    = "ShaderHelperForMac";
    public const string PluginVersion = "3.2.4";

    /// <summary>
    /// Stays unset until Awake assigns the BepInEx Logger, so static helpers must not log before
    /// Awake has run.
    /// </summary>
    internal static ManualLogSource Log { get; private set; } = null!;
    /// <summary>
    /// Instance and _instance are both assigned in Awake; the config-backed static properties read
    /// _instance and use their literal defaults while it is still null.
    /// </summary>
    internal static Plugin? Instance { get; private set; } = null;
    private static Plugin? _instance;

    // ── Config directory ──────────────────────────────────────────────────────
    // Active location: BepInEx/config/ShaderHelperForMac/
    internal static string ConfigDir => Path.Combine(Paths.ConfigPath, PluginName);

    // ── Config file names ─────────────────────────────────────────────────────
    internal static readonly string UseTransparentShaderFile = "usetransparentshader.txt";
    internal static readonly string UseFallbackShaderFile    = "usefallbackshader.txt";
    internal static readonly string UseOriginalShaderFile    = "useoriginalshader.txt";

    // ── Mutable runtime state ─────────────────────────────────────────────────
    internal static HashSet<string> _useTransparentDlls = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// ShouldReplace checks the three DLL sets against the DLL that owns a shader; membership in
    /// _useOriginalDlls returns false before the fallback and transparent sets are consulted, so a
    /// DLL listed in several sets keeps its original shaders.
    /// </summary>
    internal static HashSet<string> _useFallbackDlls    = new(StringComparer.OrdinalIgnoreCase);
    internal static HashSet<string> _useOriginalDlls    = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Exact material-name rules use case-insensitive hash lookup, so "Blade" and "blade" are the
    /// same entry and duplicates collapse.
    /// </summary>
    internal static HashSet<string> _transparentMatNames  = new(StringComparer.OrdinalIgnoreCase);
    internal static HashSet<string> _fallbackMatNames     = new(StringComparer.OrdinalIgnoreCase);
    internal static HashSet<string> _originalMatNames     = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Suffix rules are plain lists with no comparer, so they keep their insertion order and can
    /// hold duplicates.
    /// </summary>
    internal static List<string>    _transparentMatSuffixes = new();
    internal static List<string>    _fallbackMatSuffixes   = new();

    /// <summary>
    /// The force-fallback and force-transparent material rules use the same split as above: exact
    /// names in case-insensitive sets, suffixes in ordered lists.
    /// </summary>
    internal static HashSet<string> _forceFallbackMatNames      = new(StringComparer.OrdinalIgnoreCase);
    internal static List<string>    _forceFallbackMatSuffixes   = new();
    internal static HashSet<string> _forceTransparentMatNames   = new(StringComparer.OrdinalIgnoreCase);
    internal static List<string>    _forceTransparentMatSuffixes = new();

    /// <summary>
    /// IsForceFallback and IsForceTransparent scan these prefixes with case-insensitive StartsWith;
    /// the set comparer only removes duplicate prefixes.
    /// </summary>
    internal static HashSet<string> _forceFallbackPrefixSet    = new(StringComparer.OrdinalIgnoreCase);
    internal static HashSet<string> _forceTransparentPrefixSet = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Holds Unity instance IDs, which are valid only for the current session, so this set is never
    /// meaningful across launches.
    /// </summary>
    internal static readonly HashSet<int> _forceReplacedMaterialIds = new();

    /// <summary>
    /// All three override tables are keyed by material name, ignoring case; property values are
    /// kept as raw strings, and keyword entries pair a keyword name with its on/off state.
    /// </summary>
    internal static Dictionary<string, string>    _matShaderOverrides = new(StringComparer.OrdinalIgnoreCase);
    internal static Dictionary<string, List<(string PropName, string Value)>>     _matShaderPropertyOverrides = new(StringComparer.OrdinalIgnoreCase);
    internal static Dictionary<string, List<(string KeyName, bool Enabled)>>      _matShaderKeywordOverrides  = new(StringComparer.OrdinalIgnoreCase);

    // Per-material renderer hiding rules.
    internal static HashSet<string> _hideRendererMatNames    = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Like the other suffix rules, hide-renderer suffixes are kept in insertion order and are not
    /// deduplicated.
    /// </summary>
    internal static List<string>    _hideRendererMatSuffixes = new();

    // ── Bundle-name → loading-mod attribution ─────────────────────────────────
    internal static readonly Dictionary<string, string> ModShaderDlls   = new();
    /// <summary>
    /// ModShaderDlls, declared just above, uses the default ordinal comparer, unlike these tables.
    /// Shader-name lookups in ShouldReplace therefore must match case exactly. Awake fills it
    /// through ShaderScanner.ScanPlugins, and its distinct values are the DLL names that ship
    /// shaders.
    /// </summary>
    internal static readonly Dictionary<string, string> _bundleToDll    = new(StringComparer.OrdinalIgnoreCase);
    internal static readonly HashSet<string>            _tocAttributedBundles = new(StringComparer.OrdinalIgnoreCase);
    internal static readonly Dictionary<string, string> _prefabRootToDll = new(StringComparer.OrdinalIgnoreCase);

    // ── Shader names ──────────────────────────────────────────────────────────
    // Priority-ordered Valheim-compatible shader lists.
    internal static readonly string[] FallbackChain = new[]
    {
        "Custom/Creature",
        "Custom/Piece",
    };
    /// <summary>
    /// Ordered by priority like FallbackChain: an earlier entry is preferred to a later one when
    /// both are available.
    /// </summary>
    internal static readonly string[] TransparentChain = new[]
    {
        "Particles/Standard Unlit",
        "Legacy Shaders/Particles/Alpha Blended",
        "Particles/Standard Surface2",
        "Sprites/Default",
        "UI/Default",
    };

    /// <summary>
    /// Stores shader instance IDs rather than names, so two loaded shaders that share a name remain
    /// distinct entries.
    /// </summary>
    internal static readonly HashSet<int> CanonicalShaderIds = new();

    // Bundle names captured at Awake (plus cached vanilla bundle names).
    internal static readonly HashSet<string> _vanillaBundleNames =
        new(StringComparer.Ordinal);

    // Memory/stream bundles deferred for retroactive tagging at ZNetScene.Awake.
    internal static readonly List<AssetBundle> _deferredMemoryStreamBundles = new();
    /// <summary>
    /// Awake sets this after the pre-Awake snapshot and the cache merge. It is therefore true only
    /// when no bundle was loaded before Awake and the cache contributed no bundle names.
    /// </summary>
    internal static bool _awakeVanillaSnapshotEmpty = false;
    internal static bool _zNetSceneAwakeFired = false;

    // Prefab roots owned by mods. Materials under one of these names are
    // admitted into _prefabScopedModMatIds by PopulateLane5FromSceneWalk.
    internal static readonly HashSet<string> _modPrefabRootNames = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// PopulateLane5FromSceneWalk clears and rebuilds this set on every call, so it reflects only
    /// the most recent walk.
    /// </summary>
    internal static readonly HashSet<int> _prefabScopedModMatIds = new();

    // Materials observed under a ParticleSystemRenderer.
    internal static readonly HashSet<int> _particleRendererMatIdHints = new();

    /// <summary>
    /// Keyed by material instance ID. The tuple fields are unnamed, so every writer and reader must
    /// agree on their positional order.
    /// </summary>
    internal static readonly Dictionary<int, (bool, Color, Texture, bool)> _originalEmissionByMat = new();

    // Vanilla baseline loaded from the cache file.
    internal static readonly HashSet<string> _baselineMatNames   = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Filled only from the cache in Awake. Together with _baselineMatNames it decides
    /// _sweepDisabled: the sweep is disabled only when both sets are empty.
    /// </summary>
    internal static readonly HashSet<string> _vanillaShaderNames = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// The array keeps its written order for anything that lists or enumerates it; membership tests
    /// go through ValheimShaderNameSet.
    /// </summary>
    internal static readonly string[] ValheimShaderNames = new[]
    {
        "Custom/Piece", "Custom/Creature", "Custom/Vegetation", "Custom/StaticRock", "Custom/Lit",
        "Custom/LitParticles", "Custom/FlowOpaque", "Custom/Billboard", "Custom/DistantLod", "Custom/WaterLily",
        "Custom/Trilinear", "Custom/Decal", "Custom/Cliff", "Custom/Skybox", "Custom/Distortion",
        "Custom/Player", "Custom/Blob", "Custom/Bonemass", "Custom/Grass", "Custom/Heightmap",
        "Custom/Rug", "Custom/ShadowBlob", "Custom/Tar", "Custom/Trilinearmap", "Custom/Yggdrasil",
        "Custom/Yggdrasil_root", "Custom/Water", "Custom/WaterBottom", "Custom/WaterMask", "Custom/Clouds",
        "Custom/Flow", "Custom/SkyboxProcedural", "Custom/SkyObject", "Custom/icon", "Custom/LitGui",
        "Custom/mapshader", "Custom/UI/AntiAliasedCircle", "Custom/UI_BGBlur", "Custom/AlphaParticle",
        "Custom/Gradient Mapped Particle (Unlit)", "Custom/Mesh Flipbook Particle", "Custom/Particle (Unlit)",
        "Custom/ParticleDecal", "Particles/Standard Unlit2", "Particles/Standard Surface2", "Standard TwoSided",
        "FX/Glass/Stained BumpDistort", "FX/Glass/Stained", "Unlit/Lighting", "ToonDeferredShading",
        "ToonDeferredShading2017", "Earthquake/Tree", "Earthquake/Leaf", "Hovl/Particles/Additive",
        "Hovl/Particles/AlphaBlend",
    };
    /// <summary>
    /// Built once from the array when the type initializes, so later changes to array elements
    /// would not reach the set; lookups ignore case.
    /// </summary>
    internal static readonly HashSet<string> ValheimShaderNameSet = new(ValheimShaderNames, StringComparer.OrdinalIgnoreCase);

    internal static readonly string[] UnityBuiltInShaderNames = new[]
    {
        "Standard", "Standard (Specular setup)", "Standard (Roughness setup)", "Sprites/Default", "Sprites/Mask",
        "UI/Default", "UI/DefaultFont", "UI/Unlit/Text", "UI/Unlit/Transparent", "Unlit/Color", "Unlit/Texture",
        "Unlit/Transparent", "Unlit/Transparent Cutout", "Diffuse", "Mobile/Diffuse", "Transparent/Diffuse",
        "VertexLit", "Mobile/VertexLit", "Legacy Shaders/Particles/Alpha Blended", "Legacy Shaders/Particles/Additive",
        "Legacy Shaders/Particles/Additive (Soft)", "Legacy Shaders/Particles/Multiply",
        "Legacy Shaders/Particles/VertexLit Blended", "Particles/Standard Unlit", "Particles/Standard Surface",
        "TextMeshPro/Distance Field", "TextMeshPro/Distance Field (Surface)", "TextMeshPro/Distance Field Overlay",
        "TextMeshPro/Distance Field SSD", "TextMeshPro/Mobile/Distance Field",
        "TextMeshPro/Mobile/Distance Field - Masking", "TextMeshPro/Mobile/Distance Field Overlay",
        "TextMeshPro/Bitmap", "TextMeshPro/Mobile/Bitmap", "TextMeshPro/Sprite", "GUI/Text Shader",
    };
    /// <summary>
    /// A case-insensitive copy of the array above, made at type initialization in the same way.
    /// </summary>
    internal static readonly HashSet<string> UnityBuiltInShaderNameSet = new(UnityBuiltInShaderNames, StringComparer.OrdinalIgnoreCase);

    // ── Diagnostics ───────────────────────────────────────────────────────────
    internal bool _initialized;
    internal bool _sweepRunning;

    /// <summary>
    /// Set once in Awake from the emptiness of the baseline sets.
    /// </summary>
    internal static bool  _sweepDisabled             = false;
    /// <summary>
    /// Holds the version string read from the cache until CheckCachedVanillaCacheVersionDrift
    /// consumes and clears it.
    /// </summary>
    internal static string? _cachedValheimVersionForDriftCheck = null;

    internal static int _consecutiveSweepSkips = 0;

    // Set before a manual sweep so the periodic skip-gate does not suppress it.
    internal static bool _forceNextPeriodicSweep = false;

    // ── Config entries ────────────────────────────────────────────────────────
    private ConfigEntry<float>? _cfgPeriodicSweepInterval;
    /// <summary>
    /// The entry fields are null until Awake binds them, which is why the static properties below
    /// reach them through the null-conditional _instance.
    /// </summary>
    private ConfigEntry<string>? _cfgBridgeTraceMatNames;
    private ConfigEntry<bool>? _cfgSweepProgressTrace;
    private ConfigEntry<bool>? _cfgVanillaRebindEnabled;
    private ConfigEntry<bool>? _cfgPreserveAdditiveParticles;
    private ConfigEntry<bool>? _cfgHunFXAutoDefault;
    private ConfigEntry<bool>? _cfgPieceMeshAutoDefault;
    private ConfigEntry<string>? _cfgParticleAutoDefaultTarget;
    private ConfigEntry<bool>? _cfgRepairInternalErrorShader;
    private ConfigEntry<bool>? _cfgTrailProbe;
    private ConfigEntry<bool>? _cfgDiagnosticProbes;
    private ConfigEntry<bool>? _cfgAutoPolishMetallic;
    private ConfigEntry<bool>? _cfgAutoPolishEquippedMetal;
    private ConfigEntry<bool>? _cfgAutoPolishUseGlossmap;
    private ConfigEntry<float>? _cfgAutoPolishMetalGloss;
    private ConfigEntry<float>? _cfgAutoPolishGlossiness;
    private ConfigEntry<float>? _cfgAutoPolishMetalAmount;

    /// <summary>
    /// Falls back to 30 seconds only while no plugin instance exists; once Awake has bound the
    /// entry, the persisted value applies, which defaults to 600.
    /// </summary>
    internal static float PeriodicSweepInterval => _instance?._cfgPeriodicSweepInterval.Value ?? 30f;

    /// <summary>
    /// Re-parses the config string and allocates a new set on every read, so a caller that checks
    /// many materials should read it once and keep the result.
    /// </summary>
    internal static HashSet<string> BridgeTraceMatNames
    {
        get
        {
            string raw = _instance?._cfgBridgeTraceMatNames.Value ?? string.Empty;
            HashSet<string> names = new(StringComparer.OrdinalIgnoreCase);
            // An empty or whitespace-only setting yields an empty set, which leaves the trace off.
            if (string.IsNullOrWhiteSpace(raw)) return names;
            // Example: the raw value " a, ,B " splits into " a", " " and "B ", which trim to "a",
            // "" and "B". The empty piece is dropped, giving {a, B}, and a lookup of "b" matches
            // because the set ignores case.
            foreach (string part in raw.Split(','))
            {
                string trimmed = part.Trim();
                if (trimmed.Length > 0) names.Add(trimmed);
            }
            return names;
        }
    }

    /// <summary>
    /// The literal after ?? applies only when the plugin instance or its entry is missing; after
    /// Awake each property returns the entry's persisted value.
    /// </summary>
    internal static bool SweepProgressTrace        => _instance?._cfgSweepProgressTrace?.Value ?? false;
    internal static bool VanillaRebindEnabled      => _instance?._cfgVanillaRebindEnabled?.Value ?? true;
    internal static bool PreserveAdditiveParticles => _instance?._cfgPreserveAdditiveParticles?.Value ?? false;
    internal static bool HunFXAutoDefault          => _instance?._cfgHunFXAutoDefault?.Value ?? true;
    internal static bool PieceMeshAutoDefault      => _instance?._cfgPieceMeshAutoDefault?.Value ?? true;
    /// <summary>
    /// An empty string is both the no-instance fallback and the value that turns the particle
    /// auto-default off.
    /// </summary>
    internal static string ParticleAutoDefaultTarget => _instance?._cfgParticleAutoDefaultTarget?.Value ?? string.Empty;
    internal static bool AutoPolishMetallic        => _instance?._cfgAutoPolishMetallic?.Value ?? false;
    internal static bool AutoPolishEquippedMetal   => _instance?._cfgAutoPolishEquippedMetal?.Value ?? true;
    internal static float AutoPolishMetalAmount    => _instance?._cfgAutoPolishMetalAmount?.Value ?? 1f;
    internal static bool AutoPolishUseGlossmap     => _instance?._cfgAutoPolishUseGlossmap?.Value ?? true;
    internal static float AutoPolishMetalGloss     => _instance?._cfgAutoPolishMetalGloss?.Value ?? 0.7f;
    internal static float AutoPolishGlossiness     => _instance?._cfgAutoPolishGlossiness?.Value ?? 0.9f;
    internal static bool RepairInternalErrorShader => _instance?._cfgRepairInternalErrorShader?.Value ?? true;
    internal static bool TrailProbe                => _instance?._cfgTrailProbe?.Value ?? false;
    internal static bool DiagnosticProbes          => _instance?._cfgDiagnosticProbes?.Value ?? false;

    /// <summary>
    /// Static and starts out false until some writer sets it.
    /// </summary>
    internal static bool _transparentShaderIsParticleCapable { get; set; }

    // ── Static helpers ────────────────────────────────────────────────────────
    internal static string? _valheimDataPath;
    /// <summary>
    /// GetReplacementShader returns this material's shader for the Transparent action, so that
    /// action yields null until the material has been built.
    /// </summary>
    internal static Material? _transparentMat;
    internal static Material? _fallbackMat;
    /// <summary>
    /// Returned as-is for the Fallback action, so callers must handle null until it has been
    /// resolved.
    /// </summary>
    internal static Shader? FallbackShader { get; set; }

    /// <summary>
    /// Removes stacked suffixes in a loop: "Sword(Clone)(Clone)" becomes "Sword". The match is
    /// ordinal and touches nothing else, so "Sword (Clone)" becomes "Sword " with its trailing
    /// space kept.
    /// </summary>
    internal static string StripCloneSuffix(string name)
    {
        while (name.EndsWith("(Clone)", StringComparison.Ordinal))
            name = name.Substring(0, name.Length - "(Clone)".Length);
        return name;
    }

    // Admits every material on a renderer that sits under a declared mod prefab root.
    internal static void PopulateLane5FromSceneWalk()
    {
        // Clearing first ensures IDs from an earlier walk never survive; when no prefab roots are
        // declared the set is left empty.
        _prefabScopedModMatIds.Clear();
        if (_modPrefabRootNames.Count == 0) return;

        int rendererCount = 0;
        int matCount = 0;
        // FindObjectsOfTypeAll also returns inactive renderers and renderers on loaded prefab
        // assets that are not in any scene, so materials on prefabs that were never spawned are
        // admitted too.
        foreach (Renderer r in Resources.FindObjectsOfTypeAll<Renderer>())
        {
            if (r == null) continue;

            bool underModRoot = false;
            // Starts at the renderer's own transform, so a renderer whose GameObject carries the
            // root name counts, then climbs parent by parent to the top.
            for (Transform t = r.transform; t != null; t = t.parent)
            {
                // Stripping the clone suffix lets spawned copies such as "MyPrefab(Clone)" match
                // the declared root "MyPrefab".
                if (_modPrefabRootNames.Contains(StripCloneSuffix(t.name)))
                {
                    underModRoot = true;
                    break;
                }
            }
            if (!underModRoot) continue;

            rendererCount++;
            // sharedMaterials reads the assigned materials without creating per-renderer
            // instances.
            foreach (Material m in r.sharedMaterials)
            {
                // Add returns false for an ID already present, so matCount counts distinct
                // materials: two renderers sharing one material give rendererCount 2 and matCount
                // 1.
                if (m != null && _prefabScopedModMatIds.Add(m.GetInstanceID()))
                    matCount++;
            }
        }

        // Logs only when at least one renderer matched, so a walk that found nothing stays silent.
        if (rendererCount > 0)
            Log.LogDebug($"[Provenance] Lane-5 prefab scope: {rendererCount} renderer(s) under declared [prefab] ancestor(s), admitting {matCount} material instance(s)");
    }

    // Warns once if the cached baseline was produced for a different game version.
    internal static void CheckCachedVanillaCacheVersionDrift()
    {
        // Null means either that the cache had no version or that the check has already run this
        // session.
        if (_cachedValheimVersionForDriftCheck == null) return;

        string? current = VanillaBaselineCache.GetValheimVersionViaReflection();
        // Ordinal comparison: a null current version against a non-null cached one counts as drift
        // and warns.
        if (!string.Equals(_cachedValheimVersionForDriftCheck, current, StringComparison.Ordinal))
        {
            Log.LogWarning(
                $"[VanillaCache] version drift: cache was produced for Valheim '{_cachedValheimVersionForDriftCheck}' " +
                $"but this install reports '{current}'. Keeping the cache loaded; if you observe vanilla materials being " +
                "replaced, run `shaderhelper capturevanilla` from a clean install to refresh.");
        }
        // Cleared whether or not the versions matched, so the comparison happens at most once per
        // loaded cache.
        _cachedValheimVersionForDriftCheck = null;  // one-shot — don't re-warn next time
    }

    // ─────────────────────────────────────────────────────────────────────────
    //  Awake
    //  Binds config, snapshots already-loaded bundles, loads the vanilla
    //  baseline, scans plugins, loads config files and hooks scene loads.
    // ─────────────────────────────────────────────────────────────────────────
    private void Awake()
    {
        // Both instance references and the logger are set before anything else in Awake, because
        // the config properties and the later steps depend on them.
        Instance = this;
        _instance = this;
        Plugin.Log = Logger;

        // Paired with the "Awake-End" snapshot at the end of Awake, bracketing everything Awake
        // loads or attributes.
        BundleAttribution.EmitBaselineSnapshot("Awake-Start");

        // ── Build config entries ──
        _cfgPeriodicSweepInterval = Config.Bind(
            "General",
            "Periodic Sweep Interval",
            600f,
            "How often (in seconds) to re-sweep all materials. The periodic sweep is now a safety net for unobserved " +
            "bundle-load / prefab-spawn events; the primary mechanisms are Harmony postfixes on ZNetScene.Awake, " +
            "Location.Awake, AssetBundle.Load*, VisEquipment.AttachItem, and the scene-load handler. Default raised " +
            "to 600 s in v3.0.63 because the v2.1.17 admission-epoch skip-gate already short-circuits every periodic " +
            "sweep on a stable scene; the cadence only matters when the safety cap (10 consecutive skips) forces a " +
            "full sweep. Lower this (e.g. 120 or 30) if you run VFX-heavy mods that spawn materials frequently and " +
            "you observe pink materials between sweeps. Set to 0 to disable the periodic timer entirely.");

        // Config.Bind returns the value already stored in the .cfg when the section and key exist,
        // and the default applies only when the key is absent. Renaming a section or key string
        // therefore orphans the user's saved setting.
        _cfgBridgeTraceMatNames = Config.Bind(
            "Diagnostics",
            "Bridge Trace Mat Names",
            "",
            "Diagnostic-only. Comma-separated list of material base names (case-insensitive, after StripInstance " +
            "normalization). When a material's name is in this list, BridgeMaterialProperties emits one " +
            "[BridgeTrace] log line per bridge call with the source _EmissionColor, IsHdrEmission result, " +
            "_EMISSION keyword state, and HasEmissiveIntent result. Empty disables the trace (default). " +
            "Used to gather evidence for the v3.0.7 emission-bridge timing investigation; see LESSONS_LEARNED.md " +
            "and CHANGELOG v3.0.7. Pure read-only observation — does not affect any gate, sweep, or resolver decision.");

        // Read through the SweepProgressTrace property.
        _cfgSweepProgressTrace = Config.Bind(
            "Diagnostics",
            "Sweep Progress Trace",
            false,
            "Diagnostic-only. When true, SweepMaterialsCoroutine emits one [SweepProgress] log line per " +
            "SweepBatchSize (=100) renderer batch, reporting per-batch wall-clock, cumulative sweep time, " +
            "renderer index, mats processed, and replacement count. Used to identify where periodic-sweep " +
            "wall-clock cost is concentrated when investigating frame-time stutter. Default false; enable " +
            "for one diagnostic session, then disable. Pure read-only observation — does not affect any " +
            "gate, sweep decision, or resolver outcome. See CHANGELOG v3.0.16.");

        // Read through VanillaRebindEnabled, whose fallback before binding is also true.
        _cfgVanillaRebindEnabled = Config.Bind(
            "Diagnostics",
            "Vanilla Rebind Enabled",
            true,
            "When true (DEFAULT), TryReplaceMaterial rebinds any material to the canonical Unity instance of its vanilla-named shader, ONCE per material per session, " +
            "AND ONLY when the material is on a ParticleSystemRenderer this sweep. Fixes the dropped-item particle indicator (item_particle on Magic_Supremacy drops) without re-introducing " +
            "the v2.1.27-class weapon flicker that v3.0.27's unscoped rebind caused. Set to false to disable the rebind entirely (restoring v3.0.28 behaviour: item_particle renders pink on " +
            "dropped items, but no weapon flicker risk). The flag is provided as a kill-switch only — flipping to false is intended for users who observe regressions on materials this rebind " +
            "class shouldn't have touched. See CHANGELOG v3.0.30 for the v3.0.29 evidence and v3.0.30 design.");

        // Bound with a default of true, which applies only when the .cfg has no value for this key
        // yet.
        _cfgPreserveAdditiveParticles = Config.Bind(
            "Diagnostics",
            "Preserve Additive Particles",
            true,   // v3.1.33 — default flipped false → true (additive preservation validated in-game v3.1.32)
            "Default ON (v3.1.33). When true, a gate-admitted mod material whose current shader is already a supported additive / alpha-blended particle shader " +
            "(e.g. 'Legacy Shaders/Particles/Additive', 'Particles/Standard Unlit') AND has no hard mat:/suffix: rule is LEFT ON ITS OWN SHADER instead of being " +
            "routed through the aggressive-family Fallback bind to Custom/Creature (which drops the additive _TintColor/_InvFade controls — the flame_TW 'good " +
            "look' loss). This reproduces, without a rule, what '[useshader] Legacy Shaders/Particles/Additive' achieves. Any user [forcefallback]/" +
            "[forcetransparent]/[useshader] rule still wins (the branch is gated on no-hard-rule). Vanilla materials are unaffected (the provenance veto runs first). " +
            "The v3.1.32 default-OFF opt-in was validated in-game (2165 [PreserveAdditive] fires across 36 distinct VFX materials on 4 shader families, zero solid " +
            "geometry caught) and flipped to default-ON in v3.1.33. Set to false to disable the preservation branch and route additive particles through the " +
            "aggressive-family Fallback. See CHANGELOG v3.1.32 + v3.1.33.");

        // Read through HunFXAutoDefault; the bound default and the no-instance fallback are both
        // true.
        _cfgHunFXAutoDefault = Config.Bind(
            "Diagnostics",
            "HunFX Auto Default",
            true,
            "Default ON (v3.1.54, validated in-game). When true, a gate-admitted mod material whose current shader is in the 'HunFX/' family " +
            "(the HunFX VFX shader pack — bursts / fire / embers / slashes, shader names 'HunFX/SH_HunFX_common', 'HunFX/SH_HunFX_simple', etc.) " +
            "is automatically bridged to 'Legacy Shaders/Particles/Additive' — the same target users hand-write '[useshader]' rules for on these " +
            "materials, applied automatically. This branch runs BEFORE the [useshader] consumption block, so it decides purely from the material's " +
            "shader identity and ignores any [useshader] rule for HunFX materials by construction. Vanilla materials are unaffected (the provenance " +
            "veto runs first). The v3.1.53 default-OFF opt-in was validated in-game (449 [HunFXAutoDefault] fires across 51 distinct VFX materials " +
            "on 3 HunFX shaders, all landing Additive, zero solid geometry caught) and flipped to default-ON in v3.1.54. Set to false to disable " +
            "the auto-default and route HunFX materials through the aggressive-family Fallback (or your own [useshader] rules). See CHANGELOG " +
            "v3.1.53 + v3.1.54.");

        // Read through PieceMeshAutoDefault; the bound default and the no-instance fallback are
        // both true.
        _cfgPieceMeshAutoDefault = Config.Bind(
            "Diagnostics",
            "Piece Mesh Auto Default",
            true,
            "Default ON (v3.2.2, validated in-game). When true, a gate-admitted mod material whose current shader is " +
            "exactly 'Custom/Piece' AND whose name is NOT in the vanilla baseline AND that has no hard mat:/suffix: rule " +
            "is automatically bridged to 'Custom/Creature' — the same target users hand-write '[useshader] mat:<name> " +
            "\"Custom/Creature\"' rules for on mod mesh weapons / armor / props (e.g. AscendedArsenal's Daveblade set, " +
            "HipLantern_mat, ClawMaterialBaseBlue). Such materials ship authored on a bundle copy of Custom/Piece that the " +
            "plugin's canonical-ID skip leaves on action=Original, where they flicker / show offset pieces on Metal; " +
            "Custom/Creature is the proven fix. Any user [forcefallback]/[forcetransparent]/[useshader] hard rule still " +
            "wins (the branch is gated on no-hard-rule). Vanilla pieces are unaffected (the provenance veto runs first " +
            "AND the branch additionally requires the material name be absent from the vanilla baseline). The v3.2.1 " +
            "default-OFF opt-in was validated in-game (vanilla-leaks=0 across 10987 live materials via `shaderhelper " +
            "checkredesign`, and the first toggle+sweep fixed the flicker and mis-alignment on the affected mod mesh " +
            "materials) and flipped to default-ON in v3.2.2. Set to false to disable the auto-default and route " +
            "Custom/Piece mod materials through their original binding (or your own [useshader] rules). See CHANGELOG " +
            "v3.2.1 + v3.2.2.");

        // The persisted key "Particle Creature Auto Default Target" is the identity on disk, not
        // the field name; the static fallback before binding is an empty string, which means off.
        _cfgParticleAutoDefaultTarget = Config.Bind(
            "Diagnostics",
            "Particle Creature Auto Default Target",
            "Legacy Shaders/Particles/Alpha Blended",
            "Target Legacy particle shader for mod ParticleSystemRenderer materials that the plugin observes on the " +
            "canonical 'Custom/Creature' shader (the GnistaGold case — a mod VFX material the canonical-ID skip " +
            "otherwise leaves on action=Original, where it renders wrong on Metal). The user's empirical rule: 'no " +
            "particle system renderer from a mod ever works on Custom/Creature.' This box automates the ~30 hand-written " +
            "[useshader] particle rules across the per-mod txts. VALUES: leave EMPTY to disable the auto-default " +
            "entirely (such materials are left exactly as-is); set to 'Legacy Shaders/Particles/Alpha Blended' (the " +
            "default — softer blend, safe for smoke / fog / dust / sparks) or 'Legacy Shaders/Particles/Additive' " +
            "(brighter, best for glows / embers / magic) to bridge every such material to that shader. Any other " +
            "non-empty value is treated as a typo and ignored (the branch logs one warning and stays inert). " +
            "Materials with their own [useshader]/[forcefallback]/[forcetransparent] hard rule are never touched (the " +
            "rule wins). Vanilla materials are never touched (the provenance veto + the not-in-baseline guard run " +
            "first). See CHANGELOG v3.2.3.");

        // Read through RepairInternalErrorShader; the bound default and the fallback are both
        // true.
        _cfgRepairInternalErrorShader = Config.Bind(
            "Diagnostics",
            "Repair Internal Error Shader",
            true,
            "Default ON. When true, a material whose runtime shader is Unity's 'Hidden/InternalErrorShader' placeholder " +
            "(the magenta error shader Unity substitutes when a real shader fails to compile or load on Metal) is " +
            "admitted to the sweep and bound to the Fallback shader (Custom/Creature) so it renders visibly instead of " +
            "staying pink. Set to false to leave such materials magenta — the opt-in 'show me the pink items that were " +
            "on this shader' diagnostic: both recognition sites (MaterialClassifier.NeedsReplacement and " +
            "ActionResolver.ResolveByShaderName) fall through, and because 'Hidden/' is on the safe-shader prefix list " +
            "NeedsReplacement returns false, leaving the material on its error-shader binding. This is a sweep-side " +
            "filter toggle, NOT a provenance-gate change — vanilla materials rendering correctly are never affected " +
            "(their shader is not Hidden/InternalErrorShader). See CHANGELOG v3.1.34.");

        // Read through TrailProbe, which is false both by default and before binding.
        _cfgTrailProbe = Config.Bind(
            "Diagnostics",
            "Trail Probe",
            false,   // default OFF — diagnostic only; enable to name the vanilla sweep trail material
            "Diagnostic-only (default OFF). When true, a read-only Harmony postfix on Valheim's MeleeWeaponTrail.Start " +
            "emits one [TrailProbe] log line per weapon-trail component as it is created, reporting the trail " +
            "material's name + shader + the owning GameObject path. The vanilla weapon swing/sweep trail is a " +
            "runtime-generated mesh on a detached GameObject('Trail') with a MeshRenderer — NOT a TrailRenderer, NOT a " +
            "particle — so it cannot be named by `nearby` / `capture` / `watchr` or by the offline bundle tools. " +
            "Enable this, swing a weapon, then read the [TrailProbe] lines in LogOutput.log to get the material name. " +
            "Pure read-only observation — mutates no material, renderer, gate, sweep, resolver, or cache. Disable when " +
            "done. See CHANGELOG v3.1.56.");

        // Read through DiagnosticProbes, which is false both by default and before binding.
        _cfgDiagnosticProbes = Config.Bind(
            "Diagnostics",
            "Diagnostic Probes",
            false,
            "Diagnostic-only (default OFF). When true, the [BindProbe-*] shader-collision diagnostics in the " +
            "bundle-load / Awake paths (OnLoadAsset, MaterialLoad, GameObjectMaterial, ShaderLoad, Baseline, " +
            "RetroactiveSweep) emit [BindProbe-*] LogInfo lines and run their Resources.FindObjectsOfTypeAll<Shader>() " +
            "peer-count scans. These are pure read-only observation used to localize vanilla-shader-name collisions " +
            "during development; they mutate no material, gate, sweep, resolver, baseline, or cache state. Left OFF, " +
            "the plugin skips the scan + log work entirely on every bundle load and Awake snapshot — recommended for " +
            "normal play. Enable only for one diagnostic session when asked to capture [BindProbe-*] evidence, then " +
            "disable. See CHANGELOG v3.1.65.");

        // The key "Auto Polish Metallic Materials" is distinct from the "Auto Polish Metallic"
        // float key bound further down; the two settings are unrelated entries despite the similar
        // text.
        _cfgAutoPolishMetallic = Config.Bind(
            "Diagnostics",
            "Auto Polish Metallic Materials",
            false,
            "Default OFF (opt-in). When true, a gate-admitted mod material whose source _Metallic >= 0.5 AND that has a " +
            "metallic-gloss map bound (_MetallicGlossMap / _MetallicMap) has its smoothness slots written " +
            "(_UseGlossmap=1, _MetalGloss=0.7, _Glossiness=0.9, _Smoothness=0.9) after the Fallback bridge so the " +
            "matte-metal blade (e.g. BronzeClaymore_mat_TW: _Metallic=1 + metallic-roughness map + smoothness 0 = dark " +
            "diffuse metal on Metal) reads polished instead of dark. This automates, without a per-sword rule, the fix " +
            "the user validated by hand via '[useshader] mat:<Blade> Custom/Creature _UseGlossmap=1 _MetalGloss=0.7 " +
            "_Glossiness=0.9'. The write lands at the POST-BRIDGE Frame-B site the v3.1.49 probe proved has the writable " +
            "slots (the reverted v3.1.45–47 wrote inside the bridge against a different, slot-less Custom/Creature " +
            "instance and no-op'd three times). Non-metals (antler/leather/wood, all _Metallic=0) never enter the " +
            "branch. Any per-mod [useshader] rule still wins (a ruled material returns before reaching this branch). " +
            "Vanilla materials are unaffected (the provenance veto runs first). Sweep-side property write, NOT a " +
            "provenance-gate change. Set to true to enable; validate that the intended blades polish and no non-metal " +
            "changes, then a future release may flip the default ON. See CHANGELOG v3.1.49 + v3.1.50.");

        // Read through AutoPolishEquippedMetal; the three tuning entries below only take part when
        // this is on.
        _cfgAutoPolishEquippedMetal = Config.Bind(
            "Diagnostics",
            "Auto Polish Equipped Metal",
            true,   // default ON (v3.1.52, validated in-game)
            "Default ON (v3.1.52, validated in-game). When true, an equipped-item material the plugin has already bridged to " +
            "Custom/Creature that carries an ASSIGNED metallic-gloss texture (_MetallicGlossMap has a real texture, not just " +
            "the empty property slot) has its smoothness slots written so mod-metal weapons (e.g. Warfare IronSledge_mat_TW / " +
            "bronzedark_mat_TW) read polished without a per-weapon [useshader] rule. The assigned-texture gate cleanly separates " +
            "metal from equipped wood/leather (whose _MetallicGlossMap is null), which the v3.1.50 'Auto Polish Metallic Materials' " +
            "_Metallic>=0.5 gate could not (mod authors ship metal weapons at _Metallic 0–0.2). The written values are the tunable " +
            "'Auto Polish Use Glossmap' / 'Auto Polish MetalGloss' / 'Auto Polish Glossiness' entries below. Does NOT raise " +
            "_Metallic and does NOT touch emission (a glowing mod weapon needs a per-mod [useshader] _EmissionColor rule). Only " +
            "materials already on Custom/Creature (gate-admitted, mod-owned, plugin-bridged) are touched — a correctly-rendering " +
            "vanilla item is never affected. Sweep-side property write at the equip hook, NOT a provenance-gate change. " +
            "See CHANGELOG v3.1.51.");

        // This float is stored under the key "Auto Polish Metallic", which is easy to confuse with
        // the boolean "Auto Polish Metallic Materials" key above.
        _cfgAutoPolishMetalAmount = Config.Bind(
            "Diagnostics",
            "Auto Polish Metallic",
            1.0f,
            "Tuning for 'Auto Polish Equipped Metal'. The _Metallic value written to polished equipped-metal " +
            "materials (0 = dielectric/plastic, 1 = fully metallic). Default 1.0. Mods routinely ship metal weapons at " +
            "_Metallic 0–0.2 (the validated iron-knife knifeironblade_mat_TW = 0), which on a PBR lit shader renders as a " +
            "glossy dielectric rather than metal even after the gloss writes land — so raising metalness is needed in " +
            "addition to the smoothness values. Edit, then re-equip the weapon (or reload + sweep) to see the change. " +
            "Only has effect when 'Auto Polish Equipped Metal' is enabled. See CHANGELOG v3.1.52.");

        // Read through AutoPolishUseGlossmap, which falls back to true before binding.
        _cfgAutoPolishUseGlossmap = Config.Bind(
            "Diagnostics",
            "Auto Polish Use Glossmap",
            true,
            "Tuning for 'Auto Polish Equipped Metal'. When true (default), the auto-polish writes _UseGlossmap=1 so the " +
            "bound metallic-gloss map's alpha drives per-texel smoothness; false writes _UseGlossmap=0 (uniform smoothness " +
            "from the MetalGloss/Glossiness values). Only has effect when 'Auto Polish Equipped Metal' is enabled. " +
            "See CHANGELOG v3.1.51.");

        // Read through AutoPolishMetalGloss, which falls back to 0.7 before binding, matching the
        // bound default.
        _cfgAutoPolishMetalGloss = Config.Bind(
            "Diagnostics",
            "Auto Polish MetalGloss",
            0.7f,
            "Tuning for 'Auto Polish Equipped Metal'. The _MetalGloss value written to polished equipped-metal " +
            "materials (0 = matte, 1 = mirror). Default 0.7. Edit, then re-equip the weapon (or reload + sweep) to see " +
            "the change. Only has effect when 'Auto Polish Equipped Metal' is enabled. See CHANGELOG v3.1.51.");

        // Read through AutoPolishGlossiness, which falls back to 0.9 before binding, matching the
        // bound default.
        _cfgAutoPolishGlossiness = Config.Bind(
            "Diagnostics",
            "Auto Polish Glossiness",
            0.9f,
            "Tuning for 'Auto Polish Equipped Metal'. The _Glossiness value written to polished equipped-metal " +
            "materials (0 = matte, 1 = mirror). Default 0.9. Edit, then re-equip the weapon (or reload + sweep) to see " +
            "the change. Only has effect when 'Auto Polish Equipped Metal' is enabled. See CHANGELOG v3.1.51.");

        // Snapshot bundles that were loaded BEFORE our Awake ran.
        foreach (AssetBundle b in AssetBundle.GetAllLoadedAssetBundles())
        {
            // Every bundle already loaded at this point is recorded as vanilla by name, using an
            // ordinal, case-sensitive set.
            if (b == null) continue;
            _vanillaBundleNames.Add(b.name);
        }

        // Runs before TryLoad so an embedded baseline, once extracted into ConfigDir, can be read
        // by the load that follows.
        VanillaBaselineCache.TryExtractEmbeddedBaseline(ConfigDir, Log);

        // Load the vanilla baseline (material, bundle and shader names) from the cache file.
        HashSet<string> cachedMats        = new(StringComparer.OrdinalIgnoreCase);
        // The cache is read into temporary sets, so the shared sets change only when the load
        // succeeds.
        HashSet<string> cachedBundleNames = new(StringComparer.Ordinal);
        HashSet<string> cachedShaderNames = new(StringComparer.OrdinalIgnoreCase);
        if (VanillaBaselineCache.TryLoad(ConfigDir, Log,
                cachedMats,
                cachedBundleNames,
                cachedShaderNames,
                out string? cachedVersion))
        {
            // Merging is a union: cached bundle names join the pre-Awake snapshot rather than
            // replacing it.
            foreach (string m in cachedMats) _baselineMatNames.Add(m);
            foreach (string b in cachedBundleNames) _vanillaBundleNames.Add(b);
            foreach (string s in cachedShaderNames) _vanillaShaderNames.Add(s);
            Log.LogDebug($"[VanillaCache] loaded as authoritative baseline: {_baselineMatNames.Count} material name(s), {_vanillaShaderNames.Count} shader name(s), {_vanillaBundleNames.Count} bundle name(s).");
            // Kept for the one-shot drift check, which compares it with the running game's version
            // later.
            _cachedValheimVersionForDriftCheck = cachedVersion;
            // Records that the gate inputs changed, labeled with the step that changed them.
            ReplacementCore.BumpAdmissionEpoch("Awake.VanillaCacheLoaded");
        }
        else
        {
            // When the load fails the baseline sets stay empty, so the check below turns sweeps
            // off for the session.
            Log.LogWarning("[VanillaCache] WARNING: no on-disk vanilla baseline found. The vanilla-name veto is " +
                "DISARMED for this session — mod-name collisions with Valheim materials may be replaced unsafely. " +
                "The plugin ships a pre-populated baseline as an embedded resource; if it failed to extract, run " +
                "`shaderhelper capturevanilla` from a clean install:");
            Log.LogWarning("[VanillaCache]   1. Move all non-ShaderHelperForMac DLLs out of BepInEx/plugins/.");
            Log.LogWarning("[VanillaCache]   2. Launch Valheim and load any world.");
            Log.LogWarning("[VanillaCache]   3. F5 console: shaderhelper capturevanilla");
            Log.LogWarning("[VanillaCache]   4. Quit, restore your mod DLLs, relaunch.");
        }

        // Without any baseline data the admission gate cannot tell vanilla from mod materials.
        _sweepDisabled = _baselineMatNames.Count == 0 && _vanillaShaderNames.Count == 0;
        // A single non-empty set is enough to keep sweeps enabled; a cache file that loads but
        // holds no material and no shader names also disables them.
        if (_sweepDisabled)
        {
            Log.LogWarning("[v3.0] SWEEP DISABLED — vanilla truth file is empty (zero baseline mat names AND zero vanilla shader names). " +
                "The option-3 admission gate cannot run safely without truth data; admitting everything would include vanilla materials. " +
                "The replacement sweep will refuse on every trigger this session. Diagnostic commands remain functional. " +
                "Run `shaderhelper capturevanilla` from a clean install to populate the cache (see [VanillaCache] WARNING above " +
                "for the 4-step remediation), then relaunch.");
        }
        // Bumped whether or not the cache loaded, because the disable decision above is itself a
        // gate input.
        ReplacementCore.BumpAdmissionEpoch("Awake.PostCacheFlip");

        // Computed after the cache merge, so a cache that supplies bundle names keeps this false
        // even when nothing was loaded before Awake.
        _awakeVanillaSnapshotEmpty = _vanillaBundleNames.Count == 0;
        Log.LogDebug($"Vanilla bundles snapshotted: {_vanillaBundleNames.Count}" +
            (_awakeVanillaSnapshotEmpty ? "  (empty ⇒ memory/stream bundle tagging deferred to ZNetScene.Awake retroactive sweep)" : ""));

        // Normalizes separators and drops a trailing slash: "C:\Game\Data\" becomes
        // "C:/Game/Data".
        _valheimDataPath = Application.dataPath.Replace('\\', '/').TrimEnd('/');
        Log.LogDebug($"Valheim data path: {_valheimDataPath}");

        // Fills ModShaderDlls with shader name to DLL entries and returns how many shaders it
        // recorded.
        int scanned = ShaderScanner.ScanPlugins(Paths.PluginPath, ModShaderDlls, Log);
        // Distinct over the values counts DLLs, since one DLL can own many shaders.
        Log.LogDebug($"Scanned plugins: {scanned} mod shader(s) recorded across {ModShaderDlls.Values.Distinct().Count()} DLL(s).");
        foreach (string dll in ModShaderDlls.Values.Distinct())
            Log.LogDebug($"  Shaders found in: '{dll}'");

        // The files are ensured before the first load, and the watcher starts only after it, so
        // the watcher reacts only to later edits.
        ConfigLoader.EnsureConfigFiles();
        ReloadConfigFiles();
        StartConfigWatcher();

        BundleAttribution.EmitBaselineSnapshot("Awake-End");

        // Subscribed last so every table above is ready before the first scene callback; OnDestroy
        // removes the handler again.
        SceneManager.sceneLoaded += OnSceneLoaded;
    }

    private void OnDestroy()
    {
        // Unsubscribing stops scene loads from starting coroutines on a destroyed component, and
        // disposing the watcher stops reload events.
        SceneManager.sceneLoaded -= OnSceneLoaded;
        _watcher?.Dispose();
    }

    // ── Config file loading ───────────────────────────────────────────────────

    internal static int IndexOfInlineComment(string line)
    {
        return ConfigLoader.IndexOfInlineComment(line);
    }

    internal static void ReloadConfigFiles() => ConfigLoader.ReloadConfigFiles();

    /// <summary>
    /// Held in a field so OnDestroy can dispose it; it stays null if construction failed.
    /// </summary>
    private FileSystemWatcher? _watcher;

    private void StartConfigWatcher()
    {
        try
        {
            // Watches only .txt files directly inside ConfigDir, not subdirectories, and only for
            // last-write changes, so creating or deleting a rule file alone does not trigger a
            // reload.
            _watcher = new FileSystemWatcher(ConfigDir, "*.txt")
            {
                NotifyFilter      = NotifyFilters.LastWrite,
                EnableRaisingEvents = true,
            };
            // Every change event reloads all rule files, not just the one that changed, and a
            // single save can raise more than one event.
            _watcher.Changed += (_, _) => ReloadConfigFiles();
        }
        catch { /* non-fatal — fall back to Awake-time loading only */ }
    }

    private void OnSceneLoaded(Scene scene, LoadSceneMode mode)
    {
        // _initialized is not set here, so every scene load before it becomes true starts the init
        // coroutine rather than a sweep.
        if (!_initialized)
        {
            // Both coroutines run on this component, so Unity stops them if the component is
            // destroyed or its GameObject is deactivated.
            StartCoroutine(SweepCoordinator.InitAfterFrame(this));
        }
        else
        {
            StartCoroutine(SweepCoordinator.SweepAfterFrame(this));
        }
    }

    // ── Console commands ──────────────────────────────────────────────────────
    private void RegisterCommands()
    {
        // The trailing flags are passed positionally; only the first one is annotated, as the
        // non-cheat flag.
        new Terminal.ConsoleCommand(
            "shaderhelper",
            "[patch|patches|undo|sweep|nearby|status|…]  ShaderHelperForMac — run `shaderhelper` alone for full usage.",
            delegate(Terminal.ConsoleEventArgs args)
            {
                // Subcommands are lowercased with the invariant culture; with no subcommand the
                // value is "help", which matches no case and falls through to the usage text.
                string sub = args.Length > 1 ? args[1].ToLowerInvariant() : "help";
                switch (sub)
                {
                    case "reload":
                        { BasicCommands.HandleReload(this, args); break; }
                    case "capturevanilla":
                        { CaptureVanillaCommand.Handle(this, args); break; }
                    case "sweep":
                        { BasicCommands.HandleSweep(this, args); break; }
                    case "dumpmod":
                        { BasicCommands.HandleDumpMod(this, args); break; }
                    case "scan":
                        { DllFilteredCommands.HandleScan(this, args); break; }
                    case "pink":
                        { GateAuditCommands.HandlePink(this, args); break; }
                    case "shaders":
                        { BasicCommands.HandleShaders(this, args); break; }
                    case "renderers":
                        { BasicCommands.HandleRenderers(this, args); break; }
                    case "all":
                        { BasicCommands.HandleAll(this, args); break; }
                    case "nearby":
                        { GateAuditCommands.HandleNearby(this, args); break; }
                    case "transparent":
                        { DllFilteredCommands.HandleTransparent(this, args); break; }
                    case "loaded":
                        { DllFilteredCommands.HandleLoaded(this, args); break; }
                    case "checkvanilla":
                        { GateAuditCommands.HandleCheckVanilla(this, args); break; }
                    case "whymat":
                        { WhymatCommand.Handle(this, args); break; }
                    case "explain":
                        { GateAuditCommands.HandleExplain(this, args); break; }
                    case "status":
                        { StatusCommand.Handle(this, args); break; }
                    case "fallbackchain":
                        { FallbackChainCommand.Handle(this, args); break; }
                    case "resolveshader":
                        { ResolveShaderCommand.Handle(this, args); break; }
                    case "bindprobe":
                        { BindProbeCommand.Handle(this, args); break; }
                    case "patch":
                        { ConfigAuthoringCommands.HandlePatch(this, args); break; }
                    case "patches":
                        { ConfigAuthoringCommands.HandlePatches(this, args); break; }
                    case "undo":
                        { ConfigAuthoringCommands.HandleUndo(this, args); break; }
                    case "dlls":
                    {
                        // Dumps the bundle→DLL + shader→DLL attribution tables.
                        DllFilteredCommands.HandleDlls(this, args);
                        break;
                    }
                    case "classify":
                    {
                        InfoCommands.HandleClassify(this, args);
                        break;
                    }
                    case "dumpprefabmap":
                    {
                        InfoCommands.HandleDumpPrefabMap(this, args);
                        break;
                    }
                    case "suggest":
                    {
                        InfoCommands.HandleSuggest(this, args);
                        break;
                    }
                    case "prefab":
                    {
                        InfoCommands.HandlePrefab(this, args);
                        break;
                    }
                    case "modprefabs":
                    {
                        InfoCommands.HandleModPrefabs(this, args);
                        break;
                    }
                    case "bundles":
                    {
                        InfoCommands.HandleBundles(this, args);
                        break;
                    }
                    case "watch":
                    {
                        // Frame-by-frame material state logger.
                        ObserverCommands.HandleWatch(this, args);
                        break;
                    }
                    case "watchr":
                    {
                        // Frame-by-frame renderer state logger.
                        ObserverCommands.HandleWatchr(this, args);
                        break;
                    }
                    case "matdump":
                    {
                        // Dump every shader property slot on a material.
                        MatDumpCommand.Handle(this, args);
                        break;
                    }
                    case "checkredesign":
                    {
                        // Audits the live gate's per-material decisions; vanilla leaks should always be 0.
                        GateAuditCommands.HandleCheckRedesign(this, args);
                        break;
                    }
                    case "psprobe":
                    {
                        // Read-only ParticleSystemRenderer probe.
                        PsProbeCommand.Handle(this, args);
                        break;
                    }
                    case "capture":
                    {
                        // capture takes its action from the third argument; a missing or unknown
                        // action prints the two usage lines instead.
                        string captureAction = args.Length > 2 ? args[2].ToLowerInvariant() : string.Empty;
                        if (captureAction == "stop")
                        {
                            CaptureCommand.HandleStop(this, args);
                            break;
                        }
                        if (captureAction == "start")
                        {
                            CaptureCommand.HandleStart(this, args);
                            break;
                        }
                        args.Context.AddString("Usage: shaderhelper capture start [radius]   — begin continuous nearby-material capture");
                        args.Context.AddString("       shaderhelper capture stop             — end capture and emit per-material summary");
                        break;
                    }
                    // Handles unknown subcommands as well as the bare "help" fallback, so a new
                    // case needs its own usage line here to be discoverable.
                    default:
                    {
                        args.Context.AddString("Usage:  shaderhelper patch [radius] [DllName]  — stand near pink object; auto-adds a rule to the owning mod's .txt (default radius 15). Pass DllName for large-DLL mods.");
                        args.Context.AddString("        shaderhelper patches             — list every batch previously added by `patch`");
                        args.Context.AddString("        shaderhelper undo [id|all|last]  — revert the most recent patch batch (or a specific id, or all)");
                        args.Context.AddString("        shaderhelper sweep               — run a material sweep immediately (reloads config first)");
                        args.Context.AddString("        shaderhelper reload              — reload all config files without running a sweep");
                        args.Context.AddString("        shaderhelper nearby [radius] [DllName|mod] — log materials near the player; shows patch=yes when patch would add a rule");
                        args.Context.AddString("        shaderhelper transparent <DllName>  — log materials made (or to be made) transparent for a mod");
                        args.Context.AddString("        shaderhelper loaded [DllName]    — log all in-memory materials incl. prefabs; optionally filter by mod DLL name");
                        args.Context.AddString("        shaderhelper scan <DllName>      — log all materials from a mod with shader/support info");
                        args.Context.AddString("        shaderhelper pink                — log all unhandled pink/unsupported materials");
                        args.Context.AddString("        shaderhelper renderers           — log materials from active scene renderers");
                        args.Context.AddString("        shaderhelper all                 — log ALL loaded materials regardless of action (diagnostics)");
                        args.Context.AddString("        shaderhelper explain <MatName>   — audit why a material lands on Fallback/Transparent/Original");
                        args.Context.AddString("        shaderhelper checkvanilla <Name> [Name2] ...  — report which vanilla / mod-attribution sets contain each name");
                        args.Context.AddString("        shaderhelper whymat <MatName>    — report which lane(s) admitted a material (legacy diagnostic)");
                        args.Context.AddString("        shaderhelper watch <MatName> [seconds] — log per-frame material state for N seconds (default 5, max 30); diagnoses flicker invisible to `explain`");
                        args.Context.AddString("        shaderhelper watchr <RendererPattern> [seconds] — log per-frame renderer state for N seconds; diagnoses renderer.enabled toggling");
                        args.Context.AddString("        shaderhelper matdump <MatName> [--save=<label>] — dump every shader property slot; --save writes to matdump/<label>.txt for later diffing");
                        args.Context.AddString("        shaderhelper matdump --diff <labelA> <labelB>   — diff two saved matdumps");
                        args.Context.AddString("        shaderhelper checkredesign       — audit the live gate's per-material decisions; reports vanilla-leaks (should always be 0)");
                        args.Context.AddString("        shaderhelper classify [N]        — read-only scene walk + histogram of which IsParticleLike signal drives the auto-default");
                        args.Context.AddString("        shaderhelper dlls [DllName]      — dump bundle→DLL and shader→DLL attribution tables");
                        args.Context.AddString("        shaderhelper dumpprefabmap [DllName] — dump captured prefab-root → DLL attribution map");
                        args.Context.AddString("        shaderhelper modprefabs <ModName>   — list every prefab root attributed to one mod with their child materials");
                        args.Context.AddString("        shaderhelper bundles             — enumerate every loaded AssetBundle with attribution + TOC sample");
                        args.Context.AddString("        shaderhelper suggest <DllName> [write] — dry-run (or write) auto-generated [prefab] lines for a mod");
                        args.Context.AddString("        shaderhelper prefab <PrefabName> — list every material (incl. ParticleSystemRenderer effects) under a GameObject by name");
                        args.Context.AddString("        shaderhelper capturevanilla      — force-rebuild the vanilla-baseline cache (run after a Valheim update; clean install only)");
                        args.Context.AddString("        shaderhelper status              — show current plugin state (fallback shader, rule counts, gate inputs)");
                        args.Context.AddString("        shaderhelper fallbackchain       — dump FallbackChain + TransparentChain resolution state (Shader.Find result, Resources matches, isSupported per entry, ACTIVE marker)");
                        args.Context.AddString("        shaderhelper resolveshader <ShaderName> — enumerate every Shader instance + Material binding for a given shader name; reveals cross-bundle name-collision splits");
                        args.Context.AddString("        shaderhelper psprobe [radius] [seconds]  — read-only ParticleSystemRenderer probe; reports renderer/PS state, optionally watches over a duration");
                        args.Context.AddString("        shaderhelper capture start [radius]  — begin continuous nearby-material capture (auto-stops at 60s)");
                        args.Context.AddString("        shaderhelper capture stop            — end capture; emits per-material summary sorted by frames-seen ascending (transient FX first)");
                        break;
                    }
                }
            },
            false,  // not a cheat command
            false,
            false,
            false,
            false,
            null,
            false,
            false,
            false
        );

        // Logged only once the ConsoleCommand construction has returned without throwing.
        Log.LogDebug("Console command 'shaderhelper' registered.");
    }

    /// <summary>
    /// A static hook that runs the private RegisterCommands for the Plugin instance passed in.
    /// </summary>
    internal static void RegisterCommandsInternal(Plugin self)
    {
        self.RegisterCommands();
    }

    // ── Canonical shader IDs ──────────────────────────────────────────────────
    private static void CollectCanonicalShaderIds()
        => ReplacementCore.CollectCanonicalShaderIds();

    /// <summary>
    /// These members keep the Plugin names callable while the work happens in BundleAttribution,
    /// ReplacementCore and MaterialClassifier.
    /// </summary>
    internal static void RefreshCanonicalShaderIdsFromLoadedAssets()
        => BundleAttribution.RefreshCanonicalShaderIdsFromLoadedAssets();

    private static void BuildTransparentMaterial()
        => ReplacementCore.BuildTransparentMaterial();

    internal static bool IsParticleCapableShaderName(string name)
        => MaterialClassifier.IsParticleCapableShaderName(name);

    /// <summary>
    /// Two overloads share this name: one classifies a Shader, the other a Material at the later
    /// Material overload.
    /// </summary>
    internal static bool NeedsReplacement(Shader shader)
        => MaterialClassifier.NeedsReplacement(shader);

    internal static bool IsErrorPink(Material mat)
        => MaterialClassifier.IsErrorPink(mat);

    internal static string? ExtractMatSuffix(string name)
        => MaterialClassifier.ExtractMatSuffix(name);

    internal static bool IsHdrEmission(Material mat)
        => MaterialClassifier.IsHdrEmission(mat);

    internal static bool HasEmissiveIntent(Material mat)
        => MaterialClassifier.HasEmissiveIntent(mat);

    private static Shader? GetEmissiveFallbackShader()
        => MaterialClassifier.GetEmissiveFallbackShader();

    /// <summary>
    /// Goes through the private GetEmissiveFallbackShader, so it reaches MaterialClassifier in two
    /// hops and returns the same result.
    /// </summary>
    internal static Shader? GetEmissiveFallbackShaderInternal()
        => GetEmissiveFallbackShader();

    internal static bool IsParticleLikeShaderName(string shaderName)
        => MaterialClassifier.IsParticleLikeShaderName(shaderName);

    internal static bool IsParticleLike(Material mat)
        => MaterialClassifier.IsParticleLike(mat);

    internal static bool NeedsReplacement(Material mat)
        => MaterialClassifier.NeedsReplacement(mat);

    internal static bool IsAggressivelySwappable(string shaderName)
        => MaterialClassifier.IsAggressivelySwappable(shaderName);

    internal static bool IsJVLMockShader(string shaderName)
        => MaterialClassifier.IsJVLMockShader(shaderName);

    internal static void TryUpgradeTransparentShader()
        => ReplacementCore.TryUpgradeTransparentShader();

    private static void BuildReplacementMaterials()
        => ReplacementCore.BuildReplacementMaterials();

    internal static void TryUpgradeFallbackShader()
        => ReplacementCore.TryUpgradeFallbackShader();

    // ─────────────────────────────────────────────────────────────────────────
    //  GetReplacementShader
    //  Returns null when no shader applies (Original / UseShader).
    // ─────────────────────────────────────────────────────────────────────────
    internal static Shader? GetReplacementShader(string shaderName)
    {
        // The action comes from the shader name alone, with no material context, via
        // ResolveByShaderName.
        ShaderAction action = GetAction(shaderName);
        // A null result means either that the action is Original or UseShader, or that the needed
        // transparent material or fallback shader has not been built yet.
        return action switch
        {
            ShaderAction.Transparent => _transparentMat?.shader,
            ShaderAction.Fallback    => FallbackShader,
            _                         => null,  // Original or UseShader
        };
    }

    /// <summary>
    /// Example: a shader owned by a DLL listed both in _useOriginalDlls and in _useFallbackDlls
    /// returns false, unless a force-transparent prefix matches its name, which returns true before
    /// ownership is checked.
    /// </summary>
    internal static bool ShouldReplace(string shaderName)
    {
        // Force-transparent overrides everything — user explicitly wants it visible.
        if (IsForceTransparent(shaderName)) return true;

        // TryGetValue leaves owner null when the shader name is missing or differs in case, so
        // shaders not attributed to any mod fall through to false.
        ModShaderDlls.TryGetValue(shaderName, out string? owner);

        if (owner != null && _useOriginalDlls.Contains(owner)) return false;

        if (owner != null)
        {
            if (_useFallbackDlls.Contains(owner)) return true;
            // Fallback and transparent DLLs both return true here; which replacement applies is
            // decided elsewhere by the action resolver.
            if (_useTransparentDlls.Contains(owner)) return true;
        }

        return false;
    }

    /// <summary>
    /// Another name for IsForceTransparent with the same result.
    /// </summary>
    internal static bool IsForceTransparentShader(string shaderName)
        => IsForceTransparent(shaderName);

    /// <summary>
    /// Linear scan over the prefixes: an empty set returns false, an empty-string prefix matches
    /// every shader, and "FX/" matches "fx/Glass/Stained" because case is ignored.
    /// </summary>
    internal static bool IsForceTransparent(string shaderName)
    {
        foreach (string prefix in _forceTransparentPrefixSet)
        {
            if (shaderName.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) return true;
        }
        return false;
    }

    /// <summary>
    /// Same rules as IsForceTransparent, applied to the force-fallback prefix set.
    /// </summary>
    internal static bool IsForceFallback(string shaderName)
    {
        foreach (string prefix in _forceFallbackPrefixSet)
        {
            if (shaderName.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) return true;
        }
        return false;
    }

    // ── Bundle attribution ────────────────────────────────────────────────────

    internal static void OnBundleLoadedFromFile(AssetBundle bundle, string path)
        => BundleAttribution.OnBundleLoadedFromFile(bundle, path);

    /// <summary>
    /// Bundles loaded from memory or a stream have no file path, so they go through a separate
    /// BundleAttribution entry point from file loads.
    /// </summary>
    internal static void OnBundleLoadedFromMemoryOrStream(AssetBundle bundle)
        => BundleAttribution.OnBundleLoadedFromMemoryOrStream(bundle);

    internal static void OnLoadAssetResult(AssetBundle bundle, UnityEngine.Object result)
        => BundleAttribution.OnLoadAssetResult(bundle, result);

    internal static void RetroactiveBundleSweep(string label)
        => BundleAttribution.RetroactiveBundleSweep(label);

    // ── Action resolution ─────────────────────────────────────────────────────

    internal static ShaderAction GetAction(Material mat)
        => ActionResolver.Resolve(mat, null);

    /// <summary>
    /// Both GetAction overloads pass null as the resolver's second argument.
    /// </summary>
    internal static ShaderAction GetAction(string shaderName)
        => ActionResolver.ResolveByShaderName(shaderName, null);

    // ── Sweeps ────────────────────────────────────────────────────────────────

    internal void SweepMaterials()
        => SweepCoordinator.RunSweepMaterials(this);

    /// <summary>
    /// Both sweep entry points, with and without notification, run through SweepCoordinator with
    /// this instance.
    /// </summary>
    internal void SweepMaterialsWithNotify()
        => SweepCoordinator.RunSweepMaterialsWithNotify(this);

    /// <summary>
    /// Discards the integer result of TryReplaceMaterial.
    /// </summary>
    internal static void TryReplaceMaterialPublic(Material mat)
    {
        TryReplaceMaterial(mat);
    }

    internal static void DumpMatPropertiesPublic(Material mat, string label)
        => MatDump.DumpMatPropertiesIfTargeted(mat, label);

    internal static bool IsMaterialProcessedPublic(Material mat)
    {
        // Unity's overloaded == makes a destroyed material compare equal to null here, so it
        // reports false instead of throwing.
        if (mat == null) return false;
        // Checks ReplacementCore's set of processed instance IDs, so the answer reflects only work
        // done in this session.
        return ReplacementCore._processedMaterialIds.Contains(mat.GetInstanceID());
    }

    internal static string StripInstancePublic(string name)
        => StripInstance(name);

    internal static bool IsErrorPinkPublic(Material mat)
        => IsErrorPink(mat);

    /// <summary>
    /// Like the other Public-suffixed wrappers, this returns the same result as the plain method it
    /// calls.
    /// </summary>
    internal static bool IsParticleLikePublic(Material mat)
        => IsParticleLike(mat);

    internal IEnumerator SweepMaterialsCoroutine()
        => SweepCoordinator.SweepMaterialsCoroutine(this);

    /// <summary>
    /// The overload with a trigger string passes the trigger through to the sweep coroutine.
    /// </summary>
    internal IEnumerator SweepMaterialsCoroutine(string trigger)
        => SweepCoordinator.SweepMaterialsCoroutine(this, trigger);

    // ── Shader lookup ─────────────────────────────────────────────────────────

    // Prefers Shader.Find; otherwise the first supported loaded shader of that name,
    // favouring one whose _Color property is a Color.
    private static Shader? FindShaderByName(string name)
    {
        Shader? found = Shader.Find(name);
        // Shader.Find wins only when its result is supported; an unsupported hit falls through to
        // the scan, which may find a supported copy of the same name.
        if (found != null && found.isSupported) return found;

        Shader? firstMatch = null;
        // The scan covers every loaded shader, including copies loaded from bundles; the name
        // comparison is ordinal and case-sensitive.
        foreach (Shader s in Resources.FindObjectsOfTypeAll<Shader>())
        {
            if (s == null || s.name != name || !s.isSupported) continue;

            // Remembers the first supported match as the result if no candidate has a Color-typed
            // _Color.
            if (firstMatch == null) firstMatch = s;

            // FindPropertyIndex returns -1 when the property is absent, so only shaders that
            // declare _Color as a Color win early.
            int colorIndex = s.FindPropertyIndex("_Color");
            if (colorIndex >= 0 && s.GetPropertyType(colorIndex) == ShaderPropertyType.Color)
                return s;
        }
        // Example: with two supported "Custom/Creature" copies, where only the second declares a
        // Color _Color, the second is returned; with no supported copy the result is null.
        return firstMatch;
    }

    internal static Shader? FindShaderByNameInternal(string name)
        => FindShaderByName(name);

    /// <summary>
    /// Unity adds " (Instance)" when a renderer clones its material, so stripping it lets name
    /// rules match instanced materials.
    /// </summary>
    internal static string StripInstance(string name)
    {
        // Removes stacked suffixes: "Blade (Instance) (Instance)" becomes "Blade";
        // "Blade(Instance)" has no leading space and stays unchanged.
        while (name.EndsWith(" (Instance)", StringComparison.Ordinal))
            name = name.Substring(0, name.Length - " (Instance)".Length);
        return name;
    }

    // ── Material-name rules and patch batches ─────────────────────────────────

    private static bool IsSoftMatRule(Material mat)
        => PatchBatch.IsSoftMatRule(mat);

    /// <summary>
    /// The material-rule checks, the patch-batch file edits and the rule proposal all run in
    /// PatchBatch.
    /// </summary>
    internal static bool IsHardMatRule(Material mat)
        => PatchBatch.IsHardMatRule(mat);

    private static bool IsExplicitMatRule(Material mat)
        => PatchBatch.IsExplicitMatRule(mat);

    /// <summary>
    /// The out parameters carry the action and a reason only as PatchBatch sets them; reason may be
    /// null.
    /// </summary>
    internal static bool CheckMatNameRules(string matName, out ShaderAction action, out string? reason)
        => PatchBatch.CheckMatNameRules(matName, out action, out reason);

    internal static string GeneratePatchBatchId()
        => PatchBatch.GeneratePatchBatchId();

    internal static string AppendPatchBatch(string dllFile, Dictionary<string, List<string>> rulesBySection, string batchId)
        => PatchBatch.AppendPatchBatch(dllFile, rulesBySection, batchId);

    internal static List<(string path, string dll, string id, string timestamp, List<string> lines)> EnumeratePatchBatches()
        => PatchBatch.EnumeratePatchBatches();

    internal static bool RemovePatchBatch(string filePath, string batchId)
        => PatchBatch.RemovePatchBatch(filePath, batchId);

    /// <summary>
    /// Returns null when PatchBatch proposes no rule for the material.
    /// </summary>
    internal static (string, string, string, string)? ProposeMatRule(Material mat, float distance, string parentName)
        => PatchBatch.ProposeMatRule(mat, distance, parentName);

    internal static bool FileAlreadyHasMatRule(string filePath, string matName)
        => PatchBatch.FileAlreadyHasMatRule(filePath, matName);

    /// <summary>
    /// Returns ReplacementCore's integer result unchanged, unlike TryReplaceMaterialPublic, which
    /// discards it.
    /// </summary>
    internal static int TryReplaceMaterial(Material mat)
        => ReplacementCore.TryReplaceMaterial(mat);
    }
}
