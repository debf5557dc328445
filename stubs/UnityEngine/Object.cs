// Stand-in for the Unity engine: the object model (Object, GameObject, Component, Transform,
// RectTransform, Behaviour, MonoBehaviour). Components hold data; the PlayerLoop drives them.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Object
    {
        internal bool destroyed;
        string _name;

        public virtual string name { get => _name; set => _name = value; }

        /// <summary>Copies a GameObject hierarchy with the same component types; component fields are
        /// not copied (the only prefabs here are blank placeholders).</summary>
        public static T Instantiate<T>(T original) where T : Object
        {
            if (original is GameObject go) return (T)(Object)go.Clone(null);
            // Unlike Unity, which also clones a Component by cloning its GameObject and returning
            // the copy, this stub throws for anything that is not a GameObject.
            throw new NotSupportedException("Instantiate supports GameObjects only: " + original);
        }

        public static void Destroy(Object obj)
        {
            if (obj != null) PlayerLoop.QueueDestroy(obj);
        }

        // There is one scene and it is never unloaded, so every object already survives.
        public static void DontDestroyOnLoad(Object target) { }

        public static bool operator ==(Object a, Object b)
        {
            bool liveA = !ReferenceEquals(a, null) && !a.destroyed;
            bool liveB = !ReferenceEquals(b, null) && !b.destroyed;
            return liveA && liveB ? ReferenceEquals(a, b) : liveA == liveB;
        }

        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => other is Object o && this == o;
        public override int GetHashCode() => base.GetHashCode();
        /// <summary>
        /// Uses the type's short name, where Unity prints the full one, such as
        /// UnityEngine.GameObject.
        /// </summary>
        public override string ToString() => name + " (" + GetType().Name + ")";
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();

        public GameObject() : this("New Game Object") { }

        public GameObject(string name)
        {
            this.name = name;
            AddComponent<Transform>();
        }

        public Transform transform { get; private set; }
        public bool activeSelf { get; private set; } = true;
        public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        /// <summary>
        /// Only sets the flag; Unity would also send OnEnable or OnDisable to the object's
        /// behaviours.
        /// </summary>
        public void SetActive(bool value) => activeSelf = value;

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c.gameObject = this;
            if (c is Transform t)
            {
                // A RectTransform takes the plain Transform's place in the hierarchy.
                if (transform != null)
                {
                    t.TakePlaceOf(transform);
                    components.Remove(transform);
                }
                transform = t;
            }
            components.Add(c);
            c.OnAdded();
            // Registration only lines the behaviour up for Start and Update in a later frame; no
            // Awake is sent in this stub, while Unity calls Awake during AddComponent on an active
            // object.
            if (c is MonoBehaviour mb) PlayerLoop.Register(mb);
            return c;
        }

        public T GetComponent<T>() where T : class
        {
            foreach (var c in components)
                if (c is T found) return found;
            return null;
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive) where T : class
        {
            var list = new List<T>();
            Collect(list, includeInactive);
            return list.ToArray();
        }

        void Collect<T>(List<T> list, bool includeInactive) where T : class
        {
            if (!includeInactive && !activeInHierarchy) return;
            foreach (var c in components)
                if (c is T found) list.Add(found);
            foreach (var child in transform.children)
                child.gameObject.Collect(list, includeInactive);
        }

        internal GameObject Clone(Transform parent)
        {
            var copy = new GameObject(parent == null ? name + "(Clone)" : name) { activeSelf = activeSelf };
            foreach (var c in components)
                if (!(c is Transform) || c is RectTransform) copy.AddComponent(c.GetType());
            copy.transform.SetParent(parent, false);
            foreach (var child in transform.children.ToArray())
                child.gameObject.Clone(copy.transform);
            return copy;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }

        public T GetComponent<T>() where T : class => gameObject.GetComponent<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) where T : class => gameObject.GetComponentsInChildren<T>(includeInactive);

        internal virtual void OnAdded() { }
    }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();
        public Transform parent { get; private set; }
        /// <summary>
        /// worldPositionStays is ignored in this stub, since this Transform has no position to
        /// keep.
        /// </summary>
        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            parent?.children.Remove(this);
            parent = newParent;
            newParent?.children.Add(this);
        }

        internal void TakePlaceOf(Transform old)
        {
            if (old.parent != null) old.parent.children[old.parent.children.IndexOf(old)] = this;
            parent = old.parent;
            foreach (var child in old.children) child.parent = this;
            children.AddRange(old.children);
        }
    }

    public sealed class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; }
        public Vector2 anchorMax { get; set; }
        public Vector2 pivot { get; set; }
        public Vector2 sizeDelta { get; set; }
        public Vector2 anchoredPosition { get; set; }
        /// <summary>
        /// All are plain stored values in this stub, while Unity derives offsetMin and offsetMax
        /// from the anchors, sizeDelta and anchoredPosition, so here setting one leaves the others
        /// unchanged.
        /// </summary>
        public Vector2 offsetMin { get; set; }
        public Vector2 offsetMax { get; set; }
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool started;

        public Coroutine StartCoroutine(IEnumerator routine) => PlayerLoop.StartCoroutine(this, routine);
    }

    public class YieldInstruction { }

    public class AsyncOperation : YieldInstruction
    {
        volatile bool _done;
        public bool isDone { get => _done; internal set => _done = value; }
    }

    /// <summary>Runs an IEnumerator across frames: null waits a frame, a nested IEnumerator runs to
    /// its end first, an AsyncOperation or another Coroutine is waited on until done.</summary>
    public sealed class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour owner;
        readonly Stack<IEnumerator> _stack = new Stack<IEnumerator>();
        object _waitingFor;
        internal bool done;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            this.owner = owner;
            _stack.Push(routine);
        }

        internal void Step()
        {
            while (!done)
            {
                if (_waitingFor is AsyncOperation op && !op.isDone) return;
                if (_waitingFor is Coroutine co && !co.done) return;
                _waitingFor = null;
                var top = _stack.Peek();
                bool moved;
                try { moved = top.MoveNext(); }
                catch (Exception e) { Debug.LogException(e); done = true; return; }
                if (!moved)
                {
                    _stack.Pop();
                    done = _stack.Count == 0;
                    continue;
                }
                if (top.Current is IEnumerator nested) { _stack.Push(nested); continue; }
                _waitingFor = top.Current;
                if (!(_waitingFor is YieldInstruction)) return;
            }
        }
    }
}
