/*
 * Keeps a two-way index of spawned children and their parents. Each child maps to one parent and
 * each parent to the set of its children, and both maps are updated together.
 */
using System;
using System.Collections.Generic;

namespace CyriBex.Creatures
{
    public sealed class BossSpawnIndexRules<T>
    {
        readonly Dictionary<T, T> _parents = new Dictionary<T, T>();
        readonly Dictionary<T, HashSet<T>> _children = new Dictionary<T, HashSet<T>>();

        public IReadOnlyDictionary<T, T> Entries => _parents;

        public void Add(T child, T parent)
        {
            // Re-adding a child under the same parent does nothing; a different parent first
            // detaches the child from the old one.
            if (_parents.TryGetValue(child, out var previous) && EqualityComparer<T>.Default.Equals(previous, parent)) return;
            Remove(child);
            _parents[child] = parent;
            if (!_children.TryGetValue(parent, out var siblings)) _children[parent] = siblings = new HashSet<T>();
            siblings.Add(child);
        }

        public void Remove(T child)
        {
            if (!_parents.TryGetValue(child, out var parent)) return;
            _parents.Remove(child);
            var siblings = _children[parent];
            siblings.Remove(child);
            // Empty child sets are removed, so Children returns null instead of an empty list.
            if (siblings.Count == 0) _children.Remove(parent);
        }

        /// <summary>
        /// Returns a copy, so callers may remove entries while iterating it.
        /// </summary>
        public List<T> Children(T parent) =>
            _children.TryGetValue(parent, out var siblings) ? new List<T>(siblings) : null;

        public void Clear()
        {
            _parents.Clear();
            _children.Clear();
        }
    }
}
