// Stand-in for Unity, not the engine: objects, game objects, components and the transform hierarchy.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum HideFlags { None = 0, DontSave = 52, HideAndDontSave = 61 }
    public enum FindObjectsInactive { Exclude, Include }

    public class Object
    {
        string objectName = "";
        internal bool destroyed;

        public string name
        {
            get { return this is Component c && c.go != null ? c.go.name : objectName; }
            set { if (this is Component c && c.go != null) c.go.name = value; else objectName = value; }
        }

        public HideFlags hideFlags { get; set; }

        public static implicit operator bool(Object o) { return !ReferenceEquals(o, null) && !o.destroyed; }

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = !a, bNull = !b;
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) { return !(a == b); }
        public override string ToString() { return name; }

        public static void Destroy(Object o) { Host.Destroy(o, false); }
        public static void DestroyImmediate(Object o) { Host.Destroy(o, true); }

        public static void DontDestroyOnLoad(Object o)
        {
            var go = o as GameObject ?? (o as Component)?.gameObject;
            if (go != null) go.transform.root.gameObject.keep = true;
        }

        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
        {
            return Host.Instantiate(original, parent, t => t.SetParent(parent, worldPositionStays));
        }

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object
        {
            return Host.Instantiate(original, parent, t => { t.SetParent(parent, false); t.SetPositionAndRotation(position, rotation); });
        }

        public static T FindFirstObjectByType<T>() where T : Object { return Host.Find<T>(false); }
        public static T FindAnyObjectByType<T>() where T : Object { return Host.Find<T>(false); }
        public static T FindAnyObjectByType<T>(FindObjectsInactive inactive) where T : Object { return Host.Find<T>(inactive == FindObjectsInactive.Include); }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool active = true, keep;

        /// <summary>
        /// Any string is accepted as a tag here. Unity throws when a tag is set to a name that is
        /// not defined in the project.
        /// </summary>
        public string tag { get; set; } = "Untagged";
        /// <summary>
        /// Any int is stored as the layer here. Unity allows only layers 0 to 31 and logs an error
        /// for any other value.
        /// </summary>
        public int layer { get; set; }

        public GameObject() : this("New Game Object") { }

        public GameObject(string name, params Type[] types) : this(name, Array.IndexOf(types, typeof(RectTransform)) >= 0)
        {
            foreach (Type type in types)
                if (type != typeof(Transform) && type != typeof(RectTransform))
                    AddComponent(type);
        }

        internal GameObject(string name, bool rect)
        {
            this.name = name;
            Attach(rect ? new RectTransform() : new Transform());
            Host.objects.Add(this);
        }

        internal void Attach(Component c)
        {
            c.go = this;
            components.Add(c);
        }

        public Transform transform => (Transform)components[0];
        public GameObject gameObject => this;
        public bool activeSelf => active;
        public bool activeInHierarchy => active && !destroyed && (transform.parentTransform == null || transform.parentTransform.gameObject.activeInHierarchy);
        public bool CompareTag(string t) { return tag == t; }

        public void SetActive(bool value)
        {
            if (active == value) return;
            bool was = activeInHierarchy;
            active = value;
            if (was != activeInHierarchy) Host.ActiveChanged(this, !was);
        }

        public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }

        public Component AddComponent(Type type)
        {
            if (type == typeof(RectTransform))
            {
                if (transform is RectTransform existing) return existing;
                var rect = new RectTransform();
                rect.go = this;
                rect.TakeOver(transform);
                components[0] = rect;
                return rect;
            }
            foreach (RequireComponent require in type.GetCustomAttributes(typeof(RequireComponent), true))
                foreach (Type needed in require.types)
                    if (needed != null && GetComponent(needed) == null) AddComponent(needed);
            var c = (Component)Activator.CreateInstance(type, true);
            Attach(c);
            Host.Added(c);
            if (activeInHierarchy) Host.Wake(new List<Component> { c });
            return c;
        }

        public Component GetComponent(Type type)
        {
            foreach (var c in components) if (type.IsInstanceOfType(c) && !c.destroyed) return c;
            return null;
        }

        public T GetComponent<T>() { return (T)(object)GetComponent(typeof(T)); }
        public T GetComponentInChildren<T>(bool includeInactive = false) { return transform.GetComponentInChildren<T>(includeInactive); }
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) { return transform.GetComponentsInChildren<T>(includeInactive); }
        public T GetComponentInParent<T>() { return transform.GetComponentInParent<T>(); }

        public static GameObject CreatePrimitive(PrimitiveType type) { return Primitives.Create(type); }
    }

    public class Component : Object
    {
        internal GameObject go;
        internal bool awoken, started;
        internal int order, serial;

        public GameObject gameObject => go;
        public Transform transform => go.transform;
        public string tag { get { return go.tag; } set { go.tag = value; } }

        public T GetComponent<T>() { return go.GetComponent<T>(); }
        public Component GetComponent(Type type) { return go.GetComponent(type); }

        public T GetComponentInChildren<T>(bool includeInactive = false)
        {
            var all = GetComponentsInChildren<T>(includeInactive);
            return all.Length > 0 ? all[0] : default;
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var result = new List<T>();
            Collect(transform, includeInactive, result);
            return result.ToArray();
        }

        static void Collect<T>(Transform t, bool includeInactive, List<T> result)
        {
            if (!includeInactive && !t.gameObject.activeInHierarchy) return;
            foreach (var c in t.gameObject.components) if (c is T match && !c.destroyed) result.Add(match);
            foreach (var child in t.children.ToArray()) Collect(child, includeInactive, result);
        }

        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t != null; t = t.parentTransform)
            {
                if (!t.gameObject.activeInHierarchy) continue;
                var c = t.gameObject.GetComponent<T>();
                if (c != null) return c;
            }
            return default;
        }
    }

    public class Behaviour : Component
    {
        bool isEnabled = true;

        public bool enabled
        {
            get { return isEnabled; }
            set
            {
                if (isEnabled == value) return;
                isEnabled = value;
                if (go != null && go.activeInHierarchy && awoken) Host.Invoke(this, value ? "OnEnable" : "OnDisable");
            }
        }

        public bool isActiveAndEnabled => isEnabled && go != null && go.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        public Coroutine StartCoroutine(IEnumerator routine) { return Host.StartCoroutine(this, routine); }
        public void StopCoroutine(Coroutine routine) { if (routine != null) routine.done = true; }
        public void StopAllCoroutines() { Host.StopCoroutines(this); }
    }

    public sealed class Coroutine
    {
        internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal MonoBehaviour owner;
        internal float resumeAt = float.NegativeInfinity;
        internal Coroutine waitFor;
        internal bool done;
    }

    public class YieldInstruction { }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    public class Transform : Component
    {
        internal Vector3 localPos;
        internal Quaternion localRot = Quaternion.identity;
        internal Vector3 localScl = Vector3.one;
        [NonSerialized] internal Transform parentTransform;
        [NonSerialized] internal List<Transform> children = new List<Transform>();

        internal void TakeOver(Transform old)
        {
            localPos = old.localPos; localRot = old.localRot; localScl = old.localScl;
            parentTransform = old.parentTransform; children = old.children;
            foreach (var child in children) child.parentTransform = this;
            if (parentTransform != null) parentTransform.children[parentTransform.children.IndexOf(old)] = this;
        }

        public Vector3 localPosition { get { return localPos; } set { localPos = value; } }
        public Quaternion localRotation { get { return localRot; } set { localRot = Quaternion.Normalize(value); } }
        public Vector3 localScale { get { return localScl; } set { localScl = value; } }
        public Transform parent => parentTransform;
        public Transform root { get { var t = this; while (t.parentTransform != null) t = t.parentTransform; return t; } }
        public int childCount => children.Count;
        public Transform GetChild(int index) { return children[index]; }

        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                var local = Matrix4x4.TRS(localPos, localRot, localScl);
                return parentTransform == null ? local : parentTransform.localToWorldMatrix * local;
            }
        }

        public Matrix4x4 worldToLocalMatrix
        {
            get
            {
                var s = new Vector3(1f / localScl.x, 1f / localScl.y, 1f / localScl.z);
                var inverse = Matrix4x4.TRS(Vector3.zero, Quaternion.identity, s) * Matrix4x4.TRS(Vector3.zero, Quaternion.Inverse(localRot), Vector3.one)
                    * Matrix4x4.TRS(-localPos, Quaternion.identity, Vector3.one);
                return parentTransform == null ? inverse : inverse * parentTransform.worldToLocalMatrix;
            }
        }

        public Vector3 position
        {
            get { return parentTransform == null ? localPos : parentTransform.TransformPoint(localPos); }
            set { localPos = parentTransform == null ? value : parentTransform.InverseTransformPoint(value); }
        }

        public Quaternion rotation
        {
            get { return parentTransform == null ? localRot : parentTransform.rotation * localRot; }
            set { localRotation = parentTransform == null ? value : Quaternion.Inverse(parentTransform.rotation) * value; }
        }

        public Vector3 eulerAngles => rotation.eulerAngles;
        public Vector3 lossyScale => parentTransform == null ? localScl : Vector3.Scale(parentTransform.lossyScale, localScl);
        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;

        public Vector3 TransformPoint(Vector3 p) { return localToWorldMatrix.MultiplyPoint3x4(p); }
        public Vector3 InverseTransformPoint(Vector3 p) { return worldToLocalMatrix.MultiplyPoint3x4(p); }

        public void SetPositionAndRotation(Vector3 p, Quaternion q) { position = p; rotation = q; }
        public void Rotate(float x, float y, float z) { localRotation = localRot * Quaternion.Euler(x, y, z); }
        public void LookAt(Vector3 target, Vector3 worldUp) { rotation = Quaternion.LookRotation(target - position, worldUp); }

        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            if (newParent == parentTransform) return;
            bool was = gameObject.activeInHierarchy;
            Vector3 p = position, s = lossyScale;
            Quaternion q = rotation;
            parentTransform?.children.Remove(this);
            parentTransform = newParent;
            newParent?.children.Add(this);
            if (worldPositionStays)
            {
                position = p;
                rotation = q;
                Vector3 ps = newParent != null ? newParent.lossyScale : Vector3.one;
                localScl = new Vector3(s.x / ps.x, s.y / ps.y, s.z / ps.z);
            }
            if (was != gameObject.activeInHierarchy) Host.ActiveChanged(gameObject, !was);
        }

        /// <summary>
        /// Only a direct child whose name matches exactly is found here. Unity also treats a name
        /// that contains slashes as a path down through descendants.
        /// </summary>
        public Transform Find(string n)
        {
            foreach (var child in children) if (child.name == n) return child;
            return null;
        }

        public void SetAsFirstSibling() { SetSibling(0); }
        public void SetAsLastSibling() { SetSibling(int.MaxValue); }

        void SetSibling(int index)
        {
            // A root transform keeps its place here. In Unity, root objects have a sibling order
            // within their scene, and these calls change it.
            if (parentTransform == null) return;
            var list = parentTransform.children;
            list.Remove(this);
            list.Insert(Math.Min(index, list.Count), this);
        }
    }

    public sealed class RectTransform : Transform
    {
        public Vector2 anchorMin = new Vector2(.5f, .5f);
        public Vector2 anchorMax = new Vector2(.5f, .5f);
        public Vector2 pivot = new Vector2(.5f, .5f);
        public Vector2 sizeDelta = new Vector2(100f, 100f);
        /// <summary>
        /// anchoredPosition is a plain field here and does not move localPosition. In Unity the two
        /// are linked through the anchors and pivot, so setting one changes the other.
        /// </summary>
        public Vector2 anchoredPosition;

        public Vector3 anchoredPosition3D
        {
            get { return new Vector3(anchoredPosition.x, anchoredPosition.y, localPos.z); }
            set { anchoredPosition = value; localPos.z = value.z; }
        }

        public Vector2 offsetMin
        {
            get { return anchoredPosition - Vector2.Scale(sizeDelta, pivot); }
            set
            {
                Vector2 offset = value - offsetMin;
                sizeDelta -= offset;
                anchoredPosition += Vector2.Scale(offset, Vector2.one - pivot);
            }
        }

        public Vector2 offsetMax
        {
            get { return anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot); }
            set
            {
                Vector2 offset = value - offsetMax;
                sizeDelta += offset;
                anchoredPosition += Vector2.Scale(offset, pivot);
            }
        }

        // The parent's rect stretched between the anchors, plus sizeDelta; a root's rect is its sizeDelta.
        public Rect rect
        {
            get
            {
                Vector2 size = sizeDelta;
                if (parentTransform is RectTransform p)
                {
                    Rect pr = p.rect;
                    size += Vector2.Scale(new Vector2(pr.width, pr.height), anchorMax - anchorMin);
                }
                return new Rect(-pivot.x * size.x, -pivot.y * size.y, size.x, size.y);
            }
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = true)]
    public sealed class RequireComponent : Attribute
    {
        public readonly Type[] types;
        public RequireComponent(Type a) { types = new[] { a }; }
        public RequireComponent(Type a, Type b) { types = new[] { a, b }; }
        public RequireComponent(Type a, Type b, Type c) { types = new[] { a, b, c }; }
    }

    [AttributeUsage(AttributeTargets.Class, Inherited = true)]
    public sealed class DefaultExecutionOrder : Attribute
    {
        public readonly int order;
        public DefaultExecutionOrder(int order) { this.order = order; }
    }

    public enum RuntimeInitializeLoadType { AfterSceneLoad, BeforeSceneLoad, AfterAssembliesLoaded, BeforeSplashScreen, SubsystemRegistration }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class RuntimeInitializeOnLoadMethodAttribute : Attribute
    {
        public readonly RuntimeInitializeLoadType loadType;
        public RuntimeInitializeOnLoadMethodAttribute() { loadType = RuntimeInitializeLoadType.AfterSceneLoad; }
        public RuntimeInitializeOnLoadMethodAttribute(RuntimeInitializeLoadType loadType) { this.loadType = loadType; }
    }

    [AttributeUsage(AttributeTargets.Field)] public sealed class SerializeField : Attribute { }
    [AttributeUsage(AttributeTargets.Field)] public sealed class HideInInspector : Attribute { }
    /// <summary>
    /// These attributes drop their constructor arguments. Unity keeps them in public fields, such
    /// as TooltipAttribute.tooltip, HeaderAttribute.header, RangeAttribute.min and max, and
    /// MinAttribute.min.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field)] public sealed class TooltipAttribute : Attribute { public TooltipAttribute(string tooltip) { } }
    [AttributeUsage(AttributeTargets.Field, AllowMultiple = true)] public sealed class HeaderAttribute : Attribute { public HeaderAttribute(string header) { } }
    [AttributeUsage(AttributeTargets.Field)] public sealed class RangeAttribute : Attribute { public RangeAttribute(float min, float max) { } }
    [AttributeUsage(AttributeTargets.Field)] public sealed class MinAttribute : Attribute { public MinAttribute(float min) { } }
    [AttributeUsage(AttributeTargets.Class)] public sealed class DisallowMultipleComponent : Attribute { }
    [AttributeUsage(AttributeTargets.Class)] public sealed class ExecuteAlways : Attribute { }
    [AttributeUsage(AttributeTargets.Class)] public sealed class AddComponentMenu : Attribute { public AddComponentMenu(string menu) { } }
    [AttributeUsage(AttributeTargets.Method)] public sealed class ContextMenu : Attribute { public ContextMenu(string item) { } }
}
