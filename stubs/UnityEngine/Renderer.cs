// Stand-in for the Unity engine: renderers (holding their materials), Camera, ParticleSystem and its modules,
// MaterialPropertyBlock, Gradient.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class Renderer : Component
    {
        Material[] _shared = new Material[0];
        HashSet<Material> _owned = new HashSet<Material>();

        public bool enabled { get; set; } = true;

        public Material[] sharedMaterials
        {
            get => (Material[])_shared.Clone();
            set => _shared = (Material[])(value ?? new Material[0]).Clone();
        }

        public Material sharedMaterial
        {
            get => _shared.Length > 0 ? _shared[0] : null;
            set { if (_shared.Length == 0) _shared = new Material[1]; _shared[0] = value; }
        }

        /// <summary>Per-renderer copies named "&lt;name&gt; (Instance)", made for each material this renderer does not own yet.</summary>
        public Material[] materials
        {
            get
            {
                for (int i = 0; i < _shared.Length; i++)
                {
                    var m = _shared[i];
                    if (m == null || _owned.Contains(m)) continue;
                    _shared[i] = new Material(m) { name = m.name + " (Instance)" };
                    _owned.Add(_shared[i]);
                }
                return (Material[])_shared.Clone();
            }
            set => sharedMaterials = value;
        }

        public Material material
        {
            get { var all = materials; return all.Length > 0 ? all[0] : null; }
            set => sharedMaterial = value;
        }

        public void GetSharedMaterials(List<Material> m) { m.Clear(); m.AddRange(_shared); }

        /// <summary>
        /// Always a unit box centred on the transform's position in this stub, whereas Unity gives
        /// the world-space box around what the renderer actually draws.
        /// </summary>
        public Bounds bounds => new Bounds(transform.position, Vector3.one);

        /// <summary>Nothing sets a block on a stand-in renderer, so it never has one.</summary>
        public bool HasPropertyBlock() => false;
        public void GetPropertyBlock(MaterialPropertyBlock properties) => properties.Clear();

        internal override void AfterClone() { _shared = (Material[])_shared.Clone(); _owned = new HashSet<Material>(); }
    }

    public class MeshRenderer : Renderer { }
    public class SkinnedMeshRenderer : Renderer { }
    public class TrailRenderer : Renderer { }
    public class LineRenderer : Renderer { }

    public enum ParticleSystemRenderMode { Billboard, Stretch, HorizontalBillboard, VerticalBillboard, Mesh, None }

    public class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode { get; set; }
        public float lengthScale { get; set; } = 2f;
        public float velocityScale { get; set; }
        public Material trailMaterial { get; set; }
    }

    public class Camera : Behaviour
    {
        public static Camera[] allCameras => Resources.FindObjectsOfTypeAll<Camera>().Where(c => c.isActiveAndEnabled).ToArray();
        public static Camera main => allCameras.FirstOrDefault(c => c.tag == "MainCamera");
    }

    public sealed class MaterialPropertyBlock
    {
        readonly Dictionary<string, Color> _colors = new Dictionary<string, Color>();
        public void Clear() => _colors.Clear();
        public void SetColor(string name, Color value) => _colors[name] = value;
        /// <summary>Colour.clear when unset.</summary>
        public Color GetColor(string name) => _colors.TryGetValue(name, out var c) ? c : Color.clear;
    }

    public struct GradientColorKey
    {
        public Color color;
        public float time;
        public GradientColorKey(Color col, float time) { color = col; this.time = time; }
    }

    public struct GradientAlphaKey
    {
        public float alpha, time;
        public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; }
    }

    public class Gradient
    {
        public GradientColorKey[] colorKeys { get; set; } = { new GradientColorKey(Color.white, 0), new GradientColorKey(Color.white, 1) };
        public GradientAlphaKey[] alphaKeys { get; set; } = { new GradientAlphaKey(1, 0), new GradientAlphaKey(1, 1) };

        /// <summary>Linear interpolation between the keys around t.</summary>
        public Color Evaluate(float t)
        {
            var c = Lerp(colorKeys.Select(k => (k.time, new Vector4(k.color.r, k.color.g, k.color.b, 0))).ToArray(), t);
            var a = Lerp(alphaKeys.Select(k => (k.time, new Vector4(k.alpha, 0, 0, 0))).ToArray(), t);
            return new Color(c.x, c.y, c.z, a.x);
        }

        static Vector4 Lerp((float time, Vector4 v)[] keys, float t)
        {
            if (keys.Length == 0) return new Vector4(1, 1, 1, 1);
            var sorted = keys.OrderBy(k => k.time).ToArray();
            if (t <= sorted[0].time) return sorted[0].v;
            for (int i = 1; i < sorted.Length; i++)
            {
                if (t > sorted[i].time) continue;
                var (t0, a) = sorted[i - 1];
                var (t1, b) = sorted[i];
                float f = t1 > t0 ? (t - t0) / (t1 - t0) : 1;
                return new Vector4(a.x + (b.x - a.x) * f, a.y + (b.y - a.y) * f, a.z + (b.z - a.z) * f, a.w + (b.w - a.w) * f);
            }
            return sorted[sorted.Length - 1].v;
        }
    }

    public enum ParticleSystemGradientMode { Color, Gradient, TwoColors, TwoGradients, RandomColor }

    public sealed class ParticleSystem : Component
    {
        internal bool Emitting = true;
        internal float RateMultiplier = 1f, SizeMultiplier = 1f;
        internal MinMaxGradient StartColor = new MinMaxGradient(Color.white);
        internal bool ColorOverLifetimeEnabled;
        internal MinMaxGradient ColorOverLifetime = new MinMaxGradient(new Gradient());

        /// <summary>Live particles; the host sets it when the system plays.</summary>
        public int particleCount { get; set; }
        /// <summary>
        /// The withChildren argument is ignored here, and this stub has no child systems, whereas
        /// Unity also checks child systems when it is true.
        /// </summary>
        public bool IsAlive(bool withChildren) => particleCount > 0 || Emitting;

        public EmissionModule emission => new EmissionModule(this);
        public MainModule main => new MainModule(this);
        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule(this);

        public struct EmissionModule
        {
            readonly ParticleSystem _ps;
            internal EmissionModule(ParticleSystem ps) { _ps = ps; }
            public bool enabled { get => _ps.Emitting; set => _ps.Emitting = value; }
            public float rateOverTimeMultiplier { get => _ps.RateMultiplier; set => _ps.RateMultiplier = value; }
        }

        public struct MainModule
        {
            readonly ParticleSystem _ps;
            internal MainModule(ParticleSystem ps) { _ps = ps; }
            public MinMaxGradient startColor { get => _ps.StartColor; set => _ps.StartColor = value; }
            public float startSizeMultiplier { get => _ps.SizeMultiplier; set => _ps.SizeMultiplier = value; }
        }

        public struct ColorOverLifetimeModule
        {
            readonly ParticleSystem _ps;
            internal ColorOverLifetimeModule(ParticleSystem ps) { _ps = ps; }
            public bool enabled { get => _ps.ColorOverLifetimeEnabled; set => _ps.ColorOverLifetimeEnabled = value; }
            public MinMaxGradient color { get => _ps.ColorOverLifetime; set => _ps.ColorOverLifetime = value; }
        }

        public struct MinMaxGradient
        {
            public MinMaxGradient(Color color) : this() { mode = ParticleSystemGradientMode.Color; this.color = color; colorMax = color; }
            public MinMaxGradient(Gradient gradient) : this() { mode = ParticleSystemGradientMode.Gradient; this.gradient = gradient; gradientMax = gradient; }
            public MinMaxGradient(Color min, Color max) : this() { mode = ParticleSystemGradientMode.TwoColors; colorMin = min; colorMax = max; color = max; }
            public ParticleSystemGradientMode mode { get; set; }
            public Gradient gradient { get; set; }
            public Gradient gradientMin { get; set; }
            public Gradient gradientMax { get; set; }
            /// <summary>
            /// Kept apart from colorMax in this stub, so setting one leaves the other unchanged. In
            /// Unity, color and colorMax are the same stored value, as are gradient and
            /// gradientMax.
            /// </summary>
            public Color color { get; set; }
            public Color colorMin { get; set; }
            public Color colorMax { get; set; }
            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
        }
    }
}
