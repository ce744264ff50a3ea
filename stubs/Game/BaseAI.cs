// Stand-in for the game's BaseAI class (the host game is not here).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class BaseAI : MonoBehaviour
{
    public static readonly List<BaseAI> m_instances = new List<BaseAI>();
    public static List<BaseAI> BaseAIInstances => m_instances;

    public float m_viewRange = 50f, m_viewAngle = 90f, m_hearRange = 9999f, m_alertRange = 9999f;
    public bool m_flee, m_avoidFire, m_afraidOfFire, m_avoidWater = true, m_aggravatable, m_passiveAggresive;
    public float m_jumpInterval, m_randomCircleInterval = 2f, m_idleSoundInterval = 5f;
    public float m_lastFindPathTime;
    public float m_fleeTimeSinceHurt = 20f, m_fleeIfLowHealth, m_fleeIfHurtWhenTargetCantBeReached = 1f;
    public Character m_character;
    public ZNetView m_nview;
    public Rigidbody m_body;
    public bool m_alerted;
    public float m_timeSinceHurt = 99999f;
    public Character m_lastAttacker;
    public Vector3 m_spawnPoint;

    public virtual void Awake()
    {
        m_instances.Add(this);
        m_character = GetComponent<Character>();
        m_nview = GetComponent<ZNetView>();
        m_body = GetComponent<Rigidbody>();
        m_spawnPoint = transform.position;
    }

    public virtual void OnDestroy() { m_instances.Remove(this); }

    public virtual void Update()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        if (m_character != null && m_character.IsDead()) return;
        UpdateAI(Time.deltaTime);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual bool UpdateAI(float dt)
    {
        m_timeSinceHurt += dt;
        return true;
    }

    public virtual void OnDamaged(float damage, Character attacker)
    {
        m_timeSinceHurt = 0f;
        m_lastAttacker = attacker;
        Alert();
    }

    public virtual Character GetTargetCreature() => null;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool IsEnemy(Character a, Character b)
    {
        if (a == null || b == null || a == b) return false;
        Character.Faction fa = a.GetFaction(), fb = b.GetFaction();
        bool ta = a.IsTamed(), tb = b.IsTamed();
        if (ta && tb) return false;
        if (ta || tb) return (ta ? b : a).IsMonsterFaction(0f);
        if (fa == fb) return false;
        if (fa == Character.Faction.AnimalsVeg || fb == Character.Faction.AnimalsVeg) return false;
        if (fa == Character.Faction.Dverger || fb == Character.Faction.Dverger)
        {
            BaseAI ai = (fa == Character.Faction.Dverger ? a : b).GetBaseAI();
            return ai != null && ai.IsAggravated() && (fa == Character.Faction.Players || fb == Character.Faction.Players);
        }
        return true;
    }

    public bool IsEnemy(Character other) => IsEnemy(m_character, other);

    /// <summary>
    /// Sight here depends on range alone, with no view-angle and no line-of-sight check. The game's
    /// BaseAI also needs the target inside m_viewAngle and unblocked.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CanSeeTarget(Character target)
    {
        if (target == null) return false;
        return Vector3.Distance(target.transform.position, transform.position) <= m_viewRange;
    }

    public bool CanHearTarget(Character target)
    {
        if (target == null) return false;
        return Vector3.Distance(target.transform.position, transform.position) <= m_hearRange;
    }

    public bool CanSenseTarget(Character target) => CanHearTarget(target) || CanSeeTarget(target);

    public bool IsAlerted() => m_alerted;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Alert() { if (!IsAlerted()) SetAlerted(true); }

    public virtual void SetAlerted(bool alert)
    {
        m_alerted = alert;
        if (m_nview != null && m_nview.IsValid() && m_nview.IsOwner()) m_nview.GetZDO().Set(ZDOVars.s_alert, alert);
    }

    /// <summary>
    /// Always false here, so the Dverger branch of IsEnemy never makes them enemies of players. The
    /// game's BaseAI reads an aggravated flag instead.
    /// </summary>
    public bool IsAggravated() => false;
    public virtual bool IsSleeping() => false;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool HuntPlayer() => false;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Flee(float dt, Vector3 from)
    {
        Vector3 away = transform.position - from; away.y = 0f;
        if (away == Vector3.zero) away = Vector3.forward;
        if (m_character != null) m_character.SetMoveDir(away.normalized);
        return true;
    }

    /// <summary>
    /// Heads in a straight line toward the point with no pathfinding, unlike the game's BaseAI,
    /// which moves along a found path.
    /// </summary>
    public bool MoveTo(float dt, Vector3 point, float dist, bool run)
    {
        Vector3 delta = point - transform.position; delta.y = 0f;
        if (delta.magnitude <= dist) { StopMoving(); return true; }
        if (m_character != null) m_character.SetMoveDir(delta.normalized);
        return false;
    }

    public void LookAt(Vector3 point)
    {
        if (m_character != null) m_character.SetLookDir(point - m_character.GetCenterPoint());
    }

    public void StopMoving() { if (m_character != null) m_character.SetMoveDir(Vector3.zero); }

    public ZDOID m_targetInfo = ZDOID.None;
    public void SetTargetInfo(ZDOID targetID) { m_targetInfo = targetID; }

    public bool CanUseAttack(ItemDrop.ItemData item) => item != null && item.m_shared.m_aiAttackInterval <= item.GetTimeSinceLastAI();

    public float GetTimeSinceHurt() => m_timeSinceHurt;
}
