/*
 * Holds the mod's static reward tables of item prefab names, indexed by tier, and a few helpers
 * that read them. GearFor spreads one tier's three gear groups over that tier's waves so that each
 * group is handed out once. TierGearSoFar replays those handouts from the tier's first wave up to
 * a given wave. BossMeadAhead asks WavePlanner and CreatureCatalog for a boss wave close ahead and
 * looks up the resistance mead for that boss. AllItems flattens every table into one list of
 * distinct names. All fields are static and readonly, and the methods only read them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ValhallaGauntlet.Waves;

namespace ValhallaGauntlet.Armory
{
    /// <summary>
    /// Tier numbers index Gear, Spoils, Food and EitrFood alike, from 0 to MaxTier, and each of
    /// these tables has eight entries.
    /// </summary>
    internal static class ArmoryCatalog
    {
        public const double UpgradeChance = 0.3;
        public const double HoardUpgradeChance = 0.5;

        public const string Torch = "Torch";
        public const string FoodClearer = "Pukeberries";
        public const int FoodClearersPerFighter = 3;

        /// <summary>
        /// Tiers 0 to 2 give the minor mead, 3 to 5 the medium one and 6 upward the major one;
        /// negative tiers fall into the minor case. AllItems calls this with 0, 3 and 6 to collect
        /// all three names.
        /// </summary>
        public static string HealthMead(int tier)
        {
            if (tier <= 2) return "MeadHealthMinor";
            return tier <= 5 ? "MeadHealthMedium" : "MeadHealthMajor";
        }

        /// <summary>
        /// The search window includes the current wave, so at wave 5 it covers waves 5, 6 and 7.
        /// </summary>
        public const int BossMeadLeadWaves = 2;

        /// <summary>
        /// Prefab is the item handed out and Name is a readable label. Boss holds a name string of
        /// its own, separate from the BossMeads key under which the entry is stored.
        /// </summary>
        public sealed class BossMead
        {
            public readonly string Prefab;
            public readonly string Name;
            public readonly string Boss;

            public BossMead(string prefab, string name, string boss)
            {
                Prefab = prefab;
                Name = name;
                Boss = boss;
            }
        }

        /// <summary>The mead for the next boss wave within BossMeadLeadWaves
        /// waves, if that boss has one.</summary>
        public static BossMead BossMeadAhead(
            int wave, WaveSettings settings, out int bossWave)
        {
            // bossWave keeps this 0 whenever the method returns null.
            bossWave = 0;
            // The lower bound is clamped to 1, so wave 0 scans waves 1 and 2, and wave -2 scans
            // nothing.
            for (int w = Math.Max(1, wave); w <= wave + BossMeadLeadWaves; w++)
            {
                if (WavePlanner.KindFor(w, settings) != WaveKind.Boss) continue;
                int tier = WavePlanner.TierFor(w, settings);
                // The boss is the first entry in CreatureCatalog.Bosses whose Tier equals the tier
                // of that wave.
                WaveBoss boss = CreatureCatalog.Bosses.FirstOrDefault(
                    b => b.Tier == tier);
                BossMead mead;
                // Only the nearest boss wave in the window decides the result. If it has no
                // matching boss or that boss has no mead, the method returns null without looking
                // at later waves.
                if (boss == null || !BossMeads.TryGetValue(boss.Prefab, out mead))
                    return null;
                bossWave = w;
                return mead;
            }
            return null;
        }

        /// <summary>
        /// Gear has eight tiers, so this is 7. GearFor returns an empty list for any wave whose
        /// tier is past it.
        /// </summary>
        public static int MaxTier => Gear.Length - 1;

        /// <summary>
        /// Gear[tier][group] is a list of item names. Every tier has three groups, and GearFor
        /// hands each group out on one wave of that tier.
        /// </summary>
        public static readonly string[][][] Gear = {
            new[] {
                new[] { "Club",  "ShieldWood",     "ArmorLeatherChest",     "ArmorLeatherLegs" },
                new[] { "CapeTrollHide",  "HelmetLeather",  "AxeStone",  "Bow" },
                new[] { "ArmorTrollLeatherChest",  "ArmorTrollLeatherLegs",  "HelmetTrollLeather",  "AxeFlint",  "SpearFlint" }
            },
            new[] {
                new[] { "ArmorBronzeChest",  "ArmorBronzeLegs",  "HelmetBronze",  "SwordBronze",  "BowFineWood" },
                new[] { "MaceBronze",  "AxeBronze",  "ShieldBronzeBuckler",  "KnifeCopper" },
                new[] { "AtgeirBronze",  "SpearBronze",  "ShieldBoneTower",  "FistBjornClaw" }
            },
            new[] {
                new[] { "ArmorIronChest",  "ArmorIronLegs",  "HelmetIron",  "SwordIron",  "ShieldBanded" },
                new[] { "MaceIron",  "AxeIron",  "BowHuntsman",  "ShieldIronBuckler" },
                new[] { "SledgeIron",  "AtgeirIron",  "Battleaxe",  "ShieldIronTower" }
            },
            new[] {
                new[] { "ArmorWolfChest",  "ArmorWolfLegs",  "HelmetDrake",  "CapeWolf",  "SwordSilver" },
                new[] { "MaceSilver",  "SpearWolfFang", "BowDraugrFang",  "ShieldSilver" },
                new[] { "BattleaxeCrystal",  "KnifeSilver",  "FistFenrirClaw",  "ShieldSerpentscale" }
            },
            new[] {
                new[] { "ArmorPaddedCuirass",  "ArmorPaddedGreaves",  "HelmetPadded",  "CapeLinen",  "SwordBlackmetal" },
                new[] { "AxeBlackMetal",  "AtgeirBlackmetal",  "ShieldBlackmetal",  "KnifeBlackMetal" },
                new[] { "MaceNeedle",  "BattleaxeBlackmetal" , "CapeLox",  "ShieldBlackmetalTower" }
            },
            new[] {
                new[] { "ArmorCarapaceChest",  "ArmorCarapaceLegs",  "HelmetCarapace",  "CapeFeather",  "SwordMistwalker",  "StaffFireball" },
                new[] { "BowSpineSnap",  "ShieldCarapace",  "SpearCarapace",  "KnifeSkollAndHati",  "StaffIceShards",  "ArmorMageChest",  "ArmorMageLegs",  "HelmetMage" },
                new[] { "THSwordKrom",  "AxeJotunBane",  "AtgeirHimminAfl" , "SledgeDemolisher",  "StaffShield",  "StaffSkeleton" }
            },
            new[] {
                new[] { "ArmorFlametalChest",  "ArmorFlametalLegs",  "HelmetFlametal",  "CapeAsh",  "SwordNiedhogg",  "StaffClusterbomb" },
                new[] { "BowAshlands",  "ShieldFlametal",  "MaceEldner",  "SpearSplitner",  "StaffLightning",  "ArmorMageChest_Ashlands",  "ArmorMageLegs_Ashlands",  "HelmetMage_Ashlands" },
                new[] { "THSwordSlayer",  "AxeBerzerkr",  "BattleaxeSkullSplittur" , "ShieldFlametalTower",  "StaffGreenRoots",  "StaffRedTroll" }
            },
            new[] {
                new[] { "ArmorDeepNorthHeavyChest",  "ArmorDeepNorthHeavylegs",  "HelmetDNHeavy",  "CapeDeepNorth",  "SwordGold",  "StaffOrbofAhri" },
                new[] { "BowGold",  "ShieldGold",  "MaceGold",  "SpearGold",  "StaffFrostOrbs",  "ArmorDeepNorthMageChest",  "ArmorDeepNorthMagelegs",  "HelmetDNMage",  "CapeDeepNorthMage" },
                new[] { "THSwordGold",  "AxeGold",  "AtgeirGold" , "BattleaxeGold",  "StaffSpiritCaller" }
            }
        };

        /// <summary>
        /// Each entry pairs an item name with a count for that tier. AllItems keeps only the names,
        /// and Distinct there drops repeats such as the two MeadEitrMinor entries in tier 5.
        /// </summary>
        public static readonly (string, int)[][] Spoils = {
            new[] { ("ShieldWoodTower", 1), ("KnifeFlint", 1), ("CapeDeerHide", 1), ("SpearFlint", 1), ("ArrowFlint", 20), ("ArrowFire", 15), ("MeadTasty", 1), ("MeadStaminaMinor", 1) },
            new[] { ("ArmorBerserkerChest", 1), ("ArmorBerserkerLegs", 1), ("HelmetBerserkerHood", 1), ("SledgeStagbreaker", 1), ("ArrowBronze", 20), ("ArrowFire", 20), ("MeadHealthMinor", 1), ("MeadStaminaMinor", 1) },
            new[] { ("ArmorRootChest", 1), ("ArmorRootLegs", 1), ("HelmetRoot", 1), ("ShieldIronSquare", 1), ("SpearElderbark", 1), ("BombOoze", 3), ("ArrowPoison", 20), ("MeadPoisonResist", 1) },
            new[] { ("ArmorFenringChest", 1), ("ArmorFenringLegs", 1), ("HelmetFenring", 1), ("ArmorBerserkerUndeadChest", 1), ("ArmorBerserkerUndeadLegs", 1), ("HelmetBerserkerUndead", 1), ("ArrowFrost", 20), ("MeadFrostResist", 1) },
            new[] { ("ArmorLoxChest", 1), ("ArmorLoxLegs", 1), ("HelmetLox", 1), ("BeltStrength", 1), ("FistBjornUndeadClaw", 1), ("ArrowNeedle", 20), ("ArrowObsidian", 20), ("MeadStaminaMedium", 1) },
            new[] { ("ShieldCarapaceBuckler", 1), ("BombBile", 3), ("ArrowCarapace", 20), ("MeadHealthMedium", 1), ("MeadLightfoot", 1) , ("MeadEitrMinor", 1), ("MeadEitrMinor", 1) },
            new[] { ("ArmorAshlandsMediumChest", 1), ("ArmorAshlandsMediumlegs", 1), ("HelmetAshlandsMediumHood", 1), ("CapeAsksvin", 1), ("BombLava", 3), ("ArrowCharred", 20), ("MeadEitrLingering", 1) },
            new[] { ("ArmorDeepNorthMediumChest", 1), ("ArmorDeepNorthMediumlegs", 1), ("HelmetDNMediumHood", 1), ("ShieldGoldBuckler", 1), ("ShieldGoldTower", 1), ("KnifeGold", 1), ("SledgeGold", 1), ("FistGold", 1), ("ArrowBloodGold", 20) , ("MeadHealthMajor", 1), ("MeadEitrLingering", 1) }
        };

        /// <summary>
        /// There are eight names, as many as Gear has tiers.
        /// </summary>
        public static readonly string[] Arrows = { "ArrowWood", "ArrowFlint", "ArrowIron", "ArrowSilver", "ArrowNeedle", "ArrowCarapace", "ArrowCharred", "ArrowBloodGold" };

        public static readonly string[][] Food = {
            new[] { "Raspberry" , "Honey", "CookedMeat", "NeckTailGrilled" , "Mushroom" },
            new[] { "Blueberries" , "CookedDeerMeat", "QueensJam", "CarrotSoup", "DeerStew" },
            new[] { "Sausages" , "TurnipStew" , "BlackSoup", "ShocklateSmoothie" },
            new[] { "OnionSoup", "WolfMeatSkewer" , "Eyescream" , "WolfJerky" , "SerpentStew" },
            new[] { "LoxPie" , "FishWraps" , "BloodPudding" , "Bread" },
            new[] { "MeatPlatter" , "HoneyGlazedChicken" , "MisthareSupreme" , "Salad" , "MushroomOmelette" , "FishAndBread"},
            new[] { "FierySvinstew" , "MashedMeat", "PiquantPie" , "RoastedCrustPie" , "ScorchingMedley" , "SpicyMarmalade"}, 
            new[] { "MooseKebab" , "SealSoup", "SmokedMooseMeat", "KaleChips" , "Lingondricka" , "Pancakes" }
        };
        /// <summary>
        /// Tiers 0 to 4 are empty arrays, so SelectMany in AllItems adds nothing for them.
        /// </summary>
        public static readonly string[][] EitrFood = {
            new string[] {},
            new string[] {},
            new string[] {},
            new string[] {},
            new string[] {},
            new[] { "YggdrasilPorridge" , "SeekerAspic" , "MagicallyStuffedShroom" },
            new[] { "SparklingShroomshake" , "MarinatedGreens" , "SizzlingBerryBroth" }, 
            new[] { "MeatballsMashedPoteitr" , "BakedPoteitr" , "FishSoup" , "SmokedFish" , "OvenPancake" }
        };
        /// <summary>
        /// Each mead name is paired with a tier number in the same 0 to MaxTier range as the other
        /// tables.
        /// </summary>
        public static readonly (string Item, int Tier)[] ExtraMeads = {
            ("MeadStaminaMinor", 0),
            ("MeadTasty", 0),
            ("MeadPoisonResist", 2),
            ("MeadFrostResist", 3),
            ("MeadStaminaMedium", 4),
            ("BarleyWine", 4),
            ("MeadHasty", 5),
            ("MeadHealthLingering", 5),
            ("MeadStaminaLingering", 5),
            ("MeadEitrMinor", 5),
            ("MeadBzerker", 6),
            ("MeadEitrLingering", 6)
        };

        /// <summary>
        /// The keys are boss prefabs as found in CreatureCatalog.Bosses, and BossMeadAhead looks
        /// them up with TryGetValue. Two keys share the BarleyWine prefab, and AllItems collapses
        /// it to one name.
        /// </summary>
        public static readonly Dictionary<string, BossMead> BossMeads =
            new Dictionary<string, BossMead>
            {
                ["Bonemass"] = new BossMead(
                    "MeadPoisonResist", "Poison Resistance mead", "Bonemass"),
                ["GoblinKing"] = new BossMead(
                    "BarleyWine", "Fire Resistance barley wine", "Yagluth"),
                ["Fader"] = new BossMead(
                    "BarleyWine", "Fire Resistance barley wine", "Fader")
            };

        /// <summary>The items one wave adds.</summary>
        public static List<string> GearFor(int wave, int wavesPerTier)
        {
            List<string> items = new List<string>();
            // A period below 1 is raised to 1, which keeps the division and modulo below from
            // failing on zero.
            int period = Math.Max(1, wavesPerTier);
            // Waves below 1 count as wave 1. idx is the zero-based wave number: with period 5,
            // wave 7 gives idx 6, tier 1 and step 1.
            int idx = Math.Max(1, wave) - 1;
            int tier = idx / period;
            if (tier > MaxTier) return items;
            string[][] tierGear = Gear[tier];
            int step = idx % period;
            // The ceiling bounds split the groups into consecutive ranges, one per step. With 3
            // groups and period 5, steps 0 to 4 get the ranges [0,1), [1,2), [2,2), [2,3) and
            // [3,3), so steps 2 and 4 add nothing. With period 1, step 0 gets [0,3) and all three
            // groups. With period 2, the steps get [0,2) and [2,3).
            int start = CeilDiv(step * tierGear.Length, period);
            int end = CeilDiv((step + 1) * tierGear.Length, period);
            // The ranges from all the steps together cover every group exactly once. The extra
            // bound only guards the array index.
            for (int s = start; s < end && s < tierGear.Length; s++)
                items.AddRange(tierGear[s]);
            return items;
        }

        /// <summary>The current tier's gear from its first wave up to this
        /// wave.</summary>
        public static List<string> TierGearSoFar(int wave, int wavesPerTier)
        {
            int period = Math.Max(1, wavesPerTier);
            // This rounds down to the tier's first wave: with period 5, wave 7 gives 6 / 5 * 5 + 1
            // = 6, so waves 6 and 7 are replayed.
            int tierStart = (Math.Max(1, wave) - 1) / period * period + 1;
            List<string> items = new List<string>();
            // For a wave below 1, tierStart is 1, so the loop never runs and the list comes back
            // empty. Past MaxTier every GearFor call is empty, and so is the result.
            for (int w = tierStart; w <= wave; w++)
                items.AddRange(GearFor(w, period));
            return items;
        }

        public static IEnumerable<string> AllItems()
        {
            // The names are concatenated from every table and then passed through Distinct. Names
            // that appear in several tables, such as SpearFlint in Gear and Spoils, or BarleyWine
            // in ExtraMeads and BossMeads, come out only once.
            return Gear.SelectMany(tier => tier.SelectMany(group => group))
                .Concat(Spoils.SelectMany(tier => tier.Select(s => s.Item1)))
                .Concat(Arrows)
                .Concat(Food.SelectMany(f => f))
                .Concat(EitrFood.SelectMany(f => f))
                .Concat(new[] { HealthMead(0), HealthMead(3), HealthMead(6) })
                .Concat(ExtraMeads.Select(m => m.Item))
                .Concat(BossMeads.Values.Select(m => m.Prefab))
                .Concat(new[] { FoodClearer })
                .Distinct();
        }

        /// <summary>
        /// This is ceiling division for a non-negative a and a positive b, for example (9 + 5 - 1)
        /// / 5 = 2.
        /// </summary>
        private static int CeilDiv(int a, int b) => (a + b - 1) / b;
    }
}
