/*
 * Holds the rules for mud patches that a creature leaves as it walks: checks on requests and
 * received data, patch validity and containment, and small stateful helpers that pace attempts.
 * MudboundWalk reports when a walker has moved far enough, and MudboundAdmission rate-limits
 * requests. MudboundPatches stores live patches and bumps Revision on every change, so
 * SendSnapshot can decide when to resend. Slow, Radius and Lifetime are read from the catalog
 * entry's A, B and C fields on each access.
 */
using System;
using System.Collections.Generic;

namespace CyriBex.Creatures
{
    // Mud patch mutation constants and protocol checks, kept free of UnityEngine.
    public static class MudboundRules
    {
        public const string Id = "M129";
        public const int Protocol = 2;
        public const int PerCreature = 4;
        public const int Global = 64;
        public const float Interval = 1.5f;
        public const float Spacing = 2f;
        public const float Height = 0.65f;
        public const float FloorTolerance = 1.5f;
        public const float FloorAboveTolerance = 0.6f;

        public static float Slow { get { return MutationCatalog.Get(Id).A; } }
        public static float Radius { get { return MutationCatalog.Get(Id).B; } }
        public static float Lifetime { get { return MutationCatalog.Get(Id).C; } }

        /// <summary>
        /// A request passes only on an enabled server, for a live untamed creature, from a nonzero
        /// sender that owns it. The floor height must be finite and lie between FloorTolerance
        /// below and FloorAboveTolerance above the source: a source at y 10 accepts floors from 8.5
        /// to 10.6.
        /// </summary>
        public static bool CanRequest(bool enabled, bool server, long sender, long owner, bool canonicalMutation, bool tamed, bool alive, float floorY, float sourceY)
        {
            return enabled && server && sender != 0 && sender == owner && canonicalMutation && !tamed && alive && Finite(floorY) && Finite(sourceY) && floorY >= sourceY - FloorTolerance && floorY <= sourceY + FloorAboveTolerance;
        }
        /// <summary>
        /// A client accepts data only from the known nonzero server, with a payload of 4 to 4096
        /// bytes.
        /// </summary>
        public static bool CanReceive(bool enabled, bool server, long sender, long expectedServer, int bytes)
        {
            return enabled && !server && expectedServer != 0 && sender == expectedServer && bytes >= 4 && bytes <= 4096;
        }
        // Any new/expired item changes the snapshot. Otherwise clients only need a heartbeat.
        public static bool SendSnapshot(long sentRevision, long revision, int active, double now, double resendAt)
        {
            return sentRevision != revision || (active > 0 && now >= resendAt);
        }

        public static bool Finite(double value) { return !double.IsNaN(value) && !double.IsInfinity(value); }
        /// <summary>
        /// A patch is valid while its expiry is after now and no more than Lifetime plus one second
        /// ahead.
        /// </summary>
        public static bool Valid(float x, float y, float z, double until, double now) { return Finite(x) && Finite(y) && Finite(z) && Finite(until) && Finite(now) && until > now && until <= now + Lifetime + 1.0; }
        /// <summary>
        /// Tests an offset against an upright cylinder: the vertical distance must be at most
        /// Height either way and the horizontal distance at most Radius.
        /// </summary>
        public static bool Contains(float dx, float dy, float dz) { return Finite(dx) && Finite(dy) && Finite(dz) && Math.Abs(dy) <= Height && dx * dx + dz * dz <= Radius * Radius; }
    }

    // A token bucket: a short burst is allowed, then one attempt per Spacing seconds.
    public sealed class MudboundAdmission
    {
        public const int Burst = 4;
        public const double Spacing = 0.25;
        /// <summary>
        /// tokens starts full. A NaN refilledAt marks that no call has been made yet.
        /// </summary>
        private double tokens = Burst, refilledAt = double.NaN;

        public bool Try(double now, int active)
        {
            if (!MudboundRules.Finite(now)) return false;
            if (double.IsNaN(refilledAt)) refilledAt = now;
            // A clock that goes backwards is refused without moving refilledAt.
            if (now < refilledAt) return false;
            // Refills one token per Spacing seconds, up to Burst. Four calls at time 0 pass, a
            // fifth fails, and one more passes at 0.25.
            tokens = Math.Min(Burst, tokens + Math.Max(0, (now - refilledAt)) / Spacing);
            refilledAt = now;
            if (tokens < 1) return false;
            tokens--;
            // The token is spent even when the global patch cap refuses the attempt.
            return active < MudboundRules.Global;
        }
    }

    // Reports a step once the walker has moved two metres and the interval has passed.
    public sealed class MudboundWalk
    {
        bool initialized;
        float lastX, lastZ;
        double next;
        public bool Step(double now, float x, float z)
        {
            if (!MudboundRules.Finite(now) || !MudboundRules.Finite(x) || !MudboundRules.Finite(z)) return false;
            // The first finite position is only recorded. next starts at 0, so the second call
            // needs only the distance.
            if (!initialized) { initialized = true; lastX = x; lastZ = z; return false; }
            // Compares the squared horizontal distance with 4, which is two metres. The position
            // and the next allowed time update only when a step is reported.
            if (now < next || (x - lastX) * (x - lastX) + (z - lastZ) * (z - lastZ) < 4) return false;
            lastX = x; lastZ = z; next = now + MudboundRules.Interval; return true;
        }
    }

    /// <summary>
    /// Keeps live patches in insertion order, matched to a source of type T by default equality.
    /// Revision changes on every add, on a prune that removed something and on a clear of a
    /// non-empty list.
    /// </summary>
    public sealed class MudboundPatches<T>
    {
        public sealed class Patch
        {
            public T Source;
            public long Owner, Sequence;
            public float X, Y, Z;
            public double Start, Until;
        }
        readonly List<Patch> patches = new List<Patch>();
        long sequence;
        public IReadOnlyList<Patch> Active { get { return patches; } }
        public long Revision { get; private set; }
        public void Prune(double now, Predicate<Patch> allowed)
        {
            if (patches.RemoveAll(p => !MudboundRules.Valid(p.X, p.Y, p.Z, p.Until, now) || !allowed(p)) > 0) Revision++;
        }
        public bool CanAttempt(T source, double now)
        {
            if (!MudboundRules.Finite(now)) return false;
            // Refuses while the source has an unexpired patch that started less than Interval ago.
            foreach (Patch patch in patches) if (EqualityComparer<T>.Default.Equals(patch.Source, source) && patch.Until > now && now - patch.Start < MudboundRules.Interval) return false;
            return true;
        }

        public bool CanAdd(T source, long owner, double now, float x, float y, float z)
        {
            // Because Valid is checked with an expiry of now plus Lifetime, no patch can be added
            // unless Lifetime is positive.
            if (owner == 0 || !MudboundRules.Valid(x, y, z, now + MudboundRules.Lifetime, now)) return false;
            int sourceCount = 0;
            Patch last = null;
            // last ends as the most recently added live patch for this source, because the list
            // keeps insertion order.
            foreach (Patch patch in patches) if (patch.Until > now && EqualityComparer<T>.Default.Equals(patch.Source, source)) { sourceCount++; last = patch; }
            // A source may hold up to PerCreature live patches. A new patch needs the same owner
            // as the source's latest patch, must start at least Interval seconds later and must be
            // at least 2 m away horizontally.
            return sourceCount < MudboundRules.PerCreature && (last == null || (last.Owner == owner && now - last.Start >= MudboundRules.Interval && (last.X - x) * (last.X - x) + (last.Z - z) * (last.Z - z) >= 4));
        }

        public bool TryAdd(T source, long owner, double now, float x, float y, float z)
        {
            if (!CanAdd(source, owner, now, x, y, z)) return false;
            // Expired patches are removed before the global cap is checked, so they don't hold
            // slots.
            Prune(now, p => true);
            if (patches.Count >= MudboundRules.Global || sequence == long.MaxValue) return false;
            patches.Add(new Patch { Source = source, Owner = owner, Sequence = ++sequence, X = x, Y = y, Z = z, Start = now, Until = now + MudboundRules.Lifetime });
            Revision++;
            return true;
        }

        public void Clear()
        {
            if (patches.Count == 0) return;
            patches.Clear(); Revision++;
        }
    }
}
