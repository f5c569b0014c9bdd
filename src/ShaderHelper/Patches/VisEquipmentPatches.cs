using System;
using System.Collections.Generic;
using ShaderHelper.Facts;
using HarmonyLib;
using UnityEngine;

namespace ShaderHelper.Patches;

// VisEquipment's two chokepoints, AttachItem and AttachArmor: every equipped model passes through
// one of them, and each postfix hands the built objects to the equipment ledger.

// Route 1, single item. The slot is the first parameter.
// The parameter type list must match the AttachItem overload exactly, or Harmony finds no
// target.
[HarmonyPatch(typeof(VisEquipment), "AttachItem", new[] { typeof(int), typeof(int), typeof(Transform), typeof(bool), typeof(bool), typeof(int) })]
internal static class PatchVisEquipmentAttachItem
{
    // A shared one-item list avoids allocating per equip; this relies on postfixes running on one
    // thread and on RecordEquip not keeping the list.
    private static readonly List<GameObject> _one = new(1);

    private static void Postfix(int __0, GameObject __result)
    {
        try
        {
            if (__result == null) return;
            _one.Clear();
            _one.Add(__result);
            EquipmentMaterials.RecordEquip(_one, __0, "AttachItem");
        }
        catch (Exception ex)
        {
            ShaderHelperPlugin.Log.LogDebug("[Equip] AttachItem postfix: " + ex.GetType().Name + ": " + ex.Message);
        }
        finally
        {
            // Cleared in finally so the list never holds a reference to the equipped object after
            // the call.
            _one.Clear();
        }
    }
}

// Route 2, body armour. __result is the list that AttachArmor returns.
[HarmonyPatch(typeof(VisEquipment), "AttachArmor", new[] { typeof(int), typeof(int), typeof(int) })]
internal static class PatchVisEquipmentAttachArmor
{
    private static void Postfix(int __0, List<GameObject> __result)
    {
        try
        {
            // An empty or null result records nothing.
            if (__result != null && __result.Count > 0) EquipmentMaterials.RecordEquip(__result, __0, "AttachArmor");
        }
        catch (Exception ex)
        {
            ShaderHelperPlugin.Log.LogDebug("[Equip] AttachArmor postfix: " + ex.GetType().Name + ": " + ex.Message);
        }
    }
}

// World load: seeds the equipment ledger, harvests vanilla shaders, arms the overlay hooks and
// requests an evaluation pass.
[HarmonyPatch(typeof(ZNetScene), "Awake")]
internal static class PatchZNetSceneAwake
{
    // Order matters here. Without the baseline nothing is decided. Vanilla shaders are
    // harvested and the overlay hooks are armed before the world-load pass is requested.
    private static void Postfix()
    {
        try
        {
            // Without the baseline the other steps are all skipped, including arming the overlay
            // hooks.
            if (!VanillaBaseline.Loaded) { ShaderHelperPlugin.Log.LogError("[Eval] baseline not loaded; nothing is decided."); return; }
            // The coroutine already started keeps its own seed.
            if (!Scan.Evaluator.IsRunning) EquipmentMaterials.BeginSeed();
            // Before the pass: a shader on this pass's evidence arrives as a fact on the next one.
            ShaderHelper.Facts.VanillaShaders.Harvest("world load");
            // Arm runs once per session, so later world loads pass straight through it.
            JotunnOverlayPatches.Arm();
            Scan.Evaluator.RequestPass("world load");
        }
        catch (Exception ex)
        {
            ShaderHelperPlugin.Log.LogError($"[Eval] world-load hook failed (Valheim unaffected): {ex}");
        }
    }
}

// Scene close, for every world. Reads only state already gathered; never touches Valheim,
// and cannot throw into it.
[HarmonyPatch(typeof(ZNetScene), "OnDestroy")]
internal static class PatchZNetSceneOnDestroy
{
    private static void Prefix()
    {
        // Coverage runs in the prefix, before the scene tears down the state it reads.
        try { ShaderHelper.Scan.Coverage.AtWorldClose(); }
        catch (Exception ex) { ShaderHelperPlugin.Log.LogDebug("[Coverage] failed (Valheim unaffected): " + ex.GetType().Name + ": " + ex.Message); }

        // Each step has its own try, so a failure in coverage still lets the late shader totals run.
        try { ShaderHelper.Scan.LateShaders.WorldClosed(); }
        catch (Exception ex) { ShaderHelperPlugin.Log.LogDebug("[Eval] late shader totals failed (Valheim unaffected): " + ex.GetType().Name + ": " + ex.Message); }
    }

    private static void Postfix()
    {
        // Errors here are ignored, since this is only a log line.
        try { ShaderHelperPlugin.Log.LogInfo($"[Eval] world closed. {EquipmentMaterials.Summary()}; total plugin work {ShaderHelper.Diagnostics.WorkMeter.TotalMs:F0} ms."); }
        catch (Exception) { }
    }
}
