/*
 * Collects the materials of build-piece prefabs into one MaterialSet and counts the prefabs they
 * came from. Begin clears both before a pass, AddFrom is called once per prefab, and Contains and
 * Summary read the result.
 */
using System;
using UnityEngine;

namespace ShaderHelper.Facts
{
    // materials of build pieces (prefabs carrying a Piece), seeded alongside the equipment set and read the
    // same way EquipmentMaterials is
    internal static class PieceMaterials
    {
        private static readonly MaterialSet _set = new MaterialSet();
        private static int _prefabs;

        internal static bool Contains(int id, string baseName, bool copy) => _set.Contains(id, baseName, copy);

        internal static void Begin()
        {
            _set.Clear();
            _prefabs = 0;
        }

        internal static void AddFrom(GameObject prefab)
        {
            try
            {
                // Prefabs without a Piece component are skipped silently and not counted.
                if (prefab == null || prefab.GetComponent<Piece>() == null) return;
                _set.AddFrom(prefab);
                ++_prefabs;
            }
            catch (Exception ex)
            {
                // A failing prefab is only logged at debug level, so the rest of the pass still
                // runs.
                ShaderHelperPlugin.Log.LogDebug("[Pieces] skipped a prefab: " + ex.GetType().Name + ": " + ex.Message);
            }
        }

        /// <summary>
        /// The material count is distinct instance ids, not base names.
        /// </summary>
        internal static string Summary() => string.Format("pieces: {0} prefab(s) -> {1} material(s)", _prefabs, _set.Count);
    }
}
