/* Stand-in only: the living half of the game's content table (the world part's GameContent holds
   the rest). Blank placeholder prefabs with the components the mod reads: every creature and boss
   the waves name, the "Player", the items the armory names, their projectiles and effects, the
   status effects, the recipes (naming the world's crafting stations) and the tombstone. Templates
   sleep under the content root, so they never wake. */
using System;
using System.Globalization;
using UnityEngine;
using Type = ItemDrop.ItemData.ItemType;
using Skill = Skills.SkillType;

public static partial class GameContent
{
    // One creature a line: prefab, health, side (F forest, U undead, M mountain, P plains,
    // I mistlands, D ashlands, N deep north, B boss, A animal), walking speed, damage of its
    // attack, radius, height, and flags: r shoots arrows, m casts fire, t tameable, c no attack.
    private const string Creatures = @"
        Greyling 20 F 2 5 .4 1         Neck 25 F 2 6 .4 .8            Greydwarf 60 F 2 10 .5 1.6
        Greydwarf_Shaman 60 F 2 10 .5 1.6 m                            Greydwarf_Elite 300 F 1.8 35 .8 2.2
        Troll 600 F 2.5 70 1.2 4       Skeleton 60 U 2 14 .5 1.8      Skeleton_Poison 100 U 2 20 .5 1.8
        Blob 50 U 1.5 20 .6 1          BlobElite 250 U 1.5 30 .8 1.4  Draugr 100 U 2 30 .5 1.9
        Draugr_Ranged 100 U 2 25 .5 1.9 r                              Draugr_Elite 200 U 2 45 .6 2
        Wraith 400 U 3 50 .6 2.2       Abomination 800 U 2 70 1.5 3.5 Bat 15 M 4 8 .3 .5
        Wolf 80 M 4 20 .5 1 t          Hatchling 100 M 3 30 .6 1.2 m  Ulv 80 M 4 25 .5 1
        Fenring 300 M 3 50 .6 2.2      Fenring_Cultist 300 M 2.5 45 .6 2 m                  StoneGolem 900 M 1.5 90 1.5 4
        Deathsquito 10 P 5 60 .3 .6    Goblin 175 P 2.5 55 .5 1.6     BlobTar 300 P 1.5 40 .7 1
        GoblinArcher 175 P 2.5 45 .5 1.6 r                             GoblinShaman 150 P 2.5 40 .5 1.6 m
        GoblinBrute 800 P 2 90 1 2.8   SeekerBrood 30 I 4 20 .3 .5    Tick 50 I 4 25 .3 .4
        Seeker 300 I 3.5 60 .7 2       SeekerBrute 1500 I 2.5 100 1.2 3                     Gjall 1500 I 2 90 2 4 m
        BlobLava 300 D 2 70 .7 1       Charred_Twitcher 150 D 3.5 50 .4 1.2                 Volture 200 D 4 60 .6 1
        Asksvin 900 D 4 90 1 2         Charred_Melee 800 D 2.5 100 .5 2                     Charred_Archer 600 D 2.5 80 .5 2 r
        Charred_Mage 700 D 2.5 90 .5 2 m                               FallenValkyrie 3000 D 3 120 1 2.5 m
        Morgen 4000 D 2.5 140 1.2 3    BlobMorkMini 100 N 2 50 .4 .8  Greydwarf_Frozen 600 N 2 90 .5 1.6
        Skeleton_DeepNorth 800 N 2 110 .5 1.8                          Greydwarf_Shaman_Frozen 600 N 2 90 .5 1.6 m
        BlobMork 900 N 1.5 110 .8 1.4  Elaking 1500 N 3 130 1 2.2     ElakingLantern 1500 N 3 130 1 2.2 m
        JotunWitch 2000 N 2.5 140 .6 2.6 m                             JotunWarrior 3000 N 2.5 160 .8 3
        JotunWarriorDualWield 3000 N 2.5 170 .8 3                      ElakingMole 1200 N 3.5 120 .8 1.2
        Barka 2500 N 3 150 1 2.4       TrollFrost 3000 N 2.5 160 1.3 4
        Eikthyr 500 B 3 20 1.2 2.5     gd_king 2500 B 1 60 3 8        Bonemass 5000 B 1.5 80 2 5
        Dragon 7500 B 3 100 3 5 m      GoblinKing 10000 B 2 120 3 6 m SeekerQueen 12500 B 2.5 140 3 5
        Fader 16000 B 2.5 160 3 6      FrozenKing_p3 20000 B 2.5 180 3 6                    Boar 10 A 3 0 .4 .8 tc";

    // The gear by tier (0 to 7): what each piece is follows from its name, how good it is from its tier.
    private static readonly string[] s_gear =
    {
        "Club ShieldWood ArmorLeatherChest ArmorLeatherLegs CapeTrollHide HelmetLeather AxeStone Bow ArmorTrollLeatherChest ArmorTrollLeatherLegs HelmetTrollLeather AxeFlint SpearFlint ShieldWoodTower KnifeFlint CapeDeerHide ArrowWood ArrowFlint ArrowFire Torch",
        "ArmorBronzeChest ArmorBronzeLegs HelmetBronze SwordBronze BowFineWood MaceBronze AxeBronze ShieldBronzeBuckler KnifeCopper AtgeirBronze SpearBronze ShieldBoneTower FistBjornClaw ArmorBerserkerChest ArmorBerserkerLegs HelmetBerserkerHood SledgeStagbreaker ArrowBronze",
        "ArmorIronChest ArmorIronLegs HelmetIron SwordIron ShieldBanded MaceIron AxeIron BowHuntsman ShieldIronBuckler SledgeIron AtgeirIron Battleaxe ShieldIronTower ArmorRootChest ArmorRootLegs HelmetRoot ShieldIronSquare SpearElderbark BombOoze ArrowPoison ArrowIron",
        "ArmorWolfChest ArmorWolfLegs HelmetDrake CapeWolf SwordSilver MaceSilver SpearWolfFang BowDraugrFang ShieldSilver BattleaxeCrystal KnifeSilver FistFenrirClaw ShieldSerpentscale ArmorFenringChest ArmorFenringLegs HelmetFenring ArmorBerserkerUndeadChest ArmorBerserkerUndeadLegs HelmetBerserkerUndead ArrowFrost ArrowSilver",
        "ArmorPaddedCuirass ArmorPaddedGreaves HelmetPadded CapeLinen SwordBlackmetal AxeBlackMetal AtgeirBlackmetal ShieldBlackmetal KnifeBlackMetal MaceNeedle BattleaxeBlackmetal CapeLox ShieldBlackmetalTower ArmorLoxChest ArmorLoxLegs HelmetLox BeltStrength FistBjornUndeadClaw ArrowNeedle ArrowObsidian",
        "ArmorCarapaceChest ArmorCarapaceLegs HelmetCarapace CapeFeather SwordMistwalker StaffFireball BowSpineSnap ShieldCarapace SpearCarapace KnifeSkollAndHati StaffIceShards ArmorMageChest ArmorMageLegs HelmetMage THSwordKrom AxeJotunBane AtgeirHimminAfl SledgeDemolisher StaffShield StaffSkeleton ShieldCarapaceBuckler BombBile ArrowCarapace",
        "ArmorFlametalChest ArmorFlametalLegs HelmetFlametal CapeAsh SwordNiedhogg StaffClusterbomb BowAshlands ShieldFlametal MaceEldner SpearSplitner StaffLightning ArmorMageChest_Ashlands ArmorMageLegs_Ashlands HelmetMage_Ashlands THSwordSlayer AxeBerzerkr BattleaxeSkullSplittur ShieldFlametalTower StaffGreenRoots StaffRedTroll ArmorAshlandsMediumChest ArmorAshlandsMediumlegs HelmetAshlandsMediumHood CapeAsksvin BombLava ArrowCharred",
        "ArmorDeepNorthHeavyChest ArmorDeepNorthHeavylegs HelmetDNHeavy CapeDeepNorth SwordGold StaffOrbofAhri BowGold ShieldGold MaceGold SpearGold StaffFrostOrbs ArmorDeepNorthMageChest ArmorDeepNorthMagelegs HelmetDNMage CapeDeepNorthMage THSwordGold AxeGold AtgeirGold BattleaxeGold StaffSpiritCaller ArmorDeepNorthMediumChest ArmorDeepNorthMediumlegs HelmetDNMediumHood ShieldGoldBuckler ShieldGoldTower KnifeGold SledgeGold FistGold ArrowBloodGold",
    };

    // Food by tier, '|' between tiers; eitr food likewise, from tier 5.
    private const string Food = "Raspberry Honey CookedMeat NeckTailGrilled Mushroom | Blueberries CookedDeerMeat QueensJam CarrotSoup DeerStew"
        + " | Sausages TurnipStew BlackSoup ShocklateSmoothie | OnionSoup WolfMeatSkewer Eyescream WolfJerky SerpentStew | LoxPie FishWraps BloodPudding Bread"
        + " | MeatPlatter HoneyGlazedChicken MisthareSupreme Salad MushroomOmelette FishAndBread"
        + " | FierySvinstew MashedMeat PiquantPie RoastedCrustPie ScorchingMedley SpicyMarmalade | MooseKebab SealSoup SmokedMooseMeat KaleChips Lingondricka Pancakes";
    private const string EitrFood = "YggdrasilPorridge SeekerAspic MagicallyStuffedShroom | SparklingShroomshake MarinatedGreens SizzlingBerryBroth"
        + " | MeatballsMashedPoteitr BakedPoteitr FishSoup SmokedFish OvenPancake";
    private const string Drinks = "MeadHealthMinor MeadHealthMedium MeadHealthMajor MeadHealthLingering MeadStaminaMinor MeadStaminaMedium MeadStaminaLingering"
        + " MeadTasty MeadPoisonResist MeadFrostResist BarleyWine MeadHasty MeadEitrMinor MeadEitrLingering MeadBzerker MeadLightfoot Pukeberries";

    // What a piece of gear is, by the start of its name (the first match counts).
    private static readonly (string prefix, Type type, Skill skill)[] s_kinds =
    {
        ("Arrow", Type.Ammo, Skill.Bows), ("Shield", Type.Shield, Skill.Blocking), ("Helmet", Type.Helmet, Skill.None),
        ("Cape", Type.Shoulder, Skill.None), ("Belt", Type.Utility, Skill.None), ("Bomb", Type.Misc, Skill.None),
        ("Torch", Type.Torch, Skill.Clubs), ("Bow", Type.Bow, Skill.Bows), ("Staff", Type.TwoHandedWeapon, Skill.ElementalMagic),
        ("THSword", Type.TwoHandedWeapon, Skill.Swords), ("Sword", Type.OneHandedWeapon, Skill.Swords), ("Knife", Type.OneHandedWeapon, Skill.Knives),
        ("Mace", Type.OneHandedWeapon, Skill.Clubs), ("Club", Type.OneHandedWeapon, Skill.Clubs), ("Sledge", Type.TwoHandedWeapon, Skill.Clubs),
        ("Atgeir", Type.TwoHandedWeapon, Skill.Polearms), ("Spear", Type.OneHandedWeapon, Skill.Spears), ("Battleaxe", Type.TwoHandedWeapon, Skill.Axes),
        ("Axe", Type.OneHandedWeapon, Skill.Axes), ("Fist", Type.TwoHandedWeaponLeft, Skill.Unarmed), ("Armor", Type.Legs, Skill.None),
    };
    private static readonly string[] s_bloodStaffs = { "StaffShield", "StaffSkeleton", "StaffRedTroll", "StaffSpiritCaller" };

    private static ZNetScene s_livingScene;
    private static Material s_flesh;

    /// <summary>Adds the living prefabs to the scene's table, and the items, status effects and recipes to ObjectDB.</summary>
    public static void AddLiving(ZNetScene scene, ObjectDB db)
    {
        s_livingScene = scene;
        GameObject arrow = AddProjectile("bow_projectile", Fx("vfx_arrow_hit"), 2f);
        GameObject fireball = AddProjectile("staff_fireball_projectile", Fx("vfx_fireball_hit"), 0f);

        for (int tier = 0; tier < s_gear.Length; tier++)
        {
            foreach (string name in Words(s_gear[tier])) AddGear(db, name, tier, arrow, fireball);
        }
        AddFood(db, Food, 0, false);
        AddFood(db, EitrFood, 5, true);
        foreach (string name in Words(Drinks))
        {
            ItemDrop.ItemData.SharedData drink = NewItem(db, name, Type.Consumable, Skill.None, 10);
            float grade = name.Contains("Minor") ? 1f : name.Contains("Medium") ? 1.5f : 2f;
            // Minor gives grade 1, Medium gives 1.5 and every other name gives 2, so
            // MeadHealthMajor and MeadHealthLingering each fill 100 health and
            // MeadStaminaLingering fills 80 stamina. These meads fill like food, whereas in the
            // game meads heal or restore through a status effect and carry no food value.
            if (name.Contains("Health")) drink.m_food = 50f * grade;
            else if (name.Contains("Stamina")) drink.m_foodStamina = 40f * grade;
            else drink.m_food = 10f;
        }
        NewItem(db, "Bell", Type.Misc, Skill.None, 1);
        NewItem(db, "Coins", Type.Material, Skill.None, 999).m_weight = 0f;

        AddStatusEffect(db, "Wet", 15f, 0.85f, null);
        AddStatusEffect(db, "Cold", 0f, 0.75f, null);
        foreach (string power in new[] { "GP_Eikthyr", "GP_Bonemass", "GP_Moder" }) AddStatusEffect(db, power, 300f, 1f, Fx("fx_" + power));

        EffectList tamed = Fx("fx_creature_tamed");
        GameObject coins = db.GetItemPrefab("Coins");
        foreach (string line in Creatures.Split('\n'))
        {
            // Two or three creatures share a line; each starts with its name, which starts with a letter.
            string[] words = Words(line);
            for (int i = 0; i < words.Length; i = Next(words, i)) AddCreature(words[i..Next(words, i)], coins, arrow, fireball, tamed);
        }
        AddPlayer();

        GameObject tomb = Networked("Player_tombstone", "piece", new Vector3(0.6f, 0.9f, 0.3f));
        tomb.AddComponent<TombStone>();
        Container grave = tomb.AddComponent<Container>();
        grave.m_name = "$Player_tombstone";
        grave.m_width = 8;
        grave.m_height = 4;
        Localization.instance.AddWord("Player_tombstone", "Tombstone");
    }

    private static string[] Words(string text) => text.Split(new[] { ' ', '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries);
    private static int Next(string[] words, int i) => Array.FindIndex(words, i + 1, w => char.IsLetter(w[0]) && w.Length > 2) is int n && n > 0 ? n : words.Length;
    private static float Num(string s) => float.Parse(s, CultureInfo.InvariantCulture);

    /// <summary>"ArmorMageChest_Ashlands" reads "Armor Mage Chest Ashlands".</summary>
    private static string English(string name)
    {
        var text = new System.Text.StringBuilder();
        foreach (char c in name)
        {
            if (c == '_') text.Append(' ');
            else
            {
                if (char.IsUpper(c) && text.Length > 0 && text[^1] != ' ') text.Append(' ');
                text.Append(c);
            }
        }
        return text.ToString();
    }

    /// <summary>A networked template (ZNetView first) with a solid box standing on its pivot, in the scene's table.</summary>
    private static GameObject Networked(string name, string layer, Vector3 size)
    {
        GameObject go = Holder(name);
        go.layer = LayerMask.NameToLayer(layer);
        go.AddComponent<ZNetView>();
        BoxCollider box = go.AddComponent<BoxCollider>();
        box.size = size;
        box.center = Vector3.up * (size.y / 2f);
        s_livingScene.m_prefabs.Add(go);
        return go;
    }

    /// <summary>An effect prefab that removes itself, as a list of one.</summary>
    private static EffectList Fx(string name)
    {
        GameObject go = Holder(name);
        go.AddComponent<TimedDestruction>().m_timeout = 2f;
        s_livingScene.m_prefabs.Add(go);
        return new EffectList { m_effectPrefabs = new[] { new EffectList.EffectData { m_prefab = go } } };
    }

    private static GameObject AddProjectile(string name, EffectList hit, float gravity)
    {
        GameObject go = Holder(name);
        go.AddComponent<ZNetView>().m_persistent = false;
        Projectile projectile = go.AddComponent<Projectile>();
        projectile.m_hitEffects = hit;
        projectile.m_gravity = gravity;
        s_livingScene.m_prefabs.Add(go);
        return go;
    }

    /// <summary>An item prefab: a small body that falls and rests, with its ItemDrop, in both tables.</summary>
    private static ItemDrop.ItemData.SharedData NewItem(ObjectDB db, string name, Type type, Skill skill, int stack)
    {
        GameObject go = Holder(name);
        go.layer = LayerMask.NameToLayer("item");
        go.AddComponent<ZNetView>();
        go.AddComponent<Rigidbody>();
        BoxCollider box = go.AddComponent<BoxCollider>();
        box.size = Vector3.one * 0.3f;
        box.isTrigger = true;
        go.AddComponent<ZSyncTransform>();
        ItemDrop drop = go.AddComponent<ItemDrop>();
        ItemDrop.ItemData.SharedData shared = drop.m_itemData.m_shared;
        shared.m_name = "$" + name;
        shared.m_itemType = type;
        shared.m_skillType = skill;
        shared.m_maxStackSize = stack;
        drop.m_itemData.m_dropPrefab = go;
        Localization.instance.AddWord(name, English(name));
        // Held and worn things other than chest and legs hang on stands by an "attach" child.
        if (type != Type.Chest && type != Type.Legs && type != Type.Ammo && type != Type.Consumable && type != Type.Material)
        {
            new GameObject("attach").transform.SetParent(go.transform, false);
        }
        db.m_items.Add(go);
        s_livingScene.m_prefabs.Add(go);
        return shared;
    }

    /// <summary>A piece of gear, made by a crafting station and repaired there.</summary>
    private static void AddGear(ObjectDB db, string name, int tier, GameObject arrow, GameObject fireball)
    {
        (string prefix, Type type, Skill skill) kind = Array.Find(s_kinds, k => name.StartsWith(k.prefix));
        Type type = kind.prefix == "Armor" && (name.Contains("Chest") || name.Contains("Cuirass")) ? Type.Chest : kind.type;
        Skill skill = Array.IndexOf(s_bloodStaffs, name) >= 0 ? Skill.BloodMagic : kind.skill;
        bool ammo = type == Type.Ammo, bomb = type == Type.Misc, gear = !ammo && !bomb;
        ItemDrop.ItemData.SharedData s = NewItem(db, name, type, skill, ammo ? 100 : bomb ? 20 : 1);
        float power = 10f + 10f * tier;
        bool twoHanded = type is Type.TwoHandedWeapon or Type.TwoHandedWeaponLeft;
        s.m_maxQuality = gear ? 4 : 1;
        s.m_useDurability = s.m_canBeReparied = gear && type != Type.Utility;
        s.m_maxDurability = 100f + 50f * tier;
        s.m_weight = ammo ? 0.1f : type is Type.Chest or Type.Legs ? 5f : twoHanded ? 4f : 1f;
        switch (type)
        {
            case Type.Chest: case Type.Legs: s.m_armor = 4f + 5f * tier; break;
            case Type.Helmet: s.m_armor = 3f + 4f * tier; break;
            case Type.Shoulder: s.m_armor = 1f + 2f * tier; break;
            case Type.Shield:
                bool tower = name.Contains("Tower");
                s.m_blockPower = power * (tower ? 1.5f : 1f);
                s.m_timedBlockBonus = tower ? 1f : name.Contains("Buckler") ? 2.5f : 2f;
                s.m_movementModifier = tower ? -0.1f : 0f;
                break;
            case Type.Ammo:
                s.m_ammoType = "$ammo_arrows";
                s.m_damages.m_pierce = power * 0.6f;
                s.m_attack = new Attack { m_attackType = Attack.AttackType.Projectile, m_attackProjectile = arrow };
                break;
            case Type.Misc:
                s.m_damages.m_fire = power * 2f;
                break;
            default:
                Weapon(s, name, power, twoHanded, arrow, fireball);
                break;
        }
        if (name == "SledgeStagbreaker")
        {
            s.m_triggerEffect = Fx("fx_stagbreaker");
            s.m_hitEffect = Fx("vfx_clubhit");
        }
        if (!gear) return;
        // Staffs and mage wear at the galdr table; the rest at the forges or the workbench by tier and material.
        string station = name.StartsWith("Staff") || name.Contains("Mage") ? "piece_magetable" : tier >= 5 ? "blackforge"
            : tier == 0 || System.Text.RegularExpressions.Regex.IsMatch(name, "Wood|Leather|Troll|Hide|Bone|Deer|Fine|Cape|Root|Fenring|Berserker|Huntsman")
            ? "piece_workbench" : "forge";
        Recipe recipe = ScriptableObject.CreateInstance<Recipe>();
        recipe.name = "Recipe_" + name;
        // The recipe lists no resources, so crafting here needs no materials, unlike the game's
        // recipes, which cost materials.
        recipe.m_item = db.m_items[^1].GetComponent<ItemDrop>();
        GameObject stationPrefab = s_livingScene.GetPrefab(station);
        recipe.m_craftingStation = recipe.m_repairStation = stationPrefab ? stationPrefab.GetComponent<CraftingStation>() : null;
        db.m_recipes.Add(recipe);
    }

    // How a weapon strikes: its damage kind by skill, its reach, arc, cost and pace by kind and hands.
    private static void Weapon(ItemDrop.ItemData.SharedData s, string name, float power, bool twoHanded, GameObject arrow, GameObject fireball)
    {
        float damage = power * (twoHanded ? 1.6f : 1f) * (s.m_skillType == Skill.Knives ? 0.8f : 1f);
        switch (s.m_skillType)
        {
            case Skill.Swords: case Skill.Axes: case Skill.Knives: s.m_damages.m_slash = damage; break;
            case Skill.Spears: case Skill.Polearms: s.m_damages.m_pierce = damage; break;
            case Skill.Bows: s.m_damages.m_pierce = power * 0.8f; break;
            case Skill.ElementalMagic: s.m_damages.m_fire = power * 1.2f; break;
            case Skill.BloodMagic: s.m_damages.m_spirit = power * 1.2f; break;
            default: s.m_damages.m_blunt = damage; if (s.m_itemType == Type.Torch) s.m_damages.m_fire = 5f; break;
        }
        s.m_attackForce = twoHanded ? 40f : 20f;
        bool bow = s.m_itemType == Type.Bow, staff = name.StartsWith("Staff");
        if (bow) s.m_ammoType = "$ammo_arrows";
        s.m_attack = new Attack
        {
            m_attackType = bow || staff ? Attack.AttackType.Projectile : twoHanded ? Attack.AttackType.Vertical : Attack.AttackType.Horizontal,
            m_attackProjectile = staff ? fireball : null,
            m_attackRange = bow || staff ? 25f : s.m_skillType switch
            {
                Skill.Knives => 1.2f, Skill.Unarmed => 1f, Skill.Spears => 2f, Skill.Polearms => 2.5f, _ => twoHanded ? 2f : 1.5f,
            },
            m_attackAngle = twoHanded && !staff ? 150f : 90f,
            m_attackStamina = twoHanded ? 15f : 8f,
            m_attackDuration = s.m_skillType == Skill.Knives ? 0.6f : twoHanded ? 1.2f : 0.8f,
            m_projectileVel = bow ? 40f : 25f,
        };
    }

    // Food by tier: each fills health and stamina (or eitr) while digested. Three of a tier give
    // about the health of the mod's bots at that tier (120, and 40 more a tier).
    private static void AddFood(ObjectDB db, string list, int firstTier, bool eitr)
    {
        string[] tiers = list.Split('|');
        for (int t = 0; t < tiers.Length; t++)
        {
            int tier = firstTier + t;
            foreach (string name in Words(tiers[t]))
            {
                ItemDrop.ItemData.SharedData food = NewItem(db, name, Type.Consumable, Skill.None, 10);
                food.m_food = eitr ? 10f + 8f * tier : 30f + 13f * tier;
                food.m_foodStamina = 10f + (eitr ? 5f : 10f) * tier;
                food.m_foodEitr = eitr ? 20f + 10f * tier : 0f;
                food.m_foodBurnTime = 1200f + 300f * tier;
            }
        }
    }

    private static void AddStatusEffect(ObjectDB db, string name, float ttl, float staminaRegen, EffectList start)
    {
        StatusEffect effect = ScriptableObject.CreateInstance<StatusEffect>();
        effect.name = name;
        effect.m_name = "$se_" + name;
        effect.m_ttl = ttl;
        effect.m_staminaRegenMultiplier = staminaRegen;
        if (start != null) effect.m_startEffects = start;
        Localization.instance.AddWord("se_" + name, English(name));
        db.m_StatusEffects.Add(effect);
    }

    /// <summary>A body: ZNetView first, a rigid body with a capsule on the character layer, and a tinted look.</summary>
    private static GameObject Body(string name, float radius, float height, float mass, Color color)
    {
        GameObject go = Holder(name);
        go.layer = LayerMask.NameToLayer("character");
        go.AddComponent<ZNetView>();
        go.AddComponent<Rigidbody>().mass = mass;
        CapsuleCollider capsule = go.AddComponent<CapsuleCollider>();
        capsule.radius = radius;
        capsule.height = height;
        capsule.center = Vector3.up * (height / 2f);
        go.AddComponent<ZSyncTransform>();
        s_flesh ??= new Material(Shader.Find("Standard")) { name = "flesh" };
        GameObject look = new GameObject("Visual");
        look.transform.SetParent(go.transform, false);
        // The mesh has bounds but no vertices, so the renderer draws nothing, whereas creatures
        // and the player in the game have modelled, animated bodies. The bounds match the capsule:
        // radius .5 and height 1.6 give a 1 by 1.6 by 1 box centred 0.8 up.
        look.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = name, bounds = new Bounds(capsule.center, new Vector3(2f * radius, height, 2f * radius)) };
        Material material = new Material(s_flesh) { name = name, color = color };
        look.AddComponent<MeshRenderer>().sharedMaterial = material;
        s_livingScene.m_prefabs.Add(go);
        return go;
    }

    private static void AddCreature(string[] f, GameObject coins, GameObject arrow, GameObject fireball, EffectList tamed)
    {
        string name = f[0], flags = f.Length > 7 ? f[7] : "";
        float health = Num(f[1]), speed = Num(f[3]), damage = Num(f[4]), radius = Num(f[5]), height = Num(f[6]);
        char side = f[2][0];
        bool boss = side == 'B', plain = flags.Contains('c');
        Color color = side switch
        {
            'F' => new Color(0.4f, 0.5f, 0.3f), 'U' => new Color(0.6f, 0.6f, 0.5f), 'M' => new Color(0.8f, 0.85f, 0.9f),
            'P' => new Color(0.6f, 0.45f, 0.3f), 'I' => new Color(0.3f, 0.3f, 0.5f), 'D' => new Color(0.4f, 0.15f, 0.1f),
            'N' => new Color(0.5f, 0.7f, 0.8f), 'B' => new Color(0.5f, 0.2f, 0.6f), _ => new Color(0.5f, 0.35f, 0.25f),
        };
        GameObject go = Body(name, radius, height, boss ? 100f : 10f, color);
        Character c = plain ? go.AddComponent<Character>() : go.AddComponent<Humanoid>();
        c.m_name = "$" + name;
        c.m_health = health;
        c.m_boss = boss;
        c.m_speed = speed;
        c.m_runSpeed = speed * 2f;
        c.m_faction = side switch
        {
            'F' => Character.Faction.ForestMonsters, 'U' => Character.Faction.Undead, 'M' => Character.Faction.MountainMonsters,
            'P' => Character.Faction.PlainsMonsters, 'I' => Character.Faction.MistlandsMonsters, 'D' => Character.Faction.Demon,
            'N' => Character.Faction.MountainMonsters, 'B' => Character.Faction.Boss, _ => Character.Faction.AnimalsVeg,
        };
        Localization.instance.AddWord(name, English(name));
        if (c is Humanoid humanoid) humanoid.m_defaultItems = new[] { NaturalWeapon(name, damage, radius, flags, arrow, fireball) };
        MonsterAI ai = go.AddComponent<MonsterAI>();
        ai.m_viewRange = boss ? 60f : 30f;
        if (flags.Contains('t')) go.AddComponent<Tameable>().m_tamedEffect = tamed;
        if (!boss && !plain)
        {
            // Each creature that is neither a boss nor flagged c gets the same coin drop, and
            // bosses get none, whereas in the game each creature has its own loot such as trophies
            // and materials.
            go.AddComponent<CharacterDrop>().m_drops.Add(new CharacterDrop.Drop { m_prefab = coins, m_amountMin = 1, m_amountMax = 3, m_chance = 0.5f });
        }
    }

    // A creature's own attack, as an item it holds: a bite or blow, an arrow, or a fireball.
    private static GameObject NaturalWeapon(string owner, float damage, float radius, string flags, GameObject arrow, GameObject fireball)
    {
        bool archer = flags.Contains('r'), caster = flags.Contains('m');
        ItemDrop drop = Holder(owner + "_attack").AddComponent<ItemDrop>();
        ItemDrop.ItemData.SharedData s = drop.m_itemData.m_shared;
        s.m_name = owner + " attack";
        s.m_itemType = archer ? Type.Bow : Type.OneHandedWeapon;
        if (caster) s.m_damages.m_fire = damage;
        else if (archer) s.m_damages.m_pierce = damage;
        else s.m_damages.m_blunt = damage;
        s.m_attackForce = Mathf.Min(60f, 10f + damage * 0.3f);
        s.m_attack = new Attack
        {
            m_attackType = archer || caster ? Attack.AttackType.Projectile : Attack.AttackType.Horizontal,
            m_attackProjectile = caster ? fireball : archer ? arrow : null,
            m_attackRange = archer || caster ? 20f : 1f + radius * 0.5f,
            m_attackStamina = 0f,
            m_attackDuration = 1f,
        };
        return drop.gameObject;
    }

    private static void AddPlayer()
    {
        GameObject go = Body("Player", 0.4f, 1.8f, 10f, new Color(0.9f, 0.75f, 0.6f));
        go.tag = "Player";
        Player player = go.AddComponent<Player>();
        player.m_name = "Human";
        player.m_faction = Character.Faction.Players;
        player.m_health = player.m_baseHP;
        player.m_speed = 4f;
        player.m_runSpeed = 7f;
        ItemDrop fists = Holder("PlayerUnarmed").AddComponent<ItemDrop>();
        ItemDrop.ItemData.SharedData s = fists.m_itemData.m_shared;
        s.m_name = "Fists";
        s.m_itemType = Type.TwoHandedWeaponLeft;
        s.m_skillType = Skill.Unarmed;
        s.m_damages.m_blunt = 8f;
        s.m_attack = new Attack { m_attackRange = 1f, m_attackStamina = 6f, m_attackDuration = 0.6f };
        player.m_unarmedWeapon = fists;
        Skills skills = go.AddComponent<Skills>();
        foreach (Skill skill in Enum.GetValues(typeof(Skill)))
        {
            if (skill != Skill.None) skills.m_skills.Add(new Skills.SkillDef { m_skill = skill });
        }
        go.AddComponent<VisEquipment>();
    }
}
