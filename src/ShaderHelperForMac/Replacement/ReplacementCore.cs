/*
 * Decides, one material at a time, whether to keep its shader, move it to a configured or
 * auto-default shader, or put it onto the shared fallback or transparent replacement material. It
 * also keeps per-material caches so repeated sweeps skip materials whose decision still holds.
 * CollectCanonicalShaderIds fills Plugin.CanonicalShaderIds, which TryReplaceMaterial uses to
 * leave materials on known shaders alone. BuildReplacementMaterials must run before
 * TryReplaceMaterial; until the replacement materials exist, the fallback and transparent paths
 * return 0 without caching. The two TryUpgrade methods swap in better shaders once more have
 * loaded, update the canonical ids, and bump the admission epoch so every cached decision is
 * re-evaluated.
 */
using HarmonyLib;
using ShaderHelperForMac.Config;
using ShaderHelperForMac.Diagnostics;
using ShaderHelperForMac.Sweep;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;

namespace ShaderHelperForMac.Replacement;

/// <summary>
/// Static state shared by every call; all caches below are keyed by Unity material instance ids and
/// live for the whole session.
/// </summary>
internal static class ReplacementCore
{
	/// <summary>
	/// Stamped into _cacheEpochByMat whenever a decision is cached. BumpAdmissionEpoch increments
	/// it, which makes every earlier stamp mismatch, so those materials are re-evaluated on their
	/// next TryReplaceMaterial call.
	/// </summary>
	internal static int _admissionEpoch;

	/// <summary>
	/// Registers the instance ids of supported shaders from both name lists. Names that Shader.Find
	/// cannot resolve are ignored. Unsupported shaders are counted but not registered, so materials
	/// on them are never exempted by the canonical-id check. Counters rise only when Add inserts a
	/// new id, so a shader listed in both lists, or a repeated call, is not counted twice.
	/// </summary>
	internal static void CollectCanonicalShaderIds()
	{
		int valheimCount = 0;
		int builtInCount = 0;
		int unsupportedCount = 0;
		foreach (string valheimShaderName in Plugin.ValheimShaderNames)
		{
			Shader shader = Shader.Find(valheimShaderName);
			if (shader != null)
			{
				// An unsupported shader is counted as rejected and never becomes canonical.
				if (!shader.isSupported)
				{
					unsupportedCount++;
				}
				else if (Plugin.CanonicalShaderIds.Add(shader.GetInstanceID()))
				{
					valheimCount++;
				}
			}
		}
		foreach (string unityBuiltInShaderName in Plugin.UnityBuiltInShaderNames)
		{
			Shader builtInShader = Shader.Find(unityBuiltInShaderName);
			if (builtInShader != null)
			{
				if (!builtInShader.isSupported)
				{
					unsupportedCount++;
				}
				else if (Plugin.CanonicalShaderIds.Add(builtInShader.GetInstanceID()))
				{
					builtInCount++;
				}
			}
		}
		Plugin.Log.LogDebug($"Registered {Plugin.CanonicalShaderIds.Count} canonical shader ID(s) ({valheimCount} Valheim, {builtInCount} Unity built-in; rejected {unsupportedCount} unsupported).");
	}

	/// <summary>
	/// Returns at once if the material already exists. Otherwise it tries three tiers in order: the
	/// first supported particle-capable shader in TransparentChain, then "Standard" set up for
	/// blending, then the first supported non-particle-capable chain entry. Each tier uses colour
	/// (0,0,0,0) and records whether the shader is particle-capable. If no tier works,
	/// _transparentMat stays null and Transparent actions later return 0.
	/// </summary>
	internal static void BuildTransparentMaterial()
	{
		if (Plugin._transparentMat != null)
		{
			return;
		}
		Shader chosen = null;
		string chosenName = "";
		foreach (string name in Plugin.TransparentChain)
		{
			// The first pass takes only particle-capable names; the other chain entries are saved
			// for the last-resort pass.
			if (!Plugin.IsParticleCapableShaderName(name))
			{
				continue;
			}
			Shader candidate = Shader.Find(name);
			if (candidate != null && candidate.isSupported)
			{
				chosen = candidate;
				chosenName = name;
				break;
			}
		}
		if (chosen != null)
		{
			Plugin._transparentMat = new Material(chosen)
			{
				name = "ShaderFix_Transparent"
			};
			Plugin._transparentMat.color = new Color(0f, 0f, 0f, 0f);
			Plugin._transparentShaderIsParticleCapable = true;
			Plugin.Log.LogDebug("Transparent material ready (shader='" + chosenName + "', particleCapable=True, color=(0,0,0,0) for true invisibility on swap).");
			return;
		}
		// Only null is checked here, so Standard is used even when isSupported is false; the
		// warning logs its support state.
		Shader standard = Shader.Find("Standard");
		if (standard != null)
		{
			Plugin._transparentMat = new Material(standard)
			{
				name = "ShaderFix_Transparent"
			};
			// These blend, depth-write, keyword and queue settings are the same ones the
			// Transparent branch of TryReplaceMaterial writes onto each swapped material.
			Plugin._transparentMat.SetFloat("_Mode", 3f);
			Plugin._transparentMat.SetInt("_SrcBlend", 5);
			Plugin._transparentMat.SetInt("_DstBlend", 10);
			Plugin._transparentMat.SetInt("_ZWrite", 0);
			Plugin._transparentMat.EnableKeyword("_ALPHABLEND_ON");
			Plugin._transparentMat.renderQueue = 3000;
			Plugin._transparentMat.color = new Color(0f, 0f, 0f, 0f);
			Plugin._transparentShaderIsParticleCapable = false;
			Plugin.Log.LogWarning($"Transparent material ready (Standard-Transparent placeholder, alpha=0 true-invisibility — Standard.isSupported={standard.isSupported}; will upgrade to a real particle shader if one becomes available after ZNetScene.Awake).");
			return;
		}
		foreach (string lastResortName in Plugin.TransparentChain)
		{
			if (Plugin.IsParticleCapableShaderName(lastResortName))
			{
				continue;
			}
			Shader lastResort = Shader.Find(lastResortName);
			if (lastResort != null && lastResort.isSupported)
			{
				Plugin._transparentMat = new Material(lastResort)
				{
					name = "ShaderFix_Transparent"
				};
				Plugin._transparentMat.color = new Color(0f, 0f, 0f, 0f);
				Plugin._transparentShaderIsParticleCapable = false;
				Plugin.Log.LogWarning("Transparent material ready (last-resort shader='" + lastResortName + "' — Standard unavailable; replacements may look desaturated until Valheim bundles load and TryUpgradeTransparentShader runs).");
				return;
			}
		}
		Plugin.Log.LogWarning("No transparent shader found — shader replacement will not work.");
	}

	/// <summary>
	/// Does nothing until BuildTransparentMaterial has produced a material. It walks
	/// TransparentChain in order and stops at the first supported match. If that match is already
	/// the current shader, nothing changes; otherwise the shared material's shader is replaced.
	/// Unlike the build, this pass does not skip non-particle-capable names, so the flag is
	/// recomputed from the chosen name.
	/// </summary>
	internal static void TryUpgradeTransparentShader()
	{
		if (Plugin._transparentMat != null)
		{
			Shader[] loadedShaders = Resources.FindObjectsOfTypeAll<Shader>();
			foreach (string shaderName in Plugin.TransparentChain)
			{
				// Shaders from loaded asset bundles are found through
				// Resources.FindObjectsOfTypeAll; the first supported one with the exact name
				// wins, and Shader.Find is only the second choice.
				Shader shader = loadedShaders.FirstOrDefault((Shader sh) => sh.name == shaderName && sh.isSupported) ?? Shader.Find(shaderName);
				if (shader != null && shader.isSupported)
				{
					int instanceID = Plugin._transparentMat.shader.GetInstanceID();
					if (shader.GetInstanceID() == instanceID)
					{
						break;
					}
					Plugin.Log.LogDebug($"[ZNetScene.Awake] Upgraded transparent shader: '{Plugin._transparentMat.shader.name}' (id={instanceID}) → '{shader.name}' (id={shader.GetInstanceID()})");
					Plugin._transparentMat.shader = shader;
					Plugin._transparentShaderIsParticleCapable = Plugin.IsParticleCapableShaderName(shaderName);
					// The old id leaves the canonical set and the new id joins it, so materials
					// already on the new shader pass the canonical-id check. The epoch bump then
					// forces cached materials to be judged again.
					if (Plugin.CanonicalShaderIds.Remove(instanceID))
					{
						Plugin.Log.LogDebug($"[ZNetScene.Awake] Purged stale canonical shader ID: id={instanceID} (was transparent placeholder; replaced by id={shader.GetInstanceID()})");
					}
					Plugin.CanonicalShaderIds.Add(shader.GetInstanceID());
					BumpAdmissionEpoch("TryUpgradeTransparentShader");
					break;
				}
			}
		}
	}

	/// <summary>
	/// The transparent material is built first, and only once. A new fallback material is created
	/// on every call whenever Plugin.FallbackShader is set, with a white colour.
	/// </summary>
	internal static void BuildReplacementMaterials()
	{
		BuildTransparentMaterial();
		if (Plugin.FallbackShader != null)
		{
			Plugin._fallbackMat = new Material(Plugin.FallbackShader)
			{
				name = "ShaderFix_Fallback"
			};
			Plugin._fallbackMat.color = Color.white;
			Plugin.Log.LogDebug("Fallback material ready (shader='" + Plugin.FallbackShader.name + "').");
		}
	}

	/// <summary>
	/// Mirrors TryUpgradeTransparentShader over FallbackChain and needs Plugin.FallbackShader to be
	/// set. It updates both Plugin.FallbackShader and, when it has been built, the fallback
	/// material's shader.
	/// </summary>
	internal static void TryUpgradeFallbackShader()
	{
		if (Plugin.FallbackShader != null)
		{
			Shader[] loadedShaders = Resources.FindObjectsOfTypeAll<Shader>();
			foreach (string shaderName in Plugin.FallbackChain)
			{
				Shader shader = loadedShaders.FirstOrDefault((Shader sh) => sh.name == shaderName && sh.isSupported) ?? Shader.Find(shaderName);
				if (shader != null && shader.isSupported)
				{
					int instanceID = Plugin.FallbackShader.GetInstanceID();
					if (shader.GetInstanceID() == instanceID)
					{
						break;
					}
					Plugin.Log.LogDebug($"[ZNetScene.Awake] Upgraded fallback shader: '{Plugin.FallbackShader.name}' (id={instanceID}) → '{shader.name}' (id={shader.GetInstanceID()})");
					Plugin.FallbackShader = shader;
					if (Plugin._fallbackMat != null)
					{
						Plugin._fallbackMat.shader = shader;
					}
					if (Plugin.CanonicalShaderIds.Remove(instanceID))
					{
						Plugin.Log.LogDebug($"[ZNetScene.Awake] Purged stale canonical shader ID: id={instanceID} (was unsupported '{shaderName}'; replaced by id={shader.GetInstanceID()})");
					}
					Plugin.CanonicalShaderIds.Add(shader.GetInstanceID());
					BumpAdmissionEpoch("TryUpgradeFallbackShader");
					break;
				}
			}
		}
	}

	/// <summary>
	/// Returns 1 when this call counts as a replacement, and 0 when the material is kept, skipped
	/// or deferred. The gates run in a fixed order: early exits, vanilla rebind, baseline, the
	/// Custom/Piece and Custom/Creature auto-defaults, the cache hit, the canonical shader, HunFX,
	/// UseShader rules, preserved particles, and finally the action-based fallback or transparent
	/// swap. Settled paths record processed id, shader id and epoch; "not yet available" paths skip
	/// this so the next sweep retries.
	/// </summary>
	internal static int TryReplaceMaterial(Material mat)
	{
		if (mat == null || mat.shader == null)
		{
			return 0;
		}
		// The shared replacement materials themselves are never run through the rules.
		if (mat == Plugin._transparentMat || mat == Plugin._fallbackMat)
		{
			return 0;
		}
		if (Plugin._sweepDisabled)
		{
			return 0;
		}
		if (Plugin.IsJVLMockShader(mat.shader.name))
		{
			return 0;
		}
		// Every name-keyed lookup below uses this stripped name: baseline names, UseShader
		// overrides, and property and keyword overrides.
		string baseName = Plugin.StripInstance(mat.name);
		bool isBaseline = Plugin._baselineMatNames.Contains(baseName);
		// A shader can match a vanilla name while being a different instance from the canonical
		// one with that name; the rebind block below handles that case.
		bool shaderVanillaByName = Plugin._vanillaShaderNames.Contains(mat.shader.name) || Plugin.ValheimShaderNameSet.Contains(mat.shader.name) || Plugin.UnityBuiltInShaderNameSet.Contains(mat.shader.name);
		bool shaderCanonicalById = Plugin.CanonicalShaderIds.Contains(mat.shader.GetInstanceID());
		// The rebind runs only when the config enables it, the name is vanilla but the id is not
		// canonical, the material is hinted as a particle-renderer material, and it has not been
		// rebound before. After it, the material counts as canonical by id.
		if (Plugin.VanillaRebindEnabled && shaderVanillaByName && !shaderCanonicalById && Plugin._particleRendererMatIdHints.Contains(mat.GetInstanceID()) && !_vanillaRebindMatIds.Contains(mat.GetInstanceID()))
		{
			Shader canonical = Plugin.FindShaderByNameInternal(mat.shader.name);
			if (canonical != null && canonical.GetInstanceID() != mat.shader.GetInstanceID())
			{
				Plugin.Log.LogDebug($"[VanillaRebind] '{mat.shader.name}' (id={mat.shader.GetInstanceID()})" + $" → canonical id={canonical.GetInstanceID()} on mat '{mat.name}'");
				string strippedName = Plugin.StripInstance(mat.name ?? string.Empty);
				if (strippedName.Equals("DraugrFangGlow", StringComparison.OrdinalIgnoreCase) || strippedName.Equals("DraugrFangBow", StringComparison.OrdinalIgnoreCase))
				{
					int draugrMatId = mat.GetInstanceID();
					// The trace is logged once per material id for these two names only.
					if (_draugrTraceFiredMatIds.Add(draugrMatId))
					{
						Plugin.Log.LogInfo($"[DraugrTrace] VanillaRebind WRITE  mat='{strippedName}'  matId={mat.GetInstanceID()}" + $"  preShader='{mat.shader.name}'(id={mat.shader.GetInstanceID()})" + $"  → canonical(id={canonical.GetInstanceID()})  (the plugin IS about to mat.shader= this material here)");
					}
				}
				mat.shader = canonical;
				_vanillaRebindMatIds.Add(mat.GetInstanceID());
				shaderCanonicalById = true;
			}
		}
		bool isVanillaShader = shaderVanillaByName || shaderCanonicalById;
		bool prefabScopeOverride = Plugin._prefabScopedModMatIds.Contains(mat.GetInstanceID());
		// Baseline materials on a vanilla shader are left alone unless they are prefab-scoped.
		// Nothing is cached here, so the gates above run again on every call.
		if (isBaseline && isVanillaShader && !prefabScopeOverride)
		{
			return 0;
		}
		// A hard rule switches off the cache shortcut and most automatic paths. Soft rules only
		// matter for the _forceReplacedMaterialIds gate.
		bool hasHardRule = Plugin.IsHardMatRule(mat);
		bool hasMatRule = hasHardRule || PatchBatch.IsSoftMatRule(mat);
		bool forcedByShaderName = Plugin.IsForceTransparent(mat.shader.name) || Plugin.IsForceFallback(mat.shader.name);
		// Custom/Piece materials without a hard rule and outside the baseline go to the fallback
		// material's shader. _replacedMats keeps the original shader name taken before bridging,
		// and the cached id is whatever mat.shader holds after MaterialBridge runs.
		if (Plugin.PieceMeshAutoDefault && !hasHardRule && !isBaseline && mat.shader.name.Equals("Custom/Piece", StringComparison.Ordinal))
		{
			// If the fallback material is missing, nothing is cached, so a later sweep retries.
			Shader fallbackShader = Plugin._fallbackMat?.shader;
			if (fallbackShader == null)
			{
				Plugin.Log.LogDebug("[PieceMeshAutoDefault] FallbackShader (Custom/Creature) not yet available for mat '" + mat.name + "' (shader 'Custom/Piece') — keeping original; will retry next sweep.");
				return 0;
			}
			if (fallbackShader.GetInstanceID() != mat.shader.GetInstanceID())
			{
				Plugin.Log.LogDebug("[PieceMeshAutoDefault] 'Custom/Piece' → '" + fallbackShader.name + "' on mat '" + mat.name + "'");
				int pieceMatId = mat.GetInstanceID();
				_replacedMats[pieceMatId] = (mat.shader.name, ShaderAction.UseShader);
				MaterialBridge.BridgeMaterialProperties(mat, fallbackShader);
				_processedMaterialIds.Add(pieceMatId);
				_cachedShaderIdByMat[pieceMatId] = mat.shader.GetInstanceID();
				_cacheEpochByMat[pieceMatId] = _admissionEpoch;
				SweepCoordinator._currentSweepReplacedMatIds?.Add(pieceMatId);
				return 1;
			}
			// The material is already on the fallback shader: the decision is cached and counted
			// as no change.
			int keptPieceMatId = mat.GetInstanceID();
			_processedMaterialIds.Add(keptPieceMatId);
			_cachedShaderIdByMat[keptPieceMatId] = mat.shader.GetInstanceID();
			_cacheEpochByMat[keptPieceMatId] = _admissionEpoch;
			return 0;
		}
		// Only the two exact names are accepted. Any other non-blank value, for example
		// "Particles/Additive", is warned about once per distinct value, and the material then
		// falls through to the later gates instead of returning.
		string particleAutoDefaultTarget = Plugin.ParticleAutoDefaultTarget;
		if (!string.IsNullOrWhiteSpace(particleAutoDefaultTarget) && !hasHardRule && !isBaseline && mat.shader.name.Equals("Custom/Creature", StringComparison.Ordinal) && Plugin._particleRendererMatIdHints.Contains(mat.GetInstanceID()))
		{
			bool isAlphaBlended = particleAutoDefaultTarget.Equals("Legacy Shaders/Particles/Alpha Blended", StringComparison.Ordinal);
			bool isAdditive = particleAutoDefaultTarget.Equals("Legacy Shaders/Particles/Additive", StringComparison.Ordinal);
			if (!isAlphaBlended && !isAdditive)
			{
				if (_particleAutoDefaultBadTargets.Add(particleAutoDefaultTarget))
				{
					Plugin.Log.LogWarning("[ParticleCreatureAutoDefault] config 'Particle Creature Auto Default Target' = '" + particleAutoDefaultTarget + "' is not one of the two supported values ('Legacy Shaders/Particles/Alpha Blended' or 'Legacy Shaders/Particles/Additive'). Leave it empty to disable, or set one of those two. The auto-default is INERT until corrected; mod particle materials on Custom/Creature are left as-is.");
				}
			}
			else
			{
				Shader particleTarget = Plugin.FindShaderByNameInternal(particleAutoDefaultTarget);
				if (particleTarget == null)
				{
					Plugin.Log.LogDebug("[ParticleCreatureAutoDefault] target shader '" + particleAutoDefaultTarget + "' not yet available for mat '" + mat.name + "' (shader 'Custom/Creature') — keeping original; will retry next sweep.");
					return 0;
				}
				int particleMatId = mat.GetInstanceID();
				if (particleTarget.GetInstanceID() != mat.shader.GetInstanceID())
				{
					Plugin.Log.LogDebug("[ParticleCreatureAutoDefault] 'Custom/Creature' → '" + particleAutoDefaultTarget + "' on mat '" + mat.name + "'");
					_replacedMats[particleMatId] = (mat.shader.name, ShaderAction.UseShader);
					MaterialBridge.BridgeMaterialProperties(mat, particleTarget);
					_processedMaterialIds.Add(particleMatId);
					_cachedShaderIdByMat[particleMatId] = mat.shader.GetInstanceID();
					_cacheEpochByMat[particleMatId] = _admissionEpoch;
					SweepCoordinator._currentSweepReplacedMatIds?.Add(particleMatId);
					return 1;
				}
				_processedMaterialIds.Add(particleMatId);
				_cachedShaderIdByMat[particleMatId] = mat.shader.GetInstanceID();
				_cacheEpochByMat[particleMatId] = _admissionEpoch;
				return 0;
			}
		}
		// A cache hit needs every condition at once: no hard rule, the same shader id and the same
		// epoch. For example, an entry stamped at epoch 3 stops matching after an upgrade moves
		// the epoch to 4, and the material is judged afresh.
		int matId = mat.GetInstanceID();
		if (!hasHardRule && _processedMaterialIds.Contains(matId) && _cachedShaderIdByMat.TryGetValue(matId, out var cachedShaderId) && cachedShaderId == mat.shader.GetInstanceID() && _cacheEpochByMat.TryGetValue(matId, out var cachedEpoch) && cachedEpoch == _admissionEpoch)
		{
			HashSet<string> bridgeTraceMatNames = Plugin.BridgeTraceMatNames;
			if (bridgeTraceMatNames.Count > 0)
			{
				string tracedName = Plugin.StripInstance(mat.name ?? string.Empty);
				if (bridgeTraceMatNames.Contains(tracedName))
				{
					bool inReplacedMats = _replacedMats.TryGetValue(matId, out (string, ShaderAction) previous);
					Plugin.Log.LogDebug($"[BridgeSkipCacheHit] mat='{tracedName}'  matId={matId}" + $"  cachedShaderId={cachedShaderId}  currentShaderId={mat.shader.GetInstanceID()}" + "  shaderName='" + mat.shader.name + "'" + $"  cachedEpoch={cachedEpoch}  currentEpoch={_admissionEpoch}" + $"  inReplacedMats={inReplacedMats}" + "  prevReplacement='" + (inReplacedMats ? $"{previous.Item1} → {previous.Item2}" : "<absent>") + "'");
				}
			}
			return 0;
		}
		// This block only logs and never changes the result.
		if (!hasHardRule && _processedMaterialIds.Contains(matId) && _cachedShaderIdByMat.TryGetValue(matId, out var staleShaderId) && staleShaderId != mat.shader.GetInstanceID() && _replacedMats.TryGetValue(matId, out (string, ShaderAction) previousReplacement))
		{
			string candidateName = Plugin.StripInstance(mat.name ?? string.Empty);
			if (Plugin.BridgeTraceMatNames.Contains(candidateName))
			{
				Plugin.Log.LogDebug($"[BridgeSkip-Candidate] mat='{candidateName}'  matId={matId}" + $"  cachedShaderId={staleShaderId}" + $"  currentShaderId={mat.shader.GetInstanceID()}" + "  shaderName='" + mat.shader.name + "'" + $"  prevReplacement='{previousReplacement.Item1} → {previousReplacement.Item2}'");
			}
		}
		// Materials made Transparent on an earlier call (see the end of this method) are left
		// alone unless a hard or soft material rule applies.
		if (Plugin._forceReplacedMaterialIds.Contains(matId) && !hasMatRule)
		{
			return 0;
		}
		// Materials on a canonical shader are kept unless a hard rule applies, the shader family
		// is aggressively swappable, or the shader name forces a transparent or fallback result.
		if (Plugin.CanonicalShaderIds.Contains(mat.shader.GetInstanceID()) && !hasHardRule && !Plugin.IsAggressivelySwappable(mat.shader.name) && !forcedByShaderName)
		{
			_processedMaterialIds.Add(matId);
			_cachedShaderIdByMat[matId] = mat.shader.GetInstanceID();
			_cacheEpochByMat[matId] = _admissionEpoch;
			return 0;
		}
		// Any shader starting with "HunFX/", compared case-insensitively, is moved to the legacy
		// additive particle shader. This branch returns 1 whenever the target resolves.
		if (Plugin.HunFXAutoDefault && !hasHardRule && mat.shader.name.StartsWith("HunFX/", StringComparison.OrdinalIgnoreCase))
		{
			Shader additiveShader = Plugin.FindShaderByNameInternal("Legacy Shaders/Particles/Additive");
			if (additiveShader == null)
			{
				Plugin.Log.LogDebug("[HunFXAutoDefault] target shader 'Legacy Shaders/Particles/Additive' not yet available for mat '" + mat.name + "' (shader '" + mat.shader.name + "') — keeping original; will retry next sweep.");
				return 0;
			}
			if (additiveShader.GetInstanceID() != mat.shader.GetInstanceID())
			{
				Plugin.Log.LogDebug("[HunFXAutoDefault] '" + mat.shader.name + "' → 'Legacy Shaders/Particles/Additive' on mat '" + mat.name + "'");
				_replacedMats[mat.GetInstanceID()] = (mat.shader.name, ShaderAction.UseShader);
				MaterialBridge.BridgeMaterialProperties(mat, additiveShader);
			}
			_processedMaterialIds.Add(matId);
			_cachedShaderIdByMat[matId] = mat.shader.GetInstanceID();
			_cacheEpochByMat[matId] = _admissionEpoch;
			SweepCoordinator._currentSweepReplacedMatIds?.Add(matId);
			return 1;
		}
		// When a UseShader rule exists for the stripped name, its property and keyword overrides
		// are applied both after a swap and when the material is already on the target. They are
		// therefore re-applied each time the material is re-evaluated.
		if (Plugin._matShaderOverrides.TryGetValue(baseName, out var targetShaderName))
		{
			bool firstTrace = !_useShaderTracedMatIds.Contains(matId);
			int propertyOverrideCount;
			if (!Plugin._matShaderPropertyOverrides.TryGetValue(baseName, out List<(string, string)> propertyOverrides))
			{
				propertyOverrideCount = 0;
			}
			else
			{
				propertyOverrideCount = propertyOverrides?.Count ?? 0;
			}
			if (firstTrace)
			{
				Plugin.Log.LogDebug($"[UseShader] mat:{mat.name} → {targetShaderName}  propertyOverrideCount={propertyOverrideCount}  (gate signals: shaderVanillaByName={shaderVanillaByName}, shaderCanonicalById={shaderCanonicalById}, prefabScopeOverride={prefabScopeOverride})");
			}
			Shader targetShader = Plugin.FindShaderByNameInternal(targetShaderName);
			// An unresolved target is retried on later sweeps. The warning fires only after
			// ZNetScene.Awake, and only once per target name regardless of case.
			if (targetShader == null)
			{
				Plugin.Log.LogDebug("[UseShader] shader '" + targetShaderName + "' not yet available for mat '" + mat.name + "' — keeping original shader '" + mat.shader.name + "'; will retry next sweep.");
				if (Plugin._zNetSceneAwakeFired && _useShaderUnresolvedWarnedNames.Add(targetShaderName))
				{
					Plugin.Log.LogWarning("[UseShader] target shader '" + targetShaderName + "' does not exist on this install (Shader.Find + Resources lookup both returned no supported instance, even after ZNetScene.Awake loaded Valheim's bundle shaders). The rule '[useshader] mat:" + baseName + " " + targetShaderName + "' is INERT — the material keeps its original shader '" + mat.shader.name + "'. Common cause: a near-miss shader name — e.g. 'Particles/Standard' does not exist; did you mean 'Particles/Standard Unlit'? Check the exact name with `shaderhelper resolveshader <name>`. This warning fires once per unresolved target per session.");
				}
				return 0;
			}
			// The id is marked as traced only after the target resolves, so first-hit logging
			// repeats until then.
			_useShaderTracedMatIds.Add(matId);
			if (targetShader.GetInstanceID() != mat.shader.GetInstanceID())
			{
				Plugin.Log.LogDebug("[UseShader] '" + mat.shader.name + "' → '" + targetShaderName + "' on mat '" + mat.name + "'");
				// Overrides are applied after bridging so their values take precedence over the
				// bridged ones; the two dumps capture the state before and after the swap.
				MatDump.DumpMatPropertiesIfTargeted(mat, "pre-swap");
				_replacedMats[mat.GetInstanceID()] = (mat.shader.name, ShaderAction.UseShader);
				MaterialBridge.BridgeMaterialProperties(mat, targetShader);
				ApplyUseShaderPropertyOverrides(mat, baseName, firstTrace);
				ApplyUseShaderKeywordOverrides(mat, baseName, firstTrace);
				MatDump.DumpMatPropertiesIfTargeted(mat, "post-swap");
				_processedMaterialIds.Add(matId);
				_cachedShaderIdByMat[matId] = mat.shader.GetInstanceID();
				_cacheEpochByMat[matId] = _admissionEpoch;
				SweepCoordinator._currentSweepReplacedMatIds?.Add(matId);
				return 1;
			}
			ApplyUseShaderPropertyOverrides(mat, baseName, firstTrace);
			ApplyUseShaderKeywordOverrides(mat, baseName, firstTrace);
			if (firstTrace)
			{
				Plugin.Log.LogDebug($"[UseShader] mat:{mat.name} already at target shader '{targetShaderName}'  propertyOverrideCount={propertyOverrideCount}  (already-at-target branch — property overrides applied via ApplyUseShaderPropertyOverrides; v3.0.44 hoist)");
			}
			_processedMaterialIds.Add(matId);
			_cachedShaderIdByMat[matId] = mat.shader.GetInstanceID();
			_cacheEpochByMat[matId] = _admissionEpoch;
			return 0;
		}
		// The material keeps its own particle shader; it is recorded in _replacedMats as Original
		// and cached.
		if (Plugin.PreserveAdditiveParticles && !hasHardRule && IsAdditiveOrAlphaBlendedParticleName(mat.shader.name))
		{
			Plugin.Log.LogDebug("[PreserveAdditive] keeping mat '" + mat.name + "' on its own particle shader " + $"'{mat.shader.name}' (id={mat.shader.GetInstanceID()}) — declined aggressive-family " + "Fallback to Custom/Creature so _TintColor/_InvFade survive.");
			_replacedMats[mat.GetInstanceID()] = (mat.shader.name, ShaderAction.Original);
			_processedMaterialIds.Add(matId);
			_cachedShaderIdByMat[matId] = mat.shader.GetInstanceID();
			_cacheEpochByMat[matId] = _admissionEpoch;
			return 0;
		}
		// Aggressively swappable shaders without a hard rule always get Fallback. An Original
		// result is promoted to Transparent for error-pink materials, particle-like shader names,
		// or HDR emission on a particle renderer.
		ShaderAction shaderAction = ((Plugin.IsAggressivelySwappable(mat.shader.name) && !hasHardRule) ? ShaderAction.Fallback : Plugin.GetAction(mat));
		if (shaderAction == ShaderAction.Original)
		{
			bool isParticleRenderer = Plugin._particleRendererMatIdHints.Contains(mat.GetInstanceID());
			shaderAction = ((Plugin.IsErrorPink(mat) || Plugin.IsParticleLikeShaderName(mat.shader.name) || (Plugin.IsHdrEmission(mat) && isParticleRenderer)) ? ShaderAction.Transparent : ShaderAction.Original);
		}
		if (mat.shader.name.StartsWith("TextMeshPro/", StringComparison.OrdinalIgnoreCase) && mat.shader.name.EndsWith(" (Surface)", StringComparison.OrdinalIgnoreCase))
		{
			// For example, "TextMeshPro/Distance Field (Surface)" becomes "TextMeshPro/Distance
			// Field". This path returns 1 without caching, so the next call runs every gate again
			// on the new shader.
			string baseShaderName = mat.shader.name.Substring(0, mat.shader.name.Length - " (Surface)".Length);
			Shader baseShader = Shader.Find(baseShaderName);
			if (baseShader != null && baseShader.GetInstanceID() != mat.shader.GetInstanceID())
			{
				Plugin.Log.LogDebug("[TMP] '" + mat.shader.name + "' → '" + baseShaderName + "' on mat '" + mat.name + "'");
				_replacedMats[mat.GetInstanceID()] = (mat.shader.name, shaderAction);
				mat.shader = baseShader;
				return 1;
			}
		}
		// Original keeps the material on its own shader.
		if (shaderAction == ShaderAction.Original)
		{
			_processedMaterialIds.Add(matId);
			_cachedShaderIdByMat[matId] = mat.shader.GetInstanceID();
			_cacheEpochByMat[matId] = _admissionEpoch;
			return 0;
		}
		// A null replacement material returns 0 without caching, so the material is retried once
		// the replacement materials are built.
		Material fallback = ((shaderAction == ShaderAction.Fallback) ? Plugin._fallbackMat : Plugin._transparentMat);
		if (fallback == null)
		{
			return 0;
		}
		// A Transparent result with a hard rule goes through the bridging path onto the fallback
		// material's shader instead, and its _Color alpha is then set to zero.
		bool redirectToMeshPath = shaderAction == ShaderAction.Transparent && hasHardRule && Plugin._fallbackMat != null;
		if (redirectToMeshPath)
		{
			string probeName = Plugin.StripInstance(mat.name ?? string.Empty);
			if (probeName.Equals("TrailThickRed", StringComparison.OrdinalIgnoreCase) && _redirectProbeFiredMatIds.Add(mat.GetInstanceID()))
			{
				bool hasOverride = Plugin._matShaderOverrides.ContainsKey(probeName);
				Plugin.Log.LogInfo($"[RedirectProbe] mat='{probeName}'  matId={mat.GetInstanceID()}" + $"  shader='{mat.shader.name}'(id={mat.shader.GetInstanceID()})" + $"  action={shaderAction}  hasHardRule={hasHardRule}" + $"  _matShaderOverrides.ContainsKey('{probeName}')={hasOverride}" + $"  overrideMapCount={Plugin._matShaderOverrides.Count}" + $"  admissionEpoch={_admissionEpoch}" + "  (about to redirect Transparent→MeshPath to _fallbackMat=Custom/Creature)");
			}
			fallback = Plugin._fallbackMat;
		}
		Shader emissiveShader = null;
		bool useEmissiveFallback = false;
		if ((shaderAction == ShaderAction.Fallback || redirectToMeshPath) && Plugin.HasEmissiveIntent(mat))
		{
			emissiveShader = Plugin.GetEmissiveFallbackShaderInternal();
			// The emissive shader is used only when it differs from the plain fallback shader.
			if (emissiveShader != null && (Plugin.FallbackShader == null || emissiveShader.GetInstanceID() != Plugin.FallbackShader.GetInstanceID()))
			{
				useEmissiveFallback = true;
			}
		}
		Shader swapTarget = (useEmissiveFallback ? emissiveShader : fallback.shader);
		// A redirected material never takes this shortcut, so it is always bridged again and its
		// alpha zeroed.
		if (mat.shader.GetInstanceID() == swapTarget.GetInstanceID() && !redirectToMeshPath)
		{
			_processedMaterialIds.Add(matId);
			_cachedShaderIdByMat[matId] = mat.shader.GetInstanceID();
			_cacheEpochByMat[matId] = _admissionEpoch;
			return 0;
		}
		string colorText = (mat.HasProperty("_Color") ? mat.color.ToString() : "n/a");
		string label = (useEmissiveFallback ? "Fallback/Emissive" : (redirectToMeshPath ? "Transparent→MeshPath" : shaderAction.ToString()));
		Plugin.Log.LogDebug("[" + label + "] '" + mat.shader.name + "' → '" + swapTarget.name + "' on mat '" + mat.name + "'  color=" + colorText + ".");
		// Records the shader name from before the swap together with the action chosen.
		_replacedMats[mat.GetInstanceID()] = (mat.shader.name, shaderAction);
		if (shaderAction == ShaderAction.Fallback || redirectToMeshPath)
		{
			MaterialBridge.BridgeMaterialProperties(mat, swapTarget);
			// Polishing applies only when _Metallic is at least 0.5 and a metallic map property
			// exists. For example, 0.6 is polished and 0.4 is not.
			if (Plugin.AutoPolishMetallic && (shaderAction == ShaderAction.Fallback || redirectToMeshPath) && mat.HasProperty("_Metallic") && mat.GetFloat("_Metallic") >= 0.5f && (mat.HasProperty("_MetallicGlossMap") || mat.HasProperty("_MetallicMap")))
			{
				mat.SetFloat("_UseGlossmap", 1f);
				mat.SetFloat("_MetalGloss", 0.7f);
				mat.SetFloat("_Glossiness", 0.9f);
				mat.SetFloat("_Smoothness", 0.9f);
				Plugin.Log.LogDebug("[AutoPolishMetallic] polished mat='" + mat.name + "'  frame=B-post-bridge" + $"  shader='{mat.shader.name}'  shaderId={mat.shader.GetInstanceID()}" + $"  metallic={mat.GetFloat("_Metallic"):F2}" + "  → _UseGlossmap=1 _MetalGloss=0.7 _Glossiness=0.9 _Smoothness=0.9");
			}
			if (redirectToMeshPath && mat.HasProperty("_Color"))
			{
				// RGB is kept and only alpha is forced to zero.
				Color color = mat.color;
				mat.color = new Color(color.r, color.g, color.b, 0f);
			}
		}
		else
		{
			// The Transparent path assigns the shader directly and copies the fallback colour,
			// which BuildTransparentMaterial set to alpha 0. Blend properties are set only where
			// the material has them, while the keywords and queue are set unconditionally.
			mat.shader = fallback.shader;
			if (fallback.HasProperty("_Color"))
			{
				mat.color = fallback.color;
			}
			if (mat.HasProperty("_Mode"))
			{
				mat.SetFloat("_Mode", 3f);
			}
			if (mat.HasProperty("_SrcBlend"))
			{
				mat.SetInt("_SrcBlend", 5);
			}
			if (mat.HasProperty("_DstBlend"))
			{
				mat.SetInt("_DstBlend", 10);
			}
			if (mat.HasProperty("_ZWrite"))
			{
				mat.SetInt("_ZWrite", 0);
			}
			mat.EnableKeyword("_ALPHABLEND_ON");
			mat.DisableKeyword("_ALPHATEST_ON");
			mat.DisableKeyword("_ALPHAPREMULTIPLY_ON");
			mat.renderQueue = 3000;
		}
		if (shaderAction == ShaderAction.Transparent)
		{
			// Redirected materials are added here too, because their action is still Transparent;
			// their hard rule lets them pass the gate at the _forceReplacedMaterialIds check
			// later.
			Plugin._forceReplacedMaterialIds.Add(mat.GetInstanceID());
		}
		_processedMaterialIds.Add(matId);
		// The shader id is cached after the swap, so the next call with the same epoch is a cache
		// hit.
		_cachedShaderIdByMat[matId] = mat.shader.GetInstanceID();
		_cacheEpochByMat[matId] = _admissionEpoch;
		SweepCoordinator._currentSweepReplacedMatIds?.Add(matId);
		return 1;
	}

	/// <summary>
	/// Invalidates every cached decision at once without clearing the dictionaries. It only logs
	/// when trace names are configured.
	/// </summary>
	internal static void BumpAdmissionEpoch(string source)
	{
		_admissionEpoch++;
		if (Plugin.BridgeTraceMatNames.Count > 0)
		{
			Plugin.Log.LogDebug($"[BumpAdmissionEpoch] from='{source}'  newEpoch={_admissionEpoch}");
		}
	}

	/// <summary>
	/// Each entry is tried as a colour first and then as an invariant-culture float. For example,
	/// "#FF800080" gives (1, 0.502, 0, 0.502), "1.5" gives a float, and "abc" logs a warning on
	/// every call.
	/// </summary>
	private static void ApplyUseShaderPropertyOverrides(Material mat, string baseName, bool useShaderTraceFirstHit)
	{
		if (!Plugin._matShaderPropertyOverrides.TryGetValue(baseName, out List<(string, string)> overrides) || overrides == null)
		{
			return;
		}
		foreach (var entry in overrides)
		{
			string propertyName = entry.Item1;
			string rawValue = entry.Item2;
			if (TryParseColor(rawValue, out var color))
			{
				mat.SetColor(propertyName, color);
				if (useShaderTraceFirstHit)
				{
					Plugin.Log.LogDebug($"[UseShader] mat '{mat.name}': set color property '{propertyName}' = {color}");
				}
			}
			else if (TryParseFloat(rawValue, out var number))
			{
				mat.SetFloat(propertyName, number);
				if (useShaderTraceFirstHit)
				{
					Plugin.Log.LogDebug($"[UseShader] mat '{mat.name}': set float property '{propertyName}' = {number}");
				}
			}
			else
			{
				Plugin.Log.LogWarning("[UseShader] Property override '" + propertyName + "=" + rawValue + "' on mat '" + mat.name + "' did not parse as Color (#RRGGBB or #RRGGBBAA) or Float — skipped.");
			}
		}
	}

	/// <summary>
	/// The diagnostic line is written on the first hit only. Entries are applied in list order, so
	/// a later entry for the same keyword wins.
	/// </summary>
	private static void ApplyUseShaderKeywordOverrides(Material mat, string baseName, bool useShaderTraceFirstHit)
	{
		if (useShaderTraceFirstHit)
		{
			bool mapHas = Plugin._matShaderKeywordOverrides.ContainsKey(baseName);
			int listCount;
			if (mapHas && Plugin._matShaderKeywordOverrides.TryGetValue(baseName, out List<(string, bool)> traceList) && traceList != null)
			{
				listCount = traceList.Count;
			}
			else
			{
				listCount = 0;
			}
			Plugin.Log.LogDebug($"[UseShader] ApplyKeywords mat='{baseName}' mapHas={mapHas} listCount={listCount} mapTotalCount={Plugin._matShaderKeywordOverrides.Count}");
		}
		if (!Plugin._matShaderKeywordOverrides.TryGetValue(baseName, out List<(string, bool)> keywords) || keywords == null)
		{
			return;
		}
		foreach (var entry in keywords)
		{
			string keyword = entry.Item1;
			if (entry.Item2)
			{
				mat.EnableKeyword(keyword);
				if (useShaderTraceFirstHit)
				{
					Plugin.Log.LogDebug("[UseShader] mat '" + mat.name + "': enabled keyword '" + keyword + "'");
				}
			}
			else
			{
				mat.DisableKeyword(keyword);
				if (useShaderTraceFirstHit)
				{
					Plugin.Log.LogDebug("[UseShader] mat '" + mat.name + "': disabled keyword '" + keyword + "'");
				}
			}
		}
	}

	/// <summary>
	/// The string needs a leading '#' and exactly 6 or 8 following characters, for 7 or 9 in total.
	/// Without an alpha pair, alpha is 255, so "#336699" has alpha 1. A bad hex pair makes Convert
	/// throw; this is caught and returns false, leaving c black.
	/// </summary>
	private static bool TryParseColor(string s, out Color c)
	{
		c = Color.black;
		if (string.IsNullOrEmpty(s) || s[0] != '#')
		{
			return false;
		}
		if (s.Length != 7 && s.Length != 9)
		{
			return false;
		}
		try
		{
			int red = Convert.ToInt32(s.Substring(1, 2), 16);
			int green = Convert.ToInt32(s.Substring(3, 2), 16);
			int blue = Convert.ToInt32(s.Substring(5, 2), 16);
			int alpha = ((s.Length != 9) ? 255 : Convert.ToInt32(s.Substring(7, 2), 16));
			c = new Color(red / 255f, green / 255f, blue / 255f, alpha / 255f);
			return true;
		}
		catch
		{
			return false;
		}
	}

	/// <summary>
	/// NumberStyles.Float with the invariant culture accepts "0.5" and "1e-3" on any locale, but
	/// rejects "0,5".
	/// </summary>
	internal static bool TryParseFloat(string s, out float f)
	{
		return float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out f);
	}

	private static bool IsAdditiveOrAlphaBlendedParticleName(string shaderName)
	{
		// The lookup is case-insensitive, following the set's comparer.
		return _additiveOrAlphaBlendedParticleNames.Contains(shaderName);
	}

	/// <summary>
	/// Makes the vanilla rebind happen at most once per material id.
	/// </summary>
	internal static readonly HashSet<int> _vanillaRebindMatIds = new HashSet<int>();

	/// <summary>
	/// This set, together with the shader-id and epoch dictionaries below, forms the decision
	/// cache; an entry is used only when all three agree.
	/// </summary>
	internal static readonly HashSet<int> _processedMaterialIds = new HashSet<int>();

	internal static readonly Dictionary<int, int> _cachedShaderIdByMat = new Dictionary<int, int>();

	internal static readonly Dictionary<int, int> _cacheEpochByMat = new Dictionary<int, int>();

	/// <summary>
	/// Maps a material id to the shader name it had before replacement and the action taken. It is
	/// written before the shader changes.
	/// </summary>
	internal static readonly Dictionary<int, (string, ShaderAction)> _replacedMats = new Dictionary<int, (string, ShaderAction)>();

	/// <summary>
	/// Ids whose UseShader target has resolved; it limits detailed UseShader logging to the first
	/// time.
	/// </summary>
	private static readonly HashSet<int> _useShaderTracedMatIds = new HashSet<int>();

	/// <summary>
	/// Case-insensitive, so targets that differ only in case share one warning.
	/// </summary>
	private static readonly HashSet<string> _useShaderUnresolvedWarnedNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

	/// <summary>
	/// One-shot guard for the DraugrTrace log.
	/// </summary>
	private static readonly HashSet<int> _draugrTraceFiredMatIds = new HashSet<int>();

	/// <summary>
	/// One-shot guard for the RedirectProbe log.
	/// </summary>
	private static readonly HashSet<int> _redirectProbeFiredMatIds = new HashSet<int>();

	/// <summary>
	/// Ordinal comparer, so bad targets that differ only in case are each warned about.
	/// </summary>
	private static readonly HashSet<string> _particleAutoDefaultBadTargets = new HashSet<string>(StringComparer.Ordinal);

	/// <summary>
	/// The shader names that PreserveAdditiveParticles keeps in place.
	/// </summary>
	private static readonly HashSet<string> _additiveOrAlphaBlendedParticleNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
	{
		"Legacy Shaders/Particles/Additive",
		"Legacy Shaders/Particles/Additive (Soft)",
		"Legacy Shaders/Particles/Alpha Blended",
		"Particles/Standard Unlit",
		"Particles/Standard Surface"
	};
}
