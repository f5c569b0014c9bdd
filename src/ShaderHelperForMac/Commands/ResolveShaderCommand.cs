namespace ShaderHelperForMac.Commands;

using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using static ShaderHelperForMac.Plugin;

/// <summary>
/// "Loaded shader instance audit" — enumerate every UnityEngine.Shader instance
/// (by instance ID) whose .name == target, plus every Material whose shader
/// .name matches.
/// <para>This command dumps:
/// <list type="bullet">
///   <item><description>Every Resources.FindObjectsOfTypeAll&lt;Shader&gt;()
///   entry whose name equals the target (each with instance ID,
///   isSupported, passCount).</description></item>
///   <item><description>The current Shader.Find(target) return.</description></item>
///   <item><description>Every Resources.FindObjectsOfTypeAll&lt;Material&gt;()
///   entry whose .shader.name equals the target (material name,
///   material instance ID, shader instance ID, and whether its name is in
///   the vanilla baseline).</description></item>
///   <item><description>Cross-reference: whether each shader
///   instance ID is in <c>CanonicalShaderIds</c>.</description></item>
/// </list>
/// </para>
/// </summary>
internal static class ResolveShaderCommand
{
    /// <summary>
    /// Every line goes to both the console and the log, tagged, so the audit survives after the
    /// console scrolls.
    /// </summary>
    internal static void Handle(Plugin instance, Terminal.ConsoleEventArgs args)
    {
        void Emit(string line)
        {
            args.Context.AddString(line);
            Log.LogInfo("[ResolveShader] " + line);
        }

        if (args.Args == null || args.Args.Length < 3)
        {
            Emit("Usage: shaderhelper resolveshader <ShaderName>");
            Emit("  Example: shaderhelper resolveshader Particles/Standard Unlit2");
            return;
        }
        // Shader names can contain spaces, so every token after the subcommand is rejoined. For
        // example, "Particles/Standard" and "Unlit2" become "Particles/Standard Unlit2".
        var targetName = string.Join(" ", args.Args.Skip(2)).Trim();
        if (string.IsNullOrEmpty(targetName))
        {
            Emit("Usage: shaderhelper resolveshader <ShaderName>");
            return;
        }

        // The version is a fixed literal in the output.
        Emit($"ShaderHelperForMac v3.2.4 — resolveshader '{targetName}'");

        var allShaders = Resources.FindObjectsOfTypeAll<Shader>();
        var allMaterials = Resources.FindObjectsOfTypeAll<Material>();
        Emit($"  snapshot: {allShaders.Length} loaded shader object(s), {allMaterials.Length} loaded material(s).");
        Emit("");

        // ----- Section A: every Shader instance with matching .name -----
        var shaderInstances = allShaders
            .Where(s => s != null && s.name == targetName)
            .ToArray();
        Emit($"  ─── Shader instances with name == '{targetName}' ───");
        Emit($"  Resources matches: {shaderInstances.Length}");

        // Shader IDs of the two replacement materials:
        //   _fallbackMat.shader
        //   _transparentMat.shader
        var fallbackShaderId = (_fallbackMat != null && _fallbackMat.shader != null)
            ? _fallbackMat.shader.GetInstanceID() : 0;
        var transparentShaderId = (_transparentMat != null && _transparentMat.shader != null)
            ? _transparentMat.shader.GetInstanceID() : 0;

        for (var i = 0; i < shaderInstances.Length; i++)
        {
            var s = shaderInstances[i];
            var id = s.GetInstanceID();
            var inCanonical = CanonicalShaderIds.Contains(id);
            var passCount = 0;
            // If passCount throws, it stays 0 and the audit goes on with the remaining shaders.
            try { passCount = s.passCount; } catch { /* some shaders throw on this query — ignore */ }
            var annotations = "";
            if (id == fallbackShaderId)     annotations += "  ← _fallbackMat.shader";
            if (id == transparentShaderId)  annotations += "  ← _transparentMat.shader";
            Emit($"    [{i}] id={id}  isSupported={s.isSupported}  passCount={passCount}  inCanonical={inCanonical}{annotations}");
        }

        Emit("");

        // ----- Section B: Shader.Find(targetName) — the engine's lookup by name -----
        var findResult = Shader.Find(targetName);
        if (findResult != null)
        {
            var findId = findResult.GetInstanceID();
            var findInCanonical = CanonicalShaderIds.Contains(findId);
            Emit($"  Shader.Find('{targetName}') = id={findId}  isSupported={findResult.isSupported}  inCanonical={findInCanonical}");
        }
        else
        {
            Emit($"  Shader.Find('{targetName}') = <null>");
        }

        Emit("");

        // ----- Section C: every Material whose .shader.name == targetName -----
        var materials = allMaterials.Where(m => m != null && m.shader != null && m.shader.name == targetName).ToArray();
        Emit($"  ─── Materials with shader.name == '{targetName}' ───");
        Emit($"  count: {materials.Length}");

        var matCountByShaderId = new Dictionary<int, int>();         // shaderId -> count of all mats with that shader
        var baselineMatCountByShaderId = new Dictionary<int, int>(); // shaderId -> count of mats with that shader whose name is in the baseline

        for (var i = 0; i < materials.Length; i++)
        {
            var m = materials[i];
            var matId = m.GetInstanceID();
            var shaderId = m.shader.GetInstanceID();
            var matName = StripInstance(m.name ?? string.Empty);
            var nameInBaseline = !string.IsNullOrEmpty(matName) && _baselineMatNames.Contains(matName);
            var shaderInCanonical = CanonicalShaderIds.Contains(shaderId);

            if (matCountByShaderId.ContainsKey(shaderId))
                matCountByShaderId[shaderId] = matCountByShaderId[shaderId] + 1;
            else
                matCountByShaderId[shaderId] = 1;

            if (nameInBaseline)
            {
                if (baselineMatCountByShaderId.ContainsKey(shaderId))
                    baselineMatCountByShaderId[shaderId] = baselineMatCountByShaderId[shaderId] + 1;
                else
                    baselineMatCountByShaderId[shaderId] = 1;
            }

            // Only the first 50 materials are listed one by one. The bucket totals still cover all
            // of them.
            if (i < 50)
            {
                Emit($"    [{i}] mat='{matName}'  matId={matId}  shaderId={shaderId}  nameInBaseline={nameInBaseline}  shaderCanonicalById={shaderInCanonical}");
            }
            else if (i == 50)
            {
                Emit($"    … (truncated; per-instance totals below cover the full set of {materials.Length})");
            }
        }

        Emit("");
        Emit("  ─── Per-shader-instance bucket totals ───");
        // This returns early, so with no matching materials no bucket totals are printed.
        if (matCountByShaderId.Count == 0)
        {
            Emit("    (no materials matched)");
            return;
        }

        // Shader instances are listed with the most-used first.
        foreach (var kv in matCountByShaderId.OrderByDescending(p => p.Value))
        {
            var sid = kv.Key;
            var totalMats = kv.Value;
            var shaderInCanonical = CanonicalShaderIds.Contains(sid);
            var vanillaMats = baselineMatCountByShaderId.TryGetValue(sid, out var v) ? v : 0;
            Emit($"    shaderId={sid}  totalMats={totalMats}  vanillaMats={vanillaMats}  inCanonical={shaderInCanonical}");
        }
    }
}
