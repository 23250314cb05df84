/*
 * Declares every setting of the arena mode as a BepInEx config entry and binds them all in one
 * pass. It also turns groups of settings into the settings objects and lookups that the rest of
 * the mode reads. Bind must run before anything reads an entry, because every field stays null
 * until then; a later call rebinds everything and refills the per-curse switch table from scratch.
 * Host-enforced entries go through Synced, which tags them admin-only. The sound entries and the
 * perk key are bound plainly, so they stay with each player. ToWaveSettings, ToTrapSettings,
 * SizeFor, TierOdds and CurseEnabled read the current values on every call, so a changed setting
 * shows the next time one of them is asked.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;
using ValhallaGauntlet.Run;
using ValhallaGauntlet.Waves;

namespace ValhallaGauntlet
{
    /// <summary>
    /// Holds the entries as public static fields. Callers read .Value to get the current setting,
    /// so reading it at the moment of use also picks up a value changed since Bind.
    /// </summary>
    internal static class GauntletConfig
    {
        // 1 - Arena
        public static ConfigEntry<int> WallSegments, WallRows, Stations;
        // 2 - Waves
        public static ConfigEntry<int> WavesPerTier;
        /// <summary>
        /// A probability from 0 to 1, read for each non-boss wave monster; ToWaveSettings copies it
        /// into WaveSettings as TraitChance.
        /// </summary>
        public static ConfigEntry<float> MonsterTraitChance;
        /// <summary>
        /// FirstMonsterTraitWave becomes WaveSettings.FirstTraitWave. GroupsPerWave is declared
        /// here but bound in section '3 - Timing'.
        /// </summary>
        public static ConfigEntry<int> FirstMonsterTraitWave, MaxStars, MaxSpawnsPerWave, GroupsPerWave;
        public static ConfigEntry<bool> BossWaves;
        /// <summary>
        /// The budget and star values feed ToWaveSettings. GroupInterval and NextGroupWhenLeft are
        /// declared alongside them but bound in section '3 - Timing'.
        /// </summary>
        public static ConfigEntry<float> BossHealth, LateBossHealth, BaseBudget, BudgetGrowth, PerExtraPlayer, StarChancePerWave, GroupInterval, NextGroupWhenLeft;
        public static ConfigEntry<Difficulty> DefaultDifficulty;
        /// <summary>
        /// SizeFor turns these two into the wave size multiplier for the chosen difficulty.
        /// </summary>
        public static ConfigEntry<float> HardWaveSize, EasyWaveSize;
        public static ConfigEntry<float> TwinBossChance;
        public static ConfigEntry<int> RagnarokEvery, RagnarokBiomes;

        // 3 - Timing
        public static ConfigEntry<float> FirstIntermission, Intermission;
        public static ConfigEntry<int> MaxAlive;
        public static ConfigEntry<float> WipeGraceSeconds, ReadySeconds;

        // 4 - Armory
        public static ConfigEntry<int> FoodsPerPlayer, EitrFoodsPerPlayer, Arrows;
        public static ConfigEntry<float> ExtraMeadChance, BossMeadChance;
        public static ConfigEntry<int> SpoilsPerPlayer;
        public static ConfigEntry<bool> CreatureLoot;

        // 5 - Bots
        public static ConfigEntry<float> BotDamageTaken;

        // 6 - Fighters
        public static ConfigEntry<int> SkillLevel;
        public static ConfigEntry<bool> PutGearAside;

        // 7 - Harpooned
        public static ConfigEntry<float> HarpoonedChance, ChainLength, ClotheslineSpeed, ClotheslineDamage;
        public static ConfigEntry<int> FirstHarpoonedWave;
        public static ConfigEntry<bool> Clothesline;

        // 8 - Curses
        public static ConfigEntry<float> CurseChance, DoubleCurseChance, MusicalChairsSeconds, IceSlide;
        public static ConfigEntry<bool> CurseVote;
        public static ConfigEntry<int> FirstCursedWave, CurseVoteFirstWave, CurseVoteTreasure;

        // 10 - Golden Fuling
        public static ConfigEntry<float> GoldenFulingChance, GoldenFulingSeconds;
        public static ConfigEntry<int> FirstGoldenFulingWave;

        // 11 - Sound
        public static ConfigEntry<bool> ArenaMusic, Horns;
        public static ConfigEntry<float> HornVolume;

        // 12 - Perks
        public static ConfigEntry<bool> Perks;
        public static ConfigEntry<int> PicksPerWave, ChallengePerkPicks;
        public static ConfigEntry<float> CursePerkChance;
        /// <summary>
        /// Each holds four comma-separated numbers as text; TierOdds parses them into an array.
        /// </summary>
        public static ConfigEntry<string> PerkTierOdds, LatePerkTierOdds;
        public static ConfigEntry<KeyboardShortcut> PerkKey;

        // 13 - Traps
        public static ConfigEntry<bool> Traps;
        /// <summary>
        /// Together with Traps, these four are what ToTrapSettings copies.
        /// </summary>
        public static ConfigEntry<int> FirstTrapWave, SpikeStrips, MaxTraps, MoreTrapsEvery;
        public static ConfigEntry<float> TrapDamage;

        /// <summary>Is this curse allowed at all? (There's one switch for each, in 9 - Curse list.)</summary>
        public static bool CurseEnabled(Curse curse) { ConfigEntry<bool> c; return !curseOn.TryGetValue(curse, out c) || c.Value; }
        /// <summary>
        /// Bind fills it with one switch per curse in GauntletCurses.All, keyed by the Curse value.
        /// Because it is private, only this class touches it, and only CurseEnabled reads it.
        /// </summary>
        private static readonly Dictionary<Curse, ConfigEntry<bool>> curseOn = new Dictionary<Curse, ConfigEntry<bool>>();

        /// <summary>
        /// Until this runs, every field is null, so reading .Value anywhere, including from
        /// ToWaveSettings, ToTrapSettings or SizeFor, would throw. Each entry is bound with its
        /// section, key, default, allowed range and description. BepInEx keeps a value that is
        /// already in the config file, so the defaults here only fill in entries the file lacks.
        /// </summary>
        public static void Bind(ConfigFile cfg)
        {
            // Everything's synced from the host, so (with a client's own sound settings) it's the same in every game.
            WallSegments = Synced(cfg, "1 - Arena", "WallSegments", 6, new AcceptableValueRange<int>(4, 12), "4 m wall pieces per side of the octagon (odd numbers round up). 6 makes an arena about 58 m across. Applies to the next 'arena build'.");
            WallRows = Synced(cfg, "1 - Arena", "WallRows", 4, new AcceptableValueRange<int>(3, 8), "Height of the arena walls in 2 m rows. Applies to the next 'arena build'.");
            // The range of 1 to 8 stations is the cap the description ties to the number of
            // players in a run.
            Stations = Synced(cfg, "1 - Arena", "Stations", 4, new AcceptableValueRange<int>(1, 8), "Gear stations in the armory: one per player, so this is the most players a run supports. Applies to the next 'arena build'.");

            // These two are bound in section '14 - Monster traits', even though their fields are
            // declared with the waves. BepInEx tells entries apart by section and key together, so
            // the key 'Chance' doesn't clash with the Golden Fuling's 'Chance'.
            MonsterTraitChance = Synced(cfg, "14 - Monster traits", "Chance", 0.2f, new AcceptableValueRange<float>(0, 1), "Chance per non-boss wave monster of one random trait: Fast, Armored, Explosive or Vampiric. 0 disables random traits; Horde curses can still guarantee traits. Summons and the Golden Fuling are exempt.");
            FirstMonsterTraitWave = Synced(cfg, "14 - Monster traits", "FirstWave", 4, new AcceptableValueRange<int>(1, 100), "First wave with random monster traits. Horde curses can grant traits earlier.");
            WavesPerTier = Synced(cfg, "2 - Waves", "WavesPerTier", 3, new AcceptableValueRange<int>(1, 10), "Waves in each biome before the next biome's creatures (and gear) arrive. 3 means waves 1-3 are the Meadows, 4-6 the Black Forest, and so on.");
            BossWaves = Synced(cfg, "2 - Waves", "BossWaves", true, null, "The last wave of each biome is led by that biome's boss.");
            TwinBossChance = Synced(cfg, "2 - Waves", "TwinBossChance", 0.25f, new AcceptableValueRange<float>(0, 1), "Chance a boss wave brings two copies of its boss, each with half the usual starting health. The pair shares one boss budget and counts towards the normal spawn cap. 0: always one; 1: always twins if two fit.");
            // Its range starts at 0, unlike the other wave counts, because 0 is the off value its
            // description gives. ToWaveSettings passes it on unchanged.
            RagnarokEvery = Synced(cfg, "2 - Waves", "RagnarokEvery", 5, new AcceptableValueRange<int>(0, 100), "Every Nth wave is Ragnarok: a deliberate mix of unlocked biomes using the normal budget and stars. Starts only once at least the Black Forest tier is unlocked. Boss waves take precedence. 0 disables it.");
            RagnarokBiomes = Synced(cfg, "2 - Waves", "RagnarokBiomes", 3, new AcceptableValueRange<int>(2, 8), "Most biomes in a Ragnarok wave: the newest available biome plus random older ones. Each gets a creature before the remaining budget is balanced between them. Limited by affordable creatures and the spawn cap.");
            // The floor of 0.05 means the total starting share can't be set to zero. The same
            // floor holds for LateBossHealth.
            BossHealth = Synced(cfg, "2 - Waves", "BossHealth", 0.5f, new AcceptableValueRange<float>(0.05f, 1), "Total starting share of full health for Eikthyr and the Elder, divided equally if twins are rolled. 0.5 means one at 50% or two at 25% each. The bosses after them use LateBossHealth.");
            LateBossHealth = Synced(cfg, "2 - Waves", "LateBossHealth", 0.25f, new AcceptableValueRange<float>(0.05f, 1), "Total starting share of full health from Bonemass on, divided equally between twins: Bonemass, Moder, Yagluth, the Queen, Fader and Kall. 0.25 means one at 25% or two at 12.5% each.");
            BaseBudget = Synced(cfg, "2 - Waves", "BaseBudget", 20f, new AcceptableValueRange<float>(1, 500), "Size of wave 1 for one player, in spawn points (a Greyling costs 1, a Troll 18).");
            BudgetGrowth = Synced(cfg, "2 - Waves", "BudgetGrowth", 1.15f, new AcceptableValueRange<float>(1f, 2f), "Each wave is this many times bigger than the last.");
            PerExtraPlayer = Synced(cfg, "2 - Waves", "PerExtraPlayer", 0.5f, new AcceptableValueRange<float>(0f, 2f), "Extra wave size per player after the first (0.5 = +50% each).");
            // The range of 0 to 5 stars becomes a MaxLevel of 1 to 6 in ToWaveSettings.
            MaxStars = Synced(cfg, "2 - Waves", "MaxStars", 2, new AcceptableValueRange<int>(0, 5), "Most stars a creature can have.");
            StarChancePerWave = Synced(cfg, "2 - Waves", "StarChancePerWave", 0.04f, new AcceptableValueRange<float>(0f, 0.5f), "Chance per wave number of each extra star (capped at 75%).");
            MaxSpawnsPerWave = Synced(cfg, "2 - Waves", "MaxSpawnsPerWave", 60, new AcceptableValueRange<int>(1, 200), "Most creatures in one wave on Normal (Easy and Hard scale it by EasyWaveSize and HardWaveSize). Budget beyond that buys stars instead.");
            // An enum entry with no range check; BepInEx writes it to the file by its member name.
            DefaultDifficulty = Synced(cfg, "2 - Waves", "Difficulty", Difficulty.Normal, null, "Difficulty of a run started without one ('arena start easy', 'arena start normal' or 'arena start hard' picks for that run). Easy brings fewer creatures, in smaller groups, and Hard more, in bigger groups. Each difficulty keeps its own arena record.");
            HardWaveSize = Synced(cfg, "2 - Waves", "HardWaveSize", 1.5f, new AcceptableValueRange<float>(1f, 3f), "How many times more creatures a Hard wave has than a Normal one. It comes in as many groups, so they're bigger.");
            // The range of 0.2 to 1 matches the bounds SizeFor clamps Easy to, so both places
            // agree.
            EasyWaveSize = Synced(cfg, "2 - Waves", "EasyWaveSize", 0.6f, new AcceptableValueRange<float>(0.2f, 1f), "Share of a Normal wave's creatures that an Easy wave has. It comes in as many groups, so they're smaller.");

            FirstIntermission = Synced(cfg, "3 - Timing", "FirstIntermission", 90f, new AcceptableValueRange<float>(5f, 600f), "Seconds in the armory before wave 1.");
            Intermission = Synced(cfg, "3 - Timing", "Intermission", 90f, new AcceptableValueRange<float>(5f, 600f), "Seconds between a cleared wave and the next.");
            GroupsPerWave = Synced(cfg, "3 - Timing", "GroupsPerWave", 4, new AcceptableValueRange<int>(1, 20), "A wave comes out of the pens in this many groups, one after another, rather than all at once. Bigger waves (more fighters, Hard) make bigger groups. 1: the whole wave at once.");
            GroupInterval = Synced(cfg, "3 - Timing", "GroupInterval", 20f, new AcceptableValueRange<float>(5f, 120f), "Most seconds between groups. The next one comes sooner once the arena is nearly clear (NextGroupWhenLeft).");
            NextGroupWhenLeft = Synced(cfg, "3 - Timing", "NextGroupWhenLeft", 0.25f, new AcceptableValueRange<float>(0f, 1f), "The next group comes out early once the creatures left in the arena are no more than this share of a group (0.25: a quarter of one). 0: only once the arena is clear, or when GroupInterval is up.");
            MaxAlive = Synced(cfg, "3 - Timing", "MaxAlive", 20, new AcceptableValueRange<int>(1, 100), "Most of a wave's creatures in the arena at once. The rest wait their turn. Creatures that join a wave on their own, like the Elder's roots, don't count.");
            WipeGraceSeconds = Synced(cfg, "3 - Timing", "WipeGraceSeconds", 10f, new AcceptableValueRange<float>(0f, 120f), "Seconds with nobody alive in the arena before the run ends. Fighters who walk out are warned when it starts counting.");
            ReadySeconds = Synced(cfg, "3 - Timing", "ReadySeconds", 5f, new AcceptableValueRange<float>(0f, 60f), "Once every fighter has rung the ready bell by the armory gate, the wave starts this many seconds later.");

            FoodsPerPlayer = Synced(cfg, "4 - Armory", "FoodsPerPlayer", 3, new AcceptableValueRange<int>(0, 3), "Different foods on the table per player each intermission.");
            EitrFoodsPerPlayer = Synced(cfg, "4 - Armory", "EitrFoodsPerPlayer", 2, new AcceptableValueRange<int>(0, 3), "From the Mistlands on, different eitr foods on the table per player each intermission, on top of the usual food, for the staves.");
            ExtraMeadChance = Synced(cfg, "4 - Armory", "ExtraMeadChance", 0.35f, new AcceptableValueRange<float>(0f, 1f), "Chance per player of a bonus mead (stamina, resistance...) on top of the healing mead.");
            BossMeadChance = Synced(cfg, "4 - Armory", "BossMeadChance", 0.5f, new AcceptableValueRange<float>(0f, 1f), "Before Bonemass, Yagluth and Fader, the table has a mead against the boss for every fighter: Poison Resistance for Bonemass, Fire Resistance barley wine for Yagluth and Fader. It's always there before the boss's own wave. This is the chance of it before each of the two waves leading up to it.");
            Arrows = Synced(cfg, "4 - Armory", "Arrows", 40, new AcceptableValueRange<int>(0, 100), "Arrows per station each intermission, once the armory has handed out a bow.");
            SpoilsPerPlayer = Synced(cfg, "4 - Armory", "SpoilsPerPlayer", 2, new AcceptableValueRange<int>(0, 10), "Random extras per fighter in the armory's spoils chest after every beaten wave: the biome's other armor sets, odd weapons, bombs, arrows and meads, or a 2-3 star copy of the biome's gear.");
            CreatureLoot = Synced(cfg, "4 - Armory", "CreatureLoot", false, null, "Creatures drop their usual loot. Off by default: the armory provides.");

            // A damage share from 0.1 to 2, where 1 would mean the bots take full damage.
            BotDamageTaken = Synced(cfg, "5 - Bots", "BotDamageTaken", 0.5f, new AcceptableValueRange<float>(0.1f, 2f), "Share of the damage bots ('arena bots') take from creatures. Bots can't block, dodge or drink meads, so they take less than a player would to keep up. Raise it to make them more fragile.");

            // The range is 0 to 100, and 0 is the value the description gives for leaving skills
            // alone.
            SkillLevel = Synced(cfg, "6 - Fighters", "SkillLevel", 100, new AcceptableValueRange<int>(0, 100), "Every fighter's skills are raised to at least this for the run, so anyone can pick up any weapon, and put back as they were when it ends. 0 leaves skills alone.");
            PutGearAside = Synced(cfg, "6 - Fighters", "PutGearAside", true, null, "Fighters' own inventories are put aside when a run starts and given back when it ends, so everyone fights with what the armory hands out. Off: fighters bring their own gear and keep what they take.");

            // This chance is its own entry, apart from CurseChance, so it can be tuned on its own.
            HarpoonedChance = Synced(cfg, "7 - Harpooned", "HarpoonedChance", 0.5f, new AcceptableValueRange<float>(0f, 1f), "Chance that a wave is harpooned: every fighter is chained to the next. It's rolled apart from the curses, so a wave can be both. Announced at the start of the intermission before the wave. 0 turns it off, 1 harpoons every wave. Takes two fighters (bots count). 'arena chain' harpoons the next wave whatever the chance.");
            FirstHarpoonedWave = Synced(cfg, "7 - Harpooned", "FirstHarpoonedWave", 2, new AcceptableValueRange<int>(1, 100), "The first wave that can be harpooned.");
            ChainLength = Synced(cfg, "7 - Harpooned", "ChainLength", 8f, new AcceptableValueRange<float>(3f, 20f), "Length of a chain in metres. Pull further than that and you drag your partner along.");
            Clothesline = Synced(cfg, "7 - Harpooned", "Clothesline", true, null, "A chain swept into a monster knocks it down: it staggers (and takes double damage while it does), gets pushed back and takes a little damage. Two partners running the same way sweep the whole chain; one running sweeps the half nearest them.");
            ClotheslineSpeed = Synced(cfg, "7 - Harpooned", "ClotheslineSpeed", 2f, new AcceptableValueRange<float>(0.5f, 7f), "How fast (m/s) the chain and a monster must meet to knock it down, counting the monster's own run at the chain. Each part of the chain moves as fast as the partners either side of it (players jog at 4 and sprint at 7), and a chain held still knocks nothing down.");
            ClotheslineDamage = Synced(cfg, "7 - Harpooned", "ClotheslineDamage", 0.05f, new AcceptableValueRange<float>(0f, 0.5f), "Damage a chain does when it knocks a monster down, as a share of the monster's full health (blunt, so armor and resistances apply).");

            // The default of 1 means every wave from FirstCursedWave on is cursed unless this is
            // lowered.
            CurseChance = Synced(cfg, "8 - Curses", "CurseChance", 1f, new AcceptableValueRange<float>(0f, 1f), "Chance that a wave is cursed: a blizzard, hiccups, ice and so on ('9 - Curse list'). It's announced at the start of the intermission before the wave (from FirstCursedWave on). 0 turns curses off, 1 (the default) curses every wave. 'arena curse <name>' curses the next wave whatever the chance.");
            FirstCursedWave = Synced(cfg, "8 - Curses", "FirstCursedWave", 2, new AcceptableValueRange<int>(1, 100), "The first wave that can be cursed.");
            DoubleCurseChance = Synced(cfg, "8 - Curses", "DoubleCurseChance", 0.33f, new AcceptableValueRange<float>(0f, 1f), "Chance that a cursed wave gets a second curse on top of the first.");
            CurseVote = Synced(cfg, "8 - Curses", "CurseVote", true, null, "The curse challenge: between waves, one more curse is offered on top of the coming wave's own. The fighters vote at the rune stone; if more than half of the players alive at the arena vote for it before the wave starts, the wave gets it, and beating the wave puts extra treasure in the spoils chest. Not voting counts as no, so nobody is cursed without agreeing to it.");
            CurseVoteFirstWave = Synced(cfg, "8 - Curses", "CurseVoteFirstWave", 2, new AcceptableValueRange<int>(1, 100), "The first wave the curse challenge is offered for.");
            // The range starts at 1, so the challenge's treasure can't be configured away to zero.
            CurseVoteTreasure = Synced(cfg, "8 - Curses", "CurseVoteTreasure", 1, new AcceptableValueRange<int>(1, 5), "Treasures per fighter (bots count) for beating a wave with its curse challenge on: picks from the tier's spoils, sometimes starred gear.");
            MusicalChairsSeconds = Synced(cfg, "8 - Curses", "MusicalChairsSeconds", 30f, new AcceptableValueRange<float>(10f, 120f), "Musical Chairs: seconds between swaps.");
            // The range of 0.2 to 5 seconds keeps the ice from being set to no slide or to an
            // endless one.
            IceSlide = Synced(cfg, "8 - Curses", "IceSlide", 1.8f, new AcceptableValueRange<float>(0.2f, 5f), "Ice Rink: how slippery the ice is, in seconds. That's how long you take to get two thirds of the way to full speed, or to slow down by two thirds once you let go. Higher is slipperier. From a jog you slide about 4 m for each second of it (about 7 m at 1.8), and nearly twice as far from a sprint.");

            // Clearing first means a repeated Bind leaves exactly the curses in
            // GauntletCurses.All, each mapped to the entry from this call.
            curseOn.Clear();
            // The key is the enum member's name, so renaming a Curse member gives it a new key,
            // and the old setting in the file no longer applies to it. The description is the
            // curse's display name followed by CurseHelp's text.
            foreach (Curse c in GauntletCurses.All)
                curseOn[c] = Synced(cfg, "9 - Curse list", c.ToString(), true, null, GauntletCurses.Name(c) + " can curse a wave: " + CurseHelp(c));

            // The keys 'Chance' and 'FirstWave' repeat those of section 14. They don't collide,
            // because their section differs.
            GoldenFulingChance = Synced(cfg, "10 - Golden Fuling", "Chance", 0.25f, new AcceptableValueRange<float>(0f, 1f), "Chance that a Golden Fuling turns up partway through a wave. It doesn't fight: it runs from the fighters, and gets away after GoldenFulingSeconds. Catch it and its hoard goes in the spoils chest. It isn't part of the wave, so the wave can be beaten without it. 0 turns it off.");
            FirstGoldenFulingWave = Synced(cfg, "10 - Golden Fuling", "FirstWave", 2, new AcceptableValueRange<int>(1, 100), "The first wave a Golden Fuling can turn up in.");
            GoldenFulingSeconds = Synced(cfg, "10 - Golden Fuling", "Seconds", 30f, new AcceptableValueRange<float>(10f, 120f), "Seconds the Golden Fuling stays before it gets away.");

            // Bound without Synced, so it carries no admin-only tag: each player's own file
            // decides the value.
            ArenaMusic = cfg.Bind("11 - Sound", "ArenaMusic", true, "During a run, near the arena, the music is the wave's biome (the Black Forest's, the Swamp's...) and a boss wave has the boss's own. Off: the game picks the music as usual. Only your own game.");
            Horns = cfg.Bind("11 - Sound", "Horns", true, "A war horn when a wave starts and a victory call when it's beaten. Only your own game.");
            // Uses the ConfigDescription overload to add a 0 to 1 range, still without the
            // admin-only tag.
            HornVolume = cfg.Bind("11 - Sound", "HornVolume", 0.8f, new ConfigDescription("Volume of the horns, on top of the game's sound effects volume.", new AcceptableValueRange<float>(0, 1)));

            Perks = Synced(cfg, "12 - Perks", "Perks", true, null, "Perks between waves: every beaten wave earns each player a perk pick. Between waves, open the perk panel (PerkKey) and pick one of three. Common perks make a number bigger (damage, health, stamina); Rare, Epic and Legendary ones change how you fight (frost, fire and poison hits, chain lightning, wolves, a second jump, cheating death). Each can be taken a few times, and they last the rest of the run. Bots don't take perks. A run started past wave 1 begins with the picks the waves before it would have earned.");
            PicksPerWave = Synced(cfg, "12 - Perks", "PicksPerWave", 1, new AcceptableValueRange<int>(0, 3), "Perk picks each player earns for every wave beaten.");
            ChallengePerkPicks = Synced(cfg, "12 - Perks", "ChallengePerkPicks", 1, new AcceptableValueRange<int>(0, 3), "Extra perk picks each player earns for beating a wave with its curse challenge on ('8 - Curses / CurseVote'), on top of the challenge's treasure. Their offers come a tier better: each card's Common becomes Rare, Rare Epic, and Epic Legendary.");
            CursePerkChance = Synced(cfg, "12 - Perks", "CursePerkChance", 0.25f, new AcceptableValueRange<float>(0f, 1f), "For each curse on a beaten wave (Harpooned counts), the chance that it pays off with one more perk pick for everyone. 0 turns it off.");
            // Kept as text and parsed each time TierOdds is called. A string that fails to parse
            // falls back to the built-in odds there, so Bind never fails on it.
            PerkTierOdds = Synced(cfg, "12 - Perks", "TierOdds", "35, 30, 25, 10", null, "How often each card offered is Common, Rare, Epic or Legendary, in that order, in the first offers. Any numbers: they're shares of their sum. They move a little every wave towards LateTierOdds.");
            LatePerkTierOdds = Synced(cfg, "12 - Perks", "LateTierOdds", "20, 30, 30, 20", null, "The tier odds from wave 20 on (Common, Rare, Epic, Legendary).");
            // A KeyboardShortcut entry, bound plainly so that each player keeps their own key.
            PerkKey = cfg.Bind("12 - Perks", "PerkKey", new KeyboardShortcut(KeyCode.P), "Opens and closes the perk panel between waves. Only your own game.");

            Traps = Synced(cfg, "13 - Traps", "Traps", true, null, "Traps in the arena, which hurt monsters and fighters alike: spike strips across the paths from the pens, and fire vents and sweeping logs that turn up as the waves go on. A wave's traps show, harmless, through the break before it, and work from a few seconds after it starts. Off: no traps, though 'arena trap <name>' still puts one in.");
            FirstTrapWave = Synced(cfg, "13 - Traps", "FirstTrapWave", 2, new AcceptableValueRange<int>(1, 100), "The first wave with traps.");
            SpikeStrips = Synced(cfg, "13 - Traps", "SpikeStrips", 2, new AcceptableValueRange<int>(0, 4), "Spike strips on every wave from FirstTrapWave, across the paths from the pens to the middle. They stab whatever stands on them, once a second; jump them, or lead monsters over them.");
            // 0 is inside the range and leaves only the spike strips, as the description says.
            MaxTraps = Synced(cfg, "13 - Traps", "MaxTraps", 4, new AcceptableValueRange<int>(0, 8), "Most fire vents and sweeping logs on a wave. The first wave with traps gets one, and one more comes every MoreTrapsEvery waves. 0: only the spike strips.");
            MoreTrapsEvery = Synced(cfg, "13 - Traps", "MoreTrapsEvery", 3, new AcceptableValueRange<int>(1, 20), "Waves between one more fire vent or sweeping log and the next.");
            // This entry is not copied by ToTrapSettings, unlike the other trap settings.
            TrapDamage = Synced(cfg, "13 - Traps", "TrapDamage", 1f, new AcceptableValueRange<float>(0f, 5f), "How hard the traps hit, times their usual damage (which grows with the wave's biome). Bosses take half. 0: the traps are only for show.");
        }

        /// <summary>
        /// Copies Traps, FirstTrapWave, SpikeStrips, MaxTraps and MoreTrapsEvery into a new
        /// TrapSettings as they stand right now. A setting changed later only shows in a fresh
        /// call.
        /// </summary>
        public static TrapSettings ToTrapSettings() => new TrapSettings
        {
            Enabled = Traps.Value, FirstWave = FirstTrapWave.Value, SpikeStrips = SpikeStrips.Value,
            MaxTraps = MaxTraps.Value, MoreEvery = MoreTrapsEvery.Value,
        };

        /// <summary>
        /// Returns the text that follows "&lt;name&gt; can curse a wave: " in each curse's switch
        /// description. It is only called while Bind builds those descriptions.
        /// </summary>
        private static string CurseHelp(Curse curse)
        {
            switch (curse)
            {
                case Curse.Blizzard: return "a snowstorm over the arena. Fighters freeze unless they stand by a brazier or have frost resistance.";
                case Curse.Rain: return "a thunderstorm over the arena. Everyone in it is wet.";
                case Curse.Hiccups: return "players and bots jump now and then, whatever they're doing.";
                case Curse.Drunk: return "the way players walk wobbles from side to side.";
                case Curse.Butterfingers: return "every 12 to 25 seconds, players drop the weapon in their hands.";
                case Curse.IceRink: return "everything in the arena slides: slow to get going, slow to stop ('8 - Curses / IceSlide').";
                case Curse.MoonGravity: return "everything in the arena falls slowly, so jumps go high. No fall damage.";
                case Curse.Yeet: return "every hit pushes four times as hard, and lifts its target off the ground.";
                case Curse.Delicious: return "every creature goes for one fighter, and a new one when they fall. Takes two fighters.";
                case Curse.MusicalChairs: return "every MusicalChairsSeconds, the fighters in the arena swap places. Takes two fighters.";
                case Curse.Gale: return "a gale pushes everything in the arena along, coming round the compass every few minutes, in gusts.";
                case Curse.GlassCannon: return "every hit by or on a fighter (bots too) does double damage.";
                case Curse.Blackout: return "night falls over the arena and the sky goes dark. The braziers light it, and there's a torch on the table for each fighter.";
                case Curse.Mirror: return "the picture is mirrored left to right for everyone in the arena, so turning and strafing feel the wrong way round.";
                case Curse.Vampire: return "fighters lose health all the time (never below a quarter of it), and every hit they land heals them by a third of its damage.";
                case Curse.FloorIsLava: return "every 18 seconds the floor is lava for 4 seconds, with a warning first. Anything standing on the ground burns, monsters too; anyone in the air or up on a piece doesn't.";
                // The four horde curses have no text of their own: they reuse GauntletCurses.Blurb
                // with a full stop added.
                case Curse.FastHorde: case Curse.ArmoredHorde: case Curse.ExplosiveHorde: case Curse.VampiricHorde: return GauntletCurses.Blurb(curse) + ".";
                // Any other curse gets an empty string, so its description ends right after the
                // colon.
                default: return "";
            }
        }


        /// <summary>
        /// Builds a fresh WaveSettings from the current values. The difficulty only changes
        /// SizeMultiplier, through SizeFor; every other field is the same for all difficulties.
        /// With no argument the difficulty is Normal, so the multiplier is 1. MaxLevel is MaxStars
        /// plus one: the default of 2 stars gives 3, since the game counts an unstarred creature as
        /// level 1.
        /// </summary>
        public static WaveSettings ToWaveSettings(Difficulty difficulty = Difficulty.Normal)
        {
            return new WaveSettings
            {
                BaseBudget = BaseBudget.Value, BudgetGrowth = BudgetGrowth.Value,
                PerExtraPlayer = PerExtraPlayer.Value, MaxSpawnsPerWave = MaxSpawnsPerWave.Value, SizeMultiplier = SizeFor(difficulty),
                StarChancePerWave = StarChancePerWave.Value, MaxLevel = MaxStars.Value + 1,
                BossWaves = BossWaves.Value, TwinBossChance = TwinBossChance.Value,
                RagnarokEvery = RagnarokEvery.Value, RagnarokBiomes = RagnarokBiomes.Value,
                BossHealth = BossHealth.Value, LateBossHealth = LateBossHealth.Value,
                TraitChance = MonsterTraitChance.Value, FirstTraitWave = FirstMonsterTraitWave.Value, WavesPerTier = WavesPerTier.Value,
            };
        }

        /// <summary>How many times bigger a wave comes out than one on Normal.</summary>
        public static float SizeFor(Difficulty difficulty)
        {
            // Clamped again to the entry's own range. The default 0.6 stays 0.6, and anything
            // below 0.2 would come out as 0.2, so Easy can never make a wave larger than Normal.
            if (difficulty == Difficulty.Easy) return Mathf.Clamp(EasyWaveSize.Value, 0.2f, 1f);
            // Only floored at 1, so Hard is never smaller than Normal; the default 1.5 returns
            // 1.5. The upper limit comes from the entry's range of 3, not from this line.
            if (difficulty == Difficulty.Hard) return Mathf.Max(1f, HardWaveSize.Value);
            // Normal, and any other Difficulty value, leaves the wave at Normal size.
            return 1f;
        }

        /// <summary>
        /// Returns the Common, Rare, Epic and Legendary odds for either the early offers or the
        /// late ones. The null check lets it run before Bind. In that case, or when the text
        /// doesn't parse, it returns GauntletPerks' default array for the matching stage instead.
        /// </summary>
        public static float[] TierOdds(bool late)
        {
            ConfigEntry<string> text = late ? LatePerkTierOdds : PerkTierOdds;

            float[] odds;
            return text != null && GauntletPerks.TryParseOdds(text.Value, out odds)
                ? odds
                : (late ? GauntletPerks.DefaultLateOdds : GauntletPerks.DefaultOdds);
        }

        /// <summary>
        /// Binds an entry with the admin-only tag from ConfigurationManagerAttributes, which Jotunn
        /// uses to keep the entry in step with the server. Passing a null range, as the bool, enum
        /// and string entries do, gives an entry with no value check.
        /// </summary>
        private static ConfigEntry<T> Synced<T>(ConfigFile cfg, string section, string key, T value, AcceptableValueBase range, string description) =>
            cfg.Bind(section, key, value, new ConfigDescription(description, range, new ConfigurationManagerAttributes { IsAdminOnly = true }));
    }
}
