/*
 * Harmony patches that route game objects and asset-bundle loads into the plugin's shader and
 * material handling. Scene and location wake-ups start material sweeps, with the ZNetScene postfix
 * first setting a plugin flag and running shader upgrades. Weapon-trail start inspects the live
 * trail clone and can rebind its shader and reset its tint. Equipment attachment runs the replacer
 * on unprocessed materials and can apply a one-time metal polish. Every AssetBundle load overload,
 * sync or async, passes the bundle or loaded assets to Plugin handlers; async variants defer that
 * work to the request's completed callback.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using System;
using UnityEngine;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
namespace ShaderHelperForMac
{
    /// <summary>
    /// Hooks ZNetScene.Awake from both sides: a bundle sweep before the vanilla method runs, and
    /// shader upgrades plus a material sweep after it.
    /// </summary>
    [HarmonyPatch(typeof(ZNetScene), "Awake")]
    static class PatchZNetSceneAwake
    {
        /// <summary>
        /// The prefix runs before the game's own Awake body, so this sweep sees bundles that are
        /// loaded before ZNetScene sets up its prefabs.
        /// </summary>
        static void Prefix()
        {
            Plugin.RetroactiveBundleSweep("ZNetScene.Awake prefix");
        }

        static void Postfix()
        {
            Plugin.Log.LogDebug("[ZNetScene.Awake] Postfix — running post-ZNetScene sweep.");
            // The flag is set before the calls below, so each of them already sees it as true. The
            // shader upgrades then run before the canonical-id refresh and the cache drift check.
            Plugin._zNetSceneAwakeFired = true;
            Plugin.TryUpgradeFallbackShader();
            Plugin.TryUpgradeTransparentShader();
            Plugin.RefreshCanonicalShaderIdsFromLoadedAssets();
            Plugin.CheckCachedVanillaCacheVersionDrift();
            // StartCoroutine needs the live plugin MonoBehaviour. Without an instance the sweep is
            // skipped, and the coroutine spreads its work over later frames rather than running
            // inline here.
            if (Plugin.Instance != null)
            {
                Plugin.Instance.StartCoroutine(Plugin.Instance.SweepMaterialsCoroutine("ZNetScene.Awake"));
            }
        }
    }

    // Sweeps newly-loaded scene objects when a Location (dungeon / spawn location) wakes up.
    // Locations spawn their own meshes with fresh sharedMaterials, so without this hook they
    // keep their vanilla shaders until the next sweep.
    [HarmonyPatch(typeof(Location), "Awake")]
    static class PatchLocationAwake
    {
        /// <summary>
        /// Starts a fresh sweep coroutine on every Location wake-up, so several locations spawning
        /// close together each queue their own sweep.
        /// </summary>
        static void Postfix()
        {
            Plugin.Log.LogDebug("[Location.Awake] Postfix — sweeping materials after location/dungeon spawn.");
            if (Plugin.Instance != null)
            {
                Plugin.Instance.StartCoroutine(Plugin.Instance.SweepMaterialsCoroutine("Location.Awake"));
            }
        }
    }

    /// <summary>
    /// Postfix on <c>MeleeWeaponTrail.Start</c>.
    ///
    /// <para>
    /// Inspects the live trail clone's renderer material. When it uses an
    /// unsupported additive particle shader, the material is rebound to the
    /// canonical shader instance and its <c>_TintColor</c> is reset to
    /// vanilla grey.
    /// </para>
    ///
    /// <para>
    /// When <see cref="Plugin.TrailProbe"/> is on, the trail's <c>_material</c>,
    /// its color fields and the clone's state are also logged.
    /// </para>
    /// </summary>
    [HarmonyPatch]
    static class PatchMeleeWeaponTrailStartProbe
    {
        // Private fields read by reflection. AccessTools resolves them by type
        // name (the type itself is in Assembly-CSharp and assembly-private to the game).
        static readonly FieldInfo _materialField = AccessTools.Field(AccessTools.TypeByName("MeleeWeaponTrail"), "_material");
        /// <summary>
        /// Holds the spawned trail GameObject, whose renderer carries the material instance that is
        /// actually drawn. Either FieldInfo is null when the type or field can't be resolved, and
        /// Postfix then reports the "unreadable" placeholders.
        /// </summary>
        static readonly FieldInfo _trailObjectField = AccessTools.Field(AccessTools.TypeByName("MeleeWeaponTrail"), "m_trailObject");

        // Color-shaped fields on MeleeWeaponTrail that may carry the tint
        // (a single color, a gradient or a color array). Every Color,
        // Gradient, and Color[] field is snapshotted at probe time.
        static readonly FieldInfo[] _colorFields = ResolveColorFields();

        // The "_colors" Color[] field, if the trail type has one.
        static readonly FieldInfo _colorsArrayField = ResolveColorsArrayField();

        /// <summary>
        /// Depends on _colorFields being assigned first. Static initializers run in textual order,
        /// so moving this field's declaration above _colorFields would leave the array null here
        /// and make the foreach throw.
        /// </summary>
        static FieldInfo ResolveColorsArrayField()
        {
            foreach (FieldInfo f in _colorFields)
            {
                if (f.Name == "_colors" && f.FieldType == typeof(Color[]))
                    return f;
            }
            return null;
        }

        /// <summary>
        /// Collects instance fields, public or not, whose type is exactly Color, Gradient or
        /// Color[]. When the trail type can't be found it returns an empty array rather than null,
        /// so the Length checks in Postfix hold.
        /// </summary>
        static FieldInfo[] ResolveColorFields()
        {
            Type trailType = AccessTools.TypeByName("MeleeWeaponTrail");
            if (trailType == null) return Array.Empty<FieldInfo>();
            var results = new List<FieldInfo>();
            FieldInfo[] allFields = trailType.GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            for (int i = 0; i < allFields.Length; i++)
            {
                FieldInfo f = allFields[i];
                Type ft = f.FieldType;
                if (ft == typeof(Color) || ft == typeof(Gradient) || ft == typeof(Color[]))
                    results.Add(f);
            }
            return results.ToArray();
        }

        /// <summary>
        /// Format a Color, Gradient, or Color[] field value as a
        /// concise diagnostic string. Arrays show at most their first
        /// four entries; gradients list every color key with its time.
        /// </summary>
        static string FormatColorField(object value)
        {
            // Checks the type in this order: null, Color, Color[], Gradient, then falls back to
            // the type name in angle brackets. Gradient keys print RGB without alpha.
            if (value == null) return "<null>";
            if (value is Color c)
                return string.Format("Color({0:F3},{1:F3},{2:F3},{3:F3})", c.r, c.g, c.b, c.a);
            if (value is Color[] arr)
            {
                if (arr.Length == 0) return "Color[0]";
                var sb = new System.Text.StringBuilder();
                sb.Append("Color[").Append(arr.Length).Append("]{");
                // Caps the output at four entries. For example, a six-entry array prints
                // "Color[6]{(..),(..),(..),(..),…}", where the ellipsis marks the two entries that
                // were cut.
                int n = Math.Min(arr.Length, 4);
                for (int i = 0; i < n; i++)
                {
                    if (i > 0) sb.Append(',');
                    Color cc = arr[i];
                    sb.Append(string.Format("({0:F2},{1:F2},{2:F2},{3:F2})", cc.r, cc.g, cc.b, cc.a));
                }
                if (arr.Length > n) sb.Append(",…");
                sb.Append('}');
                return sb.ToString();
            }
            if (value is Gradient grad)
            {
                var sb = new System.Text.StringBuilder();
                sb.Append("Gradient{");
                GradientColorKey[] keys = grad.colorKeys;
                for (int i = 0; i < keys.Length; i++)
                {
                    if (i > 0) sb.Append(',');
                    Color cc = keys[i].color;
                    sb.Append(string.Format("@{0:F2}=({1:F2},{2:F2},{3:F2})",
                        keys[i].time, cc.r, cc.g, cc.b));
                }
                sb.Append("}");
                return sb.ToString();
            }
            return "<" + value.GetType().Name + ">";
        }

        // True for any of the additive-particle shader names whose trail
        // clones get rebound to the canonical shader instance.
        static bool IsAdditiveParticleShaderName(string shaderName)
        {
            // This is an exact, case-sensitive match against a fixed list; any other spelling or
            // variant name is not treated as additive.
            if (string.IsNullOrEmpty(shaderName)) return false;
            return shaderName == "Legacy Shaders/Particles/Additive"
                || shaderName == "Legacy Shaders/Particles/Additive (Soft)"
                || shaderName == "Legacy Shaders/Particles/~Additive-Multiply"
                || shaderName == "Mobile/Particles/Additive"
                || shaderName == "Particles/Additive"
                || shaderName == "Particles/Additive (Soft)";
        }

        /// <summary>
        /// The trail type is resolved by name at runtime. When the type or its parameterless Start
        /// can't be found, this yields no method at all.
        /// </summary>
        static IEnumerable<MethodBase> TargetMethods()
        {
            Type trailType = AccessTools.TypeByName("MeleeWeaponTrail");
            if (trailType == null) yield break;
            MethodInfo m = AccessTools.Method(trailType, "Start", Type.EmptyTypes);
            if (m != null) yield return m;
        }

        /// <summary>
        /// The instance is typed as object because the trail type isn't referenced at compile time.
        /// The whole body sits in a try so that any reflection or Unity exception is logged at
        /// debug level and does not reach the game's Start call.
        /// </summary>
        static void Postfix(object __instance)
        {
            try
            {
                var comp = __instance as Component;
                string goPath = comp != null ? TransformPath(comp.transform) : "<no-transform>";

                // These placeholders tell a field that couldn't be resolved ("<field-unreadable>")
                // apart from a field holding null ("<null>").
                string materialName = "<field-unreadable>";
                string shaderName = "<field-unreadable>";
                if (_materialField != null)
                {
                    var mat = _materialField.GetValue(__instance) as Material;
                    if (mat == null)
                    {
                        materialName = "<null>";
                        shaderName = "<null>";
                    }
                    else
                    {
                        materialName = Plugin.StripCloneSuffix(mat.name);
                        shaderName = mat.shader != null ? mat.shader.name : "<null-shader>";
                    }
                }

                // Snapshot every Color/Gradient/Color[] field on the trail component.
                string colorFieldsBlock = "<none>";
                if (_colorFields.Length > 0)
                {
                    var colorSb = new System.Text.StringBuilder();
                    for (int i = 0; i < _colorFields.Length; i++)
                    {
                        FieldInfo f = _colorFields[i];
                        object val = null;
                        // A read that fails on one field leaves val as null, so that field prints
                        // "<null>" and the other fields are still snapshotted.
                        try { val = f.GetValue(__instance); } catch { }
                        if (colorSb.Length > 0) colorSb.Append("  ");
                        colorSb.Append(f.Name).Append('=').Append(FormatColorField(val));
                    }
                    colorFieldsBlock = colorSb.ToString();
                }

                // Snapshot the clone material behind m_trailObject — the actual renderer
                // material on the cloned trail object.
                string cloneSnapshot = "<trail-object-unreadable>";
                if (_trailObjectField != null)
                {
                    var trailObj = _trailObjectField.GetValue(__instance) as GameObject;
                    if (trailObj == null)
                    {
                        cloneSnapshot = "<trail-object-null>";
                    }
                    else
                    {
                        var renderer = trailObj.GetComponent<Renderer>();
                        // This reads sharedMaterial, so the shader rebind and tint reset below
                        // change that material asset for every renderer that shares it, not only
                        // this trail.
                        Material clone = renderer != null ? renderer.sharedMaterial : null;
                        if (clone == null)
                        {
                            cloneSnapshot = "<clone-mat-null>";
                        }
                        else
                        {
                            // The snapshot string is built before any rebind, so the probe log
                            // shows the clone's shader and tint as they were on entry.
                            string cloneShader = clone.shader != null ? clone.shader.name : "<null-shader>";
                            string cloneTint = clone.HasProperty("_TintColor") ? FormatColorField(clone.GetColor("_TintColor")) : "<absent>";
                            string cloneEmit = clone.HasProperty("_EmissionColor") ? FormatColorField(clone.GetColor("_EmissionColor")) : "<absent>";
                            string cloneColor = clone.HasProperty("_Color") ? FormatColorField(clone.color) : "<absent>";
                            string[] cloneKw = clone.shaderKeywords;
                            string cloneKwFmt = (cloneKw == null || cloneKw.Length == 0) ? "<none>" : string.Join("|", cloneKw);
                            cloneSnapshot = "name='" + Plugin.StripCloneSuffix(clone.name) + "' shader='" + cloneShader + "'" +
                                string.Format(" matId={0}", clone.GetInstanceID()) +
                                " _TintColor=" + cloneTint + " _EmissionColor=" + cloneEmit +
                                " _Color=" + cloneColor + " keywords=" + cloneKwFmt;

                            // The clone was built from an unsupported additive shader instance:
                            // swap it for the canonical instance and reset its tint to vanilla grey.
                            if (clone.shader != null && !clone.shader.isSupported && IsAdditiveParticleShaderName(cloneShader))
                            {
                                // Looks up the shader instance by name. The rebind happens only
                                // when that lookup returns a different instance from the clone's
                                // current one; a null result or the same id leaves the shader as
                                // it is.
                                Shader canonical = Plugin.FindShaderByNameInternal(cloneShader);
                                if (canonical != null && canonical.GetInstanceID() != clone.shader.GetInstanceID())
                                {
                                    // The old id is captured before the assignment because the log
                                    // line needs it after clone.shader is replaced.
                                    int brokenInstanceId = clone.shader.GetInstanceID();
                                    clone.shader = canonical;
                                    Plugin.Log.LogInfo(
                                        "[TrailRebind] '" + cloneShader + "' on mat '" + Plugin.StripCloneSuffix(clone.name) + "'" +
                                        string.Format(" rebound from broken instance id={0} (supported=False)", brokenInstanceId) +
                                        string.Format(" → canonical id={0} (supported=True).", canonical.GetInstanceID()));
                                }

                                // The tint reset does not depend on whether the rebind happened.
                                // It runs whenever the clone's shader is unsupported and additive.
                                if (clone.HasProperty("_TintColor"))
                                {
                                    var neutralLevel = new Color(0.5f, 0.5f, 0.5f, 0.5f);
                                    Color tintNow = clone.GetColor("_TintColor");
                                    // Each channel is compared with a tolerance of 0.01. For
                                    // example, (0.5,0.5,0.5,0.495) counts as neutral and is left
                                    // alone, while (1,0.5,0.2,1) is overwritten with grey and
                                    // logged.
                                    bool alreadyNeutral =
                                        Math.Abs(tintNow.r - neutralLevel.r) < 0.01f &&
                                        Math.Abs(tintNow.g - neutralLevel.g) < 0.01f &&
                                        Math.Abs(tintNow.b - neutralLevel.b) < 0.01f &&
                                        Math.Abs(tintNow.a - neutralLevel.a) < 0.01f;
                                    if (!alreadyNeutral)
                                    {
                                        clone.SetColor("_TintColor", neutralLevel);
                                        Plugin.Log.LogInfo(
                                            "[TrailRebind] '" + cloneShader + "' on mat '" + Plugin.StripCloneSuffix(clone.name) + "'" +
                                            string.Format(" had _TintColor=({0:F3},{1:F3},", tintNow.r, tintNow.g) +
                                            string.Format("{0:F3},{1:F3}) → neutralized to", tintNow.b, tintNow.a) +
                                            " vanilla grey (0.5,0.5,0.5,0.5) so the trail matches vanilla with no edge color (Option B: full vanilla match).");
                                    }
                                }
                            }
                        }
                    }
                }

                // The probe log is optional, but the rebind above runs whether TrailProbe is on or
                // off.
                if (Plugin.TrailProbe)
                {
                    Plugin.Log.LogInfo(
                        "[TrailProbe] MeleeWeaponTrail.Start" +
                        "  go='" + goPath + "'" +
                        "  trailMaterial='" + materialName + "'" +
                        "  shader='" + shaderName + "'" +
                        "  colorFields[" + _colorFields.Length + "]: " + colorFieldsBlock +
                        "  liveClone: " + cloneSnapshot
                    );
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogDebug("[TrailProbe] swallowed exception: " + e.GetType().Name + ": " + e.Message);
            }
        }

        /// <summary>
        /// Walks up the parents from t, then writes the names root first, each with a leading
        /// slash. For example, "Sword(Clone)" under "Player" gives "/Player/Sword" once the clone
        /// suffix is stripped.
        /// </summary>
        static string TransformPath(Transform t)
        {
            if (t == null) return "<null>";
            var names = new System.Collections.Generic.List<string>();
            Transform cur = t;
            int guard = 0;
            // The guard stops the walk after 64 levels, so a very deep hierarchy yields only its
            // lowest 64 names.
            while (cur != null && guard++ < 64)
            {
                names.Add(Plugin.StripCloneSuffix(cur.name));
                cur = cur.parent;
            }
            var sb = new System.Text.StringBuilder();
            for (int i = names.Count - 1; i >= 0; i--)
                sb.Append('/').Append(names[i]);
            return sb.ToString();
        }
    }

    [HarmonyPatch(typeof(VisEquipment), "AttachItem")]
    static class PatchVisEquipmentAttachItem
    {
        /// <summary>
        /// Holds the instance ids of materials that have already been polished. It is static and
        /// entries are never removed, so a material keeps its first polish even if the config
        /// values change later.
        /// </summary>
        static readonly HashSet<int> _autoPolishedEquippedMatIds = new HashSet<int>();

        static void Postfix(VisEquipment __instance)
        {
            // Without the plugin instance, neither the replacement pass nor the polish runs.
            if (Plugin.Instance == null) return;

            // Log every attached renderer's materials; unprocessed materials have their
            // properties dumped before the replacer runs on them.
            System.Text.StringBuilder dump = new System.Text.StringBuilder();
            dump.Append("[AttachItem] " + __instance.name + " renderers:");
            // Includes inactive children, so renderers on hidden parts of the equipment are
            // processed too.
            var rends = __instance.GetComponentsInChildren<Renderer>(true);
            foreach (var rend in rends)
            {
                Material[] mats = rend.sharedMaterials;
                foreach (var m in mats)
                {
                    if (m == null) continue;
                    // The null-conditional means a material without a shader prints an empty
                    // shader name rather than throwing.
                    dump.Append("  [" + rend.GetType().Name + "] mat='" + m.name + "' shader='" + (m.shader)?.name + "'");
                    // Only materials the plugin doesn't report as processed get a property dump
                    // and the replacer; materials it has already handled are only listed.
                    if (!Plugin.IsMaterialProcessedPublic(m))
                    {
                        Plugin.DumpMatPropertiesPublic(m, "AttachItem");
                        Plugin.TryReplaceMaterialPublic(m);
                    }
                }
            }

            // Auto-polish-on-equip for any Custom/Creature material with an assigned metallicGlossMap.
            // Fires once per material instance (tracked via _autoPolishedEquippedMatIds).
            if (Plugin.AutoPolishEquippedMetal)
            {
                // Renderers are fetched again after the replacement pass, so the shader-name check
                // sees each material as it stands after that pass.
                foreach (var rend in __instance.GetComponentsInChildren<Renderer>(true))
                {
                    if (rend == null) continue;
                    foreach (var m in rend.sharedMaterials)
                    {
                        if (m == null || m.shader == null) continue;
                        if (m.shader.name != "Custom/Creature") continue;
                        if (!m.HasProperty("_MetallicGlossMap")) continue;
                        // Materials that only declare the property but have no texture assigned
                        // are skipped.
                        if (m.GetTexture("_MetallicGlossMap") == null) continue;
                        int mid = m.GetInstanceID();
                        // HashSet.Add returns false for an id already in the set, so re-equipping
                        // the same material instance skips it.
                        if (!_autoPolishedEquippedMatIds.Add(mid)) continue;
                        // The boolean config value is written as a float toggle: 1 when on, 0 when
                        // off.
                        m.SetFloat("_UseGlossmap", Plugin.AutoPolishUseGlossmap ? 1f : 0f);
                        m.SetFloat("_MetalGloss",  Plugin.AutoPolishMetalGloss);
                        m.SetFloat("_Glossiness",  Plugin.AutoPolishGlossiness);
                        m.SetFloat("_Metallic",    Plugin.AutoPolishMetalAmount);
                        Plugin.Log.LogDebug(
                            "[AutoPolishEquippedMetal] polished mat='" + m.name + "'" +
                            "  matId=" + mid +
                            "  shader='" + m.shader.name + "'" +
                            "  metallicGlossMap='" + m.GetTexture("_MetallicGlossMap")?.name + "'" +
                            "  → _UseGlossmap=" + (Plugin.AutoPolishUseGlossmap ? 1 : 0) +
                            " _MetalGloss=" + Plugin.AutoPolishMetalGloss.ToString("F2") +
                            " _Glossiness=" + Plugin.AutoPolishGlossiness.ToString("F2") +
                            " _Metallic="   + Plugin.AutoPolishMetalAmount.ToString("F2")
                        );
                    }
                }
            }

            // The dump is logged after both passes. It always contains the header, even when no
            // renderer or material was found.
            Plugin.Log.LogDebug(dump.ToString());
        }
    }

    // ---------------------------------------------------------------------
    // Live AssetBundle interception.
    //
    // Mods bundle their own materials and load them at runtime. Postfixes on the
    // AssetBundle.LoadFromFile/LoadFromMemory/LoadFromStream overloads (and their
    // async variants) hand every newly loaded bundle to the plugin's bundle handlers.
    // ---------------------------------------------------------------------

    [HarmonyPatch]
    static class PatchAssetBundleLoadFromFile
    {
        /// <summary>
        /// Yields only the overloads that exist in the running engine. Harmony binds the postfix's
        /// `path` parameter by name, so that name has to match in every overload yielded here.
        /// </summary>
        static IEnumerable<MethodBase> TargetMethods()
        {
            Type t = typeof(AssetBundle);
            MethodInfo a = AccessTools.Method(t, "LoadFromFile", new Type[] { typeof(string) });
            if (a != null) yield return a;
            MethodInfo b = AccessTools.Method(t, "LoadFromFile", new Type[] { typeof(string), typeof(uint) });
            if (b != null) yield return b;
            MethodInfo c = AccessTools.Method(t, "LoadFromFile", new Type[] { typeof(string), typeof(uint), typeof(ulong) });
            if (c != null) yield return c;
        }

        /// <summary>
        /// __result is passed on as is, including null when the load failed.
        /// </summary>
        static void Postfix(AssetBundle __result, string path)
        {
            Plugin.OnBundleLoadedFromFile(__result, path);
        }
    }

    [HarmonyPatch]
    static class PatchAssetBundleLoadFromMemory
    {
        static IEnumerable<MethodBase> TargetMethods()
        {
            Type t = typeof(AssetBundle);
            MethodInfo a = AccessTools.Method(t, "LoadFromMemory", new Type[] { typeof(byte[]) });
            if (a != null) yield return a;
            MethodInfo b = AccessTools.Method(t, "LoadFromMemory", new Type[] { typeof(byte[]), typeof(uint) });
            if (b != null) yield return b;
        }

        /// <summary>
        /// Both overloads share one postfix. No path is available for in-memory data, so the shared
        /// memory-or-stream handler is used.
        /// </summary>
        static void Postfix(AssetBundle __result)
        {
            Plugin.OnBundleLoadedFromMemoryOrStream(__result);
        }
    }

    [HarmonyPatch]
    static class PatchAssetBundleLoadFromStream
    {
        static IEnumerable<MethodBase> TargetMethods()
        {
            Type t = typeof(AssetBundle);
            MethodInfo a = AccessTools.Method(t, "LoadFromStream", new Type[] { typeof(System.IO.Stream) });
            if (a != null) yield return a;
            MethodInfo b = AccessTools.Method(t, "LoadFromStream", new Type[] { typeof(System.IO.Stream), typeof(uint) });
            if (b != null) yield return b;
            MethodInfo c = AccessTools.Method(t, "LoadFromStream", new Type[] { typeof(System.IO.Stream), typeof(uint), typeof(uint) });
            if (c != null) yield return c;
        }

        /// <summary>
        /// The stream overloads go to the same handler as the memory loads, since a stream has no
        /// source path either.
        /// </summary>
        static void Postfix(AssetBundle __result)
        {
            Plugin.OnBundleLoadedFromMemoryOrStream(__result);
        }
    }

    [HarmonyPatch]
    static class PatchAssetBundleLoadFromFileAsync
    {
        static IEnumerable<MethodBase> TargetMethods()
        {
            Type t = typeof(AssetBundle);
            MethodInfo a = AccessTools.Method(t, "LoadFromFileAsync", new Type[] { typeof(string) });
            if (a != null) yield return a;
            MethodInfo b = AccessTools.Method(t, "LoadFromFileAsync", new Type[] { typeof(string), typeof(uint) });
            if (b != null) yield return b;
            MethodInfo c = AccessTools.Method(t, "LoadFromFileAsync", new Type[] { typeof(string), typeof(uint), typeof(ulong) });
            if (c != null) yield return c;
        }

        // The async variants return a request whose `assetBundle` becomes valid only
        // once the request completes. Hook the request's completion and then run the
        // shared bundle-load handler against request.assetBundle.
        static void Postfix(AssetBundleCreateRequest __result, string path)
        {
            // Only a non-null request can be subscribed to.
            if (__result == null) return;
            AssetBundleCreateRequest req = __result;
            // Copies the path into a local that the callback captures and uses after this postfix
            // has returned.
            string sourcePath = path;
            // The request's assetBundle is read only inside the completed callback, once loading
            // has finished.
            req.completed += (AsyncOperation _) =>
            {
                Plugin.OnBundleLoadedFromFile(req.assetBundle, sourcePath);
            };
        }
    }

    /// <summary>
    /// Postfix patch on <c>AssetBundle.LoadFromMemoryAsync</c> (both
    /// <c>byte[]</c> and <c>byte[], uint</c> overloads). Covers mods that keep
    /// a bundle in memory and load it via the async path. Without this patch the
    /// bundle arrives silently and never enters the shader replacement queue.
    /// </summary>
    [HarmonyPatch]
    static class PatchAssetBundleLoadFromMemoryAsync
    {
        static IEnumerable<MethodBase> TargetMethods()
        {
            Type t = typeof(AssetBundle);
            MethodInfo a = AccessTools.Method(t, "LoadFromMemoryAsync", new Type[] { typeof(byte[]) });
            if (a != null) yield return a;
            MethodInfo b = AccessTools.Method(t, "LoadFromMemoryAsync", new Type[] { typeof(byte[]), typeof(uint) });
            if (b != null) yield return b;
        }

        static void Postfix(AssetBundleCreateRequest __result)
        {
            // Same deferral as the file variant, without a path.
            if (__result == null) return;
            AssetBundleCreateRequest req = __result;
            // The handler receives req.assetBundle as it is on completion, which may be null if
            // the load failed.
            req.completed += (AsyncOperation _) =>
            {
                Plugin.OnBundleLoadedFromMemoryOrStream(req.assetBundle);
            };
        }
    }

    /// <summary>
    /// Postfix patch on <c>AssetBundle.LoadFromStreamAsync</c> (all three
    /// overloads). Covers mods that provide bundle data through a managed
    /// stream. The shared <see cref="Plugin.OnBundleLoadedFromMemoryOrStream"/>
    /// handler processes the result like any other in-memory bundle.
    /// </summary>
    [HarmonyPatch]
    static class PatchAssetBundleLoadFromStreamAsync
    {
        static IEnumerable<MethodBase> TargetMethods()
        {
            Type t = typeof(AssetBundle);
            MethodInfo a = AccessTools.Method(t, "LoadFromStreamAsync", new Type[] { typeof(System.IO.Stream) });
            if (a != null) yield return a;
            MethodInfo b = AccessTools.Method(t, "LoadFromStreamAsync", new Type[] { typeof(System.IO.Stream), typeof(uint) });
            if (b != null) yield return b;
            MethodInfo c = AccessTools.Method(t, "LoadFromStreamAsync", new Type[] { typeof(System.IO.Stream), typeof(uint), typeof(uint) });
            if (c != null) yield return c;
        }

        static void Postfix(AssetBundleCreateRequest __result)
        {
            // A null request is skipped, as in the other async patches.
            if (__result == null) return;
            AssetBundleCreateRequest req = __result;
            // The bundle is handed to the memory-or-stream handler only when the request fires
            // completed.
            req.completed += (AsyncOperation _) =>
            {
                Plugin.OnBundleLoadedFromMemoryOrStream(req.assetBundle);
            };
        }
    }

    // ---------------------------------------------------------------------
    // Asset-level interception (materials and other assets returned by LoadAsset/LoadAllAssets callers).
    // ---------------------------------------------------------------------

    static class AssetBundleMethodResolver
    {
        /// <summary>
        /// Scans instance methods, public or not, and skips generic definitions, so a name such as
        /// LoadAsset resolves to the non-generic overload and not to LoadAsset&lt;T&gt;. Parameter
        /// types must match exactly and in order. The first match wins, and null is returned when
        /// nothing matches.
        /// </summary>
        public static MethodInfo FindNonGeneric(string name, Type[] paramTypes)
        {
            var all = typeof(AssetBundle).GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            for (int m = 0; m < all.Length; m++)
            {
                MethodInfo mi = all[m];
                if (mi.IsGenericMethodDefinition) continue;
                if (mi.Name != name) continue;
                var ps = mi.GetParameters();
                if (ps.Length != paramTypes.Length) continue;
                bool match = true;
                for (int i = 0; i < ps.Length; i++)
                {
                    if (ps[i].ParameterType != paramTypes[i]) { match = false; break; }
                }
                if (match) return mi;
            }
            return null;
        }
    }

    [HarmonyPatch]
    static class PatchAssetBundleLoadAssetNoType
    {
        /// <summary>
        /// Yields nothing when the single-string overload isn't found.
        /// </summary>
        static IEnumerable<MethodBase> TargetMethods()
        {
            MethodInfo m = AssetBundleMethodResolver.FindNonGeneric("LoadAsset", new Type[] { typeof(string) });
            if (m != null) yield return m;
        }

        /// <summary>
        /// Every non-null result goes to OnLoadAssetResult first; only Material results then pass
        /// through the replacer.
        /// </summary>
        static void Postfix(AssetBundle __instance, UnityEngine.Object __result)
        {
            if (__result == null) return;
            Plugin.OnLoadAssetResult(__instance, __result);
            if (__result is Material mat) Plugin.TryReplaceMaterialPublic(mat);
        }
    }

    [HarmonyPatch]
    static class PatchAssetBundleLoadAsset
    {
        static IEnumerable<MethodBase> TargetMethods()
        {
            MethodInfo m = AssetBundleMethodResolver.FindNonGeneric("LoadAsset", new Type[] { typeof(string), typeof(Type) });
            if (m != null) yield return m;
        }

        /// <summary>
        /// Applies the same two steps as the untyped overload; the requested Type is not inspected.
        /// </summary>
        static void Postfix(AssetBundle __instance, UnityEngine.Object __result)
        {
            if (__result == null) return;
            Plugin.OnLoadAssetResult(__instance, __result);
            if (__result is Material mat) Plugin.TryReplaceMaterialPublic(mat);
        }
    }

    [HarmonyPatch]
    static class PatchAssetBundleLoadAllAssets
    {
        /// <summary>
        /// Covers the parameterless overload and the overload filtered by Type.
        /// </summary>
        static IEnumerable<MethodBase> TargetMethods()
        {
            MethodInfo a = AssetBundleMethodResolver.FindNonGeneric("LoadAllAssets", Type.EmptyTypes);
            if (a != null) yield return a;
            MethodInfo b = AssetBundleMethodResolver.FindNonGeneric("LoadAllAssets", new Type[] { typeof(Type) });
            if (b != null) yield return b;
        }

        /// <summary>
        /// Each element is handled one at a time, with null entries skipped.
        /// </summary>
        static void Postfix(AssetBundle __instance, UnityEngine.Object[] __result)
        {
            if (__result == null) return;
            foreach (var obj in __result)
            {
                if (obj == null) continue;
                Plugin.OnLoadAssetResult(__instance, obj);
                if (obj is Material mat) Plugin.TryReplaceMaterialPublic(mat);
            }
        }
    }

    [HarmonyPatch]
    static class PatchAssetBundleLoadAssetAsync
    {
        /// <summary>
        /// The async overloads need the completed callback below, because the asset is not
        /// available when the call returns.
        /// </summary>
        static IEnumerable<MethodBase> TargetMethods()
        {
            MethodInfo a = AssetBundleMethodResolver.FindNonGeneric("LoadAssetAsync", new Type[] { typeof(string) });
            if (a != null) yield return a;
            MethodInfo b = AssetBundleMethodResolver.FindNonGeneric("LoadAssetAsync", new Type[] { typeof(string), typeof(Type) });
            if (b != null) yield return b;
        }

        // Async result becomes valid only after request.asset is non-null on completion.
        static void Postfix(AssetBundle __instance, AssetBundleRequest __result)
        {
            // The bundle instance is captured in the callback, so OnLoadAssetResult still receives
            // the bundle the request came from.
            if (__result == null) return;
            AssetBundleRequest req = __result;
            req.completed += (AsyncOperation _) =>
            {
                // The asset is null when nothing matched the request, and the callback then does
                // nothing.
                UnityEngine.Object obj = req.asset;
                if (obj == null) return;
                Plugin.OnLoadAssetResult(__instance, obj);
                if (obj is Material mat) Plugin.TryReplaceMaterialPublic(mat);
            };
        }
    }

    [HarmonyPatch]
    static class PatchAssetBundleLoadAllAssetsAsync
    {
        static IEnumerable<MethodBase> TargetMethods()
        {
            MethodInfo a = AssetBundleMethodResolver.FindNonGeneric("LoadAllAssetsAsync", Type.EmptyTypes);
            if (a != null) yield return a;
            MethodInfo b = AssetBundleMethodResolver.FindNonGeneric("LoadAllAssetsAsync", new Type[] { typeof(Type) });
            if (b != null) yield return b;
        }

        /// <summary>
        /// Both LoadAllAssetsAsync overloads are handled by deferring to the request's completion.
        /// </summary>
        static void Postfix(AssetBundle __instance, AssetBundleRequest __result)
        {
            if (__result == null) return;
            AssetBundleRequest req = __result;
            req.completed += (AsyncOperation _) =>
            {
                // A null array ends the callback; otherwise each non-null asset goes to
                // OnLoadAssetResult, and materials also go to the replacer.
                UnityEngine.Object[] all = req.allAssets;
                if (all == null) return;
                for (int i = 0; i < all.Length; i++)
                {
                    var obj = all[i];
                    if (obj == null) continue;
                    Plugin.OnLoadAssetResult(__instance, obj);
                    if (obj is Material m) Plugin.TryReplaceMaterialPublic(m);
                }
            };
        }
    }
}
