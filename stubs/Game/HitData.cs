// Stand-in for the game's HitData: one hit's damage by type, where it struck, who dealt it, and resistance math.
using System;
using UnityEngine;

public partial class HitData
{
    public enum DamageModifier
    {
        Normal,
        Resistant,
        Weak,
        Immune,
        Ignore,
        VeryResistant,
        VeryWeak,
        SlightlyResistant,
        SlightlyWeak,
    }

    [Flags]
    public enum DamageType
    {
        Damage = 1,
        Blunt = 2,
        Slash = 4,
        Pierce = 8,
        Chop = 16,
        Pickaxe = 32,
        Fire = 64,
        Frost = 128,
        Lightning = 256,
        Poison = 512,
        Spirit = 1024,
    }

    [Serializable]
    public partial struct DamageModifiers
    {
        public DamageModifier m_blunt;
        public DamageModifier m_slash;
        public DamageModifier m_pierce;
        public DamageModifier m_chop;
        public DamageModifier m_pickaxe;
        public DamageModifier m_fire;
        public DamageModifier m_frost;
        public DamageModifier m_lightning;
        public DamageModifier m_poison;
        public DamageModifier m_spirit;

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

        /// <summary>How much of a damage the modifier lets through.</summary>
        public static float Factor(DamageModifier mod)
        {
            switch (mod)
            {
                case DamageModifier.Resistant: return 0.5f;
                case DamageModifier.VeryResistant: return 0.25f;
                case DamageModifier.SlightlyResistant: return 0.75f;
                case DamageModifier.Weak: return 1.5f;
                case DamageModifier.VeryWeak: return 2f;
                case DamageModifier.SlightlyWeak: return 1.25f;
                case DamageModifier.Immune:
                case DamageModifier.Ignore: return 0f;
                default: return 1f;
            }
        }
    }

    [Serializable]
    public partial struct DamageTypes
    {
        public float m_damage;
        public float m_blunt;
        public float m_slash;
        public float m_pierce;
        public float m_chop;
        public float m_pickaxe;
        public float m_fire;
        public float m_frost;
        public float m_lightning;
        public float m_poison;
        public float m_spirit;

        public DamageTypes Clone() => this;

        public float GetTotalPhysicalDamage() => m_blunt + m_slash + m_pierce;
        public float GetTotalElementalDamage() => m_fire + m_frost + m_lightning;
        public float GetTotalDamage() => m_damage + m_blunt + m_slash + m_pierce + m_chop + m_pickaxe + m_fire + m_frost + m_lightning + m_poison + m_spirit;

        public void Modify(float multiplier)
        {
            m_damage *= multiplier;
            m_blunt *= multiplier;
            m_slash *= multiplier;
            m_pierce *= multiplier;
            m_chop *= multiplier;
            m_pickaxe *= multiplier;
            m_fire *= multiplier;
            m_frost *= multiplier;
            m_lightning *= multiplier;
            m_poison *= multiplier;
            m_spirit *= multiplier;
        }

        public void Add(DamageTypes other, int multiplier = 1)
        {
            m_damage += other.m_damage * multiplier;
            m_blunt += other.m_blunt * multiplier;
            m_slash += other.m_slash * multiplier;
            m_pierce += other.m_pierce * multiplier;
            m_chop += other.m_chop * multiplier;
            m_pickaxe += other.m_pickaxe * multiplier;
            m_fire += other.m_fire * multiplier;
            m_frost += other.m_frost * multiplier;
            m_lightning += other.m_lightning * multiplier;
            m_poison += other.m_poison * multiplier;
            m_spirit += other.m_spirit * multiplier;
        }

        /// <summary>Scales each type by the target's modifier for it.</summary>
        public void ApplyResistance(DamageModifiers modifiers, out DamageModifier significantModifier)
        {
            significantModifier = DamageModifier.Normal;
            // In this stub the significant modifier is just the last modifier other than Normal
            // that meets a damage above zero, taken in field order: with blunt 10 against Weak and
            // fire 5 against Resistant it comes out Resistant. The game's version instead picks
            // the outcome that took the most damage, so there it would be Weak.
            m_blunt = Resist(m_blunt, modifiers.m_blunt, ref significantModifier);
            m_slash = Resist(m_slash, modifiers.m_slash, ref significantModifier);
            m_pierce = Resist(m_pierce, modifiers.m_pierce, ref significantModifier);
            m_chop = Resist(m_chop, modifiers.m_chop, ref significantModifier);
            m_pickaxe = Resist(m_pickaxe, modifiers.m_pickaxe, ref significantModifier);
            m_fire = Resist(m_fire, modifiers.m_fire, ref significantModifier);
            m_frost = Resist(m_frost, modifiers.m_frost, ref significantModifier);
            m_lightning = Resist(m_lightning, modifiers.m_lightning, ref significantModifier);
            m_poison = Resist(m_poison, modifiers.m_poison, ref significantModifier);
            m_spirit = Resist(m_spirit, modifiers.m_spirit, ref significantModifier);
        }

        private static float Resist(float value, DamageModifier mod, ref DamageModifier significant)
        {
            if (value <= 0f) return value;
            if (mod != DamageModifier.Normal) significant = mod;
            return value * DamageModifiers.Factor(mod);
        }

        /// <summary>Armor takes off physical and elemental damage: half the armor when it is below half the damage, otherwise a falling share.</summary>
        public void ApplyArmor(float ac)
        {
            if (ac <= 0f) return;
            float total = GetTotalPhysicalDamage() + GetTotalElementalDamage();
            if (total <= 0f) return;
            float left = ac < total / 2f ? total - ac : total * total / (ac * 4f);
            float factor = Mathf.Clamp01(left / total);
            m_blunt *= factor;
            m_slash *= factor;
            m_pierce *= factor;
            m_fire *= factor;
            m_frost *= factor;
            m_lightning *= factor;
        }
    }

    public DamageTypes m_damage;
    public Vector3 m_point = Vector3.zero;
    public Vector3 m_dir = Vector3.zero;
    public float m_pushForce;
    public float m_backstabBonus = 1f;
    public float m_staggerMultiplier = 1f;
    public bool m_blockable;
    public bool m_dodgeable;
    public bool m_ranged;
    public short m_toolTier;
    public int m_statusEffectHash;
    public Skills.SkillType m_skill;
    public float m_skillLevel;
    public ZDOID m_attacker = ZDOID.None;

    public HitData()
    {
    }

    public HitData(float damage)
    {
        m_damage.m_damage = damage;
    }

    public HitData Clone() => (HitData)MemberwiseClone();

    public float GetTotalDamage() => m_damage.GetTotalDamage();
    public float GetTotalPhysicalDamage() => m_damage.GetTotalPhysicalDamage();

    public void ApplyModifier(float multiplier) => m_damage.Modify(multiplier);

    /// <summary>A block takes up to its power off the hit; the damage of every type falls in proportion.</summary>
    public void BlockDamage(float blocked)
    {
        float total = GetTotalDamage();
        if (total > 0f) m_damage.Modify(Mathf.Max(0f, total - blocked) / total);
    }

    public void ApplyArmor(float ac) => m_damage.ApplyArmor(ac);

    public void ApplyResistance(DamageModifiers modifiers, out DamageModifier significantModifier) =>
        m_damage.ApplyResistance(modifiers, out significantModifier);

    public void SetAttacker(Character attacker) => m_attacker = attacker != null ? attacker.GetZDOID() : ZDOID.None;

    public Character GetAttacker()
    {
        if (m_attacker.IsNone() || ZNetScene.instance == null) return null;
        GameObject go = ZNetScene.instance.FindInstance(m_attacker);
        return go != null ? go.GetComponent<Character>() : null;
    }
}
