// Stand-in for the game's SE_Poison status effect (the host game is not here).
using System.Runtime.CompilerServices;

public class SE_Poison : StatusEffect
{
    public float m_damageInterval = 1f, m_baseTTL = 2f, m_TTLPerDamagePlayer = 2f, m_TTLPerDamage = 2f, m_TTLPower = 0.5f;
    public float m_timer;
    public float m_damageLeft, m_damagePerHit;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void UpdateStatusEffect(float dt)
    {
        base.UpdateStatusEffect(dt);
        m_timer -= dt;
        if (m_timer > 0f || m_damageLeft <= 0f) return;
        m_timer = m_damageInterval;
        HitData hit = new HitData();
        hit.m_point = m_character.GetCenterPoint();
        hit.m_damage.m_poison = System.Math.Min(m_damagePerHit, m_damageLeft);
        hit.m_hitType = HitData.HitType.Poisoned;
        m_damageLeft -= hit.m_damage.m_poison;
        m_character.ApplyDamage(hit, true, false);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddDamage(float damage)
    {
        if (damage < m_damageLeft) return;
        m_damageLeft = damage;
        float perDamage = m_character != null && m_character.IsPlayer() ? m_TTLPerDamagePlayer : m_TTLPerDamage;
        m_ttl = m_baseTTL + (float)System.Math.Pow(damage * perDamage, m_TTLPower);
        int ticks = (int)(m_ttl / m_damageInterval);
        m_damagePerHit = m_damageLeft / System.Math.Max(1, ticks);
        ResetTime();
    }
}
