/*
 * Arm finds Jotunn's minimap manager by name and attaches AfterSetupOverlays to SetupOverlays.
 * That postfix installs the redraw hooks once, and Arm calls it directly when overlays already
 * exist. Each call of the DrawOverlay enumerator's MoveNext is one pass: RedrawStart opens an
 * OverlayCompose pass, and BeforeDrawLayer decides per layer whether to blend on the CPU and skip
 * Jotunn's draw. RedrawEnd then uploads the result, and RedrawFinally discards anything left.
 * _disabled is shared by every handler and, once set, turns the takeover off for the session,
 * while _deferPass and _ensureTried last only for the current pass.
 */
using System;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using ShaderHelper.Apply;
using ShaderHelper.Facts;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace ShaderHelper.Patches
{
    // Jotunn composes the minimap overlays with its compose material. When that material's
    // shader reads placeholder-shaped, the overlays are composited on the CPU here and
    // Jotunn's own draw is skipped.
    //
    // Jotunn is optional: every Jotunn type is resolved by name, and without it this
    // does nothing. The redraw is bracketed with prefix/postfix/finalizer on the
    // DrawOverlay iterator's MoveNext, installed after Jotunn's SetupOverlays has run.
    internal static class JotunnOverlayPatches
    {
        private const string ManagerType = "Jotunn.Managers.MinimapManager";
        /// <summary>
        /// Both Patch calls use this id, so every patch made here carries one Harmony owner.
        /// </summary>
        private const string HarmonyIdString = "aaa.jalvalix.shaderhelperformac";

        /// <summary>
        /// Makes Arm do its work once per session.
        /// </summary>
        private static bool _armed;
        /// <summary>
        /// Stops a second install when Jotunn runs SetupOverlays again.
        /// </summary>
        private static bool _hooked;
        /// <summary>
        /// Set on any hook or compose failure and never cleared in this class, so every handler
        /// then does nothing and Jotunn's own draw stays in place.
        /// </summary>
        private static bool _disabled;
        /// <summary>
        /// Set when a blend fails before anything in the pass was composited, so the rest of that
        /// pass is drawn by Jotunn; RedrawStart resets it.
        /// </summary>
        private static bool _deferPass;
        private static FieldInfo _composeField;
        /// <summary>
        /// 0 means nothing has been decided yet; Broken never answers from the cache for id 0.
        /// </summary>
        private static int _decidedId;           // the last decision (compose material id -> broken?)
        private static bool _decidedBroken;
        private static bool _loggedTakeover;
        /// <summary>
        /// Limits EnsurePlaceholder to one attempt per pass; RedrawStart resets it.
        /// </summary>
        private static bool _ensureTried;

        // Resolve Jotunn's minimap manager and wrap its SetupOverlays.
        internal static void Arm()
        {
            if (_armed) return;
            // Set before the try, so a failed or Jotunn-less arm is not retried.
            _armed = true;
            try
            {
                Type manager = FindManager();
                if (manager == null) { ShaderHelperPlugin.Log.LogDebug("[Overlay] Jotunn not loaded: map-overlay compose left alone."); return; }

                MethodInfo setupOverlays = AccessTools.Method(manager, "SetupOverlays");
                if (setupOverlays == null)
                {
                    ShaderHelperPlugin.Log.LogWarning("[Overlay] Jotunn has no MinimapManager.SetupOverlays: overlays stay as Jotunn draws them.");
                    return;
                }
                new Harmony(HarmonyIdString).Patch(
                    setupOverlays, postfix: new HarmonyMethod(AccessTools.Method(typeof(JotunnOverlayPatches), nameof(AfterSetupOverlays))));
                ShaderHelperPlugin.Log.LogDebug("[Overlay] armed on Jotunn's SetupOverlays.");

                // Overlays already set up: install the hooks now.
                object instance = AccessTools.Field(manager, "_instance")?.GetValue(null);
                if (instance != null)
                {
                    var overlays = AccessTools.Field(manager, "Overlays")?.GetValue(instance) as System.Collections.ICollection;
                    if (overlays != null && overlays.Count > 0) AfterSetupOverlays(instance);
                }
            }
            catch (Exception e) { ShaderHelperPlugin.Log.LogWarning($"[Overlay] arming failed (Jotunn unaffected): {e.GetType().Name}: {e.Message}"); }
        }

        private static Type FindManager()
        {
            // Matches the assembly's simple name exactly and returns the manager type from the
            // first match, or null when that type is absent.
            foreach (Assembly a in AppDomain.CurrentDomain.GetAssemblies())
                if (string.Equals(a.GetName().Name, "Jotunn", StringComparison.Ordinal))
                    return a.GetType(ManagerType, throwOnError: false);
            return null;
        }

        // Jotunn has just set up its overlays. Resolve its compose hook points and install.
        private static void AfterSetupOverlays(object __instance)
        {
            if (_hooked || _disabled || __instance == null) return;
            try
            {
                Type manager = __instance.GetType();
                MethodInfo drawLayer = AccessTools.Method(manager, "DrawLayer", new Type[]
                        { typeof(Texture2D), typeof(Texture2D), typeof(Material), typeof(RenderTextureFormat) });
                MethodInfo drawOverlay = AccessTools.Method(manager, "DrawOverlay");
                // DrawOverlay is an iterator, so its body runs in the enumerator's MoveNext. Each
                // call of that method, not the whole iteration, gets the prefix, postfix and
                // finalizer.
                MethodInfo drawOverlayMoveNext = drawOverlay != null ? AccessTools.EnumeratorMoveNext(drawOverlay) : null;
                _composeField = AccessTools.Field(manager, "ComposeOverlayMaterial");
                // A missing piece disables the feature instead of installing a partial set of
                // hooks.
                if (drawLayer == null || drawOverlayMoveNext == null || _composeField == null)
                {
                    _disabled = true;
                    ShaderHelperPlugin.Log.LogWarning($"[Overlay] Jotunn's compose hooks not found (DrawLayer={drawLayer != null} DrawOverlay.MoveNext={drawOverlayMoveNext != null} " +
                        $"ComposeOverlayMaterial={_composeField != null}): overlays stay as Jotunn draws them.");
                    return;
                }

                var harmony = new Harmony(HarmonyIdString);
                Type patchType = typeof(JotunnOverlayPatches);
                harmony.Patch(drawOverlayMoveNext,
                    prefix: new HarmonyMethod(AccessTools.Method(patchType, nameof(RedrawStart))),
                    postfix: new HarmonyMethod(AccessTools.Method(patchType, nameof(RedrawEnd))),
                    finalizer: new HarmonyMethod(AccessTools.Method(patchType, nameof(RedrawFinally))));
                // A prefix that returns false makes Harmony skip Jotunn's DrawLayer for that call.
                harmony.Patch(drawLayer,
                    prefix: new HarmonyMethod(AccessTools.Method(patchType, nameof(BeforeDrawLayer))));
                // Set only after both patches went in; if either Patch call throws, the catch
                // disables every handler instead.
                _hooked = true;
                ShaderHelperPlugin.Log.LogInfo("[Overlay] Jotunn map overlays: compose hooks installed (each takes over only while the compose shader reads placeholder-shaped).");
            }
            catch (Exception e)
            {
                _disabled = true;
                ShaderHelperPlugin.Log.LogWarning($"[Overlay] hook install failed; Jotunn's own path stands: {e.GetType().Name}: {e.Message}");
            }
        }

        private static void RedrawStart()
        {
            if (_disabled) return;
            // Per-pass flags start clean for every MoveNext call.
            _deferPass = false;
            _ensureTried = false;
            OverlayCompose.BeginPass();
        }

        // The whole pass is applied in one upload rather than flushed mid-redraw.
        private static void RedrawEnd()
        {
            // Once disabled, any pending composite is dropped instead of uploaded.
            if (_disabled) { OverlayCompose.Abort(); return; }
            try
            {
                // A failed upload disables CPU compose for the session through the catch below; a
                // non-null note is only logged at debug level.
                string note = OverlayCompose.Flush();
                if (note != null) ShaderHelperPlugin.Log.LogDebug($"[Overlay] redraw: {note}.");
            }
            catch (Exception e) { Disable("upload", e); }
        }

        /// <summary>
        /// The finalizer runs whether or not MoveNext threw, so a half-built compose is never left
        /// behind.
        /// Runs after RedrawEnd as well, so Abort must be harmless on a pass that was already flushed.
        /// </summary>
        private static void RedrawFinally() => OverlayCompose.Abort();

        // Composite here and skip Jotunn's draw, or leave it to Jotunn.
        private static bool BeforeDrawLayer(object __instance, Texture2D __0, Texture2D __1, Material __2)
        {
            // After a deferral, every remaining layer in this pass goes to Jotunn, so from that
            // point the pass is not split between the two paths.
            if (_disabled || _deferPass) return true;
            try
            {
                if (__0 == null || __1 == null || __2 == null) return true;
                // Only the manager's current compose material is taken over; other materials drawn
                // through DrawLayer go straight to Jotunn.
                if (!ReferenceEquals(__2, _composeField.GetValue(__instance) as Material)) return true;
                if (!Broken(__2)) return true;

                // A placeholder-shaped draw with no open pass means the MoveNext brackets did not
                // run around it. CPU compose is switched off rather than blending outside a pass.
                if (!OverlayCompose.PassActive) { Disable("redraw brackets not firing", null); return true; }
                string note = OverlayCompose.Blend(__0, __1);
                // Blend returns null on success; returning false then skips Jotunn's own draw of
                // this layer.
                if (note == null)
                {
                    if (!_loggedTakeover)
                    {
                        _loggedTakeover = true;
                        ShaderHelperPlugin.Log.LogInfo($"[Overlay] compose shader '{__2.shader.name}' is pink: overlays composited on the CPU.");
                    }
                    return false;
                }
                // On a failed blend, Dirty decides. If nothing was composited yet, the whole pass
                // is handed to Jotunn; if the pass already holds CPU work, only this layer is
                // dropped. For example, with three layers where the first fails and Dirty is
                // false, all three are drawn by Jotunn.
                if (!OverlayCompose.Dirty)
                {
                    _deferPass = true;
                    ShaderHelperPlugin.Log.LogWarning($"[Overlay] {note}: this redraw is left to Jotunn.");
                    return true;
                }
                ShaderHelperPlugin.Log.LogWarning($"[Overlay] {note}: this overlay is skipped (the redraw is already partly composited).");
                return false;
            }
            catch (Exception e) { Disable("compose", e); return true; }
        }

        // Cached per compose material.
        private static bool Broken(Material mat)
        {
            // One-entry cache keyed by instance id: a different compose material is judged afresh
            // and replaces the stored decision.
            int id = mat.GetInstanceID();
            if (id == _decidedId && id != 0) return _decidedBroken;
            // When the placeholder is not known yet, one EnsurePlaceholder attempt is made per
            // pass. If that still fails, the answer is false and uncached, and the next pass tries
            // again.
            if (!ShaderStructure.PlaceholderKnown && !_ensureTried)
            {
                _ensureTried = true;
                ShaderStructure.EnsurePlaceholder();
            }
            if (!ShaderStructure.PlaceholderKnown) return false;       // still too early: not cached
            _decidedId = id;
            _decidedBroken = ShaderStructure.IsPlaceholder(mat.shader);
            ShaderHelperPlugin.Log.LogInfo($"[Overlay] compose material #{id} on '{(mat.shader != null ? mat.shader.name : "?")}': " +
                $"{(_decidedBroken ? "placeholder-shaped, CPU compose takes over." : "not placeholder-shaped, Jotunn's own path.")}");
            return _decidedBroken;
        }

        private static void Disable(string where, Exception ex)
        {
            // Abort drops any half-built pass so nothing from it is uploaded later.
            _disabled = true;
            OverlayCompose.Abort();
            ShaderHelperPlugin.Log.LogError($"[Overlay] {where} failed; CPU compose off for this session, Jotunn's own path resumes" +
                (ex != null ? $": {ex.GetType().Name}: {ex.Message}" : "."));
        }
    }
}
