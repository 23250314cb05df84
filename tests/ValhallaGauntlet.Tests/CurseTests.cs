/*
 * Issue: curses, the curse challenge vote, and harpoon chains. `arena curse` names and sets the
 * next wave's curse; the rune stone takes the challenge vote; each curse acts on what it changes
 * while its wave runs (weather, wind, motion, the camera, hits, health, monsters' targets, places);
 * `arena chain` harpoons the fighters together, pulls them back and sweeps monsters down.
 */
using System;
using System.Linq;
using UnityEngine;
using ValhallaGauntlet.Arena;
using ValhallaGauntlet.Bots;
using ValhallaGauntlet.Run;
using Xunit;
using Object = UnityEngine.Object;

namespace ValhallaGauntlet.Tests
{
    /// <summary>
    /// xUnit builds a new instance for each test and calls Dispose after it, so every test starts
    /// from the shared static TestWorld. Tests drive the game by typing console commands through
    /// TestWorld.Run and advancing game time with TestWorld.Step, and they assert on the text those
    /// calls return or on the game objects' state.
    /// </summary>
    public class CurseTests : IDisposable
    {
        /// <summary>A spot well inside the arena, clear of the gate and the armory.</summary>
        private static readonly Vector3 Inside = new Vector3(0f, 32f, 8f);

        /// <summary>Every test ends its run and sends no bots to the next, so nothing leaks into the next test.</summary>
        public void Dispose()
        {
            // Unity's bool conversion is false for a missing or destroyed console, so cleanup
            // types nothing when no world is running.
            if (global::Console.instance)
            {
                // The run is stopped before the bot count is zeroed, so the stop handles the
                // current run and the zero count only applies to later ones.
                TestWorld.Run("arena stop");
                TestWorld.Run("arena bots 0");
            }
        }

        /// <summary>Starts a world and an arena, types the setup lines, and starts the first wave at once.</summary>
        private static string Wave(params string[] setup)
        {
            TestWorld.Start();
            // The output of every command is collected in order, so a caller can assert on any
            // banner the setup or the wave start printed.
            string printed = TestWorld.Run("arena build");
            foreach (string line in setup)
            {
                // Setup lines run after the build and before the start, which is when curse and
                // bot commands set up the first wave.
                printed += TestWorld.Run(line);
            }
            // The start leaves the run in its break, the skip ends that break, and half a second
            // lets the wave begin and print its messages.
            return printed + TestWorld.Run("arena start") + TestWorld.Run("arena skip") + TestWorld.Step(0.5f);
        }

        /// <summary>The local player, set down at a spot inside the arena, standing still.</summary>
        private static Player PlayerAt(Vector3 spot)
        {
            Player player = Player.m_localPlayer;
            player.transform.position = spot;
            // The rigidbody velocity, the character's own velocity and the input are all cleared,
            // so no motion from before the move carries the player off the spot.
            player.m_body.linearVelocity = Vector3.zero;
            player.m_currentVel = Vector3.zero;
            player.SetInput(Vector3.zero);
            // The short step lets physics settle and lets area checks, such as the mirror's, see
            // the new position.
            TestWorld.Step(0.2f);
            return player;
        }

        /// <summary>Gives the local player health enough to outlast the wave's monsters for a while.</summary>
        private static Player Sturdy(Player player)
        {
            // Only the base is raised here, and the frame step comes before SetHealth so that the
            // maximum read next reflects the new base.
            player.m_baseHP = 10000f;
            TestWorld.Step(TestWorld.Frame);
            player.SetHealth(player.GetMaxHealth());
            return player;
        }

        /// <summary>The run's living monsters (no players, no bots).</summary>
        private static Character[] Monsters() => Character.GetAllCharacters()
            .Where(c => !c.IsPlayer() && !GauntletBot.IsBot(c) && GauntletSpawner.GetRunId(c) != 0 && !c.IsDead()).ToArray();

        /// <summary>The run's bot.</summary>
        private static Character Bot() => Character.GetAllCharacters().First(GauntletBot.IsBot);

        /// <summary>A plain hit by the attacker, pushing along +x.</summary>
        private static HitData Hit(Character attacker, float damage, float push = 0f)
        {
            // The push direction is fixed at +x, so tests can compare push strength between a
            // cursed hit and a plain one.
            HitData hit = new HitData { m_pushForce = push, m_dir = Vector3.right };
            // Only the generic damage field is set, so the hit carries one plain amount that tests
            // can double, cut or leech from in exact numbers.
            hit.m_damage.m_damage = damage;
            // The attacker must be set because the vampire heal, glass-cannon doubling and
            // Delicious targeting all depend on who struck.
            hit.SetAttacker(attacker);
            return hit;
        }

        // ---- the curse command --------------------------------------------------------------

        [Fact]
        public void CurseCommandListsParsesAndCursesTheNextWave()
        {
            TestWorld.Start();
            TestWorld.Run("arena build");

            // With no argument the command lists the curse names; the check pins the order of the
            // first six.
            Assert.Contains("Curses: blizzard, rain, hiccups, drunk, butterfingers, icerink,", TestWorld.Run("arena curse"));
            // "lava" is not the full name but still resolves, and with no run going the curse is
            // held for the next run.
            Assert.Contains("next run will be cursed with Floor is Lava.", TestWorld.Run("arena curse lava"));
            // "horde" appears in a curse's name but is refused here like an unknown word, and the
            // reply goes on to list the curses.
            Assert.Contains("There's no curse called 'horde'. The curses: blizzard,", TestWorld.Run("arena curse horde"));
            Assert.Contains("There's no curse called 'sunshine'.", TestWorld.Run("arena curse sunshine"));
            // The punctuation in "Chained!" is simplified away, and this curse answers in terms of
            // harpooning instead of cursing.
            Assert.Contains("next run will be harpooned", TestWorld.Run("arena curse Chained!"));
            Assert.Contains("won't be cursed", TestWorld.Run("arena curse none"));

            // Starting straight at wave 5 with nothing queued gives no CURSED banner.
            Assert.DoesNotContain("CURSED", TestWorld.Run("arena start 5"));
            // During the break the command targets the coming wave by number, and it also
            // broadcasts a banner with the curse's description.
            string rain = TestWorld.Run("arena curse rain");
            Assert.Contains("Wave 5 is cursed: Rain.", rain);
            Assert.Contains("[message] Wave 5 is CURSED: RAIN (a downpour that soaks everyone)!", rain);
            // The reply names only Blizzard, so the second weather replaced Rain instead of
            // joining it.
            Assert.Contains("Wave 5 is cursed: Blizzard.", TestWorld.Run("arena curse blizzard"));   // one weather a wave
            Assert.Contains("Wave 5 is no longer cursed.", TestWorld.Run("arena curse none"));
            TestWorld.Run("arena curse rain");
            // "random" adds a rolled curse to the one already set, which is why the reply starts
            // "Rain + ".
            Assert.Contains("Wave 5 is cursed: Rain + ", TestWorld.Run("arena curse random"));
            // The combined curses are announced again when the break is skipped and the wave
            // begins.
            Assert.Contains("CURSED: Rain + ", TestWorld.Run("arena skip") + TestWorld.Step(0.5f));
        }

        [Theory]
        [InlineData("Ice Rink", Curse.IceRink)]        // the display name
        [InlineData("windy", Curse.Gale)]              // an alias
        [InlineData("grav", Curse.MoonGravity)]        // a prefix of a word of the display name
        [InlineData("butter", Curse.Butterfingers)]    // a prefix of the name
        [InlineData("VAMPIRIC-horde", Curse.VampiricHorde)]
        public void CurseNamesParseByNameAliasAndPrefix(string typed, Curse expected)
        {
            // The last case passes mixed case and a hyphen, so matching ignores both.
            Assert.True(GauntletCurses.TryParse(typed, out Curse curse));
            Assert.Equal(expected, curse);
        }

        [Theory]
        [InlineData("vamp")]     // Vampire and Vampiric Horde
        [InlineData("m")]        // many
        [InlineData("!!")]       // nothing left once simplified
        public void AmbiguousOrEmptyCurseNamesAreRefused(string typed)
        {
            // A refused name leaves no result, so the out value is discarded.
            Assert.False(GauntletCurses.TryParse(typed, out _));
        }

        // ---- the curse challenge -----------------------------------------------------------

        [Fact]
        public void TheBallotCarriesOnAStrictMajorityOfThoseStillEligible()
        {
            CurseBallot ballot = new CurseBallot();
            // Ballot 7 opens with voters 1 to 4 eligible.
            ballot.Begin(7, new long[] { 1, 2, 3, 4 });
            Assert.False(ballot.Vote(6, 1, true));      // another ballot's id
            Assert.False(ballot.Vote(7, 9, true));      // not a voter
            // Both votes come back true, meaning both were counted.
            Assert.True(ballot.Vote(7, 1, true) && ballot.Vote(7, 2, true));
            // Two yes votes out of four is exactly half, and a strict majority needs more than
            // half.
            Assert.False(ballot.HasMajority);           // half is not enough
            // With only three eligible, two yes votes are more than half (1.5), so the ballot now
            // carries.
            ballot.Refresh(new long[] { 1, 2, 3 });
            Assert.True(ballot.HasMajority);
            // Voter 1 drops out of the eligible set and its yes goes with it, leaving 1 of 2,
            // which is not a majority.
            ballot.Refresh(new long[] { 2, 3 });        // a voter who left takes the yes along
            Assert.Equal(1, ballot.YesCount);
            // Close reports whether the ballot carried; here it did not, and no vote is accepted
            // afterwards.
            Assert.False(ballot.Close());
            Assert.False(ballot.Vote(7, 3, true));      // closed
        }

        [Fact]
        public void RuneStoneVotePassesPaysTheSpoilsAndFailsWhenTakenBack()
        {
            TestWorld.Start();
            TestWorld.Run("arena build");
            // The offer is printed when the run starts at wave 2.
            Assert.Contains("CURSE CHALLENGE: take on ", TestWorld.Run("arena start 2"));
            // Single also checks that the arena has exactly one rune stone.
            GauntletRuneStone stone = Object.FindObjectsByType<GauntletRuneStone>(FindObjectsSortMode.None).Single();
            // The player votes again after the wave, so its rolled curses (a moon-gravity hiccup
            // ending in a fall, say) and its monsters must not kill them.
            Player player = Sturdy(Player.m_localPlayer);

            // Capture gathers what is printed while the interaction runs; interacting with the
            // stone casts the player's vote.
            TestWorld.Capture(() => player.Interact(stone.gameObject, false, false), out string voted);
            // The local player is the only eligible voter, so one yes carries the ballot.
            Assert.Contains("You're in for the curse challenge. 1 of 1 for; it takes 1.", voted + TestWorld.Step(0.1f));
            string begun = TestWorld.Run("arena skip") + TestWorld.Step(0.5f);
            Assert.Contains("Challenge accepted: ", begun);
            // The accepted challenge curse is the last of the active curses, and CurseEffects
            // shows it is in force on this client.
            Curse challenge = GauntletRun.Instance.ActiveCurses.Last();
            Assert.True(CurseEffects.Has(challenge));

            // Beating the wave puts the reward in the spoils chest.
            PlayerAt(Inside + Vector3.back * 20f);
            string beaten = "";
            // There are at most 120 half-second passes, so 60 seconds of game time, and the loop
            // stops once the run is back in its break.
            for (int i = 0; i < 120 && GauntletRun.Instance.Phase != RunPhase.Intermission; i++)
            {
                foreach (Character monster in Monsters())
                {
                    // Every living monster is hit for far more than its health each pass, and the
                    // player is named as the attacker.
                    monster.Damage(Hit(player, 1e6f));
                }
                beaten += TestWorld.Step(0.5f);
            }
            Assert.Contains("Curse challenge beaten: 1 extra treasure in the spoils chest!", beaten);
            // The spoils chest is picked out by the role stored in its ZDO, and Single checks that
            // only one container has that role.
            Container chest = Object.FindObjectsByType<Container>(FindObjectsSortMode.None)
                .Single(c => c.m_nview.GetZDO().GetString(ArenaPieces.RoleKey) == ArenaLayout.RoleChest);
            Assert.NotEmpty(chest.GetInventory().GetAllItems());

            // A vote taken back leaves the wave without the challenge.
            PlayerAt(stone.transform.position + Vector3.back * 1.5f);
            string taken = "";
            // Two taps in a row: the first casts a yes vote and the second takes it back.
            for (int tap = 0; tap < 2; tap++)
            {
                TestWorld.Capture(() => player.Interact(stone.gameObject, false, false), out voted);
                taken += voted + TestWorld.Step(0.1f);
            }
            Assert.Contains("You took your vote back. 0 of 1 for; it takes 1.", taken);
            Curse[] rolled = GauntletRun.Instance.NextCurses.ToArray();
            begun = TestWorld.Run("arena skip") + TestWorld.Step(0.5f);
            Assert.DoesNotContain("Challenge accepted", begun);
            Assert.Equal(rolled, GauntletRun.Instance.ActiveCurses.ToArray());
        }

        // ---- each curse while its wave runs -------------------------------------------------

        [Fact]
        public void CursesAreResentWhileTheWaveRunsAndDroppedWhenTheHostGoesQuiet()
        {
            Wave("arena curse mirror");
            // Nine seconds is longer than the eight-second drop window, so the curse still holding
            // shows that the running host keeps resending it.
            TestWorld.Step(9f);
            Assert.True(CurseEffects.Has(Curse.Mirror));

            // The host stops sending: eight seconds on, the curse is dropped.
            TestWorld.Run("arena stop");
            // With the run stopped, a single packet is sent by hand, carrying one curse, no run
            // object and a centre inside the arena.
            GauntletCurses.Send(new[] { Curse.Rain }, ZDOID.None, Inside);
            // At 7.5 seconds the single packet still holds the curse.
            TestWorld.Step(7.5f);
            Assert.True(CurseEffects.Has(Curse.Rain));
            // Another second takes it past eight seconds with nothing new received, and the curse
            // lapses.
            TestWorld.Step(1f);
            Assert.False(CurseEffects.Has(Curse.Rain));
            Assert.Equal("", EnvMan.instance.m_forceEnv);
        }

        [Fact]
        public void WeatherCursesForceTheirWeatherAndLiftIt()
        {
            Wave("arena curse blizzard");
            // Blizzard forces the SnowStorm environment, which the environment manager reports as
            // freezing.
            Assert.Equal("SnowStorm", EnvMan.instance.m_forceEnv);
            Assert.True(EnvMan.instance.IsFreezing());

            TestWorld.Run("arena stop");
            TestWorld.Run("arena curse rain");
            TestWorld.Run("arena start");
            TestWorld.Run("arena skip");
            TestWorld.Step(0.5f);
            Assert.Equal("ThunderStorm", EnvMan.instance.m_forceEnv);
            SEMan seman = Player.m_localPlayer.GetSEMan();
            // RemoveStatusEffect returns true only when Wet was present, so it doubles as the
            // check that the rain soaked the player.
            Assert.True(seman.RemoveStatusEffect(SEMan.s_statusEffectWet));
            TestWorld.Step(0.1f);
            TestWorld.Run("arena stop");
            Assert.Equal("", EnvMan.instance.m_forceEnv);
            // After the stop the player carries no Wet status.
            Assert.False(seman.RemoveStatusEffect(SEMan.s_statusEffectWet));

            TestWorld.Run("arena curse dark");
            TestWorld.Run("arena start");
            TestWorld.Run("arena skip");
            TestWorld.Step(0.5f);
            EnvSetup dark = EnvMan.instance.GetCurrentEnvironment();
            // The Dark curse uses its own environment, which is always dark and has less daytime
            // light than Clear.
            Assert.Equal("ValhallaGauntlet_Blackout", dark.m_name);
            Assert.True(dark.m_alwaysDark);
            Assert.True(dark.m_lightIntensityDay < EnvMan.instance.GetEnv("Clear").m_lightIntensityDay);
        }

        [Fact]
        public void GaleBlowsTheWindAndPushesWhoeverStandsInIt()
        {
            Wave("arena curse gale");
            Player player = PlayerAt(Inside);
            // No input is given for that second, so any movement comes from the gale.
            TestWorld.Step(1f);
            Vector3 blown = player.transform.position - Inside;
            Vector3 wind = EnvMan.instance.GetWindDir();
            Assert.True(blown.magnitude > 0.5f, "blown " + blown);
            // A dot product above 0.8 means the player drifted within about 37 degrees of the wind
            // direction.
            Assert.True(Vector3.Dot(blown.normalized, wind) > 0.8f, "blown " + blown + " wind " + wind);
            // Wind intensity is held between half and full while the curse is on.
            Assert.InRange(EnvMan.instance.GetWindIntensity(), 0.5f, 1f);

            TestWorld.Run("arena stop");
            PlayerAt(Inside);
            TestWorld.Step(1f);
            Assert.True(Vector3.Distance(player.transform.position, Inside) < 0.1f);
            // Once stopped, the wind intensity is back to the current environment's own maximum.
            Assert.Equal(EnvMan.instance.GetCurrentEnvironment().m_windMax, EnvMan.instance.GetWindIntensity());
        }

        /// <summary>The highest the player gets in a jump from the spot, and the health it costs.</summary>
        private static float Jump(Player player, out float hurt)
        {
            PlayerAt(Inside);
            // The top starts at the spot's height, so the return value is the height gained.
            float health = player.GetHealth(), top = Inside.y;
            player.PressJump();
            // Time is counted in frames: at least half a second passes, so the frames before
            // takeoff can't end the loop, and then it runs until the player lands or eight seconds
            // go by.
            for (float t = 0f; t < 8f && (t < 0.5f || !player.IsOnGround()); t += TestWorld.Frame)
            {
                TestWorld.Step(TestWorld.Frame);
                top = Mathf.Max(top, player.transform.position.y);
            }
            // A short wait after landing lets any fall damage apply before health is read.
            TestWorld.Step(0.2f);
            hurt = health - player.GetHealth();
            return top - Inside.y;
        }

        [Fact]
        public void MoonGravityJumpsHighAndSparesTheFall()
        {
            Wave("arena curse moon");
            Player player = Player.m_localPlayer;
            float high = Jump(player, out float hurt);
            // Under moon gravity a jump rises more than 6 metres, and the landing costs no health.
            Assert.True(high > 6f, "jumped " + high);
            Assert.Equal(0f, hurt);

            TestWorld.Run("arena stop");
            // Without the curse the same jump reaches less than half that height.
            Assert.True(Jump(player, out _) < high / 2f);
        }

        [Fact]
        public void IceRinkSlowsThePushAndTakesTheFriction()
        {
            Wave("arena curse ice");
            Player player = PlayerAt(Inside);
            player.SetInput(Vector3.right);
            TestWorld.Step(0.5f);
            // This is the speed after half a second of walking on ice, kept for the comparisons
            // below.
            float iced = player.m_body.linearVelocity.magnitude;
            Assert.Equal(0f, player.m_collider.material.dynamicFriction);
            // With Minimum combining, contact friction is the lower of the two materials', so the
            // player's zero friction wins over any floor.
            Assert.Equal(PhysicsMaterialCombine.Minimum, player.m_collider.material.frictionCombine);
            player.SetInput(Vector3.zero);
            TestWorld.Step(0.3f);
            // After 0.3 seconds with no input the player still moves at more than half the speed
            // it had.
            Assert.True(player.m_body.linearVelocity.magnitude > iced / 2f, "it slides on");

            TestWorld.Run("arena stop");
            player = PlayerAt(Inside);
            player.SetInput(Vector3.right);
            TestWorld.Step(0.5f);
            // Walking without the curse is more than three times as fast after the same half
            // second; for example, 1 on ice against 3.5 plain.
            Assert.True(iced < player.m_body.linearVelocity.magnitude / 3f, iced + " on ice");
        }

        [Fact]
        public void MirrorFlipsTheCameraOnlyInTheCursedArea()
        {
            Wave("arena curse mirror");
            // The flip is done by a MirrorView component on the game camera, enabled while the
            // curse applies.
            MirrorView mirror = GameCamera.instance.m_camera.GetComponent<MirrorView>();
            Assert.True(mirror && mirror.enabled);
            // Sixty metres back is outside the cursed area, and PlayerAt's short step lets the
            // camera notice.
            PlayerAt(Inside + Vector3.back * 60f);
            Assert.False(mirror.enabled);
            PlayerAt(Inside);
            Assert.True(mirror.enabled);
            TestWorld.Run("arena stop");
            // Stopping the run turns the flip off even with the player inside.
            Assert.False(mirror.enabled);
        }

        [Fact]
        public void DrunkSwervesTheWalk()
        {
            Wave("arena curse drunk");
            Player player = Sturdy(PlayerAt(Inside));
            player.SetInput(Vector3.right);
            float swerve = 0f;
            // Three seconds, so the swerve's slow sine has swung away from zero whenever they start.
            for (int i = 0; i < 90; i++)
            {
                TestWorld.Step(TestWorld.Frame);
                // The angle between the actual move direction and the +x input is tracked, keeping
                // the largest seen.
                swerve = Mathf.Max(swerve, Vector3.Angle(player.m_moveDir, Vector3.right));
            }
            // The swerve has to be noticeable, at least 5 degrees, but never more than 75 degrees
            // off the input.
            Assert.InRange(swerve, 5f, 75f);
        }

        [Fact]
        public void HiccupsJumpWithAHic()
        {
            Wave("arena curse hiccups");
            Player player = PlayerAt(Inside);
            // StepUntil advances time until the condition holds or 7.5 seconds pass, and returns
            // what was printed meanwhile; an upward speed over 2 is the hiccup jump.
            string printed = TestWorld.StepUntil(() => player.m_body.linearVelocity.y > 2f, 7.5f);
            Assert.Contains("[message] *hic*", printed);
            Assert.True(player.m_body.linearVelocity.y > 2f);
        }

        [Fact]
        public void ButterfingersDropsTheWeaponInHand()
        {
            Wave("arena curse butterfingers");
            Player player = Sturdy(PlayerAt(Inside));
            GameObject prefab = ObjectDB.instance.GetItemPrefab("Club");
            // The prefab's item data is cloned so the prefab itself is not changed, and the drop
            // prefab is set so the item can be dropped into the world.
            ItemDrop.ItemData club = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
            club.m_dropPrefab = prefab;
            player.GetInventory().AddItem(club);
            player.EquipItem(club);

            // The check waits up to 12.5 seconds for the right hand to empty.
            string printed = TestWorld.StepUntil(() => player.GetRightItem() == null, 12.5f);
            // The message uses the item's localized name.
            Assert.Contains("[message] Butterfingers! You dropped your " + Localization.instance.Localize(club.m_shared.m_name) + ".", printed);
            // The empty inventory shows the club left the player and was not merely unequipped,
            // and the next line finds it lying in the world.
            Assert.Empty(player.GetInventory().GetAllItems());
            Assert.Contains(ItemDrop.s_instances, drop => drop.m_itemData.m_shared.m_name == club.m_shared.m_name);
        }

        [Fact]
        public void FloorIsLavaWarnsThenBurnsWhoeverStandsOnTheFloor()
        {
            Wave("arena curse lava");
            Player player = Sturdy(PlayerAt(Inside));
            // Lava comes in two stages: a warning within 25 seconds, then the burning floor within
            // 4 more.
            TestWorld.StepUntil(() => CurseEffects.LocalLava == CurseEffects.LavaState.Warning, 25f);
            Assert.Contains("The floor is getting hot...", TestWorld.Screen());
            TestWorld.StepUntil(() => CurseEffects.LocalLava == CurseEffects.LavaState.Lava, 4f);
            Assert.Contains("THE FLOOR IS LAVA! JUMP!", TestWorld.Screen());

            float health = player.GetHealth();
            // Only monsters standing on the ground are checked, and their health is saved in the
            // same order so the indexes match below.
            Character[] monsters = Monsters().Where(m => m.IsOnGround()).ToArray();
            float[] before = monsters.Select(m => m.GetHealth()).ToArray();
            TestWorld.Step(1f);
            Assert.True(player.GetHealth() < health, "the player burns");
            // At least one grounded monster must have burnt; one that is destroyed (Unity null) or
            // dead also counts.
            Assert.Contains(monsters.Select((m, i) => !m || m.IsDead() || m.GetHealth() < before[i]), burnt => burnt);
        }

        [Fact]
        public void VampireDrainsHealthAndHealsOnHits()
        {
            Wave("arena curse vampire");
            Player player = PlayerAt(Inside);
            float full = player.GetMaxHealth();
            // A second with the curse and no hits already lowers the player's health.
            TestWorld.Step(1f);
            Assert.True(player.GetHealth() < full, "drained");

            Character monster = Monsters().First(m => m.GetHealth() > 10f);
            // Health is set to 10 first, so the heal is not capped at the maximum.
            player.SetHealth(10f);
            monster.Damage(Hit(player, 10f));
            // A 10-point hit on a monster with more than 10 health heals 3.3, that is 0.33 of the
            // damage, checked to two decimals.
            Assert.Equal(10f + 3.3f, player.GetHealth(), 2);
        }

        [Fact]
        public void YeetPushesFourTimesAsHardAndLifts()
        {
            Wave("arena curse yeet");
            Player player = PlayerAt(Inside);
            // A monster's hit with no damage and a push of 10 is pushed four times as hard and
            // also lifts the player.
            player.Damage(Hit(Monsters().First(), 0f, 10f));
            float yeeted = player.m_pushForce.magnitude;
            Assert.True(player.m_body.linearVelocity.y > 2f);

            TestWorld.Run("arena stop");
            player = PlayerAt(Inside);
            // The uncursed comparison hit is one the player deals to itself, with the same push of
            // 10.
            player.Damage(Hit(player, 0f, 10f));
            // The cursed push is four times the plain one: for example, 40 against 10.
            Assert.Equal(yeeted, 4f * player.m_pushForce.magnitude, 3);
            Assert.Equal(0f, player.m_body.linearVelocity.y);
        }

        [Fact]
        public void GlassCannonDoublesTheDamageBothWays()
        {
            Wave("arena curse glass");
            Player player = Sturdy(PlayerAt(Inside));
            Character monster = Monsters().First(m => m.GetHealth() > 10f);
            float health = player.GetHealth(), monsterHealth = monster.GetHealth();
            player.Damage(Hit(monster, 3f));
            monster.Damage(Hit(player, 4f));
            // The monster's 3-point hit costs the player 6, and the player's 4-point hit costs the
            // monster 8.
            Assert.Equal(health - 6f, player.GetHealth(), 3);
            Assert.Equal(monsterHealth - 8f, monster.GetHealth(), 3);
        }

        [Fact]
        public void DeliciousDrawsEveryMonsterToTheBait()
        {
            string printed = Wave("arena bots 1", "arena curse delicious");
            Player player = Sturdy(PlayerAt(Inside));
            Character bot = Bot();
            // Either fighter can be the bait; the banner says which, so the bait is the player
            // when the player's name appears.
            Character bait = printed.Contains("[message] Stranger smells DELICIOUS!") ? player : bot;
            Assert.Contains("[message] " + bait.GetHoverName() + " smells DELICIOUS! Every monster wants a bite.", printed);

            // The other fighter stands right by a monster, the bait well away, and still the monster goes for the bait.
            Character monster = Monsters().First();
            (bait == player ? bot : player).transform.position = monster.transform.position + Vector3.right;
            // The bait is placed away from the monster that now stands beside the other fighter.
            bait.transform.position = Inside;
            TestWorld.Step(1f);
            // The screen text differs for the two cases: "YOU" for the player, the bot's name
            // otherwise.
            Assert.Contains(bait == player ? "YOU smell delicious" : "Astrid (bot) smells delicious", TestWorld.Screen());
            // The moved monster is appended so it is checked even if it is no longer listed as
            // alive, and each monster's AI must be targeting the bait.
            Assert.All(Monsters().Append(monster), m => Assert.Equal(bait, ((MonsterAI)m.GetBaseAI()).m_targetCreature));
        }

        [Fact]
        public void MusicalChairsSwapsTheFightersPlaces()
        {
            // Reading the plugin makes sure it is loaded, so the config entries exist before they
            // are read.
            _ = TestWorld.Plugin;
            float seconds = GauntletConfig.MusicalChairsSeconds.Value;
            // The swap interval is set to 10 seconds for this test and restored in the finally
            // block, even if an assert fails.
            GauntletConfig.MusicalChairsSeconds.Value = 10f;
            try
            {
                Wave("arena bots 1", "arena curse chairs");
                Player player = Sturdy(PlayerAt(Inside));
                Character bot = Bot();
                // A condition that is never true makes StepUntil run the full 8 seconds, long
                // enough to catch the countdown message.
                string printed = TestWorld.StepUntil(() => false, 8f);
                Assert.Contains("[message] Musical chairs in ", printed);
                PlayerAt(Inside);
                // The bot, which would come to the player's side to fight, is held well away until
                // the swap, so the two places it swaps are apart.
                printed = "";
                // Each frame, for up to 4 seconds, the bot is put back 12 metres to the side,
                // until it shows up within a metre of the player's spot, which is the swap.
                for (float t = 0f; t < 4f && Vector3.Distance(bot.transform.position, Inside) >= 1f; t += TestWorld.Frame)
                {
                    bot.transform.position = Inside + Vector3.right * 12f;
                    printed += TestWorld.Step(TestWorld.Frame);
                }
                Assert.Contains("[message] MUSICAL CHAIRS! Everyone swaps places!", printed);
                TestWorld.Step(1.5f);
                // After the swap the player has left its own spot for the bot's.
                Assert.True(Vector3.Distance(player.transform.position, Inside) > 3f, "the player went to the bot's place");
            }
            finally
            {
                GauntletConfig.MusicalChairsSeconds.Value = seconds;
            }
        }

        [Fact]
        public void HordeCursesTurnIntoMonsterTraits()
        {
            string printed = Wave("arena curse armored");
            Assert.Contains("[message] Monster traits: ", printed);
            Character monster = Monsters().First();
            Assert.Contains("[Armored]", monster.GetHoverName());
            float health = monster.GetHealth();
            monster.Damage(Hit(Player.m_localPlayer, 10f));
            // The Armored trait from the horde curse takes 30% off a hit: 10 damage becomes 7.
            Assert.Equal(health - 7f, monster.GetHealth(), 3);
        }

        // ---- the harpoon ----------------------------------------------------------------------

        [Fact]
        public void ChainPullsThePartnersTogetherDrawsTheLineAndComesOff()
        {
            string printed = Wave("arena bots 1", "arena chain");
            Assert.Contains("Wave 1: Meadows. HARPOONED!", printed);
            Assert.Contains("HARPOONED to Astrid (bot)", TestWorld.Screen());
            Player player = Sturdy(PlayerAt(Inside));
            Character bot = Bot();
            bot.transform.position = Inside + Vector3.right * 14f;
            TestWorld.Step(3f);
            // After 3 seconds the harpoon has pulled the pair from 14 metres to between 6 and 9.5
            // apart.
            Assert.InRange(Vector3.Distance(player.transform.position, bot.transform.position), 6f, 9.5f);
            // The pull acts on both ends, so the player moves toward the bot along +x too.
            Assert.True(player.transform.position.x > Inside.x + 1f, "the player is pulled along too");

            bot.transform.position = player.transform.position + Vector3.right * 5f;
            TestWorld.Step(TestWorld.Frame);
            // The chain is drawn by a single LineRenderer in the scene.
            LineRenderer line = Object.FindObjectsByType<LineRenderer>(FindObjectsSortMode.None).Single();
            Assert.True(line.enabled);
            Assert.Equal(16, line.positionCount);
            // The chain is drawn with 16 points, and the middle point (index 8) sits lower than
            // the end (index 0), so the line sags.
            Assert.True(line.GetPosition(8).y < line.GetPosition(0).y, "the chain sags");

            // Between waves the next wave's harpoon can be taken off again.
            TestWorld.Run("arena skip");
            Assert.False(GauntletChains.Any);
            TestWorld.Run("arena chain");
            // A harpoon set for wave 2 can be removed again before that wave starts, so wave 2
            // begins with no chain.
            Assert.Contains("Wave 2 is no longer harpooned.", TestWorld.Run("arena chain none"));
            TestWorld.Run("arena skip");
            TestWorld.Step(0.5f);
            Assert.False(GauntletChains.Any);
        }

        [Fact]
        public void ASwingingChainKnocksDownAMonster()
        {
            Wave("arena bots 1", "arena chain");
            Player player = Sturdy(PlayerAt(Inside));
            Character bot = Bot();
            bot.transform.position = Inside + Vector3.right * 7f;
            Character monster = Monsters().First();
            // The monster is placed 2 metres to the side and 1 metre ahead, near the chain
            // stretched toward the bot 7 metres away, so the player's forward walk swings the
            // chain into it.
            monster.transform.position = player.transform.position + new Vector3(2f, 0f, 1f);
            player.SetInput(Vector3.forward, true);
            // The monster's IsStaggering method is polled for up to 2 seconds, and the CLOTHESLINE
            // message must name both fighters.
            string printed = TestWorld.StepUntil(monster.IsStaggering, 2f);
            Assert.Contains("[message] CLOTHESLINE! Stranger and Astrid (bot) knocked down ", printed);
        }
    }
}
