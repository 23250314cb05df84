/* Stand-in for the game's built pieces and what the player does with them: Hoverable, Interactable,
   EffectList, Piece, WearNTear, Door, Container, CraftingStation, Fireplace and TeleportWorld (not
   the game's code; written from the mod's calls). */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>Something that shows text when the player looks at it.</summary>
public interface Hoverable
{
    string GetHoverText();
    string GetHoverName();
}

/// <summary>Something the player can use: the use key (alt with the alternative key held), or an item on it.</summary>
public interface Interactable
{
    bool Interact(Humanoid user, bool hold, bool alt);
    bool UseItem(Humanoid user, ItemDrop.ItemData item);
}

/// <summary>Effect prefabs spawned together (sounds, particles).</summary>
[Serializable]
public partial class EffectList
{
    /// <summary>One effect prefab and how it is placed.</summary>
    [Serializable]
    public partial class EffectData
    {
        public GameObject m_prefab;
        public bool m_enabled = true;
        /// <summary>Spawned only for this variant; -1 for all.</summary>
        public int m_variant = -1;
        /// <summary>Follows the parent it is created under.</summary>
        public bool m_attach;
        /// <summary>Takes the scale Create is given.</summary>
        public bool m_scale;
    }

    public EffectData[] m_effectPrefabs = new EffectData[0];

    /// <summary>Spawns each enabled effect of the variant at the place, and returns them.</summary>
    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f, int variant = -1)
    {
        List<GameObject> made = new List<GameObject>();
        foreach (EffectData effect in m_effectPrefabs ?? new EffectData[0])
        {
            if (effect == null || !effect.m_enabled || !effect.m_prefab) continue;
            if (variant >= 0 && effect.m_variant >= 0 && variant != effect.m_variant) continue;
            GameObject go = UnityEngine.Object.Instantiate(effect.m_prefab, basePos, baseRot);
            if (effect.m_attach && baseParent) go.transform.SetParent(baseParent, true);
            if (effect.m_scale) go.transform.localScale *= scale;
            made.Add(go);
        }
        return made.ToArray();
    }
}

/// <summary>A buildable piece.</summary>
public partial class Piece : MonoBehaviour
{
    public enum PieceCategory
    {
        Misc,
        Crafting,
        BuildingWorkbench,
        BuildingStonecutter,
        Furniture,
    }

    public string m_name = "";
    public PieceCategory m_category;
    public bool m_canBeRemoved = true;
    [NonSerialized] public ZNetView m_nview;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake() => m_nview = GetComponent<ZNetView>();

    /// <summary>Records the player who built it.</summary>
    public void SetCreator(long uid)
    {
        if (m_nview && m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_creator, uid);
    }

    public long GetCreator() => m_nview && m_nview.IsValid() ? m_nview.GetZDO().GetLong(ZDOVars.s_creator) : 0L;

    /// <summary>Built by a player, not placed by code or the world.</summary>
    public bool IsPlacedByPlayer() => GetCreator() != 0L;
}

/// <summary>A piece's health, and its damage and removal, run on its owner.</summary>
public partial class WearNTear : MonoBehaviour
{
    public enum MaterialType
    {
        Wood,
        Stone,
        Iron,
        HardWood,
        Marble,
    }

    public MaterialType m_materialType;
    public float m_health = 100f;

    // Wear from weather and from lack of support is not modelled: the stand-in ground holds
    // everything up. The flags are kept as the mod sets them.
    public bool m_noRoofWear = true;
    public bool m_noSupportWear = true;

    [NonSerialized] public ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (!m_nview || !m_nview.IsValid()) return;
        m_nview.Register<HitData>("RPC_Damage", RPC_Damage);
        m_nview.Register("RPC_Remove", RPC_Remove);
    }

    /// <summary>Health left, as the ZDO keeps it.</summary>
    public float GetHealth() => m_nview.IsValid() ? m_nview.GetZDO().GetFloat(ZDOVars.s_health, m_health) : 0f;

    /// <summary>Hits the piece; its owner applies the damage.</summary>
    public void Damage(HitData hit) => m_nview.InvokeRPC("RPC_Damage", hit);

    /// <summary>Takes the piece down; its owner removes it.</summary>
    public void Remove() => m_nview.InvokeRPC("RPC_Remove");

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_Damage(long sender, HitData hit)
    {
        if (!m_nview.IsValid() || !m_nview.IsOwner()) return;
        ApplyDamage(hit.GetTotalDamage());
    }

    /// <summary>Takes damage off the health; the piece breaks at 0. False when nothing was taken.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool ApplyDamage(float damage)
    {
        float health = GetHealth();
        if (health <= 0f || damage <= 0f) return false;
        health -= damage;
        m_nview.GetZDO().Set(ZDOVars.s_health, health);
        if (health <= 0f) m_nview.Destroy();
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_Remove(long sender)
    {
        if (m_nview.IsValid() && m_nview.IsOwner()) m_nview.Destroy();
    }
}

/// <summary>A door: its ZDO's state is 0 when shut, 1 or -1 when open (the way it swung).</summary>
public partial class Door : MonoBehaviour, Hoverable, Interactable
{
    public string m_name = "door";
    [NonSerialized] public ZNetView m_nview;

    private void Awake() => m_nview = GetComponent<ZNetView>();

    public bool IsOpen() => m_nview.IsValid() && m_nview.GetZDO().GetInt(ZDOVars.s_state) != 0;

    public string GetHoverName() => Localization.instance.Localize(m_name);

    public string GetHoverText() =>
        Localization.instance.Localize($"{m_name}\n[<color=yellow><b>$KEY_Use</b></color>] {(IsOpen() ? "Close" : "Open")}");

    /// <summary>Opens a shut door away from the user, or shuts an open one.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold || !m_nview.IsValid()) return false;
        if (!m_nview.IsOwner()) m_nview.ClaimOwnership();
        ZDO zdo = m_nview.GetZDO();
        bool inFront = Vector3.Dot(character.transform.position - transform.position, transform.forward) > 0f;
        zdo.Set(ZDOVars.s_state, zdo.GetInt(ZDOVars.s_state) != 0 ? 0 : inFront ? -1 : 1);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}

/// <summary>A chest: an inventory of m_width by m_height slots, opened with the use key.</summary>
public partial class Container : MonoBehaviour, Hoverable, Interactable
{
    public string m_name = "chest";
    public int m_width = 3;
    public int m_height = 2;
    [NonSerialized] public ZNetView m_nview;
    [NonSerialized] private Inventory m_inventory;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_inventory = new Inventory(m_name, null, m_width, m_height);
    }

    public Inventory GetInventory() => m_inventory;

    public string GetHoverName() => Localization.instance.Localize(m_name);

    /// <summary>The name and what is inside, since the stand-in has no container window to show it.</summary>
    public string GetHoverText()
    {
        List<string> items = m_inventory.GetAllItems().ConvertAll(i => (i.m_stack > 1 ? i.m_stack + " " : "")
            + i.m_shared.m_name + (i.m_quality > 1 ? " (" + i.m_quality + " stars)" : ""));
        return Localization.instance.Localize(items.Count == 0 ? m_name + " (empty)"
            : $"{m_name} ({string.Join(", ", items)})\n[<color=yellow><b>$KEY_Use</b></color>] Take all");
    }

    /// <summary>Opening the chest: with no window to move items by hand, the user takes all that fits.</summary>
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || !m_nview || !m_nview.IsValid()) return false;
        if (!m_nview.IsOwner()) m_nview.ClaimOwnership();
        user.GetInventory().MoveAll(m_inventory);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}

/// <summary>A crafting station.</summary>
public partial class CraftingStation : MonoBehaviour
{
    public string m_name = "";
    public bool m_craftRequireRoof = true;
    public bool m_craftRequireFire = true;
    [NonSerialized] public ZNetView m_nview;

    private void Awake() => m_nview = GetComponent<ZNetView>();

    /// <summary>The station's level. Station extensions are not part of the stand-in, so a station
    /// works at its base level, 1.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public int GetLevel() => 1;
}

/// <summary>A fire: burns its fuel (kept in the ZDO) unless infinite, and goes out while wet.</summary>
public partial class Fireplace : MonoBehaviour
{
    public string m_name = "fire";
    public float m_maxFuel = 10f;
    public float m_startFuel = 3f;
    /// <summary>Seconds one unit of fuel burns.</summary>
    public float m_secPerFuel = 3f;
    /// <summary>How near a burning fire warms players.</summary>
    public float m_heatRadius = 3f;
    public bool m_infiniteFuel;
    public GameObject m_enabledObject;
    public GameObject m_enabledObjectLow;
    public GameObject m_enabledObjectHigh;
    public GameObject m_fullObject;
    public GameObject m_halfObject;
    public GameObject m_emptyObject;

    /// <summary>Rained on, and so out.</summary>
    [NonSerialized] public bool m_wet;
    [NonSerialized] public ZNetView m_nview;
    private float m_wetTimer;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview && m_nview.IsOwner() && m_nview.GetZDO().GetFloat(ZDOVars.s_fuel, -1f) < 0f)
            m_nview.GetZDO().Set(ZDOVars.s_fuel, m_startFuel);
    }

    public float GetFuel() => m_nview && m_nview.IsValid() ? m_nview.GetZDO().GetFloat(ZDOVars.s_fuel) : 0f;

    public bool IsBurning() => !m_wet && GetFuel() > 0f;

    private void Update()
    {
        if (!m_nview || !m_nview.IsValid()) return;
        if ((m_wetTimer -= Time.deltaTime) <= 0f)
        {
            m_wetTimer = 1f;
            CheckWet();
        }
        if (m_nview.IsOwner() && !m_infiniteFuel && IsBurning())
            m_nview.GetZDO().Set(ZDOVars.s_fuel, Mathf.Max(0f, GetFuel() - Time.deltaTime / m_secPerFuel));
        bool burning = IsBurning();
        if (burning)
        {
            foreach (Player player in Player.GetAllPlayers())
            {
                if (Vector3.Distance(player.transform.position, transform.position) < m_heatRadius) player.m_nearFireTimer = 0f;
            }
        }
        float fuel = GetFuel() / m_maxFuel;
        Show(m_enabledObject, burning);
        Show(m_enabledObjectHigh, burning);
        Show(m_fullObject, fuel >= 0.5f);
        Show(m_halfObject, fuel > 0f && fuel < 0.5f);
        Show(m_emptyObject, fuel <= 0f);
    }

    private static void Show(GameObject part, bool on)
    {
        if (part && part.activeSelf != on) part.SetActive(on);
    }

    /// <summary>Wet in wet weather unless a roof is overhead.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void CheckWet()
    {
        float top = transform.position.y;
        foreach (Collider c in GetComponentsInChildren<Collider>()) top = Mathf.Max(top, c.bounds.max.y);
        Vector3 above = new Vector3(transform.position.x, top + 0.1f, transform.position.z);
        bool roof = Physics.Raycast(above, Vector3.up, 30f, LayerMask.GetMask("Default", "static_solid", "piece"));
        m_wet = EnvMan.instance && EnvMan.instance.IsWet() && !roof;
    }
}

/// <summary>A portal: leads to the portal with the same tag; walking into it takes the local player there.</summary>
public partial class TeleportWorld : MonoBehaviour, Hoverable, Interactable
{
    public string m_name = "portal";
    /// <summary>Lets players carry anything through. The game keeps ores and metals out of portals;
    /// the stand-in has none, so everything goes through either way.</summary>
    public bool m_allowAllItems;
    /// <summary>How close the player walks to go through.</summary>
    public float m_activationRange = 1.2f;
    [NonSerialized] public ZNetView m_nview;
    private bool m_inside;

    private void Awake() => m_nview = GetComponent<ZNetView>();

    /// <summary>The portal's tag.</summary>
    public string GetText() => m_nview.IsValid() ? m_nview.GetZDO().GetString(ZDOVars.s_tag, "") : "";

    /// <summary>Whether the tag has found another portal that still exists.</summary>
    public bool HaveTarget() => m_nview.IsValid() && ZDOMan.instance.GetZDO(m_nview.GetZDO().GetZDOID(ZDOVars.s_target)) != null;

    public string GetHoverName() => Localization.instance.Localize(m_name);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText() => Localization.instance.Localize(
        $"{m_name} \"{GetText()}\"\n{(HaveTarget() ? "Connected" : "Not connected")}\n[<color=yellow><b>$KEY_Use</b></color>] Show tag");

    /// <summary>Tells the user the tag (the stand-in has no text box to rename it in).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid human, bool hold, bool alt)
    {
        if (hold) return false;
        human.Message(MessageHud.MessageType.Center, $"Portal tag: \"{GetText()}\"");
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

    private void Update()
    {
        Player player = Player.m_localPlayer;
        bool inside = player && !player.IsDead() && Vector3.Distance(player.transform.position, transform.position) < m_activationRange;
        if (inside && !m_inside && !player.IsTeleporting() && HaveTarget())
        {
            // Out in front of the other portal, facing away from it, clear of its own range.
            ZDO target = ZDOMan.instance.GetZDO(m_nview.GetZDO().GetZDOID(ZDOVars.s_target));
            Vector3 exit = target.GetPosition() + target.GetRotation() * Vector3.forward * (m_activationRange + 1f);
            player.TeleportTo(exit, target.GetRotation(), true);
        }
        m_inside = inside;
    }
}
