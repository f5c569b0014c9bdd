// Stand-in for the Unity engine (UnityEngine.CoreModule): Object, the registry of live objects, Resources.
// Only the members the plugins call; objects hold real state (ids, names, destroyed = null).
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class Object
    {
        static int _nextId;
        static readonly Dictionary<int, Object> _live = new Dictionary<int, Object>();
        internal static readonly object Gate = new object();

        readonly int _id;
        bool _destroyed;
        string _name = "";

        public Object()
        {
            lock (Gate)
            {
                _id = ++_nextId;
                _live[_id] = this;
            }
        }

        public virtual string name { get => _name; set => _name = value ?? ""; }

        public int GetInstanceID() => _id;

        /// <summary>
        /// Destroys at once, so the object compares equal to null right after the call, unlike
        /// Unity, which delays destruction until after the current frame's Update loop.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if ((object)obj == null || obj._destroyed) return;
            obj.OnDestroyStandIn();
            lock (Gate)
            {
                obj._destroyed = true;
                _live.Remove(obj._id);
            }
        }

        internal virtual void OnDestroyStandIn() { }

        /// <summary>Clones an object: a GameObject with its hierarchy, or a Material.</summary>
        public static T Instantiate<T>(T original) where T : Object => (T)original.CloneStandIn(null);

        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)original.CloneStandIn(parent);

        /// <summary>
        /// Any type that does not override this throws, unlike Unity, whose Instantiate clones any
        /// Object.
        /// </summary>
        internal virtual Object CloneStandIn(Transform parent) => throw new NotSupportedException("stand-in: Instantiate of " + GetType().Name);

        internal static List<Object> LiveSnapshot()
        {
            lock (Gate) return _live.OrderBy(p => p.Key).Select(p => p.Value).ToList();
        }

        static bool IsNull(Object o) => (object)o == null || o._destroyed;

        public static bool operator ==(Object a, Object b)
        {
            bool an = IsNull(a), bn = IsNull(b);
            if (an || bn) return an && bn;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        public static implicit operator bool(Object o) => !IsNull(o);

        public override bool Equals(object other) => other is Object o ? this == o : other == null && IsNull(this);

        public override int GetHashCode() => _id;

        public override string ToString() => name + " (" + GetType().FullName + ")";
    }

    public static class Resources
    {
        /// <summary>Every live object of the type: assets, prefabs and inactive objects included.</summary>
        public static T[] FindObjectsOfTypeAll<T>() where T : Object =>
            Object.LiveSnapshot().OfType<T>().ToArray();
    }
}
