/* Stand-in for the game's ItemDrop (an item lying in the world, its ItemData and the shared data of
   its kind), saving items to ZDOs, dropping and picking up. Not the game's code; written from the
   mod's calls. */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>An item lying in the world; its prefab also defines the item.</summary>
public partial class ItemDrop : MonoBehaviour, Hoverable, Interactable
{
    /// <summary>One item (or stack) of a kind.</summary>
    [Serializable]
    public partial class ItemData
    {
        public enum ItemType { None, Material, Consumable, OneHandedWeapon, TwoHandedWeapon, TwoHandedWeaponLeft, Bow, Shield, Helmet, Chest, Legs, Shoulder, Utility, Ammo, Torch, Misc }

        /// <summary>What every item of a kind has in common.</summary>
        [Serializable]
        public partial class SharedData
        {
            public string m_name = "";
            public ItemType m_itemType = ItemType.Misc;
            public Skills.SkillType m_skillType = Skills.SkillType.None;
            public int m_maxQuality = 1;
            public int m_maxStackSize = 1;
            public float m_weight = 1f;
            public bool m_useDurability;
            public bool m_canBeReparied;
            public float m_maxDurability = 100f;
            public float m_durabilityPerLevel = 50f;
            public float m_useDurabilityDrain = 1f;
            public float m_armor;
            public float m_armorPerLevel = 2f;
            public float m_blockPower;
            public float m_blockPowerPerLevel = 5f;
            public float m_timedBlockBonus = 1f;
            public float m_movementModifier;
            public HitData.DamageTypes m_damages;
            public float m_damagesPerLevel = 0.2f;
            public float m_attackForce = 20f;
            public Attack m_attack;
            public string m_ammoType = "";
            public float m_food;
            public float m_foodStamina;
            public float m_foodEitr;
            public float m_foodBurnTime;
            public EffectList m_hitEffect = new EffectList();
            public EffectList m_hitTerrainEffect = new EffectList();
            public EffectList m_triggerEffect = new EffectList();
        }

        public int m_stack = 1;
        public float m_durability = 100f;
        public int m_quality = 1;
        public int m_variant;
        public bool m_equipped;
        public int m_worldLevel;
        public Vector2Int m_gridPos;
        public GameObject m_dropPrefab;
        public Dictionary<string, string> m_customData = new Dictionary<string, string>();
        public SharedData m_shared = new SharedData();

        /// <summary>A copy of this item (the shared data stays shared).</summary>
        public ItemData Clone()
        {
            var copy = (ItemData)MemberwiseClone();
            copy.m_customData = new Dictionary<string, string>(m_customData);
            return copy;
        }

        public float GetMaxDurability() => m_shared.m_maxDurability + m_shared.m_durabilityPerLevel * (m_quality - 1);
        public float GetArmor() => m_shared.m_armor + m_shared.m_armorPerLevel * (m_quality - 1);
        public float GetBlockPower() => m_shared.m_blockPower + m_shared.m_blockPowerPerLevel * (m_quality - 1);

        /// <summary>Damage of a hit with it: more for each quality level, nothing once it is broken.</summary>
        public HitData.DamageTypes GetDamage()
        {
            HitData.DamageTypes damage = m_shared.m_damages;
            damage.Modify(m_shared.m_useDurability && m_durability <= 0f ? 0f : 1f + m_shared.m_damagesPerLevel * (m_quality - 1));
            return damage;
        }

        public bool IsWeapon() => m_shared.m_itemType is ItemType.OneHandedWeapon or ItemType.TwoHandedWeapon
            or ItemType.TwoHandedWeaponLeft or ItemType.Bow or ItemType.Torch;
        public bool IsTwoHanded() => m_shared.m_itemType is ItemType.TwoHandedWeapon or ItemType.TwoHandedWeaponLeft or ItemType.Bow;
    }

    /// <summary>Every item lying in the world.</summary>
    public static readonly List<ItemDrop> s_instances = new List<ItemDrop>();

    public ItemData m_itemData = new ItemData();
    /// <summary>Whether walking over it picks it up.</summary>
    public bool m_autoPickup = true;
    public ZNetView m_nview;

    /// <summary>Binds to the network object: a new drop saves its item there, a loaded one reads it back.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        s_instances.Add(this);
        GameObject prefab = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(Utils.GetPrefabName(gameObject)) : null;
        if (prefab) m_itemData.m_dropPrefab = prefab;
        if (!m_nview || !m_nview.IsValid()) return;
        ZDO zdo = m_nview.GetZDO();
        if (zdo.GetInt(Key("stack", -1)) > 0) LoadFromZDO(m_itemData, zdo);
        else if (m_nview.IsOwner()) SaveToZDO(m_itemData, zdo);
    }

    private void OnDestroy() => s_instances.Remove(this);

    /// <summary>Drops amount of an item into the world; the drop has woken up when it returns.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        if (item == null || !item.m_dropPrefab) return null;
        ItemDrop drop = Instantiate(item.m_dropPrefab, position, rotation).GetComponent<ItemDrop>();
        if (!drop) return null;
        drop.m_itemData = item.Clone();
        drop.m_itemData.m_stack = amount;
        drop.m_itemData.m_equipped = false;
        if (drop.m_nview && drop.m_nview.IsValid()) SaveToZDO(drop.m_itemData, drop.m_nview.GetZDO());
        return drop;
    }

    // ZDO keys of an item's values; stands keep several items apart by index.
    private static int Key(string name, int index) => (index < 0 ? name : index + "_" + name).GetStableHashCode();

    /// <summary>Writes the item's own values (not its kind) into a ZDO, under index when not -1.</summary>
    public static void SaveToZDO(ItemData item, ZDO zdo, int index = -1)
    {
        zdo.Set(Key("stack", index), item.m_stack);
        zdo.Set(Key("durability", index), item.m_durability);
        zdo.Set(Key("quality", index), item.m_quality);
        zdo.Set(Key("variant", index), item.m_variant);
        zdo.Set(Key("worldLevel", index), item.m_worldLevel);
        zdo.Set(Key("dataCount", index), item.m_customData.Count);
        int n = 0;
        foreach (KeyValuePair<string, string> pair in item.m_customData)
        {
            zdo.Set(Key("dataKey" + n, index), pair.Key);
            zdo.Set(Key("dataValue" + n++, index), pair.Value);
        }
    }

    /// <summary>Reads back what SaveToZDO wrote into item.</summary>
    public static void LoadFromZDO(ItemData item, ZDO zdo, int index = -1)
    {
        item.m_stack = zdo.GetInt(Key("stack", index), item.m_stack);
        item.m_durability = zdo.GetFloat(Key("durability", index), item.m_durability);
        item.m_quality = zdo.GetInt(Key("quality", index), item.m_quality);
        item.m_variant = zdo.GetInt(Key("variant", index), item.m_variant);
        item.m_worldLevel = zdo.GetInt(Key("worldLevel", index), item.m_worldLevel);
        item.m_customData = new Dictionary<string, string>();
        for (int n = 0, count = zdo.GetInt(Key("dataCount", index)); n < count; n++)
        {
            item.m_customData[zdo.GetString(Key("dataKey" + n, index))] = zdo.GetString(Key("dataValue" + n, index));
        }
    }

    /// <summary>Puts the item into the character's inventory and removes the drop.</summary>
    public bool Pickup(Humanoid character)
    {
        if (!m_nview || !m_nview.IsValid() || !character || character.IsDead()) return false;
        ItemData item = m_itemData.Clone();
        if (!item.m_dropPrefab && ObjectDB.instance) item.m_dropPrefab = ObjectDB.instance.GetItemPrefab(Utils.GetPrefabName(gameObject));
        string name = Localization.instance.Localize(item.m_shared.m_name);
        if (!character.GetInventory().AddItem(item))
        {
            character.Message(MessageHud.MessageType.Center, "No room for " + name);
            return false;
        }
        character.Message(MessageHud.MessageType.TopLeft, item.m_stack > 1 ? $"Picked up {item.m_stack} {name}" : "Picked up " + name, item.m_stack);
        character.EquipIfFree(item);
        if (!m_nview.IsOwner()) m_nview.ClaimOwnership();
        ZNetScene.instance.Destroy(gameObject);
        return true;
    }

    public bool Interact(Humanoid user, bool hold, bool alt) => !hold && Pickup(user);
    public bool UseItem(Humanoid user, ItemData item) => false;
    public string GetHoverName() => Localization.instance.Localize(m_itemData.m_shared.m_name);

    public string GetHoverText()
    {
        string name = GetHoverName();
        return (m_itemData.m_stack > 1 ? name + " x" + m_itemData.m_stack : name)
            + Localization.instance.Localize("\n[<color=yellow><b>$KEY_Use</b></color>] Pick up");
    }
}
