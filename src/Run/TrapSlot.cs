/*
 * Describes trap layouts: the kinds of trap, the slots where traps may stand along with the kinds
 * each slot accepts, and a laid trap as a kind paired with a slot number.
 */
using System;
using UnityEngine;

namespace ValhallaGauntlet.Run
{
    /// <summary>The kinds of trap an arena can hold.</summary>
    internal enum TrapKind
    {
        /// <summary>A row of pointed stakes that hurts whoever stands among them.</summary>
        Spikes,

        /// <summary>A vent that glows as a warning and then bursts into flame; only the flame hurts.</summary>
        FireVent,

        /// <summary>A log swinging round a post. The log does the damage; the post stays solid.</summary>
        Sweeper
    }

    /// <summary>Where in an arena a trap may be laid.</summary>
    internal readonly struct TrapSlot
    {
        public readonly int Id;
        public readonly float Angle;
        public readonly float Distance;
        /// <summary>
        /// Kinds this slot accepts; Allows searches it.
        /// </summary>
        public readonly TrapKind[] Kinds;

        public TrapSlot(int id, float angle, float distance, params TrapKind[] kinds)
        {
            Id = id;
            Angle = angle;
            Distance = distance;
            Kinds = kinds;
        }

        public bool Allows(TrapKind kind)
        {
            // A default TrapSlot has no Kinds array, and Array.IndexOf then throws.
            return Array.IndexOf(Kinds, kind) >= 0;
        }
    }

    /// <summary>One laid trap: where it stands and what it is.</summary>
    internal readonly struct PlacedTrap
    {
        public readonly TrapKind Kind;
        /// <summary>
        /// Slot number; TrapEffects passes a LiveTrap's Slot here.
        /// </summary>
        public readonly int Slot;

        public PlacedTrap(TrapKind kind, int slot)
        {
            Kind = kind;
            Slot = slot;
        }
    }
}
