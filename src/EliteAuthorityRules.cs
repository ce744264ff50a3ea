/*
 * Remembers the first elite roll seen for each creature id and returns copies of it on later
 * lookups. Observe stores that roll, using the asserted values on world load or server roll and
 * calling the roll delegate otherwise. Later reads need the recorded prefab, except the lineage
 * read. Static checks decide which peer may request a roll or apply a stamp.
 */
using System;
using System.Collections.Generic;

namespace CyriBex.Creatures
{
    public sealed class EliteAuthorityRules<T>
    {
        /// <summary>
        /// Keyed by creature id. Observe is the only method that adds an entry, and Remove, Retire
        /// or Clear drop it.
        /// </summary>
        private readonly Dictionary<T, Record> _rolls = new Dictionary<T, Record>();

        public EliteRules.Elite Observe(
            T id,
            int prefab,
            EliteRules.Elite asserted,
            bool worldLoad,
            bool serverRoll,
            Func<EliteRules.Elite> roll = null)
        {
            // An id that is already recorded keeps its first roll, so a second Observe never
            // re-rolls or overwrites it, even when it passes a different prefab.
            if (_rolls.TryGetValue(id, out Record record))
                return Copy(record.Prefab == prefab ? record.Elite : default);

            EliteRules.Elite elite = worldLoad || serverRoll ? asserted : roll();
            elite.Level = EliteRules.ClampLevel(elite.Level);
            _rolls.Add(id, new Record
            {
                Prefab = prefab,
                Elite = Copy(elite),
                Stamp = new Stamp(elite)
            });
            return Copy(elite);
        }

        public readonly struct Stamp
        {
            public readonly int Level;
            private readonly string _mutations;
            public readonly bool HasLucky;

            /// <summary>
            /// A default Stamp has a null field, so this property reads it as empty rather than
            /// null.
            /// </summary>
            public string Mutations => _mutations ?? string.Empty;

            public Stamp(EliteRules.Elite elite)
            {
                Level = EliteRules.ClampLevel(elite.Level);
                _mutations = Level > 0 ? MutationRules.Encode(elite.MutationIds) : string.Empty;
                HasLucky = Level > 0 && MutationRules.Has(elite.MutationIds, "M115");
            }

            /// <summary>
            /// Matches only with a zero affix. The lucky flag must equal HasLucky when the lucky
            /// option is on, and must be false when it is off.
            /// </summary>
            public bool Matches(
                int level,
                string mutations,
                bool lucky,
                int affix,
                bool luckyEnabled)
                => level == Level
                    && mutations == Mutations
                    && affix == 0
                    && lucky == (HasLucky && luckyEnabled);
        }

        public bool TryRead(T id, int prefab, out EliteRules.Elite elite)
        {
            elite = default;
            if (!_rolls.TryGetValue(id, out Record record) || record.Prefab != prefab)
                return false;
            elite = Copy(record.Elite);
            return true;
        }

        public bool TryReadStamp(T id, int prefab, out Stamp stamp)
        {
            stamp = default;
            if (!_rolls.TryGetValue(id, out Record record) || record.Prefab != prefab)
                return false;
            stamp = record.Stamp;
            return true;
        }

        public void Remove(T id) => _rolls.Remove(id);
        public void Clear() => _rolls.Clear();

        public void Retire(T id, bool tamed)
        {
            _rolls.Remove(id);
        }

        /// <summary>
        /// Unlike TryRead, this ignores the prefab, so a record is returned whatever prefab it was
        /// made for.
        /// </summary>
        public bool TryReadLineage(T id, out EliteRules.Elite elite)
        {
            elite = default;
            if (!_rolls.TryGetValue(id, out Record record)) return false;
            elite = Copy(record.Elite);
            return true;
        }

        /// <summary>
        /// Zero ids never pass. For example, sender 5, server 9, owner 5 is allowed, while sender 7
        /// with the same server and owner is not.
        /// </summary>
        public static bool CanRequest(long sender, long server, long owner)
            => sender != 0
                && server != 0
                && (sender == server || sender == owner);

        /// <summary>
        /// Only a stamp sent by the server, and received by the owner while not running as the
        /// server, qualifies.
        /// </summary>
        public static bool CanApplyStamp(long sender, long server, bool owner, bool isServer)
            => server != 0 && sender == server && owner && !isServer;

        private static EliteRules.Elite Copy(EliteRules.Elite elite)
            => new EliteRules.Elite
            {
                Level = elite.Level,
                Mutations = (string[])elite.MutationIds.Clone()
            };

        private sealed class Record
        {
            public int Prefab;
            public EliteRules.Elite Elite;
            public Stamp Stamp;
        }
    }
}
