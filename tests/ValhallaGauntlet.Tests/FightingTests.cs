/*
 * Issue: fighting. Waves are fought and beaten by the player's swings and the bots, bots keep to
 * their rules, a fallen fighter watches from the gallery until the break, a wiped run ends with the
 * score board, monster traits do what they say, and the Golden Fuling flees and pays its hoard;
 * then the rules these rest on: the armour formula, kill credit and the host's checks on reported
 * hits, the record kept only for runs from wave 1, the gallery lease and the bots' damage rules.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;
using ValhallaGauntlet.Armory;
using ValhallaGauntlet.Bots;
using ValhallaGauntlet.Run;
using ValhallaGauntlet.Waves;
using Xunit;
using Object = UnityEngine.Object;

namespace ValhallaGauntlet.Tests
{
    public class FightingTests : IDisposable
    {
        // Settings a test changed, put back to their defaults when it ends.
        private readonly List<ConfigEntryBase> changed = new List<ConfigEntryBase>();

        private static Player Me => Player.m_localPlayer;
        private static GauntletRun RunNow => GauntletRun.Instance;

        /// <summary>The settings exist once the plugin is loaded.</summary>
        public FightingTests() => _ = TestWorld.Plugin;

        /// <summary>Stops any run and the bots, and puts the changed settings back.</summary>
        public void Dispose()
        {
            if (global::Console.instance)
            {
                TestWorld.Run("arena stop");
                TestWorld.Run("arena bots 0");
            }
            foreach (ConfigEntryBase entry in changed) entry.BoxedValue = entry.DefaultValue;
        }

        private void Set<T>(ConfigEntry<T> entry, T value)
        {
            changed.Add(entry);
            entry.Value = value;
        }

        /// <summary>A new world with an arena, and a run started there, with bots if asked.</summary>
        private static string Begin(int bots = 0, string start = "arena start")
        {
            TestWorld.Start();
            TestWorld.Run("arena build");
            TestWorld.Run("arena bots " + bots);
            return TestWorld.Run(start);
        }

        /// <summary>Puts items on the local player as taking them from the armory does: worn, wielded or eaten.</summary>
        private static void Wear(params string[] names)
        {
            foreach (string name in names)
            {
                ItemDrop.ItemData item = ArmoryStock.MakeItem(name, 1, 1);
                Me.GetInventory().AddItem(item);
                if (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable) Me.ConsumeItem(Me.GetInventory(), item);
                else Me.EquipItem(item);
            }
        }

        private static IEnumerable<Character> Alive(Func<Character, bool> which) =>
            Character.GetAllCharacters().Where(c => c && !c.IsDead() && which(c)).ToList();

        private static List<Character> Monsters() =>
            Alive(c => !c.IsPlayer() && !GauntletBot.IsBot(c) && !GoldenFuling.Is(c) && GauntletSpawner.GetRunId(c) != 0).ToList();

        private static List<Character> Bots() => Alive(GauntletBot.IsBot).OrderBy(b => b.GetHoverName()).ToList();

        /// <summary>
        /// The player's hands, as the start program's /attack: up to the nearest enemy and swing.
        /// Returns what was printed meanwhile.
        /// </summary>
        private static string Swing(Func<Character, bool> which = null)
        {
            Character enemy = Alive(c => c != Me && !c.IsPlayer() && BaseAI.IsEnemy(Me, c) && (which == null || which(c)))
                .OrderBy(c => Vector3.Distance(c.transform.position, Me.transform.position)).FirstOrDefault();
            if (!enemy) return "";
            StandBy(enemy, 1.2f);
            TestWorld.Capture(() => Me.StartAttack(enemy, false), out string printed);
            return printed;
        }

        /// <summary>Puts the player reach metres short of the character (past it, if negative), on the ground.</summary>
        private static void StandBy(Character c, float reach)
        {
            Vector3 flat = c.transform.position - Me.transform.position;
            flat.y = 0f;
            Vector3 stand = c.transform.position - (flat.sqrMagnitude > 0.01f ? flat.normalized : Vector3.forward) * reach;
            stand.y = ZoneSystem.instance.GetGroundHeight(stand);
            Me.transform.position = stand;
        }

        /// <summary>Swings about once a second until the output holds the text, or the time is up.</summary>
        private static string FightUntil(string text, float seconds)
        {
            string output = "";
            for (float t = 0f; t < seconds && !output.Contains(text); t += 1f)
            {
                if (Me && !Me.IsDead()) output += Swing();
                output += TestWorld.Step(1f);
            }
            return output;
        }

        /// <summary>A hit of plain damage, from the attacker if one is given.</summary>
        private static HitData Hit(float damage, Character attacker = null)
        {
            var hit = new HitData { m_dir = Vector3.forward, m_point = Vector3.zero };
            hit.m_damage.m_blunt = damage;
            hit.SetAttacker(attacker);
            return hit;
        }

        private static bool Ringed() => Object.FindObjectsByType<LineRenderer>(FindObjectsSortMode.None)
            .Any(l => l && l.gameObject.name == "Explosive monster warning");

        private static Container Chest() => ArenaSite.Find(Me.transform.position).FindRoles()["chest"].GetComponent<Container>();

        // ---- the jobs ------------------------------------------------------------------------------

        [Fact]
        public void TheFightersKillAWaveAndTheNextWaveIsRolled()
        {
            Set(GauntletConfig.BaseBudget, 8f);
            Begin(bots: 2);
            Wear("SwordIron", "ArmorIronChest", "ArmorIronLegs", "HelmetIron", "Honey", "Mushroom", "CookedMeat");
            int spoils = Chest().GetInventory().NrOfItems();
            TestWorld.Run("arena skip");
            int spawns = RunNow.CurrentPlan.Orders.Count;
            float lowest = Me.GetHealth();
            string output = "";
            for (int t = 0; t < 90 && !output.Contains("beaten!"); t++)
            {
                output += Swing();
                // A second, with health read every frame: a fed body mends a hundredth of its
                // health a second, which can heal a small hit through armour before the second is out.
                for (float s = 0f; s < 1f - 1e-4f; s += TestWorld.Frame)
                {
                    output += TestWorld.Step(TestWorld.Frame);
                    lowest = Mathf.Min(lowest, Me.GetHealth());
                }
            }

            Assert.Contains("Wave 1 beaten! 1 perk pick each. The armory is open and restocked, with spoils in the chest. Wave 2 in 90s.", output);
            Assert.True(lowest < Me.GetMaxHealth(), "the monsters never hurt the player");
            Assert.Equal(2, RunNow.Wave);
            Assert.Equal(RunPhase.Intermission, RunNow.Phase);
            Assert.Equal(spawns, RunNow.Kills);
            Assert.True(Chest().GetInventory().NrOfItems() > spoils, "no spoils in the chest");
            // Every kill went to the fighter who made it, and the player made some.
            string board = TestWorld.Run("arena stop");
            int[] kills = board.Split('\n').Where(l => l.StartsWith("  ")).Select(l => int.Parse(l.Split(':')[1].Trim().Split(' ')[0])).ToArray();
            Assert.Equal(3, kills.Length);
            Assert.True(kills[0] > 0, board);
            Assert.Equal(spawns, kills.Sum());
        }

        [Fact]
        public void BotsSpawnGearedFightTheRunsMonstersFollowThePlayerAndRest()
        {
            Begin(bots: 2);
            ArenaSite site = ArenaSite.Find(Me.transform.position);
            TestWorld.Step(3f);
            List<Character> bots = Bots();

            Assert.Equal(new[] { "Astrid (bot)", "Bjorn (bot)" }, bots.Select(b => b.GetHoverName()));
            for (int i = 0; i < 2; i++)
            {
                var bot = (Humanoid)bots[i];
                Assert.True(bot.GetRightItem() != null && bot.GetBodyArmor() > 0f, "a bot has no gear");
                // Resting: they keep to their own stations until the wave.
                Assert.True(Utils.DistanceXZ(bot.transform.position, site.ToWorld(site.Layout.StationFronts[i + 1])) < 1.5f);
            }

            TestWorld.Run("arena skip");
            TestWorld.Step(2f);
            int run = GauntletSpawner.GetRunId(Monsters()[0]);
            foreach (Character bot in bots)
            {
                Character target = ((MonsterAI)bot.GetBaseAI()).GetTargetCreature();
                Assert.True(target && GauntletSpawner.GetRunId(target) == run, "a bot isn't fighting the run's monsters");
            }

            // With the first group gone, they come to the player until the next one arrives.
            foreach (Character monster in Monsters()) monster.Damage(Hit(10000f, Me));
            Me.transform.position = site.ToWorld(new Vector3(0f, 0.3f, 0f));
            float[] before = bots.Select(b => Utils.DistanceXZ(b.transform.position, Me.transform.position)).ToArray();
            TestWorld.Step(2f);
            for (int i = 0; i < 2; i++)
            {
                Assert.True(Utils.DistanceXZ(bots[i].transform.position, Me.transform.position) < before[i] - 3f, "a bot didn't follow the player");
            }

            // Between waves they go back to their stations.
            TestWorld.Run("arena skip");
            TestWorld.Step(2f);
            for (int i = 0; i < 2; i++)
            {
                Assert.True(Utils.DistanceXZ(bots[i].transform.position, site.ToWorld(site.Layout.StationFronts[i + 1])) < 1.5f);
            }
        }

        [Fact]
        public void AFallenFighterWatchesFromTheGalleryUntilTheBreak()
        {
            Begin(bots: 2);
            TestWorld.Run("arena skip");
            TestWorld.Step(2f);
            Me.Damage(Hit(10000f, Monsters()[0]));
            TestWorld.Step(2f);

            Assert.Contains("Fallen fighter — Gallery seat — back at the next break\n1: Seat   2: Free camera   3 / Tab: Follow next teammate", TestWorld.Screen());
            Vector3 seat = GameCamera.instance.transform.position;
            ZInput.PressKey(KeyCode.Alpha2);
            TestWorld.Step(0.1f);
            Assert.Contains("Fallen fighter — Free camera", TestWorld.Screen());
            ZInput.PressKey(KeyCode.Alpha3);
            TestWorld.Step(0.1f);
            Assert.Contains("Fallen fighter — Following Astrid (bot)", TestWorld.Screen());
            Assert.True(Vector3.Distance(GameCamera.instance.transform.position, Bots()[0].GetCenterPoint()) < 8f);
            ZInput.PressKey(KeyCode.Alpha1);
            TestWorld.Step(0.1f);
            Assert.Contains("Fallen fighter — Gallery seat", TestWorld.Screen());
            Assert.Equal(seat, GameCamera.instance.transform.position);

            // Past the game's own respawn delay the fallen still watches; the break brings them back.
            TestWorld.Step(12f);
            Assert.True(Me.IsDead());
            string output = TestWorld.Run("arena skip") + TestWorld.Step(2f);
            Assert.False(Me.IsDead());
            Assert.Contains("Back in the armory. Gear up! Your tombstone is where you fell.", output);
            Assert.DoesNotContain("Fallen fighter", TestWorld.Screen());
        }

        [Fact]
        public void AWipedRunEndsWithTheBoardAndArenaScoreShowsItAgain()
        {
            TestWorld.Start();
            Assert.Contains("No run has ended since you came into this world.", TestWorld.Run("arena score"));
            Set(GauntletConfig.BaseBudget, 3f);
            Begin();
            Wear("SwordIron", "ArmorIronChest", "Honey", "Mushroom", "CookedMeat");
            TestWorld.Run("arena skip");
            string output = FightUntil("Wave 1 beaten!", 60f) + TestWorld.Run("arena skip");
            TestWorld.Step(1f);
            Me.Damage(Hit(10000f, Monsters()[0]));
            output += TestWorld.Step(14f);

            int kills = BoardKills(output);
            Assert.Matches(@"\nThe arena claims you on wave 2\. \d+ kills\. Waves beaten: 1\. Kills: \d+\. Time: 0:\d\d\.\n", output);
            Assert.Contains("\nNew best for this arena: wave 1!\n", output);
            Assert.Contains("\n  Stranger: " + kills + " kills, ", output);
            Assert.Contains(" damage, 1 death(s)\n", output);
            Assert.True(kills > 0);
            string screen = TestWorld.Screen();
            Assert.Contains("The Gauntlet", screen);
            Assert.Matches(@"Waves beaten 1   ·   Kills \d+   ·   Time 0:\d\d", screen);
            Assert.Contains("A new best for this arena: wave 1!", screen);
            Assert.Contains("Stranger\n" + kills, screen);
            ZDO table = ArenaSite.Find(Me.transform.position).FindTable().GetZDO();
            GauntletScore.RecordKeys(Difficulty.Normal, out int waveKey, out int byKey);
            Assert.Equal(1, table.GetInt(waveKey));
            Assert.Equal("Stranger", table.GetString(byKey));

            Assert.Contains("Score hidden.", TestWorld.Run("arena score"));
            Assert.DoesNotContain("The Gauntlet", TestWorld.Screen());
            Assert.Contains("New best for this arena: wave 1!", TestWorld.Run("arena score"));
            Assert.Contains("The Gauntlet", TestWorld.Screen());
        }

        // The run's kill count from the board's first line.
        private static int BoardKills(string output) =>
            int.Parse(System.Text.RegularExpressions.Regex.Match(output, @"Kills: (\d+)\.").Groups[1].Value);

        [Fact]
        public void TraitedMonstersDoWhatTheirTraitsSayAndExplosivesBurstAfterARing()
        {
            TestWorld.Start();
            TestWorld.Run("arena build");
            foreach (string curse in new[] { "fast", "armored", "explosive", "leech" }) TestWorld.Run("arena curse " + curse);
            TestWorld.Run("arena start");
            Wear("ArmorIronChest", "ArmorIronLegs", "Honey", "Mushroom", "CookedMeat");
            string output = TestWorld.Run("arena skip");
            TestWorld.Step(1f);
            List<Character> monsters = Monsters();

            Assert.Contains("Monster traits: " + RunNow.CurrentPlan.Orders.Count + " Fast, " + RunNow.CurrentPlan.Orders.Count + " Armored", output);
            Character m = monsters[0];
            Assert.Equal(Localization.instance.Localize(m.m_name) + " [Fast, Armored, Explosive, Vampiric]", m.GetHoverName());
            // Fast: walks and runs at 1.3 times the pace.
            Assert.Equal(1.3f, m.GetAttackSpeedFactorMovement(), 3);
            // Armored: takes 30% less.
            float health = m.GetHealth();
            m.Damage(Hit(10f, Me));
            Assert.Equal(health - 7f, m.GetHealth(), 3);
            // Vampiric: heals a quarter of what its hit took off a fighter.
            health = m.GetHealth();
            float mine = Me.GetHealth();
            Me.Damage(Hit(30f, m));
            Assert.Equal(health + (mine - Me.GetHealth()) / 4f, m.GetHealth(), 3);

            // Explosive: the others are killed far off; then the last one, beside the player.
            Me.transform.position = ArenaSite.Find(Me.transform.position).ToWorld(new Vector3(0f, 0.3f, 0f));
            foreach (Character other in monsters.Skip(1)) other.Damage(Hit(10000f));
            TestWorld.Step(2f);
            StandBy(m, 1.5f);
            Me.SetHealth(Me.GetMaxHealth());
            m.Damage(Hit(10000f, Me));
            TestWorld.Step(1.2f);
            Assert.True(Ringed());
            Assert.Equal(Me.GetMaxHealth(), Me.GetHealth());
            TestWorld.Step(0.1f);
            Assert.False(Ringed());
            // A burst goes through armour: the player loses all of it (and has mended a little since).
            Assert.Equal(Me.GetMaxHealth() - MonsterTraits.BurstDamage(0), Me.GetHealth(), 0);
        }

        [Fact]
        public void TheGoldenFulingFleesAndWhenCaughtPaysItsHoardIntoTheChest()
        {
            Set(GauntletConfig.GoldenFulingChance, 1f);
            Set(GauntletConfig.FirstGoldenFulingWave, 1);
            Begin();
            Wear("SwordIron", "ArmorDeepNorthHeavyChest", "ArmorDeepNorthHeavylegs");
            TestWorld.Run("arena skip");
            string output = "";
            for (int t = 0; t < 24 && !output.Contains("GOLDEN FULING"); t++) output += TestWorld.Step(1f);
            Character fuling = Alive(GoldenFuling.Is).Single();

            Assert.Contains("A GOLDEN FULING scurries into the arena! Catch it within 30 seconds and its hoard is yours!", output);
            Assert.Equal("Golden Fuling", fuling.GetHoverName());
            // The player comes at it from the wall's side, four metres off.
            Vector3 center = ArenaSite.Find(Me.transform.position).Center;
            Me.transform.position = center;
            StandBy(fuling, -4f);
            TestWorld.Step(3f);
            Assert.True(Utils.DistanceXZ(fuling.transform.position, Me.transform.position) > 10f, "the fuling didn't flee");

            int before = Chest().GetInventory().NrOfItems();
            for (int i = 0; i < 5 && fuling; i++)
            {
                output = Swing(GoldenFuling.Is) + TestWorld.Step(1f);
                if (output.Contains("caught")) break;
            }
            Assert.Contains("Stranger caught the Golden Fuling! Its hoard is in the spoils chest: 3 treasures.", output);
            // Like treasures share a stack, so the chest holds at least one more.
            Assert.True(Chest().GetInventory().NrOfItems() > before, "the hoard isn't in the chest");
        }

        // ---- the rules -----------------------------------------------------------------------------

        [Fact]
        public void ArmourCutsHitsByItsFormulaButNotHazards()
        {
            TestWorld.Start();
            Wear("ArmorLeatherChest", "ArmorLeatherLegs", "Honey", "Mushroom", "CookedMeat");
            float a = Me.GetBodyArmor();

            // Armour under half the hit takes itself off; more cuts d to d²/(4a).
            float health = Me.GetHealth();
            Me.Damage(Hit(4f * a));
            Assert.Equal(health - 3f * a, Me.GetHealth(), 3);
            health = Me.GetHealth();
            Me.Damage(Hit(a));
            Assert.Equal(health - a / 4f, Me.GetHealth(), 3);
            // A hazard is raised first, so it takes off the whole of either hit.
            foreach (float damage in new[] { 4f * a, a })
            {
                health = Me.GetHealth();
                Hazards.Hurt(Me, Hit(damage));
                Assert.Equal(health - damage, Me.GetHealth(), 2);
            }
        }

        [Fact]
        public void KillsGoToWhoeverStruckAndTheHostChecksReportedHits()
        {
            Set(GauntletConfig.BaseBudget, 10f);
            Set(GauntletConfig.GroupsPerWave, 1);
            Begin(bots: 1);
            TestWorld.Run("arena skip");
            TestWorld.Step(0.2f);
            List<Character> monsters = Monsters();
            Character bot = Bots()[0];
            int run = GauntletSpawner.GetRunId(monsters[0]);

            // The player's and the bot's own kills, and a death nobody dealt.
            float dealt = monsters[0].GetHealth() + monsters[1].GetHealth();
            monsters[0].Damage(Hit(10000f, Me));
            monsters[1].Damage(Hit(10000f, Me));
            monsters[2].Damage(Hit(10000f, bot));
            monsters[3].Damage(Hit(10000f));
            // A reported hit counts only from a known peer that owns the victim, for this run.
            void Report(Character victim, int forRun)
            {
                var pkg = new ZPackage();
                pkg.Write(Me.GetZDOID());
                pkg.Write(victim.GetZDOID());
                pkg.Write(forRun);
                pkg.Write(50f);
                pkg.Write(true);
                pkg.Write(Vector3.zero);
                pkg.Write(50f);
                ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.instance.m_id, GauntletScore.HitRpc, pkg);
            }
            Report(monsters[4], run);                             // not a peer
            ZNet.instance.GetPeers().Add(new ZNetPeer { m_uid = ZRoutedRpc.instance.m_id });
            Report(monsters[4], run + 1);                         // another run's
            monsters[4].m_nview.GetZDO().SetOwner(12345L);
            Report(monsters[4], run);                             // not the sender's
            Report(monsters[5], run);                             // all in order
            ZNet.instance.GetPeers().Clear();
            TestWorld.Step(1.1f);

            Assert.Equal(4, RunNow.Kills);
            string board = TestWorld.Run("arena stop");
            Assert.Contains("  Stranger: 3 kills, " + (dealt + 50f).ToString("0") + " damage", board);
            Assert.Contains("  Astrid (bot): 1 kills", board);
        }

        [Fact]
        public void OnlyARunFromWaveOneSetsTheArenasRecord()
        {
            Set(GauntletConfig.BaseBudget, 2f);
            Begin(start: "arena start 2");
            Wear("SwordIron", "ArmorIronChest", "Honey", "Mushroom", "CookedMeat");
            TestWorld.Run("arena skip");
            FightUntil("Wave 2 beaten!", 60f);
            string board = TestWorld.Run("arena stop");

            Assert.Contains("Waves beaten: 1.", board);
            Assert.Contains("Started at wave 2, so this run doesn't count for the arena's record.", board);
            Assert.DoesNotContain("best", board);
            GauntletScore.RecordKeys(Difficulty.Normal, out int waveKey, out _);
            Assert.Equal(0, ArenaSite.Find(Me.transform.position).FindTable().GetZDO().GetInt(waveKey));
        }

        [Fact]
        public void TheGalleryLeaseLapsesSixSecondsAfterTheLastNewerPacket()
        {
            var lease = new GalleryLease();

            Assert.True(lease.Accept(7, 7, 2, true, 10f));
            Assert.True(lease.Allows(7, 15.9f));
            Assert.False(lease.Allows(7, 16f));
            Assert.False(lease.Allows(8, 12f));
            // An older or repeated packet neither renews nor changes it; a newer one does.
            Assert.False(lease.Accept(7, 7, 2, false, 15f));
            Assert.False(lease.Allows(7, 16f));
            Assert.True(lease.Accept(7, 7, 3, true, 15f));
            Assert.True(lease.Allows(7, 20f));
            Assert.False(lease.Accept(7, 9, 4, true, 15f));
            Assert.True(lease.Accept(7, 7, 4, false, 16f));
            Assert.False(lease.Allows(7, 16f));
        }

        [Fact]
        public void BotsAndPlayersNeverHurtEachOtherAndBotsTakeAShareOfTheRest()
        {
            Begin(bots: 2);
            TestWorld.Step(1f);
            List<Character> bots = Bots();
            foreach (Character b in bots) ((Humanoid)b).UnequipAllItems();
            Character bot = bots[0];
            float health = bot.GetHealth();

            bot.Damage(Hit(40f, Me));
            bot.Damage(Hit(40f, bots[1]));
            Me.Damage(Hit(40f, bot));
            Assert.Equal(health, bot.GetHealth());
            Assert.Equal(Me.GetMaxHealth(), Me.GetHealth());

            GameObject prefab = ZNetScene.instance.GetPrefab("Greydwarf");
            Character monster = Object.Instantiate(prefab, Me.transform.position + Vector3.right * 10f, Quaternion.identity).GetComponent<Character>();
            bot.Damage(Hit(40f, monster));
            Assert.Equal(health - 40f * GauntletConfig.BotDamageTaken.Value, bot.GetHealth(), 3);
            bot.Damage(Hit(40f));
            Assert.Equal(health - 80f * GauntletConfig.BotDamageTaken.Value, bot.GetHealth(), 3);
            ZNetScene.instance.Destroy(monster.gameObject);
        }
    }
}
