using System;
using System.Collections.Generic;
using System.Diagnostics;
using BepInEx.Logging;
using ShaderHelper.Diagnostics;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace ShaderHelper.Facts
{
    // the equipment fact, seeded once per world load from the item prefabs and extended by the attach hooks
    internal static class EquipmentMaterials
    {
        /// <summary>
        /// False from BeginSeed until EndSeed. While false, RecordEquip still counts materials
        /// missing from the seed but adds none to _hookOnlyIds, and the log line says the seed is
        /// not built yet.
        /// </summary>
        internal static bool SeedDone { get; private set; }

        /// <summary>
        /// True when either the world-load seed or the attach hooks hold the material. A name match
        /// counts only for copies (see MaterialSet.Contains).
        /// </summary>
        internal static bool Contains(int id, string baseName, bool copy) =>
            _seeded.Contains(id, baseName, copy) || _attached.Contains(id, baseName, copy);

        // the world-load seed of equipment prefabs, and what the AttachItem/AttachArmor hooks recorded
        private static readonly MaterialSet _seeded = new MaterialSet();
        private static readonly MaterialSet _attached = new MaterialSet();
        private static readonly Dictionary<ItemDrop.ItemData.ItemType, int> _seedPrefabsByType = new Dictionary<ItemDrop.ItemData.ItemType, int>();
        private static int _seedPrefabs;
        /// <summary>
        /// never reset by BeginSeed, so these hook counters, _attached and _hookOnlyIds keep
        /// growing across world loads while the seed starts over
        /// </summary>
        private static int _hookItem, _hookArmor, _hookSkipped;
        // hook-attached materials that no seed ever saw (gear that only exists on a player), and a
        // per-minute cap on the per-event log line so equip churn cannot flood it
        private static readonly HashSet<int> _hookOnlyIds = new HashSet<int>();
        private const int LinesPerMinute = 20;
        private const int NamesPerLine = 8;
        private static int _linesInWindow;
        private static float _windowStart;

        /// <summary>
        /// clears only the seed half; what the attach hooks recorded survives into the next world
        /// </summary>
        internal static void BeginSeed()
        {
            _seeded.Clear();
            _seedPrefabsByType.Clear();
            _seedPrefabs = 0;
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
                ItemDrop.ItemData.ItemType type;
                // prefabs without ItemDrop shared data, or of a non-equipment type, add nothing
                // and are not counted
                if (!EquipmentTypes.TryGetType(prefab, out type)) return;
                if (!EquipmentTypes.IsEquipment(type)) return;
                _seeded.AddFrom(prefab);
                ++_seedPrefabs;
                int n;
                // TryGetValue leaves n at 0 for a type not seen yet, so the first prefab of a type
                // writes 1
                _seedPrefabsByType.TryGetValue(type, out n);
                _seedPrefabsByType[type] = n + 1;
            }
            catch (Exception ex)
            {
                ShaderHelperPlugin.Log.LogDebug("[Equip] seed skipped a prefab: " + ex.GetType().Name + ": " + ex.Message);
            }
        }

        internal static void EndSeed() => SeedDone = true;

        // called from the equipment attach hooks: records the attached instances' materials and renderers,
        // feeds the authored-shader fact and logs what the world-load seed did not hold
        internal static void RecordEquip(IReadOnlyList<GameObject> instances, int itemHash, string via)
        {
            long started = Stopwatch.GetTimestamp();
            try
            {
                GameObject prefab = null;
                // a null ObjectDB or a failing lookup leaves prefab null, which TryGetType
                // rejects, so it lands in _hookSkipped
                try { prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(itemHash) : null; }
                catch (Exception) { /* an unknown hash is the same skip as a non-equipment one */ }

                ItemDrop.ItemData.ItemType type;
                if (!EquipmentTypes.TryGetType(prefab, out type) || !EquipmentTypes.IsEquipment(type))
                {
                    ++_hookSkipped;
                    return;
                }

                // any caller tag other than "AttachArmor" counts as AttachItem
                if (via == "AttachArmor") ++_hookArmor; else ++_hookItem;
                // _seen is one static buffer shared by every call. It is cleared here and again in
                // finally, so a throw cannot leave materials behind for the next call; the method
                // is not reentrant.
                _seen.Clear();
                foreach (var instance in instances)
                {
                    try
                    {
                        if (instance == null) continue;
                        _attached.AddFrom(instance, _seen);
                        RendererKinds.RecordUnder(instance);
                    }
                    catch (Exception ex)
                    {
                        ShaderHelperPlugin.Log.LogDebug("[Equip] " + via + " skipped an instance: " + ex.GetType().Name + ": " + ex.Message);
                    }
                }

                // AddFrom appends every material slot, repeats included, so duplicates go before
                // the capture and the count below. A material shared by two instances then counts
                // once.
                Distinct(_seen);
                // the same recording feeds the authored-shader fact, for materials that are not vanilla
                foreach (var mat in _seen)
                {
                    string boundName = AuthoredShader.ReadBound(mat);
                    bool copy;
                    string baseName = Names.MaterialBase(mat.name, out copy);
                    if (boundName != null && !VanillaBaseline.IsVanillaMaterial(baseName))
                        AuthoredShader.Capture(mat.GetInstanceID(), baseName, copy, boundName, AuthoredShader.ReadBoundId(mat));
                }

                int notSeeded = 0;
                foreach (var mat in _seen)
                {
                    bool copy;
                    string baseName = Names.MaterialBase(mat.name, out copy);
                    // a runtime copy has its own instance id. The copy flag lets it match the seed
                    // by its suffix-stripped name.
                    if (_seeded.Contains(mat.GetInstanceID(), baseName, copy)) continue;
                    ++notSeeded;
                    // before EndSeed every material looks unseeded, so only post-seed misses are
                    // kept as hook-only
                    if (SeedDone) _hookOnlyIds.Add(mat.GetInstanceID());
                }

                // prefab is non-null here, because TryGetType returned true for it
                LogEquip(via, prefab.name, type, notSeeded);
            }
            finally
            {
                _seen.Clear();
                // elapsed Stopwatch ticks, added on the skip path and on a throw as well
                WorkMeter.Add(Stopwatch.GetTimestamp() - started);
            }
        }

        // drops nulls and repeated materials (attached instances may share one). _seenIds is borrowed per
        // call and left empty
        private static void Distinct(List<Material> list)
        {
            _seenIds.Clear();
            list.RemoveAll(m => m == null || !_seenIds.Add(m.GetInstanceID()));
            _seenIds.Clear();
        }

        /// <summary>
        /// This scratch list is shared by RecordEquip and LogEquip, which must run in that order
        /// and on one thread.
        /// </summary>
        private static readonly List<Material> _seen = new List<Material>();
        private static readonly HashSet<int> _seenIds = new HashSet<int>();

        // one rate-limited line per attachment with a PrefabCheck on the material names, then up to eight
        // described materials
        private static void LogEquip(string via, string item, ItemDrop.ItemData.ItemType type, int notSeeded)
        {
            float now = Time.realtimeSinceStartup;
            // a fixed window reset by the first call more than 60 s after the last reset, not a
            // sliding one. A 21st call inside the window logs nothing.
            if (now - _windowStart > 60f) { _windowStart = now; _linesInWindow = 0; }
            if (_linesInWindow++ >= LinesPerMinute) return;

            var names = new List<string>(_seen.Count);
            foreach (var m in _seen) { bool copy; names.Add(Names.MaterialBase(m.name, out copy)); }

            var log = ShaderHelperPlugin.Log;
            log.LogInfo(string.Format("[Equip] {0} '{1}' ({2}): {3} material(s), ", via, item, type, _seen.Count)
                + (SeedDone ? notSeeded.ToString() + " not in the world-load seed" : "seed not built yet")
                + "; " + MaterialLine.PrefabCheck(item, names));

            int n = 0, at = 0;
            foreach (var m in _seen)
            {
                // e.g. 12 describable materials give 8 described lines, then "... 4 more"; the rest
                // is counted from the list position, so dropped descriptions are not counted again
                if (n >= NamesPerLine) { log.LogInfo(string.Format("[Equip]   ... {0} more", _seen.Count - at)); break; }
                at++;
                string line;
                try { line = MaterialLine.Describe(m); }
                catch (Exception ex) { line = "'" + m.name + "' not describable: " + ex.GetType().Name; }
                // a null description is dropped and does not use one of the eight slots
                if (line != null) { ++n; log.LogInfo("[Equip]   " + line); }
            }
        }

        // printed next to the encounter summary
        internal static string Summary()
        {
            var sb = new System.Text.StringBuilder(string.Format("equipment: seed {0} prefab(s) -> {1} material(s) [", _seedPrefabs, _seeded.Count));
            bool first = true;
            // types appear in dictionary enumeration order, with no sorting
            foreach (var kv in _seedPrefabsByType)
            {
                sb.Append(first ? "" : " ").Append(kv.Key).Append('=').Append(kv.Value);
                first = false;
            }
            sb.Append(string.Format("]; equip hooks (calls): AttachItem={0} AttachArmor={1} non-equipment skipped={2}, ", _hookItem, _hookArmor, _hookSkipped)
              + string.Format("{0} distinct material(s) recorded, {1} distinct not in the seed", _attached.Count, _hookOnlyIds.Count));
            return sb.ToString();
        }
    }

    // item types whose prefabs are worn or held gear; materials, consumables, ammo, trophies and the like are not
    internal static class EquipmentTypes
    {
        internal static bool IsEquipment(ItemDrop.ItemData.ItemType type)
        {
            switch (type)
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

        internal static bool TryGetType(GameObject prefab, out ItemDrop.ItemData.ItemType type)
        {
            type = default;
            if (prefab == null) return false;
            try
            {
                var drop = prefab.GetComponent<ItemDrop>();
                var shared = drop != null ? drop.m_itemData?.m_shared : null;
                if (shared == null) return false;
                type = shared.m_itemType;
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
