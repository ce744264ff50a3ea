// Stand-in for the game's WearNTear (building piece health) class (the host game is not here).
using System.Runtime.CompilerServices;
using UnityEngine;

public class WearNTear : MonoBehaviour, IDestructible
{
    public float m_health = 100f;
    public HitData.DamageModifiers m_damages;
    public bool m_noRoofWear = true, m_noSupportWear = true;
    public EffectList m_hitEffect = new EffectList(), m_destroyedEffect = new EffectList();
    public ZNetView m_nview;
    /// <summary>
    /// Health left lives in this field rather than in the ZDO as in the game, so it is neither
    /// synced nor saved.
    /// </summary>
    public float m_healthLeft = -1f;

    public void Awake() { m_nview = GetComponent<ZNetView>(); }

    public DestructibleType GetDestructibleType() => DestructibleType.Default;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit)
    {
        if (m_nview != null && !m_nview.IsValid()) return;
        RPC_Damage(0L, hit);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_Damage(long sender, HitData hit)
    {
        if (m_nview != null && m_nview.IsValid() && !m_nview.IsOwner()) return;
        if (m_healthLeft < 0f) m_healthLeft = m_health;
        hit.ApplyResistance(m_damages, out HitData.DamageModifier mod);
        float damage = hit.GetTotalDamage();
        if (damage <= 0f) return;
        m_healthLeft -= damage;
        m_hitEffect?.Create(hit.m_point, Quaternion.identity, transform);
        if (m_healthLeft <= 0f) Remove();
    }

    public float GetHealthPercentage() => m_health > 0f ? Mathf.Clamp01((m_healthLeft < 0f ? m_health : m_healthLeft) / m_health) : 0f;

    public void Remove()
    {
        m_destroyedEffect?.Create(transform.position, transform.rotation, transform);
        if (m_nview != null && m_nview.IsValid()) m_nview.Destroy(); else Object.Destroy(gameObject);
    }
}
