// Stand-in for Jotunn (the Valheim modding library): its minimap manager, which draws the map overlays that
// mods paint into one texture with its compose material. Only the members ShaderHelper reaches by reflection
// (_instance, Overlays with their OverlayTex, SetupOverlays, DrawOverlay, DrawLayer, ComposeOverlayMaterial), and
// OpenMap, the stand-in's own entry for the host (the player opens the map). The overlays and the compose
// material come from the world's BepInEx/plugins/Jotunn/jotunn_minimap bundle.
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using BepInEx;
using UnityEngine;

namespace Jotunn.Managers
{
    public class MinimapManager : MonoBehaviour
    {
        /// <summary>One map overlay: the texture mods paint into (RGBA32, no mips, CPU-readable).</summary>
        public class MapOverlay
        {
            public Texture2D OverlayTex;
        }

        private static MinimapManager _instance;
        private readonly Dictionary<string, MapOverlay> Overlays = new Dictionary<string, MapOverlay>();
        private Material ComposeOverlayMaterial;
        private Texture2D _composed;

        /// <summary>Stand-in entry: the map opens; the overlays are set up once, then redrawn. Returns the composed texture.</summary>
        public static Texture2D OpenMap()
        {
            if (_instance == null)
            {
                _instance = new GameObject("Jotunn MinimapManager").AddComponent<MinimapManager>();
                _instance.SetupOverlays();
            }
            _instance.StartCoroutine(_instance.DrawOverlay(_instance._composed));
            return _instance._composed;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void SetupOverlays()
        {
            var bundle = AssetBundle.LoadFromFile(Path.Combine(Paths.PluginPath, "Jotunn", "jotunn_minimap"));
            ComposeOverlayMaterial = bundle.LoadAllAssets<Material>().First();
            foreach (var tex in bundle.LoadAllAssets<Texture2D>())
                Overlays[tex.name] = new MapOverlay { OverlayTex = tex };
            var first = Overlays.Values.First().OverlayTex;
            _composed = new Texture2D(first.width, first.height, TextureFormat.RGBA32, false) { name = "MapOverlays" };
        }

        /// <summary>Clears the destination, draws every overlay into it, then waits a frame.</summary>
        private IEnumerator DrawOverlay(Texture2D dest)
        {
            dest.SetPixels32(new Color32[dest.width * dest.height]);
            foreach (var overlay in Overlays.Values)
                DrawLayer(overlay.OverlayTex, dest, ComposeOverlayMaterial);
            yield return null;
        }

        /// <summary>The GPU blit through the compose material: the layer blended over the destination
        /// (src x a + dest x (1 - a)); a shader this renderer can't draw comes out pink.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void DrawLayer(Texture2D layer, Texture2D dest, Material mat, RenderTextureFormat format = RenderTextureFormat.ARGB32)
        {
            var src = layer.GetPixels32();
            var dst = dest.GetPixels32();
            for (int i = 0; i < dst.Length; i++)
            {
                Color s = src[i], d = dst[i];
                dst[i] = mat.shader.isSupported ? s * s.a + d * (1f - s.a) : Color.magenta;
            }
            dest.SetPixels32(dst);
        }
    }
}
