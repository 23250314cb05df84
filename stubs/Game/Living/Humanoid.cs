/* Stand-in for the game's Humanoid: a character with an inventory and equipment that fights with
   the weapon in hand (StartAttack → Attack) and blocks with its shield (BlockAttack). Not the game's
   code; written from the mod's calls. */
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>A character that carries, wears and swings items.</summary>
public partial class Humanoid : Character
{
    /// <summary>Items given and equipped when the character is made.</summary>
    public GameObject[] m_defaultItems = new GameObject[0];
    /// <summary>One of each list is given at random, if it has any.</summary>
    public GameObject[] m_randomWeapon = new GameObject[0];
    public GameObject[] m_randomArmor = new GameObject[0];
    public GameObject[] m_randomShield = new GameObject[0];
    /// <summary>What it hits with when nothing is in its hands.</summary>
    public ItemDrop m_unarmedWeapon;
    public float m_blockStaminaDrain = 10f;
    /// <summary>Seconds since the block was raised; -1 while not blocking.</summary>
    public float m_blockTimer = -1f;
    /// <summary>Whether the controls hold the block up.</summary>
    public bool m_blocking;

    public VisEquipment m_visEquipment;
    protected Inventory m_inventory;
    protected ItemDrop.ItemData m_rightItem, m_leftItem, m_chestItem, m_legItem, m_helmetItem, m_shoulderItem, m_utilityItem, m_ammoItem;
    private Attack m_currentAttack;
    private float m_attackTimer;

    protected override void OnAwake()
    {
        m_inventory = new Inventory("Inventory", null, 8, 4);
        m_visEquipment = GetComponent<VisEquipment>();
        if (!m_nview || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        foreach (GameObject prefab in m_defaultItems) GiveItem(prefab);
        foreach (GameObject[] pick in new[] { m_randomWeapon, m_randomArmor, m_randomShield })
        {
            if (pick != null && pick.Length > 0) GiveItem(pick[Random.Range(0, pick.Length)]);
        }
    }

    // Puts a copy of an item prefab in the inventory and wears or wields it.
    private void GiveItem(GameObject prefab)
    {
        ItemDrop drop = prefab ? prefab.GetComponent<ItemDrop>() : null;
        if (!drop) return;
        ItemDrop.ItemData item = drop.m_itemData.Clone();
        item.m_dropPrefab = prefab;
        if (m_inventory.AddItem(item)) EquipItem(item, false);
    }

    protected override void UpdateLiving(float dt)
    {
        m_attackTimer -= dt;
        if (m_attackTimer <= 0f) m_currentAttack = null;
        // The block timer counts from the moment the block goes up; a parry is a fresh block.
        if (m_blocking && GetCurrentBlocker() != null && !InAttack()) m_blockTimer = m_blockTimer < 0f ? 0f : m_blockTimer + dt;
        else m_blockTimer = -1f;
    }

    public Inventory GetInventory() => m_inventory;

    // ---- equipment ----------------------------------------------------------------------------

    public ItemDrop.ItemData GetRightItem() => m_rightItem;
    public ItemDrop.ItemData GetLeftItem() => m_leftItem;
    public ItemDrop.ItemData GetAmmoItem() => m_ammoItem;

    /// <summary>The weapon used to attack: what is in hand, else the bare hands.</summary>
    public ItemDrop.ItemData GetCurrentWeapon()
    {
        if (m_rightItem != null && m_rightItem.IsWeapon()) return m_rightItem;
        if (m_leftItem != null && m_leftItem.IsWeapon()) return m_leftItem;
        return m_unarmedWeapon ? m_unarmedWeapon.m_itemData : null;
    }

    /// <summary>What blocks: the shield, else the weapon.</summary>
    public ItemDrop.ItemData GetCurrentBlocker() => m_leftItem != null && m_leftItem.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield
        ? m_leftItem : GetCurrentWeapon();

    /// <summary>Wears or wields an item in its slot, taking off what was there.</summary>
    public bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null) return false;
        switch (item.m_shared.m_itemType)
        {
            case ItemDrop.ItemData.ItemType.OneHandedWeapon:
            case ItemDrop.ItemData.ItemType.Torch:
                if (m_leftItem != null && m_leftItem.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Shield) UnequipItem(m_leftItem);
                UnequipItem(m_rightItem);
                m_rightItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Shield:
                if (m_rightItem != null && m_rightItem.IsTwoHanded()) UnequipItem(m_rightItem);
                UnequipItem(m_leftItem);
                m_leftItem = item;
                break;
            case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
            case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
            case ItemDrop.ItemData.ItemType.Bow:
                UnequipItem(m_rightItem);
                UnequipItem(m_leftItem);
                m_rightItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Chest: UnequipItem(m_chestItem); m_chestItem = item; break;
            case ItemDrop.ItemData.ItemType.Legs: UnequipItem(m_legItem); m_legItem = item; break;
            case ItemDrop.ItemData.ItemType.Helmet: UnequipItem(m_helmetItem); m_helmetItem = item; break;
            case ItemDrop.ItemData.ItemType.Shoulder: UnequipItem(m_shoulderItem); m_shoulderItem = item; break;
            case ItemDrop.ItemData.ItemType.Utility: UnequipItem(m_utilityItem); m_utilityItem = item; break;
            case ItemDrop.ItemData.ItemType.Ammo: UnequipItem(m_ammoItem); m_ammoItem = item; break;
            default: return false;
        }
        item.m_equipped = true;
        if (m_visEquipment) m_visEquipment.SetItem(item.m_shared.m_itemType, item.m_dropPrefab ? item.m_dropPrefab.name : "");
        return true;
    }

    /// <summary>Equips an item picked up when its place is free (hands for weapons), so gear taken goes on.</summary>
    public void EquipIfFree(ItemDrop.ItemData item)
    {
        if (item == null || !m_inventory.ContainsItem(item)) return;
        ItemDrop.ItemData current = item.m_shared.m_itemType switch
        {
            ItemDrop.ItemData.ItemType.Shield => m_leftItem ?? (m_rightItem != null && m_rightItem.IsTwoHanded() ? m_rightItem : null),
            ItemDrop.ItemData.ItemType.Chest => m_chestItem,
            ItemDrop.ItemData.ItemType.Legs => m_legItem,
            ItemDrop.ItemData.ItemType.Helmet => m_helmetItem,
            ItemDrop.ItemData.ItemType.Shoulder => m_shoulderItem,
            ItemDrop.ItemData.ItemType.Utility => m_utilityItem,
            ItemDrop.ItemData.ItemType.Ammo => m_ammoItem,
            _ when item.IsTwoHanded() => m_rightItem ?? m_leftItem,
            _ => m_rightItem,
        };
        if (current == null) EquipItem(item);
    }

    public void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null) return;
        if (m_rightItem == item) m_rightItem = null;
        if (m_leftItem == item) m_leftItem = null;
        if (m_chestItem == item) m_chestItem = null;
        if (m_legItem == item) m_legItem = null;
        if (m_helmetItem == item) m_helmetItem = null;
        if (m_shoulderItem == item) m_shoulderItem = null;
        if (m_utilityItem == item) m_utilityItem = null;
        if (m_ammoItem == item) m_ammoItem = null;
        item.m_equipped = false;
        if (m_visEquipment) m_visEquipment.SetItem(item.m_shared.m_itemType, "");
    }

    public void UnequipAllItems()
    {
        foreach (ItemDrop.ItemData item in new[] { m_rightItem, m_leftItem, m_chestItem, m_legItem, m_helmetItem, m_shoulderItem, m_utilityItem, m_ammoItem })
        {
            UnequipItem(item, false);
        }
    }

    /// <summary>Equips again what the inventory marks as equipped (after a load).</summary>
    public void EquipInventoryItems()
    {
        foreach (ItemDrop.ItemData item in m_inventory.GetAllItems().ToArray())
        {
            if (!item.m_equipped) continue;
            item.m_equipped = false;
            EquipItem(item, false);
        }
    }

    /// <summary>Uses an item from an inventory: food is eaten, gear is put on or taken off.</summary>
    public bool UseItem(Inventory inventory, ItemDrop.ItemData item, bool fromInventoryGui)
    {
        if (item == null || IsDead()) return false;
        if (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable) return this is Player player && player.ConsumeItem(inventory, item);
        if (item.m_equipped)
        {
            UnequipItem(item);
            return true;
        }
        return EquipItem(item);
    }

    /// <summary>Drops amount of an item from an inventory in front of the character.</summary>
    public bool DropItem(Inventory inventory, ItemDrop.ItemData item, int amount)
    {
        if (item == null || amount <= 0 || item.m_dropPrefab == null) return false;
        amount = Mathf.Min(amount, item.m_stack);
        if (amount == item.m_stack) UnequipItem(item);
        ItemDrop.ItemData dropped = item.Clone();
        dropped.m_equipped = false;
        inventory.RemoveItem(item, amount);
        ItemDrop drop = ItemDrop.DropItem(dropped, amount, transform.position + transform.forward + Vector3.up, transform.rotation);
        // Not swept straight back up by walking past: it has to be picked up on purpose.
        if (drop) drop.m_autoPickup = false;
        return drop;
    }

    /// <summary>Armour of every worn piece.</summary>
    public override float GetBodyArmor()
    {
        float armor = 0f;
        foreach (ItemDrop.ItemData item in new[] { m_chestItem, m_legItem, m_helmetItem, m_shoulderItem, m_utilityItem })
        {
            if (item != null) armor += item.GetArmor();
        }
        return armor;
    }

    /// <summary>Movement bonus or penalty of the equipped items.</summary>
    public float GetEquipmentMovementModifier()
    {
        float sum = 0f;
        foreach (ItemDrop.ItemData item in new[] { m_rightItem, m_leftItem, m_chestItem, m_legItem, m_helmetItem, m_shoulderItem, m_utilityItem })
        {
            if (item != null) sum += item.m_shared.m_movementModifier;
        }
        return sum;
    }

    // ---- fighting -----------------------------------------------------------------------------

    public override bool InAttack() => m_attackTimer > 0f;

    /// <summary>Slower while swinging; declared here on its own, as the game does.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override float GetAttackSpeedFactorMovement() => InAttack() && m_currentAttack != null ? m_currentAttack.m_speedFactor : 1f;

    /// <summary>Turns to the target (if any) and swings the current weapon through its Attack.</summary>
    public bool StartAttack(Character target, bool secondaryAttack)
    {
        if (IsDead() || InAttack() || IsStaggering() || InDodge()) return false;
        ItemDrop.ItemData weapon = GetCurrentWeapon();
        if (weapon == null || weapon.m_shared.m_attack == null) return false;
        if (target) LookAt(target.transform.position);
        Attack attack = weapon.m_shared.m_attack.Clone();
        if (!attack.Start(this, weapon, target)) return false;
        m_currentAttack = attack;
        m_attackTimer = attack.m_attackDuration;
        m_blockTimer = -1f;
        return true;
    }

    public bool IsBlocking() => m_blockTimer >= 0f && !InAttack();

    /// <summary>
    /// Blocks a hit from the front with the shield (or weapon): block power, raised by the timed
    /// bonus within a quarter second of raising it (a parry), is taken off the hit, for stamina.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool BlockAttack(HitData hit, Character attacker)
    {
        ItemDrop.ItemData blocker = GetCurrentBlocker();
        if (blocker == null || Vector3.Dot(hit.m_dir, transform.forward) > 0f) return false;
        bool parry = blocker.m_shared.m_timedBlockBonus > 1f && m_blockTimer != -1f && m_blockTimer < 0.25f;
        float power = blocker.GetBlockPower() * (parry ? blocker.m_shared.m_timedBlockBonus : 1f);
        float damage = hit.GetTotalDamage();
        if (!HaveStamina(m_blockStaminaDrain)) return false;
        UseStamina(m_blockStaminaDrain);
        hit.m_damage.Modify(damage > 0f ? Mathf.Max(0f, damage - power) / damage : 0f);
        if (this is Player player) player.RaiseSkill(Skills.SkillType.Blocking, 1f);
        // A parried attacker staggers.
        if (parry && attacker) attacker.Stagger();
        return true;
    }
}
