/*
 * Rules for a boss engagement: distance admission, one-damage-per-interval gating, safe-radius
 * tests and a comma-separated text form for per-player start stamps. Schedule records, per boss,
 * when the next scan and each keyed refresh fall due. Forget drops one boss and Clear drops all of
 * them. Callers pass raw times and squared distances, and every threshold comes from the
 * constants.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace CyriBex.Creatures;

/// <summary>Proximity starts one authoritative 30-second boss engagement. Players admitted within 60 m who stray
/// beyond 30 m lose 5% of maximum health per interval. The host owns membership and damage.</summary>
public static class BossTetherRules
{
    /// <summary>
    /// A boss with no entry counts as due at once, so its first scan or first refresh for a key
    /// runs immediately.
    /// </summary>
    public sealed class Schedule<T>
    {
        private readonly Dictionary<T, double> _next = new();
        private readonly Dictionary<T, Dictionary<int, double>> _refresh = new();

        public bool ScanDue(T boss, double now) => !_next.TryGetValue(boss, out double next) || now >= next;
        public void Scanned(T boss, double now) => _next[boss] = now + Interval;
        public bool RefreshDue(T boss, int key, double now) => !_refresh.TryGetValue(boss, out Dictionary<int, double>? bossDue)
            || !bossDue.TryGetValue(key, out double next) || now >= next;
        /// <summary>
        /// Stores the given time itself as the due mark, creating the boss's inner map on first
        /// use.
        /// </summary>
        public void Refreshed(T boss, int key, double at)
        {
            if (!_refresh.TryGetValue(boss, out Dictionary<int, double>? bossDue)) _refresh[boss] = bossDue = new();
            bossDue[key] = at;
        }
        public void Forget(T boss) { _next.Remove(boss); _refresh.Remove(boss); }
        public void Clear() { _next.Clear(); _refresh.Clear(); }
    }

    public const double EngagementSeconds = 30;
    public const float AdmissionDistance = 60f, SafeDistance = 30f;
    public const float DamageFraction = .05f;
    public const double Interval = 1, RefreshInterval = 5;
    public static bool Scan(bool hasStamps) => hasStamps;

    /// <summary>
    /// Parses "player:stamp" pairs split on commas and skips malformed pairs. A repeated player
    /// keeps its last stamp. NumberStyles.None rejects signed stamps, and an empty string yields an
    /// empty map.
    /// </summary>
    public static Dictionary<int, long> ReadStamps(string raw)
    {
        Dictionary<int, long> result = new();
        foreach (string part in raw.Split(','))
        {
            string[] pair = part.Split(':');
            if (pair.Length == 2 && int.TryParse(pair[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out int player)
                && long.TryParse(pair[1], NumberStyles.None, CultureInfo.InvariantCulture, out long started)) result[player] = started;
        }
        return result;
    }

    /// <summary>
    /// Inverse of ReadStamps: {3:120} gives "3:120". Pair order follows dictionary enumeration.
    /// </summary>
    public static string WriteStamps(Dictionary<int, long> stamps)
    {
        List<string> saved = new();
        foreach (KeyValuePair<int, long> pair in stamps) saved.Add(pair.Key.ToString(CultureInfo.InvariantCulture) + ":" + pair.Value.ToString(CultureInfo.InvariantCulture));
        return string.Join(",", saved);
    }

    public static bool Expired(double now, double until) => now >= until;

    /// <summary>Stored durations are relative to the observer, but observer clocks are not identical. Extend
    /// from the host while enough remains, before a client can miss the 30-second window between marks.</summary>
    public static bool Refresh(double now, double until) => until - now <= 25;
    /// <summary>
    /// Example: with until at 130, Refresh turns true at 105, when 25 seconds remain, and
    /// RefreshAt(130) also gives 105.
    /// </summary>
    public static double RefreshAt(double until) => until - 25;

    /// <summary>
    /// Works in squared metres, so 60 m becomes 3600. NaN fails both comparisons and is refused.
    /// </summary>
    public static bool Admit(float squared) => squared >= 0f && squared <= AdmissionDistance * AdmissionDistance;

    /// <summary>
    /// Needs the host, a tethered boss and a living player, plus a nonzero sender that matches the
    /// boss owner.
    /// </summary>
    public static bool HostAdmits(bool host, long sender, long bossOwner, bool tethered,
        bool playerAlive, float distanceSquared) => host && tethered && playerAlive && sender != 0 && bossOwner != 0
        && sender == bossOwner && Admit(distanceSquared);

    public static bool BossEnded(bool present, float health) => !present || float.IsNaN(health) || health <= 0;
    /// <summary>
    /// A previous time of zero, below zero or NaN counts as never, so the first tick passes. Later
    /// ticks need one full Interval.
    /// </summary>
    public static bool Allow(double now, double previous) => !double.IsNaN(now)
        && (previous <= 0 || double.IsNaN(previous) || now - previous >= Interval);
    /// <summary>
    /// Hurts only before the engagement ends and strictly beyond 30 m (squared 900). Exactly 30 m
    /// counts as safe.
    /// </summary>
    public static bool Hurts(double now, double engagedUntil, float squared) =>
        now < engagedUntil && squared > SafeDistance * SafeDistance;
    /// <summary>
    /// Example: 200 maximum health gives 10 per tick. Zero, a value below zero or NaN gives 0.
    /// </summary>
    public static float Damage(float maximum) => !(maximum > 0) ? 0 : maximum * DamageFraction;
}

/// <summary>An unshakable creature neither staggers nor takes pushback.</summary>
public static class BossUnshakableRules
{
    public static bool AllowStagger(bool unshakable) => !unshakable;
    public static float Pushback(float force, bool unshakable) => unshakable ? 0f : force;
}
