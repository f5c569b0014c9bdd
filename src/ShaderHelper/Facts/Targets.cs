using System;
using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine;

namespace ShaderHelper.Facts
{
    /// <summary>
    /// The shader chosen as the genuine copy for a name, the tier that chose it, and how many
    /// copies were loaded under that name.
    /// </summary>
    internal readonly struct Target
    {
        internal readonly Shader Shader;
        internal readonly int InstanceId;
        internal readonly TargetTier Tier;
        internal readonly int RivalCount; // loaded shaders under the name

        internal Target(Shader shader, int instanceId, TargetTier tier, int rivalCount)
        {
            Shader = shader;
            InstanceId = instanceId;
            Tier = tier;
            RivalCount = rivalCount;
        }
    }

    internal static class Targets
    {
        private const int NameCap = 24;

        private static readonly Dictionary<string, Target> _byName = new Dictionary<string, Target>(StringComparer.OrdinalIgnoreCase);

        // Instance ids of the shaders actually loaded, per name, for every name.
        private static readonly Dictionary<string, HashSet<int>> _loadedIds = new Dictionary<string, HashSet<int>>(StringComparer.OrdinalIgnoreCase);

        private static readonly int[] _tierCounts = new int[4]; // indexed by TargetTier
        private static readonly List<string> _refused = new List<string>();
        private static readonly Dictionary<string, List<Shader>> _unresolved = new Dictionary<string, List<Shader>>(StringComparer.OrdinalIgnoreCase);
        private static int _prefabTier;
        private static int _bundleRefused;
        private static int _noVanillaAuthor;
        private static int _ambiguous;
        private static int _noneUsable;
        private static int _unreadable;

        private static long _buildTicks;

        /// <summary>
        /// Resolves a row to its source bundle's copy when the row names its bundle and that copy is
        /// loaded; otherwise falls back to <see cref="TryGet"/>. Matches by id, not reference.
        /// </summary>
        internal static bool TryGetForSource(string name, string sourceBundle, out Target target)
        {
            target = default;
            if (string.IsNullOrEmpty(name)) return false;

            // With no bundle named, or no loaded shader under the name, this falls straight to the
            // Build result.
            if (sourceBundle != null && _loadedIds.TryGetValue(name, out var ids))
            {
                var own = VanillaShaders.GetFrom(sourceBundle, name);
                // The bundle copy is used only if it is actually loaded, checked by instance id.
                if (own != null && ids.Contains(own.GetInstanceID()))
                {
                    // Source-tier results come per call and are not stored in _byName or counted
                    // in the summary.
                    target = new Target(own, own.GetInstanceID(), TargetTier.Source, ids.Count);
                    return true;
                }
            }
            return TryGet(name, out target);
        }

        internal static bool TryGet(string name, out Target target)
        {
            target = default;
            return !string.IsNullOrEmpty(name) && _byName.TryGetValue(name, out target);
        }

        // One enumeration of the loaded shaders per build.
        internal static void Build()
        {
            long t = Stopwatch.GetTimestamp();
            ResetCounts();

            var byName = LoadedByName();
            _loadedIds.Clear();
            // _byName was already cleared in ResetCounts, so a failed scan leaves every name
            // unresolved, not stale.
            if (byName == null) return; // unreadable (already logged); leave this pass's targets unknown
            foreach (var kv in byName)
            {
                var ids = new HashSet<int>();
                foreach (var s in kv.Value) if (s != null) ids.Add(s.GetInstanceID());
                _loadedIds[kv.Key] = ids;
            }

            // The placeholder must be resolved before the structural tier, whatever its own outcome:
            // tiers 1-2 need no reference, tier 3 does.
            ReadPlaceholder(byName);
            // Gets the number of loaded copies under the pass-through name, 0 when none.
            PassThroughTarget.Resolve(byName.TryGetValue(UnityBuiltIns.PassThroughShaderName, out var copies) ? copies.Count : 0);

            foreach (string name in VanillaBaseline.ShaderNames)
            {
                byName.TryGetValue(name, out var rivals);
                if (rivals == null || rivals.Count == 0) continue;

                var tier = TargetTier.None;
                // Tiers are tried in order and the first non-null wins; a later tier runs only
                // after earlier ones refused, and refusals still bump their counters.
                var chosen = TryBundle(name, rivals, ref tier)
                      ?? TryEngine(name, rivals, ref tier)
                      ?? TryStructural(name, rivals, ref tier);

                // Kept for AddPrefabProven, which must run after Build and before the next Build
                // clears this.
                if (chosen == null) { _unresolved[name] = rivals; continue; }
                _byName[name] = new Target(chosen, chosen.GetInstanceID(), tier, rivals.Count);
                _tierCounts[(int)tier]++;
            }

            _buildTicks = Stopwatch.GetTimestamp() - t;
        }

        /// <summary>
        /// For names <see cref="Build"/> left unresolved: takes the loaded copy that is the sole
        /// prefab-authored shader under the name, if it is readable and not equal to the placeholder.
        /// Does nothing while the placeholder is unknown.
        /// </summary>
        internal static void AddPrefabProven()
        {
            try
            {
                // Without a placeholder, a copy equal to it cannot be excluded, so no name is
                // taken.
                if (!ShaderStructure.PlaceholderKnown) return;
                foreach (var kv in _unresolved)
                {
                    if (!ValheimPrefabShaders.TryGetSole(kv.Key, out int soleId)) continue;

                    foreach (var sh in kv.Value)
                    {
                        // Only the prefab-proven id qualifies; if it is not among the loaded
                        // copies, nothing is taken.
                        if (sh == null || sh.GetInstanceID() != soleId) continue;

                        // Unreadable or equal to the placeholder is refused.
                        var shape = ShaderStructure.Read(sh);
                        // A break refuses the whole name, as the sole prefab id matches at most
                        // one copy.
                        if (!ShaderStructure.IsReadable(shape) || ShaderStructure.Equal(shape, ShaderStructure.Placeholder)) break;

                        _byName[kv.Key] = new Target(sh, soleId, TargetTier.Prefab, kv.Value.Count);
                        _prefabTier++;
                        break;
                    }
                }
            }
            catch (Exception e)
            {
                ShaderHelperPlugin.Log.LogDebug($"[Targets] prefab tier skipped: {e.GetType().Name}: {e.Message}");
            }
            finally
            {
                _unresolved.Clear(); // per-build scratch; cleared on throw too, not only on success
            }
        }

        internal static string Summary()
        {
            return $"targets={_byName.Count} (bundle={_tierCounts[(int)TargetTier.Bundle]} engine={_tierCounts[(int)TargetTier.Engine]} structural={_tierCounts[(int)TargetTier.Structural]} prefab={_prefabTier}); "
                 + PassThroughTarget.Summary() + "; "
                 + $"refused: bundleNotLoaded={_bundleRefused} noVanillaAuthor={_noVanillaAuthor} ambiguous={_ambiguous} "
                 + $"noneUsable={_noneUsable} unreadable={_unreadable}; placeholder={(ShaderStructure.PlaceholderKnown ? ShaderStructure.Placeholder.ToString() : "UNREAD")}; "
                 + $"{ShaderHelper.Diagnostics.WorkMeter.Ms(_buildTicks):F1} ms"
                 + (_refused.Count > 0 ? $"; refused names: {string.Join(", ", _refused)}" : "");
        }

        // ---- tiers ----

        // Tier 1: the name's copy in VanillaShaders, if it is one of the loaded rivals.
        private static Shader TryBundle(string name, List<Shader> rivals, ref TargetTier tier)
        {
            var bundle = VanillaShaders.Get(name);
            if (bundle == null) return null;

            // A bundle copy that is not among the loaded shaders is refused and counted, and the
            // next tier is tried.
            if (Contains(rivals, bundle)) { tier = TargetTier.Bundle; return bundle; }
            _bundleRefused++; Note(name + "(bundleNotLoaded)");
            return null;
        }

        // Tier 2: Unity's own built-in of that name, if it is one of the loaded rivals.
        private static Shader TryEngine(string name, List<Shader> rivals, ref TargetTier tier)
        {
            // Shader.Find is only tried for names in UnityBuiltIns.ShaderNames.
            if (!UnityBuiltIns.ShaderNames.Contains(name)) return null;

            Shader sh;
            // Shader.Find may return any copy; it counts only if it is one of the loaded rivals.
            try { sh = Shader.Find(name); } catch (Exception) { sh = null; }
            if (sh == null || !Contains(rivals, sh)) return null;

            tier = TargetTier.Engine;
            return sh;
        }

        /// <summary>
        /// Tier 3: the one rival under the name whose structure differs from the placeholder.
        /// </summary>
        /// <remarks>
        /// Only for names in <c>VanillaBaseline.AuthoredShaderNames</c>, and only while the
        /// placeholder is known. Any unreadable rival refuses the name.
        /// </remarks>
        private static Shader TryStructural(string name, List<Shader> rivals, ref TargetTier tier)
        {
            if (!ShaderStructure.PlaceholderKnown) return null;

            if (!VanillaBaseline.AuthoredShaderNames.Contains(name)) { _noVanillaAuthor++; Note(name + "(noVanillaAuthor)"); return null; }

            Shader usable = null; int usableCount = 0;
            foreach (var r in rivals)
            {
                var shape = ShaderStructure.Read(r);
                // One unreadable rival refuses the whole name, since it might be the genuine copy.
                if (!ShaderStructure.IsReadable(shape)) { _unreadable++; Note(name + "(unreadableRival)"); return null; }
                // Copies shaped like the placeholder are treated as broken and are not candidates.
                if (ShaderStructure.Equal(shape, ShaderStructure.Placeholder)) continue;
                usableCount++;
                if (usable == null) usable = r;
            }

            // Exactly one usable copy is accepted; zero and two or more are refused and logged
            // separately.
            if (usableCount == 1) { tier = TargetTier.Structural; return usable; }
            if (usableCount == 0) _noneUsable++; else _ambiguous++;
            Note(name + "(" + (usableCount == 0 ? "noneUsable" : usableCount + "usable") + ")");
            return null;
        }

        // ---- enumeration ----

        private static Dictionary<string, List<Shader>> LoadedByName()
        {
            Shader[] all;
            try { all = Resources.FindObjectsOfTypeAll<Shader>(); }
            catch (Exception e)
            {
                // Read failure, not a measurement: say so and resolve nothing this pass.
                ShaderHelperPlugin.Log.LogWarning($"[Targets] shader scan FAILED ({e.GetType().Name}); no targets this pass (read failure, not a measurement).");
                return null;
            }

            var byName = new Dictionary<string, List<Shader>>(StringComparer.OrdinalIgnoreCase);
            foreach (var sh in all)
            {
                if (sh == null) continue;
                string n;
                // A shader whose name cannot be read is skipped, not counted as a failure.
                try { n = sh.name; } catch (Exception) { continue; }
                if (string.IsNullOrEmpty(n)) continue;
                if (!byName.TryGetValue(n, out var list)) byName[n] = list = new List<Shader>();
                // Deduped by instance id, so each list holds distinct loaded copies.
                if (!Contains(list, sh)) list.Add(sh);
            }
            return byName;
        }

        private static void ReadPlaceholder(Dictionary<string, List<Shader>> byName)
        {
            if (byName.TryGetValue(UnityBuiltIns.ErrorShaderName, out var copies) && copies.Count > 0)
            {
                // Only the first copy is read; if it is unreadable, the placeholder is marked
                // unknown below.
                ShaderStructure.SetPlaceholder(ShaderStructure.Read(copies[0]), known: true);
                if (ShaderStructure.PlaceholderKnown) return;
            }

            // No readable placeholder copy: the structural tier derives nothing this pass.
            ShaderStructure.SetPlaceholder(default, known: false);
            ShaderHelperPlugin.Log.LogWarning($"[Targets] '{UnityBuiltIns.ErrorShaderName}' not loaded or not fully readable; structural tier disabled this pass.");
        }

        /// <summary>
        /// Compares by instance id; sh must not be null.
        /// </summary>
        private static bool Contains(List<Shader> list, Shader sh)
        {
            int id = sh.GetInstanceID();
            foreach (var x in list) if (x != null && x.GetInstanceID() == id) return true;
            return false;
        }

        private static void Note(string s)
        {
            // At most NameCap (24) notes are kept; counters still count every refusal.
            if (_refused.Count < NameCap) _refused.Add(s);
        }

        // Clears the previous build's results and counters.
        private static void ResetCounts()
        {
            _byName.Clear();
            _refused.Clear();
            _unresolved.Clear();
            PassThroughTarget.Clear();
            Array.Clear(_tierCounts, 0, _tierCounts.Length);
            _prefabTier = _unreadable = _noneUsable = _ambiguous = _noVanillaAuthor = _bundleRefused = 0;
        }
    }
}
