using System;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.Rendering;
using HarmonyLib;
using AssetsTools.NET;
using AssetsTools.NET.Extra;
#if DEBUG
#endif

namespace ShaderHelperForMac.Commands;

internal static class WhymatCommand {
    internal static void Handle(Plugin instance, Terminal.ConsoleEventArgs args) {
        if (args.Length < 3) {
            args.Context.AddString("Usage: shaderhelper whymat <MaterialName> [MaterialName2] ...");
            return;
        }
        Plugin.Log.LogInfo($"[WhyMat] diag: baselineMatNames={Plugin._baselineMatNames.Count}  " +
                               $"vanillaShaderNames={Plugin._vanillaShaderNames.Count}");
        var liveMats = Resources.FindObjectsOfTypeAll<Material>();
        for (int a = 2; a < args.Length; a++) {
            string userName = args[a];
            string baseName = Plugin.StripInstancePublic(userName);
            bool nameInBaseline = Plugin._baselineMatNames.Contains(baseName);
            int matsFound = 0, optPass = 0, optFail = 0;
            string firstShader = string.Empty;
            bool firstVanillaByName = false, firstCanonicalById = false, firstScopedOverride = false;
            foreach (var m in liveMats) {
                if (m == null || m.shader == null) continue;
                if (!Plugin.StripInstancePublic(m.name).Equals(baseName, StringComparison.OrdinalIgnoreCase))
                    continue;
                matsFound++;
                bool vanillaByName = Plugin._vanillaShaderNames.Contains(m.shader.name)
                                     || Plugin.ValheimShaderNameSet.Contains(m.shader.name)
                                     || Plugin.UnityBuiltInShaderNameSet.Contains(m.shader.name);
                bool canonicalById = Plugin.CanonicalShaderIds.Contains(m.shader.GetInstanceID());
                bool shaderVanillaLike = vanillaByName || canonicalById;
                bool scopedOverride = Plugin._prefabScopedModMatIds.Contains(m.GetInstanceID());
                bool optionGate = !(nameInBaseline && shaderVanillaLike) || scopedOverride;
                if (optionGate) optPass++; else optFail++;
                if (matsFound == 1) {
                    firstShader = m.shader.name;
                    firstVanillaByName = vanillaByName;
                    firstCanonicalById = canonicalById;
                    firstScopedOverride = scopedOverride;
                }
            }
            string line = $"[WhyMat] '{userName}' base='{baseName}'  nameInBaseline={nameInBaseline}  " +
                          $"matsFound={matsFound}  optionGate(PASS={optPass}, FAIL={optFail})";
            Plugin.Log.LogInfo(line);
            args.Context.AddString(line);
            if (matsFound > 0) {
                string detail = $"[WhyMat]   first-instance shader='{firstShader}'  shaderVanillaByName={firstVanillaByName}  shaderCanonicalById={firstCanonicalById}  prefabScopeOverride={firstScopedOverride}";
                Plugin.Log.LogInfo(detail);
                args.Context.AddString(detail);
            }
        }
    }
}
