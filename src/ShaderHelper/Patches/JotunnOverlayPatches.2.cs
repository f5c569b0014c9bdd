using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using ShaderHelper.Apply;
using ShaderHelper.Facts;
using UnityEngine;

namespace ShaderHelper.Patches;

// The entry point is the overlay's DrawOverlay enumerator; the shader check is left to each DrawLayer
// rather than decided once: the pass runs when Jotunn's own pink compose is what reaches DrawLayer.
internal static class JotunnOverlayPatches
{
    const string ManagerType = "Jotunn.Managers.MinimapManager";

    static bool _armed, _hooked, _disabled;

    // Skip-not-abort: when a pass cannot be evened out this redraw it sets this, and our DrawLayer
    // takes nothing more that redraw, leaving Jotunn's own compose to run on the draws still to come.
    static bool _deferPass;
    // The compose material field (ComposeOverlayMaterial on the overlay instance), looked up once.
    static FieldInfo _composeField;
    /// <summary>
    /// Caches the verdict for one material only; a different compose material is decided afresh and
    /// replaces it.
    /// </summary>
    static int _decidedId;
    static bool _decidedBroken;
    static bool _loggedTakeover;
    /// <summary>
    /// Limits EnsurePlaceholder to one attempt per redraw; RedrawStart clears it.
    /// </summary>
    static bool _ensureTried;

    internal static void Arm()
    {
        // Runs once per session even when it returns early, so a later world load never retries a
        // missing Jotunn.
        if (_armed) return;
        _armed = true;
        try
        {
            Type manager;
            if ((manager = FindManager()) == null)
            {
                ShaderHelperPlugin.Log.LogDebug("[Overlay] Jotunn not loaded: map-overlay compose left alone.");
                return;
            }
            var setup = AccessTools.Method(manager, "SetupOverlays");
            if (setup == null)
            {
                ShaderHelperPlugin.Log.LogWarning("[Overlay] Jotunn has no MinimapManager.SetupOverlays: overlays stay as Jotunn draws them.");
                return;
            }
            // Uses the same Harmony id as the later hooks.
            new Harmony("aaa.jalvalix.shaderhelperformac").Patch(setup,
                postfix: new HarmonyMethod(AccessTools.Method(typeof(JotunnOverlayPatches), nameof(AfterSetupOverlays))));
            ShaderHelperPlugin.Log.LogDebug("[Overlay] armed on Jotunn's SetupOverlays.");

            // The overlay list is already built if the manager already exists; the hook then
            // catches any later regeneration.
            object mgr;
            var overlays = (mgr = AccessTools.Field(manager, "_instance")?.GetValue(null)) != null
                ? AccessTools.Field(manager, "Overlays")?.GetValue(mgr) as System.Collections.ICollection : null;
            // A manager that already exists has already run SetupOverlays, so the postfix is
            // called by hand for it.
            if (overlays != null && overlays.Count > 0) AfterSetupOverlays(mgr);
        }
        catch (Exception ex)
        {
            ShaderHelperPlugin.Log.LogWarning("[Overlay] arming failed (Jotunn unaffected): " + ex.GetType().Name + ": " + ex.Message);
        }
    }

    static Type FindManager()
    {
        foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
            if (string.Equals(asm.GetName().Name, "Jotunn", StringComparison.Ordinal))
                return asm.GetType(ManagerType, false);
        return null;
    }

    static void AfterSetupOverlays(object __instance)
    {
        // Hooks are installed once; later regenerations of the overlay list reach here but patch
        // nothing more.
        if (_hooked || _disabled || __instance == null) return;
        try
        {
            var overlayType = __instance.GetType();
            var drawLayer = AccessTools.Method(overlayType, "DrawLayer",
                new[] { typeof(Texture2D), typeof(Texture2D), typeof(Material), typeof(RenderTextureFormat) });
            var drawOverlay = AccessTools.Method(overlayType, "DrawOverlay");
            // DrawOverlay is an iterator, so the redraw body lives in its generated MoveNext and
            // that is what gets bracketed.
            var moveNext = drawOverlay != null ? AccessTools.EnumeratorMoveNext(drawOverlay) : null;
            _composeField = AccessTools.Field(overlayType, "ComposeOverlayMaterial");
            // All three are needed together; without the compose field no draw could be matched,
            // so any gap disables the whole path.
            if (drawLayer == null || moveNext == null || _composeField == null)
            {
                _disabled = true;
                ShaderHelperPlugin.Log.LogWarning(
                    $"[Overlay] Jotunn's compose hooks not found (DrawLayer={drawLayer != null} DrawOverlay.MoveNext={moveNext != null} " +
                    $"ComposeOverlayMaterial={_composeField != null}): overlays stay as Jotunn draws them.");
                return;
            }

            var harmony = new Harmony("aaa.jalvalix.shaderhelperformac");
            var cls = typeof(JotunnOverlayPatches);
            harmony.Patch(moveNext,
                prefix: new HarmonyMethod(cls, nameof(RedrawStart)),
                postfix: new HarmonyMethod(cls, nameof(RedrawEnd)),
                finalizer: new HarmonyMethod(cls, nameof(RedrawFinally)));
            harmony.Patch(drawLayer,
                prefix: new HarmonyMethod(cls, nameof(BeforeDrawLayer)));
            _hooked = true;
            ShaderHelperPlugin.Log.LogInfo("[Overlay] Jotunn map overlays: compose hooks installed (each takes over only while the compose shader reads placeholder-shaped).");
        }
        catch (Exception ex)
        {
            _disabled = true;
            ShaderHelperPlugin.Log.LogWarning("[Overlay] hook install failed; Jotunn's own path stands: " + ex.GetType().Name + ": " + ex.Message);
        }
    }

    // Brackets one whole redraw of the overlays.
    // A finalizer, so a Jotunn exception cannot leave the pass open for the next one.
    static void RedrawStart()
    {
        if (_disabled) return;
        // A fresh attempt each redraw: a pass that skipped re-arms itself here.
        _deferPass = false;
        // A failed placeholder ensure is retried on the next redraw, not on every draw within this
        // one.
        _ensureTried = false;
        OverlayCompose.BeginPass();
    }

    // The whole pass is applied in one upload rather than flushed mid-redraw.
    static void RedrawEnd()
    {
        // Drops whatever a pass gathered so nothing is uploaded once the path is off.
        if (_disabled) { OverlayCompose.Abort(); return; }
        try
        {
            var result = OverlayCompose.Flush();
            if (result != null) ShaderHelperPlugin.Log.LogDebug($"[Overlay] redraw: {result}.");
        }
        catch (Exception ex) { Disable("upload", ex); }
    }

    /// <summary>
    /// Runs after RedrawEnd as well, so Abort must be harmless on a pass that was already flushed.
    /// </summary>
    static void RedrawFinally() => OverlayCompose.Abort();

    // Jotunn's DrawLayer is taken over only when it draws with the compose material and that
    // material's shader reads placeholder-shaped; any other draw keeps its own path exactly.
    static bool BeforeDrawLayer(object __instance, Texture2D __0, Texture2D __1, Material __2)
    {
        // While deferred, every remaining draw of this redraw goes to Jotunn untouched.
        if (_disabled || _deferPass) return true;
        try
        {
            if (__0 == null || __1 == null || __2 == null) return true;
            // Only the overlay's own compose material is taken; DrawLayer calls with other
            // materials keep Jotunn's path.
            if (__2 != (_composeField.GetValue(__instance) as Material)) return true;
            if (!Broken(__2)) return true;
            // The bracket is what defines a pass, so if it is not active nothing can be published:
            // disable for the session rather than composing outside a pass.
            if (!OverlayCompose.PassActive) { Disable("redraw brackets not firing", null); return true; }
            // A null result means the layer was composited; returning false then skips Jotunn's
            // GPU draw.
            var declined = OverlayCompose.Blend(__0, __1);
            if (declined == null)
            {
                if (!_loggedTakeover)
                {
                    _loggedTakeover = true;
                    ShaderHelperPlugin.Log.LogInfo($"[Overlay] compose shader '{__2.shader.name}' is pink: overlays composited on the CPU.");
                }
                return false;
            }
            // Nothing composited yet this redraw: the rest of it is left to Jotunn.
            if (!OverlayCompose.Dirty)
            {
                _deferPass = true;
                ShaderHelperPlugin.Log.LogWarning($"[Overlay] {declined}: this redraw is left to Jotunn.");
                return true;
            }
            // Once part of the redraw is composited, letting Jotunn draw this one would mix the
            // two paths, so this overlay is dropped instead.
            ShaderHelperPlugin.Log.LogWarning($"[Overlay] {declined}: this overlay is skipped (the redraw is already partly composited).");
            return false;
        }
        catch (Exception ex) { Disable("compose", ex); return true; }
    }

    // Decided once per material: whether its shader is placeholder-shaped. Until the placeholder is
    // known nothing is decided; one ensure is tried per redraw, and a failed one leaves the draw to Jotunn.
    static bool Broken(Material mat)
    {
        var id = mat.GetInstanceID();
        // An instance id of zero is never treated as cached.
        if (id == _decidedId && id != 0) return _decidedBroken;
        if (!ShaderStructure.PlaceholderKnown && !_ensureTried)
        {
            _ensureTried = true;
            ShaderStructure.EnsurePlaceholder();
        }
        // With no known placeholder the draw stays with Jotunn and nothing is cached, so the
        // decision is tried again later.
        if (!ShaderStructure.PlaceholderKnown) return false;

        _decidedId = id;
        _decidedBroken = ShaderStructure.IsPlaceholder(mat.shader);
        ShaderHelperPlugin.Log.LogInfo($"[Overlay] compose material #{id} on '{(mat.shader != null ? mat.shader.name : "?")}': " +
                                       (_decidedBroken ? "placeholder-shaped, CPU compose takes over." : "not placeholder-shaped, Jotunn's own path."));
        return _decidedBroken;
    }

    static void Disable(string where, Exception ex)
    {
        _disabled = true;
        OverlayCompose.Abort();
        ShaderHelperPlugin.Log.LogError($"[Overlay] {where} failed; CPU compose off for this session, Jotunn's own path resumes" +
                                        (ex != null ? ": " + ex.GetType().Name + ": " + ex.Message : "."));
    }
}
