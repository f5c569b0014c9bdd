using System;
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using ShaderHelper.Apply;
using ShaderHelperForMac;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace ShaderHelper.Patches
{
    [HarmonyPatch(typeof(ZNetScene), "Awake")]
    internal static class PatchZNetSceneAwake
    {
        /// <summary>
        /// Order matters here. Without the baseline nothing is decided. Vanilla shaders are
        /// harvested and the overlay hooks are armed before the world-load pass is requested.
        /// </summary>
        private static void Postfix()
        {
            try
            {
                if (!Facts.VanillaBaseline.Loaded)
                {
                    ShaderHelperPlugin.Log.LogError("[Eval] baseline not loaded; nothing is decided.");
                    return;
                }
                // Equipment seeding is not restarted while a pass is still running.
                if (!Scan.Evaluator.IsRunning) Facts.EquipmentMaterials.BeginSeed();
                Facts.VanillaShaders.Harvest("world load");
                JotunnOverlayPatches.Arm();
                Scan.Evaluator.RequestPass("world load");
            }
            catch (Exception e) { ShaderHelperPlugin.Log.LogError($"[Eval] world-load hook failed (Valheim unaffected): {e}"); }
        }
    }

    [HarmonyPatch(typeof(ZNetScene), "OnDestroy")]
    internal static class PatchZNetSceneOnDestroy
    {
        /// <summary>
        /// Runs before the scene is destroyed. Each step has its own try, so a failure in coverage
        /// still lets the late shader totals run.
        /// </summary>
        private static void Prefix()
        {
            try { Scan.Coverage.AtWorldClose(); }
            catch (Exception e) { ShaderHelperPlugin.Log.LogDebug($"[Coverage] failed (Valheim unaffected): {e.GetType().Name}: {e.Message}"); }

            try { Scan.LateShaders.WorldClosed(); }
            catch (Exception e) { ShaderHelperPlugin.Log.LogDebug($"[Eval] late shader totals failed (Valheim unaffected): {e.GetType().Name}: {e.Message}"); }
        }
        private static void Postfix()
        {
            try
            {
                ShaderHelperPlugin.Log.LogInfo(
                    $"[Eval] world closed. {Facts.EquipmentMaterials.Summary()}; total plugin work {Diagnostics.WorkMeter.TotalMs:F0} ms.");
            }
            catch (Exception) { }
        }
    }

    /// <summary>
    /// The parameter type list must match the AttachItem overload exactly, or Harmony finds no
    /// target.
    /// </summary>
    [HarmonyPatch(typeof(VisEquipment), "AttachItem", new Type[] { typeof(int), typeof(int), typeof(Transform), typeof(bool), typeof(bool), typeof(int) })]
    internal static class PatchVisEquipmentAttachItem
    {
        // One reused single-item list, so each call does not allocate. It is cleared in finally so
        // it never keeps a GameObject alive.
        private static readonly List<GameObject> _one = new List<GameObject>(1);

        private static void Postfix(int __0, GameObject __result)
        {
            try
            {
                if (__result == null) return;
                _one.Clear(); _one.Add(__result);
                Facts.EquipmentMaterials.RecordEquip(_one, __0, "AttachItem");
            }
            catch (Exception e) { ShaderHelperPlugin.Log.LogDebug($"[Equip] AttachItem postfix: {e.GetType().Name}: {e.Message}"); }
            finally { _one.Clear(); }
        }
    }

    [HarmonyPatch(typeof(VisEquipment), "AttachArmor", new Type[] { typeof(int), typeof(int), typeof(int) })]
    internal static class PatchVisEquipmentAttachArmor
    {
        private static void Postfix(int __0, List<GameObject> __result)
        {
            try { if (__result != null && __result.Count > 0) Facts.EquipmentMaterials.RecordEquip(__result, __0, "AttachArmor"); }
            catch (Exception e) { ShaderHelperPlugin.Log.LogDebug($"[Equip] AttachArmor postfix: {e.GetType().Name}: {e.Message}"); }
        }
    }
}
