// Stand-in for the game's Humanoid class (the host game is not here).
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Humanoid : Character
{
    [Serializable]
    public class ItemSet
    {
        public string m_name = "";
        public GameObject[] m_items = new GameObject[0];
    }

    public GameObject[] m_defaultItems = new GameObject[0];
    public GameObject[] m_randomWeapon = new GameObject[0];
    public GameObject[] m_randomArmor = new GameObject[0];
    public GameObject[] m_randomShield = new GameObject[0];
    public ItemSet[] m_randomSets = new ItemSet[0];
    public ItemDrop m_unarmedWeapon;
    public Inventory m_inventory = new Inventory("Inventory", null, 8, 4);
    public ItemDrop.ItemData m_rightItem, m_leftItem, m_chestItem, m_legItem, m_helmetItem, m_shoulderItem, m_utilityItem;
    public VisEquipment m_visEquipment;
    public CharacterAnimEvent m_animEvent;
    public Attack m_currentAttack;
    public Attack m_previousAttack;
    public bool m_currentAttackIsSecondary;
    public float m_lastCombatTimer = 999f;
    public float m_timeSinceLastAttack = 999f;
    public bool m_blocking;

    public override void Awake()
    {
        base.Awake();
        m_visEquipment = GetComponent<VisEquipment>();
        m_animEvent = GetComponentInChildren<CharacterAnimEvent>();
        GiveDefaultItems();
    }

    /// <summary>
    /// Ignores m_randomArmor, which the game also draws from, and equips only the first weapon
    /// through GiveItem, while the game equips each non-weapon item it gives.
    /// </summary>
    public void GiveDefaultItems()
    {
        foreach (GameObject prefab in m_defaultItems) GiveItem(prefab);
        if (m_randomWeapon.Length > 0) GiveItem(m_randomWeapon[UnityEngine.Random.Range(0, m_randomWeapon.Length)]);
        if (m_randomShield.Length > 0) GiveItem(m_randomShield[UnityEngine.Random.Range(0, m_randomShield.Length)]);
        if (m_randomSets.Length > 0)
            foreach (GameObject prefab in m_randomSets[UnityEngine.Random.Range(0, m_randomSets.Length)].m_items) GiveItem(prefab);
    }

    public void GiveItem(GameObject prefab)
    {
        ItemDrop drop = prefab == null ? null : prefab.GetComponent<ItemDrop>();
        if (drop == null) return;
        ItemDrop.ItemData item = drop.m_itemData.Clone();
        item.m_dropPrefab = prefab;
        m_inventory.AddItem(item);
        if (item.IsWeapon() && m_rightItem == null) m_rightItem = item;
    }

    public Inventory GetInventory() => m_inventory;

    public new ItemDrop.ItemData GetCurrentWeapon()
    {
        if (m_rightItem != null && m_rightItem.IsWeapon()) return m_rightItem;
        if (m_leftItem != null && m_leftItem.IsWeapon()) return m_leftItem;
        return m_unarmedWeapon != null ? m_unarmedWeapon.m_itemData : null;
    }

    /// <summary>
    /// Sets only the right hand for weapons, plus the flag, and ignores triggerEquipEffects; the
    /// game fills the slot for the item type, unequips what it replaces and plays equip effects.
    /// </summary>
    public bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null) return false;
        if (item.IsWeapon()) m_rightItem = item;
        item.m_equipped = true;
        return true;
    }
    public void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null) return;
        if (m_rightItem == item) m_rightItem = null;
        if (m_leftItem == item) m_leftItem = null;
        item.m_equipped = false;
    }
    /// <summary>
    /// Clears only the two hands; the game's version also empties the armor and utility slots.
    /// </summary>
    public void UnequipAllItems() { UnequipItem(m_rightItem); UnequipItem(m_leftItem); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool EquipBestWeapon(Character targetCreature, StaticTarget targetStatic, Character hurtFriend, Character friend)
    {
        // A weapon whose angle check holds for the target in its range (outside its angle when inverted) and that
        // is prioritized for it comes first, then a prioritized weapon, then the first one.
        ItemDrop.ItemData best = null;
        foreach (ItemDrop.ItemData item in m_inventory.GetAllItems())
        {
            if (!item.IsWeapon()) continue;
            Vector3 to = targetCreature != null ? targetCreature.transform.position - transform.position : Vector3.zero;
            to.y = 0f;
            bool angle = targetCreature != null && to.magnitude - targetCreature.GetRadius() <= item.m_shared.m_aiAttackRange
                && (Vector3.Angle(transform.forward, to) <= item.m_shared.m_aiAttackMaxAngle) != item.m_shared.m_aiInvertAngleCheck;
            if (angle && item.m_shared.m_aiPrioritizedIfAngleCheckValid) { best = item; break; }
            if (best == null || item.m_shared.m_aiPrioritized && !best.m_shared.m_aiPrioritized) best = item;
        }
        return best != null && EquipItem(best);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override bool StartAttack(Character target, bool secondaryAttack)
    {
        if (InAttack() || IsDead() || IsStaggering()) return false;
        ItemDrop.ItemData weapon = GetCurrentWeapon();
        if (weapon == null) return false;
        Attack attack = (secondaryAttack ? weapon.m_shared.m_secondaryAttack : weapon.m_shared.m_attack)?.Clone();
        if (attack == null) return false;
        if (!attack.Start(this, m_body, m_zanim, null, m_visEquipment, weapon, m_previousAttack, m_timeSinceLastAttack, 1f)) return false;
        m_currentAttack = attack;
        m_currentAttackIsSecondary = secondaryAttack;
        m_lastCombatTimer = 0f;
        m_timeSinceLastAttack = 0f;
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnAttackTrigger()
    {
        if (m_currentAttack == null) return;
        m_currentAttack.OnAttackTrigger();
        m_previousAttack = m_currentAttack;
        m_currentAttack = null;
    }

    public override bool InAttack() => m_currentAttack != null;
    public bool HaveQueuedChain() => false;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetTimeSinceLastAttack() => m_timeSinceLastAttack;

    public override void Update()
    {
        // The attack animation's hit event: the trigger comes on the frame after the start.
        if (m_currentAttack != null) OnAttackTrigger();
        m_timeSinceLastAttack += Time.deltaTime;
        m_lastCombatTimer += Time.deltaTime;
        base.Update();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override float GetAttackSpeedFactorMovement()
    {
        if (!InAttack() || m_currentAttack == null) return 1f;
        return m_currentAttack.m_speedFactor;
    }

    public override bool IsBlocking() => m_blocking;
    public ItemDrop.ItemData GetCurrentBlocker() => m_leftItem != null ? m_leftItem : GetCurrentWeapon();

    /// <summary>
    /// Blocks whenever called, with skill factor fixed at 1 and no stamina cost, unlike the game,
    /// which also checks hit direction and stamina. Example: block power 10 becomes 15, so 20
    /// blockable damage is scaled to 5 and the call returns false.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool BlockAttack(HitData hit, Character attacker)
    {
        ItemDrop.ItemData shield = m_leftItem ?? GetCurrentWeapon();
        if (shield == null) return false;
        float block = shield.GetBlockPower(1f);
        float damage = hit.GetTotalBlockableDamage();
        hit.BlockDamage(block);
        return damage <= block;
    }

    public bool HavePrimaryAttack() { ItemDrop.ItemData w = GetCurrentWeapon(); return w != null && w.HavePrimaryAttack(); }
    public bool HaveSecondaryAttack() { ItemDrop.ItemData w = GetCurrentWeapon(); return w != null && w.HaveSecondaryAttack(); }
}
