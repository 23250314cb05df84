/*
 * Applies hazard damage so that armour doesn't reduce it. For a player, the hit is scaled up
 * until, after armour, it removes what resistances alone would; other characters take the hit as
 * given.
 */
using System;
using UnityEngine;

namespace ValhallaGauntlet.Run
{
    internal static class Hazards
    {
        /// <summary>
        /// Damages a character. For a player the hit is first raised so that,
        /// after armor, it takes off what it would have with resistances alone.
        /// </summary>
        public static void Hurt(Character c, HitData hit)
        {
            if (c is Player player)
                ThroughArmor(player, hit);

            c.Damage(hit);
        }

        private static void ThroughArmor(Player player, HitData hit)
        {
            // With no armour there is nothing to undo.
            float armor = player.GetBodyArmor();
            if (armor <= 0f)
                return;

            // What the hit takes off after resistances, before armor.
            var probe = hit.Clone();
            probe.ApplyResistance(player.GetDamageModifiers(), out _);
            float wanted = probe.GetTotalDamage();
            if (wanted <= 0f)
                return;

            // Every damage type is scaled by one factor. For example, wanted 9 against armour 16
            // needs 24 before armour, a factor of 24/9.
            hit.m_damage.Modify(BeforeArmor(wanted, armor) / wanted);
        }

        /// <summary>
        /// The pre-armor damage that armor cuts down to <paramref name="wanted"/>.
        /// Below the armor that is 2 * sqrt(wanted * armor); above it, the cut is
        /// flat and the armor is simply added back.
        /// </summary>
        internal static float BeforeArmor(float wanted, float armor)
        {
            if (armor <= 0f || wanted <= 0f)
                return wanted;
            // Both branches meet at wanted == armor, each giving twice the armour. For example,
            // wanted 20 against armour 10 gives 30.
            if (wanted < armor)
                return 2f * (float)Math.Sqrt(wanted * armor);
            return wanted + armor;
        }
    }
}
