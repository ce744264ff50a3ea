using System;
using System.Collections.Generic;

namespace CyriBex.Creatures
{
    // The mutation framework, with nothing engine-bound in it. A mutation is a catalog row joined
    // by its stable string id, and the save bytes of a creature are ids separated by commas. What
    // those ids do to a creature is in the other partial classes.
    //
    // Pure on purpose: the ladder roll, the codec and every mutation's numbers reduce plain floats
    // and strings, so the behaviour can be tested without loading the game.
    public static partial class MutationRules
    {
        /// <summary>
        /// Catalogue rows whose lowest level is above this are never eligible at any level.
        /// </summary>
        public const int MaxCreatureLevel = 8;

        // The stored bytes are the ids joined by this and read back in order
        public const char IdSeparator = ',';

        public const string IdTough = "Tough";
        public const string IdFast = "Fast";
        public const string IdRegen = "Regen";
        public const string IdSavage = "M1";
        public const string IdBulwark = "M8";
        public const string IdThorned = "M9";
        public const string IdShielded = "M10";
        public const string IdRallying = "M11";
        public const string IdGenerous = "M101";
        public const string IdWeary = "M104";
        public const string IdFrail = "M105";
        public const string IdHealersGift = "M106";
        public const string IdVitalityAura = "M112";
        public const string IdRending = "M2";
        public const string IdHushing = "M121";
        public const string IdSilencing = "M122";
        public const string IdBlinding = "M123";
        public const string IdVenomous = "M3";
        public const string IdFrostbitten = "M4";
        public const string IdLunging = "M5";
        public const string IdBlinker = "M6";
        public const string IdStampede = "M7";
        public const string IdPestilent = "M12";
        public const string IdVolatile = "M13";
        public const string IdBrood = "M14";
        public const string IdCleaving = "M15";
        public const string IdCrushing = "M16";
        public const string IdHamstring = "M17";
        public const string IdExecutioner = "M18";
        public const string IdOpeningStrike = "M19";
        public const string IdFlurry = "M20";
        public const string IdSundering = "M21";
        public const string IdRampant = "M22";
        public const string IdSpiteful = "M23";
        public const string IdPiercing = "M24";
        public const string IdWhiplash = "M25";
        public const string IdBloodscent = "M26";
        public const string IdConcussive = "M27";
        public const string IdSnagging = "M28";
        public const string IdFrenzied = "M29";
        public const string IdDuelist = "M30";
        public const string IdStrafing = "M31";
        public const string IdAmbusher = "M32";
        public const string IdBurrower = "M33";
        public const string IdSkybound = "M34";
        public const string IdWallrunner = "M35";
        public const string IdSwimmer = "M36";
        public const string IdTreadless = "M37";
        public const string IdShadowstep = "M38";
        public const string IdPursuer = "M39";
        public const string IdTumbler = "M40";
        public const string IdGlider = "M41";
        public const string IdSkirmisher = "M42";
        public const string IdStoneskin = "M43";
        public const string IdGristle = "M44";
        public const string IdDeflecting = "M45";
        public const string IdSecondWind = "M46";
        public const string IdLastStand = "M47";
        public const string IdResolute = "M48";
        public const string IdWary = "M49";
        public const string IdHardy = "M50";
        public const string IdDugIn = "M51";
        public const string IdAdaptive = "M52";
        public const string IdUnyielding = "M53";
        public const string IdLeeching = "M54";
        public const string IdGrieving = "M55";
        public const string IdReflex = "M56";
        public const string IdDread = "M57";
        public const string IdWardingHum = "M58";
        public const string IdRenewing = "M59";
        public const string IdQuickening = "M60";
        public const string IdWithering = "M61";
        public const string IdVigil = "M62";
        public const string IdGrimPall = "M63";
        public const string IdNumbing = "M64";
        public const string IdVeiledPack = "M65";
        public const string IdMad = "M124";
        public const string IdBloated = "M125";
        public const string IdPlated = "M126";
        public const string IdGilded = "M127";
        public const string GildedCoin = "Coins";

        // The most coins a Gilded creature can pay out
        public const int GildedMaxCoins = 40;

        // A spawn may carry this many before it stops being handed on down the pack, so a
        // Brood chain is the "two then one" pack rather than an unbounded descent.
        public const int SplinterMaxGeneration = 2;

        public const float BloatedFuseSeconds = 0.5f;

        public const float MiasmicTrailSpacing = 2.5f;
        public const float MiasmicCloudRadius = 3f;
        public const float MiasmicCloudDamage = 2f;

        // @effect blinkerTeleport
        public const float BlinkerMaxRange = 25f;

        // @behaviour screechRelease
        public const float ScreechCooldownSeconds = 10f;

        // Stamina regen while standing in the Veil, as this fraction of the normal rate
        public const float FrostStaminaCut = 0.5f; // @effect creatureStaminaRegenMult

        // how long the Veil keeps marking the ground after the creatures walk off it
        public const float FrostFieldSeconds = 3f;

        // share of max health per second a hurt trail-layer regains while it stands on its own trail
        public const float FrostHealPerSecond = 0.01f;

        // After a root ends, this long before the same creature may be rooted again, so chained
        // roots cannot lock it down.
        public const float RootLockoutSeconds = 4f;

        /// <summary>
        /// For example, 100 normal max becomes 120 while active.
        /// </summary>
        public static float TameAuraHealth(float normalMax, bool active)
        {
            return active ? normalMax * 1.2f : normalMax;
        }

        public static bool RecoverRevive(bool pending, bool hasLocalHold, bool expired, bool enabled)
        {
            // A pending revive recovers when no local hold exists, the hold has expired, or the
            // feature is off.
            return pending && (!hasLocalHold || expired || !enabled);
        }

        /// <summary>
        /// Both switches must be on. The stored list alone never decides.
        /// </summary>
        public static bool EffectiveLucky(bool master, bool mutationOn, IList<string> stored) =>
            master && mutationOn && Has(stored, "M115");

        // Slot 0 doubles as the only slot of a single-number row.
        public static float Value(IList<string> ids, string id, int slot = 0)
        {
            MutationDef d;
            if (!TryDef(ids, id, out d))
            {
                return 0f;
            }

            // Slot 1 reads B and slot 0 reads A. Any other slot, including 2, negative or larger
            // numbers, reads C.
            switch (slot)
            {
                case 1:
                    return d.B;
                case 0:
                    return d.A;
                default:
                    return d.C;
            }
        }

        // The stored form. Empty is the empty string and never the join of an empty list: a creature
        // with nothing is unmutated everywhere, and every call site leans on that.
        public static string Encode(IList<string> ids)
        {
            // Null and empty both give "".
            if (ids == null || ids.Count == 0)
            {
                return "";
            }

            var kept = new List<string>(ids.Count);
            // Duplicates are compared ignoring case, and the first spelling and position are kept,
            // so "tough,Tough" stores "tough".
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string raw in ids)
            {
                if (string.IsNullOrWhiteSpace(raw))
                {
                    continue;
                }

                // Trimming makes " Tough" and "Tough" the same id.
                string id = raw.Trim();
                if (!seen.Add(id))
                {
                    continue; // the second of a pair is the same mutation, not two of them
                }

                kept.Add(id);
            }

            // Ids are not checked against the catalogue here. An unknown id is written out and
            // then dropped by Decode on load.
            return string.Join(IdSeparator.ToString(), kept.ToArray());
        }

        // Unknown ones do not survive the load, so a save written by a build that had one is still
        // readable and that one is simply gone
        public static string[] Decode(string raw)
        {
            // Null, empty and whitespace all decode to no mutations.
            if (string.IsNullOrWhiteSpace(raw))
            {
                return Array.Empty<string>();
            }

            var kept = new List<string>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string piece in raw.Split(IdSeparator))
            {
                if (string.IsNullOrWhiteSpace(piece))
                {
                    continue;
                }

                string id = piece.Trim();
                // The catalogue is checked first, so an unknown id never takes a slot in seen.
                if (!MutationCatalog.TryGet(id, out _) || !seen.Add(id))
                {
                    continue; // old build
                }

                kept.Add(MutationCatalog.Get(id).Id); // back to the canonical write-up
            }

            return kept.ToArray();
        }

        // Three sources in priority order, and the first to decide wins: the stored list decides
        // whenever it has been written, the one legacy byte decides every creature written before
        // the stored list existed, and an owned spawn with neither rolls
        public static string[] ReadSelection(
            bool initialized,
            string raw,
            int legacyAffix,
            bool owner,
            Func<string[]> roll
        )
        {
            // Once the list has been written, it decides even when it is empty. A creature stored
            // with "" stays unmutated and never rolls.
            if (initialized)
            {
                return Decode(raw);
            }

            var migrated = MigrateAffix(legacyAffix);
            // A creature that is not the owner gets nothing here rather than rolling its own list.
            return migrated.Length == 0 && owner ? roll() : migrated;
        }

        // EliteAffix's ordinals: 0 None, 1 Tough, 2 Fast, 3 Regen. There is no affix for Savage.
        public static string[] MigrateAffix(int affixOrdinal)
        {
            switch (affixOrdinal)
            {
                case 1:
                    return new[] { IdTough };
                case 2:
                    return new[] { IdFast };
                case 3:
                    return new[] { IdRegen };
                default:
                    return Array.Empty<string>();
            }
        }

        // Text from the console - "-" is none, the Encode form otherwise
        public static string[] ParseList(string text)
        {
            // "-" is what DescribeIds prints for none, so its output parses back.
            if (string.IsNullOrWhiteSpace(text) || text == "-")
            {
                return Array.Empty<string>();
            }

            return Decode(text);
        }

        // The mutations with their config tick on, in carry order. A tick isn't erased - the id stays
        // stored, so flipping the tick back resurrects the same combination. Used at every read
        // site, never at the codec or the roll.
        public static string[] Active(string[] ids, Func<string, bool> enabled)
        {
            // A null predicate keeps everything, and a null array comes back as an empty one.
            if (ids == null || ids.Length == 0 || enabled == null)
            {
                return ids ?? Array.Empty<string>();
            }

            int count = 0;
            foreach (string id in ids)
            {
                if (enabled(id))
                {
                    count++;
                }
            }

            // The caller's own array is returned here, not a copy. The predicate is called twice
            // per id, so it must answer the same way both times.
            if (count == ids.Length)
            {
                return ids;
            }

            var kept = new List<string>(count);
            foreach (string id in ids)
            {
                if (enabled(id))
                {
                    kept.Add(id);
                }
            }

            return kept.ToArray();
        }

        public static bool Has(IList<string> ids, string id)
        {
            if (ids == null || id == null)
            {
                return false;
            }

            // The scan is linear and ignores case, matching how Encode and Decode deduplicate.
            for (int i = 0; i < ids.Count; i++)
            {
                if (string.Equals(ids[i], id, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            return false;
        }

        // Everything a creature of this level may carry here, in catalogue order. The dials are
        // excluded and so are the ids this build has no behaviour for, so nothing is handed out
        // it cannot do.
        public static List<MutationDef> Eligible(int level, int biome, Func<string, bool> enabled = null)
        {
            int clamped = EliteRules.ClampLevel(level);
            var kept = new List<MutationDef>();
            foreach (MutationDef d in MutationCatalog.All)
            {
                // Rows with a lowest level below 1 or above MaxCreatureLevel are never handed out,
                // whatever level is asked for.
                if (
                    d.Implemented
                    && d.LowestLevel >= 1
                    && d.LowestLevel <= MaxCreatureLevel
                    && d.LowestLevel <= clamped
                    && d.AllowsBiome(biome)
                    && (enabled == null || enabled(d.Id))
                )
                {
                    kept.Add(d);
                }
            }

            return kept;
        }

        // Distinct ids, drawn by the caller's rng, never more than the eligible pool
        public static string[] Roll(
            int level,
            int biome,
            Func<float> rng,
            Func<string, bool> enabled = null,
            int percent = ElitePresetRules.DefaultMutationPercent
        )
        {
            int count = ElitePresetRules.MutationCount(level, percent);
            // A null rng, or a count of 0, gives no mutations.
            if (count == 0 || rng == null)
            {
                return Array.Empty<string>();
            }

            var pool = Eligible(level, biome, enabled);
            var picked = new List<string>(count);
            // The loop stops when the pool runs dry, so the result may be shorter than count.
            for (int produced = 0; produced < count && pool.Count > 0; produced++)
            {
                // An rng value of exactly 1 would index pool.Count. For example, with a pool of 5,
                // 1.0 gives 5, which is pulled back to 4.
                int pick = (int)(Clamp01(rng()) * pool.Count);
                if (pick >= pool.Count)
                {
                    pick = pool.Count - 1;
                }

                picked.Add(pool[pick].Id);
                // Removing the pick keeps the drawn ids distinct.
                pool.RemoveAt(pick);
            }

            return picked.ToArray();
        }

        // Text for the diagnostics, so a capture of a roll or an effect says which ones were in it
        public static string DescribeIds(IList<string> ids)
        {
            if (ids == null || ids.Count == 0)
            {
                return "-";
            }

            return Encode(ids); // ids, not names
        }

        public static string DescribeNames(IList<string> ids)
        {
            if (ids == null || ids.Count == 0)
            {
                return "-";
            }

            var names = new List<string>(ids.Count);
            foreach (string id in ids)
            {
                // Ids missing from the catalogue, or rows without a name, are shown as the raw id.
                names.Add(MutationCatalog.TryGet(id, out MutationDef d) && !string.IsNullOrEmpty(d.Name)
                    ? d.ShownName
                    : id);
            }

            return string.Join(IdSeparator.ToString(), names.ToArray());
        }

        private static bool TryDef(IList<string> ids, string id, out MutationDef d)
        {
            // d stays default whenever the id is not carried, so callers must check the result
            // first.
            d = default;
            return Has(ids, id) && MutationCatalog.TryGet(id, out d);
        }

        private static float Clamp01(float value) => value < 0f ? 0f : value > 1f ? 1f : value;
    }
}
