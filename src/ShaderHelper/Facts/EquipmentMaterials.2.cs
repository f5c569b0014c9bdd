using System;
using System.Collections.Generic;
using ShaderHelper.Diagnostics;
using UnityEngine;

namespace ShaderHelper.Facts
{
    /// <summary>
    /// Equipment materials, from their own two places: the one-off world-load pass that seeds
    /// every equipment prefab's materials, and the equip hooks (so the live instance a player
    /// actually equipped is recorded beside its prefab family). The probe is the live
    /// component walk, general by construction: nothing named.
    /// </summary>
    internal static class EquipmentMaterials
    {
        private const int LinesPerMinute = 20;
        private const int NamesPerLine = 8;

        /// <summary>
        /// Rebuilt by BeginSeed on every world load; the attached set is never cleared.
        /// </summary>
        private static readonly MaterialSet _seeded = new MaterialSet();   // prefab tree of every equipment prefab
        private static readonly MaterialSet _attached = new MaterialSet(); // materials that physically entered an inventory

        // Seed accounting, for the summary line.
        private static readonly Dictionary<ItemDrop.ItemData.ItemType, int> _seedPrefabsByType
            = new Dictionary<ItemDrop.ItemData.ItemType, int>();

        /// <summary>
        /// This scratch list is shared by RecordEquip and LogEquip, which must run in that order
        /// and on one thread.
        /// </summary>
        private static readonly List<Material> _seen = new List<Material>();   // probe result, reused per call
        private static readonly HashSet<int> _seenIds = new HashSet<int>();     // dedupe scratch
        private static readonly HashSet<int> _hookOnlyIds = new HashSet<int>(); // attached, missed by the seed

        private static int _seedPrefabs, _hookItem, _hookArmor, _hookSkipped;
        private static int _linesInWindow;
        private static float _windowStart;

        /// <summary>True once the one-off seed has stamped its pass.</summary>
        internal static bool SeedDone { get; private set; }

        internal static bool Contains(int id, string baseName, bool copy)
        {
            return _seeded.Contains(id, baseName, copy) || _attached.Contains(id, baseName, copy);
        }

        internal static void BeginSeed()
        {
            _seeded.Clear();
            _seedPrefabsByType.Clear();
            _seedPrefabs = 0;
            // Until EndSeed runs, Contains answers from a partial seed, and equip lines say the
            // seed is not built yet.
            SeedDone = false;
        }

        /// <summary>
        /// Seed from one prefab of ObjectDB's table: equipment types only, one pass, and the
        /// walk is the same probe the hooks use. Anything unreadable is skipped -- the seed is
        /// observation, one bad prefab must not spend the rest of the pass.
        /// </summary>
        internal static void SeedFrom(GameObject prefab)
        {
            try
            {
                // Prefabs that are not items, or are not equipment, are skipped quietly; only
                // exceptions are logged.
                if (!EquipmentTypes.TryGetType(prefab, out ItemDrop.ItemData.ItemType type)) return;
                if (!EquipmentTypes.IsEquipment(type)) return;
                _seeded.AddFrom(prefab);
                _seedPrefabs++;
                _seedPrefabsByType.TryGetValue(type, out int n);
                _seedPrefabsByType[type] = n + 1;
            }
            catch (Exception e)
            {
                ShaderHelperPlugin.Log.LogDebug("[Equip] seed skipped a prefab: " + e.GetType().Name + ": " + e.Message);
            }
        }

        internal static void EndSeed()
        {
            SeedDone = true;
        }

        /// <summary>
        /// Record one equip call's result: the prefab's type decides whether it is equipment
        /// at all. For equipment, walk the live instances, log the equip line beside its prefab
        /// check, and note anything the world-load seed missed.
        /// </summary>
        internal static void RecordEquip(IReadOnlyList<GameObject> instances, int itemHash, string via)
        {
            long t = System.Diagnostics.Stopwatch.GetTimestamp();
            try
            {
                GameObject prefab = null;
                // A missing ObjectDB or an unknown hash leaves the prefab null, and TryGetType
                // then counts the call as skipped.
                try { prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(itemHash) : null; }
                catch (Exception) { }

                if (!EquipmentTypes.TryGetType(prefab, out ItemDrop.ItemData.ItemType type) || !EquipmentTypes.IsEquipment(type))
                {
                    _hookSkipped++;
                    return;
                }

                // Any via value other than "AttachArmor" is counted as an item hook.
                if (via == "AttachArmor") _hookArmor++; else _hookItem++;

                _seen.Clear();
                foreach (GameObject go in instances)
                {
                    try
                    {
                        if (go != null)
                        {
                            // The attached set's own materials and each renderer's kind.
                            _attached.AddFrom(go, _seen);
                            RendererKinds.RecordUnder(go);
                        }
                    }
                    catch (Exception e)
                    {
                        ShaderHelperPlugin.Log.LogDebug("[Equip] " + via + " skipped an instance: " + e.GetType().Name + ": " + e.Message);
                    }
                }

                // Removes nulls and repeated materials from several instances, so each is
                // captured, counted and logged once.
                Distinct(_seen);

                // Shader surface of each non-vanilla material, captured for AuthoredShader.
                foreach (Material m in _seen)
                {
                    string sh = AuthoredShader.ReadBound(m);
                    string baseName = Names.MaterialBase(m.name, out bool copyName);
                    // Materials with no readable shader, or whose base name is vanilla, are not
                    // captured.
                    if (sh == null || VanillaBaseline.IsVanillaMaterial(baseName)) continue;
                    AuthoredShader.Capture(m.GetInstanceID(), baseName, copyName, sh, AuthoredShader.ReadBoundId(m));
                }

                int notSeeded = 0;
                foreach (Material m in _seen)
                {
                    string baseName = Names.MaterialBase(m.name, out bool copyName);
                    // The seed also matches copies by base name, so a runtime "(Instance)" copy of
                    // a seeded material counts as seeded.
                    if (_seeded.Contains(m.GetInstanceID(), baseName, copyName)) continue;
                    notSeeded++;
                    // Materials are recorded as hook-only only once the seed is complete; before
                    // that every material would look unseeded.
                    if (SeedDone) _hookOnlyIds.Add(m.GetInstanceID());
                }

                // prefab cannot be null here, because TryGetType returned false for null above.
                LogEquip(via, prefab.name, type, notSeeded);
            }
            finally
            {
                _seen.Clear();
                // Time is added even on the early skip return, because the finally block always
                // runs.
                WorkMeter.Add(System.Diagnostics.Stopwatch.GetTimestamp() - t);
            }
        }

        private static void Distinct(List<Material> list)
        {
            _seenIds.Clear();
            // The HashSet Add returning false marks a repeat; the first occurrence of each id is
            // kept in its place.
            list.RemoveAll(m => m == null || !_seenIds.Add(m.GetInstanceID()));
            _seenIds.Clear();
        }

        private static void LogEquip(string via, string item, ItemDrop.ItemData.ItemType type, int notSeeded)
        {
            // At most LinesPerMinute equip lines per wall-clock minute.
            float now = UnityEngine.Time.realtimeSinceStartup;
            // The window restarts on the first call more than 60 seconds after the last restart;
            // calls beyond the cap are counted but print nothing.
            if (now - _windowStart > 60f) { _windowStart = now; _linesInWindow = 0; }
            // The post-increment means the 21st call in a window is the first one that is
            // silenced.
            if (_linesInWindow++ >= LinesPerMinute) return;
            var baseNames = new List<string>(_seen.Count);
            foreach (Material m in _seen) baseNames.Add(Names.MaterialBase(m.name, out _));

            var log = ShaderHelperPlugin.Log;
            log.LogInfo(
                $"[Equip] {via} '{item}' ({type}): {_seen.Count} material(s), "
                + (SeedDone ? $"{notSeeded} not in the world-load seed" : "seed not built yet")
                + "; " + MaterialLine.PrefabCheck(item, baseNames));

            int emitted = 0;
            foreach (Material m in _seen)
            {
                // Reports the remaining count, including materials whose description was null.
                if (emitted >= NamesPerLine) { log.LogInfo("[Equip]   ... " + (_seen.Count - emitted) + " more"); break; }
                string line;
                try { line = MaterialLine.Describe(m); }
                catch (Exception e) { line = "'" + m.name + "' not describable: " + e.GetType().Name; }
                // Null from Describe means there is nothing to print, and it does not use up one
                // of the NamesPerLine slots.
                if (line != null) { emitted++; log.LogInfo("[Equip]   " + line); }
            }
        }

        internal static string Summary()
        {
            var sb = new System.Text.StringBuilder(
                $"equipment: seed {_seedPrefabs} prefab(s) -> {_seeded.Count} material(s) [");
            bool first = true;
            foreach (KeyValuePair<ItemDrop.ItemData.ItemType, int> kv in _seedPrefabsByType)
            {
                sb.Append(first ? "" : " ").Append(kv.Key).Append('=').Append(kv.Value);
                first = false;
            }

            sb.Append($"]; equip hooks (calls): AttachItem={_hookItem} AttachArmor={_hookArmor} "
                + $"non-equipment skipped={_hookSkipped}, "
                + $"{_attached.Count} distinct material(s) recorded, {_hookOnlyIds.Count} distinct not in the seed");
            return sb.ToString();
        }
    }

    /// <summary>
    /// The equipment-type set: the item types that are worn or held, so whose materials can
    /// sit on a character rather than only in an inventory.
    /// </summary>
    internal static class EquipmentTypes
    {
        internal static bool IsEquipment(ItemDrop.ItemData.ItemType t)
        {
            switch (t)
            {
                case ItemDrop.ItemData.ItemType.OneHandedWeapon:
                case ItemDrop.ItemData.ItemType.Bow:
                case ItemDrop.ItemData.ItemType.Shield:
                case ItemDrop.ItemData.ItemType.Helmet:
                case ItemDrop.ItemData.ItemType.Chest:
                case ItemDrop.ItemData.ItemType.Legs:
                case ItemDrop.ItemData.ItemType.Hands:
                case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
                case ItemDrop.ItemData.ItemType.Torch:
                case ItemDrop.ItemData.ItemType.Shoulder:
                case ItemDrop.ItemData.ItemType.Utility:
                case ItemDrop.ItemData.ItemType.Tool:
                case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
                case ItemDrop.ItemData.ItemType.Trinket:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>The prefab's item type, false when there is no ItemDrop or no readable data.</summary>
        internal static bool TryGetType(GameObject prefab, out ItemDrop.ItemData.ItemType type)
        {
            type = ItemDrop.ItemData.ItemType.None;
            if (prefab == null) return false;
            try
            {
                ItemDrop drop = prefab.GetComponent<ItemDrop>();
                ItemDrop.ItemData.SharedData shared = drop != null ? drop.m_itemData?.m_shared : null;
                if (shared == null) return false;
                type = shared.m_itemType;
                return true;
            }
            catch (Exception) { return false; }
        }
    }
}
