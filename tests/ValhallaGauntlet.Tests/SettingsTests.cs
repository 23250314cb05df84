/*
 * Issue: the plugin's settings and `arena difficulty`. The plugin is loaded once per test process,
 * so a restart is played the way the plugin's load does it: a new ConfigFile read from the file on
 * disk, handed to GauntletConfig.Bind. Each test binds the settings to a file of its own and binds
 * the plugin's own file again when it is done, so no other test sees its edits.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using ValhallaGauntlet.Run;
using ValhallaGauntlet.Waves;
using Xunit;

namespace ValhallaGauntlet.Tests
{
    public class SettingsTests
    {
        [Fact]
        public void AValueEditedInTheFileTakesEffectAfterARestart()
        {
            TestWorld.Start();
            WithConfig(path =>
            {
                string written = File.ReadAllText(path);
                Assert.Contains("[13 - Traps]", written);
                Assert.All(GauntletCurses.All, curse => Assert.Contains(Environment.NewLine + curse + " = true", written));

                Edit(path, "FirstIntermission", "45");
                Edit(path, "Blizzard", "false");
                Restart(path);

                Assert.False(GauntletConfig.CurseEnabled(Curse.Blizzard));
                Assert.True(GauntletConfig.CurseEnabled(Curse.Rain));
                TestWorld.Run("arena build");
                Assert.Contains("Wave 1 in 45s.", TestWorld.Run("arena start"));
            });
        }

        [Fact]
        public void ArenaDifficultyReportsTheSettingAndWritesIt()
        {
            TestWorld.Start();
            WithConfig(path =>
            {
                Edit(path, "EasyWaveSize", "0.5");
                Restart(path);

                string report = TestWorld.Run("arena difficulty");
                Assert.Contains("Runs start on Normal unless 'arena start' says otherwise", report);
                Assert.Contains("Easy waves have 50% of Normal's creatures, in smaller groups. Hard waves have 1.5 times as many creatures", report);
                Assert.Contains("Runs now start on Hard. Hard waves have 1.5 times as many creatures, in bigger groups.", TestWorld.Run("arena difficulty hard"));

                Restart(path);
                Assert.Contains("Runs start on Hard unless", TestWorld.Run("arena difficulty"));
                TestWorld.Run("arena build");
                TestWorld.Run("arena start");
                Assert.Contains("Runs now start on Easy. This run stays on Hard. Easy waves have 50%", TestWorld.Run("arena difficulty easy"));
            });
        }

        [Fact]
        public void WaveAndTrapSettingsReadTheCurrentValues()
        {
            TestWorld.Start();
            WithConfig(path =>
            {
                GauntletConfig.EasyWaveSize.Value = 0.4f;
                GauntletConfig.HardWaveSize.Value = 2f;
                GauntletConfig.MaxStars.Value = 4;
                GauntletConfig.BaseBudget.Value = 30f;
                Assert.Equal(0.4f, GauntletConfig.SizeFor(Difficulty.Easy));
                Assert.Equal(1f, GauntletConfig.SizeFor(Difficulty.Normal));
                WaveSettings wave = GauntletConfig.ToWaveSettings(Difficulty.Hard);
                Assert.Equal((2f, 5, 30f), (wave.SizeMultiplier, wave.MaxLevel, wave.BaseBudget));

                GauntletConfig.Traps.Value = false;
                GauntletConfig.FirstTrapWave.Value = 5;
                GauntletConfig.SpikeStrips.Value = 3;
                GauntletConfig.MaxTraps.Value = 6;
                GauntletConfig.MoreTrapsEvery.Value = 2;
                TrapSettings traps = GauntletConfig.ToTrapSettings();
                Assert.Equal((false, 5, 3, 6, 2), (traps.Enabled, traps.FirstWave, traps.SpikeStrips, traps.MaxTraps, traps.MoreEvery));
            });
        }

        [Fact]
        public void TierOddsParseTheSettingAndFallBackWhenItIsMalformed()
        {
            TestWorld.Start();
            WithConfig(path =>
            {
                GauntletConfig.PerkTierOdds.Value = "1, 1 / 2%; 0";
                GauntletConfig.LatePerkTierOdds.Value = "10, 20, x, 5";

                Assert.Equal(new[] { 1f, 1f, 2f, 0f }, GauntletConfig.TierOdds(false));
                Assert.Equal(GauntletPerks.DefaultLateOdds, GauntletConfig.TierOdds(true));
            });
        }

        /// <summary>Binds the settings to a new file of their own, runs the body with its path,
        /// then stops any run and binds the plugin's own file again.</summary>
        private static void WithConfig(Action<string> body)
        {
            string path = Path.Combine(Path.GetDirectoryName(TestWorld.ConfigPath), "settings-" + Guid.NewGuid() + ".cfg");
            try
            {
                Restart(path);
                body(path);
            }
            finally
            {
                TestWorld.Run("arena stop");
                GauntletConfig.Bind(TestWorld.Plugin.Config);
                File.Delete(path);
            }
        }

        /// <summary>What a restart does: the plugin's settings read anew from the file and bound by the mod.</summary>
        private static void Restart(string path)
        {
            var metadata = typeof(ValhallaGauntletPlugin).GetCustomAttribute<BepInPlugin>();
            GauntletConfig.Bind(new ConfigFile(path, false, metadata));
        }

        /// <summary>A player's edit: the line "key = …" in the file gets the new value.</summary>
        private static void Edit(string path, string key, string value)
        {
            string[] lines = File.ReadAllLines(path);
            Assert.Single(lines, line => line.StartsWith(key + " = "));
            File.WriteAllLines(path, lines.Select(line => line.StartsWith(key + " = ") ? key + " = " + value : line));
        }
    }
}
