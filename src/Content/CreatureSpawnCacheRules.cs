/*
 * Caches objects looked up by name for as long as the supplied liveness test accepts them, and
 * looks the name up again once a cached entry fails it.
 */
using System;
using System.Collections.Generic;

namespace CyriBex.Creatures.Content
{
    /// <summary>Name lookups may cache live prefabs, never collected absence or exhausted objects from an old world.</summary>
    public sealed class CreatureSpawnCacheRules<T> where T : class
    {
        private readonly Func<T, bool> alive;
        private readonly Dictionary<string, T> prefabs = new Dictionary<string, T>(StringComparer.Ordinal);

        public CreatureSpawnCacheRules(Func<T, bool> alive) { this.alive = alive; }

        public T Get(string name, Func<string, T> resolve)
        {
            T cached;
            // A dead cached entry falls through to resolve, and a result that fails alive removes
            // the name, so the next lookup resolves again.
            if (prefabs.TryGetValue(name, out cached) && alive(cached)) return cached;
            T resolved = resolve(name);
            if (alive(resolved)) prefabs[name] = resolved;
            else prefabs.Remove(name);
            return resolved;
        }

        public void Clear() { prefabs.Clear(); }
    }
}
