// Stand-in for UnityEngine.Object, the engine's base of every object (the engine itself is not here).
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum FindObjectsSortMode { None, InstanceID }
    public enum FindObjectsInactive { Exclude, Include }
    [Flags] public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61 }

    public class Object
    {
        private static int s_nextId;
        internal bool m_destroyed;
        private readonly int m_id = ++s_nextId;
        private string m_name = "";
        public virtual string name { get => m_name; set => m_name = value ?? ""; }
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() => m_id;
        public override string ToString() => name;

        public static implicit operator bool(Object o) => o is not null && !o.m_destroyed;
        public static bool operator ==(Object a, Object b)
        {
            bool an = a is null || a.m_destroyed, bn = b is null || b.m_destroyed;
            if (an || bn) return an && bn;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => other is Object o ? this == o : other is null && m_destroyed;
        public override int GetHashCode() => m_id;

        /// <summary>
        /// Destroys at once here; Unity waits until the end of the current frame.
        /// </summary>
        public static void Destroy(Object obj) => DestroyImmediate(obj);
        public static void Destroy(Object obj, float t) { if (obj) EngineLoop.Later(t, () => DestroyImmediate(obj)); }
        public static void DestroyImmediate(Object obj)
        {
            if (!obj) return;
            if (obj is GameObject go) go.DestroyNow();
            else if (obj is Transform t) t.gameObject.DestroyNow();
            else if (obj is Component c) c.gameObject?.RemoveComponent(c);
            else obj.m_destroyed = true;
        }
        /// <summary>
        /// Does nothing in this stub; Unity keeps the target across scene loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }

        public static T Instantiate<T>(T original) where T : Object => (T)Clone(original, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Clone(original, parent);
        /// <summary>
        /// worldPositionStays is ignored here; Unity keeps the local position when it is false.
        /// </summary>
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => (T)Clone(original, parent);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            var copy = (T)Clone(original, null);
            var t = copy is GameObject g ? g.transform : (copy as Component)?.transform;
            if (t != null) { t.position = position; t.rotation = rotation; }
            return copy;
        }
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object
        {
            var copy = (T)Clone(original, parent);
            var t = copy is GameObject g ? g.transform : (copy as Component)?.transform;
            if (t != null) { t.position = position; t.rotation = rotation; }
            return copy;
        }
        public static Object Instantiate(Object original) => Clone(original, null);

        private static Object Clone(Object original, Transform parent)
        {
            if (original is GameObject go) return go.CloneTree(parent);
            if (original is Component c)
            {
                var copy = c.gameObject.CloneTree(parent);
                int index = Array.IndexOf(c.gameObject.GetComponents<Component>(), c);
                return copy.GetComponents<Component>()[index];
            }
            // A shallow copy that keeps the original's instance ID, unlike Unity, which gives
            // every copy a new one.
            var o = (Object)original.MemberwiseClone();
            o.m_name = original.name + "(Clone)";
            return o;
        }

        /// <summary>
        /// sortMode is ignored here, so no InstanceID sorting is applied as in Unity.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object => FindAll<T>(false);
        public static T[] FindObjectsByType<T>(FindObjectsInactive findObjectsInactive, FindObjectsSortMode sortMode) where T : Object
            => FindAll<T>(findObjectsInactive == FindObjectsInactive.Include);
        public static T[] FindObjectsOfType<T>() where T : Object => FindAll<T>(false);
        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object => FindAll<T>(includeInactive);
        public static T FindObjectOfType<T>() where T : Object => FindAll<T>(false).FirstOrDefault();
        public static T FindFirstObjectByType<T>() where T : Object => FindAll<T>(false).FirstOrDefault();
        public static T FindAnyObjectByType<T>() where T : Object => FindAll<T>(false).FirstOrDefault();

        internal static T[] FindAll<T>(bool includeInactive) where T : Object
        {
            var list = new List<T>();
            foreach (var go in GameObject.s_live.ToArray())
            {
                if (!includeInactive && !go.activeInHierarchy) continue;
                if (go is T g) list.Add(g);
                foreach (var c in go.m_components) if (c is T t) list.Add(t);
            }
            return list.ToArray();
        }
    }

    public static class Resources
    {
        /// <summary>
        /// Finds only objects in s_live, inactive ones included; Unity also returns assets and
        /// hidden objects.
        /// </summary>
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.FindAll<T>(true);
    }

    [AttributeUsage(AttributeTargets.Field)] public sealed class SerializeField : Attribute { }
    [AttributeUsage(AttributeTargets.Field)] public sealed class HideInInspector : Attribute { }
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)] public sealed class RequireComponent : Attribute { public RequireComponent(Type type) { } }
    [AttributeUsage(AttributeTargets.Class)] public sealed class DisallowMultipleComponent : Attribute { }
    [AttributeUsage(AttributeTargets.Class)] public sealed class DefaultExecutionOrder : Attribute { public DefaultExecutionOrder(int order) { } }
    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject, new() => new T();
    }
}
