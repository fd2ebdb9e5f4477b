// Stand-in for the Unity engine's object model (UnityEngine.Object, GameObject, Component, Transform,
// Behaviour, MonoBehaviour, ScriptableObject): the transform hierarchy, active state, layers,
// Instantiate copying a GameObject tree or a ScriptableObject, Destroy, and the MonoBehaviour life
// cycle, driven by Engine.Step (see Engine.cs). No renderer.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61 }

    [AttributeUsage(AttributeTargets.Field)] public sealed class SerializeField : Attribute { }
    [AttributeUsage(AttributeTargets.Field)] public sealed class SerializeReference : Attribute { }
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DefaultExecutionOrder : Attribute
    {
        public DefaultExecutionOrder(int order) => this.order = order;
        public int order { get; }
    }

    public class Object
    {
        static int _nextId;
        internal static readonly List<Object> Live = new List<Object>();
        readonly int _id = ++_nextId;
        internal bool destroyed;

        string _name = "";
        public virtual string name { get => _name; set => _name = value; }
        public HideFlags hideFlags { get; set; }

        protected Object() { Live.Add(this); }

        public int GetInstanceID() => _id;

        static bool Alive(Object o) => o is object && !o.destroyed;
        public static implicit operator bool(Object o) => Alive(o);
        public static bool operator ==(Object a, Object b)
        {
            bool la = Alive(a), lb = Alive(b);
            if (!la || !lb) return la == lb;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => other is Object o ? this == o : other is null && !Alive(this);
        public override int GetHashCode() => _id;
        public override string ToString() => $"{name} ({GetType().Name})";

        public static void Destroy(Object obj) => Destroy(obj, 0f);
        public static void Destroy(Object obj, float t)
        {
            if (!Alive(obj)) return;
            Engine.DestroyLater(obj, Time.time + t);
        }
        public static void DestroyImmediate(Object obj) => DestroyImmediate(obj, false);
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets)
        {
            if (!Alive(obj)) return;
            obj.DestroyNow();
        }
        /// <summary>
        /// DontDestroyOnLoad does nothing in this stub. In Unity it moves the object out of the
        /// current scene so that it survives the next scene load.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }

        internal virtual void DestroyNow() { destroyed = true; Live.Remove(this); }

        public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();
        public static T[] FindObjectsOfType<T>() where T : Object =>
            Live.OfType<T>().Where(o => !(o is Component c) || c.gameObject.activeInHierarchy).ToArray();

        // ---- Instantiate ----
        public static T Instantiate<T>(T original) where T : Object => (T)Clone(original, null, false);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Clone(original, parent, false);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => (T)Clone(original, parent, worldPositionStays);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            var copy = (T)Clone(original, null, false);
            var t = TransformOf(copy);
            if (t != null) { t.position = position; t.rotation = rotation; }
            return copy;
        }
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object
        {
            var copy = (T)Clone(original, parent, true);
            var t = TransformOf(copy);
            if (t != null) { t.position = position; t.rotation = rotation; }
            return copy;
        }

        static Transform TransformOf(Object o) => o is GameObject g ? g.transform : o is Component c ? c.transform : null;

        static Object Clone(Object original, Transform parent, bool worldPositionStays)
        {
            if (!Alive(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            if (original is GameObject || original is Component)
            {
                var rootGo = original is GameObject g ? g : ((Component)original).gameObject;
                var map = new Dictionary<object, object>(ReferenceComparer.Instance);
                var copy = CopyTree(rootGo, map);
                copy.name = rootGo.name + "(Clone)";
                foreach (var pair in map.ToList())
                    if (pair.Key is Component src && !(src is Transform)) CopyFields(src, pair.Value, map);
                if (parent == null || worldPositionStays)
                {
                    copy.transform.localPosition = rootGo.transform.position;
                    copy.transform.localRotation = rootGo.transform.rotation;
                    copy.transform.localScale = rootGo.transform.lossyScale;
                }
                if (parent != null) copy.transform.SetParent(parent, worldPositionStays);
                copy.Activated();
                return original is GameObject ? copy : (Object)map[original];
            }
            var clone = (Object)Activator.CreateInstance(original.GetType(), true);
            CopyFields(original, clone, new Dictionary<object, object>(ReferenceComparer.Instance) { [original] = clone });
            clone.name = original.name + "(Clone)";
            clone.hideFlags = original.hideFlags;
            return clone;
        }

        static GameObject CopyTree(GameObject src, Dictionary<object, object> map)
        {
            var go = new GameObject(src.name, true) { layer = src.layer, tag = src.tag };
            go.activeSelfField = src.activeSelf;
            go.hideFlags = src.hideFlags;
            map[src] = go;
            map[src.transform] = go.transform;
            go.transform.localPosition = src.transform.localPosition;
            go.transform.localRotation = src.transform.localRotation;
            go.transform.localScale = src.transform.localScale;
            foreach (var c in src.components)
            {
                if (c is Transform) continue;
                var nc = (Component)Activator.CreateInstance(c.GetType(), true);
                nc.gameObject = go;
                go.components.Add(nc);
                map[c] = nc;
            }
            foreach (var child in src.transform.children)
            {
                var cc = CopyTree(child.gameObject, map);
                cc.transform.parentField = go.transform;
                go.transform.children.Add(cc.transform);
            }
            return go;
        }

        // Copies what Unity serialises: public fields, [SerializeField] ones and the engine components'
        // settings. Objects inside the copied tree are swapped for their copies; other engine objects
        // are shared; plain data (arrays, lists, serialisable classes) is copied deep.
        static void CopyFields(object src, object dst, Dictionary<object, object> map)
        {
            for (var type = src.GetType(); type != null && type != typeof(Object) && type != typeof(object); type = type.BaseType)
            {
                foreach (var f in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (!Serialized(f, src)) continue;
                    f.SetValue(dst, CopyValue(f.GetValue(src), map));
                }
            }
        }

        /// <summary>
        /// For plain classes and structs this copies every field that is not readonly or
        /// [NonSerialized], private ones included and with no [Serializable] mark needed. Unity
        /// only serialises public or [SerializeField] fields of types marked [Serializable].
        /// </summary>
        static bool Serialized(FieldInfo f, object owner)
        {
            if (f.IsNotSerialized || f.IsInitOnly) return false;
            if (f.IsPublic || f.IsDefined(typeof(SerializeField)) || f.IsDefined(typeof(SerializeReference))) return true;
            // The engine's own components keep their settings (mesh, materials, bones, clip ...) in
            // properties, which Unity copies too; not the life-cycle bookkeeping of Component and Behaviour.
            if (owner is Component && f.DeclaringType.Namespace?.StartsWith("UnityEngine") == true
                && f.DeclaringType != typeof(Component) && f.DeclaringType != typeof(Behaviour)) return true;
            // Plain data classes are copied whole, as a ScriptableObject's plain members are.
            return !(owner is Object);
        }

        internal static object CopyValue(object v, Dictionary<object, object> map)
        {
            if (v == null) return null;
            if (v is Object o) return map.TryGetValue(o, out var m) ? m : o;
            var t = v.GetType();
            if (t.IsPrimitive || t.IsEnum || v is string || v is Delegate || t.IsPointer) return v;
            if (map.TryGetValue(v, out var done)) return done;
            if (v is Array a)
            {
                var na = Array.CreateInstance(t.GetElementType(), a.Length);
                map[v] = na;
                for (int i = 0; i < a.Length; i++) na.SetValue(CopyValue(a.GetValue(i), map), i);
                return na;
            }
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
            {
                var nl = (IList)Activator.CreateInstance(t);
                map[v] = nl;
                foreach (var e in (IList)v) nl.Add(CopyValue(e, map));
                return nl;
            }
            if (t.IsValueType)
            {
                if (t.Namespace == "UnityEngine" || t.Namespace?.StartsWith("System") == true) return v;
                var boxed = RuntimeHelpers_Clone(v);
                CopyFields(v, boxed, map);
                return boxed;
            }
            // Dictionaries and other System reference types, like delegates above, come out shared
            // between the original and the copy. Unity does not serialise them, so its copy keeps
            // whatever the component's constructor and field initialisers give.
            if (v is IDictionary || t.Namespace?.StartsWith("System") == true) return v;
            var copy = RuntimeHelpers_Clone(v);
            // Recording the copy in map makes two fields that point at one plain object point at
            // one copy. Unity's plain serialisation, without [SerializeReference], gives each such
            // field its own separate copy.
            map[v] = copy;
            CopyFields(v, copy, map);
            return copy;
        }

        static readonly MethodInfo Memberwise = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);
        static object RuntimeHelpers_Clone(object v) => Memberwise.Invoke(v, null);

        sealed class ReferenceComparer : IEqualityComparer<object>
        {
            internal static readonly ReferenceComparer Instance = new ReferenceComparer();
            public new bool Equals(object a, object b) => ReferenceEquals(a, b);
            public int GetHashCode(object o) => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(o);
        }
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)Activator.CreateInstance(typeof(T), true);
        public static ScriptableObject CreateInstance(Type t) => (ScriptableObject)Activator.CreateInstance(t, true);
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool activeSelfField = true;
        int _layer;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, false) { }
        public GameObject(string name, params Type[] types) : this(name, false) { foreach (var t in types) AddComponent(t); }
        internal GameObject(string name, bool bare)
        {
            this.name = name;
            var t = new Transform { gameObject = this };
            components.Add(t);
        }

        public Transform transform => (Transform)components[0];
        public GameObject gameObject => this;
        public int layer { get => _layer; set => _layer = value; }
        public string tag { get; set; } = "Untagged";
        public bool activeSelf => activeSelfField;
        public bool activeInHierarchy => activeSelfField && !destroyed && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        public bool CompareTag(string t) => tag == t;

        public void SetActive(bool value)
        {
            if (activeSelfField == value) return;
            bool was = activeInHierarchy;
            activeSelfField = value;
            bool now = activeInHierarchy;
            if (!was && now) Activated();
            else if (was && !now) Deactivated();
        }

        // Awake and OnEnable for every behaviour that has just come alive in the hierarchy.
        internal void Activated()
        {
            if (!activeInHierarchy) return;
            foreach (var c in components.ToList())
                if (c is Behaviour b && !c.destroyed) b.Wake();
            foreach (var child in transform.children.ToList())
                child.gameObject.Activated();
        }

        internal void Deactivated()
        {
            foreach (var c in components.ToList())
                if (c is Behaviour b && !c.destroyed) b.Sleep();
            foreach (var child in transform.children.ToList())
                if (child.gameObject.activeSelf) child.gameObject.Deactivated();
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type t)
        {
            var c = (Component)Activator.CreateInstance(t, true);
            c.gameObject = this;
            components.Add(c);
            if (c is Behaviour b && activeInHierarchy) b.Wake();
            return c;
        }

        public T GetComponent<T>() => transform.GetComponent<T>();
        public Component GetComponent(Type t) => transform.GetComponent(t);
        public T GetComponentInChildren<T>(bool includeInactive = false) => transform.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => transform.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => transform.GetComponentInParent<T>();
        public T[] GetComponents<T>() => transform.GetComponents<T>();
        public bool TryGetComponent<T>(out T component) { component = GetComponent<T>(); return component != null; }

        internal override void DestroyNow()
        {
            if (destroyed) return;
            bool active = activeInHierarchy;
            foreach (var child in transform.children.ToList()) child.gameObject.DestroyNow();
            foreach (var c in components.ToList())
            {
                if (c is Behaviour b) b.Teardown(active);
                c.MarkDestroyed();
            }
            if (transform.parent != null) transform.parent.children.Remove(transform);
            transform.parentField = null;
            base.DestroyNow();
        }

        /// <summary>
        /// Only the object's own name is matched here. Unity's GameObject.Find also takes a path
        /// with slashes and walks it down the hierarchy.
        /// </summary>
        public static GameObject Find(string name) => Live.OfType<GameObject>().FirstOrDefault(g => g.name == name && g.activeInHierarchy);
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public string tag { get => gameObject.tag; set => gameObject.tag = value; }
        public bool CompareTag(string t) => gameObject.tag == t;

        public T GetComponent<T>()
        {
            foreach (var c in gameObject.components) if (!c.destroyed && c is T t) return t;
            return default;
        }
        public Component GetComponent(Type type) => gameObject.components.FirstOrDefault(c => !c.destroyed && type.IsInstanceOfType(c));
        public T[] GetComponents<T>() => gameObject.components.Where(c => !c.destroyed).OfType<T>().ToArray();
        public bool TryGetComponent<T>(out T component) { component = GetComponent<T>(); return component != null; }

        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var result = new List<T>();
            Collect(transform, includeInactive, result);
            return result.ToArray();
        }
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        static void Collect<T>(Transform t, bool includeInactive, List<T> into)
        {
            if (!includeInactive && !t.gameObject.activeInHierarchy) return;
            foreach (var c in t.gameObject.components) if (!c.destroyed && c is T x) into.Add(x);
            foreach (var child in t.children) Collect(child, includeInactive, into);
        }
        public T GetComponentInParent<T>()
        {
            for (var t = transform; t != null; t = t.parent)
            {
                var c = t.GetComponent<T>();
                if (c != null) return c;
            }
            return default;
        }

        internal void MarkDestroyed() { destroyed = true; Live.Remove(this); }

        internal override void DestroyNow()
        {
            if (destroyed) return;
            // Destroying a Transform here destroys its whole GameObject. Unity refuses to destroy
            // a Transform and logs an error instead.
            if (this is Transform) { gameObject.DestroyNow(); return; }
            if (this is Behaviour b) b.Teardown(gameObject.activeInHierarchy);
            gameObject.components.Remove(this);
            MarkDestroyed();
        }
    }

    public class Behaviour : Component
    {
        bool _enabled = true;
        internal bool awoken, started, onEnabled;

        public bool enabled
        {
            get => _enabled;
            set
            {
                if (_enabled == value) return;
                _enabled = value;
                if (!gameObject.activeInHierarchy || destroyed) return;
                if (value) Wake(); else if (onEnabled) { onEnabled = false; Call("OnDisable"); }
            }
        }
        public bool isActiveAndEnabled => _enabled && gameObject.activeInHierarchy && !destroyed;

        internal void Wake()
        {
            if (!awoken) { awoken = true; Engine.Register(this); Call("Awake"); }
            if (_enabled && !onEnabled && !destroyed && gameObject.activeInHierarchy) { onEnabled = true; Call("OnEnable"); }
        }

        internal void Sleep()
        {
            if (onEnabled) { onEnabled = false; Call("OnDisable"); }
            if (this is MonoBehaviour m) m.StopAllCoroutines();
        }

        internal void Teardown(bool active)
        {
            if (onEnabled) { onEnabled = false; Call("OnDisable"); }
            if (this is MonoBehaviour m) m.StopAllCoroutines();
            if (awoken) Call("OnDestroy");
            Engine.Unregister(this);
        }

        internal void Call(string method)
        {
            var m = Engine.Find(GetType(), method);
            if (m == null) return;
            try { m.Invoke(this, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
        }
    }

    public class MonoBehaviour : Behaviour
    {
        internal readonly List<Coroutine> coroutines = new List<Coroutine>();

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var co = new Coroutine(routine, this);
            coroutines.Add(co);
            co.Step();
            return co;
        }
        public void StopCoroutine(Coroutine co) { if (co != null) { co.done = true; coroutines.Remove(co); } }
        public void StopAllCoroutines() { foreach (var c in coroutines) c.done = true; coroutines.Clear(); }
        /// <summary>
        /// Invoke runs as a coroutine in this stub, so StopAllCoroutines cancels it. In Unity,
        /// invokes are kept apart from coroutines and are cancelled with CancelInvoke.
        /// </summary>
        public void Invoke(string method, float time) => StartCoroutine(Later(method, time));
        IEnumerator Later(string method, float time) { yield return new WaitForSeconds(time); Call(method); }
    }

    public sealed class Transform : Component, IEnumerable
    {
        internal Transform parentField;
        internal readonly List<Transform> children = new List<Transform>();
        Vector3 _localPosition;
        Quaternion _localRotation = Quaternion.identity;
        Vector3 _localScale = Vector3.one;

        public Transform parent { get => parentField; set => SetParent(value, true); }
        public Transform root { get { var t = this; while (t.parentField != null) t = t.parentField; return t; } }
        public int childCount => children.Count;
        public Transform GetChild(int i) => children[i];
        public IEnumerator GetEnumerator() => children.ToList().GetEnumerator();
        public int GetSiblingIndex() => parentField != null ? parentField.children.IndexOf(this) : 0;
        public void SetAsLastSibling() { if (parentField != null) { parentField.children.Remove(this); parentField.children.Add(this); } }
        public void SetAsFirstSibling() { if (parentField != null) { parentField.children.Remove(this); parentField.children.Insert(0, this); } }
        public void SetSiblingIndex(int i) { if (parentField != null) { parentField.children.Remove(this); parentField.children.Insert(Math.Min(i, parentField.children.Count), this); } }
        public bool IsChildOf(Transform p) { for (var t = this; t != null; t = t.parentField) if (t == p) return true; return false; }

        public void SetParent(Transform p) => SetParent(p, true);
        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (p == this) return;
            var pos = position; var rot = rotation; var scale = lossyScale;
            bool was = gameObject.activeInHierarchy;
            parentField?.children.Remove(this);
            parentField = p;
            p?.children.Add(this);
            if (worldPositionStays)
            {
                position = pos; rotation = rot;
                var ps = p != null ? p.lossyScale : Vector3.one;
                _localScale = new Vector3(Div(scale.x, ps.x), Div(scale.y, ps.y), Div(scale.z, ps.z));
            }
            bool now = gameObject.activeInHierarchy;
            if (!was && now) gameObject.Activated();
            else if (was && !now) gameObject.Deactivated();
        }
        static float Div(float a, float b) => Mathf.Abs(b) < 1e-9f ? a : a / b;

        public Transform Find(string path)
        {
            var t = this;
            foreach (var part in path.Split('/'))
            {
                t = t.children.FirstOrDefault(c => c.gameObject.name == part);
                if (t == null) return null;
            }
            return t;
        }

        public Vector3 localPosition { get => _localPosition; set => _localPosition = value; }
        public Quaternion localRotation { get => _localRotation; set => _localRotation = value.normalized; }
        public Vector3 localScale { get => _localScale; set => _localScale = value; }
        public Vector3 localEulerAngles { get => _localRotation.eulerAngles; set => _localRotation = Quaternion.Euler(value); }

        public Matrix4x4 localToWorldMatrix => parentField == null
            ? Matrix4x4.TRS(_localPosition, _localRotation, _localScale)
            : parentField.localToWorldMatrix * Matrix4x4.TRS(_localPosition, _localRotation, _localScale);
        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;

        public Vector3 position
        {
            get => parentField == null ? _localPosition : parentField.localToWorldMatrix.MultiplyPoint3x4(_localPosition);
            set => _localPosition = parentField == null ? value : parentField.worldToLocalMatrix.MultiplyPoint3x4(value);
        }
        public Quaternion rotation
        {
            get => parentField == null ? _localRotation : parentField.rotation * _localRotation;
            set => localRotation = parentField == null ? value : Quaternion.Inverse(parentField.rotation) * value;
        }
        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
        public Vector3 lossyScale => parentField == null ? _localScale : Vector3.Scale(parentField.lossyScale, _localScale);

        public Vector3 forward { get => rotation * Vector3.forward; set => rotation = Quaternion.LookRotation(value); }
        public Vector3 up { get => rotation * Vector3.up; set => rotation = Quaternion.FromToRotation(Vector3.up, value); }
        public Vector3 right { get => rotation * Vector3.right; set => rotation = Quaternion.FromToRotation(Vector3.right, value); }

        public void SetPositionAndRotation(Vector3 p, Quaternion r) { position = p; rotation = r; }
        public void SetLocalPositionAndRotation(Vector3 p, Quaternion r) { localPosition = p; localRotation = r; }
        public Vector3 TransformPoint(Vector3 p) => localToWorldMatrix.MultiplyPoint3x4(p);
        public Vector3 TransformPoint(float x, float y, float z) => TransformPoint(new Vector3(x, y, z));
        public Vector3 InverseTransformPoint(Vector3 p) => worldToLocalMatrix.MultiplyPoint3x4(p);
        public Vector3 TransformDirection(Vector3 d) => rotation * d;
        public Vector3 InverseTransformDirection(Vector3 d) => Quaternion.Inverse(rotation) * d;
        public Vector3 TransformVector(Vector3 v) => localToWorldMatrix.MultiplyVector(v);
        public Vector3 InverseTransformVector(Vector3 v) => worldToLocalMatrix.MultiplyVector(v);
        public void Translate(Vector3 d) => position += rotation * d;
        public void Translate(Vector3 d, Space space) => position += space == Space.World ? d : rotation * d;
        public void Rotate(Vector3 euler) => localRotation = _localRotation * Quaternion.Euler(euler);
        public void Rotate(Vector3 euler, Space space) { if (space == Space.World) rotation = Quaternion.Euler(euler) * rotation; else Rotate(euler); }
        public void Rotate(float x, float y, float z) => Rotate(new Vector3(x, y, z));
        public void Rotate(Vector3 axis, float angle) => localRotation = _localRotation * Quaternion.AngleAxis(angle, axis);
        public void Rotate(Vector3 axis, float angle, Space space) { if (space == Space.World) rotation = Quaternion.AngleAxis(angle, axis) * rotation; else Rotate(axis, angle); }
        public void RotateAround(Vector3 point, Vector3 axis, float angle)
        {
            var q = Quaternion.AngleAxis(angle, axis);
            position = point + q * (position - point);
            rotation = q * rotation;
        }
        public void LookAt(Vector3 target) => LookAt(target, Vector3.up);
        public void LookAt(Vector3 target, Vector3 up) { var d = target - position; if (d.sqrMagnitude > 1e-12f) rotation = Quaternion.LookRotation(d, up); }
        public void LookAt(Transform target) => LookAt(target.position);
        public void DetachChildren() { foreach (var c in children.ToList()) c.SetParent(null, true); }
    }

    public enum Space { World, Self }
}
