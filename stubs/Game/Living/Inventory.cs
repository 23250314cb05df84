/* Stand-in for the game's Inventory (a grid of items, saved to a ZPackage), ObjectDB (the item,
   status effect and recipe tables) and Recipe. Not the game's code; written from the mod's calls. */
using System.Collections.Generic;
using UnityEngine;

/// <summary>A grid of item stacks, width × height slots.</summary>
public partial class Inventory
{
    public string m_name;
    public int m_width;
    public int m_height;
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();

    public Inventory(string name, Sprite bkg, int w, int h)
    {
        m_name = name;
        m_width = w;
        m_height = h;
    }

    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    public int NrOfItems() => m_inventory.Count;
    public bool ContainsItem(ItemDrop.ItemData item) => m_inventory.Contains(item);

    public float GetTotalWeight()
    {
        float weight = 0f;
        foreach (ItemDrop.ItemData item in m_inventory) weight += item.m_shared.m_weight * item.m_stack;
        return weight;
    }

    // Stacks the item could join: the same kind and quality, with room left.
    private IEnumerable<ItemDrop.ItemData> Stacks(ItemDrop.ItemData item)
    {
        foreach (ItemDrop.ItemData other in m_inventory)
        {
            if (other != item && other.m_shared.m_name == item.m_shared.m_name && other.m_quality == item.m_quality
                && other.m_stack < other.m_shared.m_maxStackSize) yield return other;
        }
    }

    private bool FindEmptySlot(out Vector2Int slot)
    {
        for (slot = new Vector2Int(0, 0); slot.y < m_height; slot.y++)
        {
            for (slot.x = 0; slot.x < m_width; slot.x++)
            {
                Vector2Int at = slot;
                if (!m_inventory.Exists(i => i.m_gridPos == at)) return true;
            }
        }
        return false;
    }

    /// <summary>Whether the whole stack fits, on existing stacks or in a free slot.</summary>
    public bool CanAddItem(ItemDrop.ItemData item)
    {
        int room = 0;
        foreach (ItemDrop.ItemData other in Stacks(item)) room += other.m_shared.m_maxStackSize - other.m_stack;
        return room >= item.m_stack || FindEmptySlot(out _);
    }

    /// <summary>Adds the item: topping up stacks of its kind first, the rest in a free slot; false if it doesn't fit.</summary>
    public bool AddItem(ItemDrop.ItemData item)
    {
        if (item == null || m_inventory.Contains(item) || !CanAddItem(item)) return false;
        foreach (ItemDrop.ItemData other in Stacks(item))
        {
            int moved = Mathf.Min(item.m_stack, other.m_shared.m_maxStackSize - other.m_stack);
            other.m_stack += moved;
            item.m_stack -= moved;
            if (item.m_stack == 0) return true;
        }
        FindEmptySlot(out item.m_gridPos);
        m_inventory.Add(item);
        return true;
    }

    public bool RemoveItem(ItemDrop.ItemData item) => m_inventory.Remove(item);

    /// <summary>Takes amount off the item's stack; an emptied stack leaves the inventory.</summary>
    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (!m_inventory.Contains(item)) return false;
        item.m_stack -= amount;
        if (item.m_stack <= 0) m_inventory.Remove(item);
        return true;
    }

    public void RemoveAll() => m_inventory.Clear();

    /// <summary>Moves every item of another inventory that fits into this one (worn ones stay marked as worn).</summary>
    public void MoveAll(Inventory fromInventory)
    {
        foreach (ItemDrop.ItemData item in fromInventory.GetAllItems().ToArray())
        {
            if (AddItem(item)) fromInventory.RemoveItem(item);
        }
    }

    /// <summary>Writes every item: prefab name, stack, durability, slot, equipped, quality, variant, world level, custom data.</summary>
    public void Save(ZPackage pkg)
    {
        pkg.Write(m_inventory.Count);
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            pkg.Write(item.m_dropPrefab ? item.m_dropPrefab.name : "");
            pkg.Write(item.m_stack);
            pkg.Write(item.m_durability);
            pkg.Write(item.m_gridPos.x);
            pkg.Write(item.m_gridPos.y);
            pkg.Write(item.m_equipped);
            pkg.Write(item.m_quality);
            pkg.Write(item.m_variant);
            pkg.Write(item.m_worldLevel);
            pkg.Write(item.m_customData.Count);
            foreach (KeyValuePair<string, string> pair in item.m_customData)
            {
                pkg.Write(pair.Key);
                pkg.Write(pair.Value);
            }
        }
    }

    /// <summary>Replaces the contents with what Save wrote; items whose prefab is unknown are skipped.</summary>
    public void Load(ZPackage pkg)
    {
        m_inventory.Clear();
        for (int n = pkg.Size() > 0 ? pkg.ReadInt() : 0; n > 0; n--)
        {
            string prefabName = pkg.ReadString();
            GameObject prefab = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(prefabName) : null;
            ItemDrop drop = prefab ? prefab.GetComponent<ItemDrop>() : null;
            ItemDrop.ItemData item = drop ? drop.m_itemData.Clone() : new ItemDrop.ItemData();
            item.m_dropPrefab = prefab;
            item.m_stack = pkg.ReadInt();
            item.m_durability = pkg.ReadSingle();
            item.m_gridPos = new Vector2Int(pkg.ReadInt(), pkg.ReadInt());
            item.m_equipped = pkg.ReadBool();
            item.m_quality = pkg.ReadInt();
            item.m_variant = pkg.ReadInt();
            item.m_worldLevel = pkg.ReadInt();
            item.m_customData = new Dictionary<string, string>();
            for (int d = pkg.ReadInt(); d > 0; d--) item.m_customData[pkg.ReadString()] = pkg.ReadString();
            if (drop) m_inventory.Add(item);
        }
    }
}

/// <summary>The game's tables of items, status effects and recipes.</summary>
public partial class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;

    public List<GameObject> m_items = new List<GameObject>();
    public List<StatusEffect> m_StatusEffects = new List<StatusEffect>();
    public List<Recipe> m_recipes = new List<Recipe>();

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public GameObject GetItemPrefab(string name) => GetItemPrefab(name.GetStableHashCode());
    public GameObject GetItemPrefab(int hash) => m_items.Find(item => item && item.name.GetStableHashCode() == hash);
    public StatusEffect GetStatusEffect(int nameHash) => m_StatusEffects.Find(effect => effect && effect.NameHash() == nameHash);

    /// <summary>The recipe that makes the item, or null.</summary>
    public Recipe GetRecipe(ItemDrop.ItemData item) =>
        m_recipes.Find(recipe => recipe && recipe.m_item && recipe.m_item.m_itemData.m_shared.m_name == item.m_shared.m_name);
}

/// <summary>How an item is made, and where it is made and repaired.</summary>
public partial class Recipe : ScriptableObject
{
    public ItemDrop m_item;
    public CraftingStation m_craftingStation;
    public CraftingStation m_repairStation;
}
