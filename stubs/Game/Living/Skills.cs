/* Stand-in for the game's Skills (a player's skill levels, raised by use, saved to a ZPackage),
   SEMan (a character's status effects) and StatusEffect. Not the game's code; written from the
   mod's calls. */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>A player's skills: levels 0..100 that grow with use.</summary>
public partial class Skills : MonoBehaviour
{
    public enum SkillType { None, Swords, Knives, Clubs, Polearms, Spears, Axes, Bows, Crossbows, Unarmed, Blocking, ElementalMagic, BloodMagic, Run, Jump }

    /// <summary>The definition of one skill: what it is and how fast it grows.</summary>
    [Serializable]
    public partial class SkillDef
    {
        public SkillType m_skill;
        public float m_increseStep = 1f;
    }

    /// <summary>One skill's progress.</summary>
    public partial class Skill
    {
        public SkillDef m_info;
        public float m_level;
        public float m_accumulator;
    }

    /// <summary>Every skill the player can learn.</summary>
    public List<SkillDef> m_skills = new List<SkillDef>();
    private readonly Dictionary<SkillType, Skill> m_skillData = new Dictionary<SkillType, Skill>();

    /// <summary>The player's progress in a skill (level 0 until first used).</summary>
    public Skill GetSkill(SkillType skillType)
    {
        if (!m_skillData.TryGetValue(skillType, out Skill skill))
        {
            SkillDef def = m_skills.Find(d => d.m_skill == skillType) ?? new SkillDef { m_skill = skillType };
            m_skillData[skillType] = skill = new Skill { m_info = def };
        }
        return skill;
    }

    public float GetSkillLevel(SkillType skillType) => GetSkill(skillType).m_level;
    public float GetSkillFactor(SkillType skillType) => Mathf.Clamp01(GetSkillLevel(skillType) / 100f);

    /// <summary>Use of a skill: enough of it makes the next level (each level needs a little more).</summary>
    public void RaiseSkill(SkillType skillType, float factor = 1f)
    {
        if (skillType == SkillType.None) return;
        Skill skill = GetSkill(skillType);
        if (skill.m_level >= 100f) return;
        skill.m_accumulator += skill.m_info.m_increseStep * factor;
        if (skill.m_accumulator < 1f + skill.m_level * 0.5f) return;
        skill.m_level = Mathf.Min(100f, skill.m_level + 1f);
        skill.m_accumulator = 0f;
    }

    public void Save(ZPackage pkg)
    {
        pkg.Write(m_skillData.Count);
        foreach (Skill skill in m_skillData.Values)
        {
            pkg.Write((int)skill.m_info.m_skill);
            pkg.Write(skill.m_level);
            pkg.Write(skill.m_accumulator);
        }
    }

    /// <summary>Replaces every skill with what Save wrote.</summary>
    public void Load(ZPackage pkg)
    {
        m_skillData.Clear();
        for (int n = pkg.Size() > 0 ? pkg.ReadInt() : 0; n > 0; n--)
        {
            Skill skill = GetSkill((SkillType)pkg.ReadInt());
            skill.m_level = pkg.ReadSingle();
            skill.m_accumulator = pkg.ReadSingle();
        }
    }
}

/// <summary>A status effect: a named condition with a duration that can change regeneration.</summary>
public partial class StatusEffect : ScriptableObject
{
    public string m_name = "";
    /// <summary>Seconds it lasts; 0 for until removed.</summary>
    public float m_ttl;
    public EffectList m_startEffects = new EffectList();
    public float m_staminaRegenMultiplier = 1f;

    public int NameHash() => name.GetStableHashCode();
}

/// <summary>The status effects a character has.</summary>
public partial class SEMan
{
    public static readonly int s_statusEffectWet = "Wet".GetStableHashCode();
    public static readonly int s_statusEffectCold = "Cold".GetStableHashCode();

    public readonly Character m_character;
    private readonly List<StatusEffect> m_effects = new List<StatusEffect>();
    private readonly Dictionary<StatusEffect, float> m_time = new Dictionary<StatusEffect, float>();

    public SEMan(Character character) => m_character = character;

    /// <summary>Adds the effect named by the hash (from ObjectDB); resetTime restarts one already on.</summary>
    public StatusEffect AddStatusEffect(int nameHash, bool resetTime = false)
    {
        StatusEffect effect = m_effects.Find(e => e.NameHash() == nameHash);
        if (effect)
        {
            if (resetTime) m_time[effect] = 0f;
            return effect;
        }
        effect = ObjectDB.instance ? ObjectDB.instance.GetStatusEffect(nameHash) : null;
        if (!effect) return null;
        m_effects.Add(effect);
        m_time[effect] = 0f;
        effect.m_startEffects?.Create(m_character.GetCenterPoint(), m_character.transform.rotation, m_character.transform, 1f);
        return effect;
    }

    public bool RemoveStatusEffect(int nameHash, bool quiet = false)
    {
        StatusEffect effect = m_effects.Find(e => e.NameHash() == nameHash);
        if (!effect) return false;
        m_effects.Remove(effect);
        m_time.Remove(effect);
        return true;
    }

    public void RemoveAllStatusEffects()
    {
        m_effects.Clear();
        m_time.Clear();
    }

    /// <summary>Ages the effects; those whose time is up end.</summary>
    public void Update(float dt)
    {
        foreach (StatusEffect effect in m_effects.ToArray())
        {
            if ((m_time[effect] += dt) >= effect.m_ttl && effect.m_ttl > 0f) RemoveStatusEffect(effect.NameHash());
        }
    }

    /// <summary>Each effect scales stamina regeneration.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ModifyStaminaRegen(ref float staminaMultiplier)
    {
        foreach (StatusEffect effect in m_effects) staminaMultiplier *= effect.m_staminaRegenMultiplier;
    }
}
