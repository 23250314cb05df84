/*
 * Runs one arena run on the host from start to score. StartRun checks the world, picks the arena
 * and everyone standing in it, stocks the armory and opens the first intermission. Update then
 * drives a state machine from Intermission to Spawning to Fighting and, through NextRound, back to
 * Intermission. A once-a-second maintenance pass alongside it tracks fighters, counts kills,
 * leashes monsters and re-sends chains, curses, traps and the HUD. Between waves, RollNextWave
 * settles the harpoon, traps, curses and the curse challenge, and BeginWave puts them in force.
 * Everything the run owns carries runId, so SweepOrphans can clear other runs' leftovers; End
 * scores the run against the record on the arena's table, and ResetState returns every field to
 * Idle.
 */
using System.Collections.Generic;
using System.Linq;
using ValhallaGauntlet.Armory;
using ValhallaGauntlet.Arena;
using ValhallaGauntlet.Bots;
using ValhallaGauntlet.Ui;
using ValhallaGauntlet.Waves;
using Jotunn.Managers;
using UnityEngine;
using Random = System.Random;
using static ValhallaGauntlet.Arena.ArenaProps;
using static ValhallaGauntlet.Armory.ArmoryCatalog;

namespace ValhallaGauntlet.Run
{
    /// <summary>
    /// The activity: where the run stands, teleporting fighters between the armory and the pit,
    /// spawning the waves, handing out spoils and keeping score.
    ///
    /// The run exists only on the server, and only on one with a player of its own: a dedicated
    /// server refuses to start one. Monsters are spawned by the server and tagged with the run's
    /// id; everything the players see - the HUD box, messages - is sent to them by RPC.
    /// </summary>
    internal class GauntletRun : MonoBehaviour
    {
        /// <summary>
        /// Seconds between maintenance passes in Update. The per-pass counters (the fuling's
        /// seconds, a monster's outside and ownerless seconds, the musical chairs clock, the
        /// empty-arena seconds, the curse resend timer) each step by one per pass, so they only
        /// count seconds while this stays 1.
        /// </summary>
        private const float MaintenanceInterval = 1f;
        /// <summary>
        /// A player's teleport that hasn't landed is sent again this long after the previous send;
        /// see KeepSending.
        /// </summary>
        private const float TeleportRetrySeconds = 2.5f;
        /// <summary>
        /// A teleport still not landed this long after it was first sent is dropped with a warning.
        /// </summary>
        private const float TeleportGiveUpSeconds = 20f;
        /// <summary>
        /// A fighter within this horizontal distance of the destination counts as arrived, even
        /// without the armory check.
        /// </summary>
        private const float TeleportArrivedDistance = 4f;
        /// <summary>
        /// Seconds between sweeps for monsters, wolves and bots left over from other runs. The
        /// sweep runs whether or not a run is on.
        /// </summary>
        private const float SweepInterval = 10f;
        /// <summary>
        /// When the intermission timer drops to this many seconds, the coming wave is announced
        /// once, with the gate warning.
        /// </summary>
        private const float WarningSeconds = 10f;
        /// <summary>
        /// Maintenance passes a tracked monster may go without any owner before it's destroyed and,
        /// if it's one of the wave's own, queued again.
        /// </summary>
        private const float StuckSeconds = 20f;
        /// <summary>
        /// Maintenance passes a tracked monster may spend beyond the arena plus LeashMargin before
        /// it's destroyed and re-queued.
        /// </summary>
        private const float OutsideSeconds = 5f;
        /// <summary>
        /// A wipe within this many seconds of a fighter's death is announced as the arena claiming
        /// the fighters, not as everyone leaving.
        /// </summary>
        private const float RecentDeathSeconds = 30f;
        /// <summary>
        /// While chained, the chains are sent again at this interval even if none broke.
        /// </summary>
        private const float ChainResendSeconds = 5f;
        /// <summary>
        /// Active curses are sent again at this interval, so monsters that spawned since the last
        /// send get them too.
        /// </summary>
        private const float CurseResendSeconds = 2f;
        /// <summary>
        /// Musical chairs warns when its clock reaches this many seconds; WarnEmptyArena reuses the
        /// value for its last call.
        /// </summary>
        private const float SwapWarningSeconds = 5f;
        /// <summary>
        /// Shortest gap between two groups of a wave, however fast the previous one dies; also the
        /// floor under the configured GroupInterval.
        /// </summary>
        private const float MinGroupGap = 4f;
        /// <summary>
        /// How many monsters of one group share a pen before the next pen is used: a group of 10
        /// with 3 open pens puts 4, 4 and 2 into three consecutive pens.
        /// </summary>
        private const int PerPen = 4;
        /// <summary>
        /// Meters past the arena's edge a monster may wander before it starts counting
        /// OutsideSeconds; a reported burst must also lie within this margin.
        /// </summary>
        private const float LeashMargin = 6f;
        /// <summary>
        /// Extra reach around the arena for joining a run at its start and for counting as a voter
        /// in the curse challenge.
        /// </summary>
        private const float JoinMargin = 15f;

        /// <summary>
        /// Set in Awake; the static RPC handler and Preview reach the run through it.
        /// </summary>
        public static GauntletRun Instance { get; private set; }

        /// <summary>Where the run stands.</summary>
        public RunPhase Phase { get; private set; }

        /// <summary>The wave coming up, or being fought. The first wave is 1.</summary>
        public int Wave { get; private set; }

        /// <summary>What is spawning for <see cref="Wave"/> and for how many fighters.</summary>
        public WavePlan CurrentPlan { get; private set; }

        /// <summary>Seconds left of the intermission before the wave starts.</summary>
        public float PhaseTimer { get; private set; }

        /// <summary>
        /// Counts monsters of the wave's own that disappeared from the world while tracked; strays
        /// that joined, and monsters removed by the leash or by DespawnAll, aren't counted.
        /// </summary>
        public int Kills { get; private set; }

        /// <summary>
        /// True while no spawn pen is inside the host's active area: spawning and the fuling clock
        /// stop until one is.
        /// </summary>
        public bool Paused { get; private set; }

        /// <summary>True once the run is on, whatever is happening within it.</summary>
        public bool IsActive => Phase != RunPhase.Idle;

        /// <summary>
        /// The wave's monsters still alive: spawned and not yet killed or despawned. Strays that
        /// joined the wave aren't counted.
        /// </summary>
        public int AliveCount
        {
            // A stray that joined has no spawn order, so it's subtracted here; the joined monsters
            // are still in mobs and still leashed and kept hostile.
            get { int joined = 0; foreach (var m in mobs) if (m.Joined) joined++; return mobs.Count - joined; }
        }

        /// <summary>
        /// Orders not yet spawned, including monsters re-queued after straying or losing their
        /// owner.
        /// </summary>
        public int QueuedCount => queue.Count;

        /// <summary>Bots in the next run, one gear station each.</summary>
        public int BotCount { get; private set; }

        /// <summary>What the run's spawns and spoils are scaled to.</summary>
        public Difficulty Difficulty { get; private set; }

        /// <summary>The next wave's curses, once rolled: the wave coming up in the intermission, or the one being fought.</summary>
        public IReadOnlyList<Curse> NextCurses => nextCurses;

        /// <summary>The curses on the wave being fought.</summary>
        public IReadOnlyList<Curse> ActiveCurses => activeCurses;

        /// <summary>Whether the fighters are chained together this wave.</summary>
        public bool Chained => chains.Count > 0;

        /// <summary>Whether the fighters are chained for the next wave, once rolled.</summary>
        public bool HarpoonNext => harpoonNext;

        /// <summary>
        /// The run's players and bots in station order: a fighter's index when added is its
        /// Station. Fighters stay in the list for the whole run, even after leaving or dying.
        /// </summary>
        private readonly List<Fighter> fighters = new List<Fighter>();
        /// <summary>
        /// Every monster this run tracks, the wave's own and adopted strays alike; Maintain walks
        /// it once per pass.
        /// </summary>
        private readonly List<Mob> mobs = new List<Mob>();
        /// <summary>
        /// The current wave's spawn orders not yet spawned; SpawnGroup takes from the front and
        /// Maintain puts leashed monsters back at the end.
        /// </summary>
        private readonly Queue<SpawnOrder> queue = new Queue<SpawnOrder>();
        /// <summary>
        /// Scratch list refilled by GauntletPlayers.Collect before each use; its contents are only
        /// valid until the next Collect.
        /// </summary>
        private readonly List<GauntletPlayer> players = new List<GauntletPlayer>();
        /// <summary>
        /// Indices into the layout's spawn points that lie in the host's active area, rebuilt on
        /// every maintenance pass.
        /// </summary>
        private readonly List<int> openPens = new List<int>();
        /// <summary>
        /// Pairs of fighters' bodies chained together this wave; a pair is dropped once
        /// GauntletChains no longer reports it holding.
        /// </summary>
        private readonly List<(ZDOID, ZDOID)> chains = new List<(ZDOID, ZDOID)>();
        /// <summary>
        /// The coming wave's curses: rolled in the intermission, edited by the host, joined by an
        /// accepted challenge, and moved to activeCurses by StartCurses.
        /// </summary>
        private readonly List<Curse> nextCurses = new List<Curse>();
        /// <summary>
        /// The curses in force on the wave being fought; emptied by LiftCurses when the wave ends.
        /// </summary>
        private readonly List<Curse> activeCurses = new List<Curse>();
        /// <summary>
        /// Curses the host asked for outside an intermission; RollCurses adds them to the next roll
        /// and then clears them.
        /// </summary>
        private readonly List<Curse> forcedCurses = new List<Curse>();
        /// <summary>
        /// The next wave's traps during the intermission and the current wave's once ArmTraps has
        /// armed them.
        /// </summary>
        private readonly List<PlacedTrap> traps = new List<PlacedTrap>();
        /// <summary>
        /// Trap kinds the host asked for outside an intermission, handed to the next TrapPlan.Roll
        /// and then cleared.
        /// </summary>
        private readonly List<TrapKind> forcedTraps = new List<TrapKind>();
        // The traps last announced, so the list isn't re-announced at the start of every wave.
        // Cleared whenever the traps are.
        private string trapsAnnounced = "";
        /// <summary>
        /// One generator for every roll of the run; Preview uses its own, seeded by the wave
        /// number.
        /// </summary>
        private readonly Random rng = new Random();

        private float lastDeathTime = float.NegativeInfinity; // a wipe right after this is the arena killing you
        private readonly HashSet<int> announcedBosses = new HashSet<int>(); // which bosses in the wave have entered
        private int bossEntryPen = -1;                        // the pen the first boss came in from
        private ZDOID bait = ZDOID.None;                      // the fighter drawing every monster
        private string baitName = "";
        private readonly HashSet<Fighter> ready = new HashSet<Fighter>(); // who rang the bell for the coming wave
        private readonly CurseBallot curseBallot = new CurseBallot();     // who's in on the curse challenge
        private float fulingAt = -1f;                         // seconds into the wave the fuling appears; -1 none
        private ZDOID fuling = ZDOID.None;                    // the golden fuling this wave, if one came
        /// <summary>
        /// Explosive monsters spawned this wave, by id, with the order that made them.
        /// ReportMonsterBurst accepts one burst per id and takes its damage from the order's tier.
        /// </summary>
        private readonly Dictionary<ZDOID, SpawnOrder> explosiveSources = new Dictionary<ZDOID, SpawnOrder>();

        // Fighters' wolf-pack wolves, and the monsters they've Loki-charmed (id -> until when).
        private readonly List<ZDOID> allies = new List<ZDOID>();
        /// <summary>
        /// Charmed monsters' ids with the Time.time at which the charm ends; MaintainPerks un-tames
        /// them after that.
        /// </summary>
        private readonly Dictionary<ZDOID, float> charmed = new Dictionary<ZDOID, float>();

        /// <summary>
        /// Prefab looked up in ZNetScene for Wolf Pack; if it's missing, Wolf Pack spawns nothing.
        /// </summary>
        private const string WolfPrefab = "Wolf";
        /// <summary>
        /// Radius around the gate front within which each wolf is placed at random.
        /// </summary>
        private const float WolfScatter = 2.5f;
        /// <summary>
        /// Keeps the missing-wolf warning to one per session.
        /// </summary>
        private bool warnedNoWolf;

        /// <summary>
        /// Set by 'arena curse none' outside an intermission: the next RollCurses skips its random
        /// roll once, though forced curses still apply.
        /// </summary>
        private bool cursesOff;
        /// <summary>
        /// The coming wave is chained; set by RollHarpoon or the host, and consumed by StartHarpoon
        /// when the wave begins.
        /// </summary>
        private bool harpoonNext;
        /// <summary>
        /// The host asked for chains on the next wave; RollHarpoon then chains it whatever the
        /// roll, if there are two fighters.
        /// </summary>
        private bool harpoonForced;
        /// <summary>
        /// The host asked for no chains on the next wave; RollHarpoon then skips its roll once.
        /// </summary>
        private bool harpoonOff;
        /// <summary>
        /// Set by 'arena trap none' outside an intermission, and passed to the next TrapPlan.Roll
        /// as its off flag.
        /// </summary>
        private bool trapsOff;
        /// <summary>
        /// False while the traps are only laid out for the coming wave; true once the wave has
        /// started and they can hurt.
        /// </summary>
        private bool trapsArmed;
        /// <summary>
        /// GauntletTraps.Now at the moment of arming, sent with every trap update.
        /// </summary>
        private double trapsArmedAt;
        /// <summary>
        /// Tier the trap damage is scaled to: the tier planned for the wave when rolled, replaced
        /// by the wave plan's tier once armed.
        /// </summary>
        private int trapTier;
        /// <summary>
        /// A random nonzero value drawn again whenever the trap list changes, and sent with the
        /// traps.
        /// </summary>
        private int trapPlan;
        /// <summary>
        /// The arena of the run in progress; null between runs. Most methods use it with ! because
        /// they only run while a run is on.
        /// </summary>
        private ArenaSite site;
        /// <summary>
        /// Random nonzero id for the run. Monsters, wolves, bots and RPCs carry it; 0 means no run.
        /// </summary>
        private int runId;
        /// <summary>
        /// Seconds until the next group spawns regardless of how the fight is going.
        /// </summary>
        private float groupTimer;
        /// <summary>
        /// Seconds since the last group spawned, compared with MinGroupGap.
        /// </summary>
        private float sinceGroup;
        /// <summary>
        /// Monsters per group for this wave, from GroupSizeFor.
        /// </summary>
        private int groupSize;
        /// <summary>
        /// The wave sends its next group early once this many or fewer of its own monsters are
        /// alive.
        /// </summary>
        private int nextGroupWhenLeft;
        /// <summary>
        /// Counts down to the next maintenance pass.
        /// </summary>
        private float maintenanceTimer;
        /// <summary>
        /// Counts down to the next orphan sweep.
        /// </summary>
        private float sweepTimer;
        /// <summary>
        /// Maintenance passes in a row with no fighter in the fight; reaching WipeGraceSeconds ends
        /// the run.
        /// </summary>
        private float emptySeconds;
        /// <summary>
        /// Whether this intermission's ten-second warning has gone out, or is to be skipped.
        /// </summary>
        private bool warned;
        /// <summary>
        /// Passed by ref to ArmoryStock.Restock, which keeps it across rounds.
        /// </summary>
        private bool bowGiven;
        private float chainResendTimer;
        private float curseResendTimer;
        private float swapTimer;
        private bool swapWarned;
        /// <summary>
        /// Time.time at the start, for the run's length in the score.
        /// </summary>
        private float runStarted;
        /// <summary>
        /// Waves beaten in this run, for the score.
        /// </summary>
        private int wavesBeaten;
        /// <summary>
        /// The last wave beaten; the record compares it, not the wave reached.
        /// </summary>
        private int lastBeaten;
        /// <summary>
        /// The wave the run began at; a run that began past wave 1 can't set the record.
        /// </summary>
        private int startWave;
        /// <summary>
        /// Set when a wave is skipped; such a run can't set the record.
        /// </summary>
        private bool skipped;
        /// <summary>
        /// Whether the empty-arena warning has gone out since the arena last had a fighter in it.
        /// </summary>
        private bool emptyWarned;
        /// <summary>
        /// The curse offered as this intermission's challenge, if any; cleared when the vote is
        /// cancelled or resolved.
        /// </summary>
        private Curse? offeredCurse;
        /// <summary>
        /// The curse the fighters voted in for the wave about to be fought.
        /// </summary>
        private Curse? acceptedCurse;
        /// <summary>
        /// Treasures owed for beating the wave with its accepted challenge; zeroed when paid, when
        /// the challenge didn't start, and at every new round.
        /// </summary>
        private int curseReward;
        /// <summary>
        /// Grows by one per offer, so each challenge ballot has its own id.
        /// </summary>
        private int ballotSequence;
        /// <summary>
        /// Whether the wave being fought carries the accepted challenge curse; read when perks are
        /// handed out for beating it.
        /// </summary>
        private bool challengeTaken;
        /// <summary>
        /// Whether the wave being fought started chained; counts as one overcome curse for bonus
        /// perks.
        /// </summary>
        private bool waveHarpooned;
        /// <summary>
        /// Counter behind NextPerkOffer, giving each perk offer its own id.
        /// </summary>
        private int perkSequence;
        /// <summary>
        /// Seconds of the wave that have passed while not paused; the fuling appears when this
        /// reaches fulingAt.
        /// </summary>
        private float waveClock;
        /// <summary>
        /// Seconds left to catch the fuling, counted down one per maintenance pass.
        /// </summary>
        private float fulingLeft;
        /// <summary>
        /// Whether the fuling's ten-second warning has gone out.
        /// </summary>
        private bool fulingWarned;
        /// <summary>
        /// The fuling's last known position, where the coin sound plays.
        /// </summary>
        private Vector3 fulingSeen;
        /// <summary>
        /// Name of the fighter whose hit killed the fuling; null if the kill came from elsewhere.
        /// </summary>
        private string fulingCatcher;
        /// <summary>
        /// Grows with every gallery send, so the receiving end can tell a newer send from an older
        /// one.
        /// </summary>
        private long gallerySequence;

        /// <summary>
        /// ZDO key a Wolf Pack wolf is tagged with, holding the run's id.
        /// </summary>
        private static readonly int AllyKey = "ValhallaGauntlet.Ally".GetStableHashCode();

        /// <summary>
        /// Only one instance is expected: each Awake replaces the static reference.
        /// </summary>
        private void Awake() => Instance = this;

        // === One run's whole life ===========================================================

        /// <summary>
        /// Begins a run at <paramref name="startWave"/>. Everyone standing in the arena or the
        /// armory takes part, alongside any bots. <paramref name="near"/> is where to look for the
        /// arena when there's no host character to look from: the rune stone.
        /// </summary>
        public string StartRun(int startWave, Difficulty? difficulty = null, Vector3? near = null)
        {
            // Each check returns the text to show instead of starting; nothing about the run
            // changes until they've all passed.
            if (!ZNet.instance || !ZNetScene.instance) return "Load a world first.";
            if (!ZNet.instance.IsServer()) return "Only the host can start a run.";
            if (ZNet.instance.IsDedicated())
                return "Runs on dedicated servers aren't supported yet. Host the world from your game.";

            // A rune-stone start doesn't need the host's character to stand anywhere.
            Player host = Player.m_localPlayer;
            // With a rune stone position the host may be anywhere, even dead; without one, the
            // host's own position is where the arena is looked for.
            if (near == null)
            {
                if (!host) return "You need to be in a world to start a run.";
                if (host.IsDead()) return "You can't start a run while dead.";
            }
            if (IsActive) return "A run is already on (wave " + Wave + "). Type 'arena stop' first.";

            // host! is only reached when near is null, and then the check above has already
            // returned if there's no host character.
            ArenaSite found = ArenaSite.Find(near ?? host!.transform.position);
            if (found == null) return "No arena within 150 m. Build one with: arena build";

            // Only live players within JoinMargin of the arena become fighters; anyone farther
            // away can't join this run.
            GauntletPlayers.Collect(players);
            List<GauntletPlayer> staying = players.Where(p => p.Alive && found.Contains(p.Position, JoinMargin))
                                                  .ToList();
            if (staying.Count == 0)
                return "Nobody is in the arena. Everyone standing in it (or the armory) when the " +
                       "run starts takes part.";

            // From here on the run's fields are set in place, so a start refused by the checks
            // above leaves everything as it was.
            site = found;
            // Never 0, since 0 is the 'no run' tag that SweepOrphans, AllyOf and GetRunId rely on.
            runId = rng.Next(1, int.MaxValue);
            Difficulty = difficulty ?? GauntletConfig.DefaultDifficulty.Value;
            // A start below 1 is raised to 1; startWave keeps the start so Score can refuse the
            // record to a run that began later.
            Wave = Mathf.Max(1, startWave);
            this.startWave = Wave;
            skipped = false;
            Kills = 0;
            runStarted = Time.time;
            wavesBeaten = 0;
            lastBeaten = 0;
            Paused = false;
            emptySeconds = 0;
            emptyWarned = false;
            lastDeathTime = float.NegativeInfinity;
            // Zero so the first Update after the start runs a maintenance pass straight away.
            maintenanceTimer = 0;
            bowGiven = false;

            fighters.Clear();
            foreach (GauntletPlayer p in staying)
            {
                // Each fighter needs a gear station; players past the station count are told
                // they're watching and left out of the run.
                if (fighters.Count >= site.Layout.Stations)
                {
                    GauntletPlayers.Message(p, MessageHud.MessageType.Center,
                        "The armory only has " + site.Layout.Stations + " stations. You're watching this one.");
                    continue;
                }
                // Station is the count so far, so players take stations 0, 1, 2 in the order
                // Collect returned them.
                fighters.Add(new Fighter
                {
                    PeerId = p.PeerId, Name = p.Name, Station = fighters.Count,
                    WasAlive = true, InFight = true, Position = p.Position, Character = p.Character
                });

            }
            // Bots take whatever's left of the armory's stations.
            int bots = Mathf.Min(BotCount, site.Layout.Stations - fighters.Count);
            for (int i = 0; i < bots; i++)
            {
                // Names cycle through GauntletBot.Names when there are more bots than names.
                fighters.Add(new Fighter
                {
                    IsBot = true, Name = GauntletBot.Names[i % GauntletBot.Names.Length] + " (bot)",
                    Station = fighters.Count, WasAlive = true, InFight = true
                });
            }

            // Missing and unrepairable items are only reported; the run starts regardless.
            List<string> unknown = ArmoryStock.MissingItems();
            if (unknown.Count > 0)
                ArenaCommand.Print("These armory items aren't in the game and will be skipped: " +
                                   string.Join(", ", unknown));
            List<string> unrepairable = ArmoryStock.UnrepairableItems();
            if (unrepairable.Count > 0)
                Jotunn.Logger.LogWarning("No armory station can repair: " + string.Join(", ", unrepairable));

            // With 0, bots of every run are despawned, since this run has none yet.
            GauntletBot.DespawnOthers(0);
            ArmoryStock.ClearStations(site);
            ArmoryStock.ClearChests(site);
            // A wipe or a restart can leave items and tombstones behind.
            int stale = ArmoryStock.RemoveLeftovers(site, true);
            if (stale > 0)
                Jotunn.Logger.LogInfo("Cleared " + stale + " item(s) and tombstone(s) an earlier run left behind.");
            // The gate is opened so fighters can move between the armory and the pit during the
            // intermission.
            ArenaGate.Set(site.FindGate(), true, false);

            // The order matters: fighters are enlisted before the armory is stocked and they're
            // sent to it, and the intermission must begin before RollNextWave, whose torch
            // hand-out only acts in Intermission and whose results the announcements below read.
            TakeIntoRun();
            // A run starting past wave 1 gets the whole gear ladder up to its wave at once; spoils
            // only come after a beaten wave.
            BossMead? mead = Restock(cumulative: Wave > 1, spoils: false);
            SendToArmory();
            ReadyBots();
            BeginIntermission(GauntletConfig.FirstIntermission.Value);
            RollNextWave();

            // A run started past wave 1 gets the picks of the waves it skipped.
            int startPerks = PerksOn ? (Wave - 1) * Mathf.Max(0, GauntletConfig.PicksPerWave.Value) : 0;
            GrantPerks(startPerks, 0);

            // Normal difficulty isn't named in the opening announcement.
            string tier = Difficulty == Difficulty.Normal ? "" : " on " + Difficulty.ToString().ToUpperInvariant();
            string perkStart = startPerks > 0 ? " You start with " + Picks(startPerks) + " each." : "";
            Announce("The gauntlet begins" + tier + "! Gear up in the armory, and ring the bell by the gate when " +
                     "you're ready." + perkStart + " " +
                     "Wave " + Wave + " in " + Mathf.CeilToInt(PhaseTimer) + "s.");
            AnnounceNextWave();
            AnnounceBossMead(mead);
            SendHud();

            // Only the text returned to the host mentions the bots that didn't fit; the fighters
            // aren't told.
            string leftover = BotCount > bots
                ? " Only " + bots + " of " + BotCount + " bots fit: the armory has " + site.Layout.Stations + " stations."
                : "";
            return "Run started on " + Difficulty + " at wave " + Wave + " with " + fighters.Count + " fighter(s): " +
                   FighterNames() + "." + leftover;
        }

        /// <summary>A fighter used the rune stone: start a run, change the difficulty, or end the run.</summary>
        public void OnRuneStone(long sender, ArenaProps.StoneAction action, Vector3 at)
        {
            // The asker must be alive, within reach of the stone, and using a real arena rune
            // stone, this run's own if one is on.
            if (!TryPropAsker(sender, at, "runestone", out GauntletPlayer who)) return;

            switch (action)
            {
                case StoneAction.Start:
                    if (IsActive)
                    {
                        GauntletPlayers.Message(who, MessageHud.MessageType.Center, "The gauntlet is already on: wave " + Wave + ".");
                        return;
                    }
                    // A rune stone start always begins at wave 1, looking for the arena from the
                    // stone rather than from the host.
                    string started = StartRun(1, near: at);
                    Jotunn.Logger.LogInfo(who.Name + " began a run at the rune stone: " + started);
                    // StartRun returns text either way; IsActive tells whether it worked, and only
                    // a failure is shown to the player.
                    if (!IsActive)
                        GauntletPlayers.Message(who, MessageHud.MessageType.Center, started);
                    return;

                case StoneAction.NextDifficulty:
                    // The difficulty can't be changed during a run; the stone does nothing then.
                    if (IsActive) return;
                    // Steps the configured default to the next of the enum's first three values,
                    // wrapping from the third to the first. It's saved in the config, so it's the
                    // default for later runs too.
                    Difficulty next = (Difficulty)(((int)GauntletConfig.DefaultDifficulty.Value + 1) % 3);
                    GauntletConfig.DefaultDifficulty.Value = next;
                    GauntletPlayers.Message(who, MessageHud.MessageType.Center,
                        ("The gauntlet will be " + next.ToString().ToUpperInvariant() + ". " +
                        ArenaCommand.DescribeDifficulty(next)).TrimEnd());
                    return;

                case StoneAction.End:
                    if (IsActive) End(who.Name + " ended the gauntlet at the rune stone. You reached wave " +
                                      Wave + " with " + Kills + " kills.");
                    return;
            }
        }

        /// <summary>Someone rang the armory's bell. "Next wave, whenever I'm ready."</summary>
        public void OnBell(long sender, Vector3 at)
        {
            if (!TryPropAsker(sender, at, "bell", out GauntletPlayer who)) return;

            // The bell sounds for everyone nearby whatever happens next.
            GauntletSounds.Broadcast(GauntletSound.Bell, at);

            if (!IsActive)
            {
                GauntletPlayers.Message(who, MessageHud.MessageType.Center,
                    "No run is on. Begin one at the rune stone on the other side of the gate.");
                return;
            }
            // Bots never ring; a player who isn't one of this run's fighters is only told so.
            Fighter? fighter = fighters.FirstOrDefault(f => !f.IsBot && f.PeerId == who.PeerId);
            if (fighter == null)
            {
                GauntletPlayers.Message(who, MessageHud.MessageType.Center,
                    "Only this run's fighters can call the next wave.");
                return;
            }
            // During a wave the bell only makes its sound.
            if (Phase != RunPhase.Intermission) return;

            // A dead fighter isn't asked for, so a ring from one doesn't count.
            List<Fighter> needed = ReadyNeeded();
            if (!needed.Contains(fighter)) return;

            // A second ring from someone already ready only reports how many are still awaited.
            if (!ready.Add(fighter))
            {
                GauntletPlayers.Message(who, MessageHud.MessageType.Center,
                    "You're ready. Waiting for the others: " + ready.Count(needed.Contains) + " of " + needed.Count + ".");
                return;
            }
            // Counts only the ready fighters still needed, since someone who rang may have died
            // since.
            int ringing = ready.Count(needed.Contains);
            // When this ring completes the set, TryStartReadyWave announces the countdown itself,
            // so the "is ready" line is skipped.
            if (!TryStartReadyWave() && ringing < needed.Count)
                Announce(fighter.Name + " is ready (" + ringing + " of " + needed.Count + "). " +
                         "Ring the bell by the gate when you are.");

            // The shared bar on every HUD shows who's ready, not just whether the caller is.
            SendHud();
        }

        /// <summary>The fighters a bell-ring has to wait for: the ones standing alive.</summary>
        private List<Fighter> ReadyNeeded()
        {
            // WasAlive is as of the last maintenance pass, so someone who just died may still be
            // awaited for up to a second.
            return fighters.Where(f => !f.IsBot && f.WasAlive).ToList();
        }

        /// <summary>Starts the wave once everyone the bell asks for has rung; returns whether it did.</summary>
        private bool TryStartReadyWave()
        {
            if (Phase != RunPhase.Intermission) return false;
            List<Fighter> needed = ReadyNeeded();
            // With no live player fighters, the bell can't shorten the intermission; the timer
            // runs out by itself.
            if (needed.Count == 0 || !needed.All(ready.Contains)) return false;

            // The bell only ever shortens: with ReadySeconds 5 and 40 s left the timer drops to 5;
            // with 3 s left it stays at 3 and the call still counts as started.
            float wait = Mathf.Max(0, GauntletConfig.ReadySeconds.Value);
            if (PhaseTimer <= wait) return true;

            PhaseTimer = wait;
            // The ready announcement replaces the ten-second warning, which would otherwise follow
            // straight after.
            warned = true;
            Announce("Everyone's ready! Wave " + Wave + " in " + Mathf.CeilToInt(PhaseTimer) + "s.");
            return true;
        }

        /// <summary>
        /// The player who used a prop: must be alive and standing near it, and the prop must be
        /// an arena piece of the given role (this run's own one, while a run is on).
        /// </summary>
        private bool TryPropAsker(long sender, Vector3 at, string role, out GauntletPlayer who)
        {
            // who is default until a matching player is found, so callers must only use it when
            // this returns true.
            who = default;
            if (!ZNetScene.instance || ZRoutedRpc.instance == null) return false;

            // Calls from the host arrive with this instance's own routed id, so the host is
            // matched by IsLocal rather than by a peer id.
            bool isLocal = sender == ZRoutedRpc.instance.m_id;
            GauntletPlayers.Collect(players);
            bool known = false;
            foreach (GauntletPlayer p in players)
            {
                if (isLocal ? p.IsLocal : p.PeerId == sender) { who = p; known = true; break; }
            }
            // An unknown, dead or distant asker (more than 10 m from the prop) is ignored without
            // a message.
            if (!known || !who.Alive || Vector3.Distance(who.Position, at) > 10f)
                return false;

            // The prop must be an arena piece within half a meter of the given position that
            // carries the asked-for role.
            foreach (ZNetView view in ArenaBuilder.Within(at, 0.5f))
            {
                if (!ArenaPieces.IsArena(view)) continue;
                if (Vector3.Distance(view.transform.position, at) > 0.5f) continue;
                if (view.GetZDO().GetString(ArenaPieces.RoleKey) != role) continue;
                // Between runs any such piece will do; during a run it must be the very view this
                // run's site reports for the role, so a bell or stone of another arena is ignored.
                if (!IsActive || site!.FindRoles().TryGetValue(role, out ZNetView? found) && found == view)
                    return true;
            }
            return false;
        }

        /// <summary>"arena bots [0-7]": how many bots the NEXT run brings along. 0 for none.</summary>
        public string SetBots(string? arg)
        {
            // The prompt's upper bound is the same cap of 7 applied below.
            if (arg == null) return BotCount + " bot(s) join the next run. Change it with: arena bots <0-" + 7 + ">";
            if (!int.TryParse(arg, out int n) || n < 0) return "Give a number of bots, like: arena bots 3";
            // A request above 7 is capped at 7, and how many fit is still limited by the stations
            // when the run starts.
            BotCount = Mathf.Min(n, 7);
            string when = IsActive ? " from the next run on" : " when you type 'arena start'";
            return BotCount == 0
                ? "No bots in the next run."
                : BotCount + " bot(s) will join" + when +
                  ", one gear station each, so the arena needs a station for you and one per bot.";
        }

        /// <summary>
        /// "arena curse ...": curse the next wave. A wave has one weather (a second call
        /// replaces it); the host can curse a wave that's already been rolled too, which adds
        /// to it. "none" takes the curses off the next wave.
        /// </summary>
        public string CurseNextWave(string? arg)
        {
            // No argument shows the status rather than changing anything.
            if (string.IsNullOrEmpty(arg)) return CurseStatus();
            // Chain words go to HarpoonNextWave before the host check, which that method makes for
            // itself.
            if (GauntletCurses.MeansHarpoon(arg)) return HarpoonNextWave(null); // chains aren't a curse
            if (!ZNet.instance || !ZNet.instance.IsServer()) return "Only the host can curse a wave.";
            string word = arg.ToLowerInvariant();
            // Outside an intermission requests are stored for the next roll; inside one, the
            // already rolled curses are edited directly.
            bool intermission = Phase == RunPhase.Intermission;

            if (word == "none" || word == "clear" || word == "off")
            {
                forcedCurses.Clear();
                // Between waves there's nothing rolled yet, so the next roll is told to skip its
                // random curses.
                if (!intermission)
                {
                    cursesOff = true;
                    return IsActive
                        ? "The next wave won't be cursed."
                        : "The first wave of the next run won't be cursed.";
                }

                // Lifting the curses also withdraws the challenge, even when the wave had none to
                // lift.
                CancelCurseVote(); // the wave is losing its curses, so is the offer of more
                if (nextCurses.Count == 0) { SendHud(); return "Wave " + Wave + " isn't cursed; its optional vote is cancelled."; }
                nextCurses.Clear();
                Announce("The curse on wave " + Wave + " is lifted.");
                SendHud();
                return "Wave " + Wave + " is no longer cursed.";
            }

            Curse curse;
            if (word == "random")
            {
                // Random skips curses already asked for; in an intermission it also skips those
                // the wave can't take unforced: turned off, needing two fighters, or a second
                // weather.
                List<Curse> left = GauntletCurses.All.Where(c => !forcedCurses.Contains(c) &&
                    (!intermission || CanCurse(c, out _, forced: false))).ToList();
                if (left.Count == 0) return "Every curse that can go on the next wave is already on it.";
                curse = left[rng.Next(left.Count)];
            }
            else if (!GauntletCurses.TryParse(arg, out curse))
                return "There's no curse called '" + arg + "'. The curses: " + GauntletCurses.Names() + ".";

            string name = GauntletCurses.Name(curse);
            if (!intermission)
            {
                // Asking twice for the same curse keeps one entry.
                if (!forcedCurses.Contains(curse)) forcedCurses.Add(curse);
                string pair = GauntletCurses.NeedsTwo(curse) ? " It takes two fighters; bots count." : "";
                return IsActive
                    ? "The next wave will be cursed with " + name + "." + pair
                    : "The first wave of the next run will be cursed with " + name + "." + pair;
            }

            if (nextCurses.Contains(curse)) return "Wave " + Wave + " is already cursed with " + name + ".";
            // Forced, so a curse turned off in the config can still be put on; the one-weather
            // rule is kept by the replacement below instead.
            if (!CanCurse(curse, out string why, forced: true)) return why;

            // Any vote in progress was about the wave without this curse, so it's withdrawn.
            CancelCurseVote(); // adding a curse to the wave changes what the vote was about

            // Only a weather curse removes anything: the predicate tests the new curse first, so a
            // non-weather curse leaves the list as it was.
            nextCurses.RemoveAll(c => GauntletCurses.IsWeather(curse) && GauntletCurses.IsWeather(c));
            nextCurses.Add(curse);
            AnnounceCurses();
            // If this made the wave a Blackout, the torches go on the table now; HandOutTorches
            // does nothing if they already did this intermission.
            HandOutTorches();
            SendHud();
            return "Wave " + Wave + " is cursed: " + GauntletCurses.List(nextCurses) + ".";
        }

        /// <summary>What the next wave's curses are, and what the config rolls.</summary>
        private string CurseStatus()
        {
            var lines = new List<string>
            {
                "Curses: " + GauntletCurses.Names() + ".",
                "From wave " + GauntletConfig.FirstCursedWave.Value + ", a wave is cursed " +
                GauntletConfig.CurseChance.Value.ToString("0%") + " of the time, " +
                "and a cursed wave has a second curse " + GauntletConfig.DoubleCurseChance.Value.ToString("0%") +
                " of the time ('8 - Curses' in the config).",
                "Apart from the curses, from wave " + GauntletConfig.FirstHarpoonedWave.Value + " a wave is " +
                "harpooned (everyone chained together) " + GauntletConfig.HarpoonedChance.Value.ToString("0%") +
                " of the time ('7 - Harpooned'). 'arena chain' harpoons the next wave."
            };

            // Curses turned off in the config are listed so the host knows they're only reachable
            // by forcing.
            var off = GauntletCurses.All.Where(c => !GauntletConfig.CurseEnabled(c)).ToList();
            if (off.Count > 0) lines.Add("Turned off in the config: " + GauntletCurses.List(off) + ".");

            if (activeCurses.Count > 0) lines.Add("This wave: " + GauntletCurses.List(activeCurses) + ".");
            if (Phase == RunPhase.Intermission)
                lines.Add(nextCurses.Count > 0
                    ? "Wave " + Wave + ": " + GauntletCurses.List(nextCurses) + "."
                    : "Wave " + Wave + " isn't cursed.");
            // The wave already rolled takes precedence; the host's pending request for the next
            // wave is only shown otherwise.
            if (Phase == RunPhase.Intermission && harpoonNext)
                lines.Add("Wave " + Wave + " is harpooned.");
            else if (harpoonForced) lines.Add("Asked for, for the next wave: harpooned.");
            else if (harpoonOff) lines.Add("Asked for, for the next wave: no harpoons.");

            if (forcedCurses.Count > 0)
                lines.Add("Asked for, for the next wave: " + GauntletCurses.List(forcedCurses) +
                    (cursesOff ? " and no other curse" : "") + ".");
            else if (cursesOff) lines.Add("Asked for, for the next wave: no curse.");

            lines.Add("Curse the next wave with: arena curse <name|random|none>");
            return string.Join("\n", lines);
        }

        /// <summary>
        /// "arena trap ...": add a trap to the next wave. "none" takes every trap off the next wave.
        /// </summary>
        public string TrapNextWave(string? arg)
        {
            // No argument shows the status rather than changing anything.
            if (string.IsNullOrEmpty(arg)) return TrapStatus();
            if (!ZNet.instance || !ZNet.instance.IsServer()) return "Only the host can set the traps.";
            string word = arg.Trim().ToLowerInvariant();
            bool intermission = Phase == RunPhase.Intermission;

            if (word == "none" || word == "clear" || word == "off")
            {
                forcedTraps.Clear();
                if (!intermission)
                {
                    // Between waves the next roll is told to place no traps except those asked
                    // for.
                    trapsOff = true;
                    return IsActive ? "The next wave won't have traps." : "The first wave of the next run won't have traps.";
                }
                // Nothing else changes when there's nothing to take out.
                if (traps.Count == 0) return "Wave " + Wave + " has no traps.";
                ClearTraps();
                // Cleared so a later trap list is announced again even if it reads the same as
                // this one did.
                trapsAnnounced = "";
                Announce("The traps are taken out of wave " + Wave + ".");
                return "Wave " + Wave + " has no traps now.";
            }

            TrapKind kind;
            // Random picks from every kind, even in an intermission, so TryAdd below may still
            // refuse it.
            if (word == "random") kind = TrapPlan.All[rng.Next(TrapPlan.All.Length)];
            else if (!TrapPlan.TryParse(arg, out kind)) return "There's no trap called '" + arg + "'. The traps: spikes, vent, log.";
            string name = TrapPlan.Name(kind);

            if (!intermission)
            {
                // Outside an intermission the same kind may be asked for more than once; each is
                // passed to the next roll.
                forcedTraps.Add(kind);
                return IsActive
                    ? "The next wave will have a " + name + "."
                    : "The first wave of the next run will have a " + name + ".";
            }

            // TryAdd places the trap into the wave's list or reports that there's no room.
            if (!TrapPlan.TryAdd(traps, kind, rng))
                return "There's no room for another " + name + " in wave " + Wave + ".";
            // A new layout value is drawn, and the traps are sent at once.
            NewTraps();
            // Recorded so AnnounceNextWave doesn't announce the same list again.
            trapsAnnounced = TrapPlan.Describe(traps);
            Announce("A " + name + " is added to wave " + Wave + ": " + TrapPlan.Blurb(kind) + ".");
            return "Wave " + Wave + "'s traps: " + TrapPlan.Describe(traps) + ".";
        }

        /// <summary>What the next wave's traps are, and what the config rolls.</summary>
        private string TrapStatus()
        {
            // The status reads the config each time, so it reflects changes made since the run
            // began.
            TrapSettings s = GauntletConfig.ToTrapSettings();
            var lines = new List<string>
            {
                "Traps: spike strips, fire vents and sweeping logs. They hurt monsters and fighters alike."
            };
            if (!s.Enabled)
                lines.Add("They're off in the config ('13 - Traps'), but 'arena trap <name>' still puts one in.");
            else
            {
                string flat = s.SpikeStrips > 0 ? TrapPlan.Count(TrapKind.Spikes, s.SpikeStrips) : "no spike strips";
                string more = s.MaxTraps > 0
                    ? ", and fire vents and sweeping logs: one at first, one more every " + Mathf.Max(1, s.MoreEvery) +
                      " wave(s), up to " + s.MaxTraps
                    : "";
                lines.Add("From wave " + s.FirstWave + ": " + flat + " on every wave" + more +
                    " ('13 - Traps' in the config).");
            }
            if (traps.Count > 0)
                lines.Add(trapsArmed
                    ? "This wave: " + TrapPlan.Describe(traps) + "."
                    : "Wave " + Wave + ": " + TrapPlan.Describe(traps) + ".");
            else if (Phase == RunPhase.Intermission) lines.Add("Wave " + Wave + " has no traps.");

            // The asked-for kinds are wrapped in PlacedTrap only so Describe can word them like
            // placed ones.
            List<PlacedTrap> asked = forcedTraps.Select(k => new PlacedTrap(k, 0)).ToList();
            if (asked.Count > 0)
                lines.Add("Asked for, for the next wave: " + TrapPlan.Describe(asked) +
                    (trapsOff ? " and no other trap" : "") + ".");
            else if (trapsOff) lines.Add("Asked for, for the next wave: no traps.");

            lines.Add("Add a trap to the next wave with: arena trap <spikes|vent|log|random|none>");
            return string.Join("\n", lines);
        }

        /// <summary>Ends the run where it stands.</summary>
        public string StopRun()
        {
            // End resets everything, so the run's state is gone after this.
            if (!IsActive) return "No run is on.";
            End("The gauntlet is over. You reached wave " + Wave + " with " + Kills + " kills.");
            return "Run stopped.";
        }

        /// <summary>Skips the wave in progress, and stops the run counting for the arena's record.</summary>
        public string Skip()
        {
            switch (Phase)
            {
                case RunPhase.Idle:
                    return "No run is on.";
                case RunPhase.Intermission:
                    PhaseTimer = 0;      // Update picks this up and starts the wave this frame
                    warned = true;       // so the ten-second warning doesn't go out as it starts
                    return "Starting wave " + Wave + " now.";
                default:
                    // Despawned monsters leave mobs without counting as kills, and the queue is
                    // emptied so nothing more spawns.
                    DespawnAll();
                    queue.Clear();
                    skipped = true;      // this run no longer counts for the arena's record
                    int skippedWave = Wave;
                    // NextRound without beaten: no perks, no curse reward and no victory sound for
                    // the skipped wave.
                    NextRound("Wave " + skippedWave + " skipped.");
                    return "Skipped wave " + skippedWave + ". This run no longer counts for the arena's record.";
            }
        }

        public string Status()
        {
            if (!IsActive) return "No run is on. Stand in the arena with everyone who's playing and type: arena start";
            // The wave plan's kind and biomes are only shown while it's being fought, since
            // CurrentPlan still holds the last wave's plan in the intermission.
            string kind = CurrentPlan != null && Phase != RunPhase.Intermission
                ? " [" + WavePlanner.KindName(CurrentPlan.Kind) + ", " + WavePlanner.Biomes(CurrentPlan) + "]"
                : "";
            string details = Phase == RunPhase.Intermission ? " " + Mathf.CeilToInt(PhaseTimer) + "s" : "";
            if (Chained) details += " | HARPOONED";
            else if (harpoonNext && Phase == RunPhase.Intermission) details += " | next wave harpooned";
            if (activeCurses.Count > 0) details += " | CURSED: " + GauntletCurses.List(activeCurses);
            else if (nextCurses.Count > 0 && Phase == RunPhase.Intermission) details += " | next wave cursed: " + GauntletCurses.List(nextCurses);
            if (!bait.IsNone()) details += " | delicious: " + baitName;
            if (traps.Count > 0)
                details += trapsArmed
                    ? " | traps: " + TrapPlan.Describe(traps)
                    : " | next wave's traps: " + TrapPlan.Describe(traps);
            string frozen = Paused ? " | PAUSED: the host is too far away to spawn" : "";
            if (queue.Count > 0 && Phase == RunPhase.Spawning)
                details += " | next group of " + groupSize + " within " + Mathf.CeilToInt(Mathf.Max(0, groupTimer)) + "s";
            string names = string.Join(", ", fighters.Select(f => f.Name + (f.InFight ? "" : " (out)")).ToArray());
            // The monsters in mobs that AliveCount leaves out are the strays that joined.
            int joined = mobs.Count - AliveCount;
            string aliveText = joined > 0 ? AliveCount + " (+" + joined + " joined)" : "" + AliveCount;
            string perkText = PerksOn ? " | perks: " + PerkSummary() : "";
            return "Wave " + Wave + " (" + Difficulty + ")" + kind + " | " + Phase + details + frozen +
                   " | alive " + aliveText + " | queued " + queue.Count + " | kills " + Kills +
                   " | fighters: " + names + perkText;
        }

        /// <summary>The wave <paramref name="wave"/> at <paramref name="playerCount"/> fighters, for 'arena waves' to show what arena start would spawn.</summary>
        public static string Preview(int wave, int playerCount, Difficulty difficulty)
        {
            WaveSettings intended = GauntletConfig.ToWaveSettings(difficulty);
            // In the intermission of the wave being previewed, the curses already rolled for it
            // are included, so the traits match what the wave would bring.
            if (Instance && Instance.IsActive && Instance.Wave == wave && Instance.Phase == RunPhase.Intermission)
                intended.ForcedTraits = GauntletCurses.Traits(Instance.NextCurses);
            // Seeded by the wave, so the same wave comes out every time it's previewed.
            WavePlan plan = WavePlanner.Plan(wave, Mathf.Max(1, playerCount),
                CreatureCatalog.Default.ToList(), CreatureCatalog.Bosses.ToList(),
                intended, new Random(wave));
            // Example: 23 orders and GroupsPerWave 4 give groups of up to ceil(23/4) = 6, and
            // ceil(23/6) = 4 groups.
            int perGroup = GroupSizeFor(plan.Orders.Count);
            int groups = Mathf.CeilToInt((float)plan.Orders.Count / perGroup);
            List<string> gear = ArmoryCatalog.GearFor(wave, intended.WavesPerTier);
            BossMead? boss = ArmoryCatalog.BossMeadAhead(wave, intended, out int bossWave);
            string mead = boss == null ? ""
                : bossWave == wave
                    ? "\nOn the table: a " + boss.Name + " (" + boss.Prefab + ") for each fighter, against " + boss.Boss + "."
                    : "\nOn the table, " + GauntletConfig.BossMeadChance.Value.ToString("0%") + " of the time: a " +
                      boss.Name + " (" + boss.Prefab + ") for each fighter, " +
                      "against " + boss.Boss + " in wave " + bossWave + ".";
            return difficulty + ", " + Mathf.Max(1, playerCount) + " fighter(s): " + WavePlanner.Describe(plan) +
                   "\nIn " + groups + " group(s) of up to " + perGroup + ".\nArmory before it: " +
                   (gear.Count > 0 ? string.Join(", ", gear) : "no new gear") + mead;
        }

        // === The per-frame life of a run ====================================================

        /// <summary>How many monsters go out in each group of a wave of this size. At least one.</summary>
        private static int GroupSizeFor(int creatures)
            => Mathf.Max(1, Mathf.CeilToInt((float)creatures / Mathf.Max(1, GauntletConfig.GroupsPerWave.Value)));

        private void Update()
        {
            // Runs on the server only; on a client, or with the world unloaded, the run's state is
            // dropped without despawning anything.
            if (!ZNet.instance || !ZNetScene.instance || ZDOMan.instance == null || !ZNet.instance.IsServer())
            {
                // The world is gone (or isn't ours): the run's state must not outlive it.
                if (IsActive) ResetState();
                return;
            }

            // Every so often, the leftovers of runs that are over are cleared away.
            float delta = Time.deltaTime;
            // The orphan sweep runs before the IsActive check, so leftovers are cleared between
            // runs too.
            sweepTimer -= delta;
            if (sweepTimer <= 0)
            {
                sweepTimer = SweepInterval;
                SweepOrphans();
            }
            if (!IsActive) return;

            maintenanceTimer -= delta;
            if (maintenanceTimer <= 0)
            {
                maintenanceTimer = MaintenanceInterval;
                // RefreshFighters can end the run; End resets the state and site to null, so
                // nothing further may run this pass.
                RefreshFighters();
                if (!IsActive) return;
                Maintain();
                MaintainPerks();
                if (Chained) MaintainChains();
                if (activeCurses.Count > 0) MaintainCurses();
                // Traps are sent every pass while there are any, armed or not.
                if (traps.Count > 0) SendTraps();
                SendHud();
            }

            switch (Phase)
            {
                case RunPhase.Intermission:
                    PhaseTimer -= delta;
                    // The warning goes out once when the timer crosses WarningSeconds, unless
                    // BeginIntermission or the bell already set warned.
                    if (!warned && PhaseTimer <= WarningSeconds)
                    {
                        warned = true;
                        Announce("Wave " + Wave + " in " + Mathf.CeilToInt(WarningSeconds) +
                                 " seconds! The gate shuts when it starts.");
                    }
                    // BeginWave switches Phase to Spawning, so this only fires once.
                    if (PhaseTimer <= 0) BeginWave();
                    break;

                case RunPhase.Spawning:
                    // While paused, groups, timers and the fuling all stand still.
                    if (Paused) break;
                    UpdateFuling(delta);
                    groupTimer -= delta;
                    sinceGroup += delta;
                    // A group goes when its timer runs out, or early once MinGroupGap has passed
                    // and the wave is down to nextGroupWhenLeft. Example: NextGroupWhenLeft 0.5
                    // with groups of 6 gives 3, so the next group comes once 3 or fewer of the
                    // wave's own are alive.
                    bool early = sinceGroup >= MinGroupGap &&
                                 AliveCount <= nextGroupWhenLeft;
                    if (groupTimer <= 0 || early) SpawnGroup();
                    // SpawnGroup may leave orders queued when MaxAlive is reached or no pen is
                    // open; Spawning then carries on until the queue is empty.
                    if (queue.Count == 0) Phase = RunPhase.Fighting;
                    break;

                case RunPhase.Fighting:
                    if (!Paused) UpdateFuling(delta);
                    // Maintain can put leashed monsters back in the queue, which sends the wave
                    // back to Spawning.
                    if (queue.Count > 0) Phase = RunPhase.Spawning;   // more are coming, after all
                    else if (AliveCount == 0)
                    {
                        // Despawns whatever joined strays are left, since they don't count toward
                        // AliveCount.
                        DespawnAll();
                        wavesBeaten++;
                        // lastBeaten is what the record compares, so it's set only here, never by
                        // a skip.
                        lastBeaten = Wave;
                        GauntletSounds.Broadcast(GauntletSound.Victory, site.Center);
                        NextRound("Wave " + Wave + " beaten!", beaten: true);
                    }
                    break;
            }
        }

        /// <summary>The gap before the next wave.</summary>
        private void BeginIntermission(float seconds)
        {
            Phase = RunPhase.Intermission;
            PhaseTimer = Mathf.Max(0, seconds);
            // Intermissions of 12 s or less skip the ten-second warning, which would come almost
            // at once.
            warned = PhaseTimer <= WarningSeconds + 2;
            ready.Clear();
            // A new intermission may hand out torches again.
            torchesOut = false;
        }

        /// <summary>
        /// Whether this intermission's Blackout torches have gone on the table.
        /// </summary>
        private bool torchesOut;

        /// <summary>The wave starts: the gate shuts, the fighters go out, and the monsters come.</summary>
        private void BeginWave()
        {
            // The vote is settled first, so an accepted curse is in nextCurses before the plan's
            // traits and StartCurses read it.
            ResolveCurseVote();
            ArenaGate.Set(site!.FindGate(), false, true);
            GauntletSounds.Broadcast(GauntletSound.WarHorn, site.Center);
            // Fighters leave the armory before the plan counts who's in the fight; InFight itself
            // is as of the last maintenance pass.
            SendOutOfArmory();
            RollFuling();

            // Bots are set fighting for the wave; ReadyBots puts them back at their stations
            // afterwards.
            foreach (Fighter bot in fighters.Where(f => f.IsBot))
                GauntletBot.SetFighting(bot.Body, true);

            // The wave is sized for the fighters in the fight, bots included, and never for fewer
            // than one.
            int inFight = Mathf.Max(1, fighters.Count(f => f.InFight));
            WaveSettings intendedWave = GauntletConfig.ToWaveSettings(Difficulty);
            // The coming wave's curses become traits forced onto the plan's monsters.
            intendedWave.ForcedTraits = GauntletCurses.Traits(nextCurses);
            CurrentPlan = WavePlanner.Plan(Wave, inFight,
                CreatureCatalog.Default.ToList(), CreatureCatalog.Bosses.ToList(), intendedWave, rng);
            // Bursts from the previous wave's explosives are no longer accepted.
            explosiveSources.Clear();
            queue.Clear();
            foreach (SpawnOrder order in CurrentPlan.Orders) queue.Enqueue(order);
            groupSize = GroupSizeFor(CurrentPlan.Orders.Count);
            // Floored, so 0.5 of a group of 5 gives 2.
            nextGroupWhenLeft = Mathf.FloorToInt(GauntletConfig.NextGroupWhenLeft.Value * groupSize);
            groupTimer = 0;
            sinceGroup = MinGroupGap;             // the first monster comes straight away
            announcedBosses.Clear();
            bossEntryPen = -1;
            Phase = RunPhase.Spawning;

            Jotunn.Logger.LogInfo(WavePlanner.Describe(CurrentPlan) + " (" + Difficulty + ", sized for " + inFight +
                                  " fighter(s) in the fight, " + "groups of " + groupSize + ", the next when " +
                                  nextGroupWhenLeft + " or fewer are left; run: " + FighterNames() + ")");

            // Traps are armed first, then wolves, chains and curses; StartCurses empties
            // nextCurses, so anything reading the coming wave's curses must come before it.
            ArmTraps();
            SpawnWolves();
            string harpoon = StartHarpoon();
            string weather = StartCurses();
            string traits = MonsterTraits.Summary(CurrentPlan.Orders);
            if (traits.Length > 0)
                Announce("Monster traits: " + traits + ". Look for the tags on their names.");
            // The challenge only counts if its curse actually started; Delicious and Musical
            // Chairs can fail for lack of fighters.
            challengeTaken = acceptedCurse != null && activeCurses.Contains(acceptedCurse.Value);
            if (!challengeTaken) curseReward = 0;         // the challenge wasn't taken on: no bonus either
            // TierNames is indexed by the plan's tier without a range check here, unlike SendHud.
            string tierName = CreatureCatalog.TierNames[CurrentPlan.Tier];
            if (CurrentPlan.Kind == WaveKind.Boss)
            {
                SpawnOrder? leader = CurrentPlan.Orders.FirstOrDefault(o => o.Boss);
                // A boss wave with twin bosses names both and their share of health; a missing
                // leader is worded "a boss" by DisplayName.
                Announce(leader != null && leader.BossCount == 2
                    ? "Wave " + Wave + ": TWIN BOSSES! Two " + DisplayName(leader) + " lead the " + tierName +
                      " horde, each at " + (leader.BossHealthFraction * 100).ToString("0.#") + "% health!" + harpoon + weather
                    : "Wave " + Wave + ": " + DisplayName(leader) + " leads the " + tierName +
                      " horde!" + harpoon + weather);
            }
            else if (CurrentPlan.Kind == WaveKind.Ragnarok)
                Announce("Wave " + Wave + ": RAGNARÖK! " + WavePlanner.Biomes(CurrentPlan) +
                         " fight together." + harpoon + weather);
            else Announce("Wave " + Wave + ": " + tierName + "." + harpoon + weather);
            // The bait was chosen by StartCurses just above.
            if (!bait.IsNone()) Announce(baitName + " smells DELICIOUS! Every monster wants a bite.");

            SendHud();
        }

        /// <summary>Rolls what the coming wave brings: the harpoon, the traps, the curses and the curse challenge.</summary>
        private void RollNextWave()
        {
            // RollCurses must precede OfferCurseVote, since OfferStillValid excludes curses
            // already on the wave, and HandOutTorches comes last because it reads both.
            RollHarpoon();
            RollTraps();
            RollCurses();
            OfferCurseVote();
            HandOutTorches();
        }

        /// <summary>
        /// Under Blackout, or with Blackout offered as the challenge, each fighter gets a torch
        /// on the table before the wave.
        /// </summary>
        private void HandOutTorches()
        {
            // Torches go out once per intermission, and only during one.
            if (torchesOut || Phase != RunPhase.Intermission) return;
            // Torches come for Blackout whether it's already on the wave or only offered as the
            // challenge.
            if (!nextCurses.Contains(Curse.Blackout) && offeredCurse != Curse.Blackout) return;
            torchesOut = true;
            // One torch per player fighter; bots get none.
            int handed = ArmoryStock.PutOnTableEnd(site!, "Torch", fighters.Count(f => !f.IsBot));
            Jotunn.Logger.LogInfo("Blackout ahead: " + handed + " torch(es) on the table.");
        }

        // === The curse challenge ============================================================

        /// <summary>Everyone who's alive in the arena and fighting in its run: fighters only, never a bot.</summary>
        private IEnumerable<long> CurseVoters()
        {
            // Collect refills the shared players list, and the result is copied to an array so it
            // doesn't change with the next Collect.
            GauntletPlayers.Collect(players);
            return players
                .Where(p => p.Alive && site!.Contains(p.Position, JoinMargin) &&
                            fighters.Any(f => !f.IsBot && f.PeerId == p.PeerId))
                .Select(p => p.PeerId)
                .ToArray();
        }

        /// <summary>Whether an offered curse still has somewhere to go, whatever has changed since it was rolled.</summary>
        private bool OfferStillValid(Curse curse)
        {
            // A curse already on the wave can't be offered as an extra.
            if (nextCurses.Contains(curse)) return false;
            if (!CanCurse(curse, out _, forced: false)) return false;
            // A curse needing two counts live fighters with a body in the world; bots count.
            return !GauntletCurses.NeedsTwo(curse) || fighters.Count(f => f.WasAlive && !f.Self.IsNone()) >= 2;
        }

        /// <summary>The curse to offer as a challenge, if this wave has one and there's a curse it can take.</summary>
        private void OfferCurseVote()
        {
            // Every intermission starts with no offer and no reward, whether or not a new one
            // follows.
            curseBallot.Clear();
            offeredCurse = acceptedCurse = null;
            curseReward = 0;

            if (!GauntletConfig.CurseVote.Value) return;                  // no challenges at all
            if (Wave < GauntletConfig.CurseVoteFirstWave.Value) return;   // early waves don't even offer
            // The three config checks come before any roll, so no ballot opens when they fail.
            if (GauntletConfig.CurseVoteTreasure.Value <= 0) return;      // a challenge with no bonus is a curse in disguise

            var choices = GauntletCurses.All.Where(OfferStillValid).ToList();
            if (choices.Count == 0) return;
            offeredCurse = choices[rng.Next(choices.Count)];
            // Each offer gets a new ballot id, which votes and the HUD carry.
            curseBallot.Begin(++ballotSequence, CurseVoters());
        }

        /// <summary>The bonus for taking on the wave's curse: the configured treasures, per fighter in the run.</summary>
        private int ChallengeTreasure()
            => Mathf.Max(0, GauntletConfig.CurseVoteTreasure.Value) * fighters.Count;

        private void AnnounceCurseVote()
        {
            // Only an open ballot with a curse offered is announced.
            if (!curseBallot.Open || offeredCurse == null) return;
            Curse curse = offeredCurse.Value;
            Announce("CURSE CHALLENGE: take on " + GauntletCurses.Name(curse).ToUpperInvariant() +
                " as well (" + GauntletCurses.Blurb(curse) + "), and beating the wave puts " +
                GauntletCurses.Treasures(ChallengeTreasure()) + " in the spoils chest" + ChallengePerkText() +
                ". Vote at the rune stone: more than half of you must agree before the wave starts.");
        }

        /// <summary>Drops the offered curse if it's no longer something the coming wave could bear.</summary>
        private void RefreshCurseVote()
        {
            if (!curseBallot.Open) return;
            // The voters are recounted first, so someone who left the arena or died drops out of
            // the count.
            curseBallot.Refresh(CurseVoters());
            // The offer stays while its curse could still go on the wave; otherwise the ballot
            // closes and the fighters are told.
            if (offeredCurse != null && OfferStillValid(offeredCurse.Value)) return;
            curseBallot.Clear();
            string name = offeredCurse == null ? "The challenge" : GauntletCurses.Name(offeredCurse.Value);
            offeredCurse = null;
            Announce("The curse challenge is off: " + name + " can't go on this wave any more.");
        }

        /// <summary>
        /// Does nothing if no ballot is open, so the host's edits only announce a cancellation when
        /// there was one.
        /// </summary>
        private void CancelCurseVote()
        {
            if (!curseBallot.Open) return;
            curseBallot.Clear();
            offeredCurse = null;
            Announce("The host changed the coming wave's curses, so the curse challenge is off.");
        }

        public void OnCurseVote(long sender, int ballot, bool accept, Vector3 at)
        {
            // Votes count only during the intermission and while time is left.
            if (Phase != RunPhase.Intermission || PhaseTimer <= 0) return;
            if (!TryPropAsker(sender, at, "runestone", out GauntletPlayer who)) return;
            RefreshCurseVote();
            // Vote refuses a stale ballot id or someone not eligible; the refusal is silent.
            if (!curseBallot.Vote(ballot, who.PeerId, accept)) return;
            // A strict majority: 5 voters need 3, and 4 need 3 as well.
            int needed = curseBallot.EligibleCount / 2 + 1;
            GauntletPlayers.Message(who, MessageHud.MessageType.Center,
                (accept ? "You're in for the curse challenge." : "You took your vote back.") +
                " " + curseBallot.YesCount + " of " + curseBallot.EligibleCount + " for; it takes " + needed + ".");
            // The vote can still be taken back, so this only says the challenge would pass as
            // things stand.
            if (accept && curseBallot.HasMajority && offeredCurse != null)
                Announce("The curse challenge has its votes: wave " + Wave + " gets " +
                    GauntletCurses.Name(offeredCurse.Value) + " too, " + "unless someone takes their vote back before it starts.");
            SendHud();
        }

        /// <summary>The wave's curses are settled: an accepted challenge joins them.</summary>
        private void ResolveCurseVote()
        {
            // Refreshed first so the result reflects the voters still in the arena at the wave's
            // start.
            RefreshCurseVote();
            // Read before Close, since the count is used for the message after the ballot is
            // closed.
            int yes = curseBallot.YesCount;
            bool passed = curseBallot.Close();
            // The ballot is closed even when there's no offer, so a stray open ballot never
            // outlives the intermission.
            if (offeredCurse == null) return;
            Curse curse = offeredCurse.Value;
            offeredCurse = null;
            if (passed)
            {
                acceptedCurse = curse;
                // Added to the wave's curses directly; the one-weather rule was already checked
                // when the offer was refreshed.
                nextCurses.Add(curse);
                // The reward is fixed now, by the fighter count at the wave's start; BeginWave
                // zeroes it if the curse fails to start.
                curseReward = ChallengeTreasure();
                Announce("Challenge accepted: " + GauntletCurses.Name(curse) + "! Beat this wave for " +
                    GauntletCurses.Treasures(curseReward) + ChallengePerkText() + ".");
            }
            else if (yes > 0)
                Announce("Not enough votes for the curse challenge: no " + GauntletCurses.Name(curse) +
                    " this wave.");
            // Nobody for it: the wave simply comes without the extra curse, and no word of it.
        }

        /// <summary>Puts the wave's curse bonus in the spoils chest, and says what it came to.</summary>
        private string PayCurseReward(int beatenWave)
        {
            int treasure = curseReward;
            // Zeroed before paying, so a second call pays nothing.
            curseReward = 0;            // paid once
            if (treasure <= 0) return "";
            // The treasure count is handed to ArmoryStock, which rolls the items; the message
            // counts the items it returns.
            List<string> rolled = ArmoryStock.AddCurseReward(site!, beatenWave, treasure, rng);
            Jotunn.Logger.LogInfo("Curse challenge beaten on wave " + beatenWave + ": " + string.Join(", ", rolled));
            return rolled.Count > 0 ? " Curse challenge beaten: " + GauntletCurses.Treasures(rolled.Count) + " in the spoils chest!" : "";
        }

        // === Perks ==========================================================================

        private static bool PerksOn => GauntletConfig.Perks.Value;

        /// <summary>
        /// With perks off, or a negative setting, the challenge gives no picks.
        /// </summary>
        private static int ChallengePicks()   => PerksOn ? Mathf.Max(0, GauntletConfig.ChallengePerkPicks.Value) : 0;

        /// <summary>
        /// Worded for none, one, or several picks.
        /// </summary>
        private static string ChallengePerkText()
            => ChallengePicks() <= 0 ? "" :
                   ChallengePicks() == 1 ? " and an extra perk pick each"
                                         : " and " + ChallengePicks() + " extra perk picks each";

        private static string Picks(int count) => GauntletPerks.Picks(count);

        /// <summary>
        /// Perk tiers follow the wave at Normal settings, whatever the run's difficulty.
        /// </summary>
        private int PerkTier() => WavePlanner.TierFor(Wave, GauntletConfig.ToWaveSettings(Difficulty.Normal));

        /// <summary>
        /// Each call hands out the next offer id.
        /// </summary>
        private int NextPerkOffer() => ++perkSequence;

        /// <summary>The dice perk offers are rolled with: this wave's tier and tier odds.</summary>
        private PerkDice Dice() => new PerkDice
        {
            Tier = PerkTier(),
            Odds = GauntletPerks.OddsFor(Wave, GauntletConfig.TierOdds(false), GauntletConfig.TierOdds(true)),
            Rng = rng, NextId = NextPerkOffer
        };

        /// <summary>Grants every fighter the same picks, <paramref name="boosted"/> of them boosted.</summary>
        private void GrantPerks(int picks, int boosted)
        {
            // Nothing to do when both counts are zero or less.
            if (picks <= 0 && boosted <= 0) return;
            // One set of dice serves every fighter, sharing the generator and the offer counter.
            PerkDice dice = Dice();
            // Bots don't get perks.
            foreach (Fighter f in fighters.Where(f => !f.IsBot))
                f.Perks.Grant(picks, boosted, dice);
        }

        /// <summary>What beating this wave is worth in perks: the picks per wave, plus the
        /// challenge's picks, plus a chance at another for each curse and harpoon overcome.</summary>
        private int BeatenWavePicks(out string text, out int boosted)
        {
            text = "";
            boosted = 0;
            if (!PerksOn) return 0;
            int picks = Mathf.Max(0, GauntletConfig.PicksPerWave.Value);
            // The challenge's picks only count if the challenge curse was on the wave.
            int extras = challengeTaken ? ChallengePicks() : 0;

            // Each overcome curse, and a harpoon, may earn another perk.
            int overcome = activeCurses.Count + (waveHarpooned ? 1 : 0);
            int bonus = 0;
            float chance = GauntletConfig.CursePerkChance.Value;
            // Example: 2 curses and a harpoon at a 0.5 chance make three rolls; if two succeed,
            // bonus is 2.
            for (int i = 0; i < overcome; i++)
                if (rng.NextDouble() < chance) bonus++;

            // Example: 1 pick per wave, 1 challenge pick and a bonus of 2 make 4, announced as 4
            // picks each with both notes.
            int total = picks + extras + bonus;
            if (total <= 0) return 0;
            var notes = new List<string>();
            if (extras > 0) notes.Add("+" + extras + " a tier better, for the curse challenge");
            if (bonus > 0) notes.Add("+" + bonus + " because the " +
                (overcome == 1 ? "curse" : "curses") + " paid off");
            text = " " + Picks(total) + " each" + (notes.Count > 0 ? " (" + string.Join(", ", notes) + ")!" : ".");
            if (bonus > 0)
                Jotunn.Logger.LogInfo("Wave " + Wave + "'s " + overcome + " curse(s) paid off with " +
                    bonus + " extra perk pick(s).");
            boosted = extras;
            // The challenge's picks are returned through boosted and left out of the count, so
            // GrantPerks gets 3 plain and 1 boosted for the example above.
            return total - extras;
        }

        /// <summary>A fighter chose one of their offered perks.</summary>
        public void OnPerkPick(long sender, int offerId, int slot)
        {
            if (!IsActive || ZRoutedRpc.instance == null) return;
            // The host's own calls come with this instance's routed id; the host's fighter has
            // PeerId 0.
            long peer = sender == ZRoutedRpc.instance.m_id ? 0L : sender;
            Fighter? f = fighters.FirstOrDefault(x => !x.IsBot && x.PeerId == peer);
            if (f == null) return;
            // A GauntletPlayer is built from the fighter only to address the message.
            var who = new GauntletPlayer { PeerId = f.PeerId, Name = f.Name };
            // During a wave the pick is refused and the player told so.
            if (Phase != RunPhase.Intermission)
            {
                GauntletPlayers.Message(who, MessageHud.MessageType.Center, "Perks are picked between waves.");
                return;
            }
            // Take checks the offer id and slot against the sheet; a stale or bad pick changes
            // nothing, and the HUD is sent again either way.
            if (f.Perks.Take(offerId, slot, Dice(), out Perk perk))
            {
                int step = f.Perks.Steps(perk);
                string more = f.Perks.Picks > 0 ? " " + Picks(f.Perks.Picks) + " left." : "";
                GauntletPlayers.Message(who, MessageHud.MessageType.Center,
                    GauntletPerks.Title(perk, step) + ": " + GauntletPerks.Effect(perk, step) + "." + more);
                Jotunn.Logger.LogInfo(f.Name + " took " + GauntletPerks.Title(perk, step) + "; perks: " +
                                      GauntletPerks.List(f.Perks.AllSteps) + ".");
            }
            SendHud();
        }

        /// <summary>Copies this fighter's offer and picks into the shared HUD state.</summary>
        private void FillPerks(HudState hud, long peer)
        {
            Fighter? f = fighters.FirstOrDefault(x => !x.IsBot && x.PeerId == peer);
            // A peer that isn't a player fighter gets empty perk fields, so an earlier value in
            // the shared state doesn't carry over to it.
            if (f == null)
            {
                hud.PerkPicks = hud.PerkOfferId = 0;
                hud.PerkOffer = new int[0];
                hud.PerkSteps = new int[0];
                hud.PerkBoosted = false;
                return;
            }
            // The HUD state object is shared across peers in SendHud, so every perk field is
            // overwritten for each one.
            hud.PerkPicks = f.Perks.Picks;
            hud.PerkOfferId = f.Perks.OfferId;
            hud.PerkOffer = f.Perks.Offer.Select(p => (int)p).ToArray();
            hud.PerkSteps = f.Perks.AllSteps;
            hud.PerkBoosted = f.Perks.OfferBoosted;
        }

        /// <summary>
        /// Bots are left out, since they have no perks.
        /// </summary>
        private string PerkSummary()
            => string.Join("; ", fighters.Where(f => !f.IsBot)
                .Select(f => f.Name + ": " + GauntletPerks.List(f.Perks.AllSteps) +
                              (f.Perks.Picks > 0 ? " (" + Picks(f.Perks.Picks) + " to spend)" : ""))
                .ToArray());

        /// <summary>'arena perk name': gives the host that perk, one step more.</summary>
        public string GivePerk(string name)
        {
            if (!ZNet.instance || !ZNet.instance.IsServer()) return "Only the host can give perks.";
            if (!IsActive) return "Start a run first (arena start).";
            if (string.IsNullOrWhiteSpace(name) || !GauntletPerks.TryParse(name, out Perk perk))
                return "Give which perk? One of: " + string.Join(", ", GauntletPerks.All.Select(GauntletPerks.Name).ToArray()) + ".";
            // The host's fighter is the one with PeerId 0.
            Fighter? f = fighters.FirstOrDefault(x => !x.IsBot && x.PeerId == 0);
            if (f == null) return "You're not fighting in this run.";
            // Give refuses a perk already at its cap.
            if (!f.Perks.Give(perk))
                return "You have all the " + GauntletPerks.Name(perk) + " you can take (" + GauntletPerks.Roman(GauntletPerks.Cap(perk)) + ").";
            int step = f.Perks.Steps(perk);
            Jotunn.Logger.LogInfo(f.Name + " gave themselves " + GauntletPerks.Title(perk, step) + "; perks: " +
                                  GauntletPerks.List(f.Perks.AllSteps) + ".");
            SendHud();
            return GauntletPerks.Title(perk, step) + " (" + GauntletPerks.TierName(GauntletPerks.Tier(perk)) + "): " +
                   GauntletPerks.Effect(perk, step) + ". " +
                   (perk == Perk.WolfPack ? "Wolves come with the next wave." : "");
        }

        // === The golden fuling ==============================================================

        /// <summary>The golden fuling shows up in the wave sometimes: another chance at treasure.</summary>
        private void RollFuling()
        {
            // Every wave resets the fuling, whether or not one is rolled.
            waveClock = 0;
            fuling = ZDOID.None;
            fulingCatcher = null;
            bool spawns = Wave >= GauntletConfig.FirstGoldenFulingWave.Value &&
                          rng.NextDouble() < GauntletConfig.GoldenFulingChance.Value;
            // When rolled, the fuling appears between 8 and 22 seconds into the wave; -1 means
            // none this wave.
            fulingAt = spawns ? 8 + (float)rng.NextDouble() * 14 : -1;
        }

        private void UpdateFuling(float dt)
        {
            // The wave clock only advances while spawning or fighting and not paused.
            waveClock += dt;
            // Nothing happens with no pen open, so the fuling waits for the host to come back.
            if (fulingAt < 0 || waveClock < fulingAt || openPens.Count == 0) return;
            // Cleared before the spawn, so a failed spawn isn't tried again this wave.
            fulingAt = -1;

            // Appears at a random open pen.
            int pen = openPens[rng.Next(openPens.Count)];
            // The fuling comes in at a boss spawn point, at the wave's tier under Normal settings.
            Character appeared = GoldenFuling.Spawn(site!, GauntletSpawner.BossPoint(site!, pen), runId,
                                  WavePlanner.TierFor(Wave, GauntletConfig.ToWaveSettings(Difficulty.Normal)));
            if (!appeared) return;
            fuling = appeared.GetZDOID();
            fulingSeen = appeared.transform.position;
            // The catch window is at least 10 seconds, whatever the config says.
            fulingLeft = Mathf.Max(10, GauntletConfig.GoldenFulingSeconds.Value);
            fulingWarned = false;
            GauntletSounds.Broadcast(GauntletSound.Coins, fulingSeen);
            Announce("A GOLDEN FULING scurries into the arena! Catch it within " +
                     Mathf.RoundToInt(fulingLeft) + " seconds and its hoard is yours!");
        }

        private void MaintainFuling()
        {
            // Nothing to check without a fuling out.
            if (fuling.IsNone() || ZDOMan.instance == null) return;
            ZDO zdo = ZDOMan.instance.GetZDO(fuling);
            if (zdo == null)
            {
                fuling = ZDOID.None;   // killed and despawned
                return;
            }
            // A fuling at zero health counts as caught before the world removes it.
            if (zdo.GetFloat(ZDOVars.s_health, 1f) <= 0)   // dying; ZNetScene removes it
            {
                RecordTreasureDeath(fuling, runId);   // killed: the hoard's collectable now
                return;
            }
            fulingSeen = zdo.GetPosition();
            // One second per maintenance pass.
            fulingLeft--;
            if (!fulingWarned && fulingLeft <= 10)
            {
                fulingWarned = true;
                Announce("The Golden Fuling is getting away!");
            }
            // FulingEscapes checks its health once more, so a fuling dying on the last second is
            // still caught.
            if (fulingLeft <= 0) FulingEscapes("The Golden Fuling got away with its hoard!");
        }

        /// <summary>The fuling was caught: its hoard goes into the spoils chest.</summary>
        private void FulingCaught()
        {
            List<string> items = ArmoryStock.AddHoard(site!, Wave, fighters.Count, rng);
            GauntletSounds.Broadcast(GauntletSound.Coins, fulingSeen);
            // With no fighter's kill recorded, the announcement says "You".
            string who = string.IsNullOrEmpty(fulingCatcher) ? "You" : fulingCatcher;
            Announce(who + " caught the Golden Fuling! Its hoard is in the spoils chest: " +
                     items.Count + " treasures.");
            Jotunn.Logger.LogInfo("Golden Fuling caught by " + who + ": " + string.Join(", ", items));
        }

        /// <summary>Something of this run died: if it was the fuling, it's caught.</summary>
        public void RecordTreasureDeath(ZDOID victim, int run)
        {
            // Only the current run's current fuling counts; anything else is ignored.
            if (!IsActive || run != runId || fuling.IsNone() || victim != fuling) return;
            // Where it died is where the hoard was won.
            ZDO? dead = ZDOMan.instance?.GetZDO(fuling);
            if (dead != null) fulingSeen = dead.GetPosition();
            // Cleared before paying, so a second report of the same death pays nothing.
            fuling = ZDOID.None;
            FulingCaught();
        }

        private void FulingEscapes(string? message)
        {
            // Also cancels a fuling that hadn't appeared yet.
            fulingAt = -1;
            if (fuling.IsNone()) return;
            ZDO? zdo = ZDOMan.instance?.GetZDO(fuling);
            // A fuling at zero health is caught rather than lost.
            if (zdo != null && zdo.GetFloat(ZDOVars.s_health, 1f) <= 0)
            {
                RecordTreasureDeath(fuling, runId);   // died on its way out: still a catch
                return;
            }
            fuling = ZDOID.None;
            // Already gone from the world: nothing to remove or announce.
            if (zdo == null) return;
            GauntletSounds.Broadcast(GauntletSound.Vanish, zdo.GetPosition() + Vector3.up);
            GauntletSpawner.Destroy(zdo);
            if (message != null) Announce(message);
        }

        /// <summary>What's ahead in the coming wave: ragnarök, the harpoon, the traps, the curses and the challenge.</summary>
        private void AnnounceNextWave()
        {
            // Ragnarök is read from the wave schedule, before the plan exists.
            if (WavePlanner.KindFor(Wave, GauntletConfig.ToWaveSettings(Difficulty)) == WaveKind.Ragnarok)
                Announce("Wave " + Wave + " is scheduled for RAGNARÖK: a horde from up to " +
                         GauntletConfig.RagnarokBiomes.Value + " unlocked biomes!");
            if (harpoonNext) Announce(HarpoonAnnouncement());
            AnnounceTraps();
            AnnounceCurses();
            AnnounceCurseVote();
        }

        // === Harpooned ======================================================================

        /// <summary>Sometimes the fighters are chained together for the next wave.</summary>
        private void RollHarpoon()
        {
            // Both requests are read and cleared first, so each one only affects this roll.
            bool asked = harpoonForced;
            bool off = harpoonOff;
            harpoonForced = harpoonOff = false;
            harpoonNext = false;
            // With fewer than two fighters, bots counted, there's no harpoon, and the host is told
            // only if they'd asked for one.
            if (fighters.Count < 2)
            {
                if (asked) Announce("No harpoons this time: the chains take two fighters. " +
                                    "Add a bot with 'arena bots 1' before the next run.");
                return;
            }
            // A request for chains beats both the roll and a request for none.
            harpoonNext = asked || (!off && Wave >= GauntletConfig.FirstHarpoonedWave.Value &&
                                    rng.NextDouble() < GauntletConfig.HarpoonedChance.Value);
        }

        private string HarpoonAnnouncement()
            => "Wave " + Wave + " is HARPOONED: you'll all be chained together!" +
               (GauntletConfig.Clothesline.Value
                   ? " Run with the chain spread out and sweep it into monsters to knock them flat."
                   : "");

        /// <summary>
        /// "arena chain": harpoons the next wave whatever the roll. "arena chain none" takes it
        /// off the next wave, and the host can harpoon a wave the intermission has already rolled.
        /// </summary>
        public string HarpoonNextWave(string? arg)
        {
            if (!ZNet.instance || !ZNet.instance.IsServer()) return "Only the host can harpoon a wave.";
            bool intermission = Phase == RunPhase.Intermission;
            // A null argument counts as empty: harpoon the next wave.
            string word = (arg ?? "").Trim().ToLowerInvariant();
            if (word == "none" || word == "off" || word == "clear")
            {
                harpoonForced = false;
                // Between waves the request is stored; a forced harpoon is withdrawn either way.
                if (!intermission)
                {
                    harpoonOff = true;
                    return IsActive ? "The next wave won't be harpooned."
                                    : "The first wave of the next run won't be harpooned.";
                }
                if (!harpoonNext) return "Wave " + Wave + " isn't harpooned.";
                harpoonNext = false;
                Announce("Wave " + Wave + " won't be harpooned after all.");
                SendHud();
                return "Wave " + Wave + " is no longer harpooned.";
            }
            // Only an empty argument or "on" harpoons; anything else shows the usage.
            if (word.Length > 0 && word != "on") return "Use: arena chain (harpoon the next wave), or arena chain none.";

            if (!intermission)
            {
                harpoonForced = true;
                // A request for chains cancels an earlier request for none.
                harpoonOff = false;
                return (IsActive ? "The next wave will be harpooned." : "The first wave of the next run will be harpooned.") +
                       " It takes two fighters; bots count.";
            }
            if (harpoonNext) return "Wave " + Wave + " is already harpooned.";
            // Counts all fighters, bots included, as the roll does.
            if (fighters.Count < 2) return "The chains take two fighters. Add a bot with 'arena bots 1' before the next run.";

            harpoonNext = true;
            Announce(HarpoonAnnouncement());
            SendHud();
            return "Wave " + Wave + " is harpooned.";
        }

        /// <summary>Chains the fighters for the wave, if it's harpooned. Returns what to add to the announcement.</summary>
        private string StartHarpoon()
        {
            // StartChains only runs when the wave is harpooned, and may still fail if fewer than
            // two fighters are alive with a body.
            bool chained = harpoonNext && StartChains();
            if (harpoonNext && !chained) Jotunn.Logger.LogInfo("Not enough fighters for the chains.");
            harpoonNext = false;
            // Records whether chains actually went on, which is what the bonus perks count.
            waveHarpooned = chained;
            return chained ? " HARPOONED!" : "";
        }

        // === Curses =========================================================================

        /// <summary>
        /// Rolls the next wave's curses: from FirstCursedWave on, a wave is cursed
        /// CurseChance of the time, and a cursed wave sometimes carries a second.
        /// Whatever the host forced is added after, and a forced weather curse replaces
        /// a rolled one (a wave has one weather). Curses turned off in the config are
        /// never rolled, but can still be forced.
        /// </summary>
        private void RollCurses()
        {
            // The list is rebuilt from scratch every intermission.
            nextCurses.Clear();
            // A request for no curses skips the random roll once, and is cleared here whether or
            // not it applied.
            bool roll = !cursesOff;
            cursesOff = false;

            if (roll && Wave >= GauntletConfig.FirstCursedWave.Value &&
                rng.NextDouble() < GauntletConfig.CurseChance.Value)
            {
                AddRandomCurse();
                // The second curse is only rolled when the first was, so a wave has two curses at
                // DoubleCurseChance times CurseChance.
                if (rng.NextDouble() < GauntletConfig.DoubleCurseChance.Value) AddRandomCurse();
            }

            foreach (Curse curse in forcedCurses)
            {
                if (nextCurses.Contains(curse)) continue;
                // Forced curses skip the config and weather checks but still need two fighters
                // when the curse does; a refused one is announced with the reason.
                if (!CanCurse(curse, out string why, forced: true))
                {
                    Announce("No " + GauntletCurses.Name(curse) + " this time: " + why);
                    continue;
                }
                // A forced weather replaces any rolled weather, since a wave has one at most.
                nextCurses.RemoveAll(c => GauntletCurses.IsWeather(curse) && GauntletCurses.IsWeather(c));
                nextCurses.Add(curse);
            }
            // Requests are spent whether or not they were applied.
            forcedCurses.Clear();
        }

        private void AddRandomCurse()
        {
            // Candidates are the curses not yet on the wave that CanCurse allows unforced.
            List<Curse> left = GauntletCurses.All.Where(c => !nextCurses.Contains(c) && CanCurse(c, out _)).ToList();
            if (left.Count > 0) nextCurses.Add(left[rng.Next(left.Count)]);
        }

        private bool CanCurse(Curse curse, out string why, bool forced = false)
        {
            string name = GauntletCurses.Name(curse);
            why = null;
            // Checks run in order, and only the first reason found is reported.
            if (!forced && !GauntletConfig.CurseEnabled(curse))
                why = name + " is turned off in the config.";
            else if (GauntletCurses.NeedsTwo(curse) && fighters.Count < 2)
                why = name + " takes two fighters. Add a bot with 'arena bots 1' before the next run.";
            else if (!forced && GauntletCurses.IsWeather(curse) && nextCurses.Any(GauntletCurses.IsWeather))
                why = "A wave has one weather at most.";
            return why == null;
        }

        private void AnnounceCurses()
        {
            if (nextCurses.Count > 0) Announce(GauntletCurses.Announcement(Wave, nextCurses));
        }

        /// <summary>Puts the wave's curses in force. Returns what to add to the announcement.</summary>
        private string StartCurses()
        {
            // The bait is cleared before the curses start, so only a Delicious picked this wave
            // sets one.
            activeCurses.Clear();
            bait = ZDOID.None;
            baitName = "";

            var missing = new List<string>();
            foreach (Curse curse in nextCurses)
            {
                // A curse that can't start is dropped from the wave and only logged.
                if (StartCurse(curse)) activeCurses.Add(curse);
                else missing.Add(GauntletCurses.Name(curse));
            }
            // Emptied, so nextCurses holds nothing until the next roll.
            nextCurses.Clear();
            if (missing.Count > 0) Jotunn.Logger.LogInfo("Not enough fighters for: " + string.Join(", ", missing) + ".");

            // Nothing is sent for an uncursed wave.
            if (activeCurses.Count == 0) return "";
            SendCurses();
            Jotunn.Logger.LogInfo("Wave " + Wave + " is cursed: " + GauntletCurses.List(activeCurses) + ".");
            return " CURSED: " + GauntletCurses.List(activeCurses) + "!";
        }

        /// <summary>One curse's setup. True if there's what it takes to run it.</summary>
        private bool StartCurse(Curse curse)
        {
            switch (curse)
            {
                case Curse.Delicious:
                    // Delicious needs a live fighter with a body to be the bait.
                    return PickBait();
                case Curse.MusicalChairs:
                    // The swap clock starts full at the wave's start.
                    swapTimer = MusicalChairsInterval;
                    swapWarned = false;
                    // Musical chairs needs two live fighters with bodies, bots included.
                    return fighters.Count(f => f.WasAlive && !f.Self.IsNone()) >= 2;
                default:
                    return true;
            }
        }

        /// <summary>
        /// At least 10 seconds between swaps, whatever the config says.
        /// </summary>
        private static float MusicalChairsInterval => Mathf.Max(10f, GauntletConfig.MusicalChairsSeconds.Value);

        /// <summary>Keeps the curses going: a new bait when the old one falls, the musical chairs clock, and re-sending the curses.</summary>
        private void MaintainCurses()
        {
            bool rebait = false;

            if (activeCurses.Contains(Curse.Delicious))
            {
                // The bait's fighter is found by body; no bait, or a body that isn't a fighter's,
                // gives null.
                Fighter? holder = fighters.FirstOrDefault(f => !bait.IsNone() && f.Self == bait);
                // A bait that died or left passes to another live fighter.
                if (holder == null || !holder.WasAlive)
                {
                    string gone = baitName;
                    // PickBait skips the current bait, so someone else is chosen.
                    rebait = PickBait();
                    if (rebait) Announce((gone.Length > 0 ? gone + " is off the menu. " : "") +
                                         baitName + " smells DELICIOUS now!");
                    else if (!bait.IsNone())
                    {
                        // Nobody left to be the bait.
                        bait = ZDOID.None;
                        baitName = "";
                        // With nobody to pick, the bait is cleared and the change is sent at once.
                        rebait = true;
                    }
                }
            }

            if (activeCurses.Contains(Curse.MusicalChairs))
            {
                // One second per maintenance pass.
                swapTimer--;
                // The warning needs two fighters in the fight; the swap comes due regardless, and
                // SwapPlaces does nothing with fewer than two.
                bool fighting = fighters.Count(f => f.WasAlive && f.InFight) >= 2;
                if (!swapWarned && swapTimer <= SwapWarningSeconds && fighting)
                {
                    swapWarned = true;
                    Announce("Musical chairs in " + Mathf.CeilToInt(Mathf.Max(1, swapTimer)) + "...");
                }
                if (swapTimer <= 0)
                {
                    swapTimer = MusicalChairsInterval;
                    swapWarned = false;
                    SwapPlaces();
                }
            }

            curseResendTimer--;
            // A bait change is sent at once; otherwise curses go out every CurseResendSeconds.
            if (rebait || curseResendTimer <= 0) SendCurses();
        }

        private bool PickBait()
        {
            // Live fighters with a body, bots included, other than the current bait.
            List<Fighter> standing = fighters.Where(f => f.WasAlive && !f.Self.IsNone() && f.Self != bait).ToList();
            if (standing.Count == 0) return false;
            Fighter next = standing[rng.Next(standing.Count)];
            bait = next.Self;
            baitName = next.Name;
            return true;
        }

        private void SwapPlaces()
        {
            // Live fighters in the fight only, and none with a teleport still on its way.
            List<Fighter> fighting = fighters
                .Where(f => f.WasAlive && f.InFight && !f.Self.IsNone() && !f.Destination.HasValue)
                .OrderBy(f => rng.Next()).ToList();
            if (fighting.Count < 2) return;
            // The positions are copied before anyone moves, so every fighter goes to a spot
            // someone else held.
            var spots = fighting.Select(f => f.Position).ToList();
            for (int i = 0; i < fighting.Count; i++)
            {
                // Each fighter takes the next one's spot: shuffled A, B, C go to B's, C's and A's,
                // slightly raised.
                Vector3 spot = spots[(i + 1) % spots.Count] + Vector3.up * 0.3f;
                Vector3 toward = site!.Center - spot;
                toward.y = 0;
                // Each fighter faces the arena's center, or the site's facing when the spot is
                // right at it.
                Quaternion facing = toward.sqrMagnitude > 0.01f
                    ? Quaternion.LookRotation(toward) : site.Facing;
                Teleport(fighting[i], spot, facing);
                fighting[i].Position = spot;   // a bot's last reported spot is now a lie
            }
            Announce("MUSICAL CHAIRS! Everyone swaps places!");
        }

        /// <summary>(Re)sends the wave's curses; run again later for the monsters that came since.</summary>
        private void SendCurses()
        {
            // The timer restarts even when there's no site.
            curseResendTimer = CurseResendSeconds;
            if (site == null) return;
            GauntletCurses.Send(activeCurses, bait, site.Center);
        }

        /// <summary>Takes the wave's curses and chains off.</summary>
        private void LiftCurses()
        {
            // Chains go with the curses at every round's end and at the run's end.
            ReleaseChains();
            bool were = activeCurses.Count > 0;
            activeCurses.Clear();
            bait = ZDOID.None;
            baitName = "";
            // The now-empty list is only sent when there were curses to take away.
            if (were && site != null) GauntletCurses.Send(activeCurses, bait, site.Center);
        }

        // === Traps ==========================================================================

        /// <summary>Rolls the next wave's traps, with whatever the host asked for.</summary>
        private void RollTraps()
        {
            // A request for no traps only applies to this roll.
            bool off = trapsOff;
            trapsOff = false;
            // Roll combines the config's traps for the wave with the forced kinds; the off flag
            // goes along with them.
            List<PlacedTrap> rolled = TrapPlan.Roll(Wave, GauntletConfig.ToTrapSettings(), forcedTraps, off, rng);
            forcedTraps.Clear();
            bool were = traps.Count > 0;
            traps.Clear();
            traps.AddRange(rolled);
            trapsArmed = false;
            // Until armed, the traps are scaled to the tier planned for the wave at the run's
            // difficulty.
            trapTier = WavePlanner.TierFor(Wave, GauntletConfig.ToWaveSettings(Difficulty));
            // Sent when there are traps now, or when the old ones need to be taken away.
            if (traps.Count > 0 || were) NewTraps();
        }

        /// <summary>A fresh layout for the traps, sent out at once.</summary>
        private void NewTraps()
        {
            // Never 0, like the run id.
            trapPlan = rng.Next(1, int.MaxValue);
            SendTraps();
        }

        private void SendTraps()
        {
            // Without a site nothing is sent.
            if (site != null)
                GauntletTraps.Send(site, traps, trapPlan, trapsArmed, trapsArmedAt, trapTier, GauntletConfig.TrapDamage.Value);
        }

        /// <summary>Arms the wave's traps as it starts.</summary>
        private void ArmTraps()
        {
            // An empty wave has nothing to arm, and trapsArmed stays false.
            if (traps.Count == 0) return;
            trapsArmed = true;
            trapsArmedAt = GauntletTraps.Now;
            // Once armed, the damage follows the wave plan's own tier.
            if (CurrentPlan != null) trapTier = CurrentPlan.Tier;
            SendTraps();
            Jotunn.Logger.LogInfo("Traps armed: " + TrapPlan.Describe(traps) + ", at tier " + trapTier + " x" +
                                  GauntletConfig.TrapDamage.Value.ToString("0.##") + ".");
        }

        /// <summary>Takes every trap out.</summary>
        private void ClearTraps()
        {
            bool were = traps.Count > 0;
            traps.Clear();
            trapsArmed = false;
            // Sent only when there were traps, so their removal reaches everyone.
            if (were) NewTraps();
        }

        /// <summary>Announces the next wave's traps, unless they were announced already.</summary>
        private void AnnounceTraps()
        {
            // An empty list resets the memory, so the next non-empty list is always announced.
            if (traps.Count == 0) { trapsAnnounced = ""; return; }
            string on = TrapPlan.Describe(traps);
            // The same list worded the same way isn't announced twice in a row.
            if (on == trapsAnnounced) return;
            trapsAnnounced = on;
            Announce(TrapPlan.Announcement(Wave, traps));
        }


        /// <summary>
        /// Links consecutive live fighters with chains. Fewer than two gets no chains.
        /// </summary>
        private bool StartChains()
        {
            chains.Clear();
            // Fighters alive with a body, bots included, in the fighters list's order.
            List<ZDOID> harpooned = fighters.Where(f => f.WasAlive && !f.Self.IsNone()).Select(f => f.Self).ToList();
            // Consecutive links: A, B and C give the pairs (A, B) and (B, C), two chains.
            for (int i = 0; i + 1 < harpooned.Count; i++) chains.Add((harpooned[i], harpooned[i + 1]));
            if (chains.Count == 0) return false;
            GauntletChains.Send(chains, GauntletConfig.ChainLength.Value);
            chainResendTimer = ChainResendSeconds;
            Jotunn.Logger.LogInfo("Wave " + Wave + " is chained: " + chains.Count + " chain(s) of " +
                                  GauntletConfig.ChainLength.Value.ToString("0.#") + " m.");
            return true;
        }

        /// <summary>
        /// Drops chains that no longer hold, and re-sends the rest now and then.
        /// </summary>
        private void MaintainChains()
        {
            // Any chain that no longer holds is removed.
            int released = chains.RemoveAll(c => !GauntletChains.Holds(c.Item1, c.Item2));
            chainResendTimer -= MaintenanceInterval;
            // Sent again only when a chain broke or the resend timer ran out.
            if (released == 0 && chainResendTimer > 0) return;
            chainResendTimer = ChainResendSeconds;
            if (chains.Count > 0) GauntletChains.Send(chains, GauntletConfig.ChainLength.Value);
            else GauntletChains.Clear();
        }

        /// <summary>Takes the chains off.</summary>
        private void ReleaseChains()
        {
            // Cleared everywhere only when there were chains.
            bool were = chains.Count > 0;
            chains.Clear();
            if (were) GauntletChains.Clear();
        }

        // === Groups =========================================================================

        private void SpawnGroup()
        {
            // Example: MaxAlive 20 with 18 alive leaves room 2, so at most 2 go out even if the
            // group is 6.
            int room = Mathf.Max(1, GauntletConfig.MaxAlive.Value) - AliveCount;
            int count = Mathf.Min(new[] { room, groupSize, queue.Count });
            // With no room or no open pen, the timers aren't reset, so this is tried again next
            // frame.
            if (count <= 0 || openPens.Count == 0) return;

            // The next group is due after GroupInterval, but never sooner than MinGroupGap.
            groupTimer = Mathf.Max(MinGroupGap, GauntletConfig.GroupInterval.Value);
            sinceGroup = 0;

            // Each group starts at a random pen, a few monsters to a pen.
            int start = rng.Next(openPens.Count);
            for (int i = 0; i < count; i++)
            {
                int pen = openPens[(start + i / PerPen) % openPens.Count];
                SpawnOrder order = queue.Dequeue();
                if (order.Boss)
                {
                    // The first boss to spawn fixes the entry pen for the rest of the wave.
                    if (bossEntryPen < 0) bossEntryPen = pen;
                    // Further bosses come in from pens spread out from the first one's.
                    int first = openPens.IndexOf(bossEntryPen);
                    // If that pen has since closed, the group's starting pen stands in.
                    if (first < 0) first = start;
                    // Further bosses are spread half the open pens away: with 6 open pens and the
                    // first boss at index 2, twin 1 goes to (2 + 1 * 3) % 6 = 5.
                    pen = openPens[(first + order.BossIndex * Mathf.Max(1, openPens.Count / 2)) % openPens.Count];
                }
                Vector3 at = order.Boss ? GauntletSpawner.BossPoint(site!, pen) : GauntletSpawner.PenPoint(site!, pen);
                // Twin bosses sharing the only pen each step to one side of it.
                if (order.Boss && order.BossCount == 2 && openPens.Count == 1)
                {
                    // With one pen, twins are pushed 3 m to either side, across the line from the
                    // center to the spawn point.
                    Vector3 side = Vector3.Cross(Vector3.up, (at - site!.Center).normalized);
                    at += side * (order.BossIndex == 0 ? -3f : 3f);
                }
                Character c = GauntletSpawner.Spawn(order, at, runId);
                // Never came off (prefab missing, say): the wave goes on without it.
                if (!c) continue;
                // Tracked by its ZDO uid; the order stays with it so it can be re-queued.
                mobs.Add(new Mob { Id = c.m_nview.GetZDO().m_uid, Order = order });
                if ((order.Traits & MonsterTrait.Explosive) != 0)
                    explosiveSources[c.GetZDOID()] = order;
                // Each boss is announced once, by its index, even if it's re-queued and spawns
                // again.
                if (order.Boss && announcedBosses.Add(order.BossIndex))
                {
                    string twin = order.BossCount == 2
                        ? " (twin " + (order.BossIndex + 1) + " of 2)"
                        : "";
                    Announce(c.m_name + twin + " enters the arena with " + (c.GetHealthPercentage() * 100).ToString("0.#") + "% health!");
                }
            }
        }

        // === Round ==========================================================================

        private void NextRound(string headline, bool beaten = false)
        {
            // Any fuling still out leaves with the wave, unless it's already dying.
            FulingEscapes("The Golden Fuling slipped away with the end of the wave.");
            int boostedPicks = 0;
            string perkText = "";
            // Perks are worked out before Wave++ and LiftCurses, since they read the wave's curses
            // and harpoon.
            int wavePicks = beaten ? BeatenWavePicks(out perkText, out boostedPicks) : 0;
            challengeTaken = waveHarpooned = false;           // the wave's over: its bonuses don't carry on
            // From here on Wave is the coming wave.
            Wave++;
            LiftCurses();
            ArenaGate.Set(site!.FindGate(), true, false);
            // Restocks for the coming wave, with spoils in the chest.
            BossMead? mead = Restock(false, spoils: true);
            // Wave - 1 is the wave just beaten; only a beaten wave pays the challenge.
            string curseNote = beaten ? PayCurseReward(Wave - 1) : "";
            // A skipped wave's challenge is forfeit.
            curseReward = 0;
            // Wolves go and charmed monsters are released with the wave.
            ClearAllies();
            GrantPerks(wavePicks, boostedPicks);
            ReadyBots();
            // The intermission starts before the roll, since HandOutTorches only acts in
            // Intermission.
            BeginIntermission(GauntletConfig.Intermission.Value);
            RollNextWave();
            Announce(headline + curseNote + perkText +
                     " The armory is open and restocked, with spoils in the chest. " +
                     "Wave " + Wave + " in " + Mathf.CeilToInt(PhaseTimer) + "s.");
            AnnounceNextWave();
            AnnounceBossMead(mead);
            SendHud();
        }

        /// <summary>
        /// This round's gear on every station and the bots: the whole ladder when
        /// <paramref name="cumulative"/> (the run's start), just the new round's otherwise.
        /// Returns the boss mead on the table, if any.
        /// </summary>
        private BossMead? Restock(bool cumulative, bool spoils)
        {
            // Only player fighters' stations are stocked; bots get their gear as lists.
            var stations = fighters.Where(f => !f.IsBot).Select(f => f.Station).ToList();
            // The fighter count, bots included, is passed alongside the stations.
            string report = ArmoryStock.Restock(site!, Wave, stations, fighters.Count, cumulative, spoils, ref bowGiven,
                                                rng, out List<string> botGear, out BossMead? mead);
            // Every bot gets the same gear list added to its own.
            foreach (Fighter bot in fighters.Where(f => f.IsBot)) GauntletBot.AddGear(bot.Gear, botGear);
            Jotunn.Logger.LogInfo(report);
            return mead;
        }

        /// <summary>Announces the boss mead on the table, and which wave's boss it's for.</summary>
        private void AnnounceBossMead(BossMead? mead)
        {
            if (mead == null) return;
            // The boss wave is looked up at Normal settings, which may differ from the schedule
            // the run's difficulty uses.
            BossMeadAhead(Wave, GauntletConfig.ToWaveSettings(ValhallaGauntlet.Difficulty.Normal), out int bossWave);
            string when = bossWave == Wave ? "this wave" : "wave " + bossWave;
            Announce("There's a " + mead.Name + " for each of you on the table: " + mead.Boss + " leads " + when + ".");
        }

        /// <summary>
        /// Puts every bot back at its station with this round's gear, making a new one if it
        /// isn't alive.
        /// </summary>
        private void ReadyBots()
        {
            // Bots' health follows the wave's tier at Normal settings.
            float health = GauntletBot.HealthFor(WavePlanner.TierFor(Wave, GauntletConfig.ToWaveSettings(Difficulty.Normal)));
            Quaternion facing = site!.Rotation(Vector3.forward);
            foreach (Fighter bot in fighters.Where(f => f.IsBot))
            {
                // Each bot goes to its own station's front, slightly raised.
                Vector3 at = site.ToWorld(site.Layout.StationFronts[bot.Station] + Vector3.up * 0.2f);
                // A living bot is ordered back to the station and moved there; otherwise a new
                // body is made.
                if (GauntletBot.IsAlive(bot.Body, out _))
                {
                    GauntletBot.Order(bot.Body, false, at, health, bot.Gear);
                    GauntletBot.Move(bot.Body, at, facing, true);
                }
                else
                {
                    bot.Body = GauntletBot.Spawn(at, facing, runId, bot.Name, health, bot.Gear, rng);
                    // An empty id means the bot couldn't be made; it then counts as dead and out
                    // of the fight.
                    if (bot.Body.IsNone()) Jotunn.Logger.LogWarning("Couldn't make " + bot.Name + ": the bot prefab isn't registered.");
                }
                // The bot's position is set now rather than waiting for its next report.
                bot.Position = at;
                bot.WasAlive = !bot.Body.IsNone();
                bot.InFight = bot.WasAlive;
            }
        }

        // === Housekeeping ===================================================================

        /// <summary>Updates who's fighting (and who's dead), ends a run nobody's in, and pauses while the host is too far away.</summary>
        private void RefreshFighters()
        {
            GauntletPlayers.Collect(players);
            // Whether a wave is being fought decides whether a death counts for the gallery and
            // whether the armory counts as in the fight.
            bool waveOn = Phase == RunPhase.Spawning || Phase == RunPhase.Fighting;
            foreach (Fighter f in fighters)
            {
                if (f.IsBot)
                {
                    // A bot's position is only updated while it's alive, and it's in the fight
                    // when within 3 m of the arena.
                    bool alive = GauntletBot.IsAlive(f.Body, out Vector3 pos);
                    if (alive) f.Position = pos;
                    f.InFight = alive && site!.Contains(f.Position, 3f);
                    // A body that's gone (despawned, unloaded or removed) counts as a death.
                    if (f.WasAlive && !alive)
                    {
                        lastDeathTime = Time.time;
                        f.Deaths++;
                        Announce(f.Name + " has fallen! Back next round.");
                    }
                    f.WasAlive = alive;
                    continue;
                }

                // A player fighter whose peer is gone may be taken over by a player of the same
                // name.
                bool present = players.Any(p => p.PeerId == f.PeerId);
                bool rejoined = !present && TryRejoin(f);

                bool matched = false;
                foreach (GauntletPlayer p in players)
                {
                    if (p.PeerId != f.PeerId) continue;
                    matched = true;
                    f.Position = p.Position;
                    f.Character = p.Character;
                    if (f.WasAlive && !p.Alive)
                    {
                        // Only a death during a wave marks the fighter as fallen in that wave.
                        f.GalleryWave = waveOn ? Wave : 0;
                        ready.Remove(f);           // a fallen fighter's bell goes uncounted
                        lastDeathTime = Time.time;
                        f.Deaths++;
                        Announce(f.Name + " has fallen!");
                    }
                    else if (!f.WasAlive && p.Alive) Respawned(f, waveOn, rejoined);
                    // During a wave a fighter in the armory isn't in the fight; between waves the
                    // armory counts as part of the arena.
                    f.InFight = p.Alive && site!.Contains(f.Position, 3f) &&
                                   !(waveOn && site.InArmory(f.Position));
                    f.WasAlive = p.Alive;
                    // Teleports still pending are re-sent or dropped here, once per pass.
                    KeepSending(f, p.Alive);
                }
                // A fighter whose peer is gone and who wasn't taken over is out and counted as
                // dead until they come back.
                if (!matched)
                {
                    ready.Remove(f);           // not there to answer for itself: the wave starts without its bell
                    if (f.InFight) Announce(f.Name + " has left.");
                    f.InFight = false;
                    f.WasAlive = false;
                }
            }

            // Whoever left may have been the last one the bell was waiting for.
            TryStartReadyWave();

            if (fighters.Any(f => f.InFight))
            {
                emptySeconds = 0;
                emptyWarned = false;
            }
            else
            {
                // One second per pass.
                emptySeconds++;
                WarnEmptyArena();
                if (emptySeconds >= GauntletConfig.WipeGraceSeconds.Value)
                {
                    // Everyone out within RecentDeathSeconds of a death is a wipe; otherwise
                    // everyone left.
                    bool byTheArena = Time.time - lastDeathTime < RecentDeathSeconds;
                    End(byTheArena
                        ? "The arena claims you on wave " + Wave + ". " + Kills + " kills."
                        : "Everyone has left the arena. The run ends on wave " + Wave + " with " + Kills + " kills.");
                    return;
                }
            }

            // A group only spawns within active-area range of the host:
            // a pen outside it would spawn and despawn without ever being fought.
            Vector3 reference = ZNet.instance.GetReferencePosition();
            openPens.Clear();
            for (int i = 0; i < site.Layout.SpawnPoints.Count; i++)
                if (ZNetScene.InActiveArea(site.ToWorld(site.Layout.SpawnPoints[i]), reference)) openPens.Add(i);

            // No pen in range pauses the run; it's announced only when the state changes.
            bool frozen = openPens.Count == 0;
            if (frozen != Paused)
            {
                Paused = frozen;
                Announce(frozen
                    ? "The gauntlet waits for the host to come back."
                    : "The host is back. The gauntlet goes on!");
            }
        }

        /// <summary>
        /// Warns the live fighters outside the arena that the run is about to end: once as the
        /// arena empties, and once more near the end of the grace time.
        /// </summary>
        private void WarnEmptyArena()
        {
            float graceLimit = GauntletConfig.WipeGraceSeconds.Value;
            // Example: WipeGraceSeconds 30 after 25 empty passes leaves 5.
            float graceLeft = graceLimit - emptySeconds;

            // Once the grace is spent the run is ending; nothing to warn about.
            if (graceLeft <= 0) return;

            // Only live player fighters outside the arena are named; with none, no warning.
            List<Fighter> needed = fighters.Where(f => !f.IsBot && f.WasAlive && !site!.Contains(f.Position, 3f)).ToList();
            if (needed.Count == 0) return;

            bool justStarted = !emptyWarned;
            // The last call comes on the pass that first brings the grace down to
            // SwapWarningSeconds or below, and only when the grace is at least 8 s, so it doesn't
            // follow the first warning too closely.
            bool terminal = graceLeft <= SwapWarningSeconds && graceLeft + 1f > SwapWarningSeconds && graceLimit >= SwapWarningSeconds + 3;

            if (!justStarted && !terminal) return;

            emptyWarned = true;
            string names = string.Join(" and ", needed.Select(f => f.Name).ToArray());
            Announce("Nobody's in the arena! " + names + ", get back in: the gauntlet ends in " + Mathf.CeilToInt(graceLeft) + " seconds.");
        }

        /// <summary>Counts the kills, sends back monsters that strayed or lost their owner, and keeps the rest hostile.</summary>
        private void Maintain()
        {
            MaintainFuling();

            // Walks backwards so RemoveAt doesn't skip entries.
            for (int i = mobs.Count - 1; i >= 0; i--)
            {
                Mob mob = mobs[i];
                ZDO? zdo = ZDOMan.instance.GetZDO(mob.Id);
                // A monster gone from the world counts as a kill if it was the wave's own; a
                // joined stray just leaves the list.
                if (zdo == null)
                {
                    mobs.RemoveAt(i);
                    if (!mob.Joined) Kills++;
                    continue;
                }

                // Both counters reset as soon as the monster is back inside or has an owner again.
                mob.OutsideSeconds = site!.Contains(zdo.GetPosition(), LeashMargin) ? 0 : mob.OutsideSeconds + 1;
                mob.OwnerlessSeconds = zdo.HasOwner() ? 0 : mob.OwnerlessSeconds + 1;

                // A monster that strayed or was ownerless too long is destroyed; removed here
                // first, it isn't counted as a kill.
                if (mob.OutsideSeconds >= OutsideSeconds || mob.OwnerlessSeconds >= StuckSeconds)
                {
                    mobs.RemoveAt(i);
                    explosiveSources.Remove(mob.Id);
                    GauntletSpawner.Destroy(zdo);
                    // One the fighters shook off: the wave gets it back rather than counting it missing.
                    if (!mob.Joined) queue.Enqueue(mob.Order!);
                    continue;
                }

                // Only a monster owned by this instance is made hostile here.
                ZNetView? view = ZNetScene.instance.FindInstance(zdo);
                if (view != null && view.IsValid() && view.IsOwner()) GauntletSpawner.MakeHostile(view.GetComponent<Character>());
            }

            // Strays only join during a wave.
            if (Phase == RunPhase.Spawning || Phase == RunPhase.Fighting) AdoptStrays();
        }

        /// <summary>
        /// Any live, untamed monster in the arena that isn't in a run joins the wave: it's
        /// tagged with the run's id and tracked, but not counted as one of the wave's own.
        /// </summary>
        private void AdoptStrays()
        {
            foreach (Character c in Character.GetAllCharacters())
            {
                // Players, dead, tamed, bot or player-faction characters never join.
                if (!c || !c.m_nview || !c.m_nview.IsValid() || c.IsPlayer() || c.IsDead() || c.IsTamed() ||
                    GauntletBot.IsBot(c) || c.m_faction == Character.Faction.Players) continue;
                // Only characters run by MonsterAI join.
                if (!(c.GetBaseAI() is MonsterAI)) continue;
                // A character tagged with any run, this one's or another's, is left alone.
                if (GauntletSpawner.GetRunId(c) != 0) continue;   // already a run's
                // Must stand in the arena itself, with no margin.
                if (!site!.Contains(c.transform.position, 0f)) continue;

                GauntletSpawner.Adopt(c, runId);
                // Tracked without an order, which makes it Joined: no kill counted, not re-queued.
                mobs.Add(new Mob { Id = c.m_nview.GetZDO().m_uid });
                Jotunn.Logger.LogInfo(Utils.GetPrefabName(c.gameObject) + " joined wave " + Wave + ".");
            }
        }

        // === Fighters' progress ==============================================================

        /// <summary>Enlists every player fighter in the run.</summary>
        private void TakeIntoRun()
        {
            // Every player fighter is enlisted with the configured skill level and gear-aside
            // choice.
            foreach (Fighter f in fighters.Where(f => !f.IsBot))
                GauntletPlayers.JoinRun(new GauntletPlayer { PeerId = f.PeerId, Name = f.Name },
                                        runId, GauntletConfig.SkillLevel.Value,
                                        GauntletConfig.PutGearAside.Value);
        }

        /// <summary>Sends the last gallery and lets every player fighter go from the run.</summary>
        private void ReleaseFromRun()
        {
            // The last gallery goes first, with ending set so nobody is shown as fallen.
            SendGallery(ending: true);
            foreach (Fighter f in fighters.Where(f => !f.IsBot))
                GauntletPlayers.LeaveRun(new GauntletPlayer { PeerId = f.PeerId, Name = f.Name }, runId);
        }

        private void SendToArmory()
        {
            foreach (Fighter f in fighters) if (!f.IsBot) SendToArmory(f);
        }

        /// <summary>
        /// Up to four fighters stand side by side across the armory entry, 2 m apart: stations 0 to
        /// 3 go to x = -3, -1, 1 and 3, and station 4 starts the row again at -3.
        /// </summary>
        private void SendToArmory(Fighter f)
        {
            Vector3 spot = site!.Layout.ArmoryEntry + new Vector3(-3f + 2f * (f.Station % 4), 0.2f, 0);
            // The fighter's position is taken as the destination at once, so checks before the
            // next report use it.
            f.Position = site.ToWorld(spot);
            // toArmory true, so being anywhere in the armory counts as arrived.
            Teleport(f, f.Position, site.Rotation(Vector3.forward), toArmory: true);
        }

        /// <summary>A fighter came back to life: back to the armory, and told where things stand.</summary>
        private void Respawned(Fighter f, bool waveOn, bool rejoined = false)
        {
            SendToArmory(f);
            // A rejoined fighter gets a welcome; a respawned one is told where their tombstone is.
            string greeting = rejoined ? "Welcome back to the gauntlet! You're in the armory" : "Back in the armory";
            string tail = rejoined ? "Your station restocks every round." : "Your tombstone is where you fell.";
            var who = new GauntletPlayer { PeerId = f.PeerId, Name = f.Name };
            string story = waveOn
                ? greeting + ". The gate opens when the wave is beaten. " + tail
                : greeting + ". Gear up! " + tail;
            GauntletPlayers.Message(who, MessageHud.MessageType.Center, story);
            Jotunn.Logger.LogInfo(f.Name + " " + (rejoined ? "rejoined the run" : "respawned") + " and was sent to the armory.");
        }

        /// <summary>
        /// A fighter whose player is gone (a reconnect): if exactly one live, unclaimed player
        /// with that name is around, that player takes the fighter's place. Two players with the
        /// name is ambiguous, so no one is picked.
        /// </summary>
        private bool TryRejoin(Fighter f)
        {
            // Candidates are live players with the same name who aren't already another player
            // fighter.
            List<GauntletPlayer> candidates = players
                .Where(p => p.Alive && p.Name == f.Name && !fighters.Any(o => !o.IsBot && o.PeerId == p.PeerId))
                .ToList();
            // No match, or more than one, and the fighter stays out.
            if (candidates.Count != 1) return false;

            f.PeerId = candidates[0].PeerId;
            // With WasAlive false, the matching pass below sees the player alive and treats them
            // as respawned.
            f.WasAlive = false;                      // the next pass sends them to the armory like a respawn
            GauntletPlayers.JoinRun(candidates[0], runId, GauntletConfig.SkillLevel.Value, GauntletConfig.PutGearAside.Value);
            Announce(f.Name + " is back in the gauntlet!");
            return true;
        }

        /// <summary>Moves the live fighters in the armory out to the gate.</summary>
        private void SendOutOfArmory()
        {
            Quaternion facing = site!.Rotation(Vector3.back);
            int slot = 0;
            foreach (Fighter f in fighters)
            {
                // Only live fighters standing in the armory are moved; fighters already out stay
                // where they are.
                if (!f.WasAlive || !site.InArmory(f.Position)) continue;
                // slot counts only the fighters moved, so they stand four abreast before the gate.
                Vector3 spot = site.Layout.GateFront + new Vector3(-3f + 2f * (slot++ % 4), 0.2f, 0);
                Teleport(f, site.ToWorld(spot), facing, toArmory: false);
            }
        }

        private void Teleport(Fighter f, Vector3 position, Quaternion rotation, bool? toArmory = null)
        {
            // Bots are moved directly and need no retries.
            if (f.IsBot)
            {
                GauntletBot.Move(f.Body, position, rotation, false);
                return;
            }

            // A player's teleport is remembered so KeepSending can re-send it until it lands or
            // times out.
            f.Destination = position;
            f.DestinationFacing = rotation;
            f.DestinationArmory = toArmory;
            f.DestinationSent = Time.time;
            f.DestinationGiveUp = Time.time + TeleportGiveUpSeconds;
            f.DestinationRetry = Time.time + TeleportRetrySeconds;
            GauntletPlayers.Teleport(new GauntletPlayer { PeerId = f.PeerId, Name = f.Name }, position, rotation);
        }

        /// <summary>Keeps re-sending a teleport that hasn't gotten through, and gives up eventually.</summary>
        private void KeepSending(Fighter f, bool alive)
        {
            // Nothing for half a second after a send, so the player's position can catch up.
            if (!f.Destination.HasValue || Time.time - f.DestinationSent < 0.5f) return;

            Vector3 to = f.Destination.Value;
            // A dead fighter's teleport is dropped, like one that arrived.
            if (!alive || Arrived(f, to))
            {
                f.Destination = null;             // arrived, or dead
                return;
            }
            // Between retries the fighter is given time to land.
            if (Time.time < f.DestinationRetry) return; // give the last one a moment to land
            if (Time.time >= f.DestinationGiveUp)
            {
                Jotunn.Logger.LogWarning("Couldn't move " + f.Name + " to " + to + ": still at " + f.Position + ".");
                f.Destination = null;
                return;
            }
            // Each retry pushes the next one TeleportRetrySeconds further out.
            f.DestinationRetry = Time.time + TeleportRetrySeconds;
            GauntletPlayers.Teleport(new GauntletPlayer { PeerId = f.PeerId, Name = f.Name }, to, f.DestinationFacing);
        }

        /// <summary>
        /// Arrived when within 4 m of the destination horizontally, or, for armory moves, once on
        /// the intended side of the armory.
        /// </summary>
        private bool Arrived(Fighter f, Vector3 to)
            => Utils.DistanceXZ(f.Position, to) < TeleportArrivedDistance ||
               (f.DestinationArmory.HasValue && site != null && site.InArmory(f.Position) == f.DestinationArmory.Value);

        // === The end, and what it's worth ====================================================

        private void End(string message)
        {
            // Everything spawned goes first, then the fuling, curses, chains, traps and bots,
            // before the arena is reset.
            DespawnAll();
            ClearAllies();
            FulingEscapes(null);
            LiftCurses();
            ClearTraps();
            // Bots are despawned by body.
            foreach (Fighter f in fighters.Where(f => f.IsBot)) GauntletBot.Despawn(f.Body);

            if (site != null)
            {
                ArenaGate.Set(site.FindGate(), true, false);
                ArmoryStock.ClearStations(site);
                ArmoryStock.ClearChests(site);
                int stale = ArmoryStock.RemoveLeftovers(site, true);
                Jotunn.Logger.LogInfo("Cleared " + stale + " item(s) and tombstone(s) the run left behind.");
            }
            // ReleaseFromRun needs the fighters and the run id, so it comes before ResetState.
            ReleaseFromRun();
            Announce(message);
            Jotunn.Logger.LogInfo("Run ended at wave " + Wave + " with " + Kills + " kills.");
            if (PerksOn && fighters.Any(f => !f.IsBot))
                Jotunn.Logger.LogInfo("Perks: " + PerkSummary());

            // The score reads the run's fields, so it's taken before ResetState clears them.
            RunScore score = Score(message);
            // An inactive HUD state tells every HUD the run is over.
            var after = new HudState { Active = false };
            // The host sees it directly; the others get it by RPC.
            GauntletHud.Show(after);                       // locally, for the host
            GauntletHud.ShowScore(score);
            foreach (long peer in ZRoutedRpc.instance != null ? Audience() : new List<long>())
            {
                ZRoutedRpc.instance.InvokeRoutedRPC(peer, "ValhallaGauntlet_Hud", after.Write());
                ZRoutedRpc.instance.InvokeRoutedRPC(peer, "ValhallaGauntlet_Score", score.Write());
            }
            // Last, so nothing above runs against a cleared state.
            ResetState();
        }

        /// <summary>What the fighters did this run, and whether it set the arena's record.</summary>
        private RunScore Score(string headline)
        {
            var score = new RunScore
            {
                Headline = headline, Difficulty = Difficulty, Wave = Wave, WavesBeaten = wavesBeaten,
                Seconds = Time.time - runStarted, Kills = Kills
            };
            foreach (Fighter f in fighters) score.Fighters.Add(new FighterScore
            {
                Name = f.Name, Bot = f.IsBot, Kills = f.Kills, Damage = f.Damage, Deaths = f.Deaths
            });

            ZNetView? table = site?.FindTable();
            if (table != null && table.IsValid())
            {
                ZDO zdo = table.GetZDO();
                GauntletScore.RecordKeys(Difficulty, out int waveKey, out int holderKey);
                score.BestWave = zdo.GetInt(waveKey, 0);
                score.BestBy = zdo.GetString(holderKey);

                // Only a run from wave 1 with no skipped wave can set the record.
                bool beat = startWave <= 1 && !skipped;
                // The note only appears when a wave was beaten, since a run with none couldn't
                // have set a record anyway.
                if (!beat && lastBeaten > 0)
                    score.Note = startWave > 1
                        ? "Started at wave " + startWave + ", so this run doesn't count for the arena's record."
                        : "A wave was skipped, so this run doesn't count for the arena's record.";
                // The record moves only when the last wave beaten beats it.
                if (beat && lastBeaten > score.BestWave)
                {
                    if (!table.IsOwner()) table.ClaimOwnership();   // ZDO writes are the owner's alone
                    score.BestWave = lastBeaten;
                    // The holders are every player fighter's name, with the bots counted.
                    score.BestBy = RecordHolders();
                    score.NewBest = true;
                    zdo.Set(waveKey, score.BestWave);
                    zdo.Set(holderKey, score.BestBy);
                }
            }

            foreach (string line in score.Lines()) Jotunn.Logger.LogInfo(line);
            return score;
        }

        /// <summary>
        /// A fighter's hit landed on a monster of this run: its damage and kills are counted,
        /// the on-kill perks fire, and a killed fuling is caught.
        /// </summary>
        public void RecordHit(ZDOID attacker, ZDOID victim, int run, float damage, bool kill, Vector3 at, float maxHealth)
        {
            // Only hits on this run's monsters, from a known attacker, count.
            if (!IsActive || run != runId || attacker.IsNone()) return;
            // A bot is matched by body, a player by character.
            Fighter? f = fighters.FirstOrDefault(x => x.Self == attacker || x.Character == attacker);
            if (f == null) return;
            f.Damage += Mathf.Max(0, damage);
            if (kill) f.Kills++;
            // On-kill perks fire for every kill; OnPerkKill itself skips bots.
            if (kill) OnPerkKill(f, victim, at, maxHealth);
            // A fighter's kill of the fuling names its catcher before the hoard is paid.
            if (kill && !fuling.IsNone() && victim == fuling)
            {
                fulingCatcher = f.Name;
                RecordTreasureDeath(victim, run);
            }
        }

        /// <summary>What the HUD should say right now.</summary>
        private void SendHud()
        {
            // Nothing to show between runs, or without routed RPCs.
            if (!IsActive || site == null || ZRoutedRpc.instance == null) return;
            // The gallery goes out with every HUD update.
            SendGallery();
            // Tiers and the boss flag shown are those of the Normal schedule, whatever the run's
            // difficulty.
            WaveSettings shown = GauntletConfig.ToWaveSettings(ValhallaGauntlet.Difficulty.Normal);
            int tier = Mathf.Clamp(WavePlanner.TierFor(Wave, shown), 0, CreatureCatalog.TierNames.Length - 1);
            // The curse list is the wave's while it's being fought, the next wave's in between.
            bool waveFought = Phase == RunPhase.Spawning || Phase == RunPhase.Fighting;
            var state = new HudState
            {
                Active = true,
                Wave = Wave,
                Biome = (waveFought && CurrentPlan != null
                         ? CurrentPlan.Kind == WaveKind.Ragnarok
                         : WavePlanner.KindFor(Wave, shown) == WaveKind.Ragnarok)
                        ? "Ragnarök · " + CreatureCatalog.TierNames[tier]
                        : CreatureCatalog.TierNames[tier],
                Phase = Phase,
                SecondsLeft = PhaseTimer,
                MonstersLeft = AliveCount + queue.Count,
                MonstersTotal = waveFought && CurrentPlan != null ? CurrentPlan.Orders.Count : 0,
                Kills = Kills,
                Boss = WavePlanner.KindFor(Wave, shown) == WaveKind.Boss,
                Chained = Chained,
                HarpoonNext = !waveFought && harpoonNext,
                Curses = GauntletCurses.List(waveFought ? activeCurses : nextCurses),
                Bait = baitName,
                SwapSeconds = waveFought && activeCurses.Contains(Curse.MusicalChairs) ? Mathf.Max(0, swapTimer) : -1,
                Paused = Paused,
                InFight = fighters.Count(f => f.InFight),
                Fighters = fighters.Count,
                Difficulty = Difficulty,
                NextGroupSeconds = Phase == RunPhase.Spawning && queue.Count > 0 ? Mathf.Max(0, groupTimer) : -1,
                Tier = tier,
                Center = site.Center
            };

            // The vote and the bell are only shown between waves.
            if (Phase == RunPhase.Intermission)
            {
                // The offer is checked again before being shown, so a curse that can no longer go
                // on the wave isn't displayed.
                RefreshCurseVote();
                state.VoteId = curseBallot.Open ? curseBallot.Id : 0;
                state.VoteCurse = offeredCurse == null ? "" : GauntletCurses.Name(offeredCurse.Value);
                state.VoteYes = curseBallot.YesCount;
                state.VoteEligible = curseBallot.EligibleCount;
                List<Fighter> needed = ReadyNeeded();
                state.ReadyNeeded = needed.Count;
                state.Ready = ready.Count(needed.Contains);
            }
            // What beating this wave will be worth in loot.
            state.ChallengeReward = curseBallot.Open ? ChallengeTreasure() : curseReward;
            state.ChallengePicks = curseBallot.Open || (waveFought && challengeTaken) ? ChallengePicks() : 0;

            // One state object is reused: the per-peer fields are overwritten for each peer before
            // it's written.
            foreach (long peer in Audience())
            {
                state.CanVote = curseBallot.CanVote(peer);
                state.MyVote = curseBallot.IsYes(peer);
                FillPerks(state, peer);
                ZRoutedRpc.instance.InvokeRoutedRPC(peer, "ValhallaGauntlet_Hud", state.Write());
            }
            // The host is peer 0 for the ballot and perks, and is shown the state last.
            state.CanVote = curseBallot.CanVote(0L);
            state.MyVote = curseBallot.IsYes(0L);
            FillPerks(state, 0);
            GauntletHud.Show(state);       // the host's own
        }

        private void ResetState()
        {
            // Every run field returns to Idle; nothing in the world is touched here.
            explosiveSources.Clear();
            curseBallot.Clear();
            offeredCurse = acceptedCurse = null;
            curseReward = 0;
            challengeTaken = waveHarpooned = false;
            Phase = RunPhase.Idle;
            CurrentPlan = null;
            Paused = false;
            chains.Clear();
            harpoonNext = false;
            nextCurses.Clear();
            activeCurses.Clear();
            bait = ZDOID.None; baitName = "";
            traps.Clear();
            trapsArmed = false;
            trapsAnnounced = "";
            queue.Clear();
            mobs.Clear();
            allies.Clear();
            charmed.Clear();
            fighters.Clear();
            openPens.Clear();
            ready.Clear();
            emptyWarned = false;
            torchesOut = false;
            waveClock = 0; fulingAt = -1; fuling = ZDOID.None; fulingLeft = 0; fulingWarned = false; fulingCatcher = null;
            // site and runId go last; a null site and runId 0 mean no run.
            site = null;
            runId = 0;
        }

        private void DespawnAll()
        {
            // Bursts are no longer accepted once the monsters are gone.
            explosiveSources.Clear();
            if (ZDOMan.instance != null)
                foreach (Mob mob in mobs) GauntletSpawner.Destroy(ZDOMan.instance.GetZDO(mob.Id));
            mobs.Clear();
        }

        /// <summary>
        /// Removes leftover gauntlet monsters and wolves whose runs are over: tagged with a run
        /// id that isn't the one in progress (or any run, between runs). Untagged ones are left
        /// alone. Between runs, locked gates are opened again.
        /// </summary>
        private void SweepOrphans()
        {
            // Copied first, since despawning changes the character list.
            foreach (Character c in Character.GetAllCharacters().ToList())
            {
                if (!c || c.IsPlayer()) continue;
                int ally = AllyOf(c);
                // A wolf of a finished run, or of any run between runs, is despawned.
                if (ally != 0 && (!IsActive || ally != runId)) { GauntletSpawner.Despawn(c.gameObject); continue; }
                int id = GauntletSpawner.GetRunId(c);
                // Untagged characters are left alone.
                if (id != 0 && (!IsActive || id != runId)) GauntletSpawner.Despawn(c.gameObject);
            }
            // Bots of other runs go too; between runs, all of them.
            GauntletBot.DespawnOthers(IsActive ? runId : 0);

            if (IsActive) return;
            // Between runs, every gate tagged as locked is opened again.
            foreach (ZNetView view in ZNetScene.instance.m_instances.Values)
            {
                if (!view || !view.IsValid() || !view.GetZDO().GetBool(ArenaGate.LockedKey)) continue;
                Door door = view.GetComponent<Door>();
                if (door) ArenaGate.Set(door, true, false);
            }
        }

        /// <summary>Shows a message to the host and to everyone in the run's audience, and logs it.</summary>
        private void Announce(string message)
        {
            // The host sees every message; the audience gets it by RPC, and the log gets a
            // localized copy.
            GauntletPlayers.ShowLocal(MessageHud.MessageType.Center, message);
            foreach (long peer in Audience())
                GauntletPlayers.MessagePeer(peer, MessageHud.MessageType.Center, message);
            Jotunn.Logger.LogInfo(GauntletPlayers.Localize(message));
        }

        /// <summary>Everyone fighting in this run, wherever they are, plus anyone near the arena.</summary>
        private List<long> Audience()
        {
            var peers = new List<long>();
            if (!ZNet.instance) return peers;
            float nearby = (site != null ? site.Radius : 0) + JoinMargin;
            foreach (ZNetPeer peer in ZNet.instance.GetPeers())
            {
                if (!peer.IsReady()) continue;
                // Fighters hear everything wherever they are.
                bool fighting = fighters.Any(f => f.PeerId == peer.m_uid);
                // Anyone whose reference position is near the arena hears it too.
                bool bystander = site != null && Vector3.Distance(peer.m_refPos, site.Center) <= nearby;
                if (fighting || bystander) peers.Add(peer.m_uid);
            }
            return peers;
        }

        /// <summary>The fighters' names joined with "and", bots counted as "N bots"; "nobody" if there were none.</summary>
        private string RecordHolders()
        {
            // Example: two players and two bots give "A, B and 2 bots"; one player alone gives
            // just the name.
            var parts = fighters.Where(f => !f.IsBot).Select(f => f.Name).ToList();
            int bots = fighters.Count(f => f.IsBot);
            if (bots > 0) parts.Add(bots == 1 ? "1 bot" : bots + " bots");
            if (parts.Count == 0) return "nobody";
            return parts.Count == 1
                ? parts[0]
                : string.Join(", ", parts.Take(parts.Count - 1)) + " and " + parts[parts.Count - 1];
        }

        private string FighterNames() => fighters.Count > 0 ? string.Join(", ", fighters.Select(f => f.Name).ToArray()) : "nobody";

        private static string DisplayName(SpawnOrder? order)
        {
            // A null order is worded as "a boss".
            if (order == null) return "a boss";
            GameObject prefab = ZNetScene.instance ? ZNetScene.instance.GetPrefab(order.Creature.Prefab) : null;
            Character character = prefab ? prefab.GetComponent<Character>() : null;
            // Falls back to the prefab name when the prefab or its character isn't found.
            return character ? character.m_name : order.Creature.Prefab;
        }

        // === Who can watch ==================================================================

        /// <summary>
        /// Sends each player fighter the gallery: the arena, the living fighters in the fight,
        /// and whether this fighter fell in the wave being fought.
        /// </summary>
        private void SendGallery(bool ending = false)
        {
            if (site == null) return;
            // A gallery at the run's end shows no one as fallen.
            bool waveOn = !ending && (Phase == RunPhase.Spawning || Phase == RunPhase.Fighting);
            // Live fighters in the fight with a body, bots included, are listed for everyone.
            var living = fighters.Where(f => f.WasAlive && f.InFight && !f.Self.IsNone()).ToList();
            // A point above and beyond the arena's edge, from the layout's rows and apothem.
            Vector3 seat = site.ToWorld(new Vector3(0, site.Layout.Rows * 2f + 3f, site.Layout.Apothem + 2f));
            // One number per send, shared by every fighter's copy.
            long numbered = ++gallerySequence;
            foreach (Fighter f in fighters.Where(f => !f.IsBot))
            {
                var zpkg = new ZPackage();
                zpkg.Write(runId);
                zpkg.Write(numbered);                                 // calls landing out of order never win
                // Fallen only if the fighter died during the wave now being fought and is still
                // dead.
                zpkg.Write(waveOn && f.GalleryWave == Wave && !f.WasAlive);
                zpkg.Write(site.Center);
                zpkg.Write(seat);
                zpkg.Write(site.Radius);
                zpkg.Write(living.Count);
                foreach (Fighter b in living) { zpkg.Write(b.Self); zpkg.Write(b.Name); }
                // The host's own copy is read back locally, rewound to its start.
                if (f.PeerId == 0) { zpkg.SetPos(0); FallenGallery.Receive(zpkg); }  // host playing too
                else ZRoutedRpc.instance?.InvokeRoutedRPC(f.PeerId, "ValhallaGauntlet_GalleryV1", zpkg);
            }
        }

        /// <summary>Whether monsters tagged with this run and wave belong to the wave being fought.</summary>
        internal bool IsCurrentTraitWave(int run, int wave)
            => IsActive && run == runId && wave == Wave &&
               (Phase == RunPhase.Spawning || Phase == RunPhase.Fighting);

        /// <summary>
        /// An explosive monster burst. Verifies the sender owns it, that it belongs to this
        /// run's wave, is in the arena and hasn't burst already, then sends the burst to everyone.
        /// </summary>
        public void ReportMonsterBurst(long sender, ZDOID victim, int run, Vector3 position)
        {
            // Only the server, during a wave of this run, accepts a burst.
            if (!ZNet.instance || !ZNet.instance.IsServer() || !IsActive || site == null ||
                run != runId || (Phase != RunPhase.Spawning && Phase != RunPhase.Fighting)) return;
            // A sender that isn't a known peer is ignored; the host's own reports come as 0.
            if (sender != 0 && ZNet.instance.GetPeer(sender) == null) return;

            // Only explosives spawned this wave, once each.
            if (!explosiveSources.TryGetValue(victim, out SpawnOrder? source)) return;
            // The position must be a real number and lie within the arena's leash margin.
            if (!Finite(position) || !site.Contains(position, LeashMargin)) return;
            ZDO? zdo = ZDOMan.instance?.GetZDO(victim);
            // The host's own reports are checked against this session's id.
            long owner = sender == 0 ? ZDOMan.GetSessionID() : sender;
            // If the monster is still in the world, the sender must own it and it must carry this
            // run's tag.
            if (zdo != null && (zdo.GetOwner() != owner || zdo.GetInt(GauntletSpawner.RunKey, 0) != run)) return;
            // Removed before sending, so a second report of the same burst is refused.
            explosiveSources.Remove(victim);

            var pkg = new ZPackage();
            pkg.Write(victim);
            pkg.Write(runId);
            pkg.Write(Wave);
            pkg.Write(position);
            // The burst's damage follows the tier of the creature that was ordered.
            pkg.Write(MonsterTraits.BurstDamage(source.Creature.Tier));

            // Host and every client: everyone's body is at risk.
            ZRoutedRpc.instance?.InvokeRoutedRPC(ZRoutedRpc.Everybody, "ValhallaGauntlet_TraitBurst", pkg);
        }

        private static bool Finite(Vector3 p)
            => !float.IsNaN(p.x) && !float.IsInfinity(p.x) && !float.IsNaN(p.y) && !float.IsInfinity(p.y) && !float.IsNaN(p.z) && !float.IsInfinity(p.z);

        // === Perk behavior ==================================================================

        /// <summary>Registers the Loki's Trick charm RPC; only the server acts on it.</summary>
        public static void RegisterPerkRpc()
        {
            // Every instance registers it, but only the server with a run instance acts on a
            // charm.
            ZRoutedRpc.instance.Register<ZDOID>("ValhallaGauntlet_Charm", (sender, id) =>
            {
                if (ZNet.instance && ZNet.instance.IsServer() && Instance) Instance.OnCharm(sender, id);
            });
        }

        /// <summary>The run id a wolf-pack ally is tagged with; 0 for anything else.</summary>
        public static int AllyOf(Character c)
        {
            ZNetView view = c ? c.m_nview : null;
            // A character without a valid network view isn't an ally.
            if (!view || !view.IsValid()) return 0;
            return view.GetZDO().GetInt(AllyKey, 0);
        }

        /// <summary>Where to send a fighter's RPC: the host's peer id 0 is this instance's own id.</summary>
        private static long PeerTarget(long peer)
        {
            // Bots also have peer 0, so callers only pass player fighters.
            if (peer != 0 || ZRoutedRpc.instance == null) return peer;
            return ZRoutedRpc.instance.m_id;
        }

        /// <summary>
        /// A fighter's kill: Corpse Blast's burst around it, and Battle Cry's cry.
        /// </summary>
        private void OnPerkKill(Fighter f, ZDOID victim, Vector3 at, float maxHealth)
        {
            // Perks off, or a bot's kill: nothing fires.
            if (!PerksOn || f.IsBot) return;
            int blast = f.Perks.Steps(Perk.CorpseBlast);
            // Example: a kill of a 200-health monster with 2 Corpse Blast steps deals 200 * 2 *
            // 0.25 = 100, half fire and half blunt.
            if (blast > 0 && maxHealth > 0) Blast(f, victim, at, maxHealth * blast * GauntletPerks.CorpseBlastShare);
            // Battle Cry fires with the fighter's steps.
            int cry = f.Perks.Steps(Perk.BattleCry);
            if (cry > 0) Cry(f, at, cry);
        }

        /// <summary>Corpse Blast: half fire, half blunt damage to every other monster of the wave within 4 m of the kill.</summary>
        private void Blast(Fighter f, ZDOID victim, Vector3 at, float damage)
        {
            PerkFx.Broadcast(PerkFxKind.Blast, at);
            // The effect plays even when no damage can be sent.
            if (ZRoutedRpc.instance == null || f.Self.IsNone()) return;
            float radius = GauntletPerks.CorpseBlastRadius;
            float radiusSq = radius * radius;
            foreach (Mob mob in mobs)
            {
                // The killed monster and charmed monsters aren't hit.
                if (mob.Id == victim || charmed.ContainsKey(mob.Id)) continue;
                ZDO zdo = ZDOMan.instance.GetZDO(mob.Id);
                // A monster nobody owns can't take the hit, so it's skipped.
                if (zdo == null || zdo.GetOwner() == 0) continue;  // nobody to send the hit to
                Vector3 spot = zdo.GetPosition();
                // Only monsters within 4 m of the kill are hit.
                if ((spot - at).sqrMagnitude > radiusSq) continue;
                Vector3 dir = spot - at;
                dir.y = 0;
                var hit = new HitData();
                hit.m_damage.m_fire = damage / 2;
                hit.m_damage.m_blunt = damage / 2;
                hit.m_point = spot + Vector3.up;
                // Pushed away from the kill horizontally; one right on it is pushed forward.
                hit.m_dir = dir.sqrMagnitude > 0.01f ? dir.normalized : Vector3.forward;
                hit.m_pushForce = 40f;
                hit.m_hitType = HitData.HitType.PlayerHit;
                hit.m_attacker = f.Self;
                // Sent to the monster's owner, which applies the damage.
                ZRoutedRpc.instance.InvokeRoutedRPC(zdo.GetOwner(), zdo.m_uid, "RPC_Damage", new object[] { hit });
            }
        }

        /// <summary>Battle Cry: each player fighter within 15 m of the kill hears the cry.</summary>
        private void Cry(Fighter f, Vector3 at, int steps)
        {
            if (ZRoutedRpc.instance == null) return;
            const float radius = GauntletPerks.BattleCryRange;
            float radiusSq = radius * radius;
            foreach (Fighter listener in fighters)
            {
                // Only player fighters with a character hear the cry.
                if (listener.IsBot || listener.Character.IsNone()) continue;   // no character, no one to hear it
                // Uses the position from the last maintenance pass.
                if ((listener.Position - at).sqrMagnitude > radiusSq) continue;
                // The host is addressed by its own routed id.
                ZRoutedRpc.instance.InvokeRoutedRPC(PeerTarget(listener.PeerId), "ValhallaGauntlet_BattleCry", steps, f.Name);
            }
        }

        /// <summary>
        /// At the start of a wave, each wolf-pack fighter gets a wolf per step by the gate:
        /// tagged with the run, tamed, following its fighter, and tougher as the run goes on.
        /// </summary>
        private void SpawnWolves()
        {
            if (!PerksOn || site == null || !ZNetScene.instance) return;
            // Only player fighters with Wolf Pack, when perks are on.
            var packs = fighters.Where(f => !f.IsBot && f.Perks.Steps(Perk.WolfPack) > 0).ToList();
            if (packs.Count == 0) return;

            GameObject? prefab = ZNetScene.instance.GetPrefab(WolfPrefab);
            if (!prefab)
            {
                if (!warnedNoWolf) Jotunn.Logger.LogWarning("No '" + WolfPrefab + "' in this game: Wolf Pack has no wolves.");
                // The warning is logged once; later waves return quietly.
                warnedNoWolf = true;
                return;
            }

            // Wolves are scaled to the perk tier, the Normal schedule's tier for the wave.
            int tier = PerkTier();
            foreach (Fighter f in packs)
            {
                // One wolf per Wolf Pack step.
                int count = f.Perks.Steps(Perk.WolfPack);
                // The fighter's character, for the wolves to follow.
                GameObject? player = !f.Character.IsNone() ? ZNetScene.instance.FindInstance(f.Character) : null;
                for (int i = 0; i < count; i++)
                {
                    Vector2 spreadAt = UnityEngine.Random.insideUnitCircle * WolfScatter;
                    Vector3 spot = site.ToWorld(site.Layout.GateFront + new Vector3(spreadAt.x, 0.5f, spreadAt.y));
                    var instance = UnityEngine.Object.Instantiate(prefab, spot, Quaternion.Euler(0, UnityEngine.Random.Range(0f, 360f), 0));
                    Character wolf = instance.GetComponent<Character>();
                    ZNetView view = instance.GetComponent<ZNetView>();
                    // An instance without a character or a valid view is removed at once.
                    if (!wolf || !view || !view.IsValid()) { GauntletSpawner.Despawn(instance); continue; }
                    ZDO zdo = view.GetZDO();
                    // Tagged with the run, so SweepOrphans removes it once the run is over.
                    zdo.Set(AllyKey, runId);
                    // A single wolf is named after its fighter; several are numbered.
                    zdo.Set(ZDOVars.s_tamedName, count == 1 ? f.Name + "'s wolf" : f.Name + "'s wolf " + (i + 1));
                    wolf.SetLevel(WolfLevel(tier));
                    float health = WolfHealth(tier);
                    wolf.SetMaxHealth(health);
                    wolf.SetHealth(health);
                    wolf.SetTamed(true);
                    // Wolves follow their fighter when the fighter's character is found, and don't
                    // despawn by day.
                    if (wolf.GetBaseAI() is MonsterAI ai)
                    {
                        ai.SetDespawnInDay(false);
                        if (player) ai.SetFollowTarget(player);
                    }
                    // Remembered so ClearAllies can remove it when the wave ends.
                    allies.Add(zdo.m_uid);
                }
                GauntletPlayers.Message(new GauntletPlayer { PeerId = f.PeerId, Name = f.Name }, MessageHud.MessageType.TopLeft,
                    count == 1 ? "Your wolf joins the fight!" : "Your " + count + " wolves join the fight!");
            }
        }

        /// <summary>
        /// Example: tier 0 or 1 gives level 1, tier 3 gives level 2, and tier 4 or higher gives
        /// level 3.
        /// </summary>
        private static int WolfLevel(int tier) => 1 + Mathf.Clamp(tier / 2, 0, 2);

        /// <summary>
        /// Example: tier 2 gives 120 + 130 * 2 = 380 health; tier 0 or lower gives 120.
        /// </summary>
        private static float WolfHealth(int tier) => 120f + 130f * Mathf.Max(0, tier);

        /// <summary>Takes the wolves away and releases the charmed monsters (the wave is over, or the run).</summary>
        private void ClearAllies()
        {
            if (ZDOMan.instance != null)
            {
                // Wolves are destroyed; charmed monsters are un-tamed rather than destroyed, so
                // they fight on as part of the wave.
                foreach (ZDOID id in allies) GauntletSpawner.Destroy(ZDOMan.instance.GetZDO(id));
                foreach (ZDOID id in charmed.Keys.ToList()) SetTamed(ZDOMan.instance.GetZDO(id), false);
            }
            // Both lists empty even if the world was already gone.
            allies.Clear();
            charmed.Clear();
        }

        /// <summary>Loki's Trick, server side: charms the given monster of the wave for a while. Bosses can't be charmed.</summary>
        private void OnCharm(long sender, ZDOID id)
        {
            // Charms only during a wave; the && binds tighter, so both phases are checked
            // together.
            if (!IsActive || Phase != RunPhase.Spawning && Phase != RunPhase.Fighting || ZRoutedRpc.instance == null) return;
            // The host's own calls arrive with its routed id; its fighter has PeerId 0.
            long peer = sender == ZRoutedRpc.instance.m_id ? 0L : sender;
            Fighter? f = fighters.FirstOrDefault(x => !x.IsBot && x.PeerId == peer);
            if (f == null) return;
            if (f.Perks.Steps(Perk.LokisTrick) <= 0) return;       // only a fighter with the perk
            Mob? mob = mobs.FirstOrDefault(m => m.Id == id);
            // Strays that joined have no order, so they can be charmed; bosses can't.
            if (mob == null || mob.Order is { Boss: true }) return;   // gone, or a boss
            ZDO? zdo = ZDOMan.instance.GetZDO(id);
            if (zdo == null) return;
            bool fresh = !charmed.ContainsKey(id);
            // A second cast restarts the 10 seconds from now.
            charmed[id] = Time.time + GauntletPerks.LokiSeconds;   // a second cast just lasts longer
            // An already charmed monster isn't tamed again.
            if (!fresh) return;                                    // still charmed from the previous cast
            SetTamed(zdo, true);
            PerkFx.Broadcast(PerkFxKind.Charm, zdo.GetPosition() + Vector3.up);
            GameObject prefab = ZNetScene.instance ? ZNetScene.instance.GetPrefab(zdo.GetPrefab()) : null;
            Character character = prefab ? prefab.GetComponent<Character>() : null;
            string what = character ? ArenaProps.Localize(character.m_name) : "monster";
            GauntletPlayers.Message(new GauntletPlayer { PeerId = f.PeerId, Name = f.Name },
                MessageHud.MessageType.TopLeft, "Loki's Trick! The " + what + " fights for you for 10 seconds.");
        }

        private static void SetTamed(ZDO? zdo, bool tamed)
        {
            // A monster with no owner can't be told.
            if (zdo == null || ZRoutedRpc.instance == null || zdo.GetOwner() == 0) return;
            ZRoutedRpc.instance.InvokeRoutedRPC(zdo.GetOwner(), zdo.m_uid, "RPC_SetTamed", new object[] { tamed });
        }

        /// <summary>Charms wearing off, and forgetting wolves that are gone.</summary>
        private void MaintainPerks()
        {
            if (ZDOMan.instance == null) return;
            if (charmed.Count > 0)
            {
                // Copied first, since expired charms are removed inside the loop.
                foreach (KeyValuePair<ZDOID, float> pair in charmed.ToList())
                {
                    if (Time.time < pair.Value) continue;
                    // An expired charm ends even if the monster is gone; the un-tame is only sent
                    // when it's still there.
                    charmed.Remove(pair.Key);
                    ZDO? zdo = ZDOMan.instance.GetZDO(pair.Key);
                    if (zdo != null)
                    {
                        SetTamed(zdo, false);
                        PerkFx.Broadcast(PerkFxKind.Charm, zdo.GetPosition() + Vector3.up);
                    }
                }
            }
            // Wolves gone from the world are forgotten.
            allies.RemoveAll(id => ZDOMan.instance.GetZDO(id) == null);
        }

        /// <summary>
        /// A monster this run tracks: one of the wave's own, or a stray that joined.
        /// </summary>
        private sealed class Mob
        {
            public ZDOID Id;

            /// <summary>What spawned it; null for a stray that joined the wave.</summary>
            public SpawnOrder? Order;

            /// <summary>A stray that joined the wave rather than one of its own monsters.</summary>
            public bool Joined => Order == null;
            /// <summary>
            /// Maintenance passes in a row with no owner; reset when it has one.
            /// </summary>
            public float OwnerlessSeconds;
            /// <summary>
            /// Maintenance passes in a row beyond the arena plus LeashMargin; reset when back.
            /// </summary>
            public float OutsideSeconds;
        }

        /// <summary>
        /// One participant of the run, a player or a bot, kept for the whole run.
        /// </summary>
        private sealed class Fighter
        {
            /// <summary>
            /// The player's peer id, with 0 for the host; bots also have 0, so lookups by peer
            /// check IsBot first.
            /// </summary>
            public long PeerId;
            public string Name;
            /// <summary>
            /// Index of the gear station, and of the station front a bot returns to.
            /// </summary>
            public int Station;
            /// <summary>
            /// In the arena at the last pass, and during a wave not in the armory.
            /// </summary>
            public bool InFight;
            /// <summary>
            /// Alive as of the last maintenance pass.
            /// </summary>
            public bool WasAlive;
            /// <summary>
            /// The wave in which the fighter last fell; 0 for a death between waves.
            /// </summary>
            public int GalleryWave;
            /// <summary>
            /// Last known position: reported for players, set on teleports, and reported by bots
            /// while alive.
            /// </summary>
            public Vector3 Position;
            public bool IsBot;
            /// <summary>
            /// A teleport still being sent; null once arrived, dead or given up.
            /// </summary>
            public Vector3? Destination;
            public Quaternion DestinationFacing;
            public float DestinationGiveUp;
            public float DestinationRetry;
            public float DestinationSent;
            /// <summary>
            /// True or false when the move is into or out of the armory, so being on that side
            /// counts as arrived; null for other moves.
            /// </summary>
            public bool? DestinationArmory;
            public int Kills;
            public float Damage;
            public int Deaths;
            /// <summary>The fighter's body in the world: the character for a player, the bot's own body for a bot.</summary>
            public ZDOID Self => IsBot ? Body : Character;
            /// <summary>
            /// A player's character in the world, matched for hits; None until known.
            /// </summary>
            public ZDOID Character = ZDOID.None;
            /// <summary>
            /// A bot's body; None if the bot couldn't be made.
            /// </summary>
            public ZDOID Body = ZDOID.None;
            /// <summary>
            /// A bot's gear list, added to each round by Restock.
            /// </summary>
            public readonly List<string> Gear = new List<string>();
            /// <summary>
            /// The fighter's perks, picks and current offer; only player fighters use it.
            /// </summary>
            public readonly PerkSheet Perks = new PerkSheet();
        }
    }
}
