// Stand-in for Unity's object model (UnityEngine.Object, GameObject, Component, Transform,
// Behaviour, MonoBehaviour), its message loop, Time and scenes: our own plain code, written from
// the plug-in's calls, for running it outside the engine. No rendering.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    /// <summary>
    /// Objects, components and transforms here are plain managed objects. Every change to activity,
    /// enabling, parenting or the component list goes through Engine.Sync, which sends Awake,
    /// OnEnable and OnDisable at once. Engine.Frame then runs Start and the update messages for the
    /// behaviours that Sync has switched on. Instantiate rebuilds a hierarchy by reflection and
    /// holds those messages back until the whole copy is built, then syncs the copy in one pass.
    /// </summary>
    [Flags]
    public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61 }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DefaultExecutionOrder : Attribute
    {
        public DefaultExecutionOrder(int order) { this.order = order; }
        public int order { get; }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute { }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute
    {
        public RequireComponent(Type type) { m_Type0 = type; }
        public Type m_Type0;
    }

    public class Object
    {
        static int nextId;
        int id = ++nextId;
        internal bool destroyed, dying;
        string objectName = "";

        public virtual string name { get => objectName; set => objectName = value; }
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() => id;
        public override int GetHashCode() => id;
        public override bool Equals(object other) => ReferenceEquals(this, other) || (other == null && destroyed);

        static bool Dead(Object o) => ReferenceEquals(o, null) || o.destroyed;
        public static bool operator ==(Object a, Object b) => Dead(a) || Dead(b) ? Dead(a) && Dead(b) : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !Dead(o);

        // Assets (meshes, materials, textures) copy themselves; a stand-in with inner collections overrides this.
        protected virtual Object CloneAsset() => (Object)MemberwiseClone();

        public static T Instantiate<T>(T original) where T : Object => Copy(original, null, false, Vector3.zero, Quaternion.identity);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => Copy(original, parent, false, Vector3.zero, Quaternion.identity);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => Copy(original, null, true, position, rotation);

        static T Copy<T>(T original, Transform parent, bool place, Vector3 position, Quaternion rotation) where T : Object
        {
            if (!original) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject source = original as GameObject ?? (original as Component)?.gameObject;
            if (source == null)
            {
                Object asset = original.CloneAsset();
                asset.id = ++nextId;
                asset.name = original.name + "(Clone)";
                return (T)asset;
            }
            var map = new Dictionary<Object, Object>();
            GameObject copy;
            Engine.loading++;
            try
            {
                copy = CloneTree(source, parent, map);
                foreach (KeyValuePair<Object, Object> pair in map)
                    if (pair.Key is Component from && !(from is Transform))
                        CopyFields(from, pair.Value, from.GetType(), map);
                copy.name = source.name + "(Clone)";
                if (place) copy.transform.SetPositionAndRotation(position, rotation);
            }
            finally { Engine.loading--; }
            Engine.Sync(copy);
            return (T)map[original];
        }

        static GameObject CloneTree(GameObject source, Transform parent, Dictionary<Object, Object> map)
        {
            var copy = new GameObject(source.name) { layer = source.layer, tag = source.tag, hideFlags = source.hideFlags };
            copy.activeSelfValue = source.activeSelf;
            map[source] = copy;
            map[source.transform] = copy.transform;
            Transform t = copy.transform, s = source.transform;
            t.localPosition = s.localPosition;
            t.localRotation = s.localRotation;
            t.localScale = s.localScale;
            if (parent) t.Attach(parent);
            foreach (Component c in source.components)
            {
                if (c is Transform || c.destroyed) continue;
                var added = (Component)Activator.CreateInstance(c.GetType(), true);
                added.go = copy;
                copy.components.Add(added);
                map[c] = added;
            }
            foreach (Transform child in s.children.ToArray())
                CloneTree(child.gameObject, t, map);
            return copy;
        }

        // Fields as Unity serializes them: public or [SerializeField], not static, readonly or [NonSerialized].
        static void CopyFields(object from, object to, Type type, Dictionary<Object, Object> map)
        {
            for (; type != typeof(Component); type = type.BaseType)
                foreach (FieldInfo f in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (!f.IsInitOnly && !f.IsDefined(typeof(NonSerializedAttribute)) && (f.IsPublic || f.IsDefined(typeof(SerializeField))))
                        f.SetValue(to, CloneValue(f.GetValue(from), map));
        }

        static object CloneValue(object value, Dictionary<Object, Object> map)
        {
            switch (value)
            {
                case null: return null;
                case Object o: return map.TryGetValue(o, out Object mapped) ? mapped : o;
                case string _: return value;
                case Array array:
                    {
                        Array copy = Array.CreateInstance(array.GetType().GetElementType(), array.Length);
                        for (int i = 0; i < array.Length; i++) copy.SetValue(CloneValue(array.GetValue(i), map), i);
                        return copy;
                    }
                case IList list when value.GetType().IsGenericType:
                    {
                        var copy = (IList)Activator.CreateInstance(value.GetType());
                        foreach (object item in list) copy.Add(CloneValue(item, map));
                        return copy;
                    }
            }
            Type type = value.GetType();
            // A class without [Serializable] comes back as the same reference, so the original and
            // the copy share that object; Unity does not serialize such a field, and its copy
            // keeps its own initial value.
            if (type.IsPrimitive || type.IsEnum || !(type.IsValueType || type.IsDefined(typeof(SerializableAttribute)))) return value;
            object result = type.IsValueType ? value : RuntimeHelpers.GetUninitializedObject(type);
            for (Type t = type; t != null && t != typeof(object) && t != typeof(ValueType); t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (!f.IsDefined(typeof(NonSerializedAttribute)))
                        f.SetValue(result, CloneValue(f.GetValue(value), map));
            return result;
        }

        public static void Destroy(Object obj) => Destroy(obj, 0f);

        /// <summary>
        /// Unity destroys at the end of the current frame, but here a zero delay runs OnDisable and
        /// OnDestroy and marks the object destroyed before returning; a positive delay is checked
        /// only at the end of Engine.Frame.
        /// </summary>
        public static void Destroy(Object obj, float t)
        {
            if (!obj) return;
            if (t > 0f) Engine.Later(obj, t);
            else if (obj is GameObject g) Engine.DestroyTree(g);
            else if (obj is Component c) Engine.DestroyComponent(c);
            else obj.destroyed = true;
        }

        /// <summary>
        /// Only components on live, active scene objects are searched, so GameObject or an asset
        /// type such as Material gives an empty array here, whereas Unity returns loaded objects of
        /// those types.
        /// </summary>
        public static T[] FindObjectsOfType<T>() where T : Object =>
            Engine.objects.Where(g => !g.destroyed && g.activeInHierarchy).SelectMany(g => g.GetComponents<T>()).ToArray();

        public static void DontDestroyOnLoad(Object target)
        {
            GameObject g = target as GameObject ?? (target as Component)?.gameObject;
            if (g) g.transform.root.gameObject.sceneValue = SceneManager.Kept;
        }
    }

    public class ScriptableObject : Object
    {
        /// <summary>
        /// Unlike Unity, which sends Awake and OnEnable to a new ScriptableObject, this only runs
        /// the constructor.
        /// </summary>
        public static T CreateInstance<T>() where T : ScriptableObject => (T)Activator.CreateInstance(typeof(T), true);
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal readonly bool asset = Engine.makingAssets > 0;
        internal bool activeSelfValue = true;
        internal Scene sceneValue;

        public GameObject(string name)
        {
            this.name = name;
            sceneValue = asset ? default : SceneManager.GetActiveScene();
            components.Add(new Transform { go = this });
            if (!asset) Engine.objects.Add(this);
        }

        public Transform transform => (Transform)components[0];
        public int layer { get; set; }
        public string tag { get; set; } = "Untagged";
        public bool activeSelf => activeSelfValue;
        public bool activeInHierarchy => activeSelfValue && !dying && (transform.parent is null || transform.parent.gameObject.activeInHierarchy);
        public Scene scene => transform.root.gameObject.sceneValue;

        public void SetActive(bool value)
        {
            if (activeSelfValue == value) return;
            activeSelfValue = value;
            Engine.Sync(this);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            foreach (RequireComponent need in type.GetCustomAttributes<RequireComponent>(true))
                if (!GetComponent(need.m_Type0)) AddComponent(need.m_Type0);
            var c = (Component)Activator.CreateInstance(type, true);
            c.go = this;
            components.Add(c);
            Engine.Sync(c);
            return c;
        }

        IEnumerable<Component> Live => components.Where(c => !c.destroyed);

        public T GetComponent<T>() => Live.OfType<T>().FirstOrDefault();
        public Component GetComponent(Type type) => Live.FirstOrDefault(type.IsInstanceOfType);
        public T[] GetComponents<T>() => Live.OfType<T>().ToArray();
        public bool TryGetComponent<T>(out T component) => (component = GetComponent<T>()) != null;
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive = false) =>
            transform.Subtree().Where(t => includeInactive || t.gameObject.activeInHierarchy).SelectMany(t => t.gameObject.Live.OfType<T>()).ToArray();

        public T[] GetComponentsInParent<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            for (Transform t = transform; t is not null; t = t.parent)
                if (includeInactive || t.gameObject.activeInHierarchy) found.AddRange(t.gameObject.Live.OfType<T>());
            return found.ToArray();
        }
    }

    public class Component : Object
    {
        internal GameObject go;
        internal bool awoken;

        public GameObject gameObject => go;
        public Transform transform => go.transform;
        public override string name { get => go.name; set => go.name = value; }

        // Stand-in hook: runs once, when the component's object is first active in a scene.
        internal virtual void Awaken() { }

        public T GetComponent<T>() => go.GetComponent<T>();
        public Component GetComponent(Type type) => go.GetComponent(type);
        public T[] GetComponents<T>() => go.GetComponents<T>();
        public bool TryGetComponent<T>(out T component) => go.TryGetComponent(out component);
        public T GetComponentInChildren<T>(bool includeInactive = false) => go.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => go.GetComponentsInChildren<T>(includeInactive);
        public T[] GetComponentsInParent<T>(bool includeInactive = false) => go.GetComponentsInParent<T>(includeInactive);
    }

    public class Behaviour : Component
    {
        [SerializeField] bool enabledValue = true;

        public bool enabled
        {
            get => enabledValue;
            set
            {
                if (enabledValue == value) return;
                enabledValue = value;
                Engine.Sync(this);
            }
        }

        public bool isActiveAndEnabled => enabledValue && go.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool on, started;
    }

    public sealed class Transform : Component
    {
        Vector3 localPositionValue;
        Quaternion localRotationValue = Quaternion.identity;
        Vector3 localScaleValue = Vector3.one;
        Transform parentValue;
        internal readonly List<Transform> children = new List<Transform>();

        public Vector3 localPosition { get => localPositionValue; set => localPositionValue = value; }
        public Quaternion localRotation { get => localRotationValue; set => localRotationValue = value; }
        public Vector3 localScale { get => localScaleValue; set => localScaleValue = value; }
        public Vector3 localEulerAngles { get => localRotationValue.eulerAngles; set => localRotationValue = Quaternion.Euler(value); }

        public Transform parent { get => parentValue; set => SetParent(value, true); }
        public Transform root => parentValue is null ? this : parentValue.root;
        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];

        // A name, or a path of names split by '/', below this transform.
        public Transform Find(string path)
        {
            Transform t = this;
            foreach (string part in path.Split('/'))
                if ((t = t.children.FirstOrDefault(c => c.name == part)) is null) return null;
            return t;
        }

        internal IEnumerable<Transform> Subtree()
        {
            yield return this;
            foreach (Transform child in children.ToArray())
                foreach (Transform t in child.Subtree()) yield return t;
        }

        public bool IsChildOf(Transform other)
        {
            for (Transform t = this; t is not null; t = t.parentValue)
                if (t == other) return true;
            return false;
        }

        public Matrix4x4 localToWorldMatrix =>
            parentValue is null ? Matrix4x4.TRS(localPositionValue, localRotationValue, localScaleValue) : parentValue.localToWorldMatrix * Matrix4x4.TRS(localPositionValue, localRotationValue, localScaleValue);
        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;

        public Vector3 position
        {
            get => parentValue is null ? localPositionValue : parentValue.localToWorldMatrix.MultiplyPoint3x4(localPositionValue);
            set => localPositionValue = parentValue is null ? value : parentValue.worldToLocalMatrix.MultiplyPoint3x4(value);
        }

        public Quaternion rotation
        {
            get => parentValue is null ? localRotationValue : parentValue.rotation * localRotationValue;
            set => localRotationValue = parentValue is null ? value : Quaternion.Inverse(parentValue.rotation) * value;
        }

        public Vector3 lossyScale => parentValue is null ? localScaleValue : Vector3.Scale(parentValue.lossyScale, localScaleValue);
        public Vector3 forward => rotation * Vector3.forward;

        public void SetPositionAndRotation(Vector3 worldPosition, Quaternion worldRotation)
        {
            position = worldPosition;
            rotation = worldRotation;
        }

        public Vector3 TransformPoint(Vector3 p) => localToWorldMatrix.MultiplyPoint3x4(p);
        public Vector3 TransformDirection(Vector3 d) => rotation * d;
        public Vector3 InverseTransformDirection(Vector3 d) => Quaternion.Inverse(rotation) * d;
        public Vector3 InverseTransformPoint(Vector3 p) => worldToLocalMatrix.MultiplyPoint3x4(p);
        public Vector3 TransformVector(Vector3 v) => localToWorldMatrix.MultiplyVector(v);

        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            if (newParent == parentValue) return;
            Vector3 p = position, s = lossyScale;
            Quaternion r = rotation;
            if (newParent is null && parentValue is not null) go.sceneValue = root.gameObject.sceneValue;
            Attach(newParent);
            if (worldPositionStays)
            {
                position = p;
                rotation = r;
                Vector3 ps = parentValue is null ? Vector3.one : parentValue.lossyScale;
                localScale = new Vector3(s.x / ps.x, s.y / ps.y, s.z / ps.z);
            }
            Engine.Sync(go);
        }

        internal void Attach(Transform newParent)
        {
            parentValue?.children.Remove(this);
            parentValue = newParent;
            newParent?.children.Add(this);
        }
    }

    public static class Time
    {
        public static float deltaTime { get; internal set; }
        public static float fixedDeltaTime { get; internal set; } = 0.02f;
        public static float time { get; internal set; }
        public static float unscaledTime { get; internal set; }
    }

    // Stand-in only: the engine's loop. One Frame call is one frame; it also owns destruction
    // and the enable/disable rules.
    public static class Engine
    {
        internal static readonly List<GameObject> objects = new List<GameObject>();
        static readonly List<MonoBehaviour> live = new List<MonoBehaviour>();
        static readonly List<(Object target, float at)> pending = new List<(Object, float)>();
        static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();
        internal static int loading, makingAssets;

        public static void Frame(float dt)
        {
            // Unlike Unity, where fixedDeltaTime is a set step and FixedUpdate may run zero or
            // several times a frame, here both times equal dt and FixedUpdate runs exactly once
            // per Frame.
            Time.deltaTime = Time.fixedDeltaTime = dt;
            Time.time += dt;
            Time.unscaledTime += dt;
            MonoBehaviour[] order = live.OrderBy(b => Order(b.GetType())).ThenBy(b => b.GetInstanceID()).ToArray();
            foreach (MonoBehaviour b in order)
                if (b.on && !b.started)
                {
                    b.started = true;
                    Send(b, "Start");
                }
            foreach (string phase in new[] { "FixedUpdate", "Update", "LateUpdate" })
                foreach (MonoBehaviour b in order)
                    if (b.on) Send(b, phase);
            ParticleSystem.StepAll(dt);
            foreach ((Object target, float at) in pending.Where(p => p.at <= Time.time).ToArray())
            {
                pending.Remove((target, at));
                Object.Destroy(target);
            }
        }

        internal static void Later(Object target, float delay) => pending.Add((target, Time.time + delay));

        static readonly Dictionary<Type, int> orders = new Dictionary<Type, int>();

        static int Order(Type type) =>
            orders.TryGetValue(type, out int order) ? order : orders[type] = type.GetCustomAttribute<DefaultExecutionOrder>()?.order ?? 0;

        internal static void Send(MonoBehaviour b, string message)
        {
            if (b.destroyed && message != "OnDestroy") return;
            MethodInfo m = Message(b.GetType(), message);
            try { m?.Invoke(b, null); }
            // What a message throws is printed, as the engine's console would, and the loop goes on.
            catch (TargetInvocationException e)
            {
                Console.Error.WriteLine(message + " of " + b.GetType().Name + " threw: " + e.InnerException);
            }
        }

        static MethodInfo Message(Type type, string message)
        {
            if (messages.TryGetValue((type, message), out MethodInfo found)) return found;
            for (Type t = type; found == null && t != typeof(MonoBehaviour); t = t.BaseType)
                found = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            return messages[(type, message)] = found;
        }

        internal static void Sync(GameObject g)
        {
            foreach (Transform t in g.transform.Subtree())
                foreach (Component c in t.gameObject.components.ToArray())
                    Sync(c);
        }

        // Unity's rules: Awake when the object is first active, OnEnable/OnDisable as enabled and
        // active change; prefab assets and objects being copied run nothing.
        internal static void Sync(Component c)
        {
            GameObject g = c.go;
            if (c.destroyed || g.asset || loading > 0) return;
            bool active = g.activeInHierarchy;
            if (active && !c.awoken)
            {
                c.awoken = true;
                if (c is MonoBehaviour awake) Send(awake, "Awake");
                else c.Awaken();
                if (c.destroyed) return;
                active = g.activeInHierarchy;
            }
            if (!(c is MonoBehaviour b) || !b.awoken) return;
            bool want = active && b.enabled && !b.dying;
            if (want == b.on) return;
            b.on = want;
            if (want) live.Add(b);
            else live.Remove(b);
            Send(b, want ? "OnEnable" : "OnDisable");
        }

        internal static void DestroyTree(GameObject g)
        {
            if (g.dying) return;
            Transform[] tree = g.transform.Subtree().ToArray();
            foreach (Transform t in tree)
            {
                t.gameObject.dying = true;
                foreach (Component c in t.gameObject.components) c.dying = true;
            }
            foreach (Transform t in tree)
                foreach (Component c in t.gameObject.components.ToArray())
                    Sync(c);
            foreach (Transform t in tree)
                foreach (MonoBehaviour b in t.gameObject.components.OfType<MonoBehaviour>().ToArray())
                    if (b.awoken) Send(b, "OnDestroy");
            g.transform.Attach(null);
            foreach (Transform t in tree)
            {
                objects.Remove(t.gameObject);
                t.gameObject.destroyed = true;
                foreach (Component c in t.gameObject.components) c.destroyed = true;
            }
        }

        internal static void DestroyComponent(Component c)
        {
            if (c is Transform) throw new InvalidOperationException("Can't destroy Transform component of '" + c.name + "'.");
            if (c.dying) return;
            c.dying = true;
            Sync(c);
            if (c is MonoBehaviour b && b.awoken) Send(b, "OnDestroy");
            c.destroyed = true;
            c.go.components.Remove(c);
        }

        // Prefab assets: objects made inside this scope are not in a scene and run no messages.
        internal static T MakeAsset<T>(Func<T> build)
        {
            makingAssets++;
            try { return build(); }
            finally { makingAssets--; }
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        internal Scene(string name) { this.name = name; }
        public string name { get; }
    }

    public static class SceneManager
    {
        static Scene active = new Scene("title");
        internal static readonly Scene Kept = new Scene("DontDestroyOnLoad");

        public static Scene GetActiveScene() => active;

        // Every root object outside DontDestroyOnLoad goes with the old scene.
        public static void LoadScene(string sceneName)
        {
            foreach (GameObject g in Engine.objects.ToArray())
                if (!g.destroyed && g.transform.parent is null && g.sceneValue.name != Kept.name) Object.Destroy(g);
            active = new Scene(sceneName);
        }
    }
}
