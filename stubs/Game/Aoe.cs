// Stand-in for the game's Aoe (area damage) class (the host game is not here).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Aoe : MonoBehaviour
{
    public HitData.DamageTypes m_damage, m_damagePerLevel;
    public float m_radius = 4f, m_ttl = 4f, m_hitInterval = 1f, m_attackForce;
    public bool m_hitOwner, m_hitFriendly = true, m_hitEnemy = true, m_dodgeable, m_blockable;
    public string m_statusEffect = "";
    public int m_toolTier;
    public EffectList m_hitEffects = new EffectList();
    public Character m_owner;
    public int m_level;
    public ZNetView m_nview;
    public float m_hitTimer;
    public HitData m_hitData;
    public bool m_useAttackSettings = true;
    public readonly List<GameObject> m_hitList = new List<GameObject>();

    public void Awake() { m_nview = GetComponentInParent<ZNetView>(); }

    public void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo)
    {
        m_owner = owner;
        m_hitData = hitData;
        if (item != null) m_level = item.m_quality;
    }

    public HitData.DamageTypes GetDamage() => GetDamage(m_level);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public HitData.DamageTypes GetDamage(int itemQuality)
    {
        HitData.DamageTypes damage = m_damage.Clone();
        if (itemQuality > 1) damage.Add(m_damagePerLevel, itemQuality - 1);
        return damage;
    }

    /// <summary>
    /// Runs every rendered frame with Time.deltaTime, where the game's Aoe is stepped on the fixed
    /// physics tick.
    /// </summary>
    public void Update() { CustomFixedUpdate(Time.deltaTime); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CustomFixedUpdate(float fixedDeltaTime)
    {
        if (m_nview != null && m_nview.IsValid() && !m_nview.IsOwner()) return;
        m_hitTimer -= fixedDeltaTime;
        if (m_hitTimer <= 0f)
        {
            m_hitTimer = m_hitInterval;
            m_hitList.Clear();
            // Targets are every Character within m_radius of the centre, so only characters are
            // hit. The game's Aoe instead gathers colliders from a physics overlap and can also
            // hit other destructibles.
            foreach (Character c in Character.GetAllCharacters().ToArray())
                if (Vector3.Distance(c.transform.position, transform.position) <= m_radius) OnHit(c.GetCollider(), c.GetCenterPoint());
        }
        m_ttl -= fixedDeltaTime;
        if (m_ttl <= 0f) Destroy(gameObject);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool OnHit(Collider collider, Vector3 hitPoint)
    {
        GameObject target = Projectile.FindHitObject(collider);
        if (target == null || m_hitList.Contains(target)) return false;
        m_hitList.Add(target);
        Character character = target.GetComponent<Character>();
        if (character != null)
        {
            if (character == m_owner && !m_hitOwner) return false;
            bool enemy = m_owner == null || BaseAI.IsEnemy(m_owner, character);
            if (enemy && !m_hitEnemy || !enemy && !m_hitFriendly) return false;
        }
        IDestructible destructible = target.GetComponent<IDestructible>();
        if (destructible == null) return false;
        HitData hit = new HitData();
        hit.m_hitCollider = collider;
        hit.m_damage = m_useAttackSettings && m_hitData != null ? m_hitData.m_damage : GetDamage();
        hit.m_point = hitPoint;
        hit.m_dir = (hitPoint - transform.position).normalized;
        hit.m_pushForce = m_attackForce;
        hit.m_toolTier = (short)m_toolTier;
        hit.m_dodgeable = m_dodgeable;
        hit.m_blockable = m_blockable;
        hit.m_statusEffectHash = string.IsNullOrEmpty(m_statusEffect) ? 0 : m_statusEffect.GetStableHashCode();
        hit.m_hitType = m_owner != null && m_owner.IsPlayer() ? HitData.HitType.PlayerHit : HitData.HitType.EnemyHit;
        hit.SetAttacker(m_owner);
        destructible.Damage(hit);
        m_hitEffects?.Create(hitPoint, Quaternion.identity);
        return true;
    }
}
