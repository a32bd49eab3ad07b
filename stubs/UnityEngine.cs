/*
 * Stand-in for the Unity engine's core module (UnityEngine.CoreModule): objects with Unity null,
 * GameObjects, components, behaviours and their messages, coroutines, transforms, ScriptableObject,
 * Time, Debug, Resources, JsonUtility, the attributes and KeyCode. It holds only what the mod and
 * the other stand-in files call. It is not the engine: there is one scene, nothing renders, and
 * StandIn.Engine.Step drives the frames.
 *
 * Instantiate copies a hierarchy the way Unity's serializer does: a script (MonoBehaviour) keeps
 * its public and [SerializeField] fields (primitives, strings, enums, structs, object references,
 * arrays and List<T> of these, and [Serializable] classes); an engine component (any other
 * Component) keeps all its fields. References into the copied hierarchy point at the copies;
 * anything else (ScriptableObjects, meshes, materials, textures) is shared.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    /// <summary>Base of every engine object; a destroyed one compares equal to null, as in Unity.</summary>
    public class Object
    {
        static int nextId;
        /// <summary>
        /// Objects are held only by weak references, so one that nothing else references drops out
        /// once it is collected. In Unity a created asset such as a ScriptableObject stays loaded,
        /// and Resources.FindObjectsOfTypeAll still lists it, until it is destroyed or unloaded.
        /// </summary>
        static readonly List<WeakReference<Object>> everything = new List<WeakReference<Object>>();
        static int pruneAt = 1024;
        int id;
        internal bool destroyed;
        string objectName = "";

        public Object() { Register(); }

        void Register()
        {
            id = ++nextId;
            if (everything.Count >= pruneAt)
            {
                everything.RemoveAll(w => !w.TryGetTarget(out var o) || o.destroyed);
                pruneAt = Math.Max(1024, everything.Count * 2);
            }
            everything.Add(new WeakReference<Object>(this));
        }

        /// <summary>A component's name is its GameObject's, as in Unity.</summary>
        public string name
        {
            get { return this is Component c && c.go is object ? c.go.objectName : objectName; }
            set { if (this is Component c && c.go is object) c.go.objectName = value; else objectName = value; }
        }

        public int GetInstanceID() { return id; }

        public override string ToString() { return name + " (" + GetType().FullName + ")"; }

        public static implicit operator bool(Object o) { return o is object && !o.destroyed; }

        public static bool operator ==(Object a, Object b)
        {
            if (a is null) return b is null || b.destroyed;
            if (b is null) return a.destroyed;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) { return !(a == b); }

        public override bool Equals(object other) { return other is Object o ? this == o : other == null && destroyed; }

        public override int GetHashCode() { return id; }

        /// <summary>Every object not yet destroyed and still referenced somewhere (Resources.FindObjectsOfTypeAll).</summary>
        internal static List<T> AllLoaded<T>()
        {
            var result = new List<T>();
            foreach (var w in everything)
                if (w.TryGetTarget(out var o) && !o.destroyed && o is T t) result.Add(t);
            return result;
        }

        public static T Instantiate<T>(T original) where T : Object
        {
            return (T)Cloner.Clone(original, null, true, null, null);
        }

        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            return (T)Cloner.Clone(original, parent, false, null, null);
        }

        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
        {
            return (T)Cloner.Clone(original, parent, worldPositionStays, null, null);
        }

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            return (T)Cloner.Clone(original, null, true, position, rotation);
        }

        /// <summary>Destroys at the end of the current frame, as Unity does.</summary>
        public static void Destroy(Object obj) { Destroy(obj, 0f); }

        public static void Destroy(Object obj, float t)
        {
            if (obj) StandIn.Engine.pendingDestroys.Add(new KeyValuePair<Object, float>(obj, Time.time + t));
        }

        public static void DestroyImmediate(Object obj) { Lifecycle.DestroyNow(obj); }

        /// <summary>The stand-in has one scene that never unloads, so every object already survives.</summary>
        public static void DontDestroyOnLoad(Object target) { }

        /// <summary>Components of type T on active GameObjects, in creation order.</summary>
        public static T[] FindObjectsOfType<T>() where T : Object
        {
            var result = new List<T>();
            // Only components are searched, so FindObjectsOfType<GameObject>() gives an empty
            // array in this stub, unlike Unity, which returns the active GameObjects.
            foreach (var go in StandIn.Engine.gameObjects)
                if (go.activeInHierarchy)
                    foreach (var c in go.components)
                        if (c is T t) result.Add(t);
            return result.ToArray();
        }

        public static T FindObjectOfType<T>() where T : Object
        {
            var all = FindObjectsOfType<T>();
            return all.Length > 0 ? all[0] : null;
        }

        /// <summary>A field-for-field copy with a fresh identity; the cloner then deepens it.</summary>
        internal Object ShallowCopy()
        {
            var o = (Object)MemberwiseClone();
            o.destroyed = false;
            o.Register();
            return o;
        }
    }

    /// <summary>An object in the one scene: a transform, components and children.</summary>
    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool selfActive = true;
        public int layer;
        public Transform transform { get; }

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform();
            transform.go = this;
            components.Add(transform);
            StandIn.Engine.gameObjects.Add(this);
        }

        public bool activeSelf { get { return selfActive; } }

        public bool activeInHierarchy
        {
            get
            {
                for (var t = transform; t is object; t = t.parentTransform)
                    if (!t.go.selfActive) return false;
                return true;
            }
        }

        public void SetActive(bool value)
        {
            if (selfActive == value) return;
            bool was = activeInHierarchy;
            selfActive = value;
            Lifecycle.HierarchyChanged(this, was);
        }

        public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }

        public Component AddComponent(Type type)
        {
            var c = Lifecycle.Create(type, this);
            if (c is MonoBehaviour b && activeInHierarchy) Lifecycle.Wake(b);
            return c;
        }

        public T GetComponent<T>()
        {
            foreach (var c in components) if (c is T t) return t;
            return default(T);
        }

        public T[] GetComponents<T>()
        {
            var result = new List<T>();
            foreach (var c in components) if (c is T t) result.Add(t);
            return result.ToArray();
        }

        public T GetComponentInChildren<T>(bool includeInactive = false)
        {
            var all = GetComponentsInChildren<T>(includeInactive);
            return all.Length > 0 ? all[0] : default(T);
        }

        /// <summary>Depth first, self first; inactive objects only when asked, as in Unity.</summary>
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var result = new List<T>();
            Collect(transform, includeInactive, result);
            return result.ToArray();
        }

        static void Collect<T>(Transform t, bool includeInactive, List<T> result)
        {
            if (!includeInactive && !t.go.activeInHierarchy) return;
            foreach (var c in t.go.components) if (c is T x) result.Add(x);
            foreach (var child in t.children) Collect(child, includeInactive, result);
        }

        public T GetComponentInParent<T>()
        {
            for (var t = transform; t is object; t = t.parentTransform)
            {
                if (!t.go.activeInHierarchy) continue;
                foreach (var c in t.go.components) if (c is T x) return x;
            }
            return default(T);
        }
    }

    /// <summary>Something attached to a GameObject.</summary>
    public class Component : Object
    {
        internal GameObject go;

        public GameObject gameObject { get { return go; } }

        public Transform transform { get { return go.transform; } }

        public T GetComponent<T>() { return go.GetComponent<T>(); }

        public T[] GetComponents<T>() { return go.GetComponents<T>(); }

        public T GetComponentInChildren<T>(bool includeInactive = false) { return go.GetComponentInChildren<T>(includeInactive); }

        public T[] GetComponentsInChildren<T>(bool includeInactive = false) { return go.GetComponentsInChildren<T>(includeInactive); }

        public T GetComponentInParent<T>() { return go.GetComponentInParent<T>(); }
    }

    /// <summary>A component that can be switched on and off; scripts get OnEnable/OnDisable for it.</summary>
    public class Behaviour : Component
    {
        internal bool on = true;

        public bool enabled
        {
            get { return on; }
            set
            {
                if (on == value) return;
                on = value;
                if (this is MonoBehaviour b) Lifecycle.EnabledChanged(b);
            }
        }

        public bool isActiveAndEnabled
        {
            get { return this is MonoBehaviour b ? b.enableSent : on && go.activeInHierarchy; }
        }
    }

    /// <summary>A script: its Awake, OnEnable, Start, FixedUpdate, Update, LateUpdate, OnDisable and
    /// OnDestroy are found by name on the concrete class and run by StandIn.Engine.</summary>
    public class MonoBehaviour : Behaviour
    {
        internal bool awoken, enableSent, started;
        internal int order;
        internal Lifecycle.Messages messages;

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var c = new Coroutine(this, routine);
            StandIn.Engine.coroutines.Add(c);
            c.Advance();
            return c;
        }

        public void StopCoroutine(Coroutine routine) { if (routine != null) routine.done = true; }

        public void StopCoroutine(IEnumerator routine)
        {
            foreach (var c in StandIn.Engine.coroutines) if (c.owner == this && c.stack.Count > 0 && c.stack.ToArray()[c.stack.Count - 1] == routine) c.done = true;
        }

        public void StopAllCoroutines()
        {
            foreach (var c in StandIn.Engine.coroutines) if (c.owner == this) c.done = true;
        }
    }

    /// <summary>Position, rotation and scale in a parent/child tree.</summary>
    public sealed class Transform : Component, IEnumerable
    {
        internal Transform parentTransform;
        internal readonly List<Transform> children = new List<Transform>();
        Vector3 localPos;
        Quaternion localRot = Quaternion.identity;
        Vector3 localScl = Vector3.one;

        internal Transform() { }

        public Vector3 localPosition { get { return localPos; } set { localPos = value; } }

        public Quaternion localRotation { get { return localRot; } set { localRot = value; } }

        public Vector3 localScale { get { return localScl; } set { localScl = value; } }

        public Vector3 position
        {
            get { return parentTransform is object ? parentTransform.TransformPoint(localPos) : localPos; }
            set { localPos = parentTransform is object ? parentTransform.InverseTransformPoint(value) : value; }
        }

        public Quaternion rotation
        {
            get { return parentTransform is object ? parentTransform.rotation * localRot : localRot; }
            set { localRot = parentTransform is object ? Quaternion.Inverse(parentTransform.rotation) * value : value; }
        }

        /// <summary>The product of the scales up the chain (exact without skew, as Unity's is).</summary>
        public Vector3 lossyScale
        {
            get { return parentTransform is object ? Vector3.Scale(parentTransform.lossyScale, localScl) : localScl; }
        }

        public Vector3 forward
        {
            get { return rotation * Vector3.forward; }
            set { rotation = Quaternion.LookRotation(value); }
        }

        public Vector3 up
        {
            get { return rotation * Vector3.up; }
            set { rotation = Quaternion.FromToRotation(Vector3.up, value); }
        }

        public Vector3 right { get { return rotation * Vector3.right; } }

        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                var m = Matrix4x4.TRS(localPos, localRot, localScl);
                return parentTransform is object ? parentTransform.localToWorldMatrix * m : m;
            }
        }

        public Matrix4x4 worldToLocalMatrix { get { return localToWorldMatrix.inverse; } }

        public Transform parent { get { return parentTransform; } }

        public Transform root
        {
            get
            {
                var t = this;
                while (t.parentTransform is object) t = t.parentTransform;
                return t;
            }
        }

        public int childCount { get { return children.Count; } }

        public Transform GetChild(int index) { return children[index]; }

        public IEnumerator GetEnumerator() { return children.ToArray().GetEnumerator(); }

        /// <summary>Re-parents; with worldPositionStays the world pose is kept, otherwise the local
        /// one. Moving under an inactive or active parent deactivates or activates, as in Unity.</summary>
        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (p == parentTransform) return;
            Vector3 pos = position, scale = lossyScale;
            Quaternion rot = rotation;
            bool was = go.activeInHierarchy;
            Link(p);
            if (worldPositionStays)
            {
                position = pos;
                rotation = rot;
                localScl = p is object ? Divide(scale, p.lossyScale) : scale;
            }
            Lifecycle.HierarchyChanged(go, was);
        }

        /// <summary>Hooks the tree up with no position change and no messages.</summary>
        internal void Link(Transform p)
        {
            if (parentTransform is object) parentTransform.children.Remove(this);
            parentTransform = p;
            if (p is object) p.children.Add(this);
        }

        public void SetPositionAndRotation(Vector3 pos, Quaternion rot)
        {
            position = pos;
            rotation = rot;
        }

        public void Rotate(float xAngle, float yAngle, float zAngle, Space relativeTo)
        {
            var q = Quaternion.Euler(xAngle, yAngle, zAngle);
            if (relativeTo == Space.Self) localRot = localRot * q;
            else rotation = q * rotation;
        }

        public Vector3 TransformPoint(Vector3 p)
        {
            var q = localPos + localRot * Vector3.Scale(localScl, p);
            return parentTransform is object ? parentTransform.TransformPoint(q) : q;
        }

        public Vector3 InverseTransformPoint(Vector3 p)
        {
            var q = parentTransform is object ? parentTransform.InverseTransformPoint(p) : p;
            return Divide(Quaternion.Inverse(localRot) * (q - localPos), localScl);
        }

        public Vector3 TransformDirection(Vector3 d) { return rotation * d; }

        public Vector3 InverseTransformDirection(Vector3 d) { return Quaternion.Inverse(rotation) * d; }

        public Vector3 InverseTransformVector(Vector3 v)
        {
            var q = parentTransform is object ? parentTransform.InverseTransformVector(v) : v;
            return Divide(Quaternion.Inverse(localRot) * q, localScl);
        }

        /// <summary>A direct child by name, or a path of names separated by '/'; inactive ones too.</summary>
        public Transform Find(string n)
        {
            var t = this;
            foreach (var part in n.Split('/'))
            {
                Transform next = null;
                foreach (var c in t.children) if (c.name == part) { next = c; break; }
                if (next is null) return null;
                t = next;
            }
            return t;
        }

        public bool IsChildOf(Transform p)
        {
            for (var t = this; t is object; t = t.parentTransform) if (t == p) return true;
            return false;
        }

        static Vector3 Divide(Vector3 a, Vector3 b)
        {
            return new Vector3(b.x == 0f ? 0f : a.x / b.x, b.y == 0f ? 0f : a.y / b.y, b.z == 0f ? 0f : a.z / b.z);
        }
    }

    /// <summary>A data asset; CreateInstance sends it Awake and OnEnable as Unity does.</summary>
    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject
        {
            var so = (T)Activator.CreateInstance(typeof(T), true);
            Lifecycle.SendAssetMessages(so);
            return so;
        }
    }

    public enum Space { World, Self }

    /// <summary>Base of what a coroutine may yield.</summary>
    public class YieldInstruction { }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    public sealed class WaitForFixedUpdate : YieldInstruction { }

    public sealed class WaitForEndOfFrame : YieldInstruction { }

    /// <summary>A running coroutine: a stack of iterators (a yielded IEnumerator nests) and what it waits for.</summary>
    public sealed class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour owner;
        internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal object waiting;
        internal float resumeAt;
        internal int yieldedFrame;
        internal bool done;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            this.owner = owner;
            stack.Push(routine);
        }

        /// <summary>Runs until the next yield that waits, or to the end.</summary>
        internal void Advance()
        {
            waiting = null;
            while (!done)
            {
                if (!owner || !owner.gameObject.activeInHierarchy) { done = true; return; }
                var top = stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e) { Debug.LogException(e); done = true; return; }
                if (!more)
                {
                    stack.Pop();
                    if (stack.Count == 0) done = true;
                    continue;
                }
                var y = top.Current;
                if (y is IEnumerator nested) { stack.Push(nested); continue; }
                if (y is Coroutine other && other.done) continue;
                if (y is WaitForSeconds s) resumeAt = Time.time + s.seconds;
                waiting = y;
                yieldedFrame = Time.frameCount;
                return;
            }
        }

        /// <summary>True when what it waits for has come in this phase of the frame.</summary>
        internal bool Ready(int phase)
        {
            if (done) return false;
            switch (waiting)
            {
                case WaitForFixedUpdate _: return phase == 0;
                case WaitForEndOfFrame _: return phase == 2;
                case WaitForSeconds _: return phase == 1 && Time.time >= resumeAt && Time.frameCount > yieldedFrame;
                case Coroutine other: return phase == 1 && other.done;
                default: return phase == 1 && Time.frameCount > yieldedFrame;
            }
        }
    }

    /// <summary>The frame clock that StandIn.Engine advances.</summary>
    public static class Time
    {
        static readonly Stopwatch clock = Stopwatch.StartNew();
        internal static double frameTime, fixedClock, unscaled;
        internal static bool inFixedStep;

        /// <summary>The frame's time; inside FixedUpdate it is the fixed step's time, as in Unity.</summary>
        public static float time { get { return (float)(inFixedStep ? fixedClock : frameTime); } }

        public static float fixedTime { get { return (float)fixedClock; } }

        public static float deltaTime { get; internal set; }

        public static float fixedDeltaTime { get; set; } = 0.02f;

        public static float unscaledTime { get { return (float)unscaled; } }

        public static float realtimeSinceStartup { get { return (float)clock.Elapsed.TotalSeconds; } }

        public static int frameCount { get; internal set; }
    }

    /// <summary>The console log.</summary>
    public static class Debug
    {
        public static void LogError(object message) { Console.Error.WriteLine("Error: " + message); }

        public static void LogException(Exception exception) { Console.Error.WriteLine(exception); }
    }

    public static class Resources
    {
        /// <summary>Every loaded object of the type, inactive and asset ones included.</summary>
        public static T[] FindObjectsOfTypeAll<T>() where T : Object { return Object.AllLoaded<T>().ToArray(); }
    }

    /// <summary>Hands on to Newtonsoft.Json, limited to what Unity's serializer sees: public and
    /// [SerializeField] fields, no properties.</summary>
    public static class JsonUtility
    {
        sealed class FieldsOnly : Newtonsoft.Json.Serialization.DefaultContractResolver
        {
            protected override List<MemberInfo> GetSerializableMembers(Type objectType)
            {
                var result = new List<MemberInfo>();
                // Public readonly fields pass this filter and CreateProperty makes them writable,
                // so they are filled from the JSON, unlike Unity, which never serializes readonly
                // fields. Public fields of types Unity cannot serialize, such as dictionaries, are
                // filled here too, where Unity skips them.
                foreach (var f in objectType.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                    if ((f.IsPublic || f.IsDefined(typeof(SerializeField), true)) && (f.Attributes & FieldAttributes.NotSerialized) == 0) result.Add(f);
                return result;
            }

            protected override Newtonsoft.Json.Serialization.JsonProperty CreateProperty(MemberInfo member, Newtonsoft.Json.MemberSerialization memberSerialization)
            {
                var p = base.CreateProperty(member, memberSerialization);
                p.Readable = p.Writable = true;
                return p;
            }
        }

        static readonly Newtonsoft.Json.JsonSerializerSettings settings = new Newtonsoft.Json.JsonSerializerSettings { ContractResolver = new FieldsOnly() };

        /// <summary>
        /// A type derived from UnityEngine.Object is constructed and filled here, unlike Unity's
        /// FromJson, which throws for such types. Nested class fields are also filled without any
        /// [Serializable] check, which Unity's serializer requires.
        /// </summary>
        public static T FromJson<T>(string json) { return Newtonsoft.Json.JsonConvert.DeserializeObject<T>(json, settings); }
    }

    /// <summary>Makes Instantiate and JsonUtility keep a non-public field.</summary>
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute { }

    /// <summary>Orders a script's messages against others; lower runs first, 0 by default.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DefaultExecutionOrder : Attribute
    {
        public int order { get; }
        public DefaultExecutionOrder(int order) { this.order = order; }
    }

    /// <summary>Unity's key codes for the keys the mod binds (the numbers Rewired's keyboard codes share).</summary>
    public enum KeyCode
    {
        None = 0,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
    }

    /// <summary>Creation, messages, activation and destruction of components.</summary>
    internal static class Lifecycle
    {
        internal sealed class Messages
        {
            public MethodInfo Awake, OnEnable, Start, FixedUpdate, Update, LateUpdate, OnDisable, OnDestroy;
        }

        static readonly Dictionary<Type, Messages> messageCache = new Dictionary<Type, Messages>();

        internal static Messages For(Type type)
        {
            if (messageCache.TryGetValue(type, out var m)) return m;
            m = new Messages
            {
                Awake = Find(type, "Awake"), OnEnable = Find(type, "OnEnable"), Start = Find(type, "Start"),
                FixedUpdate = Find(type, "FixedUpdate"), Update = Find(type, "Update"), LateUpdate = Find(type, "LateUpdate"),
                OnDisable = Find(type, "OnDisable"), OnDestroy = Find(type, "OnDestroy"),
            };
            messageCache[type] = m;
            return m;
        }

        /// <summary>The most derived parameterless instance method of that name, any accessibility.</summary>
        static MethodInfo Find(Type type, string name)
        {
            for (var t = type; t is object && t != typeof(MonoBehaviour) && t != typeof(ScriptableObject); t = t.BaseType)
            {
                var m = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (m is object) return m;
            }
            return null;
        }

        /// <summary>Calls a message; an exception is logged and the frame goes on, as in Unity.</summary>
        internal static void Send(Object target, MethodInfo method)
        {
            if (method is null) return;
            try
            {
                var result = method.Invoke(target, null);
                if (result is IEnumerator routine && target is MonoBehaviour b) b.StartCoroutine(routine);
            }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
        }

        internal static void SendAssetMessages(ScriptableObject so)
        {
            var m = For(so.GetType());
            Send(so, m.Awake);
            Send(so, m.OnEnable);
        }

        /// <summary>A new component attached with no messages yet.</summary>
        internal static Component Create(Type type, GameObject go)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c.go = go;
            go.components.Add(c);
            if (c is MonoBehaviour b)
            {
                b.messages = For(type);
                var attr = type.GetCustomAttribute<DefaultExecutionOrder>(false);
                b.order = attr is object ? attr.order : 0;
                var list = StandIn.Engine.behaviours;
                int i = list.Count;
                while (i > 0 && list[i - 1].order > b.order) i--;
                list.Insert(i, b);
            }
            return c;
        }

        /// <summary>Awake once, then OnEnable when enabled; for a script on an active object.</summary>
        internal static void Wake(MonoBehaviour b)
        {
            if (!b.awoken)
            {
                b.awoken = true;
                Send(b, b.messages.Awake);
            }
            if (b && b.on && !b.enableSent && b.go.activeInHierarchy)
            {
                b.enableSent = true;
                Send(b, b.messages.OnEnable);
            }
        }

        internal static void EnabledChanged(MonoBehaviour b)
        {
            if (b.on) { if (b.awoken && b.go.activeInHierarchy) Wake(b); }
            else if (b.enableSent)
            {
                b.enableSent = false;
                Send(b, b.messages.OnDisable);
            }
        }

        /// <summary>After a SetActive or SetParent: wakes or disables the subtree if its state changed.</summary>
        internal static void HierarchyChanged(GameObject go, bool wasActive)
        {
            bool now = go.activeInHierarchy;
            if (now && !wasActive) Activate(go.transform);
            else if (!now && wasActive) Deactivate(go.transform);
        }

        internal static void Activate(Transform t)
        {
            if (!t.go.activeInHierarchy) return;
            foreach (var c in t.go.components.ToArray())
                if (c is MonoBehaviour b && !b.destroyed && t.go.activeInHierarchy) Wake(b);
            foreach (var child in t.children.ToArray()) if (child.go.selfActive) Activate(child);
        }

        static void Deactivate(Transform t)
        {
            foreach (var c in t.go.components.ToArray())
                if (c is MonoBehaviour b)
                {
                    foreach (var r in StandIn.Engine.coroutines) if (r.owner == b) r.done = true;
                    if (b.enableSent)
                    {
                        b.enableSent = false;
                        Send(b, b.messages.OnDisable);
                    }
                }
            foreach (var child in t.children.ToArray()) if (child.go.selfActive) Deactivate(child);
        }

        /// <summary>Destroys at once: OnDisable and OnDestroy for scripts that had them, then gone.</summary>
        internal static void DestroyNow(Object obj)
        {
            if (!obj) return;
            if (obj is GameObject go)
            {
                if (go.activeInHierarchy) Deactivate(go.transform);
                DestroyTree(go.transform);
                go.transform.Link(null);
            }
            else if (obj is Transform) Debug.LogError("Destroying a Transform is not allowed; destroy its GameObject.");
            else if (obj is Component c)
            {
                if (c is MonoBehaviour b && b.enableSent)
                {
                    b.enableSent = false;
                    Send(b, b.messages.OnDisable);
                }
                DestroyComponent(c);
            }
            else obj.destroyed = true;
        }

        static void DestroyTree(Transform t)
        {
            foreach (var child in t.children.ToArray()) DestroyTree(child);
            foreach (var c in t.go.components.ToArray()) DestroyComponent(c);
            t.go.destroyed = true;
            StandIn.Engine.gameObjects.Remove(t.go);
        }

        static void DestroyComponent(Component c)
        {
            if (c.destroyed) return;
            if (c is MonoBehaviour b)
            {
                if (b.awoken) Send(b, b.messages.OnDestroy);
                StandIn.Engine.behaviours.Remove(b);
                foreach (var r in StandIn.Engine.coroutines) if (r.owner == b) r.done = true;
            }
            c.destroyed = true;
            if (!(c is Transform)) c.go.components.Remove(c);
        }
    }

    /// <summary>Object.Instantiate: copies a hierarchy or an asset as Unity's serializer does.</summary>
    internal static class Cloner
    {
        sealed class ByReference : IEqualityComparer<object>
        {
            public new bool Equals(object a, object b) { return ReferenceEquals(a, b); }
            public int GetHashCode(object o) { return RuntimeHelpers.GetHashCode(o); }
        }

        const BindingFlags AllFields = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
        static readonly Dictionary<Type, bool> plainStructs = new Dictionary<Type, bool>();

        internal static Object Clone(Object original, Transform parent, bool worldPositionStays, Vector3? position, Quaternion? rotation)
        {
            if (!original) throw new ArgumentException("The Object you want to instantiate is null.");
            var map = new Dictionary<object, object>(new ByReference());
            if (!(original is GameObject) && !(original is Component))
            {
                Object asset;
                if (original is ScriptableObject)
                {
                    asset = (Object)Activator.CreateInstance(original.GetType(), true);
                    CopyFields(original, asset, true, map);
                }
                else
                {
                    asset = original.ShallowCopy();
                    CopyFields(original, asset, false, map);
                }
                asset.name = original.name + "(Clone)";
                if (asset is ScriptableObject so) Lifecycle.SendAssetMessages(so);
                return asset;
            }

            var source = original is GameObject g ? g : ((Component)original).gameObject;
            var copy = CopyTree(source, map);
            copy.name = source.name + "(Clone)";
            var t = copy.transform;
            t.localScale = source.transform.localScale;
            if (parent is null && position is null)
            {
                t.localPosition = source.transform.position;
                t.localRotation = source.transform.rotation;
            }
            else
            {
                t.Link(parent);
                if (position is object)
                {
                    t.position = position.Value;
                    t.rotation = rotation.Value;
                }
                else if (worldPositionStays)
                {
                    t.position = source.transform.position;
                    t.rotation = source.transform.rotation;
                }
                else
                {
                    t.localPosition = source.transform.localPosition;
                    t.localRotation = source.transform.localRotation;
                }
            }
            foreach (var pair in new List<KeyValuePair<object, object>>(map))
                if (pair.Key is Component c && !(c is Transform))
                {
                    CopyFields(c, (Component)pair.Value, c is MonoBehaviour, map);
                    if (c is Behaviour b) ((Behaviour)pair.Value).on = b.on;
                }
            Lifecycle.Activate(t);
            return (Object)map[original];
        }

        static GameObject CopyTree(GameObject source, Dictionary<object, object> map)
        {
            var copy = new GameObject(source.name) { layer = source.layer };
            copy.selfActive = source.selfActive;
            map[source] = copy;
            map[source.transform] = copy.transform;
            foreach (var c in source.components)
                if (!(c is Transform)) map[c] = Lifecycle.Create(c.GetType(), copy);
            foreach (var child in source.transform.children)
            {
                var sub = CopyTree(child.go, map);
                sub.transform.Link(copy.transform);
                sub.transform.localPosition = child.localPosition;
                sub.transform.localRotation = child.localRotation;
                sub.transform.localScale = child.localScale;
            }
            return copy;
        }

        /// <summary>Copies the fields declared below the engine's own base classes. Script rules
        /// (scripts and ScriptableObjects): public or [SerializeField], of a type Unity can
        /// serialize. Engine rules: every field.</summary>
        static void CopyFields(object from, object to, bool script, Dictionary<object, object> map)
        {
            for (var type = from.GetType(); !IsCoreBase(type); type = type.BaseType)
                foreach (var f in type.GetFields(AllFields))
                {
                    if (script && (f.IsInitOnly || (f.Attributes & FieldAttributes.NotSerialized) != 0 || !(f.IsPublic || f.IsDefined(typeof(SerializeField), true)) || !Serializable(f.FieldType))) continue;
                    f.SetValue(to, Copy(f.GetValue(from), script, map));
                }
        }

        static bool IsCoreBase(Type t)
        {
            return t == typeof(object) || t == typeof(Object) || t == typeof(Component) || t == typeof(Behaviour)
                || t == typeof(MonoBehaviour) || t == typeof(ScriptableObject);
        }

        static bool IsList(Type t) { return t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>); }

        /// <summary>What Unity's serializer keeps for a script field (plus System.Type, kept as a reference).</summary>
        static bool Serializable(Type t)
        {
            // Every struct counts here, unlike Unity, whose serializer keeps a custom struct field
            // only when the struct is [Serializable] (the engine's own structs such as Vector3
            // aside). So Instantiate copies a non-[Serializable] struct field here that Unity
            // would leave at its default.
            if (t.IsPrimitive || t.IsEnum || t == typeof(string) || t == typeof(Type) || t.IsValueType) return true;
            if (typeof(Object).IsAssignableFrom(t)) return true;
            if (t.IsArray) return t.GetArrayRank() == 1 && Serializable(t.GetElementType());
            if (IsList(t)) return Serializable(t.GetGenericArguments()[0]);
            return t.IsClass && (t.Attributes & TypeAttributes.Serializable) != 0 && !typeof(Delegate).IsAssignableFrom(t) && !t.IsGenericType && !t.IsAbstract;
        }

        /// <summary>A struct whose fields hold no references: copying the value is enough.</summary>
        static bool Plain(Type t)
        {
            if (t.IsPrimitive || t.IsEnum) return true;
            if (!t.IsValueType) return false;
            if (plainStructs.TryGetValue(t, out bool plain)) return plain;
            plainStructs[t] = true;
            plain = true;
            foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                if (!Plain(f.FieldType)) { plain = false; break; }
            plainStructs[t] = plain;
            return plain;
        }

        static object Copy(object value, bool script, Dictionary<object, object> map)
        {
            // A null field of a [Serializable] class stays null in the copy, while Unity's
            // serializer fills such a field with a new default instance.
            if (value is null || value is string || value is Type || value is Delegate) return value;
            var t = value.GetType();
            if (Plain(t)) return value;
            if (value is Object o) return map.TryGetValue(o, out var mapped) ? mapped : o;
            if (map.TryGetValue(value, out var seen)) return seen;
            if (value is Array a)
            {
                var arr = (Array)a.Clone();
                if (!Plain(t.GetElementType()))
                    for (int i = 0; i < arr.Length; i++) arr.SetValue(Copy(a.GetValue(i), script, map), i);
                return arr;
            }
            if (IsList(t))
            {
                var list = (IList)Activator.CreateInstance(t);
                foreach (var item in (IList)value) list.Add(Copy(item, script, map));
                return list;
            }
            if (t.IsValueType)
            {
                object boxed = value;
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                    if (!Plain(f.FieldType)) f.SetValue(boxed, Copy(f.GetValue(boxed), script, map));
                return boxed;
            }
            if (t.Namespace is object && t.Namespace.StartsWith("System"))
            {
                if (t.IsGenericType && value is IEnumerable)
                    foreach (var ctor in t.GetConstructors())
                    {
                        var ps = ctor.GetParameters();
                        if (ps.Length == 1 && ps[0].ParameterType.IsInstanceOfType(value) && ps[0].ParameterType != typeof(int))
                            return map[value] = ctor.Invoke(new[] { value });
                    }
                return value;
            }
            // The copy takes the value's runtime type and is recorded in map. So a derived
            // instance keeps its type, and two fields that share one object still share its copy.
            // Without [SerializeReference], Unity's serializer copies by the field's declared type
            // and gives each field its own object.
            object copy = Activator.CreateInstance(t, true);
            map[value] = copy;
            for (var type = t; type != typeof(object); type = type.BaseType)
                foreach (var f in type.GetFields(AllFields))
                    if (!script || ((f.Attributes & FieldAttributes.NotSerialized) == 0 && (f.IsPublic || f.IsDefined(typeof(SerializeField), true)) && Serializable(f.FieldType)))
                        f.SetValue(copy, Copy(f.GetValue(value), script, map));
            return copy;
        }
    }
}
