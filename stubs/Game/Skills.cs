// Stand-in for the game's Skills class (the host game is not here).
using System.Collections.Generic;
using UnityEngine;

public class Skills : MonoBehaviour
{
    public enum SkillType { None, Swords, Knives, Clubs, Polearms, Spears, Blocking, Axes, Bows, ElementalMagic, BloodMagic, Unarmed = 11, Pickaxes, WoodCutting, Crossbows, Jump = 100, Sneak, Run, Swim, Fishing, Cooking, Farming, Crafting, Dodge, Ride = 110, All = 999 }

    public Dictionary<SkillType, float> m_levels = new Dictionary<SkillType, float>();

    public float GetSkillLevel(SkillType type) => m_levels.TryGetValue(type, out float v) ? v : 0f;
    public float GetSkillFactor(SkillType type) => Mathf.Clamp01(GetSkillLevel(type) / 100f);
    /// <summary>
    /// Adds the factor straight onto the level, unlike the game's gradual progress toward each next
    /// level.
    /// </summary>
    public void RaiseSkill(SkillType type, float factor = 1f) { m_levels[type] = Mathf.Min(100f, GetSkillLevel(type) + factor); }
}
