// Stand-in for the game's ItemDrop class with its ItemData and SharedData (the host game is not here).
using System;
using UnityEngine;

public class ItemDrop : MonoBehaviour, Hoverable, Interactable
{
    [Serializable]
    public class ItemData
    {
        public enum ItemType { None, Material, Consumable, OneHandedWeapon, Bow, Shield, Helmet, Chest, Ammo = 9, Customization, Legs, Hands, Trophy, TwoHandedWeapon, Torch, Misc, Shoulder, Utility, Tool, Attach_Atgeir, Fish, TwoHandedWeaponLeft, AmmoNonEquipable, Trinket }

        [Serializable]
        public class SharedData
        {
            public string m_name = "";
            public string m_description = "";
            public ItemType m_itemType = ItemType.Misc;
            public ItemType m_attachOverride;
            public Sprite[] m_icons = new Sprite[0];
            public int m_maxStackSize = 1, m_maxQuality = 1;
            public float m_weight = 1f, m_movementModifier;
            public int m_value;
            public bool m_useDurability, m_destroyBroken = true, m_canBeReparied = true;
            public float m_maxDurability = 100f, m_durabilityPerLevel = 50f;
            public float m_armor, m_armorPerLevel;
            public float m_blockPower, m_blockPowerPerLevel, m_deflectionForce;
            public int m_toolTier;
            public HitData.DamageTypes m_damages, m_damagesPerLevel;
            public float m_attackForce = 30f, m_backstabBonus = 4f;
            public bool m_dodgeable, m_blockable;
            public Skills.SkillType m_skillType = Skills.SkillType.Swords;
            public StatusEffect m_attackStatusEffect, m_equipStatusEffect;
            public Attack m_attack = new Attack();
            public Attack m_secondaryAttack = new Attack();
            public float m_aiAttackRange = 2f, m_aiAttackRangeMin, m_aiAttackInterval = 2f, m_aiAttackMaxAngle = 5f;
            public bool m_aiPrioritized, m_aiPrioritizedIfAngleCheckValid, m_aiInvertAngleCheck, m_aiWhenFlying = true, m_aiWhenWalking = true, m_aiWhenSwimming = true;
            public EffectList m_hitEffect = new EffectList(), m_blockEffect = new EffectList(), m_triggerEffect = new EffectList(), m_trailStartEffect = new EffectList();
            public HitData.DamageModifiers m_damageModifiers;
            public short m_hitVariant;
        }

        public int m_stack = 1;
        public float m_durability = 100f;
        public int m_quality = 1;
        public int m_variant;
        public int m_worldLevel;
        public bool m_equipped;
        public bool m_pickedUp;
        public bool m_cheated;
        public long m_crafterID;
        public string m_crafterName = "";
        public float m_lastAttackTime;
        public GameObject m_dropPrefab;
        public GameObject m_lastProjectile;
        public SharedData m_shared = new SharedData();
        public System.Collections.Generic.Dictionary<string, string> m_customData = new System.Collections.Generic.Dictionary<string, string>();

        public ItemData Clone()
        {
            ItemData copy = (ItemData)MemberwiseClone();
            copy.m_customData = new System.Collections.Generic.Dictionary<string, string>(m_customData);
            return copy;
        }

        public bool IsWeapon() => m_shared.m_itemType == ItemType.OneHandedWeapon || m_shared.m_itemType == ItemType.Bow || m_shared.m_itemType == ItemType.TwoHandedWeapon || m_shared.m_itemType == ItemType.TwoHandedWeaponLeft || m_shared.m_itemType == ItemType.Torch;
        /// <summary>
        /// Accepts every type but Material, Misc and Trophy, so Consumable or Fish items pass here;
        /// the game accepts only equipment types such as weapons, armor, shields and ammo.
        /// </summary>
        public bool IsEquipable() => m_shared.m_itemType != ItemType.Material && m_shared.m_itemType != ItemType.Misc && m_shared.m_itemType != ItemType.Trophy;
        public bool HavePrimaryAttack() => m_shared.m_attack != null && !string.IsNullOrEmpty(m_shared.m_attack.m_attackAnimation);
        public bool HaveSecondaryAttack() => m_shared.m_secondaryAttack != null && !string.IsNullOrEmpty(m_shared.m_secondaryAttack.m_attackAnimation);
        public float GetMaxDurability() => m_shared.m_maxDurability + Mathf.Max(0, m_quality - 1) * m_shared.m_durabilityPerLevel;
        public float GetArmor() => m_shared.m_armor + Mathf.Max(0, m_quality - 1) * m_shared.m_armorPerLevel;
        public float GetBlockPower(float skillFactor) => (m_shared.m_blockPower + Mathf.Max(0, m_quality - 1) * m_shared.m_blockPowerPerLevel) * (1f + skillFactor * 0.5f);
        public float GetWeight() => m_shared.m_weight * m_stack;

        public HitData.DamageTypes GetDamage()
        {
            HitData.DamageTypes damage = m_shared.m_damages.Clone();
            if (m_quality > 1) damage.Add(m_shared.m_damagesPerLevel, m_quality - 1);
            return damage;
        }

        public float m_lastAIAttackTime = -9999f;
        public float GetTimeSinceLastAI() => Time.time - m_lastAIAttackTime;
        public void SetLastAIAttackTime() { m_lastAIAttackTime = Time.time; }
    }

    public ItemData m_itemData = new ItemData();
    public bool m_autoPickup = true, m_autoDestroy = true;
    public Action<ItemDrop> m_onDrop;
    public ZNetView m_nview;

    public virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_itemData.m_dropPrefab == null) m_itemData.m_dropPrefab = gameObject;
    }

    /// <summary>
    /// Writes only stack, quality and variant under plain string keys; the game also stores
    /// durability and crafter data on the ZDO.
    /// </summary>
    public void Save()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        ZDO zdo = m_nview.GetZDO();
        zdo.Set("stack", m_itemData.m_stack);
        zdo.Set("quality", m_itemData.m_quality);
        zdo.Set("variant", m_itemData.m_variant);
    }

    public void SetStack(int stack) { m_itemData.m_stack = Mathf.Clamp(stack, 1, m_itemData.m_shared.m_maxStackSize); }

    public void SetQuality(int quality)
    {
        m_itemData.m_quality = quality;
        transform.localScale = transform.localScale * (1f + (quality - 1) * 0.1f);
    }

    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        if (item.m_dropPrefab == null) return null;
        ItemDrop drop = UnityEngine.Object.Instantiate(item.m_dropPrefab, position, rotation).GetComponent<ItemDrop>();
        if (drop == null) return null;
        drop.m_itemData = item.Clone();
        if (amount > 0) drop.m_itemData.m_stack = amount;
        drop.m_onDrop?.Invoke(drop);
        return drop;
    }

    public string GetHoverText() => GetHoverName() + (m_itemData.m_stack > 1 ? " x" + m_itemData.m_stack : "");
    public string GetHoverName() => Localization.instance != null ? Localization.instance.Localize(m_itemData.m_shared.m_name) : m_itemData.m_shared.m_name;
    /// <summary>
    /// Puts this very item into the user's inventory and ignores alt; the game routes pickup
    /// through the character's Pickup instead.
    /// </summary>
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || user == null) return false;
        if (!user.GetInventory().AddItem(m_itemData)) return false;
        if (m_nview != null && m_nview.IsValid()) m_nview.Destroy(); else Destroy(gameObject);
        return true;
    }
    public bool UseItem(Humanoid user, ItemData item) => false;
}
