/*
 * Works out, for each wave, which traps appear and in which fixed slots, and turns elapsed time
 * into vent states and log angles. Roll asks SpikeCount and RolledCount how many traps to place,
 * and TryAdd fills slots from the shared Slots table. Damage, Reach, Vent and SweeperAngle are
 * pure functions of a trap's kind, slot, tier or time since arming, so callers can recompute them
 * every frame. Describe, Announcement and TryParse turn trap kinds into player-facing text and
 * back.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ValhallaGauntlet.Run
{
    /// <summary>
    /// Which traps a wave gets, and how they come around.
    ///
    /// Sizes and timings live in this class as constants.
    /// </summary>
    internal static class TrapPlan
    {
        // Sizes (arena metres).
        public const float StripLength = 6f;
        public const float StripDepth = 1.2f;
        public const float SpikeHeight = 0.5f;
        public const float VentRadius = 1.6f;
        public const float FlameHeight = 3f;
        public const float BeamHeight = 0.55f;
        public const float BeamThickness = 0.45f;
        public const float BeamTop = 0.775f;
        public const float GraceSeconds = 3f;

        // Tempo.
        public const float VentCycle = 9f;          // seconds, start to start
        public const float VentWarning = 2f;        // smoke before the flame, at every vent
        public const float VentFlame = 2f;
        public const float VentTick = 0.5f;
        public const float SpikeTick = 1f;
        public const float SweeperSpeed = 45f;      // degrees per second
        public const float SweeperCooldown = 1.5f;

        /// <summary>
        /// Slot id 4, which SweeperRadius lets grow to a longer clamp than the other sweeper slots.
        /// </summary>
        public const int Centre = 4;
        public const int MaxSpikeStrips = 4;
        public const string Names = "spikes, vent, log";

        /// <summary>
        /// Each slot's Id equals its position in the array, so Slot(id) can index directly. The
        /// four spike-only slots come first, so "first free slot" for spikes means the lowest of
        /// ids 0 to 3.
        /// </summary>
        public static readonly TrapSlot[] Slots = new[]
        {
            new TrapSlot(0, 45f,  0.64f, new[] {TrapKind.Spikes}),
            new TrapSlot(1, 225f, 0.64f, new[] {TrapKind.Spikes}),
            new TrapSlot(2, 135f, 0.64f, new[] {TrapKind.Spikes}),
            new TrapSlot(3, 315f, 0.64f, new[] {TrapKind.Spikes}),
            new TrapSlot(4, 0f,   0f,    new[] {TrapKind.Sweeper, TrapKind.FireVent}),
            new TrapSlot(5, 0f,   0.30f, new[] {TrapKind.FireVent}),
            new TrapSlot(6, 90f,  0.30f, new[] {TrapKind.FireVent}),
            new TrapSlot(7, 180f, 0.30f, new[] {TrapKind.FireVent}),
            new TrapSlot(8, 270f, 0.30f, new[] {TrapKind.FireVent}),
            new TrapSlot(9, 90f,  0.77f, new[] {TrapKind.Sweeper, TrapKind.FireVent}),
            new TrapSlot(10, 180f, 0.77f, new[] {TrapKind.Sweeper, TrapKind.FireVent}),
            new TrapSlot(11, 270f, 0.77f, new[] {TrapKind.Sweeper, TrapKind.FireVent})
        };

        public static TrapSlot Slot(int id)
        {
            // An out-of-range id falls back to slot 0 instead of throwing.
            return id >= 0 && id < Slots.Length ? Slots[id] : Slots[0];
        }

        /// <summary>
        /// Kinds in enum declaration order; Describe and Announcement list kinds in this order, not
        /// in the order the traps were placed.
        /// </summary>
        public static readonly TrapKind[] All = (TrapKind[])Enum.GetValues(typeof(TrapKind));

        // --- geometry ------------------------------------------------------------

        // The sweeper's radius is a fraction of the apothem, clamped; the centre one
        // may grow a little longer than the others.
        public static float SweeperRadius(int slot, float apothem)
        {
            // Both bounds derive from SpikeHeight: 2.5 to 5 for the centre, 2.5 to 4 otherwise.
            // With apothem 20 the centre gets 3.0 and the others 2.7; with apothem 40 the centre's
            // 6 clamps to 5 and the others' 5.4 clamps to 4.
            return slot == Centre
                ? Clamp(apothem * 0.15f, SpikeHeight * 5f, SpikeHeight * 10f)
                : Clamp(apothem * 0.135f, SpikeHeight * 5f, SpikeHeight * 8f);
        }

        // The radius inside which a trap of this kind does its damage.
        public static float Reach(TrapKind kind, int slot, float apothem)
        {
            switch (kind)
            {
                case TrapKind.Spikes:
                    // Half the strip's diagonal, so the circle covers the whole rectangle: sqrt(3²
                    // + 0.6²) ≈ 3.06.
                    return (float)Math.Sqrt((StripLength / 2f) * (StripLength / 2f) + (StripDepth / 2f) * (StripDepth / 2f));
                case TrapKind.FireVent:
                    return VentRadius;
                default:
                    // Sweepers: the arm length plus half the beam's thickness, so the beam's outer
                    // edge is still inside the reach.
                    return SweeperRadius(slot, apothem) + BeamThickness / 2f;
            }
        }

        // --- how many turn up ----------------------------------------------------

        public static int SpikeCount(int wave, TrapSettings s)
        {
            // Zero when traps are disabled or the wave is before FirstWave; otherwise the
            // configured strip count, clamped to 0..4.
            return !s.Enabled || wave < s.FirstWave ? 0 : Clamp(s.SpikeStrips, 0, MaxSpikeStrips);
        }

        // How many non-spike traps a wave carries: one at the first wave, and one more
        // every MoreEvery after, capped at MaxTraps.
        public static int RolledCount(int wave, TrapSettings s)
        {
            // With FirstWave 3 and MoreEvery 2, wave 7 gives 1 + 4/2 = 3, then MaxTraps caps it. A
            // MoreEvery of zero or less counts as 1, and a negative MaxTraps caps to 0.
            return !s.Enabled || wave < s.FirstWave ? 0 : Clamp(1 + (wave - s.FirstWave) / Math.Max(1, s.MoreEvery), 0, Math.Max(0, s.MaxTraps));
        }

        // The full set for a wave. Spikes are placed first, then the roll, then `forced`.
        public static List<PlacedTrap> Roll(int wave, TrapSettings s, IEnumerable<TrapKind> forced, bool off, Random rng)
        {
            var traps = new List<PlacedTrap>();
            // When off is true, only the forced traps are placed.
            if (!off)
            {
                int spikes = SpikeCount(wave, s);
                for (int i = 0; i < spikes; i++) TryAdd(traps, TrapKind.Spikes, rng);

                int rolled = RolledCount(wave, s);
                for (int i = 0; i < rolled; i++)
                {
                    // A fair coin picks vent or sweeper. If no allowed slot of that kind is free,
                    // the other kind is tried once. If both fail, that trap is silently dropped.
                    TrapKind kind = rng.Next(2) == 0 ? TrapKind.FireVent : TrapKind.Sweeper;
                    if (!TryAdd(traps, kind, rng))
                        TryAdd(traps, kind == TrapKind.FireVent ? TrapKind.Sweeper : TrapKind.FireVent, rng);
                }
            }
            // Forced traps come last, so they only get slots the spikes and the roll left free. A
            // null list counts as empty, and a forced trap that finds no slot is dropped without
            // notice.
            foreach (TrapKind kind in forced ?? Enumerable.Empty<TrapKind>())
                TryAdd(traps, kind, rng);
            return traps;
        }

        // Spikes take the first free slot that allows them; vents and sweepers take a
        // random slot among those free and allowed.
        public static bool TryAdd(List<PlacedTrap> traps, TrapKind kind, Random rng)
        {
            // A slot counts as free when no trap already in the list holds its id, so each slot
            // carries at most one trap.
            var free = Slots.Where(slot => slot.Allows(kind) && traps.All(t => t.Slot != slot.Id)).ToList();
            if (free.Count == 0) return false;
            // Spike placement consumes no random numbers. Only vents and sweepers draw from rng,
            // so the same seed gives the same layout.
            TrapSlot slot = kind == TrapKind.Spikes ? free.First() : free[rng.Next(free.Count)];
            traps.Add(new PlacedTrap(kind, slot.Id));
            return true;
        }

        // How much a trap of this kind and tier takes off.
        public static float Damage(TrapKind kind, int tier)
        {
            // Negative tiers count as 0. At tier 2: spikes 18, vent 15, log 32.
            tier = Math.Max(0, tier);
            switch (kind)
            {
                case TrapKind.Spikes: return 6f + 6f * tier;
                case TrapKind.FireVent: return 5f + 5f * tier;
                default: return 12f + 10f * tier;
            }
        }

        // --- vents ---------------------------------------------------------------

        // Each slot starts at its own point in the cycle, the same every wave.
        public static float VentPhase(int slot)
        {
            // Slot 5 gives 11.5 % 9 = 2.5 seconds ahead; slot 0 starts at 0.
            return (slot * 2.3f) % VentCycle;
        }

        public static VentState Vent(int slot, double sinceArmed)
        {
            // Before arming, every vent is idle.
            if (sinceArmed < 0) return VentState.Idle;
            double elapsed = (sinceArmed + VentPhase(slot)) % VentCycle;
            // With the current constants flameAt is 5: elapsed 0 to 5 is idle, 5 to 7 is warning,
            // 7 to 9 is flame.
            double flameAt = VentCycle - VentWarning - VentFlame;
            if (elapsed < flameAt) return VentState.Idle;
            // A vent whose warning began before it was armed stays idle until its next
            // cycle. The small negative guards against floating-point dust.
            if (sinceArmed - (elapsed - flameAt) < -1e-6) return VentState.Idle;
            // Slot 3 has phase 6.9, so at sinceArmed 0 its elapsed is 6.9, already past flameAt.
            // Its warning would have begun 1.9 s before arming, so it stays idle and first smokes
            // at sinceArmed 7.1.
            return elapsed < VentCycle - VentFlame ? VentState.Warning : VentState.Flame;
        }

        // --- sweeper -------------------------------------------------------------

        // Even slots turn one way, odd slots the other.
        public static float SweeperDirection(int slot)
        {
            return slot % 2 == 0 ? 1f : -1f;
        }

        public static float SweeperAngle(int slot, double sinceArmed)
        {
            // Slots start 37° apart, so logs in different slots are out of step.
            double start = slot * 37d;
            double since = Math.Max(0, sinceArmed);
            double angle = (start + since * SweeperSpeed * SweeperDirection(slot)) % 360d;
            // The C# % keeps the sign of a negative angle, so 360 is added before the final wrap.
            // For example, slot 1 at 2 s gives 37 − 90 = −53, and that becomes 307.
            return (float)(angle + 360d) % 360f;
        }

        // --- names ---------------------------------------------------------------

        public static string Name(TrapKind kind)
        {
            switch (kind)
            {
                case TrapKind.Spikes: return "spike strip";
                case TrapKind.FireVent: return "fire vent";
                default: return "sweeping log";
            }
        }

        public static string Plural(TrapKind kind)
        {
            return Name(kind) + "s";
        }

        public static string Count(TrapKind kind, int count)
        {
            // One gives "a spike strip"; three give "3 spike strips".
            return count == 1 ? "a " + Name(kind) : count + " " + Plural(kind);
        }

        public static string Blurb(TrapKind kind)
        {
            switch (kind)
            {
                case TrapKind.Spikes: return "stay off them, or lead monsters over them";
                case TrapKind.FireVent: return "it smokes, then flares";
                default: return "jump it or roll through it";
            }
        }

        // "a fire vent and a sweeping log"; a wave with nothing on it is "no traps".
        public static string Describe(IEnumerable<PlacedTrap> traps)
        {
            List<PlacedTrap> list = traps != null ? traps.ToList() : new List<PlacedTrap>();
            var parts = All
                .Select(kind => new { Kind = kind, Count = list.Count(t => t.Kind == kind) })
                .Where(x => x.Count > 0)
                .Select(x => Count(x.Kind, x.Count))
                .ToList();
            if (parts.Count == 0) return "no traps";
            if (parts.Count == 1) return parts[0];
            // Two spike strips and one vent give "2 spike strips and a fire vent". Three kinds are
            // joined as "A, B and C".
            return string.Join(", ", parts.Take(parts.Count - 1).ToArray()) + " and " + parts[parts.Count - 1];
        }

        // The wave-start line. Empty when there are no traps.
        public static string Announcement(int wave, IEnumerable<PlacedTrap> traps)
        {
            List<PlacedTrap> list = traps != null ? traps.ToList() : new List<PlacedTrap>();
            if (list.Count == 0) return "";
            var lines = All
                .Where(kind => list.Any(t => t.Kind == kind))
                .Select(kind => (list.Count(t => t.Kind == kind) == 1 ? Name(kind) : Plural(kind)) + ": " + Blurb(kind))
                .ToArray();
            // For example: "TRAPS on wave 4: a fire vent and 2 sweeping logs (fire vent: it
            // smokes, then flares; sweeping logs: jump it or roll through it). They hurt monsters
            // too."
            return "TRAPS on wave " + wave + ": " + Describe(list) + " (" + string.Join("; ", lines) + "). They hurt monsters too.";
        }

        static readonly Dictionary<string, TrapKind> names = new Dictionary<string, TrapKind>
        {
            {"spikes", TrapKind.Spikes}, {"spike", TrapKind.Spikes}, {"spikestrip", TrapKind.Spikes}, {"spikestrips", TrapKind.Spikes}, {"strip", TrapKind.Spikes}, {"stakes", TrapKind.Spikes},
            {"vent", TrapKind.FireVent}, {"vents", TrapKind.FireVent}, {"firevent", TrapKind.FireVent}, {"fire", TrapKind.FireVent}, {"flame", TrapKind.FireVent}, {"jet", TrapKind.FireVent},
            {"log", TrapKind.Sweeper}, {"logs", TrapKind.Sweeper}, {"sweepinglog", TrapKind.Sweeper}, {"sweeper", TrapKind.Sweeper}, {"sweep", TrapKind.Sweeper}, {"swing", TrapKind.Sweeper}, {"beam", TrapKind.Sweeper}
        };

        public static bool TryParse(string text, out TrapKind kind)
        {
            // Every non-letter is dropped and the rest is lower-cased, so "Spike Strip" and
            // "fire-vent" map to the "spikestrip" and "firevent" keys. Null text is handled as if
            // it were empty.
            string key = new string((text ?? "").Where(char.IsLetter).Select(char.ToLowerInvariant).ToArray());
            return names.TryGetValue(key, out kind);
        }

        static int Clamp(int value, int min, int max) { return value < min ? min : (value > max ? max : value); }
        static float Clamp(float value, float min, float max) { return value < min ? min : (value > max ? max : value); }
    }
}
