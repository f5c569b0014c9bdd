/*
 * Swaps a material onto a replacement shader while carrying its common surface values across, so
 * the new shader shows the same textures, tints and metal or gloss values. Each property group is
 * read from the first alias the source shader has and saved under the group key. After the shader
 * is assigned, the saved value is written to the first alias the new shader has. Emission state is
 * snapshotted per material instance on first contact in a plugin-wide dictionary, and later calls
 * restore from that snapshot. After the swap, the emission color and keyword are set from this
 * state. Several diagnostic logs are filtered by material name, and most of them fire at most once
 * per material ID through static hash sets.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ShaderHelperForMac.Replacement
{
    /// <summary>
    /// Bridges common material properties (_MainTex / _Color / _MetallicGlossMap / ...)
    /// from the original shader to the replacement shader.
    /// </summary>
    internal static class MaterialBridge
    {
        /// <summary>
        /// This selects which getter and setter pair a group uses in the save loop and the restore
        /// loop.
        /// </summary>
        private enum BridgeType { Texture, Color, Float }

        /// <summary>
        /// Each group lists its property aliases in priority order. The source and target can use
        /// different aliases for the same group. For example, a source that has only _MetalGloss
        /// saves its value under "smoothness", and a target that has _Glossiness receives it there.
        /// </summary>
        private static readonly (string key, BridgeType type, string[] props)[] BridgeGroups = {
            ("albedoMap", BridgeType.Texture, new[]{"_MainTex","_Albedo"}),
            ("tint", BridgeType.Color, new[]{"_Color","_Tint"}),
            ("metallicMap", BridgeType.Texture, new[]{"_MetallicGlossMap","_MetallicMap"}),
            ("metallic", BridgeType.Float, new[]{"_Metallic"}),
            // smoothness: Valheim shaders use _MetalGloss
            ("smoothness", BridgeType.Float, new[]{"_Glossiness","_MetalGloss","_Smoothness"}),
            ("normalMap", BridgeType.Texture, new[]{"_BumpMap","_NormalMap","_Normal_Map"}),
            ("normalScale", BridgeType.Float, new[]{"_BumpScale","_NormalScale"}),
            ("emissionMap", BridgeType.Texture, new[]{"_EmissionMap","_EmissiveMap"}),
            ("emissionCol", BridgeType.Color, new[]{"_EmissionColor"}),
            ("occlusion", BridgeType.Texture, new[]{"_OcclusionMap"}),
        };

        // Per-material dedupe for the Draugr trace.
        private static readonly HashSet<int> _draugrTraceFiredMatIds = new HashSet<int>();

        // Dedupe sets for pre/post-swap diagnostic probes.
        private static readonly HashSet<int> _preSwapProbeFiredMatIds = new HashSet<int>();
        /// <summary>
        /// HashSet.Add returns false for an ID already present, and that makes each probe log once
        /// per material. Nothing in this class removes entries, so a material that is bridged again
        /// is not probed again.
        /// </summary>
        private static readonly HashSet<int> _postSwapProbeFiredMatIds = new HashSet<int>();

        private static readonly string[] _preSwapProbePrefixes = new[]
        {
            "M_Burst", "M_Fire", "M_Ember", "M_radial", "M_Slash", "M_Wind",
        };

        /// <summary>
        /// This case-insensitive prefix test on the stripped name decides which materials both the
        /// pre-swap probe and the post-swap probe report on.
        /// </summary>
        private static bool PreSwapProbeNameMatches(string baseName)
        {
            foreach (var p in _preSwapProbePrefixes)
            {
                if (baseName.StartsWith(p, StringComparison.OrdinalIgnoreCase)) return true;
            }
            return false;
        }

        /// <summary>
        /// The answer depends on the material's current shader. The same call made before and after
        /// the swap can therefore return different aliases, or null when the shader has none of
        /// them.
        /// </summary>
        internal static string FirstProperty(Material mat, params string[] names)
        {
            foreach (var n in names) if (mat.HasProperty(n)) return n;
            return null;
        }

        internal static void BridgeMaterialProperties(Material mat, Shader target)
        {
            // These local helpers serve only the pre-swap probe. They log "<absent>" instead of
            // reading a property the source shader lacks.
            string Fmt(string prop)
            {
                if (!mat.HasProperty(prop)) return "<absent>";
                return mat.GetFloat(prop).ToString("0.###");
            }
            string FmtColorAlpha(string prop)
            {
                if (!mat.HasProperty(prop)) return "<absent>";
                var c = mat.GetColor(prop);
                return c.a.ToString("0.###");
            }

            // The local functions above only capture mat. They are not run before this null check.
            if (mat == null) return;

            // Entry-state trace for materials listed in BridgeTraceMatNames.
            {
                // This log is read-only. It reports whether the material already appears in each
                // ReplacementCore cache and how the cached epoch compares with the current
                // admission epoch, without changing any of them.
                var traceNamesEarly = Plugin.BridgeTraceMatNames;
                var strippedNameEarly = Plugin.StripInstance(mat.name ?? string.Empty);
                if (traceNamesEarly.Contains(strippedNameEarly))
                {
                    int matId      = mat.GetInstanceID();
                    bool processed = ReplacementCore._processedMaterialIds.Contains(matId);
                    bool inCachedShaderId = ReplacementCore._cachedShaderIdByMat.TryGetValue(matId, out int cachedShaderId);
                    bool inReplacedMats = ReplacementCore._replacedMats.TryGetValue(matId, out var previous);
                    bool inCacheEpoch = ReplacementCore._cacheEpochByMat.TryGetValue(matId, out int cachedEpoch);
                    Plugin.Log.LogDebug(
                        $"[BridgeEntry-State] mat='{strippedNameEarly}'  matId={matId}" +
                        $"  inProcessed={processed}" +
                        $"  inCachedShaderId={inCachedShaderId}  cachedShaderId={(inCachedShaderId ? cachedShaderId.ToString() : "n/a")}" +
                        $"  inReplacedMats={inReplacedMats}  prevReplacement='{(inReplacedMats ? $"{previous.Item1} → {previous.Item2}" : "<absent>")}'" +
                        $"  currentEpoch={ReplacementCore._admissionEpoch}  cachedEpoch={(inCacheEpoch ? cachedEpoch.ToString() : "n/a")}" +
                        $"  bridgeTraceMatNamesCount={traceNamesEarly.Count}  bridgeTraceMatNamesContainsBase=true");
                }
            }

            // Observe-only trace of shader and emission state before the material is mutated.
            {
                var traceNames = Plugin.BridgeTraceMatNames;
                // When no trace names are configured, an empty set skips the name stripping
                // entirely.
                if (traceNames.Count > 0)
                {
                    var strippedName = Plugin.StripInstance(mat.name ?? string.Empty);
                    if (traceNames.Contains(strippedName))
                    {
                        int matId    = mat.GetInstanceID();
                        // Zero stands in for "no shader" in the log because there is no instance
                        // ID to report.
                        int shaderId = mat.shader != null ? mat.shader.GetInstanceID() : 0;
                        string shaderName = mat.shader != null ? mat.shader.name : "<null>";

                        string emissionColorStr = "<absent>";
                        if (mat.HasProperty("_EmissionColor"))
                        {
                            var c = mat.GetColor("_EmissionColor");
                            emissionColorStr = $"RGBA({c.r:F3},{c.g:F3},{c.b:F3},{c.a:F3})";
                        }

                        bool hdrEmission = Plugin.IsHdrEmission(mat);
                        bool kw   = mat.IsKeywordEnabled("_EMISSION");
                        bool emissiveIntent = Plugin.HasEmissiveIntent(mat);

                        int targetId = target != null ? target.GetInstanceID() : 0;
                        Plugin.Log.LogDebug(
                            $"[BridgeTrace] mat='{strippedName}'  matId={matId}" +
                            $"  shader='{shaderName}'  shaderId={shaderId}" +
                            $"  target='{(target != null ? target.name : "<null>")}'  targetId={targetId}" +
                            $"  _EmissionColor={emissionColorStr}" +
                            $"  Plugin.IsHdrEmission={hdrEmission}  _EMISSION={kw}" +
                            $"  Plugin.HasEmissiveIntent={emissiveIntent}");
                    }
                }
            }

            var savedTextures = new Dictionary<string, Texture>();
            var savedColors = new Dictionary<string, Color>();
            var savedFloats = new Dictionary<string, float>();

            // Emissive intent is read from the source shader before anything changes. The snapshot
            // below can override it.
            bool emissive = Plugin.HasEmissiveIntent(mat);
            // Save pass. A group whose aliases are all absent on the source is simply not saved. A
            // present but empty texture slot is saved as null and written back as null.
            foreach (var (key, type, props) in BridgeGroups)
            {
                string actual = FirstProperty(mat, props);
                if (actual == null) continue;
                switch (type)
                {
                    case BridgeType.Texture:
                        savedTextures[key] = mat.GetTexture(actual); break;
                    case BridgeType.Color:
                        savedColors[key] = mat.GetColor(actual); break;
                    case BridgeType.Float:
                        savedFloats[key] = mat.GetFloat(actual); break;
                }
            }

            // Check if metallic map is already saved
            bool hasMetallicMap = (savedTextures.TryGetValue("metallicMap", out var mtMap) && mtMap != null);
            // The _EMISSION keyword is captured before the swap. It is used later to decide
            // whether a non-emissive source still had its keyword enabled.
            bool emKw = mat.IsKeywordEnabled("_EMISSION");
            // Recover emissive state from the cache when this material was seen before.
            int matInstanceId = mat.GetInstanceID();
            // When a snapshot exists, its emission values replace the ones just read. A later
            // call, when the material may already carry a replacement shader, therefore restores
            // the state from the first call.
            if (Plugin._originalEmissionByMat.TryGetValue(matInstanceId, out var backup))
            {
                emissive = backup.Item1;
                emKw = backup.Item4;
                savedColors["emissionCol"] = backup.Item2;
                savedTextures["emissionMap"] = backup.Item3;
            }
            else
            {
                // Backup-on-first-touch: snapshot the pre-swap emissive state for this mat.
                Color bakedEmissionColor = savedColors.TryGetValue("emissionCol", out var bec) ? bec : Color.black;
                // A source without emission properties is recorded as black with no map.
                Texture bakedEmissionMap = savedTextures.TryGetValue("emissionMap", out var bem) ? bem : null;
                // The snapshot is keyed by instance ID and stores (emissive, color, map, keyword),
                // in the order the branch above reads them back.
                Plugin._originalEmissionByMat[matInstanceId] =
                    (emissive, bakedEmissionColor, bakedEmissionMap, emKw);
            }

            // Draugr fang materials: log the first write per material.
            {
                var strippedName = Plugin.StripInstance(mat.name ?? string.Empty);
                bool isDraugrFang =
                    strippedName.Equals("DraugrFangGlow", StringComparison.OrdinalIgnoreCase) ||
                    strippedName.Equals("DraugrFangBow",  StringComparison.OrdinalIgnoreCase);
                // Add succeeds only the first time an ID is seen, so each fang material is logged
                // once even across repeated bridges.
                if (isDraugrFang && _draugrTraceFiredMatIds.Add(mat.GetInstanceID()))
                {
                    // Capture pre-write shader (i.e. before `mat.shader = target`).
                    string preShaderName = mat.shader != null ? mat.shader.name : "<null>";
                    int preShaderId      = mat.shader != null ? mat.shader.GetInstanceID() : 0;
                    // mat.color reads _Color, so the HasProperty guard avoids reading a property
                    // the source shader lacks.
                    string preColorStr   = mat.HasProperty("_Color") ? mat.color.ToString() : "n/a";
                    string targetName    = target != null ? target.name : "<null>";
                    int targetId         = target != null ? target.GetInstanceID() : 0;
                    Plugin.Log.LogInfo(
                        $"[DraugrTrace] BridgeMaterialProperties WRITE  mat='{strippedName}'  matId={mat.GetInstanceID()}" +
                        $"  preShader='{preShaderName}'(id={preShaderId})  preColor={preColorStr}" +
                        $"  → target='{targetName}'(id={targetId})  (the plugin IS about to mat.shader= this material here)");
                }
            }

            // Pre-swap probe: blend values, keywords and texture slots of the source
            // material immediately before `mat.shader = target`, once per material.
            {
                var strippedPre = Plugin.StripInstance(mat.name ?? string.Empty);
                // The name test runs before Add. Materials that do not match never enter the
                // dedupe set.
                if (PreSwapProbeNameMatches(strippedPre) && _preSwapProbeFiredMatIds.Add(mat.GetInstanceID()))
                {
                    string srcName   = mat.shader != null ? mat.shader.name : "<null>";
                    int    srcId     = mat.shader != null ? mat.shader.GetInstanceID() : 0;
                    string blendSrc  = Fmt("_SrcBlend");
                    string blendDst  = Fmt("_DstBlend");
                    string modeStr   = Fmt("_Mode");
                    string colorA    = FmtColorAlpha("_Color");
                    string tintA     = FmtColorAlpha("_TintColor");

                    var kwList = mat.shaderKeywords;
                    string kwStr = (kwList == null || kwList.Length == 0) ? "<none>" : string.Join("|", kwList);

                    // Texture-slot inventory over every texture property of the shader.
                    var texSb = new System.Text.StringBuilder();
                    if (mat.shader != null)
                    {
                        // This walks the source shader's own property table and keeps only
                        // texture-typed entries. The inventory therefore covers every texture
                        // slot, not just the bridged groups.
                        int n = mat.shader.GetPropertyCount();
                        for (int i = 0; i < n; i++)
                        {
                            if (mat.shader.GetPropertyType(i) != UnityEngine.Rendering.ShaderPropertyType.Texture)
                                continue;
                            string pn = mat.shader.GetPropertyName(i);
                            Texture tex = mat.GetTexture(pn);
                            if (texSb.Length > 0) texSb.Append(", ");
                            texSb.Append(pn).Append('=');
                            if (tex == null) texSb.Append("<null>");
                            else             texSb.Append('\'').Append(tex.name).Append('\'');
                        }
                    }
                    string texStr = texSb.Length > 0 ? texSb.ToString() : "<no-texture-slots>";

                    Plugin.Log.LogInfo(
                        $"[PreSwapProbe] mat='{strippedPre}'  matId={mat.GetInstanceID()}" +
                        $"  srcShader='{srcName}'(id={srcId})" +
                        $"  → target='{(target != null ? target.name : "<null>")}'");
                    Plugin.Log.LogInfo(
                        $"[PreSwapProbe]   blend: _SrcBlend={blendSrc} _DstBlend={blendDst} _Mode={modeStr}" +
                        $"  _Color.a={colorA} _TintColor.a={tintA}");
                    Plugin.Log.LogInfo(
                        $"[PreSwapProbe]   keywords={kwStr}");
                    Plugin.Log.LogInfo(
                        $"[PreSwapProbe]   textures: {texStr}");
                }
            }

            // After this assignment, HasProperty and FirstProperty answer for the target shader.
            // The save pass must therefore come before it.
            mat.shader = target;

            // Restore pass. Groups the target lacks are skipped, and so are groups that were never
            // saved from the source. In both cases the continue moves on to the next group.
            foreach (var (key, type, props) in BridgeGroups)
            {
                string actual = FirstProperty(mat, props);
                if (actual == null) continue;

                switch (type)
                {
                    case BridgeType.Texture:
                        if (!savedTextures.TryGetValue(key, out var tex)) continue;
                        mat.SetTexture(actual, tex); break;
                    case BridgeType.Color:
                        if (!savedColors.TryGetValue(key, out var col)) continue;
                        mat.SetColor(actual, col); break;
                    case BridgeType.Float:
                        if (!savedFloats.TryGetValue(key, out var f)) continue;
                        mat.SetFloat(actual, f); break;
                }
            }

            // When a metallic gloss map was bridged, make the target use it.
            if (hasMetallicMap && mat.HasProperty("_UseGlossmap"))
            {
                // This is set only when a non-null metallic map was actually saved and the target
                // exposes the toggle.
                mat.SetFloat("_UseGlossmap", 1f);
            }

            // Post-swap probe: texture slots after the restore loop, paired with the pre-swap probe.
            {
                // This uses the same name filter as the pre-swap probe but a separate set. A
                // matching material logs both probes once each.
                var strippedPost = Plugin.StripInstance(mat.name ?? string.Empty);
                if (PreSwapProbeNameMatches(strippedPost) && _postSwapProbeFiredMatIds.Add(mat.GetInstanceID()))
                {
                    string postShaderName = mat.shader != null ? mat.shader.name : "<null>";
                    int    postShaderId   = mat.shader != null ? mat.shader.GetInstanceID() : 0;

                    var postTexSb = new System.Text.StringBuilder();
                    if (mat.shader != null)
                    {
                        int n = mat.shader.GetPropertyCount();
                        for (int i = 0; i < n; i++)
                        {
                            if (mat.shader.GetPropertyType(i) != UnityEngine.Rendering.ShaderPropertyType.Texture)
                                continue;
                            string pn = mat.shader.GetPropertyName(i);
                            Texture tex = mat.GetTexture(pn);
                            if (postTexSb.Length > 0) postTexSb.Append(", ");
                            postTexSb.Append(pn).Append('=');
                            if (tex == null) postTexSb.Append("<null>");
                            else             postTexSb.Append('\'').Append(tex.name).Append('\'');
                        }
                    }
                    string postTexStr = postTexSb.Length > 0 ? postTexSb.ToString() : "<no-texture-slots>";

                    Plugin.Log.LogInfo(
                        $"[PostSwapProbe] mat='{strippedPost}'  matId={mat.GetInstanceID()}" +
                        $"  targetShader='{postShaderName}'(id={postShaderId})  (after restore loop)");
                    Plugin.Log.LogInfo(
                        $"[PostSwapProbe]   textures: {postTexStr}");
                }
            }

            // Metal polish probe: smoothness state of metallic materials with a gloss map.
            {
                // Metallic comes from the source value, with 0 when the source had none. For
                // example, 0.8 with a saved map is logged, while 0.4 is not.
                float bridgedMetal = savedFloats.TryGetValue("metallic", out var bm) ? bm : 0f;
                if (bridgedMetal >= 0.5f && hasMetallicMap)
                {
                    string firstProp = FirstProperty(mat, new[]{"_MetalGloss","_Glossiness","_Smoothness"});
                    bool hasMG = mat.HasProperty("_MetalGloss");
                    bool hasGl = mat.HasProperty("_Glossiness");
                    // A value of -1 marks an absent property in the log, so it is not confused
                    // with a real zero.
                    float mgVal = hasMG ? mat.GetFloat("_MetalGloss") : -1f;
                    float glVal = hasGl ? mat.GetFloat("_Glossiness") : -1f;
                    Plugin.Log.LogDebug(
                        "[MetalPolishProbe-A] mat='" + mat.name + "'  frame=A-in-bridge" +
                        $"  shader='{(mat.shader != null ? mat.shader.name : "<null>")}'  shaderId={(mat.shader != null ? mat.shader.GetInstanceID() : 0)}" +
                        $"  metallic={bridgedMetal:F2}  firstSmoothnessProp='{firstProp ?? "<none>"}'" +
                        $"  HasProperty(_MetalGloss)={hasMG} (_MetalGloss={mgVal:F3})" +
                        $"  HasProperty(_Glossiness)={hasGl} (_Glossiness={glVal:F3})");
                }
            }

            // Restore emission state:
            // - If source emission was blank (no emissive intent, no _EMISSION keyword), reset to black.
            // - If source emission was real, enable the keyword.
            if (!emissive && !emKw && mat.HasProperty("_EmissionColor"))
            {
                // The source had neither emissive intent nor the keyword, so any emission color
                // carried over by the bridge is blanked.
                mat.SetColor("_EmissionColor", Color.black);
            }
            else if (emissive)
            {
                // When emissive is false but the keyword was on, neither branch runs. The bridged
                // emission color and the keyword are then left as they are.
                mat.EnableKeyword("_EMISSION");
            }

            // A non-HDR magenta (placeholder) emission is cleared.
            if (mat.HasProperty("_EmissionColor"))
            {
                // The maxColorComponent test limits this to colors with no channel above 1. An HDR
                // magenta emission is left untouched here.
                var e = mat.GetColor("_EmissionColor");
                if (ShaderHelperForMac.Shaders.MaterialClassifier.IsMagenta(e) && e.maxColorComponent <= 1f)
                {
                    mat.SetColor("_EmissionColor", Color.black);
                    mat.DisableKeyword("_EMISSION");
                }
            }
        }
    }
}
