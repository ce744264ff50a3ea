// Stand-in for the game's MonsterAI class (the host game is not here).
using System.Runtime.CompilerServices;
using UnityEngine;

public class MonsterAI : BaseAI
{
    /// <summary>
    /// The circling and hunting fields are read nowhere in this stub, unlike the game, where the AI
    /// circles its target and hunts players with them.
    /// </summary>
    public float m_circleTargetInterval, m_circleTargetDuration = 5f, m_circleTargetDistance = 10f;
    public bool m_attackPlayerObjects = true, m_enableHuntPlayer;
    public float m_minAttackInterval;
    public Character m_targetCreature;
    public StaticTarget m_targetStatic;
    public Vector3 m_lastKnownTargetPos = Vector3.zero;
    public float m_timeSinceSensedTargetCreature;
    public float m_timeSinceAttacking;
    public float m_updateTargetTimer;
    public GameObject m_follow;
    public bool m_beenAtLastPos;

    /// <summary>
    /// This loop only targets, flees, follows and attacks, unlike the game's UpdateAI, which also
    /// handles sleeping, circling and hunting.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override bool UpdateAI(float dt)
    {
        if (!base.UpdateAI(dt)) return false;
        m_timeSinceAttacking += dt;
        Humanoid humanoid = m_character as Humanoid;
        UpdateTarget(humanoid, dt, out bool canHearTarget, out bool canSeeTarget);
        if (m_fleeIfLowHealth > 0f && m_character.GetHealthPercentage() < m_fleeIfLowHealth && m_timeSinceHurt < m_fleeTimeSinceHurt && m_targetCreature != null)
        {
            Flee(dt, m_targetCreature.transform.position);
            return true;
        }
        if (m_targetCreature == null)
        {
            if (m_follow != null) MoveTo(dt, m_follow.transform.position, 3f, false);
            else StopMoving();
            return true;
        }
        ItemDrop.ItemData weapon = humanoid != null ? humanoid.GetCurrentWeapon() : null;
        if (humanoid != null && !humanoid.InAttack()) { humanoid.EquipBestWeapon(m_targetCreature, m_targetStatic, null, null); weapon = humanoid.GetCurrentWeapon(); }
        float range = weapon != null ? weapon.m_shared.m_aiAttackRange : 2f;
        Vector3 targetPos = m_targetCreature.transform.position;
        m_lastKnownTargetPos = targetPos;
        if (MoveTo(dt, targetPos, range, true) || Vector3.Distance(transform.position, targetPos) <= range)
        {
            LookAt(m_targetCreature.GetTopPoint());
            if (weapon != null && CanUseAttack(weapon) && (canSeeTarget || canHearTarget)) DoAttack(m_targetCreature, false);
        }
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateTarget(Humanoid humanoid, float dt, out bool canHearTarget, out bool canSeeTarget)
    {
        canHearTarget = canSeeTarget = false;
        if (m_character.IsTamed() && m_targetCreature != null && !IsEnemy(m_targetCreature)) m_targetCreature = null;
        if (m_targetCreature != null && m_targetCreature.IsDead()) m_targetCreature = null;
        if (m_targetCreature == null)
        {
            float best = float.MaxValue;
            foreach (Character c in Character.GetAllCharacters())
            {
                if (c == m_character || c.IsDead() || !IsEnemy(c)) continue;
                float d = Vector3.Distance(c.transform.position, transform.position);
                if (d < best && (CanSeeTarget(c) || CanHearTarget(c))) { best = d; m_targetCreature = c; }
            }
        }
        if (m_targetCreature == null) { SetTargetInfo(ZDOID.None); return; }
        canHearTarget = CanHearTarget(m_targetCreature);
        canSeeTarget = CanSeeTarget(m_targetCreature);
        if (canHearTarget || canSeeTarget) { m_timeSinceSensedTargetCreature = 0f; SetAlerted(true); }
        else m_timeSinceSensedTargetCreature += dt;
        SetTargetInfo(m_targetCreature.GetZDOID());
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool DoAttack(Character target, bool isFriend)
    {
        Humanoid humanoid = m_character as Humanoid;
        if (humanoid == null) return false;
        ItemDrop.ItemData weapon = humanoid.GetCurrentWeapon();
        if (weapon == null || !CanUseAttack(weapon)) return false;
        bool started = humanoid.StartAttack(target, false);
        if (started) { m_timeSinceAttacking = 0f; weapon.SetLastAIAttackTime(); }
        return started;
    }

    public override Character GetTargetCreature() => m_targetCreature;

    public void SetTarget(Character attacker)
    {
        if (attacker == null || attacker.IsDead()) return;
        m_targetCreature = attacker;
        m_targetStatic = null;
        m_lastKnownTargetPos = attacker.transform.position;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetFollowTarget(GameObject go) { m_follow = go; }
    public GameObject GetFollowTarget() => m_follow;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void MakeTame()
    {
        m_character.SetTamed(true);
        SetAlerted(false);
        m_targetCreature = null;
        m_targetStatic = null;
    }

    public override void OnDamaged(float damage, Character attacker)
    {
        base.OnDamaged(damage, attacker);
        if (attacker != null && m_targetCreature == null && IsEnemy(attacker)) SetTarget(attacker);
    }

}
