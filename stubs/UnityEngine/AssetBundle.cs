// Stand-in for the Unity engine (AssetBundleModule): AssetBundle, its async requests, SceneManager.
// Bundles are the stand-in's plain text format (BundleFormat.cs); their assets are created on first load.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using UnityEngine.Events;

namespace UnityEngine
{
    public class AsyncOperation : YieldInstruction
    {
        internal Action Work;
        public bool isDone { get; private set; }
        public event Action<AsyncOperation> completed
        {
            add { if (isDone) value(this); else _completed += value; }
            remove => _completed -= value;
        }
        Action<AsyncOperation> _completed;

        internal AsyncOperation() { StandIn.Engine.Track(this); }

        internal void Complete()
        {
            Work?.Invoke();
            isDone = true;
            _completed?.Invoke(this);
        }
    }

    public sealed class AssetBundleCreateRequest : AsyncOperation
    {
        public AssetBundle assetBundle { get; internal set; }
    }

    public sealed class AssetBundleRequest : AsyncOperation
    {
        public Object asset => allAssets.FirstOrDefault();
        public Object[] allAssets { get; internal set; } = new Object[0];
    }

    public sealed class AssetBundle : Object
    {
        static readonly List<AssetBundle> _loaded = new List<AssetBundle>();
        internal BundleFormat.Contents Contents;

        AssetBundle() { }

        public static IEnumerable<AssetBundle> GetAllLoadedAssetBundles() => _loaded.Where(b => b).ToList();

        static AssetBundle Open(byte[] data, string fallbackName)
        {
            BundleFormat.Contents contents;
            try { contents = BundleFormat.Parse(Encoding.UTF8.GetString(data), fallbackName); }
            catch (FormatException e) { Debug.LogError("Failed to read data for the AssetBundle '" + fallbackName + "': " + e.Message); return null; }
            if (_loaded.Any(b => b && b.name == contents.BundleName))
            {
                Debug.LogError("The AssetBundle '" + contents.BundleName + "' can't be loaded because another AssetBundle with the same files is already loaded.");
                return null;
            }
            var bundle = new AssetBundle { name = contents.BundleName, Contents = contents };
            contents.Bundle = bundle;
            _loaded.Add(bundle);
            return bundle;
        }

        static AssetBundle OpenFile(string path)
        {
            if (!File.Exists(path)) { Debug.LogError("Unable to open archive file: " + path); return null; }
            return Open(File.ReadAllBytes(path), Path.GetFileName(path).ToLowerInvariant());
        }

        static byte[] ReadAll(Stream stream)
        {
            var ms = new MemoryStream();
            stream.CopyTo(ms);
            return ms.ToArray();
        }

        [MethodImpl(MethodImplOptions.NoInlining)] public static AssetBundle LoadFromFile(string path) => OpenFile(path);
        /// <summary>
        /// The crc argument here and in the other overloads is ignored, so nothing is checked,
        /// whereas Unity fails the load when a nonzero CRC does not match. The offset is ignored
        /// too, whereas Unity starts reading the file at that offset.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)] public static AssetBundle LoadFromFile(string path, uint crc) => OpenFile(path);
        [MethodImpl(MethodImplOptions.NoInlining)] public static AssetBundle LoadFromFile(string path, uint crc, ulong offset) => OpenFile(path);
        [MethodImpl(MethodImplOptions.NoInlining)] public static AssetBundle LoadFromMemory(byte[] binary) => Open(binary, "memory");
        [MethodImpl(MethodImplOptions.NoInlining)] public static AssetBundle LoadFromMemory(byte[] binary, uint crc) => Open(binary, "memory");
        [MethodImpl(MethodImplOptions.NoInlining)] public static AssetBundle LoadFromStream(Stream stream) => Open(ReadAll(stream), "stream");
        [MethodImpl(MethodImplOptions.NoInlining)] public static AssetBundle LoadFromStream(Stream stream, uint crc) => Open(ReadAll(stream), "stream");
        /// <summary>
        /// The stream is read to its end at once and the buffer size is ignored, whereas Unity
        /// keeps reading the stream on demand while the bundle is in use.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)] public static AssetBundle LoadFromStream(Stream stream, uint crc, uint managedReadBufferSize) => Open(ReadAll(stream), "stream");

        static AssetBundleCreateRequest Later(Func<AssetBundle> open)
        {
            var req = new AssetBundleCreateRequest();
            req.Work = () => req.assetBundle = open();
            return req;
        }

        [MethodImpl(MethodImplOptions.NoInlining)] public static AssetBundleCreateRequest LoadFromFileAsync(string path) => Later(() => OpenFile(path));
        [MethodImpl(MethodImplOptions.NoInlining)] public static AssetBundleCreateRequest LoadFromFileAsync(string path, uint crc) => Later(() => OpenFile(path));
        [MethodImpl(MethodImplOptions.NoInlining)] public static AssetBundleCreateRequest LoadFromFileAsync(string path, uint crc, ulong offset) => Later(() => OpenFile(path));
        [MethodImpl(MethodImplOptions.NoInlining)] public static AssetBundleCreateRequest LoadFromMemoryAsync(byte[] binary) => Later(() => Open(binary, "memory"));
        [MethodImpl(MethodImplOptions.NoInlining)] public static AssetBundleCreateRequest LoadFromMemoryAsync(byte[] binary, uint crc) => Later(() => Open(binary, "memory"));
        /// <summary>
        /// The stream is read during this call, before the request completes; only the parsing
        /// waits for Complete.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)] public static AssetBundleCreateRequest LoadFromStreamAsync(Stream stream) { var data = ReadAll(stream); return Later(() => Open(data, "stream")); }
        [MethodImpl(MethodImplOptions.NoInlining)] public static AssetBundleCreateRequest LoadFromStreamAsync(Stream stream, uint crc) { var data = ReadAll(stream); return Later(() => Open(data, "stream")); }
        [MethodImpl(MethodImplOptions.NoInlining)] public static AssetBundleCreateRequest LoadFromStreamAsync(Stream stream, uint crc, uint managedReadBufferSize) { var data = ReadAll(stream); return Later(() => Open(data, "stream")); }

        /// <summary>Asset paths, lower case, as the bundle's table of contents lists them.</summary>
        public string[] GetAllAssetNames() => Contents.Assets.Select(a => a.Path).ToArray();

        [MethodImpl(MethodImplOptions.NoInlining)] public Object LoadAsset(string name) => LoadAsset(name, typeof(Object));
        [MethodImpl(MethodImplOptions.NoInlining)] public Object LoadAsset(string name, Type type) => Contents.Find(name, type)?.Get(Contents);
        public T LoadAsset<T>(string name) where T : Object => (T)LoadAsset(name, typeof(T));

        [MethodImpl(MethodImplOptions.NoInlining)] public Object[] LoadAllAssets() => LoadAllAssets(typeof(Object));
        [MethodImpl(MethodImplOptions.NoInlining)] public Object[] LoadAllAssets(Type type) =>
            Contents.Assets.Where(a => type.IsAssignableFrom(a.Type)).Select(a => a.Get(Contents)).ToArray();
        public T[] LoadAllAssets<T>() where T : Object => LoadAllAssets(typeof(T)).Cast<T>().ToArray();

        static AssetBundleRequest Request(Func<Object[]> load)
        {
            var req = new AssetBundleRequest();
            req.Work = () => req.allAssets = load();
            return req;
        }

        [MethodImpl(MethodImplOptions.NoInlining)] public AssetBundleRequest LoadAssetAsync(string name) => LoadAssetAsync(name, typeof(Object));
        [MethodImpl(MethodImplOptions.NoInlining)] public AssetBundleRequest LoadAssetAsync(string name, Type type) => Request(() => { var o = Contents.Find(name, type)?.Get(Contents); return o == null ? new Object[0] : new[] { o }; });
        [MethodImpl(MethodImplOptions.NoInlining)] public AssetBundleRequest LoadAllAssetsAsync() => LoadAllAssetsAsync(typeof(Object));
        [MethodImpl(MethodImplOptions.NoInlining)] public AssetBundleRequest LoadAllAssetsAsync(Type type) => Request(() => Contents.Assets.Where(a => type.IsAssignableFrom(a.Type)).Select(a => a.Get(Contents)).ToArray());
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);
    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);
}

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }

    public struct Scene
    {
        public string name { get; internal set; }
    }

    public static class SceneManager
    {
        public static event UnityAction<Scene, LoadSceneMode> sceneLoaded;
        /// <summary>
        /// Every scene is reported with LoadSceneMode.Single and a Scene that holds only its name,
        /// whereas Unity passes the mode the scene was loaded with.
        /// </summary>
        internal static void Raise(string name) => sceneLoaded?.Invoke(new Scene { name = name }, LoadSceneMode.Single);
    }
}
