// Plain stand-in for the host (Unity engine), written from the mod's call sites; not Unity's code.
// Objects (registry, ids, fake null, Destroy, Instantiate), components, game objects and the transform hierarchy.
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    /// <summary>Base of every Unity object: registry of live objects, unique instance id, "fake null" once destroyed.</summary>
    public class Object : Il2CppSystem.Object
    {
        static int nextId;
        static readonly SortedDictionary<int, Object> live = new();

        int instanceId;
        string objectName = "";
        internal bool destroyed;

        public Object() => Register();

        void Register() { instanceId = ++nextId; live[instanceId] = this; }

        public virtual string name { get => objectName; set => objectName = value; }
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() => instanceId;

        /// <summary>Every live (not destroyed) object, oldest first.</summary>
        internal static List<Object> LiveObjects() => new(live.Values);
        internal static Object FindByInstanceID(int id) => live.TryGetValue(id, out var o) ? o : null;

        static bool Alive(Object o) => o is not null && !o.destroyed;
        public static bool operator ==(Object a, Object b)
        {
            bool aNull = !Alive(a), bNull = !Alive(b);
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        /// <summary>
        /// Equals compares references only in this stub, so a destroyed object does not equal null
        /// through Equals; Unity's Object.Equals applies the same destroyed-counts-as-null
        /// comparison that the == operator uses.
        /// </summary>
        public override bool Equals(object other) => ReferenceEquals(this, other);
        public override int GetHashCode() => instanceId;
        public override string ToString() => $"{name} ({GetType().FullName})";

        // ---- Destroy ----
        public static void Destroy(Object obj) { if (Alive(obj)) obj.DestroyNow(); }

        /// <summary>
        /// Destruction takes effect at once in this stub, so the object reads as null right after
        /// Destroy; Unity's Object.Destroy waits until after the current frame's update loop, and
        /// until then the object still compares as alive.
        /// </summary>
        internal virtual void DestroyNow() { destroyed = true; live.Remove(instanceId); }

        // ---- Instantiate ----
        public static T Instantiate<T>(T original) where T : Object => (T)CloneRoot(original);

        static Object CloneRoot(Object original)
        {
            if (!Alive(original)) throw new System.ArgumentException("The Object you want to instantiate is null.");
            GameObject source = original is GameObject g ? g : original is Component c ? c.gameObject : null;
            if (source == null)
            {
                var copy = original.CloneObject(null);
                copy.name = original.name + "(Clone)";
                return copy;
            }
            var map = new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance);
            var clone = GameObject.CloneTree(source, map);
            foreach (var pair in map)
                if (pair.Value is Component component) Remap(component, map);
            clone.name = source.name + "(Clone)";
            clone.ownScene = StandIn.Engine.CurrentScene;
            var t = clone.transform;
            var src = source.transform;
            t.localScale = src.localScale;
            t.localPosition = src.position;
            t.localRotation = src.rotation;
            return original is Component oc ? map[oc] : clone;
        }

        /// <summary>Memberwise copy with a new identity; containers held in fields are copied (elements remapped through map).</summary>
        internal Object CloneObject(Dictionary<Object, Object> map)
        {
            var copy = (Object)MemberwiseClone();
            copy.NewPointer();
            copy.destroyed = false;
            copy.Register();
            copy.ResetClone();
            Remap(copy, map);
            copy.AfterClone(this);
            return copy;
        }

        /// <summary>Resets engine bookkeeping on a fresh memberwise copy (before fields are remapped).</summary>
        internal virtual void ResetClone() { }
        /// <summary>Lets a type deep-copy private state after cloning.</summary>
        internal virtual void AfterClone(Object source) { }

        static readonly Dictionary<System.Type, FieldInfo[]> fieldCache = new();

        static FieldInfo[] FieldsOf(System.Type type)
        {
            if (fieldCache.TryGetValue(type, out var fields)) return fields;
            var list = new List<FieldInfo>();
            for (var t = type; t != null && t != typeof(Object); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (!f.FieldType.IsValueType) list.Add(f);
            return fieldCache[type] = list.ToArray();
        }

        static void Remap(Object target, Dictionary<Object, Object> map)
        {
            foreach (var field in FieldsOf(target.GetType()))
            {
                if (field.FieldType.IsValueType) continue;
                var value = field.GetValue(target);
                if (value == null) continue;
                var mapped = MapValue(value, map);
                if (!ReferenceEquals(mapped, value)) field.SetValue(target, mapped);
            }
        }

        internal static object MapValue(object value, Dictionary<Object, Object> map)
        {
            switch (value)
            {
                case Object o:
                    return map != null && map.TryGetValue(o, out var m) ? m : o;
                case IStandInContainer container:
                    return container.CopyMapped(v => MapValue(v, map));
                case string:
                    return value;
                case System.Array array:
                    var copy = (System.Array)array.Clone();
                    if (!array.GetType().GetElementType().IsValueType)
                        for (int i = 0; i < copy.Length; i++) copy.SetValue(MapValue(copy.GetValue(i), map), i);
                    return copy;
            }
            var type = value.GetType();
            if (!type.IsGenericType) return value;
            var def = type.GetGenericTypeDefinition();
            if (def == typeof(List<>))
            {
                var list = (IList)System.Activator.CreateInstance(type);
                foreach (var item in (IList)value) list.Add(MapValue(item, map));
                return list;
            }
            if (def == typeof(Dictionary<,>))
            {
                var dict = (IDictionary)System.Activator.CreateInstance(type);
                foreach (DictionaryEntry e in (IDictionary)value) dict[MapValue(e.Key, map)] = MapValue(e.Value, map);
                return dict;
            }
            return value;
        }

    }

    /// <summary>Containers that the stand-in copies (remapping their elements) when an object is cloned.</summary>
    internal interface IStandInContainer
    {
        object CopyMapped(System.Func<object, object> map);
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)System.Activator.CreateInstance(typeof(T), true);
    }

    public class Component : Object
    {
        internal GameObject go;

        public GameObject gameObject => go;
        public Transform transform => go?.transform;
        public override string name { get => go?.name; set { if (go is not null) go.name = value; } }

        public T GetComponent<T>() => go.GetComponent<T>();
        public Il2CppArrayBase<T> GetComponents<T>() => go.GetComponents<T>();
        public Il2CppArrayBase<T> GetComponentsInChildren<T>(bool includeInactive = false) => go.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>(bool includeInactive = false) => go.GetComponentInParent<T>(includeInactive);

        /// <summary>Called right after AddComponent attached this component (plays the part of RequireComponent).</summary>
        internal virtual void OnAttached() { }

        internal override void DestroyNow()
        {
            // A direct Destroy on a Transform is ignored silently here; Unity refuses it as well
            // but logs an error telling the caller to destroy the GameObject instead.
            if (this is Transform && go is { destroyed: false, dying: false }) return; // a Transform goes only with its GameObject
            go?.components.Remove(this);
            base.DestroyNow();
        }
    }

    public class Behaviour : Component
    {
        /// <summary>
        /// Setting enabled only stores the flag in this stub; Unity also sends OnEnable or
        /// OnDisable to the script when the value changes.
        /// </summary>
        public bool enabled { get; set; } = true;
    }

    /// <summary>Script components: the player loop (StandIn.Engine) calls Awake, Start, FixedUpdate, Update, LateUpdate by name.</summary>
    public class MonoBehaviour : Behaviour
    {
        internal bool awoken, started;
        internal override void ResetClone() { awoken = false; started = false; }
    }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new();
        internal Transform transformRef;
        internal bool activeSelfValue = true, dying;
        internal Scene ownScene;

        public GameObject(string name) : this(name, true) { }
        GameObject(string name, bool withTransform)
        {
            this.name = name;
            ownScene = StandIn.Engine.CurrentScene;
            if (withTransform) AddComponentOfType(typeof(Transform));
        }

        public Transform transform => transformRef;
        public int layer { get; set; }
        public bool activeSelf => activeSelfValue;
        public bool activeInHierarchy => activeSelfValue && (transformRef?.parentRef == null || transformRef.parentRef.gameObject.activeInHierarchy);
        /// <summary>
        /// SetActive only stores the flag in this stub; in Unity, changing activation also sends
        /// OnEnable or OnDisable to the enabled scripts on the object and its children, and Awake
        /// to scripts that have not yet awoken.
        /// </summary>
        public void SetActive(bool value) => activeSelfValue = value;

        /// <summary>The scene of the hierarchy's root (objects made while a scene is current belong to it).</summary>
        public Scene scene => transformRef == null ? ownScene : transformRef.root.gameObject.ownScene;

        // ---- Components ----
        public T AddComponent<T>() where T : Component => (T)AddComponentOfType(typeof(T));
        public Component AddComponent(Il2CppSystem.Type componentType) => AddComponentOfType(componentType.SystemType);

        internal Component AddComponentOfType(System.Type type)
        {
            if (destroyed) throw new System.InvalidOperationException("The GameObject has been destroyed.");
            if (!typeof(Component).IsAssignableFrom(type) || type.IsAbstract)
                throw new System.ArgumentException($"AddComponent: {type.FullName} is not a concrete Component type.");
            if (type == typeof(Transform) && transformRef != null) return transformRef;
            if (type == typeof(RectTransform) && transformRef is RectTransform) return transformRef;
            var component = (Component)System.Activator.CreateInstance(type, true);
            component.go = this;
            if (component is Transform t)
            {
                if (transformRef != null) transformRef.ReplaceWith(t);
                else components.Insert(0, t);
                transformRef = t;
            }
            else components.Add(component);
            component.OnAttached();
            return component;
        }

        public T GetComponent<T>()
        {
            foreach (var c in components) if (c is T t && !c.destroyed) return t;
            return default;
        }
        public Il2CppArrayBase<T> GetComponents<T>()
        {
            var result = new List<T>();
            foreach (var c in components) if (c is T t && !c.destroyed) result.Add(t);
            return new Il2CppArrayBase<T>(result.ToArray());
        }
        public Il2CppArrayBase<T> GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var result = new List<T>();
            Collect(this, includeInactive, result);
            return new Il2CppArrayBase<T>(result.ToArray());
        }
        static void Collect<T>(GameObject go, bool includeInactive, List<T> result)
        {
            if (!includeInactive && !go.activeInHierarchy) return;
            foreach (var c in go.components) if (c is T t && !c.destroyed) result.Add(t);
            foreach (var child in go.transformRef.children.ToArray()) Collect(child.gameObject, includeInactive, result);
        }
        public T GetComponentInParent<T>(bool includeInactive = false)
        {
            for (var t = transformRef; t != null; t = t.parentRef)
            {
                if (!includeInactive && !t.gameObject.activeInHierarchy) continue;
                var found = t.gameObject.GetComponent<T>();
                if (found != null) return found;
            }
            return default;
        }

        // ---- Lookup / creation ----
        /// <summary>Finds an active object by name or by path ("a/b"; a leading "/" anchors the path at a root object).</summary>
        public static GameObject Find(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            bool rooted = name.StartsWith("/");
            var parts = name.TrimStart('/').Split('/');
            foreach (var o in LiveObjects())
            {
                if (o is not GameObject go || !go.activeInHierarchy || go.name != parts[^1]) continue;
                var t = go.transform;
                bool match = true;
                for (int i = parts.Length - 2; i >= 0 && match; i--)
                {
                    t = t.parent;
                    match = t != null && t.name == parts[i];
                }
                if (match && (!rooted || t.parent == null)) return go;
            }
            return null;
        }

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            go.AddComponent<MeshFilter>().sharedMesh = Mesh.Primitive(type);
            go.AddComponent<MeshRenderer>().sharedMaterial = Material.DefaultMaterial;
            // Only Sphere, Cylinder and Cube get a collider in this stub; Unity also gives Capsule
            // a CapsuleCollider and gives Plane and Quad a MeshCollider.
            switch (type)
            {
                case PrimitiveType.Sphere: go.AddComponent<SphereCollider>(); break;
                case PrimitiveType.Cylinder: go.AddComponent<CapsuleCollider>(); break;
                case PrimitiveType.Cube: go.AddComponent<BoxCollider>(); break;
            }
            return go;
        }

        // ---- Destroy / clone ----
        internal override void DestroyNow()
        {
            dying = true;
            foreach (var child in transformRef.children.ToArray()) child.gameObject.DestroyNow();
            for (int i = components.Count - 1; i >= 0; i--) if (i < components.Count) components[i].DestroyNow();
            transformRef.DetachFromParent();
            base.DestroyNow();
        }

        /// <summary>Copies a hierarchy: new objects, memberwise component copies; map records source → clone.</summary>
        internal static GameObject CloneTree(GameObject source, Dictionary<Object, Object> map)
        {
            var go = new GameObject(source.name, false)
            {
                layer = source.layer, activeSelfValue = source.activeSelfValue, hideFlags = source.hideFlags
            };
            map[source] = go;
            foreach (var c in source.components)
            {
                var copy = (Component)c.CloneObject(null);
                copy.go = go;
                go.components.Add(copy);
                if (copy is Transform t) go.transformRef = t;
                map[c] = copy;
            }
            foreach (var child in source.transformRef.children)
            {
                var childCopy = CloneTree(child.gameObject, map);
                childCopy.transformRef.parentRef = go.transformRef;
                go.transformRef.children.Add(childCopy.transformRef);
            }
            return go;
        }
    }

    public class Transform : Component
    {
        internal Transform parentRef;
        internal List<Transform> children = new();
        Vector3 localPositionValue;
        Quaternion localRotationValue = Quaternion.identity;
        Vector3 localScaleValue = Vector3.one;

        internal override void ResetClone() { parentRef = null; children = new(); }

        public Vector3 localPosition { get => localPositionValue; set => localPositionValue = value; }
        public Quaternion localRotation { get => localRotationValue; set => localRotationValue = Quaternion.Normalize(value); }
        public Vector3 localScale { get => localScaleValue; set => localScaleValue = value; }

        public Vector3 position
        {
            get => parentRef == null ? localPositionValue : parentRef.TransformPoint(localPositionValue);
            set => localPositionValue = parentRef == null ? value : parentRef.InverseTransformPoint(value);
        }
        public Quaternion rotation
        {
            get => parentRef == null ? localRotationValue : parentRef.rotation * localRotationValue;
            set => localRotation = parentRef == null ? value : Quaternion.Inverse(parentRef.rotation) * value;
        }
        public Vector3 lossyScale => parentRef == null ? localScaleValue : Vector3.Scale(parentRef.lossyScale, localScaleValue);

        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 up { get => rotation * Vector3.up; set => rotation = Quaternion.FromToRotation(Vector3.up, value); }
        public Vector3 right { get => rotation * Vector3.right; set => rotation = Quaternion.FromToRotation(Vector3.right, value); }

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation) { this.position = position; this.rotation = rotation; }

        Vector3 LocalToParent(Vector3 p) => localPositionValue + localRotationValue * Vector3.Scale(localScaleValue, p);
        Vector3 ParentToLocal(Vector3 p) => Divide(Quaternion.Inverse(localRotationValue) * (p - localPositionValue), localScaleValue);
        static Vector3 Divide(Vector3 v, Vector3 s) => new(s.x != 0 ? v.x / s.x : 0, s.y != 0 ? v.y / s.y : 0, s.z != 0 ? v.z / s.z : 0);

        public Vector3 TransformPoint(Vector3 p) { var q = LocalToParent(p); return parentRef == null ? q : parentRef.TransformPoint(q); }
        public Vector3 InverseTransformPoint(Vector3 p) => ParentToLocal(parentRef == null ? p : parentRef.InverseTransformPoint(p));
        public Vector3 TransformDirection(Vector3 d) => rotation * d;
        public Vector3 InverseTransformDirection(Vector3 d) => Quaternion.Inverse(rotation) * d;
        public Vector3 TransformVector(Vector3 v)
        {
            var q = localRotationValue * Vector3.Scale(localScaleValue, v);
            return parentRef == null ? q : parentRef.TransformVector(q);
        }

        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                var local = Matrix4x4.TRS(localPositionValue, localRotationValue, localScaleValue);
                return parentRef == null ? local : parentRef.localToWorldMatrix * local;
            }
        }

        // ---- Hierarchy ----
        public Transform parent { get => parentRef; set => SetParent(value, true); }
        public Transform root { get { var t = this; while (t.parentRef != null) t = t.parentRef; return t; } }
        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];

        public void SetParent(Transform parent, bool worldPositionStays)
        {
            if (parent is not null && parent.IsChildOf(this)) return;
            if (ReferenceEquals(parent, parentRef)) return;
            var scene = gameObject.scene;
            Vector3 pos = position, scale = lossyScale;
            Quaternion rot = rotation;
            DetachFromParent();
            parentRef = parent;
            parent?.children.Add(this);
            if (parent == null) gameObject.ownScene = scene;
            if (worldPositionStays)
            {
                position = pos;
                rotation = rot;
                localScale = parent == null ? scale : Divide(scale, parent.lossyScale);
            }
        }

        internal void DetachFromParent()
        {
            parentRef?.children.Remove(this);
            parentRef = null;
        }

        public bool IsChildOf(Transform parent)
        {
            for (var t = this; t != null; t = t.parentRef) if (ReferenceEquals(t, parent)) return true;
            return false;
        }

        /// <summary>Finds a descendant by a relative path of child names ("a/b").</summary>
        public Transform Find(string path)
        {
            var t = this;
            foreach (var part in path.Split('/'))
            {
                if (part.Length == 0) continue;
                Transform next = null;
                foreach (var child in t.children) if (child.name == part) { next = child; break; }
                if (next == null) return null;
                t = next;
            }
            return t;
        }

        /// <summary>Swaps this transform for another (Transform → RectTransform), keeping pose and hierarchy.</summary>
        internal void ReplaceWith(Transform other)
        {
            other.localPositionValue = localPositionValue;
            other.localRotationValue = localRotationValue;
            other.localScaleValue = localScaleValue;
            other.parentRef = parentRef;
            if (parentRef != null) parentRef.children[parentRef.children.IndexOf(this)] = other;
            other.children = children;
            foreach (var child in children) child.parentRef = other;
            children = new();
            parentRef = null;
            go.components[go.components.IndexOf(this)] = other;
            go = null;
            base.DestroyNow();
        }
    }

    public class RectTransform : Transform
    {
        public Vector2 sizeDelta { get; set; } = new(100, 100);
        public Vector2 pivot { get; set; } = new(0.5f, 0.5f);
        /// <summary>Local rectangle around the pivot (anchors do not stretch it in this stand-in).</summary>
        public Rect rect => new(-pivot.x * sizeDelta.x, -pivot.y * sizeDelta.y, sizeDelta.x, sizeDelta.y);
    }

    public static class Resources
    {
        public static Il2CppReferenceArray<T> FindObjectsOfTypeAll<T>() where T : Object
        {
            var result = new List<T>();
            foreach (var o in Object.LiveObjects()) if (o is T t) result.Add(t);
            return new Il2CppReferenceArray<T>(result.ToArray());
        }

        public static Il2CppReferenceArray<Object> FindObjectsOfTypeAll(Il2CppSystem.Type type)
        {
            var result = new List<Object>();
            foreach (var o in Object.LiveObjects()) if (type.SystemType.IsInstanceOfType(o)) result.Add(o);
            return new Il2CppReferenceArray<Object>(result.ToArray());
        }
    }
}

namespace UnityEngine.SceneManagement
{
    /// <summary>A scene handle; StandIn.Engine.LoadScene makes them. default(Scene) is "no scene" (assets, prefabs).</summary>
    public struct Scene
    {
        internal int handle;
        internal Scene(int handle) => this.handle = handle;
        public int handleID => handle;
        public bool IsValid() => handle != 0;
        public string name => StandIn.Engine.SceneName(this);
        public bool isLoaded => StandIn.Engine.SceneLoaded(this);
        public int buildIndex => StandIn.Engine.SceneBuildIndex(this);
        public static bool operator ==(Scene a, Scene b) => a.handle == b.handle;
        public static bool operator !=(Scene a, Scene b) => a.handle != b.handle;
        public override bool Equals(object other) => other is Scene s && s.handle == handle;
        public override int GetHashCode() => handle;
    }

}
