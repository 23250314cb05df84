/*
 * Issue: the armory and the players' own gear. The restock at a run's start and every
 * intermission (stands, floor, arrows, table, spoils chest, berry barrel), the boss mead, the
 * Golden Fuling's hoard, the curse challenge's reward and the Blackout torches, the clean-up at
 * start and end, gear and skills put aside while in a run and given back however it ends, and
 * `arena restore`; then the rules they rest on: GearFor and the cumulative ladder, MakeItem on an
 * unknown name, the boss mead look-ahead, the hoard's count and the put-aside package kept across
 * a logout.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using ValhallaGauntlet.Armory;
using ValhallaGauntlet.Run;
using ValhallaGauntlet.Waves;
using Xunit;
using Object = UnityEngine.Object;

namespace ValhallaGauntlet.Tests
{
    public class ArmoryTests : IDisposable
    {
        /// <summary>A failed test mustn't leave its run going into the next one.</summary>
        public void Dispose()
        {
            if (global::Console.instance && GauntletRun.Instance && GauntletRun.Instance.IsActive) TestWorld.Run("arena stop");
        }

        // ---- jobs ---------------------------------------------------------------------------

        [Fact]
        public void RunStartAndEveryIntermissionRestockTheArmory()
        {
            TestWorld.Start();
            TestWorld.Run("arena build");

            // The extra mead, which comes by chance, is made certain: tier 0 unlocks two of them.
            float extraMead = GauntletConfig.ExtraMeadChance.Value;
            GauntletConfig.ExtraMeadChance.Value = 1f;
            string start = TestWorld.Run("arena start");
            GauntletConfig.ExtraMeadChance.Value = extraMead;
            Assert.Contains(TableItems(), d => Name(d) == "MeadStaminaMinor" || Name(d) == "MeadTasty");
            Assert.Contains("Restocked 1 station(s) for wave 1: Club, ShieldWood, ArmorLeatherChest, ArmorLeatherLegs. " +
                            "First station: armor stand [ShieldWood, ArmorLeatherChest, ArmorLeatherLegs], wall [Club], floor [-].", start);
            Assert.Equal(new[] { "ArmorLeatherChest", "ArmorLeatherLegs", "ShieldWood" }, ArmorStandItems(0).OrderBy(n => n));
            Assert.Equal("Club", ItemStandItem(0, 0));
            Assert.Equal(Listed(start, "Table"), Count(TableItems()));
            Assert.Equal(new Dictionary<string, int> { ["Pukeberries"] = 3 }, Count(Contents("berries")));

            // Walking over the table's food leaves it where it lies.
            Player player = Player.m_localPlayer;
            ItemDrop food = TableItems().First();
            player.transform.position = new Vector3(food.transform.position.x, player.transform.position.y, food.transform.position.z);
            TestWorld.Step(0.5f);
            Assert.True(food);
            Assert.Empty(player.GetInventory().GetAllItems());

            // The next round's restock: wave 2's gear with arrows for its bow, a new table, spoils.
            TestWorld.Run("arena skip");
            TestWorld.StepUntil(() => GauntletRun.Instance.Phase != RunPhase.Intermission, 12f);
            string round = TestWorld.Run("arena skip");
            Assert.Contains("[message] Wave 1 skipped. The armory is open and restocked, with spoils in the chest.", round);
            Assert.Contains("Restocked 1 station(s) for wave 2: CapeTrollHide, HelmetLeather, AxeStone, Bow, 40 ArrowWood.", round);
            Assert.Contains(Restocked(), d => Name(d) == "ArrowWood" && d.m_itemData.m_stack == 40 && !d.m_autoPickup);
            Assert.Contains("HelmetLeather", ArmorStandItems(0));
            Assert.Equal(Listed(round, "Table"), Count(TableItems()));
            Assert.Equal(Listed(round, "Spoils"), Count(Contents("chest")));
            Assert.Equal(2, Regex.Match(round, @"Spoils: (.*?)\. ").Groups[1].Value.Split(", ").Length);
            TestWorld.Run("arena stop");
        }

        [Fact]
        public void TheBossMeadAndTheBlackoutTorchesLieOnTheTable()
        {
            TestWorld.Start();
            TestWorld.Run("arena build");

            string start = TestWorld.Run("arena start 15") + TestWorld.Run("arena curse blackout");
            Assert.Contains("There's a Fire Resistance barley wine for each of you on the table: Yagluth leads this wave.", start);
            Assert.Contains(TableItems(), d => Name(d) == "BarleyWine");
            Assert.Single(Regex.Matches(start, Regex.Escape("[Info] Blackout ahead: 1 torch(es) on the table.")));
            Transform table = Site.FindTable().transform;
            ItemDrop torch = Assert.Single(Restocked(), d => Name(d) == "Torch");
            Assert.Equal(2.95f, Mathf.Abs(table.InverseTransformPoint(torch.transform.position).x), 1);
            TestWorld.Run("arena stop");
        }

        [Fact]
        public void TheFulingsHoardAndTheChallengesRewardGoInTheSpoilsChest()
        {
            TestWorld.Start();
            float fuling = GauntletConfig.GoldenFulingChance.Value;
            bool traps = GauntletConfig.Traps.Value;
            float curses = GauntletConfig.CurseChance.Value;
            GauntletConfig.GoldenFulingChance.Value = 1f;
            GauntletConfig.Traps.Value = false;
            GauntletConfig.CurseChance.Value = 0f;
            try
            {
                TestWorld.Run("arena build");
                TestWorld.Run("arena start 2");
                Player player = Player.m_localPlayer;
                // The one fighter votes for the curse challenge at the rune stone.
                MonoBehaviour stone = Object.FindObjectsByType<MonoBehaviour>(FindObjectsSortMode.None)
                    .First(m => m is Interactable && m.name.StartsWith(ValhallaGauntlet.Arena.ArenaProps.RuneStoneName));
                Use(stone);
                string wave = TestWorld.Run("arena skip");
                wave += TestWorld.StepUntil(() => GauntletRun.Instance.Phase != RunPhase.Intermission, 12f);
                Assert.Contains("Challenge accepted:", wave);

                // The fighter is held in place and kept alive, and one monster is spared until the
                // fuling comes and is caught, so that the wave goes on; then the wave is beaten.
                Vector3 spot = player.transform.position;
                for (float t = 0f; t < 60f && GauntletRun.Instance.Phase is RunPhase.Spawning or RunPhase.Fighting; t += TestWorld.Frame)
                {
                    wave += TestWorld.Step(TestWorld.Frame);
                    player.transform.position = spot;
                    player.SetHealth(player.GetMaxHealth());
                    bool caught = wave.Contains("caught the Golden Fuling");
                    List<Character> monsters = Character.GetAllCharacters().Where(c => !c.IsPlayer() && !c.IsDead()).ToList();
                    Character spared = caught ? null : monsters.FirstOrDefault(c => !c.GetComponent<GoldenFuling>());
                    TestWorld.Capture(() => monsters.Where(c => c != spared).Sum(c => Kill(c, player)), out string printed);
                    wave += printed;
                }
                Assert.Contains("caught the Golden Fuling! Its hoard is in the spoils chest: 3 treasures.", wave);
                Assert.Contains("Curse challenge beaten: 1 extra treasure in the spoils chest!", wave);
                // The chest holds the hoard, the reward and the next round's spoils.
                Dictionary<string, int> paid = new[] { @"Golden Fuling caught by \w+", "Curse challenge beaten on wave 2", "Spoils" }
                    .SelectMany(label => Listed(wave, label)).GroupBy(p => p.Key).ToDictionary(g => g.Key, g => g.Sum(p => p.Value));
                Assert.Equal(paid.OrderBy(p => p.Key), Count(Contents("chest")).OrderBy(p => p.Key));
            }
            finally
            {
                GauntletConfig.GoldenFulingChance.Value = fuling;
                GauntletConfig.Traps.Value = traps;
                GauntletConfig.CurseChance.Value = curses;
                TestWorld.Run("arena stop");
            }
        }

        [Fact]
        public void StartAndEndClearTheStandsChestsAndLeftovers()
        {
            TestWorld.Start();
            TestWorld.Run("arena build");
            // What a run that never ended left: a drop tagged as its loot; and a drop of nobody's run.
            ArenaSite site = Site;
            ItemDrop loot = Drop("SwordIron", site.Center + new Vector3(5f, 0.5f, -5f));
            loot.m_nview.GetZDO().Set(RunSnapshot.RunItemKey, 12345);
            ItemDrop stray = Drop("Raspberry", site.Center + new Vector3(-5f, 0.5f, -5f));

            string start = TestWorld.Run("arena start");
            Assert.Contains("[Info] Cleared 1 item(s) and tombstone(s) an earlier run left behind.", start);
            Assert.False(loot);
            Assert.True(stray);

            // The fighter takes the club off its stand and drops it: run loot, left in the arena.
            Player player = Player.m_localPlayer;
            Use(ItemStand(0, 0));
            ItemDrop.ItemData club = Assert.Single(player.GetInventory().GetAllItems());
            player.DropItem(player.GetInventory(), club, 1);
            int table = TableItems().Count;

            string stop = TestWorld.Run("arena stop");
            Assert.Contains($"[Info] Cleared {table + 1} item(s) and tombstone(s) the run left behind.", stop);
            Assert.Empty(ArmorStandItems(0));
            Assert.Empty(Contents("chest"));
            Assert.Empty(Contents("berries"));
            Assert.Equal(new[] { stray }, ItemDrop.s_instances.ToArray());
        }

        [Fact]
        public void JoiningPutsGearAndSkillsAsideAndLeavingGivesThemBack()
        {
            TestWorld.Start();
            string own = GiveOwnGear(Player.m_localPlayer);
            TestWorld.Run("arena build");

            string start = TestWorld.Run("arena start");
            Player player = Player.m_localPlayer;
            Assert.Contains("[message] Your gear and skills are put aside until the run ends. Every skill is 100 for the run.", start);
            Assert.Empty(player.GetInventory().GetAllItems());
            Assert.Equal(100f, player.GetSkills().GetSkillLevel(Skills.SkillType.Swords));
            Assert.Equal(100f, player.GetSkills().GetSkillLevel(Skills.SkillType.Run));

            // Armory gear taken in the run; what the fighter drops is the run's loot.
            Use(ArmorStand(0));
            ItemDrop.ItemData shield = player.GetInventory().GetAllItems().First(i => i.m_dropPrefab.name == "ShieldWood");
            player.DropItem(player.GetInventory(), shield, 1);
            ItemDrop dropped = ItemDrop.s_instances.Single(d => Name(d) == "ShieldWood");
            Assert.Equal(RunSnapshot.ActiveRun, dropped.m_nview.GetZDO().GetInt(RunSnapshot.RunItemKey));
            Assert.NotEqual(0, RunSnapshot.ActiveRun);

            string stop = TestWorld.Run("arena stop");
            Assert.Contains("[message] Your own gear and skills are back.", stop);
            Assert.Equal(own, Describe(player));

            // An earlier entry that can't be given back is kept, not overwritten by the next join.
            player.m_customData["ValhallaGauntlet.PutAside"] = "unreadable";
            TestWorld.Run("arena start");
            Assert.Equal("unreadable", player.m_customData["ValhallaGauntlet.PutAside"]);
            Assert.Equal(own, Describe(player));
        }

        [Fact]
        public void AFighterWhoDiesGetsTheirThingsBackOnRespawnOnceTheRunIsOver()
        {
            TestWorld.Start();
            string own = GiveOwnGear(Player.m_localPlayer);
            TestWorld.Run("arena build");
            TestWorld.Run("arena start");
            Player fallen = Player.m_localPlayer;
            Use(ArmorStand(0));
            int run = RunSnapshot.ActiveRun;

            TestWorld.Capture(() => Kill(fallen, null), out _);
            TestWorld.Step(0.5f);
            TombStone grave = Object.FindObjectsByType<TombStone>(FindObjectsSortMode.None).Single();
            Assert.Equal(run, grave.m_nview.GetZDO().GetInt(RunSnapshot.RunItemKey));

            // The run ends while the fighter lies dead: nothing comes back until the respawn.
            string stop = TestWorld.Run("arena stop");
            Assert.DoesNotContain("Your own gear and skills are back.", stop);
            Assert.Empty(fallen.GetInventory().GetAllItems());
            Assert.False(grave);
            string respawn = TestWorld.Step(11f);
            Assert.Contains("[message] Your own gear and skills are back.", respawn);
            Assert.NotSame(fallen, Player.m_localPlayer);
            Assert.Equal(own, Describe(Player.m_localPlayer));
        }

        [Fact]
        public void ArenaRestoreAnswersEachWay()
        {
            TestWorld.Start();
            string own = GiveOwnGear(Player.m_localPlayer);
            Assert.Contains("Nothing of yours is put aside.", TestWorld.Run("arena restore"));
            TestWorld.Run("arena build");
            TestWorld.Run("arena start");
            Assert.Contains("You're in a run. Your things come back when it ends (or type 'arena stop' if you're the host).",
                TestWorld.Run("arena restore"));

            // Dead when the run ends, the fighter needn't wait for the respawn.
            TestWorld.Capture(() => Kill(Player.m_localPlayer, null), out _);
            TestWorld.Run("arena stop");
            Assert.Contains("Your gear and skills are back.", TestWorld.Run("arena restore"));
            Assert.Equal(own, Describe(Player.m_localPlayer));
            Assert.Contains("Nothing of yours is put aside.", TestWorld.Run("arena restore"));

            TestWorld.Capture(() => { GameWorld.Stop(); return 0; }, out _);
            TestWorld.Capture(() => { new ArenaCommand().Run(new[] { "restore" }); return 0; }, out string none);
            Assert.Contains("Load a world first.", none);
        }

        // ---- rules --------------------------------------------------------------------------

        [Fact]
        public void GearForHandsOutEachTiersGroupsOnceOverItsWaves()
        {
            string[][] tier0 = ArmoryCatalog.Gear[0];
            Assert.Equal(tier0[0], ArmoryCatalog.GearFor(1, 3));
            Assert.Equal(tier0[1], ArmoryCatalog.GearFor(2, 3));
            Assert.Equal(tier0[2], ArmoryCatalog.GearFor(3, 3));
            Assert.Equal(ArmoryCatalog.Gear[1][0], ArmoryCatalog.GearFor(4, 3));
            // Five waves a tier: waves 3 and 5 add nothing; one wave a tier: all three groups.
            Assert.Equal(new[] { true, true, false, true, false },
                Enumerable.Range(1, 5).Select(w => ArmoryCatalog.GearFor(w, 5).Count > 0));
            Assert.Equal(tier0.SelectMany(g => g), ArmoryCatalog.GearFor(-4, 0));
            Assert.Empty(ArmoryCatalog.GearFor(25, 3));
            // The ladder replays the tier from its first wave.
            Assert.Equal(ArmoryCatalog.GearFor(6, 5).Concat(ArmoryCatalog.GearFor(7, 5)), ArmoryCatalog.TierGearSoFar(7, 5));
            Assert.Empty(ArmoryCatalog.TierGearSoFar(0, 3));
        }

        [Fact]
        public void ALaterStartStocksTheNewestPieceForEachSlot()
        {
            TestWorld.Start();
            TestWorld.Run("arena build");
            string start = TestWorld.Run("arena start 6");
            TestWorld.Run("arena stop");

            string gear = Regex.Match(start, @"for wave 6: (.*?)\. First").Groups[1].Value;
            // Wave 2's cape has no later rival; everything else is tier 1's, with the tier's arrows.
            Assert.Equal("CapeTrollHide, ArmorBronzeChest, ArmorBronzeLegs, HelmetBronze, SwordBronze, BowFineWood, MaceBronze, " +
                         "AxeBronze, KnifeCopper, AtgeirBronze, SpearBronze, ShieldBoneTower, FistBjornClaw, 40 ArrowFlint", gear);
        }

        [Fact]
        public void MakeItemOnAnUnknownNameGivesNothingAndWarnsOnce()
        {
            TestWorld.Start();
            Assert.Null(TestWorld.Capture(() => ArmoryStock.MakeItem("ArmoryTestsNoSuchItem", 1), out string first));
            Assert.Contains("[Warning] Unknown item 'ArmoryTestsNoSuchItem', skipping it.", first);
            Assert.Null(TestWorld.Capture(() => ArmoryStock.MakeItem("ArmoryTestsNoSuchItem", 1), out string second));
            Assert.DoesNotContain("ArmoryTestsNoSuchItem", second);

            // A known one is clamped to what the item allows, at full durability.
            ItemDrop.ItemData sword = ArmoryStock.MakeItem("SwordIron", 0, 9);
            Assert.Equal((1, sword.m_shared.m_maxQuality), (sword.m_stack, sword.m_quality));
            Assert.Equal(sword.GetMaxDurability(), sword.m_durability);
        }

        [Fact]
        public void TheBossMeadLooksAheadToTheNearestBossWaveOnly()
        {
            _ = TestWorld.Plugin;
            WaveSettings settings = GauntletConfig.ToWaveSettings(Difficulty.Normal);
            Assert.Equal("MeadPoisonResist", ArmoryCatalog.BossMeadAhead(7, settings, out int wave).Prefab);
            Assert.Equal(9, wave);
            Assert.Equal("Yagluth", ArmoryCatalog.BossMeadAhead(15, settings, out wave).Boss);
            Assert.Equal(15, wave);
            Assert.Null(ArmoryCatalog.BossMeadAhead(16, settings, out wave));
            Assert.Equal(0, wave);
            // Two waves a tier: wave 8's boss has no mead, so Yagluth's at wave 10 isn't looked at.
            settings.WavesPerTier = 2;
            Assert.Equal("BarleyWine", ArmoryCatalog.BossMeadAhead(9, settings, out wave).Prefab);
            Assert.Equal(10, wave);
            Assert.Null(ArmoryCatalog.BossMeadAhead(8, settings, out wave));
        }

        [Fact]
        public void TheHoardIsTwoTreasuresAFighterAtLeastThreeAndGoesOnTheFloorWhenTheChestIsFull()
        {
            TestWorld.Start();
            TestWorld.Run("arena build");
            ArenaSite site = Site;
            Assert.Equal(3, ArmoryStock.AddHoard(site, 4, 1, new System.Random(1)).Count);
            Assert.Equal(8, ArmoryStock.AddHoard(site, 4, 4, new System.Random(2)).Count);
            Assert.Empty(Restocked());
            Assert.NotEmpty(Contents("chest"));

            // A chest full of swords takes none of it.
            Inventory chest = site.FindRoles()["chest"].GetComponent<Container>().GetInventory();
            chest.RemoveAll();
            while (chest.AddItem(ArmoryStock.MakeItem("SwordIron", 1))) { }
            List<string> spilled = ArmoryStock.AddHoard(site, 4, 1, new System.Random(3));
            TestWorld.Step(0.2f);
            Assert.Equal(Count(spilled), Count(Restocked()));
        }

        [Fact]
        public void GearPutAsideOutlastsALogoutMidRunAndComesBackInTheNextWorld()
        {
            TestWorld.Start();
            string own = GiveOwnGear(Player.m_localPlayer);
            TestWorld.Run("arena build");
            TestWorld.Run("arena start");

            // Logging out saves the profile with the package still put aside; frames run in between.
            TestWorld.Capture(() =>
            {
                GameWorld.Stop();
                EngineLoop.Step(TestWorld.Frame);
                GameWorld.Start();
                return 0;
            }, out string printed);
            Assert.Contains("[message] Your own gear and skills are back.", printed);
            Assert.Equal(own, Describe(Player.m_localPlayer));
            Assert.Contains("No run is on.", TestWorld.Run("arena status"));
        }

        // ---- helpers ------------------------------------------------------------------------

        private static ArenaSite Site => ArenaSite.Find(Player.m_localPlayer.transform.position);

        private static ArmorStand ArmorStand(int station) => Site.FindArmorStand(Site.FindRoles(), station);

        private static ItemStand ItemStand(int station, int arm) => Site.FindItemStand(Site.FindRoles(), station, arm);

        private static string ItemName(int hash) => hash == 0 ? null : ObjectDB.instance.GetItemPrefab(hash).name;

        private static string Name(ItemDrop drop) => drop.m_itemData.m_dropPrefab.name;

        /// <summary>What a station's armor stand holds, slot by slot.</summary>
        private static List<string> ArmorStandItems(int station)
        {
            ArmorStand stand = ArmorStand(station);
            return Enumerable.Range(0, stand.m_slots.Count)
                .Select(i => ItemName(stand.m_nview.GetZDO().GetInt((i + "_item").GetStableHashCode())))
                .Where(n => n != null).ToList();
        }

        private static string ItemStandItem(int station, int arm) => ItemName(ItemStand(station, arm).m_nview.GetZDO().GetInt(ZDOVars.s_item));

        /// <summary>The drops a restock laid out.</summary>
        private static List<ItemDrop> Restocked() =>
            ItemDrop.s_instances.Where(d => d && d.m_nview.GetZDO().GetInt(ArmoryStock.RestockKey) == 1).ToList();

        /// <summary>The restocked drops on the banquet table, torches aside.</summary>
        private static List<ItemDrop> TableItems()
        {
            Vector3 table = Site.FindTable().transform.position;
            return Restocked().Where(d => Name(d) != "Torch" && d.transform.position.y > table.y + 0.5f &&
                Utils.DistanceXZ(d.transform.position, table) < 3.5f).ToList();
        }

        private static List<ItemDrop.ItemData> Contents(string role) =>
            Site.FindRoles()[role].GetComponent<Container>().GetInventory().GetAllItems();

        /// <summary>Items by name (starred ones with their stars) and how many of each.</summary>
        private static Dictionary<string, int> Count(IEnumerable<ItemDrop> drops) => Count(drops.Select(d => d.m_itemData));

        private static Dictionary<string, int> Count(IEnumerable<ItemDrop.ItemData> items) =>
            items.GroupBy(i => i.m_dropPrefab.name + (i.m_quality > 1 ? $" ({i.m_quality} stars)" : ""))
                .ToDictionary(g => g.Key, g => g.Sum(i => i.m_stack));

        /// <summary>A hoard or spoils listing ("2 ArrowFlint", "SwordIron (2 stars)") counted the same way.</summary>
        private static Dictionary<string, int> Count(IEnumerable<string> listed) =>
            listed.Select(e => Regex.Match(e, @"^(?:(\d+)x? )?(.+)$"))
                .GroupBy(m => m.Groups[2].Value)
                .ToDictionary(g => g.Key, g => g.Sum(m => m.Groups[1].Success ? int.Parse(m.Groups[1].Value) : 1));

        /// <summary>The items a printed line lists after "&lt;label&gt;: " (a pattern), counted.</summary>
        private static Dictionary<string, int> Listed(string output, string label)
        {
            Match m = Regex.Match(output, label + @": (.*?)(?:\. |\.?\r?$)", RegexOptions.Multiline);
            Assert.True(m.Success, "no '" + label + "' list in the output");
            return Count(m.Groups[1].Value.Split(", "));
        }

        /// <summary>Steps up in front of a thing and presses use on it, as the start program's /use does.</summary>
        private static string Use(Component thing)
        {
            Player player = Player.m_localPlayer;
            Vector3 front = thing.transform.position + thing.transform.forward * 1.2f;
            front.y = ZoneSystem.instance.GetGroundHeight(front);
            player.transform.position = front;
            TestWorld.Capture(() => player.Interact(thing.gameObject, false, false), out string printed);
            return printed + TestWorld.Step(0.5f);
        }

        private static ItemDrop Drop(string name, Vector3 at)
        {
            ItemDrop.ItemData item = ArmoryStock.MakeItem(name, 1);
            return ItemDrop.DropItem(item, 1, at, Quaternion.identity);
        }

        private static int Kill(Character c, Character by)
        {
            var hit = new HitData();
            hit.m_damage.m_damage = 1e7f;
            if (by) hit.SetAttacker(by);
            c.Damage(hit);
            // Death follows a fatal hit on the owner's next frame.
            TestWorld.Step(TestWorld.Frame);
            return 0;
        }

        /// <summary>The player's own things before any run: a starred, worn and used sword, berries and a skill.</summary>
        private static string GiveOwnGear(Player player)
        {
            ItemDrop.ItemData sword = ArmoryStock.MakeItem("SwordIron", 1, 2);
            sword.m_durability = 33f;
            sword.m_customData["rune"] = "mine";
            player.GetInventory().AddItem(sword);
            player.GetInventory().AddItem(ArmoryStock.MakeItem("Raspberry", 7));
            player.EquipItem(sword);
            player.GetSkills().GetSkill(Skills.SkillType.Swords).m_level = 12f;
            return Describe(player);
        }

        /// <summary>The inventory (name, stack, quality, durability, worn, data) and the skill levels.</summary>
        private static string Describe(Player player) =>
            string.Join(", ", player.GetInventory().GetAllItems().OrderBy(i => i.m_dropPrefab.name).Select(i =>
                $"{i.m_dropPrefab.name} x{i.m_stack} q{i.m_quality} d{i.m_durability} {(i.m_equipped ? "worn" : "")} " +
                string.Join(";", i.m_customData.Select(p => p.Key + "=" + p.Value))))
            + " | " + string.Join(", ", Enum.GetValues<Skills.SkillType>().Select(s => player.GetSkills().GetSkillLevel(s)));
    }
}
