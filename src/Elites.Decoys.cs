/*
 * Spawns decoy clones for the cloning mutation, withholds player credit for hitting them, and
 * drives the devour and clone mutations from MonsterAI.UpdateAI; it also declares the state
 * records used by mutation effects. A network view that wakes while _cloning is set and has the
 * parent's prefab is tagged as a decoy. Character.Awake then binds it: it joins Decoys, gives no
 * adrenaline, takes the parent's scale, drops nothing and loses taming and breeding. Decoys run no
 * AI and report no destructible type, an IL rewrite drops them from melee hit credit, and a
 * projectile that hits only decoys blocks its owner's skill and adrenaline gain. Late holds the
 * shared registries and pending-effect lists.
 */
using System;
using System.Collections.Generic;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using HarmonyLib;
using CyriBex.Core;
using UnityEngine;

namespace CyriBex.Creatures
{
    public static partial class Elites
    {
        /// <summary>
        /// Damage-over-time record; the source is kept as a Character, as a ZDOID and with its
        /// tamed flag.
        /// </summary>
        private sealed class DotState
        {
            public string Id;
            public Character Target;
            public Character Source;
            public ZDOID SourceZdo;
            public bool SourceTamed;
            public float Left, PerSecond;
            public int Stacks;
            public DotKind Kind;
        }

        /// <summary>
        /// Per-target debuffs: hamper and root each have their own source and timer, while slow and
        /// sunder use slot sets keyed by DebuffSource.
        /// </summary>
        private sealed class DebuffState
        {
            public Character Target;
            public Character HamperSource, RootSource;
            public ZDOID HamperZdo, RootZdo;
            public bool HamperTamed, RootTamed;
            public float HamperLeft, HamperSlow, RootLeft;
            public readonly MutationDebuffSlots<DebuffSource> Slow = new MutationDebuffSlots<DebuffSource>();
            public readonly MutationDebuffSlots<DebuffSource> Sunder = new MutationDebuffSlots<DebuffSource>();
            /// <summary>
            /// Starting at -100 puts the last root end far before Time.time, which starts at 0.
            /// </summary>
            public float RootEndedAt = -100f;
        }

        private sealed class DebuffSource
        {
            public Character Source;
            public ZDOID Zdo;
            public bool Tamed;
            public string Id;
        }

        private sealed class BurstState
        {
            public Character Source;
            public ZDOID SourceZdo;
            public string Id;
            public Vector3 Position;
            public float FireAt, Damage, Radius;
            public bool SourceTamed;
        }

        private static partial class AfterV1Patches
        {
            /// <summary>
            /// Credit for the projectile hit in progress; TrackShotCredit sets it and
            /// FinishShotCredit restores the outer value.
            /// </summary>
            private static ShotCredit _shotCredit;

            [HarmonyPatch(typeof(MonsterAI), "UpdateAI")]
            [HarmonyPrefix]
            private static bool CloneIdle(MonsterAI __instance, bool __runOriginal = true) { return __runOriginal && (Decoys.Count == 0 || !IsDecoy(MutationData(__instance.m_character))); }
            // M130 devours, M132 clones; each carrier rechecks at most once per second.
            [HarmonyPatch(typeof(MonsterAI), "UpdateAI")]
            [HarmonyPostfix]
            private static void MutationAI(MonsterAI __instance, bool __runOriginal)
            {
                // Nothing is checked when UpdateAI was skipped, which includes every decoy.
                if (!__runOriginal) { return; }
                Character c = __instance.m_character;
                if (!Enabled || !Owned(c) || c.IsTamed()) { return; }
                EliteRules.Elite info = Of(c);
                bool devour = MutationRules.Has(info.MutationIds, "M130");
                bool clone = MutationRules.Has(info.MutationIds, "M132");
                if (!devour && !clone) { return; }
                // Ticks holds each carrier's next allowed check time.
                var tick = Ticks.GetOrCreateValue(c);
                if (Time.time < tick.Next) { return; }
                tick.Next = Time.time + 1f;
                ZDO data = MutationData(c);
                if (devour) { TryDevour(c, data, __instance, info); }
                Character target = __instance.GetTargetCreature();
                // Cloning needs a player target that the creature is alerted to and can see;
                // devouring runs without these checks.
                if (clone && target is Player && __instance.IsAlerted() && __instance.CanSeeTarget(target)) { TryClone(c, data, target, info.Level); }
            }
            [HarmonyPatch(typeof(BaseAI), "HuntPlayer")]
            [HarmonyPostfix]
            private static void DevourHunt(BaseAI __instance, ref bool __result)
            {
                Character c = __instance.m_character;
                // Acts only when the original did not already hunt and global key 30 is not set.
                if (!__result && Enabled && Owned(c) && ZoneSystem.instance != null
                    && !ZoneSystem.instance.GetGlobalKey((GlobalKeys)30))
                {
                    // Two or more devouring meals force the creature to hunt players.
                    __result = DevouringMeals(MutationData(c), Of(c)) >= EliteMutationRules.DevourHuntMeals;
                }
            }
            [HarmonyPatch(typeof(ZNetView), "Awake")]
            [HarmonyPostfix]
            private static void MarkDecoy(ZNetView __instance)
            {
                // _cloning is set only while a clone spawns; otherwise the parent is null and
                // every Awake returns.
                ZDO parent = MutationData(_cloning), data = __instance.GetZDO();
                // The prefab match and local ownership keep other objects woken in the same window
                // from being tagged.
                if (parent == null || data == null || data.GetPrefab() != parent.GetPrefab() || !data.IsOwner()) { return; }
                // Non-persistent, so decoys are not saved with the world.
                data.Persistent = false;
                data.Set("MW_CloningDecoy", true);
                data.Set(CloneParent, parent.m_uid);
                data.Set(CloneScaleKey, _cloning.transform.localScale);
            }
            [HarmonyPatch(typeof(Character), "Awake")]
            [HarmonyPostfix]
            private static void BindDecoy(Character __instance)
            {
                ZDO data = MutationData(__instance);
                if (!IsDecoy(data)) { return; }
                // An adrenaline multiplier of 0 removes adrenaline for hitting the decoy; the
                // scale falls back to the decoy's own when none was stored.
                Decoys.Add(__instance); __instance.m_enemyAdrenalineMultiplier = 0f; __instance.m_nview.SetLocalScale(data.GetVec3(CloneScaleKey, __instance.transform.localScale));
                var drop = __instance.GetComponent<CharacterDrop>(); if (drop != null) { drop.SetDropsEnabled(false); }
                var tame = __instance.GetComponent<Tameable>(); if (tame != null) { UnityEngine.Object.Destroy(tame); }
                var procreate = __instance.GetComponent<Procreation>(); if (procreate != null) { UnityEngine.Object.Destroy(procreate); }
            }
            [HarmonyPatch(typeof(Character), "GetDestructibleType")]
            [HarmonyPostfix]
            private static void DecoyHitType(Character __instance, ref DestructibleType __result) { if (CreatureLootState.IsCloningDecoy(__instance)) { __result = DestructibleType.None; } }
            [HarmonyPatch(typeof(Attack), "DoMeleeAttack")]
            [HarmonyTranspiler]
            private static System.Collections.Generic.IEnumerable<CodeInstruction> MeleeCredit(System.Collections.Generic.IEnumerable<CodeInstruction> instructions)
            {
                System.Collections.Generic.List<CodeInstruction> code = new System.Collections.Generic.List<CodeInstruction>(instructions);
                // Collects each index i with isinst Character, a brfalse or brfalse.s at i+1 and
                // another isinst Character at i+3; the range stops at Count-3 so i+3 stays in
                // bounds.
                int[] matches = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Where(System.Linq.Enumerable.Range(0, Math.Max(0, code.Count - 3)), i =>
                    code[i].opcode == System.Reflection.Emit.OpCodes.Isinst && code[i].operand.Equals(typeof(Character))
                    && (code[i + 1].opcode == System.Reflection.Emit.OpCodes.Brfalse || code[i + 1].opcode == System.Reflection.Emit.OpCodes.Brfalse_S)
                    && code[i + 3].opcode == System.Reflection.Emit.OpCodes.Isinst && code[i + 3].operand.Equals(typeof(Character))));
                // Exactly one match is required; with none or several, a warning is logged and the
                // method is left unchanged.
                if (matches.Length != 1) { MwLog.WarnOnce("elites.clone.melee-credit", "Cloning melee credit hook unavailable"); return code; }
                CodeInstruction instruction = code[matches[0]];
                // The call takes the same object and leaves a Character or null, as isinst does,
                // so the following brfalse treats a decoy as no character.
                instruction.opcode = System.Reflection.Emit.OpCodes.Call;
                instruction.operand = AccessTools.Method(typeof(AfterV1Patches), nameof(MeleeCreditTarget));
                return code;
            }
            private static Character MeleeCreditTarget(object target) { Character creature = target as Character; return creature == null || CreatureLootState.IsCloningDecoy(creature) ? null : creature; }

            [HarmonyPatch(typeof(Projectile), "OnHit")]
            [HarmonyPrefix]
            private static void TrackShotCredit(Projectile __instance, out ShotCredit __state)
            {
                __state = _shotCredit;
                // Only projectiles owned by a player get a credit record; others set null.
                _shotCredit = __instance.m_owner is Player owner ? new ShotCredit { Owner = owner } : null;
            }

            [HarmonyPatch(typeof(Projectile), "OnHit")]
            [HarmonyFinalizer]
            private static void FinishShotCredit(ShotCredit __state) => _shotCredit = __state;

            [HarmonyPatch(typeof(Character), "Damage")]
            [HarmonyPrefix]
            private static void TrackShotTarget(Character __instance, HitData hit, bool __runOriginal = true)
            {
                var pending = _shotCredit;
                // Counts only ranged hits attributed to the pending owner, and only when earlier
                // prefixes let Damage run.
                if (!__runOriginal || pending == null || hit == null || !hit.m_ranged || hit.m_attacker != pending.Owner.GetZDOID()) { return; }
                // One shot can set both flags when it damages a decoy and another target.
                if (CreatureLootState.IsCloningDecoy(__instance)) { pending.Decoy = true; }
                else { pending.Other = true; }
            }

            [HarmonyPatch(typeof(Player), "AddAdrenaline")]
            [HarmonyPrefix]
            [HarmonyPriority(Priority.First)]
            private static bool AllowShotAdrenaline(Player __instance, bool __runOriginal = true) { return __runOriginal && AllowShotCredit(__instance, true); }

            [HarmonyPatch(typeof(Player), "RaiseSkill")]
            [HarmonyPrefix]
            [HarmonyPriority(Priority.First)]
            private static bool AllowShotCredit(Player __instance, bool __runOriginal = true)
            {
                var pending = _shotCredit;
                // Blocks only the shot's owner and only when the shot hit a decoy and nothing
                // else: Decoy true and Other false returns false and skips the original.
                return __runOriginal && (pending == null || pending.Owner != __instance || !pending.Decoy || pending.Other);
            }

            [HarmonyPatch(typeof(Character), "OnDestroy")]
            [HarmonyPostfix]
            private static void ForgetDecoy(Character __instance) { Decoys.Remove(__instance); }
        }

        /// <summary>
        /// ConditionalWeakTable entries disappear with their Character key, so per-character state
        /// there needs no removal.
        /// </summary>
        private static class Late
        {
            internal static readonly ConditionalWeakTable<Character, Timer> Timers = new ConditionalWeakTable<Character, Timer>();
            internal static readonly ConditionalWeakTable<Character, ShieldState> Shields = new ConditionalWeakTable<Character, ShieldState>();
            internal static readonly List<HotState> PendingHots = new List<HotState>();
            internal static readonly ConditionalWeakTable<Character, CombatState> Combats = new ConditionalWeakTable<Character, CombatState>();
            internal static readonly List<DotState> PendingDots = new List<DotState>();
            internal static readonly List<DebuffState> PendingDebuffs = new List<DebuffState>();
            internal static readonly List<BurstState> PendingBursts = new List<BurstState>();
            internal static readonly List<Field> Fields = new List<Field>();
            internal static readonly List<Gift> Gifts = new List<Gift>();
            internal static readonly List<Character> AuraCandidates = new List<Character>();
            internal static readonly List<AuraCarrier> AuraCarriers = new List<AuraCarrier>();
            internal static readonly List<Character> VeiledPackCarriers = new List<Character>();
            internal static readonly List<Character> SanctuaryCarriers = new List<Character>();
            internal static readonly List<Character> RallyCarriers = new List<Character>();
            internal static readonly List<EchoState> PendingEchoes = new List<EchoState>();
            internal static readonly List<TrainerState> TrainerBuffs = new List<TrainerState>();
            internal static readonly List<Character> MealCandidates = new List<Character>();
            internal static readonly HashSet<Character> Decoys = new HashSet<Character>();
            internal static readonly Dictionary<int, Character> EligiblePrefabs = new Dictionary<int, Character>();
            internal static ConditionalWeakTable<Character, MudboundWalk> MudOwners = new ConditionalWeakTable<Character, MudboundWalk>();
        }

        /// <summary>
        /// Timed area effect; Next paces its ticks until Until.
        /// </summary>
        private sealed class Field
        {
            public Vector3 Position;
            public float Until;
            public float Next;
            public string Id;
            public float Damage;
            public Character Source;
            public ZDOID SourceZdo;
            public bool SourceTamed;
        }

        private sealed class Timer
        {
            public float Next;
        }

        /// <summary>
        /// Damage shield with remaining and maximum amounts, the last hit time and a ready flag.
        /// </summary>
        private sealed class ShieldState
        {
            public float Remaining;
            public float Max;
            public float LastHit;
            public bool Ready;
        }

        private sealed class HotState
        {
            public string Id;
            public Character Target;
            public float Left;
            public float PerSecond;
        }

        /// <summary>
        /// Per-character mutation timers, counters and one-time flags.
        /// </summary>
        private sealed class CombatState
        {
            public GameObject Beacon;
            public float ReviveAt;
            public int RampantStacks;
            public float RampantLastHit;
            public float LastHitTime;
            public float SpitefulUntil;
            public float StampedeNext;
            public float StampedeUntil;
            public float LungNext;
            public int ConcussiveHits;
            public float FrenzyDamage;
            public float FrenziedUntil;
            public bool AmbushStruck;
            public bool BurrowerUsed;
            public float ShadowstepNext;
            public float BlinkNext;
            public float ScreechNext;
            public int TumblerHits;
            public float TumblerLastHit;
            public float TumblerInvulnUntil;
            public float TumblerNext;
            public float SkirmishUntil;
            public bool SecondWindUsed;
            public bool LastStandUsed;
            public float LastStandUntil;
            public float DugInStill;
            public Vector3 DugInLastPos;
            public bool DugInHavePos;
            public HitData.DamageType AdaptiveType;
            public float AdaptiveResist;
            public float GrievingUntil;
            public float ReflexNext;
            public float CinderNext;
            public float CowingNext;
            public bool FeintPending;
            public Vector3 SpawnPos;
            public bool HaveSpawn;
            public Vector3 TrailPos;
            public bool HaveTrail;
            public long SeenOwner;
            /// <summary>
            /// Negative infinity makes the time elapsed since it infinite until the first real
            /// value is set.
            /// </summary>
            public float ConcussiveLast = float.NegativeInfinity;
            /// <summary>
            /// One refusal time per move, all starting as never refused.
            /// </summary>
            public readonly float[] MoveRefused = MutationMoveRules.NeverRefused();
            public float FeintHoldFrom = float.NegativeInfinity;
        }

        /// <summary>
        /// Delayed echo hit against Target, fired at FireAt for Damage.
        /// </summary>
        private sealed class EchoState
        {
            public Character Target, Source;
            public ZDOID SourceZdo;
            public bool SourceTamed;
            public float FireAt;
            public float Damage;
        }

        private sealed class Gift
        {
            public Character Target;
            public string Id;
            public float Until;
        }

        /// <summary>
        /// Temporary bonus on Target until Until.
        /// </summary>
        private sealed class TrainerState
        {
            public Character Target;
            public float Until;
            public float Bonus;
        }
    }
}
