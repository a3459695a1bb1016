// Stand-in for the Unity engine, written for this plug-in's tests and example: UnityEngine.Object with the live-object
// registry (FindObjectsOfType, Resources.FindObjectsOfTypeAll), Destroy (at the frame's end) and Instantiate (copies a hierarchy).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        private static int _nextId;
        // Every object made and not yet destroyed, in the order made; destroyed ones are swept out now and then.
        private static readonly List<Object> _registry = new List<Object>();
        private static int _deadCount;

        [NonSerialized] private int _instanceId;
        [NonSerialized] private string _objectName = "";
        [NonSerialized] internal bool _destroyed;

        public Object()
        {
            Register();
        }

        private void Register()
        {
            _instanceId = ++_nextId;
            _destroyed = false;
            _registry.Add(this);
        }

        public string name
        {
            get => GetName();
            set => SetName(value);
        }

        internal virtual string GetName() => _objectName;

        internal virtual void SetName(string value) => _objectName = value ?? "";

        public int GetInstanceID() => _instanceId;

        public override string ToString() => name + " (" + GetType().FullName + ")";

        // ---- null semantics: a destroyed object equals null, as in Unity ----

        private static bool IsDead(Object o) => o is null || o._destroyed;

        public static bool operator ==(Object a, Object b)
        {
            bool aDead = IsDead(a);
            bool bDead = IsDead(b);
            if (aDead || bDead)
            {
                return aDead && bDead;
            }
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        public static implicit operator bool(Object o) => !IsDead(o);

        public override bool Equals(object other)
        {
            if (other is null)
            {
                return _destroyed;
            }
            return ReferenceEquals(this, other);
        }

        public override int GetHashCode() => _instanceId;

        // ---- destruction ----

        public static void Destroy(Object obj) => Destroy(obj, 0f);

        // As in Unity, the object goes at the end of the frame (or once t seconds have passed); until then it is still
        // there, its components and its name with it.
        public static void Destroy(Object obj, float t)
        {
            if (IsDead(obj))
            {
                return;
            }
            Engine.DestroyLater(obj, t);
        }

        public static void DestroyImmediate(Object obj)
        {
            if (!IsDead(obj))
            {
                obj.DestroyNow();
            }
        }

        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets) => DestroyImmediate(obj);

        public static void DontDestroyOnLoad(Object target)
        {
            // One scene in this stand-in: nothing is unloaded, so nothing to keep.
        }

        internal virtual void DestroyNow() => MarkDestroyed();

        internal void MarkDestroyed()
        {
            if (_destroyed)
            {
                return;
            }
            _destroyed = true;
            _deadCount++;
            if (_deadCount > 256 && _deadCount > _registry.Count / 2)
            {
                _registry.RemoveAll(o => o._destroyed);
                _deadCount = 0;
            }
        }

        // Destroys everything made so far (Engine.Reset).
        internal static void DestroyAll()
        {
            foreach (Object o in _registry.ToArray())
            {
                if (!o._destroyed && o is GameObject go && go.transform.parent == null)
                {
                    try
                    {
                        go.DestroyNow();
                    }
                    catch (Exception e)
                    {
                        Debug.LogException(e);
                    }
                }
            }
            foreach (Object o in _registry)
            {
                o._destroyed = true;
            }
            _registry.Clear();
            _deadCount = 0;
        }

        // ---- queries ----

        // Live objects of a type, in the order made. Scene queries leave out asset objects (bundle models, prefabs).
        internal static IEnumerable<Object> Live(Type type, bool sceneOnly)
        {
            int n = _registry.Count;
            for (int i = 0; i < n && i < _registry.Count; i++)
            {
                Object o = _registry[i];
                if (o._destroyed || !type.IsInstanceOfType(o))
                {
                    continue;
                }
                if (sceneOnly && !o.InActiveScene())
                {
                    continue;
                }
                yield return o;
            }
        }

        // True for active scene objects and their enabled components; assets are never in the scene.
        internal virtual bool InActiveScene() => false;

        internal virtual bool IsAsset() => true;

        public static T FindObjectOfType<T>() where T : Object
        {
            foreach (Object o in Live(typeof(T), true))
            {
                return (T)o;
            }
            return null;
        }

        public static T[] FindObjectsOfType<T>() where T : Object
        {
            List<T> found = new List<T>();
            foreach (Object o in Live(typeof(T), true))
            {
                found.Add((T)o);
            }
            return found.ToArray();
        }

        // ---- copying ----

        public static T Instantiate<T>(T original) where T : Object => (T)Instantiate((Object)original);

        public static T Instantiate<T>(T original, Transform parent) where T : Object =>
            (T)Instantiate((Object)original, parent, false);

        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object =>
            (T)Instantiate((Object)original, parent, worldPositionStays);

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object =>
            (T)Instantiate((Object)original, position, rotation);

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object =>
            (T)Instantiate((Object)original, position, rotation, parent);

        public static Object Instantiate(Object original) => Clone(original, t => { });

        public static Object Instantiate(Object original, Transform parent) => Instantiate(original, parent, false);

        public static Object Instantiate(Object original, Transform parent, bool worldPositionStays)
        {
            return Clone(original, t =>
            {
                if (worldPositionStays)
                {
                    Transform src = (original as GameObject)?.transform ?? (original as Component)?.transform;
                    t.SetParent(parent, false);
                    if (src != null)
                    {
                        t.SetPositionAndRotation(src.position, src.rotation);
                    }
                }
                else
                {
                    t.SetParent(parent, false);
                }
            });
        }

        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation) =>
            Clone(original, t => t.SetPositionAndRotation(position, rotation));

        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation, Transform parent)
        {
            return Clone(original, t =>
            {
                t.SetParent(parent, false);
                t.SetPositionAndRotation(position, rotation);
            });
        }

        private static Object Clone(Object original, Action<Transform> place)
        {
            if (IsDead(original))
            {
                throw new ArgumentException("The Object you want to instantiate is null.");
            }
            if (original is GameObject go)
            {
                return Cloner.CloneHierarchy(go, place);
            }
            if (original is Component c)
            {
                GameObject copy = Cloner.CloneHierarchy(c.gameObject, place);
                int index = c.gameObject._components.IndexOf(c);
                return copy._components[index];
            }
            Object asset = original.CloneAsset();
            asset.name = original.name + "(Clone)";
            return asset;
        }

        // A copy of an asset (Mesh, Material, Texture ...): a new object with the same data. Subclasses deepen the copy.
        internal virtual Object CloneAsset()
        {
            Object copy = (Object)MemberwiseClone();
            copy.Register();
            return copy;
        }
    }

    // Copies a GameObject hierarchy as Unity's Instantiate does: the components and their fields, the children, and references
    // into the copied hierarchy pointed at the copy's counterparts.
    internal static class Cloner
    {
        private static readonly Dictionary<Type, FieldInfo[]> _fields = new Dictionary<Type, FieldInfo[]>();

        internal static GameObject CloneHierarchy(GameObject original, Action<Transform> place)
        {
            Dictionary<Object, Object> map = new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance);
            List<(Component from, Component to)> pairs = new List<(Component, Component)>();
            GameObject root = Build(original, null, map, pairs);
            root.name = original.name + "(Clone)";
            root._building = true;
            foreach ((Component from, Component to) in pairs)
            {
                CopyFields(from, to, map);
            }
            try
            {
                place(root.transform);
            }
            finally
            {
                root._building = false;
            }
            root.Activated();
            return root;
        }

        private static GameObject Build(GameObject src, Transform parent, Dictionary<Object, Object> map,
            List<(Component, Component)> pairs)
        {
            GameObject copy = new GameObject(src.name);
            copy._building = parent == null;
            copy._activeSelf = src._activeSelf;
            copy.layer = src.layer;
            copy.tag = src.tag;
            map[src] = copy;
            Transform st = src.transform;
            Transform ct = copy.transform;
            map[st] = ct;
            ct._localPosition = st._localPosition;
            ct._localRotation = st._localRotation;
            ct._localScale = st._localScale;
            if (parent != null)
            {
                ct._parent = parent;
                parent._children.Add(ct);
            }
            foreach (Component c in src._components)
            {
                if (c is Transform || c._destroyed)
                {
                    continue;
                }
                Component cc = (Component)Activator.CreateInstance(c.GetType(), true);
                copy.Attach(cc);
                map[c] = cc;
                pairs.Add((c, cc));
            }
            foreach (Transform child in st._children)
            {
                if (!child._destroyed)
                {
                    Build(child.gameObject, ct, map, pairs);
                }
            }
            return copy;
        }

        // Every instance field through the type hierarchy, short of Component / Object, less those marked [NonSerialized].
        private static FieldInfo[] FieldsOf(Type t)
        {
            if (_fields.TryGetValue(t, out FieldInfo[] found))
            {
                return found;
            }
            List<FieldInfo> list = new List<FieldInfo>();
            for (Type k = t; k != null && k != typeof(Component) && k != typeof(Object); k = k.BaseType)
            {
                foreach (FieldInfo f in k.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (!f.IsInitOnly && !f.IsDefined(typeof(NonSerializedAttribute), false))
                    {
                        list.Add(f);
                    }
                }
            }
            found = list.ToArray();
            _fields[t] = found;
            return found;
        }

        private static void CopyFields(Component from, Component to, Dictionary<Object, Object> map)
        {
            foreach (FieldInfo f in FieldsOf(from.GetType()))
            {
                f.SetValue(to, Remap(f.GetValue(from), map));
            }
        }

        // References into the copied hierarchy go to the copy; arrays and lists are copied (as Unity copies serialized ones).
        private static object Remap(object value, Dictionary<Object, Object> map)
        {
            if (value is Object o)
            {
                return map.TryGetValue(o, out Object m) ? m : o;
            }
            if (value is Array arr && arr.Rank == 1)
            {
                Array copy = (Array)arr.Clone();
                if (!arr.GetType().GetElementType().IsValueType)
                {
                    for (int i = 0; i < copy.Length; i++)
                    {
                        copy.SetValue(Remap(copy.GetValue(i), map), i);
                    }
                }
                return copy;
            }
            if (value is IList list && value.GetType().IsGenericType && value.GetType().GetGenericTypeDefinition() == typeof(List<>))
            {
                IList copy = (IList)Activator.CreateInstance(value.GetType());
                foreach (object item in list)
                {
                    copy.Add(item is Object ? Remap(item, map) : item);
                }
                return copy;
            }
            return value;
        }
    }
}
