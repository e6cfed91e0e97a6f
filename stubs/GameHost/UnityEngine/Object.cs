// Stand-in for UnityEngine.Object and the scene object bases (Component, Behaviour, MonoBehaviour, GameObject); Instantiate copies and Awake is called as Unity does.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Il2CppInterop.Runtime.InteropTypes;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61 }

    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }

    public class Object : Il2CppObjectBase
    {
        // Every live object, for the Find* queries; destroyed ones are dropped lazily.
        private static readonly List<Object> Live = new();
        private static int _lastId;
        private readonly int _id = System.Threading.Interlocked.Increment(ref _lastId);
        private string _name = "";
        internal bool destroyed;

        public Object() { lock (Live) Live.Add(this); }

        public virtual string name { get => _name; set => _name = value ?? ""; }
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() => _id;
        public override string ToString() => $"{name} ({GetType().FullName})";

        public static bool operator ==(Object a, Object b)
        {
            bool an = a is null || a.destroyed, bn = b is null || b.destroyed;
            return an || bn ? an && bn : ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => o != null;
        public override bool Equals(object o) => ReferenceEquals(this, o);
        public override int GetHashCode() => _id;

        internal static IEnumerable<T> LiveOf<T>()
        {
            lock (Live)
            {
                Live.RemoveAll(o => o.destroyed);
                return Live.OfType<T>().ToArray();
            }
        }

        // Destruction is immediate here: the object compares equal to null from now on.
        public static void Destroy(Object obj) => DestroyImmediate(obj);
        public static void DestroyImmediate(Object obj)
        {
            if (obj == null) return;
            switch (obj)
            {
                case GameObject go: go.DestroyTree(); break;
                // Destroying a Transform does nothing here and reports nothing. Unity refuses it
                // and logs an error telling the caller to destroy the GameObject instead.
                case Transform t: return;
                case Component c: c.gameObject?.Detach(c); c.destroyed = true; break;
                default: obj.destroyed = true; break;
            }
        }

        public static void DontDestroyOnLoad(Object target)
        {
            var go = target as GameObject ?? (target as Component)?.gameObject;
            // Any object in a hierarchy marks its root as kept here. Unity applies
            // DontDestroyOnLoad only to root GameObjects, or to components on them, and only warns
            // for objects that have a parent.
            if (go != null) go.transform.root.gameObject.persistent = true;
        }

        // Live scene objects: components and GameObjects count only while active in the hierarchy.
        public static T[] FindObjectsOfType<T>() where T : Object =>
            LiveOf<T>().Where(o => o switch
            {
                GameObject g => g.activeInHierarchy,
                Component c => c.gameObject != null && c.gameObject.activeInHierarchy,
                _ => true,
            }).ToArray();
        public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();

        public static T Instantiate<T>(T original) where T : Object => Clone(original, null, false);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => Clone(original, parent, false);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object =>
            Clone(original, parent, worldPositionStays);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object =>
            Instantiate(original, position, rotation, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object =>
            Clone(original, parent, false, (position, rotation));

        private static T Clone<T>(T original, Transform parent, bool worldPositionStays, (Vector3 Position, Quaternion Rotation)? pose = null) where T : Object
        {
            if (original == null) throw new ArgumentException("The Object you want to instantiate is null.");
            var sourceGo = original as GameObject ?? (original as Component)?.gameObject;
            var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            if (sourceGo == null)
            {
                var copy = (Object)Activator.CreateInstance(original.GetType(), true);
                CopyFields(original, copy, typeof(Object), map);
                copy.name = original.name + "(Clone)";
                copy.hideFlags = original.hideFlags;
                return (T)copy;
            }
            var go = GameObject.CloneTree(sourceGo, map);
            go.name = sourceGo.name + "(Clone)";
            foreach (var pair in map.ToArray())
                if (pair.Value is Component c && c is not Transform) CopyFields(pair.Key, c, typeof(Component), map);
            if (parent != null)
            {
                go.transform.SetParent(parent, false);
                if (worldPositionStays)
                {
                    go.transform.SetPositionAndRotation(sourceGo.transform.position, sourceGo.transform.rotation);
                    go.transform.localScale = Transform.Divide(sourceGo.transform.lossyScale, parent.lossyScale);
                }
            }
            if (pose is { } at) go.transform.SetPositionAndRotation(at.Position, at.Rotation);
            // The copy's active components wake before Instantiate returns.
            go.Wake();
            return (T)(original is GameObject ? go : map[original]);
        }

        private static readonly Dictionary<(Type, Type), FieldInfo[]> FieldCache = new();

        // Member-wise copy of the fields declared below `stop`, as Unity copies serialized data.
        private static void CopyFields(object from, object to, Type stop, Dictionary<object, object> map)
        {
            var type = from.GetType();
            FieldInfo[] fields;
            lock (FieldCache)
                if (!FieldCache.TryGetValue((type, stop), out fields))
                {
                    var list = new List<FieldInfo>();
                    for (var t = type; t != null && t != stop && t != typeof(Object); t = t.BaseType)
                        list.AddRange(t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly));
                    FieldCache[(type, stop)] = fields = list.ToArray();
                }
            foreach (var f in fields) f.SetValue(to, Copied(f.GetValue(from), map));
        }

        // A field's value in the copy: references into the copied hierarchy point at their copies, also inside
        // lists and arrays, which are copied; so are the game's plain data objects (one copy each, so shared ones
        // stay shared). As in Unity, listeners added at run time are not copied with an event.
        private static object Copied(object v, Dictionary<object, object> map)
        {
            switch (v)
            {
                case null: return null;
                case Object o: return map.TryGetValue(o, out var mapped) ? mapped : o;
                case UnityEngine.Events.UnityEventBase: return Activator.CreateInstance(v.GetType(), true);
                case Array a:
                    var arr = (Array)a.Clone();
                    if (arr.Rank == 1 && !arr.GetType().GetElementType().IsValueType)
                        for (int i = 0; i < arr.Length; i++) arr.SetValue(Copied(arr.GetValue(i), map), i);
                    return arr;
            }
            if (map.TryGetValue(v, out var done)) return done;
            var type = v.GetType();
            object copy;
            if (v is Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppArrayBase)
                copy = Activator.CreateInstance(type, Copied(type.GetMethod("ToArray").Invoke(v, null), map));
            else if (type.IsGenericType && (type.GetGenericTypeDefinition() == typeof(List<>)
                || type.GetGenericTypeDefinition() == typeof(Il2CppSystem.Collections.Generic.List<>)))
            {
                copy = Activator.CreateInstance(type);
                var add = type.GetMethod("Add");
                foreach (var e in (System.Collections.IEnumerable)v) add.Invoke(copy, new[] { Copied(e, map) });
            }
            else if (type.IsGenericType && type.Namespace == "System.Collections.Generic") copy = Activator.CreateInstance(type, v);
            else if (v is Il2CppSystem.Object data && type.Namespace?.StartsWith("Il2CppScheduleOne", StringComparison.Ordinal) == true)
            {
                copy = data.MemberwiseCopy();
                map[v] = copy;
                CopyFields(v, copy, typeof(Il2CppObjectBase), map);
            }
            else return v;
            return map[v] = copy;
        }
    }

    public class Component : Object
    {
        internal GameObject owner;
        public GameObject gameObject => owner;
        public Transform transform => owner?.transform;
        public override string name { get => owner?.name ?? base.name; set { if (owner != null) owner.name = value; else base.name = value; } }
        // Called once the component is on its GameObject.
        internal virtual void Added() { }

        // Unity's Awake: called once per component, the first time its object is active in the hierarchy.
        private bool _awake;
        private static readonly Dictionary<Type, MethodInfo> AwakeMethods = new();
        /// <summary>
        /// Only Awake is called here. Unity also calls OnEnable on enabled behaviours when they
        /// become active and later calls Start, and neither of those is run by this stub.
        /// </summary>
        internal void Wake()
        {
            if (_awake || destroyed) return;
            _awake = true;
            MethodInfo awake;
            lock (AwakeMethods)
                if (!AwakeMethods.TryGetValue(GetType(), out awake))
                    AwakeMethods[GetType()] = awake = GetType().GetMethod("Awake", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, Type.EmptyTypes);
            awake?.Invoke(this, BindingFlags.DoNotWrapExceptions, null, null, null);
        }
        public T GetComponent<T>() => owner == null ? default : owner.GetComponent<T>();
        public Component GetComponent(Il2CppSystem.Type type) => owner?.GetComponent(type);
        public T[] GetComponents<T>() => owner?.GetComponents<T>() ?? Array.Empty<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => owner == null ? default : owner.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => owner?.GetComponentsInChildren<T>(includeInactive) ?? Array.Empty<T>();
        public T GetComponentInParent<T>(bool includeInactive = false) => owner == null ? default : owner.GetComponentInParent<T>(includeInactive);
        public T[] GetComponentsInParent<T>(bool includeInactive = false) => owner?.GetComponentsInParent<T>(includeInactive) ?? Array.Empty<T>();
    }

    public class Behaviour : Component
    {
        /// <summary>
        /// Setting enabled only stores the flag here. Unity calls OnEnable or OnDisable when the
        /// value changes on an object that is active in the hierarchy.
        /// </summary>
        public bool enabled { get; set; } = true;
        public bool isActiveAndEnabled => enabled && owner != null && owner.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        // Nothing schedules Invoke calls here, so none is pending to cancel.
        public void CancelInvoke() { }
        public void CancelInvoke(string methodName) { }
    }

    // Marks a component type that needs other components on its GameObject (e.g. UI graphics need a RectTransform).
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = true)]
    internal sealed class RequireComponent : Attribute
    {
        public readonly Type Type;
        public RequireComponent(Type type) => Type = type;
    }

    public sealed class GameObject : Object
    {
        private readonly List<Component> _components = new();
        private bool _activeSelf = true;
        private readonly UnityEngine.SceneManagement.Scene _scene = UnityEngine.SceneManagement.SceneManager.ForNewObject;
        internal bool persistent;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name)
        {
            this.name = name;
            Attach(new Transform());
        }
        public GameObject(string name, params Type[] components) : this(name)
        {
            foreach (var type in components) AddComponent(type);
        }

        public Transform transform => (Transform)_components[0];
        public int layer { get; set; }
        // The scene of the hierarchy's root: the one active when it was made, or the kept scene after DontDestroyOnLoad.
        public UnityEngine.SceneManagement.Scene scene
        {
            get { var root = transform.root.gameObject; return root.persistent ? UnityEngine.SceneManagement.SceneManager.Kept : root._scene; }
        }
        public bool activeSelf => _activeSelf;
        public bool activeInHierarchy => _activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        public void SetActive(bool value)
        {
            bool was = activeInHierarchy;
            _activeSelf = value;
            // Activation here only wakes components that have not yet had Awake. Unity also calls
            // OnEnable on activation and OnDisable on deactivation, for the object and its active
            // children.
            if (!was) Wake();
        }

        // Wakes the components of this object and its children once they are active in the hierarchy.
        internal void Wake()
        {
            if (activeInHierarchy) WakeTree(this);
        }
        private static void WakeTree(GameObject go)
        {
            if (!go._activeSelf) return;
            foreach (var c in go._components.ToArray()) c.Wake();
            for (int i = 0; i < go.transform.childCount; i++) WakeTree(go.transform.GetChild(i).gameObject);
        }

        private void Attach(Component c) { c.owner = this; _components.Add(c); }
        internal void Detach(Component c) => _components.Remove(c);

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        internal Component AddComponent(Type type)
        {
            if (typeof(Transform).IsAssignableFrom(type))
            {
                if (type != typeof(RectTransform) || transform is RectTransform) return null;
                var rect = new RectTransform();
                rect.owner = this;
                rect.TakeOver(transform);
                _components[0] = rect;
                return rect;
            }
            foreach (RequireComponent need in type.GetCustomAttributes(typeof(RequireComponent), true))
                if (GetComponents<Component>().All(c => !need.Type.IsInstanceOfType(c))) AddComponent(need.Type);
            // UI components (Unity's UI and text mesh types) live on RectTransforms.
            for (var t = type; t != null; t = t.BaseType)
                if (t.Namespace is "UnityEngine.UI" or "Il2CppTMPro") { AddComponent(typeof(RectTransform)); break; }
            var component = (Component)Activator.CreateInstance(type, true);
            Attach(component);
            component.Added();
            if (activeInHierarchy) component.Wake();
            return component;
        }

        public T GetComponent<T>()
        {
            foreach (var c in _components) if (c is T t) return t;
            return default;
        }
        public Component GetComponent(Il2CppSystem.Type type) => _components.FirstOrDefault(type.Managed.IsInstanceOfType);
        public T[] GetComponents<T>() => _components.OfType<T>().ToArray();
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            if (includeInactive || activeInHierarchy) Collect(this, includeInactive, found);
            return found.ToArray();
        }
        private static void Collect<T>(GameObject go, bool includeInactive, List<T> found)
        {
            if (!includeInactive && !go._activeSelf) return;
            found.AddRange(go._components.OfType<T>());
            for (int i = 0; i < go.transform.childCount; i++) Collect(go.transform.GetChild(i).gameObject, includeInactive, found);
        }
        public T GetComponentInParent<T>(bool includeInactive = false) => GetComponentsInParent<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInParent<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            for (var t = transform; t != null; t = t.parent)
                if (includeInactive || t.gameObject.activeInHierarchy) found.AddRange(t.gameObject._components.OfType<T>());
            return found.ToArray();
        }

        // Finds an active object by name, or by a path of names ("a/b/c") that ends at it.
        public static GameObject Find(string name)
        {
            var parts = name.Trim('/').Split('/');
            foreach (var go in LiveOf<GameObject>())
            {
                if (!go.activeInHierarchy || go.name != parts[^1]) continue;
                var t = go.transform;
                int i = parts.Length - 2;
                for (; i >= 0 && t.parent != null && t.parent.name == parts[i]; i--) t = t.parent;
                if (i < 0 && (!name.StartsWith("/") || t.parent == null)) return go;
            }
            return null;
        }

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            go.AddComponent<MeshFilter>().sharedMesh = Mesh.Primitive(type);
            go.AddComponent<MeshRenderer>();
            switch (type)
            {
                case PrimitiveType.Cube: go.AddComponent<BoxCollider>(); break;
                case PrimitiveType.Sphere: go.AddComponent<SphereCollider>(); break;
                case PrimitiveType.Capsule: case PrimitiveType.Cylinder: go.AddComponent<CapsuleCollider>(); break;
                default: go.AddComponent<MeshCollider>().sharedMesh = go.GetComponent<MeshFilter>().sharedMesh; break;
            }
            return go;
        }

        internal void DestroyTree()
        {
            if (destroyed) return;
            for (int i = transform.childCount - 1; i >= 0; i--) transform.GetChild(i).gameObject.DestroyTree();
            transform.SetParent(null, false);
            foreach (var c in _components) c.destroyed = true;
            destroyed = true;
        }

        // A copy of this object and its children with a new instance of each component; map links originals to copies.
        internal static GameObject CloneTree(GameObject src, Dictionary<object, object> map)
        {
            var go = new GameObject(src.name) { layer = src.layer, _activeSelf = src._activeSelf, hideFlags = src.hideFlags };
            if (src.transform is RectTransform) go.AddComponent<RectTransform>();
            go.transform.CopyPose(src.transform);
            map[src] = go;
            map[src.transform] = go.transform;
            foreach (var c in src._components.Skip(1))
            {
                var copy = (Component)Activator.CreateInstance(c.GetType(), true);
                go.Attach(copy);
                map[c] = copy;
            }
            for (int i = 0; i < src.transform.childCount; i++)
                CloneTree(src.transform.GetChild(i).gameObject, map).transform.SetParent(go.transform, false);
            return go;
        }
    }
}
