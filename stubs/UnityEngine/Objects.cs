// Stand-in for the engine (UnityEngine): not the real engine; a plain replacement that lets the mod run.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags { DontUnloadUnusedAsset = 32 }

    public class Object
    {
        static int nextId;
        readonly int id = Interlocked.Increment(ref nextId);
        internal bool destroyed;
        public virtual string name { get; set; }
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() => id;

        static bool Alive(Object o) => o is not null && !o.destroyed;
        public static implicit operator bool(Object o) => Alive(o);
        public static bool operator ==(Object a, Object b) => a is null ? !Alive(b) : b is null ? a.destroyed : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object o) => o is Object u ? this == u : o == null && destroyed;
        public override int GetHashCode() => id;
        public override string ToString() => name;

        internal virtual void DestroyNow() { destroyed = true; }

        /// <summary>
        /// Destruction happens at once here, and OnDisable and OnDestroy run inside this call.
        /// Unity delays the destruction until after the current Update loop, so there the object
        /// still reads as alive until then.
        /// </summary>
        public static void Destroy(Object obj) { if (Alive(obj)) obj.DestroyNow(); }
        public static void DestroyImmediate(Object obj) => Destroy(obj);
        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            if (go == null) return;
            go.transform.root.gameObject.keepOnLoad = true;
            go.transform.root.SetScene(new Scene { handle = -1, buildIndex = -1 });
        }

        public static T Instantiate<T>(T original) where T : Object => Instantiate(original, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            GameObject go = original as GameObject ?? (original as Component)?.gameObject;
            // Only game objects and components can be copied here; anything else throws. Unity's
            // Instantiate also copies other objects, such as materials, instead of throwing.
            if (go == null) throw new ArgumentException("Instantiate: only game objects and components are copied here");
            GameObject copy = GameObject.Copy(go, parent);
            if (original is GameObject) return copy as T;
            int i = go.components.IndexOf(original as Component);
            return copy.components[i] as T;
        }

        public static T FindObjectOfType<T>() where T : Object
        {
            T[] all = FindObjectsOfType<T>(false);
            return all.Length > 0 ? all[0] : null;
        }
        public static T[] FindObjectsOfType<T>() where T : Object => FindObjectsOfType<T>(false);
        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object
        {
            var found = new List<T>();
            foreach (GameObject go in GameObject.live.ToArray())
            {
                if (!includeInactive && !go.activeInHierarchy) continue;
                if (go is T g) found.Add(g);
                foreach (Component c in go.components)
                    if (c is T t) found.Add(t);
            }
            return found.ToArray();
        }
    }

    public class GameObject : Object
    {
        internal static readonly List<GameObject> live = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();
        internal bool keepOnLoad, dying;
        bool active = true;
        public Transform transform { get; private set; }
        public int layer { get; set; }
        public string tag { get; set; } = "Untagged";
        public Scene scene { get; internal set; }

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            scene = SceneManager.GetActiveScene();
            live.Add(this);
            bool rect = Array.IndexOf(components, typeof(RectTransform)) >= 0;
            transform = rect ? new RectTransform() : new Transform();
            Attach(transform);
            foreach (Type t in components)
                if (!typeof(Transform).IsAssignableFrom(t)) AddComponent(t);
        }

        public bool activeSelf => active;
        public bool activeInHierarchy => active && !destroyed && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        public bool CompareTag(string tag) => this.tag == tag;

        public void SetActive(bool value)
        {
            if (value == active) return;
            var was = new List<MonoBehaviour>();
            CollectBehaviours(was, b => b.isActiveAndEnabled);
            active = value;
            var now = new List<MonoBehaviour>();
            CollectBehaviours(now, b => b.gameObject.activeInHierarchy);
            if (value)
            {
                foreach (MonoBehaviour b in now) b.Wake();
                foreach (MonoBehaviour b in now) if (b.isActiveAndEnabled && !was.Contains(b)) b.Call("OnEnable");
            }
            else foreach (MonoBehaviour b in was) b.Call("OnDisable");
        }

        void CollectBehaviours(List<MonoBehaviour> list, Predicate<MonoBehaviour> keep)
        {
            foreach (Component c in components) if (c is MonoBehaviour b && keep(b)) list.Add(b);
            foreach (Transform ch in transform.children.ToArray()) ch.gameObject.CollectBehaviours(list, keep);
        }

        void Attach(Component c)
        {
            c.gameObject = this;
            components.Add(c);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            Attach(c);
            if (c is MonoBehaviour b && activeInHierarchy)
            {
                b.Wake();
                if (b.enabled && !b.destroyed) b.Call("OnEnable");
            }
            return c;
        }

        public T GetComponent<T>()
        {
            foreach (Component c in components) if (c is T t) return t;
            return default;
        }
        public T[] GetComponents<T>()
        {
            var list = new List<T>();
            foreach (Component c in components) if (c is T t) list.Add(t);
            return list.ToArray();
        }
        public T GetComponentInChildren<T>(bool includeInactive = false)
        {
            T[] all = GetComponentsInChildren<T>(includeInactive);
            return all.Length > 0 ? all[0] : default;
        }
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var list = new List<T>();
            Collect(list, includeInactive);
            return list.ToArray();
        }
        void Collect<T>(List<T> list, bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) return;
            foreach (Component c in components) if (c is T t) list.Add(t);
            foreach (Transform ch in transform.children) ch.gameObject.Collect(list, includeInactive);
        }

        internal override void DestroyNow()
        {
            if (dying) return;
            dying = true;
            foreach (Transform ch in transform.children.ToArray()) ch.gameObject.DestroyNow();
            for (int i = components.Count - 1; i > 0; i--) components[i].DestroyNow();
            transform.SetParent(null, false);
            destroyed = transform.destroyed = true;
            live.Remove(this);
        }

        internal static GameObject Copy(GameObject src, Transform parent)
        {
            var map = new Dictionary<Object, Object>();
            GameObject go = Clone(src, parent, map);
            // Every instance field from the concrete type up to Component is copied, private and
            // non-serialized ones included, and CopyValue remaps any references into the copied
            // hierarchy. Unity's Instantiate copies only serialized fields.
            foreach (var kv in map)
                if (kv.Key is Component c && !(c is Transform))
                    for (Type t = c.GetType(); t != typeof(Component); t = t.BaseType)
                        foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                            f.SetValue(kv.Value, CopyValue(f.GetValue(c), map));
            go.name = src.name + "(Clone)";
            var wake = new List<MonoBehaviour>();
            foreach (Object o in map.Values) if (o is MonoBehaviour b && b.gameObject.activeInHierarchy) wake.Add(b);
            foreach (MonoBehaviour b in wake)
            {
                b.Wake();
                if (b.enabled && !b.destroyed) b.Call("OnEnable");
            }
            return go;
        }

        // References inside the copied hierarchy point to the copies; arrays and lists are not shared.
        static object CopyValue(object v, Dictionary<Object, Object> map)
        {
            if (v is Object o) return map.TryGetValue(o, out Object m) ? m : o;
            if (v is Array a)
            {
                var copy = (Array)a.Clone();
                if (a.Rank == 1 && !a.GetType().GetElementType().IsValueType) for (int i = 0; i < copy.Length; i++) copy.SetValue(CopyValue(copy.GetValue(i), map), i);
                return copy;
            }
            if (v is IList l && v.GetType().IsGenericType && v.GetType().GetGenericTypeDefinition() == typeof(List<>))
            {
                var copy = (IList)Activator.CreateInstance(v.GetType());
                foreach (object e in l) copy.Add(CopyValue(e, map));
                return copy;
            }
            return v;
        }

        static GameObject Clone(GameObject src, Transform parent, Dictionary<Object, Object> map)
        {
            var go = new GameObject(src.name, src.transform is RectTransform ? new[] { typeof(RectTransform) } : Type.EmptyTypes)
            { layer = src.layer, tag = src.tag, active = src.active };
            map[src] = go;
            map[src.transform] = go.transform;
            go.transform.SetParent(parent, false);
            go.transform.localPosition = src.transform.localPosition;
            go.transform.localRotation = src.transform.localRotation;
            go.transform.localScale = src.transform.localScale;
            if (go.transform is RectTransform rt) rt.CopyLayout((RectTransform)src.transform);
            foreach (Component c in src.components)
            {
                if (c is Transform) continue;
                var n = (Component)Activator.CreateInstance(c.GetType(), true);
                go.Attach(n);
                map[c] = n;
            }
            foreach (Transform ch in src.transform.children.ToArray()) Clone(ch.gameObject, go.transform, map);
            return go;
        }
    }

    public class Component : Object
    {
        internal bool awoken, started;
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject?.name; set => gameObject.name = value; }
        public bool CompareTag(string tag) => gameObject.CompareTag(tag);
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T[] GetComponents<T>() => gameObject.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);

        internal override void DestroyNow()
        {
            if (this is Transform && !gameObject.destroyed) { gameObject.DestroyNow(); return; }
            if (this is MonoBehaviour b && b.awoken)
            {
                if (b.isActiveAndEnabled) b.Call("OnDisable");
                b.Call("OnDestroy");
            }
            destroyed = true;
            gameObject.components.Remove(this);
        }
    }

    public class Behaviour : Component
    {
        bool on = true;
        public bool enabled
        {
            get => on;
            set
            {
                if (value == on) return;
                bool was = isActiveAndEnabled;
                on = value;
                if (this is MonoBehaviour b && b.awoken && was != isActiveAndEnabled) b.Call(was ? "OnDisable" : "OnEnable");
            }
        }
        public bool isActiveAndEnabled => on && !destroyed && gameObject != null && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        static readonly Dictionary<(Type, string), MethodInfo> methods = new Dictionary<(Type, string), MethodInfo>();
        internal static readonly List<MonoBehaviour> all = new List<MonoBehaviour>();

        internal void Wake()
        {
            if (awoken || destroyed) return;
            awoken = true;
            all.Add(this);
            Call("Awake");
        }

        internal void Call(string method)
        {
            MethodInfo m;
            lock (methods)
                if (!methods.TryGetValue((GetType(), method), out m))
                {
                    for (Type t = GetType(); m == null && t != typeof(MonoBehaviour); t = t.BaseType)
                        m = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                    methods[(GetType(), method)] = m;
                }
            if (m == null) return;
            try { m.Invoke(this, null); }
            catch (TargetInvocationException e) { EngineLoop.Report(e.InnerException); }
        }

        internal override void DestroyNow()
        {
            base.DestroyNow();
            all.Remove(this);
        }
    }

    public static class EngineLoop
    {
        public static readonly List<Exception> Errors = new List<Exception>();

        internal static void Report(Exception e)
        {
            Errors.Add(e);
            Console.Error.WriteLine(e);
        }

        public static void Frame(float deltaTime = 1f / 60f)
        {
            Time.Advance(deltaTime);
            MonoBehaviour[] snap = MonoBehaviour.all.ToArray();
            foreach (MonoBehaviour b in snap)
                if (!b.started && b.isActiveAndEnabled) { b.started = true; b.Call("Start"); }
            foreach (MonoBehaviour b in snap) if (b.started && b.isActiveAndEnabled) b.Call("Update");
            foreach (MonoBehaviour b in snap) if (b.started && b.isActiveAndEnabled) b.Call("LateUpdate");
        }
    }

    public static class Time
    {
        public static float time { get; private set; }
        public static float deltaTime { get; private set; }
        public static float unscaledTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        public static int frameCount { get; private set; }

        internal static void Advance(float dt)
        {
            // There is no timeScale here, so scaled and unscaled time always advance by the same
            // amount. In Unity, Time.timeScale can make them differ.
            deltaTime = unscaledDeltaTime = dt;
            time += dt;
            unscaledTime += dt;
            frameCount++;
        }
    }

    public class Transform : Component, IEnumerable
    {
        internal readonly List<Transform> children = new List<Transform>();
        Transform parentT;
        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        public Transform parent { get => parentT; set => SetParent(value, true); }
        public Transform root => parentT == null ? this : parentT.root;
        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];
        public int GetSiblingIndex() => parentT != null ? parentT.children.IndexOf(this) : 0;
        public void SetSiblingIndex(int index)
        {
            if (parentT == null) return;
            parentT.children.Remove(this);
            parentT.children.Insert(Math.Clamp(index, 0, parentT.children.Count), this);
        }
        public IEnumerator GetEnumerator() => children.ToArray().GetEnumerator();

        public virtual void SetParent(Transform p, bool worldPositionStays)
        {
            if (p == this || p == parentT) return;
            Vector3 pos = position, scale = lossyScale;
            Quaternion rot = rotation;
            parentT?.children.Remove(this);
            parentT = p;
            p?.children.Add(this);
            if (p != null && gameObject.scene != p.gameObject.scene) SetScene(p.gameObject.scene);
            if (!worldPositionStays) return;
            position = pos;
            rotation = rot;
            Vector3 ps = p != null ? p.lossyScale : Vector3.one;
            localScale = new Vector3(Div(scale.x, ps.x), Div(scale.y, ps.y), Div(scale.z, ps.z));
        }
        static float Div(float a, float b) => b != 0f ? a / b : 0f;
        internal void SetScene(Scene s)
        {
            gameObject.scene = s;
            foreach (Transform c in children) c.SetScene(s);
        }

        public Vector3 position
        {
            get => parentT != null ? parentT.TransformPoint(localPosition) : localPosition;
            set => localPosition = parentT != null ? parentT.InverseTransformPoint(value) : value;
        }
        public Quaternion rotation
        {
            get => parentT != null ? parentT.rotation * localRotation : localRotation;
            set => localRotation = parentT != null ? Quaternion.Inverse(parentT.rotation) * value : value;
        }
        public Vector3 lossyScale => parentT != null ? Vector3.Scale(parentT.lossyScale, localScale) : localScale;
        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation)
        {
            this.position = position;
            this.rotation = rotation;
        }
        public void Rotate(float x, float y, float z) => localRotation = localRotation * Quaternion.Euler(x, y, z);

        public Vector3 TransformPoint(Vector3 p)
        {
            Vector3 v = localRotation * Vector3.Scale(localScale, p) + localPosition;
            return parentT != null ? parentT.TransformPoint(v) : v;
        }
        public Vector3 InverseTransformPoint(Vector3 p)
        {
            if (parentT != null) p = parentT.InverseTransformPoint(p);
            Vector3 v = Quaternion.Inverse(localRotation) * (p - localPosition);
            return new Vector3(Div(v.x, localScale.x), Div(v.y, localScale.y), Div(v.z, localScale.z));
        }
        public Vector3 TransformDirection(Vector3 d) => rotation * d;

        public Transform Find(string path)
        {
            Transform t = this;
            foreach (string part in path.Split('/'))
            {
                Transform next = null;
                foreach (Transform c in t.children) if (c.name == part) { next = c; break; }
                if (next == null) return null;
                t = next;
            }
            return t;
        }
    }
}
