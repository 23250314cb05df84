/*
 * Keeps the arena's best-wave records in a ZDO and routes damage credit to the server's
 * GauntletRun. A Harmony patch on Character.RPC_Damage measures each hit on the machine that owns
 * a run creature by comparing health before and after. Report then records the hit directly when
 * that machine is the server, or sends it through HitRpc, whose handler checks the sender and
 * calls the same RecordHit. Treasure deaths take the same two paths through ReportTreasureDeath
 * and their own routed call. RecordKeys maps each difficulty to the ZDO keys that ReadRecords and
 * WriteRecords share.
 */
using System.Collections.Generic;
using System;
using HarmonyLib;
using ValhallaGauntlet.Bots;
using UnityEngine;

namespace ValhallaGauntlet.Run
{
    internal static class GauntletScore
    {
        public const string HitRpc = "ValhallaGauntlet_Hit";
        private const string TreasureDeathRpc = "ValhallaGauntlet_TreasureDeath";

        // The best wave, and who set it, are kept in a ZDO under fixed key strings.
        private static readonly int BestWaveKey = "ValhallaGauntlet.BestWave".GetStableHashCode();
        private static readonly int BestByKey = "ValhallaGauntlet.BestBy".GetStableHashCode();

        // Per-difficulty bests. Normal keeps the original keys; every other
        // difficulty gets its own.
        public static void RecordKeys(Difficulty difficulty, out int waveKey, out int byKey)
        {
            if (difficulty == Difficulty.Normal)
            {
                waveKey = BestWaveKey;
                byKey = BestByKey;
                return;
            }
            // For any other difficulty the key strings get the enum name appended, so a value
            // named X uses "ValhallaGauntlet.BestWave.X", hashed with GetStableHashCode.
            waveKey = $"ValhallaGauntlet.BestWave.{difficulty}".GetStableHashCode();
            byKey = $"ValhallaGauntlet.BestBy.{difficulty}".GetStableHashCode();
        }

        /// <summary>
        /// Only difficulties with a stored wave above zero are returned, so a missing entry means
        /// no record; the holder's name is read only for those.
        /// </summary>
        public static Dictionary<Difficulty, (int wave, string by)> ReadRecords(ZDO table)
        {
            var best = new Dictionary<Difficulty, (int, string)>();
            foreach (Difficulty difficulty in Enum.GetValues(typeof(Difficulty)))
            {
                RecordKeys(difficulty, out int waveKey, out int byKey);
                int wave = table.GetInt(waveKey);
                if (wave > 0)
                {
                    best[difficulty] = (wave, table.GetString(byKey));
                }
            }
            return best;
        }

        public static void WriteRecords(ZDO table, Dictionary<Difficulty, (int wave, string by)> records)
        {
            // A null map writes nothing. Difficulties absent from the map keep whatever the ZDO
            // holds, so this only adds or overwrites records, and a null holder name is stored as
            // empty.
            if (records == null)
            {
                return;
            }
            foreach (var entry in records)
            {
                RecordKeys(entry.Key, out int waveKey, out int byKey);
                table.Set(waveKey, entry.Value.wave);
                table.Set(byKey, entry.Value.by ?? "");
            }
        }

        public static void RegisterRpc()
        {
            // A hit is reported by the victim's owner. The server checks that the sender
            // owns the victim and that it belongs to the run before recording it.
            ZRoutedRpc.instance.Register<ZPackage>(HitRpc, (long sender, ZPackage pkg) =>
            {
                // Drops the call unless this machine is the server, a run object exists and the
                // sender is a connected peer.
                ZNet net = ZNet.instance;
                if (!net || !net.IsServer() || !GauntletRun.Instance || net.GetPeer(sender) == null)
                {
                    return;
                }
                // Read in the order Report writes them.
                ZDOID attacker = pkg.ReadZDOID();
                ZDOID victim = pkg.ReadZDOID();
                int run = pkg.ReadInt();
                float damage = pkg.ReadSingle();
                bool kill = pkg.ReadBool();
                Vector3 at = pkg.ReadVector3();
                float maxHealth = pkg.ReadSingle();
                ZDO zdo = ZDOMan.instance?.GetZDO(victim);
                // These checks need the victim's ZDO; when the server has none for that id, they
                // are skipped and the hit is recorded as sent.
                if (zdo != null && (zdo.GetOwner() != sender || zdo.GetInt(GauntletSpawner.RunKey, 0) != run))
                {
                    return;
                }
                GauntletRun.Instance.RecordHit(attacker, victim, run, damage, kill, at, maxHealth);
            });

            // A treasure died. The server checks that the sender owns it and that it
            // belongs to the run before recording it.
            ZRoutedRpc.instance.Register<ZPackage>(TreasureDeathRpc, (long sender, ZPackage pkg) =>
            {
                ZNet net = ZNet.instance;
                if (!net || !net.IsServer() || !GauntletRun.Instance || net.GetPeer(sender) == null)
                {
                    return;
                }
                ZDOID victim = pkg.ReadZDOID();
                int run = pkg.ReadInt();
                if (victim.IsNone() || run == 0)
                {
                    return;
                }
                ZDO zdo = ZDOMan.instance?.GetZDO(victim);
                if (zdo != null && (zdo.GetOwner() != sender || zdo.GetInt(GauntletSpawner.RunKey, 0) != run))
                {
                    return;
                }
                GauntletRun.Instance.RecordTreasureDeath(victim, run);
            });
        }

        /// <summary>
        /// Follows the same path as Report: the server records at once, and a client sends the id
        /// and run to the server peer. A missing id, run 0, no server peer or no router means
        /// nothing is sent.
        /// </summary>
        public static void ReportTreasureDeath(ZDOID victim, int run)
        {
            ZNet net = ZNet.instance;
            if (!net || victim.IsNone() || run == 0)
            {
                return;
            }
            if (net.IsServer())
            {
                if (GauntletRun.Instance)
                {
                    GauntletRun.Instance.RecordTreasureDeath(victim, run);
                }
                return;
            }
            ZNetPeer server = net.GetServerPeer();
            if (server == null || ZRoutedRpc.instance == null)
            {
                return;
            }
            ZPackage pkg = new ZPackage();
            pkg.Write(victim);
            pkg.Write(run);
            ZRoutedRpc.instance.InvokeRoutedRPC(server.m_uid, TreasureDeathRpc, pkg);
        }

        /// <summary>
        /// Called only from the damage patch. Off the server it packs the seven values in the order
        /// the HitRpc handler reads them.
        /// </summary>
        private static void Report(ZDOID attacker, ZDOID victim, int run, float damage, bool kill, Vector3 at, float maxHealth)
        {
            ZNet net = ZNet.instance;
            if (!net)
            {
                return;
            }
            if (net.IsServer())
            {
                if (GauntletRun.Instance)
                {
                    GauntletRun.Instance.RecordHit(attacker, victim, run, damage, kill, at, maxHealth);
                }
                return;
            }
            ZNetPeer server = net.GetServerPeer();
            if (server == null || ZRoutedRpc.instance == null)
            {
                return;
            }
            ZPackage pkg = new ZPackage();
            pkg.Write(attacker);
            pkg.Write(victim);
            pkg.Write(run);
            pkg.Write(damage);
            pkg.Write(kill);
            pkg.Write(at);
            pkg.Write(maxHealth);
            ZRoutedRpc.instance.InvokeRoutedRPC(server.m_uid, HitRpc, pkg);
        }

        /// <summary>
        /// Who did that damage, measured on the creature's own machine.
        /// </summary>
        [HarmonyPatch(typeof(Character), "RPC_Damage")]
        private static class CountDamage
        {
            /// <summary>
            /// Prefix fills this and Harmony hands it to Postfix through __state; the default Run
            /// of 0 means the hit is not tracked.
            /// </summary>
            private struct Before
            {
                public float Health;
                public float MaxHealth;
                public Vector3 At;
                public int Run;
                public bool Joined;
                public ZDOID Id;
            }

            /// <summary>
            /// Only the owner of a non-player, non-bot creature with a run id takes a snapshot, so
            /// each hit is measured once. Position, max health and id are captured now because the
            /// hit may destroy the creature before Postfix runs.
            /// </summary>
            private static void Prefix(Character __instance, out Before __state)
            {
                __state = default;
                ZNetView view = __instance.m_nview;
                if (__instance.IsPlayer() || !view || !view.IsValid() || !view.IsOwner())
                {
                    return;
                }
                if (GauntletBot.IsBot(__instance))
                {
                    return;
                }
                __state.Run = GauntletSpawner.GetRunId(__instance);
                if (__state.Run == 0)
                {
                    return;
                }
                __state.Health = __instance.GetHealth();
                __state.MaxHealth = __instance.GetMaxHealth();
                __state.At = __instance.GetCenterPoint();
                __state.Joined = GauntletSpawner.IsJoined(__instance);
                __state.Id = view.GetZDO().m_uid;
            }

            private static void Postfix(Character __instance, object[] __args, Before __state)
            {
                // Skips untracked hits, and creatures already at zero health before the hit, so
                // striking a corpse again adds no second kill.
                if (__state.Run == 0 || __state.Health <= 0f)
                {
                    return;
                }
                // RPC_Damage's HitData is its second argument; a hit with no attacker has no one
                // to credit.
                HitData hit = __args.Length > 1 ? __args[1] as HitData : null;
                if (hit == null || hit.m_attacker.IsNone())
                {
                    return;
                }

                // A creature destroyed by the hit has lost its view and counts as dead.
                // A joined creature never counts as a kill.
                bool gone = __instance.m_nview == null || !__instance.m_nview.IsValid();
                float left = gone ? 0f : Mathf.Max(0f, __instance.GetHealth());
                bool kill = (gone || left <= 0f) && !__state.Joined;
                // Example: health 100 before and 30 after reports 70 damage and no kill. A
                // 40-health creature destroyed by the hit reports 40 damage and a kill, or only
                // the damage if it is joined.
                float amount = __state.Health - left;
                // A hit that took no health is reported only if it still counts as a kill.
                if (amount <= 0f && !kill)
                {
                    return;
                }
                Report(hit.m_attacker, __state.Id, __state.Run, amount, kill, __state.At, __state.MaxHealth);
            }
        }
    }
}
