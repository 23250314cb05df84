/*
 * Issue: traps (spike strips, fire vents and sweeping logs). `arena trap` and the host's roll put
 * traps in a wave; the host sends them to every machine, which builds their models, steps the vents
 * and swings the logs from the shared clock and removes them when the run ends; once armed they
 * hurt whoever stands in them. Then TrapPlan's rules: slot filling, the clock and the names.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using ValhallaGauntlet.Run;
using Xunit;
using Object = UnityEngine.Object;

namespace ValhallaGauntlet.Tests
{
    public class TrapTests
    {
        private const string ModelPrefix = "ValhallaGauntlet_Trap_";

        [Fact]
        public void ArenaTrapAddsTrapsAndTheHostRollsThemFromTheSettings()
        {
            TestWorld.Start();
            try
            {
                Assert.Contains("Traps: spike strips, fire vents and sweeping logs.", TestWorld.Run("arena trap"));
                Assert.Contains("The first wave of the next run will have a fire vent.", TestWorld.Run("arena traps vent"));
                Assert.Contains("There's no trap called 'nonsense'. The traps: spikes, vent, log.", TestWorld.Run("arena trap nonsense"));
                TestWorld.Run("arena build");
                // Wave 2 is the first with traps: two spike strips and one rolled trap, with the vent asked for.
                string start = TestWorld.Run("arena start 2");
                Assert.Matches("TRAPS on wave 2: 2 spike strips(, a fire vent and a sweeping log| and 2 fire vents) \\(", start);
                Assert.Equal(4, Models().Count);

                string added = TestWorld.Run("arena trap spikes");
                Assert.Contains("Wave 2's traps: 3 spike strips", added);
                Assert.Contains("A spike strip is added to wave 2: stay off them, or lead monsters over them.", added);
                Assert.Contains("Wave 2 has no traps now.", TestWorld.Run("arena trap none"));
                TestWorld.Step(0.1f);
                Assert.Empty(Models());
            }
            finally
            {
                TestWorld.Run("arena stop");
            }
        }

        [Fact]
        public void VentAndLogModelsFollowTheClockHurtWhatTheyReachAndAreRemoved()
        {
            TestWorld.Start();
            try
            {
                TestWorld.Run("arena trap vent");
                TestWorld.Run("arena trap log");
                TestWorld.Run("arena build");
                TestWorld.Run("arena start");
                Transform vent = Models().Single(m => m.name.StartsWith(ModelPrefix + "FireVent_"));
                Transform log = Models().Single(m => m.name.StartsWith(ModelPrefix + "Sweeper_"));
                Transform fire = vent.GetComponentsInChildren<Transform>(true).Single(t => t.name == "trap_fire");
                Transform beam = log.Find("beam");
                Assert.False(fire.gameObject.activeSelf);
                Character burnt = Spawn("Greydwarf", vent.position), swept = Spawn("Troll", log.position), over = Spawn("Troll", log.position);
                float[] health = { burnt.GetHealth(), swept.GetHealth(), over.GetHealth() };

                TestWorld.Run("arena skip");
                double armedAt = ZNet.instance.GetTimeSeconds();
                var seen = new HashSet<VentState>();
                var burns = new List<VentState>();
                for (float t = 0f; t < 10f; t += TestWorld.Frame)
                {
                    // One stands on the vent, one on the log's line, one a metre above that line (a jump).
                    burnt.transform.position = vent.position;
                    swept.transform.position = log.position + beam.forward * 1.5f;
                    over.transform.position = swept.transform.position + Vector3.up;
                    float before = burnt.GetHealth();
                    TestWorld.Step(TestWorld.Frame);

                    double since = ZNet.instance.GetTimeSeconds() - armedAt;
                    VentState state = TrapPlan.Vent(Slot(vent), since);
                    seen.Add(state);
                    Assert.Equal(state != VentState.Idle, fire.gameObject.activeSelf);
                    Assert.Equal(state == VentState.Flame, fire.localScale.y > 1f);
                    Assert.True(Quaternion.Angle(Quaternion.Euler(0f, TrapPlan.SweeperAngle(Slot(log), since), 0f), beam.localRotation) < 1f);
                    if (burnt.GetHealth() < before)
                    {
                        burns.Add(state);
                    }
                }

                Assert.Equal(3, seen.Count);
                // Tier 0: a vent's flame takes 5; a log takes 12, once every 1.5 s from the grace's end at 3 s.
                Assert.NotEmpty(burns);
                Assert.All(burns, state => Assert.Equal(VentState.Flame, state));
                Assert.Equal(health[0] - 5f * burns.Count, burnt.GetHealth());
                Assert.Equal(new[] { health[1] - 12f * 5, health[2] }, new[] { swept.GetHealth(), over.GetHealth() });

                TestWorld.Run("arena stop");
                TestWorld.Step(0.1f);
                Assert.Empty(Models());
            }
            finally
            {
                TestWorld.Run("arena stop");
            }
        }

        [Fact]
        public void ArmedSpikesHurtPlayersMonstersAndBossesAfterTheGrace()
        {
            TestWorld.Start();
            try
            {
                TestWorld.Run("arena trap spikes");
                TestWorld.Run("arena build");
                TestWorld.Run("arena start");
                Player player = Player.m_localPlayer;
                // Armour the hit goes through.
                player.EquipItem(ObjectDB.instance.GetItemPrefab("ArmorIronChest").GetComponent<ItemDrop>().m_itemData.Clone());
                Assert.True(player.GetBodyArmor() > 0f);
                Transform strip = Models().Single();
                Character monster = Spawn("Greyling", strip.position);
                Character boss = Spawn("Eikthyr", strip.position);
                // The player at one end of the six-metre row, the creatures at the other, out of each other's reach.
                var standing = new[] { (player as Character, -3f), (monster, 2f), (boss, 3f) };
                float[] health = standing.Select(s => s.Item1.GetHealth()).ToArray();

                TestWorld.Run("arena skip");
                Hold(standing, strip, 2.8f);
                Assert.Equal(health, standing.Select(s => s.Item1.GetHealth()));
                Hold(standing, strip, 0.5f);
                // Tier 0 spikes take 6, armour or not; a boss takes half.
                Assert.Equal(new[] { health[0] - 6f, health[1] - 6f, health[2] - 3f }, standing.Select(s => s.Item1.GetHealth()));
            }
            finally
            {
                TestWorld.Run("arena stop");
            }
        }

        [Fact]
        public void SlotsFillSpikesFirstThenFreeSlotsUpToTheCap()
        {
            var traps = new List<PlacedTrap>();
            var rng = new System.Random(1);
            for (int i = 0; i < 4; i++)
            {
                Assert.True(TrapPlan.TryAdd(traps, TrapKind.Spikes, rng));
            }
            Assert.False(TrapPlan.TryAdd(traps, TrapKind.Spikes, rng));
            Assert.Equal(new[] { 0, 1, 2, 3 }, traps.Select(t => t.Slot));

            var settings = new TrapSettings { Enabled = true, FirstWave = 2, SpikeStrips = 2, MaxTraps = 3, MoreEvery = 3 };
            int Rolled(int wave, TrapSettings s, bool off = false) => TrapPlan.Roll(wave, s, new[] { TrapKind.FireVent }, off, rng).Count - 1;
            Assert.Equal(new[] { 0, 3, 3, 4, 5, 5 }, new[] { 1, 2, 4, 5, 8, 30 }.Select(w => Rolled(w, settings)));
            Assert.Equal(0, Rolled(9, settings, true));
            Assert.Equal(0, Rolled(9, new TrapSettings { Enabled = false, FirstWave = 2, SpikeStrips = 2, MaxTraps = 3, MoreEvery = 3 }));

            for (int seed = 0; seed < 20; seed++)
            {
                List<PlacedTrap> full = TrapPlan.Roll(30, new TrapSettings { Enabled = true, FirstWave = 1, SpikeStrips = 4, MaxTraps = 8, MoreEvery = 1 }, null, false, new System.Random(seed));
                Assert.Equal(12, full.Count);
                Assert.Equal(12, full.Select(t => t.Slot).Distinct().Count());
                Assert.All(full, t => Assert.True(TrapPlan.Slot(t.Slot).Allows(t.Kind)));
            }
        }

        [Fact]
        public void VentsAndLogsFollowTheTimeSinceArming()
        {
            Assert.Equal(
                new[] { VentState.Idle, VentState.Idle, VentState.Warning, VentState.Flame, VentState.Idle },
                new[] { -1.0, 4.9, 5.5, 7.5, 9.5 }.Select(t => TrapPlan.Vent(0, t)));
            // Slot 3's warning would have begun before arming, so it waits for its next cycle.
            Assert.Equal(VentState.Idle, TrapPlan.Vent(3, 0.5));
            Assert.Equal(VentState.Warning, TrapPlan.Vent(3, 7.2));
            Assert.Equal(VentState.Warning, TrapPlan.Vent(5, 3.0));

            Assert.Equal(new[] { 0f, 90f, 148f, 238f, 307f }, new[]
            {
                TrapPlan.SweeperAngle(0, -5), TrapPlan.SweeperAngle(0, 10), TrapPlan.SweeperAngle(4, 0),
                TrapPlan.SweeperAngle(4, 2), TrapPlan.SweeperAngle(1, 2)
            });
        }

        [Fact]
        public void TrapNamesParseWithoutCaseOrPunctuation()
        {
            Assert.True(TrapPlan.TryParse("Spike Strip", out TrapKind spikes) && spikes == TrapKind.Spikes);
            Assert.True(TrapPlan.TryParse("fire-vent", out TrapKind vent) && vent == TrapKind.FireVent);
            Assert.True(TrapPlan.TryParse("LOGS", out TrapKind log) && log == TrapKind.Sweeper);
            Assert.False(TrapPlan.TryParse("nonsense", out _));
            Assert.False(TrapPlan.TryParse(null, out _));
        }

        /// <summary>The trap models standing in the world.</summary>
        private static List<Transform> Models() =>
            Object.FindObjectsByType<Transform>(FindObjectsSortMode.None).Where(t => t.name.StartsWith(ModelPrefix)).ToList();

        /// <summary>A model's slot, the number its name ends with.</summary>
        private static int Slot(Transform model) => int.Parse(model.name.Substring(model.name.LastIndexOf('_') + 1));

        private static Character Spawn(string prefab, Vector3 at) =>
            Object.Instantiate(ZNetScene.instance.GetPrefab(prefab), at, Quaternion.identity).GetComponent<Character>();

        /// <summary>
        /// Keeps each character at its place along the strip, frame by frame, for the given game time.
        /// The wave's own monsters are cleared away as they come out, so nothing but the spikes can
        /// reach the ones standing there.
        /// </summary>
        private static void Hold((Character, float)[] standing, Transform strip, float seconds)
        {
            for (float t = 0f; t < seconds; t += TestWorld.Frame)
            {
                foreach (Character monster in Character.GetAllCharacters()
                    .Where(c => !c.IsPlayer() && GauntletSpawner.GetRunId(c) != 0 && standing.All(s => s.Item1 != c)).ToList())
                {
                    ZNetScene.instance.Destroy(monster.gameObject);
                }
                foreach ((Character who, float along) in standing)
                {
                    who.transform.position = strip.position + strip.right * along;
                }
                TestWorld.Step(TestWorld.Frame);
            }
        }
    }
}
