// Stand-in for the game's Projectile class (the host game is not here).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Projectile : MonoBehaviour
{
    public HitData.DamageTypes m_damage;
    public float m_aoe;
    public bool m_dodgeable, m_blockable, m_canHitWater, m_hitMidFlight, m_onlyStopOnTerrain, m_stayAfterHitStatic, m_stayAfterHitDynamic;
    public bool m_attachToRigidBody, m_attachToClosestBone, m_bounce, m_respawnItemOnHit;
    public float m_rotateVisual, m_rotateVisualY, m_rotateVisualZ;
    public float m_attackForce, m_backstabBonus = 4f, m_gravity, m_ttl = 4f, m_rayRadius;
    public string m_statusEffect = "";
    public GameObject m_visual;
    public GameObject m_spawnOnHit;
    public List<GameObject> m_randomSpawnOnHit = new List<GameObject>();
    public bool m_spawnOnTtl;
    public EffectList m_hitEffects = new EffectList();
    public ZNetView m_nview;
    public Character m_owner;
    public Vector3 m_vel = Vector3.zero;
    public HitData m_originalHitData;
    public ItemDrop.ItemData m_weapon, m_ammo;
    public bool m_didHit;
    public bool m_canChangeVisuals = true;
    public System.Action<Collider, Vector3, bool> m_onHit;

    public void Awake() { m_nview = GetComponent<ZNetView>(); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo)
    {
        m_owner = owner;
        m_vel = velocity;
        m_originalHitData = hitData;
        m_weapon = item;
        m_ammo = ammo;
        if (hitData != null)
        {
            m_damage = hitData.m_damage;
            m_blockable = hitData.m_blockable;
            m_dodgeable = hitData.m_dodgeable;
            m_attackForce = hitData.m_pushForce;
            m_backstabBonus = hitData.m_backstabBonus;
        }
    }

    public void Update()
    {
        if (m_didHit || m_nview != null && m_nview.IsValid() && !m_nview.IsOwner()) return;
        float dt = Time.deltaTime;
        m_vel += Vector3.down * m_gravity * dt;
        Vector3 from = transform.position;
        transform.position += m_vel * dt;
        m_ttl -= dt;
        // A character is hit where this frame's path comes nearest its upright body, feet to top.
        Vector3 step = transform.position - from;
        float across = step.x * step.x + step.z * step.z;
        // Only characters are tested here; the game's projectiles also stop on terrain and built
        // pieces.
        foreach (Character c in Character.GetAllCharacters().ToArray())
        {
            if (c == m_owner || c.IsDead()) continue;
            Vector3 body = c.transform.position;
            float t = across > 0f ? Mathf.Clamp01(((body.x - from.x) * step.x + (body.z - from.z) * step.z) / across) : 1f;
            Vector3 point = from + step * t;
            float height = point.y - body.y;
            if (Utils.DistanceXZ(point, body) <= c.GetRadius() + m_rayRadius + 0.1f && height >= -m_rayRadius && height <= c.GetHeight() + m_rayRadius)
            {
                transform.position = point;
                OnHit(c.GetCollider(), point, false, -m_vel.normalized);
                return;
            }
        }
        if (m_ttl <= 0f)
        {
            if (m_spawnOnTtl) SpawnOnHit(null, null, -m_vel.normalized);
            Remove();
        }
    }

    public static GameObject FindHitObject(Collider collider)
    {
        if (collider == null) return null;
        IDestructible destructible = collider.gameObject.GetComponentInParent<IDestructible>();
        if (destructible is Component component) return component.gameObject;
        return collider.attachedRigidbody != null ? collider.attachedRigidbody.gameObject : collider.gameObject;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnHit(Collider collider, Vector3 hitPoint, bool water, Vector3 normal)
    {
        GameObject target = FindHitObject(collider);
        m_didHit = true;
        m_onHit?.Invoke(collider, hitPoint, water);
        IDestructible destructible = target == null ? null : target.GetComponent<IDestructible>();
        if (destructible != null)
        {
            HitData hit = new HitData();
            hit.m_hitCollider = collider;
            hit.m_damage = m_damage;
            hit.m_pushForce = m_attackForce;
            hit.m_backstabBonus = m_backstabBonus;
            hit.m_point = hitPoint;
            hit.m_dir = m_vel.normalized;
            hit.m_dodgeable = m_dodgeable;
            hit.m_blockable = m_blockable;
            hit.m_ranged = true;
            hit.m_statusEffectHash = string.IsNullOrEmpty(m_statusEffect) ? 0 : m_statusEffect.GetStableHashCode();
            hit.m_hitType = m_owner != null && m_owner.IsPlayer() ? HitData.HitType.PlayerHit : HitData.HitType.EnemyHit;
            hit.SetAttacker(m_owner);
            destructible.Damage(hit);
        }
        m_hitEffects?.Create(hitPoint, Quaternion.identity);
        SpawnOnHit(target, collider, normal);
        Remove();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SpawnOnHit(GameObject go, Collider collider, Vector3 normal)
    {
        GameObject prefab = m_spawnOnHit;
        if (prefab == null && m_randomSpawnOnHit != null && m_randomSpawnOnHit.Count > 0) prefab = m_randomSpawnOnHit[Random.Range(0, m_randomSpawnOnHit.Count)];
        if (prefab == null) return;
        GameObject spawned = Instantiate(prefab, transform.position, Quaternion.identity);
        Aoe aoe = spawned.GetComponentInChildren<Aoe>();
        if (aoe != null) aoe.Setup(m_owner, m_vel, m_attackForce, m_originalHitData, m_weapon, m_ammo);
    }

    private void Remove()
    {
        if (m_nview != null && m_nview.IsValid()) m_nview.Destroy(); else Destroy(gameObject);
    }
}
