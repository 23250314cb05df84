/*
 * Keeps a set of chained fighter pairs, replaced as a whole by the host's ChainsRpc package, and
 * acts on it every frame on every client. A Harmony postfix on Character.UpdateMotion pulls each
 * fighter this client owns toward its partner once their horizontal distance passes the chain
 * length. LateUpdate draws each loaded pair as a sagging line and runs the clothesline test, which
 * tracks both ends' sideways speed and knocks down run creatures the chain sweeps into. The pull,
 * the line and the catch test all read the shared static links list and length, and Sag keeps the
 * drawn curve and the catch height identical. RegisterRpc must run once ZRoutedRpc exists, before
 * the host's first Send arrives.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using ValhallaGauntlet.Bots;

namespace ValhallaGauntlet.Run
{
    /// A chain of fixed length, stretched between the two fighters of a sparring match.
    ///
    /// The host sends every client the chained pairs and the chain's length. Each client pulls
    /// the fighters it owns back toward their partner once the chain is stretched past its
    /// length, draws the chain as a sagging line, and knocks down creatures that a swinging
    /// chain sweeps into.
    internal class GauntletChains : MonoBehaviour
    {
        /// <summary>
        /// Registered by RegisterRpc and invoked by Send, so host and clients must agree on this
        /// name for the package to arrive.
        /// </summary>
        public const string ChainsRpc = "ValhallaGauntlet_Chains";
        private const float Slack = 3f;                 // the chain, beyond its own length, is slack
        /// <summary>
        /// Metres per second of pull per metre of stretch past the chain length: a stretch of 1 m
        /// aims for 2.5 m/s toward the partner.
        /// </summary>
        private const float Stiffness = 2.5f;
        /// <summary>
        /// Caps that target speed, which is reached at 2.8 m of stretch.
        /// </summary>
        private const float MaxPull = 7f;
        /// <summary>
        /// Share of a fighter's outward ground speed the chain removes just past its length; it
        /// rises to all of it at Slack metres of stretch.
        /// </summary>
        private const float BaseResist = 0.35f;
        private const float IgnoreDistance = 40f;       // beyond this the chain is neither pulled nor drawn
        /// <summary>
        /// Points in each drawn curve; Draw samples t from 0 to 1 in 15 equal steps.
        /// </summary>
        private const int LinePoints = 16;
        private const float LineWidth = 0.12f;

        // ---- The clothesline ---------------------------------------------------------------
        //
        // A fighter swinging out along the chain and meeting a creature at that height knocks it
        // down. It is judged against the chain's own length and its sag at that point.
        private const float MinSpread = 0.25f;           // of the chain's length between the fighters
        private const float MinSpreadMetres = 1.5f;      // and at least this many metres of it
        private const float CatchMargin = 0.6f;          // beyond a creature's radius, where the chain passes it
        private const float BelowMargin = 1f;            // this far under the creature's feet the chain misses it
        private const float AboveMargin = 0.5f;          // and this far over its head
        private const float EndMargin = 0.08f;           // near a fighter the chain is too short to catch anything
        private const float MinSweep = 1f;               // of horizontal speed across the chain
        private const float KnockdownCooldown = 2.5f;    // per creature, so a swing lands once
        private const float BossKnockdownCooldown = 8f;  // a boss cannot be stunlocked from one swing
        private const float PushForce = 40f;
        private const float ForcedStagger = 100f;        // enough for the game's own stagger

        /// <summary>
        /// Maps a creature's ZDOID to the Time.time before which it cannot be knocked down again;
        /// emptied by RegisterClotheslineRpc and pruned by ForgetOldKnockdowns.
        /// </summary>
        private static readonly Dictionary<ZDOID, float> knockedUntil = new Dictionary<ZDOID, float>();
        /// <summary>
        /// Scratch list of the names knocked down within one Clothesline call, cleared at its start
        /// and handed to Brag.
        /// </summary>
        private static readonly List<string> knocked = new List<string>();
        /// <summary>
        /// Seconds until ForgetOldKnockdowns next sweeps knockedUntil.
        /// </summary>
        private static float forgetTimer;

        /// Debug-only log of a creature the chain nearly knocked down, at most once a second.
        [System.Diagnostics.Conditional("DEBUG")]
        private static void NearMiss(Character c, float t, float sweep, float closing, float needed)
        {
            // Throttled by nearMissLogAt, so a creature hovering at the edge of the test logs at
            // most once a second.
            if (Time.time < nearMissLogAt) return;
            nearMissLogAt = Time.time + 1f;
            Jotunn.Logger.LogInfo(
                $"Clothesline near miss: {Utils.GetPrefabName(c.gameObject)} {t:0.00} along the chain, " +
                $"chain sweeping {sweep:0.0} m/s, meeting it at {closing:0.0} m/s of the {needed:0.0} needed.");
        }

        private static float nearMissLogAt;
        /// <summary>
        /// Carries the announcement Brag sends; RegisterClotheslineRpc shows it to the local
        /// player.
        /// </summary>
        public const string ClotheslineRpc = "ValhallaGauntlet_Clothesline";
        /// <summary>
        /// One chained pair, plus the per-frame state the clothesline needs to estimate how fast
        /// each end moves.
        /// </summary>
        private sealed class Link
        {
            /// <summary>
            /// Order matters: Receive matches pairs as (A, B) exactly, and only the owner of A runs
            /// the clothesline for the pair.
            /// </summary>
            public ZDOID A, B;
            /// <summary>
            /// Created lazily by LateUpdate and destroyed when the pair leaves links; stays null
            /// until a material is found.
            /// </summary>
            public LineRenderer Line;
            /// <summary>
            /// False means LastA and LastB are stale, so the next Track only records positions and
            /// zeroes the velocities instead of measuring a jump.
            /// </summary>
            public bool Tracked;
            public Vector3 LastA, LastB;
            /// <summary>
            /// Smoothed horizontal velocities of the two ends, in metres per second.
            /// </summary>
            public Vector3 VelA, VelB;
        }

        /// <summary>
        /// Set in Awake; MakeLine parents every chain line under it and returns null until it
        /// exists.
        /// </summary>
        private static GauntletChains instance;
        /// <summary>
        /// Shared by the pull patch, LateUpdate and the RPC handlers; reconciled by Receive and
        /// emptied by RemoveAll.
        /// </summary>
        private static readonly List<Link> links = new List<Link>();
        /// <summary>
        /// Reused by every Draw call, so no array is allocated per frame.
        /// </summary>
        private static readonly Vector3[] points = new Vector3[LinePoints];
        private static Material material;
        /// <summary>
        /// Set once a scan of the prefabs has run, so a failed search is not repeated every frame.
        /// </summary>
        private static bool materialSearched;
        /// <summary>
        /// Chain length in metres; 8 until the host's first package sets it, and resent unchanged
        /// by Clear.
        /// </summary>
        private static float length = 8f;

        /// <summary>
        /// Either end of a chain swings free and the fighter on it meets something: knock that
        /// something down, and say so. Only the client that owns the first fighter of a link
        /// evaluates it, which keeps a knockdown from being counted once per player.
        /// </summary>
        private static void Clothesline(Link link, Character a, Character b)
        {
            Vector3 posA = a.transform.position, posB = b.transform.position;
            // Tracking runs before the config and ownership checks, so velocities stay current on
            // every client whatever the setting.
            Track(link, posA, posB, Time.deltaTime);
            if (!GauntletConfig.Clothesline.Value || !a.m_nview.IsOwner()) return;

            // Worked on the horizontal plane: reach is the ground distance between the fighters'
            // feet.
            Vector3 span = posB - posA;
            span.y = 0f;
            float reach = span.magnitude;
            // With an 8 m chain the spread must lie between max(1.5, 2) = 2 m and 8 + 3 + 1 = 12
            // m; a bunched-up or overstretched chain sweeps nothing.
            if (reach < Mathf.Max(MinSpreadMetres, length * MinSpread)
                || reach > length + Slack + 1f) return;
            Vector3 along = span / reach;
            // across is the horizontal perpendicular to the chain, so the dot products below give
            // each end's sideways speed, its sign telling which way it swings.
            Vector3 across = Vector3.Cross(Vector3.up, along);

            float sweepA = Vector3.Dot(link.VelA, across);
            float sweepB = Vector3.Dot(link.VelB, across);
            // If neither end swings sideways at 1 m/s, no point between them can, since each
            // point's sweep is interpolated between the ends.
            if (Mathf.Max(Mathf.Abs(sweepA), Mathf.Abs(sweepB)) < MinSweep) return;

            Vector3 cA = a.GetCenterPoint(), cB = b.GetCenterPoint();
            // Sag comes from the 3D distance between centre points, as in Draw, so the catch
            // height matches the drawn curve.
            float sag = Sag(Vector3.Distance(cA, cB));
            float needed = GauntletConfig.ClotheslineSpeed.Value;
            knocked.Clear();

            // Every living creature of a run that is neither a player nor a bot.
            foreach (Character c in Character.GetAllCharacters().ToList())
            {
                // Skips players, bots and anything GauntletSpawner gives run id 0, so only
                // creatures spawned for a run can be caught.
                if (!c || c.IsDead() || c.IsPlayer() || !c.m_nview || !c.m_nview.IsValid()
                    || Bots.GauntletBot.IsBot(c) || GauntletSpawner.GetRunId(c) == 0) continue;
                Vector3 position = c.transform.position;
                Vector3 rel = position - cA;
                rel.y = 0f;
                // t is the creature's fraction of the way from A to B along the chain: with reach
                // 10 and the creature 4 m along, t is 0.4.
                float t = Vector3.Dot(rel, along) / reach;
                // Within 8% of either end, under 0.8 m of a 10 m spread, the chain is too close to
                // a fighter to catch anything.
                if (t < EndMargin || t > 1f - EndMargin) continue;
                // The creature's horizontal distance off the chain line must be within its radius
                // plus 0.6 m.
                if ((rel - along * (t * reach)).magnitude > c.GetRadius() + CatchMargin) continue;

                Vector3 on = Vector3.Lerp(cA, cB, t);
                // Same parabola as Draw: 4t(1 - t) is 1 at the middle and 0 at the ends, so with a
                // 1 m sag a point at t = 0.25 hangs 0.75 m below the straight line.
                on.y -= sag * 4f * t * (1f - t);
                // The chain must pass between 1 m under the creature's feet and 0.5 m over the top
                // of its height.
                if (on.y < position.y - BelowMargin || on.y > position.y + c.GetHeight() + AboveMargin) continue;
                // Sideways speed at the creature's spot, blended from the ends: with A sweeping 6
                // m/s and B 0, the chain at t = 0.4 sweeps 3.6 m/s.
                float sweepC = Mathf.Lerp(sweepA, sweepB, t);
                if (Mathf.Abs(sweepC) < MinSweep) continue;
                // direction is the way the chain moves at that spot, and also the direction of the
                // push and the hit.
                Vector3 direction = sweepC > 0f ? across : -across;
                Vector3 velocity = c.GetVelocity();
                velocity.y = 0f;
                // Closing speed is the sweep minus the creature's own speed along it: a 6 m/s
                // sweep closes at 4 on a creature fleeing at 2 and at 8 on one charging in at 2,
                // and it must reach ClotheslineSpeed.
                if (Mathf.Abs(sweepC) - Vector3.Dot(velocity, direction) < needed) continue;

                ZDOID id = c.GetZDOID();
                // A creature still inside its cooldown is skipped, so a swing that keeps
                // overlapping it over several frames lands once.
                if (knockedUntil.TryGetValue(id, out float until) && Time.time < until) continue;
                knockedUntil[id] = Time.time + (c.IsBoss() ? BossKnockdownCooldown : KnockdownCooldown);
                // The fighter nearer the creature along the chain is credited: A for t below 0.5,
                // otherwise B.
                KnockDown(c, t < 0.5f ? a : b, direction, on);
                knocked.Add(c.GetHoverName());
            }

            // One announcement covers every creature caught in this frame.
            if (knocked.Count > 0) Brag(a, b, knocked);
            // Expired knockdowns are forgotten at most every ten seconds.
            ForgetOldKnockdowns();
        }

        /// <summary>
        /// Follows each fighter's horizontal velocity from how far they moved since the last
        /// frame, smoothed, and dropped to zero on a jump too fast to be movement.
        /// </summary>
        private static void Track(Link link, Vector3 a, Vector3 b, float dt)
        {
            // Also taken when dt is zero, which avoids dividing by it; Tracked turns true only
            // once a real frame interval is available.
            if (!link.Tracked || dt <= 0f)
            {
                link.LastA = a;
                link.LastB = b;
                link.VelA = link.VelB = Vector3.zero;
                link.Tracked = dt > 0f;
                return;
            }
            // Measured velocity is the displacement over the frame time, then smoothed by Follow.
            link.VelA = Follow(link.VelA, (a - link.LastA) / dt, dt);
            link.VelB = Follow(link.VelB, (b - link.LastB) / dt, dt);
            link.LastA = a;
            link.LastB = b;
        }

        /// <summary>
        /// Exponential smoothing with a 0.12 s time constant: at 60 frames a second each frame
        /// moves about 13%, 1 - e^(-0.0167/0.12), toward the measured speed. A measured speed over
        /// 25 m/s counts as a teleport and resets the estimate to zero instead of blending in.
        /// </summary>
        private static Vector3 Follow(Vector3 speed, Vector3 measured, float dt)
        {
            measured.y = 0f;
            if (measured.magnitude > TeleportSpeed) return Vector3.zero;
            return Vector3.Lerp(speed, measured, 1f - Mathf.Exp(-dt / SpeedSmoothing));
        }

        private const float TeleportSpeed = 25f;
        private const float SpeedSmoothing = 0.12f;

        /// <summary>
        /// Builds a one-off hit that cannot be blocked or dodged, with a stagger multiplier of 100
        /// and a push of 40 along direction, placed at the chain's point on the creature.
        /// </summary>
        private static void KnockDown(Character creature, Character by, Vector3 direction, Vector3 point)
        {
            // The game's own way of knocking a creature off its feet is its stagger, which also
            // pushes it along what hit it.
            HitData hit = new HitData
            {
                m_staggerMultiplier = ForcedStagger,
                m_pushForce = PushForce,
                m_dir = direction,
                m_point = point,
                m_blockable = false,
                m_dodgeable = false,
            };
            // Blunt damage is a share of the creature's maximum health: with ClotheslineDamage 0.1
            // a 500-health creature takes 50, and a negative setting is clamped to none.
            hit.m_damage.m_blunt = creature.GetMaxHealth() * Mathf.Max(0f, GauntletConfig.ClotheslineDamage.Value);
            // The chained fighter is recorded as the hit's attacker.
            hit.SetAttacker(by);
            creature.Damage(hit);
        }

        private static void Brag(Character a, Character b, List<string> creatures)
        {
            // Without a routed RPC system nothing is logged or sent.
            if (ZRoutedRpc.instance == null) return;

            // Names the creature when only one fell, otherwise counts them, as in "3 monsters".
            string text = creatures.Count == 1
                ? creatures[0]
                : $"{creatures.Count} monsters";
            string message = $"CLOTHESLINE! {a.GetHoverName()} and {b.GetHoverName()} knocked down {text}!";
            Jotunn.Logger.LogInfo(message);
            ZRoutedRpc.instance.InvokeRoutedRPC(0L, ClotheslineRpc, message);
        }

        private static void RegisterClotheslineRpc()
        {
            // Every registration starts with no creature on knockdown cooldown.
            knockedUntil.Clear();

            ZRoutedRpc.instance.Register<string>(ClotheslineRpc, (long sender, string text) =>
            {
                // Shown only where a local player exists, after GauntletPlayers.Localize has
                // passed over the text.
                if (Player.m_localPlayer) GauntletPlayers.ShowLocal(MessageHud.MessageType.TopLeft, GauntletPlayers.Localize(text));
            });
        }

        /// <summary>
        /// Called once per link that reaches the creature loop, so the ten-second interval shortens
        /// with several such links and pauses on frames with none.
        /// </summary>
        private static void ForgetOldKnockdowns()
        {
            forgetTimer -= Time.deltaTime;
            if (forgetTimer > 0f) return;
            forgetTimer = 10f;
            // Expired keys are collected into a list first, because a Dictionary cannot be
            // modified while it is enumerated.
            foreach (ZDOID id in knockedUntil.Where(k => Time.time >= k.Value).Select(k => k.Key).ToList())
                knockedUntil.Remove(id);
        }

        /// <summary>
        /// Records the live component that MakeLine parents lines under.
        /// </summary>
        private void Awake() => instance = this;

        /// <summary>
        /// Tells every client which fighters are chained together and how long the chain is.
        /// </summary>
        public static void Send(IList<(ZDOID, ZDOID)> pairs, float chainLength)
        {
            if (ZRoutedRpc.instance == null) return;
            // Layout is chain length, pair count, then each pair's two ZDOIDs; Receive reads them
            // in the same order.
            ZPackage pkg = new ZPackage();
            pkg.Write(chainLength);
            pkg.Write(pairs.Count);
            foreach ((ZDOID a, ZDOID b) in pairs)
            {
                pkg.Write(a);
                pkg.Write(b);
            }
            ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, ChainsRpc, pkg);
        }

        /// <summary>
        /// Broadcasts an empty pair list with the current length, which makes every client's
        /// Receive drop all its links and lines.
        /// </summary>
        public static void Clear() => Send(new List<(ZDOID, ZDOID)>(), length);

        /// <summary>
        /// Whether both fighters of a pair are still standing.
        /// </summary>
        public static bool Holds(ZDOID a, ZDOID b) => Alive(a) && Alive(b);

        /// <summary>
        /// Drops every chain this client holds and listens for the host's chains and for
        /// clothesline announcements.
        /// </summary>
        public static void RegisterRpc()
        {
            // Clearing first leaves no links or lines from an earlier registration behind.
            RemoveAll();
            ZRoutedRpc.instance.Register<ZPackage>(ChainsRpc, (long sender, ZPackage pkg) =>
            {
                // Packages are applied only when RunSnapshot.FromHost accepts the sender.
                if (RunSnapshot.FromHost(sender)) Receive(pkg);
            });
            RegisterClotheslineRpc();
        }

        /// <summary>
        /// Reconciles links with the received list: pairs already present keep their Link, line and
        /// tracked velocities, missing ones lose their line, and new ones start untracked with no
        /// line.
        /// </summary>
        private static void Receive(ZPackage pkg)
        {
            float chainLength = pkg.ReadSingle();
            int count = pkg.ReadInt();
            List<(ZDOID, ZDOID)> pairs = new List<(ZDOID, ZDOID)>();
            for (int i = 0; i < count; i++)
                pairs.Add((pkg.ReadZDOID(), pkg.ReadZDOID()));

            // Walking backwards lets RemoveAt run without skipping the entry after a removed one.
            for (int i = links.Count - 1; i >= 0; i--)
            {
                // Tuple equality is ordered, so a received (B, A) does not keep an (A, B) link.
                if (pairs.Contains((links[i].A, links[i].B))) continue;
                if (links[i].Line) Destroy(links[i].Line.gameObject);
                links.RemoveAt(i);
            }
            foreach ((ZDOID a, ZDOID b) in pairs)
            {
                // A pair repeated in one package adds only one link.
                if (!links.Exists(l => l.A == a && l.B == b))
                    links.Add(new Link { A = a, B = b });
            }
            length = chainLength;
        }

        private static void RemoveAll()
        {
            foreach (Link link in links)
                if (link.Line) Destroy(link.Line.gameObject);
            links.Clear();
        }

        public static bool Any => links.Count > 0;

        /// <summary>
        /// The names of the fighters chained to this one, or "a fighter" where the partner is
        /// not loaded on this client.
        /// </summary>
        public static List<string> PartnerNames(ZDOID who)
        {
            List<string> partners = new List<string>();
            if (who.IsNone()) return partners;
            foreach (Link link in links)
            {
                // A fighter in several links gets one entry per partner; one in no link yields an
                // empty list.
                ZDOID other = link.A == who ? link.B : link.B == who ? link.A : ZDOID.None;
                if (other.IsNone()) continue;
                Character creature = Find(other);
                partners.Add(creature ? GauntletPlayers.Localize(creature.GetHoverName()) : "a fighter");
            }
            return partners;
        }

        /// <summary>
        /// Resolves a ZDOID to its Character only when the instance is loaded on this client;
        /// otherwise null, including before ZNetScene exists.
        /// </summary>
        private static Character Find(ZDOID id)
        {
            if (id.IsNone() || !ZNetScene.instance) return null;
            GameObject go = ZNetScene.instance.FindInstance(id);
            return go ? go.GetComponent<Character>() : null;
        }

        /// <summary>
        /// Whether the far end of a link is standing: the live character when there is one,
        /// otherwise its ZDO. One this client knows nothing of counts as fallen.
        /// </summary>
        private static bool Alive(ZDOID id)
        {
            Character character = Find(id);
            if (character) return !character.IsDead();
            ZDO zdo = id.IsNone() || ZDOMan.instance == null ? null : ZDOMan.instance.GetZDO(id);
            // A ZDO with no stored health counts as 1, so only the dead flag or health at or below
            // zero makes it fall.
            return zdo != null && !zdo.GetBool(ZDOVars.s_dead, false) && zdo.GetFloat(ZDOVars.s_health, 1f) > 0f;
        }

        /// <summary>
        /// Where the far end of a link stands: the live position when there is one, otherwise
        /// the position its ZDO holds.
        /// </summary>
        private static bool PartnerPosition(ZDOID id, out Vector3 position)
        {
            position = Vector3.zero;
            Character character = Find(id);
            if (character)
            {
                position = character.transform.position;
                // A loaded but dead partner fills in its position yet returns false, so no pull is
                // applied.
                return !character.IsDead();
            }
            ZDO zdo = id.IsNone() || ZDOMan.instance == null ? null : ZDOMan.instance.GetZDO(id);
            // From the ZDO only the dead flag is checked, not health as in Alive.
            if (zdo == null || zdo.GetBool(ZDOVars.s_dead, false)) return false;
            position = zdo.GetPosition();
            return true;
        }

        // ---- The pull ----------------------------------------------------------------------

        /// <summary>
        /// The chain has weight. A fighter is unaffected until the chain straightens, and then
        /// is pulled toward the partner holding the other end, harder the further the chain is
        /// stretched. Only fighters this client owns are pulled, and none that is dead,
        /// attached or debug flying.
        /// </summary>
        [HarmonyPatch(typeof(Character), nameof(Character.UpdateMotion))]
        private static class ChainPull
        {
            /// <summary>
            /// Runs after the game's motion update for every character on every client; the owner
            /// check leaves each fighter to the one client that simulates it.
            /// </summary>
            private static void Postfix(Character __instance)
            {
                if (links.Count == 0) return;
                ZNetView view = __instance.m_nview;
                if (!view || !view.IsValid() || !view.IsOwner()) return;
                if (__instance.IsDead() || __instance.IsAttached() || __instance.IsDebugFlying()) return;

                ZDOID me = __instance.GetZDOID();
                // A fighter chained to several partners is pulled toward each in turn.
                foreach (Link link in links)
                {
                    ZDOID other = link.A == me ? link.B : link.B == me ? link.A : ZDOID.None;
                    if (other.IsNone()) continue;
                    if (PartnerPosition(other, out Vector3 partner)) Pull(__instance, partner);
                }
            }
        }

        private static void Pull(Character character, Vector3 partner)
        {
            // Only horizontal distance counts, so a height difference never stretches the chain,
            // and beyond IgnoreDistance no pull applies, matching LateUpdate.
            Vector3 chain = partner - character.transform.position;
            chain.y = 0f;
            float distance = chain.magnitude;
            float stretch = distance - length;
            if (stretch <= 0f || distance > IgnoreDistance) return;
            Rigidbody body = character.m_body;
            if (!body) return;

            Vector3 direction = chain / distance;
            // With an 8 m chain and the fighters 9 m apart, stretch is 1, resist is 0.35 + 0.65 ×
            // 1/3 ≈ 0.57 and the target pull is 2.5 m/s.
            float resist = Mathf.Lerp(BaseResist, 1f, Mathf.Clamp01(stretch / Slack));
            float pull = Mathf.Min(MaxPull, stretch * Stiffness);

            // On the ground the game steers from character.m_currentVel (run, dodge, momentum),
            // not from the rigidbody it blends towards, so the push is worked out against the
            // direction of travel there, and the cost of travelling away grows with the stretch.
            // In the air it is made up against the rigidbody's own velocity.
            float added;
            if (character.IsOnGround())
            {
                float along = Vector3.Dot(character.m_currentVel, direction);
                // Moving away at 4 m/s, 43% of it survives plus the 2.5 pull, -1.73 + 2.5 = 0.77,
                // so 4.77 m/s is added; moving toward at 1 m/s is raised to 2.5, adding 1.5;
                // moving toward faster than the pull adds nothing.
                added = (along < 0f ? along * (1f - resist) + pull : Mathf.Max(along, pull)) - along;
            }
            else
            {
                // In the air only the shortfall up to the target is added, never a brake.
                added = Mathf.Max(0f, pull - Vector3.Dot(body.linearVelocity, direction));
            }
            // VelocityChange applies the difference straight to the speed, ignoring mass; a
            // difference of 0.01 m/s or less is skipped.
            if (added > 0.01f)
                body.AddForce(direction * added, ForceMode.VelocityChange);
        }

        // ---- The line ----------------------------------------------------------------------

        private void LateUpdate()
        {
            // Every client draws and evaluates each pair whose ends are both loaded, alive and
            // under 40 m apart; Clothesline itself limits knockdowns to the owner of A.
            foreach (Link link in links)
            {
                Character a = Find(link.A), b = Find(link.B);
                if (!a || !b || a.IsDead() || b.IsDead()
                    || Vector3.Distance(a.transform.position, b.transform.position) >= IgnoreDistance)
                {
                    // Hiding keeps the line for reuse, and clearing Tracked stops the gap in
                    // positions from reading as a huge swing when the pair returns.
                    if (link.Line) link.Line.enabled = false;
                    link.Tracked = false;
                    continue;
                }
                // Runs before the line is made, so knockdowns do not depend on a material being
                // found.
                Clothesline(link, a, b);
                // Retried every frame while null; the cached search in LineMaterial keeps that
                // cheap.
                if (!link.Line) link.Line = MakeLine();
                if (!link.Line) continue;
                link.Line.enabled = true;
                Draw(link.Line, a.GetCenterPoint(), b.GetCenterPoint());
            }
        }

        private static void Draw(LineRenderer line, Vector3 from, Vector3 to)
        {
            float sag = Sag(Vector3.Distance(from, to));
            for (int i = 0; i < LinePoints; i++)
            {
                // t runs from 0 to 1 inclusive, so the first and last points sit exactly on the
                // two centre points.
                float t = i / (float)(LinePoints - 1);
                Vector3 point = Vector3.Lerp(from, to, t);
                point.y -= sag * 4f * t * (1f - t);
                points[i] = point;
            }
            line.SetPositions(points);
        }

        /// <summary>
        /// The sag of the chain at its lowest point, and nothing at all once taut. Used by both
        /// the line and the clothesline's catch test so that the two agree on where it is.
        /// </summary>
        private static float Sag(float d)
        {
            // Solves the parabola's approximate arc length, d + 8s²/(3d) = length, for the sag s:
            // with length 8 and d 7.9 the sag is about 0.54 m, while at d 6 it would be 2.1 m and
            // is capped at 1.1.
            return d < length ? Mathf.Min(Mathf.Sqrt(3f * d * (length - d) / 8f), 1.1f) : 0f;
        }

        private static LineRenderer MakeLine()
        {
            Material m = LineMaterial();
            if (!m || !instance) return null;
            GameObject go = new GameObject("GauntletChain");
            // Parented under the component, so the lines go with it.
            go.transform.SetParent(instance.transform, false);
            LineRenderer line = go.AddComponent<LineRenderer>();
            line.sharedMaterial = m;
            line.useWorldSpace = true;
            line.positionCount = LinePoints;
            line.widthMultiplier = LineWidth;
            line.numCapVertices = 2;
            // One metre along the line is one metre of chain, which is what keeps the links the
            // right size wherever the line bends as it sags.
            line.textureMode = LineTextureMode.Tile;
            Color rust = new Color(0.62f, 0.6f, 0.56f);
            line.startColor = line.endColor = rust;
            line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            return line;
        }

        /// <summary>
        /// The material of a line shipped with the game, the harpoon's if it can be found,
        /// otherwise a plain sprite material.
        /// </summary>
        private static Material LineMaterial()
        {
            // A null result is cached too once a search has run; while ZNetScene is missing the
            // flag stays unset and the search is retried later.
            if (material || materialSearched) return material;
            if (!ZNetScene.instance) return null;
            materialSearched = true;

            string from = null;
            foreach (GameObject prefab in ZNetScene.instance.m_prefabs)
            {
                if (!prefab) continue;
                LineRenderer line = prefab.GetComponentInChildren<LineRenderer>(true);
                if (!line || !line.sharedMaterial) continue;
                // The first prefab with a line renderer material is kept as a fallback, and a
                // harpoon prefab replaces it and ends the scan.
                bool preferred = prefab.name.IndexOf("harpoon", StringComparison.OrdinalIgnoreCase) >= 0;
                if (!material || preferred)
                {
                    material = line.sharedMaterial;
                    from = prefab.name;
                    if (preferred) break;
                }
            }
            if (!material)
            {
                // Sprites/Default is a shader built into Unity; if even it is missing, no chains
                // are drawn.
                Shader shader = Shader.Find("Sprites/Default");
                if (shader) material = new Material(shader);
                from = shader ? "Sprites/Default" : null;
            }
            Jotunn.Logger.LogInfo(material
                ? $"Chains are drawn with the line of {from} ({material.name})."
                : "No line material found: chains won't be drawn.");
            return material;
        }
    }
}
