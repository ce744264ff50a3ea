// Stand-in for the game's Player class (the host game is not here).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Player : Humanoid
{
    public static Player m_localPlayer;
    public static readonly List<Player> s_players = new List<Player>();

    public float m_maxStamina = 100f, m_staminaRegen = 5f, m_staminaRegenDelay = 1f;
    public float m_stamina = 100f;
    public float m_staminaRegenTimer;
    public float m_nearFireTimer = 999f;
    public bool m_underRoof;
    public int m_comfortLevel;
    public long m_playerID;
    public string m_playerName = "";
    public Skills m_skills;
    public Dictionary<string, string> m_customData = new Dictionary<string, string>();
    public HashSet<string> m_knownMaterial = new HashSet<string>();
    public HashSet<string> m_trophies = new HashSet<string>();
    public float m_adrenaline;

    public override void Awake()
    {
        base.Awake();
        m_faction = Faction.Players;
        m_skills = GetComponent<Skills>();
        s_players.Add(this);
    }

    public override void OnDestroy()
    {
        s_players.Remove(this);
        if (m_localPlayer == this) m_localPlayer = null;
        base.OnDestroy();
    }

    public void SetLocalPlayer() { m_localPlayer = this; }
    public static List<Player> GetAllPlayers() => s_players;

    public override void Update()
    {
        base.Update();
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        UpdateEnvStatusEffects(Time.deltaTime);
        UpdateStats(Time.deltaTime);
    }

    /// <summary>
    /// Only stamina regenerates here, unlike the game, which also regenerates health and eitr.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateStats(float dt)
    {
        if (IsDead()) return;
        m_staminaRegenTimer -= dt;
        if (m_stamina < m_maxStamina && m_staminaRegenTimer <= 0f)
        {
            float multiplier = 1f;
            m_seman.ModifyStaminaRegen(ref multiplier);
            m_stamina = Mathf.Min(m_maxStamina, m_stamina + m_staminaRegen * multiplier * dt);
        }
    }

    /// <summary>
    /// Only wetness is applied here, and the fire timer is never reset, unlike the game, which also
    /// manages cold, shelter and rested effects.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateEnvStatusEffects(float dt)
    {
        m_nearFireTimer += dt;
        if (EnvMan.IsWet() && !m_underRoof && !m_seman.HaveStatusEffect(SEMan.s_statusEffectWet)) m_seman.AddStatusEffect(SEMan.s_statusEffectWet, true);
    }

    public float GetStamina() => m_stamina;
    public float GetMaxStamina() => m_maxStamina;
    public bool HaveStamina(float amount = 0f) => m_stamina > amount;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void UseStamina(float v)
    {
        if (v <= 0f) return;
        m_stamina = Mathf.Max(0f, m_stamina - v);
        m_staminaRegenTimer = m_staminaRegenDelay;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RaiseSkill(Skills.SkillType skill, float value = 1f)
    {
        if (skill == Skills.SkillType.None) return;
        if (m_skills != null) m_skills.RaiseSkill(skill, value);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public int GetComfortLevel() => m_comfortLevel;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DamageArmorDurability(HitData hit)
    {
        float damage = hit.GetTotalPhysicalDamage() + hit.GetTotalElementalDamage();
        if (damage <= 0f) return;
        ItemDrop.ItemData[] armor = { m_chestItem, m_legItem, m_helmetItem, m_shoulderItem };
        ItemDrop.ItemData item = armor[Random.Range(0, armor.Length)];
        if (item != null && item.m_shared.m_useDurability) item.m_durability = Mathf.Max(0f, item.m_durability - damage);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddAdrenaline(float v) { m_adrenaline += v; }

    public override float GetBodyArmor()
    {
        float armor = 0f;
        foreach (ItemDrop.ItemData item in new[] { m_chestItem, m_legItem, m_helmetItem, m_shoulderItem })
            if (item != null) armor += item.GetArmor();
        return armor;
    }

    public override float GetEquipmentMovementModifier()
    {
        float modifier = 0f;
        foreach (ItemDrop.ItemData item in new[] { m_rightItem, m_leftItem, m_chestItem, m_legItem, m_helmetItem, m_shoulderItem, m_utilityItem })
            if (item != null) modifier += item.m_shared.m_movementModifier;
        return modifier;
    }

    public long GetPlayerID() => m_playerID;
    public string GetPlayerName() => m_playerName;
    public bool IsKnownMaterial(string name) => m_knownMaterial.Contains(name);
    public void AddKnownItem(ItemDrop.ItemData item) { m_knownMaterial.Add(item.m_shared.m_name); if (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Trophy) m_trophies.Add(item.m_dropPrefab != null ? item.m_dropPrefab.name : item.m_shared.m_name); }
    public List<string> GetTrophies() => new List<string>(m_trophies);
    public Skills GetSkills() => m_skills;
}
