/* Stand-in for the game's HitData (one hit: its damage by kind, resistances and armour), Attack (a
   weapon's swing or shot), Projectile and IProjectile. Not the game's code; written from the mod's
   calls. */
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>One hit on a character.</summary>
public partial class HitData
{
    public enum HitType { Undefined, EnemyHit, PlayerHit, Fall, Burning, Freezing, Poisoned, Turret }

    /// <summary>How much of a kind of damage gets through.</summary>
    public enum DamageModifier { Normal, Resistant, Weak, Immune, VeryResistant, VeryWeak }

    /// <summary>Damage by kind.</summary>
    [Serializable]
    public partial struct DamageTypes
    {
        public float m_damage, m_blunt, m_slash, m_pierce, m_fire, m_frost, m_lightning, m_poison, m_spirit;

        public float GetTotalDamage() => m_damage + m_blunt + m_slash + m_pierce + m_fire + m_frost + m_lightning + m_poison + m_spirit;

        /// <summary>Scales every kind.</summary>
        public void Modify(float multiplier)
        {
            m_damage *= multiplier; m_blunt *= multiplier; m_slash *= multiplier; m_pierce *= multiplier; m_fire *= multiplier;
            m_frost *= multiplier; m_lightning *= multiplier; m_poison *= multiplier; m_spirit *= multiplier;
        }

        public void Add(DamageTypes other)
        {
            m_damage += other.m_damage; m_blunt += other.m_blunt; m_slash += other.m_slash; m_pierce += other.m_pierce; m_fire += other.m_fire;
            m_frost += other.m_frost; m_lightning += other.m_lightning; m_poison += other.m_poison; m_spirit += other.m_spirit;
        }
    }

    /// <summary>A character's resistance to each kind (the plain m_damage kind is never resisted).</summary>
    [Serializable]
    public partial struct DamageModifiers
    {
        public DamageModifier m_blunt, m_slash, m_pierce, m_fire, m_frost, m_lightning, m_poison, m_spirit;
    }

    public DamageTypes m_damage;
    public Vector3 m_point;
    public Vector3 m_dir;
    public float m_pushForce;
    public float m_staggerMultiplier = 1f;
    public bool m_blockable = true;
    public bool m_dodgeable = true;
    public HitType m_hitType;
    public Skills.SkillType m_skill;
    public ZDOID m_attacker = ZDOID.None;

    public HitData Clone() => (HitData)MemberwiseClone();
    public float GetTotalDamage() => m_damage.GetTotalDamage();
    public void SetAttacker(Character attacker) => m_attacker = attacker ? attacker.GetZDOID() : ZDOID.None;

    /// <summary>The character who struck, if it is loaded here.</summary>
    public Character GetAttacker()
    {
        GameObject go = m_attacker.IsNone() || !ZNetScene.instance ? null : ZNetScene.instance.FindInstance(m_attacker);
        return go ? go.GetComponent<Character>() : null;
    }

    private static float Factor(DamageModifier mod) => mod switch
    {
        DamageModifier.Resistant => 0.5f,
        DamageModifier.VeryResistant => 0.25f,
        DamageModifier.Weak => 1.5f,
        DamageModifier.VeryWeak => 2f,
        DamageModifier.Immune => 0f,
        _ => 1f,
    };

    /// <summary>Scales each kind by the resistance to it; the modifier of the largest kind is handed back.</summary>
    public void ApplyResistance(DamageModifiers modifiers, out DamageModifier significantModifier)
    {
        significantModifier = DamageModifier.Normal;
        float largest = 0f;
        void Apply(ref float damage, DamageModifier mod, ref DamageModifier significant)
        {
            if (damage > largest)
            {
                largest = damage;
                significant = mod;
            }
            damage *= Factor(mod);
        }
        Apply(ref m_damage.m_blunt, modifiers.m_blunt, ref significantModifier);
        Apply(ref m_damage.m_slash, modifiers.m_slash, ref significantModifier);
        Apply(ref m_damage.m_pierce, modifiers.m_pierce, ref significantModifier);
        Apply(ref m_damage.m_fire, modifiers.m_fire, ref significantModifier);
        Apply(ref m_damage.m_frost, modifiers.m_frost, ref significantModifier);
        Apply(ref m_damage.m_lightning, modifiers.m_lightning, ref significantModifier);
        Apply(ref m_damage.m_poison, modifiers.m_poison, ref significantModifier);
        Apply(ref m_damage.m_spirit, modifiers.m_spirit, ref significantModifier);
    }

    /// <summary>Armour cuts damage d by armour a to d − a when a &lt; d/2, else to d²/(4a).</summary>
    public void ApplyArmor(float ac)
    {
        float damage = GetTotalDamage();
        if (ac <= 0f || damage <= 0f) return;
        float after = ac < damage / 2f ? damage - ac : damage * damage / (4f * ac);
        m_damage.Modify(after / damage);
    }
}

/// <summary>A weapon's attack: a melee swing at what is in reach in front, or a shot.</summary>
[Serializable]
public partial class Attack
{
    public enum AttackType { Horizontal, Vertical, Projectile }

    public AttackType m_attackType = AttackType.Horizontal;
    /// <summary>Reach beyond both bodies' edges, in metres.</summary>
    public float m_attackRange = 1.5f;
    /// <summary>Width of the swing, in degrees.</summary>
    public float m_attackAngle = 90f;
    public float m_attackStamina = 10f;
    /// <summary>Seconds the attack takes; meanwhile the character is in the attack.</summary>
    public float m_attackDuration = 0.8f;
    /// <summary>Walking speed while attacking.</summary>
    public float m_speedFactor = 0.5f;
    public float m_damageMultiplier = 1f;
    public GameObject m_attackProjectile;
    public float m_projectileVel = 30f;

    [NonSerialized] public Humanoid m_character;
    [NonSerialized] public ItemDrop.ItemData m_weapon;
    [NonSerialized] public ItemDrop.ItemData m_ammoItem;
    [NonSerialized] private Character m_target;

    public Attack Clone() => (Attack)MemberwiseClone();

    /// <summary>Starts the attack: pays its stamina (and ammo) and strikes.</summary>
    public bool Start(Humanoid character, ItemDrop.ItemData weapon, Character target)
    {
        m_character = character;
        m_weapon = weapon;
        m_target = target;
        if (m_attackType == AttackType.Projectile && weapon.m_shared.m_ammoType.Length > 0)
        {
            m_ammoItem = character.GetAmmoItem() ?? character.GetInventory().GetAllItems()
                .Find(i => i.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Ammo && i.m_shared.m_ammoType == weapon.m_shared.m_ammoType);
            if (m_ammoItem == null)
            {
                character.Message(MessageHud.MessageType.Center, "No ammo");
                return false;
            }
        }
        if (!character.HaveStamina(m_attackStamina))
        {
            character.Message(MessageHud.MessageType.Center, "Not enough stamina");
            return false;
        }
        character.UseStamina(m_attackStamina);
        weapon.m_shared.m_triggerEffect?.Create(character.transform.position, character.transform.rotation, null, 1f);
        if (m_attackType == AttackType.Projectile) FireProjectile();
        else DoMeleeAttack();
        return true;
    }

    // The hit one strike deals: the weapon's (and ammo's) damage, raised by skill for players and by level for creatures.
    private HitData MakeHit()
    {
        var hit = new HitData
        {
            m_damage = m_weapon.GetDamage(),
            m_pushForce = m_weapon.m_shared.m_attackForce,
            m_skill = m_weapon.m_shared.m_skillType,
            m_hitType = m_character.IsPlayer() ? HitData.HitType.PlayerHit : HitData.HitType.EnemyHit,
        };
        if (m_ammoItem != null) hit.m_damage.Add(m_ammoItem.GetDamage());
        float skill = m_character is Player player ? 0.75f + 0.25f * player.GetSkillFactor(m_weapon.m_shared.m_skillType) : 1f;
        hit.m_damage.Modify(m_damageMultiplier * skill * (1f + 0.5f * (m_character.GetLevel() - 1)));
        hit.SetAttacker(m_character);
        return hit;
    }

    /// <summary>Hits every enemy within reach inside the swing's arc in front of the attacker.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DoMeleeAttack()
    {
        Transform self = m_character.transform;
        int hits = 0;
        foreach (Character c in Character.GetAllCharacters().ToArray())
        {
            if (c == m_character || c.IsDead() || !BaseAI.IsEnemy(m_character, c)) continue;
            Vector3 to = c.transform.position - self.position;
            to.y = 0f;
            float gap = to.magnitude - c.GetRadius() - m_character.GetRadius();
            if (gap > m_attackRange || (to.sqrMagnitude > 0.01f && Vector3.Angle(self.forward, to) > m_attackAngle / 2f)) continue;
            HitData hit = MakeHit();
            hit.m_point = c.GetCenterPoint();
            hit.m_dir = to.sqrMagnitude > 0.01f ? to.normalized : self.forward;
            m_weapon.m_shared.m_hitEffect?.Create(hit.m_point, Quaternion.identity, null, 1f);
            c.Damage(hit);
            hits++;
        }
        if (hits > 0) Used();
    }

    // Fires the ammo's projectile, or the weapon's own, at the target or straight ahead.
    private void FireProjectile()
    {
        GameObject prefab = m_ammoItem?.m_shared.m_attack?.m_attackProjectile ?? m_attackProjectile;
        if (!prefab) return;
        Vector3 from = m_character.GetCenterPoint() + m_character.transform.forward * (m_character.GetRadius() + 0.2f);
        Vector3 aim = m_target ? (m_target.GetCenterPoint() - from).normalized : m_character.transform.forward;
        GameObject go = UnityEngine.Object.Instantiate(prefab, from, Quaternion.LookRotation(aim));
        HitData hit = MakeHit();
        go.GetComponent<IProjectile>()?.Setup(m_character, aim * m_projectileVel, 10f, hit, m_weapon, m_ammoItem);
        if (m_ammoItem != null) m_character.GetInventory().RemoveItem(m_ammoItem, 1);
        if (m_ammoItem != null && m_ammoItem.m_stack <= 0) m_character.UnequipItem(m_ammoItem);
        Used();
    }

    // A weapon used wears down and trains its skill.
    private void Used()
    {
        if (m_weapon.m_shared.m_useDurability) m_weapon.m_durability = Mathf.Max(0f, m_weapon.m_durability - m_weapon.m_shared.m_useDurabilityDrain);
        if (m_character is Player player) player.RaiseSkill(m_weapon.m_shared.m_skillType, 1f);
    }
}

/// <summary>Something fired that flies and hits.</summary>
public interface IProjectile
{
    void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo);
}

/// <summary>An arrow, bolt or spell in flight: it hits the first enemy of its owner on its way.</summary>
public partial class Projectile : MonoBehaviour, IProjectile
{
    public EffectList m_hitEffects = new EffectList();
    public float m_gravity;
    public float m_ttl = 8f;
    /// <summary>How close it must pass a body to hit it.</summary>
    public float m_rayRadius = 0.3f;

    private Character m_owner;
    private Vector3 m_vel;
    private HitData m_hitData;
    private ZNetView m_nview;

    private void Awake() => m_nview = GetComponent<ZNetView>();

    /// <summary>Launches it: who fired, how fast which way, the hit it carries and what fired it.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo)
    {
        m_owner = owner;
        m_vel = velocity;
        m_hitData = hitData ?? new HitData();
        if (velocity.sqrMagnitude > 0.0001f) transform.rotation = Quaternion.LookRotation(velocity);
    }

    private void Update()
    {
        if (m_nview && m_nview.IsValid() && !m_nview.IsOwner()) return;
        float dt = Time.deltaTime;
        if ((m_ttl -= dt) <= 0f || m_vel == Vector3.zero)
        {
            Remove();
            return;
        }
        m_vel += Vector3.down * (m_gravity * dt);
        Vector3 from = transform.position, to = from + m_vel * dt;
        foreach (Character c in Character.GetAllCharacters().ToArray())
        {
            if (c == m_owner || c.IsDead() || (m_owner && !BaseAI.IsEnemy(m_owner, c))) continue;
            // The nearest point of this step's path to the body's centre.
            Vector3 center = c.GetCenterPoint(), step = to - from;
            Vector3 near = from + step * Mathf.Clamp01(Vector3.Dot(center - from, step) / step.sqrMagnitude);
            if (Vector3.Distance(near, center) > c.GetRadius() + m_rayRadius + c.GetHeight() * 0.25f) continue;
            m_hitData.m_point = near;
            m_hitData.m_dir = m_vel.normalized;
            c.Damage(m_hitData);
            Hit(near);
            return;
        }
        if (ZoneSystem.instance && to.y < ZoneSystem.instance.GetGroundHeight(to))
        {
            Hit(to);
            return;
        }
        transform.SetPositionAndRotation(to, Quaternion.LookRotation(m_vel));
    }

    private void Hit(Vector3 point)
    {
        m_hitEffects?.Create(point, transform.rotation, null, 1f);
        Remove();
    }

    private void Remove()
    {
        m_vel = Vector3.zero;
        if (m_nview && m_nview.IsValid()) ZNetScene.instance.Destroy(gameObject);
        else Destroy(gameObject);
    }
}
