/*
 * Holds the shared state of the elite-creature system and the Harmony patches that hook it into
 * the game's Character, SEMan, MonsterAI, taming, breeding and growth code. The shared state
 * includes ZDO keys hashed from fixed strings, per-object side tables and process-wide lists of
 * pending timed effects. Damage runs through nested patches: the RPC_Damage prefix pushes the
 * current hit flags onto a stack and clears them, and the ApplyDamage prefix records the victim's
 * health on the owning peer. The ApplyDamage postfix marks the hit as accepted when health fell,
 * then heals elite attackers and advances their strike count, and the RPC_Damage postfix pops the
 * stack to restore the outer flags. Other patches rewrite max health, regen, status-effect
 * admission, fleeing AI and lethal SetHealth calls. The taming and lineage flags are raised in a
 * prefix and lowered in a finalizer, so they are only set during the game call they bracket.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using HarmonyLib;
using CyriBex.Core;
using UnityEngine;
using Object = UnityEngine.Object;

namespace CyriBex.Creatures
{
    public static partial class Elites
    {
        /// <summary>
        /// Each key is a string hashed once with GetStableHashCode, so every peer computes the same
        /// int and reads the same ZDO entry.
        /// </summary>
        private static readonly int LevelKey = "cyribex.elite".GetStableHashCode();
        private static readonly int AffixKey = "cyribex.elite_affix".GetStableHashCode();
        private static readonly int MutationsKey = "cyribex.elite_mutations".GetStableHashCode();
        private static readonly int SplinterGenKey = "cyribex.splinter_gen".GetStableHashCode();
        private static readonly int LineageUserKey = "cyribex.elite_lineage_user".GetStableHashCode();
        private static readonly int LineageIdKey = "cyribex.elite_lineage_id".GetStableHashCode();
        private static readonly int LineageKindKey = "cyribex.elite_lineage_kind".GetStableHashCode();
        private static readonly string[] BroodIds = { "M14" };
        private static readonly int SpawnPosKey = "cyribex.elite_spawn".GetStableHashCode();
        private static readonly int VeiledUntilKey = "cyribex.veiled_until_network".GetStableHashCode();
        /// <summary>
        /// RiseAgain sets this key together with "mw.risen" on the ZDO when a revive is spent.
        /// </summary>
        private static readonly int RevivePendingKey = "mw.revive_pending".GetStableHashCode();
        private static readonly int DeathRattleKey = "mw.death_rattle_until".GetStableHashCode();
        private static readonly List<GameObject> BeaconLights = new List<GameObject>();
        private static readonly int OpeningKey = "mw.strike.opening".GetStableHashCode();
        private static readonly int FlurryKey = "mw.strike.flurry".GetStableHashCode();
        private static readonly int StrikeLastKey = "mw.strike.last".GetStableHashCode();
        /// <summary>
        /// Side tables keyed by Character hold no strong reference to the key, so a destroyed
        /// creature's entry goes away with it; GetOrCreateValue builds a default entry on first
        /// access.
        /// </summary>
        private static readonly ConditionalWeakTable<Character, Timer> Timers = new ConditionalWeakTable<Character, Timer>();
        private static readonly ConditionalWeakTable<Character, ShieldState> Shields = new ConditionalWeakTable<Character, ShieldState>();
        /// <summary>
        /// The pending lists are static and shared by every character, and they hold direct
        /// Character references.
        /// </summary>
        private static readonly List<HotState> PendingHots = new List<HotState>();
        /// <summary>
        /// Scratch list, reused to avoid allocating a new list on each use.
        /// </summary>
        private static readonly List<ItemTime> AttackTimeScratch = new List<ItemTime>();
        private static readonly ConditionalWeakTable<Character, CombatState> Combats = new ConditionalWeakTable<Character, CombatState>();
        private static readonly List<DotState> PendingDots = new List<DotState>();
        private static readonly List<DebuffState> PendingDebuffs = new List<DebuffState>();
        private static readonly List<BurstState> PendingBursts = new List<BurstState>();
        private static readonly List<Field> Fields = new List<Field>();
        /// <summary>
        /// GiftImmunity compares incoming status-effect hashes against these two hashes to detect
        /// frost effects.
        /// </summary>
        private static readonly int ColdHash = "Cold".GetStableHashCode();
        private static readonly int FreezingHash = "Freezing".GetStableHashCode();
        private static readonly List<Gift> Gifts = new List<Gift>();
        private static readonly List<Character> AuraCandidates = new List<Character>();
        private static readonly List<Character> RallyCarriers = new List<Character>();
        private static readonly AuraCarrierRules AuraScan = new AuraCarrierRules();
        private static readonly List<EchoState> PendingEchoes = new List<EchoState>();
        private static readonly List<TrainerState> TrainerBuffs = new List<TrainerState>();
        /// <summary>
        /// Starts at negative infinity, earlier than any Time.time value, so a comparison against
        /// the clock treats it as already past.
        /// </summary>
        private static float _frostUntil = float.NegativeInfinity;
        private static readonly int LuckyKey = "cyribex.lucky".GetStableHashCode();
        private static readonly Dictionary<int, Character> EligiblePrefabs = new Dictionary<int, Character>();
        /// <summary>
        /// These rule objects are keyed by ZDOID rather than Character, so their entries identify a
        /// creature across peers and through object recreation.
        /// </summary>
        private static readonly EliteAuthorityRules<ZDOID> Authority = new EliteAuthorityRules<ZDOID>();
        private static readonly HashSet<ZDOID> GrantedCarriers = new HashSet<ZDOID>();
        private static readonly GrowthReceiptRules<ZDOID> Growth = new GrowthReceiptRules<ZDOID>();
        private static readonly SunderCooldownRules<ZDOID> SunderReceived = new SunderCooldownRules<ZDOID>();
        private static readonly SunderRelayRules<ZDOID> SunderRelay = new SunderRelayRules<ZDOID>();
        private static readonly KillReceiptRules<ZDOID> GiftReceipts = new KillReceiptRules<ZDOID>();
        private static ConditionalWeakTable<ZRpc, object> GiftPeers = new ConditionalWeakTable<ZRpc, object>();
        /// <summary>
        /// Status effect names, listed as strings rather than hashes.
        /// </summary>
        private static readonly string[] GiftCleared = { "Poison", "Cold", "Freezing", "Wet" };
        private static readonly string[] HarvestPrefabs =
        {
            "RaspberryBush", "BlueberryBush", "CloudberryBush", "Pickable_Mushroom", "Pickable_Mushroom_yellow"
        };
        private static readonly KillReceiptRules<ZDOID> HarvestReceipts = new KillReceiptRules<ZDOID>();
        private static readonly HarvestRefusalRules<ZDOID> HarvestRefusals = new HarvestRefusalRules<ZDOID>();
        private static readonly List<ZDO> HarvestNearby = new List<ZDO>();

        private static readonly string[] HostileEffectIds = { "M78", "M83", "M57", "M61", "M63", "M64" };
        /// <summary>
        /// Every id in this array also appears in HostileEffectIds.
        /// </summary>
        private static readonly string[] HostileAuraIds = { "M57", "M61", "M63", "M64" };
        /// <summary>
        /// Starts at negative infinity, like _frostUntil, so it is earlier than any clock value.
        /// </summary>
        private static float _auraScan = float.NegativeInfinity;
        private static readonly List<AuraCarrier> AuraCarriers = new List<AuraCarrier>();

        private static readonly TemplateListRules<StatusEffect> HostileSlowLists = new TemplateListRules<StatusEffect>();
        private static readonly List<StatusEffect> HostileSlowTemplates = new List<StatusEffect>();
        /// <summary>
        /// Built during type initialization. Because static initializers in one file run in textual
        /// order, the fields declared above it in this file, such as HostileEffectIds, are already
        /// set when BuildHostileHashes runs.
        /// </summary>
        private static readonly Dictionary<string, int> HostileHashes = BuildHostileHashes();
        private static readonly MoveSpace MoveQueries = new MoveSpace();

        private static readonly MudboundPatches<ZDOID> MudPatches = new MudboundPatches<ZDOID>();
        private static readonly List<MudboundPatches<ZDOID>.Patch> MudReceived = new List<MudboundPatches<ZDOID>.Patch>();
        /// <summary>
        /// Mud tables are keyed by Character and by ZRpc connection, while MudHost is a single
        /// instance used apart from the per-connection table.
        /// </summary>
        private static ConditionalWeakTable<Character, MudboundWalk> MudOwners = new ConditionalWeakTable<Character, MudboundWalk>();
        private static ConditionalWeakTable<ZRpc, MudPeer> MudPeers = new ConditionalWeakTable<ZRpc, MudPeer>();
        private static MudPeer MudHost = new MudPeer();
        /// <summary>
        /// Keyed by the ZDO object itself, not by its ZDOID.
        /// </summary>
        private static ConditionalWeakTable<ZDO, SelectionState> Selections = new ConditionalWeakTable<ZDO, SelectionState>();

        /// <summary>
        /// Keeps its source as a Character reference plus that character's ZDOID and tamed flag.
        /// DotState, BurstState and EchoState keep their sources as the same triple.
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

        /// <summary>
        /// Holds a single next-time value for each Character, through Timers.
        /// </summary>
        private sealed class Timer
        {
            public float Next;
        }

        /// <summary>
        /// Holds one instance per Character in Shields. Remaining and Max are separate fields, so
        /// the current amount can be read against its cap.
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
        /// Holds combat bookkeeping for each Character in Combats. Numeric fields start at zero, so
        /// ReviveAt begins at 0 and the check Time.time &lt; ReviveAt is false until a revive is
        /// spent.
        /// </summary>
        private sealed class CombatState
        {
            public GameObject Beacon;
            /// <summary>Owner-local window in which a further lethal hit is held without spending the
            /// revive again.</summary>
            public float ReviveAt;
            public int RampantStacks;
            public float RampantLastHit;
            public float LastHitTime;
            public float SpitefulUntil;
            public float StampedeNext;
            public float StampedeUntil;
            public float LungNext;
            public int ConcussiveHits;
            public float ConcussiveLast;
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
            public float FeintUntil;
            public Vector3 SpawnPos;
            public bool HaveSpawn;
            public Vector3 TrailPos;
            public bool HaveTrail;

            /// <summary>
            /// Each CombatState gets its own array from MutationMoveRules.NeverRefused(), so the
            /// array is never shared between instances.
            /// </summary>
            public readonly float[] MoveRefused = MutationMoveRules.NeverRefused();

            public long SeenOwner;
        }

        /// <summary>
        /// Carries a Kind and a Stacks count besides the Id, so entries with the same Id can still
        /// be told apart by kind.
        /// </summary>
        private sealed class DotState
        {
            public string Id;
            public Character Target;
            public Character Source;
            public ZDOID SourceZdo;
            public bool SourceTamed;
            public float Left;
            public float PerSecond;
            public int Stacks;
            public DotKind Kind;
        }

        private sealed class DebuffSource
        {
            public Character Source;
            public ZDOID Zdo;
            public bool Tamed;
            public string Id;
        }

        /// <summary>
        /// Hamper and Root each keep their own source, ZDOID and tamed flag, while Slow and Sunder
        /// keep their sources in MutationDebuffSlots of DebuffSource.
        /// </summary>
        private sealed class DebuffState
        {
            public Character Target;
            public Character HamperSource;
            public Character RootSource;
            public ZDOID HamperZdo;
            public ZDOID RootZdo;
            public bool HamperTamed;
            public bool RootTamed;
            public float HamperLeft;
            public float HamperSlow;
            public float RootLeft;
            public readonly MutationDebuffSlots<DebuffSource> Slow = new MutationDebuffSlots<DebuffSource>();
            public readonly MutationDebuffSlots<DebuffSource> Sunder = new MutationDebuffSlots<DebuffSource>();
            /// <summary>
            /// Starts at -100, not zero, so right after startup it already lies 100 seconds in the
            /// past.
            /// </summary>
            public float RootEndedAt = -100f;
        }

        /// <summary>
        /// FireAt, Radius and Position are stored with the entry, so it carries everything it needs
        /// at fire time without looking anything up again.
        /// </summary>
        private sealed class BurstState
        {
            public Character Source;
            public ZDOID SourceZdo;
            public string Id;
            public Vector3 Position;
            public float FireAt;
            public float Damage;
            public float Radius;
            public bool SourceTamed;
        }

        private sealed class EchoState
        {
            public Character Target;
            public Character Source;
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

        private sealed class TrainerState
        {
            public Character Target;
            public float Until;
            public float Bonus;
        }

        private static partial class Patches
        {
            /// <summary>True while a damage packet in flight changed this character.</summary>
            private static bool HitAccepted;
            /// <summary>Whether the owner's block soaked this packet.</summary>
            private static bool BlockHeld;

            /// <summary>
            /// Saves the outer packet's flags on HitMarks before clearing them, so a hit dealt
            /// while another RPC_Damage is still running gets fresh flags and the outer values
            /// return in HitReceiptEnd. Setting __state to true tells that postfix the push
            /// happened. A non-empty HitMarks is also what lets LeechBefore measure anything, so an
            /// ApplyDamage call outside RPC_Damage is ignored.
            /// </summary>
            [HarmonyPatch(typeof(Character), "RPC_Damage"), HarmonyPrefix]
            private static void HitReceiptBegin(out bool __state)
            {
                __state = true;
                HitMarks.Push(new HitMark { Accepted = HitAccepted, BlockHeld = BlockHeld });
                HitAccepted = false;
                BlockHeld = false;
            }

            /// <summary>Only for a hit on a player from a creature.</summary>
            private static bool PlayerHitByCreature(Character victim, HitData hit)
            {
                // Returns false when the victim is missing, when the hit is missing, or when the
                // victim is not a player.
                if ((Object)victim == (Object)null || hit == null || !victim.IsPlayer())
                {
                    return false;
                }

                // Returns false when the hit has no attacker, and also when a player hit a player.
                Character attacker = hit.GetAttacker();
                return (Object)attacker != (Object)null && !attacker.IsPlayer();
            }

            /// <summary>
            /// Logs only for creature-on-player hits, so skipped hits on creatures leave no trace
            /// in the log.
            /// </summary>
            private static void SkipNote(Character victim, HitData hit, string reason)
            {
                if (PlayerHitByCreature(victim, hit))
                {
                    MwLog.Debug($"elite contact: skipped, {reason}, victim={victim.name} attacker={hit.GetAttacker().name}");
                }
            }

            /// <summary>
            /// Health -1 serves as the "not measured" marker. It is replaced with the real health
            /// only inside an RPC_Damage receipt and only on the peer that owns the victim, and
            /// LeechAfter tests Health &gt;= 0 before trusting the value.
            /// </summary>
            [HarmonyPatch(typeof(Character), "ApplyDamage"), HarmonyPrefix]
            private static void LeechBefore(Character __instance, HitData hit, out LeechMark __state)
            {
                __state = new LeechMark { Health = -1f };
                if (HitMarks.Count == 0 || (Object)__instance == (Object)null || (Object)__instance.m_nview == (Object)null
                    || !__instance.m_nview.IsValid() || !__instance.m_nview.IsOwner())
                {
                    if (PlayerHitByCreature(__instance, hit))
                    {
                        MwLog.Debug($"elite hit: ApplyDamage on {__instance.name} skipped by the receipt, marks={HitMarks.Count} owner={(__instance.m_nview != null && __instance.m_nview.IsValid() && __instance.m_nview.IsOwner())}");
                    }

                    return;
                }

                // The value read here is the baseline. For example, 120 here and 95 after
                // ApplyDamage means the hit landed for 25.
                __state.Health = __instance.GetHealth();
            }

            /// <summary>
            /// A hit counts as accepted only when the owner's health actually dropped during
            /// ApplyDamage. If health is unchanged, for instance because damage was fully resisted,
            /// HitAccepted stays false, and no healing or strike advance follows.
            /// </summary>
            [HarmonyPatch(typeof(Character), "ApplyDamage"), HarmonyPostfix]
            private static void LeechAfter(Character __instance, HitData hit, LeechMark __state)
            {
                if (HitMarks.Count > 0 && __state.Health >= 0f && (Object)__instance != (Object)null && __instance.GetHealth() < __state.Health)
                {
                    HitAccepted = true;
                }

                if (__state.Health >= 0f && PlayerHitByCreature(__instance, hit))
                {
                    MwLog.Debug($"elite hit: ApplyDamage on {__instance.name} health {__state.Health:0.#} -> {__instance.GetHealth():0.#} kept={HitAccepted}");
                }

                // The boss note comes before the filters that drop player attackers, so it is the
                // one step here that also records kept hits from players.
                if (HitAccepted && __state.Health >= 0f && hit != null && (Object)__instance != (Object)null)
                {
                    Character hitAttacker = hit.GetAttacker();
                    if (__instance.IsBoss() && (Object)hitAttacker != (Object)null)
                    {
                        BossAspects.NoteKeptHit(__instance, hitAttacker);
                    }
                }

                if (!HitAccepted || __state.Health < 0f || hit == null || (Object)__instance == (Object)null)
                {
                    return;
                }

                Character attacker = hit.GetAttacker();
                // From here on, only a living creature attacker with a valid network view gets
                // healing or a strike advance.
                if ((Object)attacker == (Object)null || attacker.IsDead() || attacker.IsPlayer())
                {
                    return;
                }

                if (attacker.m_nview == null || !attacker.m_nview.IsValid())
                {
                    return;
                }

                EliteRules.Elite elite = Of(attacker);
                if (elite.Is && MutationRules.Has(elite.MutationIds, "M54"))
                {
                    // The heal is derived from the health lost between the two measurements,
                    // scaled by the fraction that LeechingFraction returns for the attacker's
                    // mutation list.
                    float healed = MutationRules.HealFromDealt(__state.Health, __instance.GetHealth(), MutationRules.LeechingFraction(elite.MutationIds));
                    if (healed > 0f)
                    {
                        attacker.Heal(healed, false);
                    }
                }

                // Scans every character for an ally of the attacker that carries M68 and stands
                // within 10 m; exactly 10 m still counts because of the negated greater-than. The
                // attacker is healed at a fixed 0.1 fraction of the damage, not the ally, and the
                // break stops the scan after the first match, so several such allies give one
                // heal.
                foreach (Character ally in Character.GetAllCharacters())
                {
                    if ((Object)ally == (Object)null || ally.IsDead() || !AllyOf(ally, attacker))
                    {
                        continue;
                    }

                    if (MutationRules.Has(Of(ally).MutationIds, "M68")
                        && !(Vector3.Distance(ally.transform.position, attacker.transform.position) > 10f))
                    {
                        float healed = MutationRules.HealFromDealt(__state.Health, __instance.GetHealth(), 0.1f);
                        if (healed > 0f)
                        {
                            attacker.Heal(healed, false);
                        }

                        break;
                    }
                }

                // StrikeCountRules decides from both flags whether this packet advances the
                // attacker's strike sequence, so a block recorded in BlockHeld can keep an
                // accepted hit from counting.
                if (StrikeCountRules.Counts(HitAccepted, BlockHeld))
                {
                    AdvanceStrike(attacker);
                }
            }
            /// <summary>
            /// Priority.Last makes this postfix run after the other RPC_Damage postfixes, so they
            /// still see this packet's HitAccepted and BlockHeld before the stack pop restores the
            /// outer values. The Count check guards against popping an empty stack.
            /// </summary>
            [HarmonyPatch(typeof(Character), "RPC_Damage"), HarmonyPostfix, HarmonyPriority(Priority.Last)]
            private static void HitReceiptEnd(bool __state)
            {
                if (!__state || HitMarks.Count == 0) { return; }
                HitMark prior = HitMarks.Pop();
                HitAccepted = prior.Accepted;
                BlockHeld = prior.BlockHeld;
            }

            /// <summary>
            /// Rewrites the health value passed into SetHealth by reference. It acts only for
            /// living, owned, non-player elites carrying M77.
            /// </summary>
            [HarmonyPatch(typeof(Character), "SetHealth"), HarmonyPrefix]
            private static void RiseAgain(Character __instance, ref float health)
            {
                if (!Enabled || (Object)__instance == (Object)null || __instance.IsDead() || __instance.IsPlayer())
                {
                    return;
                }

                if ((Object)__instance.m_nview == (Object)null || !__instance.m_nview.IsValid() || !__instance.m_nview.IsOwner())
                {
                    return;
                }

                EliteRules.Elite elite = Of(__instance);
                if (!elite.Is || !MutationRules.Has(elite.MutationIds, "M77"))
                {
                    return;
                }

                ZDO zdo = __instance.m_nview.GetZDO();
                if ((object)zdo == null)
                {
                    return;
                }

                CombatState state = Combats.GetOrCreateValue(__instance);

                // A second lethal hit inside the countdown is held but not charged again.
                if (Time.time < state.ReviveAt)
                {
                    // During the five-second window, RiseAgainRules.Held decides the value written
                    // instead of the new health, without touching the spent flags.
                    health = RiseAgainRules.Held(__instance.GetHealth(), health, true);
                    return;
                }

                // The once-only flag "mw.risen" is stored on the ZDO, not in CombatState, so a
                // peer that takes ownership later reads the same spent state.
                if (!RiseAgainRules.Spends(__instance.GetHealth(), health, true, zdo.GetBool("mw.risen", false), false))
                {
                    return;
                }

                zdo.Set("mw.risen", true);
                zdo.Set(RevivePendingKey, true);
                // For example, a spend at Time.time 200 opens the hold window until 205 and sets
                // health to 1 instead of the lethal value. ReviveAt is owner-local time, not a
                // networked value.
                state.ReviveAt = Time.time + 5f;
                health = 1f;
                // Ninety-nine per cent slow for the same five seconds.
                SetSlow(__instance, 0.99f, 5f, __instance, "M77");
            }

            /// <summary>
            /// Only tamed characters are changed. NearGift looks for M119 within 12 m, and
            /// TameAuraHealth derives the new maximum from the game's result.
            /// </summary>
            [HarmonyPatch(typeof(Character), "GetMaxHealth"), HarmonyPostfix]
            private static void TamerHealth(Character __instance, ref float __result)
            {
                if ((Object)__instance == (Object)null || !__instance.IsTamed())
                {
                    return;
                }

                __result = MutationRules.TameAuraHealth(__result, NearGift(__instance, "M119", 12f, true));
            }

            /// <summary>
            /// Registers the RPCs again each time a ZNet wakes, so every new network session has
            /// the handlers.
            /// </summary>
            [HarmonyPatch(typeof(ZNet), "Awake"), HarmonyPostfix]
            private static void NetworkStarted()
            {
                RegisterRpc();
            }

            /// <summary>
            /// Injects a call to Elites.SlickGround into UpdateWalking. SlickWalkingRules uses the
            /// m_slipping field to place the hook, and both members are found by name through
            /// AccessTools.
            /// </summary>
            [HarmonyPatch(typeof(Character), "UpdateWalking"), HarmonyTranspiler]
            private static IEnumerable<CodeInstruction> SlickWalking(IEnumerable<CodeInstruction> instructions)
            {
                return SlickWalkingRules.InsertHook(instructions,
                    AccessTools.Field(typeof(Character), "m_slipping"), AccessTools.Method(typeof(Elites), "SlickGround"));
            }

            /// <summary>
            /// The ReferenceEquals check limits the change to the local player's own SEMan, so
            /// other characters' eitr regen is untouched. With M110 active, a multiplier of 1.0
            /// becomes 1.4.
            /// </summary>
            [HarmonyPatch(typeof(SEMan), "ModifyEitrRegen"), HarmonyPostfix]
            private static void EitrGift(SEMan __instance, ref float eitrMultiplier)
            {
                Player player = Player.m_localPlayer;
                if (Owned(player) && ReferenceEquals(player.GetSEMan(), __instance) && GiftActive(player, "M110"))
                {
                    eitrMultiplier *= 1.4f;
                }
            }

            [HarmonyPatch(typeof(SEMan), "ModifyStaminaRegen"), HarmonyPostfix]
            private static void StaminaGift(SEMan __instance, ref float staminaMultiplier)
            {
                Player player = Player.m_localPlayer;
                if (Owned(player) && ReferenceEquals(player.GetSEMan(), __instance) && GiftActive(player, "M111"))
                {
                    staminaMultiplier *= 1.4f;
                }

                // This step checks only that the player exists, not Owned, so the frost adjustment
                // applies even where the gift bonus above was skipped. It runs after the 1.4
                // factor and receives the already boosted value.
                if ((Object)player != (Object)null && ReferenceEquals(player.GetSEMan(), __instance))
                {
                    staminaMultiplier = MutationRules.FrostStaminaRegen(staminaMultiplier, HasStaminaSlow(player));
                }
            }

            /// <summary>
            /// Returning false skips the game's AddStatusEffect, which blocks the effect. If an
            /// earlier prefix already cancelled the original, this prefix keeps it cancelled.
            /// </summary>
            [HarmonyPatch(typeof(SEMan), "AddStatusEffect", typeof(int), typeof(bool), typeof(int), typeof(float), typeof(short)), HarmonyPrefix]
            private static bool GiftImmunity(SEMan __instance, int nameHash, bool __runOriginal = true)
            {
                if (!__runOriginal) { return false; }
                Player player = Player.m_localPlayer;
                if (!Owned(player) || !ReferenceEquals(player.GetSEMan(), __instance))
                {
                    return true;
                }

                // Cold or Freezing is refused while an M116 gift is within 12 m of the player.
                bool frost = nameHash == ColdHash || nameHash == FreezingHash;
                if (frost && NearGift(player, "M116", 12f, false))
                {
                    return false;
                }

                // With M120 active, Cold, Freezing, Wet and Poison are all refused. For example, a
                // Wet hash with M120 makes the second operand false, so the method returns false
                // and Wet is never applied.
                return !GiftActive(player, "M120")
                    || (!frost && nameHash != SEMan.s_statusEffectWet && nameHash != SEMan.s_statusEffectPoison);
            }

            /// <summary>
            /// Replaces the whole AI update for characters carrying M113: it picks a threat, flees
            /// from it, clears the target and skips the original. A tamed carrier that finds no
            /// threat is the one case where the normal AI still runs.
            /// </summary>
            [HarmonyPatch(typeof(MonsterAI), "UpdateAI"), HarmonyPrefix]
            private static bool Pacifist(MonsterAI __instance, float dt, bool __runOriginal = true)
            {
                if (!__runOriginal) { return false; }
                if ((Object)__instance == (Object)null || !Owned(__instance.m_character)
                    || !MutationRules.Has(Of(__instance.m_character).MutationIds, "M113"))
                {
                    return true;
                }

                Character threat = __instance.m_targetCreature;

                if (__instance.m_character.IsTamed())
                {
                    Character me = __instance.m_character;
                    // Distances are compared squared to avoid square roots. Starting best at the
                    // squared view range means only characters within view range, and that
                    // MayAffect allows, can win, and the nearest of them does.
                    float best = __instance.m_viewRange * __instance.m_viewRange;
                    threat = null;
                    foreach (Character other in Character.GetAllCharacters())
                    {
                        if ((Object)other == (Object)null || (Object)other == (Object)me || other.IsDead())
                        {
                            continue;
                        }
                        float d = (other.transform.position - __instance.transform.position).sqrMagnitude;
                        if (d <= best && MayAffect(me, other))
                        {
                            best = d;
                            threat = other;
                        }
                    }

                    if ((Object)threat == (Object)null)
                    {
                        return true;
                    }
                }
                else if ((Object)threat == (Object)null)
                {
                    // An untamed carrier keeps its existing target as the threat, and only when it
                    // has none takes the first living player in view range, not the nearest.
                    foreach (Player p in Player.GetAllPlayers())
                    {
                        if ((Object)p != (Object)null && !p.IsDead()
                            && (p.transform.position - __instance.transform.position).sqrMagnitude
                               <= __instance.m_viewRange * __instance.m_viewRange)
                        {
                            threat = p;
                            break;
                        }
                    }
                }

                if ((Object)threat != (Object)null)
                {
                    __instance.Flee(dt, threat.transform.position);
                }

                // The target is cleared even when nothing was fled from, so the carrier never
                // stays locked on a target.
                __instance.m_targetCreature = null;
                return false;
            }

            /// <summary>
            /// Every valid character is considered for the rally list. A tamed character is never
            /// rolled here; an aura candidate first marks the cached aura scan as stale.
            /// </summary>
            [HarmonyPatch(typeof(Character), "Awake"), HarmonyPostfix]
            private static void Awake(Character __instance)
            {
                if ((Object)__instance == (Object)null || (Object)__instance.m_nview == (Object)null || !__instance.m_nview.IsValid())
                {
                    return;
                }

                if (IsAuraCandidate(__instance.m_nview.GetZDO()))
                {
                    AuraScan.Invalidate();
                }

                if (!__instance.m_tamed)
                {
                    Roll(__instance);
                }

                NoteRally(__instance);
            }

            /// <summary>
            /// Runs for every destroyed character, whether or not it was ever added, so it relies
            /// on the removals accepting an absent entry.
            /// </summary>
            [HarmonyPatch(typeof(Character), "OnDestroy"), HarmonyPostfix]
            private static void RemoveAuraCandidate(Character __instance)
            {
                AuraCandidates.Remove(__instance);
                DropRally(__instance);
            }

            /// <summary>
            /// Once a character becomes tamed, EliteTameRules decides from the _taming flag whether
            /// its elite status survives. If it does not, Untier strips it on every peer; otherwise
            /// only the owner refits a character whose ZDO reads as elite.
            /// </summary>
            [HarmonyPatch(typeof(Character), "RPC_SetTamed"), HarmonyPostfix]
            private static void SetTamed(Character __instance)
            {
                if ((Object)__instance == (Object)null || (Object)__instance.m_nview == (Object)null || !__instance.m_nview.IsValid())
                {
                    return;
                }

                if (!__instance.m_tamed)
                {
                    return;
                }

                if (!EliteTameRules.KeepsOnTame(_taming))
                {
                    Untier(__instance);
                }
                else if (__instance.m_nview.IsOwner())
                {
                    if (Read(__instance.m_nview.GetZDO()).Is)
                    {
                        Refit(__instance);
                    }
                }

                NoteRally(__instance);
            }

            // Set across the whole MakeTame call, including its finalizer.
            [HarmonyPatch(typeof(MonsterAI), "MakeTame"), HarmonyPrefix]
            private static void TamingStart()
            {
                _taming = true;
            }

            [HarmonyPatch(typeof(MonsterAI), "MakeTame"), HarmonyFinalizer]
            private static void TamingEnd()
            {
                _taming = false;
            }

            // The finalizer clears the parent even if the game's call threw, so the next unrelated
            // SetLevel is not mistaken for a baby.
            [HarmonyPatch(typeof(Procreation), "Procreate"), HarmonyPrefix]
            private static void BirthStart(Procreation __instance)
            {
                // Kind 1 marks a birth through Procreate.
                LineageStart(__instance, 1);
            }

            [HarmonyPatch(typeof(Procreation), "Procreate"), HarmonyFinalizer]
            private static void BirthEnd() { _lineageParent = null; }

            /// <summary>
            /// Kind 2 marks growing up, where the Character found is the growing creature itself,
            /// which LevelSet excludes by comparing against parent.
            /// </summary>
            [HarmonyPatch(typeof(Growup), "GrowUpdate"), HarmonyPrefix]
            private static void GrowStart(Growup __instance) { LineageStart(__instance, 2); }
            [HarmonyPatch(typeof(Growup), "GrowUpdate"), HarmonyFinalizer]
            private static void GrowEnd() { _lineageParent = null; }

            /// <summary>
            /// Looks up the parent as the Character on the same GameObject as the Procreation or
            /// Growup component, or null when the component is missing.
            /// </summary>
            private static void LineageStart(Component source, int kind)
            {
                _lineageParent = source != null ? source.GetComponent<Character>() : null;
                _lineageKind = kind;
            }

            /// <summary>
            /// Acts only on a tamed character whose SetLevel runs while a parent is set. Clearing
            /// the parent before ApplyLineage means a second SetLevel in the same call does
            /// nothing, and an exception is logged once instead of escaping into the game's method.
            /// </summary>
            [HarmonyPatch(typeof(Character), "SetLevel"), HarmonyPostfix]
            private static void LevelSet(Character __instance)
            {
                Character parent = _lineageParent;
                if ((Object)parent == (Object)null || (Object)__instance == (Object)null || __instance == parent || !__instance.m_tamed)
                {
                    return;
                }

                _lineageParent = null;
                try { ApplyLineage(__instance, parent, _lineageKind); }
                catch (Exception e) { MwLog.WarnOnce("elites.lineage", "Elite lineage failed: " + e.Message); }
            }

            [HarmonyPatch(typeof(Character), "SetupMaxHealth"), HarmonyPrefix]
            private static bool SetupMaxHealth(Character __instance, bool __runOriginal = true)
            {
                if (!__runOriginal) { return false; }
                if ((Object)__instance == (Object)null || (Object)__instance.m_nview == (Object)null || !__instance.m_nview.IsValid() || !__instance.m_nview.IsOwner())
                {
                    return true;
                }

                EliteRules.Elite elite = Of(__instance);
                if (!elite.Is)
                {
                    return true;
                }

                // While standing down, elites whose mutations leave health at multiplier 1 fall
                // back to the game's own max-health setup.
                if (StandingDown && MutationRules.HealthMultiplier(elite.MutationIds) == 1f)
                {
                    return true;
                }

                // For example, base 200 at level 2 with an elite multiplier of 1.5 gives 200 × 2 ×
                // 1.5 = 600. Returning false afterwards keeps the game's own setup from
                // overwriting this value.
                __instance.SetMaxHealth(__instance.GetMaxHealthBase() * __instance.GetLevel() * EliteRules.HealthMultiplier(elite.Level, elite.MutationIds, HealthStep));

                // NoteHealth is skipped while a refit is running, so only setups outside Refit
                // record health on the ZDO.
                if (!_inRefit)
                {
                    NoteHealth(__instance, __instance.m_nview.GetZDO());
                }
                return false;
            }

            /// <summary>
            /// The Character and Humanoid versions both route through Speed, so every creature's
            /// movement factor during attacks is adjusted the same way.
            /// </summary>
            [HarmonyPatch(typeof(Character), "GetAttackSpeedFactorMovement"), HarmonyPostfix]
            private static void Move(Character __instance, ref float __result)
            {
                Speed(__instance, ref __result);
            }

            [HarmonyPatch(typeof(Humanoid), "GetAttackSpeedFactorMovement"), HarmonyPostfix]
            private static void HumanoidMove(Humanoid __instance, ref float __result)
            {
                Speed(__instance, ref __result);
            }

        }
    }
}
