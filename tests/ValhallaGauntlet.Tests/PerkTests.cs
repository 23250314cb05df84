/*
 * Issue: perks. A beaten wave gives each fighter picks and an offer, which `arena perks` lists and
 * `arena perk <n|name>` takes; the perk key opens the panel whose cards take a pick and Escape
 * closes it; `arena perk give` gives one on the host. Then the rules they rest on: the tier odds
 * from wave 1 to wave 20 and a boosted pick, the caps, and each perk's effect where the player
 * meets it, with the effects drawn.
 */
using System;
using System.Linq;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;
using ValhallaGauntlet.Run;
using ValhallaGauntlet.Ui;
using Xunit;
using Object = UnityEngine.Object;
using Random = System.Random;

namespace ValhallaGauntlet.Tests
{
    public class PerkTests
    {
        private static Player Me => Player.m_localPlayer;

        // ---- the jobs ------------------------------------------------------------------------------

        [Fact]
        public void ABeatenWaveOffersPicksThatTheConsoleTakes()
        {
            using var run = new ArenaRun("arena start");
            TestWorld.Run("arena skip");
            string beaten = "";
            // The player strikes down every monster of the wave as it comes, until the wave is won.
            for (float t = 0f; GauntletRun.Instance.Phase != RunPhase.Intermission && t < 60f; t += 0.5f)
            {
                KillTheWave();
                beaten += TestWorld.Step(0.5f);
            }

            Assert.Contains("Wave 1 beaten! 1 perk pick each.", beaten);
            string perks = TestWorld.Run("arena perks");
            Assert.Contains("Your perks: none. 1 perk pick to spend. Most health 25, stamina 50, eitr 0. On offer: 1) [", perks);
            Assert.Contains("3) [", perks);
            Perk second = (Perk)GauntletHud.Current.PerkOffer[1];

            string asked = TestWorld.Run("arena perk 2");

            Assert.Contains("Asked for " + GauntletPerks.Title(second, 1) + ".", asked);
            Assert.Contains("[message] " + GauntletPerks.Title(second, 1) + ": " + GauntletPerks.Effect(second, 1) + ".", asked);
            Assert.Contains("Your perks: " + GauntletPerks.Title(second, 1) + ". 0 perk picks to spend.", TestWorld.Run("arena perks"));
        }

        [Fact]
        public void ThePerkKeyOpensThePanelWhoseCardTakesAPickAndEscapeClosesIt()
        {
            using var run = new ArenaRun("arena start 3");
            int firstOffer = GauntletHud.Current.PerkOfferId;

            Press(KeyCode.P);

            Assert.True(PerkPanel.IsOpen);
            Assert.True(GUIManager.IsInputBlocked);
            Assert.Contains("Choose a perk", TestWorld.Screen());
            Assert.Contains("2 perk picks to spend. Perks last the rest of the run.", TestWorld.Screen());
            Assert.Contains(GauntletPerks.Title((Perk)GauntletHud.Current.PerkOffer[2], 1), TestWorld.Screen());
            Assert.Equal(3, TakeButtons().Length);

            TakeButtons()[0].onClick.Invoke();
            TestWorld.Step(TestWorld.Frame);

            // The host took the pick and rolled the next offer, and the open panel rebuilt for it.
            Assert.Equal(1, GauntletHud.Current.PerkSteps.Sum());
            Assert.NotEqual(firstOffer, GauntletHud.Current.PerkOfferId);
            Assert.True(PerkPanel.IsOpen);
            Assert.Contains("1 perk pick to spend. Perks last the rest of the run.", TestWorld.Screen());

            Press(KeyCode.Escape);

            Assert.False(PerkPanel.IsOpen);
            Assert.False(Menu.IsVisible());
            Assert.False(GUIManager.IsInputBlocked);
            Assert.DoesNotContain("Choose a perk", TestWorld.Screen());

            // The last pick taken, the panel closes itself, and the key then says why it won't open.
            Press(KeyCode.P);
            TakeButtons()[2].onClick.Invoke();
            TestWorld.Step(TestWorld.Frame);
            Assert.False(PerkPanel.IsOpen);
            Assert.Equal(2, GauntletHud.Current.PerkSteps.Sum());
            Assert.Contains("[message] No perk picks to spend. Every wave you beat earns one.", Press(KeyCode.P));
        }

        [Fact]
        public void GiveAddsAStepOnTheHostAndNamesThePerksWhenItDoesNotKnowOne()
        {
            Assert.Contains("Start a run first (arena start).", Begin("arena perk give hearty"));
            using var run = new ArenaRun("arena start");

            Assert.Contains("Hearty I (Common): +15 health.", TestWorld.Run("arena perk give hearty"));
            Assert.Contains("Your perks: Hearty I. 0 perk picks to spend. Most health 40,", TestWorld.Run("arena perks"));
            Assert.Contains("Give which perk? One of: Berserker, Thick Skin, Hearty, Deep Lungs,", TestWorld.Run("arena perk give nonsense"));
            Assert.Contains("Undying.", TestWorld.Run("arena perk give"));
            Assert.Contains("Jotunn's Blood I (Epic)", TestWorld.Run("arena perk give jotunns blood"));
            Assert.Contains("You have all the Jotunn's Blood you can take (I).", TestWorld.Run("arena perk give Jotunn's Blood"));
        }

        // ---- the rules the picks rest on -----------------------------------------------------------

        [Fact]
        public void PicksAreRefusedWithoutARunPicksOrAnOfferedCardAndDuringAWave()
        {
            Assert.Contains("No run is on near you.", Begin("arena perk 1"));
            using var run = new ArenaRun("arena start 3");
            var offer = GauntletHud.Current.PerkOffer.Select(p => GauntletPerks.Name((Perk)p)).ToArray();
            Perk absent = GauntletPerks.All.First(p => !GauntletHud.Current.PerkOffer.Contains((int)p));

            Assert.Contains("Pick 1 to 3, or one of: " + string.Join(", ", offer) + ".", TestWorld.Run("arena perk 4"));
            Assert.Contains("Pick 1 to 3, or one of:", TestWorld.Run("arena perk 0"));
            Assert.Contains("Pick 1 to 3, or one of:", TestWorld.Run("arena perk " + GauntletPerks.Name(absent)));
            Assert.Contains("Asked for " + offer[2] + " I.", TestWorld.Run("arena perk " + offer[2].ToUpperInvariant()));

            // In a wave the command refuses, and so does the host a card clicked as the wave began.
            TestWorld.Run("arena skip");
            Assert.Contains("1 perk pick to spend between waves.", TestWorld.Run("arena perk 1"));
            Assert.Contains("[message] Perks are picked between waves.", Capture(() => PerkPanel.Ask(GauntletHud.Current.PerkOfferId, 0)));
            Assert.Equal(1, GauntletHud.Current.PerkPicks);
        }

        [Fact]
        public void TierOddsMoveFromTheFirstToTheLateOnesByWaveTwentyAndABoostedPickRollsATierUp()
        {
            // Through the settings: with only legendaries late, wave 20 offers both legendaries first.
            _ = TestWorld.Plugin;
            string firstOdds = GauntletConfig.PerkTierOdds.Value, lateOdds = GauntletConfig.LatePerkTierOdds.Value;
            GauntletConfig.PerkTierOdds.Value = "1, 0, 0, 0";
            GauntletConfig.LatePerkTierOdds.Value = "0 0 0 1";
            try
            {
                using var run = new ArenaRun("arena start 20");
                Assert.Equal(new[] { (int)Perk.LokisTrick, (int)Perk.Undying }, GauntletHud.Current.PerkOffer.Take(2).OrderBy(p => p));
            }
            finally
            {
                GauntletConfig.PerkTierOdds.Value = firstOdds;
                GauntletConfig.LatePerkTierOdds.Value = lateOdds;
            }

            float[] first = { 35, 30, 25, 10 }, late = { 20, 30, 30, 20 };

            Assert.Equal(first, GauntletPerks.OddsFor(1, first, late));
            Assert.Equal(late, GauntletPerks.OddsFor(20, first, late));
            Assert.Equal(late, GauntletPerks.OddsFor(40, first, late));
            Assert.Equal(35f + (20f - 35f) * 9f / 19f, GauntletPerks.OddsFor(10, first, late)[0], 3);
            Assert.Equal(first, GauntletPerks.OddsFor(20, first, null));
            Assert.Equal(new float[] { 0, 35, 30, 35 }, GauntletPerks.Weights(first, true));

            // Only common odds give only commons; a boosted pick on them gives only rares.
            var rng = new Random(7);
            var dice = new PerkDice { Odds = new float[] { 1, 0, 0, 0 }, Rng = rng };
            var plain = new PerkSheet();
            plain.Grant(1, 0, dice);
            Assert.All(plain.Offer, p => Assert.Equal(PerkTier.Common, GauntletPerks.Tier(p)));
            var boosted = new PerkSheet();
            boosted.Grant(0, 1, dice);
            Assert.True(boosted.OfferBoosted);
            Assert.All(boosted.Offer, p => Assert.Equal(PerkTier.Rare, GauntletPerks.Tier(p)));

            // A tier with nothing left in the pool gives way to the others.
            Assert.Equal(PerkTier.Epic, GauntletPerks.RollTier(new float[] { 0, 0, 0, 1 }, false, new[] { Perk.Yeeter }, rng));
            Assert.True(GauntletPerks.TryParseOdds("35, 30 / 25;10%", out float[] parsed) && parsed[3] == 10f);
            Assert.False(GauntletPerks.TryParseOdds("0 0 0 0", out _));
            Assert.False(GauntletPerks.TryParseOdds("1 2 3", out _));
        }

        [Fact]
        public void EachPerkStopsAtItsCapAndEitrWellWaitsForTheMistlands()
        {
            var sheet = new PerkSheet();
            foreach (Perk perk in GauntletPerks.All)
            {
                for (int i = 0; i < GauntletPerks.Cap(perk); i++)
                {
                    Assert.True(sheet.Give(perk));
                }

                Assert.False(sheet.Give(perk));
            }

            Assert.Equal(5, GauntletPerks.Cap(Perk.Berserker));
            Assert.Equal(1, GauntletPerks.Cap(Perk.JotunnsBlood));
            Assert.Equal(3, GauntletPerks.Cap(Perk.LokisTrick));

            // Capped perks and, below tier 5, Eitr Well are never offered; nothing left, no offer.
            var rng = new Random(3);
            sheet.Clear();
            foreach (Perk perk in GauntletPerks.All.Where(p => p != Perk.Mending && p != Perk.EitrWell))
            {
                while (sheet.Give(perk))
                {
                }
            }

            sheet.Grant(2, 0, new PerkDice { Tier = 4, Rng = rng });
            Assert.Equal(new[] { Perk.Mending }, sheet.Offer);
            int stale = sheet.OfferId;
            sheet.Give(Perk.Mending);
            sheet.Give(Perk.Mending);
            sheet.Give(Perk.Mending);
            Assert.False(sheet.Take(stale, 0, new PerkDice { Tier = 4, Rng = rng }, out _));
            sheet.Roll(new PerkDice { Tier = 4, Rng = rng });
            Assert.Empty(sheet.Offer);
            Assert.Equal(0, sheet.OfferId);
            sheet.Roll(new PerkDice { Tier = 5, Rng = rng });
            Assert.Equal(new[] { Perk.EitrWell }, sheet.Offer);
            Assert.False(sheet.Take(sheet.OfferId + 1, 0, new PerkDice { Tier = 5, Rng = rng }, out _));
            Assert.True(sheet.Take(sheet.OfferId, 0, new PerkDice { Tier = 5, Rng = rng }, out Perk taken));
            Assert.Equal(Perk.EitrWell, taken);
            Assert.Equal(1, sheet.Picks);
        }

        // ---- each perk's effect ------------------------------------------------------------------

        [Fact]
        public void BodyPerksGrowPoolsStaminaSpeedSizeAndJumpsAndWolfPackBringsAWolf()
        {
            using var run = new ArenaRun("arena start");
            float jog = Me.GetJogSpeedFactor(), sprint = Me.GetRunSpeedFactor();
            Give("hearty", 2);
            Give("deep lungs");
            Give("eitr well");
            Give("second wind", 3);
            Give("featherweight", 2);
            Give("fleet-footed", 2);
            Give("jotunn's blood");
            Give("valkyrie wings");
            Give("mending", 3);
            Give("wolf pack");
            TestWorld.Step(0.6f);

            // Pools: 25 + 2 × 15 + 50 health, 50 + 15 stamina, 25 eitr.
            Assert.Equal(105f, Me.GetMaxHealth(), 3);
            Assert.Equal(65f, Me.GetMaxStamina(), 3);
            Assert.Equal(25f, Me.GetMaxEitr(), 3);
            // Jotunn's Blood: 30% bigger through its synced key, 8% slower; Fleet-footed 2: 10% faster.
            Assert.Equal(1, Me.m_nview.GetZDO().GetInt("ValhallaGauntlet.Giant".GetStableHashCode()));
            Assert.Equal(1.3f, Me.transform.localScale.x, 3);
            Assert.Equal(jog * 1.1f * 0.92f, Me.GetJogSpeedFactor(), 4);
            Assert.Equal(sprint * 1.1f * 0.92f, Me.GetRunSpeedFactor(), 4);

            // Featherweight 2 takes a fifth off every cost; Second Wind 3 brings stamina back 60% faster.
            float full = Me.GetStamina();
            Me.UseStamina(40f);
            Assert.Equal(full - 32f, Me.GetStamina(), 3);
            TestWorld.Step(1.1f);
            float before = Me.GetStamina();
            TestWorld.Step(1f);
            Assert.Equal(6f * 1.6f, Me.GetStamina() - before, 1);

            // Mending 3 heals 3 a second.
            Me.SetHealth(50f);
            TestWorld.StepUntil(() => Me.GetHealth() > 50f, 1.2f);
            Assert.Equal(53f, Me.GetHealth(), 3);

            // Valkyrie Wings 1: one more jump in the air, for Featherweight's cheaper stamina.
            Assert.True(Me.IsOnGround());
            Me.PressJump();
            TestWorld.Step(0.3f);
            float falling = Me.GetVelocity().y, stamina = Me.GetStamina();
            Me.PressJump();
            TestWorld.Step(TestWorld.Frame);
            Assert.False(Me.IsOnGround());
            Assert.True(Me.GetVelocity().y > falling + 2f);
            Assert.Equal(stamina - 8f, Me.GetStamina(), 3);
            TestWorld.Step(0.2f);
            falling = Me.GetVelocity().y;
            Me.PressJump();
            TestWorld.Step(TestWorld.Frame);
            Assert.True(Me.GetVelocity().y < falling);

            // Wolf Pack 1: a tame wolf, named for the player, comes with the wave on the players'
            // side and, with no monster left, follows the player.
            TestWorld.Run("arena skip");
            Character wolf = Character.GetAllCharacters().Single(c => c.GetHoverName() == "Stranger's wolf");
            Assert.True(wolf.IsTamed());
            Assert.NotEqual(0, GauntletRun.AllyOf(wolf));
            Assert.False(BaseAI.IsEnemy(wolf, Me));
            TestWorld.StepUntil(() =>
            {
                KillTheWave();
                return Vector3.Distance(wolf.transform.position, Me.transform.position) < 3.5f;
            }, 4f);
            Assert.True(Vector3.Distance(wolf.transform.position, Me.transform.position) < 3.5f);
        }

        [Fact]
        public void StrikePerksAddDamageElementsAndLifeToThePlayersHits()
        {
            using var run = new ArenaRun("arena start");
            Give("berserker", 2);
            Give("executioner");
            Give("frostbite");
            Give("venom");
            Give("firebrand");
            Give("bloodthirst", 2);
            Character[] boars = WaveWithBoars(new Vector3(-3f, 0f, 3f), new Vector3(3f, 0f, 3f));
            boars[1].SetHealth(250f);
            Me.SetHealth(10f);

            // 10 × 1.2 = 12, then 15% frost, 25% poison and 20% fire of it on top: 19.2; 8% of 12 heals.
            Strike(boars[0], 10f);
            Assert.Equal(1000f - 19.2f, boars[0].GetHealth(), 2);
            Assert.Equal(10.96f, Me.GetHealth(), 2);
            // Under 30% health Executioner adds 30%: 10 × 1.5 = 15, and 24 with the elements.
            Strike(boars[1], 10f);
            Assert.Equal(250f - 24f, boars[1].GetHealth(), 2);
            // Someone else's hit, and a tick of the player's poison, take none of it.
            var other = new HitData();
            other.m_damage.m_damage = 10f;
            other.SetAttacker(boars[1]);
            boars[0].Damage(other);
            var tick = new HitData { m_hitType = HitData.HitType.Poisoned };
            tick.m_damage.m_poison = 10f;
            tick.SetAttacker(Me);
            boars[0].Damage(tick);
            Assert.Equal(1000f - 39.2f, boars[0].GetHealth(), 2);
        }

        [Fact]
        public void ProcPerksChainLightningThrowCharmAndSplitArrows()
        {
            using var run = new ArenaRun("arena start");
            Give("chain lightning");
            Give("yeeter", 3);
            Give("loki's trick", 3);
            Give("splitting shot");
            Character[] boars = WaveWithBoars(new Vector3(0f, 0f, 2f), new Vector3(3f, 0f, 4f), new Vector3(6f, 0f, 6f));
            Place(boars[0], new Vector3(0f, 0f, 2f));
            Place(boars[1], new Vector3(3f, 0f, 4f));
            Place(boars[2], new Vector3(6f, 0f, 6f));

            // Chain Lightning 1 jumps twice, each for 30% of the hit.
            string said = Capture(() => Strike(boars[0], 10f));
            Assert.Equal(997f, boars[1].GetHealth(), 2);
            Assert.Equal(997f, boars[2].GetHealth(), 2);
            Assert.Equal(2, Drawn("GauntletArc"));

            // Yeeter 3 throws 60% of hits into the air; Loki's Trick 3 charms 15% of them.
            int thrown = 0;
            for (int i = 0; i < 200 && (thrown == 0 || !boars.Any(b => b.IsTamed())); i++)
            {
                // A charmed monster is no longer the arena's, so the next untamed one is struck.
                Character boar = boars.First(b => !b.IsTamed());
                said += Capture(() => Strike(boar, 1f));
                thrown += boar.GetVelocity().y > 8f ? 1 : 0;
            }

            Assert.True(thrown > 0);
            Assert.Contains("Loki's Trick! The Boar fights for you for 10 seconds.", said);
            // The hearts of taming show twice for each charm: the game's own, and the perk's.
            Assert.Equal(2 * boars.Count(b => b.IsTamed()), Drawn("fx_creature_tamed(Clone)"));

            // Splitting Shot 1: one arrow becomes three.
            ItemDrop.ItemData bow = Item("Bow"), arrows = Item("ArrowWood");
            Me.GetInventory().AddItem(bow);
            Me.EquipItem(bow);
            arrows.m_stack = 10;
            Me.GetInventory().AddItem(arrows);
            int flying = Drawn<Projectile>();
            Me.StartAttack(boars[1], false);
            Assert.Equal(flying + 3, Drawn<Projectile>());
        }

        [Fact]
        public void DefencePerksReflectSoftenSurviveAndSlam()
        {
            using var run = new ArenaRun("arena start");
            Give("thorns", 2);
            Give("thick skin", 3);
            Give("undying");
            Character[] boars = WaveWithBoars(new Vector3(0f, 0f, 2f), new Vector3(2f, 0f, 1f));
            Me.SetHealth(25f);

            // Thorns 2 sends 40% of the bite back; Thick Skin 3 takes 24% off it.
            Bite(boars[0], 10f);
            Assert.Equal(996f, boars[0].GetHealth(), 2);
            Assert.Equal(25f - 7.6f, Me.GetHealth(), 2);
            // A burning tick is neither sent back nor softened.
            Bite(boars[0], 5f, HitData.HitType.Burning);
            Assert.Equal(996f, boars[0].GetHealth(), 2);
            Assert.Equal(25f - 12.6f, Me.GetHealth(), 2);

            // Undying: a killing blow leaves 1 health, and the next two seconds nothing hurts.
            string saved = Capture(() => Bite(boars[0], 50f));
            Assert.Equal(1f, Me.GetHealth(), 3);
            Assert.Contains("[message] Undying! The valkyries aren't taking you yet.", saved);
            Assert.Equal(1, Drawn("fx_GP_Bonemass(Clone)"));
            Bite(boars[0], 50f);
            Assert.Equal(1f, Me.GetHealth(), 3);
            Assert.False(Me.IsDead());

            // Shield Slam 1: a parry hits every monster within 4.5 m for 40% of the parried hit.
            TestWorld.Step(2.1f);
            Give("shield slam");
            Me.SetHealth(Me.GetMaxHealth());
            ItemDrop.ItemData shield = Item("ShieldWood");
            Me.GetInventory().AddItem(shield);
            Me.EquipItem(shield);
            Place(boars[0], new Vector3(0f, 0f, 2f));
            Place(boars[1], new Vector3(2f, 0f, 3f));
            Me.LookAt(boars[0].transform.position);
            float[] before = boars.Select(b => b.GetHealth()).ToArray();
            Me.SetInput(Vector3.zero, block: true);
            TestWorld.Step(0.1f);
            Bite(boars[0], 20f);
            Me.SetInput(Vector3.zero);
            // The parried hit is 20 less Thick Skin's 24%.
            Assert.Equal(before[1] - 20f * 0.76f * 0.4f, boars[1].GetHealth(), 2);
            Assert.Equal(1, Drawn("GauntletRing"));
            Assert.Equal(1, Drawn("fx_stagbreaker(Clone)"));
        }

        [Fact]
        public void KillPerksBlastAndCryAndJotunnsBloodReachesFurther()
        {
            using var run = new ArenaRun("arena start");
            Give("corpse blast");
            Give("battle cry");
            Character[] boars = WaveWithBoars(new Vector3(1.5f, 0f, 2f), new Vector3(-1.5f, 0f, 6f));
            // The kill is one of the wave's own monsters; monsters that strayed in earn no kill.
            Character victim = Character.GetAllCharacters().First(c => PerkStrikes.IsArenaMonster(c) && !GauntletSpawner.IsJoined(c));

            // Corpse Blast 1: the kill bursts for a quarter of its health on monsters within 4 m.
            Place(victim, new Vector3(0f, 0f, 2f));
            Place(boars[0], new Vector3(1.5f, 0f, 2f));
            Place(boars[1], new Vector3(-1.5f, 0f, 8f));
            victim.SetMaxHealth(400f);
            victim.SetHealth(400f);
            TestWorld.Step(TestWorld.Frame);
            Me.UseStamina(30f);
            float stamina = Me.GetStamina();
            string killed = Capture(() =>
            {
                Strike(victim, 1000f);
                TestWorld.Step(TestWorld.Frame);
            });
            Assert.True(victim.IsDead());
            Assert.Equal(900f, boars[0].GetHealth(), 2);
            Assert.Equal(1000f, boars[1].GetHealth(), 2);
            Assert.Equal(1, Drawn("vfx_fireball_hit(Clone)"));

            // Battle Cry 1: the kill gives 20 stamina and 10% more damage for a while.
            Assert.Equal(stamina + 20f, Me.GetStamina(), 2);
            Assert.Contains("[message] Battle Cry! +10% damage for a few seconds.", killed);
            Assert.Equal(1, Drawn("fx_GP_Eikthyr(Clone)"));
            Strike(boars[1], 10f);
            Assert.Equal(989f, boars[1].GetHealth(), 2);

            // Jotunn's Blood: a swing that falls short reaches once the player is a giant.
            Me.SetInput(Vector3.zero);
            Place(boars[1], new Vector3(0f, 0f, 2f));
            Me.LookAt(boars[1].transform.position);
            Me.StartAttack(boars[1], false);
            Assert.Equal(989f, boars[1].GetHealth(), 2);
            Give("jotunn's blood");
            TestWorld.Step(0.7f);
            Place(boars[1], new Vector3(0f, 0f, 2f));
            Me.LookAt(boars[1].transform.position);
            Me.StartAttack(boars[1], false);
            Assert.True(boars[1].GetHealth() < 989f);
        }

        // ---- helpers -----------------------------------------------------------------------------

        /// <summary>A run started at the console in a new world with a built arena; stopped at the end.</summary>
        private sealed class ArenaRun : IDisposable
        {
            public ArenaRun(string start) => Assert.Contains("Run started", Begin(start));

            public void Dispose() => TestWorld.Run("arena stop");
        }

        /// <summary>A new world with a built arena, then a console line; what the line printed.</summary>
        private static string Begin(string line)
        {
            TestWorld.Start();
            TestWorld.Run("arena build");
            return TestWorld.Run(line);
        }

        private static void Give(string perk, int steps = 1)
        {
            for (int i = 0; i < steps; i++)
            {
                TestWorld.Run("arena perk give " + perk);
            }
        }

        /// <summary>
        /// Starts the wave with the player in the middle of the arena, and lets boars (which have no
        /// attack) wander in at the given offsets, where the run takes them up as monsters of the wave.
        /// </summary>
        private static Character[] WaveWithBoars(params Vector3[] offsets)
        {
            TestWorld.Run("arena skip");
            Me.transform.SetPositionAndRotation(Middle, Quaternion.identity);
            Character[] boars = offsets.Select(o => Object.Instantiate(ZNetScene.instance.GetPrefab("Boar"), Middle + o, Quaternion.identity)
                .GetComponent<Character>()).ToArray();
            TestWorld.Step(1.1f);
            Assert.All(boars, b => Assert.True(PerkStrikes.IsArenaMonster(b)));
            foreach (Character boar in boars)
            {
                boar.SetMaxHealth(1000f);
                boar.SetHealth(1000f);
            }

            Me.transform.SetPositionAndRotation(Middle, Quaternion.identity);
            return boars;
        }

        private static Vector3 Middle => ArenaSite.Find(Me.transform.position).Center;

        private static void Place(Character c, Vector3 offset) => c.transform.position = Me.transform.position + offset;

        /// <summary>The player's hit on a character, as a swing of theirs delivers it.</summary>
        private static void Strike(Character target, float damage)
        {
            var hit = new HitData { m_hitType = HitData.HitType.PlayerHit, m_point = target.GetCenterPoint() };
            hit.m_dir = (target.transform.position - Me.transform.position).normalized;
            hit.m_damage.m_damage = damage;
            hit.SetAttacker(Me);
            target.Damage(hit);
        }

        /// <summary>The player strikes down every monster of the wave that is out.</summary>
        private static void KillTheWave()
        {
            foreach (Character monster in Character.GetAllCharacters().Where(PerkStrikes.IsArenaMonster).ToList())
            {
                Strike(monster, 1e5f);
            }
        }

        /// <summary>A monster's hit on the player.</summary>
        private static void Bite(Character monster, float damage, HitData.HitType type = HitData.HitType.EnemyHit)
        {
            var hit = new HitData { m_hitType = type, m_point = Me.GetCenterPoint() };
            hit.m_dir = (Me.transform.position - monster.transform.position).normalized;
            hit.m_damage.m_damage = damage;
            hit.SetAttacker(monster);
            Me.Damage(hit);
        }

        private static ItemDrop.ItemData Item(string name)
        {
            GameObject prefab = ObjectDB.instance.GetItemPrefab(name);
            ItemDrop.ItemData item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
            item.m_dropPrefab = prefab;
            return item;
        }

        /// <summary>How many objects of the name are in the scene.</summary>
        private static int Drawn(string name) => Object.FindObjectsByType<Transform>(FindObjectsSortMode.None).Count(t => t.name == name);

        private static int Drawn<T>() where T : Object => Object.FindObjectsByType<T>(FindObjectsSortMode.None).Length;

        private static string Capture(Action act)
        {
            TestWorld.Capture(() =>
            {
                act();
                return 0;
            }, out string printed);
            return printed;
        }

        /// <summary>Presses a key for a frame; what was printed.</summary>
        private static string Press(KeyCode key)
        {
            ZInput.PressKey(key);
            return TestWorld.Step(TestWorld.Frame);
        }

        private static Button[] TakeButtons() => Object.FindObjectsByType<Button>(FindObjectsSortMode.None)
            .Where(b => b.GetComponentsInChildren<Text>().Any(t => t.text == "Take it")).ToArray();
    }
}
