/*
 * Issue: a run. Starting one (and each refusal), the wave cycle on the host (the warning, the gate,
 * the planned wave in groups, the count, strays, the pause and the empty arena), status, skip and
 * stop, the plan preview, the next run's settings, the ready bell, the rune stone and the gate; then
 * the rules they rest on: the console's wave and difficulty words and the wave planner's kinds,
 * boss demotion, budget and spawn cap.
 */
using System;
using System.Linq;
using System.Text;
using UnityEngine;
using ValhallaGauntlet.Arena;
using ValhallaGauntlet.Run;
using ValhallaGauntlet.Waves;
using Xunit;

namespace ValhallaGauntlet.Tests
{
    /// <summary>The player's side of a run in these tests: the arena, its props and the monsters.</summary>
    internal static class Gauntlet
    {
        /// <summary>The run, on the plugin's object.</summary>
        public static GauntletRun Run => GauntletRun.Instance;

        /// <summary>
        /// Every helper reads or moves this player: Build finds the arena from its position,
        /// StandAt and Use set its position, and Thing measures distance from it.
        /// </summary>
        public static Player Me => Player.m_localPlayer;

        /// <summary>The arena last built.</summary>
        public static ArenaSite Site { get; private set; }

        /// <summary>A new world with an arena built around the player.</summary>
        public static void Built()
        {
            // The world has to be started before Build, because Build runs a console command and
            // then looks for the arena around the local player's position.
            TestWorld.Start();
            Build();
        }

        /// <summary>Builds the arena around the player.</summary>
        public static void Build()
        {
            TestWorld.Run("arena build");
            // The arena is looked up from where the player stood when it was built, so StandAt's
            // frame is the one the command just made; Site keeps that value until the next Build.
            Site = ArenaSite.Find(Me.transform.position);
        }

        /// <summary>Ends whatever run a test left going, so nothing leaks into the next test.</summary>
        public static void Stop()
        {
            // Checking IsActive first keeps Stop quiet when no run is on, where 'arena stop' would
            // only answer 'No run is on.'.
            if (Run.IsActive)
            {
                TestWorld.Run("arena stop");
            }
        }

        /// <summary>The usable thing of type T nearest the player.</summary>
        public static T Thing<T>() where T : MonoBehaviour =>
            UnityEngine.Object.FindObjectsByType<T>(FindObjectsSortMode.None)
                .OrderBy(t => Vector3.Distance(t.transform.position, Me.transform.position)).First();

        /// <summary>Puts the player on the ground at a point of the arena's own frame.</summary>
        public static void StandAt(Vector3 local)
        {
            // The point is given in the arena's own frame, so (0,0,0) is its centre and (-75,0,0)
            // or (0,0,400) are offsets from that centre; ToWorld turns it into a world position.
            Vector3 at = Site.ToWorld(local);
            // Only the height is replaced, by the terrain height under the point, so the player
            // ends up standing on the ground and not at the frame's y of 0.
            at.y = ZoneSystem.instance.GetGroundHeight(at);
            Me.transform.position = at;
        }

        /// <summary>Steps up to the thing, reads its hover text and presses use on it, as the start program's /use does.</summary>
        public static string Use(MonoBehaviour thing, bool alt = false)
        {
            // The player stands 1.5 m along the thing's forward axis and is dropped to the ground
            // the same way StandAt does it.
            Vector3 stand = thing.transform.position + thing.transform.forward * 1.5f;
            stand.y = ZoneSystem.instance.GetGroundHeight(stand);
            Me.transform.position = stand;
            // The hover text is read before the press, so the result shows what the player saw
            // beforehand; the bell test relies on this when it expects 'Ready: 0 of 1' in the
            // ring's output. The cast throws if the thing has no hover text.
            string hover = "[hover] " + ((Hoverable)thing).GetHoverText() + "\n";
            // alt selects the alternate use, which the rune stone tests use to cycle the
            // difficulty and to ask to end the run; anything printed during Interact is captured.
            TestWorld.Capture(() => Me.Interact(thing.gameObject, false, alt), out string printed);
            // A 0.1 s step lets messages raised on the following update in as well, so the string
            // is the hover line, then the direct output, then what the step printed.
            return hover + printed + TestWorld.Step(0.1f);
        }

        /// <summary>The live monsters of the run in progress.</summary>
        public static Character[] Monsters() => Character.GetAllCharacters()
            .Where(c => c && !c.IsPlayer() && !c.IsDead() && GauntletSpawner.GetRunId(c) != 0).ToArray();

        /// <summary>Starts the wave now and lets its first group come out.</summary>
        public static string StartWave() => TestWorld.Run("arena skip") + TestWorld.Step(0.5f);

        /// <summary>Kills every monster of the wave as it comes out, until the wave is beaten.</summary>
        public static string BeatWave(string before = "")
        {
            // The builder starts from the given text, so WinWave can pass in StartWave's output
            // and get the whole wave back as one string.
            var printed = new StringBuilder(before);
            // The loop runs at most 90 one-second steps, about 90 s of game time, and stops as
            // soon as the run is back in Intermission, which is the phase after a beaten wave. If
            // the wave is not beaten in that time the method still returns, and the caller's
            // assertions catch it.
            for (int i = 0; i < 90 && Run.Phase != RunPhase.Intermission; i++)
            {
                // Monsters() is asked again on each pass, so a group that came out during the last
                // step is killed on the next pass; clearing one group lets the run bring the next
                // one early.
                foreach (Character c in Monsters())
                {
                    // Each creature is removed outright, not hurt. The wave-cycle test still
                    // expects Kills to equal the planned count afterwards, so the run counts a
                    // creature removed this way as a kill.
                    ZNetScene.instance.Destroy(c.gameObject);
                }

                // Each pass advances one second, and whatever the run prints in that second (group
                // arrivals, the boss, the win) is collected.
                printed.Append(TestWorld.Step(1f));
            }

            return printed.ToString();
        }

        /// <summary>Starts the wave with all its monsters at once and kills them: a wave beaten quickly.</summary>
        public static void WinWave() => With(GauntletConfig.GroupsPerWave, 1, () => BeatWave(StartWave()));

        /// <summary>Runs a test body with a setting changed, and puts the setting back.</summary>
        public static void With<T>(BepInEx.Configuration.ConfigEntry<T> entry, T value, Action body)
        {
            // The old value is kept for the finally block. The GauntletConfig entries are static
            // and shared by every test, so a setting left changed would carry over into later
            // tests.
            T was = entry.Value;
            entry.Value = value;
            try
            {
                body();
            }
            finally
            {
                // The value is restored even when the body throws, for example on a failed
                // assertion.
                entry.Value = was;
            }
        }

        /// <summary>
        /// Runs a test body with the player taking no damage, so the run's monsters can't end it,
        /// and stops the run afterwards.
        /// </summary>
        public static void InRun(Action body)
        {
            // A local damage rate of 0 keeps the player alive, so a failed run can only come from
            // what the test itself does (leaving the arena, stopping) and not from the monsters.
            Game.m_localDamgeTakenRate = 0f;
            try
            {
                body();
            }
            finally
            {
                // Damage goes back to normal first, and then Stop ends any run the body left
                // going, even when an assertion failed partway.
                Game.m_localDamgeTakenRate = 1f;
                Stop();
            }
        }
    }

    /// <summary>
    /// Every test builds its own world through Gauntlet.Built or TestWorld.Start. Each test that
    /// starts a run does so inside InRun, so no run, damage setting or stray monster carries into
    /// the next test.
    /// </summary>
    public class RunTests
    {
        [Fact]
        public void StartOpensARunOnTheDifficultyAndWaveAsked()
        {
            Gauntlet.Built();
            Gauntlet.InRun(() =>
            {
                // '2 hard' asks for wave 2 on Hard. The run opens in Intermission with 90 s before
                // the wave, and the player is placed in the armory, which the last assertion
                // checks.
                string started = TestWorld.Run("arena start 2 hard");

                Assert.Contains("Run started on Hard at wave 2 with 1 fighter(s): Stranger.", started);
                Assert.Contains("[message] The gauntlet begins on HARD! Gear up in the armory, and ring the bell by the gate " +
                                "when you're ready. You start with 1 perk pick each. Wave 2 in 90s.", started);
                Assert.Equal(RunPhase.Intermission, Gauntlet.Run.Phase);
                Assert.True(Gauntlet.Site.InArmory(Gauntlet.Me.transform.position));
            });
        }

        [Fact]
        public void StartIsRefusedWithoutAnArenaDuringARunWithNobodyInItAndWhileDead()
        {
            // No Build has run yet, so there is no arena within 150 m and the start is refused at
            // that check.
            TestWorld.Start();
            Assert.Contains("No arena within 150 m. Build one with: arena build", TestWorld.Run("arena start"));

            Gauntlet.Build();
            // (-75,0,0) in the arena's frame lies outside both the arena and the armory, so nobody
            // counts as a fighter and the start is refused.
            Gauntlet.StandAt(new Vector3(-75f, 0f, 0f));
            Assert.Contains("Nobody is in the arena. Everyone standing in it (or the armory) when the run starts takes part.",
                TestWorld.Run("arena start"));

            Gauntlet.StandAt(Vector3.zero);
            Gauntlet.InRun(() =>
            {
                TestWorld.Run("arena start");
                // A second start during a run is refused and names the run's current wave; asking
                // for wave 4 does not restart it.
                Assert.Contains("A run is already on (wave 1). Type 'arena stop' first.", TestWorld.Run("arena start 4"));
            });

            // InRun has already stopped the earlier run and restored damage, so setting health to
            // 0 and stepping 0.1 s kills the player. That leaves being dead as the only reason to
            // refuse.
            Gauntlet.Me.SetHealth(0f);
            TestWorld.Step(0.1f);
            Assert.Contains("You can't start a run while dead.", TestWorld.Run("arena start"));
            Assert.False(Gauntlet.Run.IsActive);
        }

        [Fact]
        public void TheWaveCycleWarnsShutsTheGateAndBringsTheBossInGroups()
        {
            Gauntlet.Built();
            Door gate = Gauntlet.Site.FindGate();
            // No rolled curse on the wave: a gale or a yeet would carry the idle player from just
            // before the gate back into the armory (the stand-in's plain physics has no walls to
            // stop a body), out of the fight, and the run would end with the wave unbeaten.
            Gauntlet.With(GauntletConfig.CurseChance, 0f, () =>
            Gauntlet.With(GauntletConfig.TwinBossChance, 0f, () => Gauntlet.With(GauntletConfig.FirstIntermission, 15f, () => Gauntlet.InRun(() =>
            {
                // The first intermission is set to 15 s, curses and twin bosses are off, and wave
                // 3 is a Meadows boss wave, so Eikthyr leads it alone.
                TestWorld.Run("arena start 3");

                // With 15 s of intermission the warning comes when 10 s are left, at 5 s in.
                // Stepping 5.5 s passes that point while the gate is still unlocked.
                Assert.Contains("[message] Wave 3 in 10 seconds! The gate shuts when it starts.", TestWorld.Step(5.5f));
                Assert.Equal(RunPhase.Intermission, Gauntlet.Run.Phase);
                Assert.False(ArenaGate.IsLocked(gate));

                // Ten more seconds pass the 15 s mark, so the wave starts, the gate locks and
                // shuts, and the boss wave is announced.
                Assert.Contains("[message] Wave 3: Eikthyr leads the Meadows horde!", TestWorld.Step(10f));
                Assert.True(ArenaGate.IsLocked(gate));
                Assert.False(gate.IsOpen());
                int total = Gauntlet.Run.CurrentPlan.Orders.Count;
                // The test expects the wave in four groups, the first being the total divided by 4
                // and rounded up. For example, 10 orders give a first group of 3 with 7 queued.
                int group = Mathf.CeilToInt(total / 4f);
                Assert.Equal(group, Gauntlet.Monsters().Length);
                Assert.Contains("alive " + group + " | queued " + (total - group) + " | kills 0", TestWorld.Run("arena status"));

                // Each group beaten brings the next one early; the boss is announced as it comes in.
                string fought = Gauntlet.BeatWave();
                Assert.Contains("[message] Eikthyr enters the arena with 50% health!", fought);
                Assert.Contains("[message] Wave 3 beaten!", fought);
                // Every planned order came out and was killed, so kills equal the plan's count.
                // The gate unlocks once the wave is beaten.
                Assert.Equal(total, Gauntlet.Run.Kills);
                Assert.False(ArenaGate.IsLocked(gate));
            }))));
        }

        [Fact]
        public void EachSecondTheRunPullsBackStraysPausesForTheHostAndEndsWhenTheArenaEmpties()
        {
            Gauntlet.Built();
            Gauntlet.InRun(() =>
            {
                TestWorld.Run("arena start");
                Gauntlet.StartWave();
                int total = Gauntlet.Run.CurrentPlan.Orders.Count;
                int spawned = Gauntlet.Monsters().Length;
                Character stray = Gauntlet.Monsters()[0];
                // The stray is put 100 m behind the arena centre, well outside it.
                stray.transform.position = Gauntlet.Site.ToWorld(new Vector3(0f, 0f, -100f));
                // 6.5 s leaves room for the run's once-a-second check. The stray is removed and
                // put back in the queue, not counted as a kill. For example, 3 out of 10 spawned
                // gives alive 2, queued 8, kills 0.
                TestWorld.Step(6.5f);
                Assert.False(stray);
                Assert.Contains("alive " + (spawned - 1) + " | queued " + (total - spawned + 1) + " | kills 0",
                    TestWorld.Run("arena status"));

                // 400 m along z is far enough to pause spawning for the host. The same two seconds
                // also start the countdown for an empty arena.
                Gauntlet.StandAt(new Vector3(0f, 0f, 400f));
                string away = TestWorld.Step(2f);
                Assert.Contains("[message] The gauntlet waits for the host to come back.", away);
                Assert.Contains("[message] Nobody's in the arena! Stranger, get back in: the gauntlet ends in", away);
                Assert.Contains("PAUSED: the host is too far away to spawn", TestWorld.Run("arena status"));
                Gauntlet.StandAt(Vector3.zero);
                // Back at the centre, 1.5 s is enough for the next check to lift the pause.
                Assert.Contains("[message] The host is back. The gauntlet goes on!", TestWorld.Step(1.5f));

                // The -75 m spot is outside the arena, so the empty-arena countdown runs out
                // within the 11 s step and the run ends.
                Gauntlet.StandAt(new Vector3(-75f, 0f, 0f));
                Assert.Contains("[message] Everyone has left the arena. The run ends on wave 1 with 0 kills.", TestWorld.Step(11f));
                Assert.False(Gauntlet.Run.IsActive);
            });
        }

        [Fact]
        public void StatusSkipAndStopReportAndSteerTheRun()
        {
            Gauntlet.Built();
            // With no run, status, skip and stop each answer with the no-run text and change
            // nothing.
            Assert.Contains("No run is on. Stand in the arena with everyone who's playing and type: arena start", TestWorld.Run("arena status"));
            Assert.Contains("No run is on.", TestWorld.Run("arena skip"));
            Assert.Contains("No run is on.", TestWorld.Run("arena stop"));
            Gauntlet.InRun(() =>
            {
                TestWorld.Run("arena start");
                Assert.Contains("Wave 1 (Normal) | Intermission 90s | alive 0 | queued 0 | kills 0 | fighters: Stranger",
                    TestWorld.Run("arena status"));

                // A skip during the intermission starts the wave at once, without the 10-second
                // warning.
                string starting = Gauntlet.StartWave();
                Assert.Contains("Starting wave 1 now.", starting);
                Assert.DoesNotContain("Wave 1 in 10 seconds!", starting);
                int spawned = Gauntlet.Monsters().Length;
                Assert.True(spawned > 0);
                // While spawning, status shows the wave's kind and biome and the size of the next
                // group, which matches what the first group put out.
                Assert.Contains("Wave 1 (Normal) [Normal, Meadows] | Spawning | next group of " + spawned + " within",
                    TestWorld.Run("arena status"));

                // A skip during a wave ends it: the monsters are cleared, the run loses its claim
                // to the arena's record, and wave 2's intermission begins.
                string skipped = TestWorld.Run("arena skip");
                Assert.Contains("Skipped wave 1. This run no longer counts for the arena's record.", skipped);
                Assert.Contains("[message] Wave 1 skipped. The armory is open and restocked, with spoils in the chest. Wave 2 in 90s.", skipped);
                Assert.Empty(Gauntlet.Monsters());

                // Stop during wave 2 reports wave 2 as the wave reached and clears that wave's
                // monsters.
                Gauntlet.StartWave();
                Assert.NotEmpty(Gauntlet.Monsters());
                string stopped = TestWorld.Run("arena stop");
                Assert.Contains("Run stopped.", stopped);
                Assert.Contains("[message] The gauntlet is over. You reached wave 2 with 0 kills.", stopped);
                Assert.Empty(Gauntlet.Monsters());
                Assert.False(Gauntlet.Run.IsActive);
            });
        }

        [Fact]
        public void PlanPreviewsAWaveForTheHostAndTheBots()
        {
            Gauntlet.Built();

            // Plan only previews. It shows wave 5 on Hard as a Ragnarök wave in tier 1, how it
            // splits into groups, and the armory stock for it.
            string hard = TestWorld.Run("arena plan 5 hard");
            Assert.Contains("Hard, 1 fighter(s): Wave 5 [Ragnarök] tier 1 (", hard);
            Assert.Matches(@"In \d+ group\(s\) of up to \d+\.", hard);
            Assert.Contains("Armory before it: MaceBronze, AxeBronze, ShieldBronzeBuckler, KnifeCopper", hard);

            // With two bots the preview counts three fighters. The count goes back to 0 at once
            // because it carries over to later commands, as the settings test shows.
            TestWorld.Run("arena bots 2");
            string boss = TestWorld.Run("arena plan 3");
            TestWorld.Run("arena bots 0");
            Assert.Contains("Normal, 3 fighter(s): Wave 3 [Boss] tier 0 (Meadows)", boss);
            Assert.Contains("Eikthyr (boss", boss);
        }

        [Fact]
        public void TheWaveAndDifficultyAreTheFirstOfTheirKindAfterTheCommand()
        {
            TestWorld.Start();

            // Words that are not a valid wave or difficulty are passed over. 0, -2 and x are
            // skipped, easy is the first difficulty and 4 the first wave, so hard and 7 are
            // ignored.
            Assert.Contains("Easy, 1 fighter(s): Wave 4 [", TestWorld.Run("arena plan 0 -2 x easy hard 4 7"));
            // A number too big for a wave is not taken, so the wave falls back to 1. 'Normal'
            // matches like the lower-case words, so case does not matter.
            Assert.Contains("Normal, 1 fighter(s): Wave 1 [", TestWorld.Run("arena plan 99999999999 Normal"));
            // With no words, the configured default difficulty and wave 1 are used.
            Assert.Contains(GauntletConfig.DefaultDifficulty.Value + ", 1 fighter(s): Wave 1 [", TestWorld.Run("arena plan"));
        }

        [Fact]
        public void TheNextRunsSettingsAnswerListTheirChoicesAndRefuseUnknownWords()
        {
            Gauntlet.Built();
            Assert.Contains("0 bot(s) join the next run. Change it with: arena bots <0-7>", TestWorld.Run("arena bots"));
            Assert.Contains("Give a number of bots, like: arena bots 3", TestWorld.Run("arena bots many"));
            // 12 is held to the top of the 0 to 7 range.
            Assert.Contains("7 bot(s) will join when you type 'arena start'", TestWorld.Run("arena bots 12"));
            Assert.Contains("1 bot(s) will join when you type 'arena start'", TestWorld.Run("arena bots 1"));

            Assert.Contains("Curses: blizzard, rain, hiccups,", TestWorld.Run("arena curse"));
            Assert.Contains("There's no curse called 'nonsense'. The curses: blizzard,", TestWorld.Run("arena curse nonsense"));
            // A curse name can be several words; the rest of the line is read as the name.
            Assert.Contains("The first wave of the next run will be cursed with Floor is Lava.", TestWorld.Run("arena curse floor is lava"));

            Assert.Contains("Use: arena chain (harpoon the next wave), or arena chain none.", TestWorld.Run("arena chain maybe"));
            Assert.Contains("The first wave of the next run will be harpooned. It takes two fighters; bots count.", TestWorld.Run("arena chain"));

            Assert.Contains("Add a trap to the next wave with: arena trap <spikes|vent|log|random|none>", TestWorld.Run("arena trap"));
            Assert.Contains("There's no trap called 'nonsense'. The traps: spikes, vent, log.", TestWorld.Run("arena trap nonsense"));
            Assert.Contains("The first wave of the next run will have a sweeping log.", TestWorld.Run("arena trap log"));

            Gauntlet.InRun(() =>
            {
                // Everything set above applies to this start: one bot joins, and wave 1 is cursed,
                // harpooned and trapped.
                string started = TestWorld.Run("arena start");
                // Bots go back to 0 right after the start so they don't join runs in later steps.
                TestWorld.Run("arena bots 0");
                Assert.Matches(@"Run started on Normal at wave 1 with 2 fighter\(s\): Stranger, \w+ \(bot\)\.", started);
                Assert.Contains("Wave 1 is CURSED: FLOOR IS LAVA", started);
                Assert.Contains("HARPOONED", started);
                Assert.Contains("TRAPS on wave 1: a sweeping log", started);
            });
        }

        [Fact]
        public void TheBellCountsTheReadyAndStartsTheWaveEarly()
        {
            Gauntlet.Built();
            var bell = Gauntlet.Thing<GauntletBell>();
            // With no run on, ringing the bell only points to the rune stone.
            Assert.Contains("[message] No run is on. Begin one at the rune stone on the other side of the gate.", Gauntlet.Use(bell));
            Gauntlet.InRun(() =>
            {
                TestWorld.Run("arena start");
                TestWorld.Step(1.5f);
                // The hover text is read before the ring, hence 0 of 1. With one fighter that
                // single ring is everyone, so the wave is called in 5 s.
                string rung = Gauntlet.Use(bell);
                Assert.Contains("Ring: I'm ready for wave 1\nReady: 0 of 1", rung);
                Assert.Contains("[message] Everyone's ready! Wave 1 in 5s.", rung);
                Assert.Contains("Ready: 1 of 1", bell.GetHoverText());

                TestWorld.Step(5f);
                // Five seconds after the ring, the wave has started early, well before the 90 s
                // intermission would end.
                Assert.Equal(RunPhase.Spawning, Gauntlet.Run.Phase);
            });
        }

        [Fact]
        public void TheRuneStoneStartsARunCyclesTheDifficultyEndsTheRunAndShowsTheRecord()
        {
            Gauntlet.Built();
            var stone = Gauntlet.Thing<GauntletRuneStone>();
            // The default is pinned to Normal so the first cycle goes from Normal to Hard,
            // whatever the setting was.
            Gauntlet.With(GauntletConfig.DefaultDifficulty, Difficulty.Normal, () => Gauntlet.InRun(() =>
            {
                string cycled = Gauntlet.Use(stone, alt: true);
                Assert.Contains("No record on Normal yet", cycled);
                Assert.Contains("[message] The gauntlet will be HARD. Hard waves have 1.5 times as many creatures, in bigger groups.", cycled);
                Assert.Contains("Begin the gauntlet on Hard", stone.GetHoverText());

                // A plain use starts the run on the difficulty the stone shows.
                Gauntlet.Use(stone);
                Assert.Equal(Difficulty.Hard, Gauntlet.Run.Difficulty);
                Assert.Contains("The gauntlet is on: wave 1, Hard.", stone.GetHoverText());

                // Ending needs two alternate uses. After 5.5 s the first request has lapsed, so
                // the next alternate use asks again and does not end the run.
                Assert.Contains("[message] End the run? Do it again to end it.", Gauntlet.Use(stone, alt: true));
                TestWorld.Step(5.5f);
                Assert.Contains("[message] End the run? Do it again to end it.", Gauntlet.Use(stone, alt: true));
                // A second alternate use inside the window ends the run and names the player who
                // ended it.
                Assert.Contains("[message] Stranger ended the gauntlet at the rune stone. You reached wave 1 with 0 kills.",
                    Gauntlet.Use(stone, alt: true));
                Assert.False(Gauntlet.Run.IsActive);

                // A run from wave 1 that beats a wave sets the difficulty's record, which the stone shows.
                TestWorld.Run("arena start");
                // WinWave beats wave 1 quickly, so this run from wave 1 sets Hard's record.
                Gauntlet.WinWave();
                TestWorld.Run("arena stop");
                Assert.Contains("Best on Hard: wave 1 (Stranger)", stone.GetHoverText());
                // One more cycle goes from Hard to Easy, which has no record.
                Gauntlet.Use(stone, alt: true);
                Assert.Contains("No record on Easy yet", stone.GetHoverText());
            }));
        }

        [Fact]
        public void TheGateStaysShutDuringAWaveAndOpensBetweenWaves()
        {
            Gauntlet.Built();
            Door gate = Gauntlet.Site.FindGate();
            Assert.Equal("Iron gate", gate.GetHoverName());
            Gauntlet.InRun(() =>
            {
                TestWorld.Run("arena start");
                Assert.True(gate.IsOpen());

                Gauntlet.StartWave();
                Assert.False(gate.IsOpen());
                // Using the gate during a wave is refused with a message, and it stays shut.
                Assert.Contains("[message] The gate stays shut until the wave is beaten.", Gauntlet.Use(gate));
                Assert.False(gate.IsOpen());

                TestWorld.Run("arena skip");
                Assert.True(gate.IsOpen());
                // Between waves the gate works as an ordinary door, so using it shuts it.
                Gauntlet.Use(gate);
                Assert.False(gate.IsOpen());
            });
        }

        [Fact]
        public void WaveKindsComeAtTheirIntervalsBossFirstAndRagnarokNotInTheFirstTier()
        {
            // Three waves make a tier: Ragnarök every 5, champion every 7, elite every 4.
            var s = new WaveSettings { WavesPerTier = 3, RagnarokEvery = 5, ChampionWaveEvery = 7, EliteWaveEvery = 4 };

            Assert.Equal(WaveKind.Normal, WavePlanner.KindFor(1, s));
            // Wave 3 ends the first tier, so it is a boss wave.
            Assert.Equal(WaveKind.Boss, WavePlanner.KindFor(3, s));
            Assert.Equal(WaveKind.Elite, WavePlanner.KindFor(4, s));
            Assert.Equal(WaveKind.Ragnarok, WavePlanner.KindFor(5, s));
            Assert.Equal(WaveKind.Champion, WavePlanner.KindFor(7, s));
            // Wave 15 is both a tier end and a multiple of 5, and Boss wins over Ragnarök.
            Assert.Equal(WaveKind.Boss, WavePlanner.KindFor(15, s));
            // Wave 28 is a multiple of both 4 and 7, and Champion wins over Elite.
            Assert.Equal(WaveKind.Champion, WavePlanner.KindFor(28, s));
            // Wave 2 is a multiple of 2 but lies in the first tier, so there is no Ragnarök.
            Assert.Equal(WaveKind.Normal, WavePlanner.KindFor(2, new WaveSettings { WavesPerTier = 3, RagnarokEvery = 2 }));
            Assert.Equal(WaveKind.Normal, WavePlanner.KindFor(3, new WaveSettings { BossWaves = false }));
        }

        [Fact]
        public void ABossWaveWithNoBossAtOrBelowItsTierIsDemotedAndPricedAsElite()
        {
            var roster = CreatureCatalog.Default.ToList();
            // Skip(1) drops the first boss, which the plan test shows is Eikthyr, so no boss fits
            // tier 0.
            var noMeadowsBoss = CreatureCatalog.Bosses.Skip(1).ToList();

            WavePlan elite = WavePlanner.Plan(3, 1, roster, noMeadowsBoss, new WaveSettings(), new System.Random(1));
            Assert.Equal(WaveKind.Elite, elite.Kind);
            Assert.DoesNotContain(elite.Orders, o => o.Boss);
            // Base 20, times 1.15 for each wave after the first (twice for wave 3), times 1.25 for
            // elite: 20 × 1.3225 × 1.25 = 33.0625.
            Assert.Equal(20f * 1.15f * 1.15f * 1.25f, elite.Budget, 3);

            // With champion waves configured, the same demoted wave comes out as Champion, with
            // exactly one champion order at level 4.
            WavePlan champion = WavePlanner.Plan(3, 1, roster, noMeadowsBoss, new WaveSettings { ChampionWaveEvery = 7 }, new System.Random(1));
            Assert.Equal(WaveKind.Champion, champion.Kind);
            Assert.Equal(4, Assert.Single(champion.Orders, o => o.Champion).Level);

            // At wave 6 the only boss, Eikthyr, is from a lower tier, so the wave stays a boss
            // wave and uses it.
            WavePlan boss = WavePlanner.Plan(6, 1, roster, CreatureCatalog.Bosses.Take(1).ToList(), new WaveSettings { TwinBossChance = 0 }, new System.Random(1));
            Assert.Equal(WaveKind.Boss, boss.Kind);
            Assert.Equal("Eikthyr", Assert.Single(boss.Orders, o => o.Boss).Creature.Prefab);
        }

        [Fact]
        public void TheBudgetGrowsPerWaveAndFighterAndTheSpawnCapBoundsTheWaveBossesIncluded()
        {
            var roster = CreatureCatalog.Default.ToList();
            var half = new WaveSettings { SizeMultiplier = 0.5f };
            // 20 × 1.15² = 26.45, times 2 for three fighters, times the 0.5 size, gives 26.45.
            Assert.Equal(20f * 1.15f * 1.15f * 2f * 0.5f, WavePlanner.BudgetFor(3, 3, WaveKind.Normal, half), 3);
            // A size multiplier of 0 is treated as 0.1, so wave 1 for one fighter still gets a
            // budget of 2.
            Assert.Equal(20f * 0.1f, WavePlanner.BudgetFor(1, 1, WaveKind.Normal, new WaveSettings { SizeMultiplier = 0f }), 3);

            WavePlan normal = WavePlanner.Plan(2, 2, roster, CreatureCatalog.Bosses.ToList(), new WaveSettings(), new System.Random(3));
            // The planner spends to within 1 of the budget without going over.
            Assert.InRange(normal.Spent, normal.Budget - 1f, normal.Budget);

            var rich = new WaveSettings { BaseBudget = 1000f, MaxSpawnsPerWave = 6, SizeMultiplier = 0.5f };
            // The spawn cap scales with the size multiplier, so a cap of 6 at 0.5 allows 3 orders
            // even with a budget of 1000.
            Assert.Equal(3, WavePlanner.Plan(1, 1, roster, CreatureCatalog.Bosses.ToList(), rich, new System.Random(1)).Orders.Count);

            var twins = new WaveSettings { MaxSpawnsPerWave = 2, TwinBossChance = 1f };
            WavePlan bosses = WavePlanner.Plan(3, 1, roster, CreatureCatalog.Bosses.ToList(), twins, new System.Random(1));
            Assert.Equal(2, bosses.Orders.Count);
            // The cap of 2 holds both twin bosses, and each comes in at a quarter of its health.
            Assert.All(bosses.Orders, o => Assert.Equal(0.25f, o.BossHealthFraction));
        }
    }
}
