/*
 * Keeps this client's list of arena traps, builds their models through TrapModels, animates them
 * every frame and hurts characters that touch them once they have been armed for three seconds.
 * Receive is expected to keep arriving: a new plan id or trap count rebuilds everything, otherwise
 * only damage values are refreshed, and eight seconds without one clears the traps. Update limits
 * damage scans to one per tenth of a second. Hurt pairs each eligible character with each trap,
 * Touches does the geometry for each kind, a per-pair cooldown limits repeat hits, and Hit builds
 * the HitData. All state is static, so every instance shares one set of traps.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace ValhallaGauntlet.Run
{
    /// <summary>
    /// Everything the arena does to a player: showing the traps, and hurting whoever walks into one.
    /// </summary>
    internal class TrapEffects : MonoBehaviour
    {
        /// <summary>
        /// Traps in the order Receive delivered them. An index here is also part of the cooldown
        /// key in nextHit, so a damage refresh relies on the traps keeping the same order.
        /// </summary>
        private static readonly List<LiveTrap> live = new List<LiveTrap>();
        /// <summary>
        /// Maps (character instance id, index into live) to the Time.time before which that trap
        /// may not hit that character again. It is cleared together with live, since old indexes
        /// would point at different traps.
        /// </summary>
        private static readonly Dictionary<(int, int), float> nextHit = new Dictionary<(int, int), float>();
        /// <summary>
        /// Plan id the current models were built for; Clear sets it back to 0.
        /// </summary>
        private static int plan;
        private static bool armed;
        private static double armedAt;
        /// <summary>
        /// Time.time of the last Receive; Update clears the traps once this is more than eight
        /// seconds old.
        /// </summary>
        private static float heardAt = float.NegativeInfinity;
        /// <summary>
        /// Time.time at which the next damage scan may run.
        /// </summary>
        private static float scanAt;

        private const float ScanSeconds = 0.1f;

        // How far below a trap's base a character can be and still be touched by it.
        private const float Below = 0.6f;
        /// <summary>
        /// How far above a stake row's base the feet can be and still be touched.
        /// </summary>
        private const float SpikeReach = 0.4f;

        /// <summary>
        /// Push force and stagger given by a sweeper hit to any character that is not a boss.
        /// </summary>
        private const float SweeperPush = 40f;
        private const float SweeperStagger = 100f;

        private const float MaxWidth = 0.6f;

        /// <summary>Forgets the arena's traps.</summary>
        public static void Reset()
        {
            Clear();
            heardAt = float.NegativeInfinity;
        }

        /// <summary>The arena's traps, and whether they are armed.</summary>
        public static void Receive(int newPlan, bool isArmed, double newArmedAt, List<LiveTrap> traps)
        {
            heardAt = Time.time;
            armed = isArmed;
            armedAt = newArmedAt;

            // A different plan or trap count means a different layout, so the old models are
            // destroyed and every trap gets a new one. Otherwise the layout is taken to be the
            // same and in the same order, and the existing LiveTrap objects and their models are
            // kept.
            if (newPlan != plan || traps.Count != live.Count)
            {
                Clear();
                plan = newPlan;
                // Clear disarms, so the state just received is set again.
                armed = isArmed;
                foreach (LiveTrap trap in traps)
                {
                    TrapModels.Build(trap);
                    live.Add(trap);
                }
                if (live.Count > 0)
                {
                    Jotunn.Logger.LogInfo($"Traps in the arena: {Describe()}.");
                }
                return;
            }

            // Only damage is taken from the new list; positions, kinds and models stay as they
            // were built.
            for (var i = 0; i < live.Count; i++)
            {
                live[i].Damage = traps[i].Damage;
            }
        }

        /// <summary>
        /// Destroys every model and forgets all cooldowns; armed and plan return to their starting
        /// values, while heardAt is left to the caller.
        /// </summary>
        private static void Clear()
        {
            foreach (LiveTrap trap in live)
            {
                TrapModels.Destroy(trap);
            }
            live.Clear();
            nextHit.Clear();
            plan = 0;
            armed = false;
        }

        private static string Describe()
        {
            var placed = new List<PlacedTrap>();
            foreach (LiveTrap trap in live)
            {
                placed.Add(new PlacedTrap(trap.Kind, trap.Slot));
            }
            return TrapPlan.Describe(placed);
        }

        private void Update()
        {
            if (live.Count == 0)
            {
                return;
            }

            // After eight seconds without a Receive the traps are treated as gone and removed.
            if (Time.time - heardAt > GauntletTraps.StaleSeconds)
            {
                Clear();
                return;
            }

            // Seconds since arming on the GauntletTraps.Now clock, or -1 while unarmed; animation
            // receives this value either way.
            var sinceArmed = armed ? GauntletTraps.Now - armedAt : -1;

            foreach (LiveTrap trap in live)
            {
                TrapModels.Animate(trap, sinceArmed);
            }

            // Traps only hurt from three seconds after arming. Example: armedAt 100 and Now 102.5
            // give 2.5, so the traps already move but nothing is hurt yet.
            if (!armed || sinceArmed < TrapPlan.GraceSeconds)
            {
                return;
            }

            // Limits damage checks to one every ScanSeconds, ten a second, rather than one every
            // frame.
            if (Time.time < scanAt)
            {
                return;
            }
            scanAt = Time.time + ScanSeconds;

            Hurt(sinceArmed);
        }

        /// <summary>
        /// Decides who this client may hurt: only characters whose ZNetView is valid and owned
        /// here, and none that are dead, attached, debug flying, teleporting or matched by
        /// GoldenFuling.Is.
        /// </summary>
        private static bool Subject(Character c)
        {
            if (!c)
            {
                return false;
            }

            ZNetView nview = c.m_nview;
            if (!nview || !nview.IsValid() || !nview.IsOwner())
            {
                return false;
            }

            if (c.IsDead() || c.IsAttached() || c.IsDebugFlying() || c.IsTeleporting())
            {
                return false;
            }

            return !GoldenFuling.Is(c);
        }

        private static void Hurt(double since)
        {
            float now = Time.time;
            // Loops over a copy, so the loop is unaffected if the game's character list changes
            // while hits are dealt.
            var characters = new List<Character>(Character.GetAllCharacters());
            foreach (Character c in characters)
            {
                if (!Subject(c))
                {
                    continue;
                }

                Vector3 feet = c.transform.position;
                // A character's radius widens every trap's reach, capped at 0.6 so a large
                // creature is not hit from far off; a radius of 1.2 counts as 0.6.
                float width = Mathf.Min(c.GetRadius(), MaxWidth);

                for (var i = 0; i < live.Count; i++)
                {
                    LiveTrap trap = live[i];
                    // Traps with no damage are skipped before any geometry is done.
                    if (trap.Damage <= 0f || !Touches(trap, c, feet, width, since, out Vector3 push))
                    {
                        continue;
                    }

                    // The cooldown belongs to this character and this trap together, so standing
                    // in two traps gives two hits. Only a hit starts it: spikes that hit at
                    // Time.time 10 are skipped by every scan until 11.
                    var key = (c.GetInstanceID(), i);
                    if (nextHit.TryGetValue(key, out float next) && now < next)
                    {
                        continue;
                    }
                    nextHit[key] = now + Cooldown(trap.Kind);

                    Hit(trap, c, feet, push);
                }
            }
        }

        /// <summary>
        /// Seconds between hits from one trap on one character: 1 for spikes, 0.5 for fire vents
        /// and 1.5 for any other kind.
        /// </summary>
        private static float Cooldown(TrapKind kind)
        {
            switch (kind)
            {
                case TrapKind.Spikes:
                    return TrapPlan.SpikeTick;
                case TrapKind.FireVent:
                    return TrapPlan.VentTick;
                default:
                    return TrapPlan.SweeperCooldown;
            }
        }

        private static bool Touches(LiveTrap trap, Character c, Vector3 feet, float width, double since, out Vector3 push)
        {
            push = Vector3.zero;

            // Offset of the feet from the trap's base. Every kind rejects feet that are more than
            // Below beneath the base.
            Vector3 d = feet - trap.Position;
            var up = d.y;
            if (up < -Below)
            {
                return false;
            }

            switch (trap.Kind)
            {
                case TrapKind.Spikes:
                {
                    if (c.IsFlying() || up > SpikeReach)
                    {
                        return false;
                    }
                    // Turns the offset into the row's own frame, where the six-metre row runs
                    // along x. With a width of 0.5, the feet must be within 3.5 along the row and
                    // within 1.1 across it.
                    Vector3 flat = Quaternion.Inverse(Quaternion.Euler(0f, trap.Yaw, 0f)) * d;
                    return Mathf.Abs(flat.x) <= 3f + width &&
                           Mathf.Abs(flat.z) <= 0.6f + width;
                }

                case TrapKind.FireVent:
                {
                    // Only a vent in its Flame state hurts, and only up to three metres above its
                    // base.
                    if (up > TrapPlan.FlameHeight || TrapPlan.Vent(trap.Slot, since) != VentState.Flame)
                    {
                        return false;
                    }
                    d.y = 0f;
                    // Flat distance only. With a width of 0.6 the reach is 1.6 + 0.3 = 1.9.
                    return d.magnitude <= TrapPlan.VentRadius + width / 2f;
                }

                default:
                {
                    // The sweep is a moving straight edge: what counts is how far along and across the
                    // beam's current line the character stands.
                    if (up > TrapPlan.BeamTop)
                    {
                        // Feet above 0.775, the top of the beam as TrapModels builds it (0.55 up
                        // plus half its 0.45 thickness), pass over it.
                        return false;
                    }
                    d.y = 0f;

                    // The beam's current direction is the trap's yaw plus the sweep angle TrapPlan
                    // gives for this slot and time. This is the same angle Animate turns the model
                    // by.
                    Vector3 line = Quaternion.Euler(0f, trap.Yaw + TrapPlan.SweeperAngle(trap.Slot, since), 0f) * Vector3.forward;
                    Vector3 across = Vector3.Cross(Vector3.up, line);

                    // Signed distance along the beam from the post. The beam counts out to
                    // trap.Size on each side, and 0.225 is half its thickness across.
                    var along = Vector3.Dot(d, line);
                    if (Mathf.Abs(along) > trap.Size + width)
                    {
                        return false;
                    }
                    if (Mathf.Abs(Vector3.Dot(d, across)) > 0.225f + width)
                    {
                        return false;
                    }

                    // The two halves of the turning beam move in opposite directions, so the side
                    // of the post (the sign of along) flips the sideways push, and
                    // SweeperDirection sets which way it points. A small push outward from the
                    // post is added when the feet are more than 0.1 away from it. The sum is
                    // always at least 0.7 long, so normalising cannot fail.
                    push = across * (TrapPlan.SweeperDirection(trap.Slot) * Mathf.Sign(along));
                    if (d.sqrMagnitude > 0.01f)
                    {
                        push += d.normalized * 0.3f;
                    }
                    push.Normalize();
                    return true;
                }
            }
        }

        /// <summary>
        /// Builds an unblockable hit at the feet, raised 0.2 for stakes and 0.8 otherwise, pointing
        /// along the push or straight up. Bosses take half damage and are never pushed or staggered
        /// by a sweeper, and only sweeper hits can be dodged. Each kind deals its own damage type:
        /// pierce, fire or blunt.
        /// </summary>
        private static void Hit(LiveTrap trap, Character c, Vector3 feet, Vector3 push)
        {
            var boss = c.IsBoss();
            var amount = trap.Damage * (boss ? 0.5f : 1f);

            var hit = new HitData
            {
                m_hitType = HitData.HitType.Turret,
                m_point = feet + Vector3.up * (trap.Kind == TrapKind.Spikes ? 0.2f : 0.8f),
                m_dir = push != Vector3.zero ? push : Vector3.up,
                m_blockable = false,
                m_dodgeable = trap.Kind == TrapKind.Sweeper
            };

            switch (trap.Kind)
            {
                case TrapKind.Spikes:
                    hit.m_damage.m_pierce = amount;
                    break;
                case TrapKind.FireVent:
                    hit.m_damage.m_fire = amount;
                    break;
                default:
                    hit.m_damage.m_blunt = amount;
                    if (!boss)
                    {
                        hit.m_pushForce = SweeperPush;
                        hit.m_staggerMultiplier = SweeperStagger;
                    }
                    break;
            }

            Hazards.Hurt(c, hit);
        }
    }
}
