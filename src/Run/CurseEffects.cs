/*
 * Applies the curse list the host sends to the characters this client owns. Receive compares the
 * new list with the old one to run start and lift hooks, then stores the bait id, the lava start
 * time and the arena site, and records when the host last spoke. Each frame, Update drops every
 * curse if the host has been silent for eight seconds and retries the site lookup. It then drives
 * weather, wind, mirror, lava, hiccups, vampire drain and weapon drops. Harmony patches on player,
 * character and monster AI methods read the same static state to change steering, walking force,
 * friction, motion, pushback, targeting and damage. All state is static and is shared by every
 * patch; Reset clears most of it.
 */
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;
using ValhallaGauntlet.Bots;

namespace ValhallaGauntlet.Run
{
    // What the cursed rooms do to the people in them. The host sends the
    // active curses; every client applies them to the characters it owns.
    // Monster-side curses are in CurseTraits.
    internal class CurseEffects : MonoBehaviour
    {
        /// <summary>
        /// Hiccup timing in seconds: a random gap between the min and max, or a short recheck when
        /// the character is airborne at the due moment.
        /// </summary>
        private const float HiccupMin = 2.5f;
        private const float HiccupMax = 7f;
        private const float HiccupRetry = 0.3f;

        /// <summary>
        /// Seconds between weapon drops, and the shorter grace before the first drop that Started
        /// sets.
        /// </summary>
        private const float DropMin = 12f;
        private const float DropMax = 25f;
        private const float DropGraceMin = 5f;
        private const float DropGraceMax = 12f;

        /// <summary>
        /// Steering swerve amplitudes in degrees; the two sines add up to at most 75 degrees either
        /// way.
        /// </summary>
        private const float DrunkSwing = 50f;
        private const float DrunkWobble = 25f;

        /// <summary>
        /// Moon gravity gives back 0.7 of gravity while airborne, leaving 0.3; the recorded fall
        /// height is held within 3 units of the body.
        /// </summary>
        private const float MoonLift = 0.7f;
        private const float MoonSafeFall = 3f;

        /// <summary>
        /// Pushback is multiplied by YeetPush, and the victim is thrown up at YeetLift times the
        /// resulting push, capped at YeetMaxLift.
        /// </summary>
        private const float YeetPush = 4f;
        private const float YeetLift = 0.6f;
        private const float YeetMaxLift = 8f;

        /// <summary>
        /// Gale settings: top speed, weakest share in a lull, seconds per full turn, degrees of
        /// side swing, seconds per gust cycle, and seconds an airborne body takes to catch up.
        /// </summary>
        private const float GaleSpeed = 2f;
        private const float GaleLull = 0.5f;
        private const float GaleTurnSeconds = 150f;
        private const float GaleSwing = 35f;
        private const float GaleGustSeconds = 9f;
        private const float GaleAirLag = 1f;

        /// <summary>
        /// Name under which the darkened weather copy is appended; BlackoutLight scales the base
        /// weather's night colours and light.
        /// </summary>
        private const string BlackoutWeatherName = "ValhallaGauntlet_Blackout";
        private const float BlackoutLight = 0.45f;

        /// <summary>
        /// Drain is 1.5% of max health per second, applied every 0.5 s as 0.75%, never below 25% of
        /// max; attackers heal 33% of what a run monster loses.
        /// </summary>
        private const float VampireDrain = 0.015f;
        private const float VampireFloor = 0.25f;
        private const float VampireBite = 0.33f;
        private const float VampireTick = 0.5f;

        /// <summary>
        /// Each 18 s cycle runs 11 s clear, 3 s warning, then 4 s lava; a cycle whose warning
        /// starts within 6 s of the start time is skipped; each 0.5 s tick burns 2% of max health
        /// as fire.
        /// </summary>
        private const float LavaCycle = 18f;
        private const float LavaSeconds = 4f;
        private const float LavaWarning = 3f;
        private const float LavaGrace = 6f;
        private const float LavaBurn = 0.02f;
        private const float LavaTick = 0.5f;

        /// <summary>
        /// Tried in order; the first weather the game knows is the one forced.
        /// </summary>
        private static readonly string[] BlizzardWeather = { "SnowStorm", "Twilight_SnowStorm", "Snow" };
        private static readonly string[] RainWeather = { "ThunderStorm", "Rain", "LightRain" };
        private static readonly string[] BlackoutBase = { "Clear", "Twilight_Clear", "Misty" };

        /// <summary>
        /// Host's world time for the lava start; at negative infinity the grace check never holds.
        /// </summary>
        private static double lavaStartedAt = double.NegativeInfinity;
        /// <summary>
        /// Time.time of the next lava damage tick and the next vampire drain tick.
        /// </summary>
        private static float lavaTickAt;
        private static float vampireTickAt;
        /// <summary>
        /// Layer index of "terrain", cached on first use; -1 until then.
        /// </summary>
        private static int terrainLayer = -1;

        /// <summary>
        /// MirrorView found on or added to the game camera; Reset disables it before forgetting it,
        /// so the component stays on the camera.
        /// </summary>
        private static MirrorView mirror;

        // --- the arena site, looked up when the host names the arena and
        // retried while it is not found
        private static Vector3 center;
        private static ArenaSite site;
        /// <summary>
        /// Time.time of the next site lookup, two seconds after the last one.
        /// </summary>
        private static float siteRetry;

        /// <summary>
        /// The weather this class last forced; it is compared with the game's forced weather so
        /// that only our own forcing is cleared.
        /// </summary>
        private static string forcedWeather;
        /// <summary>
        /// Set while the debug wind is ours to reset.
        /// </summary>
        private static bool windForced;
        /// <summary>
        /// Time.time of the next weapon drop attempt.
        /// </summary>
        private static float dropAt;
        /// <summary>
        /// Countdown to the next hiccup scan; scans run 0.1 s apart.
        /// </summary>
        private static float hiccupScan;

        private static Character baitCharacter;
        /// <summary>
        /// Earliest Time.time for the next bait search.
        /// </summary>
        private static float baitLookup;

        // The curses the host last told us about
        private static readonly HashSet<Curse> active = new HashSet<Curse>();
        /// <summary>
        /// The host's bait id; None when there is no bait.
        /// </summary>
        private static ZDOID bait = ZDOID.None;
        /// <summary>
        /// Time.time of the last Receive; Update treats eight seconds without one as the host going
        /// quiet.
        /// </summary>
        private static float heardAt = float.NegativeInfinity;

        /// <summary>
        /// First names of weather lists already warned about, so each warning is logged once.
        /// </summary>
        private static readonly HashSet<string> missingWeather = new HashSet<string>();
        /// <summary>
        /// Time.time of the next hiccup for each character id; entries are cleared only when
        /// Hiccups starts or on Reset.
        /// </summary>
        private static readonly Dictionary<ZDOID, float> hiccupAt = new Dictionary<ZDOID, float>();

        /// <summary>
        /// Warning covers the 3 s before the burn, and Lava covers the burn itself.
        /// </summary>
        public enum LavaState
        {
            None = 0,
            Warning = 1,
            Lava = 2
        }

        /// <summary>
        /// Recomputed each frame by UpdateLava; it is non-None only while the local player is near
        /// the arena.
        /// </summary>
        public static LavaState LocalLava { get; private set; }

        /// <summary>
        /// Clears the run state, undoing the weather and wind this class forced; the
        /// weather-warning log, the terrain layer and the site retry time are kept.
        /// </summary>
        public static void Reset()
        {
            if (mirror)
            {
                mirror.enabled = false;
            }
            active.Clear();
            // With no curse left, these undo the weather and wind this class forced, which
            // nothing would undo once the flags below are cleared.
            UpdateWeather();
            UpdateWind();
            bait = ZDOID.None;
            heardAt = float.NegativeInfinity;
            site = null;
            forcedWeather = null;
            windForced = false;
            hiccupAt.Clear();
            baitCharacter = null;
            LocalLava = LavaState.None;
            lavaStartedAt = double.NegativeInfinity;
            lavaTickAt = vampireTickAt = 0f;
            mirror = null;
        }

        /// <summary>
        /// Takes the host's whole current list, not a change. Example: active {Rain, Drunk} with
        /// incoming {Drunk, Yeet} lifts Rain and starts Yeet before the set is replaced.
        /// </summary>
        public static void Receive(List<Curse> curses, ZDOID newBait, Vector3 arenaCenter, double lavaStart)
        {
            foreach (Curse curse in new List<Curse>(active))
            {
                if (!curses.Contains(curse))
                {
                    Lifted(curse);
                }
            }
            foreach (Curse curse in curses)
            {
                if (!active.Contains(curse))
                {
                    Started(curse);
                }
            }

            // Duplicates in the incoming list collapse into the set.
            active.Clear();
            foreach (Curse curse in curses)
            {
                active.Add(curse);
            }

            lavaStartedAt = lavaStart;
            // A new bait id lifts the search delay, so Bait looks it up at once.
            if (bait != newBait)
            {
                baitLookup = 0f;
            }
            bait = newBait;
            heardAt = Time.time;

            // Finds the site again when none is known or the centre moved more than 1 unit; if
            // Find fails, site stays null and Update retries every 2 s around center.
            if (site == null || Vector3.Distance(site.Center, arenaCenter) > 1f)
            {
                center = arenaCenter;
                site = ArenaSite.Find(arenaCenter);
                siteRetry = Time.time + 2f;
            }
        }

        public static bool Has(Curse curse)
        {
            return active.Contains(curse);
        }

        /// <summary>
        /// True only while Delicious holds and the host's bait id matches the local player's id.
        /// </summary>
        public static bool LocalIsBait
        {
            get
            {
                return Has(Curse.Delicious) && !bait.IsNone() && Player.m_localPlayer
                    && Player.m_localPlayer.GetZDOID() == bait;
            }
        }

        /// <summary>
        /// Hiccup timers restart so every character draws a fresh delay; Butterfingers waits 5 to
        /// 12 s before its first drop.
        /// </summary>
        private static void Started(Curse curse)
        {
            if (curse == Curse.Hiccups)
            {
                hiccupAt.Clear();
            }
            else if (curse == Curse.Butterfingers)
            {
                dropAt = Time.time + Random.Range(DropGraceMin, DropGraceMax);
            }
        }

        /// <summary>
        /// When Rain ends, the local player's wet effect is removed at once; when Delicious ends,
        /// the cached bait character is forgotten.
        /// </summary>
        private static void Lifted(Curse curse)
        {
            Player player = Player.m_localPlayer;
            if (curse == Curse.Rain && player)
            {
                player.GetSEMan().RemoveStatusEffect(SEMan.s_statusEffectWet, true);
            }
            if (curse == Curse.Delicious)
            {
                baitCharacter = null;
            }
        }

        /// <summary>
        /// With a known site, the point counts as cursed when site.Contains accepts it with margin
        /// 2 and it is outside the armory; without a site, the test is within 25 units of the
        /// centre on the ground plane.
        /// </summary>
        public static bool InCursedArea(Vector3 position)
        {
            if (site != null)
            {
                return site.Contains(position, 2f) && !site.InArmory(position);
            }
            return Utils.DistanceXZ(position, center) < 25f;
        }

        // A character we own, alive, on its feet and inside the cursed area
        private static bool Subject(Character c)
        {
            if (active.Count == 0 || !c)
            {
                return false;
            }
            ZNetView view = c.m_nview;
            // Only the owner of the network view may change a character, so characters owned by
            // other clients are left to those clients.
            if (!view || !view.IsValid() || !view.IsOwner())
            {
                return false;
            }
            // Dead, attached, debug-flying and teleporting characters are spared.
            if (c.IsDead() || c.IsAttached() || c.IsDebugFlying() || c.IsTeleporting())
            {
                return false;
            }
            return InCursedArea(c.transform.position);
        }

        private void Update()
        {
            // The host has gone quiet: drop the curses
            if (active.Count > 0 && Time.time - heardAt > GauntletCurses.StaleSeconds)
            {
                // Each curse goes through its lift hook, so the wet effect and bait cache clear as
                // if the host had ended them.
                foreach (Curse curse in active)
                {
                    Lifted(curse);
                }
                active.Clear();
                bait = ZDOID.None;
            }

            if (active.Count > 0 && site == null && Time.time >= siteRetry)
            {
                siteRetry = Time.time + 2f;
                site = ArenaSite.Find(center);
            }

            // These four run even with no curses, so forced weather, wind and mirror are undone
            // and LocalLava returns to None.
            UpdateWeather();
            UpdateWind();
            UpdateMirror();
            UpdateLava();

            Player player = Player.m_localPlayer;
            if (active.Count == 0 || !player)
            {
                return;
            }
            // Hiccups and vampire cover bots as well, so they run before the local player's
            // Subject check; Butterfingers touches only the local player.
            if (Has(Curse.Hiccups))
            {
                UpdateHiccups();
            }
            if (Has(Curse.Vampire))
            {
                UpdateVampire();
            }
            if (!Subject(player))
            {
                return;
            }
            if (Has(Curse.Butterfingers))
            {
                UpdateButterfingers(player);
            }
        }

        // --- weather and wind ---

        private static void UpdateWeather()
        {
            EnvMan env = EnvMan.instance;
            if (!env)
            {
                forcedWeather = null;
                return;
            }

            string wanted = null;
            Player player = Player.m_localPlayer;
            // Blizzard wins over rain, and rain wins over blackout, when several hold at once.
            if (player && active.Count > 0 && NearArena(player.transform.position))
            {
                if (Has(Curse.Blizzard))
                {
                    wanted = Weather(BlizzardWeather);
                }
                else if (Has(Curse.Rain))
                {
                    wanted = Weather(RainWeather);
                }
                else if (Has(Curse.Blackout))
                {
                    wanted = BlackoutWeather(env);
                }
            }

            // SetForceEnvironment is called only when the wanted weather changes.
            if (wanted == forcedWeather)
            {
                return;
            }
            if (wanted != null)
            {
                env.SetForceEnvironment(wanted);
            }
            else if (env.m_forceEnv == forcedWeather)
            {
                env.SetForceEnvironment("");
            }
            forcedWeather = wanted;
        }

        // The same gale for everyone: it turns slowly, swings and gusts with world time
        private static void Gale(out float angle, out float strength)
        {
            // Network time wrapped to one day keeps the float precise and gives every client the
            // same gale; without a network, Time.time is used.
            float t = ZNet.instance ? (float)(ZNet.instance.GetTimeSeconds() % 86400d) : Time.time;
            // Direction makes a full turn every 150 s plus a ±35° swing on a 47 s period; strength
            // cycles from 0.5 to 1 every 9 s. Example: at t=0 the angle is 0° and the strength
            // 0.75.
            float swing = GaleSwing * Mathf.Sin(t * 2f * Mathf.PI / 47f);
            angle = Mathf.Repeat(360f * t / GaleTurnSeconds + swing, 360f);
            strength = Mathf.Lerp(GaleLull, 1f, 0.5f + 0.5f * Mathf.Sin(t * 2f * Mathf.PI / GaleGustSeconds));
        }

        private static Vector3 GaleWind()
        {
            float angle, strength;
            Gale(out angle, out strength);
            float radians = angle * Mathf.Deg2Rad;
            // Angle 0 points along +Z and 90 along +X; the length is 2 times the strength, so
            // between 1 and 2.
            return new Vector3(Mathf.Sin(radians), 0f, Mathf.Cos(radians)) * (GaleSpeed * strength);
        }

        private static void UpdateWind()
        {
            EnvMan env = EnvMan.instance;
            if (!env)
            {
                windForced = false;
                return;
            }
            Player player = Player.m_localPlayer;
            if (Has(Curse.Gale) && player && NearArena(player.transform.position))
            {
                float angle, strength;
                Gale(out angle, out strength);
                // Set again every frame so the game's wind follows the turning, gusting gale.
                env.SetDebugWind(angle, strength);
                windForced = true;
                return;
            }
            // Resets only wind this class forced.
            if (windForced)
            {
                env.ResetDebugWind();
                windForced = false;
            }
        }

        /// <summary>
        /// A wider zone than InCursedArea: site.Contains with margin 25, or 60 units from the
        /// centre when there is no site. It decides weather, wind and the local lava state.
        /// </summary>
        private static bool NearArena(Vector3 position)
        {
            if (site == null)
            {
                return Utils.DistanceXZ(position, center) < 60f;
            }
            return site.Contains(position, 25f);
        }

        // The first of these weathers the game knows
        private static string Weather(string[] names)
        {
            foreach (string name in names)
            {
                if (EnvMan.instance.GetEnv(name) != null)
                {
                    return name;
                }
            }
            // The warning is keyed by the list's first name, so it appears once per list.
            if (missingWeather.Add(names[0]))
            {
                Jotunn.Logger.LogWarning("None of these weathers is in the game: " + string.Join(", ", names) + ". The curse goes without its weather.");
            }
            return null;
        }

        // A dark copy of a clear night, added to the game once
        private static string BlackoutWeather(EnvMan env)
        {
            // Once appended, the copy is found by name and reused instead of being rebuilt.
            if (env.GetEnv(BlackoutWeatherName) != null)
            {
                return BlackoutWeatherName;
            }
            string baseName = Weather(BlackoutBase);
            EnvSetup source = baseName != null ? env.GetEnv(baseName) : null;
            if (source == null)
            {
                return null;
            }

            // Every time of day takes the base's night values, scaled by 0.45 for colour and
            // light. Fog density is unscaled, clouds get at least 0.8 opacity, and cold, freezing
            // and wet flags are cleared, so the copy only darkens.
            EnvSetup dark = source.Clone();
            dark.m_name = BlackoutWeatherName;
            dark.m_default = false;
            dark.m_alwaysDark = true;
            dark.m_isCold = dark.m_isColdAtNight = dark.m_isFreezing = dark.m_isFreezingAtNight = dark.m_isWet = false;
            dark.m_ambColorDay = dark.m_ambColorNight = source.m_ambColorNight * BlackoutLight;
            dark.m_sunColorMorning = dark.m_sunColorEvening = dark.m_sunColorDay = dark.m_sunColorNight = source.m_sunColorNight * BlackoutLight;
            dark.m_fogColorMorning = dark.m_fogColorEvening = dark.m_fogColorDay = dark.m_fogColorNight = source.m_fogColorNight * BlackoutLight;
            dark.m_fogColorSunMorning = dark.m_fogColorSunEvening = dark.m_fogColorSunDay = dark.m_fogColorSunNight = source.m_fogColorSunNight * BlackoutLight;
            dark.m_fogDensityMorning = dark.m_fogDensityEvening = dark.m_fogDensityDay = dark.m_fogDensityNight = source.m_fogDensityNight;
            dark.m_lightIntensityDay = dark.m_lightIntensityNight = source.m_lightIntensityNight * BlackoutLight;
            dark.m_auroraIntensityMorning = dark.m_auroraIntensityEvening = dark.m_auroraIntensityDay = dark.m_auroraIntensityNight = 0f;
            dark.m_cloudOpacityMorning = dark.m_cloudOpacityEvening = dark.m_cloudOpacityDay = dark.m_cloudOpacityNight = Mathf.Max(source.m_cloudOpacityNight, 0.8f);
            env.AppendEnvironment(dark);
            return BlackoutWeatherName;
        }

        // --- the mirror (client, one per client) ---

        private static void UpdateMirror()
        {
            Player player = Player.m_localPlayer;
            bool wanted = Has(Curse.Mirror) && player && InCursedArea(player.transform.position);
            // Nothing to create and nothing to switch off.
            if (!wanted && !mirror)
            {
                return;
            }
            // An existing MirrorView on the camera is reused before one is added, so components
            // never stack.
            if (!mirror)
            {
                Camera camera = GameCamera.instance ? GameCamera.instance.m_camera : null;
                if (!camera)
                {
                    return;
                }
                mirror = camera.GetComponent<MirrorView>();
                if (!mirror)
                {
                    mirror = camera.gameObject.AddComponent<MirrorView>();
                }
            }
            if (mirror.enabled != wanted)
            {
                mirror.enabled = wanted;
            }
        }

        // --- vampire: our player and bots drain down to a floor ---

        private static void UpdateVampire()
        {
            if (Time.time < vampireTickAt)
            {
                return;
            }
            vampireTickAt = Time.time + VampireTick;
            // Only the local player and bots are drained, and Subject limits that to the ones this
            // client owns.
            foreach (Character c in Character.GetAllCharacters())
            {
                if (c != Player.m_localPlayer && !GauntletBot.IsBot(c))
                {
                    continue;
                }
                if (!Subject(c))
                {
                    continue;
                }
                float max = c.GetMaxHealth();
                float floor = max * VampireFloor;
                float health = c.GetHealth();
                // Example: max 100 gives a floor of 25; each tick takes 0.75, so from full the
                // floor is reached after 100 ticks, 50 s, and Max stops it there.
                if (health <= floor)
                {
                    continue;
                }
                c.SetHealth(Mathf.Max(floor, health - max * VampireDrain * VampireTick));
            }
        }

        // --- the floor is lava ---

        private static void UpdateLava()
        {
            LocalLava = LavaState.None;
            if (!Has(Curse.FloorIsLava))
            {
                return;
            }
            LavaState state = LavaNow();
            Player player = Player.m_localPlayer;
            if (player && NearArena(player.transform.position))
            {
                LocalLava = state;
            }
            // Damage falls only in the lava phase and at most every 0.5 s.
            if (state != LavaState.Lava || Time.time < lavaTickAt)
            {
                return;
            }
            lavaTickAt = Time.time + LavaTick;
            // Iterates a copy so the loop is unaffected if Hurt changes the global character list.
            foreach (Character c in new List<Character>(Character.GetAllCharacters()))
            {
                // Any owned character counts, monsters included, but only when it is grounded on
                // bare terrain and neither flying nor swimming.
                if (!Subject(c) || !c.IsOnGround() || c.IsFlying() || c.IsSwimming() || !OnFloor(c))
                {
                    continue;
                }
                HitData hit = new HitData
                {
                    m_point = c.transform.position + Vector3.up * 0.3f,
                    m_dir = Vector3.up
                };
                // Example: 300 max health takes 6 fire per tick, 12 per second; bosses take half.
                hit.m_damage.m_fire = c.GetMaxHealth() * LavaBurn * (c.IsBoss() ? 0.5f : 1f);
                Hazards.Hurt(c, hit);
            }
        }

        // Every cycle ends in a warning and then lava; none in the grace after the start
        private static LavaState LavaNow()
        {
            // Example: now 1000 gives phase 10, under 11, so None; now 1005 gives phase 15, so
            // Lava. But a start of 996 puts the grace end at 1002, after this cycle's warning at
            // 1001, so the result is None.
            double now = ZNet.instance ? ZNet.instance.GetTimeSeconds() : Time.time;
            float phase = (float)(now % LavaCycle);
            float warnAt = LavaCycle - LavaSeconds - LavaWarning;
            if (phase < warnAt)
            {
                return LavaState.None;
            }
            // now minus phase plus warnAt is the moment this cycle's warning began; a cycle whose
            // warning falls before the grace ends stays quiet throughout.
            if (now - phase + warnAt < lavaStartedAt + LavaGrace)
            {
                return LavaState.None;
            }
            if (phase < LavaCycle - LavaSeconds)
            {
                return LavaState.Warning;
            }
            return LavaState.Lava;
        }

        // Standing on the terrain itself, not on a build piece
        private static bool OnFloor(Character c)
        {
            Collider ground = c.GetLastGroundCollider();
            // With no ground collider, the character counts as off the floor.
            if (!ground)
            {
                return false;
            }
            if (terrainLayer < 0)
            {
                terrainLayer = LayerMask.NameToLayer("terrain");
            }
            // Terrain is anything on the terrain layer or under a Heightmap; build pieces match
            // neither.
            return ground.gameObject.layer == terrainLayer || ground.GetComponentInParent<Heightmap>() != null;
        }

        // --- hiccups: our player and bots jump now and then ---

        private static void UpdateHiccups()
        {
            // Scans every 0.1 s instead of every frame.
            hiccupScan -= Time.deltaTime;
            if (hiccupScan > 0f)
            {
                return;
            }
            hiccupScan = 0.1f;
            foreach (Character c in Character.GetAllCharacters())
            {
                if (c != Player.m_localPlayer && !GauntletBot.IsBot(c))
                {
                    continue;
                }
                if (!Subject(c) || c.IsSwimming())
                {
                    continue;
                }
                ZDOID id = c.GetZDOID();
                float at;
                // A character seen for the first time gets a random 2.5 to 7 s delay instead of
                // hiccuping at once.
                if (!hiccupAt.TryGetValue(id, out at))
                {
                    hiccupAt[id] = Time.time + Random.Range(HiccupMin, HiccupMax);
                }
                else if (Time.time >= at)
                {
                    // Airborne when due: check again in 0.3 s rather than jump in mid-air.
                    if (!c.IsOnGround())
                    {
                        hiccupAt[id] = Time.time + HiccupRetry;
                    }
                    else
                    {
                        hiccupAt[id] = Time.time + Random.Range(HiccupMin, HiccupMax);
                        c.Jump(true);
                        if (c == Player.m_localPlayer)
                        {
                            // The "*hic*" message shows only to the local player.
                            c.Message(MessageHud.MessageType.TopLeft, "*hic*", 0, null, false);
                        }
                    }
                }
            }
        }

        // --- butterfingers: now and then the weapon in hand is dropped ---

        private static void UpdateButterfingers(Player player)
        {
            if (Time.time < dropAt)
            {
                return;
            }
            // The next time is set before the checks, so a drop skipped during an attack or
            // teleport waits a full 12 to 25 s.
            dropAt = Time.time + Random.Range(DropMin, DropMax);
            if (player.InAttack() || player.IsTeleporting())
            {
                return;
            }
            // Right hand first, then left.
            ItemDrop.ItemData item = player.GetRightItem() ?? player.GetLeftItem();
            if (item == null)
            {
                return;
            }
            // The name is read before the drop, and the message appears only if DropItem reports
            // success; the whole stack is dropped.
            string name = item.m_shared.m_name;
            if (player.DropItem(player.GetInventory(), item, item.m_stack))
            {
                player.Message(MessageHud.MessageType.Center, "Butterfingers! You dropped your " + name + ".", 0, null, false);
            }
        }

        // The character the monsters are after, looked up at most twice a second
        private static Character Bait()
        {
            if (bait.IsNone())
            {
                return null;
            }
            // Uses the cache while the cached character still carries the bait id.
            if (baitCharacter && baitCharacter.GetZDOID() == bait)
            {
                return baitCharacter;
            }
            // Searches at most every 0.5 s; between searches a miss returns null.
            if (Time.time < baitLookup)
            {
                return null;
            }
            baitLookup = Time.time + 0.5f;
            GameObject found = ZNetScene.instance ? ZNetScene.instance.FindInstance(bait) : null;
            baitCharacter = found ? found.GetComponent<Character>() : null;
            return baitCharacter;
        }

        // --- ice rink and gale ---

        // The share of a push that takes hold this physics step
        private static float IceGrip
        {
            get
            {
                // Fraction of a push kept per physics step: 1 - e^(-dt/slide), with the configured
                // slide time at least 0.1. Example: dt 0.02 and slide 1 give about 0.0198.
                return 1f - Mathf.Exp(-Time.fixedDeltaTime / Mathf.Max(0.1f, GauntletConfig.IceSlide.Value));
            }
        }

        private static bool OnIce(Character c)
        {
            return c && c.IsOnGround() && !c.IsFlying() && !c.IsSwimming() && Subject(c);
        }

        private static void Blow(Character character, Rigidbody body, bool grounded, float dt)
        {
            Vector3 wind = GaleWind();
            // On the ground the full wind is added as a velocity change on every motion step; on
            // ice it is cut to the grip share.
            if (grounded)
            {
                if (Has(Curse.IceRink) && OnIce(character))
                {
                    wind *= IceGrip;
                }
                body.AddForce(wind, ForceMode.VelocityChange);
                return;
            }

            // In the air, carry the body toward the wind's speed, never past it
            float speed = wind.magnitude;
            if (speed < 0.01f)
            {
                return;
            }
            // Example: wind 2, body already moving 1.5 along it, dt 0.02: it adds min(0.5, 0.04),
            // which is 0.04.
            Vector3 direction = wind / speed;
            float along = Vector3.Dot(body.linearVelocity, direction);
            if (along >= speed)
            {
                return;
            }
            body.AddForce(direction * Mathf.Min(speed - along, speed * dt / GaleAirLag), ForceMode.VelocityChange);
        }

        [HarmonyPatch(typeof(Player), "SetControls")]
        private static class DrunkWalk
        {
            /// <summary>
            /// Turns the local player's wanted move direction about the vertical before the game
            /// uses it; input shorter than 0.1 is left alone.
            /// </summary>
            private static void Prefix(Player __instance, ref Vector3 movedir)
            {
                if (!Has(Curse.Drunk) || __instance != Player.m_localPlayer || movedir.sqrMagnitude < 0.01f)
                {
                    return;
                }
                if (!InCursedArea(__instance.transform.position))
                {
                    return;
                }
                float t = Time.time;
                // Two sines with periods of about 5.7 s and 2.3 s add up to a swerve within ±75°.
                float swerve = DrunkSwing * Mathf.Sin(t * 1.1f) + DrunkWobble * Mathf.Sin(t * 2.7f + 1f);
                movedir = Quaternion.Euler(0f, swerve, 0f) * movedir;
            }
        }

        // Routes the walking push through Push, so ice can weaken it
        [HarmonyPatch(typeof(Character), "UpdateWalking")]
        private static class IceWalking
        {
            /// <summary>
            /// Each Rigidbody.AddForce(Vector3, ForceMode) call is replaced by loading the
            /// character and calling Push, which takes the same stack values plus the character.
            /// </summary>
            private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
            {
                MethodInfo addForce = AccessTools.Method(typeof(Rigidbody), "AddForce", new[] { typeof(Vector3), typeof(ForceMode) });
                MethodInfo push = AccessTools.Method(typeof(IceWalking), "Push");
                int replaced = 0;
                foreach (CodeInstruction instruction in instructions)
                {
                    if (!instruction.Calls(addForce))
                    {
                        yield return instruction;
                        continue;
                    }
                    CodeInstruction loadCharacter = new CodeInstruction(OpCodes.Ldarg_0);
                    // Labels and exception blocks move to the first new instruction, so jumps that
                    // pointed at the old call still land.
                    loadCharacter.labels.AddRange(instruction.labels);
                    loadCharacter.blocks.AddRange(instruction.blocks);
                    yield return loadCharacter;
                    yield return new CodeInstruction(OpCodes.Call, push);
                    replaced++;
                }
                // Warns when the method holds anything other than exactly one such call, since the
                // slowed push then does not apply as intended.
                if (replaced != 1)
                {
                    Jotunn.Logger.LogWarning(string.Format("Ice Rink: expected 1 push in Character.UpdateWalking, found {0}. Ice may not slide.", replaced));
                }
            }

            private static void Push(Rigidbody body, Vector3 change, ForceMode mode, Character character)
            {
                // Only the horizontal parts are cut by the grip; the vertical part passes in full.
                if (Has(Curse.IceRink) && OnIce(character))
                {
                    float grip = IceGrip;
                    change.x *= grip;
                    change.z *= grip;
                }
                body.AddForce(change, mode);
            }
        }

        [HarmonyPatch(typeof(Character), "UpdateBodyFriction")]
        private static class IceFriction
        {
            private static void Postfix(Character __instance)
            {
                // Runs after every friction update, so on ice the game's friction is overwritten
                // each time.
                if (!Has(Curse.IceRink) || !__instance.m_collider || !OnIce(__instance))
                {
                    return;
                }
                PhysicsMaterial material = __instance.m_collider.material;
                material.staticFriction = 0f;
                material.dynamicFriction = 0f;
                // Minimum combine makes the zero win against any ground friction.
                material.frictionCombine = PhysicsMaterialCombine.Minimum;
            }
        }

        [HarmonyPatch(typeof(Character), "UpdateMotion")]
        private static class CursedMotion
        {
            private static void Postfix(Character __instance, float dt)
            {
                // Runs after the game's motion step.
                if (!Has(Curse.MoonGravity) && !Has(Curse.Gale))
                {
                    return;
                }
                Rigidbody body = __instance.m_body;
                if (!body || __instance.IsFlying() || __instance.IsSwimming() || !Subject(__instance))
                {
                    return;
                }
                bool grounded = __instance.IsOnGround();
                if (Has(Curse.MoonGravity) && !grounded)
                {
                    // Example: gravity -9.81 adds 6.87 upward per second, leaving a net fall of
                    // 2.94.
                    body.linearVelocity += -Physics.gravity * (MoonLift * dt);
                    // A slow fall does no fall damage
                    float safe = __instance.transform.position.y + MoonSafeFall;
                    // The recorded peak never sits more than 3 above the body, so the measured
                    // drop is at most 3.
                    if (__instance.m_maxAirAltitude > safe)
                    {
                        __instance.m_maxAirAltitude = safe;
                    }
                }
                if (Has(Curse.Gale))
                {
                    Blow(__instance, body, grounded, dt);
                }
            }
        }

        [HarmonyPatch(typeof(Character), "ApplyPushback", new[] { typeof(Vector3), typeof(float) })]
        private static class YeetHits
        {
            private static void Prefix(Character __instance, ref float pushForce, out bool __state)
            {
                // __state tells the postfix whether this push was strengthened; only positive
                // pushes on subjects are quadrupled.
                __state = false;
                if (pushForce <= 0f || !Has(Curse.Yeet) || !Subject(__instance))
                {
                    return;
                }
                pushForce = pushForce * YeetPush;
                __state = true;
            }

            private static void Postfix(Character __instance, Vector3 dir, bool __state)
            {
                if (!__state || dir == Vector3.zero || !__instance.m_body || __instance.IsFlying())
                {
                    return;
                }
                // Lift is 0.6 of the stored push, capped at 8 and skipped under 2. Example: a push
                // of 10 lifts 6.
                float lift = Mathf.Min(YeetMaxLift, __instance.m_pushForce.magnitude * YeetLift);
                if (lift < 2f)
                {
                    return;
                }
                Vector3 velocity = __instance.m_body.linearVelocity;
                // Keeps horizontal velocity and raises vertical velocity to at least the lift.
                __instance.ForceJump(new Vector3(velocity.x, Mathf.Max(velocity.y, lift), velocity.z), false);
            }
        }

        // Run monsters go for the bait while it is in the cursed area
        [HarmonyPatch(typeof(MonsterAI), "UpdateTarget")]
        private static class DeliciousTarget
        {
            private static void Postfix(MonsterAI __instance, ref bool canHearTarget, ref bool canSeeTarget)
            {
                if (!Has(Curse.Delicious) || bait.IsNone())
                {
                    return;
                }
                Character monster = __instance.m_character;
                // Leaves bots, monsters with run id 0 and tamed monsters alone.
                if (!monster || GauntletBot.IsBot(monster) || GauntletSpawner.GetRunId(monster) == 0 || monster.IsTamed())
                {
                    return;
                }
                Character target = Bait();
                if (!target || target.IsDead() || !InCursedArea(target.transform.position))
                {
                    return;
                }
                // Switches only when the target differs, so the target info is not set again on
                // every update.
                if (__instance.m_targetCreature != target)
                {
                    __instance.m_targetCreature = target;
                    __instance.m_targetStatic = null;
                    __instance.SetTargetInfo(target.GetZDOID());
                }
                // Zeroing the time since sensing and forcing both flags on every update keeps the
                // AI from losing the bait.
                __instance.m_timeSinceSensedTargetCreature = 0f;
                __instance.SetAlerted(true);
                canHearTarget = true;
                canSeeTarget = true;
            }
        }

        // Glass cannon doubles the damage to players, bots and run monsters;
        // vampire heals the attacker for part of what a run monster lost
        [HarmonyPatch(typeof(Character), "RPC_Damage")]
        private static class CursedHits
        {
            private static void Prefix(Character __instance, object[] __args, out float __state)
            {
                // -1 means no vampire tracking; the postfix skips any value at or below zero.
                __state = -1f;
                if (!Has(Curse.GlassCannon) && !Has(Curse.Vampire))
                {
                    return;
                }
                // The hit is read from the second argument by position.
                HitData hit = __args.Length > 1 ? __args[1] as HitData : null;
                if (hit == null || hit.m_attacker.IsNone())
                {
                    return;
                }
                ZNetView view = __instance.m_nview;
                // Only the owner changes the damage, so it is doubled once.
                if (!view || !view.IsValid() || !view.IsOwner() || __instance.IsDead())
                {
                    return;
                }
                if (!InCursedArea(__instance.transform.position))
                {
                    return;
                }
                // Players and bots count as friends, and monsters with a non-zero run id as run
                // monsters; all others are unchanged.
                bool friend = __instance.IsPlayer() || GauntletBot.IsBot(__instance);
                bool monster = !friend && GauntletSpawner.GetRunId(__instance) != 0;
                if (!friend && !monster)
                {
                    return;
                }
                if (Has(Curse.GlassCannon))
                {
                    // Modify(2) doubles every damage type before the game applies the hit.
                    hit.m_damage.Modify(2f);
                }
                if (Has(Curse.Vampire) && monster)
                {
                    // Health before the hit, taken after doubling, so the postfix can measure the
                    // loss.
                    __state = __instance.GetHealth();
                }
            }

            private static void Postfix(Character __instance, object[] __args, float __state)
            {
                if (__state <= 0f)
                {
                    return;
                }
                HitData hit = __args[1] as HitData;
                if (hit == null)
                {
                    return;
                }
                ZNetView view = __instance.m_nview;
                // A view that is no longer valid counts as 0 health, so a kill yields the whole
                // pre-hit health.
                float health = view && view.IsValid() ? Mathf.Max(0f, __instance.GetHealth()) : 0f;
                // Example: 80 before, 50 after: 30 lost, and the attacker heals 9.9.
                float lost = __state - health;
                if (lost <= 0f)
                {
                    return;
                }
                GameObject found = ZNetScene.instance ? ZNetScene.instance.FindInstance(hit.m_attacker) : null;
                Character attacker = found ? found.GetComponent<Character>() : null;
                // Only living players and bots inside the cursed area heal.
                if (!attacker || attacker.IsDead() || (!attacker.IsPlayer() && !GauntletBot.IsBot(attacker)))
                {
                    return;
                }
                if (!InCursedArea(attacker.transform.position))
                {
                    return;
                }
                attacker.Heal(lost * VampireBite, true);
            }
        }
    }
}
