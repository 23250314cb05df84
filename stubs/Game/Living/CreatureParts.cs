/* Stand-in for the game's smaller creature parts: Tameable, CharacterDrop (loot on death),
   VisEquipment (looks and worn items, kept on the ZDO for every peer) and TombStone (a dead
   player's belongings). Not the game's code; written from the mod's calls. */
using System;
using Random = UnityEngine.Random;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>Marks a creature that can be tamed, with the effect shown when it is.</summary>
public partial class Tameable : MonoBehaviour
{
    public EffectList m_tamedEffect = new EffectList();
}

/// <summary>What a creature leaves behind when it dies.</summary>
public partial class CharacterDrop : MonoBehaviour
{
    /// <summary>One possible drop: an item prefab, how many, how likely.</summary>
    [Serializable]
    public partial class Drop
    {
        public GameObject m_prefab;
        public int m_amountMin = 1;
        public int m_amountMax = 1;
        public float m_chance = 1f;
        public bool m_levelMultiplier = true;
    }

    public List<Drop> m_drops = new List<Drop>();

    /// <summary>Rolls each drop and scatters what comes up around the point.</summary>
    public void DropLoot(Vector3 point, int level)
    {
        foreach (Drop drop in m_drops)
        {
            ItemDrop item = drop.m_prefab ? drop.m_prefab.GetComponent<ItemDrop>() : null;
            if (!item || Random.value > drop.m_chance) continue;
            int amount = Random.Range(drop.m_amountMin, drop.m_amountMax + 1) * (drop.m_levelMultiplier ? level : 1);
            if (amount <= 0) continue;
            ItemDrop.ItemData data = item.m_itemData.Clone();
            data.m_dropPrefab = drop.m_prefab;
            Vector2 scatter = Random.insideUnitCircle * 0.5f;
            ItemDrop.DropItem(data, amount, point + new Vector3(scatter.x, 0.5f, scatter.y), Quaternion.Euler(0f, Random.Range(0f, 360f), 0f));
        }
    }
}

/// <summary>How a character looks: model, colours, hair, beard and worn items, on its ZDO.</summary>
public partial class VisEquipment : MonoBehaviour
{
    public int m_modelIndex;
    public Vector3 m_skinColor = Vector3.one;
    public Vector3 m_hairColor = Vector3.one;
    public int m_hairItem;
    public int m_beardItem;
    private ZNetView m_nview;

    private void Awake() => m_nview = GetComponent<ZNetView>();

    private void Store(string key, int value)
    {
        if (m_nview && m_nview.IsValid()) m_nview.GetZDO().Set(key.GetStableHashCode(), value);
    }

    private void Store(string key, Vector3 value)
    {
        if (m_nview && m_nview.IsValid()) m_nview.GetZDO().Set(key.GetStableHashCode(), value);
    }

    public void SetModel(int index) => Store("ModelIndex", m_modelIndex = index);
    public void SetSkinColor(Vector3 color) => Store("SkinColor", m_skinColor = color);
    public void SetHairColor(Vector3 color) => Store("HairColor", m_hairColor = color);
    public void SetHairItem(int hash) => Store("HairItem", m_hairItem = hash);
    public void SetBeardItem(int hash) => Store("BeardItem", m_beardItem = hash);

    /// <summary>Shows an item (by prefab name, "" for none) in the slot of its type.</summary>
    public void SetItem(ItemDrop.ItemData.ItemType slot, string prefabName) => Store(slot + "Item", prefabName.GetStableHashCode());
}

/// <summary>A dead player's grave: a container holding what they carried.</summary>
public partial class TombStone : MonoBehaviour, Hoverable, Interactable
{
    private static readonly int s_ownerNameKey = "ownerName".GetStableHashCode();
    private static readonly int s_ownerKey = "owner".GetStableHashCode();

    public ZNetView m_nview;
    private Container m_container;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_container = GetComponent<Container>();
    }

    /// <summary>Names whose grave it is.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Setup(string ownerName, long ownerUID)
    {
        if (!m_nview || !m_nview.IsValid()) return;
        m_nview.GetZDO().Set(s_ownerNameKey, ownerName);
        m_nview.GetZDO().Set(s_ownerKey, ownerUID);
    }

    public string GetOwnerName() => m_nview && m_nview.IsValid() ? m_nview.GetZDO().GetString(s_ownerNameKey, "") : "";
    public string GetHoverName() => GetOwnerName() + "'s grave";
    public string GetHoverText() => GetHoverName() + Localization.instance.Localize("\n[<color=yellow><b>$KEY_Use</b></color>] Take everything");

    /// <summary>Takes everything into the user's inventory; the empty grave goes.</summary>
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || !m_container || !m_nview || !m_nview.IsValid()) return false;
        Inventory inventory = m_container.GetInventory();
        user.GetInventory().MoveAll(inventory);
        if (user is Player player) player.EquipInventoryItems();
        if (inventory.NrOfItems() > 0) return true;
        if (!m_nview.IsOwner()) m_nview.ClaimOwnership();
        ZNetScene.instance.Destroy(gameObject);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}
