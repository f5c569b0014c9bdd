using System;
using UnityEngine;

namespace ShaderHelper.Facts
{
    /// <summary>
    /// Records the materials of building-piece prefabs for the current pass; Begin must run before
    /// a pass, since the set is only cleared there.
    /// </summary>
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
                // Prefabs without a Piece component are not building pieces and add nothing, not
                // even to the prefab count.
                if (prefab == null || prefab.GetComponent<Piece>() == null) return;
                _set.AddFrom(prefab, null);
                // Counted only after AddFrom succeeds, so a prefab that throws is skipped and not
                // counted.
                _prefabs++;
            }
            catch (Exception e)
            {
                ShaderHelperPlugin.Log.LogDebug($"[Pieces] skipped a prefab: {e.GetType().Name}: {e.Message}");
            }
        }

        internal static string Summary() => $"pieces: {_prefabs} prefab(s) -> {_set.Count} material(s)";
    }
}
