/*
 * Reads trait flags that spawned arena monsters carry on their ZDO, and applies them through
 * Harmony patches on whichever client owns the monster: a bracketed name suffix, faster attacks,
 * less damage taken, life stolen from hits and an explosion on death. For an explosion, the
 * owner's OnDeath prefix sends the monster's ZDOID, run and center to the server, or calls
 * ReportMonsterBurst directly when it is the server. BurstRpc is accepted only from the host. Each
 * client queues at most one Burst per ZDOID per run and wave, draws a warning ring, and Update
 * detonates it once it is due. The static queue and seen set are cleared when the run or wave
 * changes, when fighting stops, on RegisterRpc and on OnDestroy.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using MonsterTraits = ValhallaGauntlet.Waves.MonsterTraits;
using MonsterTrait = ValhallaGauntlet.Waves.MonsterTrait;
using ValhallaGauntlet.Arena;
using ValhallaGauntlet.Bots;
using ValhallaGauntlet.Ui;

namespace ValhallaGauntlet.Run;

/// <summary>
/// Monster modifiers live on the monster's ZDO and are interpreted locally by
/// whoever owns that monster. Explosive reports its center for one
/// server-validated burst shared by every toon near it.
/// </summary>
internal sealed class MonsterTraitEffects : MonoBehaviour
{
    /// <summary>
    /// ZDO int key holding the trait bits; Traits reads only its low four bits.
    /// </summary>
    internal static readonly int TraitsKey =
        "ValhallaGauntlet.MonsterTraits".GetStableHashCode();
    private const string DeathRpc = "ValhallaGauntlet_TraitDeath";
    internal const string BurstRpc = "ValhallaGauntlet_TraitBurst";
    /// <summary>
    /// One queued explosion. Ring may be null when no shader was found, so every Destroy of it is
    /// guarded.
    /// </summary>
    private sealed class Burst
    {
        public Vector3 Position;
        public int Run, Wave;
        public float Damage, Due;
        public GameObject Ring;
    }
    private static readonly List<Burst> pending = new();
    /// <summary>
    /// ZDOIDs already queued for seenRun and seenWave, so a repeated BurstRpc for the same monster
    /// is ignored.
    /// </summary>
    private static readonly HashSet<ZDOID> seen = new();
    /// <summary>
    /// The run and wave that pending and seen belong to; Clear sets both to zero.
    /// </summary>
    private static int seenRun, seenWave;
    private static Material ringMaterial;

    internal static MonsterTrait Traits(Character c)
    {
        // Players, bosses, bots and golden fulings never carry traits, whatever their ZDO holds.
        if (!c || c.IsPlayer() || c.IsBoss() || GauntletBot.IsBot(c) ||
            GoldenFuling.Is(c)) return MonsterTrait.None;
        var nview = c.m_nview;
        // Monsters without a gauntlet run id, and joined ones, also report None.
        if (!nview || !nview.IsValid() || GauntletSpawner.GetRunId(c) == 0 ||
            GauntletSpawner.IsJoined(c)) return MonsterTrait.None;
        // Masking with 15 keeps four flag bits, so a stored 22 (binary 10110) is read as 6.
        return (MonsterTrait)(nview.GetZDO().GetInt(TraitsKey) & 15);
    }

    private static bool Has(Character c, MonsterTrait trait) => (Traits(c) & trait) != 0;
    private static bool Owned(Character c) => c && c.m_nview &&
        c.m_nview.IsValid() && c.m_nview.IsOwner();
    /// <summary>
    /// True only when the HUD shows the given wave and that wave is in its Spawning or Fighting
    /// phase.
    /// </summary>
    private static bool Fighting(HudState hud, int wave) =>
        hud != null && hud.Wave == wave && (hud.Phase == RunPhase.Spawning ||
        hud.Phase == RunPhase.Fighting);

    public static void RegisterRpc()
    {
        // Clearing first drops bursts and rings left over from an earlier session.
        Clear();
        ZRoutedRpc.instance.Register<ZPackage>(DeathRpc, (sender, pkg) =>
        {
            // Only the server turns a death report into a burst; the read order (ZDOID, int run,
            // center) must match what ExplosiveDeath writes.
            if (!ZNet.instance || !ZNet.instance.IsServer()) return;
            if (!GauntletRun.Instance) return;
            GauntletRun.Instance.ReportMonsterBurst(sender, pkg.ReadZDOID(),
                pkg.ReadInt(), pkg.ReadVector3());
        });
        ZRoutedRpc.instance.Register<ZPackage>(BurstRpc, (sender, pkg) =>
        {
            // Bursts are accepted only from the host; fields are read as ZDOID, run, wave, center,
            // damage.
            if (!RunSnapshot.FromHost(sender)) return;
            var zdo = pkg.ReadZDOID();
            int run = pkg.ReadInt(), wave = pkg.ReadInt();
            var center = pkg.ReadVector3();
            float damage = pkg.ReadSingle();
            // A burst for a wave that is not currently spawning or fighting here is dropped.
            if (!Fighting(GauntletHud.Current, wave)) return;
            // Clear zeroes seenRun and seenWave, so they are assigned after it; the queue never
            // mixes runs or waves.
            if (run != seenRun || wave != seenWave) { Clear(); seenRun = run; seenWave = wave; }
            if (!seen.Add(zdo)) return;
            pending.Add(new Burst
            {
                Position = center,
                Run = run,
                Wave = wave,
                Damage = damage,
                Due = Time.time + MonsterTraits.BurstDelay,
                Ring = MakeRing(center)
            });
        });
    }

    private static void Clear()
    {
        foreach (var burst in pending)
            if (burst.Ring) Destroy(burst.Ring);
        pending.Clear();
        seen.Clear();
        seenRun = seenWave = 0;
    }

    private void Update()
    {
        // Once the tracked wave leaves its fighting phases, queued bursts are discarded with their
        // rings and never go off.
        if (!Fighting(GauntletHud.Current, seenWave))
        {
            Clear();
            return;
        }
        // Walking backwards lets RemoveAt take out the current entry without skipping the next
        // one.
        for (int i = pending.Count - 1; i >= 0; i--)
        {
            var burst = pending[i];
            if (Time.time < burst.Due) continue;
            pending.RemoveAt(i);
            if (burst.Ring) Destroy(burst.Ring);
            Detonate(burst);
        }
    }

    private static void Detonate(Burst burst)
    {
        // Iterates over a copy, so characters that die or despawn from the damage do not disturb
        // the loop.
        foreach (Character c in new List<Character>(Character.GetAllCharacters()))
        {
            if (!c || c.IsDead() || c.IsTeleporting() || c.IsAttached()) continue;
            // Each victim takes damage on exactly one machine: the local player on its own client
            // for the matching run, bots only on the server for the current trait wave.
            bool local = Owned(c) && c == Player.m_localPlayer &&
                RunSnapshot.ActiveRun == burst.Run;
            bool bot = ZNet.instance && ZNet.instance.IsServer() && GauntletRun.Instance &&
                GauntletRun.Instance.IsCurrentTraitWave(burst.Run, burst.Wave) &&
                GauntletBot.IsBot(c);
            if (!local && !bot) continue;
            // Characters in the armory or away from any known arena are spared.
            if (KnownArenas.InArmory(c.transform.position) ||
                !KnownArenas.Near(c.transform.position, 0f)) continue;
            Vector3 center = c.GetCenterPoint();
            // The radius squared, 16 for the 4 m ring: a center 3 m away (9) is hit, one 5 m away
            // (25) is not.
            if ((center - burst.Position).sqrMagnitude > MonsterTraits.BurstRadius * MonsterTraits.BurstRadius) continue;
            int mask = LayerMask.GetMask("Default", "static_solid", "piece", "terrain");
            // Solid geometry between the blast and the target's center blocks the damage.
            if (Physics.Linecast(burst.Position, center, mask,
                    QueryTriggerInteraction.Ignore)) continue;
            // Players are hurt on their own client, bots on the server.
            var hit = new HitData
            {
                m_hitType = HitData.HitType.EnemyHit,
                m_point = center,
                m_dir = (center - burst.Position).normalized,
                m_dodgeable = true,
                m_blockable = false
            };
            // The server-supplied damage is dealt as blunt; the hit can be dodged but not blocked.
            hit.m_damage.m_blunt = burst.Damage;
            Hazards.Hurt(c, hit);
        }
    }

    private static GameObject MakeRing(Vector3 center)
    {
        // The material is created once and shared by every ring; without the shader no ring is
        // drawn and null is returned.
        if (!ringMaterial)
        {
            var shader = Shader.Find("Sprites/Default");
            if (!shader) return null;
            ringMaterial = new Material(shader);
        }
        var ring = new GameObject("Explosive monster warning");
        var line = ring.AddComponent<LineRenderer>();
        line.sharedMaterial = ringMaterial;
        line.useWorldSpace = true;
        line.loop = true;
        // 48 points 7.5 degrees apart trace a closed circle of radius 4 m in the horizontal plane
        // at the blast center's height.
        line.positionCount = 48;
        line.startWidth = line.endWidth = 0.12f;
        line.startColor = line.endColor = new Color(1f, 0.35f, 0.05f, 1f);
        for (int i = 0; i < line.positionCount; i++)
        {
            float angle = i * Mathf.PI * 2f / line.positionCount;
            line.SetPosition(i, center + new Vector3(
                Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * MonsterTraits.BurstRadius);
        }
        return ring;
    }

    private void OnDestroy()
    {
        Clear();
        // The shared material is destroyed and nulled so a later MakeRing builds a fresh one.
        if (ringMaterial) Destroy(ringMaterial);
        ringMaterial = null;
    }

    [HarmonyPatch(typeof(Character), "GetHoverName")]
    private static class TraitNames
    {
        private static void Postfix(Character __instance, ref string __result)
        {
            // Any monster with traits shows their names in brackets after its usual hover name.
            MonsterTrait traits = MonsterTraitEffects.Traits(__instance);
            if (traits != MonsterTrait.None)
                __result += " [" + MonsterTraits.Names(traits) + "]";
        }
    }

    [HarmonyPatch(typeof(Character), "GetAttackSpeedFactorMovement")]
    private static class FastCreature
    {
        private static void Postfix(Character __instance, ref float __result)
        { if (MonsterTraitEffects.Has(__instance, MonsterTrait.Fast)) __result *= MonsterTraits.SpeedMultiplier; }
    }

    [HarmonyPatch(typeof(Humanoid), "GetAttackSpeedFactorMovement")]
    private static class FastHumanoid
    {
        private static void Postfix(Humanoid __instance, ref float __result)
        { if (MonsterTraitEffects.Has(__instance, MonsterTrait.Fast)) __result *= MonsterTraits.SpeedMultiplier; }
    }

    [HarmonyPatch(typeof(Character), "ApplyDamage")]
    private static class ArmoredCreature
    {
        private static void Prefix(Character __instance, HitData hit)
        {
            // Applied only on the monster's owner; Modify scales every damage type, so 100 damage
            // becomes 70.
            if (hit != null && MonsterTraitEffects.Owned(__instance) &&
                MonsterTraitEffects.Has(__instance, MonsterTrait.Armored))
                hit.m_damage.Modify(MonsterTraits.ArmoredDamage);
        }
    }

    [HarmonyPatch(typeof(Character), "RPC_Damage")]
    private static class VampiricCreature
    {
        private static void Prefix(Character __instance, HitData hit, out float __state)
        {
            // -1 means no leech; otherwise __state carries the victim's health before the damage
            // into Postfix.
            __state = -1f;
            if (hit == null || !MonsterTraitEffects.Owned(__instance) || __instance.IsDead())
                return;
            // Only owned players and bots feed a vampiric attacker.
            if (!__instance.IsPlayer() && !GauntletBot.IsBot(__instance)) return;
            var attacker = hit.GetAttacker();
            if (!attacker || attacker.IsDead() ||
                !MonsterTraitEffects.Has(attacker, MonsterTrait.Vampiric)) return;
            // A player's hit counts only when the attacker belongs to the run the player is in.
            if (__instance.IsPlayer() && RunSnapshot.ActiveRun !=
                GauntletSpawner.GetRunId(attacker)) return;
            if (!KnownArenas.Near(__instance.transform.position, 0f) ||
                KnownArenas.InArmory(__instance.transform.position)) return;
            __state = __instance.GetHealth();
        }

        private static void Postfix(Character __instance, HitData hit, float __state)
        {
            // A zero or negative __state covers both untracked hits and a victim already at zero
            // health.
            if (__state <= 0f || hit == null) return;
            var attacker = hit.GetAttacker();
            if (!attacker || attacker.IsDead() ||
                !MonsterTraitEffects.Has(attacker, MonsterTrait.Vampiric)) return;
            // MonsterTraits.Leech works out the heal from the health before and after the damage.
            float leech = MonsterTraits.Leech(__state, __instance.GetHealth());
            if (leech > 0f) attacker.Heal(leech, true);
        }
    }

    [HarmonyPatch(typeof(Character), "OnDeath")]
    private static class ExplosiveDeath
    {
        private static void Prefix(Character __instance)
        {
            // Fires only on the owner, only for a real death at zero health, and never for tamed
            // monsters.
            if (!MonsterTraitEffects.Owned(__instance) || __instance.GetHealth() > 0f ||
                __instance.IsTamed() || !MonsterTraitEffects.Has(__instance,
                    MonsterTrait.Explosive)) return;
            var net = ZNet.instance;
            if (!net) return;
            int run = GauntletSpawner.GetRunId(__instance);
            Vector3 center = __instance.GetCenterPoint();
            if (net.IsServer())
            {
                // The server reports with sender 0 instead of routing an RPC to itself.
                if (GauntletRun.Instance)
                    GauntletRun.Instance.ReportMonsterBurst(0, __instance.GetZDOID(),
                        run, center);
            }
            else
            {
                var host = net.GetServerPeer();
                if (host == null || ZRoutedRpc.instance == null) return;
                var pkg = new ZPackage();
                // The write order here must match the read order in the DeathRpc handler.
                pkg.Write(__instance.GetZDOID());
                pkg.Write(run);
                pkg.Write(center);
                ZRoutedRpc.instance.InvokeRoutedRPC(host.m_uid,
                    MonsterTraitEffects.DeathRpc, pkg);
            }
        }
    }
}
