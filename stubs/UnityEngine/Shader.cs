// Stand-in for the Unity engine: Shader, Material, Texture, Texture2D, the rendering enums and keyword types.
// A Shader holds its name, properties (name, type, default), passes per sub-shader, keywords, queue and
// isSupported (false = what the Mac renderer can't draw: pink; such a shader has the error shader's sub-shaders
// and passes). A Material holds its shader and per-property
// values; HasProperty and the getters follow the current shader.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Unity.Collections;
using UnityEngine.Experimental.Rendering;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public sealed class Shader : Object
    {
        internal sealed class Property
        {
            public string Name;
            public ShaderPropertyType Type;
            public Vector4 Default;
            public string TextureDefault = "white";
        }

        internal readonly List<Property> Properties = new List<Property>();
        internal int[] Passes = { 1 };
        internal readonly List<string> Keywords = new List<string>();
        internal bool Supported = true;
        internal int Queue = 2000;

        internal Shader(string name) { this.name = name; }

        /// <summary>The first live shader of that name, in load order.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static Shader Find(string name) => Named(name);

        static Shader Named(string name) => Resources.FindObjectsOfTypeAll<Shader>().FirstOrDefault(s => s.name == name);

        public bool isSupported => Supported;
        public int renderQueue => Queue;
        /// <summary>An unsupported shader runs as Unity's error shader: its compiled sub-shaders are the error shader's.</summary>
        int[] Compiled => Supported ? Passes : (Named("Hidden/InternalErrorShader")?.Passes ?? Passes);
        public int subshaderCount => Compiled.Length;
        public int passCount => Compiled.Length == 0 ? 0 : Compiled[0];
        public int GetPassCountInSubshader(int subshaderIndex) => Compiled[subshaderIndex];
        public LocalKeywordSpace keywordSpace => new LocalKeywordSpace(Keywords.ToArray());

        public int GetPropertyCount() => Properties.Count;
        public string GetPropertyName(int index) => Properties[index].Name;
        public ShaderPropertyType GetPropertyType(int index) => Properties[index].Type;
        public float GetPropertyDefaultFloatValue(int index) => Properties[index].Default.x;
        public Vector4 GetPropertyDefaultVectorValue(int index) => Properties[index].Default;
        public string GetPropertyTextureDefaultName(int index) => Properties[index].TextureDefault;
        public int FindPropertyIndex(string propertyName) => Properties.FindIndex(p => p.Name == propertyName);

        internal Property FindProperty(string property, params ShaderPropertyType[] types) =>
            Properties.FirstOrDefault(p => p.Name == property && (types.Length == 0 || types.Contains(p.Type)));
    }

    public enum MaterialPropertyType { Float, Int, Vector, Matrix, Texture, ConstantBuffer, ComputeBuffer }

    public class Material : Object
    {
        Shader _shader;
        int _queue = -1;
        readonly Dictionary<string, Vector4> _vectors = new Dictionary<string, Vector4>();
        readonly Dictionary<string, Texture> _textures = new Dictionary<string, Texture>();
        readonly Dictionary<string, Vector4> _scaleOffset = new Dictionary<string, Vector4>();
        readonly List<string> _keywords = new List<string>();

        public Material(Shader shader) { _shader = shader; name = ""; }

        public Material(Material source)
        {
            _shader = source._shader;
            name = source.name;
            CopyAll(source);
        }

        public Shader shader
        {
            get => _shader;
            [MethodImpl(MethodImplOptions.NoInlining)]
            set => _shader = value;
        }

        public int renderQueue
        {
            get => _queue >= 0 ? _queue : _shader != null ? _shader.renderQueue : 2000;
            set => _queue = value;
        }

        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }

        public string[] shaderKeywords
        {
            get => _keywords.ToArray();
            set { _keywords.Clear(); _keywords.AddRange((value ?? new string[0]).Distinct()); }
        }

        /// <summary>The enabled keywords that the current shader declares.</summary>
        public LocalKeyword[] enabledKeywords =>
            _keywords.Where(k => _shader != null && _shader.Keywords.Contains(k)).Select(k => new LocalKeyword(_shader, k)).ToArray();

        public void EnableKeyword(string keyword) { if (!_keywords.Contains(keyword)) _keywords.Add(keyword); }
        public void DisableKeyword(string keyword) => _keywords.Remove(keyword);
        public bool IsKeywordEnabled(string keyword) => _keywords.Contains(keyword);

        public bool HasProperty(string property) => _shader != null && _shader.FindProperty(property) != null;

        Vector4 Value(string property)
        {
            if (_vectors.TryGetValue(property, out var v)) return v;
            var p = _shader?.FindProperty(property);
            return p != null ? p.Default : Vector4.zero;
        }

        public float GetFloat(string property) => Value(property).x;
        public Color GetColor(string property) => Value(property);
        public Vector4 GetVector(string property) => Value(property);
        public void SetFloat(string property, float value) => _vectors[property] = new Vector4(value, 0, 0, 0);
        public void SetInt(string property, int value) => SetFloat(property, value);
        public void SetColor(string property, Color value) => _vectors[property] = value;
        public void SetVector(string property, Vector4 value) => _vectors[property] = value;

        public Texture GetTexture(string property) => _textures.TryGetValue(property, out var t) && t ? t : null;
        public void SetTexture(string property, Texture value) => _textures[property] = value;

        Vector4 ScaleOffset(string property) => _scaleOffset.TryGetValue(property, out var v) ? v : new Vector4(1, 1, 0, 0);
        public Vector2 GetTextureScale(string property) { var v = ScaleOffset(property); return new Vector2(v.x, v.y); }
        public Vector2 GetTextureOffset(string property) { var v = ScaleOffset(property); return new Vector2(v.z, v.w); }
        public void SetTextureScale(string property, Vector2 s) { var v = ScaleOffset(property); _scaleOffset[property] = new Vector4(s.x, s.y, v.z, v.w); }
        public void SetTextureOffset(string property, Vector2 o) { var v = ScaleOffset(property); _scaleOffset[property] = new Vector4(v.x, v.y, o.x, o.y); }

        /// <summary>The current shader's property names of that kind (colours count as vectors, ranges as floats).</summary>
        public string[] GetPropertyNames(MaterialPropertyType type)
        {
            if (_shader == null) return new string[0];
            return _shader.Properties.Where(p => Kind(p.Type) == type).Select(p => p.Name).ToArray();
        }

        static MaterialPropertyType Kind(ShaderPropertyType t) =>
            t == ShaderPropertyType.Texture ? MaterialPropertyType.Texture
            : t == ShaderPropertyType.Int ? MaterialPropertyType.Int
            : t == ShaderPropertyType.Color || t == ShaderPropertyType.Vector ? MaterialPropertyType.Vector
            : MaterialPropertyType.Float;

        /// <summary>Copies every stored value, keyword and the queue; the shader stays.</summary>
        public void CopyPropertiesFromMaterial(Material mat) => CopyAll(mat);

        void CopyAll(Material source)
        {
            _vectors.Clear(); foreach (var p in source._vectors) _vectors[p.Key] = p.Value;
            _textures.Clear(); foreach (var p in source._textures) _textures[p.Key] = p.Value;
            _scaleOffset.Clear(); foreach (var p in source._scaleOffset) _scaleOffset[p.Key] = p.Value;
            shaderKeywords = source.shaderKeywords;
            _queue = source._queue;
        }

        internal override Object CloneStandIn(Transform parent) => new Material(this) { name = name + "(Clone)" };
    }

    public class Texture : Object
    {
        public virtual int width { get; set; }
        public virtual int height { get; set; }
        public bool isReadable { get; internal set; } = true;
        /// <summary>
        /// Fixed in this stub whatever the texture's format, while Unity reports each texture's
        /// actual graphics format.
        /// </summary>
        public virtual GraphicsFormat graphicsFormat => GraphicsFormat.R8G8B8A8_SRGB;
    }

    public enum TextureFormat
    {
        Alpha8 = 1, ARGB4444, RGB24, RGBA32, ARGB32, RGB565, R16, DXT1, DXT5, RGBA4444, BGRA32, RHalf, RGHalf, RFloat, RGFloat,
        RGB9e5Float, BC6H, BC7, BC4, BC5, DXT1Crunched, ETC_RGB4, ETC_RGB4Crunched, ETC2_RGB, EAC_R, EAC_RG, RG16, R8, RG32, RGB48
    }
    public enum RenderTextureFormat { ARGB32 = 0, Depth = 1, ARGBHalf = 2, Default = 7, ARGBFloat = 11, R8 = 16 }

    public sealed class Texture2D : Texture
    {
        internal Color32[] Pixels;

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width;
            this.height = height;
            format = textureFormat;
            mipmapCount = mipChain ? 1 + (int)Math.Floor(Math.Log(Math.Max(Math.Max(width, height), 1), 2)) : 1;
            Pixels = new Color32[width * height];
        }

        public TextureFormat format { get; }
        public int mipmapCount { get; internal set; }

        /// <summary>A live view of the CPU copy: writes go straight into the texture.</summary>
        public NativeArray<T> GetRawTextureData<T>() where T : struct
        {
            if (!isReadable) throw new InvalidOperationException("Texture '" + name + "' is not readable.");
            // Only Color32 is accepted here, while Unity accepts any struct type whose size
            // divides the raw data evenly and reinterprets the bytes.
            if (typeof(T) != typeof(Color32)) throw new NotSupportedException("stand-in: raw data is Color32");
            return new NativeArray<T>((T[])(object)Pixels);
        }

        /// <summary>
        /// Throws InvalidOperationException when the texture is not readable, while Unity throws
        /// UnityException in that case.
        /// </summary>
        public Color32[] GetPixels32() { if (!isReadable) throw new InvalidOperationException("Texture '" + name + "' is not readable."); return (Color32[])Pixels.Clone(); }
        /// <summary>
        /// Has no readability check in this stub, whereas Unity throws when the texture is not
        /// readable.
        /// </summary>
        public void SetPixels32(Color32[] colors) => Array.Copy(colors, Pixels, Pixels.Length);

        /// <summary>
        /// Only drops readability in this stub: updateMipmaps is ignored and nothing is uploaded.
        /// In Unity, Apply uploads the pixels to the GPU and rebuilds the mip levels when asked.
        /// </summary>
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable)
        {
            if (makeNoLongerReadable) isReadable = false;
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum ShaderPropertyType { Color, Vector, Float, Range, Texture, Int }

    public struct LocalKeyword
    {
        /// <summary>
        /// Keeps only the name and ignores the shader, whereas Unity's LocalKeyword also records
        /// the keyword space and index it belongs to.
        /// </summary>
        internal LocalKeyword(Shader shader, string name) { this.name = name; }
        public string name { get; }
        public override string ToString() => name;
    }

    public struct LocalKeywordSpace
    {
        readonly string[] _names;
        internal LocalKeywordSpace(string[] names) { _names = names; }
        public string[] keywordNames => (string[])(_names ?? new string[0]).Clone();
    }

    public class CommandBuffer { }
}

namespace UnityEngine.Experimental.Rendering
{
    public enum GraphicsFormat { None = 0, R8G8B8A8_SRGB = 8, R8G8B8A8_UNorm = 4, R8G8B8_SRGB = 57 }
}

namespace Unity.Collections
{
    /// <summary>A view over managed storage; the stand-in's raw texture data is a live view of the pixels.</summary>
    public struct NativeArray<T> where T : struct
    {
        readonly T[] _items;
        public NativeArray(T[] items) { _items = items; }
        public int Length => _items?.Length ?? 0;
        public T this[int index] { get => _items[index]; set => _items[index] = value; }
        public T[] ToArray() => (T[])_items.Clone();
        public static void Copy(T[] src, int srcIndex, NativeArray<T> dst, int dstIndex, int length) => Array.Copy(src, srcIndex, dst._items, dstIndex, length);
        /// <summary>
        /// Copies dst.Length items and throws only if src is shorter, whereas Unity requires both
        /// lengths to match and throws otherwise.
        /// </summary>
        public static void Copy(NativeArray<T> src, T[] dst) => Array.Copy(src._items, dst, dst.Length);
    }
}

namespace UnityEngine
{
    public class RenderTexture : Texture { }
}
