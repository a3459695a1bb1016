// Stand-in for the Unity engine, written for this plug-in's tests and example: GameObject, Component, Behaviour and
// MonoBehaviour (messages found by name through reflection, coroutines run by Engine's frame loop).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        [NonSerialized] internal readonly List<Component> _components = new List<Component>();
        [NonSerialized] internal Transform _transform;
        [NonSerialized] internal bool _activeSelf = true;
        // An asset (a bundle model, a prefab the host marks): never in the scene, so scene queries and the frame loop skip it.
        [NonSerialized] internal bool _isAsset;
        // Set while Instantiate builds a copy, so that nothing in it wakes before its fields are in.
        [NonSerialized] internal bool _building;

        /// <summary>
        /// Any int is kept as the layer in this stub, unlike Unity, which rejects a layer outside 0
        /// to 31 with an error and leaves the layer as it was.
        /// </summary>
        public int layer;
        /// <summary>
        /// Any string is accepted as a tag in this stub, and CompareTag only compares strings,
        /// unlike Unity, which throws when a tag that is not defined in the project's tag list is
        /// assigned.
        /// </summary>
        public string tag = "Untagged";

        public GameObject() : this("New Game Object")
        {
        }

        public GameObject(string name)
        {
            this.name = name;
            _transform = new Transform();
            Attach(_transform);
        }

        public Transform transform => _transform;
        public GameObject gameObject => this;
        public bool activeSelf => _activeSelf;

        public bool activeInHierarchy
        {
            get
            {
                if (_destroyed)
                {
                    return false;
                }
                for (Transform t = _transform; t != null; t = t._parent)
                {
                    GameObject g = t._gameObject;
                    if (!g._activeSelf || g._building)
                    {
                        return false;
                    }
                }
                return true;
            }
        }

        // An asset itself, or under one.
        internal override bool IsAsset()
        {
            for (Transform t = _transform; t != null; t = t._parent)
            {
                if (t._gameObject._isAsset)
                {
                    return true;
                }
            }
            return false;
        }

        internal override bool InActiveScene() => !_destroyed && !IsAsset() && activeInHierarchy;

        public Scene scene => IsAsset() ? default : SceneManager.GetActiveScene();

        public bool CompareTag(string t) => tag == t;

        public void SetActive(bool value)
        {
            if (_activeSelf == value)
            {
                return;
            }
            if (!value)
            {
                bool was = activeInHierarchy;
                if (was)
                {
                    Deactivating();
                }
                _activeSelf = false;
                return;
            }
            _activeSelf = true;
            Activated();
        }

        // Awake / OnEnable for the MonoBehaviours that have just come into the active hierarchy.
        internal void Activated()
        {
            if (!activeInHierarchy || IsAsset())
            {
                return;
            }
            foreach (Component c in _components.ToArray())
            {
                if (c is MonoBehaviour mb && !mb._destroyed)
                {
                    if (!mb._awoken)
                    {
                        mb.Wake();
                    }
                    else if (mb._enabled)
                    {
                        mb.Send("OnEnable");
                    }
                }
            }
            foreach (Transform child in _transform._children.ToArray())
            {
                if (child._gameObject._activeSelf)
                {
                    child._gameObject.Activated();
                }
            }
        }

        private void Deactivating()
        {
            foreach (Transform child in _transform._children.ToArray())
            {
                if (child._gameObject._activeSelf)
                {
                    child._gameObject.Deactivating();
                }
            }
            foreach (Component c in _components.ToArray())
            {
                if (c is MonoBehaviour mb && mb._awoken && mb._enabled && !mb._destroyed && !IsAsset())
                {
                    mb.Send("OnDisable");
                }
            }
        }

        internal void Attach(Component c)
        {
            c._gameObject = this;
            _components.Add(c);
            if (c is MonoBehaviour mb)
            {
                Engine.Track(mb);
            }
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            if (type == typeof(Transform))
            {
                return _transform;
            }
            Component c = (Component)Activator.CreateInstance(type, true);
            Attach(c);
            if (c is ParticleSystem && GetComponent<ParticleSystemRenderer>() == null)
            {
                // Unity adds the renderer with the system.
                Attach(new ParticleSystemRenderer());
            }
            if (c is MonoBehaviour mb && activeInHierarchy && !IsAsset())
            {
                mb.Wake();
            }
            return c;
        }

        // ---- GetComponent family ----

        public T GetComponent<T>()
        {
            foreach (Component c in _components)
            {
                if (c is T t && !c._destroyed)
                {
                    return t;
                }
            }
            return default;
        }

        public Component GetComponent(Type type)
        {
            foreach (Component c in _components)
            {
                if (type.IsInstanceOfType(c) && !c._destroyed)
                {
                    return c;
                }
            }
            return null;
        }

        public Component GetComponent(string type)
        {
            foreach (Component c in _components)
            {
                if (c.GetType().Name == type && !c._destroyed)
                {
                    return c;
                }
            }
            return null;
        }

        public T[] GetComponents<T>()
        {
            List<T> list = new List<T>();
            Collect(list, false, true);
            return list.ToArray();
        }

        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);

        public T GetComponentInChildren<T>(bool includeInactive)
        {
            if (includeInactive || activeInHierarchy || IsAssetActive())
            {
                T own = GetComponent<T>();
                if (own != null)
                {
                    return own;
                }
            }
            foreach (Transform child in _transform._children)
            {
                if (!includeInactive && !child._gameObject._activeSelf)
                {
                    continue;
                }
                T found = child._gameObject.GetComponentInChildren<T>(includeInactive);
                if (found != null)
                {
                    return found;
                }
            }
            return default;
        }

        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            List<T> list = new List<T>();
            Collect(list, true, includeInactive);
            return list.ToArray();
        }

        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);

        public T GetComponentInParent<T>(bool includeInactive)
        {
            for (Transform t = _transform; t != null; t = t._parent)
            {
                GameObject g = t._gameObject;
                if (!includeInactive && !g.activeInHierarchy && !g.IsAssetActive())
                {
                    continue;
                }
                T found = g.GetComponent<T>();
                if (found != null)
                {
                    return found;
                }
            }
            return default;
        }

        // An asset counts as active in its own hierarchy when every object up to its root is active itself: Unity's queries
        // on a prefab's hierarchy see it as the prefab is set, not as a scene would.
        private bool IsAssetActive()
        {
            if (!IsAsset())
            {
                return false;
            }
            for (Transform t = _transform; t != null; t = t._parent)
            {
                if (!t._gameObject._activeSelf)
                {
                    return false;
                }
            }
            return true;
        }

        private void Collect<T>(List<T> list, bool children, bool includeInactive)
        {
            if (children && !includeInactive && !activeInHierarchy && !IsAssetActive())
            {
                return;
            }
            foreach (Component c in _components)
            {
                if (c is T t && !c._destroyed)
                {
                    list.Add(t);
                }
            }
            if (!children)
            {
                return;
            }
            foreach (Transform child in _transform._children)
            {
                child._gameObject.Collect(list, true, includeInactive);
            }
        }

        // ---- finding ----

        public static GameObject Find(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return null;
            }
            string path = name.TrimStart('/');
            int slash = path.IndexOf('/');
            if (slash >= 0)
            {
                string head = path.Substring(0, slash);
                string rest = path.Substring(slash + 1);
                foreach (Object o in Live(typeof(GameObject), true))
                {
                    GameObject g = (GameObject)o;
                    if (g._transform._parent == null && g.name == head)
                    {
                        Transform t = g._transform.Find(rest);
                        if (t != null && t._gameObject.activeInHierarchy)
                        {
                            return t._gameObject;
                        }
                    }
                }
                return null;
            }
            foreach (Object o in Live(typeof(GameObject), true))
            {
                if (o.name == name)
                {
                    return (GameObject)o;
                }
            }
            return null;
        }

        // ---- destruction: the components and children go with it ----

        internal override void DestroyNow() => DestroyTree(true);

        // OnDisable goes out once for the whole tree (Deactivating walks it), then OnDestroy, children first.
        private void DestroyTree(bool sendDisable)
        {
            if (_destroyed)
            {
                return;
            }
            if (sendDisable && activeInHierarchy && !IsAsset())
            {
                Deactivating();
            }
            foreach (Transform child in _transform._children.ToArray())
            {
                child._gameObject.DestroyTree(false);
            }
            foreach (Component c in _components.ToArray())
            {
                if (c is MonoBehaviour mb && mb._awoken && !mb._destroyed)
                {
                    mb.Send("OnDestroy");
                }
            }
            foreach (Component c in _components)
            {
                c.MarkDestroyed();
            }
            Transform parent = _transform._parent;
            if (parent != null)
            {
                parent._children.Remove(_transform);
                _transform._parent = null;
            }
            MarkDestroyed();
        }
    }

    public class Component : Object
    {
        [NonSerialized] internal GameObject _gameObject;

        public GameObject gameObject => _gameObject;
        public Transform transform => _gameObject?._transform;

        public string tag
        {
            get => _gameObject.tag;
            set => _gameObject.tag = value;
        }

        internal override string GetName() => _gameObject != null ? _gameObject.name : base.GetName();

        internal override void SetName(string value)
        {
            if (_gameObject != null)
            {
                _gameObject.name = value;
            }
            else
            {
                base.SetName(value);
            }
        }

        internal override bool IsAsset() => _gameObject == null || _gameObject.IsAsset();

        // As in Unity, a disabled component on an active object is still found.
        internal override bool InActiveScene() => _gameObject != null && _gameObject.InActiveScene();

        public bool CompareTag(string t) => _gameObject != null && _gameObject.tag == t;

        public T GetComponent<T>() => _gameObject.GetComponent<T>();
        public Component GetComponent(Type type) => _gameObject.GetComponent(type);
        public Component GetComponent(string type) => _gameObject.GetComponent(type);
        public T[] GetComponents<T>() => _gameObject.GetComponents<T>();
        public T GetComponentInChildren<T>() => _gameObject.GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => _gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => _gameObject.GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => _gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => _gameObject.GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive) => _gameObject.GetComponentInParent<T>(includeInactive);

        internal override void DestroyNow()
        {
            if (_destroyed)
            {
                return;
            }
            if (this is Transform)
            {
                Debug.LogError("Destroying the transform component is not allowed.");
                return;
            }
            if (this is MonoBehaviour mb && mb._awoken && _gameObject != null && !_gameObject.IsAsset())
            {
                if (mb._enabled && _gameObject.activeInHierarchy)
                {
                    mb.Send("OnDisable");
                }
                mb.Send("OnDestroy");
            }
            _gameObject?._components.Remove(this);
            MarkDestroyed();
        }
    }

    public class Behaviour : Component
    {
        internal bool _enabled = true;

        public bool enabled
        {
            get => _enabled;
            set
            {
                if (_enabled == value)
                {
                    return;
                }
                _enabled = value;
                if (this is MonoBehaviour mb && mb._awoken && !_destroyed && _gameObject != null && _gameObject.activeInHierarchy)
                {
                    mb.Send(value ? "OnEnable" : "OnDisable");
                }
            }
        }

        public bool isActiveAndEnabled => _enabled && !_destroyed && _gameObject != null && _gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        [NonSerialized] internal bool _awoken;
        [NonSerialized] internal bool _started;

        internal void Wake()
        {
            if (_awoken)
            {
                return;
            }
            _awoken = true;
            Send("Awake");
            if (_enabled && !_destroyed && _gameObject != null && _gameObject.activeInHierarchy)
            {
                Send("OnEnable");
            }
        }

        internal bool Send(string message) => Engine.Send(this, message);

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null)
            {
                throw new NullReferenceException("routine is null");
            }
            if (_gameObject == null || !_gameObject.activeInHierarchy)
            {
                Debug.LogError("Coroutine couldn't be started because the game object '" + name + "' is inactive!");
                return null;
            }
            return Engine.StartCoroutine(this, routine);
        }
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour _owner;
        internal readonly Stack<IEnumerator> _stack = new Stack<IEnumerator>();
        internal bool _done;
        // What it waits for: 0 next frame after Update, 1 end of frame, 2 a time, 3 another coroutine.
        internal int _waitKind;
        internal float _waitUntilTime;
        internal Coroutine _waitFor;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            _owner = owner;
            _stack.Push(routine);
        }
    }

    public class YieldInstruction
    {
    }

    public sealed class WaitForEndOfFrame : YieldInstruction
    {
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float _seconds;

        public WaitForSeconds(float seconds)
        {
            _seconds = seconds;
        }
    }
}
