/*
 * Holds the rules behind the raid rosters. Each roster maps an event name to lines; each line
 * names anchor prefabs, a share and weighted kin. FindAnchors picks the anchor rows, and Refresh
 * clones the first anchor into hidden, prefix-named kin rows in the event's spawn list. Select
 * then chooses, per spawn, between the anchor and an available kin row by weight. KinCharge and
 * Room provide the cap arithmetic for shared anchors and group sizes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SpawnData = SpawnSystem.SpawnData;

namespace CyriBex.Creatures
{
    public static class RaidRosterRules
    {
        /// <summary>
        /// A null Key marks a kin with no switch: IsEnabledKin never reports it, and Refresh passes
        /// the null on to the resolver. Hash is the stable hash of the prefab name and is compared
        /// with ZDO prefab hashes.
        /// </summary>
        public sealed class Kin
        {
            public readonly string Key;
            public readonly string Prefab;
            public readonly int Weight;
            public readonly bool OneAlive;
            public readonly bool NightOnly;
            public readonly bool Ground;
            public readonly int Hash;

            public Kin(string key, string prefab, int weight = 1, bool oneAlive = false, bool nightOnly = false, bool ground = false)
            {
                Key = key;
                Prefab = prefab;
                Weight = weight;
                OneAlive = oneAlive;
                NightOnly = nightOnly;
                Ground = ground;
                Hash = prefab.GetStableHashCode();
            }
        }

        /// <summary>
        /// Share scales the roll, so when any kin is available about one spawn in Share becomes
        /// kin. Lines are gated unless stated otherwise.
        /// </summary>
        public sealed class Line
        {
            public readonly string[] Anchors;
            public readonly bool FirstAnchorOnly;
            public readonly int Share;
            public readonly Kin[] Kin;
            public readonly bool Gated;
            /// <summary>
            /// Set lookup for IsKin, which runs once per nearby ZDO; Find scans linearly and
            /// returns the first match.
            /// </summary>
            private readonly HashSet<int> _hashes = new HashSet<int>();
            public Line(string[] anchors, int share, Kin[] kin, bool gated = true, bool firstAnchorOnly = false)
            {
                Anchors = anchors;
                Share = share;
                Kin = kin;
                Gated = gated;
                FirstAnchorOnly = firstAnchorOnly;
                foreach (Kin item in kin) { _hashes.Add(item.Hash); }
            }

            public bool IsKin(int prefabHash) { return _hashes.Contains(prefabHash); }
            public Kin Find(int prefabHash)
            {
                foreach (Kin item in Kin) { if (item.Hash == prefabHash) { return item; } }
                return null;
            }
        }

        public sealed class Roster
        {
            public readonly string Event;
            public readonly Line[] Lines;

            public Roster(string name, params Line[] lines)
            {
                Event = name;
                Lines = lines;
            }
        }

        /// <summary>
        /// Marks added rows; IsKinRow, Clear and FindAnchors rely on it to tell them from native
        /// rows.
        /// </summary>
        private const string EntryPrefix = "MW_RaidKin_";
        public const string Headsman = "MW_CryptHeadsman";

        /// <summary>
        /// Shared by two rosters, so both use the same Kin instances; the last entry may have only
        /// one living instance.
        /// </summary>
        private static readonly Kin[] Ossuary =
        {
            new Kin("ossuary_archer", "MW_OssuaryArcher"),
            new Kin("ossuary_blademan", "MW_OssuaryBlademan"),
            new Kin("ossuary_bolter", "MW_OssuaryBolter"),
            new Kin("ossuary_crusher", "MW_OssuaryCrusher"),
            new Kin("ossuary_hewer", "MW_OssuaryHewer"),
            new Kin("ossuary_knifer", "MW_OssuaryKnifer"),
            new Kin("ossuary_lancer", "MW_OssuaryLancer"),
            new Kin("ossuary_reaper", "MW_OssuaryReaper"),
            new Kin("crypt_headsman", Headsman, oneAlive: true)
        };

        public static readonly Roster[] Rosters =
        {
            new Roster("skeletons", new Line(new[] { "Skeleton", "Skeleton_NoArcher" }, 2, Ossuary, gated: false, firstAnchorOnly: true)),
            new Roster("army_theelder", new Line(new[] { "Greydwarf" }, 4, new[] { new Kin("greydwarf_stonecaster", "MW_GreydwarfStonecaster") })),
            new Roster("army_bonemass", new Line(new[] { "Draugr" }, 3, new[] { new Kin(null, "Draugr_Ranged", 3), new Kin(null, "Draugr_Elite", oneAlive: true) }), new Line(new[] { "Skeleton" }, 3, Ossuary)),
            new Roster("army_moder", new Line(new[] { "Hatchling" }, 5, new[] { new Kin(null, "Ulv", 2, ground: true), new Kin(null, "Fenring", nightOnly: true, ground: true) })),
            new Roster("army_goblin", new Line(new[] { "Goblin" }, 3, new[] { new Kin(null, "GoblinArcher") })),
            new Roster("wolves", new Line(new[] { "Wolf" }, 3, new[] { new Kin(null, "Fenring", 3, nightOnly: true), new Kin(null, "Fenring_Cultist", oneAlive: true, nightOnly: true) })),
            new Roster("army_seekers", new Line(new[] { "Seeker" }, 4, new[] { new Kin(null, "SeekerBrute", oneAlive: true) })),
            new Roster("army_charred", new Line(new[] { "Charred_Melee", "Charred_Archer" }, 3, new[] { new Kin(null, "Charred_Mage", 4), new Kin(null, "FallenValkyrie", 1, oneAlive: true) })),
            new Roster("army_charredspawners", new Line(new[] { "Charred_Twitcher" }, 4, new[] { new Kin(null, "Charred_Mage") })),
            new Roster("army_jotuns", new Line(new[] { "JotunWarrior" }, 3, new[] { new Kin(null, "JotunWarriorDualWield", 2), new Kin(null, "JotunWitch", oneAlive: true) }))
        };

        /// <summary>
        /// ToDictionary throws at type initialization on a duplicate event name; lookups are
        /// case-sensitive.
        /// </summary>
        private static readonly Dictionary<string, Roster> ByEvent = Rosters.ToDictionary(roster => roster.Event);

        public static Roster For(string eventName)
        {
            Roster roster;
            return eventName != null && ByEvent.TryGetValue(eventName, out roster) ? roster : null;
        }

        public static bool IsEnabledKin(string eventName, int prefabHash, Func<string, bool> switchOn, bool harderRaids)
        {
            Roster roster = For(eventName);
            if (roster == null) { return false; }
            foreach (Line line in roster.Lines)
            {
                Kin kin = line.Find(prefabHash);
                // The first line holding the prefab with a key, a passed gate and an enabled
                // switch decides.
                if (kin != null && kin.Key != null && (!line.Gated || harderRaids) && switchOn(kin.Key)) { return true; }
            }
            return false;
        }

        public static bool IsKinRow(SpawnData row) { return row != null && row.m_name?.StartsWith(EntryPrefix, StringComparison.Ordinal) == true; }
        public static string RowName(Kin kin) { return EntryPrefix + kin.Prefab; }

        /// <summary>
        /// For each anchor name in order, takes the first enabled non-kin row with that prefab, so
        /// each name gives at most one row. With FirstAnchorOnly, later names are tried only while
        /// nothing is found: "Skeleton_NoArcher" is used only when no "Skeleton" row exists.
        /// </summary>
        public static void FindAnchors(List<SpawnData> spawns, Line line, Func<SpawnData, string> prefabName, List<SpawnData> anchors)
        {
            foreach (string prefab in line.Anchors)
            {
                foreach (SpawnData row in spawns)
                {
                    if (row == null || !row.m_enabled || IsKinRow(row) || prefabName(row) != prefab) { continue; }
                    anchors.Add(row);
                    break;
                }
                if (line.FirstAnchorOnly && anchors.Count > 0) { return; }
            }
        }

        /// <summary>
        /// For each kin, a null anchor or an unresolved prefab removes its row. A row whose prefab
        /// is unchanged is kept as it is; otherwise a clone of the anchor is added or replaces the
        /// old row.
        /// </summary>
        public static void Refresh(List<SpawnData> spawns, Line line, SpawnData anchor, Func<string, string, UnityEngine.GameObject> resolve)
        {
            foreach (Kin kin in line.Kin)
            {
                string name = RowName(kin);
                int existing = spawns.FindIndex(row => row?.m_name == name);
                UnityEngine.GameObject prefab = anchor == null ? null : resolve(kin.Key, kin.Prefab);
                if (prefab == null)
                {
                    if (existing >= 0) { spawns.RemoveAt(existing); }
                    continue;
                }
                if (existing >= 0 && spawns[existing].m_prefab == prefab) { continue; }
                SpawnData row = anchor.Clone();
                row.m_name = name;
                row.m_prefab = prefab;
                // Kept disabled with a zero cap; it is reached through Select, and FindAnchors
                // skips it.
                row.m_enabled = false;
                row.m_maxSpawned = 0;
                // Ground kin get a fixed offset, no random offset and a wider tilt limit instead
                // of the anchor's values.
                if (kin.Ground)
                {
                    row.m_groundOffset = 0.5f;
                    row.m_groundOffsetRandom = 0f;
                    row.m_maxTilt = 35f;
                }
                if (existing < 0) { spawns.Add(row); }
                else { spawns[existing] = row; }
            }
        }

        public static void Clear(List<SpawnData> spawns) { spawns?.RemoveAll(IsKinRow); }

        /// <summary>
        /// Sums the weights of kin whose rows exist and are not held, then rolls over total *
        /// Share. Example: army_charred has weights 4 and 1 with Share 3, so total 5 and roll
        /// 0..14: 0-3 picks the mage, 4 the valkyrie, and 5-14 the anchor. With the valkyrie alive,
        /// total is 4 and the roll is 0..11.
        /// </summary>
        public static SpawnData Select(List<SpawnData> spawns, Line line, SpawnData anchor, Func<int, int> roll, Func<Kin, bool> held = null)
        {
            int total = 0;
            foreach (Kin kin in line.Kin) { if (Row(spawns, kin, held) != null) { total += kin.Weight; } }
            if (total == 0) { return anchor; }
            int pick = roll(total * line.Share);
            if (pick >= total) { return anchor; }
            foreach (Kin kin in line.Kin)
            {
                SpawnData row = Row(spawns, kin, held);
                if (row == null) { continue; }
                pick -= kin.Weight;
                if (pick < 0) { return row; }
            }
            return anchor;
        }

        private static SpawnData Row(List<SpawnData> spawns, Kin kin, Func<Kin, bool> held)
        {
            // A held kin behaves as if its row were absent; a null held withholds nothing.
            if (held != null && held(kin)) { return null; }
            string name = RowName(kin);
            foreach (SpawnData row in spawns) { if (row?.m_name == name) { return row; } }
            return null;
        }

        /// <summary>
        /// Kin fill the earlier anchors' room first, each capped at zero or more. The anchor at
        /// index gets what is left, capped at its own room, unless it is the last anchor, which
        /// takes the whole remainder even past its room.
        /// </summary>
        public static int KinCharge(int kin, IReadOnlyList<int> rooms, int index)
        {
            for (int i = 0; i < index; i++) { kin -= Math.Min(kin, Math.Max(0, rooms[i])); }
            return index == rooms.Count - 1 ? kin : Math.Min(kin, Math.Max(0, rooms[index]));
        }

        /// <summary>
        /// Remaining room after this pass, never negative.
        /// </summary>
        public static int Room(int remaining, int spawnedThisPass) { return Math.Max(0, remaining - spawnedThisPass); }
    }
}
