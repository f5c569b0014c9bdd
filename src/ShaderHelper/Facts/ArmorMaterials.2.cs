using System;
using System.Collections.Generic;
using UnityEngine;

namespace ShaderHelper.Facts;

// The armour materials of item prefabs, collected by instance id and by base name.
internal static class ArmorMaterials
{
    private static readonly HashSet<int> _ids = new HashSet<int>();
    private static readonly HashSet<string> _names = new HashSet<string>(StringComparer.Ordinal);

    internal static int Count => _ids.Count;

    // Begins a registry walk.
    internal static void Begin() { _ids.Clear(); _names.Clear(); }

    internal static void AddFrom(GameObject prefab)
    {
        try
        {
            var drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            var mat = drop != null ? drop.m_itemData?.m_shared?.m_armorMaterial : null;
            if (mat == null) return;
            _ids.Add(mat.GetInstanceID());
            // Only the base name is kept, so copies of the material can match later.
            _names.Add(Names.MaterialBase(mat.name, out _));
        }
        catch (Exception ex)
        {
            ShaderHelperPlugin.Log.LogDebug("[Equip] armour material skipped a prefab: " + ex.GetType().Name);
        }
    }

    // A copy matches by its base name; anything else only by its own instance id.
    internal static bool Contains(int id, string baseName, bool copy)
        => _ids.Contains(id) || (copy && _names.Contains(baseName));
}
