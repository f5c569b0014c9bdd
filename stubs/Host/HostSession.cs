// Stand-in host: plays the parts of BepInEx's loader and of the game for the plugins, on a copy of an example
// game folder. It loads the vanilla bundles, loads each plugin assembly in BepInEx/plugins as BepInEx does,
// starts the game (first scene, then the world: ObjectDB, ZNetScene, the local player, the world's objects and
// locations), runs frames and takes console lines and host verbs.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx;
using BepInEx.Logging;
using UnityEngine;
using UnityEngine.StandIn;
using Object = UnityEngine.Object;

namespace Host
{
    public sealed class HostSession
    {
        readonly object _gate = new object();
        readonly StringBuilder _captured = new StringBuilder();
        StreamWriter _logFile;
        Terminal _terminal;
        GameObject _gameMain;
        readonly List<GameObject> _worldObjects = new List<GameObject>();
        readonly List<string> _pluginsToInstall;
        readonly List<GameObject> _vanillaPrefabs = new List<GameObject>();
        readonly List<GameObject> _loadedPrefabs = new List<GameObject>();
        GameObject _inHand;

        /// <summary>The copied game folder this session runs on.</summary>
        public string GameRoot { get; }
        public bool Echo { get; set; } = true;
        public bool Quit { get; private set; }

        HostSession(string world, IEnumerable<string> plugins)
        {
            GameRoot = Path.Combine(Path.GetTempPath(), "shaderhelper-host-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            CopyTree(world, GameRoot);
            _pluginsToInstall = plugins.ToList();
        }

        /// <summary>Copies the world, installs the plugin under test and the example mod, loads the game and the world.</summary>
        public static HostSession Start(string plugin, string world = null, bool echo = true)
        {
            var session = new HostSession(world ?? FindWorld(), new[] { plugin }) { Echo = echo };
            session.Boot();
            return session;
        }

        /// <summary>The checked-in example world, found upward from the host's folder.</summary>
        public static string FindWorld()
        {
            for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir != null; dir = dir.Parent)
            {
                var candidate = Path.Combine(dir.FullName, "stubs", "world");
                if (Directory.Exists(Path.Combine(candidate, "valheim_Data"))) return candidate;
            }
            throw new DirectoryNotFoundException("stubs/world not found above " + AppContext.BaseDirectory);
        }

        static void CopyTree(string from, string to)
        {
            Directory.CreateDirectory(to);
            foreach (var f in Directory.GetFiles(from)) File.Copy(f, Path.Combine(to, Path.GetFileName(f)), true);
            foreach (var d in Directory.GetDirectories(from)) CopyTree(d, Path.Combine(to, Path.GetFileName(d)));
        }

        /// <summary>A line for the console: printed, logged to the capture.</summary>
        public void Emit(string line)
        {
            lock (_gate)
            {
                _captured.Append(line).Append('\n');
                if (Echo) Console.WriteLine(line);
            }
        }

        /// <summary>Everything printed since the last call.</summary>
        public string TakeOutput()
        {
            lock (_gate)
            {
                var s = _captured.ToString();
                _captured.Clear();
                return s;
            }
        }

        /// <summary>When the host ends: stops logging and deletes the copied game folder.</summary>
        public void End()
        {
            ManualLogSource.Listeners.Remove(Log);
            lock (_gate) { _logFile?.Dispose(); _logFile = null; }
            Directory.Delete(GameRoot, true);
        }

        void Log(string line)
        {
            Emit(line);
            lock (_gate) { _logFile?.WriteLine(line); _logFile?.Flush(); }
        }

        string DataPath => Path.Combine(GameRoot, "valheim_Data");

        void Boot()
        {
            Paths.GameRootPath = GameRoot;
            Application.dataPath = DataPath.Replace('\\', '/');
            Directory.CreateDirectory(Paths.ConfigPath);
            Directory.CreateDirectory(Paths.PluginPath);
            _logFile = new StreamWriter(Path.Combine(Paths.BepInExRootPath, "LogOutput.log"), false);
            ManualLogSource.Listeners.Add(Log);
            UnityEngine.Debug.Sink = (type, s) => Log("[Unity:" + type + "] " + s);
            Terminal.Output = Emit;
            var versionFile = Path.Combine(DataPath, "version.txt");
            if (File.Exists(versionFile)) Version.Current = File.ReadAllText(versionFile).Trim();

            // Unity's built-ins are there from the start; the game's own bundles load with the main scene.
            Engine.LoadBuiltins(Path.Combine(DataPath, "Resources", "unity_builtin_extra"));
            _terminal = new GameObject("Console").AddComponent<Terminal>();

            InstallPlugins();
            LoadPlugins();

            // The first scene (the menu, for half a second), then the main scene: the vanilla bundles with all their
            // assets, the world's objects awake, then the scene-loaded event.
            Engine.LoadScene("start");
            Frames(30);
            var vanilla = Directory.GetFiles(Path.Combine(DataPath, "bundles")).OrderBy(f => f, StringComparer.Ordinal)
                .Select(AssetBundle.LoadFromFile).ToList();
            foreach (var bundle in vanilla) _vanillaPrefabs.AddRange(bundle.LoadAllAssets().OfType<GameObject>());
            EnterWorld();
            Engine.LoadScene("main");
            Frames(60);
        }

        /// <summary>Copies the built plugin under test and the example mod into BepInEx/plugins.</summary>
        void InstallPlugins()
        {
            foreach (var name in _pluginsToInstall.Concat(new[] { "ExampleMod" }))
            {
                var built = Path.Combine(AppContext.BaseDirectory, name + ".dll");
                if (!File.Exists(built)) throw new FileNotFoundException("built plugin not found", built);
                var dir = name == "ExampleMod" ? Path.Combine(Paths.PluginPath, "ExampleMod") : Paths.PluginPath;
                Directory.CreateDirectory(dir);
                File.Copy(built, Path.Combine(dir, name + ".dll"), true);
            }
            // Jotunn, where the world includes it (a folder BepInEx/plugins/Jotunn holding its bundle).
            var jotunn = Path.Combine(Paths.PluginPath, "Jotunn");
            if (Directory.Exists(jotunn)) File.Copy(Path.Combine(AppContext.BaseDirectory, "Jotunn.dll"), Path.Combine(jotunn, "Jotunn.dll"), true);
        }

        /// <summary>As BepInEx's loader: every assembly under BepInEx/plugins, each [BepInPlugin] class on the manager object, by GUID.</summary>
        void LoadPlugins()
        {
            var manager = new GameObject("BepInEx_Manager");
            var found = new List<(BepInPlugin meta, Type type)>();
            foreach (var dll in Directory.GetFiles(Paths.PluginPath, "*.dll", SearchOption.AllDirectories))
            {
                var asm = LoadAssembly(dll);
                foreach (var t in asm.GetTypes().Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && !t.IsAbstract))
                    if (Attribute.GetCustomAttribute(t, typeof(BepInPlugin)) is BepInPlugin meta) found.Add((meta, t));
            }
            foreach (var (meta, type) in found.OrderBy(p => p.meta.GUID, StringComparer.Ordinal))
            {
                Emit("[Info   :   BepInEx] Loading [" + meta.Name + " " + meta.Version + "]");
                manager.AddComponent(type);
            }
        }

        /// <summary>The assembly by name where the host already knows it (one copy per process), else from the file.</summary>
        static Assembly LoadAssembly(string path)
        {
            var name = AssemblyName.GetAssemblyName(path);
            var loaded = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == name.Name);
            if (loaded != null) return loaded;
            try { return Assembly.Load(name); }
            catch (FileNotFoundException) { return Assembly.LoadFrom(path); }
        }

        /// <summary>A prefab of that name: the game's, one a mod registered in ZNetScene, or one from a bundle the host loaded.</summary>
        GameObject Prefab(string name) =>
            _vanillaPrefabs.Concat(ZNetScene.instance != null ? ZNetScene.instance.m_prefabs : new List<GameObject>())
                .Concat(_loadedPrefabs).FirstOrDefault(g => g != null && g.name == name);

        /// <summary>The world: ObjectDB, ZNetScene, the console, the local player, the world's objects and locations.</summary>
        public void EnterWorld()
        {
            _gameMain = new GameObject("_GameMain");
            _gameMain.SetActive(false);
            var db = _gameMain.AddComponent<ObjectDB>();
            db.m_items = _vanillaPrefabs.Where(p => p.GetComponent<ItemDrop>() != null).ToList();
            var scene = _gameMain.AddComponent<ZNetScene>();
            scene.m_prefabs = _vanillaPrefabs.ToList();
            _gameMain.AddComponent<MessageHud>();
            _gameMain.SetActive(true);

            foreach (var raw in File.ReadAllLines(Path.Combine(DataPath, "world.txt")))
            {
                var line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                var w = line.Split(' ');
                var pos = w.Length >= 5 ? new Vector3(F(w[2]), F(w[3]), F(w[4])) : Vector3.zero;
                var go = Spawn(w[1], pos);
                if (w[0] == "player") Player.m_localPlayer = go.GetComponent<Player>();
            }
        }

        static float F(string s) => float.Parse(s, CultureInfo.InvariantCulture);

        GameObject Spawn(string prefabName, Vector3 pos)
        {
            var prefab = Prefab(prefabName) ?? throw new ArgumentException("no prefab '" + prefabName + "'");
            var go = Object.Instantiate(prefab);
            go.transform.position = pos;
            _worldObjects.Add(go);
            return go;
        }

        public void Frames(int n) { for (int i = 0; i < n; i++) Engine.RunFrame(); }

        /// <summary>Runs one console line or host verb, then a frame; returns what it printed.</summary>
        public string Run(string line)
        {
            TakeOutput();
            Execute(line.Trim());
            return TakeOutput();
        }

        void Execute(string line)
        {
            if (line.Length == 0 || line.StartsWith("#")) return;
            var w = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            try
            {
                switch (w[0].ToLowerInvariant())
                {
                    case "quit": Quit = true; return;
                    case "frames": Frames(w.Length > 1 ? int.Parse(w[1]) : 1); return;
                    case "seconds": Engine.RunSeconds(w.Length > 1 ? F(w[1]) : 1f); return;
                    case "hitch": Engine.SlowNextFrameMs = w.Length > 1 ? int.Parse(w[1]) : 200; Frames(2); return;
                    case "spawn": Spawn(w[1], w.Length >= 5 ? new Vector3(F(w[2]), F(w[3]), F(w[4])) : Player.m_localPlayer.transform.position); Frames(1); return;
                    case "move": Player.m_localPlayer.transform.position = new Vector3(F(w[1]), F(w[2]), F(w[3])); Frames(1); return;
                    case "equip": Equip(w[1]); Frames(1); return;
                    case "swing": Swing(); Frames(1); return;
                    case "loadbundle": LoadBundle(w[1], w.Length > 2 ? w[2] : "file", w.Length > 3 ? w[3] : "all"); return;
                    case "setshader": SetShader(line.Substring(w[0].Length).Trim()); Frames(1); return;
                    case "leave": Leave(); return;
                    case "join": EnterWorld(); Frames(60); return;
                    case "map": OpenMap(); return;
                }
                if (!_terminal.TryRunCommand(line)) Emit("Unknown command or verb: " + w[0]);
                else Frames(1);
            }
            catch (Exception e) when (!(e is OutOfMemoryException))
            {
                Emit("host: " + w[0] + " failed: " + e.Message);
            }
        }

        public const string HelpText =
            "Host verbs: frames N | seconds S | hitch MS | spawn <Prefab> [x y z] | move x y z | equip <Item> | swing\n" +
            "  | loadbundle <file under BepInEx/plugins> [file|memory|stream|fileasync|memoryasync|streamasync]\n" +
            "    [all|allasync|prefabs|prefabsasync] | setshader <Material> = <Shader>\n" +
            "  | map | leave | join | quit. Any other line goes to the game's console (e.g. 'shaderhelper status').";

        /// <summary>The local player's VisEquipment attaches the item: armour through AttachArmor, the rest through AttachItem.</summary>
        void Equip(string itemName)
        {
            var player = Player.m_localPlayer ?? throw new InvalidOperationException("no local player");
            var vis = player.GetComponent<VisEquipment>();
            var prefab = ObjectDB.instance.GetItemPrefab(itemName) ?? throw new ArgumentException("no item '" + itemName + "'");
            int hash = itemName.GetStableHashCode();
            var type = prefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_itemType;
            bool armor = type == ItemDrop.ItemData.ItemType.Chest || type == ItemDrop.ItemData.ItemType.Legs
                || type == ItemDrop.ItemData.ItemType.Helmet || type == ItemDrop.ItemData.ItemType.Shoulder;
            if (armor)
            {
                var parts = vis.AttachArmor(hash);
                Emit("host: equipped " + itemName + " (" + type + "): " + parts.Count + " armour part(s)");
            }
            else
            {
                var go = vis.AttachItem(hash, 0, player.transform);
                _inHand = prefab;
                Emit("host: equipped " + itemName + " (" + type + ")" + (go == null ? ": nothing attached" : ""));
            }
        }

        /// <summary>The local player swings the item in hand: a copy of its attack triggers (Attack.OnAttackTrigger,
        /// DoMeleeAttack, its trigger effects through EffectList.Create).</summary>
        void Swing()
        {
            if (_inHand == null) throw new InvalidOperationException("nothing in hand: equip a weapon first");
            var attack = _inHand.GetComponent<ItemDrop>().m_itemData.m_shared.m_attack.Clone();
            attack.m_owner = Player.m_localPlayer.transform;
            attack.OnAttackTrigger();
            Emit("host: swung " + _inHand.name);
        }

        /// <summary>Loads a bundle as another mod would, one of the six ways, then its assets (all of them, or its
        /// prefabs one by one), and adds its items and prefabs to the game's registries as mods do.</summary>
        void LoadBundle(string file, string how, string assets)
        {
            var path = Path.Combine(Paths.PluginPath, file);
            AssetBundle bundle;
            switch (how)
            {
                case "file": bundle = AssetBundle.LoadFromFile(path); break;
                case "memory": bundle = AssetBundle.LoadFromMemory(File.ReadAllBytes(path)); break;
                case "stream": using (var s = File.OpenRead(path)) bundle = AssetBundle.LoadFromStream(s); break;
                case "fileasync": bundle = Await(AssetBundle.LoadFromFileAsync(path)).assetBundle; break;
                case "memoryasync": bundle = Await(AssetBundle.LoadFromMemoryAsync(File.ReadAllBytes(path))).assetBundle; break;
                case "streamasync": using (var s = File.OpenRead(path)) bundle = Await(AssetBundle.LoadFromStreamAsync(s)).assetBundle; break;
                default: throw new ArgumentException("how: file, memory, stream, fileasync, memoryasync or streamasync");
            }
            if (bundle == null) { Emit("host: bundle not loaded"); return; }
            var prefabs = bundle.GetAllAssetNames().Where(n => n.EndsWith(".prefab")).ToList();
            IEnumerable<Object> loaded;
            switch (assets)
            {
                case "all": loaded = bundle.LoadAllAssets(); break;
                case "allasync": loaded = Await(bundle.LoadAllAssetsAsync()).allAssets; break;
                case "prefabs": loaded = prefabs.Select(bundle.LoadAsset).ToList(); break;
                case "prefabsasync": loaded = prefabs.Select(n => Await(bundle.LoadAssetAsync(n)).asset).ToList(); break;
                default: throw new ArgumentException("assets: all, allasync, prefabs or prefabsasync");
            }
            var gos = loaded.OfType<GameObject>().ToList();
            _loadedPrefabs.AddRange(gos);
            ObjectDB.instance?.m_items.AddRange(gos.Where(g => g.GetComponent<ItemDrop>() != null));
            ZNetScene.instance?.m_prefabs.AddRange(gos);
            Emit("host: loaded bundle '" + bundle.name + "' (" + bundle.GetAllAssetNames().Length + " assets)");
            Frames(1);
        }

        /// <summary>Runs frames until the operation completes, as a mod's coroutine waits on it.</summary>
        static T Await<T>(T operation) where T : AsyncOperation
        {
            while (!operation.isDone) Engine.RunFrame();
            return operation;
        }

        /// <summary>A mod assigning a shader late: every live material of that name gets the shader (the mod's own
        /// unsupported copy where the name has one).</summary>
        void SetShader(string args)
        {
            int eq = args.IndexOf('=');
            if (eq < 0) throw new ArgumentException("usage: setshader <Material> = <Shader>");
            string matName = args.Substring(0, eq).Trim(), shaderName = args.Substring(eq + 1).Trim();
            var shader = Resources.FindObjectsOfTypeAll<Shader>().Where(s => s.name == shaderName).OrderBy(s => s.isSupported).FirstOrDefault() ?? throw new ArgumentException("no shader '" + shaderName + "'");
            var mats = Resources.FindObjectsOfTypeAll<Material>().Where(m => m.name == matName || m.name == matName + " (Instance)").ToList();
            if (mats.Count == 0) throw new ArgumentException("no material '" + matName + "'");
            foreach (var m in mats) m.shader = shader;
            Emit("host: " + mats.Count + " material(s) '" + matName + "' now use '" + shaderName + "'");
        }

        /// <summary>The player opens the map: with Jotunn in the world, its minimap manager sets up its overlays (once) and redraws them.</summary>
        void OpenMap()
        {
            var jotunn = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == "Jotunn");
            var composed = (Texture2D)jotunn?.GetType("Jotunn.Managers.MinimapManager").GetMethod("OpenMap").Invoke(null, null);
            Frames(1);
            if (composed == null) { Emit("host: map opened (no Jotunn: no overlays)"); return; }
            var px = composed.GetPixels32();
            Emit("host: map opened: overlays drawn into '" + composed.name + "' (" + composed.width + "x" + composed.height + "), "
                + px.Count(p => p.r == 255 && p.g == 0 && p.b == 255 && p.a == 255) + " of " + px.Length + " pixel(s) pink");
        }

        /// <summary>Leaves the world: the world's objects and the game's scene objects are destroyed.</summary>
        void Leave()
        {
            foreach (var go in _worldObjects) Object.Destroy(go);
            _worldObjects.Clear();
            Object.Destroy(_gameMain);
            _gameMain = null;
            Frames(1);
            Emit("host: left the world");
        }
    }
}
