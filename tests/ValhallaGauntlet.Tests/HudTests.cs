/*
 * Issue: the HUD, the score board and the run's sounds and music. The wave banner's lines in the
 * rest, the fight and the pause, and its going when the run ends; the floor-is-lava overlay; the
 * end-of-run board with its menu cover, its toggle and its 30 seconds; the bell, horns, coins and
 * vanish played near the arena, the horn clips' synthesis; and the music chosen per tier and boss.
 */
using System.Linq;
using UnityEngine;
using ValhallaGauntlet.Arena;
using ValhallaGauntlet.Run;
using Xunit;

namespace ValhallaGauntlet.Tests
{
    public class HudTests
    {
        /// <summary>Every text on screen now, one a line, as the start program's /screen prints them.</summary>
        [Fact]
        public void TheBannerShowsTheRestTheFightThePauseAndGoesWithTheRun()
        {
            // Gauntlet.Built() is called first in each test except the score board test, which
            // uses TestWorld.Start() and Gauntlet.Build() so it can check `arena score` before any
            // run has ended.
            Gauntlet.Built();
            // One bot, the Delicious curse and the harpoon chain are all set up before the run
            // starts, so that the rest screen can show them as applying to the next wave.
            TestWorld.Run("arena bots 1");
            TestWorld.Run("arena curse delicious");
            TestWorld.Run("arena chain");
            // CurseChance is held at 0f for the whole run, so the only curse that appears is the
            // one set by the console.
            Gauntlet.With(GauntletConfig.CurseChance, 0f, () => Gauntlet.InRun(() =>
            {
                // The run starts at wave 2 on hard, and the half-second step lets the banner draw
                // its rest-phase lines.
                TestWorld.Run("arena start 2 hard");
                TestWorld.Step(0.5f);
                string rest = TestWorld.Screen();
                Assert.Contains("Wave 2  ·  Meadows  ·  Hard", rest);
                Assert.Contains("Gear up! The wave starts in 1:30   ·   Ready 0 of 1", rest);
                Assert.Contains("Next wave HARPOONED   ·   CURSED: Delicious", rest);
                Assert.Contains("Curse challenge: ", rest);
                // The vote line reads "0 of 1" because the count is of the one bot, and the
                // treasure offer follows it on a new line.
                Assert.Contains("   ·   0 of 1 for\nWin 2 extra treasures + 1 perk pick each: vote at the rune stone", rest);
                Assert.Contains("1 perk pick to spend: press [P]", rest);

                // Once the wave starts, the rest lines such as the perk-pick hint give way to the
                // fight counters.
                Gauntlet.StartWave();
                TestWorld.Step(1f);
                string fight = TestWorld.Screen();
                // The expected "of N" is read from the run's current plan rather than written as a
                // constant, so this test does not depend on wave sizes.
                int total = Gauntlet.Run.CurrentPlan.Orders.Count;
                Assert.Matches(@"Monsters left \d+ of " + total + @"   ·   More in 0:\d\d   ·   Kills 0", fight);
                // Either the player or the bot can end up carrying the curse, so the regex accepts
                // both wordings.
                Assert.Matches(@"HARPOONED to Astrid \(bot\)   ·   CURSED: Delicious   ·   (YOU smell|Astrid \(bot\) smells) delicious", fight);
                Assert.DoesNotContain("perk pick", fight);

                // Standing 400 units out along z pauses the wave, and the 1.5 s step gives the
                // banner time to switch to its pause text.
                Gauntlet.StandAt(new Vector3(0f, 0f, 400f));
                TestWorld.Step(1.5f);
                string paused = TestWorld.Screen();
                Assert.Contains("Paused: waiting for the host to come back", paused);
                // The two fighters are the player and the one bot.
                Assert.Contains("1 of 2 fighters standing", paused);

                Gauntlet.StandAt(Vector3.zero);
                // Skipping from wave 2 moves to wave 3, which is a boss wave; the difficulty is
                // still hard.
                TestWorld.Run("arena skip");
                Assert.Contains("Wave 3  ·  Meadows  ·  Boss  ·  Hard", TestWorld.Screen());
            }));
            // This runs after the run has ended, and with the bot removed, one more step must
            // leave no wave banner on screen.
            TestWorld.Run("arena bots 0");
            TestWorld.Step(0.5f);
            Assert.DoesNotContain("Wave 2", TestWorld.Screen());
        }

        [Fact]
        public void TheLavaOverlayWarnsBeforeTheFloorBurnsAndGoesWithTheRun()
        {
            Gauntlet.Built();
            Gauntlet.With(GauntletConfig.CurseChance, 0f, () => Gauntlet.InRun(() =>
            {
                TestWorld.Run("arena curse floor is lava");
                TestWorld.Run("arena start");
                Gauntlet.StartWave();
                string seen = "";
                // This loop takes at most 120 steps of 0.25 s, which is 30 s of game time, and
                // stops at the first screen showing "JUMP". Every screen is added to `seen`, so
                // the earlier warning text stays available for the check.
                for (int i = 0; i < 120 && !seen.Contains("JUMP"); i++)
                {
                    TestWorld.Step(0.25f);
                    seen += TestWorld.Screen();
                }

                Assert.Contains("The floor is getting hot...", seen);
                Assert.Contains("THE FLOOR IS LAVA! JUMP!", seen);
            }));
            // One short step after the run ends is enough for the lava overlay to be gone.
            TestWorld.Step(0.1f);
            Assert.DoesNotContain("LAVA", TestWorld.Screen());
        }

        [Fact]
        public void TheScoreBoardShowsForThirtySecondsHidesUnderTheMenuAndToggles()
        {
            TestWorld.Start();
            // Before any run has ended in this world, `arena score` only reports that fact.
            Assert.Contains("No run has ended since you came into this world.", TestWorld.Run("arena score"));
            Gauntlet.Build();
            Gauntlet.InRun(() =>
            {
                TestWorld.Run("arena start");
                // Beating one wave and leaving the run is enough to bring up the board, which
                // shows wave 1 as a new best.
                Gauntlet.WinWave();
            });
            TestWorld.Step(0.1f);
            string board = TestWorld.Screen();
            Assert.Contains("The Gauntlet\nThe gauntlet is over. You reached wave 2 with", board);
            Assert.Matches(@"Waves beaten 1   ·   Kills \d+   ·   Time 0:\d\d", board);
            Assert.Contains("A new best for this arena: wave 1!", board);
            // These are the column headers followed by the player's own row.
            Assert.Contains("Fighter\nKills\nDamage\nDeaths\nStranger", board);
            Assert.Contains("Type 'arena score' in the console to see this again, or to close it.", board);

            // The first Escape opens the game menu, which hides the board; the second Escape
            // closes the menu and the board shows again.
            ZInput.PressKey(KeyCode.Escape);
            TestWorld.Step(0.1f);
            Assert.DoesNotContain("The Gauntlet", TestWorld.Screen());
            ZInput.PressKey(KeyCode.Escape);
            TestWorld.Step(0.1f);
            Assert.Contains("The Gauntlet", TestWorld.Screen());

            // `arena score` toggles the board: the first call hides it and the second brings it
            // back along with the summary line.
            Assert.Contains("Score hidden.", TestWorld.Run("arena score"));
            Assert.DoesNotContain("The Gauntlet", TestWorld.Screen());
            Assert.Contains("Waves beaten: 1.", TestWorld.Run("arena score"));
            Assert.Contains("The Gauntlet", TestWorld.Screen());
            // The board is still up after 29.5 s more and gone 0.6 s later, which brackets its
            // 30-second lifetime.
            TestWorld.Step(29.5f);
            Assert.Contains("The Gauntlet", TestWorld.Screen());
            TestWorld.Step(0.6f);
            Assert.DoesNotContain("The Gauntlet", TestWorld.Screen());
        }

        /// <summary>The effects spawned and horns sounding now, by name.</summary>
        private static string[] Sounds() => UnityEngine.Object.FindObjectsByType<Transform>(FindObjectsSortMode.None)
            .Where(t => t.parent == null && (t.name.EndsWith("(Clone)") || t.name == "ValhallaGauntletHorn"))
            .Select(t => t.GetComponent<AudioSource>() is AudioSource horn && horn.isPlaying ? horn.clip.name : t.name).ToArray();

        /// <summary>The horn sounding now with the given clip.</summary>
        private static AudioSource Horn(string clip) => Assert.Single(
            UnityEngine.Object.FindObjectsByType<AudioSource>(FindObjectsSortMode.None), a => a.isPlaying && a.clip.name == clip);

        [Fact]
        public void TheBellHornsCoinsAndVanishArePlayedNearTheArena()
        {
            Gauntlet.Built();
            // The golden fuling settings are set to wave 1 and a chance of 1f, so one can appear
            // in this first wave.
            Gauntlet.With(GauntletConfig.FirstGoldenFulingWave, 1, () => Gauntlet.With(GauntletConfig.GoldenFulingChance, 1f, () => Gauntlet.InRun(() =>
            {
                TestWorld.Run("arena start");
                Gauntlet.Use(Gauntlet.Thing<GauntletBell>());
                // Sounds() lists the root effect clones, so the bell's sound shows up by its clone
                // name.
                Assert.Contains("sfx_fader_bell(Clone)", Sounds());

                TestWorld.Step(5f);
                Assert.Equal(RunPhase.Spawning, Gauntlet.Run.Phase);
                // Horn() fails unless exactly one playing source has this clip; here HornVolume is
                // left at its setting.
                Assert.Equal(0.8f, Horn("ValhallaGauntlet_WarHorn").volume);

                string fuling = "";
                // This steps one second at a time until "GOLDEN FULING" is printed or 24 s have
                // passed.
                for (int i = 0; i < 24 && !fuling.Contains("GOLDEN FULING"); i++)
                {
                    fuling += TestWorld.Step(1f);
                }

                Assert.Contains("sfx_coins_pile_placed(Clone)", Sounds());
                TestWorld.Run("arena skip");
                Assert.Contains("vfx_odin_despawn(Clone)", Sounds());

                Gauntlet.WinWave();
                // The synthesised victory clip must be 2.9 s long, checked to three decimals.
                Assert.Equal(2.9f, Horn("ValhallaGauntlet_Victory").clip.length, 3);
            })));
        }

        [Fact]
        public void HornsAreSynthesisedAtTheirLengthAndVolumeOnlyWhenOnAndInReach()
        {
            Gauntlet.Built();
            Gauntlet.With(GauntletConfig.HornVolume, 0.3f, () => Gauntlet.InRun(() =>
            {
                TestWorld.Run("arena start");
                // Horns are switched off only for the StartWave call; a horn that exists but is
                // stopped shows in Sounds() by its object name, not its clip name.
                Gauntlet.With(GauntletConfig.Horns, false, () => Gauntlet.StartWave());
                Assert.DoesNotContain("ValhallaGauntlet_WarHorn", Sounds());

                TestWorld.Run("arena skip");
                // At 200 units from the centre the player is out of the horn's reach, so no war
                // horn plays.
                Gauntlet.StandAt(new Vector3(0f, 0f, 200f));
                Gauntlet.StartWave();
                Assert.DoesNotContain("ValhallaGauntlet_WarHorn", Sounds());

                TestWorld.Run("arena skip");
                Gauntlet.StandAt(Vector3.zero);
                Gauntlet.StartWave();
                AudioClip clip = Horn("ValhallaGauntlet_WarHorn").clip;
                // The playing volume matches the HornVolume of 0.3f set for this run.
                Assert.Equal(0.3f, Horn("ValhallaGauntlet_WarHorn").volume);
                Assert.Equal(149940, clip.samples);
                var data = new float[clip.samples];
                clip.GetData(data, 0);
                // The peak absolute sample across the whole clip must be 0.85, to three decimals.
                Assert.Equal(0.85f, data.Max(Mathf.Abs), 3);
            }));
        }

        [Fact]
        public void TheArenaMusicIsTheTiersThemeOrItsBossThemeDuringABossWave()
        {
            Gauntlet.Built();
            // This reads the name of the music the game is currently playing.
            string Music() => MusicMan.instance.m_currentMusic.m_name;
            Gauntlet.InRun(() =>
            {
                // Wave 3 is a boss wave, so the tier theme plays during the rest and the boss
                // theme once the wave starts.
                TestWorld.Run("arena start 3");
                Assert.Equal("meadows", Music());
                Gauntlet.StartWave();
                Assert.Equal("boss_eikthyr", Music());
                // With ArenaMusic off, one step is enough for the music to go back to the plain
                // meadows theme.
                Gauntlet.With(GauntletConfig.ArenaMusic, false, () =>
                {
                    TestWorld.Step(0.1f);
                    Assert.Equal("meadows", Music());
                });

                // Skipping past the boss wave moves to the next tier's theme, and standing 95
                // units out restores the meadows music.
                TestWorld.Run("arena skip");
                Assert.Equal("blackforest", Music());
                Gauntlet.StandAt(new Vector3(0f, 0f, 95f));
                TestWorld.Step(0.1f);
                Assert.Equal("meadows", Music());
            });
        }
    }
}
