// Stand-in for the game's SE_Burning status effect (the host game is not here).
using System.Runtime.CompilerServices;

public class SE_Burning : StatusEffect
{
    public float m_damageInterval = 1f;
    public float m_timer;
    public float m_fireDamageLeft, m_fireDamagePerHit, m_spiritDamageLeft, m_spiritDamagePerHit;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void UpdateStatusEffect(float dt)
    {
        base.UpdateStatusEffect(dt);
        m_timer -= dt;
        if (m_timer > 0f) return;
        m_timer = m_damageInterval;
        HitData hit = new HitData();
        hit.m_point = m_character.GetCenterPoint();
        hit.m_damage.m_fire = System.Math.Min(m_fireDamagePerHit, m_fireDamageLeft);
        hit.m_damage.m_spirit = System.Math.Min(m_spiritDamagePerHit, m_spiritDamageLeft);
        hit.m_hitType = HitData.HitType.Burning;
        m_fireDamageLeft -= hit.m_damage.m_fire;
        m_spiritDamageLeft -= hit.m_damage.m_spirit;
        m_character.ApplyDamage(hit, true, false);
    }

    public override bool IsDone() => m_fireDamageLeft <= 0f && m_spiritDamageLeft <= 0f || base.IsDone();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool AddFireDamage(float damage)
    {
        if (damage <= 0f) return false;
        int ticks = (int)(m_ttl / m_damageInterval);
        m_fireDamageLeft += damage;
        m_fireDamagePerHit = m_fireDamageLeft / System.Math.Max(1, ticks);
        ResetTime();
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool AddSpiritDamage(float damage)
    {
        if (damage <= 0f) return false;
        int ticks = (int)(m_ttl / m_damageInterval);
        m_spiritDamageLeft += damage;
        m_spiritDamagePerHit = m_spiritDamageLeft / System.Math.Max(1, ticks);
        ResetTime();
        return true;
    }
}
