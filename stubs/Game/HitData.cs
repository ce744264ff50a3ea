// Stand-in for the game's HitData class and its nested damage types (the host game is not here).
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

public class HitData
{
    [Flags]
    public enum DamageType { Blunt = 1, Slash = 2, Pierce = 4, Chop = 8, Pickaxe = 16, Fire = 32, Frost = 64, Lightning = 128, Poison = 256, Spirit = 512, Physical = 31, Elemental = 224 }

    public enum DamageModifier { Normal, Resistant, Weak, Immune, Ignore, VeryResistant, VeryWeak, SlightlyResistant, SlightlyWeak }

    public enum HitType { Undefined, EnemyHit, PlayerHit, Fall, Drowning, Burning, Freezing, Poisoned, Water, Smoke, EdgeOfWorld, Impact, Cart, Tree, Self, Structural, Turret, Boat, Stalagtite, Catapult, CinderFire, AshlandsOcean }

    [Serializable]
    public struct DamageTypes
    {
        public float m_damage, m_nonPlayer, m_blunt, m_slash, m_pierce, m_chop, m_pickaxe, m_fire, m_frost, m_lightning, m_poison, m_spirit;

        public DamageTypes Clone() => (DamageTypes)MemberwiseClone();
        public bool HaveDamage() => GetTotalDamage() > 0f;
        public float GetTotalPhysicalDamage() => m_blunt + m_slash + m_pierce;
        public float GetTotalElementalDamage() => m_fire + m_frost + m_lightning;
        public float GetTotalStaggerDamage() => m_blunt + m_slash + m_pierce + m_lightning;
        public float GetTotalBlockableDamage() => m_blunt + m_slash + m_pierce + m_fire + m_frost + m_lightning + m_poison + m_spirit;
        public float GetTotalDamage() => m_damage + m_nonPlayer + m_blunt + m_slash + m_pierce + m_chop + m_pickaxe + m_fire + m_frost + m_lightning + m_poison + m_spirit;

        public void Modify(float multiplier)
        {
            m_damage *= multiplier; m_nonPlayer *= multiplier; m_blunt *= multiplier; m_slash *= multiplier; m_pierce *= multiplier; m_chop *= multiplier;
            m_pickaxe *= multiplier; m_fire *= multiplier; m_frost *= multiplier; m_lightning *= multiplier; m_poison *= multiplier; m_spirit *= multiplier;
        }

        public void Modify(DamageTypes multipliers)
        {
            m_damage *= 1f + multipliers.m_damage; m_nonPlayer *= 1f + multipliers.m_nonPlayer; m_blunt *= 1f + multipliers.m_blunt; m_slash *= 1f + multipliers.m_slash;
            m_pierce *= 1f + multipliers.m_pierce; m_chop *= 1f + multipliers.m_chop; m_pickaxe *= 1f + multipliers.m_pickaxe;
            m_fire *= 1f + multipliers.m_fire; m_frost *= 1f + multipliers.m_frost; m_lightning *= 1f + multipliers.m_lightning;
            m_poison *= 1f + multipliers.m_poison; m_spirit *= 1f + multipliers.m_spirit;
        }

        public void Add(DamageTypes other, int multiplier = 1)
        {
            m_damage += other.m_damage * multiplier; m_nonPlayer += other.m_nonPlayer * multiplier; m_blunt += other.m_blunt * multiplier; m_slash += other.m_slash * multiplier;
            m_pierce += other.m_pierce * multiplier; m_chop += other.m_chop * multiplier; m_pickaxe += other.m_pickaxe * multiplier;
            m_fire += other.m_fire * multiplier; m_frost += other.m_frost * multiplier; m_lightning += other.m_lightning * multiplier;
            m_poison += other.m_poison * multiplier; m_spirit += other.m_spirit * multiplier;
        }

        public DamageType GetMajorityDamageType()
        {
            DamageType type = DamageType.Blunt; float best = m_blunt;
            void Check(float v, DamageType t) { if (v > best) { best = v; type = t; } }
            Check(m_slash, DamageType.Slash); Check(m_pierce, DamageType.Pierce); Check(m_fire, DamageType.Fire);
            Check(m_frost, DamageType.Frost); Check(m_lightning, DamageType.Lightning); Check(m_poison, DamageType.Poison); Check(m_spirit, DamageType.Spirit);
            return type;
        }

        public static float ApplyModifier(float dmg, DamageModifier mod)
        {
            switch (mod)
            {
                case DamageModifier.Resistant: return dmg * 0.5f;
                case DamageModifier.VeryResistant: return dmg * 0.25f;
                case DamageModifier.SlightlyResistant: return dmg * 0.75f;
                case DamageModifier.Weak: return dmg * 1.5f;
                case DamageModifier.VeryWeak: return dmg * 2f;
                case DamageModifier.SlightlyWeak: return dmg * 1.25f;
                case DamageModifier.Immune: case DamageModifier.Ignore: return 0f;
                default: return dmg;
            }
        }

        public void ApplyResistance(DamageModifiers mods, out DamageModifier significant)
        {
            m_blunt = ApplyModifier(m_blunt, mods.m_blunt); m_slash = ApplyModifier(m_slash, mods.m_slash); m_pierce = ApplyModifier(m_pierce, mods.m_pierce);
            m_chop = ApplyModifier(m_chop, mods.m_chop); m_pickaxe = ApplyModifier(m_pickaxe, mods.m_pickaxe); m_fire = ApplyModifier(m_fire, mods.m_fire);
            m_frost = ApplyModifier(m_frost, mods.m_frost); m_lightning = ApplyModifier(m_lightning, mods.m_lightning);
            m_poison = ApplyModifier(m_poison, mods.m_poison); m_spirit = ApplyModifier(m_spirit, mods.m_spirit);
            significant = mods.GetModifier(GetMajorityDamageType());
        }
    }

    [Serializable]
    public struct DamageModifiers
    {
        public DamageModifier m_blunt, m_slash, m_pierce, m_chop, m_pickaxe, m_fire, m_frost, m_lightning, m_poison, m_spirit;

        public DamageModifiers Clone() => (DamageModifiers)MemberwiseClone();

        public DamageModifier GetModifier(DamageType type)
        {
            switch (type)
            {
                case DamageType.Blunt: return m_blunt;
                case DamageType.Slash: return m_slash;
                case DamageType.Pierce: return m_pierce;
                case DamageType.Chop: return m_chop;
                case DamageType.Pickaxe: return m_pickaxe;
                case DamageType.Fire: return m_fire;
                case DamageType.Frost: return m_frost;
                case DamageType.Lightning: return m_lightning;
                case DamageType.Poison: return m_poison;
                case DamageType.Spirit: return m_spirit;
                default: return DamageModifier.Normal;
            }
        }
    }

    public DamageTypes m_damage;
    public bool m_dodgeable, m_blockable, m_ranged, m_ignorePVP;
    public short m_toolTier;
    public float m_pushForce, m_backstabBonus = 1f, m_staggerMultiplier = 1f;
    public Vector3 m_point = Vector3.zero, m_dir = Vector3.zero;
    public int m_statusEffectHash;
    public ZDOID m_attacker = ZDOID.None;
    public Skills.SkillType m_skill;
    public float m_skillRaiseAmount = 1f, m_skillLevel, m_healthReturn;
    public short m_itemLevel;
    public short m_variant;
    public byte m_itemWorldLevel;
    public HitType m_hitType;
    public Collider m_hitCollider;

    public HitData() { }
    public HitData(float damage) { m_damage.m_damage = damage; }

    public HitData Clone() => (HitData)MemberwiseClone();

    public float GetTotalDamage() => m_damage.GetTotalDamage();
    public float GetTotalPhysicalDamage() => m_damage.GetTotalPhysicalDamage();
    public float GetTotalElementalDamage() => m_damage.GetTotalElementalDamage();
    public float GetTotalBlockableDamage() => m_damage.GetTotalBlockableDamage();

    public bool HaveAttacker() => !m_attacker.IsNone();

    public Character GetAttacker()
    {
        if (m_attacker.IsNone() || ZNetScene.instance == null) return null;
        GameObject go = ZNetScene.instance.FindInstance(m_attacker);
        return go == null ? null : go.GetComponent<Character>();
    }

    public void SetAttacker(Character attacker) { m_attacker = attacker != null ? attacker.GetZDOID() : ZDOID.None; }

    public void ApplyResistance(DamageModifiers damageMod, out DamageModifier significantModifier)
    {
        m_damage.ApplyResistance(damageMod, out significantModifier);
    }

    /// <summary>
    /// Reduces each damage type on its own, while the game applies armor to the summed blockable
    /// damage and scales every type by one ratio, so split damage loses more here: blunt 10 and
    /// slash 10 against armor 5 end as 5 and 5 (total 10), where the game's sum of 20 becomes 15,
    /// or 7.5 each.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ApplyArmor(float ac)
    {
        if (ac <= 0f) return;
        m_damage.m_blunt = ArmorReduce(m_damage.m_blunt, ac); m_damage.m_slash = ArmorReduce(m_damage.m_slash, ac);
        m_damage.m_pierce = ArmorReduce(m_damage.m_pierce, ac); m_damage.m_fire = ArmorReduce(m_damage.m_fire, ac);
        m_damage.m_frost = ArmorReduce(m_damage.m_frost, ac); m_damage.m_lightning = ArmorReduce(m_damage.m_lightning, ac);
        m_damage.m_poison = ArmorReduce(m_damage.m_poison, ac); m_damage.m_spirit = ArmorReduce(m_damage.m_spirit, ac);
    }

    private static float ArmorReduce(float dmg, float ac) => ac < dmg / 2f ? dmg - ac : dmg * dmg / (ac * 4f);

    /// <summary>
    /// Scales every field by the leftover share, m_damage, chop, pickaxe and m_nonPlayer included,
    /// whereas the game scales only the blockable types: with 20 blockable damage, 10 chop and a
    /// block of 15, the ratio is 5 / 20 = 0.25, so chop drops to 2.5 here but stays 10 in the game.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void BlockDamage(float damage)
    {
        float total = GetTotalBlockableDamage();
        if (total <= 0f) return;
        m_damage.Modify(Mathf.Max(0f, total - damage) / total);
    }

    public void ApplyModifier(float multiplier) => m_damage.Modify(multiplier);
}
