/*
 * Carries the arena's trap layout from the host to clients over one routed RPC. Send writes a
 * header of plan, armed flag and arming time. It then turns each placed trap's slot into a world
 * position, yaw, sweeper radius and tier-scaled damage. The registered handler reads the same
 * fields in the same order into LiveTrap objects and passes them to TrapEffects.Receive, so any
 * change to the write order must be made in the reader too.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using ValhallaGauntlet.Waves;

namespace ValhallaGauntlet.Run
{
    /// <summary>One trap as a client builds it from the host's package.</summary>
    internal sealed class LiveTrap
    {
        public TrapKind Kind;
        public int Slot;
        public Vector3 Position;
        public float Yaw;
        /// <summary>
        /// Sweeper radius; zero for every other kind.
        /// </summary>
        public float Size;
        public float Damage;
        public GameObject Model;
        public Transform Beam;
        public GameObject Fire; // the trap's own fire node
        public Vector3 FireScale = Vector3.one;
        public VentState? ShownVent; // what the fire is showing, so a change is applied once
        public int Hits;
    }

    /// <summary>The routed RPC that ships the trap layout and the loadout plan
    /// from host to clients. Traps aren't networked objects - every client
    /// builds the same ones from one package.</summary>
    internal static class GauntletTraps
    {
        public const string TrapsRpc = "ValhallaGauntlet_Traps";

        /// <summary>The most traps a received package is read for.</summary>
        private const int MaxTraps = 32;

        /// <summary>How old an arming package may be before it counts as stale.</summary>
        public const float StaleSeconds = 8f;

        /// <summary>
        /// Uses the network clock when ZNet exists, so host and clients measure arming times on the
        /// same timeline; otherwise falls back to Unity time.
        /// </summary>
        public static double Now => ZNet.instance ? ZNet.instance.GetTimeSeconds() : Time.timeAsDouble;

        /// <summary>A slot's position relative to the arena's centre, before its facing.</summary>
        public static Vector3 LocalPosition(TrapSlot slot, float apothem) =>
            Quaternion.Euler(0f, slot.Angle, 0f) * Vector3.forward * (slot.Distance * apothem);

        /// <summary>
        /// Host to everyone: the arena's traps and the loadout plan they cycle through.
        /// </summary>
        public static void Send(
            ArenaSite site, IList<PlacedTrap> traps, int plan, bool armed, double armedAt,
            int tier, float damageScale)
        {
            if (ZRoutedRpc.instance == null || site == null)
                return;

            float apothem = site.Layout.Apothem;
            var pkg = new ZPackage();
            pkg.Write(plan);
            pkg.Write(armed);
            pkg.Write(armedAt);
            // The count comes first so the reader knows how many records follow; each record is
            // six values.
            pkg.Write(traps.Count);
            foreach (PlacedTrap placed in traps)
            {
                TrapSlot slot = TrapPlan.Slot(placed.Slot);
                // The yaw combines the arena's facing with the slot's angle, and only its y Euler
                // angle is sent.
                Quaternion world = site.Facing * Quaternion.Euler(0f, slot.Angle, 0f);
                pkg.Write((int)placed.Kind);
                pkg.Write(placed.Slot);
                pkg.Write(site.ToWorld(LocalPosition(slot, apothem)));
                pkg.Write(world.eulerAngles.y);
                // Only a sweeper has a size.
                pkg.Write(placed.Kind == TrapKind.Sweeper
                    ? TrapPlan.SweeperRadius(placed.Slot, apothem) : 0f);
                // Damage is already final when sent, the tier's base value times damageScale, so
                // clients use it as received.
                pkg.Write(TrapPlan.Damage(placed.Kind, tier) * damageScale);
            }

            // Target 0 addresses every peer.
            ZRoutedRpc.instance.InvokeRoutedRPC(
                0L, TrapsRpc, new object[] { pkg });
        }

        public static void RegisterRpc()
        {
            // Trap effect state is cleared each time the handler is registered.
            TrapEffects.Reset();
            ZRoutedRpc.instance.Register<ZPackage>(TrapsRpc, (sender, pkg) =>
            {
                // Only the host's packages count.
                if (!RunSnapshot.FromHost(sender))
                    return;
                int plan = pkg.ReadInt();
                bool armed = pkg.ReadBool();
                double armedAt = pkg.ReadDouble();
                // A negative count reads as none and anything above 32 as 32; records beyond that
                // stay unread.
                int count = Mathf.Clamp(pkg.ReadInt(), 0, MaxTraps);

                var traps = new List<LiveTrap>();
                for (int i = 0; i < count; i++)
                    traps.Add(new LiveTrap
                    {
                        Kind = (TrapKind)pkg.ReadInt(),
                        Slot = pkg.ReadInt(),
                        Position = pkg.ReadVector3(),
                        Yaw = pkg.ReadSingle(),
                        Size = pkg.ReadSingle(),
                        Damage = pkg.ReadSingle(),
                    });

                TrapEffects.Receive(plan, armed, armedAt, traps);
            });
        }
    }
}
