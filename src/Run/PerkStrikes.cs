/*
 * Changes the local player's hits on arena monsters through a Harmony prefix on Character.Damage.
 * Perk steps scale the damage, add frost, poison and fire in proportion to it and heal the player,
 * and may chain lightning, throw the target or charm it. The perks' own hits go through Deal,
 * whose Dealing flag keeps the prefix from treating them as the player's hit again. Throws travel
 * by an RPC registered on every creature at Awake and are carried out by the owner, and charms are
 * sent to the host. A postfix on Projectile.Setup adds split copies of bow and crossbow shots.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace ValhallaGauntlet.Run
{
    // What a perk does to the strike it rides on, which for the player is the point of having one
    // at all: Berserker hits harder, Executioner harder again on a beaten target, and the rest of
    // the tier 4 perks add damage, healing, chained shocks, throws and charms. Works on the local
    // player's own hits on arena monsters.
    internal static class PerkStrikes
    {
        /// <summary>
        /// Registered on each creature's ZNetView by Launchable and invoked by Yeet, so the name
        /// must match on both sides.
        /// </summary>
        public const string LaunchRpc = "ValhallaGauntlet_Launch";
        /// <summary>
        /// Sent to the host through ArenaProps.ToHost, carrying the target's ZDOID.
        /// </summary>
        public const string CharmRpc = "ValhallaGauntlet_Charm";

        // Angle between each further arrow split and the last, per side.
        private const float SplitAngle = 6f;

        // What Yeeter throws with: a little up, mostly away from the striker.
        private const float LaunchUp = 9f;
        private const float LaunchAway = 5f;
        /// <summary>
        /// Pushback strength passed to ApplyPushback before the jump.
        /// </summary>
        private const float LaunchPush = 60f;

        /// <summary>
        /// Set while the perks are delivering a hit of their own, so it can't come back around
        /// the prefix as the player's hit and trigger it all over again.
        /// </summary>
        public static bool Dealing { get; private set; }

        // A hit of the perks' own, which won't Chain, Yeet or Trick again on whatever it lands on.
        public static void Deal(Character target, HitData hit)
        {
            // A null or destroyed target is skipped.
            if (!target)
            {
                return;
            }
            // The prefix returns at once while this is set, and finally clears it even when Damage
            // throws, or every later hit would lose its perks.
            Dealing = true;
            try
            {
                target.Damage(hit);
            }
            finally
            {
                Dealing = false;
            }
        }

        /// <summary>
        /// One of the ordinary monsters we put in the arena, alive and untamed: only those take
        /// the perks' extra effects.
        /// </summary>
        public static bool IsArenaMonster(Character c)
        {
            // A nonzero run id marks a creature spawned for a run; players, the dead, tamed
            // creatures and gauntlet bots never qualify.
            return c && !c.IsPlayer() && !c.IsDead() && !c.IsTamed()
                && GauntletSpawner.GetRunId(c) != 0
                && !ValhallaGauntlet.Bots.GauntletBot.IsBot(c);
        }

        private static int Steps(Perk perk)
        {
            return PerkEffects.Steps(perk);
        }

        // Over-time damage would stack each of these on every tick (Firebrand would set a creature
        // alight forever, Venom could end it outright): they only trigger on the hit itself.
        private static bool OverTime(HitData hit)
        {
            return hit.m_hitType == HitData.HitType.Poisoned
                || hit.m_hitType == HitData.HitType.Burning
                || hit.m_hitType == HitData.HitType.Freezing;
        }

        // Chained lightning: a shock of a fraction of the hit, from them to the nearest other
        // monster within eight metres, then on from there, one jump more than the perk's steps.
        private static readonly List<Character> near = new List<Character>();

        /// <summary>
        /// Each jump goes from the last monster struck to the nearest unstruck arena monster within
        /// 8 m of it, so the chain can wander away from the first target. For example, a 50 damage
        /// hit gives 15 lightning per jump, and 2 steps allow up to 3 jumps. The chain stops sooner
        /// when no monster is in range.
        /// </summary>
        private static void Chain(Player player, Character first, float dealt, int steps)
        {
            if (steps <= 0)
            {
                return;
            }
            float shock = dealt * GauntletPerks.ChainShare;
            // A hit of under about 1.67 damage gives a shock below 0.5, and then no chain starts.
            if (shock < 0.5f)
            {
                return;
            }
            // The first target starts out as struck, so the shock never jumps back onto it and no
            // monster is hit twice in one chain.
            HashSet<Character> struck = new HashSet<Character> { first };
            Character from = first;
            for (int jump = 0; jump < steps + 1; jump++)
            {
                // The shared list is cleared before every query, so results from earlier jumps
                // aren't considered again.
                near.Clear();
                Character.GetCharactersInRange(from.transform.position, GauntletPerks.ChainRange, near);
                Character next = null;
                float nearest = float.MaxValue;
                foreach (Character c in near)
                {
                    if (struck.Contains(c) || !IsArenaMonster(c))
                    {
                        continue;
                    }
                    // Squared distances give the same order as distances, without a square root.
                    float sq = (c.transform.position - from.transform.position).sqrMagnitude;
                    if (sq >= nearest)
                    {
                        continue;
                    }
                    nearest = sq;
                    next = c;
                }
                if (!next)
                {
                    break;
                }
                struck.Add(next);
                // The arc and the shock's direction use center points, so they run body to body.
                Vector3 a = from.GetCenterPoint();
                Vector3 b = next.GetCenterPoint();
                // Through Deal, so the shock doesn't come back around as the player's hit.
                HitData h = new HitData();
                h.m_damage.m_lightning = shock;
                h.m_point = b;
                h.m_dir = (b - a).normalized;
                // Marked as a player hit with the player as attacker, so the shock is credited to
                // them, while Deal's flag keeps it from chaining in turn.
                h.m_hitType = HitData.HitType.PlayerHit;
                h.SetAttacker(player);
                PerkStrikes.Deal(next, h);
                PerkFx.Broadcast(PerkFxKind.Arc, a, b);
                from = next;
            }
        }

        // A chance to throw the target away from the striker; whoever owns it does the throwing.
        private static void Yeet(Player player, Character target, HitData hit, int steps)
        {
            // The chance is 20% per step: 2 steps throw 40% of hits, and 5 or more throw every
            // hit; bosses are never thrown.
            if (steps <= 0 || target.IsBoss() || Random.value >= steps * GauntletPerks.YeeterChance)
            {
                return;
            }
            // The direction is the hit's own, flattened; if that is too short, the line from
            // player to target is used, and after that the player's facing.
            Vector3 away = hit.m_dir;
            away.y = 0f;
            if (away.sqrMagnitude < 0.01f)
            {
                away = target.transform.position - player.transform.position;
            }
            away.y = 0f;
            if (away.sqrMagnitude < 0.01f)
            {
                away = player.transform.forward;
            }
            // Sent to the creature's ZNetView so that its owner, whichever peer that is, applies
            // the throw.
            target.m_nview.InvokeRPC(LaunchRpc, away.normalized);
        }

        // Throws a character: this is what the RPC runs on whoever owns it.
        private static void Launch(Character c, Vector3 dir)
        {
            // Only the owner moves the body; non-owners, the dead, bosses, fliers and characters
            // without a body ignore the call.
            if (!c || !c.m_nview || !c.m_nview.IsOwner() || c.IsDead() || c.IsBoss()
                || c.IsFlying() || !c.m_body)
            {
                return;
            }
            c.ApplyPushback(dir, LaunchPush);
            // The jump vector is 5 along the direction and 9 up: a direction of (1, 0, 0) becomes
            // (5, 9, 0).
            Vector3 up = dir * LaunchAway;
            up.y = LaunchUp;
            c.ForceJump(up, false);
        }

        private static void Trick(Character target, int steps)
        {
            // The chance is 5% per step, so 2 steps charm one hit in ten; the host decides on and
            // performs the charm.
            if (steps <= 0 || target.IsBoss() || Random.value >= steps * GauntletPerks.LokiChance)
            {
                return;
            }
            ValhallaGauntlet.Arena.ArenaProps.ToHost(CharmRpc, target.GetZDOID());
        }

        [HarmonyPatch(typeof(Character), "Damage", typeof(HitData))]
        private static class HarderHits
        {
            private static void Prefix(Character __instance, HitData hit)
            {
                Player player = Player.m_localPlayer;
                // Only hits credited to the local player's ZDOID and aimed at someone else pass;
                // the perks' own hits are skipped through Dealing.
                if (Dealing || hit == null || !player || hit.m_attacker != player.GetZDOID() || __instance == player)
                {
                    return;
                }
                if (OverTime(hit) || !IsArenaMonster(__instance))
                {
                    return;
                }

                // Berserker adds 10% per step and Battle Cry its current bonus; Executioner adds
                // 30% per step on a target below 30% health. With Berserker 2, no Battle Cry and
                // Executioner 1 on a monster at 25%, the factor is 1 + 0.2 + 0.3 = 1.5, so a 40
                // damage hit becomes 60.
                float factor = 1f + Steps(Perk.Berserker) * GauntletPerks.BerserkerDamage + PerkEffects.BattleCryDamage;
                int execute = Steps(Perk.Executioner);
                if (execute > 0 && __instance.GetHealthPercentage() < GauntletPerks.ExecutionerBelow)
                {
                    factor += execute * GauntletPerks.ExecutionerDamage;
                }
                if (factor != 1f)
                {
                    hit.m_damage.Modify(factor);
                }

                // Measured after scaling and before the elements are added, so each element is a
                // share of the scaled hit and the elements don't feed on each other.
                float dealt = hit.GetTotalDamage();
                if (dealt <= 0f)
                {
                    return;
                }
                // Per step, 15% of the hit is added as frost, 25% as poison and 20% as fire: a 60
                // damage hit with Frostbite 1 gains 9 frost.
                hit.m_damage.m_frost += dealt * Steps(Perk.Frostbite) * GauntletPerks.FrostbiteShare;
                hit.m_damage.m_poison += dealt * Steps(Perk.Venom) * GauntletPerks.VenomShare;
                hit.m_damage.m_fire += dealt * Steps(Perk.Firebrand) * GauntletPerks.FirebrandShare;

                int drain = Steps(Perk.Bloodthirst);
                if (drain > 0 && !player.IsDead())
                {
                    // Heals 4% of the hit per step: 60 damage with Bloodthirst 2 heals 4.8.
                    float healed = dealt * drain * GauntletPerks.BloodthirstShare;
                    if (healed > 0f)
                    {
                        player.Heal(healed, true);
                    }
                }

                // Chain, Yeet and Trick all run inside the prefix, before the original hit itself
                // is applied.
                Chain(player, __instance, dealt, Steps(Perk.ChainLightning));
                Yeet(player, __instance, hit, Steps(Perk.Yeeter));
                Trick(__instance, Steps(Perk.LokisTrick));
            }
        }

        // Every creature can take the throw that Yeeter sends it.
        [HarmonyPatch(typeof(Character), "Awake")]
        private static class Launchable
        {
            private static void Postfix(Character __instance)
            {
                // Players never get the launch handler, and creatures without a valid net view
                // can't receive RPCs.
                if (__instance.IsPlayer() || !__instance.m_nview || !__instance.m_nview.IsValid())
                {
                    return;
                }
                // Registered wherever the character lives, so whoever owns it when the call
                // arrives is the one that acts on it.
                __instance.m_nview.Register<Vector3>(LaunchRpc, delegate (long sender, Vector3 dir)
                {
                    PerkStrikes.Launch(__instance, dir);
                });
            }
        }

        // Extra copies of every arrow and bolt the perk's wearer fires, fanning out either side of
        // the aim. The copies' own Setup runs this postfix again, and would split from there:
        // while this patch is splitting, they fire clean instead.
        [HarmonyPatch(typeof(Projectile), "Setup")]
        private static class SplitArrows
        {
            /// <summary>
            /// A static guard: Setup on a copy runs this postfix again, and the flag makes that
            /// call return at once.
            /// </summary>
            private static bool splitting;

            private static void Postfix(Projectile __instance, Character owner, Vector3 velocity,
                float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo)
            {
                // Only the local player's shots split, and only once the scene is loaded, since
                // the prefab is needed.
                if (splitting || !owner || owner != Player.m_localPlayer || item == null || !ZNetScene.instance)
                {
                    return;
                }
                // Only what bows and crossbows fire.
                Skills.SkillType skill = item.m_shared.m_skillType;
                if (skill != Skills.SkillType.Bows && skill != Skills.SkillType.Crossbows)
                {
                    return;
                }
                int steps = Steps(Perk.SplittingShot);
                if (steps <= 0)
                {
                    return;
                }
                // The copies are made from the registered prefab that has the fired projectile's
                // name, not cloned from the live object in flight.
                GameObject prefab = ZNetScene.instance.GetPrefab(Utils.GetPrefabName(__instance.gameObject));
                if (!prefab)
                {
                    return;
                }
                splitting = true;
                try
                {
                    // One pair per step, each at SplitAngle times its index on either side of the
                    // aim: 2 steps fire 4 extra shots at ±6° and ±12°.
                    for (int pair = 1; pair <= steps * GauntletPerks.SplitArrows / 2; pair++)
                    {
                        for (int side = -1; side <= 1; side += 2)
                        {
                            // Rotated about world up, so the fan is horizontal and the shot keeps
                            // its pitch.
                            Vector3 v = Quaternion.AngleAxis(side * SplitAngle * pair, Vector3.up) * velocity;
                            GameObject arrow = Object.Instantiate(prefab, __instance.transform.position,
                                Quaternion.LookRotation(v));
                            IProjectile projectile = arrow.GetComponent<IProjectile>();
                            if (projectile == null)
                            {
                                // A prefab without a projectile component is removed through
                                // ZNetScene, which handles networked objects.
                                ZNetScene.instance.Destroy(arrow);
                                continue;
                            }
                            // Each copy is set up with a clone of the hit data rather than the
                            // shared instance; a null hitData stays null.
                            projectile.Setup(owner, v, hitNoise, hitData?.Clone(), item, ammo);
                        }
                    }
                }
                finally
                {
                    // finally clears the guard even if a Setup throws, or no later shot would ever
                    // split.
                    splitting = false;
                }
            }
        }
    }
}
