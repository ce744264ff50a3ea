/*
 * Holds the rules for crypt chests that may hide a mimic: which chests qualify, the per-room 15%
 * draw, what pressing a marked chest does, and how the chest contents move into and out of stored
 * loot. Every transfer works on byte images and is checked by reading it back.
 */
using System;
using System.Collections.Generic;

namespace CyriBex.Creatures.Content
{
    public static class CofferChestRules
    {
        public const string MarkKey = "MW_CofferChest";
        public const string LootKey = "MW_CofferLoot";
        public const string BodyKey = "MW_CofferBody";
        public const double ChestChance = 0.15;
        public const int BagSize = 64;
        public const float BlowFresh = 5f;

        public static bool IsCryptChest(string prefabName)
        {
            return prefabName == "TreasureChest_forestcrypt" ||
                prefabName == "TreasureChest_sunkencrypt";
        }

        // One independent draw per candidate room, in list order. The draw
        // source is injected so the roll logic is testable without Unity.
        public static List<int> Pick(IReadOnlyList<int> rooms,
            Func<double> roll)
        {
            List<int> picked = new List<int>();
            if (rooms == null || roll == null)
            {
                return picked;
            }
            HashSet<int> seen = new HashSet<int>();
            for (int i = 0; i < rooms.Count; i++)
            {
                // Every room consumes a draw, including duplicates. Only the first winning
                // occurrence of a room is kept, and the indices are returned, not the room values.
                // For example, rooms [7,7,9] with rolls 0.1, 0.05, 0.5 give [0].
                if (Won(roll()) && seen.Add(rooms[i]))
                {
                    picked.Add(i);
                }
            }
            return picked;
        }

        public static double Expected(int chests)
        {
            // For example, 20 chests give an expected 3.0. Zero or negative counts give 0.
            return chests > 0 ? chests * ChestChance : 0.0;
        }

        public enum Press
        {
            Native,
            Unmark,
            Wake
        }

        // Only the owner of a marked chest leaves the native path.
        public static Press OnPress(
            bool marked, bool owner, bool spawnable)
        {
            if (marked && owner)
            {
                return spawnable ? Press.Wake : Press.Unmark;
            }
            return Press.Native;
        }

        public static bool Won(double roll)
        {
            // A roll wins when it is in [0, 0.15).
            return roll >= 0 && roll < ChestChance;
        }

        public static bool HitWakes(bool hasAttacker,
            bool attackerIsLocalPlayer)
        {
            return hasAttacker && attackerIsLocalPlayer;
        }

        public static bool BlowCounts(float now, float struck)
        {
            // Counts blows struck up to 5 seconds ago, inclusive. A strike time in the future does
            // not count.
            return now >= struck && now - struck <= BlowFresh;
        }

        // The host's bag is authoritative while the container is current;
        // otherwise the saved image decides. A legacy base64 image is the
        // last resort. Returns null when the legacy image does not decode.
        public static byte[] Contents(bool liveCurrent,
            Func<byte[]> live, byte[] saved, string legacy)
        {
            if (liveCurrent && live != null)
            {
                // A null live image becomes empty, so null can only come from a legacy string that
                // fails to decode.
                return live() ?? Array.Empty<byte>();
            }
            if (saved != null)
            {
                return saved;
            }
            if (string.IsNullOrEmpty(legacy))
            {
                return Array.Empty<byte>();
            }
            try
            {
                return Convert.FromBase64String(legacy);
            }
            catch (FormatException)
            {
                return null;
            }
        }

        public static bool Holds(byte[] loot)
        {
            return loot != null && loot.Length > 0;
        }

        // Empties the chest only once the stored image reads back identical.
        public static bool Carry(byte[] contents,
            Action<byte[]> store, Func<byte[]> stored, Action emptyChest)
        {
            if (contents == null || store == null || stored == null ||
                emptyChest == null)
            {
                return false;
            }
            // The store runs before the readback check. On a mismatch the chest keeps its contents
            // and false is returned.
            store(contents);
            if (!Same(stored(), contents))
            {
                return false;
            }
            emptyChest();
            return true;
        }

        // Only the owner may take the loot, and only when it holds an image.
        public static bool TakeLoot(bool owner, byte[] stored,
            Action clear, out byte[] loot)
        {
            loot = null;
            if (!owner || !Holds(stored) || clear == null)
            {
                return false;
            }
            // A copy is taken before clear runs, so the returned loot is separate from the stored
            // array.
            loot = (byte[])stored.Clone();
            clear();
            return true;
        }

        private static bool Same(byte[] a, byte[] b)
        {
            // Null counts as unequal to everything, including another null.
            if (a == null || b == null || a.Length != b.Length)
            {
                return false;
            }
            for (int i = 0; i < a.Length; i++)
            {
                if (a[i] != b[i])
                {
                    return false;
                }
            }
            return true;
        }
    }
}
