/* Stand-in for the game's Character: the base of every creature, bot and player. Health lives on
   the network object (s_health); the damage chain runs Damage → RPC_Damage (→ Humanoid.BlockAttack)
   → ApplyDamage → OnDeath → ZNetScene.Destroy; each frame Update drives the motion (UpdateMotion,
   UpdateWalking, UpdateBodyFriction) from the move direction the AI or the player's controls set.
   Not the game's code; written from the mod's calls. */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>A living thing: a creature, a bot or a player.</summary>
public partial class Character : MonoBehaviour
{
    /// <summary>Sides in a fight; characters of one faction never fight each other.</summary>
    public enum Faction { Players, AnimalsVeg, ForestMonsters, Undead, Demon, MountainMonsters, PlainsMonsters, MistlandsMonsters, Boss }

    // Every awake character. The list changes only in Awake and OnDestroy, because the mod loops
    // over it without copying while it hurts and kills.
    private static readonly List<Character> s_characters = new List<Character>();
    private static readonly int s_maxHealthKey = "max_health".GetStableHashCode();
    private static readonly int s_levelKey = "level".GetStableHashCode();
    private static readonly int s_tamedKey = "tamed".GetStableHashCode();
    private static int s_groundMask;

    public string m_name = "";
    public Faction m_faction = Faction.ForestMonsters;
    public string m_group = "";
    public bool m_boss;
    public bool m_flying;
    public string m_defeatSetGlobalKey = "";
    /// <summary>Health at level 1.</summary>
    public float m_health = 10f;
    public HitData.DamageModifiers m_damageModifiers;
    public float m_speed = 2f;
    public float m_runSpeed = 5f;
    public float m_turnSpeed = 300f;
    public float m_runTurnSpeed = 300f;
    public float m_acceleration = 1f;
    public float m_jumpForce = 8f;
    public float m_jumpForceForward = 2f;
    public float m_jumpStaminaUsage = 10f;

    public ZNetView m_nview;
    public Rigidbody m_body;
    public Collider m_collider;
    public BaseAI m_baseAI;
    public SEMan m_seman;
    /// <summary>Where the AI or the controls want to go (length 0..1) and look.</summary>
    public Vector3 m_moveDir, m_lookDir;
    public bool m_run;
    /// <summary>The walking velocity the body is steered towards on the ground.</summary>
    public Vector3 m_currentVel;
    /// <summary>The last push taken, as a velocity; it fades out.</summary>
    public Vector3 m_pushForce;
    /// <summary>The highest point of the current fall.</summary>
    public float m_maxAirAltitude;

    private bool m_groundContact;
    private Collider m_lastGroundCollider;
    private bool m_dead;
    private float m_staggerTimer;
    protected float m_dodgeTimer;

    private bool Valid => m_nview && m_nview.IsValid();

    /// <summary>Sets up the character when it wakes; subclasses add to it through OnAwake.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_body = GetComponent<Rigidbody>();
        m_collider = GetComponent<Collider>();
        m_baseAI = GetComponent<BaseAI>();
        m_seman = new SEMan(this);
        m_lookDir = transform.forward;
        m_maxAirAltitude = transform.position.y;
        s_characters.Add(this);
        if (Valid)
        {
            m_nview.Register<HitData>("RPC_Damage", RPC_Damage);
            m_nview.Register<bool>("RPC_SetTamed", RPC_SetTamed);
            ZDO zdo = m_nview.GetZDO();
            // A fresh object starts at full health; one loaded from its ZDO keeps what it had.
            if (m_nview.IsOwner() && zdo.GetFloat(s_maxHealthKey) <= 0f)
            {
                zdo.Set(s_maxHealthKey, m_health);
                zdo.Set(ZDOVars.s_health, m_health);
                if (m_boss) CountBoss(zdo, true);
            }
        }
        OnAwake();
    }

    /// <summary>Further setup of subclasses, run at the end of Awake.</summary>
    protected virtual void OnAwake() { }

    private void OnDestroy()
    {
        s_characters.Remove(this);
        OnRemoved();
    }

    /// <summary>Further cleanup of subclasses when the object goes.</summary>
    protected virtual void OnRemoved() { }

    private void Update()
    {
        // Only the owner simulates; a dead body lies still until it is removed.
        if (!Valid || !m_nview.IsOwner() || IsDead()) return;
        float dt = Time.deltaTime;
        if (GetHealth() <= 0f)
        {
            OnDeath();
            return;
        }
        m_seman.Update(dt);
        UpdateLiving(dt);
        if (IsDead()) return;
        UpdateGroundContact();
        UpdateMotion(dt);
    }

    /// <summary>Per-frame work of subclasses (attacks, controls, stamina), before the motion.</summary>
    protected virtual void UpdateLiving(float dt) { }

    // ---- lists --------------------------------------------------------------------------------

    /// <summary>Every character alive in the scene.</summary>
    public static List<Character> GetAllCharacters() => s_characters;

    /// <summary>Adds every character within radius of point to characters.</summary>
    public static void GetCharactersInRange(Vector3 point, float radius, List<Character> characters)
    {
        foreach (Character c in s_characters)
        {
            if (Vector3.Distance(c.transform.position, point) <= radius) characters.Add(c);
        }
    }

    // ---- identity ----------------------------------------------------------------------------

    public bool IsPlayer() => this is Player;
    public bool IsBoss() => m_boss;
    public bool IsFlying() => m_flying;
    public Faction GetFaction() => m_faction;
    public BaseAI GetBaseAI() => m_baseAI;
    public SEMan GetSEMan() => m_seman;
    public ZDOID GetZDOID() => Valid ? m_nview.GetZDO().m_uid : ZDOID.None;

    /// <summary>The name shown over the character: a tamed name, a player's name, or its own.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverName()
    {
        if (this is Player player) return player.GetPlayerName();
        string tamedName = Valid ? m_nview.GetZDO().GetString(ZDOVars.s_tamedName, "") : "";
        return tamedName.Length > 0 ? tamedName : Localization.instance.Localize(m_name);
    }

    /// <summary>Shows a message, if this is the local player.</summary>
    public void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null, bool priority = false)
    {
        if (this == Player.m_localPlayer && MessageHud.instance) MessageHud.instance.ShowMessage(type, msg);
    }

    // ---- health ------------------------------------------------------------------------------

    public float GetMaxHealth() => Valid ? m_nview.GetZDO().GetFloat(s_maxHealthKey, m_health) : m_health;

    public void SetMaxHealth(float health)
    {
        if (!Valid) return;
        m_nview.GetZDO().Set(s_maxHealthKey, health);
        if (GetHealth() > health) SetHealth(health);
    }

    /// <summary>Current health, from the ZDO; 0 once the view is gone.</summary>
    public float GetHealth() => Valid ? m_nview.GetZDO().GetFloat(ZDOVars.s_health, GetMaxHealth()) : 0f;

    public void SetHealth(float health)
    {
        if (Valid) m_nview.GetZDO().Set(ZDOVars.s_health, Mathf.Clamp(health, 0f, GetMaxHealth()));
    }

    public float GetHealthPercentage() => GetMaxHealth() > 0f ? GetHealth() / GetMaxHealth() : 0f;

    public void Heal(float hp, bool showText = true)
    {
        if (hp > 0f && !IsDead()) SetHealth(GetHealth() + hp);
    }

    public int GetLevel() => Valid ? m_nview.GetZDO().GetInt(s_levelKey, 1) : 1;

    /// <summary>Stars: each level adds the base health again and half the base damage.</summary>
    public void SetLevel(int level)
    {
        if (!Valid) return;
        level = Mathf.Max(1, level);
        m_nview.GetZDO().Set(s_levelKey, level);
        SetMaxHealth(m_health * level);
        SetHealth(GetMaxHealth());
    }

    public bool IsDead() => m_dead || (Valid && m_nview.GetZDO().GetBool(ZDOVars.s_dead));

    // ---- taming ------------------------------------------------------------------------------

    public bool IsTamed() => Valid && m_nview.GetZDO().GetBool(s_tamedKey);

    public void SetTamed(bool tamed)
    {
        if (Valid) m_nview.InvokeRPC("RPC_SetTamed", tamed);
    }

    /// <summary>The owner switches sides: a tamed creature fights for the players.</summary>
    public void RPC_SetTamed(long sender, bool tamed)
    {
        if (!Valid || !m_nview.IsOwner() || IsTamed() == tamed) return;
        m_nview.GetZDO().Set(s_tamedKey, tamed);
        Tameable tameable = GetComponent<Tameable>();
        if (tamed && tameable) tameable.m_tamedEffect?.Create(GetCenterPoint(), transform.rotation, null, 1f);
        // Sides changed, so the old target may be a friend now.
        if (m_baseAI is MonsterAI ai) ai.SetTarget(null);
    }

    // ---- the damage chain ----------------------------------------------------------------------

    /// <summary>Hits the character: the hit goes to its owner.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit)
    {
        if (Valid) m_nview.InvokeRPC("RPC_Damage", hit);
    }

    /// <summary>On the owner: dodge, block, resistances, armour, push, then ApplyDamage.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_Damage(long sender, HitData hit)
    {
        if (!Valid || !m_nview.IsOwner() || IsDead() || GetHealth() <= 0f || IsTeleporting()) return;
        if (hit.m_dodgeable && InDodge()) return;
        Character attacker = hit.GetAttacker();
        bool blocked = hit.m_blockable && this is Humanoid humanoid && humanoid.IsBlocking() && humanoid.BlockAttack(hit, attacker);
        hit.ApplyResistance(GetDamageModifiers(), out HitData.DamageModifier modifier);
        hit.ApplyArmor(GetBodyArmor());
        if (!blocked)
        {
            ApplyPushback(hit.m_dir, hit.m_pushForce);
            // A hit worth a third of the character's health knocks it off balance.
            if (hit.GetTotalDamage() * hit.m_staggerMultiplier >= GetMaxHealth() * 0.3f) Stagger();
        }
        if (m_baseAI is MonsterAI ai) ai.OnDamaged(attacker);
        ApplyDamage(hit, true, true, modifier);
    }

    /// <summary>
    /// Takes the hit's damage off the health in the ZDO. At zero the character dies on its owner's
    /// next frame (Update), so whoever measures the hit still finds the body, at zero health.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ApplyDamage(HitData hit, bool showDamageText, bool triggerEffects, HitData.DamageModifier mod = HitData.DamageModifier.Normal)
    {
        if (!Valid || !m_nview.IsOwner() || IsDead()) return;
        float damage = hit.GetTotalDamage() * (IsPlayer() ? Game.m_localDamgeTakenRate : 1f);
        if (damage <= 0f) return;
        float health = GetHealth() - damage;
        m_nview.GetZDO().Set(ZDOVars.s_health, Mathf.Max(0f, health));
    }

    /// <summary>Dies: marked dead, loot dropped, then removed (a player's body stays for the respawn).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDeath()
    {
        if (!Valid || m_dead) return;
        ZDO zdo = m_nview.GetZDO();
        zdo.Set(ZDOVars.s_dead, true);
        CountBoss(zdo, false);
        if (m_defeatSetGlobalKey.Length > 0 && ZoneSystem.instance) ZoneSystem.instance.SetGlobalKey(m_defeatSetGlobalKey);
        CharacterDrop drop = GetComponent<CharacterDrop>();
        if (drop) drop.DropLoot(GetCenterPoint(), GetLevel());
        if (this is Player player)
        {
            player.OnPlayerDeath();
            return;
        }
        m_dead = true;
        if (ZNetScene.instance) ZNetScene.instance.Destroy(gameObject);
        else Destroy(gameObject);
    }

    // A boss alive in the world counts in the global active-boss key, as long as its ZDO says so.
    private static void CountBoss(ZDO zdo, bool add)
    {
        if (!ZoneSystem.instance || zdo.GetBool(ZDOVars.s_bossCount) == add) return;
        zdo.Set(ZDOVars.s_bossCount, add);
        ZoneSystem.instance.GetGlobalKey(GlobalKeys.activeBosses, out float count);
        ZoneSystem.instance.SetGlobalKey(GlobalKeys.activeBosses, Mathf.Max(0f, count + (add ? 1f : -1f)));
    }

    public HitData.DamageModifiers GetDamageModifiers() => m_damageModifiers;

    /// <summary>Armour worn; plain characters wear none.</summary>
    public virtual float GetBodyArmor() => 0f;

    /// <summary>Pushes the character along dir: the push becomes a velocity, lighter bodies fly further.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ApplyPushback(Vector3 dir, float pushForce)
    {
        dir.y = 0f;
        if (pushForce == 0f || dir.sqrMagnitude < 0.0001f || !m_body) return;
        m_pushForce = dir.normalized * (pushForce / Mathf.Max(1f, m_body.mass));
        m_currentVel += m_pushForce;
        m_body.linearVelocity += m_pushForce;
    }

    // ---- states ------------------------------------------------------------------------------

    public bool IsStaggering() => m_staggerTimer > 0f;
    /// <summary>Knocks the character off balance for a second: no walking, no swinging.</summary>
    public void Stagger() => m_staggerTimer = 1f;
    public bool IsKnockedBack() => m_pushForce.sqrMagnitude > 1f;
    public bool InDodge() => m_dodgeTimer > 0f;
    public virtual bool InAttack() => false;
    public virtual bool IsAttached() => false;
    public virtual bool IsDebugFlying() => false;
    public virtual bool IsTeleporting() => false;
    public virtual bool IsEncumbered() => false;

    /// <summary>Creatures have no stamina pool: they always have enough.</summary>
    public virtual bool HaveStamina(float amount = 0f) => true;
    public virtual void UseStamina(float stamina) { }

    public bool InLiquidSwimDepth() => ZoneSystem.instance && GetCenterPoint().y < ZoneSystem.instance.m_waterLevel;
    public bool IsSwimming() => InLiquidSwimDepth() && !IsOnGround();
    public bool IsOnGround() => m_groundContact;
    public Collider GetLastGroundCollider() => m_lastGroundCollider;

    // ---- body --------------------------------------------------------------------------------

    public Vector3 GetCenterPoint() => m_collider ? m_collider.bounds.center : transform.position + Vector3.up * 0.9f;
    public float GetRadius() => m_collider is CapsuleCollider capsule ? capsule.radius * transform.lossyScale.x : 0.5f;
    public float GetHeight() => m_collider is CapsuleCollider capsule ? capsule.height * transform.lossyScale.y : 1.8f;
    public Vector3 GetVelocity() => m_body ? m_body.linearVelocity : Vector3.zero;

    public void SetMoveDir(Vector3 dir) => m_moveDir = dir.sqrMagnitude > 1f ? dir.normalized : dir;
    public void SetRun(bool run) => m_run = run;

    public void SetLookDir(Vector3 dir)
    {
        dir.y = 0f;
        if (dir.sqrMagnitude > 0.0001f) m_lookDir = dir.normalized;
    }

    /// <summary>Turns at once to face a point.</summary>
    public void LookAt(Vector3 point)
    {
        SetLookDir(point - transform.position);
        transform.rotation = Quaternion.LookRotation(m_lookDir);
    }

    /// <summary>The stand-in has no cloth simulation, so there is nothing to reset.</summary>
    public void ResetCloth() { }

    // ---- motion ------------------------------------------------------------------------------

    // What the feet stand on: a short ray down past the feet, on anything but characters and items.
    private void UpdateGroundContact()
    {
        if (s_groundMask == 0) s_groundMask = LayerMask.GetMask("Default", "static_solid", "piece", "terrain");
        float y = transform.position.y;
        bool ground = Physics.Raycast(transform.position + Vector3.up * 0.5f, Vector3.down, out RaycastHit hit, 0.7f, s_groundMask)
            && GetVelocity().y <= 1f;
        if (!ground)
        {
            m_groundContact = false;
            m_maxAirAltitude = Mathf.Max(m_maxAirAltitude, y);
            return;
        }
        m_lastGroundCollider = hit.collider;
        float fall = m_maxAirAltitude - y;
        m_maxAirAltitude = y;
        m_groundContact = true;
        // Landing from higher than four metres hurts.
        if (fall > 4f)
        {
            var fallHit = new HitData { m_hitType = HitData.HitType.Fall, m_point = transform.position, m_dir = Vector3.down };
            fallHit.m_damage.m_damage = Mathf.Min(100f, (fall - 4f) * 8f);
            Damage(fallHit);
        }
    }

    /// <summary>One step of motion: friction, turning, fading pushes and, on the ground, walking.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateMotion(float dt)
    {
        UpdateBodyFriction();
        m_staggerTimer -= dt;
        m_dodgeTimer -= dt;
        m_pushForce = Vector3.MoveTowards(m_pushForce, Vector3.zero, 10f * dt);
        Vector3 look = m_moveDir.sqrMagnitude > 0.01f && !InAttack() ? m_moveDir : m_lookDir;
        look.y = 0f;
        if (look.sqrMagnitude > 0.0001f)
        {
            transform.rotation = Quaternion.RotateTowards(transform.rotation, Quaternion.LookRotation(look),
                (m_run ? m_runTurnSpeed : m_turnSpeed) * dt);
        }
        if (IsOnGround()) UpdateWalking(dt);
    }

    /// <summary>
    /// Steers the walking velocity towards the wanted one and gives the body the difference. The
    /// push is exactly one direct AddForce call, which the mod's ice rewrites.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateWalking(float dt)
    {
        if (!m_body) return;
        Vector3 move = IsStaggering() || InDodge() ? Vector3.zero : m_moveDir;
        float speed = m_run ? m_runSpeed : m_speed;
        if (this is Player player) speed *= m_run ? player.GetRunSpeedFactor() : player.GetJogSpeedFactor();
        speed *= GetAttackSpeedFactorMovement();
        Vector3 wanted = new Vector3(move.x, 0f, move.z) * speed;
        m_currentVel = Vector3.MoveTowards(m_currentVel, wanted, m_acceleration * 20f * dt);
        Vector3 change = m_currentVel - m_body.linearVelocity;
        change.y = 0f;
        m_body.AddForce(change, ForceMode.VelocityChange);
    }

    /// <summary>No friction while moving or in the air, full friction standing still on the ground.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateBodyFriction()
    {
        if (!m_collider) return;
        PhysicsMaterial material = m_collider.material;
        float friction = IsOnGround() && m_moveDir.sqrMagnitude < 0.01f ? 1f : 0f;
        material.staticFriction = friction;
        material.dynamicFriction = friction;
        material.frictionCombine = PhysicsMaterialCombine.Multiply;
    }

    /// <summary>How fast the character moves while attacking; plain characters never attack.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual float GetAttackSpeedFactorMovement() => 1f;

    /// <summary>Jumps off the ground; force skips the stamina cost.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Jump(bool force = false)
    {
        if (!m_body || IsDead() || !IsOnGround() || InAttack() || IsStaggering() || IsEncumbered() || IsAttached()) return;
        if (!force)
        {
            if (!HaveStamina(m_jumpStaminaUsage)) return;
            UseStamina(m_jumpStaminaUsage);
        }
        Vector3 velocity = m_body.linearVelocity;
        velocity.y = m_jumpForce;
        ForceJump(velocity + m_moveDir * m_jumpForceForward, true);
    }

    /// <summary>Leaves the ground with the given velocity.</summary>
    public void ForceJump(Vector3 vel, bool effects = true)
    {
        if (!m_body) return;
        m_body.linearVelocity = vel;
        m_currentVel = new Vector3(vel.x, 0f, vel.z);
        m_groundContact = false;
    }
}
