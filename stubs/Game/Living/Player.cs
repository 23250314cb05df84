/* Stand-in for the game's Player: the local player's character, moved by its controls
   (SetControls, fed each frame from a stand-in input the host sets), with stamina, food, skills,
   custom data, teleporting, cover and weather effects, using things (Interact), and a death that
   leaves a tombstone and asks the game for a respawn. Not the game's code; written from the mod's
   calls. */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>A player character.</summary>
public partial class Player : Humanoid
{
    /// <summary>The player this machine controls.</summary>
    public static Player m_localPlayer;
    private static readonly List<Player> s_players = new List<Player>();
    private static readonly int s_playerNameKey = "playerName".GetStableHashCode();
    private static readonly Vector3[] s_coverRays =
    {
        Vector3.up, new Vector3(1f, 1f, 0f), new Vector3(-1f, 1f, 0f), new Vector3(0f, 1f, 1f), new Vector3(0f, 1f, -1f),
        new Vector3(1f, 1f, 1f), new Vector3(-1f, 1f, 1f), new Vector3(1f, 1f, -1f), new Vector3(-1f, 1f, -1f),
    };

    public float m_baseHP = 25f;
    public float m_baseStamina = 50f;
    public float m_staminaRegen = 6f;
    public float m_staminaRegenDelay = 1f;
    public float m_runStaminaDrain = 10f;
    public float m_maxCarryWeight = 300f;
    public float m_autoPickupRange = 2f;
    /// <summary>Data mods keep on the player; it is saved with the player's profile.</summary>
    public Dictionary<string, string> m_customData = new Dictionary<string, string>();

    public bool m_teleporting;
    public bool m_distantTeleport;
    public float m_teleportTimer;
    public Vector3 m_teleportTargetPos;
    public Quaternion m_teleportTargetRot = Quaternion.identity;
    public float m_coverPercentage;
    public bool m_underRoof;
    public float m_nearFireTimer;
    public bool m_attached;
    public bool m_debugFly;

    private Skills m_skills;
    private float m_stamina, m_maxStamina, m_maxEitr, m_staminaRegenTimer, m_pickupTimer, m_coverTimer;
    private readonly List<ItemDrop.ItemData> m_foods = new List<ItemDrop.ItemData>();
    private readonly Dictionary<ItemDrop.ItemData, float> m_foodTime = new Dictionary<ItemDrop.ItemData, float>();
    // Stand-in input: what the player's hands do; the one-shot presses are used up by the next frame.
    private Vector3 m_inputMove;
    private bool m_inputRun, m_inputBlock, m_inputJump;

    protected override void OnAwake()
    {
        base.OnAwake();
        m_skills = GetComponent<Skills>();
        m_stamina = m_maxStamina = m_baseStamina;
        s_players.Add(this);
    }

    protected override void OnRemoved()
    {
        s_players.Remove(this);
        if (m_localPlayer == this) m_localPlayer = null;
    }

    /// <summary>Every player character in the scene.</summary>
    public static List<Player> GetAllPlayers() => s_players;

    public void SetLocalPlayer() => m_localPlayer = this;

    /// <summary>The player has entered the world: the profile's name and saved data are taken up,
    /// and the pools are full.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnSpawned(bool spawnValkyrie = false)
    {
        PlayerProfile profile = Game.instance ? Game.instance.GetPlayerProfile() : null;
        if (this != m_localPlayer || profile == null || !m_nview || !m_nview.IsValid()) return;
        m_nview.GetZDO().Set(s_playerNameKey, profile.GetName());
        profile.LoadPlayerData(this);
        UpdateFood(0f);
        SetHealth(GetMaxHealth());
        m_stamina = m_maxStamina;
    }

    public string GetPlayerName() => m_nview && m_nview.IsValid() ? m_nview.GetZDO().GetString(s_playerNameKey, "") : "";

    /// <summary>The id of the session that plays this character.</summary>
    public long GetPlayerID() => m_nview && m_nview.IsValid() ? m_nview.GetZDO().GetOwner() : 0L;

    public Skills GetSkills() => m_skills;
    public float GetSkillFactor(Skills.SkillType skill) => m_skills ? m_skills.GetSkillFactor(skill) : 0f;

    public void RaiseSkill(Skills.SkillType skill, float value = 1f)
    {
        if (m_skills) m_skills.RaiseSkill(skill, value);
    }

    // ---- the stand-in's input -----------------------------------------------------------------

    /// <summary>Stand-in input: the way the movement keys point (world space, length up to 1), and
    /// whether run and block are held. It stays until set again.</summary>
    public void SetInput(Vector3 move, bool run = false, bool block = false)
    {
        m_inputMove = move;
        m_inputRun = run;
        m_inputBlock = block;
    }

    /// <summary>Stand-in input: a press of jump, used in the next frame.</summary>
    public void PressJump() => m_inputJump = true;

    protected override void UpdateLiving(float dt)
    {
        base.UpdateLiving(dt);
        UpdateTeleport(dt);
        if (this == m_localPlayer)
        {
            SetControls(m_inputMove, m_inputBlock, m_inputJump, m_inputRun);
            m_inputJump = false;
        }
        UpdateFood(dt);
        UpdateStamina(dt);
        UpdateCover(dt);
        UpdateEnvStatusEffects(dt);
        AutoPickup(dt);
    }

    /// <summary>What the controls ask for this frame: walking, running, blocking, jumping.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetControls(Vector3 movedir, bool block, bool jump, bool run)
    {
        if (IsTeleporting() || IsAttached()) movedir = Vector3.zero;
        movedir.y = 0f;
        SetMoveDir(movedir);
        SetLookDir(movedir);
        m_run = run && movedir.sqrMagnitude > 0.01f && HaveStamina();
        m_blocking = block;
        if (jump) Jump();
    }

    // ---- pools --------------------------------------------------------------------------------

    /// <summary>Health, stamina and eitr: the base pools plus every food being digested.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GetTotalFoodValue(out float hp, out float stamina, out float eitr)
    {
        hp = m_baseHP;
        stamina = m_baseStamina;
        eitr = 0f;
        foreach (ItemDrop.ItemData food in m_foods)
        {
            hp += food.m_shared.m_food;
            stamina += food.m_shared.m_foodStamina;
            eitr += food.m_shared.m_foodEitr;
        }
    }

    private void UpdateFood(float dt)
    {
        foreach (ItemDrop.ItemData food in m_foods.ToArray())
        {
            if ((m_foodTime[food] -= dt) > 0f) continue;
            m_foods.Remove(food);
            m_foodTime.Remove(food);
        }
        GetTotalFoodValue(out float hp, out float stamina, out float eitr);
        if (Mathf.Abs(GetMaxHealth() - hp) > 0.01f) SetMaxHealth(hp);
        m_maxStamina = stamina;
        m_maxEitr = eitr;
        m_stamina = Mathf.Min(m_stamina, m_maxStamina);
        // A fed body mends: a hundredth of the health pool a second, so a break between fights
        // brings a player back to full.
        if (m_foods.Count > 0 && GetHealth() < GetMaxHealth()) Heal(GetMaxHealth() * 0.01f * dt, false);
    }

    private void UpdateStamina(float dt)
    {
        if (m_run && m_moveDir.sqrMagnitude > 0.01f && IsOnGround()) UseStamina(m_runStaminaDrain * dt);
        if ((m_staminaRegenTimer -= dt) > 0f) return;
        float multiplier = 1f;
        m_seman.ModifyStaminaRegen(ref multiplier);
        m_stamina = Mathf.Min(m_maxStamina, m_stamina + m_staminaRegen * multiplier * dt);
    }

    public float GetStamina() => m_stamina;
    public float GetMaxStamina() => m_maxStamina;
    public float GetMaxEitr() => m_maxEitr;
    public void AddStamina(float v) => m_stamina = Mathf.Clamp(m_stamina + v, 0f, m_maxStamina);
    public override bool HaveStamina(float amount = 0f) => m_stamina > 0f && m_stamina >= amount;

    /// <summary>Spends stamina; regeneration waits a moment after.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void UseStamina(float stamina)
    {
        if (stamina <= 0f) return;
        m_stamina = Mathf.Max(0f, m_stamina - stamina);
        m_staminaRegenTimer = m_staminaRegenDelay;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetJogSpeedFactor() => 1f + GetEquipmentMovementModifier();

    /// <summary>Running gets faster with the Run skill.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetRunSpeedFactor() => (1f + GetEquipmentMovementModifier()) * (1f + GetSkillFactor(Skills.SkillType.Run) * 0.25f);

    public override bool IsEncumbered() => m_inventory != null && m_inventory.GetTotalWeight() > m_maxCarryWeight;
    public override bool IsTeleporting() => m_teleporting;
    public override bool IsAttached() => m_attached;
    public override bool IsDebugFlying() => m_debugFly;
    public void AttachStop() => m_attached = false;

    /// <summary>Eats food (it fills the pools while digested, three at most) or drinks (at once).</summary>
    public bool ConsumeItem(Inventory inventory, ItemDrop.ItemData item)
    {
        ItemDrop.ItemData.SharedData shared = item.m_shared;
        if (shared.m_foodBurnTime <= 0f)
        {
            if (shared.m_food <= 0f && shared.m_foodStamina <= 0f) return false;
            Heal(shared.m_food);
            AddStamina(shared.m_foodStamina);
        }
        else
        {
            if (m_foods.Count >= 3 || m_foods.Exists(f => f.m_shared.m_name == shared.m_name)) return false;
            ItemDrop.ItemData food = item.Clone();
            m_foods.Add(food);
            m_foodTime[food] = shared.m_foodBurnTime;
            UpdateFood(0f);
            Heal(shared.m_food);
        }
        inventory.RemoveItem(item, 1);
        return true;
    }

    // Walking over a loose item picks it up, if the item allows it.
    private void AutoPickup(float dt)
    {
        if ((m_pickupTimer -= dt) > 0f) return;
        m_pickupTimer = 0.25f;
        foreach (ItemDrop drop in ItemDrop.s_instances.ToArray())
        {
            if (drop && drop.m_autoPickup && Vector3.Distance(drop.transform.position, transform.position) <= m_autoPickupRange) drop.Pickup(this);
        }
    }

    // ---- using things -------------------------------------------------------------------------

    /// <summary>Uses go: the first Interactable on it or its parents gets Interact(this, hold, alt).</summary>
    public bool Interact(GameObject go, bool hold, bool alt)
    {
        if (!go || IsDead() || InAttack() || IsTeleporting()) return false;
        Interactable target = go.GetComponentInParent<Interactable>(true);
        return target != null && target.Interact(this, hold, alt);
    }

    // ---- teleporting ---------------------------------------------------------------------------

    /// <summary>Starts a teleport; the player arrives once the fade is over and the place is loaded.</summary>
    public bool TeleportTo(Vector3 pos, Quaternion rot, bool distantTeleport)
    {
        if (IsTeleporting()) return false;
        m_teleporting = true;
        m_distantTeleport = distantTeleport;
        m_teleportTimer = 0f;
        m_teleportTargetPos = pos;
        m_teleportTargetRot = rot;
        return true;
    }

    /// <summary>Counts the teleport on and, after a second's fade, sets the player down on the floor there.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateTeleport(float dt)
    {
        if (!m_teleporting) return;
        m_teleportTimer += dt;
        ZoneSystem zones = ZoneSystem.instance;
        if (m_teleportTimer < 1f || !zones || !zones.IsZoneLoaded(m_teleportTargetPos)) return;
        Vector3 pos = m_teleportTargetPos;
        if (zones.FindFloor(pos, out float floor)) pos.y = Mathf.Max(pos.y, floor);
        transform.SetPositionAndRotation(pos, m_teleportTargetRot);
        if (m_body) m_body.linearVelocity = Vector3.zero;
        m_currentVel = Vector3.zero;
        m_maxAirAltitude = pos.y;
        m_teleporting = false;
        ResetCloth();
    }

    // ---- shelter and weather -------------------------------------------------------------------

    /// <summary>How much of the sky is blocked over the player's head, and whether there is a roof.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateCover(float dt)
    {
        if ((m_coverTimer -= dt) > 0f) return;
        m_coverTimer = 1f;
        int mask = LayerMask.GetMask("Default", "static_solid", "piece");
        Vector3 head = GetCenterPoint() + Vector3.up * GetHeight() * 0.5f;
        int covered = 0;
        foreach (Vector3 ray in s_coverRays)
        {
            if (Physics.Raycast(head, ray, 30f, mask)) covered++;
        }
        m_underRoof = Physics.Raycast(head, Vector3.up, 30f, mask);
        m_coverPercentage = covered / (float)s_coverRays.Length;
    }

    /// <summary>The weather's effects: wet in the rain without a roof, cold away from fire in the cold.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateEnvStatusEffects(float dt)
    {
        m_nearFireTimer += dt;
        EnvMan env = EnvMan.instance;
        if (!env) return;
        if (env.IsWet() && !m_underRoof) m_seman.AddStatusEffect(SEMan.s_statusEffectWet, true);
        if ((env.IsCold() || env.IsFreezing()) && m_nearFireTimer > 1f && !m_underRoof) m_seman.AddStatusEffect(SEMan.s_statusEffectCold, true);
        else m_seman.RemoveStatusEffect(SEMan.s_statusEffectCold, true);
    }

    // ---- death and saving ------------------------------------------------------------------------

    /// <summary>From OnDeath: the gear goes into a tombstone, the profile is saved, a respawn is asked for.</summary>
    internal void OnPlayerDeath()
    {
        SetMoveDir(Vector3.zero);
        m_foods.Clear();
        m_foodTime.Clear();
        m_seman.RemoveAllStatusEffects();
        CreateTombStone();
        if (this != m_localPlayer || !Game.instance) return;
        Game.instance.GetPlayerProfile()?.SavePlayerData(this);
        Message(MessageHud.MessageType.Center, "You died");
        Game.instance.RequestRespawn(Game.instance.m_respawnDelay, true);
    }

    private void CreateTombStone()
    {
        GameObject prefab = ZNetScene.instance ? ZNetScene.instance.GetPrefab("Player_tombstone") : null;
        if (m_inventory.NrOfItems() == 0 || !prefab) return;
        // The items keep their worn mark, so taking them back puts them on again.
        GameObject go = Instantiate(prefab, GetCenterPoint(), transform.rotation);
        Container container = go.GetComponent<Container>();
        if (container) container.GetInventory().MoveAll(m_inventory);
        TombStone tombStone = go.GetComponent<TombStone>();
        if (tombStone) tombStone.Setup(GetPlayerName(), GetPlayerID());
    }

    /// <summary>Writes the inventory, skills and custom data.</summary>
    public void Save(ZPackage pkg)
    {
        pkg.Write(1);
        var inventory = new ZPackage();
        m_inventory.Save(inventory);
        pkg.Write(inventory);
        var skills = new ZPackage();
        if (m_skills) m_skills.Save(skills);
        pkg.Write(skills);
        pkg.Write(m_customData.Count);
        foreach (KeyValuePair<string, string> pair in m_customData)
        {
            pkg.Write(pair.Key);
            pkg.Write(pair.Value);
        }
    }

    /// <summary>Reads back what Save wrote, wearing again what was worn.</summary>
    public void Load(ZPackage pkg)
    {
        pkg.ReadInt();
        UnequipAllItems();
        m_inventory.Load(pkg.ReadPackage());
        EquipInventoryItems();
        ZPackage skills = pkg.ReadPackage();
        if (m_skills) m_skills.Load(skills);
        m_customData.Clear();
        for (int n = pkg.ReadInt(); n > 0; n--) m_customData[pkg.ReadString()] = pkg.ReadString();
    }
}
