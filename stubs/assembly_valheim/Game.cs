// Stand-in for the game's assembly (assembly_valheim): only the types and members the plugins use, holding real
// state. Methods that the plugins patch are marked NoInlining so their patches always run.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public static class StringExtensionMethods
{
    /// <summary>A hash of the text that is the same in every run (item prefabs are looked up by it).</summary>
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            int hash = 5381;
            foreach (char c in str) hash = hash * 33 ^ c;
            return hash;
        }
    }
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake() { instance = this; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnDestroy() { if (instance == this) instance = null; }
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake() { instance = this; }

    private void OnDestroy() { if (instance == this) instance = null; }

    public GameObject GetItemPrefab(int hash) => m_items.FirstOrDefault(i => i != null && i.name.GetStableHashCode() == hash);

    public GameObject GetItemPrefab(string name) => m_items.FirstOrDefault(i => i != null && i.name == name);
}

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    public class ItemData
    {
        public SharedData m_shared = new SharedData();

        public enum ItemType
        {
            None, Material, Consumable, OneHandedWeapon, Bow, Shield, Helmet, Chest, Ammo, Customization, Legs, Hands,
            Trophy, TwoHandedWeapon, Torch, Misc, Shoulder, Utility, Tool, Attach_Atgeir, Fish, TwoHandedWeaponLeft,
            AmmoNonEquipable, Trinket
        }

        public class SharedData
        {
            public string m_name = "";
            public ItemType m_itemType;
            public Material m_armorMaterial;
            public Attack m_attack = new Attack();
        }
    }
}

public class Piece : MonoBehaviour
{
    public string m_name = "";
}

public class Player : MonoBehaviour
{
    public static Player m_localPlayer;

    private void OnDestroy() { if (m_localPlayer == this) m_localPlayer = null; }
}

public class VisEquipment : MonoBehaviour
{
    /// <summary>Instantiates the item's "attach" child (or the whole item) under the joint.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public GameObject AttachItem(int itemHash, int variant, Transform joint, bool enableEquipEffects = true, bool backAttach = false, int variantIndex = 0)
    {
        var prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(itemHash) : null;
        if (prefab == null) return null;
        var attach = prefab.transform.Find("attach");
        var source = attach != null ? attach.gameObject : prefab;
        var instance = Instantiate(source, joint != null ? joint : transform);
        instance.SetActive(true);
        return instance;
    }

    /// <summary>Instantiates the item's "attach_skin" children under this object; the armour material goes on the body.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public List<GameObject> AttachArmor(int itemHash, int variant = -1, int variantIndex = 0)
    {
        var result = new List<GameObject>();
        var prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(itemHash) : null;
        if (prefab == null) return result;
        foreach (Transform child in prefab.transform)
        {
            if (!child.name.StartsWith("attach_skin", StringComparison.Ordinal)) continue;
            var instance = Instantiate(child.gameObject, transform);
            instance.SetActive(true);
            result.Add(instance);
        }
        var armor = prefab.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_armorMaterial;
        var body = GetComponentInChildren<SkinnedMeshRenderer>(true);
        if (armor != null && body != null) body.sharedMaterial = armor;
        return result;
    }
}

public class Location : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake() { }
}

[Serializable]
public class EffectList
{
    public EffectData[] m_effectPrefabs = new EffectData[0];

    [Serializable]
    public class EffectData
    {
        public GameObject m_prefab;
        public bool m_enabled = true;
    }

    /// <summary>Spawns each enabled effect prefab at the position.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f, int variant = -1)
    {
        // Only basePos is used: baseRot, scale and variant are ignored, so each effect keeps its
        // prefab's own rotation, unlike the game's EffectList, which places what it spawns with
        // the given rotation.
        var spawned = new List<GameObject>();
        foreach (var e in m_effectPrefabs)
        {
            if (!e.m_enabled || e.m_prefab == null) continue;
            var go = baseParent != null ? UnityEngine.Object.Instantiate(e.m_prefab, baseParent) : UnityEngine.Object.Instantiate(e.m_prefab);
            go.transform.position = basePos;
            go.SetActive(true);
            spawned.Add(go);
        }
        return spawned.ToArray();
    }
}

public class Attack
{
    public EffectList m_triggerEffect = new EffectList();
    public Transform m_owner;

    /// <summary>The attack a swing runs: a copy of the item's, with its own owner.</summary>
    public Attack Clone() => (Attack)MemberwiseClone();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnAttackTrigger() => DoMeleeAttack();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DoMeleeAttack()
    {
        var at = m_owner != null ? m_owner.position : Vector3.zero;
        m_triggerEffect.Create(at, Quaternion.identity, null);
    }
}

/// <summary>A weapon's swing trail: Start creates the trail object whose renderer draws _material.</summary>
public class MeleeWeaponTrail : MonoBehaviour
{
    [SerializeField] Material _material;
    [SerializeField] Color[] _colors = { Color.white };
    GameObject m_trailObject;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start()
    {
        m_trailObject = new GameObject("Trail");
        m_trailObject.transform.SetParent(transform, false);
        m_trailObject.AddComponent<MeshRenderer>().sharedMaterial = new Material(_material) { name = _material.name + " (Instance)" };
    }
}

public class MessageHud : MonoBehaviour
{
    public static MessageHud instance;
    public enum MessageType { TopLeft = 1, Center = 2 }

    private void Awake() { instance = this; }

    /// <summary>
    /// Only writes the text to the Unity log; the game's MessageHud shows the message on screen.
    /// </summary>
    public void ShowMessage(MessageType type, string text, int amount = 0, object icon = null) =>
        Debug.Log("[MessageHud] " + type + ": " + text);
}

public static class Version
{
    /// <summary>The running game's version; the host sets it from the world.</summary>
    public static string Current = "0.0.0";

    public static string GetVersionString(bool includeMercurialHash = false) => Current;
}

public class Terminal : MonoBehaviour
{
    public static readonly Dictionary<string, ConsoleCommand> commands = new Dictionary<string, ConsoleCommand>();

    /// <summary>Where the console's lines go; the host prints them.</summary>
    public static Action<string> Output = Console.WriteLine;

    public delegate void ConsoleEvent(ConsoleEventArgs args);
    public delegate List<string> ConsoleOptionsFetcher();

    public void AddString(string text) => Output(text);

    /// <summary>Runs a console line if its first word is a registered command; false otherwise.</summary>
    public bool TryRunCommand(string text)
    {
        var args = new ConsoleEventArgs(text, this);
        if (args.Length == 0 || !commands.TryGetValue(args[0].ToLowerInvariant(), out var command)) return false;
        AddString(text);
        command.RunAction(args);
        return true;
    }

    public class ConsoleEventArgs
    {
        public ConsoleEventArgs(string line, Terminal context)
        {
            FullLine = line;
            Context = context;
            Args = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        }

        public string[] Args;
        public string FullLine;
        public Terminal Context;
        public int Length => Args.Length;
        public string this[int i] => Args[i];
    }

    public class ConsoleCommand
    {
        public string Command, Description;
        readonly ConsoleEvent action;

        /// <summary>
        /// The flags after action, such as isCheat and onlyServer, are ignored here, so every
        /// registered command runs whenever typed, unlike the game's terminal, which refuses cheat
        /// commands while cheats are off.
        /// </summary>
        public ConsoleCommand(string command, string description, ConsoleEvent action, bool isCheat = false, bool isNetwork = false,
            bool onlyServer = false, bool isSecret = false, bool allowInDevBuild = false, ConsoleOptionsFetcher optionsFetcher = null,
            bool alwaysRefreshTabOptions = false, bool remoteCommand = false, bool onlyAdmin = false)
        {
            Command = command.ToLowerInvariant();
            Description = description;
            this.action = action;
            commands[Command] = this;
        }

        public void RunAction(ConsoleEventArgs args)
        {
            try { action(args); }
            catch (Exception e) { args.Context.AddString("Command '" + Command + "' failed: " + e); }
        }
    }
}
