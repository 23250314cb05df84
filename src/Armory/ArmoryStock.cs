/*
 * Restocks an arena between waves by building fresh items from ObjectDB prefabs and placing them
 * through networked objects. Restock first clears the previous restock's tagged drops, then
 * gathers this wave's catalog gear (or every wave's so far), spreads it over each requested
 * station's stands and floor, and then lays the table, fills the spoils chest and tops up the
 * berry barrel, returning a summary line. Every drop spawned here goes through DropAt, which tags
 * its ZDO with RestockKey; the Harmony postfix and RemoveLeftovers both find restocked drops by
 * that tag. Each stand or container write claims the view's ownership, sets ZDO values, then
 * broadcasts an RPC so every peer shows it.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using ValhallaGauntlet.Arena;
using ValhallaGauntlet.Run;
using ValhallaGauntlet.Waves;
using UnityEngine;

namespace ValhallaGauntlet.Armory;

// The restock. Puts reward gear on the arena stations' armor and item stands, arrows beside them,
// food and meads on the banquet table, spoils in the chest and cure berries in the barrel.
internal static class ArmoryStock
{
    // Marks the drops a restock spawned: they never auto-pickup, and the next restock clears them.
    public static readonly int RestockKey = "ValhallaGauntlet.Restock".GetStableHashCode();

    /// <summary>
    /// Runs after Awake on every ItemDrop, so a drop whose ZDO carries RestockKey = 1 keeps
    /// auto-pickup off even when it wakes on another peer or after a reload; DropAt only changes
    /// the one local instance it spawned.
    /// </summary>
    [HarmonyPatch(typeof(ItemDrop), nameof(ItemDrop.Awake))]
    private static class NoAutoPickup
    {
        // Tagged in DropAt, so the flag is in the ZDO when the drop wakes.
        private static void Postfix(ItemDrop __instance)
        {
            var nview = __instance.m_nview;
            // Drops without a valid network view are left with the game's default auto-pickup.
            if (nview && nview.IsValid() && nview.GetZDO().GetInt(RestockKey) == 1)
                __instance.m_autoPickup = false;
        }
    }

    // Catalog items with no prefab in ObjectDB. [] when prefabs aren't loaded.
    public static List<string> MissingItems() =>
        ObjectDB.instance
            ? ArmoryCatalog.AllItems().Where(name => !ObjectDB.instance.GetItemPrefab(name)).ToList()
            : new();

    // Gear that wears out but no arena station can repair: no recipe, or a recipe whose crafting
    // and repair stations aren't among the arena's.
    public static List<string> UnrepairableItems()
    {
        // Empty when ObjectDB isn't up yet, like MissingItems.
        var bad = new List<string>();
        if (!ObjectDB.instance) return bad;
        // Names with no prefab or no ItemDrop are skipped here; MissingItems is what reports
        // those.
        foreach (var name in ArmoryCatalog.AllItems())
        {
            var prefab = ObjectDB.instance.GetItemPrefab(name);
            var item = prefab ? prefab.GetComponent<ItemDrop>() : null;
            if (!item) continue;
            var shared = item.m_itemData.m_shared;
            // Only gear that both wears down and is flagged repairable can be listed; gear that
            // never wears, or can never be repaired, is left out.
            if (!shared.m_useDurability || !shared.m_canBeReparied) continue;
            var recipe = ObjectDB.instance.GetRecipe(item.m_itemData);
            // Passes if either the repair station or the crafting station is an arena one; a
            // missing recipe always lands in the list.
            if (!(recipe && (IsArmoryStation(recipe.m_repairStation) || IsArmoryStation(recipe.m_craftingStation))))
                bad.Add(name);
        }
        return bad;
    }

    /// <summary>
    /// A null station never matches; otherwise the station's prefab name is looked up in the arena
    /// layout's crafting station names.
    /// </summary>
    private static bool IsArmoryStation(CraftingStation station) => station
        && ArenaLayout.CraftingStations.Contains(Utils.GetPrefabName(station.gameObject));

    /// One restock: the station gear and the arrows, plus the table, the spoils and the berries.
    /// gearNames lists the station gear only. bowGiven (in/out) turns on the arrows once a bow
    /// has been handed out.
    /// <param name="cumulative">Restock all gear so far (newest per slot), not just this wave's.</param>
    /// <param name="spoils">Add the spoils to the chest.</param>
    public static string Restock(ArenaSite site, int wave, ICollection<int> stations, int people,
        bool cumulative, bool spoils, ref bool bowGiven, System.Random rng,
        out List<string> gearNames, out ArmoryCatalog.BossMead bossMead)
    {
        // Only drops tagged with RestockKey go here, since runItems is left false, so run items
        // and tombstones stay.
        RemoveLeftovers(site);
        var wavesPerTier = GauntletConfig.WavesPerTier.Value;
        // Tier always comes from the Normal-difficulty wave settings, so arrow, food and spoils
        // tiers don't change with the chosen difficulty.
        var tier = WavePlanner.TierFor(wave, GauntletConfig.ToWaveSettings(Difficulty.Normal));

        var names = new List<string>();
        // Cumulative walks waves 1 up to this one in order, e.g. wave 3 gathers GearFor 1, 2 and
        // 3; otherwise only this wave's list is read.
        for (var earlier = cumulative ? 1 : wave; earlier <= wave; earlier++)
            names.AddRange(ArmoryCatalog.GearFor(earlier, wavesPerTier));
        // Unknown names come back null from MakeItem and fall out here, so gearNames holds only
        // items that could be made.
        var gear = names.Select(n => MakeItem(n, 1)).Where(i => i != null).Cast<ItemDrop.ItemData>().ToList();
        // NewestPerSlot keeps the last entry per slot, and since the list runs in wave order, the
        // last is the newest.
        if (cumulative) gear = NewestPerSlot(gear);
        gearNames = gear.Select(i => i.m_dropPrefab!.name).ToList();
        // The flag is only ever set here, never cleared, so once any restock hands out a bow the
        // caller's flag keeps arrows coming on later waves.
        if (gear.Any(i => i.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Bow)) bowGiven = true;

        // Newest first, so it gets the stands before older pieces.
        if (cumulative) gear.Reverse();

        ItemDrop.ItemData? arrows = null;
        // Arrow type follows the tier, capped at the last entry: with three arrow types, tier 5
        // takes the third. An Arrows setting of zero or less gives none.
        if (bowGiven && GauntletConfig.Arrows.Value > 0)
            arrows = MakeItem(ArmoryCatalog.Arrows[Mathf.Min(tier, ArmoryCatalog.Arrows.Length - 1)], GauntletConfig.Arrows.Value);

        // Role lookup happens once and is shared by every placement below.
        var roles = site.FindRoles();
        var sample = "";
        var stocked = 0;
        foreach (var station in stations)
        {
            // Out-of-range station indexes are skipped quietly and don't count toward stocked.
            if (station < 0 || station >= site.Layout.Stations) continue;
            var placed = StockStation(site, roles, station, gear, arrows);
            // Only the first stocked station's placement text goes in the message, while stocked
            // counts them all.
            if (stocked++ == 0) sample = placed;
        }

        // One roll per restock, drawn from rng before the table's draws; SetTable then gives the
        // same mead to every player.
        bossMead = RollBossMead(wave, rng);
        var fed = SetTable(site, roles, tier, people, bossMead, rng);
        // Without spoils, nothing is drawn from rng for them and the message leaves that part out.
        var loot = spoils ? AddSpoils(site, roles, wave, tier, people, rng) : new();
        var berries = FillBerries(site, roles, people);
        var gearList = gear.Count > 0 ? string.Join(", ", gearNames) : "nothing new";
        return $"Restocked {stocked} station(s) for wave {wave}: {gearList}"
            + (arrows != null ? $", {arrows.m_stack} {arrows.m_dropPrefab!.name}" : "")
            + $". First station: {sample}. Table: {string.Join(", ", fed)}."
            + (spoils ? $" Spoils: {(loot.Count > 0 ? string.Join(", ", loot) : "none")}." : "")
            + $" Berry barrel: {berries}.";
    }

    // Keeps only the newest piece per slot (see SlotOf).
    private static List<ItemDrop.ItemData> NewestPerSlot(List<ItemDrop.ItemData> gear)
    {
        // Records the last index per slot, later entries overwriting earlier ones. E.g. helmet A
        // at 0, helmet B at 1, a sword at 2 gives Helmet → 1, so indexes 1 and 2 survive, in their
        // original order.
        var last = new Dictionary<string, int>();
        for (var i = 0; i < gear.Count; i++) last[SlotOf(gear[i])] = i;
        return gear.Where((item, i) => last[SlotOf(item)] == i).ToList();
    }

    // The slot a piece competes for: worn pieces by type (mage pieces apart), bows and shields by
    // type, weapons by type and skill - magic weapons each on their own - and anything else by name.
    private static string SlotOf(ItemDrop.ItemData item)
    {
        var shared = item.m_shared;
        var name = item.m_dropPrefab!.name;
        switch (shared.m_itemType)
        {
            case ItemDrop.ItemData.ItemType.Helmet:
            case ItemDrop.ItemData.ItemType.Chest:
            case ItemDrop.ItemData.ItemType.Legs:
            case ItemDrop.ItemData.ItemType.Shoulder:
            case ItemDrop.ItemData.ItemType.Utility:
                // A worn piece whose prefab name contains Mage, in any case, gets a slot of its
                // own, so a mage chest and a plain chest can both survive NewestPerSlot.
                return (name.IndexOf("Mage", StringComparison.OrdinalIgnoreCase) >= 0 ? "mage " : "")
                    + shared.m_itemType;
            case ItemDrop.ItemData.ItemType.Bow:
            case ItemDrop.ItemData.ItemType.Shield:
                return shared.m_itemType.ToString();
            case ItemDrop.ItemData.ItemType.OneHandedWeapon:
            case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
            case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
                // Magic-skill weapons key on their prefab name, so each distinct one survives;
                // other weapons compete by hand type and skill, e.g. "OneHandedWeapon Axes".
                return (shared.m_skillType is Skills.SkillType.BloodMagic or Skills.SkillType.ElementalMagic)
                    ? name
                    : $"{shared.m_itemType} {shared.m_skillType}";
            default:
                // Keyed by prefab name, so only repeats of the very same item collapse to one.
                return name;
        }
    }

    /// The restock's spoils: SpoilsPerPlayer per player, 30% of them a starred copy of gear
    /// handed out so far.
    private static List<string> AddSpoils(ArenaSite site, Dictionary<string, ZNetView> roles,
        int wave, int tier, int people, System.Random rng)
        => AddSpoils(site, roles, wave, tier, Mathf.Max(0, GauntletConfig.SpoilsPerPlayer.Value) * people, ArmoryCatalog.UpgradeChance, rng);

    /// The victory hoard: two spoils per player (at least three), half of them starred upgrades.
    public static List<string> AddHoard(ArenaSite site, int wave, int people, System.Random rng)
    {
        var tier = WavePlanner.TierFor(wave, GauntletConfig.ToWaveSettings(Difficulty.Normal));
        // Count is max(3, 2 × people): one player gets 3, four players get 8, each with a 50%
        // chance to be a starred piece.
        return AddSpoils(site, site.FindRoles(), wave, tier, Mathf.Max(3, 2 * people), ArmoryCatalog.HoardUpgradeChance, rng);
    }

    /// A curse's reward: count spoils at the usual upgrade odds.
    public static List<string> AddCurseReward(ArenaSite site, int wave, int count, System.Random rng)
    {
        // Count comes straight from the caller; zero or less adds nothing.
        var tier = WavePlanner.TierFor(wave, GauntletConfig.ToWaveSettings(Difficulty.Normal));
        return AddSpoils(site, site.FindRoles(), wave, tier, count, ArmoryCatalog.UpgradeChance, rng);
    }

    private static List<string> AddSpoils(ArenaSite site, Dictionary<string, ZNetView> roles,
        int wave, int tier, int count, double upgradeChance, System.Random rng)
    {
        var added = new List<string>();
        // Returns before reading the catalog or drawing from rng when nothing is owed.
        if (count <= 0) return added;
        // The spoils pool by tier, capped at the last tier listed.
        var pool = ArmoryCatalog.Spoils[Mathf.Min(tier, ArmoryCatalog.Spoils.Length - 1)];
        // At least one, so the modulo below never divides by zero.
        var wavesPerTier = Mathf.Max(1, GauntletConfig.WavesPerTier.Value);
        var owned = ArmoryCatalog.TierGearSoFar(wave, wavesPerTier);
        // With 5 waves per tier, wave 10 gives 3 stars and wave 7 gives 2; MakeItem still clamps
        // to the item's own max quality.
        var upgrade = wave % wavesPerTier == 0 ? 3 : 2;   // a tier's last wave upgrades a star further
        var chest = FindContainer(roles, "chest");
        // The fallback spot is 1.6 units forward of the armory centre, turned by the site's
        // facing.
        var where = site.ToWorld(site.Layout.ArmoryCenter) + site.Facing * new Vector3(0, 0, 1.6f);
        for (var n = 0; n < count; n++)
        {
            ItemDrop.ItemData? item;
            // Each spoil rolls the upgrade chance first; with no owned gear it always takes from
            // the pool, whose entries carry their own stack size.
            if (owned.Count > 0 && rng.NextDouble() < upgradeChance)
                item = MakeItem(owned[rng.Next(owned.Count)], 1, upgrade);
            else { (var name, var stack) = pool[rng.Next(pool.Length)]; item = MakeItem(name, stack); }
            // An unknown name loses that spoil without a retry, so fewer than count may be added.
            if (item == null) continue;
            // Starred copies show their star count, stacks their size, single items just the name.
            added.Add(item.m_quality > 1 ? $"{item.m_dropPrefab!.name} ({item.m_quality} stars)"
                : item.m_stack > 1 ? $"{item.m_stack} {item.m_dropPrefab!.name}" : item.m_dropPrefab!.name);
            // PutInChest also returns false when the chest isn't built or its view is invalid, so
            // those spoils land in the arena too.
            if (!PutInChest(chest, item))
                // A full chest mustn't void the reward: drop it in the arena for whoever's there.
                DropAt(item, where + site.Facing * new Vector3(UnityEngine.Random.Range(-2f, 2f), 0f, 0f));
        }
        return added;
    }

    // Cure berries to three per player, topped up best-effort.
    private static string FillBerries(ArenaSite site, Dictionary<string, ZNetView> roles, int people)
    {
        var barrel = FindContainer(roles, "berries");
        // The message text stands in for a count when there's no barrel.
        if (!barrel) return "not built (arena rebuild adds it)";
        var berry = MakeItem("Pukeberries", 1);
        if (berry == null) return "no such item";
        // Scales with players, at least one: four players want 12.
        var target = ArmoryCatalog.FoodClearersPerFighter * Mathf.Max(1, people);
        // Counts by the shared item name across all the barrel's stacks, whatever their slot.
        var have = barrel.GetInventory().GetAllItems()
            .Where(i => i.m_shared.m_name == berry.m_shared.m_name).Sum(i => i.m_stack);
        if (have >= target) return $"{have} already";
        // At most one stack goes in, so a gap larger than the max stack size is only partly
        // filled. E.g. target 12 and 5 present gives 7 added.
        berry.m_stack = Mathf.Min(target - have, berry.m_shared.m_maxStackSize);
        var added = berry.m_stack;
        // If AddItem refuses, the berries drop in front of the barrel instead and the message says
        // so.
        if (!PutInChest(barrel, berry))
        {
            DropAt(berry, barrel.transform.position + site.Facing * new Vector3(0, 0.3f, 1f));
            return $"full, {added} on the floor";
        }
        return $"{have + added} ({added} added)";
    }

    // A container looked up by its role at the site.
    private static Container? FindContainer(Dictionary<string, ZNetView> roles, string role) =>
        roles.TryGetValue(role, out var nview) && nview ? nview.GetComponent<Container>() : null;

    // Into a container, claiming it first. False if it's missing or full.
    private static bool PutInChest(Container? chest, ItemDrop.ItemData item)
    {
        if (!chest) return false;
        var nview = chest.m_nview;
        if (!nview || !nview.IsValid()) return false;
        // The inventory change is made as the owner of the container's view, as with every write
        // here.
        if (!nview.IsOwner()) nview.ClaimOwnership();
        // A false from AddItem means the inventory couldn't take the item, which callers treat as
        // full.
        return chest.GetInventory().AddItem(item);
    }

    /// Empty the chest and the berry barrel.
    public static void ClearChests(ArenaSite site)
    {
        var roles = site.FindRoles();
        // Both containers are handled the same way; a missing or invalid one is skipped.
        foreach (var role in new[] { "chest", "berries" })
        {
            var chest = FindContainer(roles, role);
            var nview = chest ? chest!.m_nview : null;
            if (!nview || !nview!.IsValid()) continue;
            if (!nview.IsOwner()) nview.ClaimOwnership();
            // Removes everything inside, whatever put it there, not only restocked items.
            chest!.GetInventory().RemoveAll();
        }
    }

    /// Empty every station's armor stand slots and both of its item stands.
    public static void ClearStations(ArenaSite site)
    {
        var roles = site.FindRoles();
        for (var station = 0; station < site.Layout.Stations; station++)
        {
            var armor = site.FindArmorStand(roles, station);
            // Every slot index is tried; ClearArmorSlot returns early on empty ones.
            if (armor) for (var i = 0; i < armor.m_slots.Count; i++) ClearArmorSlot(armor, i);
            // Two item stands per station, indexes 0 and 1, the same ones StockStation fills.
            for (var arm = 0; arm < 2; arm++)
            {
                var stand = site.FindItemStand(roles, station, arm);
                if (stand) ClearItemStand(stand);
            }
        }
    }

    // Destroys the restocked drops left in the arena. Returns how many went.
    /// <param name="runItems">Also every run item drop or tombstone left in the arena.</param>
    public static int RemoveLeftovers(ArenaSite site, bool runItems = false)
    {
        // Views within the arena radius: item drops tagged by DropAt, plus, with runItems, any
        // drop or tombstone whose run-item value isn't zero.
        var leftovers = ArenaBuilder.Within(site.Center, site.Radius).Where(nview =>
            (nview.GetComponent<ItemDrop>() && nview.GetZDO().GetInt(RestockKey) == 1)
            || (runItems && nview.GetZDO().GetInt(RunSnapshot.RunItemKey) != 0
                && (nview.GetComponent<ItemDrop>() || nview.GetComponent<TombStone>()))).ToList();
        // The list is built before destroying anything, so Count reports everything found.
        foreach (var nview in leftovers)
        {
            if (!nview.IsOwner()) nview.ClaimOwnership();
            ZNetScene.instance.Destroy(nview.gameObject);
        }
        return leftovers.Count;
    }

    // One station: worn pieces and shields on the armor stand, weapons on the two item stands,
    // the rest and the arrows on the floor in front.
    private static string StockStation(ArenaSite site, Dictionary<string, ZNetView> roles,
        int station, List<ItemDrop.ItemData> gear, ItemDrop.ItemData? arrows)
    {
        var armorStand = site.FindArmorStand(roles, station);
        var stands = new[]
        {
            site.FindItemStand(roles, station, 0),
            site.FindItemStand(roles, station, 1)
        };
        // Without the armor stand, every piece ends up on the floor grid around the armory centre.
        if (!armorStand) Jotunn.Logger.LogWarning($"Station {station + 1}'s armor stand isn't loaded; its gear goes on the floor.");

        // The floor grid's middle is 1.1 units in front of the armor stand, or the armory centre.
        var mid = armorStand
            ? armorStand.transform.position + armorStand.transform.forward * 1.1f
            : site.ToWorld(site.Layout.ArmoryCenter);
        // Axes follow the armor stand's orientation, or the site's facing when the stand isn't
        // loaded.
        var right = armorStand ? armorStand.transform.right : site.Facing * Vector3.right;
        var forward = armorStand ? armorStand.transform.forward : site.Facing * Vector3.forward;
        var onSlots = new List<string>();
        var onArms = new List<string>();
        var onFloor = new List<string>();
        // Slots filled at this station, shared across all pieces so no two go on one slot.
        var usedSlots = new HashSet<int>();
        // Next item stand to try; it only moves forward, so a stand that refused one item isn't
        // offered a later one.
        var arm = 0;
        var floored = 0;
        foreach (var item in gear)
        {
            var type = item.m_shared.m_itemType;
            var placed = false;
            // Worn pieces and shields try the armor stand first; worn pieces never go on item
            // stands.
            if (IsWorn(type) || type == ItemDrop.ItemData.ItemType.Shield)
            {
                placed = TryArmorStand(armorStand, item, usedSlots);
                if (placed) onSlots.Add(item.m_dropPrefab!.name);
            }
            // Weapons, and shields the armor stand refused, try the item stands in order, then any
            // free armor slot that accepts them.
            if (!placed && !IsWorn(type))
            {
                while (!placed && arm < stands.Length)
                {
                    var stand = stands[arm++];
                    if (stand && stand.CanAttach(item))
                        placed = PutOnItemStand(stand, item);
                }
                if (placed) onArms.Add(item.m_dropPrefab!.name);
                else if (TryArmorStand(armorStand, item, usedSlots))   // no item stand took it: a free armor slot
                {
                    placed = true;
                    onSlots.Add(item.m_dropPrefab!.name);
                }
            }
            if (!placed)
            {
                // Four columns 0.5 apart, centred on mid, rows 0.45 deeper: the fifth floored
                // piece lands at column 0, row 1, so 0.75 left and 0.45 forward of mid.
                var col = floored % 4;
                var row = floored / 4;
                floored++;
                DropAt(item, mid + right * (0.5f * col - 0.75f) + forward * (0.45f * row));
                onFloor.Add(item.m_dropPrefab!.name);
            }
        }
        if (arrows != null)
        {
            // Arrows sit 0.6 left of mid, apart from the grid, at every stocked station.
            DropAt(arrows, mid - right * 0.6f);
            onFloor.Add(arrows.m_dropPrefab!.name);
        }
        return $"armor stand [{List(onSlots)}], wall [{List(onArms)}], floor [{List(onFloor)}]";

        static string List(List<string> names) => names.Count > 0 ? string.Join(", ", names) : "-";
    }

    // The boss mead, when a boss wave lies ahead: always on the boss wave itself, otherwise by
    // chance. Consumes no RNG unless a boss is ahead.
    private static ArmoryCatalog.BossMead? RollBossMead(int wave, System.Random rng)
    {
        // Null when no boss wave lies ahead; bossWave is the next one otherwise.
        var boss = ArmoryCatalog.BossMeadAhead(wave, GauntletConfig.ToWaveSettings(Difficulty.Normal), out var bossWave);
        if (boss == null) return null;
        // On earlier waves a draw at or above BossMeadChance means no mead: with chance 0.25, a
        // draw of 0.4 gives none.
        if (bossWave != wave && rng.NextDouble() >= GauntletConfig.BossMeadChance.Value) return null;
        // A boss mead whose prefab doesn't exist is dropped here, so the table never gets an
        // unmakeable mead.
        return MakeItem(boss.Prefab, 1) != null ? boss : null;
    }

    // The table: per player the configured foods and eitr foods (three each at most), the health
    // mead, the boss mead if any, and maybe an extra mead, dropped in two rows along the table.
    /// Returns the items by name and count, for the restock message.
    private static List<string> SetTable(ArenaSite site, Dictionary<string, ZNetView> roles,
        int tier, int players, ArmoryCatalog.BossMead? bossMead, System.Random rng)
    {
        var items = new List<ItemDrop.ItemData>();
        // Clamped to 0–3; PickFoods may still return fewer when the lists run short.
        var foodAmount = Mathf.Clamp(GauntletConfig.FoodsPerPlayer.Value, 0, 3);
        var eitrFoodAmount = Mathf.Clamp(GauntletConfig.EitrFoodsPerPlayer.Value, 0, 3);
        // Each player's share is rolled separately, so players can get different foods and only
        // some may get the extra mead.
        for (var i = 0; i < players; i++)
        {
            foreach (var food in PickFoods(ArmoryCatalog.Food, tier, foodAmount, rng)
                .Concat(PickFoods(ArmoryCatalog.EitrFood, tier, eitrFoodAmount, rng)))
            { var f = MakeItem(food, 1); if (f != null) items.Add(f); }
            var health = MakeItem(ArmoryCatalog.HealthMead(tier), 1);
            if (health != null) items.Add(health);
            var boss = bossMead != null ? MakeItem(bossMead.Prefab, 1) : null;
            if (boss != null) items.Add(boss);
            if (rng.NextDouble() < GauntletConfig.ExtraMeadChance.Value)
            {
                // Only meads unlocked at or below this tier; an empty pool adds nothing even
                // though the chance was rolled.
                var pool = ArmoryCatalog.ExtraMeads.Where(m => m.Tier <= tier).ToList();
                var item = pool.Count > 0 ? MakeItem(pool[rng.Next(pool.Count)].Item, 1) : null;
                if (item != null) items.Add(item);
            }
        }

        roles.TryGetValue("table", out var table);
        // Without a table, items centre on the armory centre along the site's facing, and the
        // height falls back to one unit above it.
        var anchor = table ? table.transform : null;
        var centre = anchor ? anchor.position : site.ToWorld(site.Layout.ArmoryCenter);
        var sideways = anchor ? anchor.right : site.Facing * Vector3.right;
        var along = anchor ? anchor.forward : site.Facing * Vector3.forward;
        var top = TableTop(table, centre.y + 1);
        // Items alternate between the two rows, so each row holds half, rounded up: 7 items give 4
        // per row.
        var perRow = Mathf.Max(1, (items.Count + 1) / 2);   // two rows deep
        for (var i = 0; i < items.Count; i++)
        {
            // Each pair sits in the middle of its share of the length. With 4 per row, items 0 and
            // 1 get col 0.125, so x = −1.95; items 6 and 7 get 0.875, so x = 1.95.
            var col = (i / 2 + 0.5f) / perRow;
            var x = Mathf.Lerp(-2.6f, 2.6f, col);                // runs the length
            var gap = (i & 1) == 0 ? -0.35f : 0.35f;             // two rows
            var spot = centre + sideways * x + along * gap;
            // 0.15 above the table top; DropAt lifts another 0.3.
            spot.y = top + 0.15f;
            DropAt(items[i], spot);
        }
        // Grouped by prefab name for the message, as count and name.
        return items.GroupBy(i => i.m_dropPrefab!.name)
            .Select(g => $"{g.Count()}x {g.Key}").ToList();
    }

    private static IEnumerable<string> PickFoods(string[][] lists, int tier, int count, System.Random rng)
    {
        var picks = new List<string>();
        // Starts at the tier's own list, capped at the last one, and walks down until count foods
        // are found or tier 0 is done.
        for (var t = Mathf.Min(tier, lists.Length - 1); t >= 0 && picks.Count < count; t--)
        {
            // Skips foods already picked and names with no prefab, then orders by random keys so
            // Take gets a random subset. E.g. count 3 with two valid tier-2 foods takes both, then
            // one from tier 1.
            var options = lists[t].Where(f => !picks.Contains(f) && ObjectDB.instance.GetItemPrefab(f))
                .OrderBy(_ => rng.Next()).ToList();
            picks.AddRange(options.Take(count - picks.Count));
        }
        return picks;
    }

    // The worn gear types.
    private static bool IsWorn(ItemDrop.ItemData.ItemType type) =>
        type is ItemDrop.ItemData.ItemType.Helmet or ItemDrop.ItemData.ItemType.Chest
            or ItemDrop.ItemData.ItemType.Legs or ItemDrop.ItemData.ItemType.Shoulder
            or ItemDrop.ItemData.ItemType.Utility;

    /// <summary>
    /// Builds an unequipped item at full durability from the ObjectDB prefab; null when the prefab
    /// or its ItemDrop is missing.
    /// </summary>
    internal static ItemDrop.ItemData? MakeItem(string prefabName, int stack, int quality = 1)
    {
        var prefab = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(prefabName) : null;
        var itemDrop = prefab ? prefab.GetComponent<ItemDrop>() : null;
        if (!itemDrop)
        {
            // Warns once per name, since warnedMissing is static and never cleared.
            if (warnedMissing.Add(prefabName))
                Jotunn.Logger.LogWarning($"Unknown item '{prefabName}', skipping it.");
            return null;
        }
        var item = itemDrop.m_itemData.Clone();
        item.m_dropPrefab = prefab;
        // Quality and stack are clamped to what the item allows, at least 1: 3 stars asked of a
        // 2-star item gives 2, and a stack of 0 gives 1.
        item.m_quality = Mathf.Clamp(quality, 1, Mathf.Max(1, item.m_shared.m_maxQuality));
        item.m_stack = Mathf.Clamp(stack, 1, Mathf.Max(1, item.m_shared.m_maxStackSize));
        // Set after quality is final, since the maximum is read from the item as it now stands.
        item.m_durability = item.GetMaxDurability();
        item.m_equipped = false;
        item.m_worldLevel = Game.m_worldLevel;
        return item;
    }

    // Armor stand: the first free slot that takes the item. Chests and legs always try; anything
    // else needs an attach point on its prefab.
    private static bool TryArmorStand(ArmorStand armor, ItemDrop.ItemData item, HashSet<int> used)
    {
        // Without a loaded stand nothing goes on, so the caller falls through to the floor.
        if (!armor) return false;
        switch (item.m_shared.m_itemType)
        {
            case ItemDrop.ItemData.ItemType.Chest:
            case ItemDrop.ItemData.ItemType.Legs:
                break;
            default:
                if (!HasAttachPoint(item)) return false;
                break;
        }
        for (var i = 0; i < armor.m_slots.Count; i++)
        {
            var slot = armor.m_slots[i];
            // Skips slots already filled this pass and slots that support no item type.
            if (used.Contains(i) || slot.m_supportedTypes.Count == 0) continue;
            if (!armor.CanAttach(slot, item)) continue;
            PutOnArmorStand(armor, i, item);
            used.Add(i);
            return true;
        }
        return false;
    }

    // Writes the item into the slot and tells everyone to show it.
    private static void PutOnArmorStand(ArmorStand armor, int index, ItemDrop.ItemData item)
    {
        var nview = armor.m_nview;
        if (!nview.IsOwner()) nview.ClaimOwnership();
        var zdo = nview.GetZDO();
        var hash = item.m_dropPrefab!.name.GetStableHashCode();
        // Slot keys are the index joined with "_item" or "_variant", hashed; the item is stored as
        // the stable hash of its prefab name.
        zdo.Set((index.ToString() + "_item").GetStableHashCode(), hash);
        zdo.Set((index.ToString() + "_variant").GetStableHashCode(), item.m_variant);
        ItemDrop.SaveToZDO(item, zdo, index);
        // Tells every peer to show the item in that slot.
        nview.InvokeRPC(ZNetView.Everybody, "RPC_SetVisualItem", index, hash, item.m_variant);
    }

    // Empties one armor stand slot.
    private static void ClearArmorSlot(ArmorStand armor, int index)
    {
        // Empty slots are left alone, with no ownership claim or RPC.
        if (!armor.HaveAttachment(index)) return;
        var nview = armor.m_nview;
        if (!nview.IsOwner()) nview.ClaimOwnership();
        // A zero item hash marks the slot empty.
        nview.GetZDO().Set((index.ToString() + "_item").GetStableHashCode(), 0);
        nview.InvokeRPC(ZNetView.Everybody, "RPC_SetVisualItem", index, 0, 0);
    }

    // Whether the item's prefab has an attach point child.
    private static bool HasAttachPoint(ItemDrop.ItemData item)
    {
        // Only direct children of the prefab root are checked, not deeper ones.
        var prefab = item.m_dropPrefab!.transform;
        for (var i = 0; i < prefab.childCount; i++)
        {
            var name = prefab.GetChild(i).name;
            if (name is "attach" or "attach_skin") return true;
        }
        return false;
    }

    /// <summary>
    /// Writes the item into the stand's ZDO and broadcasts it; false only when the view is missing
    /// or invalid. Callers check CanAttach first.
    /// </summary>
    private static bool PutOnItemStand(ItemStand stand, ItemDrop.ItemData item)
    {
        var nview = stand.m_nview;
        if (!nview || !nview.IsValid()) return false;
        if (!nview.IsOwner()) nview.ClaimOwnership();
        var zdo = nview.GetZDO();
        var hash = item.m_dropPrefab!.name.GetStableHashCode();
        zdo.Set(ZDOVars.s_item, hash);
        zdo.Set(ZDOVars.s_variant, item.m_variant);
        zdo.Set(ZDOVars.s_quality, item.m_quality);
        zdo.Set(ZDOVars.s_type, 0);
        ItemDrop.SaveToZDO(item, zdo, -1);
        nview.InvokeRPC(ZNetView.Everybody, "SetVisualItem", hash, item.m_variant, item.m_quality, 0);
        return true;
    }

    private static void ClearItemStand(ItemStand stand)
    {
        var nview = stand.m_nview;
        // Stands that are empty or lack a valid view are skipped.
        if (!nview || !nview.IsValid() || !stand.HaveAttachment()) return;
        if (!nview.IsOwner()) nview.ClaimOwnership();
        nview.GetZDO().Set(ZDOVars.s_item, 0);
        nview.InvokeRPC(ZNetView.Everybody, "SetVisualItem", 0, 0, 0, 0);
    }

    // Drops the item, tagged as a restock, with a random turn.
    private static void DropAt(ItemDrop.ItemData item, Vector3 position)
    {
        // Lifted 0.3 above the given spot and turned a random amount about the vertical axis.
        var dropped = ItemDrop.DropItem(item, item.m_stack,
            position + Vector3.up * 0.3f, UnityEngine.Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f));
        if (!dropped) return;
        // This drop's Awake already ran inside DropItem, before the tag existed, so auto-pickup is
        // also switched off directly below; the tag serves RemoveLeftovers and later wakes through
        // the patch.
        dropped.m_nview.GetZDO().Set(RestockKey, 1);
        dropped.m_autoPickup = false;   // walking near mustn't swallow it
    }

    /// Lays count of one item on the banquet table's long ends.
    /// Returns the number of drops that actually spawned.
    public static int PutOnTableEnd(ArenaSite site, string prefabName, int count)
    {
        site.FindRoles().TryGetValue("table", out var table);
        var anchor = table ? table.transform : null;
        var centre = anchor ? anchor.position : site.ToWorld(site.Layout.ArmoryCenter);
        var sideways = anchor ? anchor.right : site.Facing * Vector3.right;
        var along = anchor ? anchor.forward : site.Facing * Vector3.forward;
        var top = TableTop(table, centre.y + 1);
        var spawned = 0;
        for (var i = 0; i < count; i++)
        {
            var item = MakeItem(prefabName, 1);
            // Stops at the first failure, so an unknown prefab gives 0.
            if (item is null) break;
            // Even items go to one end, odd to the other; each end cycles three rows 0.3 apart:
            // items 0 and 1 at −0.3, 2 and 3 at 0, 4 and 5 at 0.3, and 6 back to −0.3.
            var end = (i & 1) == 0 ? 2.95f : -2.95f;          // the long ends, alternating
            var row = (i / 2 % 3 - 1) * 0.3f;
            var spot = centre + sideways * end + along * row;
            spot.y = top + 0.15f;
            DropAt(item, spot);
            spawned++;
        }
        return spawned;
    }

    // The top of the table's highest solid collider, or the fallback.
    private static float TableTop(ZNetView? table, float fallback)
    {
        if (!table) return fallback;
        var highest = float.MinValue;
        // Only non-trigger colliders count, across the table and all its children.
        foreach (var collider in table.GetComponentsInChildren<Collider>())
            if (!collider.isTrigger) highest = Mathf.Max(highest, collider.bounds.max.y);
        // With no solid collider, highest stays at MinValue and the fallback is used.
        return highest > float.MinValue ? highest : fallback;
    }

    /// <summary>
    /// Names MakeItem has already warned about.
    /// </summary>
    private static readonly HashSet<string> warnedMissing = new();
}
