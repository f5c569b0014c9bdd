// Stand-in for the AssetsTools.NET bundle-reading library: only the members the offline mod scan calls,
// reading the stand-in's text bundles (stubs/UnityEngine/BundleFormat.cs). A bundle holds one assets file;
// its assets are read as value fields (m_Name, and a shader's m_ParsedForm.m_Name) without being created.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using AssetsTools.NET.Extra;
using UnityEngine;

namespace AssetsTools.NET
{
    public sealed class AssetTypeValueField
    {
        readonly Dictionary<string, AssetTypeValueField> _children = new Dictionary<string, AssetTypeValueField>();

        internal AssetTypeValueField(string value) { AsString = value; }

        public string AsString { get; }

        public AssetTypeValueField this[string name] =>
            _children.TryGetValue(name, out var child) ? child : throw new KeyNotFoundException("no field '" + name + "'");

        internal AssetTypeValueField With(string name, AssetTypeValueField child) { _children[name] = child; return this; }
    }

    public sealed class AssetFileInfo
    {
        internal BundleFormat.Asset Asset;
    }

    public sealed class AssetsFile
    {
        internal BundleFormat.Contents Contents;

        public List<AssetFileInfo> GetAssetsOfType(AssetClassID type) =>
            Contents.Assets.Where(a => AssetsManager.ClassOf(a) == type).Select(a => new AssetFileInfo { Asset = a }).ToList();
    }
}

namespace AssetsTools.NET.Extra
{
    public enum AssetClassID { GameObject = 1, Material = 21, Texture2D = 28, Shader = 48 }

    public sealed class BundleFileInstance
    {
        internal BundleFormat.Contents Contents;
    }

    public sealed class AssetsFileInstance
    {
        public AssetsFile file { get; internal set; }
    }

    public sealed class AssetsManager
    {
        readonly List<BundleFileInstance> _bundles = new List<BundleFileInstance>();

        /// <summary>Reads a bundle; throws if the data is not a bundle.</summary>
        public BundleFileInstance LoadBundleFile(Stream stream, string path, bool unpackIfPacked = true)
        {
            string text;
            using (var reader = new StreamReader(stream, Encoding.UTF8)) text = reader.ReadToEnd();
            var bundle = new BundleFileInstance { Contents = BundleFormat.Parse(text, Path.GetFileName(path).ToLowerInvariant()) };
            _bundles.Add(bundle);
            return bundle;
        }

        public AssetsFileInstance LoadAssetsFileFromBundle(BundleFileInstance bunInst, int index, bool loadDeps = false)
        {
            // Here any index but 0 throws, whereas AssetsTools.NET accepts every index in the
            // bundle's file list.
            if (index != 0) throw new ArgumentOutOfRangeException(nameof(index), "stand-in bundles hold one assets file");
            return new AssetsFileInstance { file = new AssetsFile { Contents = bunInst.Contents } };
        }

        public AssetTypeValueField GetBaseField(AssetsFileInstance inst, AssetFileInfo info)
        {
            // Only m_Name is filled, plus m_ParsedForm.m_Name for shaders, which is set to the
            // asset name; any other field throws. AssetsTools.NET instead reads every field of the
            // asset's type tree.
            var field = new AssetTypeValueField(null).With("m_Name", new AssetTypeValueField(info.Asset.Name));
            if (ClassOf(info.Asset) == AssetClassID.Shader)
                field.With("m_ParsedForm", new AssetTypeValueField(null).With("m_Name", new AssetTypeValueField(info.Asset.Name)));
            return field;
        }

        public void UnloadAll(bool unloadClassData = false) => _bundles.Clear();

        internal static AssetClassID ClassOf(BundleFormat.Asset a) =>
            a.Type == typeof(Shader) ? AssetClassID.Shader : a.Type == typeof(Material) ? AssetClassID.Material
            : a.Type == typeof(GameObject) ? AssetClassID.GameObject : AssetClassID.Texture2D;
    }
}
