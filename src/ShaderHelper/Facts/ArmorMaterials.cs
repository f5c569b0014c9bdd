/*
 * Gathers the armour materials named by item prefabs, keeping each one's instance id and base
 * name, so later checks can tell whether a material is one of them. Begin empties both sets before
 * a new gathering, AddFrom takes one prefab at a time, and Contains answers from whatever has been
 * gathered.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace ShaderHelper.Facts
{
    internal static class ArmorMaterials
    {
        private static readonly HashSet<int> _ids = new HashSet<int>();
        private static readonly HashSet<string> _names = new HashSet<string>(StringComparer.Ordinal);
        internal static int Count => _ids.Count;

        internal static void Begin() { _ids.Clear(); _names.Clear(); }

        internal static void AddFrom(GameObject prefab)
        {
            try
            {
                var drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                Material m = drop != null ? drop.m_itemData?.m_shared?.m_armorMaterial : null;
                if (m == null) return;
                _ids.Add(m.GetInstanceID());
                _names.Add(Names.MaterialBase(m.name, out _));
            }
            catch (Exception e) { ShaderHelperPlugin.Log.LogDebug($"[Equip] armour material skipped a prefab: {e.GetType().Name}"); }
        }

        /// <summary>
        /// Base-name matching is used only when copy is true; otherwise only the exact instance id
        /// counts.
        /// </summary>
        internal static bool Contains(int id, string baseName, bool copy)
            => _ids.Contains(id) || (copy && _names.Contains(baseName));
    }
}
