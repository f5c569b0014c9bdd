namespace ShaderHelperForMac.Commands;

using System.Collections;
using System.Collections.Generic;
using ShaderHelperForMac.Replacement;
using JetBrains.Annotations;
using UnityEngine;
using static ShaderHelperForMac.Plugin;

/// <summary>
/// Console handler for psprobe. It has two modes: a one-shot snapshot of nearby particle renderers,
/// or a timed watch window run as a coroutine on the plugin instance.
/// </summary>
internal static class PsProbeCommand
{
    internal static void Handle(Plugin instance, Terminal.ConsoleEventArgs args)
    {
        var local = Player.m_localPlayer;
        // Every distance is measured from the local player, so without one there is nothing to
        // measure against.
        if (local == null)
        {
            args.Context.AddString("ShaderHelperForMac: no local player found.");
            return;
        }
        // Args: [2]=radius (default 30), [3]=watch duration in seconds (capped at 60).
        var radius = 30f;
        // A radius that does not parse leaves the default of 30. A negative radius is accepted,
        // and then no renderer passes the distance test.
        if (args.Length > 2 && ReplacementCore.TryParseFloat(args[2], out var parsedRadius)) radius = parsedRadius;

        // A positive duration switches to the watch window: the coroutine samples at ~10Hz
        // and logs a [PSProbe-Watch] line only when a renderer's state fingerprint changes.
        // It only covers renderers carrying a material under a [useshader] mat: rule.
        if (args.Length > 3 && ReplacementCore.TryParseFloat(args[3], out var watchSeconds) && watchSeconds > 0f)
        {
            // The cap bounds how long the coroutine keeps rescanning every loaded renderer. For
            // example, 90 becomes 60 and 5 stays 5.
            var seconds = Mathf.Min(watchSeconds, 60f);
            // With no mat: rules the watch filter would reject every renderer, so the command
            // refuses to start rather than run a window that can never log anything.
            if (_matShaderOverrides.Count == 0)
            {
                args.Context.AddString(
                    "ShaderHelperForMac: psprobe-watch requires at least one " +
                    "[useshader] mat: rule in a per-mod txt — duration-window " +
                    "mode filters by mat-name match against the [useshader] " +
                    "override set. Add a [useshader] section to the relevant " +
                    "per-mod config and re-run.");
                return;
            }
            args.Context.AddString(
                $"ShaderHelperForMac: psprobe-watch starting — {seconds:F0}s window @ ~10Hz, " +
                $"filtered by [useshader] mat-name match (currently {_matShaderOverrides.Count} rule(s)). " +
                "Trigger your transient FX now; results in [PSProbe-Watch] log lines.");
            // Handle returns at once. Results appear later, only in the log, as the coroutine runs
            // on the plugin's MonoBehaviour.
            instance.StartCoroutine(WatchCoroutine(radius, seconds, local));
            return;
        }

        // FindObjectsOfTypeAll also returns inactive and non-scene objects. Null checks and the
        // radius test do the narrowing.
        var psrs = Resources.FindObjectsOfTypeAll<ParticleSystemRenderer>();
        var n = 0;
        var passedRadiusFilter = 0;
        var passedKeepDisabledFilter = 0;
        var passedZeroParticleFilter = 0;
        var matPropertyBlock = new MaterialPropertyBlock();  // reused; scratch only.
        foreach (var psr in psrs)
        {
            if (psr == null) continue;
            var dist = Vector3.Distance(psr.transform.position, local.transform.position);
            if (dist > radius) continue;
            // The out values feed the trailer tallies. passedRadiusFilter counts renderers whose
            // enabled flag is false, as the trailer's "disabled=" label shows.
            EmitProbeLine(
                "PSProbe", psr, dist, matPropertyBlock,
                out var rendererEnabled, out var keepDisabledAttached, out var zeroParticles);
            if (!rendererEnabled) ++passedRadiusFilter;
            if (keepDisabledAttached) ++passedKeepDisabledFilter;
            if (zeroParticles) ++passedZeroParticleFilter;
            ++n;
        }
        // Trailer line — makes "psprobe ran and saw nothing" distinguishable from a
        // silent failure.
        args.Context.AddString(
            $"ShaderHelperForMac: psprobe scanned {n} ParticleSystemRenderer(s) within {radius:F0} units " +
            $"(disabled={passedRadiusFilter}, KeepRendererDisabled={passedKeepDisabledFilter}, " +
            $"particleCount=0:{passedZeroParticleFilter}). See [PSProbe] lines in BepInEx/LogOutput.log.");
    }

    /// <summary>
    /// Duration-window trace.
    ///
    /// <para>Samples all loaded ParticleSystemRenderers within the radius of the player at
    /// ~10 Hz for the given seconds. Emits a [PSProbe-Watch] line only when a renderer's
    /// state fingerprint changes:</para>
    /// <list type="bullet">
    /// <item>renderer.enabled           toggle (true↔false)</item>
    /// <item>particleCount              crossing 0 / 1-9 / 10-99 / 100+ buckets</item>
    /// <item>emission.enabled           toggle</item>
    /// <item>colorOverLifetime.enabled  toggle</item>
    /// <item>renderMode                 change</item>
    /// <item>property block presence    change</item>
    /// </list>
    ///
    /// <para>Only renderers with at least one material under a [useshader] mat: rule are
    /// traced. Each line carries the same per-renderer context as the snapshot probe.</para>
    /// </summary>
    private static IEnumerator WatchCoroutine(
        float radius,
        float seconds,
        [NotNull] Player player)
    {
        // renderer instanceId -> last fingerprint string.
        // Fingerprint shape: "{renderer.enabled}/{particleCount bucket}/{emission}/{colorOverLife}/{renderMode}/{hasPropBlock}".
        var priorFingerprintByRendererId = new Dictionary<int, string>();
        // One scratch block serves the whole window, and EmitProbeLine clears it before every
        // read.
        var mpbScratch = new MaterialPropertyBlock();
        // Real time is used instead of game time, so a paused or slowed game still ends the window
        // after the given seconds.
        var deadline = Time.realtimeSinceStartup + seconds;
        var totalEmits = 0;
        var totalSamples = 0;
        // Funnel counters, aggregated across the whole window and logged once at the end.
        long totalPsrsSeen = 0;
        long totalPassedRadius = 0;
        long totalSharedMatsNonEmpty = 0;
        long totalPassedFilter = 0;

        // One-shot first-sample dump of every in-radius renderer's first material,
        // capped at 200 lines.
        var firstSampleDumpPending = true;

        // Each pass is one sample. The 0.1 s wait at the end gives roughly 10 Hz, so a 60 s window
        // is about 600 samples, minus the time spent scanning.
        while (Time.realtimeSinceStartup < deadline)
        {
            ++totalSamples;
            // A Unity object compares equal to null once destroyed. This catches a player removed
            // between samples, since the reference was captured before the coroutine started.
            if (player == null)
            {
                Log.LogInfo("[PSProbe-Watch] aborted — local player no longer present.");
                yield break;
            }
            var psrs = Resources.FindObjectsOfTypeAll<ParticleSystemRenderer>();
            totalPsrsSeen += psrs.Length;

            // First-sample dump: a [PSProbe-Watch-First] line for every in-radius renderer,
            // without the fingerprint or rule filter. Renderers beyond the cap are only counted.
            if (firstSampleDumpPending && psrs.Length > 0)
            {
                var firstDumped = 0;
                var firstEligibleInCap = 0;
                foreach (var firstPsr in psrs)
                {
                    if (firstPsr == null) continue;
                    var firstDist = Vector3.Distance(
                        firstPsr.transform.position, player.transform.position);
                    if (firstDist > radius) continue;
                    ++firstEligibleInCap;
                    // Renderers past the 200-line cap still count toward inRadius, so the summary
                    // shows how many were left out.
                    if (firstDumped >= 200) continue;   // count only, no log spam
                    var firstMats = firstPsr.sharedMaterials;
                    var firstMatLabel = firstMats == null || firstMats.Length == 0
                        ? "<empty>"
                        : (firstMats[0] == null
                            ? "<null>"
                            : $"{StripInstance(firstMats[0].name)}/" +
                              $"{(firstMats[0].shader != null ? firstMats[0].shader.name : "<null-shader>")}");
                    Log.LogInfo(
                        $"[PSProbe-Watch-First] dist={firstDist:F1} " +
                        $"parent='{firstPsr.transform.parent?.name ?? "(root)"}' " +
                        $"go='{firstPsr.gameObject.name}' " +
                        $"matCount={firstMats?.Length ?? 0} " +
                        $"mat0={firstMatLabel}");
                    firstDumped++;
                }
                Log.LogInfo(
                    $"[PSProbe-Watch-First] sample-1 summary: psrsSeen={psrs.Length} " +
                    $"inRadius={firstEligibleInCap} dumped={firstDumped} (cap=200)");
                firstSampleDumpPending = false;
            }

            foreach (var psr in psrs)
            {
                if (psr == null) continue;
                var dist = Vector3.Distance(
                    psr.transform.position, player.transform.position);
                if (dist > radius) continue;
                // Funnel counters for renderers in radius and with shared materials.
                var sharedMatsForGate = psr.sharedMaterials;
                // These funnel counters add up across every sample, so one renderer seen over 600
                // samples adds 600. Read them as ratios, not as renderer counts.
                ++totalPassedRadius;
                if (sharedMatsForGate != null && sharedMatsForGate.Length > 0)
                    ++totalSharedMatsNonEmpty;
                // Emit only renderers carrying a [useshader] mat: rule.
                if (!HasMaterialUnderUseShaderRule(psr)) continue;
                ++totalPassedFilter;

                // The instance ID keys the fingerprint map. A renderer destroyed and recreated
                // gets a new ID and is logged as new.
                var instanceId = psr.GetInstanceID();
                var emission = 0;
                var keepDisabledAttached = false;
                var zeroParticles = false;
                // Here the fingerprint fields come straight from the ParticleSystem. emission
                // holds particleCount, keepDisabledAttached holds emission.enabled, and
                // zeroParticles holds colorOverLifetime.enabled. A renderer without a
                // ParticleSystem fingerprints as 0/false/false.
                var ps = psr.gameObject.GetComponent<ParticleSystem>();
                if (ps != null)
                {
                    emission = ps.particleCount;
                    keepDisabledAttached = ps.emission.enabled;
                    zeroParticles = ps.colorOverLifetime.enabled;
                }
                // Bucket particleCount so state changes are measured at meaningful crossings
                // (0 → 1 → 10 → 100), not 1-off noise from per-frame move-and-die particles.
                var bucketedParticleCount = emission == 0 ? 0
                    : emission <  10            ? 1
                    : emission < 100            ? 2
                    : 3;
                var mpb = psr.HasPropertyBlock();
                var fingerprint =
                    $"{psr.enabled}/{bucketedParticleCount}/{keepDisabledAttached}/" +
                    $"{zeroParticles}/{(int)psr.renderMode}/{mpb}";
                // The first sighting has no prior entry, so every renderer that passes the filter
                // logs once at first, then again only on a change.
                if (priorFingerprintByRendererId.TryGetValue(instanceId, out var prior)
                    && prior == fingerprint) continue;
                priorFingerprintByRendererId[instanceId] = fingerprint;
                // The out values are discarded here. The watch path uses its own fingerprint
                // fields, not the snapshot tallies.
                EmitProbeLine(
                    "PSProbe-Watch", psr, dist, mpbScratch,
                    out _, out _, out _);
                ++totalEmits;
            }
            yield return new WaitForSecondsRealtime(0.1f);
        }
        // The distinct-renderer count is the size of the fingerprint map, meaning renderers that
        // passed the filter at least once.
        Log.LogInfo(
            $"[PSProbe-Watch] finished — {totalSamples} samples over {seconds:F1}s; " +
            $"{totalEmits} state-change emit(s) across {priorFingerprintByRendererId.Count} distinct renderer(s) " +
            $"under [useshader] mat: rule(s).");
        // Funnel diagnostic — separates "no PSRs in radius" from "PSRs in radius but no
        // shared mats" from "PSRs in radius with mats but no [useshader] mat: rule match".
        Log.LogInfo(
            $"[PSProbe-Watch] funnel: totalPsrsSeen={totalPsrsSeen} " +
            $"totalPassedRadius={totalPassedRadius} " +
            $"totalSharedMatsNonEmpty={totalSharedMatsNonEmpty} " +
            $"totalPassedFilter={totalPassedFilter}");
    }

    /// <summary>
    /// Returns true if any of the renderer's shared material names (instance suffix
    /// stripped) has a [useshader] mat: rule in <c>_matShaderOverrides</c>.
    /// </summary>
    private static bool HasMaterialUnderUseShaderRule(
        [NotNull] ParticleSystemRenderer psr)
    {
        // This matches on base material names with the instance suffix stripped, so runtime
        // material copies still hit their rule. Null slots are skipped.
        var mats = psr.sharedMaterials;
        if (mats == null) return false;
        foreach (var m in mats)
        {
            if (m == null) continue;
            var matName = StripInstance(m.name);
            if (_matShaderOverrides.ContainsKey(matName))
                return true;
        }
        return false;
    }

    /// <summary>
    /// Walks the transform and its ancestors and returns true if any of their names
    /// (clone suffix stripped) is a known mod prefab root name.
    /// </summary>
    private static bool IsUnderModPrefabAncestor([NotNull] Transform t)
    {
        // The walk climbs to the root, so a match anywhere in the ancestry counts. A null start
        // returns false.
        for (; t != null; t = t.parent)
        {
            var name = StripCloneSuffix(t.name);
            if (_modPrefabRootNames.Contains(name))
                return true;
        }
        return false;
    }

    /// <summary>
    /// MPB color probe. Returns "unset" when the property reads as
    /// <see cref="Color.clear"/>, or "({r:F2},{g:F2},{b:F2},{a:F2})" otherwise.
    /// </summary>
    private static string ProbePropertyBlockColor(
        [NotNull] MaterialPropertyBlock mpb,
        [NotNull] string propertyName)
    {
        // A property that is missing from the block also reads as clear, so "unset" covers both
        // absent and an explicit (0,0,0,0).
        var c = mpb.GetColor(propertyName);
        if (c == Color.clear) return "unset";
        return $"({c.r:F2},{c.g:F2},{c.b:F2},{c.a:F2})";
    }

    /// <summary>
    /// Shared per-PSR emit helper — used by both the snapshot <c>psprobe</c> path and
    /// the duration-window <c>psprobe-watch</c> coroutine, so both produce the same
    /// per-renderer log shape.
    /// </summary>
    private static void EmitProbeLine(
        [NotNull] string tag,
        [NotNull] ParticleSystemRenderer psr,
        float dist,
        [NotNull] MaterialPropertyBlock mpbScratch,
        out bool rendererEnabled,
        out bool keepDisabledAttached,
        out bool zeroParticles)
    {
        // Root objects have no parent, so "(root)" is reported instead.
        var parent = psr.transform.parent?.name ?? "(root)";
        var go = psr.gameObject.name;
        rendererEnabled = psr.enabled;
        keepDisabledAttached = psr.gameObject
            .GetComponent<KeepRendererDisabled>() != null;
        // ParticleSystem state probe: alive, particle count, emission, start values and
        // colour-over-lifetime.
        var ps = psr.gameObject.GetComponent<ParticleSystem>();
        // This stays false when there is no ParticleSystem, so such renderers never count toward
        // the zero-particle tally.
        zeroParticles = false;
        string psLine;
        if (ps == null)
        {
            psLine = "ps=<null>";
        }
        else
        {
            // withChildren means particles in child systems keep this reporting alive even when
            // this system's own count is 0.
            var alive = ps.IsAlive(withChildren: true);
            var ct = ps.particleCount;
            zeroParticles = ct == 0;
            var emissionMod = ps.emission;
            var emissionEnabled = emissionMod.enabled;
            var rateMul = emissionMod.rateOverTimeMultiplier;
            var mainMod = ps.main;
            var startColor = mainMod.startColor.color;
            var sizeMul = mainMod.startSizeMultiplier;
            // Colour-over-lifetime alpha sampled at the start, middle and end of the
            // particle lifetime; two-gradient and two-colour modes average min and max.
            var colorOverLife = ps.colorOverLifetime;
            string colorOverLifeSummary;
            if (colorOverLife.enabled)
            {
                var co = colorOverLife.color;
                float alphaStart, alphaMid, alphaEnd;
                switch (co.mode)
                {
                    // A null gradient reads as full alpha 1, so a missing gradient is not mistaken
                    // for a transparent one.
                    case ParticleSystemGradientMode.Gradient:
                        alphaStart = co.gradient != null ? co.gradient.Evaluate(0f).a : 1f;
                        alphaMid   = co.gradient != null ? co.gradient.Evaluate(0.5f).a : 1f;
                        alphaEnd   = co.gradient != null ? co.gradient.Evaluate(1f).a : 1f;
                        break;
                    case ParticleSystemGradientMode.TwoGradients:
                        alphaStart = (co.gradientMin != null ? co.gradientMin.Evaluate(0f).a : 1f)
                                   + (co.gradientMax != null ? co.gradientMax.Evaluate(0f).a : 1f);
                        alphaStart *= 0.5f;
                        alphaMid   = (co.gradientMin != null ? co.gradientMin.Evaluate(0.5f).a : 1f)
                                   + (co.gradientMax != null ? co.gradientMax.Evaluate(0.5f).a : 1f);
                        alphaMid   *= 0.5f;
                        alphaEnd   = (co.gradientMin != null ? co.gradientMin.Evaluate(1f).a : 1f)
                                   + (co.gradientMax != null ? co.gradientMax.Evaluate(1f).a : 1f);
                        alphaEnd   *= 0.5f;
                        break;
                    // A constant pair gives the same averaged alpha at all three sample points.
                    case ParticleSystemGradientMode.TwoColors:
                        var avgA = (co.colorMin.a + co.colorMax.a) * 0.5f;
                        alphaStart = avgA;
                        alphaMid   = avgA;
                        alphaEnd   = avgA;
                        break;
                    case ParticleSystemGradientMode.Color:
                    default:
                        var aVal = co.color.a;
                        alphaStart = aVal;
                        alphaMid   = aVal;
                        alphaEnd   = aVal;
                        break;
                }
                colorOverLifeSummary =
                    $"colorOverLife.on=True " +
                    $"a@0.0={alphaStart:F2} a@0.5={alphaMid:F2} a@1.0={alphaEnd:F2}";
            }
            else
            {
                colorOverLifeSummary = "colorOverLife.on=False";
            }
            psLine = $"ps=alive:{alive}  count={ct}  emit.on={emissionEnabled}  " +
                     $"emit.rateMul={rateMul:F2}  " +
                     $"start.color=({startColor.r:F2},{startColor.g:F2},{startColor.b:F2},{startColor.a:F2})  " +
                     $"start.sizeMul={sizeMul:F2}  " +
                     colorOverLifeSummary;
        }
        var renderModeLine = $"renderMode={psr.renderMode}  " +
                             $"lengthScale={psr.lengthScale:F2}  " +
                             $"velocityScale={psr.velocityScale:F2}";
        var trailMat = psr.trailMaterial;
        string trailLine;
        if (trailMat == null)
            trailLine = "trailMat=<null>";
        else
        {
            var trailShaderName = trailMat.shader != null ? trailMat.shader.name : "<null>";
            trailLine = $"trailMat='{StripInstance(trailMat.name)}' trailShader='{trailShaderName}' " +
                        $"trailMatId={trailMat.GetInstanceID()}";
        }
        string mpbLine;
        // Checking HasPropertyBlock first avoids reading an empty block and reporting "unset" for
        // a renderer that has none.
        if (psr.HasPropertyBlock())
        {
            // GetPropertyBlock copies the live block into the scratch instance —
            // we then probe its color properties without mutating the renderer.
            mpbScratch.Clear();
            psr.GetPropertyBlock(mpbScratch);
            var mpbColor    = ProbePropertyBlockColor(mpbScratch, "_Color");
            var mpbMainColor = ProbePropertyBlockColor(mpbScratch, "_MainColor");
            var mpbTint     = ProbePropertyBlockColor(mpbScratch, "_TintColor");
            mpbLine = $"mpb=YES mpb._Color={mpbColor} mpb._MainColor={mpbMainColor} mpb._TintColor={mpbTint}";
        }
        else
        {
            mpbLine = "mpb=NO";
        }
        var sharedMats = psr.sharedMaterials;
        var sharedMatCount = sharedMats?.Length ?? 0;
        string matsLine;
        if (sharedMatCount == 0)
        {
            matsLine = "mats=<empty>";
        }
        else
        {
            var parts = new List<string>(sharedMatCount);
            foreach (var m in sharedMats)
            {
                // A material with no shader is logged the same as a null slot, since the shader
                // name is needed for every later field.
                if (m == null || m.shader == null)
                {
                    parts.Add("mat=<null>");
                    continue;
                }
                var act = GetAction(m);
                // dllName stays null when the shader name is unknown, and the line then shows
                // 'unknown'.
                ModShaderDlls.TryGetValue(m.shader.name, out var dllName);
                var particleCap = IsParticleCapableShaderName(m.shader.name);
                var matBaseName = StripInstance(m.name);
                var hasPropSummary = BuildHasPropertySummary(m, matBaseName);
                parts.Add(
                    $"mat='{matBaseName}' shader='{m.shader.name}' supp={m.shader.isSupported} " +
                    $"pCap={particleCap} action={act} dll='{dllName ?? "unknown"}'{hasPropSummary}");
            }
            matsLine = string.Join("  | ", parts);
        }
        // Everything goes on one log line so each renderer's full state stays together when
        // grepping by tag.
        Log.LogInfo(
            $"[{tag}] dist={dist:F1}  parent='{parent}'  go='{go}'  " +
            $"renderer.enabled={rendererEnabled}  KeepRendererDisabled={(keepDisabledAttached ? "ATTACHED" : "no")}  " +
            psLine + "  " + renderModeLine + "  " + trailLine + "  " + mpbLine +
            "  || " + matsLine);
    }

    // Per-material hasProp suffix used by EmitProbeLine's matsLine builder: for each
    // property override registered for the material name, reports whether the
    // material has that property.
    private static string BuildHasPropertySummary(
        [NotNull] Material mat, [NotNull] string baseMatName)
    {
        // An empty string means no suffix is added, which keeps lines for materials without
        // overrides unchanged.
        if (!_matShaderPropertyOverrides.TryGetValue(baseMatName, out var pairs) ||
            pairs == null || pairs.Count == 0) return string.Empty;
        var sb = new System.Text.StringBuilder();
        foreach (var (prop, _) in pairs)
        {
            var present = mat.HasProperty(prop);
            sb.Append("  hasProp.").Append(prop).Append('=').Append(present ? "True" : "False");
        }
        return sb.ToString();
    }
}
