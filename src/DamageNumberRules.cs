/*
 * Pure rules for floating combat numbers, with no Unity types: choosing tone, element glyph and
 * font size from a DamageKind, sorting a hit's element damage into a kind, formatting the text,
 * and placing and clamping screen positions around the crosshair and a nameplate. IsDedupeMatch
 * decides whether two reports describe the same hit by time, distance and amount. Two fixed-size
 * ring buffers hold recent hits; TryMatchAndConsume picks the matching entry closest in time and
 * marks it used, so each record matches at most once.
 */
using System;
using System.Globalization;

namespace CyriBex.Creatures;

/// <summary>Tone, glyph, size, placement, text and de-duplication of floating damage numbers.</summary>
public static class DamageNumberRules
{
    /// <summary>Leads an elite's number.</summary>
    public const string StarPrefix = "★";

    public const float NormalFontSize = 22, CritFontSize = 30, GlyphSize = 18;

    /// <summary>Leads a number for damage taken.</summary>
    public const string Minus = "−";
    /// <summary>
    /// The dedupe values are the defaults for IsDedupeMatch and both buffers: seconds, world
    /// distance and an absolute amount.
    /// </summary>
    public const float Duration = 1.0f, RiseSpeed = 1.2f,
        DedupeWindowSeconds = 1.5f, DedupeMaxDistance = 2.0f, DedupeAmountTolerance = 0.5f;

    /// <summary>
    /// Heal wins over taken, and taken wins over crit.
    /// </summary>
    public static DamageTone GetTone(DamageKind kind, bool taken = false)
    {
        if (kind == DamageKind.Heal)
        {
            return DamageTone.Good;
        }
        if (taken)
        {
            return DamageTone.Taken;
        }
        return kind == DamageKind.Crit ? DamageTone.Crit : DamageTone.Plain;
    }

    /// <summary>
    /// Elemental kinds map to glyph names, and Normal, Crit and Heal get null, which means no
    /// glyph.
    /// </summary>
    public static string GetGlyph(DamageKind kind)
    {
        switch (kind)
        {
            case DamageKind.Fire: return "fire";
            case DamageKind.Frost: return "frost";
            case DamageKind.Lightning: return "lightning";
            case DamageKind.Poison: return "poison";
            case DamageKind.Spirit: return "spirit";
            default: return null;
        }
    }

    public static float GetFontSize(DamageKind kind)
    {
        return kind == DamageKind.Crit ? CritFontSize : NormalFontSize;
    }

    public static ScreenPoint ComputeOffset(int hitIndex, float sideOffset = 80f, float downwardOffset = 35f)
    {
        // Even indexes go left and odd ones right, so index 0 gives (-80, -35) and index 1 gives
        // (80, -35); a negative odd index has a remainder of -1 and also goes right.
        var sign = hitIndex % 2 == 0 ? -1f : 1f;
        return new ScreenPoint(sign * sideOffset, -downwardOffset);
    }

    public static ScreenPoint ClampPosition(ScreenPoint pos, ScreenPoint crosshairCenter, float crosshairRadius = 40f,
        ScreenRect? nameplateRect = null, float nameplatePadding = 15f)
    {
        var result = pos;

        var dx = result.X - crosshairCenter.X;
        var dy = result.Y - crosshairCenter.Y;
        // The test uses a square, not a circle; example: centre (500, 300), radius 40 and point
        // (510, 290) give dx 10, so X becomes 540 and Y becomes min(290, 260) = 260.
        if (Math.Abs(dx) < crosshairRadius && Math.Abs(dy) < crosshairRadius)
        {
            result.X = dx <= 0f ? crosshairCenter.X - crosshairRadius : crosshairCenter.X + crosshairRadius;
            result.Y = Math.Min(result.Y, crosshairCenter.Y - crosshairRadius);
        }

        if (nameplateRect.HasValue)
        {
            var rect = nameplateRect.Value;
            var left = rect.XMin - nameplatePadding;
            var right = rect.XMax + nameplatePadding;
            var bottom = rect.YMin - nameplatePadding;
            var top = rect.YMax + nameplatePadding;

            // A point inside the padded nameplate drops to its padded bottom and moves out past
            // the nearer side; example: rect X from 100 to 200 with padding 15, a point at X 140
            // is left of the centre 150, so X becomes 85.
            if (result.X >= left && result.X <= right && result.Y >= bottom && result.Y <= top)
            {
                result.Y = bottom;
                var centerX = (rect.XMin + rect.XMax) * 0.5f;
                if (result.X < centerX)
                {
                    result.X = Math.Min(result.X, left);
                }
                else
                {
                    result.X = Math.Max(result.X, right);
                }
            }
        }

        return result;
    }

    public static string FormatNumber(float amount, DamageKind kind, bool isElite, bool taken)
    {
        if (taken && kind != DamageKind.Heal)
        {
            // Taken damage drops the elite star and crit mark and gets a leading minus: 0.3 shows
            // 1, 12.6 shows 13, and NaN or 0 shows 0.
            var damage = float.IsNaN(amount) || amount <= 0f ? 0 : Math.Max(1, (int)Math.Round(amount));
            return Minus + damage.ToString(CultureInfo.InvariantCulture);
        }
        return FormatNumber(amount, kind, isElite);
    }

    public static string FormatNumber(float amount, DamageKind kind, bool isElite = false)
    {
        if (float.IsNaN(amount) || amount <= 0f)
        {
            // Zero or NaN from an elite shows the star and 0, with no plus sign even for a heal.
            return isElite ? "★0" : kind == DamageKind.Heal ? "+0" : "0";
        }
        // Math.Round rounds halves to even, so 2.5 gives 2 and 3.5 gives 4, and 0.4 rounds to 0
        // and is then raised to 1.
        var rounded = (int)Math.Round(amount);
        if (rounded < 1)
        {
            rounded = 1;
        }
        // Heals read "+12", crits read "12!", and an elite puts the star in front of either.
        var text = kind == DamageKind.Heal ? "+" + rounded.ToString(CultureInfo.InvariantCulture)
            : kind == DamageKind.Crit ? rounded.ToString(CultureInfo.InvariantCulture) + "!"
            : rounded.ToString(CultureInfo.InvariantCulture);
        return isElite ? "★" + text : text;
    }

    public static DamageKind ClassifyHit(float fire, float frost, float lightning, float poison, float spirit, bool isCrit)
    {
        // An element wins only above 0.1, and ties go in the order fire, frost, lightning, poison,
        // spirit; for example, fire 5 and frost 5 give Fire.
        var maxElem = Math.Max(fire, Math.Max(frost, Math.Max(lightning, Math.Max(poison, spirit))));
        if (maxElem > 0.1f)
        {
            if (fire >= maxElem)
            {
                return DamageKind.Fire;
            }
            return frost >= maxElem ? DamageKind.Frost
                : lightning >= maxElem ? DamageKind.Lightning
                : poison >= maxElem ? DamageKind.Poison
                : DamageKind.Spirit;
        }
        return isCrit ? DamageKind.Crit : DamageKind.Normal;
    }

    /// <summary>
    /// The default arguments are DedupeWindowSeconds, DedupeMaxDistance and
    /// DedupeAmountTolerance.
    /// </summary>
    public static bool IsDedupeMatch(float x1, float y1, float z1, float amt1, float t1,
        float x2, float y2, float z2, float amt2, float t2,
        float window = DedupeWindowSeconds, float maxDist = DedupeMaxDistance, float amountTol = DedupeAmountTolerance)
    {
        // Time, then squared distance (no square root), then amount; example: 9.6 and 10.4 differ
        // by 0.8 but both round to 10 and match, while 10.2 and 10.9 round to 10 and 11 and do
        // not.
        var timeDiff = Math.Abs(t2 - t1);
        if (timeDiff > window)
        {
            return false;
        }
        var dx = x1 - x2;
        var dy = y1 - y2;
        var dz = z1 - z2;
        var distSq = dx * dx + dy * dy + dz * dz;
        if (distSq > maxDist * maxDist)
        {
            return false;
        }
        var amtDiff = Math.Abs(amt1 - amt2);
        if (amtDiff <= amountTol)
        {
            return true;
        }
        return (int)Math.Round(amt1) == (int)Math.Round(amt2);
    }

    public struct ScreenPoint
    {
        public float X;
        public float Y;

        public ScreenPoint(float x, float y)
        {
            X = x;
            Y = y;
        }
    }

    public struct ScreenRect
    {
        public float XMin;
        public float YMin;
        public float XMax;
        public float YMax;

        public ScreenRect(float xMin, float yMin, float xMax, float yMax)
        {
            XMin = xMin;
            YMin = yMin;
            XMax = xMax;
            YMax = yMax;
        }

        /// <summary>
        /// Edges count as inside.
        /// </summary>
        public bool Contains(ScreenPoint p)
        {
            return p.X >= XMin && p.X <= XMax && p.Y >= YMin && p.Y <= YMax;
        }
    }

    public struct DedupeEntry
    {
        public float X;
        public float Y;
        public float Z;
        public float Amount;
        public float Time;
        /// <summary>
        /// False for an empty slot or one already consumed.
        /// </summary>
        public bool Valid;
    }

    public struct LocalHitEntry
    {
        public float X;
        public float Y;
        public float Z;
        public float Time;
        public bool Valid;
    }

    /// <summary>
    /// A fixed ring of recent reports, where Record overwrites the slot at the head whether or not
    /// it was consumed, so past capacity the oldest record is lost.
    /// </summary>
    public sealed class DedupeBuffer
    {
        public const int DefaultCapacity = 32;
        private readonly DedupeEntry[] _entries;
        private readonly int _capacity;
        private int _head;

        public DedupeBuffer(int capacity = DefaultCapacity)
        {
            // Zero or a negative capacity falls back to 32.
            _capacity = capacity > 0 ? capacity : DefaultCapacity;
            _entries = new DedupeEntry[_capacity];
        }

        public void Record(float x, float y, float z, float amount, float time)
        {
            _entries[_head] = new DedupeEntry
            {
                X = x,
                Y = y,
                Z = z,
                Amount = amount,
                Time = time,
                Valid = true
            };
            _head = (_head + 1) % _capacity;
        }

        public bool TryMatchAndConsume(float x, float y, float z, float amount, float currentTime,
            float window = DedupeWindowSeconds, float maxDist = DedupeMaxDistance, float amountTol = DedupeAmountTolerance)
        {
            // Every slot is scanned and the match closest in time wins; on a tie the lowest index
            // is kept.
            var bestIndex = -1;
            var bestTimeDiff = float.MaxValue;

            for (var i = 0; i < _capacity; i++)
            {
                if (!_entries[i].Valid)
                {
                    continue;
                }
                var entry = _entries[i];
                if (!IsDedupeMatch(entry.X, entry.Y, entry.Z, entry.Amount, entry.Time, x, y, z, amount, currentTime,
                    window, maxDist, amountTol))
                {
                    continue;
                }
                var timeDiff = Math.Abs(currentTime - entry.Time);
                if (timeDiff < bestTimeDiff)
                {
                    bestTimeDiff = timeDiff;
                    bestIndex = i;
                }
            }

            if (bestIndex >= 0)
            {
                // The winner is marked invalid so the same record cannot match a second report.
                _entries[bestIndex].Valid = false;
                return true;
            }
            return false;
        }

        public void Clear()
        {
            // Default entries have Valid false, so every slot reads as empty.
            for (var i = 0; i < _capacity; i++)
            {
                _entries[i] = default;
            }
            _head = 0;
        }
    }

    /// <summary>
    /// Works like DedupeBuffer but matches on time and position only, with no amount.
    /// </summary>
    public sealed class LocalHitBuffer
    {
        public const int DefaultCapacity = 32;
        private readonly LocalHitEntry[] _entries;
        private readonly int _capacity;
        private int _head;

        public LocalHitBuffer(int capacity = DefaultCapacity)
        {
            _capacity = capacity > 0 ? capacity : DefaultCapacity;
            _entries = new LocalHitEntry[_capacity];
        }

        public void Record(float x, float y, float z, float time)
        {
            _entries[_head] = new LocalHitEntry
            {
                X = x,
                Y = y,
                Z = z,
                Time = time,
                Valid = true
            };
            _head = (_head + 1) % _capacity;
        }

        public bool TryMatchAndConsume(float x, float y, float z, float currentTime,
            float window = DedupeWindowSeconds, float maxDist = DedupeMaxDistance)
        {
            var bestIndex = -1;
            var bestTimeDiff = float.MaxValue;

            for (var i = 0; i < _capacity; i++)
            {
                if (!_entries[i].Valid)
                {
                    continue;
                }
                var entry = _entries[i];
                var timeDiff = Math.Abs(currentTime - entry.Time);
                // The same time window and squared distance tests as IsDedupeMatch, done inline
                // without the amount check.
                if (timeDiff > window)
                {
                    continue;
                }
                var dx = entry.X - x;
                var dy = entry.Y - y;
                var dz = entry.Z - z;
                var distSq = dx * dx + dy * dy + dz * dz;
                if (distSq > maxDist * maxDist)
                {
                    continue;
                }
                if (timeDiff < bestTimeDiff)
                {
                    bestTimeDiff = timeDiff;
                    bestIndex = i;
                }
            }

            if (bestIndex >= 0)
            {
                // The match is used up so one recorded local hit answers only one report.
                _entries[bestIndex].Valid = false;
                return true;
            }
            return false;
        }

        public void Clear()
        {
            for (var i = 0; i < _capacity; i++)
            {
                _entries[i] = default;
            }
            _head = 0;
        }
    }
}
