/*
 * Two Player patches check KnownArenas.InArmory for the local player only. After cover is
 * computed, one sets full cover and a roof; before environment effects are applied, the other
 * clears the near-fire timer.
 */
using HarmonyLib;
using UnityEngine;

namespace ValhallaGauntlet.Arena
{
    /// <summary>
    /// Shelter and warmth in the armory: standing in it is standing under a roof, next to a fire.
    /// </summary>
    internal static class Breakroom
    {
        /// <summary>The local player in the armory is fully covered and under a roof.</summary>
        [HarmonyPatch(typeof(Player), "UpdateCover")]
        private static class Shelter
        {
            private static void Postfix(Player __instance)
            {
                if (__instance != Player.m_localPlayer || !KnownArenas.InArmory(__instance.transform.position)) return;
                __instance.m_coverPercentage = 1f;
                __instance.m_underRoof = true;
            }
        }

        /// <summary>The local player in the armory counts as near a fire.</summary>
        [HarmonyPatch(typeof(Player), "UpdateEnvStatusEffects")]
        private static class Warmth
        {
            private static void Prefix(Player __instance)
            {
                // This is a prefix, so the timer is already zero when the method runs.
                if (__instance == Player.m_localPlayer && KnownArenas.InArmory(__instance.transform.position))
                    __instance.m_nearFireTimer = 0f;
            }
        }
    }
}
