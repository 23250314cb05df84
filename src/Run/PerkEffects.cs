/*
 * Applies the local player's perk step counts, taken from the latest HUD snapshot, through Harmony
 * patches on pools, stamina, speed, damage taken, parries, jumping and melee reach. Update resets
 * air jumps on the ground, syncs and applies Jotunn's Blood scaling every half second, and heals
 * for Mending once per second. Battle Cry arrives as a host RPC and opens a timed damage bonus
 * exposed through BattleCryDamage. Undying counts its charges per wave, and uses the wave number
 * from the last snapshot to tell when a wave has changed.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace ValhallaGauntlet.Run;

/// <summary>
/// Applies the local player's perk steps, heard from the run's HUD snapshot.
/// Each effect reads its step count and scales, so climbing a line is visible.
/// </summary>
internal class PerkEffects : MonoBehaviour
{
    public const string BattleCryRpc = "ValhallaGauntlet_BattleCry";
    private const float KeepSeconds = 30f;

    /// <summary>
    /// Step counts indexed by the Perk value; empty outside an active run.
    /// </summary>
    static int[] steps = new int[0];
    /// <summary>
    /// Negative infinity makes every step count zero until the first snapshot arrives.
    /// </summary>
    static float heardAt = float.NegativeInfinity;
    static int wave;
    /// <summary>
    /// Next times at which Update runs the Mending heal and the giant scaling.
    /// </summary>
    float mendAt, scaleAt;
    // Battle Cry: a stamina and damage bump announced by the host.
    static float cryUntil, cryDamage;
    // Undying: the wave's charges and the brief window after a saved lethal hit.
    static int undyingWave, undyingUsed;
    /// <summary>
    /// Until this time every hit on the local player is reduced to zero.
    /// </summary>
    static float untouchableUntil;
    // Jotunn's Blood scale syncs on the player's own ZDO; every client
    // resizes the players it has loaded.
    static readonly int GiantKey = "ValhallaGauntlet.Giant".GetStableHashCode();
    /// <summary>
    /// Players this client has scaled up, kept so that they are shrunk back to normal when their
    /// synced value drops to zero.
    /// </summary>
    static readonly HashSet<Player> giants = new();
    // Valkyrie Wings: air jumps spent since last touching the ground.
    static int airJumps;

    public static void Heard(HudState hud)
    {
        // A null or inactive snapshot resets everything; a null step array is stored as empty.
        if (hud == null || !hud.Active) { Reset(); return; }
        steps = hud.PerkSteps ?? new int[0];
        heardAt = Time.time;
        wave = hud.Wave;
    }

    public static void Reset() { steps = new int[0]; heardAt = float.NegativeInfinity; cryUntil = 0f;
        // undyingUsed is zeroed but undyingWave is kept, so charges start fresh even within the
        // same wave.
        undyingUsed = 0; untouchableUntil = 0f; }

    public static void RegisterRpc()
    {
        // Only casts relayed by the host are heard.
        ZRoutedRpc.instance.Register<int, string>(BattleCryRpc, (sender, n, from) =>
        { if (RunSnapshot.FromHost(sender)) HearBattleCry(n, from); });
    }

    // Zero without a recent heartbeat: the last snapshot outlives a run.
    public static int Steps(Perk perk) =>
        Time.time - heardAt < KeepSeconds && (int)perk < steps.Length
            ? steps[(int)perk] : 0;

    /// <summary>
    /// Zero once the six-second window set by HearBattleCry has passed.
    /// </summary>
    public static float BattleCryDamage => Time.time < cryUntil ? cryDamage : 0f;

    private static bool IsLocal(Character c) => c && c == Player.m_localPlayer;

    void Update()
    {
        var player = Player.m_localPlayer;
        // Touching the ground restores every Valkyrie Wings jump.
        if (player && player.IsOnGround()) airJumps = 0;
        if (Time.time >= scaleAt)
        {
            scaleAt = Time.time + 0.5f;
            UpdateGiants(player);
        }
        // Mending heals one point per step each second, so three steps give 3 health per second,
        // and it does nothing at full health.
        if (Time.time < mendAt) return;
        mendAt = Time.time + 1f;
        int mendSteps = Steps(Perk.Mending);
        if (mendSteps <= 0 || !player || player.IsDead() ||
            player.GetHealth() >= player.GetMaxHealth()) return;
        player.Heal(mendSteps, false);
    }

    // Only direct hits from a spawned arena monster count.
    static bool FromArenaMonster(HitData hit, out Character attacker)
    {
        // The attacker is resolved from the hit's ZDOID; only non-players with a gauntlet run id
        // count, which excludes other players and monsters outside a run.
        attacker = null;
        if (hit.m_attacker.IsNone() || !ZNetScene.instance) return false;
        var obj = ZNetScene.instance.FindInstance(hit.m_attacker);
        attacker = obj ? obj.GetComponent<Character>() : null;
        return attacker && !attacker.IsPlayer() && GauntletSpawner.GetRunId(attacker) != 0;
    }

    /// <summary>
    /// Damage-over-time ticks are neither reflected by Thorns nor reduced by Thick Skin.
    /// </summary>
    static bool OverTime(HitData hit) =>
        hit.m_hitType == HitData.HitType.Burning ||
        hit.m_hitType == HitData.HitType.Poisoned ||
        hit.m_hitType == HitData.HitType.Freezing;

    // +5% pace per Fleet Footed step, -8% per Jotunn's Blood step.
    static float SpeedFactor(Player player)
    {
        // Only the local player is affected. Two Fleet Footed steps and one Jotunn's Blood step
        // give 1.10 × 0.92 = 1.012.
        if (!IsLocal(player)) return 1f;
        return (1f + Steps(Perk.FleetFooted) * GauntletPerks.FleetFootedSpeed) *
               (1f - Steps(Perk.JotunnsBlood) * GauntletPerks.GiantSlow);
    }

    static void HearBattleCry(int n, string from)
    {
        var player = Player.m_localPlayer;
        // Every cry adds 20 stamina per n, so n = 3 gives +60 stamina and a 0.3 damage bonus,
        // shown as "+30%".
        if (!player || player.IsDead() || n <= 0) return;
        bool fresh = Time.time >= cryUntil;
        player.AddStamina(n * GauntletPerks.BattleCryStamina);
        // A cry during an open window keeps the larger bonus and restarts the six seconds; only a
        // fresh window shows the effect and message.
        cryDamage = Mathf.Max(fresh ? 0f : cryDamage, n * GauntletPerks.BattleCryDamage);
        cryUntil = Time.time + GauntletPerks.BattleCrySeconds;
        if (!fresh) return;
        PerkFx.Show(PerkFxKind.BattleCry, player.transform.position, Vector3.zero);
        // The caster is named unless the name is empty or it is the local player.
        string caster = string.IsNullOrEmpty(from) || from == player.GetPlayerName()
            ? "" : $" ({from})";
        player.Message(MessageHud.MessageType.TopLeft,
            $"Battle Cry{caster}! +{Mathf.RoundToInt(cryDamage * 100f)}% damage for a few seconds.", 0, null);
    }

    static void UpdateGiants(Player local)
    {
        // The owner writes its own Jotunn's Blood steps to its ZDO, and only when the value has
        // changed.
        if (local && local.m_nview && local.m_nview.IsValid() && local.m_nview.IsOwner())
        {
            int mine = Steps(Perk.JotunnsBlood);
            var zdo = local.m_nview.GetZDO();
            if (zdo.GetInt(GiantKey) != mine)
                zdo.Set(GiantKey, mine);
        }
        foreach (var player in Player.GetAllPlayers())
        {
            if (!player || !player.m_nview || !player.m_nview.IsValid()) continue;
            int syncd = player.m_nview.GetZDO().GetInt(GiantKey, 0);
            // Players who are at zero and were never scaled are skipped; scaled players at zero
            // are set back to 1.
            if (syncd <= 0 && !giants.Contains(player)) continue;
            // Each step adds 30% size, so two steps give a scale of 1.6.
            float scale = 1f + Mathf.Max(0, syncd) * GauntletPerks.GiantScale;
            // The 0.01 tolerance stops the transform from being rewritten on every pass.
            if (Mathf.Abs(player.transform.localScale.x - scale) > 0.01f)
                player.transform.localScale = Vector3.one * scale;
            if (syncd > 0) giants.Add(player); else giants.Remove(player);
        }
        // Drops entries for players that have been destroyed.
        giants.RemoveWhere(p => !p);
    }

    [HarmonyPatch(typeof(Player), "GetTotalFoodValue")]
    private static class BiggerPools
    {
        static void Postfix(Player __instance, ref float hp, ref float stamina, ref float eitr)
        {
            if (!PerkEffects.IsLocal(__instance)) return;
            // Hearty adds 15 health per step and Jotunn's Blood adds 50, so two Hearty steps and
            // one Jotunn's step add 80.
            hp += PerkEffects.Steps(Perk.Hearty) * GauntletPerks.HeartyHealth +
                  PerkEffects.Steps(Perk.JotunnsBlood) * GauntletPerks.GiantHealth;
            stamina += PerkEffects.Steps(Perk.DeepLungs) * GauntletPerks.DeepLungsStamina;
            eitr += PerkEffects.Steps(Perk.EitrWell) * GauntletPerks.EitrWellEitr;
        }
    }

    [HarmonyPatch(typeof(SEMan), "ModifyStaminaRegen")]
    private static class FasterStamina
    {
        static void Postfix(SEMan __instance, ref float staminaMultiplier)
        {
            if (!PerkEffects.IsLocal(__instance.m_character)) return;
            // Second Wind adds 20% regeneration per step: three steps multiply it by 1.6.
            staminaMultiplier *= 1f + PerkEffects.Steps(Perk.SecondWind) * GauntletPerks.SecondWindRegen;
        }
    }

    [HarmonyPatch(typeof(Player), "UseStamina")]
    private static class LighterStamina
    {
        static void Prefix(Player __instance, ref float __0)
        {
            // __0 is the stamina amount; only positive costs are reduced.
            if (__0 <= 0f || !PerkEffects.IsLocal(__instance)) return;
            int steps = PerkEffects.Steps(Perk.Featherweight);
            // 10% cheaper per Featherweight step, floored at 10% of the cost: four steps give 0.6,
            // and nine or more give 0.1.
            if (steps > 0)
                __0 *= Mathf.Max(0.1f, 1f - steps * GauntletPerks.FeatherweightSaving);
        }
    }

    [HarmonyPatch(typeof(Player), "GetJogSpeedFactor")]
    private static class FasterJog
    {
        static void Postfix(Player __instance, ref float __result)
        {
            // Other players get a factor of 1, so only the local player's jog speed changes.
            __result *= PerkEffects.SpeedFactor(__instance);
        }
    }

    [HarmonyPatch(typeof(Player), "GetRunSpeedFactor")]
    private static class FasterRun
    {
        static void Postfix(Player __instance, ref float __result)
        {
            // The same local-only factor applies to running.
            __result *= PerkEffects.SpeedFactor(__instance);
        }
    }

    [HarmonyPatch(typeof(Character), "RPC_Damage")]
    private static class ThickerSkin
    {
        static void Prefix(Character __instance, HitData hit)
        {
            // Runs only on the client that owns the local player, and only for direct hits from an
            // arena monster.
            if (hit == null || !PerkEffects.IsLocal(__instance) || !__instance.m_nview ||
                !__instance.m_nview.IsOwner())
                return;
            if (PerkEffects.OverTime(hit) || !PerkEffects.FromArenaMonster(hit,
                    out Character attacker)) return;
            int steps = PerkEffects.Steps(Perk.Thorns);
            if (steps > 0 && !attacker.IsDead() && !__instance.IsDead())
            {
                // Thorns is taken from the damage before Thick Skin reduces it: a 50-point hit
                // with two steps reflects 20, and anything below 1 is not sent.
                float reflected = hit.GetTotalDamage() * steps * GauntletPerks.ThornsShare;
                if (reflected >= 1f)
                {
                    var thorns = new HitData();
                    thorns.m_damage.m_damage = reflected;
                    thorns.m_point = attacker.GetCenterPoint();
                    Vector3 away = attacker.transform.position - __instance.transform.position;
                    away.y = 0f;
                    // The push points horizontally away from the player; a monster standing on top
                    // of the player is pushed along the player's facing instead.
                    thorns.m_dir = away.sqrMagnitude > 0.01f ? away.normalized : __instance.transform.forward;
                    thorns.m_hitType = HitData.HitType.PlayerHit;
                    thorns.SetAttacker(__instance);
                    PerkStrikes.Deal(attacker, thorns);
                }
            }
            int thick = PerkEffects.Steps(Perk.ThickSkin);
            if (thick <= 0) return;
            // Thick Skin cuts 8% per step, floored at 10% of the damage: three steps leave 0.76 of
            // it.
            hit.m_damage.Modify(Mathf.Max(0.1f, 1f - thick * GauntletPerks.ThickSkinBlock));
        }
    }

    [HarmonyPatch(typeof(Character), "ApplyDamage")]
    private static class Undying
    {
        // A lethal hit is capped just above zero once per charge each wave,
        // then a short window swallows any further damage.
        static void Prefix(Character __instance, HitData hit)
        {
            // While the two-second window is open, every hit is zeroed before any charge is
            // checked.
            if (hit == null || !PerkEffects.IsLocal(__instance) || __instance.IsDead()) return;
            if (Time.time < PerkEffects.untouchableUntil)
            {
                hit.m_damage.Modify(0f);
                return;
            }
            int charges = PerkEffects.Steps(Perk.Undying);
            if (charges <= 0) return;
            // Charges refill when the snapshot's wave number changes.
            if (PerkEffects.undyingWave != PerkEffects.wave)
            {
                PerkEffects.undyingWave = PerkEffects.wave;
                PerkEffects.undyingUsed = 0;
            }
            float dealt = hit.GetTotalDamage() * Game.m_localDamgeTakenRate;
            float before = __instance.GetHealth();
            // Only a hit that would take health to zero or below uses a charge.
            if (dealt <= 0f || before - dealt > 0f || PerkEffects.undyingUsed >= charges) return;
            PerkEffects.undyingUsed++;
            PerkEffects.untouchableUntil = Time.time + GauntletPerks.UndyingSeconds;
            // Scales the hit to leave exactly 1 health: at 30 health, 50 damage becomes 50 × 29/50
            // = 29. At 1 health or less the factor is 0.
            hit.m_damage.Modify(Mathf.Max(0f, before - 1f) / dealt);
            PerkFx.Broadcast(PerkFxKind.Undying, __instance.transform.position, Vector3.zero);
            int left = charges - PerkEffects.undyingUsed;
            __instance.Message(MessageHud.MessageType.Center,
                "Undying! The valkyries aren't taking you yet." +
                (left > 0 ? $" ({left} more this wave)" : ""), 0, null);
            Jotunn.Logger.LogInfo($"Undying saved the player from {dealt:0.#} damage at {before:0.#} health.");
        }
    }

    [HarmonyPatch(typeof(Humanoid), "BlockAttack")]
    private static class ShieldSlam
    {
        // Only a parry counts: a shield with a timed-block bonus raised within
        // the last quarter second. Merely holding a shield up does not.
        static void Prefix(Humanoid __instance, HitData hit, out float __state)
        {
            __state = 0f;
            // Needs at least one Shield Slam step, and a hit that comes from in front of the
            // player.
            if (hit == null || !PerkEffects.IsLocal(__instance) ||
                PerkEffects.Steps(Perk.ShieldSlam) <= 0) return;
            if (Vector3.Dot(hit.m_dir, __instance.transform.forward) > 0f) return;
            var shield = __instance.GetCurrentBlocker();
            if (shield == null) return;
            // A timer of -1 means no block is raised; a parry needs a timed-block bonus above 1
            // and a block raised less than 0.25 seconds ago.
            bool timed = shield.m_shared.m_timedBlockBonus > 1f &&
                __instance.m_blockTimer != -1f &&
                __instance.m_blockTimer < 0.25f;
            // The stored damage is at least 1, so a parried zero-damage hit still triggers the
            // slam.
            if (timed) __state = Mathf.Max(1f, hit.GetTotalDamage());
        }

        static void Postfix(Humanoid __instance, float __state)
        {
            if (__state <= 0f || __instance.IsDead()) return;
            int steps = PerkEffects.Steps(Perk.ShieldSlam);
            float radius = GauntletPerks.SlamRadius(steps);
            // Each step adds 40% of the parried damage: 30 damage with two steps deals 24 blunt
            // damage to each arena monster in the radius.
            float damage = __state * steps * GauntletPerks.ShieldSlamShare;
            Vector3 center = __instance.transform.position;
            var hits = new List<Character>();
            Character.GetCharactersInRange(center, radius, hits);
            foreach (Character monster in hits)
            {
                if (!PerkStrikes.IsArenaMonster(monster)) continue;
                Vector3 away = monster.transform.position - center;
                away.y = 0f;
                var hit = new HitData();
                hit.m_damage.m_blunt = damage;
                hit.m_point = monster.GetCenterPoint();
                hit.m_dir = away.sqrMagnitude > 0.01f ? away.normalized : __instance.transform.forward;
                hit.m_pushForce = 80f;
                hit.m_staggerMultiplier = 100f;
                hit.m_hitType = HitData.HitType.PlayerHit;
                hit.SetAttacker(__instance);
                PerkStrikes.Deal(monster, hit);
            }
            // The effect is sent with the slam's diameter in its x component.
            PerkFx.Broadcast(PerkFxKind.Slam, center, new Vector3(radius * 2f, 0f, 0f));
        }
    }

    [HarmonyPatch(typeof(Character), "Jump")]
    private static class AirJump
    {
        static bool Prefix(Character __instance)
        {
            // Returning true leaves the jump to the base game; false means this patch has already
            // handled it.
            if (!PerkEffects.IsLocal(__instance)) return true;
            int steps = PerkEffects.Steps(Perk.ValkyrieWings);
            // On the ground, while swimming, or once the air jumps used this time in the air reach
            // the step count, the normal jump runs.
            if (steps <= 0 || PerkEffects.airJumps >= steps ||
                __instance.IsOnGround() || __instance.InLiquidSwimDepth()) return true;
            // States the base jump refuses are left to it.
            if (__instance.IsDead() || __instance.IsEncumbered() || __instance.InDodge() ||
                __instance.IsKnockedBack() || __instance.IsStaggering() || __instance.InAttack() ||
                __instance.IsAttached() || GrapplingPoint.m_localGrappler) return true;
            // Without enough stamina the jump press is consumed with a bar flash, and no air jump
            // is spent.
            if (!__instance.HaveStamina(__instance.m_jumpStaminaUsage))
            {
                Hud.instance?.StaminaBarEmptyFlash();
                return false;
            }
            PerkEffects.airJumps++;
            __instance.UseStamina(__instance.m_jumpStaminaUsage);
            var velocity = __instance.m_body.linearVelocity;
            // Upward speed is raised to at least the jump force but never lowered, and the player
            // also gets the forward push along their move direction.
            velocity.y = Mathf.Max(velocity.y, __instance.m_jumpForce);
            if (__instance is Player jumper) velocity += jumper.m_moveDir * __instance.m_jumpForceForward;
            __instance.ForceJump(velocity, true);
            // Resets the recorded highest point of the current fall to the height of the air jump.
            __instance.m_maxAirAltitude = __instance.transform.position.y;
            return false;
        }
    }

    [HarmonyPatch(typeof(Attack), "DoMeleeAttack")]
    private static class LongerReach
    {
        // Jotunn's Blood lengthens reach for the swing; restored once it resolves.
        static void Prefix(Attack __instance, out float __state)
        {
            __state = 0f;
            if (!PerkEffects.IsLocal(__instance.m_character)) return;
            int steps = PerkEffects.Steps(Perk.JotunnsBlood);
            if (steps <= 0) return;
            __state = __instance.m_attackRange;
            // Each step adds 25% reach, so two steps multiply the range by 1.5; __state keeps the
            // original for Postfix, and 0 means the range was not changed.
            __instance.m_attackRange *= 1f + steps * GauntletPerks.GiantReach;
        }

        static void Postfix(Attack __instance, float __state)
        {
            // Restores the saved range after the swing.
            if (__state > 0f) __instance.m_attackRange = __state;
        }
    }
}
