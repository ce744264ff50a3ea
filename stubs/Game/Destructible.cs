// Stand-in for the game's Destructible class (the host game is not here).
using System.Runtime.CompilerServices;
using UnityEngine;

public class Destructible : MonoBehaviour, IDestructible
{
    public DestructibleType m_destructibleType = DestructibleType.Default;
    public float m_health = 1f;
    public HitData.DamageModifiers m_damages;
    public int m_minToolTier;
    public GameObject m_spawnWhenDestroyed;
    public EffectList m_hitEffect = new EffectList(), m_destroyedEffect = new EffectList();
    public ZNetView m_nview;
    public bool m_destroyed;

    public void Awake() { m_nview = GetComponent<ZNetView>(); }

    public DestructibleType GetDestructibleType() => m_destructibleType;

    public void Damage(HitData hit)
    {
        if (m_destroyed) return;
        // The hit is applied locally with sender 0, whereas the game sends it through the network
        // view as an RPC.
        RPC_Damage(0L, hit);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_Damage(long sender, HitData hit)
    {
        if (m_destroyed || m_nview != null && m_nview.IsValid() && !m_nview.IsOwner()) return;
        hit.ApplyResistance(m_damages, out HitData.DamageModifier mod);
        float damage = hit.GetTotalDamage();
        if (hit.m_toolTier < m_minToolTier) damage = 0f;
        m_hitEffect?.Create(hit.m_point, Quaternion.identity, transform);
        m_health -= damage;
        if (m_health <= 0f) Destroy(hit);
    }

    public void Destroy(HitData hit = null)
    {
        m_destroyed = true;
        m_destroyedEffect?.Create(transform.position, transform.rotation, transform);
        if (m_spawnWhenDestroyed != null) Instantiate(m_spawnWhenDestroyed, transform.position, transform.rotation);
        if (m_nview != null && m_nview.IsValid()) m_nview.Destroy(); else Object.Destroy(gameObject);
    }
}
