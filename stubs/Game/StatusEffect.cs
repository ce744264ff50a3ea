// Stand-in for the game's StatusEffect class (the host game is not here).
using UnityEngine;

public class StatusEffect : ScriptableObject
{
    public string m_name = "";
    public string m_category = "";
    public string m_tooltip = "";
    public Sprite m_icon;
    public float m_ttl;
    public EffectList m_startEffects = new EffectList(), m_stopEffects = new EffectList();
    public float m_time;
    public Character m_character;
    public int m_nameHash;

    public int NameHash()
    {
        if (m_nameHash == 0) m_nameHash = name.GetStableHashCode();
        return m_nameHash;
    }

    public StatusEffect Clone()
    {
        NameHash();
        StatusEffect clone = Instantiate(this);
        clone.name = name;
        return clone;
    }

    public virtual bool CanAdd(Character character) => true;

    public virtual void Setup(Character character)
    {
        m_character = character;
        TriggerStartEffects();
    }

    public void TriggerStartEffects() => m_startEffects?.Create(m_character.GetCenterPoint(), m_character.transform.rotation, m_character.transform);

    public virtual void UpdateStatusEffect(float dt) { m_time += dt; }
    public virtual bool IsDone() => m_ttl > 0f && m_time > m_ttl;
    /// <summary>
    /// Stop only plays the stop effects here, while the game also removes the start effects that
    /// Setup created.
    /// </summary>
    public virtual void Stop() { m_stopEffects?.Create(m_character.transform.position, m_character.transform.rotation); }
    public virtual void ResetTime() { m_time = 0f; }
    public float GetDuration() => m_ttl;
    public void SetDuration(float duration) { m_ttl = duration; }
    public float GetRemaningTime() => m_ttl - m_time;
    public virtual void SetLevel(int itemLevel, float skillLevel) { }
    public virtual void ModifyAttack(Skills.SkillType skill, ref HitData hitData) { }
    public virtual void ModifySpeed(float baseSpeed, ref float speed, Character character, Vector3 dir) { }
    public virtual void ModifyHealthRegen(ref float regenMultiplier) { }
    public virtual void ModifyStaminaRegen(ref float staminaRegen) { }
    public virtual void ModifyEitrRegen(ref float eitrRegen) { }
    public virtual void OnDamaged(HitData hit, Character attacker) { }
}
