// Stand-in for the game's Attack class (the host game is not here).
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

[Serializable]
public class Attack
{
    public enum AttackType { Horizontal, Vertical, Projectile, None, Area, TriggerProjectile }

    public static int m_attackMask, m_attackMaskTerrain, m_attackMaskCharacters, m_harvestRayMask, m_snowShovelRayMask;

    public AttackType m_attackType;
    public string m_attackAnimation = "";
    public float m_attackRange = 1.5f, m_attackHeight = 0.6f, m_attackAngle = 90f, m_attackRayWidth, m_maxYAngle;
    public bool m_hitTerrain = true, m_hitThroughWalls, m_multiHit = true, m_lowerDamagePerHit = true;
    public float m_damageMultiplier = 1f, m_staggerMultiplier = 1f, m_forceMultiplier = 1f, m_speedFactor = 0.2f;
    public EffectList m_hitEffect = new EffectList(), m_startEffect = new EffectList(), m_triggerEffect = new EffectList();
    public GameObject m_attackProjectile;
    public float m_projectileVel = 10f;
    public int m_projectiles = 1, m_projectileBursts = 1;
    public Humanoid m_character;
    public BaseAI m_baseAI;
    public Rigidbody m_body;
    public ZSyncAnimation m_zanim;
    public CharacterAnimEvent m_animEvent;
    public VisEquipment m_visEquipment;
    public ItemDrop.ItemData m_weapon;
    public float m_attackDrawPercentage;
    public bool m_abortAttack;
    public bool m_destroyPreviousProjectile, m_perBurstResourceUsage;

    public Attack Clone() => (Attack)MemberwiseClone();
    public ItemDrop.ItemData GetWeapon() => m_weapon;

    /// <summary>
    /// Always returns true and starts the attack without checking stamina, eitr or ammo. The game's
    /// Attack.Start returns false when the attack cannot be paid for.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Start(Humanoid character, Rigidbody body, ZSyncAnimation zanim, CharacterAnimEvent animEvent, VisEquipment visEquipment, ItemDrop.ItemData weapon, Attack previousAttack, float timeSinceLastAttack, float attackDrawPercentage)
    {
        m_character = character;
        m_baseAI = character.GetComponent<BaseAI>();
        m_body = body;
        m_zanim = zanim;
        m_animEvent = animEvent;
        m_visEquipment = visEquipment;
        m_weapon = weapon;
        m_attackDrawPercentage = attackDrawPercentage;
        if (m_zanim != null && m_attackAnimation.Length > 0) m_zanim.SetTrigger(m_attackAnimation);
        m_startEffect?.Create(character.transform.position, character.transform.rotation, character.transform);
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnAttackTrigger()
    {
        switch (m_attackType)
        {
            case AttackType.Horizontal: case AttackType.Vertical: DoMeleeAttack(); break;
            case AttackType.Area: DoAreaAttack(); break;
            case AttackType.Projectile: case AttackType.TriggerProjectile: FireProjectileBurst(); break;
            default: DoNonAttack(); break;
        }
    }

    private HitData MakeHit(Vector3 point, Vector3 dir)
    {
        HitData hit = new HitData();
        hit.m_toolTier = (short)m_weapon.m_shared.m_toolTier;
        hit.m_statusEffectHash = m_weapon.m_shared.m_attackStatusEffect != null ? m_weapon.m_shared.m_attackStatusEffect.NameHash() : 0;
        hit.m_pushForce = m_weapon.m_shared.m_attackForce * m_forceMultiplier;
        hit.m_backstabBonus = m_weapon.m_shared.m_backstabBonus;
        hit.m_staggerMultiplier = m_staggerMultiplier;
        hit.m_dodgeable = m_weapon.m_shared.m_dodgeable;
        hit.m_blockable = m_weapon.m_shared.m_blockable;
        hit.m_skill = m_weapon.m_shared.m_skillType;
        hit.m_damage = m_weapon.GetDamage();
        hit.m_point = point;
        hit.m_dir = dir;
        hit.m_hitType = m_character.IsPlayer() ? HitData.HitType.PlayerHit : HitData.HitType.EnemyHit;
        hit.SetAttacker(m_character);
        hit.m_damage.Modify(m_damageMultiplier);
        m_character.GetSEMan().ModifyAttack(m_weapon.m_shared.m_skillType, ref hit);
        return hit;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DoMeleeAttack()
    {
        if (m_character == null || m_weapon == null) return;
        Vector3 origin = m_character.transform.position + Vector3.up * m_attackHeight;
        Vector3 forward = m_character.transform.forward;
        // Targets are every other living Character within range and inside the attack arc, with no
        // ray or sphere cast. Walls therefore never stop the hit, and objects that are not
        // characters are never hit. The game's melee attack sweeps physics casts along the swing.
        foreach (Character target in Character.GetAllCharacters().ToArray())
        {
            IDestructible destructible = target;
            if (target == m_character || destructible is Character && (destructible as Character).IsDead()) continue;
            Vector3 delta = target.GetCenterPoint() - origin;
            if (delta.magnitude > m_attackRange + target.GetRadius()) continue;
            Vector3 flat = delta; flat.y = 0f;
            if (flat != Vector3.zero && Vector3.Angle(forward, flat) > m_attackAngle * 0.5f) continue;
            if (!m_character.IsPlayer() && !BaseAI.IsEnemy(m_character, target)) continue;
            HitData hit = MakeHit(target.GetCenterPoint(), delta.normalized);
            m_hitEffect?.Create(hit.m_point, Quaternion.identity);
            target.Damage(hit);
            if (!m_multiHit) break;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DoAreaAttack()
    {
        if (m_character == null || m_weapon == null) return;
        Vector3 center = m_character.transform.position + m_character.transform.forward * m_attackRange * 0.5f;
        foreach (Character target in Character.GetAllCharacters().ToArray())
        {
            if (target == m_character || target.IsDead() || !BaseAI.IsEnemy(m_character, target)) continue;
            if (Vector3.Distance(target.transform.position, center) > m_attackRange) continue;
            HitData hit = MakeHit(target.GetCenterPoint(), (target.transform.position - center).normalized);
            target.Damage(hit);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FireProjectileBurst()
    {
        if (m_character == null || m_weapon == null) return;
        GameObject prefab = m_attackProjectile != null ? m_attackProjectile : m_weapon.m_shared.m_attack?.m_attackProjectile;
        if (prefab == null) return;
        Vector3 origin = m_character.GetCenterPoint() + m_character.transform.forward * 0.5f;
        Vector3 dir = m_character.transform.forward;
        for (int i = 0; i < m_projectiles; i++)
        {
            GameObject go = UnityEngine.Object.Instantiate(prefab, origin, Quaternion.LookRotation(dir));
            Projectile projectile = go.GetComponent<Projectile>();
            if (projectile != null) projectile.Setup(m_character, dir * m_projectileVel, -1f, MakeHit(origin, dir), m_weapon, m_weapon);
            if (m_destroyPreviousProjectile && m_weapon.m_lastProjectile != null) UnityEngine.Object.Destroy(m_weapon.m_lastProjectile);
            m_weapon.m_lastProjectile = go;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DoNonAttack() { }

    public void Stop() { m_abortAttack = true; }
    public void Abort() { m_abortAttack = true; }
    /// <summary>
    /// Always true, so an attack counts as finished at once, where the game's Attack reports done
    /// only once the attack has played out.
    /// </summary>
    public bool IsDone() => true;
}
