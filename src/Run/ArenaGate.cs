/*
 * Keeps the arena gate shut during a wave through a lock flag stored in the door's ZDO. Set claims
 * ownership of the door, writes the flag and moves the door's state toward open or closed; every
 * client reads both from the same ZDO. A Harmony prefix on Door.Interact then refuses to open an
 * arena gate while IsLocked reads true.
 */
using HarmonyLib;
using UnityEngine;
using ValhallaGauntlet.Arena;

namespace ValhallaGauntlet.Run
{
    // Locks an arena gate: ownership is claimed, and the lock flag and the door state are written into the shared ZDO.
    internal static class ArenaGate
    {
        /// <summary>
        /// A stable hash, so every peer computes the same ZDO key from the string.
        /// </summary>
        public static readonly int LockedKey = "ValhallaGauntlet.Locked".GetStableHashCode();

        public static void Set(Door gate, bool open, bool locked)
        {
            var nview = gate ? gate.m_nview : null;
            // Missing gates or invalid views are ignored silently.
            if (!nview || !nview.IsValid()) return;
            // Claimed first, so the writes below are made by the door's owner.
            if (!nview.IsOwner())
                nview.ClaimOwnership();

            var zdo = nview.GetZDO();
            zdo.Set(LockedKey, locked);

            // Only the door's state is written; every client's door follows it.
            int state = zdo.GetInt(ZDOVars.s_state, 0);
            // State 0 is shut. Any nonzero state counts as open and is left unchanged, so an
            // already open door keeps the way it swung.
            if (open && state == 0)
                zdo.Set(ZDOVars.s_state, 1);
            else if (!open && state != 0)
                zdo.Set(ZDOVars.s_state, 0);
        }

        public static bool IsLocked(Door gate)
        {
            var nview = gate ? gate.m_nview : null;
            return nview && nview.IsValid() && nview.GetZDO().GetBool(LockedKey, false);
        }

        // The gate is an interactable the player could otherwise open while it's meant to be shut until the wave is over.
        [HarmonyPatch(typeof(Door), nameof(Door.Interact))]
        private static class LockedGate
        {
            private static bool Prefix(Door __instance, Humanoid character, bool hold, ref bool __result)
            {
                // Hold interactions, non-arena doors and unlocked gates fall through to the normal
                // Door.Interact.
                if (hold || !ArenaPieces.IsArena(__instance.m_nview) || !IsLocked(__instance))
                    return true;
                character.Message(MessageHud.MessageType.Center, "The gate stays shut until the wave is beaten.");
                // Setting the result to true reports the interaction as handled even though the
                // door stays put.
                __result = true;
                return false;
            }
        }
    }
}
