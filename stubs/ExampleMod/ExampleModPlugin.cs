// The example world's mod, part of the stand-in world: it loads its bundles (one from a file beside the DLL,
// one embedded in the DLL, read from a stream), adds its items and pieces to the game's registries as mods do
// (prefixes on ObjectDB.Awake and ZNetScene.Awake), and puts its screen effect on each camera.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace ExampleMod
{
    [BepInPlugin("example.coolmod", "ExampleMod", "1.0.0")]
    public sealed class ExampleModPlugin : BaseUnityPlugin
    {
        static readonly List<GameObject> _prefabs = new List<GameObject>();
        static Material _screenMaterial;

        void Awake()
        {
            var fromFile = AssetBundle.LoadFromFile(Path.Combine(Paths.PluginPath, "ExampleMod", "coolmod_assets"));
            AssetBundle embedded;
            using (var s = typeof(ExampleModPlugin).Assembly.GetManifestResourceStream("ExampleMod.coolmod_embedded"))
                embedded = AssetBundle.LoadFromStream(s);
            foreach (var bundle in new[] { fromFile, embedded })
            {
                if (bundle == null) continue;
                foreach (var name in bundle.GetAllAssetNames().Where(n => n.EndsWith(".prefab")))
                    _prefabs.Add(bundle.LoadAsset<GameObject>(name));
                _screenMaterial = _screenMaterial ?? bundle.LoadAsset<Material>("CoolScreen_mat");
            }
            new Harmony("example.coolmod").PatchAll(typeof(ExampleModPlugin).Assembly);
            Logger.LogInfo("loaded " + _prefabs.Count + " prefab(s)");
        }

        [HarmonyPatch(typeof(ObjectDB), "Awake")]
        static class RegisterItems
        {
            static void Prefix(ObjectDB __instance) =>
                __instance.m_items.AddRange(_prefabs.Where(p => p.GetComponent<ItemDrop>() != null && !__instance.m_items.Contains(p)));
        }

        [HarmonyPatch(typeof(ZNetScene), "Awake")]
        static class RegisterPrefabs
        {
            static void Prefix(ZNetScene __instance) =>
                __instance.m_prefabs.AddRange(_prefabs.Where(p => !__instance.m_prefabs.Contains(p)));
        }

        void Update()
        {
            foreach (var cam in Camera.allCameras)
                if (cam.GetComponent<ScreenTint>() == null) cam.gameObject.AddComponent<ScreenTint>().m_material = _screenMaterial;
        }
    }

    /// <summary>A screen effect: draws the camera image through its material.</summary>
    public sealed class ScreenTint : MonoBehaviour
    {
        public Material m_material;

        void OnRenderImage(RenderTexture source, RenderTexture destination) { }
    }
}
