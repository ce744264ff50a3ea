/*
 * Pure decision helpers for creatures that touch no game state. HostileSlowRules gates a slow and
 * turns a cut fraction into a longer attack delay. KillReceiptRules keeps, per source, one
 * recipient and the set of gift identities already handed out, so a repeated identity is refused.
 * It prunes its table lazily inside TryDeliver. The loot classes only hold data.
 */
using System;
using System.Collections.Generic;
using global::CyriBex.Core;

namespace CyriBex.Creatures
{

    /// <summary>Pure hostile slow decisions: when the slow applies, the live aura's reach, and the attack delay.</summary>
    public static class HostileSlowRules
    {
        public static bool Active(bool enabled, bool mutation, bool player, bool tame, bool hostile)
        {
            return enabled && mutation && !player && !tame && hostile;
        }

        public static bool AuraActive(bool sourceAliveTamed, bool sameIdentity, bool sameSelection, bool mayAffect, float distanceSquared, float radius)
        {
            // Compares squared distances, so no square root is needed: radius 5 accepts
            // distanceSquared up to 25.
            return sourceAliveTamed && sameIdentity && sameSelection && mayAffect && distanceSquared <= radius * radius;
        }

        /// <summary>
        /// The cut is clamped to [0, 0.99], so the divisor never reaches zero. A cut of 0.3 gives 1
        /// / 0.7 ≈ 1.43, a cut of 1 gives 100, and negative cuts give 1.
        /// </summary>
        public static float AttackDelay(float cut) { return 1f / (1f - Math.Max(0f, Math.Min(cut, 0.99f))); }

        public static float AttackElapsed(float elapsed, float delay) { return elapsed / delay; }

        /// <summary>
        /// Rewrites the last-attack stamp so that elapsed time counts slower: now 10, last 8 and
        /// delay 2 give elapsed 1 and a new stamp of 9.
        /// </summary>
        public static float AttackLastTime(float now, float lastAttack, float delay) { return now - AttackElapsed(now - lastAttack, delay); }

        /// <summary>
        /// The original time comes back unless the weapon was swung meanwhile, which left a time
        /// other than the shifted one.
        /// </summary>
        public static float AttackRestoreTime(float current, float shifted, float original) { return current.Equals(shifted) ? original : current; }

        /// <summary>
        /// Any identifier not listed returns 0.
        /// </summary>
        public static float Fraction(string id) { switch (id) { case "M78": return 0.3f; case "M83": return 0.2f; default: return 0f; } }
    }

    // Pure receipt mechanics; operators decide the live timestamps and causes.
    public sealed class KillReceiptRules<T>
    {
        /// <summary>
        /// Once this many sources are tracked, new sources are refused and no old entry is evicted.
        /// </summary>
        public const int Capacity = 16384;
        public const double Retention = 600;
        private sealed class Receipt { public T Recipient; public double Until; public readonly HashSet<string> Gifts = new HashSet<string>(); }
        private readonly Dictionary<T, Receipt> _kills = new Dictionary<T, Receipt>();
        private readonly List<T> _expired = new List<T>();
        private double _nextPrune;
        public int Count { get { return _kills.Count; } }
        /// <summary>
        /// Calls deliver and returns true only when every check passes; any refusal returns false
        /// without calling it.
        /// </summary>
        public bool TryDeliver(T source, T recipient, string identity, double now, bool eligible, Func<T, bool> permanentlyDestroyed, Action deliver)
        {
            if (!eligible || !(GiftDeliveryRules.IsGift(identity) || identity == "M107") || double.IsNaN(now) || double.IsInfinity(now) || permanentlyDestroyed(source)) return false;
            // Pruning runs at most every 30 units of now. It drops an entry only when its
            // retention has passed and its source is permanently destroyed. Keys are collected in
            // _expired first, because a Dictionary cannot be changed while it is enumerated.
            if (now >= _nextPrune) { foreach (var entry in _kills) if (now >= entry.Value.Until && permanentlyDestroyed(entry.Key)) _expired.Add(entry.Key); foreach (T key in _expired) _kills.Remove(key); _expired.Clear(); _nextPrune = now + 30d; }
            Receipt receipt;
            // The first delivery fixes the source's recipient and deadline, and later deliveries
            // do not extend Until.
            if (!_kills.TryGetValue(source, out receipt)) { if (_kills.Count >= Capacity) return false; receipt = new Receipt { Recipient = recipient, Until = now + Retention }; _kills.Add(source, receipt); }
            // Refuses a different recipient for the same source, and a repeated identity, which
            // HashSet.Add reports by returning false.
            if (!EqualityComparer<T>.Default.Equals(receipt.Recipient, recipient) || !receipt.Gifts.Add(identity)) return false;
            deliver(); return true;
        }
        public bool Delivered(T source, string identity) { Receipt receipt; return _kills.TryGetValue(source, out receipt) && receipt.Gifts.Contains(identity); }
        public void Clear() { _kills.Clear(); _expired.Clear(); _nextPrune = 0; }
    }
    /// <summary>
    /// The Conditional attribute drops calls to these methods unless DEBUG is defined.
    /// </summary>
    internal static class HitTrace
    {
        public static bool On = false;
        public static string Last = "";
        [System.Diagnostics.Conditional("DEBUG")]
        public static void Begin(int level, string mutations, float health, float max, float baseTotal) { }
        [System.Diagnostics.Conditional("DEBUG")]
        public static void Since(string name, float mult) { }
        [System.Diagnostics.Conditional("DEBUG")]
        public static void End(float mult, float totalBefore) { }
    }

    /// <summary>Strike acceptance rules: the contact debuff rides a hit that reached damage and was not blocked.</summary>
    public static class HitAcceptanceRules
    {
        public static bool ContactDebuff(bool reachedDamage, bool blockHeld) { return reachedDamage && !blockHeld; }
    }
}

namespace CyriBex.Creatures
{
    public sealed class LootEntry { public string Item; public int Min = 1; public int Max = 1; public float Chance = 1f; public bool PerStar; }
    public sealed class LootRule { public LootMode Mode; public float Factor = 1f; public readonly List<LootEntry> Drops = new List<LootEntry>(); }
}
