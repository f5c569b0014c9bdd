// Stand-in for the Unity engine: the stand-in's plain-text asset bundle format, read by AssetBundle.Load*,
// by StandIn.Engine.LoadBuiltins and by the stand-in AssetsTools.NET. One asset a block; indented lines belong
// to the block above them; '#' starts a comment line.
//
//   bundle <name>                      (optional, first; else the file name)
//   root <path prefix>                 (optional; asset paths are "<root>/<name>.<ext>", lower case; default "assets/<bundle>")
//   depends <bundle> ...               (optional; the bundles whose assets this one refers to by name)
//   shader <name>                      unsupported | queue N | passes N [N ...] (per sub-shader) | keywords K ...
//                                      | property <name> Color|Vector|Float|Range|Int|Texture [default: numbers or a texture name]
//   texture <name>                     size W H | format RGBA32 | mips N | unreadable | fill r g b a | pixel x y r g b a
//   material <name>                    shader <name> | float|int <prop> v | color|vector <prop> x y z w | texture <prop> <texture>
//                                      | scale|offset <prop> x y | keywords K ... | queue N
//   prefab <name>                      an object body:
//     renderer <Type> [Mat | Mat ...]  a renderer on this object (UnityEngine type name)
//     component <Type> [f.g=v; ...]    a component (UnityEngine or game type), with fields set by path (f.N.g: element N)
//     inactive | tag <tag> | position x y z
//     child <name>                     a child object; its body is indented below it
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using UnityEngine.Rendering;

namespace UnityEngine
{
    /// <summary>
    /// Parse only sorts lines into a tree by indentation, popping a stack until it meets a
    /// shallower line. It turns top-level lines into bundle settings or asset entries, and each
    /// entry's path is the root, the name with slashes made underscores, and the kind's extension,
    /// all lower case. For example, in bundle Props with no root line, texture ui/icon gets
    /// assets/props/ui_icon.png. Objects are made later by Asset.Get, which caches each one and
    /// turns a reference cycle into a FormatException through its Creating flag. Names inside
    /// blocks resolve through Ref: this bundle first, then loaded bundles listed under depends,
    /// then any live object. Prefab components are filled by reflection: SetPath creates missing
    /// inner objects and grows arrays, and Convert parses each value by its field type.
    /// </summary>
    public static class BundleFormat
    {
        public sealed class Line
        {
            public int Indent;
            public string Text;
            public int Number;
            public readonly List<Line> Body = new List<Line>();
            public string Word => Text.Split(' ')[0];
            public string Rest => Text.Length > Word.Length ? Text.Substring(Word.Length + 1).Trim() : "";
            public string[] Args => Rest.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        }

        public sealed class Asset
        {
            public string Kind, Name, Path;
            public Type Type;
            public Line Block;
            internal Object Created;
            internal bool Creating;

            internal Object Get(Contents c)
            {
                if (Created) return Created;
                if (Creating) throw new FormatException("asset '" + Name + "' refers to itself");
                Creating = true;
                try { Created = Create(this, c); }
                finally { Creating = false; }
                return Created;
            }
        }

        public sealed class Contents
        {
            public string BundleName;
            public readonly List<string> Depends = new List<string>();
            public readonly List<Asset> Assets = new List<Asset>();
            internal AssetBundle Bundle;

            internal Asset Find(string nameOrPath, Type type) =>
                Assets.FirstOrDefault(a => type.IsAssignableFrom(a.Type) &&
                    (string.Equals(a.Name, nameOrPath, StringComparison.OrdinalIgnoreCase) || string.Equals(a.Path, nameOrPath, StringComparison.OrdinalIgnoreCase)));

            internal List<Object> CreateAll() => Assets.Select(a => a.Get(this)).ToList();
        }

        static readonly Dictionary<string, (Type type, string ext)> Kinds = new Dictionary<string, (Type, string)>
        {
            ["shader"] = (typeof(Shader), "shader"),
            ["texture"] = (typeof(Texture2D), "png"),
            ["material"] = (typeof(Material), "mat"),
            ["prefab"] = (typeof(GameObject), "prefab"),
        };

        /// <summary>Reads the text into blocks; nothing is created until an asset is loaded.</summary>
        public static Contents Parse(string text, string fallbackName)
        {
            var roots = new List<Line>();
            var stack = new Stack<Line>();
            int number = 0;
            foreach (var raw in text.Replace("\r", "").Split('\n'))
            {
                number++;
                var trimmed = raw.Trim();
                if (trimmed.Length == 0 || trimmed.StartsWith("#")) continue;
                var line = new Line { Indent = raw.Length - raw.TrimStart().Length, Text = trimmed, Number = number };
                while (stack.Count > 0 && stack.Peek().Indent >= line.Indent) stack.Pop();
                (stack.Count > 0 ? stack.Peek().Body : roots).Add(line);
                stack.Push(line);
            }

            var contents = new Contents { BundleName = fallbackName };
            string root = null;
            foreach (var line in roots)
            {
                switch (line.Word)
                {
                    case "bundle": contents.BundleName = line.Rest; break;
                    case "root": root = line.Rest.TrimEnd('/'); break;
                    case "depends": contents.Depends.AddRange(line.Args); break;
                    default:
                        if (!Kinds.TryGetValue(line.Word, out var kind)) throw new FormatException("line " + line.Number + ": unknown block '" + line.Word + "'");
                        if (line.Rest.Length == 0) throw new FormatException("line " + line.Number + ": " + line.Word + " without a name");
                        contents.Assets.Add(new Asset { Kind = line.Word, Name = line.Rest, Type = kind.type, Block = line });
                        break;
                }
            }
            root = root ?? "assets/" + (contents.BundleName ?? "builtin");
            foreach (var a in contents.Assets)
                a.Path = (root + "/" + a.Name.Replace('/', '_') + "." + Kinds[a.Kind].ext).ToLowerInvariant();
            return contents;
        }

        static float F(string s) => float.Parse(s, NumberStyles.Float, CultureInfo.InvariantCulture);
        static int I(string s) => int.Parse(s, NumberStyles.Integer, CultureInfo.InvariantCulture);
        static byte B(string s) => byte.Parse(s, CultureInfo.InvariantCulture);
        static Vector4 V(string[] a, int from) => new Vector4(Get(a, from), Get(a, from + 1), Get(a, from + 2), Get(a, from + 3));
        static float Get(string[] a, int i) => i < a.Length ? F(a[i]) : 0f;

        /// <summary>An asset referred to by name: from the same bundle first, then from the loaded bundles it depends
        /// on, else any live object of that name (a built-in).</summary>
        static T Ref<T>(Contents c, string name) where T : Object
        {
            var a = c.Find(name, typeof(T));
            if (a != null) return (T)a.Get(c);
            foreach (var other in AssetBundle.GetAllLoadedAssetBundles().Where(b => c.Depends.Contains(b.name)))
            {
                var dep = other.Contents.Find(name, typeof(T));
                if (dep != null && dep.Name == name) return (T)dep.Get(other.Contents);
            }
            var live = Resources.FindObjectsOfTypeAll<T>().FirstOrDefault(o => o.name == name);
            if (live == null) throw new FormatException("unknown " + typeof(T).Name + " '" + name + "'");
            return live;
        }

        static Object Create(Asset a, Contents c)
        {
            switch (a.Kind)
            {
                case "shader": return CreateShader(a);
                case "texture": return CreateTexture(a);
                case "material": return CreateMaterial(a, c);
                default:
                    var go = CreateObject(a.Name, a.Block.Body, c, null);
                    return go;
            }
        }

        static Shader CreateShader(Asset a)
        {
            var s = new Shader(a.Name);
            foreach (var l in a.Block.Body)
            {
                var args = l.Args;
                switch (l.Word)
                {
                    case "unsupported": s.Supported = false; break;
                    case "queue": s.Queue = I(args[0]); break;
                    case "passes": s.Passes = args.Select(I).ToArray(); break;
                    case "keywords": s.Keywords.AddRange(args); break;
                    case "property":
                        var type = (ShaderPropertyType)Enum.Parse(typeof(ShaderPropertyType), args[1]);
                        var p = new Shader.Property { Name = args[0], Type = type };
                        if (type == ShaderPropertyType.Texture) p.TextureDefault = args.Length > 2 ? args[2] : "white";
                        else if (type == ShaderPropertyType.Color) p.Default = args.Length > 2 ? V(args, 2) : new Vector4(1, 1, 1, 1);
                        else p.Default = V(args, 2);
                        s.Properties.Add(p);
                        break;
                    default: throw new FormatException("line " + l.Number + ": unknown shader line '" + l.Word + "'");
                }
            }
            return s;
        }

        static Texture2D CreateTexture(Asset a)
        {
            int w = 4, h = 4, mips = 1;
            var format = TextureFormat.RGBA32;
            foreach (var l in a.Block.Body)
            {
                if (l.Word == "size") { w = I(l.Args[0]); h = I(l.Args[1]); }
                if (l.Word == "format") format = (TextureFormat)Enum.Parse(typeof(TextureFormat), l.Args[0]);
                if (l.Word == "mips") mips = I(l.Args[0]);
            }
            var t = new Texture2D(w, h, format, false) { name = a.Name, mipmapCount = mips };
            foreach (var l in a.Block.Body)
            {
                var args = l.Args;
                if (l.Word == "unreadable") t.isReadable = false;
                else if (l.Word == "fill") { var px = new Color32(B(args[0]), B(args[1]), B(args[2]), B(args[3])); for (int i = 0; i < t.Pixels.Length; i++) t.Pixels[i] = px; }
                else if (l.Word == "pixel") t.Pixels[I(args[1]) * w + I(args[0])] = new Color32(B(args[2]), B(args[3]), B(args[4]), B(args[5]));
                else if (l.Word != "size" && l.Word != "format" && l.Word != "mips") throw new FormatException("line " + l.Number + ": unknown texture line '" + l.Word + "'");
            }
            return t;
        }

        static Material CreateMaterial(Asset a, Contents c)
        {
            var shaderLine = a.Block.Body.FirstOrDefault(l => l.Word == "shader");
            var m = new Material(shaderLine == null ? null : Ref<Shader>(c, shaderLine.Rest)) { name = a.Name };
            foreach (var l in a.Block.Body)
            {
                var args = l.Args;
                switch (l.Word)
                {
                    case "shader": break;
                    case "float": m.SetFloat(args[0], F(args[1])); break;
                    case "int": m.SetInt(args[0], I(args[1])); break;
                    case "color": case "vector": m.SetVector(args[0], V(args, 1)); break;
                    case "texture": m.SetTexture(args[0], Ref<Texture2D>(c, string.Join(" ", args.Skip(1)))); break;
                    case "scale": m.SetTextureScale(args[0], new Vector2(F(args[1]), F(args[2]))); break;
                    case "offset": m.SetTextureOffset(args[0], new Vector2(F(args[1]), F(args[2]))); break;
                    case "keywords": m.shaderKeywords = args; break;
                    case "queue": m.renderQueue = I(args[0]); break;
                    default: throw new FormatException("line " + l.Number + ": unknown material line '" + l.Word + "'");
                }
            }
            return m;
        }

        /// <summary>A type by name: UnityEngine's own first, then any loaded assembly's (the game's types are global).</summary>
        public static Type FindType(string name)
        {
            var own = typeof(Object).Assembly.GetType("UnityEngine." + name) ?? typeof(Object).Assembly.GetType(name);
            if (own != null) return own;
            foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                var t = asm.GetType(name);
                if (t != null) return t;
            }
            throw new FormatException("unknown type '" + name + "'");
        }

        static GameObject CreateObject(string name, List<Line> body, Contents c, Transform parent)
        {
            var go = new GameObject(name) { IsAsset = true };
            if (parent != null) go.transform.SetParent(parent, false);
            foreach (var l in body)
            {
                switch (l.Word)
                {
                    case "inactive": go.SetActive(false); break;
                    case "tag": go.tag = l.Rest; break;
                    case "position": go.transform.localPosition = new Vector3(F(l.Args[0]), F(l.Args[1]), F(l.Args[2])); break;
                    case "child": CreateObject(l.Rest, l.Body, c, go.transform); break;
                    case "renderer":
                        var r = (Renderer)go.AddComponent(FindType(l.Args[0]));
                        var mats = l.Rest.Substring(l.Args[0].Length).Split('|').Select(s => s.Trim()).Where(s => s.Length > 0);
                        r.sharedMaterials = mats.Select(n => Ref<Material>(c, n)).ToArray();
                        break;
                    case "component":
                        var comp = go.AddComponent(FindType(l.Args[0]));
                        foreach (var assign in l.Rest.Substring(l.Args[0].Length).Split(';').Select(s => s.Trim()).Where(s => s.Length > 0))
                        {
                            int eq = assign.IndexOf('=');
                            if (eq <= 0) throw new FormatException("line " + l.Number + ": expected field=value in '" + assign + "'");
                            SetPath(comp, assign.Substring(0, eq).Trim(), assign.Substring(eq + 1).Trim(), c);
                        }
                        break;
                    default: throw new FormatException("line " + l.Number + ": unknown prefab line '" + l.Word + "'");
                }
            }
            return go;
        }

        const BindingFlags Fields = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

        /// <summary>Sets a field by its path; "arrayField.N.field" reaches element N, the array grown to hold it.</summary>
        static void SetPath(object target, string path, string value, Contents c)
        {
            var parts = path.Split('.');
            for (int i = 0; i < parts.Length; i++)
            {
                var f = target.GetType().GetField(parts[i], Fields) ?? throw new FormatException("no field '" + parts[i] + "' on " + target.GetType().Name);
                if (i == parts.Length - 1) { f.SetValue(target, Convert(f.FieldType, value, c)); return; }
                var next = f.GetValue(target);
                if (f.FieldType.IsArray)
                {
                    var element = f.FieldType.GetElementType();
                    int n = I(parts[++i]);
                    var array = (Array)next ?? Array.CreateInstance(element, 0);
                    if (array.Length <= n) { var grown = Array.CreateInstance(element, n + 1); array.CopyTo(grown, 0); array = grown; }
                    f.SetValue(target, array);
                    next = array.GetValue(n) ?? Activator.CreateInstance(element, true);
                    array.SetValue(next, n);
                }
                else if (next == null) { next = Activator.CreateInstance(f.FieldType, true); f.SetValue(target, next); }
                target = next;
            }
        }

        static object Convert(Type t, string v, Contents c)
        {
            if (t == typeof(string)) return v;
            if (t == typeof(int)) return I(v);
            if (t == typeof(float)) return F(v);
            if (t == typeof(bool)) return bool.Parse(v);
            if (t.IsEnum) return Enum.Parse(t, v);
            if (t == typeof(Color)) { var a = v.Split(','); return new Color(F(a[0]), F(a[1]), F(a[2]), a.Length > 3 ? F(a[3]) : 1f); }
            if (t == typeof(Material)) return Ref<Material>(c, v);
            if (typeof(Texture).IsAssignableFrom(t)) return Ref<Texture2D>(c, v);
            if (t == typeof(Shader)) return Ref<Shader>(c, v);
            if (t == typeof(GameObject)) return Ref<GameObject>(c, v);
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
            {
                var list = (IList)Activator.CreateInstance(t);
                foreach (var item in v.Split(',').Select(s => s.Trim()).Where(s => s.Length > 0)) list.Add(Convert(t.GetGenericArguments()[0], item, c));
                return list;
            }
            throw new FormatException("stand-in: can't set a field of type " + t.Name);
        }
    }
}
