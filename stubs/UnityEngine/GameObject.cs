// Stand-in for the Unity engine: GameObject, Component, Transform, Behaviour, MonoBehaviour.
// Real hierarchies (parents, positions, active flags); MonoBehaviour messages are run by StandIn.Engine.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    /// <summary>
    /// Imitates Unity's hierarchy: each object keeps a component list headed by its Transform, and
    /// each Transform keeps its children. IsAsset objects are never active in the hierarchy.
    /// StandIn.Engine is told only of objects becoming active, components added while active, and a
    /// clone's new root.
    /// </summary>
    public sealed class GameObject : Object
    {
        internal readonly List<Component> Components = new List<Component>();
        bool _activeSelf = true;

        /// <summary>True for objects that sit in a loaded bundle rather than the scene: they get no messages.</summary>
        internal bool IsAsset;

        public GameObject(string name)
        {
            this.name = name;
            AddComponentInternal(new Transform());
        }

        public Transform transform => (Transform)Components[0];
        public GameObject gameObject => this;
        public bool activeInHierarchy => _activeSelf && !IsAsset && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        public string tag { get; set; } = "Untagged";
        public int layer { get; set; }

        /// <summary>
        /// Only a change to active reaches StandIn.Engine; deactivating reports nothing, whereas
        /// Unity calls OnDisable on the object's enabled behaviours.
        /// </summary>
        public void SetActive(bool value)
        {
            bool was = activeInHierarchy;
            _activeSelf = value;
            if (!was && activeInHierarchy) StandIn.Engine.Activated(this);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            AddComponentInternal(c);
            if (activeInHierarchy) StandIn.Engine.Awaken(c);
            return c;
        }

        internal void AddComponentInternal(Component c)
        {
            c.gameObject = this;
            Components.Add(c);
        }

        public T GetComponent<T>() => Components.Where(c => c).OfType<T>().FirstOrDefault();
        public T[] GetComponents<T>() => Components.Where(c => c).OfType<T>().ToArray();
        public void GetComponents<T>(List<T> results) { results.Clear(); results.AddRange(GetComponents<T>()); }

        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => Walk(includeInactive).SelectMany(g => g.GetComponents<T>()).ToArray();
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) { results.Clear(); results.AddRange(GetComponentsInChildren<T>(includeInactive)); }

        internal IEnumerable<GameObject> Walk(bool includeInactive)
        {
            if (!includeInactive && !(IsAsset ? _activeSelf : activeInHierarchy)) yield break;
            yield return this;
            foreach (var child in transform.Children.ToList())
                foreach (var g in child.gameObject.Walk(includeInactive))
                    yield return g;
        }

        internal override void OnDestroyStandIn()
        {
            foreach (var child in transform.Children.ToList()) Destroy(child.gameObject);
            foreach (var c in Components.ToList()) Destroy(c);
            transform.SetParent(null);
        }

        internal override Object CloneStandIn(Transform parent)
        {
            var clone = CloneTree(parent, true);
            clone.name = name + "(Clone)";
            return clone;
        }

        GameObject CloneTree(Transform parent, bool root)
        {
            var go = new GameObject(name) { _activeSelf = _activeSelf, tag = tag, layer = layer };
            go.transform.localPosition = transform.localPosition;
            foreach (var c in Components.Skip(1).Where(c => c)) go.AddComponentInternal(c.CloneFor(go));
            if (parent != null) go.transform.SetParent(parent, false);
            foreach (var child in transform.Children.ToList()) child.gameObject.CloneTree(go.transform, false);
            if (root && go.activeInHierarchy) StandIn.Engine.Activated(go);
            return go;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject != null ? gameObject.name : base.name; set { if (gameObject != null) gameObject.name = value; else base.name = value; } }
        public string tag { get => gameObject.tag; set => gameObject.tag = value; }

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T[] GetComponents<T>() => gameObject.GetComponents<T>();
        public void GetComponents<T>(List<T> results) => gameObject.GetComponents(results);
        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => gameObject.GetComponentsInChildren<T>(includeInactive);
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) => gameObject.GetComponentsInChildren(includeInactive, results);

        /// <summary>A copy for a cloned GameObject; per-object lists are copied by the subclasses.</summary>
        internal virtual Component CloneFor(GameObject go)
        {
            var c = (Component)Activator.CreateInstance(GetType(), true);
            // Fields are copied as they stand, so a reference into the original hierarchy still
            // points there, whereas Unity's Instantiate remaps such references to the copies.
            foreach (var f in AllFields(GetType())) f.SetValue(c, f.GetValue(this));
            c.gameObject = go;
            c.AfterClone();
            return c;
        }

        internal virtual void AfterClone() { }

        static IEnumerable<System.Reflection.FieldInfo> AllFields(Type t)
        {
            for (; t != null && t != typeof(Component); t = t.BaseType)
                foreach (var f in t.GetFields(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.DeclaredOnly))
                    yield return f;
        }
    }

    public class Transform : Component, IEnumerable
    {
        internal readonly List<Transform> Children = new List<Transform>();
        Transform _parent;

        public Vector3 localPosition { get; set; }

        /// <summary>
        /// A position simply adds the parents' local positions, with no rotation or scale, unlike
        /// Unity's Transform.
        /// </summary>
        public Vector3 position
        {
            get => _parent == null ? localPosition : _parent.position + localPosition;
            set => localPosition = _parent == null ? value : value - _parent.position;
        }

        public Transform parent { get => _parent; set => SetParent(value); }
        public Transform root => _parent == null ? this : _parent.root;

        public void SetParent(Transform p) => SetParent(p, true);

        public void SetParent(Transform p, bool worldPositionStays)
        {
            var world = position;
            _parent?.Children.Remove(this);
            _parent = p;
            p?.Children.Add(this);
            if (worldPositionStays) position = world;
        }

        /// <summary>
        /// Searches only direct children by exact name, so a path such as "a/b" finds nothing,
        /// whereas Unity's Find follows it.
        /// </summary>
        public Transform Find(string n) => Children.FirstOrDefault(c => c.name == n);

        public IEnumerator GetEnumerator() => Children.ToList().GetEnumerator();
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
        public bool isActiveAndEnabled => enabled && gameObject != null && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool Awoken, Started;

        public Coroutine StartCoroutine(IEnumerator routine) => StandIn.Engine.Start(this, routine);
        public void StopCoroutine(Coroutine routine) => StandIn.Engine.Stop(routine);
        public void StopCoroutine(IEnumerator routine) => StandIn.Engine.Stop(this, routine);

        internal override void OnDestroyStandIn() => StandIn.Engine.Destroyed(this);
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DefaultExecutionOrder : Attribute
    {
        public DefaultExecutionOrder(int order) { this.order = order; }
        public int order { get; }
    }
}
