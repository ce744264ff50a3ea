// Stand-in for UnityEngine.GameObject, the engine's scene object holding components (the engine itself is not here).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> s_live = new List<GameObject>();
        internal readonly List<Component> m_components = new List<Component>();
        private bool m_active = true;
        private Transform m_transform;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, Type.EmptyTypes) { }
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            bool rect = components.Any(t => typeof(RectTransform).IsAssignableFrom(t));
            m_transform = rect ? new RectTransform() : new Transform();
            Attach(m_transform);
            s_live.Add(this);
            foreach (var type in components) if (!typeof(Transform).IsAssignableFrom(type)) AddComponent(type);
        }

        public Transform transform => m_transform;
        public GameObject gameObject => this;
        public int layer { get; set; }
        public string tag { get; set; } = "Untagged";
        public bool CompareTag(string t) => tag == t;
        public bool activeSelf => m_active;
        public bool activeInHierarchy => m_active && !m_destroyed && (m_transform.parent == null || m_transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (m_active == value) return;
            bool was = activeInHierarchy;
            m_active = value;
            bool now = activeInHierarchy;
            if (was != now) Notify(now);
        }

        internal void Notify(bool now)
        {
            foreach (var c in m_components.ToArray())
                if (c is MonoBehaviour mb) { if (now) { mb.AwakeOnce(); if (mb.enabled) mb.CallMessage("OnEnable"); } else if (mb.enabled) mb.CallMessage("OnDisable"); }
            foreach (var child in m_transform.m_children.ToArray())
                if (child.gameObject.m_active) child.gameObject.Notify(now);
        }

        private void Attach(Component c) { c.m_gameObject = this; c.name = name; m_components.Add(c); }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            if (typeof(Transform).IsAssignableFrom(type))
            {
                if (type.IsInstanceOfType(m_transform)) return m_transform;
                var t = (Transform)Activator.CreateInstance(type, true);
                t.CopyFrom(m_transform);
                m_components[m_components.IndexOf(m_transform)] = t;
                t.m_gameObject = this; t.name = name;
                m_transform = t;
                return t;
            }
            var c = (Component)Activator.CreateInstance(type, true);
            Attach(c);
            if (c is MonoBehaviour mb && activeInHierarchy) { mb.AwakeOnce(); mb.CallMessage("OnEnable"); }
            return c;
        }

        internal void RemoveComponent(Component c)
        {
            if (c is MonoBehaviour mb) { if (mb.enabled && activeInHierarchy) mb.CallMessage("OnDisable"); mb.CallMessage("OnDestroy"); mb.StopAllCoroutines(); }
            m_components.Remove(c);
            c.m_destroyed = true;
        }

        internal void DestroyNow()
        {
            if (m_destroyed) return;
            foreach (var child in m_transform.m_children.ToArray()) child.gameObject.DestroyNow();
            bool active = activeInHierarchy;
            foreach (var c in m_components.ToArray())
                if (c is MonoBehaviour mb) { if (active && mb.enabled) mb.CallMessage("OnDisable"); mb.CallMessage("OnDestroy"); mb.StopAllCoroutines(); }
            m_transform.SetParent(null);
            foreach (var c in m_components) c.m_destroyed = true;
            m_destroyed = true;
            s_live.Remove(this);
        }

        public T GetComponent<T>() => (T)(object)m_components.FirstOrDefault(c => c is T);
        public Component GetComponent(Type type) => m_components.FirstOrDefault(type.IsInstanceOfType);
        public bool TryGetComponent<T>(out T component) { component = GetComponent<T>(); return component != null; }
        public T[] GetComponents<T>() => m_components.OfType<T>().ToArray();
        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) { var list = new List<T>(); Collect(list, includeInactive); return list.ToArray(); }
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> result) { result.Clear(); Collect(result, includeInactive); }
        private void Collect<T>(List<T> list, bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) return;
            list.AddRange(m_components.OfType<T>());
            foreach (var child in m_transform.m_children) child.gameObject.Collect(list, includeInactive);
        }
        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive) => GetComponentsInParent<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInParent<T>(bool includeInactive = false)
        {
            var list = new List<T>();
            for (var t = m_transform; t != null; t = t.parent)
                if (includeInactive || t.gameObject.activeInHierarchy) list.AddRange(t.gameObject.m_components.OfType<T>());
            return list.ToArray();
        }

        public static GameObject Find(string name) => s_live.FirstOrDefault(g => g.activeInHierarchy && g.name == name);

        internal GameObject CloneTree(Transform parent)
        {
            var map = new Dictionary<Object, Object>();
            var copy = CopyInto(parent, map, name + "(Clone)");
            foreach (var pair in map)
                if (pair.Value is Component c && c is not Transform) Remap(c, map);
            if (copy.activeInHierarchy) copy.Notify(true);
            return copy;
        }

        private GameObject CopyInto(Transform parent, Dictionary<Object, Object> map, string copyName)
        {
            var copy = new GameObject(copyName) { layer = layer, tag = tag, m_active = m_active };
            map[this] = copy;
            copy.m_components.Clear();
            foreach (var c in m_components)
            {
                Component nc = c is Transform t ? t.CloneAlone() : c.CloneAlone();
                nc.m_gameObject = copy; nc.name = copyName; nc.m_destroyed = false;
                if (nc is MonoBehaviour mb) mb.ResetRuntime();
                copy.m_components.Add(nc);
                if (nc is Transform nt) copy.m_transform = nt;
                map[c] = nc;
            }
            copy.m_transform.m_parent = null;
            copy.m_transform.m_children.Clear();
            if (parent != null) copy.m_transform.SetParent(parent, false);
            foreach (var child in m_transform.m_children) child.gameObject.CopyInto(copy.m_transform, map, child.gameObject.name);
            return copy;
        }

        private static void Remap(Component c, Dictionary<Object, Object> map)
        {
            for (var type = c.GetType(); type != null && type != typeof(Component); type = type.BaseType)
                foreach (var f in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (typeof(Object).IsAssignableFrom(f.FieldType) && f.GetValue(c) is Object o && map.TryGetValue(o, out var n)) f.SetValue(c, n);
        }
    }

    public class Component : Object
    {
        internal GameObject m_gameObject;
        public GameObject gameObject => m_gameObject;
        public Transform transform => m_gameObject?.transform;
        public string tag { get => m_gameObject.tag; set => m_gameObject.tag = value; }
        public bool CompareTag(string t) => m_gameObject.tag == t;
        public override string name { get => m_gameObject != null ? m_gameObject.name : base.name; set { if (m_gameObject != null) m_gameObject.name = value; else base.name = value; } }
        internal virtual Component CloneAlone() => (Component)MemberwiseClone();

        public T GetComponent<T>() => m_gameObject.GetComponent<T>();
        public Component GetComponent(Type type) => m_gameObject.GetComponent(type);
        public bool TryGetComponent<T>(out T component) => m_gameObject.TryGetComponent(out component);
        public T[] GetComponents<T>() => m_gameObject.GetComponents<T>();
        public T GetComponentInChildren<T>() => m_gameObject.GetComponentInChildren<T>();
        public T GetComponentInChildren<T>(bool includeInactive) => m_gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => m_gameObject.GetComponentsInChildren<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => m_gameObject.GetComponentsInChildren<T>(includeInactive);
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> result) => m_gameObject.GetComponentsInChildren(includeInactive, result);
        public T GetComponentInParent<T>() => m_gameObject.GetComponentInParent<T>();
        public T GetComponentInParent<T>(bool includeInactive) => m_gameObject.GetComponentInParent<T>(includeInactive);
        public T[] GetComponentsInParent<T>(bool includeInactive = false) => m_gameObject.GetComponentsInParent<T>(includeInactive);
    }

    public class Behaviour : Component
    {
        private bool m_enabled = true;
        public bool enabled
        {
            get => m_enabled;
            set
            {
                if (m_enabled == value) return;
                m_enabled = value;
                if (this is MonoBehaviour mb && gameObject != null && gameObject.activeInHierarchy) mb.CallMessage(value ? "OnEnable" : "OnDisable");
            }
        }
        public bool isActiveAndEnabled => m_enabled && gameObject != null && gameObject.activeInHierarchy;
    }
}
