/*
 * Keeps two timed debuff slots for one holder, plus a fixed table of mutation definitions that can
 * be looked up by id. Grant writes a source, factor and duration into either the live slot or the
 * death-snapshot slot. Tick counts both slots down, or clears them, under a predicate the caller
 * supplies. Active reports the larger factor of the slots that still have time and pass that
 * predicate. The catalogue is a fixed array built through a short factory helper. The first lookup
 * turns it into a case-insensitive dictionary that every later lookup reuses.
 */
using System;
using System.Collections.Generic;

namespace CyriBex.Creatures
{
    /// <summary>A live slot and a death-snapshot slot, each holding a source, a factor and the
    /// time left. Re-grants replace the factor and keep the longer remaining time.</summary>
    public sealed class MutationDebuffSlots<T>
    {
        /// <summary>
        /// Mutable holder shared by reference. Grant, Tick and Active all read and write the same
        /// two instances, so any caller holding Live or Death sees each change at once. Only Left
        /// decides whether a slot counts; Source and Factor stay in place after the time runs out.
        /// </summary>
        public sealed class Slot
        {
            /// <summary>
            /// Kept equal to which slot this is. Death starts true, and Grant rewrites the flag
            /// with the same value it used to choose the slot. This lets the eligibility predicate
            /// tell the two slots apart just by reading the flag.
            /// </summary>
            public bool DeathSnapshot;
            /// <summary>
            /// Holds default(T) until the first grant and is not cleared when the time runs out, so
            /// an expired slot can still carry its last source.
            /// </summary>
            public T Source;
            /// <summary>
            /// The value Active returns while this slot is running. Each grant replaces it
            /// outright, even when the new duration is shorter than the time already left.
            /// </summary>
            public float Factor;
            /// <summary>
            /// Seconds remaining; the slot is active only while this is above zero. Grant can only
            /// raise it, while Tick lowers it toward zero or sets it straight to zero.
            /// </summary>
            public float Left;
        }

        /// <summary>
        /// The reference is fixed, but the slot contents are not. The live slot starts with its
        /// flag false and zero time, so it reads as inactive until the first grant.
        /// </summary>
        public readonly Slot Live = new Slot();
        /// <summary>
        /// Created with the flag already true, so the predicate sees this slot as the death
        /// snapshot even before any grant has touched it.
        /// </summary>
        public readonly Slot Death = new Slot { DeathSnapshot = true };

        /// <summary>
        /// A re-grant overwrites source and factor at once but never shortens the timer. Example:
        /// the live slot has factor 0.2 with 5 s left. Grant(false, s, 0.4, 3) leaves factor 0.4
        /// with 5 s left, while Grant(false, s, 0.4, 8) gives factor 0.4 with 8 s left.
        /// </summary>
        public void Grant(bool deathSnapshot, T source, float factor, float seconds)
        {
            // The flag alone picks the slot. The two slots never affect each other, so granting a
            // death snapshot neither uses up nor extends the live one.
            Slot slot = deathSnapshot ? Death : Live;
            // Writes the value the chosen slot already implies. This keeps the flag correct even
            // if a caller has changed it through the public field.
            slot.DeathSnapshot = deathSnapshot;
            // Replaced even when the existing timer is longer. The remaining time can therefore
            // come from an earlier grant while Source names the newest one.
            slot.Source = source;
            // The latest grant's factor wins whether it is larger or smaller. Over 0.2, a grant of
            // 0.4 raises it and a grant of 0.1 lowers it for the rest of the kept time.
            slot.Factor = factor;
            // A zero or negative duration leaves Left as it was. On a slot that is still running,
            // such a grant just swaps the factor; on an expired slot, the slot stays inactive.
            slot.Left = Math.Max(slot.Left, seconds);
        }

        /// <summary>
        /// Takes the larger of the two slot values rather than adding them, so a live debuff and a
        /// death-snapshot debuff do not stack. Example: live 0.2 active and death 0.3 active gives
        /// 0.3. If the death slot has run out it counts as 0, and the result is 0.2.
        /// </summary>
        public float Active(Func<Slot, bool> eligible)
            => Math.Max(Value(Live, eligible), Value(Death, eligible));

        /// <summary>
        /// Written as !(Left &gt; 0f), so a NaN time counts as expired just like zero or a negative
        /// value. The || short-circuits, so the predicate runs only for a slot with time left. A
        /// slot failing the predicate counts as 0 here without its timer being touched.
        /// </summary>
        static float Value(Slot slot, Func<Slot, bool> eligible)
            => !(slot.Left > 0f) || !eligible(slot) ? 0f : slot.Factor;

        /// <summary>
        /// Takes the elapsed seconds of one update; the predicate decides per slot whether it keeps
        /// counting. Unlike Active, it calls the predicate on both slots every time, including
        /// slots that were never granted. The predicate must therefore cope with a slot holding a
        /// default Source.
        /// </summary>
        public void Tick(float seconds, Func<Slot, bool> eligible)
        {
            // An eligible slot counts down and is floored at 0: Left 0.5 with seconds 1 gives 0,
            // not -0.5. An ineligible slot is cleared outright rather than paused. Failing the
            // predicate for a single tick ends the debuff, and only a new grant starts it again.
            Live.Left = eligible(Live) ? Math.Max(0f, Live.Left - seconds) : 0f;
            // The same rule for the death snapshot, checked on its own, so one slot can be cleared
            // while the other keeps counting down.
            Death.Left = eligible(Death) ? Math.Max(0f, Death.Left - seconds) : 0f;
        }
    }

    /// <summary>Static definitions for the mutation catalogue.</summary>
    public static class MutationCatalog
    {
        /// <summary>
        /// Passes every argument to the MutationDef constructor in the same order. Because
        /// durationSeconds is a params array, entries that list no trailing numbers pass an empty
        /// array rather than null.
        /// </summary>
        static MutationDef D(string id, string name, string category, int lowestLevel, int biomes,
            bool beneficial, bool implemented, float a, float b, float c, string description,
            params float[] durationSeconds)
            => new MutationDef(id, name, category, lowestLevel, biomes, beneficial, implemented,
                a, b, c, description, durationSeconds);

        /// <summary>Every mutation. Durations fill the description's placeholders in order.</summary>
        public static readonly MutationDef[] All =
        {
            // ---- existing ------------------------------------------------------------------
            D("Tough",  "Tough",  "Existing", 1, -1, false, true, 1.50f, 0, 0, "50% more health."),
            D("Fast",   "Fast",   "Existing", 1, -1, false, true, 1.30f, 0, 0, "30% faster."),
            D("Regen",  "Regen",  "Existing", 1, -1, false, true, 0.01f, 0, 0, "Heals 1% of its health a second."),

            // ---- combat --------------------------------------------------------------------
            D("M1",     "Savage", "Combat",   1, -1, false, true, 0.25f, 0.85f, 0, "25% more damage, attacks 15% faster."),
            D("M2",     "Rending","Combat",   2, 56, false, true, 3f, 5f, 3, "Hits cause a stacking bleed, up to 3 stacks."),
            D("M3",     "Venomous","Combat",  2, 522, false, true, 0.2f, 6f, 0, "Hits add poison worth 20% of the hit over {0}.",6f),
            D("M4",     "Frostbitten","Combat",2, 68, false, true, 0.2f, 4f, 1f, "Hits slow the target 20% for {0}.",4f),
            D("M15",    "Cleaving",    "Combat", 1, 25, false, true, 0.4f, 1f, 2.5f, "Swings pass 40% of their damage to one more target within 2.5 m."),
            D("M16",    "Crushing",    "Combat", 1, 28, false, true, 15f, 0, 0, "Blocked hits cost the blocker 15 extra stamina."),
            D("M17",    "Hamstring",   "Combat", 2, 532, false, true, 3f, 0.5f, 0, "Hits slow the target 50% for {0}.",3f),
            D("M18",    "Executioner", "Combat", 2, 44, false, true, 0.5f, 0.3f, 0, "50% more damage against targets below 30% health."),
            D("M19",    "Opening Strike","Combat",1, 11, false, true, 1f, 20f, 0, "Its first hit of a fight deals double damage."),
            D("M20",    "Flurry",      "Combat", 2, 560, false, true, 3f, 0.4f, 0.6f, "Every fourth attack hits for 1.2 times damage."),
            D("M21",    "Sundering",   "Combat", 2, 44, false, true, 0.2f, 5f, 0, "Hits make the target take 20% more damage for {0}.",5f),
            D("M22",    "Rampant",     "Combat", 2, 20, false, true, 0.08f, 5f, 4f, "8% more damage for every hit in a row, up to 5 times."),
            D("M23",    "Spiteful",    "Combat", 1, 25, false, true, 0.4f, 6f, 0, "Gains 40% damage for {0} after being shot.",6f),
            D("M24",    "Piercing",    "Combat", 2, 548, false, true, 0.3f, 0, 0, "Ignores 30% of the target's armor."),
            D("M25",    "Whiplash",    "Combat", 1, 10, false, true, 1.5f, 0.1f, 0, "Attacks reach 1.5 m further but deal 10% less damage."),
            D("M26",    "Bloodscent",  "Combat", 2, 28, false, true, 0.3f, 0, 0, "30% more damage against bleeding targets."),
            D("M27",    "Concussive",  "Combat", 3, 548, false, true, 1f, 15f, 5f, "Every fifth hit staggers the target, at most once per {0}.",15f),
            D("M28",    "Snagging",    "Combat", 2, 522, false, true, 0.4f, 5f, 1.5f, "Hits slow 40% for {0} and root the target for {1}.",5f,1.5f),
            D("M29",    "Frenzied",    "Combat", 2, 84, false, true, 0.2f, 8f, 100f, "After dealing 100 damage in a fight, attacks 20% faster for {0}.",8f),
            D("M30",    "Duelist",     "Combat", 1, 25, false, true, 0.35f, 0.35f, 0, "35% more damage to its current target, 35% less to anyone else."),

            // ---- movement ------------------------------------------------------------------
            D("M5",     "Lunging","Movement", 1, 25, false, true, 8f, 8f, 0, "Leaps 8 m at its target every {0}.",8f),
            D("M6",     "Blinker","Movement", 2, 552, false, true, 6f, 10f, 4, "Teleports 6 m behind its target every {0}.",10f),
            D("M7",     "Stampede","Movement",1, 21, false, true, 0.6f, 2, 12, "Every {0} charges for {1} with 60% more speed and heavy knockback.",12f,2f),
            D("M31",    "Strafing",    "Movement", 1, 25, false, true, 0.3f, 4f, 0, "30% faster while circling within 4 m of its target."),
            D("M32",    "Ambusher",    "Movement", 1, 522, false, true, 10f, 0.5f, 0, "Its first strike deals 50% more damage."),
            D("M33",    "Burrower",    "Movement", 3, 560, false, true, 0.4f, 4f, 5f, "Once, at 40% health, moves 5 m away."),
            D("M34",    "Skybound",    "Movement", 1, 21, false, true, 2f, 1.5f, 0, "Jumps twice as high."),
            D("M35",    "Wallrunner",  "Movement", 2, 516, false, true, 70f, 0.5f, 0, "Climbs slopes up to 70 degrees, 50% faster on steep ground."),
            D("M36",    "Swimmer",     "Movement", 1, 259, false, true, 1f, 0, 0, "Swims twice as fast."),
            D("M37",    "Treadless",   "Movement", 1, 70, false, true, 0.15f, 0, 0, "15% faster."),
            D("M38",    "Shadowstep",  "Movement", 2, 552, false, true, 5f, 0.15f, 10f, "Dashes 5 m away after a hard hit, every {0}.",10f),
            D("M39",    "Pursuer",     "Movement", 1, 28, false, true, 120f, 40f, 60f, "Notices and tracks targets from 120 m."),
            D("M40",    "Tumbler",     "Movement", 2, 536, false, true, 3f, 0.4f, 8f, "After 3 hits in {0}, rolls aside and is untouchable for {1}.",4f,0.4f),
            D("M41",    "Glider",      "Movement", 1, 517, false, true, 0.5f, 0, 0, "50% more movement speed while airborne, including flight. No bonus on the ground or while swimming."),
            D("M42",    "Skirmisher",  "Movement", 1, 25, false, true, 0.4f, 1f, 0, "After each attack, backs off for {0} at 40% more speed.",1f),

            // ---- defensive -----------------------------------------------------------------
            D("M8",     "Bulwark","Defensive",1, -1, false, true, 0.3f, 120, 0, "Takes 30% less damage from the front."),
            D("M9",     "Thorned","Defensive",1, 11, false, true, 0.1f, 15f, 25f, "Reflects 10% of melee damage taken and shoves the attacker."),
            D("M10",    "Shielded","Defensive",2, 638, false, true, 0.2f, 12f, 0, "A shield worth 20% of its health, recharging {0} after the last hit.",12f),
            D("M43",    "Stoneskin",   "Defensive", 1, 21, false, true, 0.2f, 0.1f, 0, "Takes 20% less slash and pierce damage but 10% more blunt."),
            D("M44",    "Gristle",     "Defensive", 1, 11, false, true, 5f, 0, 0, "Removes 5 damage from every hit it takes."),
            D("M45",    "Deflecting",  "Defensive", 2, 532, false, true, 0.25f, 0, 0, "25% of ranged hits do no damage."),
            D("M46",    "Second Wind", "Defensive", 2, 26, false, true, 0.25f, 0.3f, 4f, "Once, at 25% health, heals 30% of its health over {0}.",4f),
            D("M47",    "Last Stand",  "Defensive", 3, 548, false, true, 0.1f, 3f, 1f, "Once, at 10% health, cannot drop below 1 health for {0}.",3f),
            D("M48",    "Resolute",    "Defensive", 2, 28, false, true, 0.5f, 0, 0, "Never knocked back, and not staggered above 50% health."),
            D("M49",    "Wary",        "Defensive", 1, 25, false, true, 0.6f, 0, 0, "Backstab bonus against it is cut by 60%."),
            D("M50",    "Hardy",       "Defensive", 1, 11, false, true, 0.5f, 0, 0, "Burn, poison and frost on it last half as long."),
            D("M51",    "Dug In",      "Defensive", 1, 20, false, true, 0.4f, 3f, 0, "Takes 40% less damage after standing still for {0}.",3f),
            D("M52",    "Adaptive",    "Defensive", 5, 608, false, true, 0.15f, 0.45f, 0, "Gains 15% resistance per hit to the damage type that last hit it, up to 45%."),
            D("M53",    "Unyielding",  "Defensive", 2, 100, false, true, 0.5f, 0, 0, "Slows, roots and stagger on it are 50% weaker."),
            D("M54",    "Leeching",    "Defensive", 1, 26, false, true, 0.15f, 0.01f, 0, "Heals 15% of the damage it deals, and 1% of its health a second when idle."),
            D("M55",    "Grieving",    "Defensive", 1, 25, false, true, 0.25f, 10f, 15f, "Takes 25% less damage for {0} when an ally within 15 m dies.",10f),
            D("M56",    "Reflex",      "Defensive", 2, 524, false, true, 10f, 0, 0, "Fully blocks its first melee hit, then again every {0}.",10f),

            // ---- aura ----------------------------------------------------------------------
            D("M11",    "Rallying","Aura",    1, 25, false, true, 0.15f, 12f, 0, "Allies within 12 m deal 15% more damage."),
            D("M12",    "Pestilent","Aura",   3, 514, false, true, 2f, 6f, 6f, "Poisons players within 6 m and leaves poison clouds as it walks."),
            D("M57",    "Dread",         "Aura", 1, 522, false, true, 0.25f, 10f, 0, "Players within 10 m regain stamina 25% slower."),
            D("M58",    "Warding Hum",   "Aura", 1, 25, false, true, 0.15f, 10f, 0, "Allies within 10 m take 15% less damage."),
            D("M59",    "Renewing",      "Aura", 2, 530, false, true, 0.01f, 8f, 0, "Allies within 8 m heal 1% of their health a second."),
            D("M60",    "Quickening",    "Aura", 1, 21, false, true, 0.15f, 12f, 0, "Allies within 12 m move 15% faster."),
            D("M61",    "Withering",     "Aura", 2, 546, false, true, 0.15f, 5f, 0, "Players within 5 m deal 15% less damage."),
            D("M62",    "Vigil",         "Aura", 2, 12, false, true, 8f, 0, 0, "Allies within 8 m cannot be staggered."),
            D("M63",    "Grim Pall",     "Aura", 2, 546, false, true, 0.5f, 8f, 0, "Players within 8 m regain health 50% slower."),
            D("M64",    "Numbing",       "Aura", 2, 68, false, true, 0.15f, 8f, 0, "Players within 8 m attack 15% slower."),
            D("M65",    "Veiled Pack",   "Aura", 2, 522, false, true, 0.4f, 12f, 0, "Creatures hostile to the pack within 12 m see 40% less far."),
            D("M66",    "Pack Instinct", "Aura", 1, 25, false, true, 0.1f, 10f, 0.4f, "10% more damage per ally within 10 m, up to 40%."),
            D("M67",    "Shared Pain",   "Aura", 4, 532, false, true, 0.25f, 6f, 100f, "Takes a quarter of the damage dealt to allies within 6 m."),
            D("M68",    "Sanguine",      "Aura", 3, 546, false, true, 0.1f, 10f, 0, "Allies within 10 m heal 10% of the damage they deal."),

            // ---- on death ------------------------------------------------------------------
            D("M13",    "Volatile","OnDeath", 2, 56, false, true, 40f, 4f, 1.2f, "Bursts after {0} for 40 damage in a 4 m radius.",1.2f),
            D("M14",    "Brood",  "OnDeath",  1, 19, false, true, 2f, 0.25f, 30f, "Splits into 2 weaker copies that split once more, and drop nothing."),
            D("M69",    "Death Rattle",    "OnDeath", 1, 25, false, true, 0.2f, 15f, 10f, "Allies within 15 m deal 20% more damage for {0}.",10f),
            D("M70",    "Rotting Cloud",   "OnDeath", 2, 514, false, true, 3f, 4f, 5f, "Leaves a poison cloud for {0}.",5f),
            D("M71",    "Marked for Death","OnDeath", 2, 28, false, true, 0.2f, 15f, 0, "Its killer takes 20% more damage for {0}.",15f),
            D("M72",    "Mending Passing", "OnDeath", 2, 19, false, true, 0.15f, 12f, 0, "Allies within 12 m heal 15% of their health."),
            D("M73",    "Frost Burst",     "OnDeath", 1, 68, false, true, 0.3f, 5f, 3f, "Creatures within 5 m are slowed 30% for {0}.",3f),
            D("M74",    "Shockwave",       "OnDeath", 1, 28, false, true, 4f, 5f, 0.5f, "Staggers creatures and players within 5 m."),
            D("M75",    "Mourning Howl",   "OnDeath", 1, 25, false, true, 40f, 0, 0, "Creatures within 40 m turn on its killer."),
            D("M76",    "Smokescreen",     "OnDeath", 2, 42, false, true, 0.8f, 6f, 6f, "Leaves smoke for {0} that cuts creatures' sight by 80%.",6f),
            D("M77",    "Rise Again",      "OnDeath", 4, 38, false, true, 0.2f, 5f, 1f, "Once, deadly damage leaves it at 1 health, and it rises after {0} with 20% health.",5f),
            D("M78",    "Winded End",      "OnDeath", 1, 25, false, true, 0.3f, 0, 0, "Its killer loses 30% of their stamina."),

            // ---- elemental -----------------------------------------------------------------
            D("M79",    "Scorching",     "Elemental", 1, 56, false, true, 3f, 4f, 0, "Melee hits ignite for 3 damage a second over {0}.",4f),
            D("M80",    "Static",        "Elemental", 2, 532, false, true, 0.2f, 6f, 0.5f, "20% of melee hits stagger and add 6 bleed damage."),
            D("M81",    "Lightning Arc", "Elemental", 3, 528, false, true, 0.5f, 5f, 0, "Hits also send half their damage to another player within 5 m."),
            D("M82",    "Scorched Trail","Elemental", 2, 48, false, true, 2f, 4f, 6f, "Leaves burning patches that ignite players."),
            D("M83",    "Frost Trail",   "Elemental", 2, 68, false, true, 0.2f, 3f, 6f, "Leaves icy patches that slow and make the ground slippery, and it heals there."),
            D("M84",    "Stormborn",     "Elemental", 2, 11, false, true, 0.2f, 0.15f, 0, "In rain deals 20% more damage and moves 15% faster."),
            D("M85",    "Sunbound",      "Elemental", 1, 17, false, true, 0.005f, 0.1f, 0, "Heals in daylight when idle, deals 10% less damage at night."),
            D("M86",    "Moonbound",     "Elemental", 1, 522, false, true, 0.25f, 0.15f, 0, "25% more damage at night, 15% less by day."),
            D("M87",    "Firebrand",     "Elemental", 2, 48, false, true, 0.2f, 0, 0, "20% more damage and immune to fire."),
            D("M88",    "Icebound",      "Elemental", 1, 68, false, true, 0.25f, 0, 0, "Immune to frost and takes 25% more fire damage."),
            D("M89",    "Sparkhide",     "Elemental", 2, 532, false, true, 3f, 0, 0, "Melee attackers take 3 lightning damage."),
            D("M90",    "Poison Blood",  "Elemental", 2, 522, false, true, 0.2f, 2f, 4f, "20% chance melee attackers are poisoned."),
            D("M91",    "Cinder Breath", "Elemental", 2, 48, false, true, 15f, 6f, 10f, "Every {0} burns its target within 6 m for 15 fire damage.",10f),
            D("M92",    "Soaking",       "Elemental", 1, 259, false, true, 8f, 0.2f, 0, "Hits make the target wet for {0}, and wet targets take 20% more.",8f),

            // ---- tricks --------------------------------------------------------------------
            D("M93",    "Sentry's Howl",  "Tricks", 1, 25, false, true, 30f, 0, 0, "When it raises the alarm, creatures of its side within 30 m are alerted."),
            D("M94",    "Veiled",         "Tricks", 2, 522, false, true, 15f, 6f, 0, "Unseen beyond 15 m until it strikes."),
            D("M95",    "Keen Eye",       "Tricks", 1, 25, false, true, 2f, 0, 0, "Sees twice as far."),
            D("M96",    "Cowing Roar",    "Tricks", 2, 52, false, true, 1f, 6f, 15f, "Every {0} staggers players within 6 m who are not blocking.",15f),
            D("M97",    "Feinting",       "Tricks", 1, 536, false, true, 0.2f, 0.5f, 0, "20% chance after a hit to pause its next attack for {0}.",0.5f),
            D("M98",    "Cornered Fury",  "Tricks", 2, 28, false, true, 0.3f, 0.4f, 0.25f, "Below 30% health moves 40% faster but takes 25% more damage."),
            D("M99",    "Territorial",    "Tricks", 1, 7, false, true, 0.3f, 25f, 0, "30% more damage within 25 m of where it spawned, 30% less beyond."),
            D("M100",   "Echoing Swing",  "Tricks", 3, 560, false, true, 0.15f, 0.8f, 0.5f, "15% of hits repeat {0} later for half damage.",0.8f),

            // ---- beneficial ----------------------------------------------------------------
            D("M101",   "Generous",      "Beneficial", 1, -1, true, true, 2f, 0, 0, "Drops two extra rolls of its loot."),
            D("M102",   "Docile",        "Beneficial", 1, 9, true, true, 0.5f, 0, 0, "Tames 50% faster and never flees."),
            D("M103",   "Trainer",       "Beneficial", 1, -1, true, true, 0.3f, 90f, 0, "Killing it gives 30% faster skill gain for {0}.",90f),
            D("M104",   "Weary",         "Beneficial", 1, -1, true, true, 0.75f, 1.3f, 0, "Moves 25% slower and attacks 30% slower."),
            D("M105",   "Frail",         "Beneficial", 1, -1, true, true, 0.7f, 0.8f, 0, "30% less health and takes 20% more damage."),
            D("M106",   "Healer's Gift", "Beneficial", 1, -1, true, true, 0.2f, 8f, 0, "Killing it heals the killer 20% of their health over {0}.",8f),
            D("M107",   "Harvest",       "Beneficial", 1, 11, true, true, 1f, 0, 0, "Dying leaves a berry bush or mushroom pickable for {0}.",600f),
            D("M108",   "Cartographer",  "Beneficial", 1, -1, true, true, 60f, 0, 0, "Killing it reveals 60 m of map around it."),
            D("M109",   "Hearth",        "Beneficial", 1, -1, true, true, 2f, 0.15f, 12f, "Players within 12 m get +2 comfort and 15% longer Rested."),
            D("M110",   "Eitr Font",     "Beneficial", 1, 528, true, true, 0.4f, 60f, 0, "Killing it gives 40% faster eitr regeneration for {0}.",60f),
            D("M111",   "Stamina Well",  "Beneficial", 1, -1, true, true, 0.4f, 60f, 0, "Killing it gives 40% faster stamina regeneration for {0}.",60f),
            D("M112",   "Vitality Aura", "Beneficial", 1, -1, true, true, 4f, 10f, 0, "Heals players within 10 m by 4 health a second."),
            D("M113",   "Pacifist",      "Beneficial", 1, 9, true, true, 1f, 0, 0, "Never attacks, and if tamed flees from hostile creatures."),
            D("M114",   "Beacon",        "Beneficial", 1, -1, true, true, 40f, 0, 0, "Glows with warm light and reveals map within 40 m while you are near."),
            D("M115",   "Lucky",         "Beneficial", 1, -1, true, true, 1f, 0, 0, "Its Equipment loot drop is one rarity tier higher."),
            D("M116",   "Warmth",        "Beneficial", 1, 68, true, true, 1f, 12f, 0, "Players within 12 m cannot be chilled or frozen."),
            D("M117",   "Swift Slayer",  "Beneficial", 1, -1, true, true, 0.2f, 30f, 0, "Killing it gives 20% more movement speed for {0}.",30f),
            D("M118",   "Sanctuary",     "Beneficial", 1, -1, true, true, 0.5f, 15f, 0, "Creatures within 15 m see and hear half as far."),
            D("M119",   "Tamer's Friend","Beneficial", 1, 9, true, true, 0.2f, 12f, 0, "Tamed creatures of its kind within 12 m get 20% more health."),
            D("M120",   "Reprieve",      "Beneficial", 1, 518, true, true, 1f, 15f, 0, "Killing it clears and blocks cold, wet and poison for {0}.",15f),

            // ---- later additions -----------------------------------------------------------
            D("M121",   "Hushing",      "Combat", 2, 514, false, true, 0.25f, 0.1f, 14f, "25% chance per hit to muffle the target's hearing for {0}.", 6f),
            D("M122",   "Silencing",    "Combat", 2, 772, false, true, 0.25f, 0.1f, 14f, "25% chance per hit to block magic and guardian power for {0}.", 4f),
            D("M123",   "Blinding",     "Combat", 2, 26, false, true, 0.25f, 0, 0, "25% chance per hit to darken the target's vision for {0}.", 4f),
            D("M124",   "Mad",          "Combat",   1, -1, false, true, 1.25f, 0.8f, 0, "25% faster but 20% less health."),
            D("M125",   "Bloated",      "OnDeath",  1, -1, false, true, 1.4f, 30f, 4f, "40% more health, and a death blast of 30 damage in a 4 m radius."),
            D("M126",   "Plated",       "Defensive",2, -1, false, true, 6f, 0.02f, 2f, "Physical armor of 6 plus 2% of its health, doubled while unhurt."),
            D("M127",   "Gilded",       "Tricks",   1, -1, false, true, 0.5f, 6f, 6f, "Runs from its target below 50% health, and drops coins."),
            D("M129",   "Mudbound",     "Tricks",   1, -1, false, true, 0.25f, 1.5f, 6f, "Leaves mud patches that slow players standing in them by 25%."),
        };

        /// <summary>
        /// Null until the first lookup. After that it holds every entry of All keyed by Id and is
        /// never rebuilt, so array slots replaced after the first lookup are not reflected here.
        /// </summary>
        static Dictionary<string, MutationDef> _byId;

        /// <summary>Returns false for a null or unknown identifier and in that case leaves
        /// <paramref name="def"/> as default. Identifiers are matched ignoring case.</summary>
        public static bool TryGet(string id, out MutationDef def)
        {
            // Assigning first meets the out contract on every path, including the null-id path
            // that never reaches TryGetValue.
            def = default;
            // Builds the map lazily on the first lookup through TryGet or Get, not when the class
            // is initialised.
            if (_byId == null)
            {
                // Presized to the catalogue length and compared with OrdinalIgnoreCase, a
                // culture-independent comparison. So "m3" finds "M3", and "tough" finds "Tough".
                Dictionary<string, MutationDef> map = new Dictionary<string, MutationDef>(All.Length, StringComparer.OrdinalIgnoreCase);
                // The indexer overwrites instead of throwing. If two entries share an Id ignoring
                // case, the one later in All is the one returned.
                foreach (MutationDef candidate in All) map[candidate.Id] = candidate;
                // The field is set only after the local map is completely filled. A non-null _byId
                // therefore always refers to a full map, never a half-built one.
                _byId = map;
            }
            // The null check comes first because Dictionary.TryGetValue throws
            // ArgumentNullException on a null key. On a miss, TryGetValue also writes default into
            // def, matching the assignment at the top.
            return id != null && _byId.TryGetValue(id, out def);
        }

        /// <summary>Counterpart of <see cref="TryGet"/> that returns the default def when the
        /// identifier is unknown.</summary>
        public static MutationDef Get(string id)
        {
            MutationDef def;
            // Discards the success flag; a null id, an unknown id and the lazy map build all
            // behave exactly as in TryGet, and a miss surfaces only as default(MutationDef).
            return TryGet(id, out def) ? def : default;
        }
    }
}
