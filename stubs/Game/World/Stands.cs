/* Stand-in for the game's item stand and armor stand: items kept in the ZDO, shown on every
   machine through RPCs, and taken off by the player (not the game's code; written from the mod's
   calls). */
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>A stand holding one item, kept in the ZDO's s_item and the item's saved data.</summary>
public partial class ItemStand : MonoBehaviour, Hoverable, Interactable
{
    public string m_name = "item stand";
    /// <summary>Where the item is shown.</summary>
    public Transform m_attachOther;
    /// <summary>The item types it takes.</summary>
    public List<ItemDrop.ItemData.ItemType> m_supportedTypes = new List<ItemDrop.ItemData.ItemType>();

    [NonSerialized] public ZNetView m_nview;
    /// <summary>The item shown (its prefab's name hash; 0 for none), and its variant and quality.</summary>
    [NonSerialized] public int m_visualItem, m_visualVariant, m_visualQuality;

    private void Awake()
    {
        m_nview = GetComponentInParent<ZNetView>();
        if (m_nview && m_nview.IsValid()) m_nview.Register<int, int, int, int>("SetVisualItem", RPC_SetVisualItem);
    }

    public bool HaveAttachment() => m_nview && m_nview.IsValid() && m_nview.GetZDO().GetInt(ZDOVars.s_item) != 0;

    public bool CanAttach(ItemDrop.ItemData item) => item.m_dropPrefab && m_supportedTypes.Contains(item.m_shared.m_itemType);

    /// <summary>Shows the item (hash 0: none); the game's visual is its attach model, here the record of it.</summary>
    public void RPC_SetVisualItem(long sender, int hash, int variant, int quality, int type)
    {
        m_visualItem = hash;
        m_visualVariant = variant;
        m_visualQuality = quality;
    }

    public string GetHoverName() => Localization.instance.Localize(m_name);

    public string GetHoverText() => Localization.instance.Localize(HaveAttachment()
        ? $"{m_name} ({StandItems.Name(m_visualItem)})\n[<color=yellow><b>$KEY_Use</b></color>] Take"
        : $"{m_name} (empty)");

    /// <summary>Drops the item in front of the stand for the user to pick up.</summary>
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || !HaveAttachment()) return false;
        if (!m_nview.IsOwner()) m_nview.ClaimOwnership();
        ZDO zdo = m_nview.GetZDO();
        StandItems.Drop(zdo, zdo.GetInt(ZDOVars.s_item), -1, transform.position + transform.forward * 0.5f);
        zdo.Set(ZDOVars.s_item, 0);
        m_nview.InvokeRPC(ZNetView.Everybody, "SetVisualItem", 0, 0, 0, 0);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}

/// <summary>A stand wearing a set of items, one per slot, each kept in the ZDO's "&lt;i&gt;_item".</summary>
public partial class ArmorStand : MonoBehaviour, Hoverable, Interactable
{
    /// <summary>One place on the stand and the item types it takes.</summary>
    [Serializable]
    public partial class ArmorStandSlot
    {
        public List<ItemDrop.ItemData.ItemType> m_supportedTypes = new List<ItemDrop.ItemData.ItemType>();
        /// <summary>The item shown here (its prefab's name hash; 0 for none), and its variant.</summary>
        [NonSerialized] public int m_visualItem, m_visualVariant;
    }

    public string m_name = "armor stand";
    public List<ArmorStandSlot> m_slots = new List<ArmorStandSlot>();
    [NonSerialized] public ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview && m_nview.IsValid()) m_nview.Register<int, int, int>("RPC_SetVisualItem", RPC_SetVisualItem);
    }

    private static int SlotKey(int index) => (index.ToString() + "_item").GetStableHashCode();

    public bool CanAttach(ArmorStandSlot slot, ItemDrop.ItemData item) => slot.m_supportedTypes.Contains(item.m_shared.m_itemType);

    public bool HaveAttachment(int index) => m_nview && m_nview.IsValid() && m_nview.GetZDO().GetInt(SlotKey(index)) != 0;

    public void RPC_SetVisualItem(long sender, int index, int hash, int variant)
    {
        if (index < 0 || index >= m_slots.Count) return;
        m_slots[index].m_visualItem = hash;
        m_slots[index].m_visualVariant = variant;
    }

    public string GetHoverName() => Localization.instance.Localize(m_name);

    public string GetHoverText()
    {
        List<string> worn = new List<string>();
        for (int i = 0; i < m_slots.Count; i++)
        {
            if (HaveAttachment(i)) worn.Add(StandItems.Name(m_slots[i].m_visualItem));
        }
        return Localization.instance.Localize(worn.Count == 0 ? $"{m_name} (empty)"
            : $"{m_name} ({string.Join(", ", worn)})\n[<color=yellow><b>$KEY_Use</b></color>] Take all");
    }

    /// <summary>Drops everything on the stand in front of it for the user to pick up.</summary>
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || !m_nview || !m_nview.IsValid()) return false;
        bool any = false;
        for (int i = 0; i < m_slots.Count; i++)
        {
            if (!HaveAttachment(i)) continue;
            if (!m_nview.IsOwner()) m_nview.ClaimOwnership();
            StandItems.Drop(m_nview.GetZDO(), m_nview.GetZDO().GetInt(SlotKey(i)), i, transform.position + transform.forward * 0.8f);
            m_nview.GetZDO().Set(SlotKey(i), 0);
            m_nview.InvokeRPC(ZNetView.Everybody, "RPC_SetVisualItem", i, 0, 0);
            any = true;
        }
        return any;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}

/// <summary>What both stands do with the items they keep.</summary>
internal static partial class StandItems
{
    /// <summary>The item's name, from its prefab's name hash.</summary>
    public static string Name(int hash)
    {
        GameObject prefab = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(hash) : null;
        ItemDrop drop = prefab ? prefab.GetComponent<ItemDrop>() : null;
        return drop ? drop.m_itemData.m_shared.m_name : "?";
    }

    /// <summary>Drops the kept item, restored from the ZDO's saved data at index, at the point.</summary>
    public static void Drop(ZDO zdo, int hash, int index, Vector3 point)
    {
        GameObject prefab = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(hash) : null;
        ItemDrop drop = prefab ? prefab.GetComponent<ItemDrop>() : null;
        if (!drop) return;
        ItemDrop.ItemData item = drop.m_itemData.Clone();
        item.m_dropPrefab = prefab;
        ItemDrop.LoadFromZDO(item, zdo, index);
        ItemDrop.DropItem(item, item.m_stack, point, Quaternion.identity);
    }
}
