// Stand-in for the CyriBex.Core runtime prefab registry (RuntimePrefabRules, RuntimePrefabs, RuntimePrefabScope, RuntimePrefabOwnership): named builders, built once on first use under a hidden root and entered in the scene and ObjectDB.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace CyriBex.Core
{
    public sealed class RuntimePrefabOwnership
    {
        private readonly Dictionary<string, string> owners = new Dictionary<string, string>(StringComparer.Ordinal);

        // 0 when the name is free or already this owner's, 1 when another owner holds it.
        public int TryAdd(string name, string owner)
        {
            if (owners.TryGetValue(name, out string held)) return held == owner ? 0 : 1;
            owners[name] = owner;
            return 0;
        }

        public void Release(string name, string owner)
        {
            if (owners.TryGetValue(name, out string held) && held == owner) owners.Remove(name);
        }
    }

    public sealed class RuntimePrefabScope : IDisposable
    {
        private readonly string owner;
        internal readonly List<string> Names = new List<string>();
        internal RuntimePrefabScope(string owner) { this.owner = owner; }

        public void Define(string name, Func<Transform, GameObject> build)
        {
            if (RuntimePrefabs.Ownership.TryAdd(name, owner) != 0) { MwLog.Warn("runtime prefab " + name + " is owned by another module"); return; }
            RuntimePrefabs.Forget(name);
            RuntimePrefabs.Builders[name] = build;
            if (!Names.Contains(name)) Names.Add(name);
        }

        public void Clear()
        {
            foreach (string name in Names) { RuntimePrefabs.Forget(name); RuntimePrefabs.Builders.Remove(name); RuntimePrefabs.Ownership.Release(name, owner); }
            Names.Clear();
        }

        public void Dispose() => Clear();
    }

    // Names of runtime prefabs: letters, digits and underscores, at most 64, compared by their stable hash.
    public static class RuntimePrefabRules
    {
        public static bool ValidName(string name)
        {
            if (string.IsNullOrEmpty(name) || name.Length > 64) return false;
            foreach (char c in name) if (!char.IsLetterOrDigit(c) && c != '_') return false;
            return true;
        }

        public static int Hash(string name) => name.GetStableHashCode();
    }

    public static class RuntimePrefabs
    {
        internal static readonly RuntimePrefabOwnership Ownership = new RuntimePrefabOwnership();
        internal static readonly Dictionary<string, Func<Transform, GameObject>> Builders = new Dictionary<string, Func<Transform, GameObject>>(StringComparer.Ordinal);
        private static readonly Dictionary<string, GameObject> Built = new Dictionary<string, GameObject>(StringComparer.Ordinal);
        private static GameObject _root;

        private static Transform Root
        {
            get
            {
                if (_root == null) { _root = new GameObject("CyriBex.RuntimePrefabs"); _root.SetActive(false); UnityEngine.Object.DontDestroyOnLoad(_root); }
                return _root.transform;
            }
        }

        public static RuntimePrefabScope CreateScope(string owner) => new RuntimePrefabScope(owner);

        public static bool Defined(string name) => name != null && Builders.ContainsKey(name);

        public static GameObject Get(string name)
        {
            if (name == null) return null;
            if (Built.TryGetValue(name, out GameObject made) && made != null) return made;
            if (!Builders.TryGetValue(name, out Func<Transform, GameObject> build)) return null;
            made = build(Root);
            if (made == null) return null;
            made.name = name;
            Built[name] = made;
            // The built prefab joins the game's tables as the core registers it: the scene's prefabs, and items in ObjectDB.
            ZNetScene.instance?.AddPrefab(made);
            if (ObjectDB.instance != null && made.GetComponent<ItemDrop>() != null) { ObjectDB.instance.m_items.Add(made); ObjectDB.instance.UpdateRegisters(); }
            return made;
        }

        public static GameObject Clone(GameObject original, Transform parent)
        {
            GameObject copy = UnityEngine.Object.Instantiate(original, parent ?? Root);
            copy.name = original.name;
            return copy;
        }

        internal static void Forget(string name)
        {
            if (Built.TryGetValue(name, out GameObject made)) { Built.Remove(name); Unregister(made); if (made != null) UnityEngine.Object.Destroy(made); }
        }

        private static void Unregister(GameObject made)
        {
            ZNetScene scene = ZNetScene.instance;
            if (scene != null && scene.m_prefabs.Remove(made) && scene.GetPrefab(made.name) == made) scene.m_namedPrefabs.Remove(made.name.GetStableHashCode());
            if (ObjectDB.instance != null && ObjectDB.instance.m_items.Remove(made)) ObjectDB.instance.UpdateRegisters();
        }
    }
}
