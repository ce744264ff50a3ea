/*
 * Screens Coffer attacks on each victim and carries every admitted hit through a receipt. Begin
 * decodes the move from the hit's variant tag, checks source, ownership, reach and repeat strikes,
 * and files a Receipt keyed by that HitData. Blocked and BeforeApplication mark or read the
 * receipt while the hit is handled, Finish applies recoil or displacement, and End drops it.
 * Per-victim state sits in a weak table, so it ends with the character.
 */
using System.Runtime.CompilerServices;
using CyriBex.Creatures.Content;
using UnityEngine;

namespace CyriBex.Creatures;

internal static class CofferImpact
{
    // Every victim remembers recent (source, strike) pairs, so a repeated hit from the
    // same Coffer strike is admitted only once.
    private static readonly ConditionalWeakTable<Character, Victim> Victims
        = new ConditionalWeakTable<Character, Victim>();

    private static readonly ConditionalWeakTable<HitData, Receipt> Receipts
        = new ConditionalWeakTable<HitData, Receipt>();

    /// <summary>
    /// Non-bite hits pass untouched; a bite needs an attacker registered as a lid whose PrepareBite
    /// accepts this victim.
    /// </summary>
    internal static bool Bite(Character victim, HitData? hit)
    {
        if (hit == null || hit.m_variant != CofferAttackRules.Tag(CofferMoveRules.LidMove.Bite))
            return true;
        return hit.GetAttacker() is { } source && CofferLid.Bodies.TryGetValue(source, out var lid)
            && lid.PrepareBite(victim, hit);
    }

    internal static bool Begin(Character target, HitData? hit, long sender, out Receipt? receipt)
    {
        receipt = null;
        if (hit == null) return true;
        // A default move means the hit carries no Coffer tag, so it goes through with no receipt;
        // a tagged hit from a source that is not a known lid is refused.
        CofferMoveRules.LidMove move = CofferAttackRules.DecodeTag(hit.m_variant);
        if (move == default(CofferMoveRules.LidMove)) return true;
        Character? source = hit.GetAttacker();
        if (source == null
            || !CofferLid.Bodies.TryGetValue(source, out var lid)) return false;
        if (!lid.AcceptNativeHit(sender, hit.m_itemLevel)
            || !CofferAttackPhysics.Target(source, target) || !target.m_nview.IsOwner())
            return false;
        float range = move == CofferMoveRules.LidMove.Lash ? 3.7f
            : move == CofferMoveRules.LidMove.Bite ? 2.6f : 2.8f;
        // Reach is measured flat and squared: a bite from 2.7 away gives 7.29 against 2.6² = 6.76
        // and is refused, and a height gap over 1.15 also fails. The repeat check runs last, so
        // only hits that pass every other test take a slot in the victim's ring.
        if (CofferAttackPhysics.Flat(source.transform.position - target.transform.position)
                .sqrMagnitude > range * range
            || Mathf.Abs(source.transform.position.y - target.transform.position.y)
                > 1.15f
            || !Victims.GetValue(target, _ => new Victim()).First(
                source.GetZDOID(), hit.m_itemLevel, Time.time)) return false;
        receipt = new Receipt { Lurker = lid, Source = source, Move = move };
        Receipts.Add(hit, receipt);
        return true;
    }

    internal static void Blocked(HitData hit)
    {
        if (Receipts.TryGetValue(hit, out Receipt receipt)) receipt.Blocked = true;
    }

    internal static Receipt? BeforeApplication(Character target, HitData? hit,
        ref bool triggerEffects, out float health)
    {
        health = 0f;
        if (hit == null || !Receipts.TryGetValue(hit, out Receipt receipt))
            return null;
        health = target.GetHealth();
        // Admitted hits lose their normal hit effects here; the health value is the target's
        // health at this point.
        triggerEffects = false;
        return receipt;
    }

    internal static void Finish(Character target, HitData hit, Receipt? receipt, bool ran)
    {
        // Acts only on admitted hits whose damage step ran on the client that owns the target.
        // Slams skip ConfirmFromVictim, dead targets stop after confirmation, bites may open a
        // 0.25 s recoil window, and other moves displace the target.
        if (receipt == null || !ran || !target.m_nview.IsOwner()) return;
        float health = target.GetHealth();
        if (!CofferAttackRules.FollowThrough(
            receipt.Damaged, receipt.Blocked, target.IsDodgeInvincible(),
            !target.IsTeleporting() && !target.InCutscene(),
            !target.IsBoss() && !target.IsTamed())) return;
        if (receipt.Move != CofferMoveRules.LidMove.Slam)
            receipt.Lurker.ConfirmFromVictim(target, hit.m_itemLevel, hit.m_point);
        if (health <= 0f || target.IsDead()) return;
        if (receipt.Move == CofferMoveRules.LidMove.Bite)
        {
            Victim victim = Victims.GetValue(target, _ => new Victim());
            float now = Time.time;
            if (CofferAttackRules.RecoilAllowed(
                    now, victim.RecoilUntil, target.IsStaggering()))
                victim.RecoilUntil = now + CofferAttackRules.BiteRecoil;
            return;
        }
        CofferAttackPhysics.Displace(
            target, receipt.Source.transform.position, receipt.Source, receipt.Move, hit.m_dir);
    }

    internal static bool CanMove(Character target)
    {
        // Movement is held only while Coffer moves are on, this client owns the target and its
        // recoil deadline has not passed.
        return !CofferLid.MovesOn || !Victims.TryGetValue(target, out Victim victim)
            || Time.time >= victim.RecoilUntil || !target.m_nview.IsOwner();
    }

    internal static void End(HitData? hit, Receipt? receipt)
    {
        if (receipt != null) Receipts.Remove(hit!);
    }

    private sealed class Victim
    {
        internal float RecoilUntil = float.NegativeInfinity;

        private readonly (ZDOID Source, short Strike, float Until)[] _receipts
            = new (ZDOID, short, float)[16];
        private int _next;

        /// <summary>
        /// A match on source and strike inside its 2 s window is a repeat; otherwise the oldest of
        /// the 16 slots is overwritten, so the 17th new strike replaces the 1st. Empty slots have
        /// Until 0 and never match.
        /// </summary>
        internal bool First(ZDOID source, short strike, float now)
        {
            foreach (var receipt in _receipts)
                if (receipt.Source == source && receipt.Strike == strike && now < receipt.Until)
                    return false;
            _receipts[_next] = (source, strike, now + 2f);
            _next = (_next + 1) % _receipts.Length;
            return true;
        }
    }

    internal sealed class Receipt
    {
        internal CofferLid Lurker = null!;
        internal Character Source = null!;
        internal CofferMoveRules.LidMove Move;
        internal bool Damaged;
        internal bool Blocked;
    }
}
