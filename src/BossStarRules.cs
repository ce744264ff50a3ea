/*
 * Tracks how many times each boss prefab has been defeated, as 0 to 5 stars. Stars become health
 * and damage multipliers and a name suffix. The class also decides which death reports and defeat
 * keys to accept.
 */
using System;
using System.Globalization;

namespace CyriBex.Creatures
{
    public static class BossStarRules
    {
        public const string Prefix = "cyribex.boss.defeats.";

        public static int Clamp(int count) => Math.Max(0, Math.Min(5, count));

        /// <summary>
        /// NumberStyles.None accepts plain digits only; any other text falls back to 1 star if the
        /// boss is already defeated, else 0.
        /// </summary>
        public static int Read(string value, bool defeated) =>
            int.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out var count)
                ? Clamp(count)
                : (defeated ? 1 : 0);

        public static int Next(int count) => Clamp(Clamp(count) + 1);

        /// <summary>
        /// Five stars give 1 + 5 * 0.2 = 2 for health and 1 + 5 * 0.1 = 1.5 for damage.
        /// </summary>
        public static float Health(int stars) => 1 + Clamp(stars) * 0.2f;

        public static float Damage(int stars) => 1 + Clamp(stars) * 0.1f;

        /// <summary>
        /// The prefab name is lowercased, so different casings of one prefab share a key.
        /// </summary>
        public static string Key(string prefab) => Prefix + prefab.ToLowerInvariant();

        /// <summary>
        /// NaN and infinities never count as dead.
        /// </summary>
        public static bool Dead(float health) => !float.IsNaN(health) && !float.IsInfinity(health) && health <= 0;

        static readonly string[] StarNames = { "", "★", "★★", "★★★", "★★★★", "★★★★★" };

        public static string Name(string name, int stars) => Clamp(stars) == 0 ? name : name + " " + StarNames[Clamp(stars)];

        // Extra spawns join the parent's instance and must not multiply the reward.
        public static bool AcceptDeath(long sender, long owner, bool boss, bool child, bool counted, bool dead, bool nearby = false) =>
            (sender != 0 && (sender == owner || nearby)) && dead && boss && !child && !counted;

        // Only the server may set boss defeat keys.
        public static bool AcceptKey(long sender, long server, string name) =>
            name == null || !name.StartsWith(Prefix, StringComparison.OrdinalIgnoreCase) || server != 0 && sender == server;
    }
}
